// Stand-in for the instrument platform's Agilent.SA.Utils library (not to be had): the launcher utilities
// that start and end the measurement application (Agilent.SA.xSA.exe), the command-line parser and the
// CPU load reading. Written from LaunchXSA's calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Agilent.SA.SystemInternal;
using Xsa.InstConfiguration;

namespace Agilent.SA.Utils
{
    /// <summary>
    /// Starts, ends and waits for the measurement application's processes.
    /// </summary>
    public class LauncherUtils : IDisposable
    {
        #region Types

        public enum ShowMessageBoxType
        {
            OkCancel
        }

        public enum VerbosityLevel
        {
            Verbose,
            Normal,
            NormalOnly
        }

        public delegate void ReportStatusDelegate(string message);
        public delegate void LogEventDelegate(string message, string context, TraceLevel messageType, VerbosityLevel verbosityLevel);
        public delegate bool ShowMessageBoxDelegate(string errMsg, string prompt, ShowMessageBoxType boxType);

        #endregion

        private const string XsaExe = "Agilent.SA.xSA.exe";
        private const int XsaTimeoutSeconds = 120;

        private readonly Dictionary<string, Process> _startedProcesses = new Dictionary<string, Process>();

        #region Events

        /// <summary>Asks the user; false means stop.</summary>
        public event ShowMessageBoxDelegate ShowMessageBoxEvent;
        public event LogEventDelegate DebugStatusEvent;
        public event ReportStatusDelegate StatusTextEvent;

        #endregion

        /// <summary>
        /// True when the configuration says the front panel is a SASSI one.
        /// </summary>
        public static bool IsSassiFp()
        {
            return ConfigureApplications.Configuration.SassiFrontPanel;
        }

        /// <summary>
        /// Ends the running xSA of each wanted configuration, after asking unless <paramref name="silentlyKill"/>.
        /// </summary>
        /// <returns>false when the user chose not to go on</returns>
        public bool KillRunningXSA(bool silentlyKill, Dictionary<string, bool> processConfigurations)
        {
            foreach (string name in processConfigurations.Where(p => p.Value).Select(p => p.Key))
            {
                Process running = SingleApplication.GetOwner(XsaExe, name);
                if (running == null)
                    continue;

                string displayName = SingleApplication.GetProcConfigDisplayName(XsaExe, name);
                if (!silentlyKill && ShowMessageBoxEvent != null &&
                    !ShowMessageBoxEvent(string.Format("An instance of {0} is already running. ", displayName),
                                         "Select OK to close it and continue, or Cancel to exit.", ShowMessageBoxType.OkCancel))
                {
                    return false;
                }

                Log(string.Format("closing {0} (process {1})", displayName, running.Id), TraceLevel.Info, VerbosityLevel.Normal);
                try
                {
                    running.Kill();
                    // Mono cannot wait for a process it did not start: look until the lock's owner is gone
                    DateTime timeout = DateTime.Now.AddSeconds(XsaTimeoutSeconds);
                    while (SingleApplication.GetOwner(XsaExe, name) != null && DateTime.Now < timeout)
                        Thread.Sleep(100);
                }
                catch (Exception ex)
                {
                    Log(string.Format("{0} could not be closed: {1}", displayName, ex.Message), TraceLevel.Warning, VerbosityLevel.Normal);
                }
            }
            return true;
        }

        /// <summary>
        /// Starts Agilent.SA.xSA.exe /Process:&lt;name&gt; for each configuration marked true that is not running.
        /// </summary>
        /// <returns>true when it started one</returns>
        public bool RunMultipleSA(CmdLineArgs args, Dictionary<string, bool> processConfigurations)
        {
            bool started = false;
            foreach (string name in processConfigurations.Where(p => p.Value).Select(p => p.Key).ToList())
            {
                string displayName = SingleApplication.GetProcConfigDisplayName(XsaExe, name);
                if (SingleApplication.IsAlreadyRunning(XsaExe, name, false, true))
                {
                    Log(displayName + " is already running", TraceLevel.Info, VerbosityLevel.Verbose);
                    continue;
                }
                if (started)
                    Thread.Sleep(args.LaunchStaggerSeconds * 1000);

                StatusTextEvent?.Invoke(string.Format("Launching {0} ...", displayName));
                ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, XsaExe), "/Process:" + name);
                startInfo.UseShellExecute = false;
                _startedProcesses[name] = Process.Start(startInfo);
                Log(string.Format("started {0} (process {1})", displayName, _startedProcesses[name].Id), TraceLevel.Info, VerbosityLevel.Normal);
                started = true;
            }
            return started;
        }

        /// <summary>
        /// When xSA was started, waits until each started process holds its instance, has ended, or a time-out.
        /// </summary>
        public void OverlapWithXSA(bool xsaLaunched, CmdLineArgs args)
        {
            if (!xsaLaunched)
                return;

            StatusTextEvent?.Invoke("Waiting for xSA to start ...");
            DateTime timeout = DateTime.Now.AddSeconds(XsaTimeoutSeconds);
            while (_startedProcesses.Any(p => !p.Value.HasExited && !SingleApplication.IsAlreadyRunning(XsaExe, p.Key, false, true)))
            {
                if (DateTime.Now > timeout)
                {
                    Log("timed out waiting for xSA to start", TraceLevel.Warning, VerbosityLevel.Normal);
                    return;
                }
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Copies the master folder's files that My Documents lacks or holds older, <paramref name="maxDepth"/>
        /// folders deep (-1: all).
        /// </summary>
        /// <returns>whether it copied any</returns>
        public bool CopyMasterToMyDocuments(string masterFolder, int maxDepth)
        {
            return CopyFolder(masterFolder, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), maxDepth);
        }

        private bool CopyFolder(string source, string target, int maxDepth)
        {
            if (!Directory.Exists(source))
                return false;

            bool copied = false;
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                string destination = Path.Combine(target, Path.GetFileName(file));
                if (File.Exists(destination) && File.GetLastWriteTime(destination) >= File.GetLastWriteTime(file))
                    continue;
                try
                {
                    File.Copy(file, destination, true);
                    copied = true;
                    Log("copied " + destination, TraceLevel.Verbose, VerbosityLevel.Verbose);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Log(string.Format("could not copy {0}: {1}", destination, ex.Message), TraceLevel.Warning, VerbosityLevel.Normal);
                }
            }
            if (maxDepth != 0)
            {
                foreach (string folder in Directory.GetDirectories(source))
                    copied |= CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)), maxDepth - 1);
            }
            return copied;
        }

        private void Log(string message, TraceLevel messageType, VerbosityLevel verbosityLevel)
        {
            DebugStatusEvent?.Invoke(message, "LauncherUtils", messageType, verbosityLevel);
        }

        public void Dispose()
        {
            foreach (Process process in _startedProcesses.Values)
                process.Dispose();
            _startedProcesses.Clear();
        }

        /// <summary>
        /// The launcher's command line: /name[:p1[:p2...]] or -name, case-insensitive, through the parse table.
        /// </summary>
        public class CmdLineArgs
        {
            private readonly List<ArgumentDefinitionBase> _parseTable = new List<ArgumentDefinitionBase>();
            private readonly List<ArgumentParseError> _parseErrors = new List<ArgumentParseError>();
            private readonly BoolArgumentDefinition _showUsageArg = new BoolArgumentDefinition("?", "Show this usage text", "[/?]", false, null, true);
            private readonly BoolArgumentDefinition _quietArg = new BoolArgumentDefinition("q", "Quiet: show no status form", "[/q]", false, null, true);
            private readonly BoolArgumentDefinition _simulateArg = new BoolArgumentDefinition("sim", "Simulate system changes instead of making them", "[/sim]", false, null, true);
            private readonly ProcessArgumentDefinition _processArg = new ProcessArgumentDefinition();

            public CmdLineArgs(string[] args)
            {
                CreateParseTable();
                foreach (string arg in args)
                    Parse(arg);

                ProcessConfigurations = new Dictionary<string, bool>();
                foreach (ProcessConfiguration process in ConfigureApplications.Configuration.Processes.Where(p => p.Enabled))
                {
                    ProcessConfigurations[process.Name] = HasProcessArgument
                        ? _processArg.Names.Contains(process.Name, StringComparer.OrdinalIgnoreCase)
                        : process.Startup;
                }
            }

            #region Parse table

            protected virtual void CreateParseTable()
            {
                AddToParseTable(_showUsageArg);
                AddToParseTable(_quietArg);
                AddToParseTable(_simulateArg);
                AddToParseTable(_processArg);
            }

            protected void AddToParseTable(ArgumentDefinitionBase definition)
            {
                _parseTable.Add(definition);
            }

            private void Parse(string arg)
            {
                string[] parts = arg.Length > 1 && (arg[0] == '/' || arg[0] == '-') ? arg.Substring(1).Split(':') : new[] { string.Empty };
                ArgumentDefinitionBase definition = _parseTable.FirstOrDefault(d => string.Equals(d.Name, parts[0], StringComparison.OrdinalIgnoreCase));
                ArgumentData data = new ArgumentData(parts.Skip(1).ToList());

                if (definition == null)
                    _parseErrors.Add(new ArgumentParseError(string.Format("Unknown argument '{0}'", arg), EventLogEntryType.Error));
                else if (definition.IsSwitch && data.Parameters.Count > 0)
                    _parseErrors.Add(new ArgumentParseError(string.Format("Argument '{0}' takes no parameters", arg), EventLogEntryType.Error));
                else if (!definition.ParseArgumentData(data, _parseErrors))
                    _parseErrors.Add(new ArgumentParseError(string.Format("Argument '{0}' could not be parsed", arg), EventLogEntryType.Error));
                else
                    Trace.WriteLine(string.Format("/{0}: {1}", definition.Name, definition.ValueAsString), "CmdLineArgs");
            }

            #endregion

            #region Parsed values

            public bool ParsedOK
            {
                get { return _parseErrors.Count == 0; }
            }

            public IEnumerable<ArgumentParseError> ParseErrors
            {
                get { return _parseErrors; }
            }

            /// <summary>/?</summary>
            public bool ShowUsage
            {
                get { return _showUsageArg.Value; }
            }

            /// <summary>/q: no status form</summary>
            public bool Quiet
            {
                get { return _quietArg.Value; }
            }

            /// <summary>/sim</summary>
            public bool Simulate
            {
                get { return _simulateArg.Value; }
            }

            /// <summary>
            /// Process configuration name -> launch it: the enabled configurations, marked by their startup flag,
            /// or only those named by /process:&lt;name&gt;.
            /// </summary>
            public Dictionary<string, bool> ProcessConfigurations { get; }

            public bool HasProcessArgument
            {
                get { return _processArg.Names.Count > 0; }
            }

            /// <summary>
            /// Seconds between the starts of two launches.
            /// </summary>
            public int LaunchStaggerSeconds
            {
                get { return 3; }
            }

            #endregion

            /// <summary>
            /// The usage text: the description, the synopsis, the action without arguments and each argument, wrapped to <paramref name="width"/>.
            /// </summary>
            public string CreateShowUsageText(string exeName, string description, string explicitActionText, int width)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(Wrap(description, width));
                sb.AppendLine();
                sb.AppendLine(Wrap(exeName + " " + string.Join(" ", _parseTable.Select(d => d.Usage)), width));
                sb.AppendLine();
                sb.AppendLine(Wrap("(no arguments): " + explicitActionText, width));
                foreach (ArgumentDefinitionBase definition in _parseTable)
                    sb.AppendLine(Wrap(string.Format("/{0}: {1}", definition.Name, definition.Description), width));
                return sb.ToString();
            }

            private static string Wrap(string text, int width)
            {
                StringBuilder sb = new StringBuilder();
                int lineLength = 0;
                foreach (string word in text.Split(' '))
                {
                    if (lineLength > 0 && lineLength + 1 + word.Length > width)
                    {
                        sb.AppendLine();
                        sb.Append("    ");
                        lineLength = 4;
                    }
                    else if (lineLength > 0)
                    {
                        sb.Append(' ');
                        lineLength++;
                    }
                    sb.Append(word);
                    lineLength += word.Length;
                }
                return sb.ToString();
            }

            /// <summary>
            /// /process:&lt;name&gt;[:&lt;name&gt;...], may be given more than once.
            /// </summary>
            private class ProcessArgumentDefinition : ArgumentDefinitionBase
            {
                public ProcessArgumentDefinition() : base("process", "Launch only the named process configuration", "[/process:<name>]", null, false) { }

                public List<string> Names { get; } = new List<string>();

                protected internal override bool ParseArgumentData(ArgumentData argData, List<ArgumentParseError> errorList)
                {
                    Names.AddRange(argData.Parameters.Where(p => p.Length > 0));
                    return argData.Parameters.Count > 0;
                }

                public override string ValueAsString
                {
                    get { return string.Join(", ", Names); }
                }
            }
        }
    }

    #region Argument definitions

    /// <summary>
    /// The parameters that follow an argument's name.
    /// </summary>
    public class ArgumentData
    {
        public ArgumentData(List<string> parameters)
        {
            Parameters = parameters;
        }

        public List<string> Parameters { get; }
    }

    /// <summary>
    /// A problem found while parsing the command line.
    /// </summary>
    public class ArgumentParseError
    {
        private readonly string _message;

        public ArgumentParseError(string message, EventLogEntryType severity)
        {
            _message = message;
            Severity = severity;
        }

        public EventLogEntryType Severity { get; }

        public override string ToString()
        {
            return _message;
        }
    }

    /// <summary>
    /// One argument of the parse table.
    /// </summary>
    public class ArgumentDefinitionBase
    {
        /// <param name="isSwitch">true when the argument takes no parameters</param>
        public ArgumentDefinitionBase(string name, string description, string usage, string[] aliases, bool isSwitch)
        {
            Name = name;
            Description = description;
            Usage = usage;
            IsSwitch = isSwitch;
        }

        public string Name { get; }
        public string Description { get; }
        public string Usage { get; }
        internal bool IsSwitch { get; }

        /// <summary>
        /// Takes the argument's parameters; false when they are not valid.
        /// </summary>
        protected internal virtual bool ParseArgumentData(ArgumentData argData, List<ArgumentParseError> errorList)
        {
            return true;
        }

        public virtual string ValueAsString
        {
            get { return string.Empty; }
        }
    }

    /// <summary>
    /// An argument that is true when given.
    /// </summary>
    public class BoolArgumentDefinition : ArgumentDefinitionBase
    {
        public BoolArgumentDefinition(string name, string description, string usage, bool defaultValue, string[] aliases, bool isSwitch)
            : base(name, description, usage, aliases, isSwitch)
        {
            Value = defaultValue;
        }

        public bool Value { get; private set; }

        protected internal override bool ParseArgumentData(ArgumentData argData, List<ArgumentParseError> errorList)
        {
            Value = true;
            return true;
        }

        public override string ValueAsString
        {
            get { return Value.ToString(); }
        }
    }

    /// <summary>
    /// An argument with a value of type T, set by the subclass's parse.
    /// </summary>
    public class ArgumentDefinition<T> : ArgumentDefinitionBase
    {
        public ArgumentDefinition(string name, string description, string usage, T defaultValue)
            : base(name, description, usage, null, false)
        {
            Value = defaultValue;
        }

        public T Value { get; protected set; }

        public override string ValueAsString
        {
            get { return Convert.ToString(Value); }
        }
    }

    #endregion

    /// <summary>
    /// Readings of the machine's state.
    /// </summary>
    public static class SystemUtils
    {
        private static PerformanceCounter _processorTime;

        /// <summary>
        /// The machine's CPU load in percent.
        /// </summary>
        public static float GetPercentProcessorTime()
        {
            if (_processorTime == null)
                _processorTime = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            return _processorTime.NextValue();
        }
    }
}
