using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Agilent.SA.Utility;
using Xunit;

namespace LaunchXSA.Tests
{
    /// <summary>
    /// The wait for the CPU load to drop.
    /// </summary>
    public class CpuWaitTests
    {
        [Fact]
        public void LaunchWaitsNoLongerThanMaxCpuWaitMinutesOnABusyMachine()
        {
            // On 4 cores this is 0.15 + 1.5 / 4 = 0.525 minutes, about 31.5 seconds; on 2 cores it
            // is 0.9 minutes.
            double maxCpuWaitMinutes = 0.15 + 1.5 / Environment.ProcessorCount;
            using (LauncherRun run = new LauncherRun())
            using (new BusyCore())
            {
                Stopwatch launch = Stopwatch.StartNew();
                Assert.Equal(0, run.Launch("/n", "/t:2:2:4"));
                // The launch must not end before the wait is over, and must end within half a
                // minute after it.
                Assert.InRange(launch.Elapsed.TotalMinutes, maxCpuWaitMinutes, maxCpuWaitMinutes + 0.5);
                Assert.Contains("LaunchXSA timedout waiting for CPU Load to drop after", run.Log);
                Assert.Contains("Thresholds: average=2, max=2" + Environment.NewLine + "Average History:", run.Log);
                // Even after the wait times out, the launch goes on and an xSA holds SA's lock.
                Assert.NotNull(run.LockOwner("Agilent.SA.xSA.exe", "SA"));
            }
        }

        [Fact]
        public void CpuBusyHistoryAveragesAndMaximizesOverItsDepthUntilReset()
        {
            List<int[]> updates = new List<int[]>();
            using (new BusyCore())
            using (CpuBusyHistory history = new CpuBusyHistory())
            {
                history.SecondsToAverage = 2;
                history.CpuBusyHistoryUpdated += (current, average, maximum, seconds) =>
                {
                    lock (updates)
                        updates.Add(new[] { current, average, maximum, seconds });
                };
                // Waits at most 100 × 100 ms = 10 seconds for six updates.
                for (int i = 0; i < 100 && updates.Count < 6; i++)
                    Thread.Sleep(100);
                // The history is disposed and given 200 ms before the list is read, so the checks
                // look at updates that have settled.
                history.Dispose();
                Thread.Sleep(200);

                lock (updates)
                {
                    Assert.True(updates.Count >= 6);
                    for (int i = 0; i < updates.Count; i++)
                    {
                        // The last three current values at most, which is SecondsToAverage + 1.
                        // For example, i = 0 gives [u0], i = 1 gives [u0, u1] and i = 4 gives [u2,
                        // u3, u4]. The seconds reported are then 0, 1, 2, 2, ...
                        int[] window = updates.Skip(Math.Max(0, i - 2)).Take(Math.Min(i + 1, 3)).Select(u => u[0]).ToArray();
                        // The average is allowed one either way for integer rounding.
                        Assert.InRange(updates[i][1], window.Average() - 1, window.Average() + 1);
                        Assert.Equal(window.Max(), updates[i][2]);
                        Assert.Equal(window.Length - 1, updates[i][3]);
                    }
                }

                // After a reset no history is held: seconds is -1, and the average and maximum are
                // 0.
                history.Reset();
                Assert.Equal(-1, history.CpuHistorySeconds);
                Assert.Equal(0, history.AverageCpuBusy);
                Assert.Equal(0, history.MaxCpuBusy);
            }
        }
    }
}
