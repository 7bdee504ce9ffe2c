/*
 * Loads the launcher's settings once from a JSON file under the user's local application data
 * folder and caches them for the rest of the process's life. When the file is missing, it creates
 * the folders and writes the defaults there first.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Ui.Settings;
    public class Settings
    {
        /// <summary>
        /// Root that LaunchModule searches, using one subfolder per process name, for installed
        /// builds.
        /// </summary>
        public string LCSInstallationPath { get; set; } = @"C:\Program Files (x86)\Talmetia\LocationControlSystem";
    }

    public class SettingsService
    {
        private static string _rootFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        private static string _trademark = "Talmetia";
        private static string _productName = "Location Control System";
        private static string _componentName = "LauncherUI";
        private static string _fileName = Path.Combine(_rootFolder, _trademark, _productName, _componentName, "settings.json");
        /// <summary>
        /// Null until the first GetSettings call; later edits to the file are not picked up until
        /// the application restarts.
        /// </summary>
        private static Settings? _settings;
        
        public static Settings GetSettings()
        {
            if (_settings == null)
                _settings = LoadSettings();

            return _settings;
        }
        
        private static Settings LoadSettings()
        {
            var settings = new Settings();

            // On first run, the defaults are written to disk and the same default object is
            // returned.
            if (!File.Exists(_fileName))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_fileName));
                var defaultJson = JsonConvert.SerializeObject(settings, Formatting.Indented);
                using (StreamWriter outputFile = new StreamWriter(_fileName))
                {
                    outputFile.WriteLine(defaultJson);
                }
            }
            else
            {
                using (StreamReader inputFile = new StreamReader(_fileName))
                {
                    var jsonText = inputFile.ReadToEnd();
                    // Json.NET builds a new Settings before filling it, so a property missing from
                    // the file keeps its initializer default.
                    settings = JsonConvert.DeserializeObject<Settings>(jsonText);
                }
            }

            return settings;
        }
    }
