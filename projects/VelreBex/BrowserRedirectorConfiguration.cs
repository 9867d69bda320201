using System;
using System.Collections.Generic;
using System.Linq;
using LorlaTro.RegistrySystem;
using SolleNor;

namespace VelreBex
{
    /// <summary>
    /// The redirector's policy: which browser owns which URLs, and the licences.
    /// </summary>
    public class BrowserRedirectorConfigurationSettings
    {
        public List<URLMappings> URLMappings { get; set; } = new List<URLMappings>();

        public string[] LicenseKeys { get; set; } = new string[0];
    }

    /// <summary>
    /// Reads the redirector's policy from SOFTWARE\Policies\Mitalix\ZaldeLio\BrowserRedirector: machine policy when present, else user policy.
    /// </summary>
    public class BrowserRedirectorConfiguration
    {
        private const string BrowserRedirectorKey = @"SOFTWARE\Policies\Mitalix\ZaldeLio\BrowserRedirector";
        private const string URLMappingsKey = BrowserRedirectorKey + @"\URLMappings";

        private readonly IMitalixRegistrySystem _regSystem;

        public BrowserRedirectorConfiguration(IMitalixRegistrySystem regSystem)
        {
            _regSystem = regSystem;
        }

        private MitalixRegistrySystem.RegistryHive PolicyHive
        {
            get
            {
                return _regSystem.RegistryKeyExists(MitalixRegistrySystem.RegistryHive.LocalMachine, BrowserRedirectorKey)
                    ? MitalixRegistrySystem.RegistryHive.LocalMachine
                    : MitalixRegistrySystem.RegistryHive.CurrentUser;
            }
        }

        /// <summary>
        /// VerboseLogging on: verbose; DebugLogging on as well: debug, encrypted; off: information. The file is LoggingFileName.
        /// </summary>
        public void LoadLoggingSettings(string[] args)
        {
            try
            {
                MitalixRegistrySystem.RegistryHive hive = PolicyHive;
                if ((_regSystem.GetRegistryKeyValue(hive, BrowserRedirectorKey, "VerboseLogging", 0) as int? ?? 0) == 1)
                {
                    MitalixLogger.SetLoggingLevel(LoggingLevel.VERBOSE);
                    if ((_regSystem.GetRegistryKeyValue(hive, BrowserRedirectorKey, "DebugLogging", 0) as int? ?? 0) == 1)
                    {
                        MitalixLogger.SetLoggingLevel(LoggingLevel.DEBUG);
                        MitalixLogger.SetEncryptLogging(true);
                    }

                    string logFile = _regSystem.GetRegistryKeyValue(hive, BrowserRedirectorKey, "LoggingFileName") as string;
                    if (logFile != null)
                    {
                        LogType logType = args != null && args.Length > 0 && args[0].Equals("BHO", StringComparison.CurrentCultureIgnoreCase)
                            ? LogType.BrowserRedirectorBHOManager
                            : args != null && args.Length == 1 ? LogType.BrowserRedirector : LogType.BrowserRedirectorExtensionManager;
                        MitalixLogger.AddFileLogger(logFile, logType);
                    }
                }
                else
                {
                    MitalixLogger.SetLoggingLevel(LoggingLevel.INFO);
                }
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Loading the logging settings");
            }
        }

        /// <summary>
        /// URLMappings holds one REG_MULTI_SZ per browser executable (chrome.exe, iexplore.exe, microsoft-edge:, firefox.exe): the URL fragments it owns.
        /// </summary>
        public BrowserRedirectorConfigurationSettings LoadConfigurationSettings()
        {
            MitalixRegistrySystem.RegistryHive hive = PolicyHive;
            var settings = new BrowserRedirectorConfigurationSettings
            {
                LicenseKeys = _regSystem.GetRegistryKeyValue(hive, BrowserRedirectorKey, "Licences") as string[] ?? new string[0]
            };

            foreach (string browser in _regSystem.GetValueNames(hive, URLMappingsKey))
            {
                string[] urls = _regSystem.GetRegistryKeyValue(hive, URLMappingsKey, browser) as string[] ?? new string[0];
                settings.URLMappings.Add(new URLMappings(browser.ToLower(), urls.Where(url => !string.IsNullOrWhiteSpace(url)).Select(url => url.Trim().ToLower().TrimEnd('/')).ToList()));
            }

            return settings;
        }
    }
}
