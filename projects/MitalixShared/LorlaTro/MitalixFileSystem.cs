/*
 * Wraps an injected System.IO.Abstractions file system with operations that expand environment
 * variables in each path, log what they do through MitalixLogger, and turn most exceptions into
 * false, zero or empty results instead of throwing. Most methods follow one pattern: expand the
 * path, check existence, act inside a try, and for deletes check existence again afterwards to
 * confirm the result. DeleteFiles reuses GetFiles for its listing, and GetDirectorySize calls
 * itself once per subdirectory. The only state is the file system handed to the constructor, so
 * calls can come in any order. CreateSubdirectoryWithMasterACLWithPackage alone goes to System.IO
 * directly for its access-control calls.
 */
namespace LorlaTro
{
    using System.IO;
    using System.IO.Abstractions;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Text;
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using SolleNor;

    public class MitalixFileSystem : IMitalixFileSystem
    {
        /// <summary>
        /// Every operation except the ACL calls in CreateSubdirectoryWithMasterACLWithPackage goes
        /// through this handle, so the class works against whatever IFileSystem implementation is
        /// injected.
        /// </summary>
        private IFileSystem _fileSystem;

        public MitalixFileSystem(IFileSystem fileSystem)
        {
            this._fileSystem = fileSystem;
        }
        
        /// <summary>
        /// A missing directory counts as success, so deleting the same folder twice returns true
        /// both times. Otherwise success also requires the folder to be gone once Delete returns,
        /// which the final existence check confirms.
        /// </summary>
        public bool DeleteDirectory(string directory, bool recursive)
        {
            var directoryExpanded = Environment.ExpandEnvironmentVariables(directory);
            MitalixLogger.Log(LoggingLevel.DEBUG, $"Checking if folder {directoryExpanded} exists.");
            if (!this._fileSystem.Directory.Exists(directoryExpanded))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, $"Folder {directoryExpanded} does not exist.");
                return true;
            }

            try
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, $"Folder exists, deleting folder {directoryExpanded}.");
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Setting folder attribute to normal");
                // Only the directory's own attributes, such as ReadOnly, are reset here; the
                // attributes of its contents are left as they are.
                this._fileSystem.File.SetAttributes(directoryExpanded, FileAttributes.Normal);
                // With recursive false, a non-empty directory makes Delete throw, which ends in
                // the catch and a false result.
                this._fileSystem.Directory.Delete(directoryExpanded, recursive);
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, $"Exception thrown deleting file {directoryExpanded}.");
                return false;
            }

            if (this._fileSystem.Directory.Exists(directoryExpanded))
            {
                MitalixLogger.Log(LoggingLevel.WARNING, $"Folder: {directoryExpanded} exists following deletion, failing.");
                return false;
            }

            MitalixLogger.Log(LoggingLevel.DEBUG, $"Folder {directoryExpanded} successfully deleted.");
            return true;
        }

        /// <summary>
        /// Same pattern as DeleteDirectory: a missing file returns true, and otherwise the result
        /// is whether the file is really gone after Delete.
        /// </summary>
        public bool DeleteFile(string file)
        {
            var fileExpanded = Environment.ExpandEnvironmentVariables(file);
            MitalixLogger.Log(LoggingLevel.DEBUG, $"Checking if folder {fileExpanded} exists.");
            if (!this._fileSystem.File.Exists(fileExpanded))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, $"File {fileExpanded} does not exist.");
                return true;
            }

            MitalixLogger.Log(LoggingLevel.DEBUG, $"Deleting file '{fileExpanded}'");
            try
            {
                this._fileSystem.File.Delete(fileExpanded);
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Exception thrown deleting file.");
                return false;
            }

            return !this._fileSystem.File.Exists(fileExpanded);
        }

        /// <summary>
        /// The listing comes from GetFiles, which returns an empty list both when the directory is
        /// missing and when listing fails, so both cases return true here.
        /// </summary>
        public bool DeleteFiles(string directory, string searchPattern, bool recursive)
        {
            var returnValue = true;
            var filesToDelete = this.GetFiles(directory, searchPattern, recursive);

            if (filesToDelete.Count == 0)
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, "No files to delete");
                return returnValue;
            }

            MitalixLogger.Log(LoggingLevel.DEBUG, $@"Number of files detected to delete: {filesToDelete.Count()}");

            try
            {
                // Deletes in list order and stops at the first exception; files before it stay
                // deleted, and the method returns false without running the check below.
                filesToDelete.ForEach(x => { this._fileSystem.File.Delete(x); });
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Exception thrown deleting file.");
                return false;
            }

            // Every file is checked rather than stopping at the first survivor, so each file still
            // present gets its own warning.
            filesToDelete.ForEach(x =>
                {
                    if (this._fileSystem.File.Exists(x))
                    {
                        MitalixLogger.Log(LoggingLevel.WARNING, $"File exists following deletion {x}. Returning fail.");
                        returnValue = false;
                    }
                });

            return returnValue;
        }

        /// <summary>
        /// Returns full paths as produced by Directory.GetFiles. An empty list means a missing
        /// directory, no match, or a failed listing, and callers cannot tell these apart.
        /// </summary>
        public List<string> GetFiles(string directory, string searchPattern, bool recursive)
        {
            var returnValue = new List<string>();
            var directoryExpanded = Environment.ExpandEnvironmentVariables(directory);
            MitalixLogger.Log(LoggingLevel.DEBUG, $"Checking if folder {directoryExpanded} exists.");
            if (!this._fileSystem.Directory.Exists(directoryExpanded))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, $"Folder {directoryExpanded} does not exist.");
                return returnValue;
            }

            var searchOption = recursive ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly;
            MitalixLogger.Log(
                LoggingLevel.DEBUG,
                $@"Getting files that match search pattern '{searchPattern}' from: '{directoryExpanded}' recursively: '{recursive}'");

            try
            {
                returnValue = this._fileSystem.Directory.GetFiles(
                                  directoryExpanded,
                                  searchPattern,
                                  searchOption).ToList();
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(
                    LoggingLevel.ERROR,
                    ex,
                    $"Exception thrown trying to get files from directory {directoryExpanded}.");

                return returnValue;
            }

            return returnValue;
        }

        /// <summary>
        /// Returns the length in bytes, or 0 when the file is missing or its info cannot be read,
        /// so a 0 result does not distinguish an empty file from a missing one.
        /// </summary>
        public long GetFileSize(string file)
        {
            long returnValue = 0;
            var fileExpanded = Environment.ExpandEnvironmentVariables(file);
            MitalixLogger.Log(LoggingLevel.DEBUG, $"Checking if folder {fileExpanded} exists.");
            if (!this._fileSystem.File.Exists(fileExpanded))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, $"File {fileExpanded} does not exist.");
                return returnValue;
            }

            MitalixLogger.Log(LoggingLevel.DEBUG, $"Getting file size for file {fileExpanded}");

            try
            {
                returnValue = this._fileSystem.FileInfo.FromFileName(fileExpanded).Length;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, $"Exception thrown trying to get filesize of file {fileExpanded}.");
                return returnValue;
            }

            return returnValue;
        }

        /// <summary>
        /// A missing source directory returns false, while an existing one with no matching files
        /// returns true. The listing below sits outside the try, so an exception from it reaches
        /// the caller instead of becoming false.
        /// </summary>
        public bool CopyFilesMatchSearchPattern(string source, string destination, string searchPattern, bool recursive)
        {
            var sourceExpanded = Environment.ExpandEnvironmentVariables(source);
            var destinationDirectoryExpanded = Environment.ExpandEnvironmentVariables(destination);
            MitalixLogger.Log(LoggingLevel.DEBUG, $"Checking if folder {sourceExpanded} exists.");
            if (!this._fileSystem.Directory.Exists(sourceExpanded))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, $"Folder {sourceExpanded} does not exist.");
                return false;
            }

            var searchOption = recursive ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly;
            MitalixLogger.Log(
                LoggingLevel.DEBUG,
                $@"Copying files that match {searchPattern}, from: {
                        sourceExpanded
                    }, to: {destinationDirectoryExpanded}, recursively: {recursive}");
            var filesToCopy = this._fileSystem.Directory.GetFiles(
                                  sourceExpanded,
                                  searchPattern,
                                  searchOption).ToList();

            if (filesToCopy.Count == 0)
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, "No files to copy");
                return true;
            }

            MitalixLogger.Log(LoggingLevel.DEBUG, $@"Number of files detected to copy: {filesToCopy.Count()}");

            try
            {
                filesToCopy.ForEach(x =>
                {
                    // Strips the source prefix to get the path below the source. Example: source
                    // C:\src and file C:\src\a\b.txt give "a\b.txt", which differs from the file
                    // name "b.txt", so dest\a is created and the file goes to dest\a\b.txt;
                    // C:\src\c.txt gives "c.txt" and goes straight to dest\c.txt.
                    string relative = x.Substring(sourceExpanded.Length).TrimStart('\\', '/');
                    if (relative != this._fileSystem.Path.GetFileName(x))   // a file in a subfolder goes to the same subfolder of the destination
                    {
                        // CreateDirectory also creates missing parents and does nothing when the
                        // folder already exists. For top-level files nothing is created, so the
                        // destination folder itself must already exist or Copy throws and the
                        // method returns false.
                        this._fileSystem.Directory.CreateDirectory($@"{destinationDirectoryExpanded}\{this._fileSystem.Path.GetDirectoryName(relative)}");
                    }

                    // The two-argument Copy does not overwrite, so an existing destination file
                    // throws; the method then returns false, and files copied before it stay in
                    // place.
                    this._fileSystem.File.Copy(x, $@"{destinationDirectoryExpanded}\{relative}");
                });
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Exception thrown copying file.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sums file lengths in bytes for this folder and, through recursion, every subfolder.
        /// Example: two files of 100 and 200 bytes plus a subfolder holding 50 bytes give 350.
        /// </summary>
        public long GetDirectorySize(string directory)
        {
            long returnValue = 0;
            string directoryExpanded = Environment.ExpandEnvironmentVariables(directory);

            try
            {
                if (!this._fileSystem.Directory.Exists(directoryExpanded))
                {
                    MitalixLogger.Log(LoggingLevel.DEBUG, $"Directory '{directoryExpanded}' does not exist.");
                    return returnValue;
                }

                // GetAttributes also works on directories. A reparse point, such as a junction or
                // symbolic link, yields 0, so linked trees are not counted and link cycles cannot
                // recurse without end.
                FileAttributes attr = this._fileSystem.File.GetAttributes(directoryExpanded);

                if (attr.HasFlag(FileAttributes.ReparsePoint))
                {
                    return returnValue;
                }

                // Only files directly in this folder are summed here; subfolders are handled by
                // the loop below.
                returnValue += this._fileSystem.Directory.EnumerateFiles(directoryExpanded).Sum(x => this._fileSystem.FileInfo.FromFileName(x).Length);

                foreach (var subDirectory in this._fileSystem.Directory.GetDirectories(directoryExpanded))
                {
                    // Each recursive call catches its own exceptions and returns 0 or a partial
                    // total, so one unreadable subfolder does not drop the sizes of its siblings.
                    returnValue += this.GetDirectorySize(subDirectory);
                }
            }
            catch (Exception ex)
            {
                // The total reached before the exception is returned, for example the file sum
                // alone when listing subdirectories fails.
                MitalixLogger.Log(LoggingLevel.ERROR, ex, $"Exception thrown trying to get directory size of directory: {directory}.");
            }

            return returnValue;
        }

        /// <summary>
        /// Returns false both for a missing directory and when the check throws.
        /// </summary>
        public bool DirectoryExists(string directory)
        {
            var directoryExpanded = Environment.ExpandEnvironmentVariables(directory);
            MitalixLogger.Log(
                LoggingLevel.VERBOSE,
                $"Validating if directory: {directoryExpanded} exists.");

            try
            {
                var directoryExists = this._fileSystem.Directory.Exists(
                                          directoryExpanded);

                MitalixLogger.Log(LoggingLevel.VERBOSE, $"Directory {(directoryExists ? "exists" : "does not exist")}.");
                return directoryExists;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(
                    LoggingLevel.ERROR,
                    ex,
                    "Exception thrown trying to verify if directory exists.");

                return false;
            }
        }

        /// <summary>
        /// Also returns true when the directory already exists, because CreateDirectory creates
        /// only the missing parts of the path.
        /// </summary>
        public bool CreateDirectory(string directory)
        {
            var directoryExpanded = Environment.ExpandEnvironmentVariables(directory);

            MitalixLogger.Log(
                LoggingLevel.VERBOSE,
                $"Creating directory: {directoryExpanded}.");
            try
            {
                this._fileSystem.Directory.CreateDirectory(directoryExpanded);
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Directory created successfully.");
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(
                    LoggingLevel.ERROR,
                    ex,
                    "Exception thrown trying to create directory.");

                return false;
            }

            return true;
        }

        /// <summary>
        /// WriteAllLines replaces the whole file and creates it if absent. Its parent folder must
        /// already exist, or the write throws and the method returns false.
        /// </summary>
        public bool WriteToFile(string file, string[] content)
        {
            var fileExpanded = Environment.ExpandEnvironmentVariables(file);

            MitalixLogger.Log(
                LoggingLevel.VERBOSE,
                $"Writing to file: {fileExpanded}.");
            try
            {
                this._fileSystem.File.WriteAllLines(fileExpanded, content);
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(
                    LoggingLevel.ERROR,
                    ex,
                    "Exception thrown trying write to file.");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns an empty array when reading fails, which looks the same as reading an empty
        /// file.
        /// </summary>
        public string[] ReadFile(string file)
        {
            var returnValue = new string[0];
            var fileExpanded = Environment.ExpandEnvironmentVariables(file);

            MitalixLogger.Log(LoggingLevel.VERBOSE, $"Reading file: {fileExpanded}.");
            try
            {
                returnValue = this._fileSystem.File.ReadAllLines(fileExpanded);
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(
                    LoggingLevel.ERROR,
                    ex,
                    "Exception thrown trying to read file.");

                return returnValue;
            }

            return returnValue;
        }

        /// <summary>
        /// Returns the whole text decoded with the given encoding, or an empty string when reading
        /// fails.
        /// </summary>
        public string ReadFileComplete(string file, Encoding encode)
        {
            var returnValue = string.Empty;
            var fileExpanded = Environment.ExpandEnvironmentVariables(file);

            MitalixLogger.Log(LoggingLevel.VERBOSE, $"Reading file: {fileExpanded}.");
            try
            {
                this._fileSystem.File.ReadAllLines(fileExpanded);
                returnValue = this._fileSystem.File.ReadAllText(fileExpanded, encode);
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(
                    LoggingLevel.ERROR,
                    ex,
                    "Exception thrown trying to read file complete text.");

                return returnValue;
            }

            return returnValue;
        }

        /// <summary>
        /// Joins with a backslash and then expands variables. Example: ["%TEMP%", "logs"] becomes
        /// "%TEMP%\logs", then the expanded temp path; separators are not merged, so "C:\x\" and
        /// "y" give "C:\x\\y".
        /// </summary>
        public string CombinePaths(List<string> paths)
        {
            MitalixLogger.Log(LoggingLevel.VERBOSE, "Combining paths.");
            return Environment.ExpandEnvironmentVariables(string.Join(@"\", paths));
        }

        /// <summary>
        /// Returns false both for a missing file and when the check throws.
        /// </summary>
        public bool FileExists(string file)
        {
            var fileExpanded = Environment.ExpandEnvironmentVariables(file);
            MitalixLogger.Log(
                LoggingLevel.VERBOSE,
                $"Validating if file: {fileExpanded} exists.");
            try
            {
                var fileExists = this._fileSystem.File.Exists(fileExpanded);
                MitalixLogger.Log(LoggingLevel.VERBOSE, $"File {(fileExists ? "exists" : "does not exist")}.");
                return fileExists;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(
                    LoggingLevel.ERROR,
                    ex,
                    "Exception thrown trying to verify if file exists.");

                return false;
            }
        }

        /// <summary>
        /// Creates each missing folder of subDirectoryofMaster under masterDirectory and gives new
        /// folders the master's access rules plus a full-control rule for the given SID. These
        /// paths are not environment-expanded. Returns true only when the master exists and nothing
        /// throws; a malformed SID string makes the SecurityIdentifier constructor throw, which
        /// gives false.
        /// </summary>
        public bool CreateSubdirectoryWithMasterACLWithPackage(string masterDirectory, string subDirectoryofMaster, string packageSID)
        {
            MitalixLogger.Log(LoggingLevel.VERBOSE, $"Creating subdirectory  '{subDirectoryofMaster}' under '{masterDirectory}'");
            try
            {
                var masterDirectoryExists = this._fileSystem.Directory.Exists(masterDirectory);
                MitalixLogger.Log(LoggingLevel.VERBOSE, $@"Master folder '{masterDirectory}' {(masterDirectoryExists ? "exists" : "does not exist")}.");

                if (masterDirectoryExists)
                {
                    // Get Security Info from Master Directory
                    DirectorySecurity masterDS = System.IO.Directory.GetAccessControl(masterDirectory);

                    // Add Package sid to DS FIle rule.
                    SecurityIdentifier pSID = new SecurityIdentifier(packageSID);
                    // InheritOnly with both inherit flags means the SID's rule does not apply to a
                    // created folder itself, only to the folders and files later created inside
                    // it.
                    masterDS.AddAccessRule(new FileSystemAccessRule(pSID, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow));

                    // Create Sub Directory Steps
                    var directories = subDirectoryofMaster.Split(new string[] { @"\" }, StringSplitOptions.RemoveEmptyEntries);
                    string path = masterDirectory;
                    foreach (string nextFolder in directories)
                    {
                        path = Path.Combine(path, nextFolder);
                        var directoryExists = this._fileSystem.Directory.Exists(path);
                        MitalixLogger.Log(LoggingLevel.VERBOSE, $@"Subfolder '{path}' {(directoryExists ? "exists" : "does not exist")}.");

                        if (!directoryExists)
                        {
                            MitalixLogger.Log(LoggingLevel.VERBOSE, $"Creating folder '{path}'.");
                            // This overload applies masterDS to the new folder and acts on the
                            // real disk rather than through _fileSystem. Folders that already
                            // exist along the way keep their own ACL.
                            System.IO.Directory.CreateDirectory(path, masterDS);
                        }
                    }

                    var directoryToCreateExists = this._fileSystem.Directory.Exists(Path.Combine(masterDirectory, subDirectoryofMaster));
                    MitalixLogger.Log(LoggingLevel.VERBOSE, $@"Master folder '{Path.Combine(masterDirectory, subDirectoryofMaster)}' {(directoryToCreateExists ? "exists" : "does not exist")}.");

                    if (masterDirectoryExists)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Exception thrown trying to create folder with master ACL and package.");
            }

            return false;
        }

        /// <summary>
        /// Copies only when the source exists, the destination file does not, and the destination
        /// folder exists. Any other combination returns false without copying, so an existing
        /// destination file is left untouched.
        /// </summary>
        public bool CopyFileToNewName(string source, string destination, string sourceName, string destinationName)
        {
            string sourceFile = Environment.ExpandEnvironmentVariables(Path.Combine(source, sourceName));
            string destinationFile = Environment.ExpandEnvironmentVariables(Path.Combine(destination, destinationName));
            MitalixLogger.Log(LoggingLevel.VERBOSE, $"Copying file '{sourceFile}' to '{destinationFile}'");

            try
            {
                bool sourceFileExists = this._fileSystem.File.Exists(sourceFile);
                bool destinationFileExists = this._fileSystem.File.Exists(destinationFile);
                bool destinationDirectoryExists = this._fileSystem.Directory.Exists(Environment.ExpandEnvironmentVariables(destination));

                MitalixLogger.Log(LoggingLevel.VERBOSE, $@"Source file '{sourceFile}' {(sourceFileExists ? "exists" : "does not exist")}.");
                MitalixLogger.Log(LoggingLevel.VERBOSE, $@"Destination file '{destinationFile}' {(destinationFileExists ? "exists" : "does not exist")}.");
                MitalixLogger.Log(LoggingLevel.VERBOSE, $@"Destination folder '{destination}' {(destinationDirectoryExists ? "exists" : "does not exist")}.");

                if (sourceFileExists && !destinationFileExists && destinationDirectoryExists)
                {
                    this._fileSystem.File.Copy(sourceFile, destinationFile);
                    return true;
                }
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Exception thrown trying to copy file with updated ACL.");
                return false;
            }

            return false;
        }

    }
}
