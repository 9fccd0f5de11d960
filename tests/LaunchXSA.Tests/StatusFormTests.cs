using System.Linq;
using System.Windows.Forms;
using Agilent.SA.Utility;
using Xunit;

namespace LaunchXSA.Tests
{
    /// <summary>
    /// The status form.
    /// </summary>
    public class StatusFormTests
    {
        [Fact]
        public void StatusFormKeysChooseTheCpuBarsAndTheFormResizes()
        {
            using (LauncherRun run = new LauncherRun())
            using (new BusyCore())
            {
                // Start instead of Launch, so the run keeps going while the form is driven. The
                // busy core keeps the load above the thresholds so the form stays up. Dispose ends
                // the run.
                run.Start("/n", "/cpu:All", "/t:2:2:4");
                // The anchors keep "LaunchXSA Display Commands" from matching.
                string form = run.FindWindow("^LaunchXSA$");
                Assert.NotNull(form);
                LauncherRun.SendKeys(form, "5 1");
                // Heights are only compared with one another, never with fixed pixel counts.
                int allBars = LauncherRun.WindowHeight(form);

                LauncherRun.SendKeys(form, "5");
                int noBars = LauncherRun.WindowHeight(form);
                Assert.True(noBars < allBars);
                LauncherRun.SendKeys(form, "c");
                Assert.InRange(LauncherRun.WindowHeight(form), noBars + 1, allBars - 1);
                LauncherRun.SendKeys(form, "A");
                Assert.Equal(allBars, LauncherRun.WindowHeight(form));
                LauncherRun.SendKeys(form, "h");
                Assert.NotNull(run.FindWindow("LaunchXSA Display Commands"));
            }
        }

        [Fact]
        public void StatusFormMakesRoomForTheWarningAndItsButton()
        {
            // The form is built in this process, without a launcher run.
            using (LaunchXsaStatusForm form = new LaunchXsaStatusForm("Initializing pre-launch checks ...", ShowCpuStatsEnum.All))
            {
                form.Show();
                GroupBox cpuLoad = form.Controls.OfType<GroupBox>().Single();
                int plainTop = cpuLoad.Top;
                // The space below the box's top stays the same: the form grows by exactly as much
                // as the box moves down.
                int bordersAndBox = form.Height - cpuLoad.Top;

                // A warning without an action leaves the button hidden but still moves the box
                // down.
                form.SetWarning("Cannot access the counter", null, null);
                int warningTop = cpuLoad.Top;
                Assert.False(form.Controls.OfType<Button>().Single().Visible);

                form.SetWarning("Cannot access the counter", "Fix Counters", updateStatus => { });
                int actionTop = cpuLoad.Top;
                Assert.True(form.Controls.OfType<Button>().Single().Visible);
                Assert.True(plainTop < warningTop && warningTop < actionTop);
                Assert.Equal(bordersAndBox, form.Height - cpuLoad.Top);

                // An empty warning brings back the first layout.
                form.SetWarning(string.Empty, null, null);
                Assert.Equal(plainTop, cpuLoad.Top);
                Assert.Equal(bordersAndBox, form.Height - cpuLoad.Top);
            }
        }
    }
}
