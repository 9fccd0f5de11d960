// Stand-in for the instrument platform's Agilent.SA.SystemInternal library (not to be had): the message log,
// the registry helpers, single-instance locks, process look-up, asserts and the keyboard listener.
// Written from LaunchXSA's calls; Mono's own classes (Registry, Process, WinForms) do the work.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xsa.InstConfiguration;

namespace Agilent.SA.SystemInternal
{
    /// <summary>
    /// Appends one entry a message, with its time and type, to the log file under the user's folder, and to Trace.
    /// </summary>
    public class MessageLogger
    {
        private static readonly MessageLogger _instance = new MessageLogger();
        private readonly object _lockObj = new object();
        private readonly string _source = Assembly.GetEntryAssembly()?.GetName().Name ?? "Agilent.SA";

        private MessageLogger()
        {
            LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Agilent", "SA", "MessageLog.txt");
        }

        public static MessageLogger Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// The log file: Agilent/SA/MessageLog.txt under the user's local application data.
        /// </summary>
        public string LogFile { get; }

        public void Publish(string message, EventLogEntryType entryType)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, entryType, _source, message);
            Trace.WriteLine(line, "MessageLogger");
            lock (_lockObj)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                    File.AppendAllText(LogFile, line + Environment.NewLine);
                }
                catch (IOException ex)
                {
                    Trace.WriteLine(ex.Message, "MessageLogger");
                }
            }
        }

        public void PublishData(string data, EventLogEntryType entryType)
        {
            Publish(data, entryType);
        }

        public void PublishException(string context, Exception exception)
        {
            Publish(string.Format("{0}: {1}", context, exception), EventLogEntryType.Error);
        }
    }

    /// <summary>
    /// The registry keys of the signal analyzer, under HKEY_CURRENT_USER.
    /// </summary>
    public static class RegistryKeys
    {
        public const string Root = @"Software\Agilent\SA";
        public const string LlsaConfigK = Root + @"\LLSA\Config";
        public const string LlsaLaunchConfigK = Root + @"\LLSA\LaunchConfig";
    }

    /// <summary>
    /// Reads and writes values under HKEY_CURRENT_USER.
    /// </summary>
    public static class RegHelper
    {
        public static bool TryGetKeyValue(string key, string name, out int value)
        {
            return TryGetValue(key, name, out value);
        }

        public static bool TryGetKeyValue(string key, string name, out string value)
        {
            return TryGetValue(key, name, out value);
        }

        public static bool TryGetKeyValue(string key, string name, out string[] value)
        {
            return TryGetValue(key, name, out value);
        }

        public static void SetKeyValue(string key, string name, int value)
        {
            SetValue(key, name, value);
        }

        public static void SetKeyValue(string key, string name, string value)
        {
            SetValue(key, name, value);
        }

        /// <summary>
        /// True when the folder's last write time differs from the one stored under <paramref name="name"/>.
        /// </summary>
        public static bool IsFolderModified(string key, string name, string folder, out DateTime lastModified)
        {
            lastModified = Directory.GetLastWriteTime(folder);
            string stored;
            return !TryGetKeyValue(key, name, out stored) || stored != lastModified.ToString();
        }

        internal static void SetValue(string key, string name, object value)
        {
            using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(key))
            {
                regKey.SetValue(name, value);
            }
        }

        private static bool TryGetValue<T>(string key, string name, out T value)
        {
            using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(key))
            {
                object found = regKey?.GetValue(name);
                value = found is T ? (T)found : default(T);
                return found is T;
            }
        }
    }

    /// <summary>
    /// Single-instance locks per exe and process configuration that hold across processes: a lock file holding
    /// the owner's process id, in the temp folder for all users or under the user's local application data.
    /// A dead owner frees it.
    /// </summary>
    public static class SingleApplication
    {
        /// <summary>
        /// True when another live process holds the lock of <paramref name="exeName"/> and <paramref name="key"/>;
        /// otherwise takes the lock when <paramref name="acquire"/> is set.
        /// </summary>
        public static bool IsAlreadyRunning(string exeName, string key, bool acquire, bool allUsers)
        {
            string lockFile = LockFile(exeName, key, allUsers);
            while (true)
            {
                int owner = ReadOwner(lockFile);
                if (owner == Process.GetCurrentProcess().Id)
                    return false;
                if (owner != 0 && IsAlive(owner))
                    return true;
                if (owner != 0)
                    File.Delete(lockFile);
                if (!acquire)
                    return false;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(lockFile));
                    using (StreamWriter writer = new StreamWriter(new FileStream(lockFile, FileMode.CreateNew, FileAccess.Write, FileShare.Read)))
                    {
                        writer.Write(Process.GetCurrentProcess().Id);
                    }
                    return false;
                }
                catch (IOException)
                {
                    // another process took it first: look at its owner
                }
            }
        }

        /// <summary>
        /// Frees the lock when this process holds it.
        /// </summary>
        public static void ReleaseSingleInstance(string exeName, string key)
        {
            foreach (bool allUsers in new[] { true, false })
            {
                string lockFile = LockFile(exeName, key, allUsers);
                if (ReadOwner(lockFile) == Process.GetCurrentProcess().Id)
                    File.Delete(lockFile);
            }
        }

        /// <summary>
        /// The display name of the process configuration <paramref name="key"/>.
        /// </summary>
        public static string GetProcConfigDisplayName(string exeName, string key)
        {
            ProcessConfiguration process = ConfigureApplications.Configuration.Processes.FirstOrDefault(p => p.Name == key);
            return process != null ? process.DisplayName : string.Format("{0} /Process:{1}", exeName, key);
        }

        /// <summary>
        /// The live process that holds the lock, or null.
        /// </summary>
        internal static Process GetOwner(string exeName, string key)
        {
            int owner = ReadOwner(LockFile(exeName, key, true));
            return owner != 0 && IsAlive(owner) ? Process.GetProcessById(owner) : null;
        }

        private static string LockFile(string exeName, string key, bool allUsers)
        {
            string folder = allUsers ? Path.GetTempPath() : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(folder, string.IsNullOrEmpty(key) ? exeName + ".lock" : string.Format("{0}.{1}.lock", exeName, key));
        }

        /// <returns>the owner's process id; 0 when there is no lock; -1 when its owner does not finish writing it</returns>
        private static int ReadOwner(string lockFile)
        {
            for (int attempt = 0; attempt < 50; attempt++)
            {
                try
                {
                    int owner;
                    if (int.TryParse(File.ReadAllText(lockFile), out owner))
                        return owner;
                }
                catch (IOException)
                {
                    if (!File.Exists(lockFile))
                        return 0;
                }
                Thread.Sleep(10);
            }
            return -1;
        }

        private static bool IsAlive(int processId)
        {
            if (processId < 0)
                return true;
            try
            {
                return !Process.GetProcessById(processId).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Looks for running processes.
    /// </summary>
    public static class ProcessControl
    {
        /// <summary>
        /// True when a process of <paramref name="exeName"/> runs. Mono names every managed process "mono-sgen",
        /// so the command line of each process is looked at too.
        /// </summary>
        public static bool IsProcessRunning(string exeName)
        {
            string processName = Path.GetFileNameWithoutExtension(exeName);
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    if (string.Equals(process.ProcessName, processName, StringComparison.OrdinalIgnoreCase))
                        return true;
                    string cmdLine = string.Format("/proc/{0}/cmdline", process.Id);
                    if (File.Exists(cmdLine) && File.ReadAllText(cmdLine).Split('\0')
                            .Any(arg => string.Equals(Path.GetFileName(arg), exeName, StringComparison.OrdinalIgnoreCase)))
                        return true;
                }
                catch (Exception)
                {
                    // the process ended while we looked at it
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Assertions that log instead of stopping the program.
    /// </summary>
    public static class AssertUtil
    {
        public static void DebugAssert(string context, bool condition, string message, string detail, Exception exception)
        {
            if (condition)
                return;
            string text = string.Format("Assertion failed in {0}: {1} {2}", context, message, detail);
            if (exception != null)
                MessageLogger.Instance.PublishException(text, exception);
            else
                MessageLogger.Instance.Publish(text, EventLogEntryType.Error);
        }
    }

    /// <summary>
    /// Raises <see cref="KeyDownEventHandler"/>, with KeyEventArgs, for each key press that reaches the application.
    /// </summary>
    public class KeyboardListener : IMessageFilter
    {
        private const int WM_KEYDOWN = 0x0100;
        private EventHandler _keyDown;

        public event EventHandler KeyDownEventHandler
        {
            add
            {
                if (_keyDown == null)
                    Application.AddMessageFilter(this);
                _keyDown += value;
            }
            remove
            {
                _keyDown -= value;
                if (_keyDown == null)
                    Application.RemoveMessageFilter(this);
            }
        }

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg == WM_KEYDOWN && _keyDown != null)
                _keyDown(this, new KeyEventArgs((Keys)(int)m.WParam | Control.ModifierKeys));
            return false;
        }
    }
}
