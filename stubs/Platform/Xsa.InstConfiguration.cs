// Stand-in for the instrument platform's Xsa.InstConfiguration library (not to be had): the instrument
// configuration, read from the stand-in's xSAConfiguration.xml next to the exe, the list of installed
// applications, and the table of product names. Written from LaunchXSA's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Agilent.SA.InstInterfaces;
using Agilent.SA.SystemInternal;
using Keysight.SA.InstConfInterfaces;

namespace Xsa.InstConfiguration
{
    /// <summary>
    /// One process configuration of the measurement application.
    /// </summary>
    internal class ProcessConfiguration
    {
        public string Name;
        public string DisplayName;
        public PhysicsImplementationEnum PhysicsImplementation;
        public bool Enabled;
        public bool Startup;
    }

    /// <summary>
    /// The instrument configuration read from xSAConfiguration.xml.
    /// </summary>
    internal class XSAConfiguration : IxSAConfiguration
    {
        public string ModelNumber { get; private set; }
        public string ModelDescription { get; private set; }
        public bool AllowMultiInstance { get; private set; }
        public UiType UiType { get; private set; }
        public bool SassiFrontPanel { get; private set; }
        public List<ProcessConfiguration> Processes { get; } = new List<ProcessConfiguration>();

        public static XSAConfiguration Load(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlElement root = doc.DocumentElement;

            XSAConfiguration config = new XSAConfiguration();
            config.ModelNumber = Text(root, "ModelNumber", string.Empty);
            config.ModelDescription = Text(root, "ModelDescription", string.Empty);
            config.AllowMultiInstance = bool.Parse(Text(root, "AllowMultiInstance", "false"));
            config.UiType = (UiType)Enum.Parse(typeof(UiType), Text(root, "UiType", "WinForms"), true);
            config.SassiFrontPanel = bool.Parse(Text(root, "SassiFrontPanel", "false"));

            foreach (XmlElement process in root.SelectNodes("ProcessConfigurations/Process"))
            {
                config.Processes.Add(new ProcessConfiguration
                {
                    Name = process.GetAttribute("Name"),
                    DisplayName = process.GetAttribute("DisplayName"),
                    PhysicsImplementation = (PhysicsImplementationEnum)Enum.Parse(typeof(PhysicsImplementationEnum), process.GetAttribute("PhysicsImpl"), true),
                    Enabled = bool.Parse(process.GetAttribute("Enabled")),
                    Startup = bool.Parse(process.GetAttribute("Startup"))
                });
            }
            return config;
        }

        public IEnumerable<string> GetEnabledConfigurationNames(PhysicsImplementationEnum? physicsImplementation)
        {
            return Processes.Where(p => p.Enabled && (physicsImplementation == null || p.PhysicsImplementation == physicsImplementation))
                            .Select(p => p.Name).ToList();
        }

        private static string Text(XmlElement root, string name, string defaultValue)
        {
            XmlNode node = root.SelectSingleNode(name);
            return node == null ? defaultValue : node.InnerText.Trim();
        }
    }

    /// <summary>
    /// Loads the instrument configuration and builds the list of installed applications.
    /// </summary>
    public static class ConfigureApplications
    {
        internal const string ConfigurationFileName = "xSAConfiguration.xml";

        private static XSAConfiguration _configuration;

        /// <summary>
        /// Whether the application container is built without a progress window by default.
        /// </summary>
        public static bool DefaultShowProgressBarValue { get; } = true;

        /// <summary>
        /// The installed applications found by the last <see cref="CreateApplicationContainerEquivalent"/>.
        /// </summary>
        internal static string[] InstalledApplications { get; private set; }

        /// <summary>
        /// The loaded configuration; loaded from the default file on first use.
        /// </summary>
        internal static XSAConfiguration Configuration
        {
            get
            {
                if (_configuration == null)
                    LoadXSAConfiguration("N/A");
                return _configuration;
            }
        }

        /// <summary>
        /// Reads the instrument configuration from <paramref name="configurationFile"/>, or, where that names
        /// no file, from xSAConfiguration.xml next to the exe.
        /// </summary>
        public static IxSAConfiguration LoadXSAConfiguration(string configurationFile)
        {
            string path = File.Exists(configurationFile) ? configurationFile
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationFileName);
            _configuration = XSAConfiguration.Load(path);
            return _configuration;
        }

        /// <summary>
        /// Builds the list of installed applications from the exe folder's Applications folder.
        /// This stand-in shows no progress window, whatever <paramref name="skipProgressWindow"/> says.
        /// </summary>
        /// <returns>false where the folder cannot be read</returns>
        public static bool CreateApplicationContainerEquivalent(bool skipProgressWindow)
        {
            try
            {
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Applications");
                InstalledApplications = Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray();
                return true;
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException("ConfigureApplications.CreateApplicationContainerEquivalent()", ex);
                return false;
            }
        }

        /// <summary>
        /// Releases the application container that the license provider built.
        /// </summary>
        public static void CleanupLicenseProvider()
        {
            InstalledApplications = null;
        }
    }

    /// <summary>
    /// The preload settings of the installed applications, as kept in the registry.
    /// </summary>
    public class ApplicationPreloadConfig
    {
        private readonly string[] _applicationList;
        private string _powerOnMode;
        private int _preloadVMOverflow;

        public ApplicationPreloadConfig()
        {
            _applicationList = ConfigureApplications.InstalledApplications ?? new string[0];
            if (!RegHelper.TryGetKeyValue(RegistryKeys.LlsaLaunchConfigK, "PowerOnMode", out _powerOnMode))
                _powerOnMode = "Preload";
            RegHelper.TryGetKeyValue(RegistryKeys.LlsaLaunchConfigK, "PreloadVMOverflow", out _preloadVMOverflow);
        }

        /// <summary>
        /// Turns on the setting that stops preloading where the applications would overflow virtual memory.
        /// </summary>
        public void DisablePreloadingIfMemoyOverflows()
        {
            _preloadVMOverflow = 1;
        }

        /// <summary>
        /// Writes ApplicationList, PowerOnMode and PreloadVMOverflow under LlsaLaunchConfigK.
        /// </summary>
        public void WriteToRegistry()
        {
            RegHelper.SetValue(RegistryKeys.LlsaLaunchConfigK, "ApplicationList", _applicationList);
            RegHelper.SetKeyValue(RegistryKeys.LlsaLaunchConfigK, "PowerOnMode", _powerOnMode);
            RegHelper.SetKeyValue(RegistryKeys.LlsaLaunchConfigK, "PreloadVMOverflow", _preloadVMOverflow);
        }
    }

    /// <summary>
    /// What the product names of the model numbers imply.
    /// </summary>
    public static class ProductNames
    {
        private static readonly string[] _facelessInstruments = { "M9290A", "M9410A", "M9415A" };
        private static readonly string[] _ipEndToEndDataInstruments = { "E6650A" };
        private static readonly string[] _oemCompanyNameInstruments = { "SPN9003A", "SPN9026A" };

        /// <summary>True for instruments without a display.</summary>
        public static bool IsFacelessInstrument(string modelNumber)
        {
            return _facelessInstruments.Contains(modelNumber);
        }

        /// <summary>True for instruments that support IP end-to-end data.</summary>
        public static bool IsIpEndToEndDataSupported(string modelNumber)
        {
            return _ipEndToEndDataInstruments.Contains(modelNumber);
        }

        /// <summary>True for instruments sold under an OEM company's name.</summary>
        public static bool UsesOemCompanyName(string modelNumber)
        {
            return _oemCompanyNameInstruments.Contains(modelNumber);
        }
    }
}
