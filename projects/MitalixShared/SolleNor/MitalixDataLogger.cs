using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SolleNor
{
    public class MitalixDataLogger :IDisposable
    {
        protected Thread _logProcessingThread;
        protected bool _logProcessingCompleted = false;
        private StreamWriter _dataFile;

        protected ConcurrentQueue<string> _loggingItems = new ConcurrentQueue<string>();
        private AutoResetEvent _processEntries = new AutoResetEvent(false);

        protected RSACryptoServiceProvider rsaProvider;
        protected bool _encryptLogging = true;
        protected string _lockString = "";


        private int _versionNumber;
        private BrowserType _browser;
        private DataCollectionType _dataType;

        private string _machinename = "";
        private string _userDomainName = "";
        private string _userName = "";

        private string _loglineHeader = "";
        private bool statsData = false;

        private bool _headersRequired = true;

        public MitalixDataLogger(BrowserType browser, DataCollectionType dataType, string folderName, string dataLogName, bool encryptLogging, string logonTime, int versionNumber, bool anonData, string sessionGuid, bool headersRequired)
        {

            _logProcessingThread = new Thread(ProcessLogs);
            _logProcessingThread.Start();

            _encryptLogging = encryptLogging;
            _headersRequired = headersRequired;
            _versionNumber = versionNumber;
            if (!anonData)
            {
                _userName = Environment.UserName;
                _machinename = Environment.MachineName;
                _userDomainName = Environment.UserDomainName;
            }
            _browser = browser;
            _dataType = dataType;

            if (string.IsNullOrEmpty(logonTime))
            {
                logonTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            }

            if (_headersRequired)
            {
                _loglineHeader = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}",
                _versionNumber,
                _dataType,
                _browser,
                logonTime,
                _userName,
                _userDomainName,
                _machinename);
            }
            else
            {
                _loglineHeader = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}",
                sessionGuid,
                _versionNumber,
                _dataType,
                _browser,
                logonTime,
                _userName,
                _userDomainName,
                _machinename);
            }

            string fileName = string.Format("{0}_{1}_{2}.txt", _encryptLogging ? "E" : "N", dataLogName, sessionGuid);
            bool fileOpen = MakeDataFile(folderName, fileName);
            if (fileOpen && _headersRequired)
            {
                _dataFile.WriteLine(" === Opened file ===================================================================");
                switch (_dataType)
                {
                    case DataCollectionType.Cookie:
                        _dataFile.WriteLine("Version|Data Type|Browser|Time Stamp|User|Domain|Machine|Action|Base URL|Processed URL|Type|Secured|Last Accessed Date|Modified Date|Expiry Date");
                        break;
                    case DataCollectionType.History:
                        _dataFile.WriteLine("Version|Data Type|Browser|Time Stamp|User|Domain|Machine|Action|Base URL|Processed URL|Secured|Last Accessed Date|Modified Date|Expiry Date");
                        break;

                }
            }
        }

        /// <summary>
        /// Use for initiate for run statistics logging.
        /// </summary>
        public MitalixDataLogger(string folderName, bool encryptLogging, string logonTime, int versionNumber, bool anonData, string sessionGuid, bool headersRequired)
        {

            _logProcessingThread = new Thread(ProcessLogs);
            _logProcessingThread.Start();

            _encryptLogging = encryptLogging;
            _headersRequired = headersRequired;

            statsData = true;

            _versionNumber = versionNumber;
            if (!anonData)
            {
                _userName = Environment.UserName;
                _userDomainName = Environment.UserDomainName;
                _machinename = Environment.MachineName;
            }


            if (string.IsNullOrEmpty(logonTime))
            {
                logonTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            }

            _loglineHeader = string.Format("{0}|{1}|{2}|{3}|{4}|{5}",
                _versionNumber,
                logonTime,
                _userName,
                _userDomainName,
                _machinename,
                sessionGuid);

            string fileName = string.Format("{0}_{1}_{2}.txt", _encryptLogging ? "E" : "N", "Stats", sessionGuid);
            bool fileOpen = MakeDataFile(folderName, fileName);
            if ( fileOpen && _headersRequired)
            {
                _dataFile.WriteLine(" === Opened file ===================================================================");
                _dataFile.WriteLine("Version|TimeStamp|User|Domain|Machine|RunGUID");
            }
        }

        /// <summary>
        /// closes down the file connection and associated ojects
        /// </summary>
        public void Dispose()
        {

            _logProcessingCompleted = true;
            _processEntries.Set(); // trigger the end of the log processing thread
            if (_logProcessingThread != null)
            {
                _logProcessingThread.Join(); // just to make sure it ended
            }
            if (_dataFile != null)
            {
                if (_headersRequired)
                {
                    _dataFile.WriteLine(string.Format(" === Closing file ==== {0}", DateTime.Now.ToString()));
                }
                _dataFile.Close();
            }
        }

        /// <summary>
        /// Create the FileStream to be user for the file output
        /// </summary>
        /// <returns>returns true if the file steam is open</returns>
        public bool MakeDataFile(string folderName, string fileName)
        {
            bool fileOpen = false;
            try
            {
                // check if the folder exists
                if (!Directory.Exists(folderName))
                {
                    Directory.CreateDirectory(folderName);
                }

                // open and close the file to make sure it can be created
                using (FileStream fsOverwrite = File.Open(Path.Combine(folderName, fileName), FileMode.OpenOrCreate, FileAccess.Write))
                {
                    fsOverwrite.Close();
                }

                _dataFile = new StreamWriter(Path.Combine(folderName, fileName), true);

                fileOpen = true;
            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.CRITICAL, e, string.Format("Failed to create data logging file {0}-{1}",folderName, fileName));
            }

            return fileOpen;
        }

        /// <summary>
        /// process the log messages into the file, triggered by an autoreset event being fired when an item is added to the log queue
        /// </summary>
        protected void ProcessLogs()
        {

            while (! _logProcessingCompleted)
            {
                _processEntries.WaitOne(); // this processing occurring in a seperate thread so backgrounds until new log items are added

                string logLine;
                while (_loggingItems.TryDequeue(out logLine))
                {
                    string encryptedLine = string.Format("{0}|{1}", _loglineHeader, logLine);

                    foreach (string encryptedBit in EncryptMessage(encryptedLine))
                    {
                        if (_dataFile != null)
                        {
                            _dataFile.WriteLine(encryptedBit);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Encrypt the log line using RSA, due to limitation will split line is encrypted sections and return a string array
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public string[] EncryptMessage(string message)
        {
            List<string> _encryptedBits = new List<string>();
            _encryptedBits.Add(message);
            if (_encryptLogging)
            {
                // make sure RSA object is not null
                if (rsaProvider == null)
                {
                    lock (_lockString)
                    {
                        if (rsaProvider == null) // second check incase another thread created the object whilst we were waiting for the lock
                        {
                            try
                            {
                                rsaProvider = new RSACryptoServiceProvider();
                                rsaProvider.FromXmlString("<RSAKeyValue><Modulus>uP+1pE5rQ6MXU9Ie7aiwv5S0MEnB0m8qkIO9m8ZqAF1JeDHXcaRDPqNjZSCUQ4QRjKh9cwBktd0V2VOo5Nar+6X5dNxHAiow8YmbZWrpn2XdvWHsmo0Ff6tMyfPDtJQ8T0Yn/7ud04keGj9svOuY11ZDwTnwy8B0AvhqoAswaMs=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                            }
                            catch (Exception e)
                            {
                                rsaProvider = null;
                                _encryptedBits[0] = string.Format("Encrypting Failure: {0}", e.Message);
                            }
                        }
                    }
                }

                lock (_lockString)
                {
                    _encryptedBits = new List<string>();
                    for (int i = 0; i < message.Length; i += 80)
                    {
                        byte[] asciiString = System.Text.Encoding.ASCII.GetBytes(message.Substring(i, (i + 80 < message.Length ? 80 : message.Length - i)));
                        byte[] encryptedString = rsaProvider.Encrypt(asciiString, false);
                        string encryptedLine = "";
                        foreach (byte lineElement in encryptedString)
                        {
                            encryptedLine = String.Format("{0}{1,2:00} ", encryptedLine, lineElement);
                        }
                        _encryptedBits.Add(encryptedLine);
                    }

                    _encryptedBits.Add(";");
                }

            }

            return _encryptedBits.ToArray();
        }


        /// <summary>
        /// adds the items to the logging queue which the trigger the output for logging
        /// </summary>
        public void LogData(DataEntryUpdateType dataEntryType, string URL, DateTime accessedDate, DateTime modifiedDate, DateTime expiredDate, string cookieType = "")
        {
            if (statsData)
            {
                throw new Exception("Cannot log stats data to the main data logger, please use the correct function");
            }

            string lowerCaseURL = URL;
            string username = lowerCaseURL.Split('/')[0];
            if (username.Contains("@"))
            {
                lowerCaseURL = lowerCaseURL.Substring(username.IndexOf("@") + 1);
            }

            string startEntry = lowerCaseURL.ToLower();
            bool secured = false;
            if (startEntry.StartsWith("https://"))
            {
                lowerCaseURL = lowerCaseURL.Substring(8);
                secured = true;
            }
            else if (startEntry.StartsWith("http://"))
            {
                lowerCaseURL = lowerCaseURL.Substring(7);
            }
            else if (startEntry.StartsWith(":host:"))
            {
                lowerCaseURL = lowerCaseURL.Substring(6).TrimStart(' ');
            }
            else if (startEntry.StartsWith("res:"))
            {
                return;
            }
            else if (startEntry.StartsWith("javascript"))
            {
                return;
            }

            lowerCaseURL = lowerCaseURL.TrimEnd('/');

            string baseURL = lowerCaseURL.Split('/')[0];

            switch (_dataType)
            {
                case DataCollectionType.Cookie:
                    _loggingItems.Enqueue(string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}",
                        dataEntryType.ToString(),
                        baseURL.Replace("|", "<bar>"),
                        lowerCaseURL.Replace("|", "<bar>"),
                        cookieType.Replace("|", "<bar>"),
                        secured.ToString(),
                        accessedDate.ToString("dd/MM/yyyy HH:mm:ss"),
                        modifiedDate.ToString("dd/MM/yyyy HH:mm:ss"),
                        expiredDate.ToString("dd/MM/yyyy HH:mm:ss")));
                    break;
                case DataCollectionType.History:
                    _loggingItems.Enqueue(string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}",
                        dataEntryType.ToString(),
                        baseURL.Replace("|", "<bar>"),
                        lowerCaseURL.Replace("|", "<bar>"),
                        secured.ToString(),
                        accessedDate.ToString("dd/MM/yyyy HH:mm:ss"),
                        modifiedDate.ToString("dd/MM/yyyy HH:mm:ss"),
                        expiredDate.ToString("dd/MM/yyyy HH:mm:ss")));
                    break;
            }
            _processEntries.Set();
        }
    }
    public class MitalixDataLoggerBase : IDisposable
    {
        private StreamWriter _dataFile;

        protected RSACryptoServiceProvider rsaProvider;
        protected bool _encryptLogging = true;
        protected string _lockString = "";


        private int _versionNumber;

        private string _machinename = "";
        private string _userDomainName = "";
        private string _userName = "";

        private string _loglineHeader = "";

        private bool _headersRequired = true;

        public MitalixDataLoggerBase(DbType dbType, string folderName, string dataLogName, bool encryptLogging, string logonTime, int versionNumber, bool anonData, string sessionGuid, bool headersRequired)
        {
            MitalixDataLoggerSetup(dbType.ToString(), folderName, dataLogName, encryptLogging, logonTime, versionNumber, anonData, sessionGuid, headersRequired);
        }

        public MitalixDataLoggerBase(BrowserType browser, string folderName, string dataLogName, bool encryptLogging, string logonTime, int versionNumber, bool anonData, string sessionGuid, bool headersRequired)
        {
            MitalixDataLoggerSetup(browser.ToString(), folderName, dataLogName, encryptLogging, logonTime, versionNumber, anonData, sessionGuid, headersRequired);
        }

        public void MitalixDataLoggerSetup(string dataClass, string folderName, string dataLogName, bool encryptLogging, string logonTime, int versionNumber, bool anonData, string sessionGuid, bool headersRequired)
        {

            _encryptLogging = encryptLogging;
            _headersRequired = headersRequired;
            _versionNumber = versionNumber;
            if (!anonData)
            {
                _userName = Environment.UserName;
                _machinename = Environment.MachineName;
                _userDomainName = Environment.UserDomainName;
            }

            if (string.IsNullOrEmpty(logonTime))
            {
                logonTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            }

            _loglineHeader = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|",
            sessionGuid,
            _versionNumber,
            dataClass,
            logonTime,
            _userName,
            _userDomainName,
            _machinename);

            string fileName = string.Format("{0}_{1}_{2}.txt", _encryptLogging ? "E" : "N", dataLogName, sessionGuid);
            bool fileOpen = MakeDataFile(folderName, fileName);
            if (fileOpen && _headersRequired)
            {
                _dataFile.WriteLine(" === Opened file ===================================================================");
            }
        }

        /// <summary>
        /// closes down the file connection and associated ojects
        /// </summary>
        public void Dispose()
        {
            if (_dataFile != null)
            {
                if (_headersRequired)
                {
                    _dataFile.WriteLine(string.Format(" === Closing file ==== {0}", DateTime.Now.ToString()));
                }
                _dataFile.Close();
            }
        }

        /// <summary>
        /// Create the FileStream to be user for the file output
        /// </summary>
        /// <returns>returns true if the file steam is open</returns>
        public bool MakeDataFile(string folderName, string fileName)
        {
            bool fileOpen = false;
            bool firstRun = false;
            do
            {
                try
                {
                    // check if the folder exists
                    if (!Directory.Exists(folderName))
                    {
                        Directory.CreateDirectory(folderName);
                    }

                    // open the file in append mode to make sure it can be created
                    using (FileStream fsOverwrite = File.Open(Path.Combine(folderName, fileName), FileMode.Append, FileAccess.Write))
                    {
                        fsOverwrite.Close();
                    }

                    _dataFile = new StreamWriter(Path.Combine(folderName, fileName),true);

                    fileOpen = true;
                }
                catch (Exception e)
                {
                    if (firstRun)
                    {
                        MitalixLogger.Log(LoggingLevel.CRITICAL, e, string.Format("Failed to create azure data logging file {0}-{1}",folderName, fileName));
                    }
                    else
                    {
                        MitalixLogger.Log(LoggingLevel.INFO, string.Format("First failure to create azure data logging file {0}-{1}", folderName, fileName));
                        Thread.Sleep(100);
                    }

                    firstRun = !firstRun;
                }
            } while (!fileOpen & firstRun);

            return fileOpen;
        }

        /// <summary>
        /// Encrypt the log line using RSA, due to limitation will split line is encrypted sections and return a string array
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public string[] EncryptMessage(string message)
        {
            List<string> _encryptedBits = new List<string>();
            _encryptedBits.Add(message);
            if (_encryptLogging)
            {
                // make sure RSA object is not null
                if (rsaProvider == null)
                {
                    lock (_lockString)
                    {
                        if (rsaProvider == null) // second check incase another thread created the object whilst we were waiting for the lock
                        {
                            try
                            {
                                rsaProvider = new RSACryptoServiceProvider();
                                rsaProvider.FromXmlString("<RSAKeyValue><Modulus>uP+1pE5rQ6MXU9Ie7aiwv5S0MEnB0m8qkIO9m8ZqAF1JeDHXcaRDPqNjZSCUQ4QRjKh9cwBktd0V2VOo5Nar+6X5dNxHAiow8YmbZWrpn2XdvWHsmo0Ff6tMyfPDtJQ8T0Yn/7ud04keGj9svOuY11ZDwTnwy8B0AvhqoAswaMs=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                            }
                            catch (Exception e)
                            {
                                rsaProvider = null;
                                _encryptedBits[0] = string.Format("Encrypting Failure: {0}", e.Message);
                            }
                        }
                    }
                }

                lock (_lockString)
                {
                    _encryptedBits = new List<string>();
                    for (int i = 0; i < message.Length; i += 80)
                    {
                        byte[] asciiString = System.Text.Encoding.ASCII.GetBytes(message.Substring(i, (i + 80 < message.Length ? 80 : message.Length - i)));
                        byte[] encryptedString = rsaProvider.Encrypt(asciiString, false);
                        string encryptedLine = "";
                        foreach (byte lineElement in encryptedString)
                        {
                            encryptedLine = String.Format("{0}{1,2:00} ", encryptedLine, lineElement);
                        }
                        _encryptedBits.Add(encryptedLine);
                    }

                    _encryptedBits.Add(";");
                }
            }

            return _encryptedBits.ToArray();
        }


        /// <summary>
        /// writes the data items as a single line to the output file
        /// </summary>
        /// <param name="dataList"></param>
        public void LogData(string[] dataList)
        {
            StringBuilder line = new StringBuilder();
            line.Append(_loglineHeader);
            foreach (string dataElement in dataList)
            {
                line.Append(string.Format("{0}|", dataElement));
            }
            string encryptCompleteLine = line.ToString();
            encryptCompleteLine = encryptCompleteLine.Substring(0, encryptCompleteLine.Length - 1);
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Azure Export line {0}", encryptCompleteLine));
            if (_encryptLogging)
            {
                foreach (string encryptedBit in EncryptMessage(encryptCompleteLine))
                {
                    _dataFile.WriteLine(encryptedBit);
                }
            }
            else 
            {
                _dataFile.WriteLine(encryptCompleteLine);
            }
        }

        public static void LogDBCounters(DbType dbType, string collectionFolder, string logonTime, string sessionGuid)
        {
            using (MitalixDataLoggerBase azureCounters = new MitalixDataLoggerBase(dbType, collectionFolder, "Database_Stats", false, logonTime, 1, false, sessionGuid, false))
            {
                azureCounters.LogData(new string[] { DataCounters.overallDataCounters.compressionInfo[dbType].before.ToString(),
                    DataCounters.overallDataCounters.compressionInfo[dbType].after.ToString()});
            }
        }

        /// <summary>
        /// Export counter data for the browser
        /// </summary>
        /// <param name="browser"></param>
        /// <param name="historyEntryType"></param>
        /// <param name="cookieEntryType"></param>
        /// <param name="profileType"></param>
        /// <param name="collectionFolder"></param>
        public static void LogBrowserCounters(BrowserType browser, DataEntry historyEntryType, DataEntry cookieEntryType, DataEntry profileType, long userProfileSize, string collectionFolder, string logonTime, string sessionGuid)
        {
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Generating browser azure export entry for {0}", browser.ToString()));
            using (MitalixDataLoggerBase azureCounters = new MitalixDataLoggerBase(browser, collectionFolder, "Browser_Stats", false, logonTime, 1, false, sessionGuid, false))
            {
                azureCounters.LogData(new string[]{
                    (DataCounters.overallDataCounters.CounterInformation[cookieEntryType].totalEntries - DataCounters.overallDataCounters.CounterInformation[cookieEntryType].orphanedOnDiskEntries).ToString(),
                    DataCounters.overallDataCounters.CounterInformation[cookieEntryType].remainingEntries.ToString(),
                    DataCounters.overallDataCounters.CounterInformation[cookieEntryType].removedEntries.ToString(),
                    DataCounters.overallDataCounters.CounterInformation[cookieEntryType].expiredEntries.ToString(),
                    DataCounters.overallDataCounters.CounterInformation[cookieEntryType].orphanedInDBEntries.ToString(),
                    (DataCounters.overallDataCounters.CounterInformation[cookieEntryType].FileTotalEntries - DataCounters.overallDataCounters.CounterInformation[cookieEntryType].FileOrphanedOnDiskEntries).ToString(),
                    DataCounters.overallDataCounters.CounterInformation[cookieEntryType].FileRemainingEntries.ToString(),
                    (DataCounters.overallDataCounters.CounterInformation[cookieEntryType].FileRemovedEntries + DataCounters.overallDataCounters.CounterInformation[cookieEntryType].FileExpiredEntries).ToString(),
                    DataCounters.overallDataCounters.CounterInformation[cookieEntryType].FileOrphanedOnDiskEntries.ToString(),
                    (DataCounters.overallDataCounters.CounterInformation[historyEntryType].totalEntries - DataCounters.overallDataCounters.CounterInformation[historyEntryType].orphanedOnDiskEntries).ToString(),
                    DataCounters.overallDataCounters.CounterInformation[historyEntryType].remainingEntries.ToString(),
                    DataCounters.overallDataCounters.CounterInformation[historyEntryType].removedEntries.ToString(),
                    DataCounters.overallDataCounters.CounterInformation[profileType].DiskSpaceRemaining.ToString(),
                    DataCounters.overallDataCounters.CounterInformation[profileType].DiskSpaceRemoved.ToString(),
                    userProfileSize.ToString()
                });
            }
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Generating browser azure export entry for {0} ... completed", browser.ToString()));
        }
    }
}
