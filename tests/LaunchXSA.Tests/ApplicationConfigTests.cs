using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Agilent.SA.Utility;
using Xunit;

namespace LaunchXSA.Tests
{
    /// <summary>
    /// Application configuration, license backup, My Documents and logging. Under Mono the
    /// Windows paths LaunchXSA names (C:\..., E:\...) are entries of those literal names in the exe's folder.
    /// </summary>
    public class ApplicationConfigTests
    {
        private const string LaunchConfig = @"Software\Agilent\SA\LLSA\LaunchConfig";

        /// <summary>
        /// Each step relaunches in the same install folder and registry, so every step depends on
        /// what the launch before it left behind.
        /// </summary>
        [Fact]
        public void ApplicationListIsRebuiltWhenTheApplicationsChange()
        {
            using (LauncherRun run = new LauncherRun())
            {
                Directory.CreateDirectory(Path.Combine(run.InstallFolder, "Applications", "PhaseNoise"));
                // Ticking "do not show again" here keeps the anti-virus message from showing on
                // the later /s launches, which the Assert.Empty at the second step depends on.
                run.Answers["Anti-Virus Message"] = "space Return";
                run.Answers["Configure Applications"] = "Return";

                // first launch: the list is built and the dialog shows
                Assert.Equal(0, run.Launch("/t:100:100:1"));
                Assert.Contains("Configure Applications", run.WindowsShown);
                Assert.Equal("PhaseNoise", run.RegistryValue(LaunchConfig, "ApplicationList"));
                Assert.Equal("Preload", run.RegistryValue(LaunchConfig, "PowerOnMode"));
                // The first build turns the overflow setting on, so the 0 written below is a
                // change only the user could have made.
                Assert.Equal("1", run.RegistryValue(LaunchConfig, "PreloadVMOverflow"));

                // the user turns PreloadVMOverflow off: no dialog, and nothing changed, nothing rebuilt
                string values = run.RegistryFile(LaunchConfig);
                XDocument registry = XDocument.Load(values);
                registry.Root.Elements("value").Single(v => (string)v.Attribute("name") == "PreloadVMOverflow").Value = "0";
                registry.Save(values);
                // The write time is taken after the save, so an equal time after the launch shows
                // that the launcher wrote nothing.
                DateTime written = File.GetLastWriteTimeUtc(values);
                Assert.Equal(0, run.Launch("/s", "/t:100:100:1"));
                Assert.Empty(run.WindowsShown);
                Assert.Equal(written, File.GetLastWriteTimeUtc(values));

                // an added application rebuilds the list, and the user's setting stays
                Directory.CreateDirectory(Path.Combine(run.InstallFolder, "Applications", "Vsa"));
                Assert.Equal(0, run.Launch("/s", "/t:100:100:1"));
                // The list is sorted by name and read back comma-joined, e.g. PhaseNoise and Vsa
                // give "PhaseNoise,Vsa".
                Assert.Equal("PhaseNoise,Vsa", run.RegistryValue(LaunchConfig, "ApplicationList"));
                // The rebuild reads the existing values back before writing them, so the user's 0
                // survives.
                Assert.Equal("0", run.RegistryValue(LaunchConfig, "PreloadVMOverflow"));

                // C:\Temp\NoPreload.txt skips it all
                File.WriteAllText(Path.Combine(run.InstallFolder, @"C:\Temp\NoPreload.txt"), string.Empty);
                Directory.CreateDirectory(Path.Combine(run.InstallFolder, "Applications", "Bluetooth"));
                // Bluetooth was added but the list stays the same, which shows that the marker
                // skipped the rebuild.
                Assert.Equal(0, run.Launch("/s", "/t:100:100:1"));
                Assert.Equal("PhaseNoise,Vsa", run.RegistryValue(LaunchConfig, "ApplicationList"));
            }
        }

        [Fact]
        public void LicenseBackupIsSkippedForAnImageMarkerKeptWhenUpToDateAndNeverStopsTheLaunch()
        {
            using (LauncherRun run = new LauncherRun())
            {
                run.Configure("ModelNumber", "E6640A");
                string marker = Path.Combine(run.InstallFolder, @"C:\Temp\ImageMarker.txt");
                string licensing = Path.Combine(run.InstallFolder, @"C:\Program Files\Agilent\licensing\");
                string backup = Path.Combine(run.InstallFolder, "E:\\", "Keysight", "Backup\\licensing");
                File.WriteAllText(marker, string.Empty);
                Directory.CreateDirectory(Path.Combine(run.InstallFolder, @"E:\AlignDataStorage"));
                Directory.CreateDirectory(licensing);
                File.WriteAllText(Path.Combine(licensing, "new.lic"), "license");
                Directory.CreateDirectory(backup);
                File.WriteAllText(Path.Combine(backup, "old.lic"), "license");

                // the image marker is deleted instead of backing up the licenses
                Assert.Equal(0, run.Launch("/n", "/t:100:100:1"));
                Assert.False(File.Exists(marker));
                Assert.Equal(new[] { "old.lic" }, Directory.GetFiles(backup).Select(Path.GetFileName));
                // Each step compares xSA process ids, so a new xSA must start on every launch.
                Process firstXsa = run.LockOwner("Agilent.SA.xSA.exe", "SA");
                Assert.NotNull(firstXsa);

                // a backup with the licensing folder's files, newer than it, is left as it is
                File.Move(Path.Combine(backup, "old.lic"), Path.Combine(backup, "new.lic"));
                // The licensing folder is made an hour older than the backup, and both hold the
                // same file name, so the backup counts as up to date.
                Directory.SetLastWriteTime(licensing, DateTime.Now.AddHours(-2));
                Directory.SetLastWriteTime(backup, DateTime.Now.AddHours(-1));
                // The time is read after it is set, so an equal time after the launch shows that
                // the backup was not rewritten.
                DateTime backupTime = Directory.GetLastWriteTime(backup);
                Assert.Equal(0, run.Launch("/n", "/s", "/t:100:100:1"));
                Assert.Equal(new[] { "new.lic" }, Directory.GetFiles(backup).Select(Path.GetFileName));
                Assert.Equal(backupTime, Directory.GetLastWriteTime(backup));
                Process secondXsa = run.LockOwner("Agilent.SA.xSA.exe", "SA");
                Assert.NotNull(secondXsa);
                Assert.NotEqual(firstXsa.Id, secondXsa.Id);

                // a backup that lacks a license is made anew; where that fails (Mono sets no access rules), the launch goes on
                File.WriteAllText(Path.Combine(licensing, "added.lic"), "license");
                Assert.Equal(0, run.Launch("/n", "/s", "/t:100:100:1"));
                // The failure is logged, yet the launch still returns 0 and starts a new xSA.
                Assert.Contains("LaunchXSA.BackupLicenseFiles(): System.PlatformNotSupportedException", run.Log);
                Process thirdXsa = run.LockOwner("Agilent.SA.xSA.exe", "SA");
                Assert.NotNull(thirdXsa);
                Assert.NotEqual(secondXsa.Id, thirdXsa.Id);
            }
        }

        /// <summary>
        /// Order does not matter, and a non-.lic file in the source alone does not count as
        /// missing. A .lic file in the source that the backup lacks does count.
        /// </summary>
        [Theory]
        [InlineData("a.lic b.lic", "b.lic a.lic", false)]
        [InlineData("a.lic b.lic readme.txt", "a.lic b.lic", false)]
        [InlineData("a.lic b.lic", "a.lic", true)]
        [InlineData("a.lic b.lic", "a.lic c.lic", true)]
        public void CheckMissingFileTellsLicenseListsApart(string source, string backup, bool differ)
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            foreach (var folder in new[] { Tuple.Create("source", source), Tuple.Create("backup", backup) })
            {
                Directory.CreateDirectory(Path.Combine(root, folder.Item1));
                foreach (string file in folder.Item2.Split(' '))
                    File.WriteAllText(Path.Combine(root, folder.Item1, file), string.Empty);
            }
            Assert.Equal(differ, LaunchXsa.CheckMissingFile(Path.Combine(root, "source"), Path.Combine(root, "backup")));
            Directory.Delete(root, true);
        }

        [Fact]
        public void MyDocumentsGetsTheMasterFilesItLacks()
        {
            using (LauncherRun run = new LauncherRun())
            {
                string master = Path.Combine(run.InstallFolder, "My Documents Master");
                Directory.CreateDirectory(Path.Combine(master, "SA", "state"));
                File.WriteAllText(Path.Combine(master, "SA", "state", "default.state"), "master");
                File.WriteAllText(Path.Combine(master, "readme.txt"), "master");
                // Mono's My Documents is $HOME; the user's own copy is newer than the master's
                File.WriteAllText(Path.Combine(run.Home, "readme.txt"), "user");

                Assert.Equal(0, run.Launch("/n", "/t:100:100:1"));
                Assert.Equal("master", File.ReadAllText(Path.Combine(run.Home, "SA", "state", "default.state")));
                // Only files missing from My Documents are copied, so the user's own readme.txt is
                // kept.
                Assert.Equal("user", File.ReadAllText(Path.Combine(run.Home, "readme.txt")));
            }
        }

        [Theory]
        [InlineData("4", true)]    // Verbose: ReportDebugStatus reaches the log
        [InlineData("3", false)]   // Info, the default: only what it sends to the log at Info
        public void TraceSwitchDecidesWhatReachesTheLog(string level, bool verbose)
        {
            using (LauncherRun run = new LauncherRun())
            {
                // A switches section is spliced in before the closing tag, so the launcher reads
                // the level from its own config file.
                string config = Path.Combine(run.InstallFolder, "LaunchXSA.exe.config");
                File.WriteAllText(config, File.ReadAllText(config).Replace("</configuration>",
                    $"<system.diagnostics><switches><add name=\"LaunchXSA\" value=\"{level}\" /></switches></system.diagnostics></configuration>"));
                run.Configure("SassiFrontPanel", "true");   // with no ..\FrontPanel folder: an exception to log

                Assert.Equal(0, run.Launch("/n", "/t:100:100:1"));
                // Only Verbose (4) lets the debug line through. The completion line and the error
                // below reach the log at both levels.
                Assert.Equal(verbose, run.Log.Contains("LaunchXSA: starting process checks ..."));
                Assert.Contains("LaunchXSA: Launch complete, elapsed time:", run.Log);
                Assert.Contains("Error LaunchXSA: Front Panel Update File Retrieval Error: System.IO.DirectoryNotFoundException", run.Log);
            }
        }
    }
}
