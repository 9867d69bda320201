/*
 * Reads, adds and removes browser favorites that are stored in an ESENT database file, through the
 * IMitalixBrowser operations. Each public operation opens the database with MasterOpenDb, which
 * builds a fresh ESENT instance and session. It then runs one table routine and tears everything
 * down with MasterCloseDB, so no handle survives between calls. Favorites are flat rows in the
 * Favorites table, linked to each other by their ItemId and ParentId GUIDs. The routines rebuild
 * backslash-separated folder paths by walking those links, and they resolve paths back to folder
 * ids, inserting any missing folders when adding. Opening is refused until the initialiser, which
 * InitialiseBrowser starts on a background task, reports the database ready.
 */
using VelneNia;
using VelneNia.Data;
using VelneNia.Interfaces;
using LorlaTro;
using LorlaTro.Interfaces;
using MitalixDb;
using SolleNor;
using Microsoft.Isam.Esent.Interop;
using Microsoft.Isam.Esent.Interop.Windows7;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace VelneNia.BrowserManagers
{
    public class MitalixEdge : IMitalixBrowser
    {
        const int TIMOUT_VALUE = 1200000;
        const int TIMOUT_ACTION_VALUE = 150000;
        const int MIN_SIZE_FOR_SPARTANDB = 1000000;
        public const int PAGE_SIZE = 8192;

        public const string BASE_FAVORITES_GUID_STRING = @"fddf6d73-3ca3-456b-946a-96b379ad4a44";
        public const string BASE_FAVORITES_BAR_TITLE = @"_Favorites_Bar_";
        public const string BASE_FAVORITES_ITEMID_GUID_STRING = @"a62af571-6a95-4ba2-8edd-92a8bb9743f3";

        public const string FAVORITES_TABLE_NAME = @"Favorites";

        public const string FAVORITES_ROWID_COLUMN = @"RowId";
        public const string FAVORITES_ITEMID_COLUMN = @"ItemId";
        public const string FAVORITES_IS_DELETED_COLUMN = @"IsDeleted";
        public const string FAVORITES_ORDER_NUMBER_COLUMN = @"OrderNumber";
        public const string FAVORITES_ISFOLDER_COLUMN = @"IsFolder";
        public const string FAVORITES_PARENTID_COLUMN = @"ParentId";
        public const string FAVORITES_TITLE_COLUMN = @"Title";
        public const string FAVORITES_URL_COLUMN = @"URL";

        /// <summary>
        /// _dbLocation is the expanded folder that holds the database; Recover passes it together
        /// with the full file path in _dbFileSpec.
        /// </summary>
        string _dbLocation = string.Empty;
        string _dbFileSpec = string.Empty;
        string _historyLocation = string.Empty;
        /// <summary>
        /// Stays JET_DBID.Nil whenever no database is open; MasterCloseDB tests it to decide
        /// whether there is anything to close and detach.
        /// </summary>
        JET_DBID _dbId = JET_DBID.Nil;
        IMitalixFileSystem _mitalixFileSystem;
        MitalixEdgeInitialiser _edgeInitialiser;

        /// <summary>
        /// Baseline held for SetbaseLine and GetbaseLine; it is null until SetbaseLine is first
        /// called.
        /// </summary>
        MitalixShortCutManager _localCopy = null;

        /// <summary>
        /// Both are created anew on every open and are disposed and set to null by MasterCloseDB,
        /// so they are only usable between those two calls.
        /// </summary>
        Instance _instance = null;
        Session _sessionMain = null;

        /// <summary>
        /// Only resolves paths and builds the initialiser; no database is touched until an
        /// operation runs.
        /// </summary>
        public MitalixEdge(IEdgeConfiguration edgeConfiguration, IMitalixFileSystem mitalixFileSystem, int window10Version)
        {
            // %NAME% environment tokens in the configured location are expanded, and the file name
            // is joined to give _dbFileSpec, the path every ESENT call uses.
            _dbLocation = System.Environment.ExpandEnvironmentVariables(edgeConfiguration.FavoritesLocation());
            _dbFileSpec = System.IO.Path.Combine(_dbLocation, edgeConfiguration.FavoritesFilesName());
            _historyLocation = System.Environment.ExpandEnvironmentVariables(edgeConfiguration.FavoritesFolderMustExist());
            _mitalixFileSystem = mitalixFileSystem;
            // The initialiser gets the same configuration and file system plus the Windows 10
            // version number; its IsEdgeInitialsed answer gates every database open.
            _edgeInitialiser = new MitalixEdgeInitialiser(edgeConfiguration, mitalixFileSystem, window10Version);
        }

        public void SetbaseLine(MitalixShortCutManager baseline)
        {
            // Keeps the result of baseline.Copy() rather than the caller's object itself.
            _localCopy = baseline.Copy();
        }

        public MitalixShortCutManager GetbaseLine()
        {
            // Returns the stored copy itself, or null if SetbaseLine has not been called.
            return _localCopy;
        }

        public void AddEntry(List<MitalixShortCutDetails> fullList, MitalixShortCutDetails shortcutDetails)
        {
            // fullList is not used; only the single entry is written. If the open fails, nothing
            // happens and no error reaches the caller. MasterCloseDB is called only after a
            // successful open, because a failed open has already cleaned up after itself.
            if (MasterOpenDb() == true)
            {
                AddLocalEntry(shortcutDetails);
                MasterCloseDB();
            }
        }

        public void RemoveEntry(List<MitalixShortCutDetails> fullList, MitalixShortCutDetails shortcutDetails)
        {
            // Uses the same open, act, close pattern as AddEntry; fullList is ignored and a failed
            // open is silent.
            if (MasterOpenDb() == true)
            {
                RemoveLocalEntry(shortcutDetails);
                MasterCloseDB();
            }
        }

        public List<MitalixShortCutDetails> GetShortcutDetails()
        {
            // Stays null when the database cannot be opened or when GetFavoritesList returns null;
            // an existing but empty table yields an empty list instead.
            List<MitalixShortCutDetails> retVal = null;

            if (MasterOpenDb() == true)
            {
                retVal = GetFavoritesList();
                MasterCloseDB();
            }

            return retVal;
        }

        public BrowserName GetBrowserName()
        {
            // Identifies this manager as MicrosoftEdge to callers that pick a manager by browser.
            return BrowserName.MicrosoftEdge;
        }

        /// <summary>
        /// simply calls the real open db.
        /// </summary>
        protected bool MasterOpenDb()
        {
            return InternalMasterOpenDb();
        }

        protected void MasterCloseDB()
        {
            // Releases state in reverse order of creation: database handle, attachment, session,
            // then instance. Each step checks for Nil or null, so this also works with nothing
            // open, which lets InternalMasterOpenDb call it after a partial open.
            MitalixLogger.Log(LoggingLevel.INFO, $"Edge: Closing Master DB '{_dbFileSpec}'");

            try
            {
                if (_dbId != JET_DBID.Nil)
                {
                    // The database must be closed before it is detached, and both calls need the
                    // session, so they run before the session is disposed.
                    Api.JetCloseDatabase(_sessionMain, _dbId, CloseDatabaseGrbit.None);
                    Api.JetDetachDatabase(_sessionMain, _dbFileSpec);
                    _dbId = JET_DBID.Nil;
                }
                _sessionMain?.Dispose();
                _sessionMain = null;

                _instance?.Dispose();
                _instance = null;
            }
            catch (Exception ex)
            {
                // An exception is only logged; the steps after the failing one are skipped, so
                // their fields keep their current values.
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Edge: Closing DB Master Failed");
            }

            MitalixLogger.Log(LoggingLevel.INFO, $"Edge: Closing Master DB '{_dbFileSpec}' ... completed");
        }

        protected bool InternalMasterOpenDb()
        {
            // Becomes true only when the instance, session, attach and open all succeed, which
            // leaves _sessionMain and _dbId ready for the table routines.
            bool retVal = false;

            MitalixLogger.Log(LoggingLevel.INFO, $"Edge: Opening Master DB '{_dbFileSpec}'");

            // Until the initialiser reports ready, no instance is created and false is returned,
            // so nothing needs closing.
            if (!_edgeInitialiser.IsEdgeInitialsed())
            {
                MitalixLogger.Log(LoggingLevel.TRACE, $"Edge: Master DB '{_dbFileSpec}' not yet initialised.");
            }
            else
            {
                try
                {
                    // Must run first because it sets the global page size and creates _instance
                    // with its paths, and ESENT only honours these settings before Init.
                    SetSafeWorkingDirectories(); 
                    _instance.Init();
                    _sessionMain = new Session(_instance);
                    // DeleteCorruptIndexes lets ESENT drop indexes it considers corrupt rather
                    // than refuse the attach, and the second flag is a Windows 7 attach option for
                    // background maintenance. Any result other than Success, warnings included,
                    // counts as failure here.
                    if (ReportJetFailure(Api.JetAttachDatabase(_sessionMain, _dbFileSpec, AttachDatabaseGrbit.DeleteCorruptIndexes | Windows7Grbits.EnableAttachDbBackgroundMaintenance), "Attach DB"))
                    {
                        if (ReportJetFailure(Api.JetOpenDatabase(_sessionMain, _dbFileSpec, null, out _dbId, OpenDatabaseGrbit.None), "Open DB"))
                        {
                            retVal = true;
                        }
                    }
                }
                catch (Exception eX)
                {
                    // Exceptions thrown by Init, the session constructor or the attach are logged
                    // and leave retVal false.
                    MitalixLogger.Log(LoggingLevel.CRITICAL_ERROR, eX, $"Edge: Failed to open Master DB '{_dbFileSpec}'");
                }

                if (retVal == false)
                {
                    // Any failure, whether thrown or reported, tears down the partly built
                    // instance so that the next open starts clean.
                    MasterCloseDB();
                }
            }

            MitalixLogger.Log(LoggingLevel.INFO, $"Edge: Opening Master DB '{_dbFileSpec}' ... completed {retVal.ToString()}");

            return retVal;
        }

        private void SetSafeWorkingDirectories()
        {
            // Places ESENT's system, temp and log files beside the database file. For a file in
            // folder D, the working directory becomes D plus a separator; logs go to D\LogFiles
            // only if that folder already exists, and otherwise to D as well.
            string workingDirectory = System.IO.Path.GetDirectoryName(_dbFileSpec);
            // ESENT treats these path parameters as directories only when they end in a separator,
            // so the separator is appended.
            workingDirectory +=  System.IO.Path.DirectorySeparatorChar.ToString();

            string defaultLogDirectory = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_dbFileSpec), "LogFiles");
            if (_mitalixFileSystem.DirectoryExists(defaultLogDirectory) == false)
            {
                defaultLogDirectory = System.IO.Path.GetDirectoryName(_dbFileSpec);
            }
            defaultLogDirectory += System.IO.Path.DirectorySeparatorChar.ToString();

            // ESENT's page size is process-wide and has to match the database file, so it is read
            // from the file and set globally before the instance is created; otherwise the attach
            // would fail on a mismatch.
            int defaultDbPageSize = 0;
            Api.JetGetDatabaseFileInfo(_dbFileSpec, out defaultDbPageSize, JET_DbInfo.PageSize);
            SetGlobalJetSystemParameter(JET_param.DatabasePageSize, defaultDbPageSize);

            // TermGrbit.Complete makes the Dispose call in MasterCloseDB a full, clean termination
            // of the instance.
            _instance = new Instance(@"MitalixSpartan", @"Mitalix Spartan Db Access", TermGrbit.Complete);
            SetInstanceJetSystemParameter(JET_param.SystemPath, workingDirectory); // system directory location
            SetInstanceJetSystemParameter(JET_param.LogFilePath, defaultLogDirectory); // log file directory
            SetInstanceJetSystemParameter(JET_param.TempPath, workingDirectory); // base working file directory
            SetInstanceJetSystemParameter(JET_param.AlternateDatabaseRecoveryPath, System.IO.Path.GetDirectoryName(_dbFileSpec)); // base working database file directory
            // ESENT reads the log file size in kilobytes, so this asks for 512 KB logs; circular
            // logging on the next line lets ESENT reuse log files instead of keeping every one.
            SetInstanceJetSystemParameter(JET_param.LogFileSize, 512); 
            SetInstanceJetSystemParameter(JET_param.CircularLog, 1);
        }

        /// <summary>
        /// changes the global level system parameter value
        /// </summary>
        private void SetGlobalJetSystemParameter(JET_param paramid, int parmValue)
        {
            // Global parameters are set with Nil instance and session handles. The success flag is
            // only logged and nothing acts on it, so a failure here still lets the open continue.
            bool retVal = ReportJetFailure(paramid, parmValue.ToString(), Api.JetSetSystemParameter(JET_INSTANCE.Nil, JET_SESID.Nil, paramid, parmValue, string.Empty));
        }

        /// <summary>
        /// changes the instance level jet system parameters
        /// </summary>
        private void SetInstanceJetSystemParameter(JET_param paramid, string strvalue)
        {
            // String overload for instance-level parameters; the numeric argument is passed as 0
            // because the value travels in the string.
            bool retVal = ReportJetFailure(paramid, strvalue, Api.JetSetSystemParameter(_instance, JET_SESID.Nil, paramid, 0, strvalue));
        }

        /// <summary>
        /// changes the instance level jet system parameters
        /// </summary>
        private void SetInstanceJetSystemParameter(JET_param paramid, int parmValue)
        {
            // Integer overload for instance-level values such as the log size and the circular log
            // flag; a failure is only logged.
            bool retVal = ReportJetFailure(paramid, parmValue.ToString(), Api.JetSetSystemParameter(_instance, JET_SESID.Nil, paramid, parmValue, string.Empty));
        }

        /// <summary>
        /// if suceeded returns true, otherwise logs the error and returns false
        /// </summary>
        static private bool ReportJetFailure(JET_param paramid, string intvalue, JET_wrn retVal)
        {
            // Any result other than JET_wrn.Success, warnings included, is logged as a critical
            // error along with the parameter and value, and is reported as false.
            if (retVal != JET_wrn.Success)
            {
                MitalixLogger.Log(LoggingLevel.CRITICAL_ERROR, $@"Edge: Api.JetSetSystemParameter(JET_INSTANCE.Nil, JET_SESID.Nil, {paramid}, 0, {intvalue})");
            }

            return (retVal == JET_wrn.Success);
        }


        /// <summary>
        /// if suceeded returns true, otherwise logs the error and returns false
        /// </summary>
        static private bool ReportJetFailure(JET_wrn retVal, string title)
        {
            // Applies the same rule to attach and open calls: only Success passes, and title names
            // the failing step in the log.
            if (retVal != JET_wrn.Success)
            {
                MitalixLogger.Log(LoggingLevel.CRITICAL_ERROR, $@"Edge: API error {retVal}, {title}");
            }

            return (retVal == JET_wrn.Success);
        }


        /// <summary>
        /// simple extraction of a string from an edge unicode text field
        /// </summary>
        private string GetTextStringColumn(JET_TABLEID table, Session sessionId, JET_COLUMNID columnId)
        {
            // A null column gives an empty string. The format is judged by the second byte: UTF-16
            // little-endian text of Latin characters has a zero there, so "Hi" stored as 48 00 69
            // 00 decodes as Unicode, while single-byte text goes through ASCII. Trailing NUL
            // characters are trimmed in both cases.
            string retVal = "";

            byte[] bytes = Api.RetrieveColumn(sessionId, table, columnId);
            if (bytes != null)
            {
                // check if this is a ascii type string
                if ((bytes.Length > 1) && (bytes[1] == 0))
                {
                    retVal = Encoding.Unicode.GetString(bytes).ToString().TrimEnd((char)0);
                }
                else
                {
                    retVal = Encoding.ASCII.GetString(bytes).ToString().TrimEnd((char)0);
                }
            }

            return retVal;
        }


        /// <summary>
        /// simple extraction of a bool from an edge field
        /// </summary>
        private bool GetBoolColumn(JET_TABLEID table, Session sessionId, JET_COLUMNID columnId)
        {
            // A null column reads as false; otherwise only the first byte decides, and any nonzero
            // value counts as true.
            bool retVal = false;

            byte[] bytes = Api.RetrieveColumn(sessionId, table, columnId);
            if (bytes != null)
            {
                MitalixLogger.Log(LoggingLevel.TRACE, $@"Edge: Getting bool value {bytes[0].ToString()}");
                retVal = BitConverter.ToBoolean(bytes, 0);
            }

            return retVal;
        }

        /// <summary>
        /// reads the favorites table into a list of shortcut details
        /// </summary>
        protected List<MitalixShortCutDetails> GetFavoritesList()
        {
            // Returns null if the database or table cannot be opened, an empty list if the table
            // has no rows, and otherwise every non-deleted favorite whose parent resolves to a
            // known folder. It works in two passes: one table scan collects links and names, then
            // folder paths are resolved in memory and attached to the favorites.
            List<MitalixShortCutDetails> results = new List<MitalixShortCutDetails>();

            MitalixLogger.Log(LoggingLevel.TRACE, "Edge: Getting favorites list");

            // Opens its own session on the instance that MasterOpenDb created, so it must only run
            // between MasterOpenDb and MasterCloseDB.
            using (Session sessionCheck = new Session(_instance))
            {
                using (MitalixSpartanDb dbAccess = new MitalixSpartanDb(_dbFileSpec, sessionCheck))
                {
                    if (dbAccess.GetDbId() == JET_DBID.Nil)
                    {
                        MitalixLogger.Log(LoggingLevel.TRACE, "Edge: Getting favorites list failed to open DB");
                        return null;
                    }
                    JET_TABLEID table = JET_TABLEID.Nil;
                    try
                    {

                        // Opened read-only and sequential because the table is only scanned from
                        // front to back.
                        if (Api.TryOpenTable(sessionCheck, dbAccess.GetDbId(), FAVORITES_TABLE_NAME, OpenTableGrbit.ReadOnly | OpenTableGrbit.Sequential, out table) == true)
                        {
                            // TryMoveFirst checks that there is a row and gives
                            // GetColumnDictionary a positioned cursor.
                            if (Api.TryMoveFirst(sessionCheck, table))
                            {
                                var columNames = Api.GetColumnDictionary(sessionCheck, table);

                                JET_COLUMNID itemId = columNames[FAVORITES_ITEMID_COLUMN];
                                JET_COLUMNID isDeleted = columNames[FAVORITES_IS_DELETED_COLUMN];
                                JET_COLUMNID orderNumber = columNames[FAVORITES_ORDER_NUMBER_COLUMN];
                                JET_COLUMNID isFolder = columNames[FAVORITES_ISFOLDER_COLUMN];
                                JET_COLUMNID parentId = columNames[FAVORITES_PARENTID_COLUMN];
                                JET_COLUMNID columnTitle = columNames[FAVORITES_TITLE_COLUMN];
                                JET_COLUMNID columnURL = columNames[FAVORITES_URL_COLUMN];

                                // arrays to keep track of folder hierarchy
                                Dictionary<Guid, Guid> parentList = new Dictionary<Guid, Guid>();

                                // also track guid = folder name
                                Dictionary<Guid, String> nameList = new Dictionary<Guid, String>();

                                // pairs each folder name with its guid (two folders may share a name)
                                List<KeyValuePair<String, Guid>> folderAssocationList = new List<KeyValuePair<String, Guid>>();

                                // final list of favorites
                                Dictionary<Guid, MitalixShortCutDetails> folderList = new Dictionary<Guid, MitalixShortCutDetails>();

                                // Rewinds before the loop so that TryMoveNext also visits the
                                // first row.
                                Api.MoveBeforeFirst(sessionCheck, table);
                                while (Api.TryMoveNext(sessionCheck, table))
                                {
                                    // Rows flagged as deleted are skipped entirely, so they appear
                                    // in neither the link maps nor the results.
                                    if (!GetBoolColumn(table, sessionCheck, isDeleted))
                                    {
                                        // A null ItemId or ParentId is replaced by a fresh random
                                        // GUID, which matches no other row, so such an entry can
                                        // never resolve to a folder.
                                        Guid currentId = Api.RetrieveColumnAsGuid(sessionCheck, table, itemId) ?? Guid.NewGuid();
                                        Guid parentFolderId = Api.RetrieveColumnAsGuid(sessionCheck, table, parentId) ?? Guid.NewGuid();
                                        string title = GetTextStringColumn(table, sessionCheck, columnTitle);

                                        // Every row, folder or favorite, records its parent here;
                                        // both the path walk and the final parent lookup read this
                                        // map. A repeated ItemId would make Add throw.
                                        parentList.Add(currentId, parentFolderId);

                                        bool isanFolder = false;
                                        byte[] isanFolderBytes = Api.RetrieveColumn(sessionCheck, table, isFolder);
                                        if (isanFolderBytes != null)
                                        {
                                            isanFolder = BitConverter.ToBoolean(isanFolderBytes, 0);
                                        }

                                        // Folders feed the name lists; every other row becomes a
                                        // MitalixShortCutDetails keyed by its ItemId and gets its
                                        // FolderName later.
                                        if (isanFolder == true)
                                        {
                                            folderAssocationList.Add(new KeyValuePair<String, Guid>(title, currentId));
                                            nameList.Add(currentId, title);
                                        }
                                        else
                                        {
                                            MitalixShortCutDetails scpDetails = new MitalixShortCutDetails();

                                            folderList.Add(currentId, scpDetails);

                                            long? rawOrderNumber = Api.RetrieveColumnAsInt64(sessionCheck, table, orderNumber);
                                            // InsertFavoriteTableEntry stores position times
                                            // 0x1000000000000, so values above 0x999999999999 are
                                            // taken as scaled and divided back. For example,
                                            // 0x3000000000000 becomes 3, while a small value such
                                            // as 7 is kept as it is, and null becomes 0.
                                            if ((rawOrderNumber != null) && (rawOrderNumber > 0x999999999999))
                                            {
                                                rawOrderNumber = rawOrderNumber / 0x1000000000000;
                                            }
                                            scpDetails.position = (int)(rawOrderNumber ?? 0);
                                            scpDetails.ShortcutTitle = title;
                                            scpDetails.URL = GetTextStringColumn(table, sessionCheck, columnURL);

                                            MitalixLogger.Log(LoggingLevel.TRACE, $@"Edge: Loading , {scpDetails.FolderName}, {scpDetails.position}, {scpDetails.ShortcutTitle}, {scpDetails.URL}");
                                        }
                                    }
                                }

                                MitalixLogger.Log(LoggingLevel.TRACE, $@"Edge: Found details count {folderList.Count}");

                                // first we need to built up the folder structure id to names
                                Dictionary<Guid, string> fullNames = new Dictionary<Guid, string>();
                                // The root GUID maps to an empty path, so favorites directly under
                                // the root get an empty FolderName.
                                fullNames.Add(new Guid(BASE_FAVORITES_GUID_STRING), "");
                                foreach (KeyValuePair<String, Guid> folder in folderAssocationList)
                                {
                                    String folderAggregate = folder.Key;
                                    String folderFullName = "";
                                    Guid folderId = folder.Value;
                                    // Walks upward from the folder, prepending each name, until it
                                    // reaches an id that has no row of its own, such as the root.
                                    // For folder B under A under the root this builds "B\", then
                                    // "A\B\", then stops, and trimming gives "A\B".
                                    while (parentList.ContainsKey(folderId) == true)
                                    {
                                        folderAggregate = nameList[folderId];
                                        folderFullName = folderAggregate + @"\" + folderFullName;
                                        folderId = parentList[folderId];
                                    }

                                    // Keyed by folder id, so folders that share a name keep
                                    // separate entries.
                                    fullNames.Add(folder.Value, folderFullName.Trim(new char[] { '\\' }));
                                }

                                MitalixLogger.Log(LoggingLevel.TRACE, $@"Edge: Found folder list count {fullNames.Count}");

                                foreach (Guid shortcut in folderList.Keys)
                                {
                                    // Favorites whose parent is neither a known folder nor the
                                    // root are left out of the results.
                                    if (fullNames.ContainsKey(parentList[shortcut]) == true)
                                    {
                                        folderList[shortcut].FolderName = fullNames[parentList[shortcut]];

                                        // deal with the favourite bar, ignored but if we get a set back process it
                                        if (folderList[shortcut].FolderName.StartsWith(BASE_FAVORITES_BAR_TITLE))
                                        {
                                            folderList[shortcut].FolderName = folderList[shortcut].FolderName.Substring(BASE_FAVORITES_BAR_TITLE.Length).Trim(new char[] { '\\' });
                                            folderList[shortcut].IsShortcutBar = true;
                                        }

                                        results.Add(folderList[shortcut]);
                                    }
                                }
                            }
                            else
                            {
                                MitalixLogger.Log(LoggingLevel.ERROR, "Edge: Failed to get first entry");
                            }
                        }
                        else
                        {
                            MitalixLogger.Log(LoggingLevel.ERROR, "Edge: Failed to open table");
                            results = null;
                        }
                    }
                    finally
                    {
                        // The table is closed whatever happened inside; the using blocks dispose
                        // the session and the MitalixSpartanDb object.
                        if ((table != JET_TABLEID.Nil) && (!table.IsInvalid))
                        {
                            Api.JetCloseTable(sessionCheck, table);
                        }
                    }
                }
            }

            if (results != null)
            {
                MitalixLogger.Log(LoggingLevel.TRACE, $@"Edge: Getting favorites list ... completed returning {results.Count()} items");
            }
            else
            {
                MitalixLogger.Log(LoggingLevel.TRACE, $@"Edge: Getting favorites list ... completed returning -1 items");
            }

            return results;
        }

        /// <summary>
        /// adds a favorite to the edge database, creating its folders if needed
        /// </summary>
        protected void AddLocalEntry(MitalixShortCutDetails shortcutDetails)
        {
            // Works on an updatable table. It makes sure the favorites bar folder row exists,
            // resolves or creates the target folder path, then inserts the favorite, and nothing
            // is written if the folder id comes back empty.
            MitalixLogger.Log(LoggingLevel.TRACE, $@"Edge: Adding {shortcutDetails.ShortcutTitle}");

            using (Session sessionCheck = new Session(_instance))
            {
                using (MitalixSpartanDb dbAccess = new MitalixSpartanDb(_dbFileSpec, sessionCheck))
                {
                    if (dbAccess.GetDbId() == JET_DBID.Nil)
                    {
                        MitalixLogger.Log(LoggingLevel.TRACE, "Edge: Adding failed to open DB");
                    }
                    else
                    {
                        JET_TABLEID table = JET_TABLEID.Nil;
                        try
                        {
                            if (Api.TryOpenTable(sessionCheck, dbAccess.GetDbId(), FAVORITES_TABLE_NAME, OpenTableGrbit.Updatable | OpenTableGrbit.Sequential, out table) == true)
                            {
                                string folderName = shortcutDetails.FolderName;

                                // Bar entries live under the bar folder, so its title is prefixed
                                // to the path. FolderName "News" becomes "_Favorites_Bar_\News",
                                // and an empty FolderName becomes just "_Favorites_Bar_" after
                                // trimming.
                                if (shortcutDetails.IsShortcutBar)
                                {
                                    folderName = BASE_FAVORITES_BAR_TITLE + @"\" + shortcutDetails.FolderName;
                                    folderName = folderName.Trim(new char[] { '\\' });
                                }

                                // Must come before GetFolderID so that a bar path finds this fixed
                                // folder; without it, GetFolderID would create a folder of the
                                // same title under a random ItemId.
                                EnsureFavFolderPresent(sessionCheck, table);
                                Guid id = GetFolderID(sessionCheck, table, folderName, true);
                                if (id != Guid.Empty)
                                {
                                    // Passing Guid.Empty makes InsertFavoriteTableEntry generate
                                    // the favorite's ItemId, and the position is written as its
                                    // scaled order number.
                                    InsertFavoriteTableEntry(sessionCheck, table, id, shortcutDetails.ShortcutTitle, shortcutDetails.URL, false, shortcutDetails.position, Guid.Empty);
                                }
                                // Closed here and reset to Nil so that the finally block does not
                                // close the table a second time.
                                Api.JetCloseTable(sessionCheck, table);
                                table = JET_TABLEID.Nil;
                            }
                        }
                        finally
                        {
                            if ((table != JET_TABLEID.Nil) && (!table.IsInvalid))
                            {
                                Api.JetCloseTable(sessionCheck, table);
                            }
                        }
                    }
                }
            }

            MitalixLogger.Log(LoggingLevel.INFO, $@"Edge: Adding {shortcutDetails.ShortcutTitle} .. completed");
        }

        /// <summary>
        /// removes a favorite from the edge database, removing its folder if it becomes empty
        /// </summary>
        protected void RemoveLocalEntry(MitalixShortCutDetails shortcutDetails)
        {
            // Deletes the first favorite in the resolved folder whose title and URL match, then
            // deletes the folder as well once no row has it as parent. An unknown folder path
            // changes nothing, because the folder is looked up without being created.
            MitalixLogger.Log(LoggingLevel.TRACE, $@"Edge: Removing {shortcutDetails.ShortcutTitle}");

            using (Session sessionCheck = new Session(_instance))
            {
                using (MitalixSpartanDb dbAccess = new MitalixSpartanDb(_dbFileSpec, sessionCheck))
                {
                    if (dbAccess.GetDbId() == JET_DBID.Nil)
                    {
                        MitalixLogger.Log(LoggingLevel.TRACE, "Edge: Adding failed to open DB");
                    }
                    else
                    {
                        JET_TABLEID table = JET_TABLEID.Nil;
                        try
                        {
                            if (Api.TryOpenTable(sessionCheck, dbAccess.GetDbId(), FAVORITES_TABLE_NAME, OpenTableGrbit.Updatable | OpenTableGrbit.Sequential, out table) == true)
                            {
                                if (Api.TryMoveFirst(sessionCheck, table))
                                {
                                    var columNames = Api.GetColumnDictionary(sessionCheck, table);
                                    JET_COLUMNID orderNumber = columNames[FAVORITES_ORDER_NUMBER_COLUMN];
                                    JET_COLUMNID rowId = columNames[FAVORITES_ROWID_COLUMN];
                                    JET_COLUMNID isFolder = columNames[FAVORITES_ISFOLDER_COLUMN];
                                    JET_COLUMNID parentId = columNames[FAVORITES_PARENTID_COLUMN];
                                    JET_COLUMNID columnTitle = columNames[FAVORITES_TITLE_COLUMN];
                                    JET_COLUMNID columnURL = columNames[FAVORITES_URL_COLUMN];
                                    JET_COLUMNID columItemId = columNames[FAVORITES_ITEMID_COLUMN];

                                    string folderName = shortcutDetails.FolderName;

                                    if (shortcutDetails.IsShortcutBar)
                                    {
                                        folderName = BASE_FAVORITES_BAR_TITLE + @"\" + shortcutDetails.FolderName;
                                        folderName = folderName.Trim(new char[] { '\\' });
                                    }

                                    // Passes false so that removal never creates folders; a path
                                    // that does not exist yields Guid.Empty.
                                    Guid favoriteFolderId = GetFolderID(sessionCheck, table, folderName, false);
                                    MitalixLogger.Log(LoggingLevel.DEBUG, $@"Edge: Removing {shortcutDetails.ShortcutTitle} with folder id {favoriteFolderId.ToString()}");
                                    if (favoriteFolderId != Guid.Empty)
                                    {
                                        Api.MoveBeforeFirst(sessionCheck, table);
                                        while (Api.TryMoveNext(sessionCheck, table))
                                        {
                                            bool isanFolder = false;
                                            byte[] isanFolderBytes = Api.RetrieveColumn(sessionCheck, table, isFolder);
                                            if (isanFolderBytes != null)
                                            {
                                                isanFolder = BitConverter.ToBoolean(isanFolderBytes, 0);
                                            }

                                            if (isanFolder == false)
                                            {
                                                // A null ParentId becomes a random GUID and so never
                                                // matches the folder.
                                                Guid parentFolderId = Api.RetrieveColumnAsGuid(sessionCheck, table, parentId) ?? Guid.NewGuid();

                                                string title = GetTextStringColumn(table, sessionCheck, columnTitle);
                                                string url = GetTextStringColumn(table, sessionCheck, columnURL);

                                                // Title and URL must match exactly and
                                                // case-sensitively. Only the first matching row is
                                                // deleted, so duplicates need one call each.
                                                if ((favoriteFolderId == parentFolderId) && (title == shortcutDetails.ShortcutTitle) && (url == shortcutDetails.URL))
                                                {
                                                    MitalixLogger.Log(LoggingLevel.DEBUG, $@"Edge: Actually Removing {shortcutDetails.ShortcutTitle}");
                                                    Api.JetDelete(sessionCheck, table);
                                                    break;
                                                }
                                            }
                                        }

                                        // if the folder is now empty we should remove it
                                        if (GetFolderChildCount(sessionCheck, table, favoriteFolderId) == 0)
                                        {
                                            // GetFolderChildCount counts rows of any kind that
                                            // have the folder as parent, so a folder holding
                                            // subfolders stays. It returns -1 for the favorites
                                            // bar, so the bar is never deleted. This runs even
                                            // when no favorite matched, so an already empty folder
                                            // is removed too, and the scan deletes the row whose
                                            // ItemId is the folder id.
                                            Api.MoveBeforeFirst(sessionCheck, table);
                                            while (Api.TryMoveNext(sessionCheck, table))
                                            {
                                                Guid workingFolderId = Api.RetrieveColumnAsGuid(sessionCheck, table, columItemId) ?? Guid.NewGuid();
                                                if (favoriteFolderId == workingFolderId)
                                                {
                                                    Api.JetDelete(sessionCheck, table);
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }

                                // Closed and reset to Nil so that the finally block skips it.
                                Api.JetCloseTable(sessionCheck, table);
                                table = JET_TABLEID.Nil;
                            }
                        }
                        finally
                        {
                            if ((table != JET_TABLEID.Nil) && (!table.IsInvalid))
                            {
                                Api.JetCloseTable(sessionCheck, table);
                            }
                        }
                    }
                }
            }

            MitalixLogger.Log(LoggingLevel.INFO, $@"Edge: Removing {shortcutDetails.ShortcutTitle} .. completed");
        }

        protected int LastRowValue(Session session, JET_TABLEID tableId)
        {
            // Returns the highest RowId, never less than 1, and a null RowId counts as 0. Rows
            // with ids 1, 4 and 2 give 4, so the next insert uses 5. The scan moves the table
            // cursor, so callers must not rely on the current row afterwards.
            int retVal = 1; // start at 1 so we know there is at least one entry.. the favourites bar

            if (Api.TryMoveFirst(session, tableId) == true)
            {
                var columNames = Api.GetColumnDictionary(session, tableId);
                JET_COLUMNID rowId = columNames[FAVORITES_ROWID_COLUMN];
                Api.MoveBeforeFirst(session, tableId);
                while (Api.TryMoveNext(session, tableId))
                {
                    int currentValue = Api.RetrieveColumnAsInt32(session, tableId, rowId) ?? 0;
                    if (currentValue > retVal)
                    {
                        retVal = currentValue;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// inserts a favorite or folder entry and returns its item id.
        /// Order numbers are stored as the position multiplied by 0x1000000000000.
        /// </summary>
        protected Guid InsertFavoriteTableEntry(Session session, JET_TABLEID tableId, Guid parentfolderGuid, string title, string url, bool isfolder, int orderId, Guid itemId)
        {
            // Nothing is written when parentfolderGuid is Guid.Empty, and the given itemId,
            // possibly empty, is returned unchanged. Otherwise the row is prepared, filled and
            // committed in one transaction, and its ItemId is returned.
            MitalixLogger.Log(LoggingLevel.DEBUG, $@"Edge: Actually Adding {title}");

            Guid localItemId = itemId;

            if (parentfolderGuid != Guid.Empty)
            {
                // Computed before the insert is prepared, because it scans the table and so moves
                // the cursor.
                int orderAfterNumber = LastRowValue(session, tableId);
                var columNames = Api.GetColumnDictionary(session, tableId);

                JET_COLUMNID orderNumber = columNames[FAVORITES_ORDER_NUMBER_COLUMN];
                JET_COLUMNID itemIdColumn = columNames[FAVORITES_ITEMID_COLUMN];
                JET_COLUMNID rowId = columNames[FAVORITES_ROWID_COLUMN];
                JET_COLUMNID isFolderColumn = columNames[FAVORITES_ISFOLDER_COLUMN];
                JET_COLUMNID parentId = columNames[FAVORITES_PARENTID_COLUMN];
                JET_COLUMNID columnTitle = columNames[FAVORITES_TITLE_COLUMN];
                JET_COLUMNID columnURL = columNames[FAVORITES_URL_COLUMN];

                Api.JetBeginTransaction(session);

                byte[] bytes = null;
                Api.JetPrepareUpdate(session, tableId, JET_prep.Insert);

                // row id
                bytes = BitConverter.GetBytes(orderAfterNumber + 1);
                // RowId is one more than the current maximum and is written as a 4-byte Int32.
                Api.JetSetColumn(session, tableId, rowId, bytes, bytes.Count(), SetColumnGrbit.None, null);

                // order
                bytes = BitConverter.GetBytes(((long)orderId) * 0x1000000000000);
                // orderId 3 is stored as 0x3000000000000 in an 8-byte Int64, which is the scaled
                // form GetFavoritesList divides back.
                Api.JetSetColumn(session, tableId, orderNumber, bytes, bytes.Count(), SetColumnGrbit.None, null);

                // folder yes/no
                if (isfolder)
                {
                    // IsFolder is a single byte, 1 for a folder and 0 for a favorite, which is the
                    // form BitConverter.ToBoolean reads back.
                    bytes = new byte[1] { 0x01 };
                }
                else
                {
                    bytes = new byte[1] { 0x00 };
                }
                Api.JetSetColumn(session, tableId, isFolderColumn, bytes, bytes.Count(), SetColumnGrbit.None, null);

                bytes = parentfolderGuid.ToByteArray();
                Api.JetSetColumn(session, tableId, parentId, bytes, bytes.Count(), SetColumnGrbit.None, null);

                //titile
                bytes = Encoding.Unicode.GetBytes(title);
                // Title and URL are written as UTF-16 with no terminator, which
                // GetTextStringColumn recognises by the zero second byte for Latin text.
                Api.JetSetColumn(session, tableId, columnTitle, bytes, bytes.Count(), SetColumnGrbit.None, null);

                //url
                bytes = Encoding.Unicode.GetBytes(url);
                Api.JetSetColumn(session, tableId, columnURL, bytes, bytes.Count(), SetColumnGrbit.None, null);

                // A caller-supplied ItemId is kept, as for the favorites bar; otherwise a new GUID
                // is made and returned, so that a new folder can serve as parent of the next
                // level.
                if (localItemId == Guid.Empty)
                {
                    localItemId = Guid.NewGuid();
                }

                // guid
                bytes = localItemId.ToByteArray();
                Api.JetSetColumn(session, tableId, itemIdColumn, bytes, bytes.Count(), SetColumnGrbit.None, null);

                // JetUpdate writes the prepared row, and the commit then ends the transaction
                // begun above.
                Api.JetUpdate(session, tableId);
                Api.JetCommitTransaction(session, CommitTransactionGrbit.None);
            }

            MitalixLogger.Log(LoggingLevel.DEBUG, $@"Edge: Actually Added {title} entry {localItemId.ToString()}");

            return localItemId;
        }

        protected void EnsureFavFolderPresent(Session session, JET_TABLEID tableId)
        {
            // Looks for a folder row that has ParentId equal to the root GUID, ItemId equal to the
            // bar GUID and the bar title. If no row meets all of these, it inserts exactly that
            // row at order 0.
            MitalixLogger.Log(LoggingLevel.DEBUG, "Edge: Ensuring Fav folder exists");
            var columNames = Api.GetColumnDictionary(session, tableId);
            JET_COLUMNID itemId = columNames[FAVORITES_ITEMID_COLUMN];
            JET_COLUMNID orderNumber = columNames[FAVORITES_ORDER_NUMBER_COLUMN];
            JET_COLUMNID isFolder = columNames[FAVORITES_ISFOLDER_COLUMN];
            JET_COLUMNID parentId = columNames[FAVORITES_PARENTID_COLUMN];
            JET_COLUMNID columnTitle = columNames[FAVORITES_TITLE_COLUMN];

            Dictionary<Guid, Guid> parentList = new Dictionary<Guid, Guid>();

            // also track guid = folder name
            Dictionary<Guid, String> nameList = new Dictionary<Guid, String>();

            // associates the folder name with the guid for quick lookup when we need to associate favorites to a folder
            Dictionary<String, Guid> folderAssocationList = new Dictionary<string, Guid>();
            bool FavFolderFound = false;
            Api.MoveBeforeFirst(session, tableId);
            while (Api.TryMoveNext(session, tableId))
            {
                // Null ids become random GUIDs, which can never equal the fixed GUIDs tested
                // below.
                Guid currentId = Api.RetrieveColumnAsGuid(session, tableId, itemId) ?? Guid.NewGuid();
                Guid parentFolderId = Api.RetrieveColumnAsGuid(session, tableId, parentId) ?? Guid.NewGuid();
                string title = GetTextStringColumn(tableId, session, columnTitle);

                bool isanFolder = false;
                byte[] isanFolderBytes = Api.RetrieveColumn(session, tableId, isFolder);
                if (isanFolderBytes != null)
                {
                    isanFolder = BitConverter.ToBoolean(isanFolderBytes, 0);
                }

                if ((isanFolder == true) && (parentFolderId == new Guid(BASE_FAVORITES_GUID_STRING)) && (currentId == new Guid(BASE_FAVORITES_ITEMID_GUID_STRING)) && (title == BASE_FAVORITES_BAR_TITLE))
                {
                    FavFolderFound = true;
                }
            }

            if (FavFolderFound == false)
            {
                InsertFavoriteTableEntry(session, tableId, new Guid(BASE_FAVORITES_GUID_STRING), BASE_FAVORITES_BAR_TITLE, "", true, 0, new Guid(BASE_FAVORITES_ITEMID_GUID_STRING));
            }

            MitalixLogger.Log(LoggingLevel.DEBUG, "Edge: Ensuring Fav folder exists ... completed");
        }


        /// <summary>
        /// get the id of a folder, adding it if we need to
        /// </summary>
        protected Guid GetFolderID(Session session, JET_TABLEID tableId, String folderName, bool addIfNotPresent)
        {
            // Maps a backslash path to a folder ItemId. The empty path gives the root GUID and an
            // existing path gives its folder. A missing path gives Guid.Empty unless
            // addIfNotPresent is set, in which case the missing levels are inserted. An empty
            // table always gives Guid.Empty.
            Guid folderId = Guid.Empty;
            if (Api.TryMoveFirst(session, tableId))
            {
                var columNames = Api.GetColumnDictionary(session, tableId);
                JET_COLUMNID itemId = columNames[FAVORITES_ITEMID_COLUMN];
                JET_COLUMNID orderNumber = columNames[FAVORITES_ORDER_NUMBER_COLUMN];
                JET_COLUMNID isFolderColumn = columNames[FAVORITES_ISFOLDER_COLUMN];
                JET_COLUMNID parentFolderIdColumn = columNames[FAVORITES_PARENTID_COLUMN];
                JET_COLUMNID columnTitle = columNames[FAVORITES_TITLE_COLUMN];

                // arrays to keep track of folder hierarchy
                Dictionary<Guid, Guid> parentList = new Dictionary<Guid, Guid>();

                // also track guid = folder name
                Dictionary<Guid, String> nameList = new Dictionary<Guid, String>();

                // pairs each folder name with its guid (two folders may share a name)
                List<KeyValuePair<String, Guid>> folderAssocationList = new List<KeyValuePair<String, Guid>>();

                Api.MoveBeforeFirst(session, tableId);
                while (Api.TryMoveNext(session, tableId))
                {
                    Guid currentId = Api.RetrieveColumnAsGuid(session, tableId, itemId) ?? Guid.NewGuid();
                    Guid parentFolderId = Api.RetrieveColumnAsGuid(session, tableId, parentFolderIdColumn) ?? Guid.NewGuid();
                    string title = GetTextStringColumn(tableId, session, columnTitle);
                    // A repeated ItemId makes Add throw, as in GetFavoritesList.
                    parentList.Add(currentId, parentFolderId);

                    bool isanFolder = false;
                    byte[] isanFolderBytes = Api.RetrieveColumn(session, tableId, isFolderColumn);
                    if (isanFolderBytes != null)
                    {
                        isanFolder = BitConverter.ToBoolean(isanFolderBytes, 0);
                    }

                    if (isanFolder == true)
                    {
                        folderAssocationList.Add(new KeyValuePair<String, Guid>(title, currentId));
                        nameList.Add(currentId, title);
                    }
                }

                // first we need to built up the folder structure id to names
                Dictionary<String, Guid> fullNames = new Dictionary<String, Guid>();
                // Seeded so that the empty path resolves to the root GUID.
                fullNames.Add("", new Guid(BASE_FAVORITES_GUID_STRING));
                foreach (KeyValuePair<String, Guid> folder in folderAssocationList)
                {
                    String folderAggregate = folder.Key;
                    String folderFullName = "";
                    Guid folderWorkingId = folder.Value;
                    // Uses the same upward walk as GetFavoritesList, so B under A yields "A\B".
                    while (parentList.ContainsKey(folderWorkingId) == true)
                    {
                        folderAggregate = nameList[folderWorkingId];
                        folderFullName = folderAggregate + @"\" + folderFullName;
                        folderWorkingId = parentList[folderWorkingId];
                    }

                    // Uses the indexer rather than Add, so when two folders produce the same path
                    // the one scanned last wins.
                    fullNames[folderFullName.Trim(new char[] { '\\' })] = folder.Value;
                }

                if (fullNames.ContainsKey(folderName) == true)
                {
                    folderId = fullNames[folderName];
                }
                else
                {
                    if (addIfNotPresent == true)
                    {
                        string fullName = "";
                        folderId = new Guid(BASE_FAVORITES_GUID_STRING);
                        // Builds the path level by level, reusing existing folders and inserting
                        // each missing one under the previous level's id. For "Work\Tools" with
                        // "Work" present, that folder's id is taken, then "Tools" is inserted
                        // under it and the new id is returned. The inserts do not update
                        // fullNames.
                        var sections = folderName.Split(new char[] { '\\' });
                        foreach (string section in sections)
                        {
                            fullName = fullName + @"\" + section;
                            fullName = fullName.Trim(new char[] { '\\' });
                            if (fullNames.ContainsKey(fullName) == true)
                            {
                                folderId = fullNames[fullName];
                            }
                            else
                            {
                                // folder not present, insert it with a new GUID
                                folderId = InsertFavoriteTableEntry(session, tableId, folderId, section, "", true, 0, Guid.Empty);
                            }
                        }
                    }
                }
            }

            MitalixLogger.Log(LoggingLevel.DEBUG, $@"Edge: Gettting folder id {folderId.ToString()} for {folderName}");

            return folderId;
        }

        protected int GetFolderChildCount(Session session, JET_TABLEID tableId, Guid folderID)
        {
            int count = -1;
            // Returns -1 for the favorites bar item GUID and for an empty table; otherwise it
            // returns the number of rows of any kind whose ParentId equals folderID. Guid.ToString
            // gives lower-case hyphenated text, which is the form the constant uses.
            if (folderID.ToString() != BASE_FAVORITES_ITEMID_GUID_STRING)
            {
                if (Api.TryMoveFirst(session, tableId))
                {
                    count = 0;
                    var columNames = Api.GetColumnDictionary(session, tableId);
                    JET_COLUMNID parentId = columNames[FAVORITES_PARENTID_COLUMN];
                    Api.MoveBeforeFirst(session, tableId);
                    while (Api.TryMoveNext(session, tableId))
                    {
                        // A null ParentId becomes a random GUID and is not counted.
                        Guid currentParentValue = Api.RetrieveColumnAsGuid(session, tableId, parentId) ?? Guid.NewGuid();
                        if (currentParentValue == folderID)
                        {
                            count++;
                        }
                    }
                }
            }
            MitalixLogger.Log(LoggingLevel.DEBUG, $@"Edge: Gettting folder count {count.ToString()} for {folderID.ToString()}");
            return count;
        }

        public bool Repair()
        {
            // Delegates to EsentUtl on the database file and returns true whatever the outcome, so
            // the result carries no status.
            EsentUtl utility = new EsentUtl();

            utility.RepairDB(_dbFileSpec);

            return true;
        }

        public bool Recover()
        {
            EsentUtl utility = new EsentUtl();

            // Passes both the file and its folder to EsentUtl, and likewise always returns true.
            utility.RecoverSpartanDB(_dbFileSpec, _dbLocation);

            return true;
        }

        public void InitialiseBrowser()
        {
            // Runs the initialiser check on a background task and returns at once without waiting;
            // exceptions are only logged. Database operations stay refused until IsEdgeInitialsed
            // reports true.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    _edgeInitialiser.CheckEdgeInitialised();
                }
                catch (Exception eX)
                {
                    MitalixLogger.Log(LoggingLevel.CRITICAL_ERROR, eX, "InitialiseBrowser thread failed for Edge");
                }
            });
        }

        /// <summary>
        /// used for testing
        /// </summary>
        public void IntialiseBrowserForTestOnly()
        {
            // Runs the same check synchronously on the caller's thread, so exceptions reach the
            // caller and the result is settled on return.
            _edgeInitialiser.CheckEdgeInitialised();
        }

        public bool SupportsMenuItems()
        {
            // This manager reports no support for menu items.
            return false;
        }
    }
}
