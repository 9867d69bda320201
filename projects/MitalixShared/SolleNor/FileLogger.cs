/*
 * Builds a file logger. When no file name is given it derives one from the log type, then tries
 * each configured base location in turn until InternalOpenLogFile succeeds. A static routine also
 * records the configured logging level and the encryption flag through the shared logger. Setup
 * failures are reported on the console instead of being thrown.
 */
using System;
using System.IO;

namespace SolleNor
{
    partial class FileLogger : AbstractLogger
    {
        /// <summary>
        /// Inside this class it only controls the encryption banner written when the file opens.
        /// </summary>
        protected bool EncryptLogging { get; set; }

        public FileLogger(bool encryptLogging, string LogFile, LogType logType)
        {
            // logFolder becomes part of the generated file name, so the path ends up as
            // location\logFolder\report file.
            string logFolder = Properties.Settings.Default.LogFileLocation;
            string logLocations = Properties.Settings.Default.LogFileLocations;
            this.EncryptLogging = encryptLogging;
            try
            {
                if (LogFile == null)
                {
                    // WebCache names include seconds and hundredths, so each run gets its own
                    // file. The other types are stamped only to the minute, so two loggers of the
                    // same type created within that minute share one file and append to it. A type
                    // not listed here leaves LogFile null.
                    switch (logType)
                    {
                        case LogType.WebCache:
                            LogFile = logFolder + "\\ESU - Report " + DateTime.Now.ToString("dd-MM-yyyy HH-mm-ss-ff") + ".txt";
                            break;

                        case LogType.Chrome:
                            LogFile = logFolder + "\\ESU - Chrome Report " + DateTime.Now.ToString("dd-MM-yyyy HH-mm") + ".txt";
                            break;

                        case LogType.Firefox:
                            LogFile = logFolder + "\\ESU - Firefox Report " + DateTime.Now.ToString("dd-MM-yyyy HH-mm") + ".txt";
                            break;

                        case LogType.Fav:
                            LogFile = logFolder + "\\ESU - Fav Report " + DateTime.Now.ToString("dd-MM-yyyy HH-mm") + ".txt";
                            break;

                        case LogType.BrowserRedirector:
                            LogFile = logFolder + "\\BR - Report " + DateTime.Now.ToString("dd-MM-yyyy HH-mm") + ".txt";
                            break;
                    }
                }

                // Each location is joined to the file name and expanded. InternalOpenLogFile then
                // checks the folder of that single path, and the first success ends the search. If
                // every attempt fails, the logger stays on NullWriter and drops messages.
                string[] locations = logLocations.Split('|');
                foreach (string location in locations)
                {
                    if (InternalOpenLogFile(Environment.ExpandEnvironmentVariables(string.Format("{0}\\{1}", location, LogFile))))
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to open log file with reason: " + ex.Message);
            }
        }

        /// <summary>
        /// Logs the configured logging level and encryption flag as INFO lines through the shared
        /// logger without changing the level; the lines appear only when the current threshold lets
        /// INFO through.
        /// </summary>
        public static void SetLoggingLevel()
        {
            MitalixLogger.Log(LoggingLevel.INFO, "Version Info");
            MitalixLogger.Log(LoggingLevel.INFO, "=========================================");
            // The setting is stored as an int, and a value with no matching enum member is printed
            // as "any".
            switch ((LoggingLevel)Properties.Settings.Default.LoggingLevel)
            {
                case LoggingLevel.DEBUG:
                    MitalixLogger.Log(LoggingLevel.INFO, "  Log Level: DEBUG");
                    break;
                case LoggingLevel.VERBOSE:
                    MitalixLogger.Log(LoggingLevel.INFO, "  Log Level: VERBOSE");
                    break;
                case LoggingLevel.INFO:
                    MitalixLogger.Log(LoggingLevel.INFO, "  Log Level: INFO");
                    break;
                case LoggingLevel.WARNING:
                    MitalixLogger.Log(LoggingLevel.INFO, "  Log Level: WARNING");
                    break;
                case LoggingLevel.ERROR:
                    MitalixLogger.Log(LoggingLevel.INFO, "  Log Level: ERROR");
                    break;
                case LoggingLevel.CRITICAL:
                    MitalixLogger.Log(LoggingLevel.INFO, "  Log Level: CRITICAL");
                    break;
                default:
                    MitalixLogger.Log(LoggingLevel.INFO, "  Log Level: any");
                    break;
            }

            if (Properties.Settings.Default.EncryptLogging)
            {
                MitalixLogger.Log(LoggingLevel.INFO, "  Log File Encrypted: true");
            }
            else
            {
                MitalixLogger.Log(LoggingLevel.INFO, "  Log File Encrypted: false");
            }

            MitalixLogger.Log(LoggingLevel.INFO, "-----------------------------------------");
        }
    }
}
