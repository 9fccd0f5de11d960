// Stand-in for the instrument platform's Agilent.SA.InstInterfaces library (not to be had): the presentation
// service and the service provider that hands it out. Written from LaunchXSA's calls.
using System;
using System.Collections.Generic;
using Xsa.InstConfiguration;

namespace Agilent.SA.InstInterfaces
{
    /// <summary>
    /// The user interface technology of the measurement application.
    /// </summary>
    public enum UiType
    {
        WinForms,
        Wpf
    }

    /// <summary>
    /// The presentation service.
    /// </summary>
    public interface IPresentation
    {
        UiType CurrentPresentation { get; }
    }

    /// <summary>
    /// The instrument's services; the platform provides the presentation service from the configuration's UI type.
    /// </summary>
    public static class InstrumentServiceProvider
    {
        private static readonly Dictionary<Type, object> _services = new Dictionary<Type, object>
        {
            { typeof(IPresentation), new ConfiguredPresentation() }
        };

        /// <summary>
        /// The service of type T, or null when there is none.
        /// </summary>
        public static T SafeGetService<T>() where T : class
        {
            object service;
            return _services.TryGetValue(typeof(T), out service) ? (T)service : null;
        }

        private class ConfiguredPresentation : IPresentation
        {
            public UiType CurrentPresentation
            {
                get { return ConfigureApplications.Configuration.UiType; }
            }
        }
    }
}
