// Stand-in for the instrument platform's Agilent.SA.SystemApplication library (not to be had): the system
// information, read from the instrument configuration. Written from LaunchXSA's calls.
using Xsa.InstConfiguration;

namespace Agilent.SA.SystemApplication
{
    /// <summary>
    /// The instrument's model.
    /// </summary>
    public static class SystemInfo
    {
        public static string ModelNumber
        {
            get { return ConfigureApplications.Configuration.ModelNumber; }
        }

        public static string ModelDescription
        {
            get { return ConfigureApplications.Configuration.ModelDescription; }
        }
    }
}
