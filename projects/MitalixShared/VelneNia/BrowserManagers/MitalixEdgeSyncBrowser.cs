/*
 * Reads and edits the favourites that Microsoft Edge keeps in an ESENT database. It turns the flat
 * Favorites table into an in-memory tree of IMitalixOrderedDataItem nodes, and writes adds,
 * removals and reorderings back as row changes. Callers run StartTransaction first, which checks
 * Edge is initialised, opens the database and begins a transaction; they then read the tree or
 * apply edits, and finish with StopTransaction to commit or roll back and release the database.
 * The tree is cached in _currentEntry on first read. Each add or removal changes both the database
 * rows and that cached tree, so later edits see earlier ones. Rows find their parent through a
 * ParentId GUID, new rows take their RowId from a counter in the RowId table, and sibling order is
 * stored as a position multiplied by 2^48.
 */
namespace VelneNia.BrowserManagers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Abstractions;
    using System.Linq;

    using VelneNia.Data;
    using VelneNia.Interfaces;
    using VelneNia.OrderedData;

    using LorlaTro;
    using LorlaTro.Interfaces;

    using SolleNor;

    using Microsoft.Isam.Esent.Interop;

    using Newtonsoft.Json;

    /// <summary>
    /// Implements IMitalixBrowser for Edge. It holds at most one open EsentDb in _spartanDb,
    /// between StartTransaction and StopTransaction. The private database helpers read _spartanDb
    /// without checking it for null, so the public edit methods depend on their catch blocks when
    /// no database is open.
    /// </summary>
    public class MitalixEdgeSyncBrowser : IMitalixBrowser
    {
        #region Fields

        public const int PAGE_SIZE = 8192;

        /// <summary>
        /// The base favourites GUID string.
        /// </summary>
        public const string BASE_FAVORITES_GUID_STRING = "fddf6d73-3ca3-456b-946a-96b379ad4a44";

        /// <summary>
        /// The base favourites bar GUID string.
        /// </summary>
        public const string BASE_FAVORITES_BAR_GUID_STRING = "a62af571-6a95-4ba2-8edd-92a8bb9743f3";

        /// <summary>
        /// The base favourites bar title.
        /// </summary>
        public const string BASE_FAVORITES_BAR_TITLE = "_Favorites_Bar_";

        /// <summary>
        /// The row ID table name
        /// </summary>
        public const string ROWID_TABLE_NAME = "RowId";

        /// <summary>
        /// The rowid rowid column
        /// </summary>
        public const string ROWID_ROWID_COLUMN = "RowId";

        /// <summary>
        /// The rowid maxallocated column
        /// </summary>
        public const string ROWID_MAXALLOCATED_COLUMN = "MaxAllocatedRowId";

        /// <summary>
        /// The rowid favorites key
        /// </summary>
        public const int ROWID_FAVORITES_KEY = 9;

        /// <summary>
        /// The favorites table name
        /// </summary>
        public const string FAVORITES_TABLE_NAME = "Favorites";

        /// <summary>
        /// The favorites rowid column
        /// </summary>
        public const string FAVORITES_ROWID_COLUMN = "RowId";

        /// <summary>
        /// The favorites itemid column
        /// </summary>
        public const string FAVORITES_ITEMID_COLUMN = "ItemId";

        /// <summary>
        /// The favorites is deleted column
        /// </summary>
        public const string FAVORITES_IS_DELETED_COLUMN = "IsDeleted";

        /// <summary>
        /// The favorites order number column
        /// </summary>
        public const string FAVORITES_ORDER_NUMBER_COLUMN = "OrderNumber";

        /// <summary>
        /// The favorites isfolder column
        /// </summary>
        public const string FAVORITES_ISFOLDER_COLUMN = "IsFolder";

        /// <summary>
        /// The favorites parentid column
        /// </summary>
        public const string FAVORITES_PARENTID_COLUMN = "ParentId";

        /// <summary>
        /// The favorites title column
        /// </summary>
        public const string FAVORITES_TITLE_COLUMN = "Title";

        /// <summary>
        /// The favorites URL column
        /// </summary>
        public const string FAVORITES_URL_COLUMN = "URL";
        #endregion

        /// <summary>
        /// The _pelvivio favourites file system
        /// </summary>
        private IMitalixFileSystem _mitalixFileSystem;

        /// <summary>
        /// The edge initialiser
        /// </summary>
        private MitalixEdgeInitialiser edgeInitialiser;
        /// <summary>
        /// The timout value
        /// </summary>
        private const int TIMOUT_VALUE = 1200000;
        /// <summary>
        /// The timout action value
        /// </summary>
        private const int TIMOUT_ACTION_VALUE = 150000;
        /// <summary>
        /// The minimum size for spartan database
        /// </summary>
        private const int MIN_SIZE_FOR_SPARTANDB = 1000000;

        /// <summary>
        /// The _current entry
        /// </summary>
        private IMitalixOrderedDataItem _currentEntry;

        /// <summary>
        /// The _baseline
        /// </summary>
        private IMitalixOrderedDataItem _baseline;

        /// <summary>
        /// The base favourites GUID
        /// </summary>
        public Guid BASE_FAVORITES_GUID = new Guid(BASE_FAVORITES_GUID_STRING);

        /// <summary>
        /// The base favorites bar GUID
        /// </summary>
        public Guid BASE_FAVORITES_BAR_GUID = new Guid(BASE_FAVORITES_BAR_GUID_STRING);

        #region Properties
        /// <summary>
        /// The _db location
        /// </summary>
        private string _dbLocation = string.Empty;

        /// <summary>
        /// The _db file spec
        /// </summary>
        private string _dbFileSpec = string.Empty;

        /// <summary>
        /// The _history location
        /// </summary>
        private string _historyLocation = string.Empty;

        /// <summary>
        /// The _spartan database
        /// </summary>
        private EsentDb _spartanDb;

        /// <summary>
        /// The maximum row value
        /// </summary>
        protected int maximumRowValue = 50;
        #endregion

        #region Constructors and Destructors

        /// <summary>  
        /// the constructor
        /// </summary>
        /// <param name="edgeConfiguration">The edge configuration.</param>
        /// <param name="mitalixFileSystem">The mitalix file system.</param>
        /// <param name="window10Version">The window10 version.</param>
        public MitalixEdgeSyncBrowser(IEdgeConfiguration edgeConfiguration,IMitalixFileSystem mitalixFileSystem, int window10Version)
        {
            


            // ExpandEnvironmentVariables turns tokens such as %LOCALAPPDATA% in the configured
            // location into real folders before any file access; tokens it does not recognise are
            // left as written.
            this._dbLocation = Environment.ExpandEnvironmentVariables(edgeConfiguration.FavoritesLocation());
            // The database path is the expanded folder joined with the configured file name;
            // StartTransaction opens exactly this path.
            this._dbFileSpec = Path.Combine(this._dbLocation, edgeConfiguration.FavoritesFilesName());
            this._historyLocation = Environment.ExpandEnvironmentVariables(edgeConfiguration.FavoritesFolderMustExist());
            this._mitalixFileSystem = mitalixFileSystem;
            // The initialiser gets the same configuration, file system and Windows 10 version;
            // InitialiseBrowser and IntialiseBrowserForTestOnly both hand their work to it.
            this.edgeInitialiser = new MitalixEdgeInitialiser(edgeConfiguration, mitalixFileSystem, window10Version);
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// initialises this instance.
        /// </summary>
        public void InitialiseBrowser()
        {    
            // Any exception from the readiness check is logged and swallowed, so StartTransaction
            // goes on to open the database even when the check failed.
            try
            {
                this.edgeInitialiser.CheckEdgeInitialised();
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR,ex,"InitialiseBrowser thread failed for Edge");
            }
        }

        /// <summary>
        /// ProcessAddFolderChildren compares each child's BrowserSpecificFavourite text with this
        /// value's ToString, which is the member name MicrosoftEdge, to decide whether that child
        /// belongs in Edge.
        /// </summary>
        public BrowserName GetBrowserName()
        {
            return BrowserName.MicrosoftEdge;
        }

        /// <summary>
        /// Runs the same check as InitialiseBrowser but lets any exception reach the caller instead
        /// of logging it.
        /// </summary>
        public void IntialiseBrowserForTestOnly()
        {
            this.edgeInitialiser.CheckEdgeInitialised();
        }

        /// <summary>
        /// Always false. AddLocalEntry likewise returns false for SHORTCUT_TYPE.Menu.
        /// </summary>
        public bool SupportsMenuItems()
        {
            return false;
        }

        /// <summary>
        /// Gets the folder base line.
        /// </summary>
        /// <returns></returns>
        public IMitalixOrderedDataItem GetFolderBaseLine()
        {
            // Returns whatever SetFolderBaseLine stored last, or null if it was never called; this
            // class only holds the baseline and never compares against it.
            return this._baseline;
        }

        /// <summary>
        /// Sets the folder base line.
        /// </summary>
        /// <param name="baseline">The baseline.</param>
        public void SetFolderBaseLine(IMitalixOrderedDataItem baseline)
        {
            this._baseline = baseline;
        }

        /// <summary>
        /// Always false; the list passed in is ignored.
        /// </summary>
        public bool UseCompleteFile(IMitalixOrderedDataItem completeFileList)
        {
            return false;
        }


        /// <summary>
        /// Gets the shortcut details inc folders.
        /// </summary>
        /// <returns></returns>
        public IMitalixOrderedDataItem GetShortcutDetailsIncFolders()
        {
            // entry stays null when the read throws, so callers get null rather than an exception
            // on a failed read.
            IMitalixOrderedDataItem entry = null;
            try
            {
                // Re-reads the whole table on every call and, as a side effect, replaces the
                // cached _currentEntry, dropping any earlier in-memory tree.
                entry = this.GetShortcutDetailsIncFoldersInternal();
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "GetShortcutDetailsIncFolders failed to process");
            }

            return entry;
        }

        /// <summary>
        /// Adds the entry.
        /// </summary>
        /// <param name="shortcutType">Type of the shortcut.</param>
        /// <param name="folder">The folder.</param>
        /// <param name="newItem">The new item.</param>
        /// <returns></returns>
        public bool AddEntry(SHORTCUT_TYPE shortcutType, string folder, IMitalixOrderedDataItem newItem)
        {
            bool addentryResult = false;
            try
            {
                // Edits navigate the cached tree to find folders and GUIDs, so the tree is loaded
                // on first use. The returned value is not kept because the internal read also
                // stores the tree in _currentEntry.
                if (this._currentEntry == null)
                {
                    this.GetShortcutDetailsIncFoldersInternal();
                }

                // Any exception is caught below and becomes a false result. This includes the one
                // thrown when StartTransaction was not called or failed to open the database.
                addentryResult = this.AddLocalEntry(shortcutType, folder, newItem);
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "AddEntry failed to process");
            }

            return addentryResult;
        }

        /// <summary>
        /// Removes the entry.
        /// </summary>
        /// <param name="shortcutType">Type of the shortcut.</param>
        /// <param name="folder">The folder.</param>
        /// <param name="title">The title.</param>
        /// <param name="url">The URL.</param>
        /// <returns></returns>
        public bool RemoveEntry(SHORTCUT_TYPE shortcutType, string folder, string title, string url)
        {
            bool removeEntryResult = false;
            try
            {
                // Same lazy load as AddEntry: RemoveLocalEntry looks up the folder and entry in
                // _currentEntry.
                if (this._currentEntry == null)
                {
                    this.GetShortcutDetailsIncFoldersInternal();
                }

                removeEntryResult = this.RemoveLocalEntry(shortcutType, folder, title, url);
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "RemoveEntry failed to process");
            }

            return removeEntryResult;
        }

        /// <summary>
        /// Updates the entry position.
        /// </summary>
        /// <param name="shortcutType">Type of the shortcut.</param>
        /// <param name="folder">The folder.</param>
        /// <param name="title">The title.</param>
        /// <param name="url">The URL.</param>
        /// <param name="position">The position.</param>
        /// <returns></returns>
        public bool UpdateEntryPosition(SHORTCUT_TYPE shortcutType, string folder, string title, string url, int position)
        {
            bool updatePositionResult = false;
            try
            {
                // Same lazy load as AddEntry: UpdateLocalEntry finds the entry's GUID in
                // _currentEntry before touching the row.
                if (this._currentEntry == null)
                {
                    this.GetShortcutDetailsIncFoldersInternal();
                }

                // UpdateLocalEntry stores position as position * 2^48 in the OrderNumber column.
                updatePositionResult = this.UpdateLocalEntry(shortcutType, folder, title, url, position);
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "UpdateEntryPosition failed to process");
            }

            return updatePositionResult;
        }

        /// <summary>
        /// Starts the transaction.
        /// </summary>
        /// <returns></returns>
        public void StartTransaction()
        {
            MitalixLogger.Log(LoggingLevel.INFO, "Edge: Verifying the Edge spartan database exists.");
            // Edge's own setup is checked before the database file is opened; a failure there is
            // only logged.
            this.InitialiseBrowser();

            // Now try the spartan database
            this._spartanDb = new EsentDb(this._dbFileSpec, this._mitalixFileSystem, this._dbFileSpec);
            // A null session means the database could not be opened. ClearDownData then disposes
            // and nulls _spartanDb, so StopTransaction only logs and returns, and edits in this
            // state throw inside their try blocks and return false.
            if (this._spartanDb.GetSession() == null)
            {
                this.ClearDownData();
            }
            else
            {
                // Reads and writes from here until StopTransaction run inside this transaction,
                // and StopTransaction passes its commit flag to EndTransaction to decide the
                // outcome of all of them.
                this._spartanDb.BeginTransaction();
            }
        }

        /// <summary>
        /// Clears down data.
        /// </summary>
        protected void ClearDownData()
        {
            // Works when nothing is open. _spartanDb is nulled in every case, so the next
            // StartTransaction builds a fresh EsentDb.
            if (this._spartanDb != null)
            {
                this._spartanDb.Dispose();
            }

            this._spartanDb = null;
        }

        /// <summary>
        /// Stops the transaction.
        /// </summary>
        /// <param name="commit">if set to <c>true</c> [commit].</param>
        /// <returns></returns>
        public void StopTransaction(bool commit)
        {
            // No database is open when StartTransaction was never called or its open failed, so
            // there is no transaction to end.
            if (this._spartanDb == null)
            {
                MitalixLogger.Log(LoggingLevel.INFO, "Edge: Unable to commit transaction because the spartan database was not set.");
                return;
            }

            // The transaction is ended while _spartanDb is still open, and only then is it
            // disposed; each StartTransaction and StopTransaction pair therefore uses its own
            // EsentDb.
            this._spartanDb.EndTransaction(commit);
            // _currentEntry is not reset here. The next transaction's edits reuse the tree read
            // earlier unless GetShortcutDetailsIncFolders is called again.
            this.ClearDownData();
        }


        /// <summary>
        /// Gets or sets a value indicating whether [readonly mode].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [readonly mode]; otherwise, <c>false</c>.
        /// </value>
        public bool ReadonlyMode { get; set; }
        #endregion

        #region Methods
        #region EDGESPARTAN 

        /// <summary>
        /// Gets a last row value from the table but also recreates the favourites row if it has gone missing.
        /// </summary>
        /// <returns></returns>
        private int LastRowValue()
        {
            // keyFound records whether the RowId table already holds the counter row keyed by
            // ROWID_FAVORITES_KEY; if it does not, a new counter row is inserted below.
            bool keyFound = false;
            // Starts at the floor maximumRowValue, which is 50 unless an earlier call raised it,
            // so a missing counter row still yields a usable value.
            int maxRowId = this.maximumRowValue;

            // Opened updatable because the counter is rewritten in place. The caller still has the
            // Favorites table open on the same session, and both tables are used inside the same
            // transaction.
            using (EsentTable mitalixSpartanTable = new EsentTable(this._spartanDb.GetSession(), this._spartanDb.GetDbId(), ROWID_TABLE_NAME, OpenTableGrbit.Updatable | OpenTableGrbit.Sequential))
            {
                JET_COLUMNID rowIdColumn = mitalixSpartanTable.GetColumnId(ROWID_TABLE_NAME);
                JET_COLUMNID maxAllocatedRowIdColumn = mitalixSpartanTable.GetColumnId(ROWID_MAXALLOCATED_COLUMN);

                // Sequential scan over the whole table; the first row whose key equals
                // ROWID_FAVORITES_KEY is used, and the scan stops there.
                while (mitalixSpartanTable.MoveNextRow())
                {
                    if (mitalixSpartanTable.GetColumnDataAsInt32(rowIdColumn) == ROWID_FAVORITES_KEY)
                    {
                        keyFound = true;
                        maxRowId = mitalixSpartanTable.GetColumnDataAsInt32(maxAllocatedRowIdColumn);

                        // A stored value below the floor is lifted to floor + 1, and the floor is
                        // raised to match for later calls on this instance. Example: stored 10
                        // with floor 50 gives maxRowId 51, maximumRowValue 51, and the counter is
                        // rewritten as 52.
                        if (maxRowId < maximumRowValue)
                        {
                            maxRowId = this.maximumRowValue + 1;
                            this.maximumRowValue = maxRowId;
                        }

                        // The counter is stored one above the returned value. Example: stored 60
                        // returns 60 and rewrites the counter to 61, and InsertFavoriteTableEntry
                        // gives the new favourite RowId 61, the same as the counter.
                        int newRowId = maxRowId + 1;

                        // update the row
                        mitalixSpartanTable.UpdateRow(maxAllocatedRowIdColumn, newRowId);
                        break;
                    }
                }
            }

            // With no counter row, one is inserted holding maxRowId + 1. With the default floor
            // that is 51, and 50 is returned, so the caller's new favourite also gets RowId 51.
            if (!keyFound)
            {
                using (EsentTable mitalixSpartanTable = new EsentTable(this._spartanDb.GetSession(), this._spartanDb.GetDbId(), ROWID_TABLE_NAME, OpenTableGrbit.Updatable | OpenTableGrbit.Sequential))
                {
                    JET_COLUMNID rowIdColumn = mitalixSpartanTable.GetColumnId(ROWID_TABLE_NAME);
                    JET_COLUMNID maxAllocatedRowIdColumn = mitalixSpartanTable.GetColumnId(ROWID_MAXALLOCATED_COLUMN);

                    Dictionary<JET_COLUMNID, object> columnValues = new Dictionary<JET_COLUMNID, object>();
                    columnValues.Add(rowIdColumn, ROWID_FAVORITES_KEY);
                    columnValues.Add(maxAllocatedRowIdColumn, maxRowId + 1);

                    mitalixSpartanTable.InsertRow(columnValues);
                }
            }

            // Callers add 1 to this value to get the RowId of the row they are about to insert.
            return maxRowId;
        }

        /// <summary>
        /// Inserts the favorite table entry.
        /// </summary>
        /// <param name="mitalixSpartanTable">The mitalix spartan table.</param>
        /// <param name="session">The session.</param>
        /// <param name="parentfolderGuid">The parentfolder unique identifier.</param>
        /// <param name="shortcutItem">The shortcut item.</param>
        /// <param name="itemId">The item unique identifier.</param>
        /// <returns></returns>
        private Guid InsertFavoriteTableEntry(EsentTable mitalixSpartanTable, Session session, Guid parentfolderGuid, IMitalixOrderedDataItem shortcutItem, Guid itemId)
        {
            // Collects column-id-to-value pairs so the row is written with a single InsertRow
            // call.
            Dictionary<JET_COLUMNID, object> columnValues = new Dictionary<JET_COLUMNID, object>();

            MitalixLogger.Log(LoggingLevel.WARNING, string.Format("Edge: Actually Adding {0}", shortcutItem.dataTitle()));
            // A non-empty itemId from the caller is kept; otherwise a fresh GUID becomes the row's
            // ItemId. AddEntryDetails always passes Guid.Empty, so its rows always get new GUIDs.
            Guid internalId = itemId != Guid.Empty ? itemId : Guid.NewGuid();

            // With an empty parent GUID, no row is written, the RowId counter is left unchanged,
            // and the chosen id is still returned.
            if (parentfolderGuid == Guid.Empty)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Edge: Unable to add favourite {0} and {1} because no parent folder exists.", shortcutItem.dataTitle(), shortcutItem.dataURL()));
                return internalId;
            }

            // The counter is advanced here, before the insert, so it has already moved on even if
            // InsertRow fails below.
            int rowId = this.LastRowValue();
            MitalixLogger.Log(LoggingLevel.WARNING, string.Format("Edge: RowId {0}", rowId));

            // Column ids are looked up by name on the handle passed in, which therefore has to be
            // the Favorites table.
            JET_COLUMNID orderNumberColumnId = mitalixSpartanTable.GetColumnId(FAVORITES_ORDER_NUMBER_COLUMN);
            JET_COLUMNID itemIdColumnId = mitalixSpartanTable.GetColumnId(FAVORITES_ITEMID_COLUMN);
            JET_COLUMNID rowIdColumnId = mitalixSpartanTable.GetColumnId(FAVORITES_ROWID_COLUMN);
            JET_COLUMNID isfolderColumnId = mitalixSpartanTable.GetColumnId(FAVORITES_ISFOLDER_COLUMN);
            JET_COLUMNID parentIdColumnId = mitalixSpartanTable.GetColumnId(FAVORITES_PARENTID_COLUMN);
            JET_COLUMNID titleColumnId = mitalixSpartanTable.GetColumnId(FAVORITES_TITLE_COLUMN);
            JET_COLUMNID urlColumnId = mitalixSpartanTable.GetColumnId(FAVORITES_URL_COLUMN);            
            
            // rowId + 1 is the value LastRowValue has just stored as the counter; see its worked
            // example.
            columnValues.Add(rowIdColumnId, rowId+1);
            // The position goes into the high bits as position * 2^48, multiplied in 64-bit
            // arithmetic because of the long factor. Example: position 2 gives 2 * 281474976710656
            // = 562949953421312; position -1 gives -281474976710656.
            columnValues.Add(orderNumberColumnId, shortcutItem.dataPosition() * (long)Math.Pow(2.0, 48.0));
            columnValues.Add(isfolderColumnId, shortcutItem.Isfolder());
            columnValues.Add(parentIdColumnId, parentfolderGuid);
            columnValues.Add(titleColumnId, shortcutItem.dataTitle());
            // Folders keep whatever URL the item carries; the read path ignores the URL of folder
            // rows.
            columnValues.Add(urlColumnId, shortcutItem.dataURL());
            columnValues.Add(itemIdColumnId, internalId);

            // A failed insert returns Guid.Empty, the value every caller checks for failure.
            if (!mitalixSpartanTable.InsertRow(columnValues))
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Edge: Failed to add {0} entry {1}.", shortcutItem.dataTitle(), internalId.ToString()));
                return Guid.Empty;
            }

            MitalixLogger.Log(LoggingLevel.WARNING, string.Format("Edge: Added {0} entry {1} successfully.", shortcutItem.dataTitle(), internalId.ToString()));
            return internalId;
        }

        /// <summary>The get shortcut details inc folders.</summary>
        /// <returns>The <see cref="IMitalixOrderedDataItem"/>.</returns>
        private IMitalixOrderedDataItem GetShortcutDetailsIncFoldersInternal()
        {
            // mainTree maps each ItemId to its tree node, starting with the synthetic root.
            Dictionary<Guid, IMitalixOrderedDataItem> mainTree = new Dictionary<Guid, IMitalixOrderedDataItem>();
            // childTree maps each loaded row's ItemId to its ParentId. Links are made only after
            // every row has been read, so a child may come before its parent in the table.
            Dictionary<Guid, Guid> childTree = new Dictionary<Guid, Guid>();
            // Stays Guid.Empty unless the favourites bar row is found.
            Guid barShortcutId = Guid.Empty;

            // The root node is built here rather than read from the table. It is named BAR_OTHER
            // so the edit methods can find it by name, and it carries BASE_FAVORITES_GUID, so a
            // table row with that same ItemId would make the later mainTree.Add throw.
            MitalixOrderedData containerRootItem = new MitalixOrderedData(MitalixShortCutManager.BAR_OTHER, string.Empty, -1, BASE_FAVORITES_GUID, "");
            containerRootItem.UseContainerEntry(true);
            mainTree.Add(BASE_FAVORITES_GUID, containerRootItem);

            MitalixLogger.Log(LoggingLevel.INFO, "Reading folder names within Edge");
            MitalixLogger.Log(LoggingLevel.INFO, "Using Spartan Table Class.");
            
            // Opened read-only, and the whole table is scanned once.
            using (EsentTable mitalixSpartanTable = new EsentTable(this._spartanDb.GetSession(), this._spartanDb.GetDbId(), FAVORITES_TABLE_NAME, OpenTableGrbit.ReadOnly | OpenTableGrbit.Sequential))
            {
                JET_COLUMNID itemIdColumnId = mitalixSpartanTable.GetColumnId(FAVORITES_ITEMID_COLUMN);
                JET_COLUMNID isDeletedColumnId = mitalixSpartanTable.GetColumnId(FAVORITES_IS_DELETED_COLUMN);
                JET_COLUMNID orderNumberColumnId = mitalixSpartanTable.GetColumnId(FAVORITES_ORDER_NUMBER_COLUMN);
                JET_COLUMNID isfolderColumnId = mitalixSpartanTable.GetColumnId(FAVORITES_ISFOLDER_COLUMN);
                JET_COLUMNID parentIdColumnId = mitalixSpartanTable.GetColumnId(FAVORITES_PARENTID_COLUMN);
                JET_COLUMNID titleColumnId = mitalixSpartanTable.GetColumnId(FAVORITES_TITLE_COLUMN);
                JET_COLUMNID urlColumnId = mitalixSpartanTable.GetColumnId(FAVORITES_URL_COLUMN);

                List<MitalixEdgeFavourite> favouriteItems = new List<MitalixEdgeFavourite>();

                while (mitalixSpartanTable.MoveNextRow())
                {
                    // Rows flagged IsDeleted are skipped. Their children then have no parent in
                    // mainTree and are dropped from the result as well.
                    if (!mitalixSpartanTable.GetColumnDataAsBoolean(isDeletedColumnId))
                    {
                        // OrderNumber is read as a 64-bit value, which matches the position * 2^48
                        // encoding written by inserts and updates.
                        var item = new MitalixEdgeFavourite()
                        {
                            InternalId = mitalixSpartanTable.GetColumnDataAsGuid(itemIdColumnId),
                            ParentId = mitalixSpartanTable.GetColumnDataAsGuid(parentIdColumnId),
                            Title = mitalixSpartanTable.GetColumnDataAsString(titleColumnId),
                            URL = mitalixSpartanTable.GetColumnDataAsString(urlColumnId),
                            IsFolder = mitalixSpartanTable.GetColumnDataAsBoolean(isfolderColumnId),
                            Position = mitalixSpartanTable.GetColumnDataAsInt64(orderNumberColumnId)
                        };

                        favouriteItems.Add(item);
                    }
                }

                int position = 0;
                Guid parentGuid = Guid.Empty;

                // Sorting by ParentId, then OrderNumber, puts all siblings next to each other in
                // stored order. How GUIDs compare only decides which group comes first.
                foreach (var value in favouriteItems.OrderBy(x => x.ParentId).ThenBy(x => x.Position))
                {
                    // A new parent group restarts numbering. Example: siblings with OrderNumbers
                    // 2^48, 5 * 2^48 and 9 * 2^48 become positions 0, 1 and 2, whatever gaps were
                    // stored.
                    if (value.ParentId != parentGuid)
                    {
                        position = 0;
                        parentGuid = value.ParentId;
                    }

                    // Folders get an empty URL in the tree whatever their URL column holds;
                    // RemoveLocalEntry relies on an empty URL meaning a folder.
                    MitalixOrderedData entry = new MitalixOrderedData(value.Title, value.IsFolder ? string.Empty : value.URL, position, value.InternalId, "");
                    entry.UseContainerEntry(true);
                    // Dictionary.Add throws on a repeated ItemId, which ends the whole read; the
                    // public wrapper then logs and returns null.
                    childTree.Add(value.InternalId, value.ParentId);
                    mainTree.Add(value.InternalId, entry);
                    // Only a folder directly under the root, with the fixed bar GUID and exactly
                    // the title BASE_FAVORITES_BAR_TITLE, counts as the bar. It is renamed
                    // BAR_SHORTCUT so the edit methods can find it by that name.
                    if (value.IsFolder && value.ParentId == BASE_FAVORITES_GUID && value.InternalId == BASE_FAVORITES_BAR_GUID && value.Title == BASE_FAVORITES_BAR_TITLE)
                    {
                        barShortcutId = value.InternalId;
                        entry.SetValue("name", MitalixShortCutManager.BAR_SHORTCUT);
                    }

                    position++;
                    MitalixLogger.Log(LoggingLevel.INFO, string.Format("Edge: Loading Favourite, Title: '{0}', URL: '{1}', Position: '{2}', New Position {3}', Parent: '{4}'.", value.Title, value.URL, value.Position, entry.dataPosition(), value.ParentId));
                }

                // now fix the links
                foreach (Guid entryGuid in childTree.Keys)
                {
                    // process the childtree
                    // work through child pairings
                    // specific issue with bar so skip
                    if (entryGuid == barShortcutId)
                    {
                        // The bar's link to the root is skipped so the bar is not nested under it;
                        // it is added below as a direct child of _currentEntry instead.
                        continue;
                    }

                    // An entry whose parent was not loaded, because the parent was deleted or
                    // missing, is left unlinked and does not appear in the result.
                    if (mainTree.ContainsKey(childTree[entryGuid]))
                    {
                        // Children are attached at the renumbered position from the sorting pass.
                        mainTree[childTree[entryGuid]].AddChildItem(mainTree[entryGuid], mainTree[entryGuid].dataPosition());
                    }
                }

                // _currentEntry is rebuilt with two children, the bar first and then the root. If
                // no bar row was found, an empty bar node with BASE_FAVORITES_BAR_GUID is used, so
                // Bar lookups still find a container.
                this._currentEntry = new MitalixOrderedData();

                // need to handle it here
                if (mainTree.ContainsKey(barShortcutId))
                {
                    // handle bar
                    this._currentEntry.AddChildItem(mainTree[barShortcutId]);
                }
                else
                {
                    // set up a blank bar
                    this._currentEntry.AddChildItem(new MitalixOrderedData(MitalixShortCutManager.BAR_SHORTCUT, string.Empty, -1, BASE_FAVORITES_BAR_GUID, ""));
                }

                // handle other
                this._currentEntry.AddChildItem(mainTree[Guid.Parse(BASE_FAVORITES_GUID_STRING)]);

                // Callers get the result of CreateCopy, while the edit methods keep working on
                // _currentEntry itself.
                return this._currentEntry.CreateCopy();
            }
        }
        #endregion

        #region SERVICES

        /// <summary>
        /// Adds the entry details.
        /// </summary>
        /// <param name="folderId">The folder unique identifier.</param>
        /// <param name="shortcutItem">The shortcut item.</param>
        /// <returns></returns>
        private Guid AddEntryDetails(Guid folderId, IMitalixOrderedDataItem shortcutItem)
        {
            Guid returnVal = Guid.Empty;
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Edge: Adding {0}", shortcutItem.dataTitle()));

            // JET_DBID.Nil means EsentDb has no database attached; returning Guid.Empty makes
            // callers treat the add as failed.
            if (this._spartanDb.GetDbId() == JET_DBID.Nil)
            {
                MitalixLogger.Log(LoggingLevel.INFO, "Edge: Adding failed to open DB");
                return returnVal;
            }

            // The Favorites table is opened for this one insert and closed when the using block
            // ends, while the transaction begun by StartTransaction stays open.
            using (EsentTable mitalixSpartanTable = new EsentTable(this._spartanDb.GetSession(), this._spartanDb.GetDbId(), FAVORITES_TABLE_NAME, OpenTableGrbit.Updatable | OpenTableGrbit.Sequential))
            {
                // Passing Guid.Empty as itemId makes InsertFavoriteTableEntry create a new GUID
                // for the row.
                returnVal = this.InsertFavoriteTableEntry(mitalixSpartanTable, this._spartanDb.GetSession(), folderId, shortcutItem, Guid.Empty);
            }

            MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Edge: Adding {0} .. completed", shortcutItem.dataTitle()));
            return returnVal;
        }

        /// <summary>
        /// Adds the folder.
        /// </summary>
        /// <param name="parentTree">The parent tree.</param>
        /// <param name="folderNameToAdd">The folder name to add.</param>
        /// <param name="position">The position.</param>
        /// <returns></returns>
        private Guid AddFolder(IMitalixOrderedDataItem parentTree, string folderNameToAdd, int position)
        {
            // folderId follows the GUID of the deepest folder reached so far; it starts as the
            // GUID of the container being added into.
            Guid folderId = (Guid)parentTree.dataInternalId();
            IMitalixOrderedDataItem loopParent = parentTree;

            string localname = parentTree.dataTitle();

            // Segments are split on backslash with empty parts dropped, so A\\B\ and A\B walk the
            // same two folders.
            foreach (string fname in folderNameToAdd.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                localname = localname + "\\" + fname;
                // An existing segment is reused: its GUID becomes the parent for the next segment,
                // and no row is written for it.
                if (loopParent.FindFolderEntry(fname) != null)
                {
                    loopParent = loopParent.FindFolderEntry(fname);
                    folderId = (Guid)loopParent.dataInternalId();
                }
                else
                {
                    // The database position is one past the last item of parentTree, the container
                    // passed in, or 0 when that container is empty. Example: a last item at
                    // position 4 gives 5.
                    int newPos = parentTree.GetContainerItems().Count() == 0 ? 0 : parentTree.GetContainerItems().Last().dataPosition() + 1;
                    // Built with the parent's GUID as a temporary id, which is replaced once the
                    // row exists.
                    MitalixOrderedData folder = new MitalixOrderedData(fname, "", newPos, folderId, "");

                    // folderId switches from the parent's GUID to the new folder's own GUID, which
                    // the next segment then uses as its parent.
                    folderId = this.AddEntryDetails(folderId, folder);
                    // On failure Guid.Empty is returned, and segments already created stay in the
                    // database and the tree.
                    if (folderId == Guid.Empty)
                    {
                        return folderId;
                    }

                    folder.SetInternalId(folderId);

                    loopParent.UseContainerEntry(true);
                    // The tree node goes in at the position argument (AddLocalEntry passes -1);
                    // newPos is used only for the database row.
                    loopParent.AddChildItem(folder, position);
                    // Looking the node up again by name carries the walk on from the node now in
                    // the tree.
                    loopParent = loopParent.FindFolderEntry(fname);   
                }
            }

            // Example: for A\B where A exists and B does not, one row is written for B under A's
            // GUID, and B's new GUID is returned.
            return folderId;
        }

        /// <summary>
        /// Processes the add folder children.
        /// </summary>
        /// <param name="newItem">The new item.</param>
        /// <returns></returns>
        private bool ProcessAddFolderChildren(IMitalixOrderedDataItem newItem)
        {
            // newItem's GUID must already be set, because each child row takes it as its ParentId.
            foreach (IMitalixOrderedDataItem childItem in newItem.GetContainerItems())
            {
                // Untagged children are always added. Tagged children are added only when the tag
                // matches MicrosoftEdge, ignoring case.
                if (!string.IsNullOrEmpty(childItem.BrowserSpecificFavourite))
                {
                    if (!childItem.BrowserSpecificFavourite.Equals(this.GetBrowserName().ToString(), StringComparison.CurrentCultureIgnoreCase))
                    {
                        MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Edge: Not adding item '{0}' (Folder:{1} to parent '{2}' ({3}) as it is not for Edge.",
                            childItem.dataTitle(),
                            childItem.Isfolder(),
                            newItem.dataTitle(),
                            newItem.dataInternalId()));
                        continue;
                    }
                }

                MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Edge: Adding item '{0}' (Folder:{1} to parent '{2}' ({3})",
                    childItem.dataTitle(),
                    childItem.Isfolder(),
                    newItem.dataTitle(),
                    newItem.dataInternalId()));

                // The child's row is inserted before recursing, so the child's new GUID exists
                // before its own children reference it.
                Guid saveId = this.AddEntryDetails((Guid)newItem.dataInternalId(), childItem);
                if (saveId == Guid.Empty)
                {
                    // A failed insert stops the walk at this level, and rows already inserted stay
                    // in the transaction.
                    return false;
                }

                childItem.SetInternalId(saveId);
                if (childItem.Isfolder())
                {
                    // Nested folders are handled depth first under the same tagging rule.
                    this.ProcessAddFolderChildren(childItem);
                }
            }

            return true;
        }

        /// <summary>
        /// Adds the local entry.
        /// </summary>
        /// <param name="shortcutType">Type of the shortcut.</param>
        /// <param name="folder">The folder.</param>
        /// <param name="newItemSource">The new item source.</param>
        /// <returns></returns>
        private bool AddLocalEntry(SHORTCUT_TYPE shortcutType, string folder, IMitalixOrderedDataItem newItemSource)
        {
            string shortcutname = MitalixShortCutManager.BAR_OTHER;
            // GUIDs are set on the result of CreateCopy rather than on newItemSource.
            IMitalixOrderedDataItem newItem = newItemSource.CreateCopy();
            Guid parentId = BASE_FAVORITES_GUID;

            // Bar entries go under the bar container, Menu entries are refused with false, and
            // every other type goes under the root named BAR_OTHER.
            switch (shortcutType)
            {
                case SHORTCUT_TYPE.Bar:
                    shortcutname = MitalixShortCutManager.BAR_SHORTCUT;
                    parentId = BASE_FAVORITES_BAR_GUID;
                    break;
                case SHORTCUT_TYPE.Menu:
                    return false;
            }

            // The container is looked up by name among the children of _currentEntry, the bar and
            // the root.
            IMitalixOrderedDataItem toplevelFolder = this._currentEntry.FindFolderEntry(shortcutname);
            if (toplevelFolder == null)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Edge: Unable to entry '{0}'. Unable to find {1}.", newItem.dataTitle(), shortcutname));
                return false;
            }

            IMitalixOrderedDataItem formattedFolder = toplevelFolder.FindFolderEntry(folder);
            // A missing folder path is first written to the database by AddFolder. It is then
            // added to the tree by AddFolderEntry and given the GUID that AddFolder returned.
            if (formattedFolder == null)
            {
                // -1 is the tree position used for each folder created along the path.
                Guid folderId = this.AddFolder(toplevelFolder, folder, -1);

                formattedFolder = toplevelFolder.AddFolderEntry(folder);
                if (formattedFolder == null)
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Edge: Failed to add folder entry '{0}'.", folder));
                    return false;
                }

                formattedFolder.SetInternalId(folderId);
            }

            if (newItem.Isfolder())
            {
                // A folder whose title already exists in the target is merged into rather than
                // written again.
                if (formattedFolder.FindFolderEntry(newItem.dataTitle()) == null)
                {
                    // The new folder row goes under formattedFolder's GUID. Its new GUID is then
                    // set on newItem so its children can point to it.
                    Guid newEntryId = this.AddEntryDetails((Guid)formattedFolder.dataInternalId(), newItem);
                    if (newEntryId == Guid.Empty)
                    {
                        MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Edge: Failed to add entry '{0}'.", newItem.dataTitle()));
                        return false;
                    }

                    newItem.SetInternalId(newEntryId);

                    formattedFolder.UseContainerEntry(true);
                    formattedFolder.AddChildItem(newItem, newItem.dataPosition());
                    formattedFolder.UseContainerEntry(true);
                }
                else // the folder is there already: its children go under its id
                {
                    // The existing folder's GUID is reused, so the children written next land
                    // under the folder already in the database.
                    newItem.SetInternalId(formattedFolder.FindFolderEntry(newItem.dataTitle()).dataInternalId());
                }

                // Children are written in both branches. ProcessAddFolderChildren does not look
                // for children that already exist, so each one is written as a new row.
                if (!this.ProcessAddFolderChildren(newItem))
                {
                    MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Edge: Failed to add folder children for '{0}'.", newItem.dataTitle()));
                    return false;
                }
            }
            else
            {
                // A plain favourite gets one row under the folder's GUID.
                Guid newEntryId = this.AddEntryDetails((Guid)formattedFolder.dataInternalId(), newItem);
                if (newEntryId == Guid.Empty)
                {
                    MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Edge: Failed to add entry '{0}'.", newItem.dataTitle()));
                    return false;
                }

                newItem.SetInternalId(newEntryId);

                formattedFolder.UseContainerEntry(true);
                // The node attached to the tree is made after the new GUID is set, so it carries
                // the database id that later removals and updates look up.
                formattedFolder.AddChildItem(newItem.CreateCopy(), newItem.dataPosition());
                formattedFolder.UseContainerEntry(true);
            }

            MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Edge: Adding entry '{0}' ... completed", newItem.dataTitle()));
            return true;

        }

        /// <summary>
        /// Gets the child ids.
        /// </summary>
        /// <param name="parentItem">The parent item.</param>
        /// <returns></returns>
        private List<Guid> GetChildIds(IMitalixOrderedDataItem parentItem)
        {
            // Collects GUIDs depth first, each entry before its own descendants, leaving out
            // parentItem itself. Example: folder F holding x and sub-folder S, where S holds y,
            // gives [x, S, y].
            List<Guid> removalIds = new List<Guid>();
            foreach (IMitalixOrderedDataItem entry in parentItem.GetContainerItems())
            {
                removalIds.Add((Guid)entry.dataInternalId());
                if (entry.Isfolder())
                {
                    removalIds.AddRange(this.GetChildIds(entry));
                }
            }

            return removalIds;
        }

        /// <summary>
        /// Removes the entry details.
        /// </summary>
        /// <param name="recordId">The record unique identifier.</param>
        /// <returns></returns>
        private bool RemoveEntryDetails(Guid recordId)
        {
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Edge: Removing {0}", recordId.ToString()));

            // Same attachment check as AddEntryDetails; false stops the caller's removal.
            if (this._spartanDb.GetDbId() == JET_DBID.Nil)
            {
                MitalixLogger.Log(LoggingLevel.INFO, "Edge: Adding failed to open DB");
                return false;
            }

            using (EsentTable mitalixSpartanTable = new EsentTable(this._spartanDb.GetSession(), this._spartanDb.GetDbId(), FAVORITES_TABLE_NAME, OpenTableGrbit.Updatable | OpenTableGrbit.Sequential))
            {
                JET_COLUMNID itemIdColumnId = mitalixSpartanTable.GetColumnId(FAVORITES_ITEMID_COLUMN);
                // Sequential scan comparing ItemId on every row; the first match is deleted.
                while (mitalixSpartanTable.MoveNextRow())
                {
                    if (mitalixSpartanTable.GetColumnDataAsGuid(itemIdColumnId) == recordId)
                    {
                        if (mitalixSpartanTable.DeleteCurrentRow())
                        {
                            // At most one row is deleted per call.
                            break;
                        }

                        MitalixLogger.Log(LoggingLevel.INFO, string.Format("Edge: Failed to remove {0}", recordId.ToString()));
                        return false;
                    }
                }
            }

            // A GUID with no matching row still returns true, so removing something already gone
            // counts as success.
            MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Edge: Removing {0} .. completed", recordId.ToString()));
            return true;
        }

        /// <summary>
        /// Removes the local entry.
        /// </summary>
        /// <param name="shortcutType">Type of the shortcut.</param>
        /// <param name="folder">The folder.</param>
        /// <param name="title">The title.</param>
        /// <param name="url">The URL.</param>
        /// <returns></returns>
        private bool RemoveLocalEntry(SHORTCUT_TYPE shortcutType, string folder, string title, string url)
        {
            MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Edge: Removing entry '{0}'", title));

            string shortcutname = MitalixShortCutManager.BAR_OTHER;

            // Unlike AddLocalEntry, Menu maps to BAR_MENU here and goes on to the container
            // lookup.
            switch (shortcutType)
            {
                case SHORTCUT_TYPE.Bar:
                    shortcutname = MitalixShortCutManager.BAR_SHORTCUT;
                    break;
                case SHORTCUT_TYPE.Menu:
                    shortcutname = MitalixShortCutManager.BAR_MENU;
                    break;
            }

            IMitalixOrderedDataItem containerItem = this._currentEntry.FindFolderEntry(shortcutname);
            if (containerItem == null)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Edge: Unable to remove entry title: '{0}' url: '{1}'. Unable to find {2}.", title, url, shortcutname));
                return false;
            }

            IMitalixOrderedDataItem targetFolder = containerItem?.FindFolderEntry(folder);
            // A missing folder means there is nothing to remove, which counts as success.
            if (targetFolder == null)
            {
                MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Edge: Entry '{0}' does not exist. Nothing to remove.", title));
                return true;
            }

            // The entry is matched by both title and URL. With no match, the method falls through
            // and reports success.
            IMitalixOrderedDataItem currentEntry = targetFolder.FindChildEntry(title, url);
            if (currentEntry != null)
            {
                // Check if it will cause an orphan.
                if (string.IsNullOrEmpty(url))
                {
                    // This has no URL so must be a folder
                    foreach (Guid removalGuid in this.GetChildIds(currentEntry))
                    {
                        // An empty URL is taken as a folder, matching how the read path blanks
                        // folder URLs. Every descendant row is deleted before the folder's own
                        // row, so none is left pointing at a removed parent. A failure part way
                        // leaves the deletions already made in the transaction.
                        if (!this.RemoveEntryDetails(removalGuid))
                        {
                            MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Edge: Removing entry '{0}' failed. Unable to remove child items.", title));
                            return false;
                        }
                    }
                }

                // The entry's own row is deleted after its descendants.
                if (!this.RemoveEntryDetails((Guid)currentEntry.dataInternalId()))
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Edge: Removing entry '{0}' failed. Unable to remove current item.", title));
                    return false;
                }

                // Last, the node leaves the cached tree so later edits no longer find it; the
                // database deletions stand even if this step fails.
                if (!targetFolder.RemoveChildItem(title, url))
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Edge: Removing entry '{0}' failed. Unable to remove child items.", title));
                    return false;
                }
            }

            MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Edge: Removing entry '{0}' ... completed", title));
            return true;
        }

        /// <summary>
        /// Updates the local entry.
        /// </summary>
        /// <param name="shortcutType">Type of the shortcut.</param>
        /// <param name="folder">The folder.</param>
        /// <param name="title">The title.</param>
        /// <param name="url">The URL.</param>
        /// <param name="position">The position.</param>
        /// <returns></returns>
        private bool UpdateLocalEntry(SHORTCUT_TYPE shortcutType, string folder, string title, string url, int position)
        {
            MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Edge: Updating entry '{0}'", title));

            // Only Bar selects the bar container; Menu and every other type use the root.
            string shortcutname = shortcutType == SHORTCUT_TYPE.Bar ? MitalixShortCutManager.BAR_SHORTCUT : MitalixShortCutManager.BAR_OTHER;

            IMitalixOrderedDataItem containerItem = this._currentEntry.FindFolderEntry(shortcutname);
            if (containerItem == null)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Edge: Unable to update '{0}'. Unable to main entry.", title));
                return false;
            }

            IMitalixOrderedDataItem targetFolder = containerItem.FindFolderEntry(folder);
            if (targetFolder == null)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Edge: Unable to update '{0}'. Unable to find folder {1}", title, folder));
                return false;
            }

            IMitalixOrderedDataItem currentEntry = targetFolder.FindChildEntry(title, url);
            // A missing container, folder or entry returns false here, unlike removal, which
            // treats a missing folder or entry as success.
            if (currentEntry == null)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Edge: Unable to update '{0}'. Unable to find children of folder {1}", title, folder));
                return false;
            }

            MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Edge: Updating entry '{0}' for Guid {1}", title, ((Guid)currentEntry.dataInternalId()).ToString()));

            // The GUID from the cached tree is the key for the row lookup below.
            Guid targetId = (Guid)currentEntry.dataInternalId();
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Edge: updating {0}", targetId.ToString()));
            if (this._spartanDb.GetDbId() == JET_DBID.Nil)
            {
                MitalixLogger.Log(LoggingLevel.INFO, "Edge: Updating failed to open DB");
                return false;
            }

            using (EsentTable mitalixSpartanTable = new EsentTable(this._spartanDb.GetSession(), this._spartanDb.GetDbId(), FAVORITES_TABLE_NAME, OpenTableGrbit.Updatable | OpenTableGrbit.Sequential))
            {
                JET_COLUMNID itemIdColumnId = mitalixSpartanTable.GetColumnId(FAVORITES_ITEMID_COLUMN);
                JET_COLUMNID orderNumberColumnId = mitalixSpartanTable.GetColumnId(FAVORITES_ORDER_NUMBER_COLUMN);

                // FindRow looks for targetId in the ItemId column. false means the cached tree
                // holds a GUID that has no row in the table.
                if (!mitalixSpartanTable.FindRow(itemIdColumnId, targetId))
                {
                    MitalixLogger.Log(LoggingLevel.INFO, "Edge: Didn't find row. Unable to update.");
                    return false;
                }

                // update the row
                mitalixSpartanTable.UpdateRow(orderNumberColumnId, position * (long)Math.Pow(2.0, 48.0));
            }

            // OrderNumber was rewritten as position * 2^48; for example, position 3 gives
            // 844424930131968. Only the row changes, and the cached tree keeps the old position
            // until the next full read.
            MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Edge: updating {0} .. completed", targetId.ToString()));
            return true;
        }
        #endregion
        #endregion
    }
}
