/*
 * Converts between a browser "Bookmarks" JSON file in a configured folder and a flat list of
 * MitalixShortCutDetails. Reading streams the JSON tokens and groups each object's url, type and
 * name strings by JSON path. It then turns folder paths into backslash-joined folder names and
 * emits one entry per url node. Writing rebuilds the whole file from the caller's full list:
 * entries are grouped by bar or other root and by folder, then written as a tree by AddShortcuts
 * and the recursive AddFoldersAndShortCuts. A separate baseline manager copy is only stored and
 * returned.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VelneNia.Interfaces;
using Newtonsoft.Json;
using VelneNia.Data;
using LorlaTro;
using LorlaTro.Interfaces;
using SolleNor;

namespace VelneNia.BrowserManagers
{
    /// <summary>
    /// Browser adapter whose add and remove operations both rewrite the entire bookmark file from a
    /// supplied list rather than patching it.
    /// </summary>
    public class QuavoZo : IMitalixBrowser
    {
        /// <summary>
        /// Folder that holds the "Bookmarks" file. It is read once from the configuration in the
        /// constructor, so later changes to the configuration are not seen.
        /// </summary>
        private string _sourceFolder = string.Empty;
        private IMitalixFileSystem _mitalixFileSystem;
        /// <summary>
        /// Baseline set only through SetbaseLine; it is null until that is called.
        /// </summary>
        private MitalixShortCutManager _localCopy;

        public QuavoZo(IChromeConfiguration chromeConfig, IMitalixFileSystem mitalixFileSystem)
        {
            _sourceFolder = chromeConfig.GetLocation();
            _mitalixFileSystem = mitalixFileSystem;
        }

        /// <summary>
        /// Only the caller's fullList is written, so the new entry appears in the file only if
        /// fullList already contains it. shortcutDetails is used only in log text, and the file is
        /// re-read here just to log its current entry count.
        /// </summary>
        public void AddEntry(List<MitalixShortCutDetails> fullList, MitalixShortCutDetails shortcutDetails)
        {
            List<MitalixShortCutDetails> newList = this.GetShortcutDetails();

            MitalixLogger.Log(LoggingLevel.Simple,
                $"Chrome: Adding {shortcutDetails.ShortcutTitle} to {newList.Count()} entries");
            this.WriteBookmarkFile(fullList);
            MitalixLogger.Log(LoggingLevel.Medium,
                $"Chrome: Adding {shortcutDetails.ShortcutTitle} ... completed");
        }

        /// <summary>
        /// Works the same way as AddEntry: fullList must already exclude the removed entry, because
        /// it is written out unchanged.
        /// </summary>
        public void RemoveEntry(List<MitalixShortCutDetails> fullList, MitalixShortCutDetails shortcutDetails)
        {
            List<MitalixShortCutDetails> newList = this.GetShortcutDetails();

            MitalixLogger.Log(LoggingLevel.Simple,
                $"Chrome: Removing {shortcutDetails.ShortcutTitle} from {newList.Count()} entries");
            this.WriteBookmarkFile(fullList);
            MitalixLogger.Log(LoggingLevel.Medium,
                $"Chrome: Removing {shortcutDetails.ShortcutTitle} ... completed");
        }

        /// <summary>
        /// Returns an empty list when the folder or the file does not exist; otherwise each
        /// returned entry comes from one object whose type is "url".
        /// </summary>
        public List<MitalixShortCutDetails> GetShortcutDetails()
        {
            List<MitalixShortCutDetails> returnValue = new List<MitalixShortCutDetails>();
            MitalixLogger.Log(LoggingLevel.Simple, "Chrome: Getting shortcut list");

            if (_mitalixFileSystem.DirectoryExists(_sourceFolder))
            {
                var bookmarkFilePath = Path.Combine(_sourceFolder, "Bookmarks");

                if (_mitalixFileSystem.FileExists(bookmarkFilePath))
                {
                    var bookmarkText = System.IO.File.ReadAllText(bookmarkFilePath);

                    string currentTag = "";
                    string currentText = "";
                    Dictionary<string, Dictionary<string, string>> folderFound =
                        new Dictionary<string, Dictionary<string, string>>();
                    string currentElement = "";
                    using (JsonTextReader reader = new JsonTextReader(new StringReader(bookmarkText)))
                    {
                        while (reader.Read())
                        {
                            // A property name starts a new value, so the text is cleared; this
                            // keeps the property-name token itself from being stored by the check
                            // further down.
                            if (reader.TokenType == JsonToken.PropertyName)
                            {
                                currentTag = reader.Value.ToString();
                                currentText = "";
                            }
                            else if (reader.TokenType == JsonToken.String)
                            {
                                currentText = reader.Value.ToString();
                                // reader.Path is the full JSON path of the string value, such as
                                // "roots.bookmark_bar.children[2].name".
                                currentElement = reader.Path;
                                if (currentElement.EndsWith($".{currentTag}"))
                                {
                                    // Cuts off ".name", ".url" or ".type" to leave the owning
                                    // object's path. For example,
                                    // "roots.bookmark_bar.children[2].name" becomes
                                    // "roots.bookmark_bar.children[2]", and after "roots." is
                                    // removed it becomes "bookmark_bar.children[2]". A root
                                    // folder's own name gives just "bookmark_bar".
                                    currentElement =
                                        currentElement.Substring(0, currentElement.Length - (currentTag.Length + 1));
                                    if (currentElement.StartsWith("roots."))
                                    {
                                        currentElement = currentElement.Substring(6);
                                    }
                                }
                            }

                            // Only non-empty string values reach this point. Empty strings are
                            // skipped, so a folder with an empty name ends up without a "name"
                            // tag.
                            if (reader.Value != null && !string.IsNullOrEmpty(currentText))
                            {
                                if (currentTag == "url" || currentTag == "type" || currentTag == "name")
                                {
                                    if (!folderFound.ContainsKey(currentElement))
                                    {
                                        folderFound.Add(currentElement, new Dictionary<string, string>());
                                    }

                                    folderFound[currentElement].Add(currentTag, currentText);
                                }
                            }
                        }
                    }

                    // Maps each folder object's path to its display name, or to "" when it has no
                    // name.
                    Dictionary<string, string> folderList = new Dictionary<string, string>();
                    foreach (string key in folderFound.Keys)
                    {
                        var folderData = folderFound[key];
                        if (folderData.ContainsKey("type") && folderData["type"] == "folder")
                        {
                            if (folderData.ContainsKey("name"))
                            {
                                folderList.Add(key, folderData["name"]);
                            }
                            else
                            {
                                folderList.Add(key, "");
                            }
                        }
                    }
                    MitalixLogger.Log(LoggingLevel.Full, $"Chrome: Built folder list {folderList.Keys.Count}");

                    // Builds the full display path of every folder by walking its path prefixes.
                    // For the key "bookmark_bar.children[1].children[0]", the prefixes are
                    // "bookmark_bar", "bookmark_bar.children[1]" and the whole key. Each prefix
                    // that is a folder adds its name, giving something like "Bookmarks
                    // bar\Work\Tools".
                    Dictionary<string, string> expandedfolder = new Dictionary<string, string>();
                    foreach (string key in folderList.Keys)
                    {
                        string[] splits = key.Split('.');
                        string baseKey = "";
                        string baseFolderName = "";
                        for (int loop = 0; loop < splits.Count(); loop++)
                        {
                            baseKey = $"{baseKey}.{splits[loop]}".TrimStart('.');
                            if (folderList.ContainsKey(baseKey))
                            {
                                baseFolderName = $"{baseFolderName}\\{folderList[baseKey]}".TrimStart('\\');
                            }
                        }

                        // The key gets ".children" appended so that a url's path, cut at its last
                        // '[', matches it directly.
                        expandedfolder.Add($"{key}.children", baseFolderName);
                    }
                    MitalixLogger.Log(LoggingLevel.Full, $"Chrome: Built expanded list {expandedfolder.Keys.Count}");
                    foreach (string key in expandedfolder.Keys)
                    {
                        MitalixLogger.Log(LoggingLevel.Full, $"Chrome:\t\t{key}");
                    }

                    foreach (string key in folderFound.Keys)
                    {
                        var folderData = folderFound[key];
                        if (folderData.ContainsKey("type") && folderData["type"] == "url")
                        {
                            // For the url key "bookmark_bar.children[1].children[3]", position is
                            // "3" and baseKey is "bookmark_bar.children[1].children", which is
                            // looked up in expandedfolder. The position is the index within the
                            // parent's children array, and that index counts folders as well as
                            // links.
                            int breakpoint = key.LastIndexOf('[');
                            string position = key.Substring(breakpoint).Trim('[').Trim(']');
                            string baseKey = key.Substring(0, breakpoint);
                            string baseFolderName = expandedfolder[baseKey];

                            // Both root folders' names are removed from the path: "Bookmarks
                            // bar\Work" becomes "\Work" and then "Work". This requires
                            // "bookmark_bar" and "other" folder roots to exist in the file,
                            // otherwise the indexer throws. Urls under any other root keep that
                            // root's name as their first folder segment and are treated as not on
                            // the bar.
                            returnValue.Add(new MitalixShortCutDetails()
                            {
                                FolderName = baseFolderName.Replace(expandedfolder["bookmark_bar.children"], "")
                                                           .Replace(expandedfolder["other.children"], "")
                                                           .TrimStart('\\'),
                                URL = folderData["url"],
                                ShortcutTitle = folderData["name"],
                                IsShortcutBar = key.ToLower().StartsWith("bookmark_bar"),
                                position = int.Parse(position)
                            });
                        }
                    }

                    MitalixLogger.Log(LoggingLevel.Full, $"Chrome: Built shortcut list {returnValue.Count}");
                    foreach (MitalixShortCutDetails shortcut in returnValue)
                    {
                        MitalixLogger.Log(LoggingLevel.Full, $"Chrome:\t\t {shortcut.ShortcutTitle} in folder {shortcut.FolderName}");
                    }
                }
            }

            MitalixLogger.Log(LoggingLevel.Simple,
                $"Chrome: Getting shortcut list with {returnValue.Count()} entries ... completed");
            return returnValue;
        }

        public BrowserName GetBrowserName()
        {
            return BrowserName.Chrome;
        }

        /// <summary>
        /// Overwrites the file from newList. Entries are split into bar and other trees, keyed by
        /// FolderName, where "" means directly in the root.
        /// </summary>
        protected void WriteBookmarkFile(List<MitalixShortCutDetails> newList)
        {
            MitalixLogger.Log(LoggingLevel.Simple, "Chrome: Writing bookmark file");
            Dictionary<string, List<MitalixShortCutDetails>> barFavouritesTree =
                new Dictionary<string, List<MitalixShortCutDetails>>();
            Dictionary<string, List<MitalixShortCutDetails>> otherFavouritesTree =
                new Dictionary<string, List<MitalixShortCutDetails>>();

            for (int loop = 0; loop < newList.Count(); loop++)
            {
                if (newList[loop].IsShortcutBar)
                {
                    if (!barFavouritesTree.ContainsKey(newList[loop].FolderName))
                    {
                        barFavouritesTree.Add(newList[loop].FolderName, new List<MitalixShortCutDetails>());
                    }

                    barFavouritesTree[newList[loop].FolderName].Add(newList[loop]);
                }
                else
                {
                    if (!otherFavouritesTree.ContainsKey(newList[loop].FolderName))
                    {
                        otherFavouritesTree.Add(newList[loop].FolderName, new List<MitalixShortCutDetails>());
                    }

                    otherFavouritesTree[newList[loop].FolderName].Add(newList[loop]);
                }
            }

            // Lists the folder path prefixes for each depth, in order of first appearance, and
            // that order becomes the write order. With "Work\Tools" and "Work\Docs", depth 0 holds
            // ["Work"] and depth 1 holds ["Work\Tools", "Work\Docs"]. Ancestor folders are
            // therefore created even when they hold no links of their own.
            Dictionary<int, List<string>> barFolderItems = new Dictionary<int, List<string>>();
            foreach (string folder in barFavouritesTree.Keys.Where(x => !string.IsNullOrEmpty(x)))
            {
                string[] items = folder.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                string newFolderName = "";
                for (int loop = 0; loop < items.Count(); loop++)
                {
                    newFolderName = $"{newFolderName}\\{items[loop]}".TrimStart('\\');
                    if (!barFolderItems.ContainsKey(loop))
                    {
                        barFolderItems.Add(loop, new List<string>());
                        barFolderItems[loop].Add(newFolderName);
                    }
                    else if (!barFolderItems[loop].Contains(newFolderName))
                    {
                        barFolderItems[loop].Add(newFolderName);
                    }
                }
            }

            // Builds the same per-depth folder lists as above, this time for entries not on the
            // bar.
            Dictionary<int, List<string>> otherFolderItems = new Dictionary<int, List<string>>();
            foreach (string folder in otherFavouritesTree.Keys.Where(x => !string.IsNullOrEmpty(x)))
            {
                string[] items = folder.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                string newFolderName = "";
                for (int loop = 0; loop < items.Count(); loop++)
                {
                    newFolderName = $"{newFolderName}\\{items[loop]}".TrimStart('\\');
                    if (!otherFolderItems.ContainsKey(loop))
                    {
                        otherFolderItems.Add(loop, new List<string>());
                        otherFolderItems[loop].Add(newFolderName);
                    }
                    else if (!otherFolderItems[loop].Contains(newFolderName))
                    {
                        otherFolderItems[loop].Add(newFolderName);
                    }
                }
            }

            // If the folder is missing and cannot be created, nothing is written and the method
            // returns after logging.
            if (!_mitalixFileSystem.DirectoryExists(_sourceFolder))
            {
                if (!_mitalixFileSystem.CreateDirectory(_sourceFolder))
                {
                    MitalixLogger.Log(LoggingLevel.Emergency, $"Chrome: Failed to create source folder {_sourceFolder}.");
                    return;
                }
            }

            var fileName = Path.Combine(_sourceFolder, "Bookmarks");

            // The second argument false makes the writer truncate any existing file instead of
            // appending to it.
            using (StreamWriter fileWriter = new StreamWriter(fileName, false, Encoding.UTF8))
            using (JsonTextWriter writer = new JsonTextWriter(fileWriter))
            {
                writer.Formatting = Formatting.Indented;
                writer.WriteStartObject();
                writer.WritePropertyName("roots");

                // root section
                writer.WriteStartObject();

                {
                    writer.WritePropertyName("bookmark_bar");
                    writer.WriteStartObject();
                    {
                        writer.WritePropertyName("children");
                        writer.WriteStartArray();
                        {
                            // Root-level links are written before the folders, and the same
                            // happens inside each folder. When the file is read back, each link's
                            // position is its index among these links, and the folders follow
                            // after them.
                            AddShortcuts(writer, "", true, barFavouritesTree);
                            // add folders and shortcuts
                            AddFoldersAndShortCuts(writer, 0, true, "", barFolderItems, barFavouritesTree);
                        }
                        writer.WriteEndArray();
                        writer.WritePropertyName("name");
                        writer.WriteValue("Bookmarks bar");
                        writer.WritePropertyName("type");
                        writer.WriteValue("folder");
                    }
                    writer.WriteEndObject();
                    writer.WritePropertyName("other");
                    writer.WriteStartObject();
                    {
                        writer.WritePropertyName("children");
                        writer.WriteStartArray();
                        {
                            AddShortcuts(writer, "", false, otherFavouritesTree);
                            // add folders and shortcuts
                            AddFoldersAndShortCuts(writer, 0, false, "", otherFolderItems, otherFavouritesTree);
                        }
                        writer.WriteEndArray();
                        writer.WritePropertyName("name");
                        writer.WriteValue("Other bookmarks");
                        writer.WritePropertyName("type");
                        writer.WriteValue("folder");
                    }
                    writer.WriteEndObject();
                    // The "synced" root is always written with no children. Entries not on the bar
                    // all go under "other".
                    writer.WritePropertyName("synced");
                    writer.WriteStartObject();
                    {
                        writer.WritePropertyName("children");
                        writer.WriteStartArray();
                        // This is empty as we just fill this file as required.
                        writer.WriteEndArray();
                        writer.WritePropertyName("name");
                        writer.WriteValue("Mobile bookmarks");
                        writer.WritePropertyName("type");
                        writer.WriteValue("folder");
                    }
                    writer.WriteEndObject();
                }

                writer.WriteEndObject();

                writer.WritePropertyName("version");
                writer.WriteValue(1);

                writer.WriteEndObject();
            }

            // After the new file is written, any existing "Bookmarks.bak" beside it is deleted.
            if (_mitalixFileSystem.FileExists(fileName + ".bak"))
            {
                _mitalixFileSystem.DeleteFile(fileName + ".bak");
            }
            MitalixLogger.Log(LoggingLevel.Simple, "Chrome: Writing bookmark file ... completed");
        }

        /// <summary>
        /// The outer loop runs at most once, because dictionary keys are unique and only the key
        /// equal to fullfolder matches. Menu items are never written, which agrees with
        /// SupportsMenuItems returning false.
        /// </summary>
        protected void AddShortcuts(JsonTextWriter writer, string fullfolder, bool barItemsOnly, Dictionary<string, List<MitalixShortCutDetails>> folderList)
        {
            MitalixLogger.Log(LoggingLevel.Full, $"Chrome: Add Shortcuts for folder {fullfolder}");
            foreach (string key in folderList.Keys.Where(i => i == fullfolder))
            {
                SortedDictionary<int, MitalixShortCutDetails> positionList = new SortedDictionary<int, MitalixShortCutDetails>();
                foreach (MitalixShortCutDetails shortCutDetails in folderList[key].Where(x => x.IsShortcutBar == barItemsOnly && !x.IsMenuItem))
                {
                    // Colliding positions are moved up to the next free slot, so positions 1,1,1
                    // become 1,2,3. The SortedDictionary then yields the links in ascending order.
                    int newPostion = shortCutDetails.position;
                    while (positionList.ContainsKey(newPostion)) newPostion++;
                    MitalixLogger.Log(LoggingLevel.Full, $"\tAdd Shortcut {shortCutDetails.position} {shortCutDetails.ShortcutTitle}");
                    positionList.Add(newPostion, shortCutDetails);
                }

                foreach (MitalixShortCutDetails shortcutDetails in positionList.Values)
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("name");
                    writer.WriteValue(shortcutDetails.ShortcutTitle);
                    writer.WritePropertyName("type");
                    writer.WriteValue("url");
                    writer.WritePropertyName("url");
                    writer.WriteValue(shortcutDetails.URL);
                    writer.WriteEndObject();
                }
            }
        }

        /// <summary>
        /// Writes the folders at depth folderCount that lie directly under parentFolder, and
        /// recurses with folderCount + 1 for each one. The recursion ends when no folders exist at
        /// that depth.
        /// </summary>
        protected void AddFoldersAndShortCuts(JsonTextWriter writer, int folderCount, bool barItemsOnly, string parentFolder, Dictionary<int, List<string>> folderParsed, Dictionary<string, List<MitalixShortCutDetails>> folderList)
        {
            if (folderParsed.ContainsKey(folderCount))
            {
                for (int loop = 0; loop < folderParsed[folderCount].Count(); loop++)
                {
                    string[] items = folderParsed[folderCount][loop].Split(new char[] { '\\' });
                    // A folder belongs under parentFolder only if parentFolder plus its own
                    // segment at this depth rebuilds its whole path. With parent "Work" at depth
                    // 1, "Work\Tools" matches, but "Home\Misc" gives "Work\Misc" and is skipped.
                    string newParentFolder = $"{parentFolder}\\{items[folderCount]}".TrimStart('\\');
                    if (newParentFolder != folderParsed[folderCount][loop])
                    {
                        continue;   // a folder of this depth under another parent
                    }

                    writer.WriteStartObject();
                    writer.WritePropertyName("children");
                    writer.WriteStartArray();
                    {
                        AddShortcuts(writer, newParentFolder, barItemsOnly, folderList);
                        // go to the next folder
                        AddFoldersAndShortCuts(writer, folderCount + 1, barItemsOnly, newParentFolder, folderParsed, folderList);
                    }
                    writer.WriteEndArray();
                    writer.WritePropertyName("name");
                    // The folder's name in the file is only the last segment of its path.
                    writer.WriteValue(items[folderCount]);
                    writer.WritePropertyName("type");
                    writer.WriteValue("folder");
                    writer.WriteEndObject();
                }
            }
        }

        /// <summary>
        /// Stores the result of baseline.Copy(), which GetbaseLine returns later.
        /// </summary>
        public void SetbaseLine(MitalixShortCutManager baseline)
        {
            _localCopy = baseline.Copy();
        }

        public MitalixShortCutManager GetbaseLine()
        {
            return _localCopy;
        }

        /// <summary>
        /// Needs no setup, so this is empty.
        /// </summary>
        public void InitialiseBrowser()
        {
        }

        public bool SupportsMenuItems()
        {
            return false;
        }
    }
}
