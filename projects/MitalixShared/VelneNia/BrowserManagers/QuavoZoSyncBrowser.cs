/*
 * Reads and rewrites a Chrome-style Bookmarks JSON file in the folder returned by the Chrome
 * configuration, with all file checks and reads going through IMitalixFileSystem. Reading walks
 * the JSON tokens and builds a tree of MitalixOrderedData nodes, using a list as a stack of open
 * objects, then returns the roots subtree without the mobile folder. Writing emits the bookmark
 * bar and other folders from a supplied list, plus an empty synced folder. Single-entry edits
 * return false and the transaction calls do nothing, so changes reach the browser only through
 * UseCompleteFile, which rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using VelneNia.Data;
using VelneNia.Interfaces;
using VelneNia.OrderedData;
using LorlaTro;
using LorlaTro.Interfaces;
using SolleNor;
using Newtonsoft.Json;

namespace VelneNia.BrowserManagers
{
    public class QuavoZoSyncBrowser : IMitalixBrowser
    {
        private IMitalixFileSystem _mitalixFileSystem;
        /// <summary>
        /// Held only for GetFolderBaseLine and SetFolderBaseLine; it stays null until set.
        /// </summary>
        private IMitalixOrderedDataItem _baseline;
        /// <summary>
        /// Nothing in this class reads this flag, so setting it does not block WriteBookmarkFile.
        /// </summary>
        public bool ReadonlyMode { get; set; }
        private string _sourceFolder = string.Empty;
        public QuavoZoSyncBrowser(IChromeConfiguration chromeConfig, IMitalixFileSystem mitalixFileSystem)
        {
            // Both reading and writing append "Bookmarks" to this folder path.
            _sourceFolder = chromeConfig.GetLocation();
            _mitalixFileSystem = mitalixFileSystem;
        }

        public IMitalixOrderedDataItem GetShortcutDetailsIncFolders()
        {
            MitalixLogger.Log(LoggingLevel.VERBOSE, "Chrome: Getting shortcut list");
            // Fallback result, returned unchanged when the folder or the Bookmarks file does not
            // exist.
            IMitalixOrderedDataItem ret = new MitalixShortCutManager().Copy();

            if (_mitalixFileSystem.DirectoryExists(_sourceFolder))
            {
				string filename = _mitalixFileSystem.CombinePaths (new List<string> () { _sourceFolder, "Bookmarks" });
				if (_mitalixFileSystem.FileExists(filename))
                {
                    string content = _mitalixFileSystem.ReadFileComplete(filename, Encoding.UTF8);
                    string tag = "";
                    string value = string.Empty;
                    // The last element is the node that receives values. The first element is a
                    // synthetic root that no StartObject opens, so it is still there once the
                    // top-level object closes.
                    List<MitalixOrderedData> parents = new List<MitalixOrderedData>();
                    parents.Add(new MitalixOrderedData());

                    using (JsonTextReader reader = new JsonTextReader(new StringReader(content)))
                    {
                        while (reader.Read())
                        {
                            switch (reader.TokenType)
                            {
                                case JsonToken.PropertyName:
                                    // Names are lowercased, so values are stored under keys like
                                    // "name" or "url" whatever their case in the file. The value
                                    // is reset so it cannot carry over to the next property.
                                    tag = reader.Value.ToString().ToLower();
                                    value = string.Empty;
                                    break;
                                case JsonToken.String:
                                    value = reader.Value.ToString();
                                    // Only non-empty strings are stored. Numbers, booleans and
                                    // nulls match no case and are dropped, so a numeric "version"
                                    // never reaches the tree.
                                    if (!string.IsNullOrEmpty(value))
                                    {
                                        parents.Last().SetValue(tag, value);
                                    }
                                    break;
                                case JsonToken.StartObject:
                                    MitalixOrderedData child = new MitalixOrderedData();
                                    // Each object becomes a child of the current node and is then
                                    // pushed, so its properties land on it.
                                    parents.Last().AddChildItem(child);
                                    parents.Add(child);
                                    break;
                                case JsonToken.EndObject:
                                    // Pops the finished object, so later tokens go back to its
                                    // parent.
                                    parents.Remove(parents.Last());
                                    break;
                                case JsonToken.StartArray:
                                    // The array's owner is switched into container mode for the
                                    // array's extent and switched back at EndArray.
                                    parents.Last().UseContainerEntry(true);
                                    break;
                                case JsonToken.EndArray:
                                    parents.Last().UseContainerEntry(false);
                                    break;
                            }
                        }
                    }
                    // Steps down from the synthetic root to the top-level object, then to its last
                    // object child. In a file shaped like the one WriteBookmarkFile writes, the
                    // only object child is "roots", so the result holds bookmark_bar, other and
                    // synced.
                    ret = parents.Last().GetChildItems().Last().GetChildItems().Last();
                    // Drops the folder titled "Mobile bookmarks", which is the name written for
                    // the synced root.
                    ret.RemoveChildItem("Mobile bookmarks", "");
                    ret.UpdatesComplete();
                }
            }
            MitalixLogger.Log(LoggingLevel.VERBOSE, "Chrome: Getting shortcut list with ... completed");
            return ret;
        }
        public BrowserName GetBrowserName()
        {
            return BrowserName.Chrome;
        }

        /// <summary>
        /// Returns false if the folder cannot be created or writing throws. The .bak file is
        /// removed only after a successful write.
        /// </summary>
        protected bool WriteBookmarkFile(IMitalixOrderedDataItem fullList)
        {
            MitalixLogger.Log(LoggingLevel.VERBOSE, "Chrome: Writing bookmark file");
            if (!_mitalixFileSystem.DirectoryExists(_sourceFolder))
            {
                if (!_mitalixFileSystem.CreateDirectory(_sourceFolder))
                {
                    MitalixLogger.Log(LoggingLevel.CRITICAL, string.Format("Chrome: Failed to create source folder {0}.", _sourceFolder));
                    return false;
                }
            }

			string fileName = _mitalixFileSystem.CombinePaths (new List<string> () { _sourceFolder, "Bookmarks" });
            try
            {
                // Passing false for append truncates any existing file. The path goes straight to
                // StreamWriter, not through _mitalixFileSystem.
                using (StreamWriter streamWriter = new StreamWriter(fileName, false, Encoding.UTF8))
                {
                    using (JsonTextWriter writer = new JsonTextWriter(streamWriter))
                    {
                        writer.Formatting = Formatting.Indented;

                        // Produces
                        // {"roots":{"bookmark_bar":{...},"other":{...},"synced":{...}},"version":1},
                        // where each root has children, name and type.
                        writer.WriteStartObject();
                        writer.WritePropertyName("roots");
                        writer.WriteStartObject();
                        writer.WritePropertyName("bookmark_bar");
                        writer.WriteStartObject();
                        writer.WritePropertyName("children");
                        writer.WriteStartArray();

                        // If FindFolderEntry returns null, the array stays empty because
                        // AddFoldersAndShortCuts skips a null item.
                        AddFoldersAndShortCuts(writer, fullList.FindFolderEntry(MitalixShortCutManager.BAR_SHORTCUT));

                        writer.WriteEndArray();
                        writer.WritePropertyName("name");
                        writer.WriteValue("Bookmarks bar");
                        writer.WritePropertyName("type");
                        writer.WriteValue("folder");
                        writer.WriteEndObject();
                        writer.WritePropertyName("other");

                        writer.WriteStartObject();
                        writer.WritePropertyName("children");
                        writer.WriteStartArray();

                        AddFoldersAndShortCuts(writer, fullList.FindFolderEntry(MitalixShortCutManager.BAR_OTHER));

                        writer.WriteEndArray();
                        writer.WritePropertyName("name");
                        writer.WriteValue("Other bookmarks");
                        writer.WritePropertyName("type");
                        writer.WriteValue("folder");
                        writer.WriteEndObject();
                        writer.WritePropertyName("synced");

                        // Synced is always written empty, so mobile bookmarks present in the old
                        // file are not kept.
                        writer.WriteStartObject();
                        writer.WritePropertyName("children");
                        writer.WriteStartArray();

                        writer.WriteEndArray();
                        writer.WritePropertyName("name");
                        writer.WriteValue("Mobile bookmarks");
                        writer.WritePropertyName("type");
                        writer.WriteValue("folder");
                        writer.WriteEndObject();

                        writer.WriteEndObject();
                        writer.WritePropertyName("version");
                        writer.WriteValue(1);
                        writer.WriteEndObject();
                    }
                }
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.CRITICAL, ex, "Chrome: Exception thrown writing bookmark file.");
                return false;
            }

			// Runs only after the using blocks have closed the file without an exception.
			if (_mitalixFileSystem.FileExists (fileName + ".bak"))
            {
				_mitalixFileSystem.DeleteFile (fileName + ".bak");
            }

            MitalixLogger.Log(LoggingLevel.VERBOSE, "Chrome: Writing bookmark file ... completed");
            return true;
        }

        /// <summary>
        /// Recursively writes each container item of currentItem as one JSON object inside the
        /// caller's open array.
        /// </summary>
        protected void AddFoldersAndShortCuts(JsonTextWriter writer, IMitalixOrderedDataItem currentItem)
        {
            if (currentItem != null)
            {
                foreach (IMitalixOrderedDataItem childItem in currentItem.GetContainerItems())
                {
                    // An item tagged for a browser is written only if the tag equals "Chrome"
                    // ignoring case. For example, "chrome" is kept and "Firefox" is skipped, while
                    // untagged items are always written.
                    if (!string.IsNullOrEmpty(childItem.BrowserSpecificFavourite))
                    {
                        if (!childItem.BrowserSpecificFavourite.Equals(GetBrowserName().ToString(), StringComparison.CurrentCultureIgnoreCase))
                        {
                            MitalixLogger.Log(LoggingLevel.VERBOSE, String.Format("Chrome: Favourite {0} not being added as it is not for Chrome", childItem.dataURL()));
                            continue;
                        }
                    }
                    MitalixLogger.Log(LoggingLevel.VERBOSE, String.Format("Chrome: Adding Favourite {0} {1}", childItem.dataURL(), childItem.BrowserSpecificFavourite));

                    writer.WriteStartObject();
                    // Folders write their children array first, by recursion, then their name and
                    // type "folder". Other items get name, type "url" and url.
                    if (childItem.Isfolder())
                    {
                        writer.WritePropertyName("children");

                        writer.WriteStartArray();
                        AddFoldersAndShortCuts(writer, childItem);
                        writer.WriteEndArray();

                        writer.WritePropertyName("name");
                        writer.WriteValue(childItem.dataTitle());
                        writer.WritePropertyName("type");
                        writer.WriteValue("folder");
                    }
                    else
                    {
                        writer.WritePropertyName("name");
                        writer.WriteValue(childItem.dataTitle());
                        writer.WritePropertyName("type");
                        writer.WriteValue("url");
                        writer.WritePropertyName("url");
                        writer.WriteValue(childItem.dataURL());
                    }
                    writer.WriteEndObject();
                }
            }
        }

        /// <summary>
        /// Nothing to prepare, since every read and write opens the file anew.
        /// </summary>
        public void InitialiseBrowser()
        {
        }

        public bool SupportsMenuItems()
        {
            return false;
        }

        public IMitalixOrderedDataItem GetFolderBaseLine()
        {
            return _baseline;
        }

        public void SetFolderBaseLine(IMitalixOrderedDataItem baseline)
        {
            _baseline = baseline;
        }

        public bool UseCompleteFile(IMitalixOrderedDataItem completeFileList)
        {
            // A null list counts as success and leaves the file untouched. Otherwise the result is
            // whether the whole file was rewritten.
            return completeFileList == null || this.WriteBookmarkFile(completeFileList);
        }

        /// <summary>
        /// Chrome is synced through its whole Bookmarks file (UseCompleteFile): single entries are not changed.
        /// </summary>
        public bool AddEntry(SHORTCUT_TYPE shortcutType, string folder, IMitalixOrderedDataItem newItem)
        {
            return false;
        }

        /// <summary>
        /// Removal is refused the same way, by returning false.
        /// </summary>
        public bool RemoveEntry(SHORTCUT_TYPE shortcutType, string folder, string title, string url)
        {
            return false;
        }

        /// <summary>
        /// Reordering is refused as well; position changes reach Chrome only through a full
        /// rewrite.
        /// </summary>
        public bool UpdateEntryPosition(SHORTCUT_TYPE shortcutType, string folder, string title, string url, int position)
        {
            return false;
        }

        /// <summary>
        /// No pending changes are buffered, so starting a transaction has no effect.
        /// </summary>
        public void StartTransaction()
        {
        }

        /// <summary>
        /// Commit or rollback changes nothing, because no buffered changes exist.
        /// </summary>
        public void StopTransaction(bool commit)
        {
        }
    }
}
