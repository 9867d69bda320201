/*
 * Writes log lines to a text file chosen from a '|'-separated list of candidate paths, first
 * moving an oversized existing file to a .bak copy. Output goes through the WriteMessage delegate.
 * It points at NullWriter until the stream opens and at WriteFileMessage afterwards, so
 * OutputMessage can be called at any time. InternalOpenLogFile must run before messages reach the
 * file, and it writes a settings header directly, outside the shared queue. Dispose closes the
 * stream, resets the file's attributes and, when the ShredLog setting is on, overwrites the file's
 * contents.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SolleNor
{
    partial class FileLogger
    {
        const int FILE_ATTRIBUTE_HIDDEN = 0x02;
        /// <summary>
        /// Win32 attribute value that Dispose applies to clear other attributes such as hidden.
        /// </summary>
        const int FILE_ATTRIBUTE_NORMAL = 0x80;

        /// <summary>
        /// Holds the open log file; null before opening and after Dispose, and that null is how
        /// Dispose knows whether there is anything to close.
        /// </summary>
        protected FileStream _fileStream = null;

        /// <summary>
        /// Receives the encoded bytes of one message and returns 0 on success or an HRESULT.
        /// </summary>
        protected delegate int OutputMessageHandler(byte[] outString);
        protected OutputMessageHandler WriteMessage;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        protected static extern bool SetFileAttributes(string lpFileName, uint dwFileAttributes);

        /// <summary>
        /// Writes and flushes each message immediately, so the file stays current even if the
        /// process ends abruptly; any exception is turned into its HRESULT rather than thrown.
        /// </summary>
        protected int WriteFileMessage(byte[] outString)
        {
            try
            {
                _fileStream.Write(outString, 0, outString.Length);
                _fileStream.Flush();
            }
            catch (Exception e)
            {
                return Marshal.GetHRForException(e);
            }

            return 0;
        }


        /// <summary>
        /// Expects one or more '|'-separated file paths, which may contain environment variables.
        /// It picks the first entry whose folder exists, opens that file for appending and writes a
        /// header; it returns true only when that whole sequence completes.
        /// </summary>
        public bool InternalOpenLogFile(string LogFile)
        {
            string[] logFolders = LogFile.Split('|');              // a few locations to try
            string logFolder;
            string actualLocation = string.Empty;

            // The folder is the text before the last backslash; an entry with no backslash, or
            // only a leading one, is checked as it stands. Example: %TEMP%\app.log is tested by
            // checking whether the expanded %TEMP% exists. An exception on one entry only moves
            // the loop on to the next.
            foreach (string folderEntry in logFolders)              // loop until we find a folder that exists
            {
                try
                {
                    logFolder = Environment.ExpandEnvironmentVariables(folderEntry);
                    int filePos = logFolder.LastIndexOf("\\");
                    if (filePos > 0)
                    {
                        logFolder = logFolder.Substring(0, filePos);
                    }

                    if (System.IO.Directory.Exists(logFolder))
                    {
                        actualLocation = Environment.ExpandEnvironmentVariables(folderEntry);
                        break;
                    }
                }
                catch
                {
                }
            }

            // If no entry matched, LogFile is empty here. File.Exists returns false and the
            // FileStream constructor throws on the empty path, so control reaches the catch block
            // and the method returns false.
            LogFile = actualLocation;

            if (LogFile == null)
                return false;

            // Until the stream is open, messages are dropped instead of being written to a stream
            // that does not exist.
            WriteMessage = new OutputMessageHandler(NullWriter);

            string LogFileBak = LogFile + ".bak";
            long fileLength = 0;

            try
            {
                if (File.Exists(LogFile))
                {
                    fileLength = new System.IO.FileInfo(LogFile).Length;
                    // Rolls over when the existing file exceeds 3968 bytes: the previous .bak is
                    // deleted and the current file becomes the new .bak. Example: a 5000-byte file
                    // is moved aside and logging starts in an empty file, while a 3968-byte file
                    // is appended to.
                    if (fileLength > 3968)
                    {
                        File.Delete(LogFileBak);
                        File.Move(LogFile, LogFileBak);
                    }
                }

                // Append creates the file when it is absent, which includes the case right after a
                // rollover.
                _fileStream = new FileStream(LogFile, FileMode.Append);

                // From this point every InternalLog call writes straight into the file.
                WriteMessage = new OutputMessageHandler(WriteFileMessage);

                // The banner marks where queued lines may start arriving encrypted; the banner and
                // this header are plain text because they do not pass through the encrypting
                // queue.
                if (EncryptLogging)
                {
                    this.InternalLog(LoggingLevel.INFO, "==========================  Encryption Starts  ==================================");
                    this.InternalLog(LoggingLevel.INFO, "");
                }
                this.InternalLog(LoggingLevel.INFO, "Log File Settings");
                this.InternalLog(LoggingLevel.INFO, "==========================================");
                this.InternalLog(LoggingLevel.INFO, " Log File: " + LogFile);
                this.InternalLog(LoggingLevel.INFO, " Log Folders List:" + Properties.Settings.Default.LogFileLocations);
                if (fileLength > 3968)
                {
                    this.InternalLog(LoggingLevel.INFO, " Log File restarted as was bigger than 3K");
                }
                else
                {
                    this.InternalLog(LoggingLevel.INFO, " Log File appended to");
                }
                this.InternalLog(LoggingLevel.INFO, "------------------------------------------");
                this.InternalLog(LoggingLevel.INFO, "");

                // Records each candidate and whether its folder exists, using the same folder
                // extraction as the selection loop above.
                foreach (string folderEntry in logFolders)
                {
                    try
                    {
                        logFolder = Environment.ExpandEnvironmentVariables(folderEntry);
                        int filePos = logFolder.LastIndexOf("\\");
                        if (filePos > 0)
                        {
                            logFolder = logFolder.Substring(0, filePos);
                        }

                        if (System.IO.Directory.Exists(logFolder))
                        {
                            this.InternalLog(LoggingLevel.INFO, string.Format(" checked: {0} ({1})", Environment.ExpandEnvironmentVariables(folderEntry), "exists"));
                        }
                        else
                        {
                            this.InternalLog(LoggingLevel.INFO, string.Format(" checked: {0} ({1})", Environment.ExpandEnvironmentVariables(folderEntry), "doesn'texist"));
                        }
                    }
                    catch
                    {
                        this.InternalLog(LoggingLevel.INFO, string.Format(" checked: {0} ({1})", Environment.ExpandEnvironmentVariables(folderEntry), "doesn'texist"));
                    }
                }

                this.InternalLog(LoggingLevel.INFO, string.Format(" Hidden Files: {0}", Environment.ExpandEnvironmentVariables("%SYSTEMROOT%")));

                this.InternalLog(LoggingLevel.INFO, "------------------------------------------");

                return true;
            }
            catch (Exception e)
            {
                // Falls back to NullWriter so that later OutputMessage calls write nothing; the
                // console line is the visible report of the failure.
                WriteMessage = new OutputMessageHandler(NullWriter);
                Console.WriteLine(string.Format("Couldn't open or write file: {0} due to {1}", LogFile, e.Message));
                this.InternalLog(LoggingLevel.INFO, string.Format("Couldn't open or write file: {0} due to {1}", LogFile, e.Message));
                this.InternalLog(LoggingLevel.INFO, string.Format("Checked the following locations:"));
                foreach (string folderEntry in logFolders)
                {
                    logFolder = Environment.ExpandEnvironmentVariables(folderEntry);
                    int filePos = logFolder.LastIndexOf("\\");
                    if (filePos > 0)
                    {
                        logFolder = logFolder.Substring(0, filePos);
                    }
                    
                    if (System.IO.Directory.Exists(logFolder))
                    {
                        this.InternalLog(LoggingLevel.INFO, string.Format(" {0} ({1})", Environment.ExpandEnvironmentVariables(folderEntry), "exists"));
                    }
                    else
                    {
                        this.InternalLog(LoggingLevel.INFO, string.Format(" {0} ({1})", Environment.ExpandEnvironmentVariables(folderEntry), "doesn'texist"));
                    }
                }
            }

            return false;
        }

        /// <summary>Destroys the log file.</summary>
        /// <param name="filename">The filename.</param>
        private void ShredFilePointedBy(object filename)
        {
            const int ONE_MB = 1048576;

            int fileNameLength;

            try
            {
                // The cast throws for anything other than a string, and the catch below logs that.
                string actualFileName = (string)filename;

                // OpenOrCreate keeps the existing bytes and length, and writing starts at offset
                // 0, so the loop below replaces the content in place without truncating it.
                // WriteThrough pushes each write past the OS cache.
                using (FileStream fsFileToShred = new FileStream(actualFileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write, ONE_MB, FileOptions.WriteThrough))
                {

                    using (BinaryWriter bwFileToShred = new BinaryWriter(fsFileToShred))
                    {
                        fileNameLength = actualFileName.Length;
                        // The overwrite pattern is the file name's characters, one byte each;
                        // Convert.ToByte throws for a character above 255, which ends shredding in
                        // the catch.
                        byte[] bytesToCorrupt = new byte[fileNameLength];

                        for (int nFileNameChar = 0; nFileNameChar < fileNameLength; ++nFileNameChar)
                        {
                            bytesToCorrupt[nFileNameChar] = Convert.ToByte(actualFileName[nFileNameChar]);
                        }

                        // Overwrites exactly the current length in chunks the size of the name,
                        // with the last chunk shortened. Example: a 20-character name over a
                        // 50-byte file writes 20, 20 and 10 bytes, and the length stays 50.
                        long lBytesToCorrupt = fsFileToShred.Length;

                        while (lBytesToCorrupt > 0)
                        {
                            bwFileToShred.Write(bytesToCorrupt, 0, (fileNameLength > lBytesToCorrupt) ? (int)lBytesToCorrupt : fileNameLength);

                            fsFileToShred.Flush();

                            lBytesToCorrupt -= fileNameLength;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                this.InternalLog(LoggingLevel.INFO, string.Format("Shredding log file failed {0}", e.Message));
            }
        }

        public override void Dispose()
        {
            if (_fileStream != null)
            {
                // The name has to be read before the stream is released. The stream must also be
                // closed before the attributes change or the file is reopened for shredding,
                // because Append mode shares the file only for reading.
                string LogFile = _fileStream.Name;
                _fileStream.Close();
                _fileStream.Dispose();
                _fileStream = null;

                if (File.Exists(LogFile))
                {
                    // Clears attributes such as hidden or read-only before the optional shredding
                    // step.
                    SetFileAttributes(LogFile, FILE_ATTRIBUTE_NORMAL);
                    if (Properties.Settings.Default.ShredLog)
                    {
                        ShredFilePointedBy(LogFile);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the shared line format but writes synchronously to this file only, skipping the
        /// queue, the level filter and encryption.
        /// </summary>
        private void InternalLog(LoggingLevel level, string message)
        {
            OutputMessage(MitalixLogger.MitalixFormatOutput(DateTime.Now, System.Threading.Thread.CurrentThread.ManagedThreadId, level, message));
        }

        /// <summary>
        /// Stands in for WriteMessage while no file is open; it accepts the bytes and drops them.
        /// </summary>
        protected int NullWriter(byte[] outString)
        {
            return 0;
        }

        public override void OutputMessage(string message)
        {
            // ASCII encoding turns any character outside 0-127 into '?', and each line ends with a
            // bare line feed.
            byte[] messageData = System.Text.Encoding.ASCII.GetBytes(message + "\n");
            int resultCode = WriteMessage(messageData);
        }
    }
}
