using LorlaTro;
using LorlaTro.BrowserConfigurations;
using LorlaTro.Interfaces;
using SolleNor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using static LorlaTro.RegistrySystem.MitalixRegistrySystem;

namespace VelneNia
{
    public class PelvivioFavoritesConfiguration : IFavoritesConfiguration
    {
        private readonly string ieFavoriteDefaultKey = @"Software\Policies\Mitalix\PelvivioWDC\Favorites\IEDefault";
        private readonly string edgeFavoriteDefaultKey = @"Software\Policies\Mitalix\PelvivioWDC\Favorites\EdgeDefault";
        private readonly string chromeFavoriteDefaultKey = @"Software\Policies\Mitalix\PelvivioWDC\Favorites\ChromeDefault";
        private readonly string firefoxFavoriteDefaultKey = @"Software\Policies\Mitalix\PelvivioWDC\Favorites\FirefoxDefault";

        private readonly string mitalixBrowserSpecificList = @"Software\Mitalix";
        private readonly string mitalixBrowserSpecificListValueName = "BrowserSpecificEntries";

        public DefaultBrowserFavorites ChromeFavoritesDefaultList { get; set; } = new DefaultBrowserFavorites();

        public DefaultBrowserFavorites FirefoxFavoritesDefaultList { get; set; } = new DefaultBrowserFavorites();

        public DefaultBrowserFavorites EdgeFavoritesDefaultList { get; set; } = new DefaultBrowserFavorites();

        public DefaultBrowserFavorites IEFavoritesDefaultList { get; set; } = new DefaultBrowserFavorites();

        public List<string> BrowserSpecificList { get; private set; } = new List<string>();
        private MitalixConfigurationSettings configSettings;
        LorlaTro.RegistrySystem.IMitalixRegistrySystem _mitalixRegSystem;
        private IMitalixFileSystem _mitalixFileSystem;

        public PelvivioFavoritesConfiguration(LorlaTro.RegistrySystem.IMitalixRegistrySystem mitalixRegSystem, IMitalixFileSystem mitalixFileSystem)
        {
            _mitalixFileSystem = mitalixFileSystem;
            _mitalixRegSystem = mitalixRegSystem;
        }

        public void LoadConfiguration()
        {
            ProcessingFolder = _mitalixFileSystem.CombinePaths(new List<string> { "%appdata%", "Mitalix", "BrowserFavorites" });
            LoadConfigurationData();
        }

        public void LoadConfiguration(string sourceFolder)
        {
            ProcessingFolder = Path.Combine(sourceFolder.TrimEnd('\\'), "Mitalix", "BrowserFavorites");
            LoadConfigurationData();
        }

        public void LoadConfigurationData()
        {
            configSettings = new MitalixConfigurationSettings(false, new LorlaTro.RegistrySystem.MitalixRegistrySystem());
            configSettings.LoadSettings(null);

            if (configSettings.GetConfigEnumValueInt(ConfgItem.VerboseLogging) == 1)
            {
                MitalixLogger.SetLoggingLevel(LoggingLevel.VERBOSE);
                if (configSettings.GetConfigEnumValueInt(ConfgItem.DebugLogging) == 1)
                {
                    MitalixLogger.SetLoggingLevel(LoggingLevel.DEBUG);
                    MitalixLogger.SetEncryptLogging(true);
                }
                var logStr = configSettings.GetConfigEnumValueString(ConfgItem.LoggingFileName);
                if (logStr != null)
                {
                    MitalixLogger.AddFileLogger(logStr, LogType.Fav);
                }
            }
            else
            {
                MitalixLogger.SetLoggingLevel(LoggingLevel.INFO);
            }

            if (configSettings.IsPolicySet(MitalixPolicyType.Favorites))
            {
                var folder = configSettings.GetConfigEnumValueString(ConfgItem.Favorites_Folder);
                if (!string.IsNullOrEmpty(folder))
                {
                    ProcessingFolder = folder;
                }

                // At this point we have all policies loaded.  Check if browsers are installed and reset policies
                if (ChromeInstalled())
                {
                    ProcessChrome = configSettings.GetConfigEnumValueBool(ConfgItem.Favorites_Chrome);
                }
                if (_mitalixFileSystem.FileExists(@"C:\Windows\SystemApps\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\MicrosoftEdge.exe"))
                {
                    ProcessEdge = configSettings.GetConfigEnumValueBool(ConfgItem.Favorites_Edge);
                }
                if (FirefoxInstalled())
                {
                    ProcessFirefox = configSettings.GetConfigEnumValueBool(ConfgItem.Favorites_Firefox);
                }
                ProcessIE = configSettings.GetConfigEnumValueBool(ConfgItem.Favorites_IE);
                IETabShutdownDelay = configSettings.GetConfigEnumValueBool(ConfgItem.Favorites_IETabShutdownDelay);
                ReadOnlyMode = configSettings.GetConfigEnumValueBool(ConfgItem.Favorites_ReadOnlyMode);
            }

            ChromeFavoritesDefaultList = new DefaultBrowserFavorites
            {
                BrowserName = VelneNia.Interfaces.BrowserName.Chrome.ToString(),
                DefaultFavorites = LoadDefaultFavorites(chromeFavoriteDefaultKey)
            };

            EdgeFavoritesDefaultList = new DefaultBrowserFavorites
            {
                BrowserName = VelneNia.Interfaces.BrowserName.MicrosoftEdge.ToString(),
                DefaultFavorites = LoadDefaultFavorites(edgeFavoriteDefaultKey)
            };

            FirefoxFavoritesDefaultList = new DefaultBrowserFavorites
            {
                BrowserName = VelneNia.Interfaces.BrowserName.Firefox.ToString(),
                DefaultFavorites = LoadDefaultFavorites(firefoxFavoriteDefaultKey)
            };

            IEFavoritesDefaultList = new DefaultBrowserFavorites
            {
                BrowserName = VelneNia.Interfaces.BrowserName.IE.ToString(),
                DefaultFavorites = LoadDefaultFavorites(ieFavoriteDefaultKey)
            };

            LoadBrowserSpecificValues();

            MasterfileName = @"MitalixFavoritesMaster.pelvivio";

            MitalixLogger.Log(LoggingLevel.VERBOSE, "========= Configuration ===========================");
            MitalixLogger.Log(LoggingLevel.VERBOSE, $"Process Chrome {ProcessChrome}");
            MitalixLogger.Log(LoggingLevel.VERBOSE, $"Process Firefox {ProcessFirefox}");
            MitalixLogger.Log(LoggingLevel.VERBOSE, $"Process Edge {ProcessEdge}");
            MitalixLogger.Log(LoggingLevel.VERBOSE, $"Process IE {ProcessIE}");

            MitalixLogger.Log(LoggingLevel.VERBOSE, $"Processing folder {ProcessingFolder}");
            MitalixLogger.Log(LoggingLevel.VERBOSE, $"Master Filename {MasterfileName}");
            MitalixLogger.Log(LoggingLevel.VERBOSE, "===================================================");
        }

        private bool ChromeInstalled()
        {
            string path = _mitalixFileSystem.DirectoryExists(Environment.ExpandEnvironmentVariables(@"%programfiles%\Google\Chrome")) ? @"%programfiles%\Google\Chrome\Application" : @"%programfiles(x86)%\Google\Chrome\Application";
            return _mitalixFileSystem.FileExists($@"{path}\chrome.exe");
        }

        private bool FirefoxInstalled()
        {
            string path = @"%userprofile%\\AppData\\Local\\Mozilla Firefox";
            path = _mitalixFileSystem.DirectoryExists(path) ? path : @"%programfiles%\Mozilla Firefox";
            path = _mitalixFileSystem.DirectoryExists(path) ? path : @"%programfiles(x86)%\Mozilla Firefox";
            return _mitalixFileSystem.FileExists($@"{path}\Firefox.exe");
        }

        private Dictionary<string, string> LoadDefaultFavorites(string registryKey)
        {
            MitalixLogger.Log(LoggingLevel.VERBOSE, $"Loading default favorites from: {registryKey}");
            Dictionary<string, string> favoriteList = new Dictionary<string, string>();
            bool curUser = _mitalixRegSystem.RegistryKeyExists(RegistryHive.CurrentUser, registryKey);
            var valueNameList = _mitalixRegSystem.GetValueNames(curUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, registryKey) ?? new List<string>();
            foreach (var name in valueNameList)
            {
                MitalixLogger.Log(LoggingLevel.VERBOSE, $"Loading registry value for reg key: {name}");
                var regValue = _mitalixRegSystem.GetRegistryKeyValue(curUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, registryKey, name);
                string strVal = regValue.ToString();
                MitalixLogger.Log(LoggingLevel.VERBOSE, $"Reg Key: {name}, Value: {strVal ?? string.Empty}");
                favoriteList.Add(name, strVal ?? string.Empty);
            }
            return favoriteList;
        }

        private void LoadBrowserSpecificValues()
        {
            MitalixLogger.Log(LoggingLevel.VERBOSE, $"Loading browser specific list from: {mitalixBrowserSpecificList}\\{mitalixBrowserSpecificListValueName}");
            object regValArray = _mitalixRegSystem.GetRegistryKeyValue(RegistryHive.LocalMachine, mitalixBrowserSpecificList, mitalixBrowserSpecificListValueName);
            BrowserSpecificList = new List<string>();
            if (regValArray != null)
            {
                BrowserSpecificList.AddRange((string[])regValArray);
                foreach (string str in BrowserSpecificList)
                {
                    MitalixLogger.Log(LoggingLevel.VERBOSE, $"\t\t: {str}");
                }
            }

        }

        public bool CheckLicence()
        {
            // Hack due to install not being finished on first run - fastload fix
            MitalixLogger.Log(LoggingLevel.VERBOSE, $"Checking installation has completed");
            int countdown = 5;
            while (configSettings.FindInstallDate() == String.Empty && countdown > 0)
            {
                MitalixLogger.Log(LoggingLevel.VERBOSE, $"Retrying installation date: countdown from 5 at {countdown}");
                Thread.Sleep(1000);
                countdown--;
            }
            MitalixLogger.Log(LoggingLevel.VERBOSE, $"Checking installation has completed...done");
            return configSettings.CheckLicence();
        }

        public int GetWindows10ReleaseNumber()
        {
            int ret = -1;
            var releaseId = _mitalixRegSystem.GetRegistryKeyValue(RegistryHive.LocalMachine,
                                                   "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion",
                                                   "ReleaseId");
            if (releaseId == null || !int.TryParse(releaseId.ToString(), out ret))
                ret = -1;
            return ret;
        }

        public bool ProcessChrome { get; set; }
        public bool ProcessFirefox { get; set; }
        public bool ProcessEdge { get; set; }
        public bool ProcessIE { get; set; }
        public bool IETabShutdownDelay { get; set; }
        public string ProcessingFolder { get; set; }

        public string MasterfileName { get; set; }

        public bool VerboseLogging { get; set; }
        public bool DebugLogging { get; set; }
        public string DebugFolder { get; set; }
        public bool ReadOnlyMode { get; set; }

    }
}
