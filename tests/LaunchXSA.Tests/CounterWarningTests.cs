using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Agilent.SA.Utility;
using Xunit;

namespace LaunchXSA.Tests
{
    /// <summary>
    /// The performance-counter warning and its "Fix Counters" action. Mono's counter always reads,
    /// so the form and the action are joined here as CheckRequirementsAndLaunch joins them.
    /// </summary>
    public class CounterWarningTests
    {
        /// <summary>
        /// Messages are pumped while waiting so that the form's updates during the fix get
        /// processed. The condition is checked once more after the timeout, so a success at the
        /// last moment still counts.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime timeout = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < timeout)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return condition();
        }

        [Fact]
        public void FixCountersRunsFromTheWarningButtonAndReportsWhileItRuns()
        {
            const BindingFlags privateStatic = BindingFlags.NonPublic | BindingFlags.Static;
            Type launchXsa = typeof(LaunchXsa);
            FieldInfo launcherArgs = launchXsa.GetField("_launcherArgs", privateStatic);
            // The launcher's static arguments and the current folder are shared with other tests,
            // so both are restored in finally.
            object savedArgs = launcherArgs.GetValue(null);
            string savedFolder = Environment.CurrentDirectory;
            // LaunchXSA /sim; Mono has no system folder, so lodctr.exe is looked for in the current folder
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "lodctr.exe"), string.Empty);
            try
            {
                launcherArgs.SetValue(null, Activator.CreateInstance(launchXsa.GetNestedType("LaunchXsaCmdLine", BindingFlags.NonPublic), new object[] { new[] { "/sim" } }));
                Environment.CurrentDirectory = folder;
                ManualResetEvent fixComplete = (ManualResetEvent)launchXsa.GetField("_fixActionComplete", privateStatic).GetValue(null);
                var fixCounters = (LaunchXsaStatusForm.WarningActionDelegate)Delegate.CreateDelegate(
                    typeof(LaunchXsaStatusForm.WarningActionDelegate), launchXsa.GetMethod("FixPerformanceCounters", privateStatic));

                // The form has exactly one button and one text box at the top level, as the Single
                // calls below require.
                using (LaunchXsaStatusForm form = new LaunchXsaStatusForm("Starting required services ...", ShowCpuStatsEnum.All))
                {
                    form.Show();
                    form.SetWarning("Cannot access Microsoft performance counter '% Processor Time', instead waiting 54 seconds for services to finish starting", "Fix Counters", fixCounters);
                    Button fix = form.Controls.OfType<Button>().Single();
                    TextBox message = form.Controls.OfType<TextBox>().Single();
                    Assert.Equal("Fix Counters", fix.Text);

                    fix.PerformClick();
                    // The button stays disabled and the event stays unset for as long as the fix
                    // runs. Both change back only when the fix reports success, which may take up
                    // to 40 seconds.
                    Assert.False(fix.Enabled);
                    Assert.True(WaitFor(() => message.Text.StartsWith("Running 'lodctr.exe /R' ..."), 10));
                    Assert.False(fixComplete.WaitOne(0));
                    Assert.True(WaitFor(() => message.Text == "Performance counters re-loaded. Continuing with xSA launch.", 40));
                    Assert.True(fix.Enabled);
                    Assert.True(fixComplete.WaitOne(0));
                }
            }
            finally
            {
                Environment.CurrentDirectory = savedFolder;
                launcherArgs.SetValue(null, savedArgs);
                Directory.Delete(folder, true);
            }
        }
    }
}
