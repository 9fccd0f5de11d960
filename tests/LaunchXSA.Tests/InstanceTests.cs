using System;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace LaunchXSA.Tests
{
    /// <summary>
    /// The instance rules.
    /// </summary>
    public class InstanceTests
    {
        [Theory]
        [InlineData("/n", "Return", true, true)]     // OK: the running xSA is closed and launched anew
        [InlineData("/n", "Escape", true, false)]    // Cancel: the launch ends, the running xSA stays
        [InlineData("/s", "Return", false, true)]    // /s: closed without asking
        public void RunningXsaIsClosedOnlyWhenTheUserAgrees(string arg, string answer, bool asked, bool replaced)
        {
            using (LauncherRun run = new LauncherRun())
            {
                // The first launch leaves an xSA holding SA's lock. Its id tells whether the
                // second launch replaced it.
                Assert.Equal(0, run.Launch("/n", "/t:100:100:1"));
                int first = run.LockOwner("Agilent.SA.xSA.exe", "SA").Id;

                // The keys typed into the prompt: Return for OK, Escape for Cancel.
                run.Answers["Signal Analyzer Launcher"] = answer;
                Assert.Equal(0, run.Launch(arg, "/n", "/t:100:100:1"));
                // With /s no prompt shows, even though an answer is set.
                Assert.Equal(asked, run.WindowsShown.Contains("Signal Analyzer Launcher"));
                Assert.Equal(replaced, run.LockOwner("Agilent.SA.xSA.exe", "SA").Id != first);
            }
        }

        [Theory]
        [InlineData(true)]    // another LaunchXSA runs
        [InlineData(false)]   // ConfigureApplications.exe runs
        public void LaunchIsRefusedWhileAnotherLauncherOrConfigureApplicationsRuns(bool otherLauncher)
        {
            using (LauncherRun run = new LauncherRun())
            using (Process configureApplications = otherLauncher ? null : Process.Start("bash", "-c \"exec -a ConfigureApplications.exe sleep 120\""))
            {
                try
                {
                    // Writes this test's own id into LaunchXSA.exe.lock. Since this process is
                    // alive, the lock counts as held.
                    if (otherLauncher)
                        run.HoldLauncherLock(null);
                    // The refusal shows a window with this title. Return closes it so that the
                    // launch can end.
                    run.Answers["Signal Analyzer Launcher"] = "Return";

                    Assert.Equal(0, run.Launch("/n", "/t:100:100:1"));
                    Assert.Contains("Signal Analyzer Launcher", run.WindowsShown);
                    Assert.Contains(otherLauncher ? "An instance of LaunchXSA.exe is already running" : "An instance of ConfigureApplications.exe is already running", run.Log);
                    // A refused launch starts no xSA.
                    Assert.Null(run.LockOwner("Agilent.SA.xSA.exe", "SA"));
                }
                finally
                {
                    configureApplications?.Kill();
                }
            }
        }

        [Theory]
        [InlineData("XSeries", true)]    // the launch takes SA's instance only: IQ's, held elsewhere, does not matter
        [InlineData("Modular", false)]   // it takes IQ's instance, held by another launcher: refused
        public void InstalledPhysicsImplementationPicksTheInstancesTaken(string installed, bool launched)
        {
            using (LauncherRun run = new LauncherRun())
            {
                run.Configure("AllowMultiInstance", "true");
                // SA is a startup configuration on XSeries. IQ is not a startup configuration and
                // is on Modular.
                run.ConfigureProcesses("SA:true:XSeries", "IQ:false:Modular");
                run.Install(installed);
                // Only IQ's lock is held by another launcher.
                run.HoldLauncherLock("IQ");
                run.Answers["Signal Analyzer Launcher"] = "Return";

                Assert.Equal(0, run.Launch("/n", "/t:100:100:1"));
                Assert.Equal(launched, run.LockOwner("Agilent.SA.xSA.exe", "SA") != null);
                // The refusal message is the only window that shows, and only when the launch is
                // refused.
                Assert.Equal(!launched, run.WindowsShown.Contains("Signal Analyzer Launcher"));
            }
        }

        [Fact]
        public void WithMultipleInstancesEachConfigurationRunsOnce()
        {
            using (LauncherRun run = new LauncherRun())
            {
                run.Configure("AllowMultiInstance", "true");
                run.ConfigureProcesses("SA:true");
                Assert.Equal(0, run.Launch("/n", "/t:100:100:1"));
                int sa = run.LockOwner("Agilent.SA.xSA.exe", "SA").Id;

                // IQ is added while SA still runs. Only IQ is started, and no prompt shows even
                // though an answer is set.
                run.ConfigureProcesses("SA:true", "IQ:true");
                run.Answers["Signal Analyzer Launcher"] = "Return";
                Assert.Equal(0, run.Launch("/n", "/t:100:100:1"));
                Assert.Empty(run.WindowsShown);
                Assert.Equal(sa, run.LockOwner("Agilent.SA.xSA.exe", "SA").Id);
                Assert.NotNull(run.LockOwner("Agilent.SA.xSA.exe", "IQ"));
            }
        }
    }
}
