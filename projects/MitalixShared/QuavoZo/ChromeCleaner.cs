/*
 * Puts a disk-accounting step in front of directory and file deletion, and otherwise forwards
 * calls to an injected file system and an injected extension cleaner. The counted deletion
 * overloads first measure the bytes about to go. They add that figure to
 * DataCounters.overallDataCounters under the caller's DataEntry and update type, and only then
 * call the plain overload, which goes straight to IMitalixFileSystem. The extension methods pass
 * their lists unchanged to IExtensionCleaner and return its result.
 */
using System.Collections.Generic;
using SolleNor;
using LorlaTro;

namespace QuavoZo
{
    public class ChromeCleaner
    {
        private IMitalixFileSystem _fileSystem;
        private Extensions.IExtensionCleaner _extensionCleaner;

        public ChromeCleaner(IMitalixFileSystem fileSystem, Extensions.IExtensionCleaner extensionCleaner)
        {
            _fileSystem = fileSystem;
            _extensionCleaner = extensionCleaner;
        }

        public long GetDirectorySize(string directory)
        {
            return _fileSystem.GetDirectorySize(directory);
        }

        /// <summary>
        /// Size is added to the disk totals before deletion, whether or not the deletion then
        /// succeeds, so the totals record what was targeted rather than what was removed. A size of
        /// zero returns true without calling the file system delete, so the directory itself is
        /// left in place.
        /// </summary>
        public bool DeleteDirectory(string directory, bool recursive, DataEntry dataEntry, DataEntryUpdateType dataEntryType)
        {
            // get length of folder, in bytes, and update the data collector
            long totalSize = _fileSystem.GetDirectorySize(directory);
            DataCounters.overallDataCounters.UpdateDiskTotals(dataEntry, dataEntryType, totalSize);

            // if the total size is zero then return success
            if (totalSize == 0)
            {
                MitalixLogger.Log(LoggingLevel.INFO, $"Directory '{directory}' is empty. Nothing to cleanup.");
                return true;
            }
            MitalixLogger.Log(LoggingLevel.INFO, $"Directory '{directory}' size is '{totalSize}'. Deleting.");
            return DeleteDirectory(directory, recursive);
        }

        public bool DeleteDirectory(string directory, bool recursive) {

            return _fileSystem.DeleteDirectory(directory, recursive);
        }

        /// <summary>
        /// Sizes are summed per matching file, e.g. files of 100 and 250 bytes give 350, which is
        /// recorded before anything is deleted. If nothing matches, or every match is zero bytes
        /// long, the total is 0 and the method returns true without deleting, so empty matching
        /// files stay on disk.
        /// </summary>
        public bool DeleteFiles(string directory, string searchPattern, bool recursive, DataEntry dataEntry, DataEntryUpdateType dataEntryType)
        {
            // get size of folder, in bytes
            long totalSize = 0;
            foreach (string file in _fileSystem.GetFiles(directory, searchPattern, recursive))
            {
                totalSize += _fileSystem.GetFileSize(file);
            }

            DataCounters.overallDataCounters.UpdateDiskTotals(dataEntry, dataEntryType, totalSize);

            // if the total size is zero then return success
            if (totalSize == 0)
            {
                MitalixLogger.Log(LoggingLevel.INFO, $"Directory '{directory}' contains no files matching search pattern '{searchPattern}'. Nothing to cleanup.");
                return true;
            }

            return DeleteFiles(directory, searchPattern, recursive);
        }

        public bool DeleteFiles(string directory, string searchPattern, bool recursive)
        {
            return _fileSystem.DeleteFiles(directory, searchPattern, recursive);
        }
        
        public long GetFileSize(string file)
        {
            return _fileSystem.GetFileSize(file);
        }
        
        public List<string> GetFiles(string directory, string searchPattern, bool recursive)
        {
            return _fileSystem.GetFiles(directory, searchPattern, recursive);
        }

        public bool RemoveBlacklistedExtensions(List<string> blackListedExtensions)
        {
            return _extensionCleaner.RemoveBlackListedExtension(blackListedExtensions);
        }

        public bool RemoveNonWhitelistedExtensions(List<string> whiteListedExtensions)
        {
            return _extensionCleaner.RemoveNonWhiteListedExtension(whiteListedExtensions);
        }

        public bool RemoveAllExtensions()
        {
            return _extensionCleaner.RemoveAllExtensions();
        }

        public bool RemoveExtensionLocales(List<string> locales)
        {
            return _extensionCleaner.RemoveExtensionLocales(locales);
        }
    }
}
