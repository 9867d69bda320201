/*
 * Declares the file and directory operations that callers use through an interface instead of
 * touching the disk directly. Most operations return a bool for success. Sizes come back as long,
 * and listings and reads come back as lists, arrays or strings.
 */
using System.Collections.Generic;
using System.Text;

namespace LorlaTro
{
    public interface IMitalixFileSystem
    {
        // Managing Directories
        bool CreateDirectory(string directory);
        bool DeleteDirectory(string directory, bool recursive);
        bool DirectoryExists(string directory);
        long GetDirectorySize(string directory);
        /// <summary>
        /// Takes the master directory, the subdirectory name and a package SID, all as strings.
        /// </summary>
        bool CreateSubdirectoryWithMasterACLWithPackage(string masterDirectory, string subDirectoryofMaster, string packageSID);
        // Managing Files
        bool CopyFileToNewName(string source, string destination, string sourceName, string destinationName);
        bool CopyFilesMatchSearchPattern(string source, string destination, string searchPattern, bool recursive);
        bool DeleteFiles(string directory, string searchPattern, bool recursive);
        bool DeleteFile(string file);
        bool FileExists(string file);
        List<string> GetFiles(string directory, string searchPattern, bool recursive);
        long GetFileSize(string file);
        // Reading / Writing Files
        string[] ReadFile(string file);
        /// <summary>
        /// Unlike ReadFile, which returns lines as an array, returns one string decoded with the
        /// given encoding.
        /// </summary>
        string ReadFileComplete(string file, Encoding encode);
        bool WriteToFile(string file, string[] content);
        // Path Helpers
        string CombinePaths(List<string> paths);
    }
}
