// Stand-in for the instrument platform's Keysight.SA.InstConfInterfaces library (not to be had):
// the configuration interface of the measurement application, written from LaunchXSA's calls.
using System.Collections.Generic;

namespace Keysight.SA.InstConfInterfaces
{
    /// <summary>
    /// The physics implementations a process configuration can be built on.
    /// </summary>
    public enum PhysicsImplementationEnum
    {
        XSeries,
        Modular
    }

    /// <summary>
    /// The instrument configuration of the measurement application.
    /// </summary>
    public interface IxSAConfiguration
    {
        /// <summary>
        /// The instrument's model number, e.g. N9020B.
        /// </summary>
        string ModelNumber { get; }

        /// <summary>
        /// True when each process configuration runs in its own xSA instance.
        /// </summary>
        bool AllowMultiInstance { get; }

        /// <summary>
        /// Names of the enabled process configurations; only those of <paramref name="physicsImplementation"/> when it is given.
        /// </summary>
        IEnumerable<string> GetEnabledConfigurationNames(PhysicsImplementationEnum? physicsImplementation);
    }
}
