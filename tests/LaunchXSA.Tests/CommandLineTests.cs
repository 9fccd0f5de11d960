using System;
using System.Reflection;
using Agilent.SA.Utility;
using Xunit;

namespace LaunchXSA.Tests
{
    /// <summary>
    /// The command line.
    /// </summary>
    public class CommandLineTests
    {
        /// <summary>
        /// LaunchXsa's own command line, as Main parses it.
        /// </summary>
        private static T Parsed<T>(string property, params string[] args)
        {
            // The command-line type is private and nested, so it is built by reflection from the
            // same string[] that Main gets.
            Type cmdLineType = typeof(LaunchXsa).GetNestedType("LaunchXsaCmdLine", BindingFlags.NonPublic);
            object cmdLine = Activator.CreateInstance(cmdLineType, new object[] { args });
            return (T)cmdLineType.GetProperty(property).GetValue(cmdLine);
        }

        [Fact]
        public void QuietProcessArgumentLaunchesOnlyThatConfigurationWithoutStatusForm()
        {
            using (LauncherRun run = new LauncherRun())
            {
                run.ConfigureProcesses("SA:true", "IQ:true");
                run.Answers["LaunchXSA"] = null;

                // The name is given in lower case, yet it still finds the IQ configuration, while
                // SA stays unlaunched although it is enabled.
                Assert.Equal(0, run.Launch("/q", "/n", "/process:iq", "/t:100:100:1"));
                Assert.NotNull(run.WaitForLockOwner("Agilent.SA.xSA.exe", "IQ"));
                Assert.Null(run.LockOwner("Agilent.SA.xSA.exe", "SA"));
                Assert.Empty(run.WindowsShown);
            }
        }

        [Theory]
        [InlineData("/bogus", "Signal Analyzer Launcher", "Error LaunchXSA: Unknown argument '/bogus'")]
        [InlineData("/n:x", "Signal Analyzer Launcher", "Error LaunchXSA: Argument '/n:x' takes no parameters")]
        [InlineData("/?", "Help", "")]
        public void ArgumentsThatStopTheLaunchShowTheirBoxAndLaunchNothing(string arg, string boxTitle, string logLine)
        {
            using (LauncherRun run = new LauncherRun())
            {
                run.Answers[boxTitle] = "Return";

                // Even arguments that stop the launch give exit code 0.
                Assert.Equal(0, run.Launch(arg, "/t:100:100:1"));
                Assert.Contains(boxTitle, run.WindowsShown);
                Assert.Contains(logLine, run.Log);
                Assert.Null(run.LockOwner("Agilent.SA.xSA.exe", "SA"));
            }
        }

        [Theory]
        [InlineData("/t:1:0:0", 2, 2, 1)]         // floors
        [InlineData("/T:50:60:99", 50, 60, 10)]   // the history's ceiling
        [InlineData("-t:7", 7, 10, 4)]            // the others keep their defaults
        public void ThresholdsKeepTheirFloorsAndCeiling(string arg, int average, int maximum, int seconds)
        {
            // The floors are 2, 2 and 1: /t:1:0:0 gives 2, 2, 1. The history is capped at 10: 99
            // gives 10. The defaults are 10 and 4. Both '/' and '-' prefixes are taken, in either
            // case.
            Assert.Equal(average, Parsed<int>("CpuBusyAvgThreshold", arg));
            Assert.Equal(maximum, Parsed<int>("CpuBusyMaxThreshold", arg));
            Assert.Equal(seconds, Parsed<int>("CpuHistorySeconds", arg));
        }

        [Theory]
        [InlineData("/cpu:Current:maximum", ShowCpuStatsEnum.CurMax)]
        [InlineData("/cpu:Average:bogus", ShowCpuStatsEnum.Average)]
        [InlineData("/cpu:all", ShowCpuStatsEnum.All)]
        public void CpuLevelsAddUp(string arg, ShowCpuStatsEnum shown)
        {
            // Levels are matched case-insensitively and combine, e.g. Current and maximum give
            // CurMax. An unknown level is ignored.
            Assert.Equal(shown, Parsed<ShowCpuStatsEnum>("ShowCpuStats", arg));
        }
    }
}
