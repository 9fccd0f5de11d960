using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Agilent.SA.InstInterfaces;
using Agilent.SA.SystemInternal;
using Agilent.SA.WindowsAPI;
using Keysight.SA.InstConfInterfaces;
using LaunchXSA.Properties;
using Xsa.InstConfiguration;

namespace Agilent.SA.Utility
{
    /// <summary>
    /// This form displays messages to the user about permissions problems
    /// because of certain anti-virus programs.
    /// </summary>
    public class AvMessage : Form
    {
        #region Private Members
        private CheckBox _doNotShowAgainChkBox;
        private Button _continueButton;
        private KeyboardListener _keyboardListener;
        private System.Windows.Forms.Timer _foregroundTimer;
        private TableLayoutPanel _tableLayoutPanel;
        private System.ComponentModel.IContainer components;
        #endregion 

        /// <summary>
        /// Constructor.  Displays a message to the User.
        /// </summary>
        public AvMessage() : base()
        {
            try
            {
                // Replace the name in localized strings
                string inst_id = SA.SystemApplication.SystemInfo.ModelNumber;
                string appName = SA.SystemApplication.SystemInfo.ModelDescription;
                // If ModelDescription is empty, use ("Signal Analyzer") as application name
                if (string.IsNullOrWhiteSpace(appName))
                {
                    appName = Resources.Av_SignalAnalyzer;
                }

                int lines = 1;
                if (ProductNames.UsesOemCompanyName(inst_id))
                {
                    // Only these two model numbers switch to Russian. Resources.Culture is static,
                    // so every later Resources lookup in this process uses ru-RU, including the
                    // texts read below.
                    if (inst_id == "SPN9003A" || inst_id == "SPN9026A")     // Russian measurement
                    {
                        CultureInfo ci = new CultureInfo("ru-RU");
                        Resources.Culture = ci;
                        appName = Resources.Av_SignalAnalyzer;
                        lines = 2;  // Russian translation takes 2 lines
                    }
                }
                // The culture is switched before this point, so every label text read after it
                // comes from the same culture.
                InitializeComponent();
                this.SuspendLayout();

                _tableLayoutPanel.GrowStyle = TableLayoutPanelGrowStyle.AddRows;

                this.Text = Resources.Av_FormTitle;

                Label msgLabel = new Label();

                _tableLayoutPanel.Controls.Add(msgLabel);
                // The width comes from the panel's client width, 458 from InitializeComponent.
                msgLabel.Width = _tableLayoutPanel.ClientSize.Width;
                msgLabel.Height = 40;
                msgLabel.Text = Resources.Av_MainText;
                msgLabel.TextAlign = ContentAlignment.TopLeft;


                Label instructionLabel = new Label();
                _tableLayoutPanel.Controls.Add(instructionLabel);
                instructionLabel.Width = _tableLayoutPanel.ClientSize.Width;
                instructionLabel.Height = 22;
                UiType uiType = InstrumentServiceProvider.SafeGetService<SA.InstInterfaces.IPresentation>().CurrentPresentation;
                if (uiType != UiType.Wpf)
                {
                    instructionLabel.Text = Resources.Av_InstructionForWinForm;
                    instructionLabel.TextAlign = ContentAlignment.TopLeft;
                }
                else
                {
                    instructionLabel.Text = Resources.Av_InstructionForWpf;
                    instructionLabel.TextAlign = ContentAlignment.TopCenter;
                }


                _doNotShowAgainChkBox = new CheckBox();
                _doNotShowAgainChkBox.Text = Resources.Av_DoNotShowAgain;
                _doNotShowAgainChkBox.AutoSize = true;
                _doNotShowAgainChkBox.CheckedChanged += new EventHandler(OnCheckedChanged);
                _doNotShowAgainChkBox.TabIndex = 1;
                _doNotShowAgainChkBox.TabStop = true;

                _continueButton = new Button();
                _continueButton.Text = Resources.Av_Continue;
                _continueButton.Anchor = AnchorStyles.None;
                _continueButton.TabIndex = 2;
                _continueButton.TabStop = true;
                // Cancel as the button's DialogResult closes a modal ShowDialog. Being the
                // AcceptButton also lets Enter trigger it.
                _continueButton.DialogResult = DialogResult.Cancel;

                this.AcceptButton = _continueButton;

                if (uiType != UiType.Wpf)
                {
                    _tableLayoutPanel.Controls.Add(_doNotShowAgainChkBox);
                    _doNotShowAgainChkBox.Padding = new Padding(10, 2, 10, 0);

                    Label howToCheckBoxLabel = new Label();
                    _tableLayoutPanel.Controls.Add(howToCheckBoxLabel);
                    howToCheckBoxLabel.Text = string.Format(Resources.Av_HowToCheckBoxForWinForm, appName);
                    howToCheckBoxLabel.Width = _tableLayoutPanel.ClientSize.Width;
                    howToCheckBoxLabel.TextAlign = ContentAlignment.TopLeft;

                    // lines is 2 only for the Russian models. The form grows by one preferred
                    // label height, and the label gets twice that height. With PreferredHeight 13,
                    // the form gains 13 and the label becomes 26.
                    if(lines > 1)   // Russian has a longer message
                    {
                        this.Height += (lines-1) * howToCheckBoxLabel.PreferredHeight;
                        howToCheckBoxLabel.Height = howToCheckBoxLabel.PreferredHeight * lines;
                    }


                    _tableLayoutPanel.Controls.Add(_continueButton);
                }
                else
                {
                    // The WPF layout puts the button before the checkbox and has no how-to label,
                    // so no Russian height adjustment is needed.
                    _tableLayoutPanel.Controls.Add(_continueButton);
                    _tableLayoutPanel.Controls.Add(_doNotShowAgainChkBox);
                    _doNotShowAgainChkBox.Padding = new Padding(10);
                }

                _keyboardListener = new KeyboardListener();
                if (_keyboardListener != null)
                {
                    _keyboardListener.KeyDownEventHandler += new EventHandler(OnFPKeysDown);
                }
                // The message and instruction resource strings hold a {0} placeholder, which is
                // filled here once the text has been chosen for the UI type.
                msgLabel.Text = string.Format(msgLabel.Text, appName);
                instructionLabel.Text = string.Format(instructionLabel.Text, appName);
                this.ResumeLayout();
                this.PerformLayout();

                LaunchXsa.ReportDebugStatus("AvMessage constructor complete", TraceLevel.Info, TraceLevel.Verbose);
            }
            catch (Exception ex)
            {   // An error is a error no matter the level, so report it.
                MessageLogger.Instance.PublishException(ex.GetType().Name + " in AvMessage constructor", ex);
            }

        }
        /// <summary>
        /// This handler is registered with the KeyboardListener instantiated in the constructor.
        /// </summary>
        /// <param name="sender">the entity that publishes this event</param>
        /// <param name="e">Event args</param>
        private void OnFPKeysDown(object sender, EventArgs e)
        {
            KeyEventArgs args = e as KeyEventArgs;
            if (args == null) { return;}
            LaunchXsa.ReportDebugStatus($"AvMessage.OnFPKeysDown(), eventArgs.KeyData={args.KeyData}", TraceLevel.Info, TraceLevel.Verbose);
            try
            {
                // Any front-panel key raises the dialog, even keys that select nothing below.
                BringToForeground();

                switch (args.KeyData)
                {
                    case Keys.Return:
                        this._continueButton.Select();
                        break;
                    case Keys.Space:
                    case Keys.Select:
                        this._doNotShowAgainChkBox.Select();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {   // An error is a error no matter the level, so report it.
                string msg = $"{ex.GetType().Name} in AvMessage.OnFPKeysDown(), eventArgs.KeyData={args.KeyData}";
                MessageLogger.Instance.PublishException(msg, ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }

                if (_keyboardListener != null)
                {
                    // A new delegate instance still unsubscribes, because delegate equality
                    // compares the target and method.
                    _keyboardListener.KeyDownEventHandler -= new EventHandler(OnFPKeysDown);
                    _keyboardListener = null;
                }
            }
            base.Dispose(disposing);
            LaunchXsa.ReportDebugStatus("AvMessage.Dispose() complete", TraceLevel.Info, TraceLevel.Verbose);
        }
        #region Constants for w32 SetWindowPos() pInvoke
        const int HWND_TOPMOST = -1;
        const int HWND_NOTOPMOST = -2;
        const int HWND_BOTTOM = 1;
        const uint SWP_NOSIZE = 1;
        const uint SWP_NOMOVE = 2;
        const uint SWP_SHOWWINDOW = 64;
        const uint SWP_ACTIVATE = 16;

        # endregion
        
        /// <summary>
        /// The foreground timer starts enabled with a 10000 ms interval, so the dialog is pushed
        /// forward every 10 seconds while it exists.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._foregroundTimer = new System.Windows.Forms.Timer(this.components);
            this._tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.SuspendLayout();
            // 
            // _foregroundTimer
            // 
            this._foregroundTimer.Enabled = true;
            this._foregroundTimer.Interval = 10000;
            this._foregroundTimer.Tick += new System.EventHandler(this.OnTimerTick);
            // 
            // _tableLayoutPanel
            // 
            this._tableLayoutPanel.AutoSize = true;
            this._tableLayoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._tableLayoutPanel.ColumnCount = 1;
            this._tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this._tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this._tableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this._tableLayoutPanel.Margin = new System.Windows.Forms.Padding(0);
            this._tableLayoutPanel.Name = "_tableLayoutPanel";
            this._tableLayoutPanel.Padding = new System.Windows.Forms.Padding(3, 6, 3, 6);
            this._tableLayoutPanel.RowCount = 1;
            this._tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tableLayoutPanel.Size = new System.Drawing.Size(458, 153);
            this._tableLayoutPanel.TabIndex = 6;
            // 
            // AvMessage
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(458, 153);
            this.Controls.Add(this._tableLayoutPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AvMessage";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Anti-Virus Message";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private void OnCheckedChanged(object sender, EventArgs e)
        {
            if (_doNotShowAgainChkBox.Checked)
            {
                // The registry value is written on every toggle, not when the dialog closes: 0
                // when checked, 1 when unchecked.
                RegHelper.SetKeyValue(RegistryKeys.LlsaConfigK, "ShowAvMessage", 0);
            }
            else
            {
                RegHelper.SetKeyValue(RegistryKeys.LlsaConfigK, "ShowAvMessage", 1);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            try
            {
                base.OnLoad(e);
                // Reading Handle forces the native window to exist before SetWindowPos uses it.
                // Flags 0 means position and size are applied as passed.
                IntPtr handle = Handle;

                // Make the window always on top.
                WinUser32.SetWindowPos(handle,
                    new IntPtr(HWND_TOPMOST),
                    Location.X, Location.Y,
                    Width, Height,
                    0);

                _doNotShowAgainChkBox.Focus();
                LaunchXsa.ReportDebugStatus("AvMessage.OnLoad() complete", TraceLevel.Info, TraceLevel.Verbose);
            }
            catch (Exception ex)
            {   // An error is a error no matter the level, so report it.
                MessageLogger.Instance.PublishException(ex.GetType().Name + " in AvMessage.OnLoad()", ex);
            }
        }

        private void OnTimerTick(object sender, System.EventArgs e)
        {
            try
            {
                // Pausing the timer around the call restarts the full 10-second interval after
                // each attempt.
                this._foregroundTimer.Enabled = false;
                BringToForeground();
                this._foregroundTimer.Enabled = true;
            }
            catch (Exception ex)
            {   // An error is a error no matter the level, so report it.
                MessageLogger.Instance.PublishException(ex.GetType().Name + " in AvMessage.OnTimerTick()", ex);
            }
        }
        private void BringToForeground()
        {
            try
            {
                IntPtr handle = WinUser32.GetForegroundWindow();
                if (handle == IntPtr.Zero)   // not active in this desktop.
                    return;
                // SetForeground is only called when another window currently holds the foreground.
                if (Handle != handle)
                    WinUser32.ForegroundWindow(Handle);
            }
            catch (Exception ex)
            {   // An error is a error no matter the level, so report it.
                MessageLogger.Instance.PublishException(ex.GetType().Name + " in AvMessage.BringToForeground()", ex);
            }

        }
    }
}
