using System;
using System.IO.Abstractions;
using SolleNor;

namespace LorlaTro
{
    /// <summary>
    /// File sizes through MitalixFileSystem, and the run's file deletion limit.
    /// </summary>
    public class FileManager : IDisposable
    {
        private static int deletionLimit = -1;
        private static string deletionLimitPath;
        private static int filesDeleted;

        private readonly MitalixFileSystem _fileSystem = new MitalixFileSystem(new FileSystem());

        /// <summary>
        /// How many files one run may delete (-1: no limit), from the policy for the given database.
        /// </summary>
        public static void SetDeletionLimit(int limit, string path)
        {
            lock (typeof(FileManager))
            {
                deletionLimit = limit;
                deletionLimitPath = path;
                filesDeleted = 0;
            }
        }

        /// <summary>
        /// Deletes a file unless the run has deleted as many files as its limit allows.
        /// </summary>
        public static bool DeleteFileWithinLimit(string file)
        {
            lock (typeof(FileManager))
            {
                if (deletionLimit >= 0 && filesDeleted >= deletionLimit)
                {
                    MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("File deletion limit {0} reached ({1}): {2} kept", deletionLimit, deletionLimitPath, file));
                    return false;
                }

                filesDeleted++;
            }

            using (var fileManager = new FileManager())
            {
                return fileManager._fileSystem.DeleteFile(file);
            }
        }

        public static long GetFileSize(string file)
        {
            using (var fileManager = new FileManager())
            {
                return fileManager._fileSystem.GetFileSize(file);
            }
        }

        public long GetDirectorySize(string directory)
        {
            return _fileSystem.GetDirectorySize(directory);
        }

        public void Dispose()
        {
        }
    }
}
