/*
 * Reads and writes bookmark entries in a browser's SQLite places database, the moz_bookmarks and
 * moz_places tables. The constructor works out the database file and connection strings from the
 * configuration. AddEntry and RemoveEntry go through AddLocalEntry and RemoveLocalEntry, and those
 * follow the same steps: check the database exists (and build it, when adding), load the three
 * root folder titles once through PopulateHeaderData, build a backslash-separated folder path,
 * turn it into a folder id with FindFolderId, then insert or delete bookmark rows.
 * GetShortcutDetails reads every bookmark with its URL and rebuilds its folder path by walking
 * parent links, keeping only bookmarks under one of the three roots. New rows get a guid from a
 * counter kept in "Pelvivio_"-prefixed guid values.
 */
namespace VelneNia.BrowserManagers
{
    #region using statements

    using System;
    using System.Linq;
    using System.Collections.Generic;

    using LorlaTro.Interfaces;
    using LorlaTro;

    using SolleNor;
    using BrideRo;

    #endregion using statements

    /// <summary>
    /// Implements IMitalixBrowser over the places database; the cached header titles and the
    /// connection strings are the only state shared between calls.
    /// </summary>
    public class CynoTec : VelneNia.Interfaces.IMitalixBrowser
    {
        #region Members

        /// <summary>
        /// File-system access, used for every existence check, for directory creation and for
        /// deleting a database left half-built.
        /// </summary>
        private IMitalixFileSystem _mitalixFileSystem;
        /// <summary>
        /// Kept only so InitialiseBrowser can pass the call on to it; the constructor reads the
        /// database location from it directly.
        /// </summary>
        private IFirefoxConfiguration _firefoxConfiguration;

        /// <summary>
        /// Guid of the root folder whose title becomes MENU_HEADER; queried by PopulateHeaderData
        /// alongside the other two root guids.
        /// </summary>
        private const string MENU_HEADER_GUID = "menu________";
        /// <summary>
        /// Guid of the root folder whose title becomes OTHER_HEADER; shortcuts that are neither
        /// toolbar nor menu items go under it.
        /// </summary>
        private const string OTHER_HEADER_GUID = "unfiled_____";
        
        /// <summary>
        /// Guid of the toolbar root folder, used the same way as the two constants above even
        /// though it is a plain field.
        /// </summary>
        private string TOOLBAR_HEADER_GUID = "toolbar_____"; 
        /// <summary>
        /// Title of the toolbar root as read from the database. Its being empty is the test
        /// PopulateHeaderData uses for "headers not loaded yet", so an empty toolbar title causes a
        /// reload on every call.
        /// </summary>
        private string TOOLBAR_HEADER = string.Empty;
        /// <summary>
        /// Title of the menu root; stays empty until PopulateHeaderData finds the matching guid
        /// row.
        /// </summary>
        private string MENU_HEADER = string.Empty;
        /// <summary>
        /// Title of the other-bookmarks root; stays empty until PopulateHeaderData finds the
        /// matching guid row.
        /// </summary>
        private string OTHER_HEADER = string.Empty;

        /// <summary>
        /// Set by SetbaseLine and returned by GetbaseLine; it is null until SetbaseLine has run.
        /// </summary>
        private VelneNia.Data.MitalixShortCutManager _localCopy;

        /// <summary>
        /// Directory holding the database, with environment variables already expanded in the
        /// constructor.
        /// </summary>
        private string _dbLocation = string.Empty;
        /// <summary>
        /// Full path of the database file, built by joining _dbLocation and the configured file
        /// name.
        /// </summary>
        private string _dbFileSpec = string.Empty;
        /// <summary>
        /// Connection string used by every read and write except schema creation.
        /// </summary>
        private string _dbConnection = string.Empty;
        private string _dbConnectionCreate = string.Empty;

        #endregion Members

        /// <summary>
        /// Only the first entry from GetPlacesLocations is used; an empty array makes the [0] index
        /// throw, so the constructor fails. Nothing touches the disk here.
        /// </summary>
        public CynoTec(IFirefoxConfiguration firefoxConfiguration, IMitalixFileSystem mitalixFileSystem)
        {
            // Expands variables such as %APPDATA% so that the directory checks and Path.Combine
            // work on a real path.
            _dbLocation = System.Environment.ExpandEnvironmentVariables(firefoxConfiguration.GetPlacesLocations()[0]);

            // Path.Combine places a separator between the directory and the file name when one is
            // needed.
            _dbFileSpec = System.IO.Path.Combine(_dbLocation, firefoxConfiguration.GetPlacesFilename());

            // build the connection string.
            _dbConnection = string.Format("Data Source={0};Version=3;New=False;Compress=True;", _dbFileSpec);
            _dbConnectionCreate = string.Format("{0}PRAGMA page_size=32768;", _dbConnection);
            // Stored after the strings are built; the constructor never uses it.
            _mitalixFileSystem = mitalixFileSystem;
            _firefoxConfiguration = firefoxConfiguration;
        }

        #region IMitalixBrowser Method
            
        /// <summary>
        /// fullList is ignored; only the single shortcutDetails entry is written to the database.
        /// </summary>
        public void AddEntry(List<VelneNia.Data.MitalixShortCutDetails> fullList, VelneNia.Data.MitalixShortCutDetails shortcutDetails)
        {
            AddLocalEntry(shortcutDetails);
        }

        /// <summary>
        /// fullList is ignored here too; only rows that match shortcutDetails are deleted.
        /// </summary>
        public void RemoveEntry(List<VelneNia.Data.MitalixShortCutDetails> fullList, VelneNia.Data.MitalixShortCutDetails shortcutDetails)
        {
            RemoveLocalEntry(shortcutDetails);
        }

        /// <summary>
        /// Returns an empty list when the database file or its directory is missing; a database is
        /// never created on read.
        /// </summary>
        public List<VelneNia.Data.MitalixShortCutDetails> GetShortcutDetails()
        {
            return ReadDatabaseBookmarksData();
        }

        public VelneNia.Interfaces.BrowserName GetBrowserName()
        {
            return VelneNia.Interfaces.BrowserName.Firefox;
        }

        #endregion

        #region Browser manipulation

        /// <summary>
        /// Checks the directory before the file so the diagnostic log tells a missing profile
        /// folder apart from a missing database file. Returns true only when both exist.
        /// </summary>
        protected bool CheckFireFoxFavoritesDatabaseExists()
        {
            if (!_mitalixFileSystem.DirectoryExists(_dbLocation))
            {
                MitalixLogger.Log(LoggingLevel.Diagnostic, string.Format("Firefox: failed to find Db location '{0}'", _dbLocation));
                return false;
            }

            if (!_mitalixFileSystem.FileExists(_dbFileSpec))
            {
                MitalixLogger.Log(LoggingLevel.Diagnostic, string.Format("Firefox: failed to find favorites Db '{0}'", _dbFileSpec));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads the titles of the three root folders once and caches them in the header fields.
        /// Path building and path parsing both depend on these titles, so every add, remove and
        /// read calls this first.
        /// </summary>
        protected void PopulateHeaderData()
        {
            // Skips the query once a toolbar title has been cached; the menu and other titles are
            // not checked here.
            if (TOOLBAR_HEADER.Length == 0)
            {
                MitalixLogger.Log(LoggingLevel.Verbose, "Firefox: Populate headers");

                try
                {
                    // Opens with the normal connection string; this method never creates a
                    // database.
                    DatabaseReader databaseReader = new DatabaseReader(new SQLiteDatabaseAccess(), this._dbConnection);

                    // type=2 selects folder rows; the guid list narrows the result to at most the
                    // three roots. The guids are class constants, so nothing outside the class
                    // flows into this SQL.
                    string cmd = string.Format(@"
                                        SELECT 
	                                        title,
                                            guid
                                        FROM 
	                                        moz_bookmarks
                                        WHERE 
                                            type=2   
                                        AND
                                            guid in ('{0}', '{1}', '{2}')
                                        ", TOOLBAR_HEADER_GUID, MENU_HEADER_GUID, OTHER_HEADER_GUID);

                    // ToList runs the query now, so any database error is raised inside the try
                    // block below.
                    List<FireFoxBookmarks> returnValues = databaseReader
                        .ExecuteCommand<FireFoxBookmarks>(cmd, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>())
                        .ToList();

                    // Rows can come back in any order, so each row is checked against all three
                    // guids rather than relying on position.
                    foreach (FireFoxBookmarks r in returnValues)
                    {
                        if (r.guid == TOOLBAR_HEADER_GUID)
                        {
                            TOOLBAR_HEADER = r.title;
                            MitalixLogger.Log(LoggingLevel.Verbose, String.Format("Firefox: Populated header 'TOOLBAR_HEADER' {0}", TOOLBAR_HEADER));
                        }

                        if (r.guid == MENU_HEADER_GUID)
                        {
                            MENU_HEADER = r.title;
                            MitalixLogger.Log(LoggingLevel.Verbose, String.Format("Firefox: Populated header 'MENU_HEADER' {0}", MENU_HEADER));
                        }

                        if (r.guid == OTHER_HEADER_GUID)
                        {
                            OTHER_HEADER = r.title;
                            MitalixLogger.Log(LoggingLevel.Verbose, String.Format("Firefox: Populated header 'OTHER_HEADER' {0}", OTHER_HEADER));
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure is logged and swallowed. Titles not set before the failure stay
                    // empty, so GetShortcutNameHeader then yields just "\" for them, and a later
                    // call retries if the toolbar title is still empty.
                    MitalixLogger.Log(LoggingLevel.Oops, e, "Firefox: Failed to process the master headers");
                }

                // Logged whether the load worked or not.
                MitalixLogger.Log(LoggingLevel.Verbose, "Firefox: Populate headers...completed");

            }
        }

        /// <summary>
        /// Returns the root title of the shortcut's kind followed by a backslash. IsShortcutBar is
        /// tested first, so a shortcut flagged both as a toolbar item and a menu item goes under
        /// the toolbar; anything with neither flag goes under the other root.
        /// </summary>
        protected string GetShortcutNameHeader(VelneNia.Data.MitalixShortCutDetails shortcutDetails)
        {
            // Every branch below overwrites this, so the empty start value is never returned.
            string fullFolderName = "";
            // Example: with TOOLBAR_HEADER "Toolbar" and IsShortcutBar true, the result is
            // "Toolbar\".
            if (shortcutDetails.IsShortcutBar)
            {
                fullFolderName = String.Format(@"{0}\", TOOLBAR_HEADER);
            }
            else if (shortcutDetails.IsMenuItem)
            {
                fullFolderName = String.Format(@"{0}\", MENU_HEADER);
            }
            else
            {
                fullFolderName = String.Format(@"{0}\", OTHER_HEADER);
            }

            // The trailing backslash lets callers append FolderName directly without adding their
            // own separator.
            return fullFolderName;
        }

        /// <summary>
        /// Adds one bookmark, creating the database, its folder chain and its place row when they
        /// are missing. A failure at any step ends the add without any exception reaching the
        /// caller, except a failure inside AddEntryDetails, which has no catch.
        /// </summary>
        protected void AddLocalEntry(VelneNia.Data.MitalixShortCutDetails shortcutDetails)
        {
            // The add path differs from remove and read here: a missing database is built, not
            // treated as empty.
            if (!CheckFireFoxFavoritesDatabaseExists())
            {
                // If creation fails, the file is deleted so that a half-built database cannot pass
                // the existence check on the next call.
                if (! CreatePlacesSqliteDatabase())
                {
                    MitalixLogger.Log(LoggingLevel.Error, "Firefox: Failed to locate/create firefox place.sqlite database.");
                    // Runs even when the database file was never created; whether deleting a
                    // missing file is harmless depends on the file-system wrapper.
                    _mitalixFileSystem.DeleteFile(_dbFileSpec);
                    return;
                }
            }

            // Must come before GetShortcutNameHeader, which reads the cached header titles.
            PopulateHeaderData();
            // Starts the path with the root title, for example "Toolbar\".
            string fullFolderName = GetShortcutNameHeader(shortcutDetails);
            // Example: "Toolbar\" + "News\Tech" gives "Toolbar\News\Tech".
            fullFolderName += shortcutDetails.FolderName;
            // Removes a trailing backslash, so an empty FolderName leaves just "Toolbar", which is
            // the key FindFolderId builds for the root itself.
            fullFolderName = fullFolderName.TrimEnd('\\');
            
            MitalixLogger.Log(LoggingLevel.Verbose, String.Format("Firefox: Adding entry '{0}' '{1}'", shortcutDetails.ShortcutTitle, fullFolderName));

            // true lets FindFolderId create any missing folders; 0 means nothing was found or
            // created, and then no bookmark is written.
            long folderId = FindFolderId(fullFolderName, true);
            // Folder ids start at 1, so 0 can only mean failure.
            if (folderId > 0)
            {
                // true adds a moz_places row when the URL is not there yet; the title is used only
                // if a row has to be created.
                long[] urlIds = FindURLId(shortcutDetails.ShortcutTitle, shortcutDetails.URL, true);
                // An empty array means the lookup or the add failed; only the first id is used
                // when several place rows share the URL.
                if (urlIds.Count() > 0)
                {
                    // Inserts the bookmark row; no check for an identical existing bookmark is
                    // made, so repeated adds produce duplicate rows.
                    AddEntryDetails(folderId, urlIds[0], shortcutDetails);
                }
            }
            
            // Logged as completed even when the folder or URL could not be resolved and nothing
            // was written.
            MitalixLogger.Log(LoggingLevel.Information, String.Format("Firefox: Adding entry '{0}' '{1}' ... completed", shortcutDetails.ShortcutTitle, fullFolderName));
        }

        /// <summary>
        /// Builds a new database by running the Resource SQL scripts in a fixed order: page size,
        /// then places, history, input history, bookmarks and their base folders, keywords,
        /// annotation tables, hosts and finally the schema version. It stops at the first script
        /// that fails and returns false, which leaves a partly built file for the caller to delete.
        /// </summary>
        private bool CreatePlacesSqliteDatabase()
        {
            MitalixLogger.Log(LoggingLevel.Information, "Firefox: Attempting to create places.sqlite");

            // The directory must exist before CreateDatabase can put the file in it.
            if (! _mitalixFileSystem.DirectoryExists(_dbLocation))
            {
                // A failed directory creation ends the build before any file is made.
                if (! _mitalixFileSystem.CreateDirectory(_dbLocation))
                {
                    MitalixLogger.Log(LoggingLevel.Information, String.Format("Firefox: Failed to create directory: '{0}'", _dbLocation));
                    return false;
                }
            }

            // A concrete SQLiteDatabaseAccess is needed here for CreateDatabase, which makes the
            // empty file.
            var dbAccess = new BrideRo.SQLiteDatabaseAccess();
            MitalixLogger.Log(LoggingLevel.Information, string.Format("Firefox: Creating places.sqlite database:  '{0}'", _dbFileSpec));
            // Its result is not checked; a failure shows up when the first script below fails.
            dbAccess.CreateDatabase(_dbFileSpec);
            DatabaseReader databaseReader = new DatabaseReader(dbAccess, this._dbConnectionCreate);


            // SQLite only applies a new page size before the database has content, so this has to
            // run before any table is created.
            if (!databaseReader.ExecuteNonQuery(Resource.PragmaSetPageSize, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()))
            {
                MitalixLogger.Log(LoggingLevel.Error, "Firefox: Failed to set pragma for page size.");
                return false;
            }

            // Table places
            if ( 
                !databaseReader.ExecuteNonQuery(Resource.CreateTablePlaces, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()) ||
                !databaseReader.ExecuteNonQuery(Resource.CreateIndexPlacesURLHash, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()) ||
                !databaseReader.ExecuteNonQuery(Resource.CreateIndexPlacesHost, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()) ||
                !databaseReader.ExecuteNonQuery(Resource.CreateIndexPlacesVisitCount, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()) ||
                !databaseReader.ExecuteNonQuery(Resource.CreateIndexPlacesFrequency, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()) ||
                !databaseReader.ExecuteNonQuery(Resource.CreateIndexPlacesLastVisitDate, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()) ||
                !databaseReader.ExecuteNonQuery(Resource.CreateIndexPlacesGuidUnique, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>())
            )
            {
                // Within each group the || operators short-circuit, so the first failing script
                // skips the rest of that group and lands here.
                MitalixLogger.Log(LoggingLevel.Error, "Firefox: Failed to create places table.");
                return false;
            }

            // history visited
            if (
                !databaseReader.ExecuteNonQuery(Resource.CreateTableHistoryVisited, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()) ||
                !databaseReader.ExecuteNonQuery(Resource.CreateIndexHistoryVisitsPlaceDate, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()) ||
                !databaseReader.ExecuteNonQuery(Resource.CreateIndexHistroyVisitsDate, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()) ||
                !databaseReader.ExecuteNonQuery(Resource.CreateIndexHistroyVisitsFrom, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>())
            )
            {
                // History tables are created only after the places table group has succeeded.
                MitalixLogger.Log(LoggingLevel.Error, "Firefox: Failed to create history visited table.");
                return false;
            }

            // Input history
            if ( 
                !databaseReader.ExecuteNonQuery(Resource.CreateTableInputHistory, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()) 
            )
            {
                // A single script, so a failure here means only that table is missing.
                MitalixLogger.Log(LoggingLevel.Error, "Firefox: Failed to create input history table.");
                return false;
            }

            // bookmarks table
            if ( 
                !databaseReader.ExecuteNonQuery(Resource.CreateTableBookmarks, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()) ||
                !databaseReader.ExecuteNonQuery(Resource.CreateTableBookmarksDeleted, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()) ||
                !databaseReader.ExecuteNonQuery(Resource.CreateIndexBookmarkItem, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()) ||
                !databaseReader.ExecuteNonQuery(Resource.CreateIndexBookmarkParent, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()) ||
                !databaseReader.ExecuteNonQuery(Resource.CreateIndexBookmarkLastModified, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()) ||
                !databaseReader.ExecuteNonQuery(Resource.CreateIndexBookmarkDateAdded, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()) ||
                !databaseReader.ExecuteNonQuery(Resource.CreateIndexBookmarkGuidUnique, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>())
            )
            {
                // The bookmarks table and its indexes must exist before the base folder rows are
                // inserted just below.
                MitalixLogger.Log(LoggingLevel.Error, "Firefox: Failed to create bookmarks table.");
                return false;
            }

            // Inserts the base folder rows into the bookmarks table that was just created.
            if (!databaseReader.ExecuteNonQuery(Resource.CreateBookmarkBaseFolders, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()))
            {
                // Without base folders, PopulateHeaderData later finds no root titles.
                MitalixLogger.Log(LoggingLevel.Error, "Firefox: Failed to set base table data.");
                return false;
            }

            // keywords
            if (
                !databaseReader.ExecuteNonQuery(Resource.CreateTableKeywords, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()) ||
                !databaseReader.ExecuteNonQuery(Resource.CreateIndexKeywordsPlacesPostData, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>())
            )
            {
                // Keyword table and its index, run as one group.
                MitalixLogger.Log(LoggingLevel.Error, "Firefox: Failed to create keywords table.");
                return false;
            }

            // create anno attributes table
            if (
                !databaseReader.ExecuteNonQuery(Resource.CreateTableAnnoAttributes, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()) ||
                !databaseReader.ExecuteNonQuery(Resource.CreateAnonAttributesBaseData, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>())
            )
            {
                // The attribute table is filled with its base rows in the same group.
                MitalixLogger.Log(LoggingLevel.Error, "Firefox: Failed to create anno attribute table and data.");
                return false;
            }

            // create annos table
            if (
                !databaseReader.ExecuteNonQuery(Resource.CreateTableAnnos, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()) ||
                !databaseReader.ExecuteNonQuery(Resource.CreateIndexAnnosPlaceAttribute, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>())
            )
            {
                // Annotation table and its index, run as one group.
                MitalixLogger.Log(LoggingLevel.Error, "Firefox: Failed to create annos table.");
                return false;
            }

            // create item annos table
            if (
                !databaseReader.ExecuteNonQuery(Resource.CreateTableItemsAnnos, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()) ||
                !databaseReader.ExecuteNonQuery(Resource.CreateIndexItemsAnnosItemAttribute, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>())
            )
            {
                // Item annotation table and its index, run as one group.
                MitalixLogger.Log(LoggingLevel.Error, "Firefox: Failed to create items annos table.");
                return false;
            }

            // create hosts table
            if (!databaseReader.ExecuteNonQuery(Resource.CreateTableHosts, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()))
            {
                // A single script, as with input history.
                MitalixLogger.Log(LoggingLevel.Error, "Firefox: Failed to create hosts table.");
                return false;
            }

            // set setting version.
            if ( !databaseReader.ExecuteNonQuery(Resource.FireFoxSchemaVersion52, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>()))
            {
                // The schema version is written last, so it is only set when every table above was
                // created.
                MitalixLogger.Log(LoggingLevel.Error, "Firefox: Failed to set schema version.");
                return false;
            }

            // Logged before the final check, so it can appear even when that check fails.
            MitalixLogger.Log(LoggingLevel.Information, "Firefox: Successfully created places.sqlite");

            // Re-runs the existence check, so the result reflects whether the file is actually on
            // disk, not only that every script ran.
            return CheckFireFoxFavoritesDatabaseExists();
        }

        /// <summary>
        /// Deletes the bookmarks matching the shortcut's folder, URL and title. Nothing is created
        /// on this path: a missing database, folder or URL simply ends the call.
        /// </summary>
        protected void RemoveLocalEntry(VelneNia.Data.MitalixShortCutDetails shortcutDetails)
        {
            // Unlike AddLocalEntry, a missing database is treated as having nothing to remove.
            if (!CheckFireFoxFavoritesDatabaseExists())
            {
                return;
            }
            // Loads the header titles so the path is built the same way AddLocalEntry builds it.
            PopulateHeaderData();
            string fullFolderName = GetShortcutNameHeader(shortcutDetails);
            fullFolderName += shortcutDetails.FolderName;
            fullFolderName = fullFolderName.TrimEnd('\\');

            MitalixLogger.Log(LoggingLevel.Verbose, String.Format("Firefox: Removing entry '{0}' '{1}'", shortcutDetails.ShortcutTitle, fullFolderName));

            // false stops FindFolderId from creating folders while looking one up.
            long folderId = FindFolderId(fullFolderName, false);
            if (folderId > 0)
            {
                // false stops FindURLId from adding a URL; every place row with this URL is tried.
                long[] urlIds = FindURLId(shortcutDetails.ShortcutTitle, shortcutDetails.URL, false);
                // An empty array (URL not found, or the lookup failed) skips the loop entirely.
                foreach (long urlID in urlIds)
                {
                    // Each call can also delete the folder itself once it has no children left, so
                    // later passes of this loop may find the folder already gone.
                    RemoveEntryDetails(folderId, urlID, shortcutDetails);
                }
            }
            
            // Logged as completed even when no matching row existed.
            MitalixLogger.Log(LoggingLevel.Information, String.Format("Firefox: Removing entry '{0}' '{1}' ... completed", shortcutDetails.ShortcutTitle, fullFolderName));
        }

        /// <summary>
        /// Finds the id of a folder from its backslash-separated path. It loads every folder whose
        /// title equals any segment of the path, rebuilds each one's path by following parent links
        /// among only those loaded folders, and then looks up the requested path. When
        /// addIfNotPresent is true, the missing tail of the path is created segment by segment.
        /// Returns 0 when the path is not found and nothing was added.
        /// </summary>
        protected long FindFolderId(string fullFolderName, bool addIfNotPresent)
        {
            // Stays 0 unless a path match or an add sets it.
            long returnId = 0;

            // Example: "Toolbar\News\Tech" splits into "Toolbar", "News" and "Tech".
            string[] folders = fullFolderName.Split('\\');

            // Populate the folder list.
            Dictionary<long, long> folderParentList = new Dictionary<long, long>();
            // Folder id to title, for the folders loaded by the query below.
            Dictionary<long, string> folderTitleList = new Dictionary<long, string>();
            // A list rather than a dictionary, so every folder row loaded becomes its own
            // path-building start point, including folders with the same title.
            List<KeyValuePair<string, long>> postFolderTitleList = new List<KeyValuePair<string, long>>();

            // A failed query is logged in the catch, and the method goes on with an empty list.
            try
            {
                // Uses the normal connection; the database is expected to exist already.
                DatabaseReader databaseReader = new DatabaseReader(new SQLiteDatabaseAccess(), _dbConnection);
                // The segments are quoted with single quotes doubled and joined as "a','b", so the
                // outer '{0}' quotes turn them into an IN list. Ordering by parent fixes which row
                // is seen last when two folders produce the same path.
                string cmd = string.Format(String.Format(@"
                                        SELECT 
                                            id,
	                                        parent, 
	                                        title
                                        FROM 
	                                        moz_bookmarks
                                        WHERE 
                                            type=2   
                                        AND
                                            title in ('{0}')
                                        ORDER BY parent", string.Join("','", folders.Select(f => f.Replace("'", "''")))));

                // Runs the query now, so a failure is caught below.
                List<FireFoxBookmarks> returnValues = databaseReader
                    .ExecuteCommand<FireFoxBookmarks>(cmd, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>())
                    .ToList();

                // Fills all three collections from the same row, so they always hold the same ids.
                foreach (FireFoxBookmarks r in returnValues)
                {
                    // Dictionary.Add throws on a repeated id; that exception would also land in
                    // the catch below.
                    folderParentList.Add(r.id, r.parent);
                    folderTitleList.Add(r.id, r.title);
                    postFolderTitleList.Add(new KeyValuePair<string, long>(r.title, r.id));
                }
            }
            catch (Exception e)
            {
                // Logged and swallowed; the method then returns 0.
                MitalixLogger.Log(LoggingLevel.Oops, e, "Firefox: Failed to process finding the folder if folder names");
                // Clearing makes the path-building step below skip entirely, so no match is made
                // and, with addIfNotPresent, no folders are created either. The same happens when
                // no folder title matches any segment.
                postFolderTitleList.Clear();
            }
            
            // Find potential paths
            if (postFolderTitleList.Count > 0)
            {
                // Rebuilt path to folder id; when two folders give the same path, the row read
                // later overwrites the earlier one.
                Dictionary<string, long> postFolderPaths = new Dictionary<string, long>();

                // Each loaded folder gets its path rebuilt separately.
                foreach (KeyValuePair<string, long> aTitle in postFolderTitleList)
                {
                    // Reassigned inside the loop before it is read, so this start value has no
                    // effect on the result.
                    string fullPath = aTitle.Key;
                    // Accumulates the path from the leaf upward, always with a trailing backslash.
                    string value = "";

                    // The walk starts at the folder itself, so its own title becomes the last
                    // segment.
                    long loopId = aTitle.Value;
                    // Stops at the first parent not among the loaded folders, such as the unnamed
                    // top root. Paths are therefore built only from folders whose titles occur in
                    // the requested path.
                    while (folderParentList.ContainsKey(loopId))
                    {
                        // Title of the folder currently reached on the upward walk.
                        fullPath = folderTitleList[loopId];
                        // Example: id 10 "News" with parent 3 "Toolbar" gives "News\" and then
                        // "Toolbar\News\".
                        value = fullPath + "\\" + value;

                        // Steps to the parent; a parent outside the loaded set ends the loop.
                        loopId = folderParentList[loopId];
                    }

                    // Trimming the trailing backslash makes the key match the form the callers
                    // pass, e.g. "Toolbar\News".
                    postFolderPaths[value.Trim('\\')] = aTitle.Value;
                }

                // An exact path match needs no further work.
                if (postFolderPaths.ContainsKey(fullFolderName))
                {
                    // The id of the folder whose rebuilt path equals the request.
                    returnId = postFolderPaths[fullFolderName];
                }
                else if (addIfNotPresent)
                {
                    // Walks the path prefixes from the root down, creating each missing level
                    // under the id found or created for the level before it.
                    string testKey = "";
                    // Parent id for the first level when the first prefix is not found.
                    returnId = 0;

                    // Example: "Toolbar\News\Tech" with only "Toolbar\News" (id 10) present:
                    // "Toolbar" gives 3, "Toolbar\News" gives 10, and "Tech" is added under 10.
                    foreach (string testString in folders)
                    {
                        // The leading backslash on the first pass is removed by the Trim on the
                        // next line.
                        testKey = testKey + "\\" + testString;
                        // Keeps testKey in the same trimmed form as the keys of postFolderPaths.
                        testKey = testKey.Trim('\\');

                        // An existing prefix becomes the parent for the next level.
                        if (postFolderPaths.ContainsKey(testKey))
                        {
                            returnId = postFolderPaths[testKey];
                        }
                        else
                        {
                            // Position 2 is used for every new folder. If AddFolder returns 0, the
                            // remaining levels are added with parent 0.
                            returnId = AddFolder(testString, returnId, 2);
                        }
                    }
                }
            }
            // Logs 0 when the folder was neither found nor created.
            MitalixLogger.Log(LoggingLevel.Information, string.Format("Firefox: Found folder '{0}' at {1}", fullFolderName, returnId));

            // 0 tells the callers to stop; any positive value is a moz_bookmarks id.
            return returnId;
        }

        /// <summary>
        /// Inserts one folder row and then reads it back to get its id. Any exception is logged and
        /// turned into a return value of 0.
        /// </summary>
        protected long AddFolder(string folderName, long parentId, int position)
        {
            // Stays 0 if the read-back finds no row or anything throws.
            long returnId = 0;
            // Takes the next counter guid before the insert; this query sits outside the try, so a
            // failure here reaches the caller.
            string guidValue = GetNextMitalixUniqueValue();

            // Both the insert and the read-back run inside this try.
            try
            {
                // One reader serves both the insert and the select below.
                DatabaseReader databaseReader = new DatabaseReader(new SQLiteDatabaseAccess(), _dbConnection);

                // add the folder
                long dateValue = ConvertToUTC(System.DateTime.Now);
                // type 2 marks a folder. Only the title needs quote doubling, because every other
                // value is a number or a counter guid.
                string cmd = string.Format(@"
                                        INSERT  INTO moz_bookmarks
                                            (type,parent,position,title,dateAdded,lastModified,guid)
                                        VALUES ({0},{1},{2},'{3}',{4},{5},'{6}')",
                                        2,
                                        parentId,
                                        position, // position
                                        folderName.Replace("'", "''"),
                                        dateValue,
                                        dateValue,
                                        guidValue); // guid

                // Logs the full SQL so a failed insert can be traced.
                MitalixLogger.Log(LoggingLevel.Verbose, String.Format("Firefox: SQL Add folder (1) {0}", cmd));
                // The result is only logged. A failed insert is noticed only if the select below
                // finds no row.
                bool Returnvalue = databaseReader.ExecuteNonQuery(cmd, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>());
                MitalixLogger.Log(LoggingLevel.Diagnostic, String.Format("Firefox: Return {0}, for '{1}'", Returnvalue, cmd));

                // get its ID
                cmd = string.Format(@"
                                        SELECT 
                                            id
                                        FROM 
	                                        moz_bookmarks
                                        WHERE 
                                            type=2   
                                        AND
                                            title = '{0}'
                                        AND
                                            parent = {1}
                                        ", folderName.Replace("'", "''"), parentId);

                // Reads the id back by title and parent, because no id is returned by
                // ExecuteNonQuery.
                List<FireFoxBookmarks> returnValues = databaseReader
                    .ExecuteCommand<FireFoxBookmarks>(cmd, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>())
                    .ToList();

                // No row leaves returnId at 0.
                if (returnValues != null && returnValues.Count > 0)
                {
                    // If same-titled sibling folders already existed, all of them match and the
                    // last row returned is used.
                    returnId = returnValues.Last<FireFoxBookmarks>().id;
                }
            }
            catch (Exception e)
            {
                // Logged with the folder name; 0 tells FindFolderId the add failed.
                MitalixLogger.Log(LoggingLevel.Oops, e, String.Format("Firefox: Failed to add the folder {0}", folderName));
                returnId = 0;
            }

            // Logs the id actually returned, 0 included.
            MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Firefox: Added folder {0}, at '{1}'", folderName, returnId));

            // Any positive value is the id of the folder that was read back.
            return returnId;
        }

        /// <summary>
        /// Returns every moz_places id whose URL exactly equals url. When there are none and addURL
        /// is set, a new place is added and its id returned instead. Any failure, including one
        /// inside AddURL, gives an empty array.
        /// </summary>
        protected long[] FindURLId(string title, string url, bool addURL)
        {
            // Collects the ids; ToArray at the end turns it into the result.
            List<long> returnValue = new List<long>();

            try
            {
                // Uses the normal connection string.
                DatabaseReader databaseReader = new DatabaseReader(new SQLiteDatabaseAccess(), _dbConnection);
                // Exact string comparison, so URLs that differ only in case or a trailing slash
                // count as different places.
                string cmd = string.Format(@"
                                        SELECT 
                                            id
                                        FROM 
	                                        moz_places
                                        WHERE 
                                            url = '{0}'
                                        ", url.Replace("'", "''"));

                // The query runs now, so a failure lands in the catch below.
                List<FireFoxPlaces> returnValues = databaseReader
                        .ExecuteCommand<FireFoxPlaces>(cmd, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>())
                        .ToList();

                // Copies the place ids into the result list.
                returnValues.ForEach(x => returnValue.Add(x.id));

                // The single & evaluates both operands, which has no side effect here since both
                // are plain values.
                if (returnValue.Count == 0 & addURL)
                {
                    // AddURL can return 0 when its read-back finds nothing, so callers may receive
                    // the id 0.
                    returnValue.Add(AddURL(title, url));
                }

            }
            catch (Exception e)
            {
                // Clearing makes callers treat the URL as unresolved.
                MitalixLogger.Log(LoggingLevel.Oops, e, String.Format("Firefox: Failed to find the URL {0}", url));
                returnValue.Clear();
            }

            // FirstOrDefault logs 0 for an empty result.
            MitalixLogger.Log(LoggingLevel.Information, string.Format("Firefox: Found url '{0}' at {1}", url, returnValue.FirstOrDefault()));
            // Returns the ids as an array.
            return returnValue.ToArray();
        }

        /// <summary>
        /// Inserts a place row with zero visit, hidden and typed counts and then reads its id back.
        /// It has no try block, so exceptions go to FindURLId's catch.
        /// </summary>
        protected long AddURL(string title, string url)
        {
            // Stays 0 if the read-back finds no row.
            long addedId = 0;
            // Always empty, and it is matched as '' in the read-back query below.
            string rev_host = string.Empty;
            
            // One reader serves both the insert and the select.
            DatabaseReader databaseReader = new DatabaseReader(new SQLiteDatabaseAccess(), _dbConnection);

            // Microseconds since 1970, used as last_visit_date.
            long dateValue = ConvertToUTC(System.DateTime.Now);
            // URL and title have their quotes doubled; rev_host is empty, so it needs none.
            string cmd = string.Format(@"
                                        INSERT  INTO moz_places
                                            (url,title,rev_host,visit_count,hidden,typed,last_visit_date)
                                        VALUES ('{0}','{1}','{2}',{3}, {4}, {5}, {6})",
                                        url.Replace("'", "''"),
                                        title.Replace("'", "''"),
                                        rev_host,
                                        0, // visit_count
                                        0, // hidden
                                        0, // typed
                                        dateValue);

            // The result is only logged; a failed insert shows up as an empty read-back.
            bool Returnvalue = databaseReader.ExecuteNonQuery(cmd, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>());
            MitalixLogger.Log(LoggingLevel.Diagnostic, String.Format("Return {0}, for '{1}'", Returnvalue, cmd));

            cmd = string.Format(@"
                                        SELECT 
                                            id
                                        FROM 
	                                        moz_places
                                        WHERE 
                                            url='{0}'
                                        AND
                                            title = '{1}'
                                        AND
                                            rev_host = '{2}'
                                        ", url.Replace("'", "''"), title.Replace("'", "''"), rev_host);

            // Matches on url, title and rev_host together; if earlier rows have the same three
            // values, the last row returned is used.
            List<FireFoxPlaces> returnValues = databaseReader
                    .ExecuteCommand<FireFoxPlaces>(cmd, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>())
                    .ToList();

            // An empty result leaves addedId at 0.
            if (returnValues != null && returnValues.Count > 0)
            {
                // The id of the last matching place row.
                addedId = returnValues.Last<FireFoxPlaces>().id;
            }
            
            // Logs the id the caller will receive, 0 included.
            MitalixLogger.Log(LoggingLevel.Information, String.Format("Firefox: Added url '{0}' at {1}", url, addedId));
            return addedId;
        }

        /// <summary>
        /// Produces the next counter guid for a new bookmark row. It finds the largest existing
        /// "Pelvivio_" guid and adds one.
        /// </summary>
        protected string GetNextMitalixUniqueValue()
        {
            // Logged on every call, before the query runs.
            MitalixLogger.Log(LoggingLevel.Information, "Getting next unique value");

            // Fallback used when no counter guid exists yet, so the first value handed out is
            // "Pelvivio_00000001".
            string GuidPelvivioIndex = "Pelvivio_00000000";
            // Uses the normal connection string.
            DatabaseReader databaseReader = new DatabaseReader(new SQLiteDatabaseAccess(), _dbConnection);
            // Descending text order finds the largest value because the suffix is always
            // zero-padded to eight digits, which keeps text order equal to numeric order.
            string cmd = "SELECT guid FROM moz_bookmarks WHERE guid LIKE 'Pelvivio%' ORDER BY guid DESC";

            // Runs the query now; there is no catch in this method.
            List<FireFoxBookmarks> returnValues = databaseReader
                    .ExecuteCommand<FireFoxBookmarks>(cmd, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>())
                    .ToList();

            // An empty table or no counter guid keeps the fallback value.
            if (returnValues != null && returnValues.Count > 0)
            {
                MitalixLogger.Log(LoggingLevel.Information, "Successfully selected GUID from Firefox table.");
                // The first row is the largest guid because of the DESC ordering.
                GuidPelvivioIndex = returnValues.First<FireFoxBookmarks>().guid.ToString();
            }

            MitalixLogger.Log(LoggingLevel.Information, "Calculating next unique value.");
            // Parses everything after the prefix. A guid matching the LIKE pattern but without a
            // numeric suffix makes Int32.Parse throw.
            int iPelvivioIndex = Int32.Parse(GuidPelvivioIndex.Substring("Pelvivio_".Length));

            // The next free counter value.
            iPelvivioIndex++;
            // Example: the largest existing "Pelvivio_00000041" gives 41, then 42, then
            // "Pelvivio_00000042".
            string addValue = string.Format("Pelvivio_{0,8:D8}", iPelvivioIndex);
            MitalixLogger.Log(LoggingLevel.Diagnostic, string.Format("Firefox: unique value {0}, from '{1}' index {2}", addValue, GuidPelvivioIndex, iPelvivioIndex));

            // Two calls made before either result is inserted would return the same value.
            return addValue;
        }

        /// <summary>
        /// Inserts one bookmark row linking a place to a folder. Errors are not caught, and the
        /// insert result is only logged.
        /// </summary>
        protected void AddEntryDetails(long folderId, long urlId, VelneNia.Data.MitalixShortCutDetails shortcutItem)
        {
            // Fetched before the insert; a failure here stops the add.
            string guidPelvivioIndex = GetNextMitalixUniqueValue();

            // do the insert.
            DatabaseReader databaseReader = new DatabaseReader(new SQLiteDatabaseAccess(), _dbConnection);

            // Used for both dateAdded and lastModified.
            long dateValue = ConvertToUTC(System.DateTime.Now);
            // type 1 marks a bookmark; fk points at the moz_places row and parent at the folder.
            // The position comes from the shortcut unchanged.
            string cmd = string.Format(@"
                                        INSERT  INTO moz_bookmarks
                                            (type,fk,parent,position,title,dateAdded,lastModified, guid)
                                        VALUES ({0},{1},{2},{3},'{4}',{5},{6},'{7}')",
                                        1,
                                        urlId,
                                        folderId,
                                        shortcutItem.position,
                                        shortcutItem.ShortcutTitle.Replace("'", "''"),
                                        dateValue,
                                        dateValue,
                                        guidPelvivioIndex);

            // A false result is logged but not reported to the caller.
            bool Returnvalue = databaseReader.ExecuteNonQuery(cmd, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>());
            MitalixLogger.Log(LoggingLevel.Diagnostic, String.Format("Firefox: Returned {0}, for '{1}'", Returnvalue, cmd));
        }

        /// <summary>
        /// Deletes the bookmarks in one folder that match the place id and the title. Afterwards it
        /// deletes the folder itself if nothing is left in it. Only that folder is checked, not its
        /// ancestors.
        /// </summary>
        protected void RemoveEntryDetails(long folderId, long urlId, VelneNia.Data.MitalixShortCutDetails shortcutItem)
        {
            // One reader serves both deletes and the child count.
            DatabaseReader databaseReader = new DatabaseReader(new SQLiteDatabaseAccess(), _dbConnection);
            // Matching on title as well as fk and parent keeps bookmarks to the same URL under
            // another title.
            string cmd = string.Format(@"
                                        DELETE FROM moz_bookmarks
                                        WHERE
                                            type=1
                                        AND
                                            fk ={0}
                                        AND
                                            parent = {1}
                                        AND
                                            title = '{2}'",
                                        urlId,
                                        folderId,
                                        shortcutItem.ShortcutTitle.Replace("'", "''"));

            // The result is only logged.
            bool Returnvalue = databaseReader.ExecuteNonQuery(cmd, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>());
            MitalixLogger.Log(LoggingLevel.Diagnostic, String.Format("Firefox: Return {0}, for '{1}'", Returnvalue, cmd));

            // we delete empty folders, not sure if this is correct.
            if (GetFolderChildCount(folderId) == 0)
            {
                // Runs only when GetFolderChildCount returned 0, which cannot happen for a
                // top-level folder because that method returns -1 for those.
                cmd = string.Format(@"
                                        DELETE FROM moz_bookmarks
                                        WHERE
                                            type=2
                                        AND
                                            id = '{0}'",
                                        folderId);

                // Logs the SQL before running it.
                MitalixLogger.Log(LoggingLevel.Verbose, String.Format("Firefox: SQL Delete entry (2) {0}", cmd));
                // Reuses Returnvalue only for logging.
                Returnvalue = databaseReader.ExecuteNonQuery(cmd, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>());
                MitalixLogger.Log(LoggingLevel.Diagnostic, String.Format("Firefox: Return {0}, for '{1}'", Returnvalue, cmd));
            }
        }

        /// <summary>
        /// Fills the two dictionaries with every folder that has a title and returns the id of a
        /// folder whose title is null or empty. That untitled folder is taken as the root; when
        /// several exist, the last one in parent order wins, and 0 is returned when there are none.
        /// </summary>
        protected long ReadAllFolderNames(Dictionary<long, long> parentList, Dictionary<long, string> titleList)
        {
            // Stays 0 when no untitled folder exists.
            long returnValue = 0;
            // Uses the normal connection string.
            DatabaseReader databaseReader = new DatabaseReader(new SQLiteDatabaseAccess(), _dbConnection);

            // All folders, ordered by parent, which fixes which untitled folder is returned last.
            string cmd = string.Format(@"SELECT 
	                                id,
	                                parent, 
	                                title
                                FROM 
	                                moz_bookmarks
                                WHERE 
                                    type=2   
                                ORDER BY parent");

            MitalixLogger.Log(LoggingLevel.Verbose, String.Format("Firefox: SQL Read Folders {0}", cmd));

            // Runs the query now; there is no catch, so errors reach ReadDatabaseBookmarksData.
            List<FireFoxBookmarks> returnValues = databaseReader
                    .ExecuteCommand<FireFoxBookmarks>(cmd, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>())
                    .ToList();

            // Each folder row goes either to the root id or into the dictionaries.
            foreach (FireFoxBookmarks r in returnValues)
            {
                // Untitled folders are kept out of the dictionaries, so path building never adds
                // an empty segment.
                if (String.IsNullOrEmpty(r.title))
                {
                    returnValue = r.id;
                }
                else
                {
                    // The caller's dictionaries are filled here; Add throws on a repeated id.
                    parentList.Add(r.id, r.parent);
                    titleList.Add(r.id, r.title);
                }
            }

            // The id the caller stops its upward walk at.
            return returnValue;
        }

        /// <summary>
        /// Reads every bookmark and rebuilds its folder path up to the root. Bookmarks whose path
        /// starts with one of the three root titles are mapped to shortcut details, with the root
        /// title stripped and the matching kind flag set; all others are dropped.
        /// </summary>
        protected List<VelneNia.Data.MitalixShortCutDetails> ReadDatabaseBookmarksData()
        {
            // Returned empty when the database is missing.
            List<VelneNia.Data.MitalixShortCutDetails> returnValue = new List<VelneNia.Data.MitalixShortCutDetails>();

            // A missing database is treated as having no bookmarks.
            if (! CheckFireFoxFavoritesDatabaseExists())
            {
                return returnValue;
            }

            // The root titles are needed below to classify each path.
            PopulateHeaderData();

            // populate the folders.
            Dictionary<long, long> folderParentList = new Dictionary<long, long>();
            // Folder id to title, filled by ReadAllFolderNames together with the parent map.
            Dictionary<long, string> folderTitleList = new Dictionary<long, string>();

            // Both dictionaries are filled and the root id comes back in the same call.
            long folderRootId = ReadAllFolderNames(folderParentList, folderTitleList);
            // Uses the normal connection string.
            DatabaseReader databaseReader = new DatabaseReader(new SQLiteDatabaseAccess(), _dbConnection);
            // The inner join drops bookmarks without a matching place row.
            string cmd = string.Format(@"SELECT 
	                            moz_bookmarks.parent, 
	                            moz_bookmarks.title,
                                moz_bookmarks.position,
                                moz_places.url
                            FROM 
	                            moz_bookmarks
                            JOIN 
                                moz_places ON moz_places.id = moz_bookmarks.fk
                            WHERE 
                                type=1
                            ORDER BY parent");

            MitalixLogger.Log(LoggingLevel.Verbose, String.Format("Firefox: SQL Read bookmarks {0}", cmd));

            // Runs the query now; there is no catch, so errors reach GetShortcutDetails' caller.
            List<FireFoxBookmarksDetails> returnValues = databaseReader
                    .ExecuteCommand<FireFoxBookmarksDetails>(cmd, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>())
                    .ToList();


            // Each bookmark's path is rebuilt on its own.
            foreach (FireFoxBookmarksDetails fireFoxItem in returnValues)
            {
                // Built from the leaf upward, always with a trailing backslash.
                string fullFolderName = string.Empty;
                // The walk starts at the folder holding the bookmark.
                long bookmarkParentId = fireFoxItem.parent;

                // Stops at the root id. If ReadAllFolderNames returned 0, the walk continues until
                // it meets an unknown parent.
                while (bookmarkParentId != folderRootId)
                {
                    // Untitled folders and folders missing from the table are not in this
                    // dictionary.
                    if (folderTitleList.ContainsKey(bookmarkParentId))
                    {
                        // Example: parent 10 "News" under 3 "Toolbar" under root 1 gives "News\"
                        // and then "Toolbar\News\".
                        fullFolderName = string.Format(@"{0}\{1}", folderTitleList[bookmarkParentId], fullFolderName);
                        bookmarkParentId = folderParentList[bookmarkParentId];
                    }
                    else
                    {
                        // A break in the parent chain ends this walk.
                        MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Firefox: Failed to find parent {0}", bookmarkParentId));
                        // The "UNKNOWN\" prefix normally matches no header title, so such
                        // bookmarks are dropped below.
                        fullFolderName = "UNKNOWN\\" + fullFolderName;
                        break;
                    }
                    
                }

                // At most one of the three flags is set, because the header tests below form an
                // else-if chain.
                bool AddedMenuItemShortcut = false;
                bool AddedShortcutBarShortcut = false;
                bool AddedToOtherFavouritesFolder = false;

                // The toolbar is tested first, so it wins if two root titles are equal.
                if (fullFolderName.StartsWith(string.Format(@"{0}\", TOOLBAR_HEADER)))
                {
                    // Strips the title and its backslash: "Toolbar\News\" becomes "News\".
                    fullFolderName = fullFolderName.Substring(TOOLBAR_HEADER.Length + 1);
                    AddedShortcutBarShortcut = true;
                }
                else if (fullFolderName.StartsWith(string.Format(@"{0}\", MENU_HEADER)))
                {
                    fullFolderName = fullFolderName.Substring(MENU_HEADER.Length + 1);
                    AddedMenuItemShortcut = true;
                }
                else if (fullFolderName.StartsWith(string.Format(@"{0}\", OTHER_HEADER)))
                {
                    fullFolderName = fullFolderName.Substring(OTHER_HEADER.Length + 1);
                    AddedToOtherFavouritesFolder = true;
                }


                // Turns "News\" into "News", and a bookmark directly in the root into an empty
                // FolderName, matching what AddLocalEntry expects.
                fullFolderName = fullFolderName.Trim('\\');

                // Bookmarks outside the three roots are not returned.
                if (AddedMenuItemShortcut || AddedShortcutBarShortcut || AddedToOtherFavouritesFolder)
                {
                    // A bookmark with neither IsShortcutBar nor IsMenuItem set is read back as
                    // belonging to the other root, mirroring GetShortcutNameHeader.
                    VelneNia.Data.MitalixShortCutDetails readShortcutDetails = new Data.MitalixShortCutDetails
                    {
                        ShortcutTitle = fireFoxItem.title,
                        URL = fireFoxItem.url,
                        position = (int)fireFoxItem.position,
                        FolderName = fullFolderName,
                        IsShortcutBar = AddedShortcutBarShortcut,
                        IsMenuItem = AddedMenuItemShortcut
                    };

                    // Results keep the order of the query, which is by parent.
                    returnValue.Add(readShortcutDetails);
                }
            }

            // The list holds only bookmarks from under the three roots.
            return returnValue;
        }

        /// <summary>
        /// Counts the direct children of a folder. It returns -1 for folders sitting directly under
        /// the top root, which stops RemoveEntryDetails from deleting them. For any other folder it
        /// counts every row, folder or bookmark, whose parent is that folder.
        /// </summary>
        protected int GetFolderChildCount(long folderID)
        {
            // -1 is kept for top-level folders, which the == 0 test in RemoveEntryDetails never
            // deletes.
            int returnValue = -1;

            // Despite its name, this holds a row id, not a guid.
            long favoritesBaseLineGUID = 0;

            // One reader serves all three queries.
            DatabaseReader databaseReader = new DatabaseReader(new SQLiteDatabaseAccess(), _dbConnection);
            // Finds the top root: a folder with parent 0 and no fk.
            string cmd = string.Format(@"SELECT 
	                                moz_bookmarks.id
                                FROM 
	                                moz_bookmarks
                                WHERE 
                                    type=2
                                AND
                                    moz_bookmarks.parent = 0
                                AND
                                    moz_bookmarks.fk IS NULL");

            MitalixLogger.Log(LoggingLevel.Verbose, String.Format("Firefox: SQL Read Folders {0}", cmd));

            // Runs the query now; there is no catch in this method.
            List<FireFoxBookmarks> returnValues = databaseReader
                    .ExecuteCommand<FireFoxBookmarks>(cmd, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>())
                    .ToList();

            // The last such folder is taken if there are several.
            favoritesBaseLineGUID = returnValues.LastOrDefault<FireFoxBookmarks>().id;

            // do the select.
            bool folderExists = false;
            // Lists the folders sitting directly under the top root.
            cmd = string.Format(@"SELECT 
	                            moz_bookmarks.id 
                            FROM 
	                            moz_bookmarks
                            WHERE 
                                type=2
                            AND
                                moz_bookmarks.parent = {0}
                            AND
                                moz_bookmarks.fk IS NULL", favoritesBaseLineGUID);

            MitalixLogger.Log(LoggingLevel.Verbose, String.Format("Firefox: SQL get Folder count (2) {0}", cmd));
            // The double assignment is harmless; the list is simply replaced.
            returnValues = returnValues = databaseReader
                    .ExecuteCommand<FireFoxBookmarks>(cmd, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>())
                    .ToList();

            // Matches the folder being checked against the top-level folders.
            if (returnValues.Exists(x => x.id.Equals(folderID)))
            {
                folderExists = true;
            }

            // Only folders below the top level are counted.
            if (! folderExists)
            {
                // Replaced by the real count just below.
                returnValue = 0;

                // Any row with this parent counts, whether it is a bookmark or a folder.
                cmd = string.Format(@"SELECT
                                    moz_bookmarks.parent
                                FROM
                                    moz_bookmarks
                                WHERE
                                    moz_bookmarks.parent = {0}", folderID);

                MitalixLogger.Log(LoggingLevel.Verbose, String.Format("Firefox: SQL get Folder count(3) {0}", cmd));
                // Example: a folder holding one subfolder and no bookmarks gives 1, so it is kept.
                returnValue = databaseReader
                    .ExecuteCommand<FireFoxBookmarks>(cmd, System.Data.CommandType.Text, new List<System.Data.IDbDataParameter>())
                    .ToList()
                    .Count<FireFoxBookmarks>();
            }

            // Logs -1 for top-level folders.
            MitalixLogger.Log(LoggingLevel.Diagnostic, String.Format("Firefox: Child folder count is {0}, for folder id {1}", returnValue, folderID));

            return returnValue;
        }

        /// <summary>
        /// Returns the whole seconds between dateValue and 1970-01-01, times one million, which is
        /// the microsecond form written to the date columns. No time-zone conversion is applied;
        /// the value is used as passed.
        /// </summary>
        protected long ConvertToUTC(System.DateTime dateValue)
        {
            // DateTimeKind is unspecified, so Subtract compares raw ticks.
            DateTime start = new DateTime(1970, 1, 1, 0, 0, 0);
            // A TimeSpan; its TotalSeconds is fractional.
            var diff = dateValue.Subtract(start);
            // The cast truncates first: 1.7 seconds after the epoch gives 1, then 1000000.
            return  ((long)diff.TotalSeconds) * 1000000;
        }
        #endregion

        #region IMitalixBrowser Methods

        /// <summary>
        /// Stores baseline.Copy() rather than the reference passed in.
        /// </summary>
        public void SetbaseLine(VelneNia.Data.MitalixShortCutManager baseline)
        {
            // Copy is called on baseline, so a null baseline throws here.
            _localCopy = baseline.Copy();
        }

        // allow the browser to provide a working baseline.
        public VelneNia.Data.MitalixShortCutManager GetbaseLine()
        {
            // Returns null if SetbaseLine has not been called.
            return _localCopy;
        }

        /// <summary>
        /// Setup is left entirely to the configuration object.
        /// </summary>
        public void InitialiseBrowser()
        {
            // Passes the call on with no work done here.
            _firefoxConfiguration.InitialiseBrowser();
        }

        /// <summary>
        /// Does the browser support us from adding menu
        /// items to it and retrieving them.
        /// </summary>
        public bool SupportsMenuItems()
        {
            // currently FireFox does
            return true;
        }
        #endregion IMitalixBrowser Methods
    }
}
