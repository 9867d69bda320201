using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LorlaTro.LicenseSystem;
using LorlaTro.MitalixConfiguration;
using LorlaTro.RegistrySystem;
using Newtonsoft.Json;
using SolleNor;

namespace LorlaTro
{
    /// <summary>
    /// The policy every program runs by: read from Software\Policies\Mitalix\PelvivioWDC (machine policy wins over user policy),
    /// with the default configuration file beside the program filling what policy leaves unset.
    /// </summary>
    public class MitalixConfigurationSettings
    {
        private const string PolicyRoot = @"Software\Policies\Mitalix\PelvivioWDC";
        private const string InstallKey = @"Software\Mitalix";
        private const string DefaultConfigFile = "WebDataControlConfig.json";

        private static readonly string[] Browsers = { "IE", "Edge", "Chrome", "Firefox" };
        private static readonly Dictionary<ConfgItem, ConfigData> ConfigItems = DescribeConfigItems();
        private static string azureExportFolder;

        private readonly bool _alwaysReadFromRegistry;
        private readonly IMitalixRegistrySystem _registrySystem;
        private readonly Dictionary<ConfgItem, object> _defaultValues = new Dictionary<ConfgItem, object>();
        private Dictionary<ConfgItem, object> _policyValues = new Dictionary<ConfgItem, object>();
        private readonly DateTime _logonDateTime;

        public WebDataControlConfig DefaultConfig { get; private set; }

        public TimeSpan LogonTime
        {
            get { return DateTime.Now.Subtract(_logonDateTime); }
        }

        public string ActualLogonDateTime { get; private set; }

        public string SessionGuid { get; private set; } = Guid.NewGuid().ToString();

        public static bool IsAzureOutputValid { get; private set; }

        public MitalixConfigurationSettings(bool alwaysReadFromRegistry, IMitalixRegistrySystem registrySystem)
        {
            _alwaysReadFromRegistry = alwaysReadFromRegistry;
            _registrySystem = registrySystem;

            // the session's logon is the nearest this process can see: its own start
            _logonDateTime = Process.GetCurrentProcess().StartTime;
            ActualLogonDateTime = _logonDateTime.ToString("dd/MM/yyyy HH:mm:ss");

            string defaultConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefaultConfigFile);
            if (File.Exists(defaultConfigPath))
            {
                DefaultConfig = JsonConvert.DeserializeObject<WebDataControlConfig>(File.ReadAllText(defaultConfigPath));
                LoadDefaultValues(DefaultConfig);
            }
        }

        public static string GetAzureExportFolder()
        {
            return azureExportFolder;
        }

        public void LoadSettings(string[] args)
        {
            _policyValues = ConfigItems.Keys.ToDictionary(item => item, ReadPolicyValue);

            azureExportFolder = GetConfigEnumValueString(ConfgItem.Stats_DataCollection);
            IsAzureOutputValid = CanWriteTo(azureExportFolder);
        }

        public bool HasConfiguration()
        {
            return _registrySystem.RegistryKeyExists(MitalixRegistrySystem.RegistryHive.LocalMachine, PolicyRoot) ||
                   _registrySystem.RegistryKeyExists(MitalixRegistrySystem.RegistryHive.CurrentUser, PolicyRoot);
        }

        public bool IsPolicySet(MitalixPolicyType policyType)
        {
            string policyKey = PolicyRoot + "\\" + policyType;
            return _registrySystem.RegistryKeyExists(MitalixRegistrySystem.RegistryHive.LocalMachine, policyKey) ||
                   _registrySystem.RegistryKeyExists(MitalixRegistrySystem.RegistryHive.CurrentUser, policyKey) ||
                   DefaultConfig != null;
        }

        public void DebugEntries()
        {
            MitalixLogger.Log(LoggingLevel.DEBUG, "Configuration");
            foreach (KeyValuePair<ConfgItem, ConfigData> item in ConfigItems)
            {
                object value = GetValue(item.Key);
                if (value != null)
                {
                    item.Value.OutputDebugString(value);
                }
            }
        }

        public int GetConfigEnumValueInt(ConfgItem item, int defaultValue = 0)
        {
            object value = GetValue(item);
            return value != null && int.TryParse(value.ToString(), out int result) ? result : defaultValue;
        }

        public string GetConfigEnumValueString(ConfgItem item)
        {
            object value = GetValue(item);
            return value == null ? null : Environment.ExpandEnvironmentVariables(value.ToString());
        }

        public bool GetConfigEnumValueBool(ConfgItem item)
        {
            return GetConfigEnumValueInt(item) != 0;
        }

        protected string[] GetConfigEnumValueList(ConfgItem item)
        {
            object value = GetValue(item);
            return value as string[] ?? (value == null ? new string[0] : new[] { value.ToString() });
        }

        public string FindInstallDate()
        {
            return (_registrySystem.GetRegistryKeyValue(MitalixRegistrySystem.RegistryHive.LocalMachine, InstallKey, "InstallDate") ?? string.Empty).ToString();
        }

        public bool CheckLicence()
        {
            return new MitalixLicenseSystem(GetConfigEnumValueList(ConfgItem.Licences)).ValidateMitalixLicense();
        }

        public MitalixProcessingOptions GenerateProcessingOptions()
        {
            var options = new MitalixProcessingOptions
            {
                todayDate = DateTime.Now,
                logonTime = ActualLogonDateTime,
                sessionGuid = SessionGuid,
                azurecollectionFolder = GetAzureExportFolder(),
                compressData = GetConfigEnumValueBool(ConfgItem.Compaction),
                IsAuditOnlyMode = GetConfigEnumValueBool(ConfgItem.AuditCount),
                EventDataCollectionRequired = IsAzureOutputValid,

                blackListSiteList = GetConfigEnumValueList(ConfgItem.BlackListList),
                blackListCookies = GetConfigEnumValueBool(ConfgItem.BlackListCookies),
                blackListHistory = GetConfigEnumValueBool(ConfgItem.BlackListHistory),
                keySiteRetentionList = GetConfigEnumValueList(ConfgItem.KeySiteRetentionList),
                keySiteRetentionCookies = GetConfigEnumValueBool(ConfgItem.KeySiteRetentionCookies),
                keySiteRetentionHistory = GetConfigEnumValueBool(ConfgItem.KeySiteRetentionHistory),

                iePolicySet = IsPolicySet(MitalixPolicyType.IE),
                edgePolicyset = IsPolicySet(MitalixPolicyType.Edge),
                universalAppsPolicySet = IsPolicySet(MitalixPolicyType.UniversalApps),
                chromePolicySet = IsPolicySet(MitalixPolicyType.Chrome),
                firefoxPolicySet = IsPolicySet(MitalixPolicyType.Firefox),
                ieCookieRemoveFiles = GetConfigEnumValueInt(ConfgItem.IE_CookieTempClearDown) > 0,
                edgeCookieRemoveFiles = GetConfigEnumValueInt(ConfgItem.Edge_CookieTempClearDown) > 0,

                chromeCookiesExpired = GetConfigEnumValueBool(ConfgItem.Chrome_CookieExpired),
                chromeCookiesThirdParty = GetConfigEnumValueBool(ConfgItem.Chrome_CookieThirdParty),
                chromeCookiesThirdPartyType = GetConfigEnumValueBool(ConfgItem.Chrome_CookieThirdPartyType),
                chromeCookieThirdPartyNames = GetConfigEnumValueList(ConfgItem.Chrome_CookieThirdPartyTypeList).ToList(),
                chromeRemoveTempData = GetConfigEnumValueBool(ConfgItem.Chrome_TempFileClearDown),
                chromeRemoveDOMData = GetConfigEnumValueBool(ConfgItem.Chrome_DOMDataClearDown),
                chromeRemoveExtensions = GetConfigEnumValueBool(ConfgItem.Chrome_Extension),
                chromeRemoveExtensionType = GetConfigEnumValueInt(ConfgItem.Chrome_ExtensionType),
                chromeExtensionNames = GetConfigEnumValueList(ConfgItem.Chrome_ExtensionNameList).ToList(),
                chromeRemoveExtensionLocales = GetConfigEnumValueBool(ConfgItem.Chrome_ExtensionLocale),
                chromeExtensionLocales = GetConfigEnumValueList(ConfgItem.Chrome_ExtensionLocaleNameList).ToList(),
                chromeDataCollectionRequired = GetConfigEnumValueBool(ConfgItem.Chrome_DataCollection),
                chromeDataCollectionPath = GetConfigEnumValueString(ConfgItem.Chrome_DataCollectionPath),
                chromeDataCollectionAnon = GetConfigEnumValueBool(ConfgItem.Chrome_DataCollectionAnon),

                firefoxCookiesExpired = GetConfigEnumValueBool(ConfgItem.Firefox_CookieExpired),
                firefoxCookiesThirdParty = GetConfigEnumValueBool(ConfgItem.Firefox_CookieThirdParty),
                firefoxCookiesThirdPartyType = GetConfigEnumValueBool(ConfgItem.Firefox_CookieThirdPartyType),
                firefoxCookieThirdPartyNames = GetConfigEnumValueList(ConfgItem.Firefox_CookieThirdPartyTypeList).ToList(),
                firefoxRemoveTempData = GetConfigEnumValueBool(ConfgItem.Firefox_TempFileClearDown),
                firefoxRemoveDOMData = GetConfigEnumValueBool(ConfgItem.Firefox_DOMDataClearDown),
                firefoxDataCollectionRequired = GetConfigEnumValueBool(ConfgItem.Firefox_DataCollection),
                firefoxDataCollectionPath = GetConfigEnumValueString(ConfgItem.Firefox_DataCollectionPath),
                firefoxDataCollectionAnon = GetConfigEnumValueBool(ConfgItem.Firefox_DataCollectionAnon),

                ieOptions = GetWebCacheBrowserOptions("IE"),
                edgeOptions = GetWebCacheBrowserOptions("Edge"),
                keySiteRetentionContent = GetConfigEnumValueBool(ConfgItem.KeySiteRetentionContent),
                keySiteRetentionDOMStore = GetConfigEnumValueBool(ConfgItem.KeySiteRetentionDOMStore),
                blackListContent = GetConfigEnumValueBool(ConfgItem.BlackListContent),
                blackListDOMStore = GetConfigEnumValueBool(ConfgItem.BlackListDOMStore),
                winAppCleardown = GetConfigEnumValueBool(ConfgItem.WinAppCleardown),
                winAppExclusions = GetConfigEnumValueList(ConfgItem.WinApp_Exclusions),
            };

            ReadRetention(ConfgItem.Chrome_HistoryCleanDownType, ConfgItem.Chrome_HistoryToRetain, out options.chromeHistory, out options.chromeHistoryCount, out options.chromeHistoryCountActiveDays);
            ReadRetention(ConfgItem.Chrome_CookieCleanDownType, ConfgItem.Chrome_CookieHistoryDays, out options.chromeCookies, out options.chromeCookiesCount, out options.chromeCookieCountActiveDays);
            ReadRetention(ConfgItem.Firefox_CookieCleanDownType, ConfgItem.Firefox_CookieHistoryDays, out options.firefoxCookies, out options.firefoxCookiesCount, out options.firefoxCookieCountActiveDays);

            // the counters of a processed browser go to the statistics export folder when there is one
            options.ieAzureDataCollection = options.iePolicySet && IsAzureOutputValid;
            options.edgeAzureDataCollection = options.edgePolicyset && IsAzureOutputValid;
            options.chromeAzureDataCollection = options.chromePolicySet && IsAzureOutputValid;
            options.firefoxAzureDataCollection = options.firefoxPolicySet && IsAzureOutputValid;

            return options;
        }

        private WebCacheBrowserOptions GetWebCacheBrowserOptions(string browser)
        {
            Func<string, ConfgItem> item = name => (ConfgItem)Enum.Parse(typeof(ConfgItem), browser + "_" + name);
            var options = new WebCacheBrowserOptions
            {
                cookiesExpired = GetConfigEnumValueBool(item("CookieExpired")),
                cookiesThirdParty = GetConfigEnumValueBool(item("CookieThirdParty")),
                cookiesThirdPartyType = GetConfigEnumValueBool(item("CookieThirdPartyType")),
                cookieThirdPartyNames = GetConfigEnumValueList(item("CookieThirdPartyTypeList")).ToList(),
                cookiesOrphaned = GetConfigEnumValueBool(item("CookiesOrphaned")),
                cookieFiles = GetConfigEnumValueInt(item("CookieTempClearDown")),
                contentTable = GetConfigEnumValueBool(item("TempTableClearDown")),
                contentFiles = GetConfigEnumValueInt(item("TempFileClearDown")),
                domTable = GetConfigEnumValueBool(item("TempDOMTableClearDown")),
                domFiles = GetConfigEnumValueInt(item("TempDOMFileClearDown")),
                removeCompatibilityEntries = GetConfigEnumValueBool(item("RemoveCompatibilityEntries")),
                removeEnterpriseEntries = GetConfigEnumValueBool(item("RemoveEnterpriseEntries")),
                dataCollectionRequired = GetConfigEnumValueBool(item("DataCollection")),
                dataCollectionPath = GetConfigEnumValueString(item("DataCollectionPath")),
                dataCollectionAnon = GetConfigEnumValueBool(item("DataCollectionAnon")),
            };
            ReadRetention(item("CookieCleanDownType"), item("CookieHistoryDays"), out options.cookies, out options.cookiesCount, out options.cookieCountActiveDays);
            ReadRetention(item("HistoryCleanDownType"), item("HistoryToRetain"), out options.history, out options.historyCount, out options.historyCountActiveDays);
            return options;
        }

        /// <summary>
        /// Clean-down type 1 keeps calendar days, 2 clears all (count -1), 3 keeps browsing days.
        /// </summary>
        protected void ReadRetention(ConfgItem cleanDownType, ConfgItem daysToRetain, out bool enabled, out int count, out bool activeDays)
        {
            int type = GetConfigEnumValueInt(cleanDownType);
            enabled = type >= 1 && type <= 3;
            count = type == 2 ? -1 : GetConfigEnumValueInt(daysToRetain);
            activeDays = type == 3;
        }

        private object GetValue(ConfgItem item)
        {
            object value = null;
            if (_alwaysReadFromRegistry)
            {
                value = ReadPolicyValue(item);
            }
            else
            {
                _policyValues.TryGetValue(item, out value);
            }

            if (value == null)
            {
                _defaultValues.TryGetValue(item, out value);
            }

            return value;
        }

        private object ReadPolicyValue(ConfgItem item)
        {
            ConfigData configData = ConfigItems[item];
            string key = configData.ParentKey.Length == 0 ? PolicyRoot : PolicyRoot + "\\" + configData.ParentKey;

            foreach (var hive in new[] { MitalixRegistrySystem.RegistryHive.LocalMachine, MitalixRegistrySystem.RegistryHive.CurrentUser })
            {
                string valueName = _registrySystem.GetValueNames(hive, key).Find(name => name.Equals(configData.ConfigName, StringComparison.OrdinalIgnoreCase));
                if (valueName != null)
                {
                    return _registrySystem.GetRegistryKeyValue(hive, key, valueName);
                }
            }

            return null;
        }

        private static bool CanWriteTo(string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                return false;
            }

            try
            {
                Directory.CreateDirectory(folder);
                string probe = Path.Combine(folder, Guid.NewGuid().ToString() + ".tmp");
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return true;
            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.WARNING, e, string.Format("Statistics export folder {0} cannot be written", folder));
                return false;
            }
        }

        private void SetDefault(string itemName, object value)
        {
            ConfgItem item = (ConfgItem)Enum.Parse(typeof(ConfgItem), itemName);
            if (value is bool)
            {
                value = (bool)value ? 1 : 0;
            }
            else if (value is List<string>)
            {
                value = ((List<string>)value).ToArray();
            }

            _defaultValues[item] = value;
        }

        /// <summary>
        /// The default configuration in the numbering the policy uses.
        /// </summary>
        private void LoadDefaultValues(WebDataControlConfig config)
        {
            // CookieRetentionPolicyOptions / HistoryRetentionPolicyOptions → policy clean-down type
            int[] cleanDownType = { 0, 2, 3, 1 };

            SetDefault("Licences", config.GlobalSettings.Licenses);
            SetDefault("LoggingFileName", config.GlobalSettings.DebugLogFileName);
            SetDefault("VerboseLogging", config.GlobalSettings.VerboseLoggingEnabled);
            SetDefault("DebugLogging", config.GlobalSettings.DebugLoggingEnabled);
            SetDefault("Compaction", config.AdvancedSettings.DataOptimization);
            SetDefault("LimitDeletions", config.AdvancedSettings.FileDeletionThrottle ? config.AdvancedSettings.FileDeletionThrottleLimit : -1);

            foreach (var list in new[] { Tuple.Create("BlackList", config.AdvancedSettings.URLBlackList), Tuple.Create("KeySiteRetention", config.AdvancedSettings.URLWhiteList) })
            {
                UrlSettings urls = list.Item2;
                SetDefault(list.Item1 + "Cookies", urls.EnabledURLSettings && urls.ApplyToCookieData);
                SetDefault(list.Item1 + "History", urls.EnabledURLSettings && urls.ApplyToHistoryData);
                SetDefault(list.Item1 + "DOMStore", urls.EnabledURLSettings && urls.ApplyToDOMData);
                SetDefault(list.Item1 + "List", urls.EnabledURLSettings ? urls.SitesToRemove : new List<string>());
            }

            var browsers = new[]
            {
                Tuple.Create("IE", config.InternetExplorerSettings.CookieConfiguration, config.InternetExplorerSettings.HistoryConfiguration, config.InternetExplorerSettings.DataReportConfiguration),
                Tuple.Create("Edge", config.MicrosoftEdgeSettings.CookieConfiguration, config.MicrosoftEdgeSettings.HistoryConfiguration, config.MicrosoftEdgeSettings.DataReportConfiguration),
                Tuple.Create("Chrome", config.GoogleChromeSettings.CookieConfiguration, config.GoogleChromeSettings.HistoryConfiguration, config.GoogleChromeSettings.DataReportConfiguration),
                Tuple.Create("Firefox", config.MozillaFirefoxSettings.CookieConfiguration, config.MozillaFirefoxSettings.HistoryConfiguration, config.MozillaFirefoxSettings.DataReportConfiguration),
            };
            foreach (var browser in browsers)
            {
                string prefix = browser.Item1 + "_";
                CookieSettings cookies = browser.Item2;
                HistorySettings history = browser.Item3;
                SetDefault(prefix + "CookieCleanDownType", cookies.CookieRetention ? cleanDownType[(int)cookies.CookieRetentionPolicy] : 0);
                SetDefault(prefix + "CookieHistoryDays", cookies.CookieRetentionDays);
                SetDefault(prefix + "CookieExpired", cookies.CookieRemoveExpiredCookies);
                SetDefault(prefix + "CookieThirdParty", cookies.CookieRemoveThirdPartyCookies);
                SetDefault(prefix + "CookieThirdPartyType", cookies.CookieRemoveKnownTrackingAdvertising);
                SetDefault(prefix + "CookieThirdPartyUseMitalix", cookies.UseMitalixThirdPartyList);
                SetDefault(prefix + "CookieThirdPartyTypeList", cookies.CookieRemoveSpecifiedTypes);
                SetDefault(prefix + "HistoryCleanDownType", history.HistoryRetention ? cleanDownType[(int)history.HistoryCleardownType] : 0);
                SetDefault(prefix + "HistoryToRetain", history.HistoryDaysToRetain);
                SetDefault(prefix + "DataCollection", browser.Item4.DataReport);
                SetDefault(prefix + "DataCollectionPath", browser.Item4.DataReportPath);
                SetDefault(prefix + "DataCollectionAnon", browser.Item4.AnonymizeExportedData);
            }

            InternetExplorerSettings ie = config.InternetExplorerSettings;
            SetDefault("IE_TempFileClearDown", ie.TemporaryDataCleardown ? (int)ie.TemporaryDataOption : 0);
            SetDefault("IE_TempDOMFileClearDown", ie.DOMConfiguration.DOMCleardown ? (int)ie.DOMConfiguration.DOMDataCleardown : 0);
            SetDefault("IE_RemoveCompatibilityEntries", ie.CompatabilityDataRemoval);
            SetDefault("IE_RemoveEnterpriseEntries", ie.EnterpriseModeCleardown);

            MicrosoftEdgeSettings edge = config.MicrosoftEdgeSettings;
            SetDefault("Edge_TempFileClearDown", edge.TemporaryDataCleardown ? (int)edge.TemporaryDataOption : 0);
            SetDefault("Edge_TempDOMFileClearDown", edge.DOMConfiguration.DOMCleardown ? (int)edge.DOMConfiguration.DOMDataCleardown : 0);
            SetDefault("Edge_RemoveCompatibilityEntries", edge.CompatabilityDataRemoval);
            SetDefault("Edge_RemoveEnterpriseEntries", edge.EnterpriseModeCleardown);

            GoogleChromeSettings chrome = config.GoogleChromeSettings;
            SetDefault("Chrome_TempFileClearDown", chrome.TemporaryDataCleardown);
            SetDefault("Chrome_DOMDataClearDown", chrome.DOMConfiguration.DOMCleardown);
            SetDefault("Chrome_Extension", chrome.ExtensionConfiguration.ChromeExtensionRemoval);
            SetDefault("Chrome_ExtensionType", (int)chrome.ExtensionConfiguration.ChromeExtensionRemovalOptions);
            SetDefault("Chrome_ExtensionNameList", chrome.ExtensionConfiguration.ChromeExtensions);
            SetDefault("Chrome_ExtensionLocale", chrome.ExtensionConfiguration.ChromeExtensionRemoveLocales);
            SetDefault("Chrome_ExtensionLocaleNameList", chrome.ExtensionConfiguration.ChromeExtensionLocales);

            SetDefault("Firefox_TempFileClearDown", config.MozillaFirefoxSettings.TemporaryDataCleardown);
            SetDefault("Firefox_DOMDataClearDown", config.MozillaFirefoxSettings.DOMConfiguration.DOMCleardown);

            SetDefault("WinAppCleardown", config.WindowsStoreAppSettings.WindowsStoreAppsRetention);
            SetDefault("WinApp_Exclusions", config.WindowsStoreAppSettings.WindowsStoreAppsToExclude);
        }

        /// <summary>
        /// Where each item stands in the policy: its subkey of PolicyRoot ("" for the root), value name, type and print name.
        /// </summary>
        private static Dictionary<ConfgItem, ConfigData> DescribeConfigItems()
        {
            var items = new Dictionary<ConfgItem, ConfigData>();
            Action<string, string, string, ConfigKeyType, string> add = (itemName, parentKey, valueName, keyType, printName) =>
                items.Add((ConfgItem)Enum.Parse(typeof(ConfgItem), itemName), new ConfigData(parentKey, valueName, keyType, printName));

            add("Filename", "", "Filename", ConfigKeyType.STRING, "WebCache database file");
            add("FolderName", "", "FolderName", ConfigKeyType.STRING, "WebCache folder");
            add("FolderNameWorking", "", "FolderNameWorking", ConfigKeyType.STRING, "WebCache working folder");
            add("WebCachName", "", "WebCacheName", ConfigKeyType.STRING, "WebCache database name");
            add("VerboseLogging", "", "VerboseLogging", ConfigKeyType.BOOL, "Verbose logging");
            add("DebugLogging", "", "DebugLogging", ConfigKeyType.BOOL, "Debug logging (encrypted)");
            add("LoggingFileName", "", "LoggingFileName", ConfigKeyType.STRING, "Log file name");
            add("ConfigTaskScheduler", "", "ConfigTaskScheduler", ConfigKeyType.BOOL, "Configure the task scheduler");
            add("Compaction", "", "Compaction", ConfigKeyType.BOOL, "Compact databases");
            add("Licences", "", "Licences", ConfigKeyType.MULTISTRING, "Licences");
            add("LimitDeletions", "", "LimitDeletions", ConfigKeyType.INT, "File deletion limit");
            add("WebCleardownLimit", "", "WebCleardownLimit", ConfigKeyType.INT, "WebCache file deletion limit");
            add("AuditCount", "", "AuditOnly", ConfigKeyType.BOOL, "Audit only (count, remove nothing)");
            add("AzureEmailAddress", "", "AzureEmailAddress", ConfigKeyType.STRING, "Statistics e-mail address");
            add("Stats_DataCollection", "", "StatsDataCollection", ConfigKeyType.STRING, "Statistics export folder");
            add("EvaluationMode", "", "EvaluationMode", ConfigKeyType.STRING, "Evaluation mode");
            foreach (string list in new[] { "KeySiteRetention", "BlackList" })
            {
                foreach (string data in new[] { "Cookies", "History", "Content", "DOMStore" })
                {
                    add(list + data, "", list + data, ConfigKeyType.BOOL, list + " applies to " + data);
                }

                add(list + "List", "", list + "List", ConfigKeyType.MULTISTRING, list + " sites");
            }

            foreach (string browser in Browsers)
            {
                add(browser + "_CookieCleanDownType", browser, "CookieCleanDownType", ConfigKeyType.CLEANDOWN_COOKIE_REMOVE_TYPE, browser + " cookie clean-down");
                add(browser + "_CookieHistoryDays", browser, "CookieHistoryDays", ConfigKeyType.INT, browser + " cookie days to retain");
                add(browser + "_CookieExpired", browser, "CookieExpired", ConfigKeyType.BOOL, browser + " remove expired cookies");
                add(browser + "_CookieThirdParty", browser, "CookieThirdParty", ConfigKeyType.BOOL, browser + " remove third-party cookies");
                add(browser + "_CookieThirdPartyType", browser, "CookieThirdPartyType", ConfigKeyType.BOOL, browser + " remove named third-party cookies");
                add(browser + "_CookieThirdPartyUseMitalix", browser, "CookieThirdPartyUseMitalix", ConfigKeyType.BOOL, browser + " use Mitalix third-party list");
                add(browser + "_CookieThirdPartyTypeList", browser, "ThirdPartyCookieNames", ConfigKeyType.MULTISTRING, browser + " third-party cookie names");
                add(browser + "_HistoryCleanDownType", browser, "HistoryCleanDownType", ConfigKeyType.CLEANDOWN_HISTORY_REMOVE_TYPE, browser + " history clean-down");
                add(browser + "_HistoryToRetain", browser, "HistoryToRetain", ConfigKeyType.INT, browser + " history days to retain");
                add(browser + "_DataCollection", browser, "DataCollection", ConfigKeyType.BOOL, browser + " data collection");
                add(browser + "_DataCollectionPath", browser, "DataCollectionPath", ConfigKeyType.STRING, browser + " data collection folder");
                add(browser + "_DataCollectionAnon", browser, "DataCollectionAnon", ConfigKeyType.BOOL, browser + " anonymous data collection");
            }

            foreach (string browser in new[] { "IE", "Edge" })
            {
                add(browser + "_CookieTempClearDown", browser, "CookieTempClearDown", ConfigKeyType.CLEANDOWN_FILE_REMOVE_TYPE, browser + " cookie files");
                add(browser + "_CookiesOrphaned", browser, "CookiesOrphaned", ConfigKeyType.BOOL, browser + " remove orphaned cookies");
                add(browser + "_TempFileClearDown", browser, "TempFileClearDown", ConfigKeyType.CLEANDOWN_FILE_REMOVE_TYPE, browser + " temporary files");
                add(browser + "_TempTableClearDown", browser, "TempTableClearDown", ConfigKeyType.BOOL, browser + " temporary file entries");
                add(browser + "_TempDOMFileClearDown", browser, "TempDOMFileClearDown", ConfigKeyType.CLEANDOWN_FILE_REMOVE_TYPE, browser + " DOM files");
                add(browser + "_TempDOMTableClearDown", browser, "TempDOMTableClearDown", ConfigKeyType.BOOL, browser + " DOM entries");
                add(browser + "_RemoveCompatibilityEntries", browser, "RemoveCompatibilityEntries", ConfigKeyType.BOOL, browser + " remove compatibility entries");
                add(browser + "_RemoveEnterpriseEntries", browser, "RemoveEnterpriseEntries", ConfigKeyType.BOOL, browser + " remove enterprise mode entries");
            }

            foreach (string browser in new[] { "Chrome", "Firefox" })
            {
                add(browser + "_TempFileClearDown", browser, "TempFileClearDown", ConfigKeyType.BOOL, browser + " remove temporary files");
                add(browser + "_DOMDataClearDown", browser, "DOMDataClearDown", ConfigKeyType.BOOL, browser + " remove DOM data");
            }

            add("Chrome_Extension", "Chrome", "Extension", ConfigKeyType.BOOL, "Chrome remove extensions");
            add("Chrome_ExtensionType", "Chrome", "ExtensionType", ConfigKeyType.INT, "Chrome extension removal (0 blacklisted, 1 not whitelisted, 2 all)");
            add("Chrome_ExtensionNameList", "Chrome", "ExtensionNameList", ConfigKeyType.MULTISTRING, "Chrome extension names");
            add("Chrome_ExtensionLocale", "Chrome", "ExtensionLocale", ConfigKeyType.BOOL, "Chrome remove extension locales");
            add("Chrome_ExtensionLocaleNameList", "Chrome", "ExtensionLocaleNameList", ConfigKeyType.MULTISTRING, "Chrome extension locales to keep");
            add("WinAppCleardown", "UniversalApps", "Cleardown", ConfigKeyType.BOOL, "Windows Store apps clean-down");
            add("WinApp_Exclusions", "UniversalApps", "Exclusions", ConfigKeyType.MULTISTRING, "Windows Store apps excluded");
            add("Favorites_Folder", "Favorites", "Folder", ConfigKeyType.STRING, "Favourites processing folder");
            add("Favorites_Chrome", "Favorites", "Chrome", ConfigKeyType.BOOL, "Favourites: Chrome");
            add("Favorites_Edge", "Favorites", "Edge", ConfigKeyType.BOOL, "Favourites: Edge");
            add("Favorites_Firefox", "Favorites", "Firefox", ConfigKeyType.BOOL, "Favourites: Firefox");
            add("Favorites_IE", "Favorites", "IE", ConfigKeyType.BOOL, "Favourites: Internet Explorer");
            add("Favorites_IETabShutdownDelay", "Favorites", "IETabShutdownDelay", ConfigKeyType.BOOL, "Favourites: IE tab shutdown delay");
            add("Favorites_ReadOnlyMode", "Favorites", "ReadOnlyMode", ConfigKeyType.BOOL, "Favourites: read-only mode");
            return items;
        }
    }
}
