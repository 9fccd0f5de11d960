/*
 * A small tool window for a launcher that shows a status line, a marquee progress bar, an optional
 * warning with an action button, and up to three CPU-load bars fed by an attached CpuBusyHistory.
 * Methods that touch controls check InvokeRequired and, off the UI thread, re-post themselves with
 * BeginInvoke, so most calls return before the change appears; ShowAvMessage instead waits until
 * its dialog closes. Layout is not fixed: the constructor measures the designer positions into a
 * CpuBusyPositionInfo, and SetCpuStatVisibility uses those measurements to stack the visible bars,
 * move the group box under whatever warning controls are shown, and resize the form. Warning
 * changes, key-press toggles and attaching a history all end in that one layout routine. A warning
 * action runs on a background task and reports back through a status callback; until it reports
 * completion, further SetWarning calls are dropped.
 */
using System;

namespace Agilent.SA.Utility {
    public class LaunchXsaStatusForm : System.Windows.Forms.Form {
        /// <summary>
        /// Parameterless signature used to re-post InitializeCpuBusyFields, UpdateCpuGroupBoxText
        /// and ShowAvMessage to the UI thread through BeginInvoke.
        /// </summary>
        public delegate void EmptyDelegate();
        /// <summary>
        /// These private delegates mirror the signatures of the methods that re-post themselves
        /// with BeginInvoke; a delegate must match its target, so changing a method's parameters
        /// means changing its delegate too.
        /// </summary>
        private delegate void SetStatusTextDelegate(string value);
        private delegate void SetBooleanDelegate(bool value);
        private delegate void SetWarningDelegate(string value, string callbackButtonText, WarningActionDelegate callback);
        private delegate void SetCpuStatVisibilityDelegate(ShowCpuStatsEnum showStats);
        /// <summary>
        /// Supplied by callers of SetWarning and run on a background task when the action button is
        /// clicked; it receives a status callback and must eventually call it with complete set to
        /// true, or the button stays disabled and later warnings are ignored.
        /// </summary>
        public delegate void WarningActionDelegate(WarningActionStatusDelegate updateStatus);
        /// <summary>
        /// Status callback handed to a warning action; each call replaces the warning text, and a
        /// complete call re-enables the button.
        /// </summary>
        public delegate void WarningActionStatusDelegate(bool complete, string status);

        /// <summary>
        /// Pixel measurements taken once from the designer layout so SetCpuStatVisibility can
        /// restack the rows and resize the form; group box tops are relative to the form, entry
        /// values relative to the group box.
        /// </summary>
        struct CpuBusyPositionInfo {
            /// <summary>
            /// Form height left over below the group box after one FinalEntryToBoxBottom margin;
            /// added back whenever a new form height is computed.
            /// </summary>
            public int FormVerticalBordersHeight;
            /// <summary>
            /// Three candidate tops for the group box, borrowed from other controls: the warning
            /// icon's top when no warning shows, the action button's top when only a warning shows,
            /// and the box's own designer top when the action button shows.
            /// </summary>
            public int GroupBoxNoWarningTop;
            public int GroupBoxWithWarningTop;
            public int GroupBoxWithActionTop;
            public int FirstEntryLabelTop;
            public int FirstEntryLabelLeft;
            public int FirstEntryBarLeft;
            /// <summary>
            /// Right edge the current-load bar width is computed against, so the bar keeps its
            /// right edge when its left edge moves.
            /// </summary>
            public int FirstEntryBarRight;
            /// <summary>
            /// Gap between one entry's label bottom and the next entry's top; 36 - 16 - 13 = 7
            /// pixels with the designer values.
            /// </summary>
            public int InterEntryPad;
            /// <summary>
            /// Space below the last entry inside the box; 80 - 56 - 13 = 11 pixels with the
            /// designer values.
            /// </summary>
            public int FinalEntryToBoxBottom;
        }

        private CpuBusyHistory _cpuBusyHistory;
        /// <summary>
        /// Flags choosing which CPU rows show; the constructor replaces this default, and the key
        /// handler and CpuStatsVisibility change it later.
        /// </summary>
        private ShowCpuStatsEnum _statsVisibility = ShowCpuStatsEnum.All;
        private WarningActionDelegate _onWarningActionClick = null;
        /// <summary>
        /// True from an action button click until the action reports completion; while set,
        /// SetWarning does nothing.
        /// </summary>
        private bool _warningActionInProcess = false;
        private CpuBusyPositionInfo _cpuBusyPositionInfo;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ProgressBar _progressBar;
        private System.Windows.Forms.Label _statusLabel;
        private System.Windows.Forms.GroupBox _cpuGroupBox;
        private System.Windows.Forms.ProgressBar _avgCpuBusyBar;
        private System.Windows.Forms.Label _avgCpuBusyLabel;
        private System.Windows.Forms.ProgressBar _currentCpuBusyBar;
        private System.Windows.Forms.Label _currentCpuBusyLabel;
        private System.Windows.Forms.ProgressBar _maxCpuBusyBar;
        private System.Windows.Forms.Label _maxCpuBusyLabel;
        private System.Windows.Forms.PictureBox _warningIcon;
        private System.Windows.Forms.TextBox _warningMessage;
        private System.Windows.Forms.Button _warningActionButton;

        /// <summary>
        /// The measurements below read designer positions, so they must run after
        /// InitializeComponent and before any layout pass moves the controls.
        /// </summary>
        public LaunchXsaStatusForm(string initialStatus, ShowCpuStatsEnum statsVisibility)
        {
            InitializeComponent();
            _statusLabel.Text = initialStatus;
            _statsVisibility = statsVisibility;

            // Warning controls start hidden and the button disabled; DoSetWarning shows them
            // later.
            _warningIcon.Visible = false;
            _warningMessage.Visible = false;
            _warningMessage.Text = string.Empty;
            _warningActionButton.Visible = false;
            _warningActionButton.Enabled = false;
            _warningActionButton.Text = "Fix";

            _cpuBusyPositionInfo = new CpuBusyPositionInfo();
            _cpuBusyPositionInfo.GroupBoxNoWarningTop = _warningIcon.Top;
            _cpuBusyPositionInfo.GroupBoxWithWarningTop = _warningActionButton.Top;
            _cpuBusyPositionInfo.GroupBoxWithActionTop = _cpuGroupBox.Top;
            _cpuBusyPositionInfo.FirstEntryLabelLeft = _currentCpuBusyLabel.Left;
            _cpuBusyPositionInfo.FirstEntryLabelTop = _currentCpuBusyLabel.Top;
            _cpuBusyPositionInfo.FirstEntryBarLeft = _currentCpuBusyBar.Left;
            _cpuBusyPositionInfo.FirstEntryBarRight = _currentCpuBusyBar.Left + _currentCpuBusyBar.Width;
            _cpuBusyPositionInfo.InterEntryPad = _avgCpuBusyLabel.Top - _currentCpuBusyLabel.Top - _currentCpuBusyLabel.Height;
            _cpuBusyPositionInfo.FinalEntryToBoxBottom = _cpuGroupBox.Height - _maxCpuBusyLabel.Top - _maxCpuBusyLabel.Height;
            // Computed from the height at construction; LaunchXsaStatusForm_Load repeats this
            // formula and overwrites the value.
            _cpuBusyPositionInfo.FormVerticalBordersHeight = Height - _cpuGroupBox.Top - _cpuGroupBox.Height - _cpuBusyPositionInfo.FinalEntryToBoxBottom;
        }

        #region Delegate Functions For CpuHistory

        /// <summary>
        /// Handler for the history's update event, which may fire on another thread; it re-posts
        /// itself to the UI thread and then copies the three values into the bars. histSec is not
        /// used here; the group box title reads CpuHistorySeconds from the history instead.
        /// </summary>
        private void OnCpuBusyHistoryUpdated(int curCpuBusy, int avgCpuBusy, int maxCpuBusy, int histSec)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new CpuBusyHistoryUpdatedDelegate(OnCpuBusyHistoryUpdated), curCpuBusy, avgCpuBusy, maxCpuBusy, histSec);
                return;
            }

            // ProgressBar.Value throws ArgumentOutOfRangeException outside Minimum to Maximum,
            // which the designer leaves at 0 to 100, so the history must supply values in that
            // range.
            _currentCpuBusyBar.Value = curCpuBusy;
            _avgCpuBusyBar.Value = avgCpuBusy;
            _maxCpuBusyBar.Value = maxCpuBusy;

            UpdateCpuGroupBoxText();
        }

        private void LaunchXsaStatusForm_Load(object sender, EventArgs e)
        {
           // Remeasured so later resizing is based on the form's height at load rather than at
           // construction; then the first real layout pass runs.
           _cpuBusyPositionInfo.FormVerticalBordersHeight = Height - _cpuGroupBox.Top - _cpuGroupBox.Height - _cpuBusyPositionInfo.FinalEntryToBoxBottom;
            SetCpuStatVisibility(_statsVisibility);
        }

        private void LaunchXsaStatusForm_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            // Setting null unsubscribes from the history's update event so no more updates are
            // posted to a closing form.
            CpuHistory = null;
        }

        public CpuBusyHistory CpuHistory
        {
            get { return _cpuBusyHistory; }
            set
            {
                // Assigning the same history again returns early, which keeps the handler from
                // being subscribed twice.
                if (object.Equals(_cpuBusyHistory, value))
                {
                    return;
                }

                if (_cpuBusyHistory != null)
                {
                    _cpuBusyHistory.CpuBusyHistoryUpdated -= OnCpuBusyHistoryUpdated;
                }

                _cpuBusyHistory = value;
                if (_cpuBusyHistory != null)
                {
                    // The bars are filled from the history's current values before the handler is
                    // attached; off the UI thread this fill is only queued.
                    InitializeCpuBusyFields();
                    _cpuBusyHistory.CpuBusyHistoryUpdated += OnCpuBusyHistoryUpdated;
                }
            }
        }

        private void InitializeCpuBusyFields()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new EmptyDelegate(InitializeCpuBusyFields));
                return;
            }

            _currentCpuBusyBar.Value = _cpuBusyHistory.LastCpuBusy;
            _avgCpuBusyBar.Value = _cpuBusyHistory.AverageCpuBusy;
            _maxCpuBusyBar.Value = _cpuBusyHistory.MaxCpuBusy;
            _cpuGroupBox.Text = String.Format("Recent CPU Load ({0} sec)", _cpuBusyHistory.CpuHistorySeconds);
        
            // This relayout also re-runs UpdateCpuGroupBoxText, which replaces the title just set
            // with CPU Load when only the current row is visible.
            SetCpuStatVisibility(_statsVisibility);
        }

        #endregion

        #region Delegate Functions For StatusForm

        /// <summary>
        /// Replaces the status line; off the UI thread the change is queued.
        /// </summary>
        public void SetStatusText(string value)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new SetStatusTextDelegate(SetStatusText), value);
                return;
            }

            _statusLabel.Text = value;
        }
        
        /// <summary>
        /// Shows value as the warning, or clears it when value is null or empty; a non-null
        /// callback also shows the action button labelled callbackButtonText. Calls made while an
        /// action runs are dropped, and that check happens on the calling thread before any
        /// marshalling.
        /// </summary>
        public void SetWarning(string value, string callbackButtonText, WarningActionDelegate callback)
        {
            if (_warningActionInProcess)
            {
                return;                
            }

            if (!this.InvokeRequired)
            {
                DoSetWarning(value, callbackButtonText, callback);
            }
            else
            {
                BeginInvoke(new SetWarningDelegate(SetWarning), value, callbackButtonText, callback);
            }
        }

        private void DoSetWarning(string value, string callbackButtonText, WarningActionDelegate callback)
        {
            _warningMessage.Text = value;
            // Previous visibility is captured so the form is relaid out only when the icon or
            // button appears or disappears, not on a text change alone.
            bool hasWarningMessage = _warningIcon.Visible;
            bool hasWarningAction = _warningActionButton.Visible;

            if (String.IsNullOrEmpty(value))
            {
                _warningMessage.Visible = false;
                _warningIcon.Visible = false;
                _warningActionButton.Visible = false;
                // Clearing the callback makes a later click do nothing.
                _onWarningActionClick = null;
            }
            else
            {
                _warningMessage.Visible = true;
                _warningIcon.Visible = true;

                if (callback != null)
                {
                    _warningActionButton.Visible = true;
                    // Re-enabled even if an earlier action left it disabled.
                    _warningActionButton.Enabled = true;
                    _warningActionButton.Text = callbackButtonText;
                    _onWarningActionClick = callback;
                }
                else
                {
                    _warningActionButton.Visible = false;
                    _onWarningActionClick = null;
                }
            }

            if (hasWarningMessage != _warningIcon.Visible || hasWarningAction != _warningActionButton.Visible)
            {
                SetCpuStatVisibility(_statsVisibility);
            }
        }
  
        #endregion

        #region CPU Busy Progress Bars

        /// <summary>
        /// Controls which CPU states are visible
        /// </summary>
        public ShowCpuStatsEnum CpuStatsVisibility
        {
            get { return _statsVisibility; }
            set
            {
                _statsVisibility = value;
                SetCpuStatVisibility(_statsVisibility);
            }
        }

        /// <summary>
        /// Central layout routine: shows the rows whose flags are set, stacks them with
        /// InterEntryPad between them, sizes the group box to fit, places it below whichever
        /// warning controls are visible, and sets the form height. It runs after every visibility
        /// or warning change.
        /// </summary>
        private void SetCpuStatVisibility(ShowCpuStatsEnum showStats)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new SetCpuStatVisibilityDelegate(SetCpuStatVisibility), showStats);
                return;
            }

            // Set group box visibilities
            _currentCpuBusyLabel.Visible = IsSet(showStats, ShowCpuStatsEnum.Current);
            _currentCpuBusyBar.Visible = IsSet(showStats, ShowCpuStatsEnum.Current);
            _avgCpuBusyLabel.Visible = IsSet(showStats, ShowCpuStatsEnum.Average);
            _avgCpuBusyBar.Visible = IsSet(showStats, ShowCpuStatsEnum.Average);
            _maxCpuBusyLabel.Visible = IsSet(showStats, ShowCpuStatsEnum.Maximum);
            _maxCpuBusyBar.Visible = IsSet(showStats, ShowCpuStatsEnum.Maximum);
            
            // The box shows when any row flag is set, while each row needs its own flag through
            // IsSet.
            _cpuGroupBox.Visible = ((showStats & ShowCpuStatsEnum.All) != 0);

            UpdateCpuGroupBoxText();

            if (_cpuGroupBox.Visible)
            {
                // Reposition the _cpuGroupBox and its contents
                if (_warningActionButton.Visible)
                {
                    // The action button takes priority, then the icon; with no warning the box
                    // moves up into the space the icon would use.
                    _cpuGroupBox.Top = _cpuBusyPositionInfo.GroupBoxWithActionTop;
                }
                else if (_warningIcon.Visible)
                {
                    _cpuGroupBox.Top = _cpuBusyPositionInfo.GroupBoxWithWarningTop;
                }
                else
                {
                    _cpuGroupBox.Top = _cpuBusyPositionInfo.GroupBoxNoWarningTop;
                }
                
                // curTop walks down the box; with all three rows and the designer values it goes
                // 16, then 16 + 13 + 7 = 36, then 56, ending at 69, so the box height is 69 + 11 =
                // 80, the designer size.
                int curTop = _cpuBusyPositionInfo.FirstEntryLabelTop;
                if (_currentCpuBusyBar.Visible)
                {
                    _currentCpuBusyLabel.Top = curTop;
                    _currentCpuBusyBar.Top = curTop;
                    curTop += _currentCpuBusyLabel.Height;
                    if (_avgCpuBusyBar.Visible || _maxCpuBusyBar.Visible)
                    {
                        curTop += _cpuBusyPositionInfo.InterEntryPad;
                        _currentCpuBusyBar.Left = _cpuBusyPositionInfo.FirstEntryBarLeft;
                    }
                    else
                    {
                        // A lone current row drops its label and stretches the bar left to the
                        // label's position; with designer values the bar spans 16 to 238, width
                        // 222, instead of 63 to 238, width 175.
                        _currentCpuBusyLabel.Visible = false;
                        _currentCpuBusyBar.Left = _cpuBusyPositionInfo.FirstEntryLabelLeft;
                    }
                    _currentCpuBusyBar.Width = _cpuBusyPositionInfo.FirstEntryBarRight - _currentCpuBusyBar.Left;
                }
                
                if (_avgCpuBusyBar.Visible)
                {
                    _avgCpuBusyLabel.Top = curTop;
                    _avgCpuBusyBar.Top = curTop;
                    curTop += _avgCpuBusyLabel.Height;
                    if (_maxCpuBusyBar.Visible)
                    {
                        curTop += _cpuBusyPositionInfo.InterEntryPad;
                    }
                }

                if (_maxCpuBusyBar.Visible)
                {
                    _maxCpuBusyLabel.Top = curTop;
                    _maxCpuBusyBar.Top = curTop;
                    curTop += _maxCpuBusyLabel.Height;
                }
                
                _cpuGroupBox.Height = curTop + _cpuBusyPositionInfo.FinalEntryToBoxBottom;
                
                // Reposition the form
                int formHeight = _cpuGroupBox.Top + _cpuGroupBox.Height + _cpuBusyPositionInfo.FinalEntryToBoxBottom + _cpuBusyPositionInfo.FormVerticalBordersHeight;
                // formHeight inverts the FormVerticalBordersHeight formula, so with the box at its
                // measured top and height the form returns to its load-time height.
                if (Height != formHeight)
                {
                    Height = formHeight;
                }
            }
            else
            {
                // Reposition the form
                int bottomItemBottom = 0;
                // With the box hidden, the form ends below the lowest visible control, reusing the
                // status label's top as bottom margin; for example the progress bar bottom is 30 +
                // 23 = 53, and 9 is added before the border height.
                if (_warningActionButton.Visible)
                {
                    bottomItemBottom = _warningActionButton.Top + _warningActionButton.Height;
                }
                else if (_warningIcon.Visible)
                {
                    bottomItemBottom = _warningIcon.Top + _warningIcon.Height;
                }
                else
                {
                    bottomItemBottom = _progressBar.Top + _progressBar.Height;
                }
                int formHeight = bottomItemBottom + _statusLabel.Top + _cpuBusyPositionInfo.FormVerticalBordersHeight;
                if (Height != formHeight)
                {
                    Height = formHeight;
                }
            }
        }

        /// <summary>
        /// The title includes the history length only when an average or maximum row is visible and
        /// a history is attached; otherwise it reads CPU Load. A hidden box keeps its current
        /// title.
        /// </summary>
        private void UpdateCpuGroupBoxText()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new EmptyDelegate(UpdateCpuGroupBoxText));
                return;
            }

            if (!_cpuGroupBox.Visible)
            {
                return;
            }

            if ((_avgCpuBusyBar.Visible || _maxCpuBusyBar.Visible) && (_cpuBusyHistory != null))
            {
                _cpuGroupBox.Text = String.Format("Recent CPU Load ({0} sec)", _cpuBusyHistory.CpuHistorySeconds);
            }
            else
            {
                _cpuGroupBox.Text = "CPU Load";
            }
        }

        /// <summary>
        /// Keyboard shortcuts for the CPU rows; the help keys show a message box without marking
        /// the key handled. Uppercase A turns all rows on, while lowercase a toggles the average
        /// row. New flags are applied through CpuStatsVisibility only if they differ, avoiding a
        /// needless relayout.
        /// </summary>
        private void LaunchXsaStatusForm_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            ShowCpuStatsEnum showCpuStats = _statsVisibility;
            switch (e.KeyChar)
            {
                case '0':
                case 'H':
                case 'h':
                    String helpMsg =
                        "Display key commands:" + Environment.NewLine +
                        "  0, H: Show this popup" + Environment.NewLine +
                        "  1, A: Turn on all CPU load statistics" + Environment.NewLine +
                        "  2, c: Toggle current CPU load statistic" + Environment.NewLine +
                        "  3, a: Toggle average CPU load statistic" + Environment.NewLine +
                        "  4, m: Toggle maximum CPU load statistic" + Environment.NewLine +
                        "  5, N: Turn off all CPU load statistics";
                             
                    System.Windows.Forms.MessageBox.Show(helpMsg, "LaunchXSA Display Commands", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    break;
                
                case '1':
                case 'A':
                    e.Handled = true;
                    showCpuStats = ShowCpuStatsEnum.All;
                    break;
                
                case '2':
                case 'c':
                    e.Handled = true;
                    showCpuStats = ToggleVisibility(ShowCpuStatsEnum.Current);
                    break;
                
                case '3':
                case 'a':
                    e.Handled = true;
                    showCpuStats = ToggleVisibility(ShowCpuStatsEnum.Average);
                    break;
                
                case '4':
                case 'm':
                    e.Handled = true;
                    showCpuStats = ToggleVisibility(ShowCpuStatsEnum.Maximum);
                    break;
                
                case '5':
                case 'N':
                    e.Handled = true;
                    showCpuStats = ShowCpuStatsEnum.None;
                    break;

                default:
                    break;
            }

            if (showCpuStats != _statsVisibility)
            {
                CpuStatsVisibility = showCpuStats;
            }
        }

        /// <summary>
        /// Flips one flag in a copy of the current flags and returns it for the caller to apply;
        /// with all flags set, toggling Average clears only that bit.
        /// </summary>
        private ShowCpuStatsEnum ToggleVisibility(ShowCpuStatsEnum toggleValue)
        {
            ShowCpuStatsEnum newVisibility = _statsVisibility;
            if ((newVisibility & toggleValue) == toggleValue)
            {
                newVisibility &= ~toggleValue;
            }
            else
            {
                newVisibility |= toggleValue;
            }
            return newVisibility;
        }
        #endregion

        #region Utilities
        
        /// <summary>
        /// True only when every bit of value is also set in state.
        /// </summary>
        private bool IsSet(ShowCpuStatsEnum state, ShowCpuStatsEnum value)
        {
            return ((state & value) == value);
        }

        /// <summary>
        /// Off the UI thread this is queued; turning on-top off also sends the form behind other
        /// windows.
        /// </summary>
        public void SetTopMost(bool alwaysOnTop)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new SetBooleanDelegate(SetTopMost), alwaysOnTop);
                return;
            }

            TopMost = alwaysOnTop;
            if (alwaysOnTop)
            {
                BringToFront();
            }
            else
            {
                SendToBack();
            }
        }

        /// <summary>
        /// From another thread this posts itself to the UI thread and blocks the caller until the
        /// modal AvMessage dialog closes, since the wait handle signals only when the posted call
        /// returns. On the UI thread it shows the dialog owned by this form and disposes it
        /// afterwards.
        /// </summary>
        public void ShowAvMessage()
        {
            if (InvokeRequired)
            {
                System.IAsyncResult result = BeginInvoke(new EmptyDelegate(ShowAvMessage));
                result.AsyncWaitHandle.WaitOne();
            }
            else
            {
                AvMessage message = new AvMessage();
                message.ShowDialog(this);
                message.Dispose();
            }
        }

        /// <summary>
        /// Disables the button and blocks SetWarning before starting the action on a task, so the
        /// action must not touch controls directly; it reports through OnUpdateWarningActionStatus,
        /// and an exception is reported as a completed status carrying its message.
        /// </summary>
        private void WarningActionButton_Click(object sender, EventArgs e)
        {
            if (_onWarningActionClick != null)
            {
                _warningActionButton.Enabled = false;
                _warningActionInProcess = true;
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            _onWarningActionClick(OnUpdateWarningActionStatus);
                        }
                        catch (Exception ex)
                        {
                            OnUpdateWarningActionStatus(true, ex.Message);
                        }
                    }
                );
            }
        }

        /// <summary>
        /// Runs on the UI thread via BeginInvoke; each call replaces the warning text, and only a
        /// complete call clears the in-process flag and re-enables the button.
        /// </summary>
        private void OnUpdateWarningActionStatus(bool complete, string status)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new WarningActionStatusDelegate(OnUpdateWarningActionStatus), complete, status);
            }
            else
            {
                _warningMessage.Text = status;    
                if (complete)
                {
                    _warningActionInProcess = false;
                    _warningActionButton.Enabled = true;
                }
            }
        }
        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// Disposes the designer component container; child controls are disposed by the base Form
        /// through its Controls collection.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The positions and sizes set here feed the constructor's layout measurements, so moving
        /// or resizing these controls in the designer changes how SetCpuStatVisibility stacks rows
        /// and sizes the form.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LaunchXsaStatusForm));
            _progressBar = new System.Windows.Forms.ProgressBar();
            _statusLabel = new System.Windows.Forms.Label();
            _cpuGroupBox = new System.Windows.Forms.GroupBox();
            _maxCpuBusyBar = new System.Windows.Forms.ProgressBar();
            _maxCpuBusyLabel = new System.Windows.Forms.Label();
            _avgCpuBusyBar = new System.Windows.Forms.ProgressBar();
            _avgCpuBusyLabel = new System.Windows.Forms.Label();
            _currentCpuBusyBar = new System.Windows.Forms.ProgressBar();
            _currentCpuBusyLabel = new System.Windows.Forms.Label();
            _warningIcon = new System.Windows.Forms.PictureBox();
            _warningMessage = new System.Windows.Forms.TextBox();
            _warningActionButton = new System.Windows.Forms.Button();
            _cpuGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(_warningIcon)).BeginInit();
            SuspendLayout();
            // 
            // _progressBar
            // 
            _progressBar.Location = new System.Drawing.Point(12, 30);
            _progressBar.Name = "_progressBar";
            _progressBar.Size = new System.Drawing.Size(347, 23);
            _progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            _progressBar.TabIndex = 3;
            _progressBar.UseWaitCursor = true;
            // 
            // _statusLabel
            // 
            _statusLabel.AutoSize = true;
            _statusLabel.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            _statusLabel.Location = new System.Drawing.Point(12, 9);
            _statusLabel.Name = "_statusLabel";
            _statusLabel.Size = new System.Drawing.Size(209, 18);
            _statusLabel.TabIndex = 2;
            _statusLabel.Text = "Initializing pre-launch checks ...";
            _statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            _statusLabel.UseWaitCursor = true;
            // 
            // _cpuGroupBox
            // 
            _cpuGroupBox.Controls.Add(_maxCpuBusyBar);
            _cpuGroupBox.Controls.Add(_maxCpuBusyLabel);
            _cpuGroupBox.Controls.Add(_avgCpuBusyBar);
            _cpuGroupBox.Controls.Add(_avgCpuBusyLabel);
            _cpuGroupBox.Controls.Add(_currentCpuBusyBar);
            _cpuGroupBox.Controls.Add(_currentCpuBusyLabel);
            _cpuGroupBox.Location = new System.Drawing.Point(63, 130);
            _cpuGroupBox.Name = "_cpuGroupBox";
            _cpuGroupBox.Size = new System.Drawing.Size(244, 80);
            _cpuGroupBox.TabIndex = 8;
            _cpuGroupBox.TabStop = false;
            _cpuGroupBox.Text = "Recent CPU Load";
            _cpuGroupBox.UseWaitCursor = true;
            // 
            // _maxCpuBusyBar
            // 
            _maxCpuBusyBar.Location = new System.Drawing.Point(63, 57);
            _maxCpuBusyBar.Name = "_maxCpuBusyBar";
            _maxCpuBusyBar.Size = new System.Drawing.Size(175, 13);
            _maxCpuBusyBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            _maxCpuBusyBar.TabIndex = 13;
            _maxCpuBusyBar.UseWaitCursor = true;
            // 
            // _maxCpuBusyLabel
            // 
            _maxCpuBusyLabel.AutoSize = true;
            _maxCpuBusyLabel.Location = new System.Drawing.Point(6, 56);
            _maxCpuBusyLabel.Name = "_maxCpuBusyLabel";
            _maxCpuBusyLabel.Size = new System.Drawing.Size(51, 13);
            _maxCpuBusyLabel.TabIndex = 12;
            _maxCpuBusyLabel.Text = "Maximum";
            _maxCpuBusyLabel.UseWaitCursor = true;
            // 
            // _avgCpuBusyBar
            // 
            _avgCpuBusyBar.Location = new System.Drawing.Point(63, 38);
            _avgCpuBusyBar.Name = "_avgCpuBusyBar";
            _avgCpuBusyBar.Size = new System.Drawing.Size(175, 13);
            _avgCpuBusyBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            _avgCpuBusyBar.TabIndex = 11;
            _avgCpuBusyBar.UseWaitCursor = true;
            // 
            // _avgCpuBusyLabel
            // 
            _avgCpuBusyLabel.AutoSize = true;
            _avgCpuBusyLabel.Location = new System.Drawing.Point(10, 36);
            _avgCpuBusyLabel.Name = "_avgCpuBusyLabel";
            _avgCpuBusyLabel.Size = new System.Drawing.Size(47, 13);
            _avgCpuBusyLabel.TabIndex = 10;
            _avgCpuBusyLabel.Text = "Average";
            _avgCpuBusyLabel.UseWaitCursor = true;
            // 
            // _currentCpuBusyBar
            // 
            _currentCpuBusyBar.Location = new System.Drawing.Point(63, 19);
            _currentCpuBusyBar.Name = "_currentCpuBusyBar";
            _currentCpuBusyBar.Size = new System.Drawing.Size(175, 13);
            _currentCpuBusyBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            _currentCpuBusyBar.TabIndex = 9;
            _currentCpuBusyBar.UseWaitCursor = true;
            // 
            // _currentCpuBusyLabel
            // 
            _currentCpuBusyLabel.AutoSize = true;
            _currentCpuBusyLabel.Location = new System.Drawing.Point(16, 16);
            _currentCpuBusyLabel.Name = "_currentCpuBusyLabel";
            _currentCpuBusyLabel.Size = new System.Drawing.Size(41, 13);
            _currentCpuBusyLabel.TabIndex = 8;
            _currentCpuBusyLabel.Text = "Current";
            _currentCpuBusyLabel.UseWaitCursor = true;
            // 
            // _warningIcon
            // 
            _warningIcon.Image = ((System.Drawing.Image)(resources.GetObject("_warningIcon.Image")));
            _warningIcon.Location = new System.Drawing.Point(6, 60);
            _warningIcon.Name = "_warningIcon";
            _warningIcon.Size = new System.Drawing.Size(34, 35);
            _warningIcon.TabIndex = 9;
            _warningIcon.TabStop = false;
            _warningIcon.UseWaitCursor = true;
            _warningIcon.Visible = false;
            // 
            // _warningMessage
            // 
            _warningMessage.Location = new System.Drawing.Point(44, 60);
            _warningMessage.Multiline = true;
            _warningMessage.Name = "_warningMessage";
            _warningMessage.ReadOnly = true;
            _warningMessage.Size = new System.Drawing.Size(315, 35);
            _warningMessage.TabIndex = 10;
            _warningMessage.Text = "Cannot access Microsoft performance counter '% Processor Time', instead waiting {0} seconds for services to finish starting";
            _warningMessage.UseWaitCursor = true;
            _warningMessage.Visible = false;
            // 
            // _warningActionButton
            // 
            _warningActionButton.Enabled = false;
            _warningActionButton.Location = new System.Drawing.Point(148, 101);
            _warningActionButton.Name = "_warningActionButton";
            _warningActionButton.Size = new System.Drawing.Size(75, 23);
            _warningActionButton.TabIndex = 11;
            _warningActionButton.Text = "Fix Counters";
            _warningActionButton.UseVisualStyleBackColor = true;
            _warningActionButton.UseWaitCursor = true;
            _warningActionButton.Visible = false;
            _warningActionButton.Click += new System.EventHandler(WarningActionButton_Click);
            // 
            // LaunchXsaStatusForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(371, 219);
            ControlBox = false;
            Controls.Add(_warningActionButton);
            Controls.Add(_warningMessage);
            Controls.Add(_warningIcon);
            Controls.Add(_cpuGroupBox);
            Controls.Add(_progressBar);
            Controls.Add(_statusLabel);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            Name = "LaunchXsaStatusForm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "LaunchXSA";
            TopMost = true;
            UseWaitCursor = true;
            FormClosing += new System.Windows.Forms.FormClosingEventHandler(LaunchXsaStatusForm_FormClosing);
            Load += new System.EventHandler(LaunchXsaStatusForm_Load);
            KeyPress += new System.Windows.Forms.KeyPressEventHandler(LaunchXsaStatusForm_KeyPress);
            _cpuGroupBox.ResumeLayout(false);
            _cpuGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(_warningIcon)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
