using Xunit;

namespace LaunchXSA.Tests
{
    /// <summary>
    /// A launch starts one xSA per startup configuration not yet running, and ends by itself.
    /// </summary>
    public class LaunchTests
    {
        [Fact]
        public void LaunchStartsEachStartupConfigurationAndReleasesItsInstance()
        {
            using (LauncherRun run = new LauncherRun())
            {
                // BASIC is not a startup configuration, so no xSA may start for it.
                run.ConfigureProcesses("SA:true", "IQ:true", "BASIC:false");

                Assert.Equal(0, run.Launch("/n", "/t:100:100:1"));

                foreach (string name in new[] { "SA", "IQ" })
                {
                    var xsa = run.LockOwner("Agilent.SA.xSA.exe", name);
                    Assert.NotNull(xsa);
                    // Each xSA is started with /Process: and its configuration name.
                    Assert.EndsWith("Agilent.SA.xSA.exe /Process:" + name, LauncherRun.CommandLine(xsa));
                }
                Assert.Null(run.LockOwner("Agilent.SA.xSA.exe", "BASIC"));
                // The launcher has ended and released its own lock.
                Assert.Null(run.LockOwner("LaunchXSA.exe", null));
                Assert.Contains("started IQ Application", run.Log);
            }
        }
    }
}
