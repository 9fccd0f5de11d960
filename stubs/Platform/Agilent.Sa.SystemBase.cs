// Stand-in for the instrument platform's Agilent.Sa.SystemBase library (not to be had): the check of the
// instrument's Windows services (InstCommonServices), which this machine lacks. This plain stand-in finds
// them ready at once; it is not a rebuild of those services.
using System;
using System.Diagnostics;

namespace Agilent.Sa.SystemBase
{
    /// <summary>
    /// Waits for the instrument's required services.
    /// </summary>
    public static class RequiredServicesChecker
    {
        /// <summary>
        /// Returns when the service manager can be asked; at once here.
        /// </summary>
        public static void WaitUntilReady()
        {
            Trace.WriteLine("required services: no service manager to wait for", "RequiredServicesChecker");
        }

        /// <summary>
        /// True when InstCommonServices runs, within <paramref name="waitMaxSeconds"/>; always here.
        /// </summary>
        public static bool EnsureInstCommonServicesRunning(int waitMaxSeconds, EventLogEntryType failureSeverity, string context)
        {
            Trace.WriteLine(string.Format("required services: InstCommonServices taken as running {0}", context), "RequiredServicesChecker");
            return true;
        }
    }

    /// <summary>
    /// The required services did not start in time.
    /// </summary>
    public class RequiredServicesMissingException : Exception
    {
        public RequiredServicesMissingException(string message) : base(message) { }
    }
}
