/*
 * Runs a one-shot Chrome processing job driven by settings loaded from the command-line arguments.
 * Main loads and checks the settings, configures logging and the deletion limit, and after a
 * licence check starts ProcessChrome on a worker thread and waits for it. The worker records in
 * shared static fields whether Chrome was processed. Main reads that flag once the join returns,
 * to decide whether to post event statistics and counters.
 */
using System;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using QuavoZo;
using LorlaTro;
using LorlaTro.RegistrySystem;
using SolleNor;

namespace Chrome
{
    class ChromeMain
    {
        /// <summary>
        /// Shared by Main and ConfigureLogging, so LoadSettings must run before any lookup on it.
        /// </summary>
        private static MitalixConfigurationSettings configSettings = new MitalixConfigurationSettings(false, new MitalixRegistrySystem());
        private static Thread _chromeThread = null;
        /// <summary>
        /// Written by the worker thread and read by Main only after Join, so Main sees the worker's
        /// final value.
        /// </summary>
        private static bool _processedChrome = false;

        static int Main(string[] args)
        {
            var returnValue = 1;
            var logonDate = DateTime.Now;

            MitalixLogger.StartLogging(false);

            try
            {
                configSettings.LoadSettings(args);

                // Without explicit configuration or a default config, nothing runs apart from
                // starting and stopping the logger.
                if (configSettings.HasConfiguration() || configSettings.DefaultConfig != null)
                {
                    ConfigureLogging();
                    configSettings.DebugEntries();

                    MitalixLogger.Log(LoggingLevel.DEBUG, string.Join(" ", args));
                    // The WebCleardownLimit lookup, which itself falls back to -1, is passed as
                    // the fallback when LimitDeletions is not set.
                    FileManager.SetDeletionLimit(configSettings.GetConfigEnumValueInt(ConfgItem.LimitDeletions, configSettings.GetConfigEnumValueInt(ConfgItem.WebCleardownLimit, -1)), configSettings.GetConfigEnumValueString(ConfgItem.Filename));

                    if (configSettings.CheckLicence())
                    {
                        var processingOptions = configSettings.GenerateProcessingOptions();

                        // The worker starts only when a Chrome policy is set or the blacklist has
                        // at least one site; otherwise _processedChrome stays false and nothing is
                        // posted.
                        if (processingOptions.chromePolicySet || processingOptions.blackListSiteList.Length > 0)
                        {
                            _chromeThread = new Thread(ProcessChrome);
                            _chromeThread.Start(processingOptions);
                        }

                        if (_chromeThread != null)
                        {
                            try
                            {
                                MitalixLogger.Log(LoggingLevel.INFO, "Waiting for Chrome processing");
                                // Blocks until ProcessChrome returns, so the flag checked below is
                                // final.
                                _chromeThread.Join();
                            }
                            catch
                            {
                            }

                            MitalixLogger.Log(LoggingLevel.INFO, "Waiting for Chrome processing ... completed");
                        }

                        // Statistics and counters are produced only when the handler reported
                        // success.
                        if (_processedChrome)
                        {
                            var endTime = DateTime.Now;
                            var analyticsLogger = new MitalixWebDataEventLogger();

                            analyticsLogger.PostEventStats(processingOptions.EventDataCollectionRequired, logonDate, endTime, false, false, false, false, false, _processedChrome, 0);

                            MitalixLogger.Log(LoggingLevel.INFO,
                                              $"Chrome Started:{logonDate}, Finished {endTime}, Execution time {endTime.Subtract(logonDate)}");

                            if (processingOptions.chromeAzureDataCollection)
                            {
                                // Both counter calls take the logon time and session GUID from the
                                // settings, not the logonDate captured at the start of Main.
                                MitalixDataLoggerBase.LogDBCounters(DbType.Chrome, processingOptions.azurecollectionFolder, configSettings.ActualLogonDateTime, configSettings.SessionGuid);
                                MitalixDataLoggerBase.LogBrowserCounters(BrowserType.Chrome, DataEntry.Chrome_History,
                                                                         DataEntry.Chrome_Cookies,
                                                                         DataEntry.Chrome_ProfileSize,
                                                                         processingOptions.UserProfileSize,
                                                                         processingOptions.azurecollectionFolder, configSettings.ActualLogonDateTime, configSettings.SessionGuid);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Overall exception caught");
            }
            MitalixLogger.StopLogging();
            return returnValue;
        }

        public static void ProcessChrome(Object processingInfo)
        {
            try
            {
                var chromeHandler = new ChromeHandler(new FileSystem(), new MitalixRegistrySystem());

                // The cast relies on Main passing the options object to Thread.Start.
                _processedChrome = chromeHandler.ProcessChrome((MitalixProcessingOptions) processingInfo);
            }
            catch (Exception ex)
            {
                // On an exception the flag keeps its previous value, false unless already set.
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Overall exception caught on thread");
            }
            _chromeThread = null;
        }

        private static void ConfigureLogging()
        {
            // Debug logging is checked only inside the verbose branch, so it has no effect unless
            // verbose logging is 1.
            if (configSettings.GetConfigEnumValueInt(ConfgItem.VerboseLogging) == 1)
            {
                MitalixLogger.SetLoggingLevel(LoggingLevel.VERBOSE);

                if (configSettings.GetConfigEnumValueInt(ConfgItem.DebugLogging) == 1)
                {
                    MitalixLogger.SetLoggingLevel(LoggingLevel.DEBUG);
                    // Switching to DEBUG also turns on encrypted logging.
                    MitalixLogger.SetEncryptLogging(true);
                }

                string logfile = configSettings.GetConfigEnumValueString(ConfgItem.LoggingFileName);

                // A file logger is added only in verbose mode and only when a log file name is
                // configured.
                if (logfile != null)
                    MitalixLogger.AddFileLogger(logfile, LogType.Chrome);
            }
            else
                MitalixLogger.SetLoggingLevel(LoggingLevel.INFO);
        }
    }
}
