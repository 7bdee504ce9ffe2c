/*
 * Shows the state of two external processes, looked up by the names in _controlServiceProcName and
 * _agentProcName, and starts, stops and restarts them through LaunchModule. The fields _processCS
 * and _processAG are shared by every handler: the constructor seeds them from processes already
 * running, the five-second poll re-finds or clears them, and the click handlers replace them with
 * whatever LaunchModule returns. A one-second dispatcher timer turns the tracked start times into
 * uptime text, while the poll sets colours, status texts and version labels. After a start, the
 * on/off handlers await the process's exit, and an exit code equal to _sqlCodeError makes them
 * start the next lower installed version. Closing the window hides it behind a tray icon, and the
 * tray menu's Exit item ends the application.
 */
using CommandLine;
using H.NotifyIcon;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Timers;
using Brush = System.Windows.Media.Brush;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ControlServiceUI;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Dependency properties
    /// </summary>
    public static DependencyProperty CSColorProperty = DependencyProperty.Register(
        nameof(CSColor), typeof(Brush), typeof(MainWindow), new PropertyMetadata(Brushes.Red));

    /// <summary>
    /// Like CSColorProperty, defaults to red so a service that has not been polled yet shows as stopped.
    /// </summary>
    public static DependencyProperty AGColorProperty = DependencyProperty.Register(
        nameof(AGColor), typeof(Brush), typeof(MainWindow), new PropertyMetadata(Brushes.Red));

    /// <summary>
    /// Holds the on/off button image; the registration gives no default, so SetIcons assigns it in
    /// the constructor.
    /// </summary>
    public static DependencyProperty OnOffCSProperty = DependencyProperty.Register(
        nameof(OnOffCS), typeof(System.Windows.Media.Imaging.BitmapImage), typeof(MainWindow));

    public static DependencyProperty OnOffAGProperty = DependencyProperty.Register(
        nameof(OnOffAG), typeof(System.Windows.Media.Imaging.BitmapImage), typeof(MainWindow));

    /// <summary>
    /// Restart button image, assigned in SetIcons like the on/off images.
    /// </summary>
    public static readonly DependencyProperty RestartCSProperty =
        DependencyProperty.Register(nameof(RestartCS), typeof(System.Windows.Media.Imaging.BitmapImage),
            typeof(MainWindow));

    public static readonly DependencyProperty RestartAGProperty =
        DependencyProperty.Register(nameof(RestartAG), typeof(System.Windows.Media.Imaging.BitmapImage),
            typeof(MainWindow));

    /// <summary>
    /// Registered without metadata, so it reads as Visibility.Visible, the enum's default value,
    /// until something sets it.
    /// </summary>
    public static readonly DependencyProperty IsServerProperty =
        DependencyProperty.Register(nameof(IsServer), typeof(Visibility), typeof(MainWindow));

    /// <summary>
    /// Tray icon is created with the window and stays hidden while the window is shown;
    /// Window_Closing makes it visible.
    /// </summary>
    TaskbarIcon tbi = new TaskbarIcon();
    /// <summary>
    /// Tracked processes; null means the service is treated as stopped. They are written only on
    /// the UI thread, because the poll runs inside Dispatcher.Invoke.
    /// </summary>
    private Process? _processCS;
    private Process? _processAG;
    
    /// <summary>
    /// The same names serve both to find running processes and as the subfolder that
    /// LaunchModule.GetInstalledVersions searches for installed builds.
    /// </summary>
    private string _controlServiceProcName = "ControlService";
    private string _agentProcName = "Agent";
    /// <summary>
    /// Uptime texts, rewritten every second and read when the tray tooltip's border loads.
    /// </summary>
    private string _csTimeTrack = "Disabled";
    private string _agTimeTrack = "Disabled";

    /// <summary>
    /// Built by CommandsSet; TBInit copies it into the tray's LeftClickCommand, so CommandsSet must
    /// run first or a left click on the tray would do nothing.
    /// </summary>
    private System.Windows.Input.ICommand _showMain;
    /// <summary>
    /// Exit code that makes the on/off handlers show the SQL message and start the next lower
    /// installed version.
    /// </summary>
    private const int _sqlCodeError = 13579;
    private string _agStatusText;
    private string _csStatusText;

    public MainWindow()
    {
        // Runs before InitializeComponent, so a duplicate instance exits before any UI or tray
        // icon is created.
        CheckAnotherInstances();
        InitializeComponent();
        
        // Binding to itself lets the XAML read the dependency properties and the
        // PropertyChanged-backed texts directly.
        this.DataContext = this;

        UIVersionTextBlock.Text = "Version: " + Convert.ToString(typeof(MainWindow).Assembly.GetName().Version);
        CSStatusText = "Disabled";
        AGStatusText = "Disabled";
        // Adopting already running processes lets uptime, restart and stop work for services that
        // this tool did not start; if several share a name, only the first one returned is used.
        _processAG = Process.GetProcessesByName(_agentProcName).FirstOrDefault();
        _processCS = Process.GetProcessesByName(_controlServiceProcName).FirstOrDefault();
        // Icons, timers and the show command must exist before TBInit builds the tray.
        SetIcons();
        InitializeTimers();
        CommandsSet();
        TBInit();

        // A -c or --cs argument starts the service at launch unless one is already running; the
        // handler is passed null event args, which it never reads.
        Parser.Default.ParseArguments<Options>(((App)Application.Current).Parameters)
            .WithParsed(options =>
            {
                if (options.CSEnable && _processCS == null)
                {
                    OnOffCS_MouseLeftButtonDown(this, null);
                }
            });
    }

    /// <summary>
    /// Treats a process as a duplicate only when its process name and executable path both match
    /// this one's and its id differs, so a copy started from another folder is allowed to run.
    /// </summary>
    private void CheckAnotherInstances()
    {
        var currentFileName = Process.GetCurrentProcess().MainModule.FileName;
        foreach (var process in Process.GetProcesses())
        {
            
            if (process.Id != Process.GetCurrentProcess().Id &&
                process.ProcessName == Process.GetCurrentProcess().ProcessName &&
                process.MainModule.FileName == currentFileName)
            {
                MessageBox.Show("Another instance of the program is running. This instance will be closed",
                    "Another instance error", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Environment.Exit ends the process at once with code 0.
                Environment.Exit(0);
                break;
            }
        }
    }

    /// <summary>
    /// CLR wrappers over the dependency properties; WPF bindings read the registered properties
    /// directly rather than calling these getters.
    /// </summary>
    public System.Windows.Media.Imaging.BitmapImage OnOffCS
    {
        get => (System.Windows.Media.Imaging.BitmapImage)GetValue(OnOffCSProperty);
        set => SetValue(OnOffCSProperty, value);
    }

    public System.Windows.Media.Imaging.BitmapImage OnOffAG
    {
        get => (System.Windows.Media.Imaging.BitmapImage)GetValue(OnOffAGProperty);
        set => SetValue(OnOffAGProperty, value);
    }

    public System.Windows.Media.Imaging.BitmapImage RestartCS
    {
        get => (System.Windows.Media.Imaging.BitmapImage)GetValue(RestartCSProperty);
        set => SetValue(RestartCSProperty, value);
    }

    public System.Windows.Media.Imaging.BitmapImage RestartAG
    {
        get => (System.Windows.Media.Imaging.BitmapImage)GetValue(RestartAGProperty);
        set => SetValue(RestartAGProperty, value);
    }

    public Brush CSColor
    {
        get { return (Brush)GetValue(CSColorProperty); }
        set { SetValue(CSColorProperty, value); }
    }

    public Visibility IsServer
    {
        get { return (Visibility)GetValue(IsServerProperty); }
        set { SetValue(IsServerProperty, value); }
    }

    public Brush AGColor
    {
        get { return (Brush)GetValue(AGColorProperty); }
        set { SetValue(AGColorProperty, value); }
    }

    /// <summary>
    /// CommandLineParser maps -c or --cs to CSEnable, which is false when the flag is absent.
    /// </summary>
    public class Options
    {
        [Option('c', "cs", Required = false, HelpText = "Set connection protocol 'https', 'http'.")]
        public bool CSEnable { get; set; }
    }

    /// <summary>
    /// The setter raises PropertyChanged on every assignment, even when the text is unchanged, so
    /// bound views refresh once a second.
    /// </summary>
    public string CsTimeTrack
    {
        get => _csTimeTrack;
        set
        {
            _csTimeTrack = value;
            OnPropertyChanged(nameof(CsTimeTrack));
        }
    }

    public string AgTimeTrack
    {
        get => _agTimeTrack;
        set
        {
            _agTimeTrack = value;
            OnPropertyChanged(nameof(AgTimeTrack));
        }
    }

    public string AGStatusText
    {
        get { return _agStatusText; }
        set
        {
            _agStatusText = value;
            OnPropertyChanged(nameof(AGStatusText));
        }
    }

    public string CSStatusText
    {
        get { return _csStatusText; }
        set
        {
            _csStatusText = value;
            OnPropertyChanged(nameof(CSStatusText));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised on whichever thread sets the property; every setter call in this class runs on the UI
    /// thread.
    /// </summary>
    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Both services start with the same power and refresh images, and nothing in this class swaps
    /// them later.
    /// </summary>
    private void SetIcons()
    {
        OnOffCS = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"Resources/powerON.png", UriKind.Relative));
        OnOffAG = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"Resources/powerON.png", UriKind.Relative));
        RestartCS = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"Resources/refresh.png", UriKind.Relative));
        RestartAG = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"Resources/refresh.png", UriKind.Relative));
    }

    /// <summary>
    /// Builds the tray: a hidden icon, a bordered tooltip, a context menu whose only item is Exit,
    /// and a left click that restores the window.
    /// </summary>
    private void TBInit()
    {
        // A relative file path, so it is resolved against the current working directory.
        tbi.Icon = new System.Drawing.Icon(@"Resources/ianvio.ico");
        tbi.Visibility = Visibility.Hidden;
        Border bx = new Border
        {
            Background = Brushes.White,
            BorderBrush = Brushes.Orange,
            BorderThickness = new Thickness(2),
            Width = 200,
            Height = 40
        };
        // The tooltip text is set when the border loads rather than bound, so it holds the uptime
        // strings as they were when Loaded fired.
        bx.Loaded += new RoutedEventHandler(Border_Loaded);

        ContextMenu cm = new ContextMenu();
        MenuItem menuItem = new MenuItem() { Header = "Exit" };
        menuItem.Click += ExitMenuItem_Click;
        cm.Items.Add(menuItem);

        tbi.TrayToolTip = bx;
        tbi.ContextMenu = cm;
        tbi.LeftClickCommand = this._showMain;
        tbi.ForceCreate(false);
    }

    private void Border_Loaded(object sender, RoutedEventArgs e)
    {
        Border bx = sender as Border;

        TextBlock tb = new TextBlock
        {
            Text = $"Control Service {CsTimeTrack}" + "\n" + $"Agent {AgTimeTrack}",

            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (bx != null)
        {
            bx.Child = tb;
        }
    }

    /// <summary>
    /// The dispatcher timer ticks on the UI thread, but System.Timers.Timer fires on a thread-pool
    /// thread, which is why the poll marshals its work through Dispatcher.Invoke.
    /// </summary>
    private void InitializeTimers()
    {
        System.Windows.Threading.DispatcherTimer dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
        dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
        dispatcherTimer.Tick += DispatcherTimer_Tick;
        dispatcherTimer.Start();

        System.Timers.Timer t = new System.Timers.Timer(5000);
        t.Elapsed += checkIsLaunched_Tick;
        t.Start();
    }

    private void DispatcherTimer_Tick(object sender, EventArgs e)
    {
        if (_processCS != null)
        {
            // StartTime is local time, so subtracting it from DateTime.Now gives uptime. Whole days
            // count as hours: 1 day 2 h 5 min shows as 26:05:00.
            var timeSpan = DateTime.Now - _processCS.StartTime;
            CsTimeTrack = "Uptime: " + ((int)timeSpan.TotalHours).ToString("00") + timeSpan.ToString(@"\:mm\:ss");
        }
        else
        {
            // A stopped service shows bare zeros without the Uptime prefix.
            CsTimeTrack = "00:00:00";
        }

        if (_processAG != null)
        {
            var timeSpan = DateTime.Now - _processAG.StartTime;
            AgTimeTrack = "Uptime: " + ((int)timeSpan.TotalHours).ToString("00") + timeSpan.ToString(@"\:mm\:ss");
        }
        else
        {
            AgTimeTrack = "00:00:00";
        }
    }

    /// <summary>
    /// Also called directly, with null arguments, by the click handlers for an immediate refresh;
    /// Dispatcher.Invoke then runs the body synchronously on the UI thread.
    /// </summary>
    private async void checkIsLaunched_Tick(object? sender, ElapsedEventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            // A process counts as running if any process has the name, whether or not this tool
            // started it.
            if (Process.GetProcessesByName(_agentProcName).Length == 0)
            {
                // Clearing the field also stops the uptime display on the next one-second tick.
                _processAG = null;
                AGColor = Brushes.Red;
                AGStatusText = "Disabled";
            }
            else
            {
                // When several processes share the name, only the first one returned is tracked.
                // A tracked instance is kept while it runs, as LaunchModule reads its StartInfo.
                if (_processAG == null || _processAG.HasExited)
                    _processAG = Process.GetProcessesByName(_agentProcName).FirstOrDefault();
                AGColor = Brushes.Green;
                AGStatusText = "Enabled";
            }

            if (Process.GetProcessesByName(_controlServiceProcName).Length == 0)
            {
                _processCS = null;
                CSColor = Brushes.Red;
                CSStatusText = "Disabled";
            }
            else
            {
                // An exited tracked instance is replaced by whichever process now has the name.
                if (_processCS == null || _processCS.HasExited)
                    _processCS = Process.GetProcessesByName(_controlServiceProcName).FirstOrDefault();
                CSColor = Brushes.Green;
                CSStatusText = "Enabled";
            }

            // GetProcessVersion yields 0.0 when nothing is tracked, so a stopped service shows
            // Version 0.0.
            AGVersionTextBlock.Text = $"Version {GetProcessVersion(_processAG)}";
            CSVersionTextBlock.Text = $"Version {GetProcessVersion(_processCS)}";
        });
    }

    /// <summary>
    /// Returns 0.0 when there is no process or its version cannot be read. For processes found by
    /// name rather than started here, StartInfo holds no file name, so the catch reads the version
    /// from the main module instead.
    /// </summary>
    private Version GetProcessVersion(Process process)
    {
        if (process == null) return new Version();
        try
        {
            var version = FileVersionInfo.GetVersionInfo(process.StartInfo.FileName);
            return new Version(version.FileVersion);
        }
        catch
        {
            try
            {
                var version = FileVersionInfo.GetVersionInfo(process.MainModule.FileName);
                return new Version(version.FileVersion);
            }
            catch
            {
                return new Version();
            }
        }
    }

    /// <summary>
    /// When the service is tracked and the agent is not, it starts the agent build whose version
    /// equals the service's. For example, with service 1.4 running and agent builds 1.3 and 1.4
    /// installed, agent 1.4 starts; with only 1.3 installed, StartVersion returns null and nothing
    /// starts. Otherwise the button toggles: it stops a tracked agent or starts the newest
    /// installed build.
    /// </summary>
    private async void OnOffAG_MouseLeftButtonDown(object sender, RoutedEventArgs e)
    {
        if (_processCS != null && _processAG == null)
        {
            _processAG = LaunchModule.StartVersion(GetProcessVersion(_processCS), _agentProcName);
        }
        else
        {
            _processAG = LaunchModule.StartStop(_processAG, _agentProcName, false);
        }

        (AGColor, AGStatusText) = ChangeVisualState(_processAG);
        // proc keeps the started instance, as the poll may replace or clear the field.
        var proc = _processAG;

        // The immediate poll may replace or clear _processAG, which is why the started instance
        // was copied into proc first.
        checkIsLaunched_Tick(this, null);

        // Stopping returns null, so there is no exit to wait for.
        if (proc == null) return;

        // The handler resumes on the UI thread after the process ends, so the message box and
        // field writes below stay on that thread.
        await proc.WaitForExitAsync();

        if (proc == null) return;

        try
        {
            // Any exit code other than _sqlCodeError ends the handler without a fallback, and any
            // exception raised here is shown in the error box.
            if (proc.ExitCode == _sqlCodeError)
            {
                MessageBox.Show(
                    "SQL database validation failed. Contact technical support.\r\n\r\nThe previous version of Agent will run",
                    "SQL error", MessageBoxButton.OK, MessageBoxImage.Warning);
                // With error set, StartStop reads proc's executable version and starts the next
                // lower build. For example, with 1.2, 1.3 and 1.4 installed and 1.4 exiting with
                // this code, 1.3 starts. The replacement is not awaited, so its own exit code is
                // not checked.
                _processAG = LaunchModule.StartStop(proc, _agentProcName, true);
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Agent error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        checkIsLaunched_Tick(this, null);
    }

    /// <summary>
    /// Toggles the service: stops it when tracked, otherwise starts the newest installed build. The
    /// constructor also calls it for the -c argument.
    /// </summary>
    private async void OnOffCS_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _processCS = LaunchModule.StartStop(_processCS, _controlServiceProcName, false);
        (CSColor, CSStatusText) = ChangeVisualState(_processCS);
        // proc keeps the instance this tool started, taken before the poll may replace or clear the
        // field, because StartStop with error reads its StartInfo to find the version to fall below.
        var proc = _processCS;
        checkIsLaunched_Tick(this, null);

        if (proc == null) return;

        await proc.WaitForExitAsync();
        
        if (proc == null) return;

        try
        {
            // On this exit code the service falls back to the next lower build, and a running
            // agent is moved to the same version.
            if (proc.ExitCode == _sqlCodeError)
            {
                MessageBox.Show(
                    "SQL database validation failed. Contact technical support.\r\n\r\nThe previous version of Control Service will run",
                    "SQL error", MessageBoxButton.OK, MessageBoxImage.Error);
                _processCS = LaunchModule.StartStop(proc, _controlServiceProcName, true);

                // The tracked agent is first stopped, since StartStop with a process and error
                // false stops it and returns null. It then starts at the version the fallback
                // service reports; if no agent build has that version, StartVersion returns null
                // and the agent stays off.
                if (_processAG != null)
                {
                    _processAG = LaunchModule.StartStop(_processAG, _agentProcName, false);
                    _processAG = LaunchModule.StartVersion(GetProcessVersion(_processCS), _agentProcName);
                }

                checkIsLaunched_Tick(this, null);
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Control Service error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Looks only at whether a process object exists, not at HasExited; the next poll corrects the
    /// colour if the process has already ended.
    /// </summary>
    private (Brush, string) ChangeVisualState(Process? proc)
    {
        if (proc != null)
        {
            return (Brushes.Green, "Enabled");
        }

        return (Brushes.Red, "Disabled");
    }

    /// <summary>
    /// Yellow marks a restart in progress until the poll sets green or red. Restart stops the
    /// tracked process and starts the installed build with the same version, and returns null when
    /// nothing was tracked.
    /// </summary>
    private async void RestartCS_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        CSColor = Brushes.Yellow;
        _processCS = await LaunchModule.Restart(_processCS, _controlServiceProcName);
        checkIsLaunched_Tick(this, null);
    }

    private async void RestartAG_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        AGColor = Brushes.Yellow;
        _processAG = await LaunchModule.Restart(_processAG, _agentProcName);
        checkIsLaunched_Tick(this, null);
    }

    /// <summary>
    /// Cancelling the close keeps the window and its timers alive; the tray icon becomes the only
    /// visible entry point until the user clicks it.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        e.Cancel = true;
        this.Hide();
        tbi.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Left-clicking the tray hides the tray icon and shows the window again, reversing
    /// Window_Closing.
    /// </summary>
    private void CommandsSet()
    {
        this._showMain = new RelayCommand((object RC) =>
        {
            tbi.Visibility = Visibility.Hidden;
            this.Show();
        });
    }

    /// <summary>
    /// The tray icon is disposed before Shutdown so that it is removed from the notification area.
    /// </summary>
    private void ExitMenuItem_Click(object sender, EventArgs e)
    {
        tbi.Visibility = Visibility.Hidden;
        tbi.Dispose();
        App.Current.Shutdown();
    }
    
    /// <summary>
    /// Minimal ICommand that forwards Execute and CanExecute to the delegates given to the
    /// constructor.
    /// </summary>
    public class RelayCommand : System.Windows.Input.ICommand
    {
        /// <summary>
        /// Action to execute
        /// </summary>
        private Action<object> execute;
        /// <summary>
        /// Method specifying whether an action may be executed or not
        /// </summary>
        private Func<object, bool> canExecute;

        /// <summary>
        /// Occurs when execution environment requests verification of value returned by CanExecute() behavior.
        /// </summary>
        /// <remarks>
        /// In WPF it is attached to the System.Windows.Input.CommandManager.RequerySuggested event and it simply passes that event forward.
        /// </remarks>
        public event EventHandler CanExecuteChanged
        {
            // WPF raises RequerySuggested on its own input and focus changes, so commands are
            // re-queried without an explicit notification.
            add { System.Windows.Input.CommandManager.RequerySuggested += value; }
            remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>        
        public RelayCommand(Action<object> execute, Func<object,bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;//don't throw on null, because no can execute means can execute.            
        }

        
        /// <summary>
        /// Informs whether the action can be executed.
        /// </summary>
        /// <returns>true when canExecute function is not defined or it returns true; otherwise false.</returns>
        public bool CanExecute(object parameter)
        {
            return this.canExecute == null || this.canExecute(parameter);
        }

        /// <summary>
        /// Executes the action.
        /// </summary>
        public void Execute(object parameter)
        {
            this.execute(parameter);
        }
    }
}
