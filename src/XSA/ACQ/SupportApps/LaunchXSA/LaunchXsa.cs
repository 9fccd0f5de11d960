using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Xml;

using Xsa.InstConfiguration;

using Keysight.FrontPanel;
using Keysight.SA.InstConfInterfaces;

using Agilent.Sa.SystemBase;

using Agilent.SA.Utils;
using Agilent.SA.SystemInternal;
using Agilent.SA.WindowsAPI;
using Agilent.SA.IACUI;

using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
namespace Agilent.SA.Utility
{
    public static class LaunchXsa
    {
        /// <summary>
        /// Maximum time to wait for CPU load to drop, in minutes, shrinking as cores are added.
        /// With 1 core it is 0.15 + 1.5 = 1.65 min (99 s), with 4 cores 0.525 min (31.5 s), and
        /// with 8 cores 0.3375 min (about 20 s).
        /// </summary>
        private static readonly double MaxCpuWaitMinutes = 0.15 + 1.5 / System.Environment.ProcessorCount; 

        private const int Default_cpuHistorySeconds = 4;
        private const int Default_waitForCpuBusyAvgThreshold = 5;
        private const int Default_waitForCpuBusyMaxThreshold = 10;
        /// <summary>
        /// Bit 0 of the front panel header's extra byte, set once the LED pinmap has been written.
        /// </summary>
        private const byte HyraxLedPinmapFlag = 1;

        private static CpuBusyHistory _cpuBusyTracker = null;

        private static LaunchXsaStatusForm _statusForm = null;
        private static Keysight.SA.InstConfInterfaces.IxSAConfiguration _xSAConfig = null;
        private static Agilent.SA.Utils.LauncherUtils _launcherUtils = null;
        private static LaunchXsaCmdLine _launcherArgs = null;
        private static bool _exiting = false;
        private static string _fpDll = "sassifp.dll";
        private static System.Version _currentVersion;
        private static System.Version _updateVersion;
        private static bool _xsaLaunched = false;
        /// <summary>
        /// Starts signalled, so waits on it pass until FixPerformanceCounters resets it.
        /// </summary>
        private static ManualResetEvent _fixActionComplete = new ManualResetEvent(true);
        private static List<string> _processSingleAppLocksHeld = new List<string>();   // process configurations whose single-instance lock is held

        //-------------------------------------------------------------      
        private static System.Diagnostics.TraceSwitch m_debug = new System.Diagnostics.TraceSwitch("LaunchXSA", "Control debug output from LaunchXSA", "3");

        /// <summary>
        /// Adds /s, /n, /t and /cpu to the base launcher arguments.
        /// </summary>
        private class LaunchXsaCmdLine : Agilent.SA.Utils.LauncherUtils.CmdLineArgs
        {
            private NoPopupArgumentDefinition _noPopupArg = new NoPopupArgumentDefinition();
            private BoolArgumentDefinition _silentlyKill = new BoolArgumentDefinition("s", "Silently kill an existing process", "[/s]", false, null, true);
            private ThresholdArg _thresholdArg = new ThresholdArg();
            private ShowCpuStatsArgumentDefinition _showCpuStats = new ShowCpuStatsArgumentDefinition();

            public LaunchXsaCmdLine(string[] args) : base(args) { }


            protected override void CreateParseTable()
            {
                base.CreateParseTable();

                AddToParseTable(_silentlyKill);
                AddToParseTable(_noPopupArg);
                AddToParseTable(_thresholdArg);
                AddToParseTable(_showCpuStats);
            }

            public bool SilentlyKill { get { return _silentlyKill.Value; } }

            public bool DoAvMessage { get { return _noPopupArg.DoAvMessage; } }

            public bool DoAppConfig { get { return _noPopupArg.DoAppConfig; } }

            public int CpuHistorySeconds { get { return _thresholdArg.CpuHistorySeconds; } }
            public int CpuBusyAvgThreshold { get { return _thresholdArg.CpuBusyAvgThreshold; } }

            public int CpuBusyMaxThreshold { get { return _thresholdArg.CpuBusyMaxThreshold; } }

            public ShowCpuStatsEnum ShowCpuStats { get { return _showCpuStats.Value; } }

            #region Private Inner Classes

            private class NoPopupArgumentDefinition : Agilent.SA.Utils.ArgumentDefinitionBase
            {
                private bool _doAvMessage = true;
                private bool _doAppConfig = true;

                public NoPopupArgumentDefinition() : base("n", "Do not show Anti-Virus message or invoke ConfigureApplications", "[/n]", null, true) { }


                public bool DoAvMessage
                {
                    get { return _doAvMessage; }
                }

                public bool DoAppConfig
                {
                    get { return _doAppConfig; }
                }

                protected override bool ParseArgumentData(ArgumentData argData, List<ArgumentParseError> errorList)
                {
                    // Any presence of /n clears both flags; its parameters are never read.
                    _doAvMessage = false;
                    _doAppConfig = false;
                    return true;
                }

                public override string ValueAsString
                {
                    get { return $@"AvMessage={( _doAvMessage ? "Y" : "N")}, AppConfig={( _doAppConfig ? "Y" : "N")}"; }
                }
            }

            /// <summary>
            /// Parses /t:&lt;avg&gt;:&lt;max&gt;:&lt;seconds&gt;; each part is optional from the
            /// right.
            /// </summary>
            private class ThresholdArg : Agilent.SA.Utils.ArgumentDefinitionBase
            {
                private int _cpuHistorySeconds = Default_cpuHistorySeconds;
                private int _waitForCpuBusyAvgThreshold = Default_waitForCpuBusyAvgThreshold;
                private int _waitForCpuBusyMaxThreshold = Default_waitForCpuBusyMaxThreshold;

                public ThresholdArg() : base("t", "Set CPU load startup thresholds", "[/t:<CPU busy avg>:<CPU max>:<seconds of history>]", null, false) { }

                public int CpuHistorySeconds { get { return _cpuHistorySeconds; } }
                public int CpuBusyAvgThreshold { get { return _waitForCpuBusyAvgThreshold; } }
                public int CpuBusyMaxThreshold { get { return _waitForCpuBusyMaxThreshold; } }

                protected override bool ParseArgumentData(ArgumentData argData, List<ArgumentParseError> errorList)
                {
                    string[] parms = argData.Parameters.ToArray();

                    if (parms.Length > 0)
                    {
                        int n = _waitForCpuBusyAvgThreshold;
                        // TryParse writes 0 to n when it fails, so the current value is put back
                        // before clamping. For example, "/t:3:abc:20" gives Avg=3, Max=10 (default
                        // kept) and Hist=10 (clamped from 20).
                        if (!int.TryParse(parms[0], out n))
                            n = _waitForCpuBusyAvgThreshold;
                        _waitForCpuBusyAvgThreshold = n;

                        // Both thresholds have a floor of 2, and the history length is kept within
                        // 1..10 seconds. Parameters that are left out keep their defaults.
                        if (_waitForCpuBusyAvgThreshold < 2)
                            _waitForCpuBusyAvgThreshold = 2;
                    }
                    if (parms.Length > 1)
                    {
                        int n = _waitForCpuBusyMaxThreshold;
                        if (!int.TryParse(parms[1], out n))
                            n = _waitForCpuBusyMaxThreshold;
                        _waitForCpuBusyMaxThreshold = n;

                        if (_waitForCpuBusyMaxThreshold < 2)
                            _waitForCpuBusyMaxThreshold = 2;
                    }
                    if (parms.Length > 2)
                    {
                        int n = _cpuHistorySeconds;
                        if (!int.TryParse(parms[2], out n))
                            n = _cpuHistorySeconds;
                        _cpuHistorySeconds = n;

                        if (_cpuHistorySeconds < 1) _cpuHistorySeconds = 1;
                        if (_cpuHistorySeconds > 10) _cpuHistorySeconds = 10;
                    }
                    return true;
                }

                public override string ValueAsString
                {
                    get { return string.Format("Avg={0}, Max={1}, Hist={2} sec", _waitForCpuBusyAvgThreshold, _waitForCpuBusyMaxThreshold, _cpuHistorySeconds); }
                }

            }


            private class ShowCpuStatsArgumentDefinition : ArgumentDefinition<ShowCpuStatsEnum>
            {
                public ShowCpuStatsArgumentDefinition() : base("cpu", "Show CPU usage stats: None, Current, Average, Maximum, All", "[/cpu:<level>]", ShowCpuStatsEnum.None) { }

                protected override bool ParseArgumentData(ArgumentData argData, List<ArgumentParseError> errorList)
                {
                    ShowCpuStatsEnum cpu = ShowCpuStatsEnum.None;
                    foreach (var parm in argData.Parameters)
                    {
                        // Parameters ending in "cpu" are skipped. A level that does not parse adds
                        // None, and the parsed levels are OR'd, so several given together combine.
                        if (!parm.EndsWith("cpu", StringComparison.CurrentCultureIgnoreCase))
                        {
                            ShowCpuStatsEnum n = ShowCpuStatsEnum.None;
                            try { n = (ShowCpuStatsEnum)Enum.Parse(typeof(ShowCpuStatsEnum), parm, true); }
                            catch { }
                            cpu |= n;
                        }
                    }
                    Value = cpu;

                    return true;
                }
            }


            #endregion


        }


        //-------------------------------------------------------------
        /// <summary>
        /// Main entry point for Launching xSA
        /// </summary>
        /// <remarks>
        /// 1. Initializes front panel firmware update process
        /// 2. Sets MyDocuments to prepared default for xSA
        /// 3. launches an instance of each xSA process version that is not already running
        /// 
        /// </remarks>
        [STAThread]
        public static void Main(string[] args)
        {
            // Loaded first because the model checks and OkToContinueLaunch depend on it.
            _xSAConfig = ConfigureApplications.LoadXSAConfiguration("N/A");

            // Registered before any further work so that later failures are logged.
            Application.ThreadException += UnHandledExceptionCatcher;
            Thread.GetDomain().UnhandledException += DomainUnhandledExceptionCatcher;


            DateTime startTime = DateTime.Now;
            ReportDebugStatus("starting...", TraceLevel.Info, TraceLevel.Verbose);

            string path = Application.StartupPath;
            // The sassifp.dll check and the FrontPanel folder lookup use the current directory, so
            // it must be the startup folder.
            Environment.CurrentDirectory = path;
            Application.EnableVisualStyles();
            Application.DoEvents();

            // Keep track of the Network and Local login names.
            string strLocalLoginName = string.Empty;
            bool doAvMessage = true;
            bool doAppConfig = true;

            string windowsName = System.Security.Principal.WindowsIdentity.GetCurrent().Name.ToString();

            if (windowsName != null)
            {
                string[] winNameTokens = windowsName.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (winNameTokens.Length >= 2) // Workgroup network
                {
                    strLocalLoginName = winNameTokens[1];
                }
            }

            _launcherArgs = new LaunchXsaCmdLine(args);
            // Only Error-severity parse errors are shown. Warnings alone make the launcher exit
            // without a message.
            if (!_launcherArgs.ParsedOK)
            {
                bool anyErrors = false;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (ArgumentParseError parseErr in _launcherArgs.ParseErrors)
                {
                    if (parseErr.Severity == EventLogEntryType.Error)
                    {
                        anyErrors = true;
                        sb.AppendLine(parseErr.ToString());
                    }
                }

                if (anyErrors)
                {
                    MessageLogger.Instance.Publish($"{sb.ToString()}", System.Diagnostics.EventLogEntryType.Error);
                    MessageBox.Show(sb.ToString(),
                                    "Signal Analyzer Launcher",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                }

                return;
            }
            else if (_launcherArgs.ShowUsage)
            {
                ShowUsage();
                return;
            }

            doAppConfig = _launcherArgs.DoAppConfig;
            doAvMessage = _launcherArgs.DoAvMessage;

            //if running in the factory, don't show the AVMessage box.
            if (strLocalLoginName.ToLower() == "safactory")
                doAvMessage = false;

            // Faceless instruments get neither the anti-virus message nor application
            // configuration.
            if (ProductNames.IsFacelessInstrument(_xSAConfig.ModelNumber))
            {
                doAvMessage = false;
                doAppConfig = false;
            }
            if (ProductNames.IsIpEndToEndDataSupported(_xSAConfig.ModelNumber))
                doAvMessage = false;

            ReportDebugStatus("starting process checks ...", TraceLevel.Info, TraceLevel.Verbose);
            // This may take process locks and can block while another launcher is running.
            if (!OkToContinueLaunch(_launcherArgs))  return;

            if (ProcessControl.IsProcessRunning("ConfigureApplications.exe"))
            {
                string msg = "An instance of ConfigureApplications.exe is already running. " +
                             Environment.NewLine + "Please exit that instance before launching XSA.";
                MessageLogger.Instance.Publish($"Launcher::Main, {msg}", System.Diagnostics.EventLogEntryType.Error);
                MessageBox.Show(msg,
                                "Signal Analyzer Launcher",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                return;
            }

            _launcherUtils = new LauncherUtils();

            _launcherUtils.ShowMessageBoxEvent += OnLaunchUtilShowMessageBox;
            _launcherUtils.DebugStatusEvent += OnLaunchUtilLogEvent;
            _launcherUtils.StatusTextEvent += OnLaunchUtilStatusTextEvent;

            try
            {
                // The service is looked up first so that a missing service is not touched. Any
                // exception from it is ignored and the launch continues.
                if (System.ServiceProcess.ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals("XSeriesService")))
                {
                    ServiceController serviceControllerLegacy = new ServiceController("XSeriesService");
                    if (serviceControllerLegacy.Status == ServiceControllerStatus.Running && serviceControllerLegacy.Status == ServiceControllerStatus.Running)
                    {
                        // Send a custom code to XSeriesService
                        serviceControllerLegacy.ExecuteCommand(222);
                        // WaitForStatus has no timeout here; it returns once the service reports
                        // Running.
                        serviceControllerLegacy.WaitForStatus(ServiceControllerStatus.Running);
                    }
                }
            }
            catch (Exception)
            {
                //sometines the service will throw an exception due to service stop before the launch
            }

            bool launchXSA = true;

            // Arguments are joined without separators and lowercased, so any argument containing
            // "process" in any case selects the kill-and-verify branch below.
            string launchString = string.Join("",args).ToLower();

            // An explicit process argument, or single-instance mode, first closes a running xSA.
            // It then refuses to launch if any requested configuration is still running.
            if (launchString.Contains("process") || (!_xSAConfig.AllowMultiInstance))
            {
                // Check single instance flag for XSA process
                if (!_launcherUtils.KillRunningXSA(_launcherArgs.SilentlyKill, _launcherArgs.ProcessConfigurations))
                    return;

                foreach (string key in _launcherArgs.ProcessConfigurations.Keys)
                {
                    if (_launcherArgs.ProcessConfigurations[key] && SingleApplication.IsAlreadyRunning("Agilent.SA.xSA.exe", key, false, true))
                    {
                        string displayName = SingleApplication.GetProcConfigDisplayName("Agilent.SA.xSA.exe", key);

                        string msg = $@"An instance of {displayName} is already running, and it could not be closed automatically. Please close the other instance of {displayName} before proceeding. Check if the process is running under a different user.";
                        ReportDebugStatus("xSA already running, exiting", TraceLevel.Error, TraceLevel.Info);
                        MessageLogger.Instance.Publish($"Launcher::Main, {msg}", System.Diagnostics.EventLogEntryType.Error);
                        MessageBox.Show(msg,
                            "Signal Analyzer Launcher",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        return;
                    }
                }
            }
            else
            {
                int processedCount = 0;
                // The loop walks a copy so that it can clear entries in
                // _launcherArgs.ProcessConfigurations while enumerating. The cleared entries are
                // then skipped by RunMultipleSA.
                Dictionary<string, bool> processConfigurationList = new Dictionary<string, bool>(_launcherArgs.ProcessConfigurations);

                foreach (string key in processConfigurationList.Keys)
                {
                    if (!processConfigurationList[key])
                        processedCount++;
                    else if (SingleApplication.IsAlreadyRunning("Agilent.SA.xSA.exe", key, false, true))
                    {
                        // might have just been launched from FactoryTest or CommandLine
                        _launcherArgs.ProcessConfigurations[key] = false;
                        processedCount++;
                    }
                }
                // Nothing is launched when every configuration is either disabled or already
                // running.
                if (processConfigurationList.Count == processedCount)
                    launchXSA = false;
            }

            if (launchXSA)
            {
                if (!_launcherArgs.Quiet)
                {
                    // start  xSA processes
                    // put up a form to provide status while we wait until we can let the xSA process run
                    try
                    {
                        ReportDebugStatus( "showing Status Form", TraceLevel.Info, TraceLevel.Verbose);

                        _statusForm = new LaunchXsaStatusForm("Initializing pre-launch checks ...", _launcherArgs.ShowCpuStats);
                        // the checks start once the form is loaded, so that their thread invokes it
                        _statusForm.Load += (sender, e) => ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadedCheckAndLaunch), new object[] { args,
                        doAvMessage, doAppConfig, _launcherArgs.ProcessConfigurations});
                        // Blocks until ExitLaunch calls Application.Exit.
                        Application.Run(_statusForm);
                    }
                    catch (System.Exception ex)
                    {
                        ReportDebugStatus( string.Format("{0} caught launching xSA: {1}", ex.GetType().Name, ex.Message), TraceLevel.Error, TraceLevel.Verbose);
                        MessageLogger.Instance.PublishException("LaunchXSA", ex);
                    }
                }
                else
                {
                    ReportDebugStatus( "no Status Form", TraceLevel.Info, TraceLevel.Verbose);

                    // Quiet mode runs on the main thread with no form, so _statusForm stays null.
                    // Status text then goes to ReportDebugStatus instead.
                    CheckRequirementsAndLaunch(args,
                                    doAvMessage, doAppConfig, _launcherArgs.ProcessConfigurations);
                }
            }

            // Cleanup reached after either launch path and also when nothing needed launching.
            if (_cpuBusyTracker != null)
                _cpuBusyTracker.Dispose();

            if (_launcherUtils != null)
            {
                _launcherUtils.StatusTextEvent -= new LauncherUtils.ReportStatusDelegate(OnLaunchUtilStatusTextEvent);
                _launcherUtils.DebugStatusEvent -= new LauncherUtils.LogEventDelegate(OnLaunchUtilLogEvent);
                _launcherUtils.ShowMessageBoxEvent -= OnLaunchUtilShowMessageBox;
                _launcherUtils.Dispose();
                _launcherUtils = null;
            }

            // on exit
            // release application lock
            SingleApplication.ReleaseSingleInstance("LaunchXSA.exe", null);
            // Releases the per-configuration locks that OkToContinueLaunch recorded in
            // _processSingleAppLocksHeld.
            ReleaseAllProcessConfigLocks();

            TimeSpan elapsedTime = DateTime.Now - startTime;
            ReportDebugStatus( string.Format("Launch complete, elapsed time: {0} seconds", elapsedTime.TotalSeconds.ToString("0.000")), TraceLevel.Info, TraceLevel.Info);

        }  // Main()


        private static bool OkToContinueLaunch(LaunchXsaCmdLine launcherArgs)
        {
            // Single-instance mode takes one launcher-wide lock. Multi-instance mode instead takes
            // one lock per enabled process configuration.
            if (!_xSAConfig.AllowMultiInstance)
            {
                // check single instance flag for application
                if (SingleApplication.IsAlreadyRunning("LaunchXSA.exe", null, true, true))
                {
                    string msg = $"An instance of LaunchXSA.exe is already running. " +
                                      $"{Environment.NewLine}Please exit that instance to start another instance.";
                    MessageLogger.Instance.Publish($"Launcher::Main, {msg}", System.Diagnostics.EventLogEntryType.Error);
                    MessageBox.Show(msg,
                                    "Signal Analyzer Launcher",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                    SingleApplication.ReleaseSingleInstance("LaunchXSA.exe", null);
                    return false;
                }
                return true;
            }

            ///////////////////////////////////////////////////////
            // check single instance flag for application and all configured processes
            // Load PhysicsImplementation from InstalledConfig.xml, if not available or empty set to null
            string installedConfigFileName = "InstalledConfig.xml";
            string exeFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Any failure here leaves desiredImpl null: a missing file, a missing PhysicsImpl node
            // (NullReferenceException), or text that does not parse. All enabled configurations
            // are then used.
            PhysicsImplementationEnum? desiredImpl = null;
            PhysicsImplementationEnum phImpl = 0;

            XmlDocument installedConfigFile = new XmlDocument();
            try
            {
                bool parseSuccess = false;
                installedConfigFile.Load(Path.Combine(exeFolder, installedConfigFileName));
                XmlNode PhysicsImplNode = installedConfigFile.DocumentElement.SelectSingleNode("PhysicsImpl");

                parseSuccess = Enum.TryParse(PhysicsImplNode.InnerText, true, out phImpl);

                if (parseSuccess)
                    desiredImpl = phImpl;
            }
            catch { }

            foreach (string key in _xSAConfig.GetEnabledConfigurationNames(desiredImpl))
            {
                // Without a process argument every enabled configuration is locked; with one, only
                // those marked true.
                if (!launcherArgs.HasProcessArgument
                    || (launcherArgs.ProcessConfigurations.ContainsKey(key) && launcherArgs.ProcessConfigurations[key])
                   )
                {
                    if (SingleApplication.IsAlreadyRunning("LaunchXSA.exe", key, true, true))
                    {
                        string msg = $"An instance of LaunchXSA.exe/Process:{key} is already running. " +
                                     $"{Environment.NewLine}Please exit that instance to start another instance.";
                        MessageLogger.Instance.Publish($"Launcher::Main, {msg}", System.Diagnostics.EventLogEntryType.Error);
                        MessageBox.Show(msg,
                                        "Signal Analyzer Launcher",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Error);

                        // The conflicting key was not added yet, so only locks taken earlier in
                        // this loop are released.
                        ReleaseAllProcessConfigLocks();
                        return false;
                    }
                    _processSingleAppLocksHeld.Add(key);
                }
            }
            // If another version of the applicaiton is launching, wait till complete to avoid conflict with File access
            while (SingleApplication.IsAlreadyRunning("LaunchXSA.exe", null, true, true))
            {// Wait till currently Launch application is completed
                DateTime launchStagger = DateTime.Now.AddSeconds(launcherArgs.LaunchStaggerSeconds);
                while (DateTime.Now < launchStagger)
                {
                    if (_exiting)
                    {
                        ReleaseAllProcessConfigLocks();
                        return false;
                    }
                    Thread.Sleep(1000);
                }   // End of launchStagger time
            } // End of Wait till application is lanched

            return true;
        }

        //-------------------------------------------------------------
        private static void ReleaseAllProcessConfigLocks()
        {
            foreach (string procMapName in _processSingleAppLocksHeld)
            {
                SingleApplication.ReleaseSingleInstance("LaunchXSA.exe", procMapName);
            }
        }

        //-------------------------------------------------------------
        private static void ThreadedCheckAndLaunch(object state)
        {
            // These defaults are used if unpacking fails. A null processConfigList then makes
            // CheckRequirementsAndLaunch assert and exit.
            string[] launchArgs = new string[0];
            bool doAvMessage = true;
            bool doAppConfig = true;
            Dictionary<string, bool> processConfigList = null;

            try
            {
                object[] parm = state as object[];
                launchArgs = parm[0] as string[];
                doAvMessage = (bool)parm[1];
                doAppConfig = (bool)parm[2];
                processConfigList = (Dictionary<string, bool>)parm[3];
            }
            catch (Exception ex)
            {
                string msg = "LaunchXSA.ThreadedCheckAndLaunch() argument error" + Environment.NewLine +
                             "expect state = {string[] args, bool doAvMessage, bool doAppConfig, Dictionary<string, bool> processConfigList}";

                MessageLogger.Instance.PublishException(msg, ex);
            }

            try
            {
                CheckRequirementsAndLaunch(launchArgs, doAvMessage, doAppConfig, processConfigList);
            }
            catch (Exception e)
            {
                AssertUtil.DebugAssert("LaunchXSA.ThreadedCheckAndLaunch", false, string.Empty, string.Empty, e);
            }

            // An exit already requested, for example by missing services, skips the overlap step.
            if (_exiting) return;

            _launcherUtils.OverlapWithXSA(_xsaLaunched, _launcherArgs);
            // Closes the status form, which ends Application.Run in Main.
            ExitLaunch();
        }


        private static void CheckRequirementsAndLaunch(string[] args, bool doAvMessage, bool doAppConfig, Dictionary<string, bool> processConfigList)
        {
            // Without a configuration list there is nothing to launch; ExitLaunch still closes the
            // form.
            if (processConfigList == null)
            {
                AssertUtil.DebugAssert("LaunchXsa.CheckRequirementsAndLaunch()", false, "processConfigList arugment cannot be null!", "", null);
                ExitLaunch();
                return;
            }

            /********************************************* START WAIT FOR CPU THRESHOLDS TO CLEAR   ******************************/
            _cpuBusyTracker = new CpuBusyHistory();
            // The tracker is disposed in Main after the launch.
            _cpuBusyTracker.SecondsToAverage = _launcherArgs.CpuHistorySeconds;

            if (_statusForm != null)
            {
                _statusForm.SetStatusText("Starting required services ...");
                // The form shows live CPU statistics from the tracker.
                _statusForm.CpuHistory = _cpuBusyTracker;
            }

            bool requiredServicesLaunched = false;

            // First attempt at the services, logged at Information severity. If it fails, it is
            // retried after the CPU wait with a larger limit and Error severity, and a second
            // failure ends the launch.
            try
            {
                RequiredServicesChecker.WaitUntilReady();

                int waitMax = 30;
                requiredServicesLaunched = RequiredServicesChecker.EnsureInstCommonServicesRunning(waitMax, EventLogEntryType.Information, "");
            }
            catch
            {
                requiredServicesLaunched = false;
            }

            ReportDebugStatus( string.Format("Waiting for CPU load to drop; Thresholds: avg={0}, max={1} over {2} sec; Max wait: {3} min",
                    _launcherArgs.CpuBusyAvgThreshold, _launcherArgs.CpuBusyMaxThreshold, _launcherArgs.CpuHistorySeconds, MaxCpuWaitMinutes), TraceLevel.Info, TraceLevel.Verbose);
            DateTime startTime = DateTime.Now;

            // we want to wait at least one full CpuHistorySeconds, even if the current load drops below the specified thresholds
            int delay = 2 - _cpuBusyTracker.CpuHistorySeconds;
            if (delay > 0) Thread.Sleep(delay * 1000);

            // A negative history count means no CPU load can be read. The launch then waits the
            // whole CPU budget instead, e.g. (int)(0.525 * 60) = 31 s on 4 cores.
            if (_cpuBusyTracker.CpuHistorySeconds < 0)
            {   // no CPU load can be read: wait for services instead, and offer to fix the performance counters
                int waitSeconds = (int)(MaxCpuWaitMinutes * 60);
                if (_statusForm != null)
                    _statusForm.SetWarning(string.Format("Cannot access Microsoft performance counter '% Processor Time', instead waiting {0} seconds for services to finish starting", waitSeconds), "Fix Counters", FixPerformanceCounters);
                Thread.Sleep(waitSeconds * 1000);
                // The event starts signalled, so this returns at once unless
                // FixPerformanceCounters has reset it and is still running lodctr.
                _fixActionComplete.WaitOne();
            }

            int avgCpu = 0;
            int maxCpu = 0;
            List<int> avgCpuHistory = new List<int>();
            List<int> maxCpuHistory = new List<int>();
            string report = null;

            // Each pass records one sample pair, so the report shows one entry per pass. The loop
            // sleeps 1 s only while a value is strictly above its threshold; a value equal to the
            // threshold counts as clear. After MaxCpuWaitMinutes it logs the history and launches
            // anyway.
            do
            {
                avgCpu = _cpuBusyTracker.AverageCpuBusy;
                maxCpu = _cpuBusyTracker.MaxCpuBusy;
                avgCpuHistory.Add(avgCpu);
                maxCpuHistory.Add(maxCpu);
                if (avgCpu > _launcherArgs.CpuBusyAvgThreshold || maxCpu > _launcherArgs.CpuBusyMaxThreshold)
                {
                    Thread.Sleep(1000);
                    if ((DateTime.Now - startTime).TotalMinutes > MaxCpuWaitMinutes)
                    { // don't wait more than X minutes for CPU load check

                        StringBuilder sbVerbose = new StringBuilder();
                        sbVerbose.AppendFormat("LaunchXSA timedout waiting for CPU Load to drop after {0} minutes.", MaxCpuWaitMinutes.ToString("0.0"));
                        sbVerbose.AppendLine(" Assuming CPU load is due to un-related processes (like virus scan, etc.) and proceeding anyway.");
                        sbVerbose.AppendLine();
                        sbVerbose.AppendLine();
                        report = BuildCpuHistoryReport(avgCpuHistory, maxCpuHistory);
                        sbVerbose.AppendLine(report);
                        MessageLogger.Instance.PublishData(sbVerbose.ToString(), System.Diagnostics.EventLogEntryType.Warning);
                        System.Diagnostics.Trace.WriteLine(sbVerbose.ToString(), "LaunchXSA");
                        break; // considered adequate
                    }
                }
                else
                    break; // has dropped below threshold
            } while (true);
            // report is still null only when the loop ended because load dropped, not because of
            // the timeout.
            if (report == null)
            {
                TimeSpan elapsedTime = DateTime.Now - startTime;
                report = BuildCpuHistoryReport(avgCpuHistory, maxCpuHistory);
                string msg = string.Format("Done waiting for CPU Load to drop, elapsed = {0} seconds, current avg CPU = {1}", elapsedTime.TotalSeconds.ToString("0.000"), avgCpu) +
                    Environment.NewLine + report;

                TraceLevel traceLevel = TraceLevel.Verbose;
                // The trace level rises with the time spent. With 4 cores, waits over 0.35 min (21
                // s) are traced as Warning and waits over 0.175 min (10.5 s) as Info.
                if (elapsedTime.TotalMinutes > (2 * MaxCpuWaitMinutes) / 3.0) // 2/3rds of max time; make this stand out in profile
                    traceLevel = TraceLevel.Warning;
                else if (elapsedTime.TotalMinutes > MaxCpuWaitMinutes / 3.0) // 1/3rds of max time; make this stand out in profile
                    traceLevel = TraceLevel.Info;

                ReportDebugStatus(msg, TraceLevel.Info, traceLevel);
            }

            // Second chance for the services, now that CPU load has settled.
            if (!requiredServicesLaunched)
            {
                try
                {
                    RequiredServicesChecker.WaitUntilReady();

                    int waitMax = 40;
                    requiredServicesLaunched = RequiredServicesChecker.EnsureInstCommonServicesRunning(waitMax, EventLogEntryType.Error, "");
                    if (!requiredServicesLaunched)
                        throw new RequiredServicesMissingException("InstCommonServices not ready in allowed time");
                }
                catch (RequiredServicesMissingException ex)
                {
                    MessageLogger.Instance.PublishException("LaunchXsa.CheckRequirementsAndLaunch()", ex);
                    ExitLaunch();
                    return;
                }
            }

            //START of Fast-Boot
            if (LauncherUtils.IsSassiFp())
            {
                //check if the sassifp dll  exist in Applications folder
                if (File.Exists(Path.Combine(Environment.CurrentDirectory, _fpDll)))
                {
                    if (_statusForm != null)
                        _statusForm.SetStatusText("Checking for front panel firmware updates ...");
                    //query front panel version
                    try
                    {
                        // Must be set before FrontPanelUpdateRequired, which compares against it.
                        // 0.0 means the panel could not be read, and then no update is attempted.
                        _currentVersion = FrontPanelGetCurrentVersion();

                        if (FrontPanelUpdateRequired())
                        {
                            if (_statusForm != null)
                                _statusForm.SetStatusText("Front panel update required, performing install ...");

                            // if update is needed switch FP to Bootloader mode
                            // and update flash memory with updated image
                            string updateFile;
                            updateFile = FrontPanelGetUpdateFile();
                            if (updateFile != "")
                            {
                                FrontPanelPerformInstall(updateFile);
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        MessageLogger.Instance.PublishException("LaunchXSA Front Panel Update Error", ex);
                    }

                    // older front panels lack the pin mappings for LF/RF state LEDs
                    if (_xSAConfig != null && _xSAConfig.ModelNumber == "N9041B")
                    {
                        if (_statusForm != null)
                            _statusForm.SetStatusText("Checking for front panel pinmap updates ...");
                        try
                        {
                            // The panel is opened only to read the header and closed again,
                            // because FrontPanelUpdateLedPinmap opens its own connection.
                            SASSIFrontPanel fp = new SASSIFrontPanel();
                            fp.Open();
                            Hdr hdr = new Hdr();
                            bool readSuccess = fp.ReadHeader(ref hdr);
                            fp.Close();

                            if (readSuccess)
                            {
                                // Only boards whose header name contains "6U" and whose flag bit
                                // is clear get the pinmap. Once the bit is saved, later launches
                                // skip this.
                                if (hdr.name.Contains("6U") && (hdr.extra & LaunchXsa.HyraxLedPinmapFlag) == 0) // flag bit not set
                                {
                                    if (_statusForm != null)
                                        _statusForm.SetStatusText("Updating front panel pinmap ...");
                                    if (!FrontPanelUpdateLedPinmap(hdr))
                                        MessageLogger.Instance.Publish("Error updating front panel LED pinmaps", EventLogEntryType.Error);
                                }
                            }
                            else
                                MessageLogger.Instance.Publish("Error updating front panel LED pinmaps: could not do initial read of board header",
                                    EventLogEntryType.Error);
                        }
                        catch (System.Exception ex)
                        {
                            MessageLogger.Instance.PublishException("LaunchXSA Front Panel LED Pinmap Check", ex);
                        }
                    }
                }
                else
                {
                    string msg = "Could not access front panel .dll needed for update checks";
                    MessageLogger.Instance.Publish($"Launcher::FP FW Updater, {msg}", System.Diagnostics.EventLogEntryType.Error);
                }
            }

            //now that we are able to boot quickly, check if the anti virus check box was checked in previous run.
            if (doAvMessage)
                ShowAvMessageIfNeeded();

            // For testing we need a way to stop the preloading - checking for an empty file in the directory to do so
            if (File.Exists(@"C:\Temp\NoPreload.txt"))
                doAppConfig = false;

            bool pendingChgCfgApp = false;

            if (doAppConfig)
            {
                if (_statusForm != null)
                    _statusForm.SetStatusText("Checking for application configuration changes ...");

                ReportDebugStatus("App Config starting ...", TraceLevel.Info, TraceLevel.Verbose);
                // Both checks run; either one reporting a change marks configuration as pending.
                pendingChgCfgApp = SetupApplicationListRegistry();

                pendingChgCfgApp |= ShowConfigAppsIfNeeded();

                ReportDebugStatus("App Config done", TraceLevel.Info, TraceLevel.Verbose);

            }

            //0nly check for our target models
            if (_xSAConfig.ModelNumber.Equals("E6640A") || _xSAConfig.ModelNumber.Equals("E6650A"))
            {
                // check for a marker placed in the image to mark that windows is now clean.
                string MarkerCheckfile = @"C:\Temp\ImageMarker.txt";

                // if the file is found then delete and exit out of keep licensing check.
                if (File.Exists(MarkerCheckfile))
                {
                    try
                    {
                        File.Delete(MarkerCheckfile);
                    }
                    catch (IOException e)
                    {
                        MessageLogger.Instance.PublishException("LaunchXSA Delete Marker File Error", e);
                    }
                }
                else
                {
                    // go refresh the backup
                    BackupLicenseFiles();
                }
            }

            if (_statusForm != null)
                _statusForm.SetStatusText("Verifying My Documents setup ...");

            _launcherUtils.CopyMasterToMyDocuments(Path.Combine(Application.StartupPath, "My Documents Master"), -1);

            // When configuration changed, the license provider is cleaned up before the processes
            // are launched.
            if (pendingChgCfgApp)
            {
                // Configuration of Applications needed, Close licnesing tool
                ReportDebugStatus("cleaning up license provider ...", TraceLevel.Info, TraceLevel.Verbose);
                ConfigureApplications.CleanupLicenseProvider();
                Thread.Sleep(100);
            }

            //if any of the processes marked Startup = True are not running, launch them
            _xsaLaunched = _launcherUtils.RunMultipleSA(_launcherArgs, processConfigList);
        }   // CheckRequirementsAndLaunch()


        private static void FixPerformanceCounters(LaunchXsaStatusForm.WarningActionStatusDelegate updateStatus)
        {
            // Reset first so the CPU-wait path blocks until the fix finishes. Every exit path
            // below sets the event again.
            _fixActionComplete.Reset();

            const string processCmd = "lodctr.exe";
            string cmdPath = string.Empty;
            string[] checkSystemDirs = { Environment.GetFolderPath(Environment.SpecialFolder.System), Environment.GetFolderPath(Environment.SpecialFolder.SystemX86) };

            // lodctr /R runs once for each system folder that contains it.
            foreach (string systemDir in checkSystemDirs)
            {
                try
                {
                    cmdPath = Path.Combine(systemDir, processCmd);
                    if (File.Exists(cmdPath))
                    {
                        string dots = "...";
                        const string cmdArgs = "/R";
                        ProcessStartInfo psi = new ProcessStartInfo(cmdPath, cmdArgs);
                        // The runas verb raises an elevation prompt. Declining it makes Start
                        // throw, which the catch reports before setting the event.
                        psi.Verb = "runas";  // allow for UAC control

                        Process process = new Process();
                        process.StartInfo = psi;

                        if (_launcherArgs.Simulate)
                        {
                            // wait a little to simulate lodctr.exe
                            for (int i = 0; i < 10; i++)
                            {
                                updateStatus(false, string.Format("Running '{0} {1}' {2}", cmdPath, psi.Arguments, dots));
                                dots += ".";
                                // The dots grow to 15 characters and then restart at three, as a
                                // simple progress animation.
                                if (dots.Length > 15) dots = "...";
                                Thread.Sleep(1000);
                            }
                        }
                        else
                        {
                            process.Start();
                            while (!process.HasExited)
                            {
                                updateStatus(false, string.Format("Running '{0} {1}' {2}", cmdPath, psi.Arguments, dots));
                                dots += ".";
                                if (dots.Length > 15) dots = "...";
                                process.WaitForExit(1000); // wait a second, lodctr.exe takes some time to complete
                                process.Refresh();
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    MessageLogger.Instance.PublishException(string.Format("Execution of '{0}' failed", cmdPath), ex);
                    updateStatus(true, string.Format("{0} while running '{1}': {2}", ex.GetType().Name, cmdPath, ex.Message));
                    _fixActionComplete.Set();
                    return;
                }
            }
            const string cmdStatus = "Performance counters re-loaded. Continuing with xSA launch.";
            updateStatus(true, cmdStatus);
            MessageLogger.Instance.PublishData(cmdStatus, EventLogEntryType.Information);
            _fixActionComplete.Set();
        }



        private static string BuildCpuHistoryReport(List<int> cpuAvgHist, List<int> cpuMaxHist)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Thresholds: average={0}, max={1}", _launcherArgs.CpuBusyAvgThreshold, _launcherArgs.CpuBusyMaxThreshold);

            // (i & 15) == 0 is i % 16 == 0, so a new line starts at indices 0, 16, 32 and so on,
            // giving 16 values per line.
            const int modulus = (1 << 4); // 16

            sb.AppendLine();
            sb.Append("Average History:");
            for (int i = 0; i < cpuAvgHist.Count; i++)
            {
                if ((i & (modulus - 1)) == 0) sb.AppendLine();
                else sb.Append(", ");

                sb.Append(cpuAvgHist[i]);
            }

            sb.AppendLine();
            sb.Append("Maximum History:");
            for (int i = 0; i < cpuMaxHist.Count; i++)
            {
                if ((i & (modulus - 1)) == 0) sb.AppendLine();
                else sb.Append(", ");

                sb.Append(cpuMaxHist[i]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Runs once; _exiting also stops ThreadedCheckAndLaunch and the stagger wait in
        /// OkToContinueLaunch.
        /// </summary>
        private static void ExitLaunch()
        {
            if (_exiting) return;

            _exiting = true;

            if (_statusForm != null)
            {
                // The form is detached from the tracker before exit because Main disposes the
                // tracker after Application.Run returns.
                _statusForm.CpuHistory = null;
                _statusForm = null;
                Application.Exit();
            }
        }

        /// <summary>
        /// Returns true without opening the panel if it is already in boot mode. Otherwise it polls
        /// the mode up to 10 times at 1 s intervals, about 10 s in all.
        /// </summary>
        private static bool switchToBootloaderMode()
        {
            SASSIFrontPanel fp = new SASSIFrontPanel();

            FpMode mode = fp.GetMode();
            if (mode != FpMode.MODE_BOOT)
            {
                //open ftp and check which mode it is in
                if (!fp.Open())
                {
                    return false;
                }

                //send the start bootloader command
                if (!fp.StartBootloader())
                {
                    //go to close the FP and return the error
                    return fp.Close() && false;
                }

                //need to close the connection now that we are sending the fp away
                if (!fp.Close())
                {
                    return false;
                }

                //give it some time to switch modes
                for (int i = 0; i < 10; i++)
                {
                    mode = fp.GetMode();
                    if (mode == FpMode.MODE_BOOT)
                    {
                        break;
                    }
                    Thread.Sleep(1000);
                }

            }

            //verify that we actually changed modes.
            if (mode == FpMode.MODE_BOOT)
            {
                return true;
            }
            return false;

        }


        /// <summary>
        /// Mirrors switchToBootloaderMode using the bootloader connection and BootReset, polling up
        /// to about 10 s.
        /// </summary>
        private static bool switchToNormalMode()
        {
            SASSIFrontPanel fp = new SASSIFrontPanel();
            FpMode mode = fp.GetMode();
            if (mode != FpMode.MODE_NORMAL)
            {
                //open ftp and check which mode it is in
                if (!fp.OpenBootloader())
                {
                    return false;
                }

                //send the boot reset command
                if (!fp.BootReset())
                {
                    //go to close the FP and return the error
                    return fp.Close() && false;
                }

                //need to close the connection now that we are sending the fp away
                if (!fp.Close())
                {
                    return false;
                }

                //give it some time to switch modes
                for (int i = 0; i < 10; i++)
                {
                    mode = fp.GetMode();
                    if (mode == FpMode.MODE_NORMAL)
                    {
                        break;
                    }
                    Thread.Sleep(1000);
                }
            }
            //verify that we actually changed modes.
            if (mode == FpMode.MODE_NORMAL)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false if the file is missing or unreadable, in both cases before the panel is
        /// touched. The reset to normal mode is attempted after any update attempt, successful or
        /// not.
        /// </summary>
        public static bool FrontPanelPerformInstall(string file)
        {
            //turn off restart flag
            bool ret = false;
            SASSIFrontPanel fp = new SASSIFrontPanel();

            if (File.Exists(file))
            {
                Byte[] fileBytes = null;
                try
                {
                    fileBytes = File.ReadAllBytes(file);
                }
                catch (System.Exception ex)
                {
                    MessageLogger.Instance.PublishException("Front Panel Firmware Install Error", ex);
                    return false;
                }

                //check to see if fp is in bootloader mode
                FpMode mode = fp.GetMode();
                if (mode == FpMode.MODE_NORMAL)
                {
                    if (_statusForm != null)
                        _statusForm.SetStatusText("Update found: beginning update process ...");
                    ret = switchToBootloaderMode();
                    if (!ret)
                        return false;
                    mode = fp.GetMode();
                }

                //if bootloader is ready to accept image, perform the update
                if (mode == FpMode.MODE_BOOT && fileBytes != null)
                {
                    //open the boot loader.  It doesn't seem to need to be closed, but definitely needs to be opened to get committed.
                    ret = fp.OpenBootloader();

                    BootloaderInformation info = new BootloaderInformation();
                    info.FirmwareImageSize = 0;
                    if (fp.BootGetFirmwareInformation(ref info))
                    {
                        // The image is sized to what the bootloader reports. Longer files are
                        // truncated and shorter ones are padded with 0xFF; for example, a 5-byte
                        // file with an image size of 8 becomes the 5 bytes followed by three 0xFF.
                        byte[] firmware = new Byte[info.FirmwareImageSize];
                        for (int i = 0; i < info.FirmwareImageSize; i++)
                        {
                            if (i < fileBytes.Length)
                                firmware[i] = fileBytes[i];
                            else
                                firmware[i] = 0xFF;
                        }

                        // Ten 500 ms steps give about a 5 s countdown before the download.
                        for (int i = 10; i > 0; i--)
                        {
                            if (_statusForm != null)
                                _statusForm.SetStatusText("Waiting for USB to settle - " + i);
                            Thread.Sleep(500);
                        }

                        // code to attach to event and report progress
                        fp.DownloadProgressChange += new Action<int, int>(fp_DownloadProgressChange);

                        ret = fp.BootUpdateFirmware(firmware, info.FirmwareImageSize);

                        //reset so we can continue on our way in fastboot.
                        fp.BootReset();
                        if (ret)
                        {
                            if (_statusForm != null)
                                _statusForm.SetStatusText("Upload successful-- resetting front panel ");
                        }
                        else
                        {
                            ret = false;
                        }
                    }
                    else
                    {
                        ret = false;
                    }
                }
                else
                {
                    ret = false;
                }

                // Closes the bootloader connection on every path before switching modes.
                fp.Close();


                if (_statusForm != null)
                    _statusForm.SetStatusText("Returning front panel to normal mode ...");

                // Switch back to normal mode ...
                if (switchToNormalMode())
                {
                    //openning should trigger the front panel to start rebooting
                    if (fp.Open())
                    {
                        fp.Close();
                        return ret;
                    }
                }
                else
                {
                    ret = false;
                }
            }
            return ret;
        }

        private static void fp_DownloadProgressChange(int phase, int percent)
        {
            // code to update progress bar
            if (_statusForm != null)
                _statusForm.SetStatusText(string.Format(@"Uploading front panel firmware: {0} -> {1}: {2}% ...", _currentVersion.ToString(), _updateVersion.ToString(), percent));
        }



        private static bool FrontPanelUpdateRequired()
        {
            // Takes the first run of non-digits followed by major.minor digits from the file name.
            // For example, "fpfw3.12.bin" gives major 3 and minor 12, i.e. Version 3.12.
            string pattern = @"\b(\D+)(?<major>\d+)(\.)(?<minor>\d+)";
            Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);
            string fullUpdateFilePath = FrontPanelGetUpdateFile();

            // No update file, or a name without major.minor, means no update.
            if (fullUpdateFilePath != "")
            {
                string updateFileName = Path.GetFileName(fullUpdateFilePath);
                Match match = regex.Match(updateFileName);
                if (match.Success)
                {
                    // int.Parse throws on digit runs too long for an int; the caller's catch logs
                    // it.
                    int updateVersionMajorNumber = int.Parse(match.Groups["major"].ToString());
                    int updateVersionMinorNumber = int.Parse(match.Groups["minor"].ToString());
                    _updateVersion = new System.Version(updateVersionMajorNumber, updateVersionMinorNumber);

                    // Version compares by value, so any difference counts, including a lower file
                    // version. A current version of 0.0 (unreadable) never triggers an update.
                    if ((_currentVersion != _updateVersion) && (_currentVersion != new System.Version(0, 0)))
                        return true;
                }
            }
            return false;
        }

        private static System.Version FrontPanelGetCurrentVersion()
        {
            // 0.0 is returned on open failure, on failure to read firmware info, and on
            // exceptions. Close always runs.
            System.Version version = new System.Version(0, 0);
            SASSIFrontPanel fp = new SASSIFrontPanel();
            try
            {
                FirmwareInformation info = new FirmwareInformation();

                bool OpenSuccess = fp.Open();
                if (OpenSuccess && fp.GetFirmwareInformation(ref info))
                {
                    version = new System.Version(info.VersionMajor, info.VersionMinor);
                }
            }
            catch (System.Exception ex)
            {
                MessageLogger.Instance.PublishException("Front Panel Query Error", ex);
            }
            finally
            {
                fp.Close();
            }

            return version;
        }

        private static string FrontPanelGetUpdateFile()
        {
            string path = System.Environment.CurrentDirectory;
            // The path is relative to the current directory, which Main sets to the startup
            // folder: a FrontPanel folder beside it.
            string appFP = System.IO.Path.Combine(path, "..", "FrontPanel");
            string[] fileNames = null;
            try
            {

                fileNames = System.IO.Directory.GetFiles(appFP, "*.*.bin");
            }
            catch (System.Exception ex)
            {
                MessageLogger.Instance.PublishException("Front Panel Update File Retrieval Error", ex);
            }

            if (fileNames != null && fileNames.Length > 0)
            {
                // With several matching files, the one used depends on the order the directory
                // listing returns. An empty string means no file was found or the listing failed.
                return fileNames[0]; // only one FW file is used at a time
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// The order matters: write the pinmap, save it to flash, set the header flag, save the
        /// header, reset, then reopen to confirm. Header write or save failures are only logged, so
        /// the flag stays clear and the pinmap is written again on the next launch.
        /// </summary>
        private static bool FrontPanelUpdateLedPinmap(Hdr header)
        {
            SASSIFrontPanel fp = new SASSIFrontPanel();

            if (!fp.Open())
                return false;

            MessageLogger.Instance.Publish("Front Panel Pinmap Update: no flag detected, running LED pinmap update", EventLogEntryType.Information);

            // note pinmaps not needed to turn on LFCal/LFTerm, they show up on same bits in status word, but Hyrax uses LFLEd & RFLed
            PinMap[] pinMap = { new PinMap(Convert.ToByte('L'), 2, Convert.ToByte('D'), 0),
                                new PinMap(Convert.ToByte('L'), 3, Convert.ToByte('D'), 1) };

            // write the contents of pinMap[] into the structure array
            if (!fp.WritePinMap(pinMap, pinMap.Length))
            {
                MessageLogger.Instance.Publish("Front Panel Pinmap Update: Could not write additional pinmap entries for LEDs", EventLogEntryType.Error);
                fp.Close();
                return false;
            }

            // save pinmap data to flash
            if (!fp.SaveConfigSection(SaveSection.SaveSection_Pinmap))
            {
                MessageLogger.Instance.Publish("Front Panel Pinmap Update: could not save pinmap entries to flash", EventLogEntryType.Error);
                fp.Close();
                return false;
            }

            // update header extra flag
            header.extra |= (HyraxLedPinmapFlag & 0xFF);

            if (!fp.WriteHeader(header))
                MessageLogger.Instance.Publish("Front Panel Pinmap Update: could not update front panel board header flags", EventLogEntryType.Error);

            if (!fp.SaveConfigSection(SaveSection.SaveSection_Header))
                MessageLogger.Instance.Publish("Front Panel Pinmap Update: could not save updated board header to flash", EventLogEntryType.Error);

            MessageLogger.Instance.Publish("Front Panel Pinmap Update: resetting front panel", EventLogEntryType.Information);
            if (!fp.Reset())
            {
                MessageLogger.Instance.Publish("Front Panel Pinmap Update: could not reset front panel", EventLogEntryType.Error);
                fp.Close();
                return false;
            }

            fp.Close();

            // Fixed 10 s for the firmware to restart before the confirming Open.
            Thread.Sleep(10000); // wait for firmware to come up; don't want to re-initialize the Launcher

            if (!fp.Open())
            {
                MessageLogger.Instance.Publish("Front Panel Pinmap Update: could not re-initialize a connection to the front panel", EventLogEntryType.Error);
                return false;
            }

            fp.Close();

            return true;
        }

        private static void ShowAvMessageIfNeeded()
        {
            int showAvMessage;
            bool valueOk = RegHelper.TryGetKeyValue(RegistryKeys.LlsaConfigK, "ShowAvMessage", out showAvMessage);
            // A missing value is written as 1, so the message shows on the first run; any nonzero
            // value shows it.
            if (!valueOk)
            {
                showAvMessage = 1;
                RegHelper.SetKeyValue(RegistryKeys.LlsaConfigK, "ShowAvMessage", showAvMessage);
            }
            if (showAvMessage != 0)
            {
                // double checked value to ensure answer doesn't change while info dialog is up -- want to make sure no pops ups are missed
                try
                {
                    // Without a status form the message is shown as its own modal dialog after a 5
                    // s pause. Otherwise the form shows it.
                    if (_statusForm == null)
                    {
                        Thread.Sleep(5000); // allow desktop to load before displaying pop up
                        AvMessage frm = new AvMessage();
                        frm.ShowDialog();
                        frm.Dispose();
                    }
                    else
                    {
                        _statusForm.ShowAvMessage();
                    }
                }
                catch (System.Exception ex)
                {
                    MessageLogger.Instance.PublishException("LaunchXsa.ShowAvMessageIfNeeded()", ex);
                }
            }
        }
        private static bool SetupApplicationListRegistry()
        {
            bool pendingChgCfgApp = false;
            bool bSkipWindow = (_statusForm == null && ConfigureApplications.DefaultShowProgressBarValue);
            string[] applicationList;
            string powerOnMode;
            int preloadVMOverflow;

            // Always create application config file on first launch
            bool valueOk = RegHelper.TryGetKeyValue(RegistryKeys.LlsaLaunchConfigK, "PreloadVMOverflow", out preloadVMOverflow);
            // The first launch is assumed when any of ApplicationList, PowerOnMode or
            // PreloadVMOverflow is missing.
            bool firstLaunch = !((RegHelper.TryGetKeyValue( RegistryKeys.LlsaLaunchConfigK, "ApplicationList", out applicationList) &&
                                 RegHelper.TryGetKeyValue( RegistryKeys.LlsaLaunchConfigK, "PowerOnMode", out powerOnMode)) &&
                                valueOk);
            bool firstPreloadVMOverflow = !valueOk;
            // Both folder checks always run because their out values are saved below.
            bool appsFolderModified = RegHelper.IsFolderModified( RegistryKeys.LlsaLaunchConfigK, "ApplicationsFolderLastModified", Path.Combine(Application.StartupPath, @"Applications"), out var appsLastModified);
            bool licenseFolderModified = RegHelper.IsFolderModified(RegistryKeys.LlsaLaunchConfigK, "LicensingFolderLastModified", @"C:\Program Files\Agilent\licensing", out var licenseLastModified);
            if (firstLaunch || appsFolderModified || licenseFolderModified)
            {

                pendingChgCfgApp = true;
                bool success = ConfigureApplications.CreateApplicationContainerEquivalent(bSkipWindow);
                // Folder timestamps are saved only on success, so a failed configuration is
                // retried on the next launch.
                if (success)
                {
                    ApplicationPreloadConfig appPreload = new ApplicationPreloadConfig();
                    
                    // ONLY enable this setting on first launch -- remembers user settings later
                    if (firstPreloadVMOverflow)
                        appPreload.DisablePreloadingIfMemoyOverflows();

                    appPreload.WriteToRegistry();

                    // now save last modified persistable keys
                    if (appsFolderModified)
                        RegHelper.SetKeyValue(RegistryKeys.LlsaLaunchConfigK, "ApplicationsFolderLastModified", appsLastModified.ToString());
                    if (licenseFolderModified)
                        RegHelper.SetKeyValue(RegistryKeys.LlsaLaunchConfigK, "LicensingFolderLastModified", licenseLastModified.ToString());
                }
            }
            return pendingChgCfgApp;
        }


        private static bool BackupLicenseFiles()
        {
            bool success = true;
            string licDir = @"C:\Program Files\Agilent\licensing\";

            //search for the physical data drive first. if not found return immediately.
            String backupLicDir = string.Empty;
            // No backup is made when E:\AlignDataStorage is absent.
            if (!System.IO.Directory.Exists(@"E:\AlignDataStorage"))
            {
                return false;
            }
            string keysightLic = Path.Combine("E:\\", "Keysight", "Backup\\licensing");
            string agilentLic = Path.Combine("E:\\", "Agilent", "Backup\\licensing");

            // An existing Keysight backup folder is preferred, then an Agilent one. If neither
            // exists, the Keysight path is created.
            if (Directory.Exists(keysightLic))
                backupLicDir = keysightLic;
            else if (Directory.Exists(agilentLic))
                backupLicDir = agilentLic;
            else
                backupLicDir = keysightLic;

            bool backupUpToDate = false;
            if (System.IO.Directory.Exists(backupLicDir))
            {
                // get the last updated time. 
      
                DateTime copyTime = System.IO.Directory.GetLastWriteTime(licDir);
                DateTime backupTime = System.IO.Directory.GetLastWriteTime(backupLicDir);

                // compare the timestamp and then file to file.
                if (copyTime > backupTime || CheckMissingFile(licDir, backupLicDir))
                {
                    // delete the directory, there is a problem with the timestamp or the file list does not match.
                    try
                    {
                        Directory.Delete(backupLicDir, true);
                    }
                    catch(Exception ex)
                    {
                        MessageLogger.Instance.PublishException("LaunchXSA.BackupLicenseFiles() delete folder error", ex);
                        return false;
                    }
                    finally
                    {
                        GC.Collect();
                    }
                }
                else
                {
                    backupUpToDate = true;  // we matched.
                }
                
            }
            if (!backupUpToDate)
            {
                // create directory & set directory permissions
                try
                {
                    // Copying files in adds directory entries, which advances the backup folder's
                    // write time for the next comparison.
                    System.IO.Directory.CreateDirectory(backupLicDir);

                    // get the general purpose directory security
                    DirectoryInfo dirInfo = new DirectoryInfo(backupLicDir);
                    dirInfo.Attributes &= ~FileAttributes.ReadOnly;
                    DirectorySecurity dsec = dirInfo.GetAccessControl();
                    // Full control for all users, inherited by files and subfolders directly
                    // inside the folder only.
                    dsec.AddAccessRule(new FileSystemAccessRule("everyone", FileSystemRights.FullControl, InheritanceFlags.ObjectInherit |
                    InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                    dirInfo.SetAccessControl(dsec);


                    // get the license file names and update the physical media (E:)
                    string[] licFiles = System.IO.Directory.GetFiles(licDir, "*.lic");
                    foreach (String file in licFiles)
                    {
                        string fileName = System.IO.Path.GetFileName(file);
                        System.IO.File.Copy(System.IO.Path.Combine(licDir, fileName), System.IO.Path.Combine(backupLicDir, fileName), true);
                    }
                }
                catch (Exception ex)
                {
                    success = false;
                    MessageLogger.Instance.PublishException("LaunchXSA.BackupLicenseFiles()",ex);
                }
            }

            return success;
        }
        /// <summary>
        /// Compares the number and names of the .lic files in both folders.
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="backupLicensePath"></param>
        /// <returns>true if the file lists differ</returns>
        public static bool CheckMissingFile(string sourcePath, string backupLicensePath)
        {

            string[] SourceFiles = System.IO.Directory.GetFiles(sourcePath, "*.lic");
            string[] backupFiles = System.IO.Directory.GetFiles(backupLicensePath, "*.lic");

            if (SourceFiles.Length != backupFiles.Length)
            {
                return true;

            }
            else
            {

                List<string> sourceList = new List<string>();
                foreach (string file in SourceFiles)
                {
                    sourceList.Add(System.IO.Path.GetFileName(file));
                }
                sourceList.Sort();
                List<string> backupList = new List<string>();
                foreach (string file in backupFiles)
                {
                    backupList.Add(System.IO.Path.GetFileName(file));
                }
                backupList.Sort();

                for (int i = 0; i < sourceList.Count; i++)
                {
                    if (sourceList[i].CompareTo(backupList[i]) != 0)
                    {
                        return true;
                    }
                }

                return false;

            }
        }
        private static bool ShowConfigAppsIfNeeded()
        {
            bool pendingChgCfgApp = false;
            bool bSkipWindow = (_statusForm == null && ConfigureApplications.DefaultShowProgressBarValue);

            int showConfigApps;
            // A missing value is written as 1, so the check runs by default.
            bool valueOk = RegHelper.TryGetKeyValue(RegistryKeys.LlsaLaunchConfigK, "ShowConfigApps", out showConfigApps);
            if (!valueOk)
            {
                showConfigApps = 1;
                RegHelper.SetKeyValue(RegistryKeys.LlsaLaunchConfigK, "ShowConfigApps", showConfigApps);
            }
            if (showConfigApps != 0)
            {
                int preloadVMOverflow;
                RegHelper.TryGetKeyValue(RegistryKeys.LlsaLaunchConfigK, "PreloadVMOverflow", out preloadVMOverflow);
                // Configuration is opened only when PreloadVMOverflow is nonzero.
                if (preloadVMOverflow != 0)
                {
                    pendingChgCfgApp = true;
                    bool success = ConfigureApplications.CreateApplicationContainerEquivalent(bSkipWindow);

                    if (success)
                    {
                        try
                        {
                            ConfigAppsForm cfgApps = new ConfigAppsForm("");
                            cfgApps.TopMost = true;
                            cfgApps.ShowDialog();
                            cfgApps.Dispose();
                            cfgApps = null;
                        }
                        catch (Exception ex)
                        {
                            MessageLogger.Instance.PublishException("LaunchXsa.LaunchXsa()", ex);
                        }
                    }

                }
            }

            return pendingChgCfgApp;
        }

        //-------------------------------------------------------------
        private static bool OnLaunchUtilShowMessageBox(string errMsg, string prompt, LauncherUtils.ShowMessageBoxType boxType)
        {
            DialogResult result = MessageBox.Show($@"{errMsg}{Environment.NewLine}{prompt}",
                "Signal Analyzer Launcher",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            // Returns false only for Cancel; OK continues.
            if (result == DialogResult.Cancel)
            {
                ReportDebugStatus($"Exiting: {errMsg}", TraceLevel.Warning, TraceLevel.Info);
                MessageLogger.Instance.Publish($"Launcher::KillRunningXSA, {errMsg}User has manually selected 'Cancel'. Exiting.", System.Diagnostics.EventLogEntryType.Warning);
                return false;
            }
            return true;
        }


        internal static void OnLaunchUtilStatusTextEvent(string message)
        {
            if (_statusForm != null) _statusForm.SetStatusText(message);
            else ReportDebugStatus(message);
        }

        private static void OnLaunchUtilLogEvent(string message, string context, TraceLevel messageType, LauncherUtils.VerbosityLevel verbosityLevel)
        {
            TraceLevel toEventLog = TraceLevel.Verbose;

            // TraceLevel grows from Error to Verbose. Normal maps Error, Warning and Info to Info
            // and leaves Verbose as is; NormalOnly keeps the message's own level.
            switch (verbosityLevel)
            {
                case LauncherUtils.VerbosityLevel.Verbose:
                    toEventLog = TraceLevel.Verbose;
                    break;
                case LauncherUtils.VerbosityLevel.Normal:
                    toEventLog = messageType > TraceLevel.Info ? messageType : TraceLevel.Info;
                    break;
                case LauncherUtils.VerbosityLevel.NormalOnly:
                    toEventLog = messageType;
                    break;
            }

            ReportDebugStatus(message, messageType, toEventLog);
        }

        //-------------------------------------------------------------
        [System.Diagnostics.Conditional("DEBUG")]
        private static void ShowUsage()
        {

            // The Conditional attribute removes calls outside DEBUG builds, so a usage request
            // there just exits.
            string explicitActionText = "default behavior";

            // Without a loaded configuration, multi-instance text is omitted.
            bool bMultiInstanceXsaProcess = (_xSAConfig != null) && _xSAConfig.AllowMultiInstance;

            if (bMultiInstanceXsaProcess)
            {
                explicitActionText += string.Format(" (start all process configurations not yet running)");
            }

            string usageText = _launcherArgs.CreateShowUsageText("LaunchXSA.exe", "Launch an xSA process", explicitActionText, 70);
            MessageBox.Show(usageText, "Help", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }


        #region Debug Status
        //-------------------------------------------------------------
        internal static void ReportDebugStatus(string context, TraceLevel debugOutput = TraceLevel.Info, TraceLevel toEventLog = TraceLevel.Verbose)
        {
            // Trace output needs debugOutput at or below the switch level, which defaults to 3
            // (Info). The event log also needs toEventLog at or below it, so with the defaults
            // Info/Verbose only the trace is written.
            if (debugOutput > m_debug.Level) return;
            
            Trace.WriteLine(string.Format("{0}: {1}", DateTime.Now.ToString("HH:mm:ss.fff"), context), "LaunchXSA");

            if (toEventLog <= m_debug.Level)
            {
                Thread thread = Thread.CurrentThread;

                StringBuilder sb = new StringBuilder();
                sb.Append("LaunchXSA: ");
                sb.AppendLine(context);
                sb.AppendLine();
                sb.AppendFormat("Thread ID & Name: #{0}{1} - {2}", thread.ManagedThreadId, thread.IsThreadPoolThread ? " (Pool)" : "",
                    string.IsNullOrEmpty(thread.Name) ? "Unknown" : thread.Name);
                sb.AppendLine();
                
                MessageLogger.Instance.PublishData(sb.ToString(), EventLogEntryType.Information);
            }

            return;
        }
        #endregion Debug Status

        #region Unhandled Exception handling
        /// <summary>
        /// Unhandled exceptions are only logged; nothing is rethrown or shown.
        /// </summary>
        private static void UnHandledExceptionCatcher(object sender, ThreadExceptionEventArgs e)
        {
            Exception exception = e.Exception;
            MessageLogger.Instance.PublishException("Exception caught by UnHandledExceptionCatcher", exception);
        }
        private static void DomainUnhandledExceptionCatcher(object sender, UnhandledExceptionEventArgs e)
        {
            Exception exception = (Exception)e.ExceptionObject;
            MessageLogger.Instance.PublishException("Exception caught by DomainUnhandledExceptionCatcher", exception);
        }
        #endregion Unhandled Exception handling
    }

}
