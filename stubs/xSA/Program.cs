// Stand-in for the measurement application, Agilent.SA.xSA.exe (not to be had): it takes /Process:<name>,
// holds the single instance of that process configuration, and runs until it is ended.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Agilent.SA.SystemInternal;

namespace Agilent.SA.XSA
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string process = args.Where(a => a.StartsWith("/Process:", StringComparison.OrdinalIgnoreCase))
                                 .Select(a => a.Substring("/Process:".Length)).LastOrDefault();

            if (SingleApplication.IsAlreadyRunning("Agilent.SA.xSA.exe", process, true, true))
            {
                MessageLogger.Instance.Publish(string.Format("xSA /Process:{0} is already running", process), EventLogEntryType.Error);
                return 1;
            }

            MessageLogger.Instance.Publish(string.Format("xSA /Process:{0} running", process), EventLogEntryType.Information);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
