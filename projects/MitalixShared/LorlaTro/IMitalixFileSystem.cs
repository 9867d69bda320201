namespace LorlaTro
{
    using System.Collections.Generic;
    using System.Text;

    public interface IMitalixFileSystem
    {
        /// <summary>
        /// Recursively deletes Directory
        /// </summary>
        /// <returns>true if successful</returns>
        bool DeleteDirectory(string directory, bool recursive);

        /// <summary>
        /// Deletes File
        /// </summary>
        /// <param name="file">Name of file</param>
        /// <returns>true if successful</returns>
        bool DeleteFile(string file);

        /// <summary>
        /// Deletes files that match a file pattern in a directory
        /// </summary>
        /// <param name="directory">Directory to get files from</param>
        /// <param name="searchPattern">File pattern</param>
        /// <param name="recursive">Perform recursive</param>
        /// <returns>true if successful</returns>
        bool DeleteFiles(string directory, string searchPattern, bool recursive);

        /// <summary>
        /// Create file list of files that match a pattern in a folder
        /// </summary>
        /// <param name="directory">Diectory to search for file pattern match</param>
        /// <param name="searchPattern">File pattern to search</param>
        /// <param name="recursive">Perform search recursively</param>
        /// <returns>File names</returns>
        List<string> GetFiles(string directory, string searchPattern, bool recursive);

        /// <summary>
        /// Get file size
        /// </summary>
        /// <param name="file">File to get size</param>
        /// <returns>Size of the file</returns>
        long GetFileSize(string file);

        /// <summary>
        /// Get the size of all files in a directory
        /// </summary>
        /// <param name="directory">Directory to get size of</param>
        /// <returns>Size of all files</returns>
        long GetDirectorySize(string directory);

        /// <summary>
        /// Copies all files in source directory that match a search pattern to destination directory
        /// </summary>
        /// <param name="source">Source directory to copy from</param>
        /// <param name="destination">Destination directory to copy files to</param>
        /// <param name="searchPattern">Search pattern to match</param>
        /// <param name="recursive">Search recursively for folders to  files to copy</param>
        /// <returns>true if successful</returns>
        bool CopyFilesMatchSearchPattern(string source, string destination, string searchPattern, bool recursive);

        /// <summary>
        /// Determines if directory exists
        /// </summary>
        /// <param name="directory">Directory to determin if exists</param>
        /// <returns>true if directory exists</returns>
        bool DirectoryExists(string directory);

        /// <summary>
        /// Creates directory 
        /// </summary>
        /// <param name="directory">Directory to create</param>
        /// <returns>true if directory creation is successful</returns>
        bool CreateDirectory(string directory);

        /// <summary>
        /// Writes content to file.  Overwrites everything in file.
        /// </summary>
        /// <param name="file">File name to write to</param>
        /// <param name="content">Contents to write</param>
        /// <returns>True if successful</returns>
        bool WriteToFile(string file, string[] content);

        /// <summary>
        /// Read all the lines of the file
        /// </summary>
        /// <param name="file">File to read</param>
        /// <returns>Array of lines</returns>
        string[] ReadFile(string file);

        /// <summary>
        /// Read the all text of a file
        /// </summary>
        /// <param name="file">File to read</param>
        /// <param name="encode">File Encoding</param>
        /// <returns>All text in file</returns>
        string ReadFileComplete(string file, Encoding encode);

        /// <summary>
        /// Creates a single path from a list of paths
        /// </summary>
        /// <param name="paths">List of paths that will be combine</param>
        /// <returns>Single path</returns>
        string CombinePaths(List<string> paths);
        
        /// <summary>
        /// Determines if file exists
        /// </summary>
        /// <param name="file">File to determin if exists</param>
        /// <returns>true if file exists</returns>
        bool FileExists(string file);

        bool CreateSubdirectoryWithMasterACLWithPackage(string masterDirectory, string subDirectoryofMaster, string packageSID);

        bool CopyFileToNewName(string source, string destination, string sourceName, string destinationName);
    }
}
