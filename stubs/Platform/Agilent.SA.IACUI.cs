// Stand-in for the instrument platform's Agilent.SA.IACUI library (not to be had): the Configure Applications
// dialog, here a plain dialog that lists the installed applications. Written from LaunchXSA's calls.
using System.Windows.Forms;
using Agilent.SA.SystemInternal;

namespace Agilent.SA.IACUI
{
    /// <summary>
    /// Lists the installed applications (ApplicationList) and closes on OK.
    /// </summary>
    public class ConfigAppsForm : Form
    {
        public ConfigAppsForm(string title)
        {
            Text = string.IsNullOrEmpty(title) ? "Configure Applications" : title;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            ListBox applications = new ListBox();
            applications.Dock = DockStyle.Fill;
            string[] applicationList;
            if (RegHelper.TryGetKeyValue(RegistryKeys.LlsaLaunchConfigK, "ApplicationList", out applicationList))
                applications.Items.AddRange(applicationList);

            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.Dock = DockStyle.Bottom;
            AcceptButton = ok;

            Controls.Add(applications);
            Controls.Add(ok);
        }
    }
}
