/*
 * Reads and edits the browser's places database, mapping its bookmark rows to and from an
 * in-memory tree of ordered data items. The tree is built by GetShortcutDetailsIncFolders and kept
 * in _currentEntry. AddEntry, RemoveEntry and UpdateEntryPosition first look items up in that
 * tree, then run SQL against moz_bookmarks and moz_places, and keep the tree in step with their
 * changes. Every query goes through _databaseReader, which only StartTransaction creates, so
 * callers must call StartTransaction first and StopTransaction afterwards. InitialiseBrowser
 * builds the whole database schema from resource scripts when a new profile has just been created.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using VelneNia.Data;
using VelneNia.Interfaces;
using VelneNia.OrderedData;
using LorlaTro.Interfaces;
using BrideRo;
using SolleNor;
using LorlaTro;

namespace VelneNia.BrowserManagers
{
    /// <summary>
    /// Implements IMitalixBrowser on top of a places SQLite file. Instance state holds the database
    /// paths, the three root folder ids, the cached tree and the open reader. None of it is
    /// synchronised, so one instance should be driven by one caller at a time.
    /// </summary>
    public class CynoTecSyncBrowser : IMitalixBrowser, IDisposable
    {
        /// <summary>
        /// Used for the directory and file checks, for creating the database folder, and for
        /// deleting a database that could not be built.
        /// </summary>
        private IMitalixFileSystem _mitalixFileSystem;

        /// <summary>
        /// Kept so that InitialiseBrowser can initialise the profile and then read
        /// HasProfileBeenCreated.
        /// </summary>
        private IFirefoxConfiguration _firefoxConfiguration;
        /// <summary>
        /// Folder part of the database path after environment variables are expanded. It is set
        /// once in the constructor.
        /// </summary>
        private string _dbLocation = string.Empty;
        private string _dbFileSpec = string.Empty;
        /// <summary>
        /// Plain connection string. In the code shown, the reader and the creation step are both
        /// opened with _dbConnectionCreate, not with this one.
        /// </summary>
        private string _dbConnection = string.Empty;
        private string _dbConnectionCreate = string.Empty;

        /// <summary>
        /// Fixed guid values of the three root rows. The load switch matches each row's guid
        /// against them to find the toolbar, menu and unfiled roots.
        /// </summary>
        private const string TOOLBAR_HEADER_GUID       = "toolbar_____";
        private const string MENU_HEADER_GUID          = "menu________";
        private const string OTHER_HEADER_GUID         = "unfiled_____";

        private string TOOLBAR_HEADER = string.Empty;
        private string MENU_HEADER = string.Empty;
        private string OTHER_HEADER = string.Empty;

        /// <summary>
        /// Ids of the root rows, filled in while GetShortcutDetailsIncFolders walks its result
        /// rows. They stay 0 until the tree has been loaded once.
        /// </summary>
        private long _toolbarId;
        private long _menuId;
        private long _otherId;

        /// <summary>
        /// Root of the cached tree, or null before the first load. Its children are the toolbar,
        /// other and menu folders, renamed to the shortcut manager's bar titles. Add, remove and
        /// update all search it by those titles.
        /// </summary>
        private IMitalixOrderedDataItem _currentEntry;
        /// <summary>
        /// Only stored and handed back by SetFolderBaseLine and GetFolderBaseLine. Nothing in this
        /// class reads its contents.
        /// </summary>
        private IMitalixOrderedDataItem _baseline;
        /// <summary>
        /// Created fresh on each StartTransaction, together with the reader that wraps it.
        /// </summary>
        private SQLiteDatabaseAccess _databaseConnection;
        /// <summary>
        /// Shared reader behind every query in this class. It is null until StartTransaction and is
        /// reset to null by StopTransaction.
        /// </summary>
        private DatabaseReader _databaseReader;

        public CynoTecSyncBrowser(IFirefoxConfiguration firefoxConfiguration,IMitalixFileSystem mitalixFileSystem)
        {
            _dbLocation = Environment.ExpandEnvironmentVariables(firefoxConfiguration.GetPlacesLocations()[0]);
            _dbFileSpec = Path.Combine(_dbLocation, firefoxConfiguration.GetPlacesFilename()).Replace('\\', Path.DirectorySeparatorChar);
            _dbConnection = string.Format("Data Source={0};Version=3;New=False;Compress=True;", _dbFileSpec);
            _dbConnectionCreate = string.Format("{0}PRAGMA page_size=32768;", _dbConnection);
            _mitalixFileSystem = mitalixFileSystem;
            _firefoxConfiguration = firefoxConfiguration;
        }

        /// <summary>
        ///  Return the browser name.
        /// </summary>
        public BrowserName GetBrowserName()
        {
            return BrowserName.Firefox;
        }

        /// <summary>
        ///  Return true if the database exists, checking both the folder access and file existance.
        /// </summary>
        protected bool CheckFireFoxFavoritesDatabaseExists()
        {
            // Checks the folder first so the log says which part is missing: a missing folder
            // reports the location, and a missing file in an existing folder reports the full file
            // spec.
            if (!_mitalixFileSystem.DirectoryExists(_dbLocation))
            {
                MitalixLogger.Log(LoggingLevel.INFO, string.Format("Firefox: failed to find Db location '{0}'", _dbLocation));
                return false;
            }

            if (!_mitalixFileSystem.FileExists(_dbFileSpec))
            {
                MitalixLogger.Log(LoggingLevel.INFO, string.Format("Firefox: failed to find favorites Db '{0}'", _dbFileSpec));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Recursively process folder.
        /// </summary>
        protected bool ProcessAddFolderChildren(IMitalixOrderedDataItem newItem)
        {
            // recurse through all the folders children and add them
            foreach (var loopItem in newItem.GetContainerItems())
            {
                // Walks the children depth first. The caller must already have set newItem's
                // internal id, because every child row is inserted under that id and the cast
                // fails on null.
                if (loopItem.Isfolder()) // process folders recursively!!!
                {
                    MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Firefox: Adding folder item '{0}'", loopItem.dataTitle()));
                    // The folder row is inserted before its children are handled, because the id
                    // it returns becomes the parent id for the recursive call.
                    loopItem.SetInternalId(AddFolderDetails((long)newItem.dataInternalId(), loopItem));

                    // A failure anywhere below stops the whole walk. Rows already inserted for
                    // earlier siblings and ancestors stay in the database.
                    if (!ProcessAddFolderChildren(loopItem))
                    {
                        return false;
                    }
                }
                else  // process entries
                {
                    MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Firefox: Adding item '{0}' to parent '{1}' ({2})",
                            loopItem.dataTitle(), newItem.dataTitle(), newItem.dataInternalId()));

                    // Entries tagged for a browser are only added when the tag matches the enum
                    // name that GetBrowserName returns. Untagged entries are always added, and
                    // entries tagged for another browser are skipped without error.
                    if ((string.IsNullOrEmpty(loopItem.BrowserSpecificFavourite)) ||            // browser specific favourite check
                        (loopItem.BrowserSpecificFavourite.Equals(GetBrowserName().ToString())))
                    {
                        // Looks up the URL and creates its moz_places row if needed. A result of 0
                        // means both the lookup and the insert produced no id.
                        long urlID = FindURLId(loopItem.dataTitle(), loopItem.dataURL(), true);
                        if (urlID == 0)
                        {
                            MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Firefox: Adding item '{0}' to parent '{1}' ({2})",
                                    loopItem.dataTitle(), newItem.dataTitle(), newItem.dataInternalId()));
                            return false;
                        }
                        // The new bookmark row's id is written back onto the child item, so later
                        // removes and position updates can address it.
                        loopItem.SetInternalId(AddEntryDetails((long)newItem.dataInternalId(), urlID, loopItem));
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Add an entry item into the specified folder. Position is ignored in this shortcut.
        /// </summary>
        protected bool AddLocalEntry(SHORTCUT_TYPE shortcutType, string folder, IMitalixOrderedDataItem newItemSource)
        {
            // SetInternalId and the tree insertion below change the item, so working on a copy
            // leaves the caller's object with its original ids.
            var newItem = newItemSource.CreateCopy();   // we need to action on a copy!

            MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Firefox: Adding entry '{0}' at folder '{1}'", newItem.dataTitle(), folder));

            // The shortcut type picks which root folder (bar, menu or other) the folder path is
            // resolved under.
            string menu = GetShortcutMenu(shortcutType);
            var menuInMemory = _currentEntry.FindFolderEntry(menu); // menu
            if (menuInMemory == null)
            {
                MitalixLogger.Log(LoggingLevel.CRITICAL, string.Format("Firefox: Adding entry '{0}'. {1} does not exist", newItem.dataTitle(), menu));
                return false;
            }

            var folderInMemory = menuInMemory.FindFolderEntry(folder); // folder
            // A missing target folder is created in the database through AddFolder, and the
            // in-memory menu then gets an entry carrying the returned id.
            if (folderInMemory == null) // folder missing so we create it
            {
                MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Firefox: Adding missing folder '{0}'", folder));
                long internalId = AddFolder(menuInMemory, folder, -1);
                folderInMemory = menuInMemory.AddFolderEntry(folder);
                folderInMemory.SetInternalId(internalId);
            }

            // now add the real entry
            if (newItem.Isfolder())
            {
                // Folder items are only inserted when no folder with that title already sits
                // directly in the target folder. Either way newItem ends up with a real id, which
                // ProcessAddFolderChildren needs.
                if (folderInMemory.FindFolderEntry(newItem.dataTitle()) == null)
                {
                    MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Firefox: Adding folder item '{0}'", newItem.dataTitle()));
                    // The database row is inserted first so the id it returns can be set on the
                    // item before the item joins the tree.
                    newItem.SetInternalId(AddFolderDetails((long)folderInMemory.dataInternalId(), newItem));
                    folderInMemory.UseContainerEntry(true);
                    folderInMemory.AddChildItem(newItem);
                    folderInMemory.UseContainerEntry(true);
                }
                else // the folder is there already: its children go under its id
                {
                    newItem.SetInternalId(folderInMemory.FindFolderEntry(newItem.dataTitle()).dataInternalId());
                }

                // recurse through all the folders children and add them
                if (!ProcessAddFolderChildren(newItem)) {
                    MitalixLogger.Log(LoggingLevel.CRITICAL, string.Format("Failed to add item {0}.'", newItem.dataURL()));
                    return false;
                }
            }
            else // add the actual entry
            {
               long urlID = FindURLId(newItem.dataTitle(), newItem.dataURL(), true);
               // When no URL id can be found or created, nothing is inserted and the method still
               // reaches the final return true.
               if (urlID > 0)
               {
                   try
                   {                    
                       MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Firefox: Adding item '{0}' to parent '{1}' ({2})",
                            newItem.dataTitle(), folderInMemory.dataTitle(), newItem.dataInternalId()));

                       // The position stored in the row is whatever position the copied item
                       // carries.
                       newItem.SetInternalId(AddEntryDetails((long)folderInMemory.dataInternalId(), urlID, newItem));    // add the entry details
                       folderInMemory.UseContainerEntry(true);
                       // The tree gets a further copy, so the item placed in the tree and newItem
                       // are separate objects.
                       folderInMemory.AddChildItem(newItem.CreateCopy());
                       folderInMemory.UseContainerEntry(true);
                   }
                   catch (Exception e)
                   {
                       // A failure while inserting is logged only. The method still returns true
                       // afterwards.
                       MitalixLogger.Log(LoggingLevel.CRITICAL, e, string.Format("Failed to add item into '{0}' for entry '{1}'", folderInMemory.dataTitle(), folderInMemory.dataInternalId()));
                   }
               }
            }
            MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Firefox: Adding entry '{0}' ... completed", newItem.dataTitle()));
            // Returns true on every path except a missing root menu or a failure while adding a
            // folder's children.
            return true;
        }


        /// <summary>
        /// Create the Firefox places.sqlite database. We assume the directory exists. If we can't do that return false
        /// </summary>
        private bool CreatePlacesSqliteDatabase()
        {
            // Uses its own database access object and reader, separate from the transaction
            // reader, and disposes them when the using block ends.
            var databaseAccess = new SQLiteDatabaseAccess();

            // The reader is built before the directory and file are checked and created. Every
            // statement below runs through it once those exist.
            using (var db = new DatabaseReader(databaseAccess, _dbConnectionCreate))
            {
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Firefox: Attempting to create places.sqlite");

                // create directory if needed
                if (!_mitalixFileSystem.DirectoryExists(_dbLocation))
                {
                    // A folder that cannot be created ends the build before any file or SQL work
                    // is attempted.
                    if (!_mitalixFileSystem.CreateDirectory(_dbLocation))
                    {
                        MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Firefox: Failed to create directory: '{0}'", _dbLocation));
                        return false;
                    }
                }
                
                //create places file if needed
                if (!_mitalixFileSystem.FileExists(_dbFileSpec))
                {
                    MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Firefox: Creating places.sqlite database:  '{0}'", _dbFileSpec));
                    // create database
                    databaseAccess.CreateDatabase(_dbFileSpec);
                }
                
                // create base firefox places structure
                if (!db.ExecuteNonQuery(Resource.PragmaSetPageSize, CommandType.Text, new List<IDbDataParameter>()))
                {
                    // The steps run in a fixed order: page size first, then each table with its
                    // indexes and seed data, and the schema version last. Each group uses ||, so
                    // the first failing statement ends the group and no later statement in it
                    // runs.
                    MitalixLogger.Log(LoggingLevel.ERROR, "Firefox: Failed to set pragma for page size.");
                    return false;
                }

                // Tables and indexes are created in separate statements; an index statement only
                // runs when the ones before it in the same condition succeeded.
                if (!db.ExecuteNonQuery(Resource.CreateTablePlaces, CommandType.Text, new List<IDbDataParameter>()) ||
                    !db.ExecuteNonQuery(Resource.CreateIndexPlacesURLHash, CommandType.Text, new List<IDbDataParameter>()) ||
                    !db.ExecuteNonQuery(Resource.CreateIndexPlacesHost, CommandType.Text, new List<IDbDataParameter>()) ||
                    !db.ExecuteNonQuery(Resource.CreateIndexPlacesVisitCount, CommandType.Text, new List<IDbDataParameter>()) ||
                    !db.ExecuteNonQuery(Resource.CreateIndexPlacesFrequency, CommandType.Text, new List<IDbDataParameter>()) ||
                    !db.ExecuteNonQuery(Resource.CreateIndexPlacesLastVisitDate, CommandType.Text, new List<IDbDataParameter>()) ||
                    !db.ExecuteNonQuery(Resource.CreateIndexPlacesGuidUnique, CommandType.Text, new List<IDbDataParameter>()))
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, "Firefox: Failed to create places table.");
                    return false;
                }

                if (!db.ExecuteNonQuery(Resource.CreateTableHistoryVisited, CommandType.Text, new List<IDbDataParameter>()) ||
                    !db.ExecuteNonQuery(Resource.CreateIndexHistoryVisitsPlaceDate, CommandType.Text, new List<IDbDataParameter>()) ||
                    !db.ExecuteNonQuery(Resource.CreateIndexHistroyVisitsDate, CommandType.Text, new List<IDbDataParameter>()) ||
                    !db.ExecuteNonQuery(Resource.CreateIndexHistroyVisitsFrom, CommandType.Text, new List<IDbDataParameter>()))
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, "Firefox: Failed to create history visited table.");
                    return false;
                }

                if (!db.ExecuteNonQuery(Resource.CreateTableInputHistory, CommandType.Text, new List<IDbDataParameter>()))
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, "Firefox: Failed to create input history table.");
                    return false;
                }

                if (!db.ExecuteNonQuery(Resource.CreateTableBookmarks, CommandType.Text, new List<IDbDataParameter>()) ||
                    !db.ExecuteNonQuery(Resource.CreateTableBookmarksDeleted, CommandType.Text, new List<IDbDataParameter>()) ||
                    !db.ExecuteNonQuery(Resource.CreateIndexBookmarkItem, CommandType.Text, new List<IDbDataParameter>()) ||
                    !db.ExecuteNonQuery(Resource.CreateIndexBookmarkParent, CommandType.Text, new List<IDbDataParameter>()) ||
                    !db.ExecuteNonQuery(Resource.CreateIndexBookmarkLastModified, CommandType.Text, new List<IDbDataParameter>()) ||
                    !db.ExecuteNonQuery(Resource.CreateIndexBookmarkDateAdded, CommandType.Text, new List<IDbDataParameter>()) ||
                    !db.ExecuteNonQuery(Resource.CreateIndexBookmarkGuidUnique, CommandType.Text, new List<IDbDataParameter>()))
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, "Firefox: Failed to create bookmarks table.");
                    return false;
                }

                // Seeds the base folder rows once the bookmarks table and its indexes exist. This
                // is where the root rows come from that the load step finds by guid.
                if (!db.ExecuteNonQuery(Resource.CreateBookmarkBaseFolders, CommandType.Text, new List<IDbDataParameter>()))
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, "Firefox: Failed to set base table data.");
                    return false;
                }

                if (!db.ExecuteNonQuery(Resource.CreateTableKeywords, CommandType.Text, new List<IDbDataParameter>()) ||
                    !db.ExecuteNonQuery(Resource.CreateIndexKeywordsPlacesPostData, CommandType.Text, new List<IDbDataParameter>()))
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, "Firefox: Failed to create keywords table.");
                    return false;
                }

                if (!db.ExecuteNonQuery(Resource.CreateTableAnnoAttributes, CommandType.Text, new List<IDbDataParameter>()) ||
                    !db.ExecuteNonQuery(Resource.CreateAnonAttributesBaseData, CommandType.Text, new List<IDbDataParameter>()))
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, "Firefox: Failed to create anno attribute table and data.");
                    return false;
                }

                if (!db.ExecuteNonQuery(Resource.CreateTableAnnos, CommandType.Text, new List<IDbDataParameter>()) ||
                    !db.ExecuteNonQuery(Resource.CreateIndexAnnosPlaceAttribute, CommandType.Text, new List<IDbDataParameter>()))
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, "Firefox: Failed to create annos table.");
                    return false;
                }

                if (!db.ExecuteNonQuery(Resource.CreateTableItemsAnnos, CommandType.Text, new List<IDbDataParameter>()) ||
                    !db.ExecuteNonQuery(Resource.CreateIndexItemsAnnosItemAttribute, CommandType.Text, new List<IDbDataParameter>()))
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, "Firefox: Failed to create items annos table.");
                    return false;
                }

                // hosts
                if (!db.ExecuteNonQuery(Resource.CreateTableHosts, CommandType.Text, new List<IDbDataParameter>()))
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, "Firefox: Failed to create hosts table.");
                    return false;
                }

                // Sets the schema version last, so a database that stops partway through never
                // carries a version.
                if (!db.ExecuteNonQuery(Resource.FireFoxSchemaVersion52, CommandType.Text, new List<IDbDataParameter>()))
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, "Firefox: Failed to set schema version.");
                    return false;
                }
            }
            MitalixLogger.Log(LoggingLevel.VERBOSE, "Firefox: Successfully created places.sqlite");
            // Success is only reported when the folder and the file can both be seen afterwards.
            return CheckFireFoxFavoritesDatabaseExists();
        }


        /// <summary>
        /// get all child ids for folder item
        /// </summary>
        protected List<long> GetChildIds(IMitalixOrderedDataItem parentItem)
        {
            // Builds a pre-order list of every descendant id. For a folder holding entry 5 and
            // subfolder 6, where 6 holds entry 7, the list is [5, 6, 7]. The parent's own id is
            // not included.
            var childIDs = new List<long>();

            // recurse through all the folders children and add them
            foreach (var childItem in parentItem.GetContainerItems())
            {
                childIDs.Add((long)childItem.dataInternalId());

                if (childItem.Isfolder()) // process folders recursively!!!
                {
                    // The recursion goes as deep as the folder nesting, and each level copies its
                    // children's ids into its own list.
                    childIDs.AddRange(GetChildIds(childItem));
                }
            }
            return childIDs;
        }

        /// <summary>
        /// Get the menu item for the shortcut type.
        /// </summary>
        private string GetShortcutMenu(SHORTCUT_TYPE shortcutType)
        {
            // Bar maps to the shortcut bar title, Menu to the menu title, and every other shortcut
            // type falls through to the "other" bar.
            string menu = MitalixShortCutManager.BAR_OTHER;

            switch (shortcutType)
            {
                case SHORTCUT_TYPE.Bar:
                    menu = MitalixShortCutManager.BAR_SHORTCUT;
                    break;
                case SHORTCUT_TYPE.Menu:
                    menu = MitalixShortCutManager.BAR_MENU;
                    break;
            }
            return menu;
        }

        /// <summary>
        /// Resolves a folder exactly one level below the chosen root menu in the cached tree. It
        /// logs which level is missing and returns null when either the menu or the folder is not
        /// there.
        /// </summary>
        private IMitalixOrderedDataItem FindFolder(string menu, string folder)
        {
            var menuInMemory = _currentEntry.FindFolderEntry(menu);            // find menu
            if (menuInMemory == null)
            {
                MitalixLogger.Log(LoggingLevel.CRITICAL, string.Format("Firefox: Adding entry failed. {0} does not exist", menu));
                return null;
            }

            var folderInMemory = menuInMemory.FindFolderEntry(folder);             // find folder
            if (folderInMemory == null)
            {
                MitalixLogger.Log(LoggingLevel.CRITICAL, string.Format("Firefox: Adding entry failed. {0} does not exist", folder));
                return null;
            }
            MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Firefox: Found item {0}", folder));
            return folderInMemory;
        }

        /// <summary>
        /// Remove entry from the in memory copy. The data item is removed from diectory.
        /// </summary>
        protected bool RemoveLocalEntry(SHORTCUT_TYPE shortcutType, string folder, string title, string url)
        {
            // Collects the result instead of returning early, so a failed database delete still
            // lets the in-memory removal run. Either failure makes the result false.
            bool returnValue = true;

            string menu = GetShortcutMenu(shortcutType);
            var folderInMemory = FindFolder(menu, folder);   // find folder
            if (folderInMemory == null)
            {
                return false;
            }

            var item = folderInMemory.FindChildEntry(title, url);       // find child
            if (item == null)
            {
                MitalixLogger.Log(LoggingLevel.CRITICAL, string.Format("Firefox: Adding entry '{0}' failed. {1} does not exist", title, title));
                return false;
            }

            // An empty or null URL marks the target as a folder, so all of its descendant rows are
            // deleted before the folder row itself.
            if (string.IsNullOrEmpty(url))  // its a folder, pull out all child entries
            {
              foreach (long childId in GetChildIds(item))
              {
                // The first descendant that fails to delete ends the method. The folder row and
                // the in-memory entry are then left in place, and descendants deleted earlier stay
                // deleted.
                if (!RemoveEntryDetails(childId))
                {
                    MitalixLogger.Log(LoggingLevel.CRITICAL, string.Format("Firefox: Failed to remove entry '{0}'.", title));
                    return false;
                }
              }
            }

            // remove the entry from Db
            if (!RemoveEntryDetails((long)item.dataInternalId()))
            {
                MitalixLogger.Log(LoggingLevel.CRITICAL, string.Format("Firefox: Failed to remove entry '{0}'.", item.dataURL()));
                returnValue = false;
            }

            // now remove from the in memory copy next.
            if (!folderInMemory.RemoveChildItem(title, url))
            { 
                // The in-memory removal is matched by title and URL again, so the cached tree
                // drops the same item that was deleted from the database.
                MitalixLogger.Log(LoggingLevel.CRITICAL, string.Format("Firefox: Failed to remove child entry '{0}'.", title));
                returnValue = false;
            }

            MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Firefox: Removing entry '{0}' ... completed", title));
            return returnValue;
        }

        /// <summary>
        /// Add the folder to the tree
        /// </summary>
        /// <returns></returns>
        protected long AddFolder(IMitalixOrderedDataItem parentTree, string folderNameToAdd, int position)
        {
            // parentId follows the walk down the path. After the loop it holds the id of the
            // deepest folder, which the method returns.
            long parentId = (long)parentTree.dataInternalId();
            var tree = parentTree;
            string treeChecked = parentTree.dataTitle();

            // split folders when needed
            foreach (var folderName in folderNameToAdd.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Empty segments were removed by the split, so "\Work\" behaves like "Work". An
                // empty path skips the loop and returns the parent's own id.
                treeChecked = treeChecked + @"\" + folderName;
                // Levels that already exist are reused. For "Work\Tools" where only Work exists,
                // the walk moves into Work, inserts Tools under Work's id, and returns the id of
                // Tools.
                if (tree.FindFolderEntry(folderName) != null) // folder already exists?
                {
                    tree = tree.FindFolderEntry(folderName);
                    parentId = (long)tree.dataInternalId();
                }
                else // new entry
                {
                    // A new level is inserted into the database first, and its returned id then
                    // becomes the parent for the next segment.
                    var data = new MitalixOrderedData(folderName, string.Empty, -1, parentId, string.Empty);
                    parentId = AddFolderDetails(parentId, data);  // update db
                    data.SetInternalId(parentId);       // update copy data

                    // The new level is attached to the cached tree and looked up again, so the
                    // next segment searches the live tree node.
                    tree.UseContainerEntry(true);
                    tree.AddChildItem(data, -1);
                    tree = tree.FindFolderEntry(folderName); // update copy list
                }
            }
            return parentId;
        }

        /// <summary>
        /// Find the URL id. Return 0 for not found
        /// </summary>
        protected long FindURLId(string title, string url, bool addURL)
        {
            // Collects the ids in a list, so that "not found" and "failed" both come out as 0
            // through FirstOrDefault.
            var returnValue = new List<long>();

            try
            {
                // Single quotes are doubled so that a URL containing an apostrophe still forms a
                // valid SQL string literal. The match is on the exact URL text.
                string sqlCmd = string.Format(@"
                                        SELECT 
                                            id
                                        FROM 
	                                        moz_places
                                        WHERE 
                                            url = '{0}'
                                        ", url.Replace("'", "''"));
                _databaseReader.ExecuteCommand<FireFoxPlaces>(sqlCmd, CommandType.Text, new List<IDbDataParameter>()).ToList().ForEach(x => returnValue.Add(x.id));
                // A new moz_places row is only created when nothing matched and the caller asked
                // for it. Otherwise an unknown URL yields 0.
                if (returnValue.Count == 0 && addURL)
                {
                    returnValue.Add(AddURL(title, url));
                }
            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.CRITICAL, e, string.Format("Firefox: Failed to find the URL {0}", url));
                // Clearing the list turns any exception, including one raised inside AddURL, into
                // a result of 0.
                returnValue.Clear();
            }

            MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Firefox: Found url '{0}' at {1}", url, returnValue.FirstOrDefault()));
            // When several rows share the URL, the first row returned is used.
            return returnValue.FirstOrDefault();
        }

        /// <summary>
        /// Add a URL using the supplied data. (a URL can have multiple entries pointing to it)
        /// </summary>
        protected long AddURL(string title, string url)
        {
            // Stays 0 when the follow-up select finds no row, and callers treat 0 as failure.
            long returnValue = 0;

            string reverseHost = string.Empty;
            // Stored as microseconds since the epoch through ConvertToUTC, so the visit date uses
            // the same scale as the bookmark dates.
            long lastVisitDateTime = ConvertToUTC(DateTime.Now);
            // The new place row gets an empty reversed host, zero visit, hidden and typed values,
            // and the current time as its last visit. Title and URL have their quotes doubled.
            string sqlCmd = string.Format(@"
                                        INSERT  INTO moz_places
                                            (url,title,rev_host,visit_count,hidden,typed,last_visit_date)
                                        VALUES ('{0}','{1}','{2}',{3}, {4}, {5}, {6})",
                                        url.Replace("'", "''"),
                                        title.Replace("'", "''"),
                                        reverseHost,
                                        0,
                                        0,
                                        0,
                                        lastVisitDateTime);
            
            // The insert's result is only logged. Whether an id comes back is decided by the
            // select that follows.
            bool queryResults = _databaseReader.ExecuteNonQuery(sqlCmd, CommandType.Text, new List<IDbDataParameter>());
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Return {0}, for '{1}'", queryResults, sqlCmd));
            
            // Reads the row back by URL, title and empty reversed host.
            sqlCmd = string.Format(@"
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
                                        ", url.Replace("'", "''"), title.Replace("'", "''"), reverseHost);

            var returnValueArray= _databaseReader.ExecuteCommand<FireFoxPlaces>(sqlCmd, CommandType.Text, new List<IDbDataParameter>()).ToList();
            if ((returnValueArray != null) && (returnValueArray.Count > 0))
            {
                // Takes the last matching row, so when earlier identical rows exist the id
                // returned is the last one the select gives back.
                returnValue = returnValueArray.Last().id;
            }
            
            MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Firefox: Added url '{0}' at {1}", url, returnValue));
            return returnValue;
        }

        /// <summary>
        /// Generate a new unique id for use as a guid.
        /// </summary>
        protected string GetNextMitalixUniqueValue()
        {
            MitalixLogger.Log(LoggingLevel.VERBOSE, "Getting next unique value");
            // Fallback used when no "Pelv" guid exists yet, so the first value handed out is
            // "Pelv00000001".
            string returnValue = "Pelv00000000";

            // Read the largest Pelvivio_ found, from that we calculate the next value.
            string sqlCmd = "SELECT guid FROM moz_bookmarks WHERE guid LIKE 'Pelv%' ORDER BY guid DESC";
            // The eight-digit suffix is zero-padded, so sorting the text descending also sorts the
            // numbers descending, and the first row holds the highest one.
            var idList = _databaseReader.ExecuteCommand<FireFoxBookmarks>(sqlCmd, CommandType.Text, new List<IDbDataParameter>()).ToList();
            if ((idList != null) && (idList.Count > 0)) // gotcha, pick up latest guid!
            {
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Successfully selected GUID from Firefox table.");
                returnValue = idList.First().guid;
            }

            MitalixLogger.Log(LoggingLevel.VERBOSE, "Calculating next unique value.");
            // Everything after the four-letter prefix is parsed as an integer. "Pelv00000041"
            // gives 41, becomes 42, and is formatted back as "Pelv00000042". A suffix that is not
            // a number makes int.Parse throw.
            int intValueIndex = int.Parse(returnValue.Substring(4));
            intValueIndex++;

            // The D8 format pads to eight digits, which keeps the text ordering used above in line
            // with the numeric ordering.
            string newId = string.Format("Pelv{0,8:D8}", intValueIndex);
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Firefox: unique value {0}, from '{1}' index {2}", newId, returnValue, intValueIndex));
            return newId;
        }

        /// <summary>
        /// Get the id of the inserted guid. Returns 0 for failed to add 
        /// </summary>
        protected long GetGuidId(string guidToFind)
        {
            // Stays 0 when no row has the guid, which the insert helpers pass back as their
            // failure value.
            long addedId = 0;
            // Selects by guid alone, with the same column list as the full tree load so the same
            // row type can read it.
            string sqlCmd = string.Format(@"SELECT 
                                    moz_bookmarks.id,
                                    moz_bookmarks.type,
    	                            moz_bookmarks.parent, 
	                                moz_bookmarks.title,
                                    moz_bookmarks.position,
                                    moz_places.url,
                                    moz_bookmarks.guid
                                FROM 
	                                moz_bookmarks
						        LEFT OUTER JOIN 
							        moz_places ON moz_places.id = moz_bookmarks.fk
                                WHERE 
                                    moz_bookmarks.guid='{0}'
                                ORDER BY moz_bookmarks.type desc, moz_bookmarks.id", guidToFind.Replace("'", "''"));
            
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Firefox: SQL Read id for GUID {0}", guidToFind));

            // If several rows share the guid, the loop leaves addedId holding the id of the last
            // row in the ordering.
            foreach (var x in _databaseReader.ExecuteCommand<FireFoxBookmarkFullList>(sqlCmd, CommandType.Text, new List<IDbDataParameter>()))
            {
                addedId = x.id;
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Firefox: \t\t{0}", addedId));
            }
            return addedId;
        }

        /// <summary>
        /// Add the actual entry details.
        /// </summary>
        protected long AddEntryDetails(long folderId, long urlId, IMitalixOrderedDataItem shortcutItem)
        {
            // Each insert takes a fresh guid, so that the row can be found again and its id read
            // straight after the insert.
            string pageGuid = GetNextMitalixUniqueValue();

            long dateValue = ConvertToUTC(DateTime.Now);

            // Writes an item row linked to the place id through fk and placed under folderId.
            // dateAdded and lastModified get the same timestamp.
            string sqlCmd = string.Format(@"
                                        INSERT  INTO moz_bookmarks
                                            (type,fk,parent,position,title,dateAdded,lastModified, guid)
                                        VALUES ({0},{1},{2},{3},'{4}',{5},{6},'{7}')",
                                        (int)FireFoxBookmarkType.Item,
                                        urlId,
                                        folderId,
                                        shortcutItem.dataPosition(),
                                        shortcutItem.dataTitle().Replace("'", "''"),
                                        dateValue,
                                        dateValue,
                                        pageGuid);
            bool queryResults = _databaseReader.ExecuteNonQuery(sqlCmd, CommandType.Text, new List<IDbDataParameter>());
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Firefox: Returned {0}, for '{1}'", queryResults, sqlCmd));
            // The guid lookup returns 0 when the insert did not produce a row.
            return GetGuidId(pageGuid); // return the inserted record links to our guid. This gets the id we use later on.
        }

        /// <summary>
        /// Add the folder details. The folder id is the parent folder
        /// </summary>
        protected long AddFolderDetails(long folderId, IMitalixOrderedDataItem shortcutItem)
        {
            // Same pattern as AddEntryDetails, but the row is written with the folder type and no
            // fk column, so no place is linked to it.
            string pageGuid = GetNextMitalixUniqueValue();

            long dateValue = ConvertToUTC(DateTime.Now);

            string sqlCmd = string.Format(@"
                                        INSERT  INTO moz_bookmarks
                                            (type,parent,position,title,dateAdded,lastModified, guid)
                                        VALUES ({0},{1},{2},'{3}',{4},{5},'{6}')",
                                        (int)FireFoxBookmarkType.Folder,
                                        folderId,
                                        shortcutItem.dataPosition(),
                                        shortcutItem.dataTitle().Replace("'", "''"),
                                        dateValue,
                                        dateValue,
                                        pageGuid);
            bool queryResults = _databaseReader.ExecuteNonQuery(sqlCmd, CommandType.Text, new List<IDbDataParameter>());
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Firefox: Returned {0}, for '{1}'", queryResults, sqlCmd));
            // The returned id becomes the parent id for anything later added inside this folder.
            return GetGuidId(pageGuid); // return the inserted record links to our guid. This gets the id we use later on.
        }

        /// <summary>
        /// Remove the specified record from the database.
        /// </summary>
        protected bool RemoveEntryDetails(long recordId)
        {
            // Deletes by row id only. Child rows are not removed here, which is why
            // RemoveLocalEntry deletes the descendants itself.
            string sqlCmd = string.Format(@"
                                        DELETE FROM moz_bookmarks
                                        WHERE
                                            id={0}
                                         ", recordId);
            bool returnValue = _databaseReader.ExecuteNonQuery(sqlCmd, CommandType.Text, new List<IDbDataParameter>());
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Firefox: Return {0}, for '{1}'", returnValue, sqlCmd));
            return returnValue;
        }

        /// <summary>
        /// Returns bookmarks count, -1 for a root folder, no records yields 0
        /// </summary>
        protected int GetFolderChildCount(long folderID)
        {
            // Starts at -1, which is only kept when folderID turns out to be a direct child of the
            // top-level row.
            int childCount = -1;

            long menuFolderID = 0;
            // Finds rows of type 2 with parent 0 and no linked place. If more than one matches,
            // the last one is used.
            string sqlCmd = @"SELECT 
	                                moz_bookmarks.id
                                FROM 
	                                moz_bookmarks
                                WHERE 
                                    type=2
                                AND
                                    moz_bookmarks.parent = 0
                                AND
                                    moz_bookmarks.fk IS NULL";
            
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Firefox: SQL Read Folders {0}", sqlCmd));
            menuFolderID = _databaseReader.ExecuteCommand<FireFoxBookmarks>(sqlCmd, CommandType.Text, new List<IDbDataParameter>()).
                ToList().LastOrDefault().id;

            // check if this is a root folder
            bool isRootFolder = false;
            // Lists the direct type-2, place-less children of that top-level row. If folderID is
            // among them, it is treated as a root folder and no count is made.
            sqlCmd = string.Format(@"SELECT 
	                            moz_bookmarks.id 
                            FROM 
	                            moz_bookmarks
                            WHERE 
                                type=2
                            AND
                                moz_bookmarks.parent = {0}
                            AND
                                moz_bookmarks.fk IS NULL", menuFolderID);

            
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Firefox: SQL get Folder count (2) {0}", sqlCmd));
            if (_databaseReader.ExecuteCommand<FireFoxBookmarks>(sqlCmd, CommandType.Text, new List<IDbDataParameter>()).
                ToList().Exists(x => x.id.Equals(folderID)))
            {
                isRootFolder = true;
            }
            
            if (!isRootFolder)  // get children entries, not root
            {
                // For any other folder, the count is the number of rows whose parent is folderID.
                // An empty folder gives 0.
                childCount = 0;
                // select child data
                 sqlCmd = string.Format(@"SELECT
                                    moz_bookmarks.parent
                                FROM
                                    moz_bookmarks
                                WHERE
                                    moz_bookmarks.parent = {0}", folderID);

                 MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Firefox: SQL get Folder count(3) {0}", sqlCmd));
                 // Only direct children are counted. Rows inside subfolders are not included.
                 childCount = _databaseReader.ExecuteCommand<FireFoxBookmarks>(sqlCmd, CommandType.Text, new List<IDbDataParameter>()).ToList().Count;
            }
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Firefox: Child folder count is {0}, for folder id {1}", childCount, folderID));
            return childCount;
        }

        /// <summary>
        /// Convert a .net dateTime to the firefox epoch value
        /// </summary>
        protected long ConvertToUTC(DateTime dateValue)
        {
            // firefox time appears to be the microseconds since 1/1/1970 00:00:00
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0);
            // Whole seconds since 1970-01-01 are multiplied by one million, so any fraction of a
            // second is dropped first. For example, 1.5 seconds after the epoch gives 1,000,000.
            // The value is used as given, with no time-zone conversion.
            return (long)(dateValue.Subtract(epoch).TotalSeconds) * 1000000;
        }
        
        #region  IMitalixBrowser

        /// <summary>
        /// Firefox specific, load config using strings as necessary
        /// </summary>
        public void InitialiseBrowser()
        {
             // The configuration has to be initialised first, because HasProfileBeenCreated is
             // only meaningful afterwards.
             _firefoxConfiguration.InitialiseBrowser();

            // now we have the profile details. create the database file
            //
            if (_firefoxConfiguration.HasProfileBeenCreated)
            {
                // The schema is only built when the configuration reports a newly created profile.
                // Otherwise the existing database is left untouched.
                if (!CreatePlacesSqliteDatabase())     // database file
                {
                    //  critical error, log and drop out of here as we cannot do much if we do not have the database
                    MitalixLogger.Log(LoggingLevel.CRITICAL, "Firefox: Failed to locate/create firefox place.sqlite database.");
                    // Deleting a partly built file means the next attempt starts again from an
                    // empty file.
                    _mitalixFileSystem.DeleteFile(_dbFileSpec);   // lets try and stop this issue, this means next time we press it will be retried
                }
            }
        }

        /// <summary>
        /// Return true if this browser supports menu items
        /// </summary>
        public bool SupportsMenuItems()
        {
            return true;
        }

        /// <summary>
        /// Return the full shortcut detail from the browser, include all folder entries and items.
        /// Folders should have the position items populated to allow sorting. This item should be self initialised, hence root entry title should be empty.
        /// </summary>
        public IMitalixOrderedDataItem GetShortcutDetailsIncFolders()
        {
            // Without a database file, the caller gets a copy of a new shortcut manager's data,
            // and _currentEntry is left unchanged.
            if (!CheckFireFoxFavoritesDatabaseExists())
            {
                var shortCutManager = new MitalixShortCutManager();
                return shortCutManager.Copy();
            }
            #region main select statement definition

            // Loads every row of type 1 or 2 in a single query, with the URL joined in where the
            // row links to a place. Rows come back sorted by position.
            string selectStatement = @"SELECT 
                                    moz_bookmarks.id,
                                    moz_bookmarks.type,
    	                            moz_bookmarks.parent, 
	                                moz_bookmarks.title,
                                    moz_bookmarks.position,
                                    moz_places.url,
                                    moz_bookmarks.guid
                                FROM 
	                                moz_bookmarks
						        LEFT OUTER JOIN 
							        moz_places ON moz_places.id = moz_bookmarks.fk
                                WHERE 
                                    moz_bookmarks.type=2 OR moz_bookmarks.type=1
                                ORDER BY moz_bookmarks.position";
            #endregion

            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Firefox: SQL Read bookmark data {0}", selectStatement));
            var results = _databaseReader.ExecuteCommand<FireFoxBookmarkFullList>(selectStatement, CommandType.Text,
                                                                                  new List<IDbDataParameter>());
            // Nodes are indexed by row id, and each row's parent id is kept separately, so the
            // tree can be linked after all rows are read, whatever order they arrive in.
            var keylist = new Dictionary<long, IMitalixOrderedDataItem>();
            var keylistParent = new Dictionary<long, long>();

            // convert all the records into our format, add them to a list
            //
            foreach (var x in results)
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Firefox: Found Entry '{0}', Guid:{1}, Type:{2}, ID:{3}, Parent:{4}",x.title,x.guid,x.type,x.id, x.parent));

                // position the three majors under a root item
                switch (x.guid)
                {
                    // The three root rows are found by their fixed guids. Their ids are remembered
                    // and their titles replaced by the shortcut manager's bar names, which is how
                    // the add and remove paths later find them.
                    case TOOLBAR_HEADER_GUID:
                        _toolbarId = x.id;
                        x.title = MitalixShortCutManager.BAR_SHORTCUT;
                        break;
                    case MENU_HEADER_GUID:
                        _menuId = x.id;
                        x.title = MitalixShortCutManager.BAR_MENU;
                        break;
                    case OTHER_HEADER_GUID:
                        _otherId = x.id;
                        x.title = MitalixShortCutManager.BAR_OTHER;
                        break;
                }

                // Folders are stored with an empty URL, so they can be told apart from entries
                // later on, for example by RemoveLocalEntry's empty-URL check.
                var data = new MitalixOrderedData(x.title,x.type == (int)FireFoxBookmarkType.Folder ? string.Empty : x.url,(int)x.position,x.id,string.Empty);
                data.UseContainerEntry(true);
                keylist.Add(x.id, data);     // add data to key list so we can process parents later
                keylistParent.Add(x.id, x.parent);
            }

            // loop through all the data and link up entries in a tree
            //
            foreach (long key in keylistParent.Keys)
            {
                // A row whose parent id was not loaded, such as the top-level row, stays
                // unattached and does not appear under any root.
                if (keylist.ContainsKey(keylistParent[key]))
                {
                    keylist[keylistParent[key]].AddChildItem(keylist[key]);
                }
            }

            // Rebuilds the cached root on each call, in the order toolbar, other, menu. A copy is
            // returned so changes the caller makes do not reach the cached tree.
            _currentEntry = new MitalixOrderedData();
            _currentEntry.AddChildItem(keylist[_toolbarId]);
            _currentEntry.AddChildItem(keylist[_otherId]);
            _currentEntry.AddChildItem(keylist[_menuId]);
            return _currentEntry.CreateCopy();
        }

        /// <summary>
        /// Return the full shortcut detail that was loaded at the start
        /// </summary>
        public IMitalixOrderedDataItem GetFolderBaseLine() { return _baseline; }

        /// <summary>
        /// Sets the base line in memory
        /// </summary>
        public void SetFolderBaseLine(IMitalixOrderedDataItem baseline) { _baseline = baseline; }

        /// <summary>
        /// Add an entry. The parent folder must exist otherwise this will fail
        /// </summary>
        public bool AddEntry(SHORTCUT_TYPE shortcutType, string folder, IMitalixOrderedDataItem newItem)
        {
            // Loads the cached tree on first use. The load and every add that follows need an open
            // transaction reader.
            if (_currentEntry == null)
            {
                GetShortcutDetailsIncFolders();
            }

            return AddLocalEntry(shortcutType, folder, newItem);
        }

        /// <summary>
        /// Remove an entry, folder should exist, URL can be null (fro folders etc)
        /// </summary>
        public bool RemoveEntry(SHORTCUT_TYPE shortcutType, string folder, string title, string url)
        {
            // Unlike AddEntry, this fails straight away when the database file or its folder is
            // missing.
            if (!CheckFireFoxFavoritesDatabaseExists())
            {
                return false;
            }

            if (_currentEntry == null)
            {
                GetShortcutDetailsIncFolders();
            }

            return RemoveLocalEntry(shortcutType, folder, title, url);
        }

        /// <summary>
        /// Bulk set all entries, returns false is not all processed
        /// </summary>
        public bool UseCompleteFile(IMitalixOrderedDataItem completeFileList)
        {
            // Does no work and reports false for every input.
            return false;
        }

        /// <summary>
        /// Update the position of an entry in the database.
        /// </summary>
        protected bool UpdateLocalEntry(SHORTCUT_TYPE shortcutType, string folder, string title, string url, int position)
        {

            // Only the position column of the matching row changes. The cached tree keeps the
            // item's old position.
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Firefox: Updating local entry '{0}'.", title));

            string menu = GetShortcutMenu(shortcutType);
            var folderInMemory = FindFolder(menu, folder);   // find folder

            if (folderInMemory == null)
            {
                return false;
            }

            MitalixLogger.Log(LoggingLevel.DEBUG, "Firefox: Finding Child Entry");

            var item = folderInMemory.FindChildEntry(title, url);       // find child
            if (item == null)
            {
                MitalixLogger.Log(LoggingLevel.CRITICAL, string.Format("Firefox: Adding entry '{0}' failed. {1} does not exist", title, title));
                return false;
            }

            // The id is checked before the cast below, which would otherwise throw on a null
            // value.
            if (item.dataInternalId() == null)
            {
                MitalixLogger.Log(LoggingLevel.CRITICAL, "Firefox: Data Internal id is null. How odd.");
                return false;
            }

            // The position and id are numbers formatted straight into the statement, so no quoting
            // is involved.
            string sqlCmd = string.Format(@"
                                        UPDATE moz_bookmarks
                                            SET position = {0}
                                        WHERE
                                            id = {1}
                                        ", position, (long)item.dataInternalId());

            bool queryResults = _databaseReader.ExecuteNonQuery(sqlCmd, CommandType.Text, new List<IDbDataParameter>());
            MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Firefox: Removing entry '{0}' ... completed", title));
            return queryResults;
        }

        /// <summary>
        /// Update just the entry position in the menu list
        /// </summary>
        public bool UpdateEntryPosition(SHORTCUT_TYPE shortcutType, string folder, string title, string url, int position)
        {
            if (!CheckFireFoxFavoritesDatabaseExists())
            {
                return false;
            }

            if (_currentEntry == null)
            {
                GetShortcutDetailsIncFolders();
            }

            return UpdateLocalEntry(shortcutType, folder, title, url, position);
        }

        /// <summary>
        /// Start a transaction
        /// </summary>
        public void StartTransaction()
        {
            // Each call builds a new access object and reader and replaces the current ones. It
            // uses the same connection string as database creation.
            _databaseConnection = new SQLiteDatabaseAccess();
            _databaseReader = new DatabaseReader(_databaseConnection, _dbConnectionCreate);
            _databaseReader.StartTransaction();
        }

        /// <summary>
        /// Stop a transaction
        /// </summary>
        public void StopTransaction(bool commit)
        {
            // Safe to call without a transaction: nothing happens when no reader is open.
            if (_databaseReader != null)
            {
                if (!_databaseReader.StopTransaction(commit))
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, "Failed to commit firefox transactions");
                }
                // The reader is disposed even when the commit or rollback fails. The failure is
                // only logged.
                _databaseReader.Dispose();
                // Clearing the field means the next set of operations needs a new
                // StartTransaction.
                _databaseReader = null;
            }
        }

        /// <summary>
        /// Only stored here. No code in this class reads it.
        /// </summary>
        public bool ReadonlyMode { get; set; }

        public void Dispose()
        {
            // Disposes the open reader but leaves the field set. StopTransaction is the call that
            // also ends the transaction and clears it.
            if (_databaseReader != null)
            {
                _databaseReader.Dispose();
            }

        }
        #endregion
    }
}
