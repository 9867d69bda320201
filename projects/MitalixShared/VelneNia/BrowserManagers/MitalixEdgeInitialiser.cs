/*
 * Makes sure the Edge favourites database file exists and records whether it does. If the file is
 * missing, EnsureEdgeInStartState builds the package folder chain, applies a package ACL and low
 * integrity to the secure folder, creates the remaining subfolders, and copies in a Windows 10
 * version-specific source file. CheckEdgeInitialised runs that setup and then reports the flag.
 */
using LorlaTro;
using LorlaTro.Interfaces;
using SolleNor;
using System;
using System.IO;
using System.IO.Abstractions;


namespace VelneNia.BrowserManagers
{
    /// <summary>
    /// Holds one favourite entry: a folder or a URL, with its own id, its parent's id and its
    /// position.
    /// </summary>
    public class MitalixEdgeFavourite
    {
        public string Title { get; set; }
        public string URL { get; set; }
        public bool IsFolder { get; set; }
        public bool AddContainer { get; set; }
        public Guid InternalId { get; set; }
        public long Position { get; set; }
        public Guid ParentId { get; set; }
    }

    public class MitalixEdgeInitialiser
    {
        /// <summary>
        /// Starts false and is set true only by EnsureEdgeInStartState once the DB file is found;
        /// nothing sets it back to false.
        /// </summary>
        bool m_edgeInitialised;
        IMitalixFileSystem _mitalixFileSystem;
        IEdgeConfiguration _edgeConfiguration;
        /// <summary>
        /// Picks the source file suffix, so version 1607 copies a file named spartan.1607.
        /// </summary>
        private int _windows10Version = -1;

        public MitalixEdgeInitialiser(IEdgeConfiguration edgeConfiguration, IMitalixFileSystem mitalixFileSystem, int window10Version)
        {
            _mitalixFileSystem = mitalixFileSystem;
            _edgeConfiguration = edgeConfiguration;
            _windows10Version = window10Version;
        }

        /// <summary>
        /// Returns the result of the setup attempt, so it may touch the file system;
        /// IsEdgeInitialsed only reads the stored flag.
        /// </summary>
        public bool CheckEdgeInitialised()
        {
            EnsureEdgeInStartState();
            return IsEdgeInitialsed();
        }

        public bool IsEdgeInitialsed()
        {
            return m_edgeInitialised;
        }

        public string GetDbLocation()
        {
            return Environment.ExpandEnvironmentVariables(_edgeConfiguration.FavoritesLocation());
        }

        /// <summary>
        /// Full DB file path, the expanded favourites folder joined with the configured file name.
        /// </summary>
        public string GetDb()
        {
            return Environment.ExpandEnvironmentVariables(Path.Combine(GetDbLocation(), _edgeConfiguration.FavoritesFilesName()));
        }

        protected void EnsureEdgeInStartState()
        {
            if (!_mitalixFileSystem.FileExists(GetDb()))
            {
                MitalixLogger.Log(LoggingLevel.INFO, "Edge: Spartan DB does not exist");

                // Each configured path must start with the one before it, or Substring throws; for
                // example, with a package path of C:\P and an Edge package path of C:\P\E, the
                // part is \E.
                var edgePackagePart = _edgeConfiguration.EdgePackageLocation().Substring(_edgeConfiguration.PackageLocation().Length);
                var edgeSecureLocationPart = _edgeConfiguration.EdgeSecureLocation().Substring(_edgeConfiguration.EdgePackageLocation().Length);
                var dbLocationpPart = GetDbLocation().Substring(_edgeConfiguration.EdgeSecureLocation().Length);

                // The && chain short-circuits, so if any step fails, the later steps, the
                // subfolder creation and the copy are all skipped.
                if (_mitalixFileSystem.CreateDirectory(_edgeConfiguration.PackageLocation()) && _mitalixFileSystem.CreateDirectory(_edgeConfiguration.EdgePackageLocation()) && _mitalixFileSystem.CreateSubdirectoryWithMasterACLWithPackage(_edgeConfiguration.EdgePackageLocation(), edgeSecureLocationPart, "S-1-15-2-3624051433-2125758914-1423191267-1740899205-1073925389-3782572162-737981194") && MitalixIntegritySecurity.SetFolderLowIntregity(_edgeConfiguration.EdgeSecureLocation()))
                {
                    // Builds the path below the secure folder one level at a time; empty entries
                    // are dropped, so the leading backslash adds no segment.
                    var edgeSecureLocationToFinalDBLocationParts = dbLocationpPart.Split(new[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                    var currentWorkingLocation = _edgeConfiguration.EdgeSecureLocation();
                    foreach (var part in edgeSecureLocationToFinalDBLocationParts)
                    {
                        currentWorkingLocation = Path.Combine(currentWorkingLocation, part);
                        var exists = _mitalixFileSystem.DirectoryExists(currentWorkingLocation);
                        MitalixLogger.Log(LoggingLevel.VERBOSE, String.Format("Subfolder '{0}' {1}.", currentWorkingLocation, exists ? "exists" : "does not exist"));
                        if (!exists)
                        {
                            MitalixLogger.Log(LoggingLevel.VERBOSE, String.Format("Creating folder '{0}'.", currentWorkingLocation));
                            _mitalixFileSystem.CreateDirectory(currentWorkingLocation);
                        }
                    }

                    // The copy runs only if the DB folder now exists and its LogFiles subfolder
                    // can be created.
                    if (_mitalixFileSystem.DirectoryExists(GetDbLocation()) && _mitalixFileSystem.CreateDirectory(Path.Combine(GetDbLocation(), "LogFiles")))
                    {
                        _mitalixFileSystem.CopyFileToNewName(_edgeConfiguration.SpartanLocation(), GetDbLocation(), String.Format("spartan.{0}", _windows10Version), _edgeConfiguration.FavoritesFilesName());
                    }
                }
            }
            // Checked again after setup, so an existing DB or a successful copy both mark Edge as
            // initialised.
            if (_mitalixFileSystem.FileExists(GetDb()))
            {
                m_edgeInitialised = true;
            }

        }
    }
}
