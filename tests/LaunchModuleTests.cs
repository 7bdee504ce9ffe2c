/*
 * Runs LaunchModule's start, stop, restart and version lookup against real executables in install/
 * beside the test assembly. The static constructor writes a settings file into a fresh data folder
 * before SettingsService is used, so the install path it reads is InstallRoot. Each test starts
 * real processes and kills any still running in finally, so a failed assert does not leave them
 * behind. BuildPath gives the path each test expects LaunchModule to have chosen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ControlServiceUI;
using Newtonsoft.Json;
using Ui.Settings;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Calls LaunchModule as MainWindow does, against the stand-in builds under install/:
    /// ControlService 1.0, 2.0 and 3.0, Agent 1.0 and 2.0.
    /// </summary>
    public class LaunchModuleTests
    {
        private const string ControlService = "ControlService";
        private const string Agent = "Agent";
        /// <summary>
        /// Every expected path and the written settings are built from this one root.
        /// </summary>
        private static readonly string InstallRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "install");

        static LaunchModuleTests()
        {
            // Runs before SettingsService is first touched: LocalApplicationData (XDG_DATA_HOME
            // under Mono) points at a new folder whose settings.json names the install root.
            var dataHome = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            var folder = Path.Combine(dataHome, "Talmetia", "Location Control System", "LauncherUI");
            Directory.CreateDirectory(folder);
            // Only LCSInstallationPath is set; every other Settings member is written with its
            // default value.
            File.WriteAllText(Path.Combine(folder, "settings.json"),
                JsonConvert.SerializeObject(new Settings { LCSInstallationPath = InstallRoot }));
        }

        private static string BuildPath(string processName, string version)
        {
            // Example: BuildPath("Agent", "2.0") gives install/Agent/2.0/Agent.exe, so the version
            // folder name picks the build.
            return Path.Combine(InstallRoot, processName, version, processName + ".exe");
        }

        private static void Stop(params Process[] processes)
        {
            // Null entries and processes that have already exited are skipped, so a test can pass
            // whatever it set, even when its second process never started.
            foreach (var process in processes.Where(p => p != null && !p.HasExited))
            {
                process.Kill();
                // Waiting makes sure the process is gone before the next test starts a build from
                // the same folder.
                process.WaitForExit();
            }
        }

        [Fact]
        public void PowerOnStartsNewestBuildAndPowerOffStopsIt()
        {
            // A null current process is the power-on case, and the newest installed build, 3.0, is
            // expected.
            var process = LaunchModule.StartStop(null, ControlService, false);
            try
            {
                Assert.Equal(BuildPath(ControlService, "3.0"), process.StartInfo.FileName);
                Assert.False(process.HasExited);

                // Passing the running process back is power-off: null comes back and the process
                // has exited. A name with no install folder also gives null rather than throwing.
                Assert.Null(LaunchModule.StartStop(process, ControlService, false));
                Assert.True(process.HasExited);
                Assert.Null(LaunchModule.StartStop(null, "Missing", false));
            }
            finally
            {
                Stop(process);
            }
        }

        [Fact]
        public void DatabaseErrorStartsNewestBuildBelowTheFailedOne()
        {
            var failed = LaunchModule.StartVersion(new Version(3, 0, 0, 0), ControlService);
            Process fallback = null;
            try
            {
                // Build 3.0 is stopped so it acts as the build that failed; true then asks for a
                // fallback, expected to be 2.0, the newest below it.
                LaunchModule.StopProcess(failed);
                fallback = LaunchModule.StartStop(failed, ControlService, true);

                Assert.Equal(BuildPath(ControlService, "2.0"), fallback.StartInfo.FileName);
                Assert.False(fallback.HasExited);
            }
            finally
            {
                Stop(failed, fallback);
            }
        }

        [Fact]
        public void AgentStartsOnlyAtAnInstalledControlServiceVersion()
        {
            var controlService = LaunchModule.StartVersion(new Version(2, 0, 0, 0), ControlService);
            Process agent = null;
            try
            {
                // The Agent version is taken from the running ControlService file's version, 2.0
                // here. Agent has a 2.0 build, but no 3.0 build, so the later 3.0 request gives
                // null.
                var version = new Version(FileVersionInfo.GetVersionInfo(controlService.StartInfo.FileName).FileVersion);
                agent = LaunchModule.StartVersion(version, Agent);

                Assert.Equal(BuildPath(Agent, "2.0"), agent.StartInfo.FileName);
                Assert.False(agent.HasExited);
                Assert.Null(LaunchModule.StartVersion(new Version(3, 0, 0, 0), Agent));
            }
            finally
            {
                Stop(controlService, agent);
            }
        }

        [Fact]
        public async Task RestartStopsTheProcessAndStartsTheSameBuild()
        {
            var first = LaunchModule.StartVersion(new Version(1, 0, 0, 0), ControlService);
            Process second = null;
            try
            {
                // Restart is awaited, and the old process must have exited while the new one runs
                // the same 1.0 build.
                second = await LaunchModule.Restart(first, ControlService);

                Assert.True(first.HasExited);
                Assert.Equal(BuildPath(ControlService, "1.0"), second.StartInfo.FileName);
                Assert.False(second.HasExited);
            }
            finally
            {
                Stop(first, second);
            }
        }

        [Fact]
        public void GetInstalledVersionsListsEveryBuildAndNoneForAMissingFolder()
        {
            var builds = LaunchModule.GetInstalledVersions(ControlService).OrderBy(i => i.Version).ToList();

            Assert.Equal(new[] { "1.0.0.0", "2.0.0.0", "3.0.0.0" }, builds.Select(i => i.Version.ToString()));
            Assert.Equal(new[] { "1.0", "2.0", "3.0" }.Select(v => BuildPath(ControlService, v)), builds.Select(i => i.Path));
            // A program with no install folder gives an empty sequence, not null or an exception.
            Assert.Empty(LaunchModule.GetInstalledVersions("Missing"));
        }
    }
}
