using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VelneNia.Data;
using VelneNia.Interfaces;
using VelneNia.OrderedData;
using LorlaTro;
using LorlaTro.Interfaces;
using LorlaTro.RegistrySystem;
using SolleNor;
using Microsoft.Win32;

namespace VelneNia.BrowserManagers
{
    public class MitalixIESyncBrowser : IMitalixBrowser
    {
        private string _sourceFolder = string.Empty;
        private string _linkSourceFolder = string.Empty;
        private string _registryLocation = string.Empty;

        private IMitalixFileSystem _mitalixFileSystem = null;

        private IMitalixRegistrySystem _mitalixRegistrySystem = null;

        private MitalixShortCutManager _localCopy = null;

        public MitalixIESyncBrowser(IIEConfiguration ieConfig, IMitalixFileSystem mitalixFileSystem, IMitalixRegistrySystem mitalixRegistrySystem)
        {
            _sourceFolder = ieConfig.GetLocation();
            _linkSourceFolder = ieConfig.GetLinkLocation();
            _registryLocation = ieConfig.GetRegistryLocation();
            _mitalixFileSystem = mitalixFileSystem;
            _mitalixRegistrySystem = mitalixRegistrySystem;
        }

        public void AddEntry(List<MitalixShortCutDetails> fullList, MitalixShortCutDetails shortcutDetails)
        {
            string targetRootFolder = Path.Combine(_linkSourceFolder, shortcutDetails.FolderName);
            string targetRegKeyName = string.Format("{0}\\links{1}", _registryLocation, targetRootFolder.Substring(_linkSourceFolder.Length));

            if (!shortcutDetails.IsShortcutBar)
            {
                targetRootFolder = Path.Combine(_sourceFolder, shortcutDetails.FolderName);
                targetRegKeyName = string.Format("{0}{1}", _registryLocation, targetRootFolder.Substring(_sourceFolder.Length));
            }

            List<MitalixShortCutDetails> list = fullList.Where(x => x.FolderName == shortcutDetails.FolderName && x.IsMenuItem == shortcutDetails.IsMenuItem && x.IsShortcutBar == shortcutDetails.IsShortcutBar).OrderBy(x => x.position).ToList();

            WriteShortCutFile(shortcutDetails);

            WritePositionList(targetRootFolder, targetRegKeyName, list);
        }

        public void RemoveEntry(List<MitalixShortCutDetails> fullList, MitalixShortCutDetails shortcutDetails)
        {
            DeleteShortCutFile(shortcutDetails);
        }

        public List<MitalixShortCutDetails> GetShortcutDetails()
        {
            List<MitalixShortCutDetails> collector = new List<MitalixShortCutDetails>();
            ProcessFavoritesFolder(_sourceFolder, collector);
            return collector;
        }

        public BrowserName GetBrowserName()
        {
            return BrowserName.IE;
        }

        protected void ProcessFavoritesFolder(string folderName, List<MitalixShortCutDetails> shortcutCollector)
        {
            if (_mitalixFileSystem.DirectoryExists(folderName))
            {
                Dictionary<string, int> positionList = GetPositionList(folderName);

                MitalixLogger.Log(LoggingLevel.INFO, string.Format("IE: Found Position list for {0}, {1}", folderName, positionList.Count()));
                foreach (var item in positionList)
                {
                    MitalixLogger.Log(LoggingLevel.INFO, string.Format("\t\t{0}, {1}", item.Key, item.Value));
                }

                string[] files = System.IO.Directory.GetFiles(folderName);
                foreach (string file in files)
                {
                    FileInfo fileInfo = new FileInfo(file);
                    if (fileInfo.Name.ToLower() != "desktop.ini")
                    {
                        MitalixShortCutDetails item = ReadShortCutFile(fileInfo.DirectoryName, fileInfo.Name);

                        if (positionList.ContainsKey(item.ShortcutTitle))
                        {
                            item.position = positionList[item.ShortcutTitle];
                        }
                        shortcutCollector.Add(item);
                    }
                }

                string[] directories = System.IO.Directory.GetDirectories(folderName);
                foreach (string directory in directories)
                {
                    ProcessFavoritesFolder(directory, shortcutCollector);
                }
            }
        }
        protected Dictionary<string, int> GetPositionList(string directoryName)
        {
            var list = new Dictionary<string, int>();
            var regkeyName = string.Format("{0}{1}", _registryLocation, directoryName.Substring(_sourceFolder.Length));

            var key = _mitalixRegistrySystem.GetRegistryKeyValue(MitalixRegistrySystem.RegistryHive.CurrentUser, regkeyName, "Order");
            if (key != null)
            {
                var bytes = (byte[])key;
                if (bytes.Length > 0)
                {
                    list = GetPositionListEntries(bytes);
                }
            }
            return list;
        }

        protected Dictionary<string, int> GetPositionListEntries(byte[] orderBytes)
        {
            Dictionary<string, int> newCollector = new Dictionary<string, int>();
            try
            {
                if (orderBytes.Length > 26)
                {
                    int totalItemsLength = BitConverter.ToInt32(orderBytes, 8);
                    int itemsCount = BitConverter.ToInt32(orderBytes, 16);

                    System.Text.Encoding unicode = System.Text.Encoding.Unicode;

                    int itemPosition = 20;
                    MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("==== Processing IE order {0} = {1}", totalItemsLength, orderBytes.Length));
                    if (orderBytes.Length == totalItemsLength + 8)
                    {
                        for (int i = 0; i < itemsCount; i++)
                        {

                            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Processsing entry {0}", i));
                            bool good = false;
                            if (itemPosition + 8 < orderBytes.Length)
                            {
                                int entryLength = BitConverter.ToInt32(orderBytes, itemPosition);
                                int entryPosition = BitConverter.ToInt32(orderBytes, itemPosition + 4);
                                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("\t\tEntry Header: Entry length: {0}, Entry position: {1}", entryLength, entryPosition));
                                if (entryLength + itemPosition <= orderBytes.Length)
                                {
                                    short entryRecordLength = BitConverter.ToInt16(orderBytes, itemPosition + 8);
                                    MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("\t\tEntry Outer: External Record length: {0}, Entry Length: {1}", entryRecordLength, entryLength - 14));
                                    if (entryRecordLength + 14 == entryLength)
                                    {
                                        string entryText = string.Empty;
                                        int internalEntryRecordPosition = itemPosition + entryRecordLength + 8 - 2;
                                        short internalEntryRecordOffset = BitConverter.ToInt16(orderBytes, internalEntryRecordPosition);
                                        short internalEntryRecordLength = BitConverter.ToInt16(orderBytes, itemPosition + internalEntryRecordOffset + 8);
                                        MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("\t\tEntry Inner: Internal Record length Position: {0} Internal Record Offset: {1}, Internal Record Length: {2}, External Record length: {3}", internalEntryRecordPosition, internalEntryRecordOffset, internalEntryRecordLength, entryRecordLength));

                                        if (itemPosition + 8 + internalEntryRecordOffset + internalEntryRecordLength < orderBytes.Length)
                                        {
                                            MitalixLogger.Log(LoggingLevel.DEBUG, "\t\tChecking signature good");
                                            if (orderBytes[itemPosition + 8 + internalEntryRecordOffset + 4] == 0x04 && orderBytes[itemPosition + 8 + internalEntryRecordOffset + 5] == 0x00 && orderBytes[itemPosition + 8 + internalEntryRecordOffset + 6] == 0xEF && orderBytes[itemPosition + 8 + internalEntryRecordOffset + 7] == 0xBE)
                                            {
                                                int textOffset = BitConverter.ToInt16(orderBytes, itemPosition + 8 + internalEntryRecordOffset + 16);
                                                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("\t\tText offset: {0}", textOffset));
                                                if (textOffset < internalEntryRecordLength)
                                                {
                                                    entryText = unicode.GetString(orderBytes, itemPosition + 8 + internalEntryRecordOffset + textOffset, internalEntryRecordLength - textOffset);
                                                    MitalixLogger.Log(LoggingLevel.INFO, string.Format("\t\tInitial Text: '{0}' {1}", entryText, entryText.Length));

                                                    int tempPos = entryText.IndexOf('\0');
                                                    if (tempPos > 0)
                                                    {
                                                        entryText = entryText.Substring(0, tempPos);
                                                    }

                                                    if (entryText.ToLower().EndsWith(".url"))
                                                    {
                                                        entryText = entryText.Substring(0, entryText.Length - 4);
                                                    }

                                                    MitalixLogger.Log(LoggingLevel.INFO, string.Format("\t\tFinal Text: '{0}' {1}", entryText, entryText.Length));

                                                    if (!newCollector.ContainsKey(entryText))
                                                    {
                                                        newCollector.Add(entryText, entryPosition);
                                                    }

                                                    itemPosition = itemPosition + entryLength;

                                                    good = true;
                                                }
                                            }
                                        }
                                    }

                                }
                            }

                            if (!good)
                            {
                                MitalixLogger.Log(LoggingLevel.WARNING, "IE: FAILED to parse the IE registry key for the order. This can be due to the key being inccorect, so don't assume there is a code issue.");
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.CRITICAL, ex, "IE: failed read order entries");
            }
            return newCollector;
        }

        protected void WritePositionList(string directoryName, string regKeyName, List<MitalixShortCutDetails> fullList)
        {
            using (RegistryKey savekey = Registry.CurrentUser.CreateSubKey(regKeyName))
            {
                if (savekey != null)
                {
                    List<byte> itemsBytes = GeneratePositionListEntries(fullList);
                    List<byte> registryBytes = new List<byte>();
                    registryBytes.AddRange(BitConverter.GetBytes(8));
                    registryBytes.AddRange(BitConverter.GetBytes(2));
                    registryBytes.AddRange(BitConverter.GetBytes(itemsBytes.Count() + 12));
                    registryBytes.AddRange(BitConverter.GetBytes(1));
                    registryBytes.AddRange(BitConverter.GetBytes(fullList.Count()));
                    registryBytes.AddRange(itemsBytes);
                    savekey.SetValue("Order", registryBytes.ToArray());
                }
                else
                {
                    MitalixLogger.Log(LoggingLevel.CRITICAL, string.Format("IE: failed to open registry for {0}", regKeyName));
                }
            }
        }

        protected List<byte> GeneratePositionListEntries(List<MitalixShortCutDetails> fullList)
        {
            List<byte> listBytes = new List<byte>();

            System.Text.Encoding utf8 = System.Text.Encoding.UTF8;
            System.Text.Encoding unicode = System.Text.Encoding.Unicode;
            ushort PADDING_COUNT = 10;

            foreach (MitalixShortCutDetails entry in fullList)
            {
                List<byte> secondEntry = new List<byte>();
                List<byte> firstEntry = new List<byte>();

                firstEntry.AddRange(BitConverter.GetBytes((ushort)50));
                for (ushort i = 0; i < PADDING_COUNT; i++)
                {
                    firstEntry.Add(0x00);
                }

                firstEntry.AddRange(utf8.GetBytes(entry.ShortcutTitle));
                firstEntry.AddRange(utf8.GetBytes(".url"));
                firstEntry.AddRange(new byte[] { 0 });
                if (utf8.GetBytes(entry.ShortcutTitle).Length % 2 == 0)
                {
                    firstEntry.AddRange(new byte[] { 0 }); ;
                }

                secondEntry.AddRange(BitConverter.GetBytes((ushort)0));
                secondEntry.AddRange(new byte[] { 0x04, 0x00, 0xEF, 0xBE }); //signature
                secondEntry.AddRange(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 }); //unknown
                secondEntry.AddRange(new byte[] { 0x2a, 0 }); //unknown
                secondEntry.AddRange(new byte[10]);
                secondEntry.AddRange(new byte[10]);
                secondEntry.AddRange(new byte[] { 0, 0, 0, 0 }); //unknown
                secondEntry.AddRange(unicode.GetBytes(entry.ShortcutTitle));
                secondEntry.AddRange(unicode.GetBytes(".url"));
                secondEntry.AddRange(new byte[] { 0 });
                secondEntry.AddRange(new byte[] { 0 });

                listBytes.AddRange(BitConverter.GetBytes(10 + firstEntry.Count() + 2 + secondEntry.Count() + 2 + 6));
                listBytes.AddRange(BitConverter.GetBytes(entry.position));
                listBytes.AddRange(BitConverter.GetBytes((ushort)(2 + firstEntry.Count() + 2 + secondEntry.Count() + 2)));
                listBytes.AddRange(firstEntry);
                listBytes.AddRange(BitConverter.GetBytes((ushort)(secondEntry.Count() + 2)));
                listBytes.AddRange(secondEntry);
                listBytes.AddRange(BitConverter.GetBytes((ushort)(firstEntry.Count() + 2)));
                listBytes.AddRange(new byte[6]);
            }
            return listBytes;
        }

        protected MitalixShortCutDetails ReadShortCutFile(string folderName, string filename)
        {
            MitalixShortCutDetails newDetail = new MitalixShortCutDetails();

            MitalixINIFile iniFile = new MitalixINIFile(new MitalixFileSystem(new System.IO.Abstractions.FileSystem()));
            iniFile.ReadFile(folderName, filename);

            newDetail.ShortcutTitle = filename.Replace(".url", "");
            newDetail.FolderName = folderName.Replace(_sourceFolder, "").TrimStart(new char[] { '\\' });
            newDetail.URL = iniFile.GetValue("InternetShortcut", "URL");
            newDetail.IsShortcutBar = folderName.StartsWith(_linkSourceFolder, StringComparison.OrdinalIgnoreCase);

            if (newDetail.IsShortcutBar)
            {
                newDetail.FolderName = newDetail.FolderName.Replace("links", "").Replace("Links", "").Replace("\\\\", "\\").TrimStart(new char[] { '\\' });
            }

            MitalixLogger.Log(LoggingLevel.INFO, string.Format("IE: Found item at {0}, {1}.url, {2}", newDetail.FolderName, newDetail.ShortcutTitle, newDetail.IsShortcutBar));

            return newDetail;
        }

        protected MitalixShortCutDetails WriteShortCutFile(MitalixShortCutDetails shortcutItem)
        {
            MitalixShortCutDetails newDetail = new MitalixShortCutDetails();
            MitalixINIFile iniFile = new MitalixINIFile(new MitalixFileSystem(new System.IO.Abstractions.FileSystem()));
            iniFile.SetValue("{000214A0-0000-0000-C000-000000000046}", "Prop3", "19,11");
            iniFile.SetValue("InternetShortcut", "URL", shortcutItem.URL);

            MitalixLogger.Log(LoggingLevel.INFO, string.Format("IE: Adding item at {0}, {1}.url at position {2}", shortcutItem.FolderName, shortcutItem.ShortcutTitle, shortcutItem.position));

            if (shortcutItem.IsShortcutBar)
            {
                iniFile.WriteFile(Path.Combine(_linkSourceFolder, shortcutItem.FolderName), string.Format("{0}.url", shortcutItem.ShortcutTitle));
            }
            else
            {
                iniFile.WriteFile(Path.Combine(_sourceFolder, shortcutItem.FolderName), string.Format("{0}.url", shortcutItem.ShortcutTitle));
            }

            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("IE: Adding item at {0}, {1}.url ...completed", shortcutItem.FolderName, shortcutItem.ShortcutTitle));

            return newDetail;
        }

        protected bool DeleteShortCutFile(MitalixShortCutDetails shortcutItem)
        {
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("IE: Deleting item at '{0}' folder, {1}.url", shortcutItem.FolderName, shortcutItem.ShortcutTitle));
            bool isDeleted = false;

            string currentFolder = System.IO.Path.Combine(shortcutItem.IsShortcutBar ? _linkSourceFolder : _sourceFolder, shortcutItem.FolderName);

            if (_mitalixFileSystem.DirectoryExists(currentFolder))
            {
                var url = Path.Combine(currentFolder, string.Format("{0}.url", shortcutItem.ShortcutTitle));
                isDeleted = _mitalixFileSystem.DeleteFile(url);

                if (!string.IsNullOrEmpty(shortcutItem.FolderName))
                {
                    MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("IE: Deleting folder at '{0}' containes files {1} and folders {2}.", shortcutItem.FolderName, Directory.EnumerateFiles(currentFolder).Any(), Directory.EnumerateDirectories(currentFolder).Any()));
                    if (!Directory.EnumerateFiles(currentFolder).Any() && !Directory.EnumerateDirectories(currentFolder).Any())
                    {
                        _mitalixFileSystem.DeleteDirectory(currentFolder, false);
                    }
                }
            }

            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("IE: Deleting item at '{0}' folder, {1}.url...completed", shortcutItem.FolderName, shortcutItem.ShortcutTitle));
            return isDeleted;
        }

        public void SetbaseLine(MitalixShortCutManager baseline)
        {
            _localCopy = baseline;
        }

        public MitalixShortCutManager GetbaseLine()
        {
            return _localCopy;
        }

        public void InitialiseBrowser()
        {
        }


        public bool SupportsMenuItems()
        {
            return false;
        }

        private IMitalixOrderedDataItem _baseline = null;

        public bool ReadonlyMode { get; set; }

        public IMitalixOrderedDataItem GetFolderBaseLine()
        {
            return _baseline;
        }

        public void SetFolderBaseLine(IMitalixOrderedDataItem baseline)
        {
            _baseline = baseline;
        }

        /// <summary>
        /// The favourites as the master list holds them: the links folder is the bar, the rest "other".
        /// </summary>
        public IMitalixOrderedDataItem GetShortcutDetailsIncFolders()
        {
            var favourites = new MitalixShortCutManager();
            foreach (MitalixShortCutDetails item in GetShortcutDetails())
            {
                favourites.AddShortCut(item.IsShortcutBar ? SHORTCUT_TYPE.Bar : SHORTCUT_TYPE.Other, item.FolderName, item.position, item.ShortcutTitle, item.URL);
            }

            favourites.UpdatesComplete();
            return favourites.Copy();
        }

        /// <summary>
        /// Internet Explorer is synced entry by entry, not as one file.
        /// </summary>
        public bool UseCompleteFile(IMitalixOrderedDataItem completeFileList)
        {
            return false;
        }

        public bool AddEntry(SHORTCUT_TYPE shortcutType, string folder, IMitalixOrderedDataItem newItem)
        {
            MitalixShortCutDetails details = ToDetails(shortcutType, folder, newItem.dataTitle(), newItem.dataURL(), newItem.dataPosition());
            if (newItem.Isfolder())
            {
                // the folder and the favourites it holds (those for this browser)
                bool added = _mitalixFileSystem.CreateDirectory(Path.Combine(FolderOf(details), newItem.dataTitle()));
                string childFolder = string.IsNullOrEmpty(details.FolderName) ? newItem.dataTitle() : details.FolderName + "\\" + newItem.dataTitle();
                foreach (IMitalixOrderedDataItem child in newItem.GetContainerItems().Where(x => string.IsNullOrEmpty(x.BrowserSpecificFavourite) || x.BrowserSpecificFavourite.Equals(GetBrowserName().ToString(), StringComparison.CurrentCultureIgnoreCase)))
                {
                    added &= AddEntry(shortcutType, childFolder, child);
                }

                return added;
            }

            List<MitalixShortCutDetails> folderList = GetFolderEntries(details);
            folderList.RemoveAll(x => x.ShortcutTitle == details.ShortcutTitle);
            folderList.Where(x => x.position >= details.position).ToList().ForEach(x => x.position++);
            folderList.Add(details);
            AddEntry(folderList, details);
            return true;
        }

        public bool RemoveEntry(SHORTCUT_TYPE shortcutType, string folder, string title, string url)
        {
            return DeleteShortCutFile(ToDetails(shortcutType, folder, title, url, 0));
        }

        public bool UpdateEntryPosition(SHORTCUT_TYPE shortcutType, string folder, string title, string url, int position)
        {
            MitalixShortCutDetails details = ToDetails(shortcutType, folder, title, url, position);
            List<MitalixShortCutDetails> folderList = GetFolderEntries(details);
            MitalixShortCutDetails entry = folderList.FirstOrDefault(x => x.ShortcutTitle == title);
            if (entry == null)
            {
                return false;
            }

            entry.position = position;
            string targetRootFolder = FolderOf(details);
            string targetRegKeyName = details.IsShortcutBar
                ? string.Format("{0}\\links{1}", _registryLocation, targetRootFolder.Substring(_linkSourceFolder.Length))
                : string.Format("{0}{1}", _registryLocation, targetRootFolder.Substring(_sourceFolder.Length));
            WritePositionList(targetRootFolder, targetRegKeyName, folderList.OrderBy(x => x.position).ToList());
            return true;
        }

        public void StartTransaction()
        {
        }

        public void StopTransaction(bool commit)
        {
        }

        /// <summary>
        /// The entries of the details' folder, their folder names in the master list's form.
        /// </summary>
        private List<MitalixShortCutDetails> GetFolderEntries(MitalixShortCutDetails details)
        {
            List<MitalixShortCutDetails> entries = GetShortcutDetails();
            entries.ForEach(x => x.FolderName = MitalixShortCutManager.CreateCleanFolderDetails(x.FolderName).Trim('\\'));
            return entries.Where(x => x.FolderName == details.FolderName && x.IsShortcutBar == details.IsShortcutBar).ToList();
        }

        private static MitalixShortCutDetails ToDetails(SHORTCUT_TYPE shortcutType, string folder, string title, string url, int position)
        {
            return new MitalixShortCutDetails { FolderName = (folder ?? string.Empty).Trim('\\'), ShortcutTitle = title, URL = url, IsShortcutBar = shortcutType == SHORTCUT_TYPE.Bar, position = position };
        }

        private string FolderOf(MitalixShortCutDetails details)
        {
            return Path.Combine(details.IsShortcutBar ? _linkSourceFolder : _sourceFolder, details.FolderName);
        }
    }
}
