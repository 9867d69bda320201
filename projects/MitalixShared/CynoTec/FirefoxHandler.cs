using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using LorlaTro;
using LorlaTro.BrowserConfigurations;
using SolleNor;

namespace CynoTec
{
    /// <summary>
    /// Cleans every Firefox profile as the processing options say: cookies, favicons, temporary files and DOM data.
    /// </summary>
    public class FirefoxHandler
    {
        private readonly IMitalixFileSystem _mitalixFileSystem;

        public FirefoxHandler(IFileSystem fileSystem)
        {
            _mitalixFileSystem = new MitalixFileSystem(fileSystem);
        }

        public bool ProcessFireFox(MitalixProcessingOptions processingDetails)
        {
            Dictionary<string, string[]> profiles = new FirefoxBrowserConfiguration().GetProfileFolders(
                FirefoxBrowserConfiguration.FIREFOX_PRIMARY_FOLDER, FirefoxBrowserConfiguration.FIREFOX_SECONDARY_FOLDER);

            if (MitalixConfigurationSettings.IsAzureOutputValid)
            {
                CalculateFirefoxProfileSize(DataEntryUpdateType.OriginalSize);
            }

            bool processed = false;
            DateTime activePoint = processingDetails.todayDate.Date;
            foreach (KeyValuePair<string, string[]> profile in profiles)
            {
                string profileFolder = Environment.ExpandEnvironmentVariables(profile.Value[0]);
                string localProfileFolder = Environment.ExpandEnvironmentVariables(profile.Value[1]);
                if (!_mitalixFileSystem.DirectoryExists(profileFolder))
                {
                    MitalixLogger.Log(LoggingLevel.WARNING, $"Firefox profile {profile.Key} has no folder {profileFolder}");
                    continue;
                }

                MitalixLogger.Log(LoggingLevel.VERBOSE, $"Processing Firefox profile {profile.Key}");
                processed = true;
                ProcessCookies(profileFolder, processingDetails, activePoint);

                using (FirefoxFavIconsCleaner favIconsCleaner = new FirefoxFavIconsCleaner(profileFolder))
                {
                    if (favIconsCleaner.IsDBAccessible())
                    {
                        if (!processingDetails.IsAuditOnlyMode)
                        {
                            favIconsCleaner.ClearFavIcons();
                        }

                        if (processingDetails.compressData)
                        {
                            favIconsCleaner.CompressDB(processingDetails.IsAuditOnlyMode);
                        }
                    }
                }

                if (processingDetails.firefoxRemoveTempData)
                {
                    foreach (string folder in new[] { "cache2", "startupCache", "thumbnails", "OfflineCache", "jumpListCache" })
                    {
                        DeleteFolder($@"{localProfileFolder}\{folder}", DataEntry.Firefox_TempFiles, processingDetails.IsAuditOnlyMode);
                    }
                }

                if (processingDetails.firefoxRemoveDOMData)
                {
                    string webAppsStore = $@"{profileFolder}\webappsstore.sqlite";
                    DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.Firefox_DomEntries, DataEntryUpdateType.RemovedSize, _mitalixFileSystem.GetFileSize(webAppsStore));
                    if (!processingDetails.IsAuditOnlyMode)
                    {
                        _mitalixFileSystem.DeleteFile(webAppsStore);
                    }

                    // site storage goes, extension storage (moz-extension+++…) stays
                    string siteStorage = $@"{profileFolder}\storage\default";
                    if (_mitalixFileSystem.DirectoryExists(siteStorage))
                    {
                        foreach (string folder in System.IO.Directory.GetDirectories(Environment.ExpandEnvironmentVariables(siteStorage)).Where(x => !System.IO.Path.GetFileName(x).StartsWith("moz-extension")))
                        {
                            DeleteFolder(folder, DataEntry.Firefox_DomEntries, processingDetails.IsAuditOnlyMode);
                        }
                    }
                }
            }

            if (!processed)
            {
                MitalixLogger.Log(LoggingLevel.INFO, "No Firefox profile found");
            }

            if (!processingDetails.IsAuditOnlyMode && MitalixConfigurationSettings.IsAzureOutputValid)
            {
                CalculateFirefoxProfileSize(DataEntryUpdateType.RemovedSize);
            }

            DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.UserProfileSize, DataEntryUpdateType.OriginalSize, processingDetails.UserProfileSize);
            return processed;
        }

        /// <summary>
        /// Cookies as the options say, or only the blacklisted ones when only the blacklist applies.
        /// </summary>
        private void ProcessCookies(string profileFolder, MitalixProcessingOptions processingDetails, DateTime activePoint)
        {
            if (!processingDetails.firefoxCookies && !processingDetails.blackListCookies)
            {
                return;
            }

            bool blackListOnly = !processingDetails.firefoxCookies;
            using (FirefoxCookieCleaner cookieCleaner = new FirefoxCookieCleaner(profileFolder))
            {
                if (cookieCleaner.IsDBAccessible())
                {
                    MitalixLogger.Log(LoggingLevel.DEBUG, "Processing Firefox cookies DB");
                    if (processingDetails.IsAuditOnlyMode)
                    {
                        cookieCleaner.AnalyseDetails(activePoint, blackListOnly ? 99999 : processingDetails.firefoxCookiesCount,
                                                     !blackListOnly && processingDetails.firefoxCookiesExpired,
                                                     processingDetails.firefoxCookiesThirdParty,
                                                     processingDetails.firefoxCookiesThirdPartyType,
                                                     processingDetails.firefoxCookieThirdPartyNames);
                    }
                    else
                    {
                        cookieCleaner.ClearCookies(blackListOnly ? 99999 : processingDetails.firefoxCookiesCount,
                                                   !blackListOnly && processingDetails.firefoxCookieCountActiveDays,
                                                   !blackListOnly && processingDetails.firefoxCookiesExpired,
                                                   processingDetails.firefoxCookiesThirdParty,
                                                   processingDetails.firefoxCookiesThirdPartyType, activePoint,
                                                   !blackListOnly && processingDetails.keySiteRetentionCookies ? processingDetails.keySiteRetentionList : null,
                                                   processingDetails.blackListCookies ? processingDetails.blackListSiteList : null,
                                                   processingDetails.firefoxCookieThirdPartyNames,
                                                   processingDetails.firefoxDataCollectionRequired, false,
                                                   processingDetails.firefoxDataCollectionPath,
                                                   processingDetails.firefoxDataCollectionAnon, processingDetails.firefoxAzureDataCollection,
                                                   processingDetails.logonTime, processingDetails.sessionGuid);
                    }

                    if (processingDetails.compressData)
                    {
                        cookieCleaner.CompressDB(processingDetails.IsAuditOnlyMode);
                    }
                }
            }
        }

        /// <summary>
        /// Counts a folder's bytes as removed and deletes it, unless only auditing.
        /// </summary>
        private void DeleteFolder(string folder, DataEntry dataEntry, bool auditOnly)
        {
            DataCounters.overallDataCounters.UpdateDiskTotals(dataEntry, DataEntryUpdateType.RemovedSize, _mitalixFileSystem.GetDirectorySize(folder));
            if (!auditOnly && !_mitalixFileSystem.DeleteDirectory(folder, true))
            {
                MitalixLogger.Log(LoggingLevel.ERROR, $"Failed cleaning up {folder}");
            }
        }

        private void CalculateFirefoxProfileSize(DataEntryUpdateType dataEntryType)
        {
            long folderSize = _mitalixFileSystem.GetDirectorySize(FirefoxBrowserConfiguration.FIREFOX_PRIMARY_FOLDER);
            DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.Firefox_ProfileSize, dataEntryType, folderSize);
            MitalixLogger.Log(LoggingLevel.VERBOSE, $"Firefox profile size {folderSize}");
        }
    }
}
