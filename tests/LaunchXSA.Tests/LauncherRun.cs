using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

// runs of LaunchXSA look at the machine's processes and share one display: one test at a time
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LaunchXSA.Tests
{
    /// <summary>
    /// One run of LaunchXSA.exe as a user starts it: a copy of the build output as its install folder,
    /// its own HOME and TMPDIR, under Mono. Ends what it leaves running (LaunchXSA, xSA) when disposed.
    /// </summary>
    public sealed class LauncherRun : IDisposable
    {
        public LauncherRun()
        {
            // A new GUID folder per run, so runs never share locks, logs, registry or panel state.
            Root = Path.Combine(Path.GetTempPath(), "LaunchXSA.Tests", Guid.NewGuid().ToString("N"));
            InstallFolder = Path.Combine(Root, "Applications");
            Home = Path.Combine(Root, "home");
            Temp = Path.Combine(Root, "tmp");
            Directory.CreateDirectory(InstallFolder);
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(Temp);
            // Only the top-level files of the test output are copied, which include LaunchXSA.exe
            // and its xSAConfiguration.xml. Subfolders are not copied.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(InstallFolder, Path.GetFileName(file)));
        }

        /// <summary>
        /// Empty until the first Start, so Window accepts any matching window before then.
        /// </summary>
        private string[] _windowsBefore = new string[0];

        public string Root { get; }
        public string InstallFolder { get; }
        public string Home { get; }
        public string Temp { get; }

        public string Log
        {
            get
            {
                // Under Home, because the launcher runs with HOME set to it.
                string log = Path.Combine(Home, ".local", "share", "Agilent", "SA", "MessageLog.txt");
                return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
            }
        }

        /// <summary>
        /// The front panel stand-in's state file.
        /// </summary>
        public string PanelStateFile
        {
            get { return Path.Combine(Temp, "sassifp.state"); }
        }

        /// <summary>
        /// A value of the run's user registry, as Mono keeps it under $HOME/.mono/registry; string arrays joined by commas; null when it is not there.
        /// </summary>
        public string RegistryValue(string key, string name)
        {
            string values = RegistryFile(key);
            // Mono keeps each value as a "value" element with a name attribute. String arrays are
            // kept as child "string" elements.
            XElement value = File.Exists(values) ? XDocument.Load(values).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name) : null;
            return value == null ? null : value.Elements("string").Any() ? string.Join(",", value.Elements("string").Select(e => e.Value)) : value.Value;
        }

        /// <summary>
        /// The file in which Mono keeps the values of <paramref name="key"/>.
        /// </summary>
        public string RegistryFile(string key)
        {
            // The key is lower-cased and its backslashes become slashes: "Software\Agilent" gives
            // "software/agilent".
            return Path.Combine(Home, ".mono", "registry", "CurrentUser", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        }

        /// <summary>
        /// Writes InstalledConfig.xml with the installed physics implementation.
        /// </summary>
        public void Install(string physicsImplementation)
        {
            File.WriteAllText(Path.Combine(InstallFolder, "InstalledConfig.xml"), $"<InstalledConfig><PhysicsImpl>{physicsImplementation}</PhysicsImpl></InstalledConfig>");
        }

        /// <summary>
        /// Has this test process hold the single-instance lock of LaunchXSA.exe and <paramref name="key"/>, as another launcher would.
        /// </summary>
        public void HoldLauncherLock(string key)
        {
            // The lock holds this test process's id, which LockOwner treats as a live owner.
            File.WriteAllText(LockFile("LaunchXSA.exe", key), Process.GetCurrentProcess().Id.ToString());
        }

        /// <summary>
        /// Sets one element of the stand-in's instrument configuration.
        /// </summary>
        public void Configure(string element, string value)
        {
            // The element must already exist in the configuration. Otherwise Element returns null
            // and setting Value throws NullReferenceException.
            EditConfiguration(root => root.Element(element).Value = value);
        }

        /// <summary>
        /// Replaces the process configurations; each is "name:startup[:physics implementation]".
        /// </summary>
        public void ConfigureProcesses(params string[] processes)
        {
            // "SA:true" gives Name="SA", DisplayName="SA Application", PhysicsImpl="XSeries",
            // Enabled="true" and Startup="true". An entry with fewer than two parts throws
            // IndexOutOfRangeException.
            EditConfiguration(root => root.Element("ProcessConfigurations").ReplaceNodes(processes.Select(p => p.Split(':')).Select(p =>
                new XElement("Process", new XAttribute("Name", p[0]), new XAttribute("DisplayName", p[0] + " Application"),
                    new XAttribute("PhysicsImpl", p.Length > 2 ? p[2] : "XSeries"), new XAttribute("Enabled", "true"), new XAttribute("Startup", p[1])))));
        }

        private void EditConfiguration(Action<XElement> edit)
        {
            string file = Path.Combine(InstallFolder, "xSAConfiguration.xml");
            XDocument configuration = XDocument.Load(file);
            edit(configuration.Root);
            configuration.Save(file);
        }

        /// <summary>
        /// Windows to answer while LaunchXSA runs: title -> the keys xdotool types into it once it shows (null: none).
        /// </summary>
        public Dictionary<string, string> Answers { get; } = new Dictionary<string, string>();

        /// <summary>
        /// The titles of the windows of <see cref="Answers"/> that showed during the last launch.
        /// </summary>
        public List<string> WindowsShown { get; } = new List<string>();

        /// <summary>
        /// Runs LaunchXSA.exe with <paramref name="args"/> until it ends, answering windows as it goes; returns its exit code.
        /// </summary>
        public int Launch(params string[] args)
        {
            // Cleared so that WindowsShown covers this launch only, and so each answer is typed
            // once per launch.
            WindowsShown.Clear();
            string exitCode = Start(args);
            DateTime timeout = DateTime.Now.AddMinutes(3);
            // The redirection creates the file before echo writes into it, so an empty file means
            // the code is not there yet.
            while (!File.Exists(exitCode) || File.ReadAllText(exitCode).Trim().Length == 0)
            {
                if (DateTime.Now > timeout)
                    throw new TimeoutException("LaunchXSA.exe did not end");
                Thread.Sleep(250);
                foreach (KeyValuePair<string, string> answer in Answers.Where(a => !WindowsShown.Contains(a.Key)))
                {
                    string window = Window(answer.Key);
                    if (window == null)
                        continue;
                    WindowsShown.Add(answer.Key);
                    // Gives the window a second to take keys before typing into it.
                    Thread.Sleep(1000);
                    if (answer.Value != null)
                        SendKeys(window, answer.Value);
                }
            }
            // The shell's $? of the mono command.
            return int.Parse(File.ReadAllText(exitCode));
        }

        /// <summary>
        /// Starts LaunchXSA.exe with <paramref name="args"/>, by its full path, so that <see cref="Dispose"/> finds what the run
        /// leaves running. Mono's Process was seen to miss the end of a child now and then: a shell writes the exit code to a file.
        /// </summary>
        /// <returns>the file that receives LaunchXSA's exit code</returns>
        public string Start(params string[] args)
        {
            string exitCode = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".exitcode");
            // Each argument is single-quoted so that bash passes it whole. Arguments are taken to
            // hold no single quote.
            string command = string.Join(" ", new[] { "mono", Path.Combine(InstallFolder, "LaunchXSA.exe") }.Concat(args).Select(a => $"'{a}'"));
            ProcessStartInfo startInfo = new ProcessStartInfo("bash", $"-c \"{command}; echo $? > '{exitCode}'\"");
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = InstallFolder;
            // With HOME and TMPDIR set, the log, the Mono registry, the lock files and the panel
            // state all land in this run's folders.
            startInfo.EnvironmentVariables["HOME"] = Home;
            startInfo.EnvironmentVariables["TMPDIR"] = Temp;
            // Windows already visible, such as one from an earlier run, are recorded so that
            // Window ignores them.
            _windowsBefore = Xdotool("search --onlyvisible --name .").Split('\n');
            // Not waited on: Launch polls the exit code file instead.
            Process.Start(startInfo).Dispose();
            return exitCode;
        }

        /// <summary>
        /// The visible window whose title matches <paramref name="title"/>, once it shows within twenty seconds; null when it does not.
        /// </summary>
        public string FindWindow(string title)
        {
            // 80 × 250 ms = 20 seconds.
            for (int i = 0; i < 80; i++)
            {
                string window = Window(title);
                Thread.Sleep(250);
                if (window != null)
                    return window;
            }
            return null;
        }

        /// <summary>
        /// A visible window whose title matches <paramref name="title"/> that was not there before the last start, or null.
        /// </summary>
        private string Window(string title)
        {
            // xdotool takes the title as a regular expression, so "^LaunchXSA$" matches only that
            // exact title.
            return Xdotool($"search --onlyvisible --name \"{title}\"").Split('\n').Select(w => w.Trim())
                .FirstOrDefault(w => w.Length > 0 && !_windowsBefore.Contains(w));
        }

        /// <summary>
        /// Types <paramref name="keys"/> into the window and gives it half a second to take them.
        /// </summary>
        public static void SendKeys(string window, string keys)
        {
            // --sync waits until the window has focus, and keys are typed 300 ms apart.
            Xdotool($"windowfocus --sync {window} key --delay 300 {keys}");
            Thread.Sleep(500);
        }

        public static int WindowHeight(string window)
        {
            // xdotool prints a line such as "Geometry: 640x480". The part after the 'x' is the
            // height, here 480.
            string geometry = Xdotool("getwindowgeometry " + window).Split('\n').Single(l => l.Contains("Geometry:"));
            return int.Parse(geometry.Substring(geometry.IndexOf('x') + 1).Trim());
        }

        private static string Xdotool(string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("xdotool", arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (Process xdotool = Process.Start(startInfo))
            {
                return xdotool.StandardOutput.ReadToEnd();
            }
        }

        /// <summary>
        /// The live process holding the single-instance lock of <paramref name="exeName"/> and <paramref name="key"/>, or null.
        /// </summary>
        public Process LockOwner(string exeName, string key)
        {
            string lockFile = LockFile(exeName, key);
            if (!File.Exists(lockFile))
                return null;
            try
            {
                // ArgumentException means no process has that id. FormatException means the file
                // is empty or not yet fully written.
                Process owner = Process.GetProcessById(int.Parse(File.ReadAllText(lockFile)));
                return owner.HasExited ? null : owner;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// The single-instance lock file of <paramref name="exeName"/> and <paramref name="key"/> in the run's temp folder.
        /// </summary>
        private string LockFile(string exeName, string key)
        {
            // A null key gives "LaunchXSA.exe.lock". Otherwise, for example,
            // "Agilent.SA.xSA.exe.SA.lock".
            return Path.Combine(Temp, key == null ? exeName + ".lock" : $"{exeName}.{key}.lock");
        }

        /// <summary>
        /// The lock's live owner, once it shows within ten seconds; for runs that do not wait for the xSA they start.
        /// </summary>
        public Process WaitForLockOwner(string exeName, string key)
        {
            // At most 40 × 250 ms = 10 seconds.
            for (int i = 0; i < 40 && LockOwner(exeName, key) == null; i++)
                Thread.Sleep(250);
            return LockOwner(exeName, key);
        }

        /// <summary>
        /// The command line of a running process.
        /// </summary>
        public static string CommandLine(Process process)
        {
            // /proc separates arguments with NUL characters, which become spaces here, for example
            // ".../Agilent.SA.xSA.exe /Process:SA".
            return File.ReadAllText($"/proc/{process.Id}/cmdline").Replace('\0', ' ').Trim();
        }

        /// <summary>
        /// Ends what the run leaves running (LaunchXSA, the xSA it started), then removes its folders.
        /// </summary>
        public void Dispose()
        {
            // -f matches whole command lines containing this run's install folder. That catches
            // LaunchXSA and the xSA started from the folder, but not other runs, whose GUID
            // folders differ. KILL ends them without any prompt. Waits at most 5 seconds.
            using (Process pkill = Process.Start("pkill", $"-KILL -f {InstallFolder}/"))
                pkill.WaitForExit(5000);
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

    /// <summary>
    /// Keeps one core of the machine busy until disposed.
    /// </summary>
    public sealed class BusyCore : IDisposable
    {
        /// <summary>
        /// volatile so that the spinning thread sees the stop set by Dispose.
        /// </summary>
        private volatile bool _stop;

        public BusyCore()
        {
            // A background thread, so a BusyCore that is never disposed does not keep the test
            // process alive.
            new Thread(() => { while (!_stop) { } }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _stop = true;
        }
    }
}
