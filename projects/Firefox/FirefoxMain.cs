/*
 * Loads configuration from the command-line arguments, sets logging and a deletion limit, and,
 * once the licence check passes, runs the Firefox handler on a worker thread when a Firefox policy
 * or site blacklist is configured. The worker stores its result in a shared static flag, which
 * Main reads after joining the thread to decide whether to post event statistics, log timings and
 * optionally send database and browser counters. Logging is started first and stopped last, and
 * exceptions are logged rather than rethrown.
 */
using System;
using System.IO.Abstractions;
using System.Linq;

using System.Threading;

using SolleNor;
using LorlaTro;
using LorlaTro.RegistrySystem;
using CynoTec;


namespace Firefox
{
    class FirefoxMain
    {
        /// <summary>
        /// Shared by Main and ConfigureLogging, so LoadSettings must run before any value is read
        /// from it.
        /// </summary>
        static MitalixConfigurationSettings configSettings = new MitalixConfigurationSettings(false, new MitalixRegistrySystem());
        static Thread _firefoxThread = null;
        /// <summary>
        /// Written only by the worker thread and read by Main only after Join, so Main sees the
        /// worker's result.
        /// </summary>
        static bool _processedFirefox = false;

        static int Main(string[] args)
        {
            int returnCode = 1;
            DateTime startTime = DateTime.Now;

            MitalixLogger.StartLogging(false);

            try
            {
                configSettings.LoadSettings(args);

                // With neither a loaded configuration nor a default one, nothing is processed and
                // the run only starts and stops logging.
                if (configSettings.HasConfiguration() || configSettings.DefaultConfig != null)
                {
                    ConfigureLogging();

                    configSettings.DebugEntries();

                    MitalixLogger.Log(LoggingLevel.DEBUG, string.Join(" ", args));

                    // The WebCleardownLimit lookup is passed as the fallback for LimitDeletions,
                    // with -1 as its own fallback, so the first value found of the two settings is
                    // used.
                    FileManager.SetDeletionLimit(configSettings.GetConfigEnumValueInt(ConfgItem.LimitDeletions, configSettings.GetConfigEnumValueInt(ConfgItem.WebCleardownLimit, -1)), 
                        configSettings.GetConfigEnumValueString(ConfgItem.Filename));

                    if (configSettings.CheckLicence())
                    {
                        MitalixProcessingOptions processInfo = configSettings.GenerateProcessingOptions();
                        // When neither condition holds, no thread starts, _firefoxThread stays
                        // null and _processedFirefox stays false, so the wait and all reporting
                        // below are skipped.
                        if (processInfo.firefoxPolicySet || processInfo.blackListSiteList.Length > 0)
                        {
                            _firefoxThread = new Thread(ProcessFirefox);
                            _firefoxThread.Start(processInfo);
                        }

                        if (_firefoxThread != null)
                        {
                            try
                            {
                                MitalixLogger.Log(LoggingLevel.INFO, "Waiting for Firefox processing");
                                // Any exception from Join is swallowed, so the completion message
                                // is logged either way.
                                _firefoxThread.Join();
                            }
                            catch { }
                            MitalixLogger.Log(LoggingLevel.INFO, "Waiting for Firefox processing ... completed");
                        }

                        // False if the handler failed, threw, or never ran, in which case no
                        // statistics or counters are sent.
                        if (_processedFirefox)
                        {
                            DateTime endTime = DateTime.Now;
                            MitalixWebDataEventLogger mitalixWebDataEventLogger = new MitalixWebDataEventLogger();
                            // Only the Firefox flag among the browser flags carries a value here,
                            // and no preference count is reported.
                            mitalixWebDataEventLogger.PostEventStats(processInfo.EventDataCollectionRequired,
                                                                    startTime, endTime,
                                                                    false, false,
                                                                    false, false, _processedFirefox, false,
                                                                    countPrefs: 0);

                            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Firefox Started:{0}, Finished {1}, Execution time {2}",
                                                                                startTime, endTime, endTime.Subtract(startTime)));

                            // Send the DB data back to Azure if enabled
                            if (processInfo.firefoxAzureDataCollection)
                            {
                                MitalixDataLoggerBase.LogDBCounters(DbType.Firefox, processInfo.azurecollectionFolder, configSettings.ActualLogonDateTime, configSettings.SessionGuid);
                                MitalixDataLoggerBase.LogBrowserCounters(BrowserType.Firefox, DataEntry.Firefox_History, DataEntry.Firefox_Cookies,
                                    DataEntry.Firefox_ProfileSize, processInfo.UserProfileSize, processInfo.azurecollectionFolder, configSettings.ActualLogonDateTime, configSettings.SessionGuid);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, e, "Overall exception caught");
            }

            MitalixLogger.StopLogging();

            return returnCode;
        }

        /// <summary>
        /// Processing of the Firefox settings on a worker thread
        /// </summary>
        /// <param name="processingInfo">Processing options to apply</param>
        public static void ProcessFirefox(object processingInfo)
        {
            try
            {
                IFileSystem fileSystem = new FileSystem();
                FirefoxHandler firefoxHandler = new FirefoxHandler(fileSystem);
                
                // A non-options argument makes the cast throw; that is logged below and the flag
                // keeps its previous value.
                _processedFirefox = firefoxHandler.ProcessFireFox((MitalixProcessingOptions)processingInfo);
            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, e,"Overall exception caught on thread");
            }

            // Cleared after the run, including after an exception.
            _firefoxThread = null;
        }

        /// <summary>
        /// VerboseLogging set to 1 gives VERBOSE, and DebugLogging also set to 1 then switches to
        /// DEBUG with encrypted logging; any other VerboseLogging value gives INFO. A file logger
        /// is added only in the verbose case and only when a log file name is configured.
        /// </summary>
        private static void ConfigureLogging()
        {
            // See if we need to do any logging
            if (configSettings.GetConfigEnumValueInt(ConfgItem.VerboseLogging) == 1)
            {
                // At least full session logging
                MitalixLogger.SetLoggingLevel(LoggingLevel.VERBOSE);

                // Process all levels    
                if (configSettings.GetConfigEnumValueInt(ConfgItem.DebugLogging) == 1)
                {
                    MitalixLogger.SetLoggingLevel(LoggingLevel.DEBUG);
                    MitalixLogger.SetEncryptLogging(true);
                }

                string logfilename = configSettings.GetConfigEnumValueString(ConfgItem.LoggingFileName);
                if (logfilename != null)
                {
                    MitalixLogger.AddFileLogger(logfilename, LogType.Firefox);
                }
            }
            else
            {
                MitalixLogger.SetLoggingLevel(LoggingLevel.INFO);
            }
        }
    }
}
