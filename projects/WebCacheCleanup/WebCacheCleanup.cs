/*
 * Runs one browser web data cleanup pass. Main starts logging and calls businessLogic.
 * businessLogic loads settings, configures logging and the deletion limit, checks the licence and
 * then calls ProcessCoreFunctionality. ProcessCoreFunctionality starts Chrome and Firefox on their
 * own threads, processes the IE/Edge/Universal Apps database on the calling thread, and joins both
 * threads before returning. Results are sent as event stats and, when any Azure collection flag is
 * set, also written as stats and counters to the collection folder. All methods read the shared
 * static configSettings, and the browser threads also read _startTime, which businessLogic sets
 * before they start.
 */
using System;
using System.IO;
using System.Security.Authentication;
using System.Threading;

using MitalixDb;
using SolleNor;
using LorlaTro;
using LorlaTro.RegistrySystem;
using CynoTec;
using QuavoZo;
using WebCacheCleanup.SchTasks;

namespace WebCacheCleanup
{
    /// <summary> Main entry point for the program </summary>
    public class WebCacheCleanupMain
    {
        static MitalixRegistrySystem regSystem = new MitalixRegistrySystem();
        /// <summary>
        /// Single settings instance shared by every method here and by both browser threads. It is
        /// filled by LoadSettings in businessLogic, so every later read depends on that call having
        /// run first.
        /// </summary>
        static MitalixConfigurationSettings configSettings = new MitalixConfigurationSettings(alwaysReadFromRegistry: false, registrySystem: regSystem);
        /// <summary>
        /// Assigned in ProcessCoreFunctionality when Chrome processing starts and reset to null by
        /// ProcessChrome when it ends. A null value at join time means there is nothing left to
        /// wait for.
        /// </summary>
        private static Thread _chromeThread = null;
        private static Thread _firefoxThread = null;

        // We want to mark the start and end time of the whole operation so that we can send nice reports
        static DateTime _startTime;

        #region application starts here, logging and config get sorted out
        /// <summary>
        /// When this is called we are ready to go, any checks that we are not running properly will have to be done here
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static int Main(string[] args)
        {
            // Stays 1 only if something in the try throws before businessLogic returns. The empty
            // catch means Main itself never throws.
            int retVal = 1;
            try
            {
                // Always start logging with logging on
                MitalixLogger.StartLogging(false);
                retVal = businessLogic(args);
                MitalixLogger.StopLogging();
            }
            catch { }

            return retVal;

        }

        /// <summary> 
        /// Business logic. 
        /// We have settings and logging now configured.
        /// Start processing here
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private static int businessLogic(string[] args)
        {
            // Stays -999 in three cases: there is no configuration, the licence check fails, or an
            // exception is thrown before ProcessCoreFunctionality returns.
            int retVal = -999;
            // Stored statically before the browser threads start, because ProcessChrome and
            // ProcessFirefox measure their execution times from it. endTime starts at now so the
            // finally log shows roughly zero duration when processing never runs.
            _startTime = DateTime.Now;
            DateTime endTime = DateTime.Now;

            try
            {
                 // Read before LoadSettings. When a default config exists, the run goes ahead even
                 // if HasConfiguration reports none, and ProcessCoreFunctionality then processes
                 // IE/Edge whatever the policy flags say.
                 bool overrideConfig = (configSettings.DefaultConfig != null);
                 configSettings.LoadSettings(args);

                if (configSettings.HasConfiguration() || overrideConfig)
                {
                    // Called only after LoadSettings, because the verbose, debug and log-file
                    // choices all come from the loaded settings.
                    ConfigureLogging();
                    configSettings.DebugEntries();
                    MitalixLogger.Log(LoggingLevel.VERBOSE, string.Join(" ", args));

                    // The WebCleardownLimit value is passed as the fallback for LimitDeletions,
                    // and -1 is the fallback for that. For example, with LimitDeletions unset and
                    // WebCleardownLimit 500, the limit is 500.
                    FileManager.SetDeletionLimit(configSettings.GetConfigEnumValueInt(ConfgItem.LimitDeletions, configSettings.GetConfigEnumValueInt(ConfgItem.WebCleardownLimit, -1)), configSettings.GetConfigEnumValueString(ConfgItem.Filename));

                    // When this check is false, no processing or stats happen and retVal stays
                    // -999.
                    if (configSettings.CheckLicence())
                    {
                        // Get the processing options that may have been provided by policy
                        var processingDetails = configSettings.GenerateProcessingOptions();

                        // Returns only after both browser threads have been joined, so endTime
                        // also covers Chrome and Firefox work.
                        retVal = ProcessCoreFunctionality(processingDetails, overrideConfig);

                        endTime = DateTime.Now;

                        // The IE argument to PostEventStats is true only when iePolicySet holds
                        // and retVal is below 1. A retVal of 0 or -11 gives true; a positive
                        // WebCache error such as 3 gives false.
                        MitalixWebDataEventLogger logger = new MitalixWebDataEventLogger();

                        //!@!@!@!@!@! The boolean set to false will force a new session
                        logger.PostEventStats(processingDetails.EventDataCollectionRequired, _startTime, endTime, processingDetails.iePolicySet && retVal < 1, processingDetails.ieCookieRemoveFiles, processingDetails.edgePolicyset, processingDetails.edgeCookieRemoveFiles, false, false, (int)configSettings.LogonTime.TotalSeconds);

                        // The stats row holds the OS name, the run duration, the logon time and
                        // the audit-only flag. It is written once per run when any browser
                        // requests collection.
                        if (processingDetails.ieAzureDataCollection || processingDetails.edgeAzureDataCollection || processingDetails.firefoxAzureDataCollection || processingDetails.chromeAzureDataCollection)
                        {
                            using (var dataLogger = new MitalixDataLoggerBase(DbType.WebCache, processingDetails.azurecollectionFolder, "WDC_Stats", false, configSettings.ActualLogonDateTime, 1, false, configSettings.SessionGuid, false))
                            {
                                dataLogger.LogData(new[]
                                {
                                    MitalixLogger.GetOSName(),
                                    endTime.Subtract(_startTime).ToString(),
                                    configSettings.LogonTime.ToString(),
                                    processingDetails.IsAuditOnlyMode.ToString(),
                                });
                            }

                            // Log actual counters for IE/Edge so that we don't need "count"
                            if (processingDetails.ieAzureDataCollection || processingDetails.edgeAzureDataCollection)
                            {
                                // IE and Edge share the WebCache database, so one database counter
                                // call covers both before their separate browser counters.
                                MitalixDataLoggerBase.LogDBCounters(DbType.WebCache, processingDetails.azurecollectionFolder, configSettings.ActualLogonDateTime, configSettings.SessionGuid);
                            }

                            if (processingDetails.ieAzureDataCollection)
                            {
                                MitalixDataLoggerBase.LogBrowserCounters(BrowserType.IE, DataEntry.IE_History, DataEntry.IE_Cookies, DataEntry.IE_ProfileSize, processingDetails.UserProfileSize, processingDetails.azurecollectionFolder, configSettings.ActualLogonDateTime, configSettings.SessionGuid);
                            }

                            if (processingDetails.edgeAzureDataCollection)
                            {
                                MitalixDataLoggerBase.LogBrowserCounters(BrowserType.Edge, DataEntry.Edge_History, DataEntry.Edge_Cookies, DataEntry.Edge_ProfileSize, processingDetails.UserProfileSize, processingDetails.azurecollectionFolder, configSettings.ActualLogonDateTime, configSettings.SessionGuid);
                            }
                        }

                        // Only positive codes from ProcessWCMOptions are reported as access
                        // errors. The negative codes -11 and -12 are not, and a licence failure
                        // never reaches this line. For example, retVal 5 gives "Failed to access
                        // the WebCache file: Error 5".
                        if (retVal > 0)
                        {
                            logger.RaiseGenericError(string.Format("Failed to access the WebCache file: Error {0}", retVal));
                        }
                    }
                    
                }
            }
            catch(InvalidCredentialException e)
            {
                // Licence or credential failures arrive here, so retVal remains -999.
                MitalixLogger.Log(LoggingLevel.ERROR, e, "Credential failure");
                MitalixLogger.Log(LoggingLevel.DEBUG, e, "Licencing problem");
            }
            catch(Exception e)
            { 
                MitalixLogger.Log(LoggingLevel.ERROR, e, "General failure");
                MitalixLogger.Log(LoggingLevel.ERROR, e.ToString());
            }
            finally
            {
                // Runs on success and on failure. If an exception hit before processing finished,
                // endTime is still the value set at the start.
                MitalixLogger.Log(LoggingLevel.INFO, string.Format("Started:{0}, Finished {1}, Execution time {2}", _startTime, endTime, endTime.Subtract(_startTime)));
            }

            return retVal;
        }

        /// <summary>
        /// DebugLogging is considered only when VerboseLogging is 1, and a log file is added only
        /// in verbose mode. Debug level also turns on encrypted logging, and verbose mode sets
        /// ESENT event logging on WebCacheDB.
        /// </summary>
        static void ConfigureLogging()
        {
            // First we enable ESENT logging if specified, then we deal with file logging
            // This is done because we want to be able to discount debug file logging
            if (configSettings.GetConfigEnumValueInt(ConfgItem.VerboseLogging) == 1)
            {
                MitalixLogger.SetLoggingLevel(LoggingLevel.VERBOSE);
                WebCacheDB.esentEventLogging = true;

                if (configSettings.GetConfigEnumValueInt(ConfgItem.DebugLogging) == 1)
                {
                    MitalixLogger.SetLoggingLevel(LoggingLevel.DEBUG);
                    MitalixLogger.SetEncryptLogging(true);
                }

                var strPath = configSettings.GetConfigEnumValueString(ConfgItem.LoggingFileName);
                if (strPath != null)
                    MitalixLogger.AddFileLogger(strPath, LogType.WebCache);
            }
            else
                MitalixLogger.SetLoggingLevel(LoggingLevel.INFO);
        }

        #endregion

        #region core functionality
        /// <summary> Processes the event parameter object for Firefox </summary>
        /// <param name="processingInfo">The processing options used for Firefox</param>
        /// <remarks>Its static because of threading issues</remarks>
        public static void ProcessFirefox(object processingInfo)
        {
            // Thread entry point. The argument must be a MitalixProcessingOptions, otherwise the
            // cast throws and the failure is only logged. Stats and Azure counters are produced
            // only when the handler returns true.
            MitalixLogger.Log(LoggingLevel.INFO, "Processing Firefox");
            try
            {
                FirefoxHandler firefoxHandler = new FirefoxHandler(new System.IO.Abstractions.FileSystem());
                MitalixProcessingOptions processingOptions = (MitalixProcessingOptions)processingInfo;

                bool retVal = firefoxHandler.ProcessFireFox(processingOptions);

                if (retVal)
                {
                    DateTime endTime = DateTime.Now;
                    // Firefox success goes in the seventh boolean; ProcessChrome uses the eighth.
                    // The duration is measured from the shared _startTime, so it includes
                    // everything done before this thread began.
                    new MitalixWebDataEventLogger().PostEventStats(processingOptions.EventDataCollectionRequired, _startTime, endTime, false, false, false, false, retVal, false, 0);

                    MitalixLogger.Log(LoggingLevel.INFO, string.Format("Firefox Started:{0}, Finished {1}, Execution time {2}", _startTime, endTime, endTime.Subtract(_startTime)));

                    if (processingOptions.firefoxAzureDataCollection)
                    {
                        MitalixDataLoggerBase.LogDBCounters(DbType.Firefox, processingOptions.azurecollectionFolder, configSettings.ActualLogonDateTime, configSettings.SessionGuid);
                        MitalixDataLoggerBase.LogBrowserCounters(BrowserType.Firefox, DataEntry.Firefox_History, DataEntry.Firefox_Cookies, DataEntry.Firefox_ProfileSize, processingOptions.UserProfileSize, processingOptions.azurecollectionFolder, configSettings.ActualLogonDateTime, configSettings.SessionGuid);
                    }
                }

            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, e, "Processing Firefox failed");
            }

            MitalixLogger.Log(LoggingLevel.INFO, "Processing Firefox ... completed");
            // Reached after the catch too, so the field is cleared whether Firefox processing
            // succeeded or failed.
            _firefoxThread = null;
        }

        /// <summary> Processes the event parameter object for Chrome </summary>
        /// <param name="processingInfo">The processing options used for Chrome</param>
        /// <remarks>Its static because of threading issues</remarks>
        public static void ProcessChrome(object processingInfo)
        {
            MitalixLogger.Log(LoggingLevel.INFO, "Processing Chrome");
            try
            {
                MitalixProcessingOptions processingOptions = (MitalixProcessingOptions)processingInfo;
                // The Chrome handler gets its own registry system instance rather than the shared
                // regSystem.
                ChromeHandler chromeHandler = new ChromeHandler(new System.IO.Abstractions.FileSystem(), new MitalixRegistrySystem());
                var retVal = chromeHandler.ProcessChrome(processingOptions);
                if (retVal)
                {
                    DateTime endTime = DateTime.Now;
                    new MitalixWebDataEventLogger().PostEventStats(processingOptions.EventDataCollectionRequired, _startTime, endTime, false, false, false, false, false, retVal, 0);

                    MitalixLogger.Log(LoggingLevel.INFO, string.Format("Chrome Started:{0}, Finished {1}, Execution time {2}", _startTime, endTime, endTime.Subtract(_startTime)));

                    if (processingOptions.chromeAzureDataCollection)
                    {
                        MitalixDataLoggerBase.LogDBCounters(DbType.Chrome, processingOptions.azurecollectionFolder, configSettings.ActualLogonDateTime, configSettings.SessionGuid);
                        MitalixDataLoggerBase.LogBrowserCounters(BrowserType.Chrome, DataEntry.Chrome_History, DataEntry.Chrome_Cookies, DataEntry.Chrome_ProfileSize, processingOptions.UserProfileSize, processingOptions.azurecollectionFolder, configSettings.ActualLogonDateTime, configSettings.SessionGuid);
                    }
                }
            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, e, "Processing Chrome failed");
            }
            MitalixLogger.Log(LoggingLevel.INFO, "Processing Chrome ... completed");
            _chromeThread = null;
        }
        
        private static bool IsWebDataControlInEvaluationMode()
        {
            // Any non-empty EvaluationMode value counts as evaluation mode.
            return (!String.IsNullOrEmpty(configSettings.GetConfigEnumValueString(ConfgItem.EvaluationMode)));
        }

        /// <summary>
        /// This is the core function - cleaning up the web cache
        /// </summary>
        /// <param name="processingDetails"></param>
        /// <param name="usingDefaultConfig"></param>
        /// <returns></returns>
        private static int ProcessCoreFunctionality(MitalixProcessingOptions processingDetails, bool usingDefaultConfig)
        {
            // 0 means success, or simply that there was no IE/Edge work to do. -11 and -12 mean
            // exceptions, and positive values come from ProcessWCMOptions.
            int retVal = 0;
            try
            {

                // In evaluation mode the profile size is measured before the threads start,
                // because both threads read UserProfileSize from this same options object when
                // logging their counters.
                if (IsWebDataControlInEvaluationMode())
                {
                    MitalixFileSystem fileSystem = new MitalixFileSystem(new System.IO.Abstractions.FileSystem());
                    MitalixLogger.Log(LoggingLevel.INFO, string.Format("Getting the profile size for user: {0}", System.Environment.ExpandEnvironmentVariables("%username%")));
                    processingDetails.UserProfileSize = fileSystem.GetDirectorySize("%userprofile%");
                    MitalixLogger.Log(LoggingLevel.INFO, string.Format("User profile size detected as: {0}", processingDetails.UserProfileSize));
                }


                // A null blacklist counts as zero entries. Any blacklisted site forces Chrome,
                // Firefox and IE/Edge processing whatever the policy flags are.
                if (processingDetails.chromePolicySet || ((processingDetails.blackListSiteList?.Length ?? 0) > 0))
                {
                    MitalixLogger.Log(LoggingLevel.INFO, "Processing Chrome");
                    _chromeThread = new Thread(new ParameterizedThreadStart(ProcessChrome));
                    _chromeThread.Start(processingDetails);
                }

                if (processingDetails.firefoxPolicySet || ((processingDetails.blackListSiteList?.Length ?? 0) > 0))
                {
                    MitalixLogger.Log(LoggingLevel.INFO, string.Format("Processing Firefox. {0}, {1}", processingDetails.firefoxPolicySet, processingDetails.blackListSiteList?.Length ?? 0));
                    _firefoxThread = new Thread(new ParameterizedThreadStart(ProcessFirefox));
                    _firefoxThread.Start(processingDetails);
                }

                // we exit the band if we were called by the policy but no policy is set! 
                if (processingDetails.iePolicySet || processingDetails.edgePolicyset || processingDetails.universalAppsPolicySet || ((processingDetails.blackListSiteList?.Length ?? 0) > 0) || usingDefaultConfig)
                {
                    // Called before the database file is inspected or recovered.
                    CacheTask cacheTask = new CacheTask();
                    cacheTask.StopCacheTaskForUser();

                    MitalixLogger.Log(LoggingLevel.INFO, "Processing IE/Edge/UniversalApps");
                    var fileName = configSettings.GetConfigEnumValueString(ConfgItem.Filename);
                    // A missing file or a zero-length file is only logged, and retVal stays 0.
                    if (File.Exists(fileName))
                    {
                        FileInfo f = new FileInfo(fileName);
                        if (f.Length > 0)
                        {
                            MitalixLogger.Log(LoggingLevel.DEBUG, "Processing IE/Edge/UniversalApps DB");

                            //If recovering fails, it means the DB is already recovered or something else is locking it so we can't/shouldn't process it.
                            if (RecoverTransactionLogs())
                            {
                                // Reached only after recovery succeeds. A failed recovery throws
                                // WebCacheException, which the catch turns into -11.
                                var outputPath = configSettings.GetConfigEnumValueString(ConfgItem.FolderName);
                                // The processed output is written to this Temp folder first and
                                // moved into the output folder only after success. Deleting any
                                // leftover Temp folder beforehand makes sure no earlier files get
                                // moved.
                                var tempPath = Path.Combine(outputPath, "Temp");

                                // Rather than check for existing content, just remove it anyway
                                if (Directory.Exists(tempPath)) { Directory.Delete(tempPath, true); }

                                // We open the WebCacheDB INSIDE the using statement in order to make sure that the DB is always closed at all times.
                                // This also ensures that the backup file gets closed before we try and delete the database
                                using (WebCacheProcessing webCacheDB = new WebCacheProcessing())
                                {

                                    // A nonzero result skips the move back to the live folder.
                                    retVal = webCacheDB.ProcessWCMOptions(fileName, Environment.UserName, tempPath, processingDetails, outputPath);
                                    // Move the reduced files to the "live folder" instead of the temp folder.
                                    // Only do this if we successfully completed the above process
                                    if (processingDetails.compressData && !processingDetails.IsAuditOnlyMode && retVal == 0)
                                    {
                                        // Failures here are logged without changing retVal. Files
                                        // that were already deleted or moved stay that way.
                                        try
                                        {
                                            // Remove the files from the "live folder" first - I think this is important
                                            // for successful file creation
                                            foreach (var fileMoveSource in Directory.EnumerateFiles(outputPath))
                                            {
                                                // Only top-level files are removed. Emptying the
                                                // live folder first keeps File.Move from failing on
                                                // a name that already exists.
                                                MitalixLogger.Log(LoggingLevel.DEBUG, String.Format("Compress: removing '{0}'", fileMoveSource));
                                                File.Delete(fileMoveSource);
                                            }

                                            foreach (var fileMoveSource in Directory.EnumerateFiles(tempPath))
                                            {
                                                var fileMoveDest = Path.Combine(outputPath, Path.GetFileName(fileMoveSource));
                                                MitalixLogger.Log(LoggingLevel.DEBUG, String.Format("Compress: Moving '{0}' to '{1}'", fileMoveSource, fileMoveDest));
                                                File.Move(fileMoveSource, fileMoveDest);
                                            }

                                            // Deleted only after every file has been moved. If a
                                            // move throws, this line is skipped and Temp stays on
                                            // disk until the next run clears it.
                                            Directory.Delete(tempPath, true);
                                        }
                                        catch (Exception ex)
                                        {
                                            MitalixLogger.Log(LoggingLevel.ERROR, ex, "Failed to replace compressed file");
                                        }
                                    }

                                    // Runs only outside audit-only mode and when Azure output is
                                    // valid.
                                    if (!processingDetails.IsAuditOnlyMode && MitalixConfigurationSettings.IsAzureOutputValid)
                                    {
                                        // Get the folder size AFTER the files have been moved back.
                                        long webDataSpaceUsage = webCacheDB.CalculateWebCacheReferencedFolderSize(outputPath);

                                        // The stored figure is the referenced-folder size plus the
                                        // WebCache folder size. DIRECT_SET replaces the counter
                                        // rather than adding to it.
                                        webDataSpaceUsage += webCacheDB.CalculateWebCacheFolderSize(outputPath);

                                        webCacheDB.UpdateDataCounterForWebCache(webDataSpaceUsage, DataEntryUpdateType.DIRECT_SET);
                                    }
                                }
                            }
                            else
                                throw new WebCacheException("Failed to recover the DB");
                        }
                        else
                        {
                            MitalixLogger.Log(LoggingLevel.ERROR, "Webcache file is zero bytes, there is an external issue.");
                        }
                    }
                    else
                    {
                        MitalixLogger.Log(LoggingLevel.INFO, "There is no Web data file to operate on");
                    }
                }
            }
            catch (WebCacheException e)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, e, "General exception");
                MitalixLogger.Log(LoggingLevel.DEBUG, e, "Details...");
                // A WebCacheException, including a failed database recovery, maps to -11. Any
                // other exception maps to -12.
                retVal = -11;
            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, e.Message);
                MitalixLogger.Log(LoggingLevel.DEBUG, e, "Details...");
                retVal = -12;
            }


            // The joins sit outside the try, so the browser threads are waited for even when
            // IE/Edge processing throws. A Join failure is swallowed.
            if (_chromeThread != null)
            {
                try
                {
                    MitalixLogger.Log(LoggingLevel.INFO, "Waiting for Chrome processing");
                    _chromeThread.Join();
                }
                catch { }
                MitalixLogger.Log(LoggingLevel.INFO, "Waiting for Chrome processing ... completed");
            }


            if (_firefoxThread != null)
            {
                try
                {
                    MitalixLogger.Log(LoggingLevel.INFO, "Waiting for Firefox processing");
                    _firefoxThread.Join();
                }
                catch { }
                MitalixLogger.Log(LoggingLevel.INFO, "Waiting for Firefox processing ... completed");
            }

            return retVal;
        }

        /// <summary>
        /// Runs recovery against the configured WebCache file. A false result makes the caller
        /// throw WebCacheException.
        /// </summary>
        private static bool RecoverTransactionLogs()
        {
            EsentUtl recoverUtil = new EsentUtl();
            return recoverUtil.RecoverDB(configSettings.GetConfigEnumValueString(ConfgItem.Filename));
        }

        #endregion

    }
    /// <summary>
    /// Thrown for WebCache database failures and mapped by ProcessCoreFunctionality to -11.
    /// </summary>
    [Serializable]
    public class WebCacheException : Exception
    {
        public WebCacheException() { }
        public WebCacheException(string message)
            : base(message) { }
        /// <summary>
        /// A call with only a message binds to the one-argument constructor above, because C#
        /// overload resolution prefers the overload that needs no default argument.
        /// </summary>
        public WebCacheException(string message, Exception innerException = null)
            : base(message, innerException) { }
    }
}
