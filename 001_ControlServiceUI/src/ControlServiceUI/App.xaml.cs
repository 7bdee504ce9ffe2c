using System.Windows;

namespace ControlServiceUI;

public partial class App
{
    /// <summary>
    /// Ctor
    /// </summary>
    public App()
    {
    }

    /// <summary>
    /// Commandline parameters
    /// </summary>
    public string[] Parameters { get; set; }


    /// <summary>
    /// Raises the System.Windows.Application.Startup event.
    /// </summary>
    /// <param name="e">Event data for the event.</param>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Stored before base.OnStartup, so the arguments are already set when any Startup handler
        // runs.
        Parameters = e.Args;
        base.OnStartup(e);
    }
}
