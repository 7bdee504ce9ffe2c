using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ui.Settings;

namespace ControlServiceUI
{
    public class LaunchModule
    {
        public static Process StartProcess(string processName, SoftwareInfo info)
        {
            // Runs without a window, from the executable's own folder, with the -startup argument.
            // Returns null and starts nothing when no installed build was found.
            if (info == null) return null;
            Process process = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = info.Path,
                    WorkingDirectory = Path.GetDirectoryName(info.Path),
                    RedirectStandardOutput = false,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    Arguments = "-startup",
                }
            };
            process.Start();
            return process;
        }

        private static SoftwareInfo GetLatestVersion(string processName)
        {
            return GetInstalledVersions(processName)
                .OrderBy(x => x.Version).LastOrDefault();
        }

        private static SoftwareInfo GetCurrentVersion(Process process, string processName)
        {
            FileVersionInfo currentVersionInfo = FileVersionInfo.GetVersionInfo(process.StartInfo.FileName);
            Version currentProcessVersion = new Version(currentVersionInfo.FileVersion);
            return GetInstalledVersions(processName)
                .Where(i => i.Version == currentProcessVersion)
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns the newest version strictly lower than latestLaunched. If none is lower, it
        /// falls back to the last entry in the list's own order. Example: with 1.2, 1.3 and 1.4
        /// installed and 1.4 launched, it returns 1.3.
        /// </summary>
        private static SoftwareInfo GetPreviousVersion(List<SoftwareInfo> list, Version latestLaunched)
        {
            foreach (var item in list.OrderByDescending(i => i.Version))
            {
                if (item.Version < latestLaunched)
                {
                    return item;
                }
            }
            return list.LastOrDefault();
        }
        
        /// <summary>
        /// Needs an exact file-version match. Returns null and starts nothing when no installed
        /// build has that version.
        /// </summary>
        public static Process StartVersion(Version version, string processName)
        {
            var info = GetInstalledVersions(processName)
                .Where(i => i.Version == version).FirstOrDefault();
            if (info == null) return null;
            return StartProcess(processName, info);
        }
        
        public static Process StopProcess(Process process)
        {
            process.Kill();
            process.WaitForExit();
            return null;
        }

        /// <summary>
        /// With a process and no error, stops it and returns null. With error set, starts the
        /// version just below the one the given process was started from. Otherwise it starts the
        /// newest installed version. Returns null when no build is installed.
        /// </summary>
        public static Process StartStop(Process process, string processName, bool error)
        {
            if (process != null && !error)
            {
                return StopProcess(process);
            }
            
            if(error)
            {
                FileVersionInfo currentVersionInfo = FileVersionInfo.GetVersionInfo(process.StartInfo.FileName);
                Version latestLaunched = new Version(currentVersionInfo.FileVersion);
                return StartProcess(processName, GetPreviousVersion(GetInstalledVersions(processName), latestLaunched));
            }
            
            return StartProcess(processName, GetLatestVersion(processName));            
        }

        /// <summary>
        /// Restarts the installed build whose file version equals that of the stopped process.
        /// </summary>
        public static async Task<Process> Restart(Process process, string processName)
        {
            if (process == null) return null;
            StopProcess(process);
            return StartProcess(processName, GetCurrentVersion(process, processName));
        }

        /// <summary>
        /// Each subfolder of the install path plus processName holds one build, and the first .exe
        /// in it gives that build's version. Any failure returns an empty list instead of throwing,
        /// including a missing folder or a file whose version cannot be parsed.
        /// </summary>
        public static List<SoftwareInfo> GetInstalledVersions(string processName)
        {
            string lookupDirectory = SettingsService.GetSettings().LCSInstallationPath;
            string path = Path.Combine(lookupDirectory, processName);
            var retVal = new List<SoftwareInfo>();
            // Only the install root is created. A missing per-process folder ends in the catch
            // below.
            if (!Directory.Exists(lookupDirectory)) Directory.CreateDirectory(lookupDirectory);
            try
            {
                foreach (var directory in Directory.GetDirectories(path))
                {
                    var processPath = Directory.GetFiles(directory)
                        .Where(f => Path.GetExtension(f).Equals(".exe", StringComparison.OrdinalIgnoreCase))
                        .FirstOrDefault();
                    var fileVersion = new Version(FileVersionInfo.GetVersionInfo(processPath).FileVersion);
                    retVal.Add(new SoftwareInfo
                    {
                        Version = fileVersion,
                        Path = processPath,
                    });
                }

                return retVal;
            }
            catch
            {
                return new List<SoftwareInfo>();
            }
        }
    }
}
