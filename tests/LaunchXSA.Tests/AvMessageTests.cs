using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Agilent.SA.Utility;
using Xsa.InstConfiguration;
using Xunit;

namespace LaunchXSA.Tests
{
    /// <summary>
    /// The anti-virus message.
    /// </summary>
    public class AvMessageTests
    {
        [Theory]
        [InlineData("space Return", false)]         // ticked: the next launch shows no message
        [InlineData("space space Return", true)]    // ticked and unticked: it shows again
        public void DoNotShowAgainDecidesWhetherTheNextLaunchShowsTheMessage(string keys, bool shownAgain)
        {
            using (LauncherRun run = new LauncherRun())
            {
                // The first launch sets the checkbox. The second launch only closes the message,
                // so whether it shows depends on the first launch alone.
                run.Answers["Anti-Virus Message"] = keys;
                Assert.Equal(0, run.Launch("/t:100:100:1"));
                Assert.Contains("Anti-Virus Message", run.WindowsShown);

                run.Answers["Anti-Virus Message"] = "Return";
                Assert.Equal(0, run.Launch("/s", "/t:100:100:1"));
                Assert.Equal(shownAgain, run.WindowsShown.Contains("Anti-Virus Message"));
            }
        }

        [Theory]
        [InlineData("N9020B", "MXA Signal Analyzer", "WinForms", "The MXA Signal Analyzer measurement application", false)]
        [InlineData("N9020B", "", "Wpf", "The Signal Analyzer measurement application", true)]
        [InlineData("SPN9003A", "MXA Signal Analyzer", "WinForms", "Измерительному приложению Анализатор сигналов", false)]
        public void MessageNamesTheModelInTheLayoutOfItsUiType(string modelNumber, string description, string uiType, string mainText, bool wpfLayout)
        {
            string configuration = Path.GetTempFileName();
            File.WriteAllText(configuration, $"<xSAConfiguration><ModelNumber>{modelNumber}</ModelNumber><ModelDescription>{description}</ModelDescription>" +
                                             $"<UiType>{uiType}</UiType></xSAConfiguration>");
            // This sets the configuration the message reads. The temp file can be deleted because
            // Load reads it all at once.
            ConfigureApplications.LoadXSAConfiguration(configuration);
            File.Delete(configuration);
            // the message switches the culture of the program's resources for good; each case starts from none
            typeof(AvMessage).Assembly.GetType("LaunchXSA.Properties.Resources")
                .GetProperty("Culture", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);

            using (AvMessage message = new AvMessage())
            {
                // The first control holds the rows in display order. The check at 539 compares
                // their types one to one.
                Control[] rows = message.Controls[0].Controls.Cast<Control>().ToArray();
                Assert.StartsWith(mainText, rows[0].Text);
                Type[] layout = wpfLayout ? new[] { typeof(Label), typeof(Label), typeof(Button), typeof(CheckBox) }
                                          : new[] { typeof(Label), typeof(Label), typeof(CheckBox), typeof(Label), typeof(Button) };
                Assert.Equal(layout, rows.Select(c => c.GetType()));
            }
        }
    }
}
