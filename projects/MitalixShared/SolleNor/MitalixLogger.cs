/*
 * Central logger for the whole process. Callers on any thread use static methods that format a
 * line and put it in a concurrent queue. One background thread drains that queue every half
 * second, optionally RSA-encrypts each line, and passes the results to every registered sink.
 * StartLogging creates the single shared instance and its thread. AddFileLogger registers file
 * sinks and queues a system-information header, and StopLogging stops the thread and disposes the
 * sinks. Static calls do nothing while no instance exists.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace SolleNor
{
    public class MitalixLogger : IDisposable
    {
        /// <summary>
        /// Passed to IsOS to ask whether the system is any server edition.
        /// </summary>
        const int OS_ANYSERVER = 29;

        [DllImport("shlwapi.dll", SetLastError = true, EntryPoint = "#437")]
        private static extern bool IsOS(int os);

        protected class LogObject
        {
            public string message;
            public int threadId;
            public DateTime timeStamp = DateTime.Now;
        }

        /// <summary>
        /// Filled by any calling thread and emptied only by ProcessLogs, so callers never wait on
        /// sink I/O.
        /// </summary>
        protected ConcurrentQueue<string> _loggingItems = new ConcurrentQueue<string>();
        /// <summary>
        /// Threshold used by ShouldLog; messages below it are never queued.
        /// </summary>
        protected LoggingLevel loggingLevel { get; set; }
        protected bool EncryptLogging { get; set; }
        private readonly List<AbstractLogger> loggers;
    
        /// <summary>
        /// Static so StopLogging can still wait on it after the instance reference is gone.
        /// ProcessLogs sets it to null as its last step, and that is what both wait loops poll for.
        /// </summary>
        protected static Thread _logProcessingThread = null;
        private static MitalixLogger _logger = null;
        /// <summary>
        /// Set by Dispose; ProcessLogs checks it only between drains, so the batch in progress is
        /// finished first.
        /// </summary>
        protected bool _logProcessingCompleted = false;
        /// <summary>
        /// Created by EncryptMessage on the first encrypted message and disposed together with the
        /// logger.
        /// </summary>
        protected RSACryptoServiceProvider rsaProvider;

        /// <summary>
        /// The new file logger takes the current encryption flag, so SetEncryptLogging has to be
        /// called first for the encryption banner to appear. The header lines go through the queue,
        /// so every sink receives them, not only the new file.
        /// </summary>
        protected void InternalAddFileLogger(string logFile, LogType logType)
        {
            loggers.Add(new FileLogger(EncryptLogging, logFile, logType));
            this.InternalLog(LoggingLevel.INFO, string.Format(" User: {0}", Environment.UserName));
            this.InternalLog(LoggingLevel.INFO, string.Format(" Generated on: {0}", System.DateTime.Now.ToString()));
            this.InternalLog(LoggingLevel.INFO, string.Format(" Version: {0}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString()));
            this.InternalLog(LoggingLevel.INFO, string.Format(" Machine Name: {0}", Environment.MachineName));
            this.InternalLog(LoggingLevel.INFO, string.Format(" Operating system: {0} ({1})", GetOSName(), Environment.OSVersion.ToString()));
            this.InternalLog(LoggingLevel.INFO, "==================================================================================");
        }

        public static void Log(LoggingLevel level, string message)
        {
            if (_logger != null)
            {
                _logger.InternalLog(level, message);
            }
        }

        public static void Log(LoggingLevel level, Exception e, string message)
        {
            if (_logger != null)
            {
                _logger.InternalLog(level, e, message);
            }
        }

        public static void FunctionEnter()
        {
            if ((_logger != null) && _logger.ShouldLog(LoggingLevel.DEBUG))
            {
                // Skipping one frame makes the caller of FunctionEnter frame 0, so the log names
                // the method being entered.
                StackTrace stackTrace = new StackTrace(1);           // get call stack
                _logger.InternalLog(LoggingLevel.DEBUG, string.Format("Enter: {0}.{1}", stackTrace.GetFrame(0).GetMethod().DeclaringType, stackTrace.GetFrame(0).GetMethod().Name));
            }
        }

        public static void FunctionExit()
        {
            if ((_logger != null) && _logger.ShouldLog(LoggingLevel.DEBUG))
            {
                StackTrace stackTrace = new StackTrace(1);           // get call stack
                _logger.InternalLog(LoggingLevel.DEBUG, string.Format("Exit: {0}.{1}", stackTrace.GetFrame(0).GetMethod().DeclaringType, stackTrace.GetFrame(0).GetMethod().Name));
            }
        }

        public static void SetLoggingLevel(LoggingLevel newLevel)
        {
            if (_logger != null)
            {
                _logger.loggingLevel = newLevel;
            }
        }

        public static LoggingLevel GetLoggingLevel()
        {
            if (_logger != null)
            {
                return _logger.loggingLevel;
            }
            return LoggingLevel.INFO;
        }

        public static void SetEncryptLogging(bool encryptLogging)
        {
            if (_logger != null)
            {
                _logger.EncryptLogging = encryptLogging;
            }
        }

        public static bool GetEncryptLogging()
        {
            if (_logger != null)
            {
                return _logger.EncryptLogging;
            }
            return false;
        }

        public static void AddFileLogger(string logFile, LogType logType)
        {
            if (_logger != null)
            {
                _logger.InternalAddFileLogger(logFile, logType);
            }
        }

        private MitalixLogger(bool DisableConsoleLogging) 
        {
            _logProcessingThread = new Thread(new ThreadStart(ProcessLogs));
            _logProcessingThread.Start();
            loggers = new List<AbstractLogger>();

            // Console output is on unless disabled here; file sinks are added later through
            // AddFileLogger.
            if (!DisableConsoleLogging)
            {
                loggers.Add(new ConsoleLogger());
            }
        }

        public static void StartLogging(bool DisableConsoleLogging = false)
        {
            _logger = new MitalixLogger(DisableConsoleLogging);
        }

        public static void StopLogging()
        {
            if (_logger != null)
            {
                _logger.Dispose();
                _logger = null;

                while (_logProcessingThread != null)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Lets callers wait until queued lines have reached the sinks before stopping; entries
        /// queued after the thread's final drain are not written.
        /// </summary>
        public static bool IsLoggingStillToBeDone()
        {
            return _logger != null && _logger.InternalIsLoggingStillToBeDone();
        }

        public void Dispose()
        {
            _logProcessingCompleted = true;

            // The thread must have ended before the sinks are disposed, so that no sink is written
            // to after disposal.
            while (_logProcessingThread != null)
            {
                Thread.Sleep(100);
            }

            foreach (var logger in loggers)
            {
                logger.Dispose();
            }

            if (rsaProvider != null)
            {
                rsaProvider.Dispose();
            }
        }

        protected bool InternalIsLoggingStillToBeDone()
        {
            return (!_loggingItems.IsEmpty);
        }

        protected void ProcessLogs()
        {
            try
            {
                // The thread sleeps first and then drains everything queued, so a line can wait
                // about half a second before output. With encryption on, one entry can expand into
                // several lines, and each line goes to every sink in the order the sinks were
                // registered.
                while (!this._logProcessingCompleted)
                {
                    Thread.Sleep(500);

                    while (!_loggingItems.IsEmpty)
                    {
                        string nextEntry;

                        if (_loggingItems.TryDequeue(out nextEntry))
                        {
                            string[] sourceMessages = this.EncryptMessage(nextEntry);
                            foreach (string s in sourceMessages)
                            {
                                foreach (var logger in loggers)
                                {
                                    logger.OutputMessage(s);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {

            }

            // Clearing the static reference tells Dispose and StopLogging that the thread is gone,
            // whether the loop ended normally or through an exception.
            _logProcessingThread = null;
        }

        protected bool ShouldLog(LoggingLevel level)
        {
            // Levels are compared by their underlying integer values; a message passes when its
            // value is at least the threshold's.
            return ((int)level >= (int)this.loggingLevel);
        }

        protected internal static string MitalixFormatOutput(DateTime logTime, int threadId, LoggingLevel level, string message)
        {
            string outputString = string.Empty;
            try
            {
                // Produces lines in the form [day/month/year time to ten-thousandths of a
                // second][thread id] LEVEL: text, with the level name left-aligned in 8 columns,
                // so INFO is followed by four spaces. If formatting throws, the exception text
                // becomes the line.
                outputString = string.Format("[{0}][{1}] {2,-8}: {3}", logTime.ToString("dd/MM/yyyy HH:mm:ss.ffff"), threadId, level, message);
            }
            catch (Exception e)
            {
                outputString = e.Message;
            }

            return outputString;
        }


        /// <summary>
        /// Without encryption it returns the message unchanged as a single element. With
        /// encryption, each 80-character piece is encrypted separately with PKCS#1 v1.5 padding
        /// (the false argument) and written as space-separated byte values, and a final ";" line
        /// marks the end of the entry.
        /// </summary>
        public string[] EncryptMessage(string message)
        {
            List<string> returnList = new List<string>();
            returnList.Add(message);

            if (this.EncryptLogging)
            {
                // Double-checked creation: the outer test skips the lock once the provider exists,
                // and the inner test stops two threads from both creating it.
                if (rsaProvider == null)
                {
                    lock (this)
                    {
                        if (rsaProvider == null)
                        {
                            try
                            {
                                rsaProvider = new RSACryptoServiceProvider();
                                // The XML supplies only a modulus and an exponent, so this process
                                // can encrypt but cannot decrypt what it writes.
                                rsaProvider.FromXmlString(@"<RSAKeyValue><Modulus>wtdWp6sya9QkGxWpvu72eOnk43+1xnc2KhF9FSdzkTQwleIf9PQDj3R2ef0jhUGy6Zlz9ggxSzb2GYquOjbQ8GI9ziyu951nJubjlLcK+Ysgvt2+DLZX/mirowvEiaaYYVlOZaQfFpKjG8hYtnv08Yo0AlNjDGrsdCU1d+cbs8k=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                            }
                            catch (Exception e)
                            {
                                rsaProvider = null;
                                returnList[0] = string.Format("Encrypting Failure: {0}", e.Message);
                            }
                        }
                    }
                }

                lock (this)
                {
                    returnList = new List<string>();
                    // Example: a 170-character message is cut at 0, 80 and 160 into pieces of 80,
                    // 80 and 10 characters, giving three encrypted lines plus ";". An empty
                    // message gives only ";".
                    for (int fromValue = 0; fromValue < message.Length; fromValue = fromValue + 80)
                    {
                        byte[] encryptedMessage = rsaProvider.Encrypt(Encoding.ASCII.GetBytes(message.Substring(fromValue, fromValue + 80 < message.Length ? 80 : message.Length - fromValue)), false);

                        string logMessage = "";
                        foreach (byte ch in encryptedMessage)
                        {
                            // Each byte is printed in decimal with at least two digits, so 7
                            // becomes 07 and 200 stays 200; line widths therefore vary.
                            logMessage = string.Format("{0}{1,2:00} ", logMessage, ch); 
                        }
                        returnList.Add(logMessage);
                    }
                    returnList.Add(";");
                }
            }
            return returnList.ToArray();
        }

        protected void InternalLog(LoggingLevel level, string message)
        {
            if (ShouldLog(level))
            {
                // Formatting happens at call time, so the timestamp and thread id are the caller's
                // and not the processing thread's.
                _loggingItems.Enqueue(MitalixFormatOutput(System.DateTime.Now, Thread.CurrentThread.ManagedThreadId, level, message));
            }
        }

        protected void InternalLog(LoggingLevel level, Exception exceptionObject, string message, params object[] args)
        {
            if (ShouldLog(level))
            {
                // The summary line always carries the exception's message; the full property dump
                // is added only at DEBUG.
                _loggingItems.Enqueue(MitalixFormatOutput(System.DateTime.Now, Thread.CurrentThread.ManagedThreadId, level, string.Format("message {0} \r\n\tException: {1}", message, exceptionObject.Message)));

                if (level == LoggingLevel.DEBUG)
                {
                    System.Text.StringBuilder builder = new System.Text.StringBuilder();

                    builder.Append(string.Format("\tException details\r\n"));
                    foreach (System.Reflection.PropertyInfo info in exceptionObject.GetType().GetProperties())
                    {
                        builder.Append(string.Format("\t\t {0}:{1}\r\n", info.Name, info.GetValue(exceptionObject, null)));
                    }

                    // The dump is queued as a separate entry without the timestamp prefix,
                    // directly after the summary line.
                    _loggingItems.Enqueue(builder.ToString());
                }
            }
        }

        /// <summary>
        /// Evaluated once when the type initialises; it separates server editions from desktop
        /// editions that share a version number.
        /// </summary>
        private static bool isWindowsServer = IsOS(OS_ANYSERVER);

        public static string GetOSName()
        {
            string os = "unknown";
            int nMajorVer = 0;
            int nMinorVer = 0;
            string productName = "";

            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
            {
                if (regKey != null)
                {
                    // These values are read as DWORDs; when they are absent, the default 0
                    // triggers the fallback to Environment.OSVersion below.
                    nMajorVer = (int)regKey.GetValue("CurrentMajorVersionNumber", 0);
                    nMinorVer = (int)regKey.GetValue("CurrentMinorVersionNumber", 0);
                    productName = (string)regKey.GetValue("ProductName", "");
                }
            }

            if (nMajorVer == 0)
            {
                nMajorVer = Environment.OSVersion.Version.Major;
                nMinorVer = Environment.OSVersion.Version.Minor;
            }

            // A non-empty ProductName takes precedence over the version table.
            if (productName != "")
            {
                os = productName;
            }
            else
            {
                // Table fallback: for example, major 6 with minor 1 gives Windows 7, or 2008
                // Server R2 when isWindowsServer is true; any combination not listed stays
                // "unknown".
                switch (nMajorVer)
                {
                    case 3:
                        os = "NT 3.51";
                        break;
                    case 4:
                        os = "NT 4.0";
                        break;
                    case 5:
                        switch (nMinorVer)
                        {
                            case 0:
                                os = "Windows 2000";
                                break;
                            case 1:
                                os = "XP";
                                break;

                            case 2:
                                os = "2003 Server";
                                break;
                        }
                        break;
                    case 6:
                        switch (nMinorVer)
                        {
                            case 0:
                                os = "Vista";
                                if (isWindowsServer)
                                {
                                    os = "2008 Server";
                                }
                                break;
                            case 1:
                                os = "Windows 7";
                                if (isWindowsServer)
                                {
                                    os = "2008 Server R2";
                                }
                                break;
                            case 2:
                                os = "Windows 8";
                                if (isWindowsServer)
                                {
                                    os = "2012 Server";
                                }
                                break;
                            case 3:
                                os = "Windows 8.1";
                                if (isWindowsServer)
                                {
                                    os = "2012 Server R2";
                                }
                                break;
                        }
                        break;
                    case 10:
                        os = "Windows 10";
                        break;
                }
            }

            return os;
        }
    }
}
