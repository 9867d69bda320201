/*
 * Runs the Chrome part of a profile clean-up, in one of two modes chosen from the processing
 * options. It first resolves the user-data and disk-cache folders from Chrome settings, falling
 * back to the default Chrome folder, then maps them through home-share resolution. In audit-only
 * mode AnalyseChrome deletes nothing. It only measures the history, cookie, temp, DOM and
 * extension data and adds those sizes to the shared DataCounters totals. Otherwise the
 * five-argument ProcessChrome runs the history, cookie, temp-file, DOM, extension and locale
 * cleaners in a fixed order and records removed sizes into the same counters.
 */
using System.Linq;
using LorlaTro;
using LorlaTro.Chrome;
using LorlaTro.RegistrySystem;
using QuavoZo.Extensions;
using SolleNor;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;

namespace QuavoZo
{
    /// <summary>
    /// Takes the file system and registry as constructor dependencies. Every cleaner or helper it
    /// needs is built inside the method that uses it, so no cleaner state survives between calls.
    /// </summary>
    public class ChromeHandler
    {
        /// <summary>
        /// The integer option chromeRemoveExtensionType is cast to this enum, so the member order
        /// fixes the meaning: 0 removes blacklisted extensions, 1 removes everything not
        /// whitelisted and 2 removes all; any other value reaches the default branch of the switch.
        /// </summary>
        private enum ChromeExtensionRemoveOptions
        {
            RemoveBlacklistedExtensions,
            RemoveNonWhitelistedExtensions,
            RemoveAllExtensions,
        }

        /// <summary>
        /// The injected file system, handed to the extension detail and helper objects and to the
        /// JSON helper so extension work goes through the same abstraction.
        /// </summary>
        private IFileSystem _fileSystem;
        /// <summary>
        /// A wrapper over the same injected file system; it is used for profile-size measurement
        /// and is passed to both ChromeExtensionCleaner and ChromeCleaner.
        /// </summary>
        private IMitalixFileSystem _mitalixFileSystem;
        /// <summary>
        /// Passed to every QuavoZoHelper this class creates; ResolveChromeEntries uses that helper
        /// to look up the UserDataDir and DiskCacheDir values.
        /// </summary>
        private IMitalixRegistrySystem _mitalixRegistrySystem;

        /// <summary>
        /// Returned with %userprofile% still unexpanded; callers expand it later with
        /// Environment.ExpandEnvironmentVariables. It is the fallback when no UserDataDir is found
        /// and the root measured by CalculateChromeProfileSize, and being virtual it can be
        /// overridden by a subclass.
        /// </summary>
        public virtual string CHROME_SOURCE_FOLDER
        {
            get { return @"%userprofile%\AppData\Local\Google\Chrome\User Data"; }
        }

        public virtual string PolicyKey
        {
            get { return @"SOFTWARE\POLICIES\GOOGLE\CHROME"; }
        }

        /// <summary>
        /// Maps a path onto the user's home share where possible; it is applied to the resolved
        /// entries and again inside AnalyseChrome.
        /// </summary>
        protected MitalixHomePath _homePathresolver = new MitalixHomePath();

        /// <summary>
        /// Builds the wrapper file system from the same injected instance, so both file-system
        /// fields act on one underlying file system.
        /// </summary>
        public ChromeHandler(IFileSystem fileSystem, IMitalixRegistrySystem mitalixRegistrySystem)
        {
            _fileSystem = fileSystem;
            _mitalixFileSystem = new MitalixFileSystem(fileSystem);
            _mitalixRegistrySystem = mitalixRegistrySystem;
        }

        /// <summary>
        /// This is the main entry point to launch the Chrome profile from the main Mitalix DLL
        /// </summary>
        /// <param name="processingInfo"></param>
        /// <returns></returns>
        public bool ProcessChrome(MitalixProcessingOptions processingInfo)
        {
            // Index 0 is the user-data folder and index 1 is the disk-cache folder, both
            // home-share resolved but with environment variables not yet expanded.
            string[] chromeEntries = ResolveChromeEntries();
            // The audit path passes the user-data entry as both the database location and the
            // user-data location. AnalyseChrome does its own home-share resolution, expansion and
            // "\default" suffixing, so the raw entries are handed over unchanged.
            if (processingInfo.IsAuditOnlyMode)
            {
                return AnalyseChrome(chromeEntries[0], chromeEntries[0], chromeEntries[1], processingInfo);
            }

            // The database and profile paths get "\default" before expansion. For example
            // "%userprofile%\...\User Data" becomes the full user path ending in "User
            // Data\default". The user-data root is expanded without the suffix.
            string profile = Environment.ExpandEnvironmentVariables(chromeEntries[0] + @"\default");
            string userdata = Environment.ExpandEnvironmentVariables(chromeEntries[0]);
            string defaultProfile = Environment.ExpandEnvironmentVariables(chromeEntries[1] + @"\default");

            // Always passes removeFiles as true.
            return ProcessChrome(profile, userdata, defaultProfile, processingInfo, true);
        }

        /// <summary>
        /// Resolves all the entries for the profile, user data and profile cache
        /// </summary>
        /// <returns></returns>
        public string[] ResolveChromeEntries()
        {
            // The order of the lookups matters. The user-data folder is found first and then
            // serves as the fallback for the disk-cache lookup, so when no DiskCacheDir is set
            // both entries name the same folder. Home-share resolution is applied to each result
            // only after both lookups have been made.
            QuavoZoHelper chromeHelper = new QuavoZoHelper(_mitalixRegistrySystem);
            string profileUserData;
            string profileDiskCache;

            // user data
            profileUserData = chromeHelper.GetChromeProfileDirectory("UserDataDir", CHROME_SOURCE_FOLDER);

            // disk cache
            profileDiskCache = chromeHelper.GetChromeProfileDirectory("DiskCacheDir", profileUserData);

            // resolve the Home Share if able to
            profileUserData = _homePathresolver.ResolveHomeShare(profileUserData);
            // Each path is resolved on its own, so a user-data folder and a disk-cache folder on
            // different roots are mapped separately.
            profileDiskCache = _homePathresolver.ResolveHomeShare(profileDiskCache);

            // Callers depend on this two-element order: user data first, disk cache second.
            return new string[] {profileUserData, profileDiskCache};
        }

        /// <summary>
        /// This is the main entry point to analyse the target Chrome installation
        /// </summary>
        /// <param name="dbLocationUnresolved"></param>
        /// <param name="userDataLocationUnresolved"></param>
        /// <param name="diskCacheLocationUnresolved"></param>
        /// <param name="processingOptions"></param>
        /// <returns></returns>
        public bool AnalyseChrome(string dbLocationUnresolved, string userDataLocationUnresolved, string diskCacheLocationUnresolved, MitalixProcessingOptions processingOptions)
        {
            // Measures only and never deletes. Each enabled category adds existing file or folder
            // sizes as OriginalSize disk totals or as Chrome compression stats, and the method
            // returns true in every case that finishes without an exception.
            MitalixLogger.Log(LoggingLevel.VERBOSE, "Analysing Chrome");

            // Each argument goes through home-share resolution, then gets "\default", then has
            // environment variables expanded. The database and user-data paths therefore point at
            // the default profile, and the disk-cache argument becomes the profile path used for
            // the cache folders below.
            string dbLocation = Environment.ExpandEnvironmentVariables(_homePathresolver.ResolveHomeShare(dbLocationUnresolved) + @"\default");
            string userDataLocation = Environment.ExpandEnvironmentVariables(_homePathresolver.ResolveHomeShare(userDataLocationUnresolved) + @"\default");
            string userDataDefaultLocation = Environment.ExpandEnvironmentVariables(_homePathresolver.ResolveHomeShare(diskCacheLocationUnresolved) + @"\default");

            // The FileManager instance supplies directory sizes for the folder checks and is
            // disposed when analysis ends; the file sizes come from its static GetFileSize.
            using (FileManager fileManager = new FileManager())
            {

                // Strips the time of day, so a todayDate of 14:30 becomes midnight of the same
                // day; this date is the reference point for the history and cookie analysis.
                DateTime activePoint = new DateTime(processingOptions.todayDate.Year,processingOptions.todayDate.Month,processingOptions.todayDate.Day);
                if (processingOptions.chromeHistory)
                {
                    // The history database details are analysed only when the database can be
                    // opened. The file-size checks after this block run whether or not it could be
                    // opened.
                    using (ChromeHistoryCleaner historyCleaner = new ChromeHistoryCleaner(dbLocation))
                    {
                        if (historyCleaner.IsDBAccessible())
                        {
                            MitalixLogger.Log(LoggingLevel.DEBUG, "Analysing Chrome history DB");
                            historyCleaner.AnalyseDetails(activePoint, processingOptions.chromeHistoryCount);
                        }
                    }
                    // The history, top sites and favicons files are each checked the same way.
                    // Only files that exist on disk add their size to the Chrome compression
                    // stats, so a missing file adds nothing.
                    string supportingFile = string.Format(@"{0}\history", dbLocation);
                    supportingFile = Environment.ExpandEnvironmentVariables(supportingFile);
                    MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("history DB {0}", supportingFile));
                    if (File.Exists(supportingFile))
                    {
                        long dbFileSize = FileManager.GetFileSize(supportingFile);
                        DataCounters.overallDataCounters.UpdateCompressionStats(DbType.Chrome, dbFileSize, 0);
                    }

                    MitalixLogger.Log(LoggingLevel.DEBUG, "Analysing Chrome Top Sites DB");
                    supportingFile = string.Format(@"{0}\top sites", dbLocation);
                    supportingFile = Environment.ExpandEnvironmentVariables(supportingFile);
                    MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Top Sites DB {0}", supportingFile));
                    if (File.Exists(supportingFile))
                    {
                        long dbFileSize = FileManager.GetFileSize(supportingFile);
                        DataCounters.overallDataCounters.UpdateCompressionStats(DbType.Chrome, dbFileSize, 0);
                    }

                    MitalixLogger.Log(LoggingLevel.DEBUG, "Analysing Chrome FavIcons DB");
                    supportingFile = string.Format(@"{0}\favicons", dbLocation);
                    supportingFile = Environment.ExpandEnvironmentVariables(supportingFile);
                    MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("FavIcons DB {0}", supportingFile));
                    if (File.Exists(supportingFile))
                    {
                        long dbFileSize = FileManager.GetFileSize(supportingFile);
                        DataCounters.overallDataCounters.UpdateCompressionStats(DbType.Chrome, dbFileSize, 0);
                    }
                }

                if (processingOptions.chromeCookies)
                {
                    MitalixLogger.Log(LoggingLevel.VERBOSE, "Analysing Chrome cookies");
                    // Cookie analysis receives the count, expiry and third-party settings from the
                    // options. The size of the cookies file is then counted separately, whether or
                    // not the database could be opened.
                    using (ChromeCookieCleaner cookieCleaner = new ChromeCookieCleaner(dbLocation))
                    {
                        if (cookieCleaner.IsDBAccessible())
                        {
                            MitalixLogger.Log(LoggingLevel.DEBUG, "Analysing Chrome cookies DB");
                            cookieCleaner.AnalyseDetails(activePoint,
                                                         processingOptions.chromeCookiesCount,
                                                         processingOptions.chromeCookiesExpired,
                                                         processingOptions.chromeCookiesThirdParty,
                                                         processingOptions.chromeCookiesThirdPartyType,
                                                         processingOptions.chromeCookieThirdPartyNames);
                        }
                    }
                    string supportingFile = string.Format(@"{0}\cookies", dbLocation);
                    supportingFile = Environment.ExpandEnvironmentVariables(supportingFile);
                    MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("cookies DB {0}", supportingFile));
                    if (File.Exists(supportingFile))
                    {
                        long dbFileSize = FileManager.GetFileSize(supportingFile);
                        DataCounters.overallDataCounters.UpdateCompressionStats(DbType.Chrome, dbFileSize, 0);
                    }
                }
                // Cache and Media Cache are looked up under the disk-cache profile path.
                // PepperFlash, PNACL and the .tmp/.dmp scan use the raw user-data argument, which
                // is expanded here but was not home-share resolved and has no "\default" suffix.
                if (processingOptions.chromeRemoveTempData)
                {
                    MitalixLogger.Log(LoggingLevel.VERBOSE, "Analysing Chrome temp data");
                    string folderToBeProcessed = string.Format(@"{0}\Cache", userDataDefaultLocation);
                    folderToBeProcessed = Environment.ExpandEnvironmentVariables(folderToBeProcessed);
                    MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Temp folder {0}", folderToBeProcessed));
                    if (Directory.Exists(folderToBeProcessed))
                    {
                        long fileSize = fileManager.GetDirectorySize(folderToBeProcessed);
                        DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.Chrome_TempFiles, DataEntryUpdateType.OriginalSize, fileSize);
                    }
                    MitalixLogger.Log(LoggingLevel.VERBOSE, "Analysing Chrome temp media data");
                    folderToBeProcessed = string.Format(@"{0}\Media Cache", userDataDefaultLocation);
                    folderToBeProcessed = Environment.ExpandEnvironmentVariables(folderToBeProcessed);
                    MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Media folder {0}", folderToBeProcessed));
                    if (Directory.Exists(folderToBeProcessed))
                    {
                        long fileSize = fileManager.GetDirectorySize(folderToBeProcessed);
                        DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.Chrome_TempFiles, DataEntryUpdateType.OriginalSize, fileSize);
                    }
                    MitalixLogger.Log(LoggingLevel.VERBOSE, "Analysing Chrome PepperFlash data");
                    folderToBeProcessed = Environment.ExpandEnvironmentVariables(string.Format(@"{0}\PepperFlash", userDataLocationUnresolved));
                    MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("PepperFlash folder {0}", folderToBeProcessed));
                    if (Directory.Exists(folderToBeProcessed))
                    {
                        long fileSize = fileManager.GetDirectorySize(folderToBeProcessed);
                        DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.Chrome_TempFiles, DataEntryUpdateType.OriginalSize, fileSize);
                    }
                    MitalixLogger.Log(LoggingLevel.VERBOSE, "Analysing Chrome PNACL data");
                    folderToBeProcessed = Environment.ExpandEnvironmentVariables(string.Format(@"{0}\PNACL", userDataLocationUnresolved));
                    MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("PNACL folder {0}", folderToBeProcessed));
                    if (Directory.Exists(folderToBeProcessed))
                    {
                        long fileSize = fileManager.GetDirectorySize(folderToBeProcessed);
                        DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.Chrome_TempFiles, DataEntryUpdateType.OriginalSize, fileSize);
                    }
                    MitalixLogger.Log(LoggingLevel.VERBOSE, "Analysing Chrome Temp and Dump data");
                    // Creates a new concrete FileSystem rather than using the injected one, so
                    // this scan reads the real disk. All .tmp and .dmp files at any depth under
                    // the user-data root add their sizes to the temp-file total.
                    folderToBeProcessed = Environment.ExpandEnvironmentVariables(userDataLocationUnresolved);
                    MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Root directory folder {0}", folderToBeProcessed));
                    if (Directory.Exists(folderToBeProcessed))
                    {
                        IFileSystem fileSystem = new FileSystem();
                        fileSystem.Directory.GetFiles(folderToBeProcessed, "*.tmp", SearchOption.AllDirectories).ToList().ForEach(x =>
                            {
                                long fileSize = FileManager.GetFileSize(x);
                                DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.Chrome_TempFiles, DataEntryUpdateType.OriginalSize, fileSize);
                            }
                        );
                        fileSystem.Directory.GetFiles(folderToBeProcessed, "*.dmp", SearchOption.AllDirectories).ToList().ForEach(x =>
                            {
                                long fileSize = FileManager.GetFileSize(x);
                                DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.Chrome_TempFiles, DataEntryUpdateType.OriginalSize, fileSize);
                            }
                        );
                    }
                }

                // Directory.EnumerateFiles without a search option looks only at the top level of
                // Local Storage. A file counts when its lower-cased path contains
                // "chrome-extension_", so the match ignores case.
                if (processingOptions.chromeRemoveDOMData)
                {
                    MitalixLogger.Log(LoggingLevel.VERBOSE, "Analysing Chrome DOM data");
                    string folderToBeProcessed = string.Format(@"{0}\Local Storage", userDataLocation);
                    folderToBeProcessed = Environment.ExpandEnvironmentVariables(folderToBeProcessed);
                    MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("DOM folder {0}", folderToBeProcessed));
                    if (Directory.Exists(folderToBeProcessed))
                    {
                        foreach (string file in Directory.EnumerateFiles(folderToBeProcessed))
                        {
                            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("DOM folder check file {0}", file));
                            if (file.ToLower().Contains("chrome-extension_"))
                            {
                                long fileSize = FileManager.GetFileSize(file);
                                DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.Chrome_DomEntries, DataEntryUpdateType.OriginalSize, fileSize);
                            }
                        }
                    }
                }

                // The whole default-profile Extensions folder is measured as one size and added to
                // the temp-file total, not to a separate extensions entry.
                if (processingOptions.chromeRemoveExtensions)
                {
                    MitalixLogger.Log(LoggingLevel.VERBOSE, "Analysing Chrome Extensions");
                    // Builds the path from the raw user-data argument with "\default\Extensions",
                    // and does not use the home-share-resolved userDataLocation.
                    string folderToBeProcessed = Environment.ExpandEnvironmentVariables(string.Format(@"{0}\default\Extensions", userDataLocationUnresolved));
                    MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Chrome extension root folder {0}", folderToBeProcessed));
                    IFileSystem fileSystem = new FileSystem();
                    if (fileSystem.Directory.Exists(folderToBeProcessed))
                    {
                        long fileSize = fileManager.GetDirectorySize(folderToBeProcessed);
                        DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.Chrome_TempFiles, DataEntryUpdateType.OriginalSize, fileSize);
                    }
                }
            }
            return (true);
        }

        /// <summary>
        /// This is the main entry point for processing Chrome
        /// </summary>
        /// <param name="dbLocation"></param>
        /// <param name="userDataLocation"></param>
        /// <param name="userDataDefaultLocation"></param>
        /// <param name="processingDetails"></param>
        /// <param name="removeFiles"></param>
        /// <returns></returns>
        public bool ProcessChrome(string dbLocation, string userDataLocation, string userDataDefaultLocation, MitalixProcessingOptions processingDetails, bool removeFiles = false)
        {
            // Builds the cleaner chain once per call. The extension detail and helper feed
            // ChromeExtensionCleaner, which is rooted at the "Default" profile under
            // userDataLocation, and ChromeCleaner wraps that extension cleaner for all deletions
            // below.
            QuavoZoHelper chromeHelper = new QuavoZoHelper(_mitalixRegistrySystem);
            ChromeExtensionDetail chromeExtensionDetail = new ChromeExtensionDetail(_fileSystem, chromeHelper);
            ChromeExtensionCleaner chromeExtensionCleaner = new ChromeExtensionCleaner(new ChromeExtensionHelper(_fileSystem, chromeExtensionDetail, chromeHelper), new LorlaTro.JSONHelper.JSONHelper(_fileSystem), _mitalixFileSystem, string.Format(@"{0}\Default", userDataLocation));
            ChromeCleaner chromeCleaner = new ChromeCleaner(_mitalixFileSystem, chromeExtensionCleaner);

            // The profile size is taken before cleaning as OriginalSize and again after cleaning
            // as RemovedSize. Both measurements depend on valid Azure output settings, and the
            // later one is also skipped in audit mode.
            if (MitalixConfigurationSettings.IsAzureOutputValid)
            {
                CalculateChromeProfileSize(DataEntryUpdateType.OriginalSize);
            }

            // Starts false and becomes true only when a history or cookie database is opened. Temp
            // and DOM failures reset it to false, and the extension and locale steps never change
            // it. A run with only temp cleaning enabled therefore returns false even when every
            // deletion succeeds.
            bool success = false;

            // Midnight of todayDate, so every cleaner judges age from the start of the day rather
            // than the current time.
            DateTime activePoint = new DateTime(processingDetails.todayDate.Year,processingDetails.todayDate.Month,processingDetails.todayDate.Day);
            if (processingDetails.chromeHistory)
            {
                // -1 is passed to ClearHistory when no cookie-based retention applies. A real
                // period is read only when both cookie cleaning and third-party cookie handling
                // are on and the cookies database can be opened.
                int retentionDays = -1;
                if (processingDetails.chromeCookies && processingDetails.chromeCookiesThirdParty)
                {
                    MitalixLogger.Log(LoggingLevel.VERBOSE, "Getting Chrome Cookie retention length to ensure history retains that minimum");
                    using (ChromeCookieCleaner cookieCleaner = new ChromeCookieCleaner(dbLocation))
                    {
                        if (cookieCleaner.IsDBAccessible())
                        {
                            retentionDays = cookieCleaner.GetCookieRetentionPeriod(processingDetails.chromeCookiesCount, processingDetails.chromeCookieCountActiveDays, activePoint);
                        }
                    }
                }
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Processing Chrome history");
                using (ChromeHistoryCleaner historyCleaner = new ChromeHistoryCleaner(dbLocation))
                {
                    if (historyCleaner.IsDBAccessible())
                    {
                        success = true;
                        MitalixLogger.Log(LoggingLevel.DEBUG, "Processing Chrome history DB");
                        // The active-days flag passed here is true only when a history count is
                        // set (greater than -1) and chromeHistoryCountActiveDays is on. The
                        // key-site list and the blacklist are passed only when their own option is
                        // enabled, and null otherwise.
                        historyCleaner.ClearHistory(processingDetails.chromeHistoryCount,
                                                    retentionDays,
                                                    processingDetails.chromeHistoryCount > -1 && processingDetails.chromeHistoryCountActiveDays, activePoint,
                                                    processingDetails.keySiteRetentionHistory ? processingDetails.keySiteRetentionList : null,
                                                    processingDetails.blackListHistory ? processingDetails.blackListSiteList : null,
                                                    processingDetails.chromeDataCollectionRequired, false, processingDetails.chromeDataCollectionPath,
                                                    processingDetails.chromeDataCollectionAnon, processingDetails.chromeAzureDataCollection,
                                                    processingDetails.logonTime, processingDetails.sessionGuid);
                        // Compression runs after the clear, on the same open cleaner, before it is
                        // disposed.
                        if (processingDetails.compressData)
                        {
                            historyCleaner.CompressDB(processingDetails.IsAuditOnlyMode);
                        }
                    }
                }
                // Runs even when the history database could not be opened, so the top sites and
                // favicons databases are still handled on their own.
                ChromeResetSupporting(dbLocation, processingDetails.compressData, processingDetails.IsAuditOnlyMode);
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Finished processing Chrome history");
            }
            else if (processingDetails.blackListHistory)
            {
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Processing Chrome history black list");
                using (ChromeHistoryCleaner historyCleaner = new ChromeHistoryCleaner(dbLocation))
                {
                    if (historyCleaner.IsDBAccessible())
                    {
                        success = true;
                        MitalixLogger.Log(LoggingLevel.DEBUG, "Processing Chrome history DB");
                        // The blacklist-only pass sends only the blacklist as a site list. The
                        // count, retention and active-day arguments are fixed at 999999, -1 and
                        // false instead of coming from the options, and no key-site list is
                        // passed.
                        historyCleaner.ClearHistory(999999, -1, false, activePoint, null,
                                                    processingDetails.blackListHistory ? processingDetails.blackListSiteList : null, 
                                                    processingDetails.chromeDataCollectionRequired, false, processingDetails.chromeDataCollectionPath, 
                                                    processingDetails.chromeDataCollectionAnon, processingDetails.chromeAzureDataCollection, 
                                                    processingDetails.logonTime, processingDetails.sessionGuid);
                        if (processingDetails.compressData)
                        {
                            historyCleaner.CompressDB(processingDetails.IsAuditOnlyMode);
                        }
                    }
                }
                ChromeResetSupporting(dbLocation, processingDetails.compressData, processingDetails.IsAuditOnlyMode);
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Finished processing Chrome history black list");
            }

            if (processingDetails.chromeCookies)
            {
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Processing Chrome cookies");
                using (ChromeCookieCleaner cookieCleaner = new ChromeCookieCleaner(dbLocation))
                {
                    if (cookieCleaner.IsDBAccessible())
                    {
                        success = true;
                        MitalixLogger.Log(LoggingLevel.DEBUG, "Processing Chrome cookies DB");

                        // The full cookie pass forwards the count, active-day, expiry and
                        // third-party settings. The key-site list and the blacklist are each
                        // passed only when their own option is on.
                        cookieCleaner.ClearCookies(processingDetails.chromeCookiesCount,
                                                   processingDetails.chromeCookieCountActiveDays, 
                                                   processingDetails.chromeCookiesExpired,
                                                   processingDetails.chromeCookiesThirdParty, 
                                                   processingDetails.chromeCookiesThirdPartyType, activePoint,
                                                   processingDetails.keySiteRetentionCookies ? processingDetails.keySiteRetentionList : null,
                                                   processingDetails.blackListCookies ? processingDetails.blackListSiteList : null,
                                                   processingDetails.chromeCookieThirdPartyNames,
                                                   processingDetails.chromeDataCollectionRequired, false, 
                                                   processingDetails.chromeDataCollectionPath,
                                                   processingDetails.chromeDataCollectionAnon, processingDetails.chromeAzureDataCollection, 
                                                   processingDetails.logonTime, processingDetails.sessionGuid);
                        if (processingDetails.compressData)
                        {
                            cookieCleaner.CompressDB(processingDetails.IsAuditOnlyMode);
                        }
                    }
                }
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Finished processing Chrome cookies");
            }
            else if (processingDetails.blackListCookies)
            {
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Processing Chrome cookies black list");
                using (ChromeCookieCleaner cookieCleaner = new ChromeCookieCleaner(dbLocation))
                {
                    if (cookieCleaner.IsDBAccessible())
                    {
                        success = true;
                        MitalixLogger.Log(LoggingLevel.DEBUG, "Processing Chrome cookies DB");
                        // The blacklist-only cookie pass fixes the count at 99999 and both the
                        // active-day and expiry flags at false, and passes no key-site list.
                        // Third-party settings and the blacklist still come from the options.
                        cookieCleaner.ClearCookies(99999, false, false,
                                                   processingDetails.chromeCookiesThirdParty, processingDetails.chromeCookiesThirdPartyType,
                                                   activePoint, null,
                                                   processingDetails.blackListCookies ? processingDetails.blackListSiteList : null,
                                                   processingDetails.chromeCookieThirdPartyNames,
                                                   processingDetails.chromeDataCollectionRequired, false, 
                                                   processingDetails.chromeDataCollectionPath,
                                                   processingDetails.chromeDataCollectionAnon,
                                                   processingDetails.chromeAzureDataCollection, 
                                                   processingDetails.logonTime, processingDetails.sessionGuid);
                        if (processingDetails.compressData)
                        {
                            cookieCleaner.CompressDB(processingDetails.IsAuditOnlyMode);
                        }
                    }
                }
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Finished processing Chrome cookies black list");
            }

            if (processingDetails.chromeRemoveTempData)
            {
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Processing Chrome temp data");

                bool recursive = true;
                // The first eight folders lie under the disk-cache profile path and the last three
                // under the user-data root. Each folder is deleted recursively and its removed
                // size is recorded under the temp-file total.
                List<string> tempFolders = new List<string>()
                {
                    string.Format(@"{0}\Application Cache", userDataDefaultLocation),
                    string.Format(@"{0}\Cache", userDataDefaultLocation),
                    string.Format(@"{0}\Code Cache", userDataDefaultLocation),
                    string.Format(@"{0}\File System", userDataDefaultLocation),
                    string.Format(@"{0}\Media Cache", userDataDefaultLocation),
                    string.Format(@"{0}\Service Worker", userDataDefaultLocation),
                    string.Format(@"{0}\Search Logos", userDataDefaultLocation),
                    string.Format(@"{0}\SwReporter", userDataDefaultLocation),
                    string.Format(@"{0}\PepperFlash", userDataLocation),
                    string.Format(@"{0}\pnacl", userDataLocation),
                    string.Format(@"{0}\PnaclTranslationCache", userDataLocation)

                };

                // A failure in any folder marks the whole run as failed, but the remaining folders
                // and the file passes below still run.
                if (!DeleteChromeTemporaryFolders(chromeCleaner, tempFolders))
                {
                    success = false;
                }
                
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Processing temporary and crash dump files");
                // The && operators short-circuit. If the .tmp pass fails, the .dmp and .old passes
                // are not attempted, and if the .dmp pass fails, the .old pass is skipped.
                if (!(chromeCleaner.DeleteFiles(userDataLocation, "*.tmp", recursive, DataEntry.Chrome_TempFiles, DataEntryUpdateType.RemovedSize) &&
                      chromeCleaner.DeleteFiles(userDataLocation, "*.dmp", recursive, DataEntry.Chrome_TempFiles, DataEntryUpdateType.RemovedSize) &&
                      chromeCleaner.DeleteFiles(userDataLocation, "*.old", recursive, DataEntry.Chrome_TempFiles, DataEntryUpdateType.RemovedSize)
                    )
                    )
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, "Failed cleaning up the temporary files");
                    success = false;
                }
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Finished processing Chrome temp data");
            }

            if (processingDetails.chromeRemoveDOMData)
            {
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Processing Chrome DOM data");
                // This path comes from userDataDefaultLocation, the disk-cache profile path, while
                // AnalyseChrome looks in the user-data profile path.
                string folderToBeProcessed = Environment.ExpandEnvironmentVariables(string.Format(@"{0}\Local Storage", userDataDefaultLocation));
                MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("DOM folder {0}", folderToBeProcessed));
                // Sizes are recorded as removed before the delete call because the files are gone
                // afterwards. The same wildcard pattern and recursive flag are used for both
                // steps, so the counted files are the ones DeleteFiles targets.
                foreach (string file in chromeCleaner.GetFiles(folderToBeProcessed, "*chrome-extension_*", true))
                {
                    DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.Chrome_DomEntries, DataEntryUpdateType.RemovedSize, chromeCleaner.GetFileSize(file));
                }
                if (!chromeCleaner.DeleteFiles(folderToBeProcessed, "*chrome-extension_*", true))
                {
                    success = false;
                }
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Finished processing Chrome DOM data");
            }

            if (processingDetails.chromeRemoveExtensions)
            {
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Processing Chrome extension data");
                // The whole Extensions folder size is recorded as removed before any mode is
                // applied, whichever removal mode then runs.
                string extensionFolder = Environment.ExpandEnvironmentVariables(string.Format(@"{0}\Default\Extensions", userDataLocation));
                DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.Chrome_TempFiles, DataEntryUpdateType.RemovedSize, chromeCleaner.GetDirectorySize(extensionFolder));
                // The removal calls below do not affect success, and an unknown mode value only
                // logs a message.
                switch ((ChromeExtensionRemoveOptions)processingDetails.chromeRemoveExtensionType)
                {
                    case ChromeExtensionRemoveOptions.RemoveBlacklistedExtensions:
                        MitalixLogger.Log(LoggingLevel.VERBOSE, "Processing Chrome Blacklisted Extensions. Ready for removal.");
                        chromeCleaner.RemoveBlacklistedExtensions(processingDetails.chromeExtensionNames);
                        break;
                    case ChromeExtensionRemoveOptions.RemoveNonWhitelistedExtensions:
                        MitalixLogger.Log(LoggingLevel.VERBOSE, "Processing Chrome Whitelisted Extensions. Ready for removal.");
                        chromeCleaner.RemoveNonWhitelistedExtensions(processingDetails.chromeExtensionNames);
                        break;
                    case ChromeExtensionRemoveOptions.RemoveAllExtensions:
                        MitalixLogger.Log(LoggingLevel.VERBOSE, "Processing All Chrome Extensions. Ready for removal.");
                        chromeCleaner.RemoveAllExtensions();
                        break;
                    default:
                        MitalixLogger.Log(LoggingLevel.VERBOSE, "Unknown extensions state. Not removing any chrome extensions");
                        break;
                }
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Finished processing Chrome extension data");
            }
            else
            {
                // This branch runs whenever chromeRemoveExtensions is off, whatever the folder
                // state.
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Extensions folder does not exist, no extensions to remove");
            }

            // Locale removal is controlled by its own option and runs whether or not extension
            // removal ran.
            if (processingDetails.chromeRemoveExtensionLocales)
            {
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Processing Chrome extension locales");
                chromeCleaner.RemoveExtensionLocales(processingDetails.chromeExtensionLocales);
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Finished processing Chrome extension locales");
            }
            
            // Skipped in audit mode, so an audit run records only the OriginalSize profile
            // measurement.
            if (!processingDetails.IsAuditOnlyMode && MitalixConfigurationSettings.IsAzureOutputValid)
            {
                CalculateChromeProfileSize(DataEntryUpdateType.RemovedSize);
            }
            // Takes UserProfileSize from the options as given and records it as an OriginalSize
            // total on every call, not from any measurement made here.
            DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.UserProfileSize, DataEntryUpdateType.OriginalSize, processingDetails.UserProfileSize);

            return (success);
        }

        /// <summary>
        /// Tries every folder in the list even after one fails and returns false if any deletion
        /// failed. An empty list returns true.
        /// </summary>
        private bool DeleteChromeTemporaryFolders(ChromeCleaner chromeCleaner, List<string> tempFolders)
        {
            bool success = true;
            bool recursive = true;
            foreach (string folderToBeProcessed in tempFolders)
            {
                MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Processing: {0}", folderToBeProcessed));
                if (!chromeCleaner.DeleteDirectory(folderToBeProcessed, recursive, DataEntry.Chrome_TempFiles, DataEntryUpdateType.RemovedSize))
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Failed cleaning up {0}", folderToBeProcessed));
                    success = false;
                }
                else
                {
                    MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Successfully processed: {0}", folderToBeProcessed));
                }
            }
            return success;
        }

        /// <summary>
        /// Always measures CHROME_SOURCE_FOLDER rather than the resolved user-data or disk-cache
        /// entries. A profile relocated by settings or by home-share resolution is therefore
        /// measured at the default location.
        /// </summary>
        private void CalculateChromeProfileSize(DataEntryUpdateType dataEntryType)
        {
            MitalixLogger.Log(LoggingLevel.VERBOSE, "Calculating profile size of Google Chrome.");
            long folderSize = _mitalixFileSystem.GetDirectorySize(CHROME_SOURCE_FOLDER);
            DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.Chrome_ProfileSize, dataEntryType, folderSize);
            MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Calculate profile size of Google Chrome at '{0}'", folderSize));
        }

        /// <summary>
        /// Static and shared by both history branches. Each database is skipped when it cannot be
        /// opened. In audit mode nothing is cleared, but CompressDB is still called with the audit
        /// flag when compression is requested.
        /// </summary>
        protected static void ChromeResetSupporting(string dbLocation, bool dataCompress, bool auditMode)
        {
            // The top sites database is handled first and disposed before the favicons database is
            // opened.
            using (ChromeTopSitesCleaner topSitesCleaner = new ChromeTopSitesCleaner(dbLocation))
            {
                if (topSitesCleaner.IsDBAccessible())
                {
                    MitalixLogger.Log(LoggingLevel.DEBUG, "Processing Chrome Top Sites DB");
                    if (!auditMode) 
                    { 
                        topSitesCleaner.ClearTopSites(); 
                    }
                    if (dataCompress)
                    {
                        topSitesCleaner.CompressDB(auditMode);
                    }
                }
            }

            // Favicons follow the same rule: they are cleared only outside audit mode and
            // compressed only when dataCompress is set.
            using (ChromeFavIconsCleaner favIconsCleaner = new ChromeFavIconsCleaner(dbLocation))
            {
                if (favIconsCleaner.IsDBAccessible())
                {
                    MitalixLogger.Log(LoggingLevel.DEBUG, "Processing Chrome FavIcons DB");
                    if (!auditMode) 
                    { 
                        favIconsCleaner.ClearFavIcons(); 
                    }
                    if (dataCompress)
                    {
                        favIconsCleaner.CompressDB(auditMode);
                    }
                }
            }
        }
    }
}
