/*
 * Keeps one master favourites tree in step with several registered browsers; the tree is held in a
 * MitalixShortCutManager and saved as a JSON file. LoadMasterList reads the file and then seeds
 * the master from any browser not yet reported as loaded. SyncMasterList pulls a browser's changes
 * into the master by comparing its current tree with a per-browser baseline, and
 * SyncBrowserListFromMaster pushes the master back out, adding that browser's default favourites.
 * The menu, other and bar sections are each handled separately and recursively through folders:
 * default URLs are kept out of the master, and URLs on the browser-specific list are tagged so
 * other browsers skip them. After a sync the browser's baseline is reset to a copy of the master,
 * so the next pull sees only later changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolleNor;
using VelneNia.Data;
using VelneNia.OrderedData;
using VelneNia.Interfaces;
using LorlaTro;
using LorlaTro.BrowserConfigurations;
using System.IO.Abstractions;

namespace VelneNia
{
    /// <summary>
    /// Locks on itself in both SyncMasterList overloads and in
    /// SyncBrowserListFromMaster(IMitalixBrowser), so those calls run one at a time.
    /// LoadMasterList, the read-only sync and the remaining public methods take no lock.
    /// </summary>
    public class MasterListManager
    {
        private IMitalixFileSystem _fileSystem;
        private string _masterListFolder;
        private string _masterListFile;
        /// <summary>
        /// The master store. Every add, update and remove in the pull direction goes through it,
        /// and its Copy() snapshots become browser baselines and the source for pushes.
        /// </summary>
        private MitalixShortCutManager _shortcutManager = new MitalixShortCutManager();
        /// <summary>
        /// Registered browsers in registration order. The name-based methods process every entry
        /// whose BrowserName matches, including repeats.
        /// </summary>
        private List<IMitalixBrowser> _browserList = new List<IMitalixBrowser>();
        /// <summary>
        /// Per-browser defaults whose keys are cleaned by CreateCleanFolderDetails;
        /// AddDefaultFavorites picks the entry for a browser by its name.
        /// </summary>
        private List<DefaultBrowserFavorites> _browserDefaultFavorites = new List<DefaultBrowserFavorites>();
        /// <summary>
        /// Formatted default URLs from all browsers together, each given a trailing slash before
        /// formatting; IsURLInTheBrowserDefaultList compares against these, ignoring case.
        /// </summary>
        private List<string> _browserDefaultsStripped = new List<string>();
        /// <summary>
        /// URL fragments supplied to LoadMasterList. A link whose formatted URL contains any of
        /// them, once the fragment is lowercased, is tagged with the name of the browser it came
        /// from.
        /// </summary>
        private List<string> _browserSpecifcList = new List<string>();

        public MasterListManager(IMitalixFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Appends to both default collections rather than replacing them, so each call adds every
        /// default again. An empty or null URL keeps its entry in the per-browser copy but is left
        /// out of the stripped list, so it never makes a browser link count as a default.
        /// </summary>
        protected void LoadDefaultBrowserLists(List<DefaultBrowserFavorites> browserDefaults)
        {
            // Make a copy of all the defaults just including the parent folder directory
            foreach(DefaultBrowserFavorites _default in browserDefaults)
            {
                DefaultBrowserFavorites defaultFavourites = new DefaultBrowserFavorites() { BrowserName = _default.BrowserName };
                foreach(var favourite in _default.DefaultFavorites)
                {
                    defaultFavourites.DefaultFavorites.Add(MitalixShortCutManager.CreateCleanFolderDetails(favourite.Key), favourite.Value);
                    if (!String.IsNullOrEmpty(favourite.Value))
                    {
                        // The trailing slash is added before formatting to line up with the second
                        // check in IsURLInTheBrowserDefaultList, which also appends one; for
                        // example, a default of x.test/home is stored as FormatURL of
                        // x.test/home/.
                        _browserDefaultsStripped.Add(MitalixWebHelper.FormatURL(favourite.Value.EndsWith("/") ? favourite.Value : favourite.Value + "/"));
                    }
                }
                _browserDefaultFavorites.Add(defaultFavourites);
            }
        }

        /// <summary>
        /// Recursively copies one browser section into the master under folderName, and is used
        /// only when seeding. A null section, or a folder path the master does not hold, ends that
        /// branch with success, so only a failed AddShortCut returns false and aborts the load.
        /// GetChildItems entries are only walked into, while GetContainerItems entries are added
        /// and then walked into, so a folder is created before its contents.
        /// </summary>
        protected bool AddItemsToInitialiseMaster(IMitalixOrderedDataItem sourceList, SHORTCUT_TYPE folderType, string folderName, string browserName)
        {        
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Initialising master list for folder type {0}. Folder: {1}.", folderType, folderName));
            if (sourceList == null)
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Browser does not support {0}. Skipping.", folderType.ToString()));
                return true;
            }
            if(_shortcutManager.GetShortCutListWithFolder(folderType, folderName) == null)
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Unable to find {0} and folder : {1}.", folderType.ToString(), folderName));
                return true;
            }
            foreach(IMitalixOrderedDataItem child in sourceList.GetChildItems())
            {
                if(!AddItemsToInitialiseMaster(child, folderType, FormatFolderName(folderName, child.dataTitle()), browserName))
                {
                    return false;
                }
            }
            foreach(IMitalixOrderedDataItem child in sourceList.GetContainerItems())
            {
                // Folders are always added. A link is skipped when its URL is a browser default or
                // is already in the master's global favourites list, which is how a second
                // browser's copies of the same URL are dropped. A skipped item is still recursed
                // into below.
                if(child.Isfolder() || (!IsURLInTheBrowserDefaultList(child.dataURL()) && !IsURLAlreadyInMasterList(child.dataURL())))
                {
                    // The tag is browserName when the URL matches _browserSpecifcList and an empty
                    // string otherwise. It is stored with the shortcut so that pushes to other
                    // browsers can leave the link out.
                    child.BrowserSpecificFavourite = IsFavouriteBrowserSpecific(child.dataURL(), browserName);
                    // The browser's own position is kept, and a blank title is stored as {Empty}.
                    if (!_shortcutManager.AddShortCut(folderType, folderName, child.dataPosition(), EnsureTitleIsNotBlank(child.dataTitle()), child.dataURL(), true, child.BrowserSpecificFavourite))
                    {
                        return false;
                    }
                }
                if (!AddItemsToInitialiseMaster(child, folderType, FormatFolderName(folderName, child.dataTitle()), browserName))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Joins a parent path and a title with a backslash and drops any leading backslash, so an
        /// empty parent with News gives News, and News with Local gives News\Local.
        /// </summary>
        private string FormatFolderName(string folderName, string favouriteTitle)
        {
            return string.Format("{0}\\{1}", folderName, favouriteTitle).TrimStart('\\');
        }

        /// <summary>
        /// Seeds the master from one browser's current tree: menu first, then other, then bar, each
        /// rooted at the empty folder path. If any section fails, it returns false before
        /// LoadedBrowser is called, so the browser stays unmarked and the next LoadMasterList or
        /// SyncBrowserListFromMaster seeds it again. Items already added from earlier sections stay
        /// in the master.
        /// </summary>
        protected bool LoadBrowserIntoMaster(IMitalixBrowser browser)
        {
            string browserName = browser.GetBrowserName().ToString();
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Getting favorites from {0} to populate master list", browserName));
            IMitalixOrderedDataItem favorites = browser.GetShortcutDetailsIncFolders();
            if (favorites == null)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Loading {0} into master list failed. Unable to get favorite details.", browserName));
                return false;
            }

            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Loading {0}.", MitalixShortCutManager.BAR_MENU.ToString()));
            if (!AddItemsToInitialiseMaster(favorites.FindFolderEntry(MitalixShortCutManager.BAR_MENU), SHORTCUT_TYPE.Menu, string.Empty, browserName))
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Loading {0} into master list failed. Failed to add menu favorites.", browser.GetBrowserName()));
                return false;
            }


            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Loading {0}.", MitalixShortCutManager.BAR_OTHER.ToString()));
            if (!AddItemsToInitialiseMaster(favorites.FindFolderEntry(MitalixShortCutManager.BAR_OTHER), SHORTCUT_TYPE.Other, string.Empty, browserName))
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Loading {0} into master list failed. Failed to add other favorites.", browser.GetBrowserName()));
                return false;
            }

            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Loading {0}.", MitalixShortCutManager.BAR_SHORTCUT.ToString()));
            if (!AddItemsToInitialiseMaster(favorites.FindFolderEntry(MitalixShortCutManager.BAR_SHORTCUT), SHORTCUT_TYPE.Bar, string.Empty, browserName))
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Loading {0} into master list failed. Failed to add favorites bar favorites.", browser.GetBrowserName()));
                return false;
            }

            // Recording the browser as loaded stops LoadMasterList and SyncBrowserListFromMaster
            // from seeding it a second time.
            _shortcutManager.LoadedBrowser(browser.GetBrowserName());

            return true;
        }

        /// <summary>
        /// Runs after the browsers are registered; only browsers added through AddBrowserToHandle
        /// before this call are initialised and seeded. It stores the file location used by later
        /// writes, loads the defaults and the browser-specific list, initialises each browser, and
        /// reads the saved master if the file exists. It then seeds the master from every browser
        /// the shortcut manager does not report as loaded.
        /// </summary>
        public void LoadMasterList(string storageFolder, string masterFile, List<DefaultBrowserFavorites> browserDefaults, List<string> BrowserSpecificList)
        {
            _masterListFile = masterFile;
            _masterListFolder = storageFolder;

            LoadDefaultBrowserLists(browserDefaults);

            // The combined path is used only for the existence check and the read; each write
            // rebuilds the path from the stored folder and file name.
            string masterFilePathName = _fileSystem.CombinePaths(new List<string> { storageFolder, masterFile });

            // The list is kept by reference, not copied, so later changes the caller makes to it
            // are seen by IsFavouriteBrowserSpecific.
            _browserSpecifcList = BrowserSpecificList;

            // Every browser is initialised before the master file is read and before any browser
            // is seeded.
            foreach (IMitalixBrowser item in _browserList)
            {
                item.InitialiseBrowser();
            }

            // If the master file exists
            if (_fileSystem.FileExists(masterFilePathName))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, "Master: Master file exists, loading base data");
                // Load it and build the full shortcut list
                ReadMasterFile(masterFilePathName);
            }

            foreach (IMitalixBrowser item in _browserList)
            {
                // The flag is set per browser, so the master file is rewritten after each browser
                // that was seeded successfully rather than once at the end.
                bool bookmarksUpdated = false;
                if (!_shortcutManager.IsLoadedBrowser(item.GetBrowserName()))
                {
                    item.StartTransaction();
                    bool bookmarksLoaded = LoadBrowserIntoMaster(item);
                    if (bookmarksLoaded == false)
                    {
                        MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Failed to load master list into {0}.", item.GetBrowserName()));
                    }
                    else
                    {
                        bookmarksUpdated = true;
                    }
                    // Each seeding runs in its own browser transaction, which is closed with true
                    // only when all three sections loaded.
                    item.StopTransaction(bookmarksLoaded);
                }
                if (bookmarksUpdated)
                {
                    WriteMasterFile(_masterListFolder, _masterListFile);
                }
            }
        }

        /// <summary>
        /// Fills the master from the JSON file. Any exception is logged and swallowed, so an
        /// unreadable file leaves the master with whatever InputFromJSON had built before failing,
        /// and the caller then seeds every browser not reported as loaded.
        /// </summary>
        private void ReadMasterFile(string bookmarkFile)
        {
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Loading the Master List '{0}'.", bookmarkFile));

            try
            {
                //Read the bookmark file in JSON format
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Processing bookmark file {0}", bookmarkFile));
                _shortcutManager.InputFromJSON(bookmarkFile);
                MitalixLogger.Log(LoggingLevel.DEBUG, "Master: Built shortcut list");
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, string.Format("Master: Failed to read the Master List '{0}'.", bookmarkFile));
            }
            MitalixLogger.Log(LoggingLevel.DEBUG, "Master: Loading the Master List completed");
        }

        /// <summary>
        /// Method to write the master list
        /// </summary>
        public void WriteMasterFile(string sourceFolder, string fileName)
        {
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Creating the Master List '{0}', '{1}' ", sourceFolder, fileName));

            try
            {
                //Make sure the data folder exists
                if (!_fileSystem.DirectoryExists(sourceFolder))
                {
                    _fileSystem.CreateDirectory(sourceFolder);
                }
                if (_fileSystem.DirectoryExists(sourceFolder))
                {
                    //Write JSON file of the master list
                    string masterFile = _fileSystem.CombinePaths(new List<string> { sourceFolder, fileName });
                    _shortcutManager.OutputToJSON(masterFile);
                }
            }
            //Catch Exceptions
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, string.Format("Master: Failed to create the Master List '{0}', '{1}", sourceFolder, fileName));
            }
        }

        /// <summary>
        /// Pulls changes from every registered browser with this name into the master, and writes
        /// the master file after each one whatever that sync's outcome was.
        /// </summary>
        public void SyncMasterList(BrowserName browserName)
        {
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Loading the Master List by name from '{0}'", browserName));
            // The lock is on this instance, the same lock the single-browser push takes, so a pull
            // and a push never run interleaved.
            lock (this)
            {
                foreach (var bs in _browserList.Where(x => x.GetBrowserName() == browserName))
                {
                    SyncMasterListInternal(bs);
                    WriteMasterFile(_masterListFolder, _masterListFile);
                }
            }
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Loading the Master List by name from '{0}' ... completed", browserName));
        }

        /// <summary>
        /// Does the same pull for one browser under the lock but does not write the master file;
        /// WriteMasterFile has to be called to persist the result.
        /// </summary>
        public void SyncMasterList(IMitalixBrowser browserItem)
        {
            lock (this)
            {
                SyncMasterListInternal(browserItem);
            }
        }

        /// <summary>
        /// Walks the baseline items from last to first. For each one the new browser list still
        /// holds with the same title and URL, it moves the master entry to the new position if the
        /// position changed, then recurses into folders. Items missing from the new list are left
        /// to RemoveItemsFromMaster, and items absent from the master are skipped. The first failed
        /// update or failed subfolder stops the loop and returns false.
        /// </summary>
        private bool UpdateItemsInMaster(IMitalixOrderedDataItem baseline, IMitalixOrderedDataItem sourceList, SHORTCUT_TYPE folderType, string folderName)
        {
            bool syncSuccessful = true;
            List<IMitalixOrderedDataItem> currentItems = baseline.GetContainerItems();
            int count =currentItems.Count;
            // Loop through the existing favorites and update any details that have been changed.
            for (int i = count; i > 0; i--)
            {
                int actualPos = i - 1;
                IMitalixOrderedDataItem match = sourceList.FindChildEntry(currentItems[actualPos].dataTitle(), currentItems[actualPos].dataURL());
                if(match == null)
                {
                    MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Master list does not contain {0}. Nothing to update.", currentItems[actualPos].dataTitle()));
                    continue;
                }
                if(_shortcutManager.DoesShortCutExist(folderType, folderName, currentItems[actualPos].dataTitle(), currentItems[actualPos].dataURL()))
                {
                    // The match was found by title and URL, so only the position can differ here;
                    // for example, an entry moved from position 3 to 1 in the browser is sent to
                    // UpdateShortCut with position 1.
                    if((match.dataPosition() != currentItems[actualPos].dataPosition()) && !_shortcutManager.UpdateShortCut(folderType,folderName, match.dataPosition(), match.dataTitle(), match.dataURL()))
                    {
                        MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Failed to update entry {0} in the master list.", match.dataTitle()));
                        syncSuccessful = false;
                        break;
                    }
                    if(currentItems[actualPos].Isfolder() && !UpdateItemsInMaster(currentItems[actualPos], match, folderType, FormatFolderName(folderName, currentItems[actualPos].dataTitle())))
                    {
                        syncSuccessful = false;
                        break;
                    }
                }
            }
            return syncSuccessful;
        }

        /// <summary>
        /// True when the item, or any item below it, is a link tagged for a browser other than
        /// browserName. Folders never count themselves; only their contents do.
        /// </summary>
        private bool VerifyWhetherFolderContainsBrowserSpecificFavourite(IMitalixOrderedDataItem favourites, string browserName)
        {
            if(IsFavouriteForSpecificBrowser(favourites, browserName))
            {
                return true;
            }
            foreach(IMitalixOrderedDataItem favourite in favourites.GetContainerItems())
            {
                if(VerifyWhetherFolderContainsBrowserSpecificFavourite(favourite, browserName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes from the master every baseline item that the browser's new list no longer has,
        /// walking from last to first and recursing into folders that still exist. A missing item
        /// is kept if it, or anything inside it, is tagged for another browser, since this browser
        /// never showed it. A failure sets the result to false, but the walk carries on.
        /// </summary>
        private bool RemoveItemsFromMaster(IMitalixOrderedDataItem baseline, IMitalixOrderedDataItem sourceList, SHORTCUT_TYPE folderType, string folderName, string browserName)
        {
            bool syncSuccessful = true;
            List<IMitalixOrderedDataItem> currentChildItems = baseline.GetContainerItems();
            int count = currentChildItems.Count;
            for (int i = count; i > 0; i--)
            {
                int actualPos = i - 1;
                IMitalixOrderedDataItem match = sourceList.FindChildEntry(currentChildItems[actualPos].dataTitle(), currentChildItems[actualPos].dataURL());
                if (match == null)
                {
                    if (_shortcutManager.DoesShortCutExist(folderType, folderName, currentChildItems[actualPos].dataTitle(), currentChildItems[actualPos].dataURL()))
                    {
                        MitalixLogger.Log(LoggingLevel.DEBUG,
                            string.Format("Master: Verifying whether favourite: '{0}' is a browser specific favourite to browser {1}.", currentChildItems[actualPos].dataURL(), browserName));
                        // For example, a folder missing from this browser but holding one link
                        // tagged for another browser stays in the master with all of its contents.
                        if (VerifyWhetherFolderContainsBrowserSpecificFavourite(currentChildItems[actualPos], browserName))
                        {
                            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Favourite '{0}' is a browser specific favourite. It will not be removed.", currentChildItems[actualPos].dataURL()));
                            continue;
                        }
                        // Get a readable message for the log events
                        var urlOrTitleIfUrlIsNull = string.IsNullOrEmpty(currentChildItems[actualPos].dataURL()) ? currentChildItems[actualPos].dataTitle() : currentChildItems[actualPos].dataURL();
                        MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Favourite: '{0}' is not a browser specific favourite removing.", urlOrTitleIfUrlIsNull));
                        if (!_shortcutManager.RemoveShortCut(folderType, folderName, currentChildItems[actualPos].dataPosition(), currentChildItems[actualPos].dataTitle(), currentChildItems[actualPos].dataURL()))
                        {
                            MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Failed to remove entry {0} in the master list.", currentChildItems[actualPos].dataTitle()));
                            syncSuccessful = false;
                        }
                    }
                }
                else
                {
                    if (!RemoveItemsFromMaster(currentChildItems[actualPos], match, folderType, folderName + "\\" + currentChildItems[actualPos].dataTitle(), browserName))
                    {
                        MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Failed to remove entry {0} from master list.", currentChildItems[actualPos].dataTitle()));
                        syncSuccessful = false;
                    }
                }
            }
            return syncSuccessful;
        }

        /// <summary>
        /// Null or empty titles become {Empty}, so every stored shortcut has a non-empty title.
        /// AddItemsToMaster uses the same replacement in the child folder path, so children end up
        /// under the stored name.
        /// </summary>
        private string EnsureTitleIsNotBlank(string sourceName)
        {
            if (string.IsNullOrEmpty(sourceName))
            {
                return "{Empty}";
            }
            return sourceName;
        }

        /// <summary>
        /// Adds to the master every item in the new browser list that the baseline lacks by title
        /// and URL, working forwards, and recurses into folders that exist in both. A new folder is
        /// followed by a recursion against an empty MitalixOrderedData, so its whole subtree is
        /// treated as new. A new link is skipped when its URL is already in the master's global
        /// list, but a new folder is always added.
        /// </summary>
        private bool AddItemsToMaster(IMitalixOrderedDataItem baseline, IMitalixOrderedDataItem sourceList, SHORTCUT_TYPE folderType, string folderName)
        {
            bool syncSuccessful = true;
            List<IMitalixOrderedDataItem> children = sourceList.GetContainerItems();
            for (int count = 0; count < children.Count; count++)
            {
                IMitalixOrderedDataItem item = children[count];
                IMitalixOrderedDataItem match = baseline.FindChildEntry(item.dataTitle(), item.dataURL());
                if (match == null)
                {
                    // Does not exist add it
                    if (item.Isfolder() || !IsURLAlreadyInMasterList(item.dataURL()))
                    {
                        string title = EnsureTitleIsNotBlank(item.dataTitle());
                        _shortcutManager.AddShortCut(folderType, folderName, item.dataPosition(), title, item.dataURL(), true, item.BrowserSpecificFavourite);
                        // The child path uses the stored title, so the contents of a blank-titled
                        // folder go under {Empty}.
                        if(!AddItemsToMaster(new MitalixOrderedData(), item, folderType, folderName + "\\" + title))
                        {
                            MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Failed to add entry {0} to master list.", item.dataTitle()));
                            syncSuccessful = false;
                        }
                    }
                }
                else
                {
                    if (!AddItemsToMaster(match, item, folderType, folderName + "\\" + item.dataTitle()))
                    {
                        MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Failed to add entry {0} to master list.", item.dataTitle()));
                        syncSuccessful = false;
                    }
                }
            }
            return syncSuccessful;
        }

        /// <summary>
        /// Deletes from the browser every item that does not match the master item at the same
        /// index, comparing title, position, URL and folder flag, and recurses into folders that do
        /// match. It walks from the last index down, so the lower indices still to be visited are
        /// not shifted by removals, and it stops at the first failure. For example, browser [A, B,
        /// C] against master [A, X] removes C (no master item at index 2), then B (it differs from
        /// X), then recurses into A.
        /// </summary>
        private bool RemoveItemsFromTargetBrowserNotInMasterList(SHORTCUT_TYPE shortcutType, IMitalixOrderedDataItem currentBrowser, IMitalixOrderedDataItem masterList, string currentFolder, IMitalixBrowser browser)
        {
            bool syncSuccessful = true;
            List<IMitalixOrderedDataItem> browserChildItems = currentBrowser.GetContainerItems();
            int count = browserChildItems.Count;
            //Loop the bookmarks that currently exist in bookmark bar, if the item does not exist in the master
            //remove it
            for (int currentFavouritePos = count; currentFavouritePos > 0; currentFavouritePos--)
            {
                int actualPos = currentFavouritePos - 1;

                List<IMitalixOrderedDataItem> masterChildItems = masterList.GetContainerItems();
                if ((actualPos >= masterChildItems.Count()) || !CompareFavorites(browserChildItems[actualPos], masterChildItems[actualPos]))
                {
                    MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: entry {0} is not in the master list. Removing from browser.", browserChildItems[actualPos].dataTitle()));
                    string entryName = browserChildItems[actualPos].dataTitle();
                    if (browser.RemoveEntry(shortcutType, currentFolder, entryName, browserChildItems[actualPos].dataURL()))
                    {
                        continue;
                    }
                    else
                    {
                        MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Failed to remove entry {0} from browser.", entryName));
                        syncSuccessful = false;
                        break;
                    }
                }
                else
                {
                    MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: entry {0} is in the master", browserChildItems[actualPos].dataTitle()));
					// The child folder path is trimmed of backslashes at both ends, so at the root
					// it is just the folder title.
					if (!RemoveItemsFromTargetBrowserNotInMasterList(shortcutType, browserChildItems[actualPos], masterChildItems[actualPos], (currentFolder + "\\" + browserChildItems[actualPos].dataTitle()).Trim('\\'), browser))
                    {
                        syncSuccessful = false;
                        break;
                    }
                }
            }
            return syncSuccessful;
        }

        /// <summary>
        /// Second half of the push: walks the master items in order, adds to the browser each one
        /// that does not match the browser item at the same index, and recurses into matching
        /// folders. The first failed AddEntry or failed subfolder stops the loop.
        /// </summary>
        private bool AddItemsFromMasterNotInCurrentToBrowser(SHORTCUT_TYPE shortcutType, IMitalixOrderedDataItem currentBrowser, IMitalixOrderedDataItem masterList, string currentFolder, IMitalixBrowser browser)
        {
            bool syncSuccessful = true;
            List<IMitalixOrderedDataItem> masterChildItems = masterList.GetContainerItems();
            for (int masterFavouritePos = 0; masterFavouritePos < masterChildItems.Count; masterFavouritePos++)
            {
                List<IMitalixOrderedDataItem> browserChildItems = currentBrowser.GetContainerItems();
                int count = currentBrowser.GetContainerItems().Count();
                if ((masterFavouritePos >= count) || !CompareFavorites(browserChildItems[masterFavouritePos], masterChildItems[masterFavouritePos]))
                {
                    MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: entry {0} is NOT in the browser", masterChildItems[masterFavouritePos].dataTitle()));

                    // A link tagged for another browser is left out of this browser even though it
                    // is in the master.
                    if (IsFavouriteForSpecificBrowser(masterChildItems[masterFavouritePos], browser.GetBrowserName().ToString()))
                    {
                        continue;
                    }

                    if (!browser.AddEntry(shortcutType, currentFolder, masterChildItems[masterFavouritePos]))
                    {
                        MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Failed to add entry {0} to browser.", masterChildItems[masterFavouritePos].dataTitle()));
                        syncSuccessful = false;
                        break;
                    }
                    else
                    {
                        continue;
                    }
                }
                else
                {
                    MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: entry {0} is in the browser", masterChildItems[masterFavouritePos].dataTitle()));

                    if (!AddItemsFromMasterNotInCurrentToBrowser(shortcutType, browserChildItems[masterFavouritePos], masterChildItems[masterFavouritePos], currentFolder + "\\" + browserChildItems[masterFavouritePos].dataTitle(), browser))
                    {
                        syncSuccessful = false;
                        break;
                    }
                }
            }
            return syncSuccessful;
        }

        /// <summary>
        /// Returns true only for a link whose tag is non-empty and differs from browserName,
        /// ignoring case. For example, tag B with browserName b gives false, tag B with browserName
        /// A gives true, and an empty tag gives false. Folders always give false.
        /// </summary>
        private bool IsFavouriteForSpecificBrowser(IMitalixOrderedDataItem favourite, string browserName)
        {
            if (favourite.Isfolder())
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Folders cannot be browser specific skipping '{0}'.", favourite.dataTitle()));
                return false;
            }

            MitalixLogger.Log(LoggingLevel.DEBUG,
                string.Format("Master: Verifying whether favourite: '{0}' is a browser specific favourite to browser {1}.", favourite.dataURL(), browserName));
            if (!string.IsNullOrEmpty(favourite.BrowserSpecificFavourite) &&
                !favourite.BrowserSpecificFavourite.Equals(browserName, StringComparison.CurrentCultureIgnoreCase))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Favourite '{0}' is a browser specific favourite.", favourite.dataURL()));
                return true;
            }
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Favourite '{0}' is not a browser specific favourite.", favourite.dataURL()));
            return false;
        }

        /// <summary>
        /// Two items match only when title (ordinal, case-sensitive), position, URL and folder flag
        /// are all equal. A change of position alone is therefore a mismatch, so the push removes a
        /// moved entry and then adds it again.
        /// </summary>
        private bool CompareFavorites(IMitalixOrderedDataItem favorite1, IMitalixOrderedDataItem favorite2)
        {
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Comparing favourite {0} with {1}.", favorite1.dataTitle(), favorite2.dataTitle()));
            if (favorite1.dataTitle().Equals(favorite2.dataTitle()) &&
                (favorite1.dataPosition() == favorite2.dataPosition()) &&
                (favorite1.dataURL() == favorite2.dataURL()) &&
                (favorite1.Isfolder() == favorite2.Isfolder()))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, "Master: Favorites match");
                return true;
            }
            MitalixLogger.Log(LoggingLevel.DEBUG, "Master: Favorites do not match.");
            return false;
        }

        /// <summary>
        /// Returns a copy of the list with default links removed at every level. It returns null
        /// when every direct item was removed, either as a default link or as a folder that itself
        /// came back null. For example, a folder of two default links gives null, while a folder
        /// holding one default link, one all-default subfolder and one ordinary link comes back
        /// holding just the ordinary link.
        /// </summary>
        private IMitalixOrderedDataItem RemoveDefaults(IMitalixOrderedDataItem newList)
        {
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Remove defaults for {0}", newList.dataTitle()));

            int defaultItemsRemoved = 0;
            IMitalixOrderedDataItem filteredList = newList.CreateCopy();
            // Remove all default non folder items
            foreach (IMitalixOrderedDataItem currentItem in newList.GetContainerItems())
            {
                if (!currentItem.Isfolder() && IsURLInTheBrowserDefaultList(currentItem.dataURL()))
                {
                    filteredList.RemoveChildItem(currentItem.dataTitle(), currentItem.dataURL());
                    defaultItemsRemoved++;
                }
            }

            // Remove all folders that have no non-folder items

            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Remove defaults for {0}: Total: {1}, removed: {2} ", newList.dataTitle(), newList.GetContainerItems().Count, defaultItemsRemoved));

            // Walks the copy from the end, so removing an entry does not shift the indices still
            // to be visited.
            for (int count = filteredList.GetContainerItems().Count; count > 0; count--)
            {
                int actualPos = count - 1;
                if (filteredList.GetContainerItems()[actualPos].Isfolder())
                {
                    // Each subfolder is filtered on its own copy and, if anything is left, put
                    // back at the same index.
                    IMitalixOrderedDataItem folderResults = RemoveDefaults(filteredList.GetContainerItems()[actualPos].CreateCopy());
                    if (folderResults != null)
                    {
                        filteredList.GetContainerItems()[actualPos] = folderResults;
                    }
                    else
                    {
                        filteredList.RemoveChildItem(filteredList.GetContainerItems()[actualPos].dataTitle(), filteredList.GetContainerItems()[actualPos].dataURL());
                        defaultItemsRemoved++;
                    }
                }
            }
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Remove defaults for {0} after folders: Total: {1}, removed: {2} ", newList.dataTitle(), newList.GetContainerItems().Count, defaultItemsRemoved));

            // The removed count is compared with the unfiltered list, so only a list whose every
            // item was removed is dropped. The greater-than-zero test keeps folders that were
            // empty to begin with.
            if ((defaultItemsRemoved == newList.GetContainerItems().Count) && (defaultItemsRemoved > 0))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, "Master: Remove Folder counts match so being removed "); 
                filteredList = null;
            }
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Remove defaults for {0} ... completed: {1}", newList.dataTitle(), (filteredList != null)));
            return filteredList;
        }

        /// <summary>
        /// Tells the browser that each item from index Count-1 down to endpointForMove-1 is now one
        /// position lower than its stored dataPosition; positions in memory are not changed.
        /// endpointForMove must be at least 1. For example, with five items and endpointForMove 3,
        /// the items at indices 4, 3 and 2 are each sent their position minus one.
        /// </summary>
        protected void UpdatePositionsForItemsAfter(SHORTCUT_TYPE shortcutType, IMitalixOrderedDataItem favoriteList, string currentFolder, IMitalixBrowser browser, int endpointForMove)
        {
            for (int currentChildList = favoriteList.GetContainerItems().Count; currentChildList >= endpointForMove; --currentChildList)
            {
                browser.UpdateEntryPosition(shortcutType, currentFolder, favoriteList.GetContainerItems()[currentChildList - 1].dataTitle(), favoriteList.GetContainerItems()[currentChildList - 1].dataURL(), favoriteList.GetContainerItems()[currentChildList - 1].dataPosition() - 1);
            }
        }

        /// <summary>
        /// Removes default favourites from the browser.
        /// </summary>
        /// <param name="shortcutType"></param>
        /// <param name="currentBrowser"></param>
        /// <param name="currentFolder"></param>
        /// <param name="browser"></param>
        /// <returns></returns>
        protected bool RemoveDefaultItemsFromTargetBrowser(SHORTCUT_TYPE shortcutType, IMitalixOrderedDataItem currentBrowser, string currentFolder, IMitalixBrowser browser, out bool deleteParentFolder)
        {
            // Deletes default links directly in the browser, depth first and from the last item to
            // the first. It sets deleteParentFolder when every item of this folder was removed, so
            // that the caller deletes the folder as well. It returns false for a null folder or a
            // failed link removal.
            deleteParentFolder = false;
            if (currentBrowser == null)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, "Master: Unable to remove browser defaults because the current browser is null");
                return false;
            }
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Remove browser defaults for {0}", currentBrowser.dataTitle()));
            int removedItems = 0;
            int childItems = currentBrowser.GetContainerItems().Count;
            // Remove all default items
            // This must be done in reverse order otherwise we will delete the wrong item when the entry is removed
            for (int currentItem = childItems; currentItem > 0; currentItem--)
            {
                // Non-default links also take the else branch; they have no items, so the
                // recursive call leaves deleteParentFolder false and removes nothing.
                if (!currentBrowser.GetContainerItems()[currentItem - 1].Isfolder() && IsURLInTheBrowserDefaultList(currentBrowser.GetContainerItems()[currentItem - 1].dataURL()))
                {
                    MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: removing default entry {0}", currentBrowser.GetContainerItems()[currentItem - 1].dataTitle()));
                    // Remove it from the browser
                    if (!browser.RemoveEntry(shortcutType, currentFolder, currentBrowser.GetContainerItems()[currentItem - 1].dataTitle(), currentBrowser.GetContainerItems()[currentItem - 1].dataURL()))
                    {
                        return false;
                    }
                    // Later siblings are renumbered in the browser to close the gap left by the
                    // removed entry.
                    UpdatePositionsForItemsAfter(shortcutType, currentBrowser, currentFolder, browser, currentItem);

                    // Increment the number of items removed, so that we know if we can remove the folder
                    removedItems++;
                }
                else
                {
                    if (!RemoveDefaultItemsFromTargetBrowser(shortcutType, currentBrowser.GetContainerItems()[currentItem - 1], (currentFolder + "\\" + currentBrowser.GetContainerItems()[currentItem - 1].dataTitle()).Trim('\\'), browser, out deleteParentFolder))
                    {
                        return false;
                    }
                    // deleteParentFolder carries the child's result here and is reset once acted
                    // on, so this folder's own flag is decided only after the loop.
                    if (deleteParentFolder)
                    {
                        // Increment the number of items removed, so that we know if we can remove the folder
                        removedItems++;
                        browser.RemoveEntry(shortcutType, currentFolder, currentBrowser.GetContainerItems()[currentItem - 1].dataTitle(), currentBrowser.GetContainerItems()[currentItem - 1].dataURL());
                        UpdatePositionsForItemsAfter(shortcutType, currentBrowser, currentFolder, browser, currentItem);
                        deleteParentFolder = false;
                    }
                }
            }
            // Flag the folder for removal when all its items were removed
            if ((childItems == removedItems) && (removedItems > 0))
            {
                // For example, a folder holding two default links removes both, counts 2 of 2 and
                // is flagged; an empty folder counts 0 of 0 and is not flagged.
                deleteParentFolder = true;
            }

            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Remove browser defaults for {0} ... completed.", currentBrowser.dataTitle()));
            return true;
        }

        // Debugging code
        private void OutputDebug(IMitalixOrderedDataItem sourceList, int indent)
        {
            // Logs the tree at DEBUG level, one line per titled item, indented one tab per level.
            // Untitled nodes such as the root get no line, but their children are still logged;
            // child items are visited before container items.
            if (!String.IsNullOrEmpty(sourceList.dataTitle()))
            {
                string prefixTab = string.Empty;
                for (int index = 0; index < indent; index++)
                {
                    prefixTab += "\t";
                }
                string title = string.Format("{0} '{1}'", (sourceList.Isfolder() ? "Folder: " : "Favourite: "), sourceList.dataTitle());
                string url = string.Format("{0}", sourceList.Isfolder() ? string.Empty : string.Format("URL: '{0}'", sourceList.dataURL()));
                string position = string.Format(", Position: '{0}'", sourceList.dataPosition());
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: {0} {1} {2} {3}", prefixTab, title, url, position));
            }

            foreach (IMitalixOrderedDataItem folderChildren in sourceList.GetChildItems())
            {
                OutputDebug(folderChildren, indent + 1);
            }
            foreach (IMitalixOrderedDataItem folderItem in sourceList.GetContainerItems())
            {
                OutputDebug(folderItem, indent + 1);
            }
        }

        /// <summary>
        /// Pulls one section into the master by comparing the baseline section with the browser's
        /// new section: first the positions of surviving items, then deletions, then additions,
        /// each rooted at the empty folder path. Returns false when either section is missing or
        /// any step fails, and a failure skips the later steps.
        /// </summary>
        protected bool SyncMasterFolderSection(SHORTCUT_TYPE folderType, string folderSection, IMitalixOrderedDataItem originalList, IMitalixOrderedDataItem newList, string browserName)
        {
            IMitalixOrderedDataItem originalFolder = originalList.FindFolderEntry(folderSection);
            IMitalixOrderedDataItem newFolder = newList.FindFolderEntry(folderSection);
            if ((newFolder != null) && (originalFolder != null))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, "Master: ========== New Browser List ==========");
                OutputDebug(newFolder, 0);
                MitalixLogger.Log(LoggingLevel.DEBUG, "Master: ========== Original Browser List ==========");
                OutputDebug(originalFolder, 0);
                MitalixLogger.Log(LoggingLevel.DEBUG, "Master: ========== Master List ==========");
                OutputDebug(_shortcutManager.Copy(), 0);
                // Update the master bookmark list with all changed items in the console
                MitalixLogger.Log(LoggingLevel.DEBUG, "Master: Processing updates...");
                if (!UpdateItemsInMaster(originalFolder, newFolder, folderType, string.Empty))
                {
                    MitalixLogger.Log(LoggingLevel.DEBUG, "Master: Failed to process update");
                    return false;
                }
                // Remove any items that do not exist in the browser bookmak bar from the master list
                MitalixLogger.Log(LoggingLevel.DEBUG, "Master: Processing removed items...");
                if (!RemoveItemsFromMaster(originalFolder, newFolder, folderType, string.Empty, browserName))
                {
                    return false;
                }
                // Find any new items
                MitalixLogger.Log(LoggingLevel.DEBUG, "Master: Processing new entries...");
                if (!AddItemsToMaster(originalFolder, newFolder, folderType, string.Empty))
                {
                    return false;
                }
                MitalixLogger.Log(LoggingLevel.DEBUG, "Master: Processing complete...");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Overwrites the tag on every link in the section, at any depth: browserName when its URL
        /// matches the browser-specific list, an empty string otherwise. Folders are not tagged,
        /// and a null section is ignored.
        /// </summary>
        protected void CheckWhetherFavouriteIsBrowserSpecific(IMitalixOrderedDataItem browserList, string browserName)
        {
            if (browserList == null)
            {
                return;
            }
            int count = browserList.GetContainerItems().Count;
            for (int i = count; i > 0; i--)
            {
                int actualPos = i - 1;
                IMitalixOrderedDataItem match = browserList.GetContainerItems()[actualPos];
                if (match.Isfolder())
                {
                    CheckWhetherFavouriteIsBrowserSpecific(match, browserName);
                }
                else
                {
                    match.BrowserSpecificFavourite = IsFavouriteBrowserSpecific(match.dataURL(), browserName);
                }
            }
        }

        /// <summary>
        /// Returns browserName when the formatted URL contains any list entry after that entry is
        /// lowercased, and an empty string otherwise. The URL itself is not lowercased here, so
        /// matching depends on the form FormatURL produces; for example, entry Foo.test matches a
        /// formatted URL containing foo.test.
        /// </summary>
        private string IsFavouriteBrowserSpecific(string url, string browserName)
        {
            var urlFormatted = MitalixWebHelper.FormatURL(url);
            foreach (string item in _browserSpecifcList)
            {
                string strippedList = item.ToLower();
                MitalixLogger.Log(LoggingLevel.DEBUG,
                    string.Format("Comparing {0} against {1}", urlFormatted, strippedList));

                if (urlFormatted.Contains(strippedList))
                {
                    MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: URL '{0}' is specific to {1}.", urlFormatted, browserName));
                    return browserName;
                }
                MitalixLogger.Log(LoggingLevel.DEBUG, "No match");
            }
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: URL '{0}' is not specific to {1}.", urlFormatted, browserName));
            return string.Empty;

        }

        /// <summary>
        /// Pulls one browser's current favourites into the master inside a browser transaction,
        /// which the finally block always closes with the overall result. Nothing happens when the
        /// browser has no baseline. Default links are first taken out of the new tree, either in
        /// memory or by deleting them in the browser and reading the tree again, because the master
        /// is seeded without default links. Each section is then tagged and synced; a failure is
        /// recorded but later sections still run, and afterwards the baseline is reset and the
        /// browser marked loaded.
        /// </summary>
        protected void SyncMasterListInternal(IMitalixBrowser browserItem)
        {
            bool syncSuccessful = true;
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Loading the Master List from '{0}'", browserItem.GetBrowserName().ToString()));
            try
            {
                browserItem.StartTransaction();
                // Do not process if there is no base line
                if (browserItem.GetFolderBaseLine() != null)
                {
                    IMitalixOrderedDataItem newFolderList = browserItem.GetShortcutDetailsIncFolders();
                    if (newFolderList == null)
                    {
                        MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Unable to get favourites details for browser {0}", browserItem.GetBrowserName()));
                        syncSuccessful = false;
                        return;
                    }
                    // UseCompleteFile(null) is used here only for its return value, as the
                    // complete-file test. The filtered tree is written back through the same
                    // method further down, and not at all in read-only mode.
                    if (browserItem.ReadonlyMode || browserItem.UseCompleteFile(null))
                    {
                        for (int childItemsPos = 0; childItemsPos < newFolderList.GetChildItems().Count; childItemsPos++)
                        {
                            IMitalixOrderedDataItem filteredList = RemoveDefaults(newFolderList.GetChildItems()[childItemsPos]);
                            if (filteredList == null)
                            {
                                // Remove all children if the all are default items as the default items will be removed.
                                newFolderList.GetChildItems()[childItemsPos].GetContainerItems().Clear();
                                // When every item is a default, the section is kept as an empty
                                // entry rather than dropped, so it still exists for the section
                                // syncs below.
                                filteredList = newFolderList.GetChildItems()[childItemsPos];
                            }
                            filteredList.UpdatesComplete();
                            newFolderList.GetChildItems()[childItemsPos] = filteredList;
                        }
                        if (!browserItem.ReadonlyMode)
                        {
                            browserItem.UseCompleteFile(newFolderList);
                        }
                    }
                    else
                    {
                        bool dummy;
                        // Remove the defaults from the list
                        // Only remove the menu defaults if the browser supports menu items
                        if (browserItem.SupportsMenuItems())
                        {
                            // Each call reads the tree from the browser again. A null tree passes
                            // null down, which RemoveDefaultItemsFromTargetBrowser reports as a
                            // failure.
                            if (!RemoveDefaultItemsFromTargetBrowser(SHORTCUT_TYPE.Menu, browserItem.GetShortcutDetailsIncFolders()?.FindFolderEntry(MitalixShortCutManager.BAR_MENU), string.Empty, browserItem, out dummy))
                            {
                                syncSuccessful = false;
                            }
                        }
                        // Because of the short-circuit ||, a failure in the other section skips
                        // the bar section's clean-up.
                        if (!RemoveDefaultItemsFromTargetBrowser(SHORTCUT_TYPE.Other, browserItem.GetShortcutDetailsIncFolders()?.FindFolderEntry(MitalixShortCutManager.BAR_OTHER), string.Empty, browserItem, out dummy) ||
                            !RemoveDefaultItemsFromTargetBrowser(SHORTCUT_TYPE.Bar, browserItem.GetShortcutDetailsIncFolders()?.FindFolderEntry(MitalixShortCutManager.BAR_SHORTCUT), string.Empty, browserItem, out dummy))
                        {
                            syncSuccessful = false;
                        }
                        // Reload the new folder list after the defaults have been removed
                        newFolderList = browserItem.GetShortcutDetailsIncFolders();
                        if (newFolderList == null)
                        {
                            MitalixLogger.Log(LoggingLevel.ERROR, "Master: Unable to determinenew master list.");
                            syncSuccessful = false;
                            return;
                        }

                    }

                    IMitalixOrderedDataItem originalFolderList = browserItem.GetFolderBaseLine();
                    string browserName = browserItem.GetBrowserName().ToString();

                    // The menu section is pulled only for browsers that support menu items; for
                    // other browsers the master's menu section is left untouched.
                    if (browserItem.SupportsMenuItems())
                    {
                        // Work out which folder favourites are specific to a certain browser
                        CheckWhetherFavouriteIsBrowserSpecific(newFolderList.FindFolderEntry(MitalixShortCutManager.BAR_MENU), browserName);
                        if (!SyncMasterFolderSection(SHORTCUT_TYPE.Menu, MitalixShortCutManager.BAR_MENU, originalFolderList, newFolderList, browserName))
                        {
                            MitalixLogger.Log(LoggingLevel.ERROR, "Master: Failed to sync menu favorites to the master list.");
                            syncSuccessful = false;
                        }
                    }

                    // Tagging runs on the new tree before the comparison, so AddItemsToMaster
                    // stores each new link with this browser's tag.
                    CheckWhetherFavouriteIsBrowserSpecific(newFolderList.FindFolderEntry(MitalixShortCutManager.BAR_OTHER), browserName);
                    if (!SyncMasterFolderSection(SHORTCUT_TYPE.Other, MitalixShortCutManager.BAR_OTHER, originalFolderList, newFolderList, browserName))
                    {
                        MitalixLogger.Log(LoggingLevel.ERROR, "Master: Failed to sync other favorites to the master list.");
                        syncSuccessful = false;
                    }
                    // Work out which folder favourites are specific to a certain browser
                    CheckWhetherFavouriteIsBrowserSpecific(newFolderList.FindFolderEntry(MitalixShortCutManager.BAR_SHORTCUT), browserName);
                    if (!SyncMasterFolderSection(SHORTCUT_TYPE.Bar, MitalixShortCutManager.BAR_SHORTCUT, originalFolderList, newFolderList, browserName))
                    {
                        MitalixLogger.Log(LoggingLevel.ERROR, "Master: Failed to sync bar favorites to the master list.");
                        syncSuccessful = false;
                    }

                    // Update the baseline
                    browserItem.SetFolderBaseLine(_shortcutManager.Copy());
                    // Marking the browser as loaded stops a later push from seeding it again on
                    // top of what was just pulled.
                    _shortcutManager.LoadedBrowser(browserItem.GetBrowserName());
                }
            }
            finally
            {
                browserItem.StopTransaction(syncSuccessful);
            }
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Loading the Master List from '{0}' ... completed", browserItem.GetBrowserName().ToString()));
        }

        /// <summary>
        /// Exact match against the stored default URLs, ignoring case; callers format the URL
        /// before asking.
        /// </summary>
        private bool IsURLInTheBrowserDefaultListWithoutStringStripping(string url)
        {
            if (_browserDefaultsStripped.Any(y => url.Equals(y, StringComparison.CurrentCultureIgnoreCase)))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: URL: {0} is a default favorite. Therefore it will not be added to the master list.", url));
                return true;
            }
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: URL: {0} is a not default favorite. Therefore it will be added to the master list.", url));
            return false;
        }

        /// <summary>
        /// Checks the master's global favourites list for the raw URL, or for the formatted URL
        /// with two slashes appended, both ignoring case, so a URL already listed there blocks
        /// adding another link with it.
        /// </summary>
        private bool IsURLAlreadyInMasterList(string url)
        {
            string formattedUrl = MitalixWebHelper.FormatURL(url);
            if (_shortcutManager.GlobalFavouritesList.Any(x => x.Equals(url, StringComparison.CurrentCultureIgnoreCase)) ||
		        _shortcutManager.GlobalFavouritesList.Any(x => x.Equals(formattedUrl + "//", StringComparison.CurrentCultureIgnoreCase)))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: URL: {0} is already present in the global list. Therefore it will not be added to the master list.", url));
                return true;
            }
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: URL: {0} is not present in the global list. Therefore it will be added to the master list.",url));
            return false;
        }

        /// <summary>
        /// Tries the formatted URL first and then, when the raw URL has no trailing slash, the
        /// formatted URL with one added, since defaults are stored with a trailing slash. For
        /// example, default x.test/home is stored as FormatURL of x.test/home/, so a browser link
        /// x.test/home matches on the second try.
        /// </summary>
        private bool IsURLInTheBrowserDefaultList(string url)
        {
            string formattedURL = MitalixWebHelper.FormatURL(url);

            // Check if it is in the link without any / pressed on the end
            if (IsURLInTheBrowserDefaultListWithoutStringStripping(formattedURL))
            {
                return true;
            }

            // Check the link with the / ending on it 
            if (!url.EndsWith("/"))
            {
                formattedURL = MitalixWebHelper.FormatURL(url + "/");
                if (IsURLInTheBrowserDefaultListWithoutStringStripping(formattedURL))
                {
                    return true;
                }
            }

            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: URL: {0} is a not default favorite.", url));
            return false;
        }

        /// <summary>
        /// Pushes the master to every registered browser in turn. Each result is ignored, so one
        /// failure does not stop the others.
        /// </summary>
        public void SyncBrowserListsFromMaster()
        {
            MitalixLogger.Log(LoggingLevel.DEBUG, "Master: Syncing browsers from master list");
            foreach (IMitalixBrowser item in _browserList)
            {
                SyncBrowserListFromMaster(item);
            }
            MitalixLogger.Log(LoggingLevel.DEBUG, "Master: Syncing browsers from master list ... completed");
        }

        /// <summary>
        /// Synchronize a specific browser from the master list
        /// </summary>
        /// <param name="browserName"></param>
        /// <returns></returns>
        public bool SyncBrowserListFromMaster(BrowserName browserName)
        {
            // Stops at the first failing browser with this name and returns false; it returns true
            // when no registered browser has the name.
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Syncing master list to browser: '{0}'.", browserName.ToString()));
            foreach (IMitalixBrowser item in _browserList.Where(x => x.GetBrowserName() == browserName))
            {
                if (!SyncBrowserListFromMaster(item))
                {
                    return false;
                }
            }
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Successfully sync'd master list to browser: '{0}'.", browserName.ToString()));
            return true;
        }

        /// <summary>
        /// Sets up read-only handling for every browser with this name; a failure is logged and the
        /// loop carries on.
        /// </summary>
        public void SyncBrowserListFromMasterForReadOnly(BrowserName browserName)
        {
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Syncing master list to browser: '{0}'.", browserName.ToString()));
            foreach (IMitalixBrowser item in _browserList.Where(x => x.GetBrowserName() == browserName))
            {
                if (!SyncBrowserListFromMasterForReadOnly(item))
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, $"Master: Failed to sync '{browserName}' from master list.");
                }
            }
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Successfully sync'd master to browser: '{0}'.", browserName.ToString()));

        }

        /// <summary>
        /// Marks the browser read-only and sets its baseline to the browser's own current tree,
        /// without writing anything to it. The next pull then filters defaults in memory and does
        /// not write back. ReadonlyMode stays set until the finally block of a
        /// SyncBrowserListFromMaster call on this browser clears it.
        /// </summary>
        public bool SyncBrowserListFromMasterForReadOnly(IMitalixBrowser browserItem)
        {
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Syncing master list to browser using: '{0}'.", browserItem.GetBrowserName().ToString()));

            browserItem.ReadonlyMode = true;

            browserItem.StartTransaction();
            browserItem.SetFolderBaseLine(browserItem.GetShortcutDetailsIncFolders());
            browserItem.StopTransaction(true);

            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Syncing master list to browser using readonly: '{0}'.", browserItem.GetBrowserName().ToString()));

            return true;
        }

        /// <summary>
        /// Pushes the master into one browser under the instance lock and inside a browser
        /// transaction, seeding the master from the browser first if it has not been loaded.
        /// Complete-file browsers get the whole master plus their defaults in one call. Other
        /// browsers have entries for other browsers dropped from a master copy and positions
        /// renumbered; the browser is then edited section by section and gets its defaults inserted
        /// directly. The baseline then becomes a fresh master copy, which holds neither the
        /// defaults nor those removals; exceptions are logged and give false.
        /// </summary>
        protected bool SyncBrowserListFromMaster(IMitalixBrowser browserItem)
        {
            bool result = false;
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Syncing '{0}' from master list.", browserItem.GetBrowserName().ToString()));
            lock (this)
            {
                try
                {
                    browserItem.StartTransaction();

                    // Load the new browser data
                    IMitalixOrderedDataItem browserList = null;
                    browserList = browserItem.GetShortcutDetailsIncFolders();
                    if (browserList == null)
                    {
                        MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Syncing '{0}' from master list failed. Unable to load current favorites for {1}", browserItem.GetBrowserName().ToString(), browserItem.GetBrowserName()));
                        return false;
                    }

                    // Check whether the browser has been loaded in the master file, if it has then no need to load from the file
                    if (!_shortcutManager.IsLoadedBrowser(browserItem.GetBrowserName()))
                    {
                        MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Syncing '{0}' not previously loaded", browserItem.GetBrowserName().ToString()));
                        if (!LoadBrowserIntoMaster(browserItem))
                        {
                            MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Failed to sync '{0}'.", browserItem.GetBrowserName().ToString()));
                            return false;
                        }
                    }

                    // Create a copy so that changes to the master are made afterwards
                    IMitalixOrderedDataItem masterList = _shortcutManager.Copy();

                    // If the browser requires all favorites in a single file, add all defaults to master
                    // Add default favorites to the master list
                    if (browserItem.UseCompleteFile(null))
                    {
                        // Defaults go only into the copy here (updateBrowserDirectly is false),
                        // because the whole copy is handed to the browser next.
                        if (!AddDefaultFavorites(browserItem, masterList, false))
                        {
                            MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Failed to sync default favorites in browser '{0}'. Using the complete file.", browserItem.GetBrowserName().ToString()));
                            return false;
                        }

                        // Update the complete file
                        if (!browserItem.UseCompleteFile(masterList))
                        {
                            MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Failed to sync '{0}'. Using the complete file.", browserItem.GetBrowserName().ToString()));
                            return false;
                        }
                    }
                    else
                    {
                        // Remove any favourites that are not for the specific browser, deleting entries as necessary
                        MitalixLogger.Log(LoggingLevel.DEBUG, "Removing entries that are browser specific.");
                        // Removal leaves gaps in positions, so each section is renumbered 0, 1, 2.
                        // CompareFavorites matches on position, so without this every item after a
                        // removed one would mismatch; for example, [A at 0, S at 1 for another
                        // browser, B at 2] becomes [A at 0, B at 1].
                        SortBrowserListOrder(RemoveBrowserSpecificFavourites(masterList.FindFolderEntry(MitalixShortCutManager.BAR_SHORTCUT), browserItem.GetBrowserName().ToString()));
                        SortBrowserListOrder(RemoveBrowserSpecificFavourites(masterList.FindFolderEntry(MitalixShortCutManager.BAR_MENU), browserItem.GetBrowserName().ToString()));
                        SortBrowserListOrder(RemoveBrowserSpecificFavourites(masterList.FindFolderEntry(MitalixShortCutManager.BAR_OTHER), browserItem.GetBrowserName().ToString()));

                        // Work out the master list items that are new to this browser when compared to the existing list.
                        // Remove any folders existing in the master that are no longer in the browser
                        // (i.e. deleted from the master)
                        MitalixLogger.Log(LoggingLevel.DEBUG, "Master: Processing removed items.");
                        // Sections are pushed in the order bar, menu, other. The first failing
                        // section returns false, leaving later sections and the defaults unpushed,
                        // and StopTransaction receives false.
                        if (!SyncMasterListWithBrowser(SHORTCUT_TYPE.Bar, browserList.FindFolderEntry(MitalixShortCutManager.BAR_SHORTCUT), masterList.FindFolderEntry(MitalixShortCutManager.BAR_SHORTCUT), string.Empty, browserItem))
                        {
                            MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Failed to sync favorites from the favorites bar for browser: '{0}'.", browserItem.GetBrowserName().ToString()));
                            return false;
                        }

                        if (!SyncMasterListWithBrowser(SHORTCUT_TYPE.Menu, browserList.FindFolderEntry(MitalixShortCutManager.BAR_MENU), masterList.FindFolderEntry(MitalixShortCutManager.BAR_MENU), string.Empty, browserItem))
                        {
                            MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Failed to sync favorites from the favorites menu for browser: '{0}'.", browserItem.GetBrowserName().ToString()));
                            return false;
                        }
                        if (!SyncMasterListWithBrowser(SHORTCUT_TYPE.Other, browserList.FindFolderEntry(MitalixShortCutManager.BAR_OTHER), masterList.FindFolderEntry(MitalixShortCutManager.BAR_OTHER), string.Empty, browserItem))
                        {
                            MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Failed to sync favorites from the favorites other folder for browser: '{0}'.", browserItem.GetBrowserName().ToString()));
                            return false;
                        }

                        // Add default favorites to the master list
                        if (!AddDefaultFavorites(browserItem, masterList, true))
                        {
                            MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Failed to sync default favorites for browser: '{0}'.", browserItem.GetBrowserName().ToString()));
                            return false;
                        }
                    }

                    // Now we have finished this part of the update to the browser folder, update the browser baseline
                    // to the new master content
                    browserItem.SetFolderBaseLine(_shortcutManager.Copy());

                    MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Syncing '{0}' from master list ... completed", browserItem.GetBrowserName().ToString()));
                    result = true;
                    return true;
                }
                catch (Exception ex)
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, ex, "Master: Exception thrown processing browser list from master.");
                    return false;
                }
                finally
                {
                    browserItem.StopTransaction(result);
				    // Runs on every exit, including the early returns inside the try, so the
				    // read-only flag never outlives a push.
				    browserItem.ReadonlyMode = false;
                }
            }
        }

        /// <summary>
        /// Removes in place, from last to first, the links tagged for a browser other than
        /// browserName. It recurses into non-empty folders and drops any folder emptied that way,
        /// while folders that were empty to begin with are kept. Returns the same object it was
        /// given, or null for null.
        /// </summary>
        private IMitalixOrderedDataItem RemoveBrowserSpecificFavourites(IMitalixOrderedDataItem masterlistFavorites, string browserName)
        {
            if (masterlistFavorites == null)
            {
                return masterlistFavorites;
            }
            for (int currentFavouritePos = masterlistFavorites.GetContainerItems().Count - 1; currentFavouritePos >= 0; currentFavouritePos--)
            {
                //Loop the bookmarks in the master list and remove those that are specific to another browser
                IMitalixOrderedDataItem bookmark = masterlistFavorites.GetContainerItems()[currentFavouritePos];
                if (IsFavouriteForSpecificBrowser(bookmark, browserName))
                {
                    MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Removing favourites {0} because it is browser specific.", bookmark.dataURL()));
                    masterlistFavorites.RemoveChildItem(masterlistFavorites.GetContainerItems()[currentFavouritePos].dataTitle(), masterlistFavorites.GetContainerItems()[currentFavouritePos].dataURL());
                }
                else if (bookmark.Isfolder() && bookmark.GetContainerItems().Count > 0)
                {
                    // For example, a folder F holding two links tagged for another browser is
                    // emptied by the recursion and then removed from its parent.
                    bookmark = RemoveBrowserSpecificFavourites(masterlistFavorites.GetContainerItems()[currentFavouritePos], browserName);
                    if (bookmark.GetContainerItems().Count == 0)
                    {
                        MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Removing folder {0} because all sub favourites are browser specific.", bookmark.dataTitle()));
                        masterlistFavorites.RemoveChildItem(bookmark.dataTitle(), bookmark.dataURL());
                    }
                }
            }
            return masterlistFavorites;

        }

        /// <summary>
        /// Sets every item's position to its index in its container, at every depth, so positions
        /// run 0, 1, 2 with no gaps; a null list is ignored.
        /// </summary>
        private void SortBrowserListOrder(IMitalixOrderedDataItem masterlistFavorites)
        {
            if (masterlistFavorites == null)
            {
                return;
            }
            for (int currentFavouritePos = 0; currentFavouritePos < masterlistFavorites.GetContainerItems().Count; currentFavouritePos++)
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Setting favourite {0} position {1} to be {2}.",
                    masterlistFavorites.GetContainerItems()[currentFavouritePos].dataURL(),
                    masterlistFavorites.GetContainerItems()[currentFavouritePos].dataPosition(),
                    currentFavouritePos));
                masterlistFavorites.GetContainerItems()[currentFavouritePos].SetDataPosition(currentFavouritePos);
                if (masterlistFavorites.GetContainerItems()[currentFavouritePos].Isfolder())
                {
                    SortBrowserListOrder(masterlistFavorites.GetContainerItems()[currentFavouritePos]);
                }
            }
        }

        /// <summary>
        /// Makes one browser section equal the master section. The removal pass runs first, so the
        /// browser keeps only items that match the master at the same index; the add pass then
        /// fills in the rest. Both passes run even when the first fails, and the menu section is
        /// skipped with success for browsers without menu support.
        /// </summary>
        private bool SyncMasterListWithBrowser(SHORTCUT_TYPE shortcutType, IMitalixOrderedDataItem browserFavorites, IMitalixOrderedDataItem masterlistFavorites, string folder, IMitalixBrowser browser)
        {
            bool syncResult = true;
            if (shortcutType == SHORTCUT_TYPE.Menu && !browser.SupportsMenuItems())
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Browser '{0}' does not support Menu sub items. Skipping.", browser.GetBrowserName().ToString()));
                return true;
            }

            // Remove any items in the browser that are no longer in the master list
            if (!RemoveItemsFromTargetBrowserNotInMasterList(shortcutType, browserFavorites, masterlistFavorites, folder, browser))
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Failed to remove items from browser {0} that are not present in the master list.", browser.GetBrowserName()));
                syncResult = false;
            }

            // Add any items from the master list that are not yet in the browser
            if (!AddItemsFromMasterNotInCurrentToBrowser(shortcutType, browserFavorites, masterlistFavorites, folder, browser))
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Failed to add items to browser {0} from master list.", browser.GetBrowserName()));
                syncResult = false;
            }
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: {0} {1} with browser {2}.", syncResult ? "Successfully sync'd" : "Failed to sync", shortcutType, browser.GetBrowserName().ToString()));
            return syncResult;
        }

        /// <summary>
        /// Creates each missing folder along a backslash-separated path under baseTree, at position
        /// 0, and leaves existing folders alone; each change is also made in the browser when
        /// updateBrowserDirectly is true. Empty segments are dropped, so leading, trailing or
        /// doubled backslashes do not create unnamed folders. For example, path News\Local with no
        /// News folder creates News and then Local inside it, using browser folder paths of empty
        /// and then News.
        /// </summary>
        protected void AddFolderTree(SHORTCUT_TYPE mainTree, IMitalixBrowser browserItem, IMitalixOrderedDataItem baseTree, string folderName, bool updateBrowserDirectly)
        {

            IMitalixOrderedDataItem currentTree = baseTree;
            string[] folderNames = folderName.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            string currentFolderAsString = string.Empty;
            foreach(string currentFolderTitle in folderNames)
            {
                IMitalixOrderedDataItem matchingFolder = currentTree.FindFolderEntry(currentFolderTitle);
                if (matchingFolder == null)
                {
                    currentTree.UseContainerEntry(true);

                    // Frees position 0 by moving up only the items that would collide: the item at
                    // index k moves up only if its position is at most k. For example, positions
                    // 0, 1, 2 become 1, 2, 3, while positions 0, 2, 3 become 1, 2, 3 with only the
                    // first item moving.
                    int lowestPos = 1;
                    foreach (IMitalixOrderedDataItem datum in currentTree.GetContainerItems())
                    {
                        if (datum.dataPosition() < lowestPos)
                        {
                            datum.SetDataPosition(datum.dataPosition() + 1);
                            if (updateBrowserDirectly)
                            {
                                browserItem.UpdateEntryPosition(mainTree, currentFolderAsString, datum.dataTitle(), datum.dataURL(), datum.dataPosition());
                            }

                        }
                        ++lowestPos;
                    }
                    MitalixOrderedData newFolder = new MitalixOrderedData(currentFolderTitle, string.Empty, 0);
                    currentTree.AddChildItem(newFolder, 0);
                    if (updateBrowserDirectly)
                    {
                        browserItem.AddEntry(mainTree, currentFolderAsString, newFolder);
                    }

                    // The folder is looked up again, so the walk continues from the entry as it is
                    // now stored in the tree.
                    matchingFolder = currentTree.FindFolderEntry(currentFolderTitle);
                }
                currentTree = matchingFolder;
                currentFolderAsString = (currentFolderAsString + "\\" + currentFolderTitle).Trim('\\');
            }
        }

        /// <summary>
        /// Inserts this browser's defaults in currentList at position 0 of their target folders,
        /// creating missing folders, and also in the browser when updateBrowserDirectly is true.
        /// Returns true when the browser has no defaults, and false when a target section is
        /// missing, a folder cannot be built or a browser update fails; defaults inserted before
        /// the failure stay.
        /// </summary>
        private bool AddDefaultFavorites(IMitalixBrowser browserItem, IMitalixOrderedDataItem currentList, bool updateBrowserDirectly)
        {
            BrowserName browserName = browserItem.GetBrowserName();
            string browserNameAsString = browserName.ToString();
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Adding default favorites for browser: {0}", browserNameAsString));
            DefaultBrowserFavorites defaultFavorites = _browserDefaultFavorites.FirstOrDefault(x => x.BrowserName.Equals(browserNameAsString));
            if (defaultFavorites == null)
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: No default favorites for browser: {0}", browserNameAsString));
                return true;
            }
            // Reverse the list of favorites so that the defaults are in the correct order 
            foreach (KeyValuePair<string, string> favourite in defaultFavorites.DefaultFavorites.Reverse())
            {
                // Each default goes to position 0, so walking the list backwards leaves them in
                // listed order: with defaults D1 and D2, D2 is inserted and then D1, giving D1, D2
                // at the top.
                MitalixDefaultItem newItem = BuildDefaultShortcut(favourite);
                // Check to see whether the base folder exists (favourites bar, other or menu)
                IMitalixOrderedDataItem typeFolder = currentList.FindFolderEntry(newItem.type);
                if (typeFolder == null)
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Master: Failed to add default favourite : {0} for browser: {1}. Unable to get shortcut location: {2}.", newItem.url, browserNameAsString, newItem.type));
                    return false;
                }
                IMitalixOrderedDataItem specificFolder = typeFolder.FindFolderEntry(newItem.folder);
                if (specificFolder == null)
                {
                    //No folder so the folder has to be built
                    AddFolderTree(newItem.typeEnum, browserItem, typeFolder, newItem.folder, updateBrowserDirectly);
                    specificFolder = typeFolder.FindFolderEntry(newItem.folder);
                    if (specificFolder == null)
                    {
                        MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Failed to add default favourite : {0} for browser: {1}. Unable to get folder {2}.", newItem.url, browserNameAsString, newItem.folder));
                        return false;
                    }
                }
                // The same collision shift as in AddFolderTree, except that here each moved entry
                // is also sent to the browser and a failure stops the whole method.
                int lowestPos = 1;
                foreach (IMitalixOrderedDataItem thisOne in specificFolder.GetContainerItems())
                {
                    if (thisOne.dataPosition() < lowestPos)
                    {
                        thisOne.SetDataPosition(thisOne.dataPosition() + 1);
                        if (updateBrowserDirectly)
                        {
                            if (!browserItem.UpdateEntryPosition(newItem.typeEnum, newItem.folder, thisOne.dataTitle(), thisOne.dataURL(), thisOne.dataPosition()))
                            {
                                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Failed to add default favourite : {0} for browser: {1}. Unable to get update favorites position.", newItem.url, browserNameAsString));
                                return false;
                            }
                        }
                    }
                    ++lowestPos;
                }
                specificFolder.UseContainerEntry(true);
                MitalixOrderedData newFolder = new MitalixOrderedData(newItem.title, newItem.url, 0);
                specificFolder.AddChildItem(newFolder, 0);
                if (updateBrowserDirectly)
                {
                    if (!browserItem.AddEntry(newItem.typeEnum, newItem.folder, newFolder))
                    {
                        MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Failed to add a default favorite : {0} for browser: {1}.", newItem.url, browserNameAsString));
                        return false;
                    }
                }
                specificFolder.UseContainerEntry(false);
            }
            return true;
        }

        /// <summary>
        /// Splits a default's key into section, folder path and title, and gives the URL a trailing
        /// slash. The part before the first backslash picks the section (toolbar, menu or other,
        /// ignoring case); the part between the first and last backslash is the folder; the part
        /// after the last backslash is the title. For example, Toolbar\Tools\Docs gives the bar
        /// section, folder Tools and title Docs, while Misc\Home gives folder Misc and no section.
        /// A key without a backslash keeps the whole key as the title and sets neither.
        /// </summary>
        private MitalixDefaultItem BuildDefaultShortcut(KeyValuePair<string, string> favourite)
        {
            var retVal = new MitalixDefaultItem
            {
                url = (favourite.Value.EndsWith("/") ? favourite.Value : favourite.Value + "/")
            };

            // Doubled backslashes in the key are collapsed to single ones before splitting.
            string fullName = favourite.Key.Replace("\\\\", "\\");
            retVal.title = fullName;
            retVal.folder = string.Empty;
            // Need to determine the parent type of the favourite
            int firstIndexOf = fullName.IndexOf("\\");
            int lastIndexOf = fullName.LastIndexOf("\\");
            if (firstIndexOf != -1 && retVal.title.Length != firstIndexOf)
            {
                // Find parent folder e.g. Toolbar, Menu, Other
                string rootFolder = retVal.title.Substring(0, firstIndexOf);
                if (firstIndexOf != lastIndexOf)
                {
                    // If the favourite is > 2 folders deep then it is a sub folder of the menu e.g. Menu\Google+\Action
                    retVal.folder = fullName.Substring(firstIndexOf + 1, lastIndexOf - firstIndexOf - 1);
                }
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Checking root folder: '{0}'", rootFolder));
                switch (rootFolder.ToLower())
                {
                    case "toolbar":
                        MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Root folder is for the toolbar."));
                        retVal.type = MitalixShortCutManager.BAR_SHORTCUT;
                        retVal.typeEnum = SHORTCUT_TYPE.Bar;
                        break;
                    case "menu":
                        MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Root folder is for the menu folder."));
                        retVal.type = MitalixShortCutManager.BAR_MENU;
                        retVal.typeEnum = SHORTCUT_TYPE.Menu;
                        break;
                    case "other":
                        MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Root folder is for other folder."));
                        retVal.type = MitalixShortCutManager.BAR_OTHER;
                        retVal.typeEnum = SHORTCUT_TYPE.Other;
                        break;
                    default:
                        // folder without a root
                        retVal.folder = fullName.Substring(0, lastIndexOf);
                        break;
                }
                // Remove parent folder from the title
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Master: Folder Path for favourite is: '{0}'.", retVal.folder));
                retVal.title = retVal.title.Substring(lastIndexOf + 1);
            }
            return retVal;
        }

        public List<DefaultBrowserFavorites> GetBrowserFavoriteDefaultList()
        {
            // Returns the internal list itself, so changes the caller makes to it change what
            // AddDefaultFavorites uses.
            return _browserDefaultFavorites;
        }

        /// <summary>
        /// Method to add browsers to hand off to the main manager.
        /// </summary>
        /// <param name="browserManager"></param>
        public void AddBrowserToHandle(IMitalixBrowser browserManager)
        {
            // The new browser's baseline is a copy of the master as it stands at registration
            // time.
            _browserList.Add(browserManager);
            browserManager.SetFolderBaseLine(_shortcutManager.Copy());
        }

        public IMitalixOrderedDataItem GetMasterListWithFolder()
        {
            // Gives callers a Copy() snapshot rather than access to the master store.
            return _shortcutManager.Copy();
        }

        public List<BrowserName> BrowsersManaged()
        {
            // Names in registration order, one per registered browser, so a name registered twice
            // appears twice.
            return _browserList.Select(x => x.GetBrowserName()).ToList();
        }
    }
}
