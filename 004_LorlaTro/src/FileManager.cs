using System;
using System.IO.Abstractions;

namespace LorlaTro
{
    /// <summary>
    /// File sizes through MitalixFileSystem, and the run's file deletion limit.
    /// </summary>
    public class FileManager : IDisposable
    {
        private static int deletionLimit = -1;
        private static string deletionLimitPath;

        private readonly MitalixFileSystem _fileSystem = new MitalixFileSystem(new FileSystem());

        /// <summary>
        /// How many files one run may delete (-1: no limit), from the policy for the given database.
        /// </summary>
        public static void SetDeletionLimit(int limit, string path)
        {
            deletionLimit = limit;
            deletionLimitPath = path;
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
