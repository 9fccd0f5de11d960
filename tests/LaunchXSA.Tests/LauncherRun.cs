using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LaunchXSA.Tests
{
    /// <summary>
    /// One run of LaunchXSA.exe as a user starts it: a copy of the build output as its install folder,
    /// its own HOME and TMPDIR, under Mono. Ends the xSA processes it leaves behind when disposed.
    /// </summary>
    public sealed class LauncherRun : IDisposable
    {
        public LauncherRun()
        {
            Root = Path.Combine(Path.GetTempPath(), "LaunchXSA.Tests", Guid.NewGuid().ToString("N"));
            InstallFolder = Path.Combine(Root, "Applications");
            Home = Path.Combine(Root, "home");
            Temp = Path.Combine(Root, "tmp");
            Directory.CreateDirectory(InstallFolder);
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(Temp);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(InstallFolder, Path.GetFileName(file)));
        }

        public string Root { get; }
        public string InstallFolder { get; }
        public string Home { get; }
        public string Temp { get; }

        public string Log
        {
            get
            {
                string log = Path.Combine(Home, ".local", "share", "Agilent", "SA", "MessageLog.txt");
                return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
            }
        }

        /// <summary>
        /// Writes the stand-in's instrument configuration; each process is "name:startup".
        /// </summary>
        public void Configure(string modelNumber, bool allowMultiInstance, params string[] processes)
        {
            string processElements = string.Concat(processes.Select(p => p.Split(':')).Select(p =>
                $"<Process Name=\"{p[0]}\" DisplayName=\"{p[0]} Application\" PhysicsImpl=\"XSeries\" Enabled=\"true\" Startup=\"{p[1]}\" />"));
            File.WriteAllText(Path.Combine(InstallFolder, "xSAConfiguration.xml"),
                $"<xSAConfiguration><ModelNumber>{modelNumber}</ModelNumber><ModelDescription>Test Analyzer</ModelDescription>" +
                $"<AllowMultiInstance>{allowMultiInstance.ToString().ToLower()}</AllowMultiInstance><UiType>WinForms</UiType>" +
                $"<SassiFrontPanel>false</SassiFrontPanel><ProcessConfigurations>{processElements}</ProcessConfigurations></xSAConfiguration>");
        }

        /// <summary>
        /// Runs LaunchXSA.exe with <paramref name="args"/> until it ends; returns its exit code.
        /// </summary>
        public int Launch(params string[] args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "LaunchXSA.exe " + string.Join(" ", args));
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = InstallFolder;
            startInfo.EnvironmentVariables["HOME"] = Home;
            startInfo.EnvironmentVariables["TMPDIR"] = Temp;
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process launcher = Process.Start(startInfo))
            {
                if (!launcher.WaitForExit(180000))
                {
                    launcher.Kill();
                    throw new TimeoutException("LaunchXSA.exe did not end");
                }
                return launcher.ExitCode;
            }
        }

        /// <summary>
        /// The live process holding the single-instance lock of <paramref name="exeName"/> and <paramref name="key"/>, or null.
        /// </summary>
        public Process LockOwner(string exeName, string key)
        {
            string lockFile = Path.Combine(Temp, key == null ? exeName + ".lock" : $"{exeName}.{key}.lock");
            if (!File.Exists(lockFile))
                return null;
            try
            {
                Process owner = Process.GetProcessById(int.Parse(File.ReadAllText(lockFile)));
                return owner.HasExited ? null : owner;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// The command line of a running process.
        /// </summary>
        public static string CommandLine(Process process)
        {
            return File.ReadAllText($"/proc/{process.Id}/cmdline").Replace('\0', ' ').Trim();
        }

        public void Dispose()
        {
            foreach (string lockFile in Directory.GetFiles(Temp, "Agilent.SA.xSA.exe*.lock"))
            {
                try
                {
                    Process.GetProcessById(int.Parse(File.ReadAllText(lockFile))).Kill();
                }
                catch (Exception)
                {
                    // already ended
                }
            }
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
                // a process still writes there
            }
        }
    }
}
