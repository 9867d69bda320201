using LorlaTro;
using LorlaTro.JSONHelper;
using SolleNor;
using VelneNia;
using VelneNia.Interfaces;
using VelneNia.OrderedData;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Text;

namespace VelneNia.Data
{
	/// <summary>
	/// Shortcut Management
	/// </summary>
	public partial class MitalixShortCutManager
	{
		#region Static members
		/// <summary>
		/// The default name of the bar shortcuts
		/// </summary>
		public static readonly string BAR_SHORTCUT = "Bookmarks bar";
		/// <summary>
		/// The name of the folder in bar shortcuts which contains the menu favourites
		/// </summary>
		public static readonly string BAR_MENU = "Menu bookmarks"; 
		/// <summary>
		/// The name of the folder in the bar shortcuts which contains the other folder
		/// </summary>
		public static readonly string BAR_OTHER = "Other bookmarks";

		//A hack that is needed when a folder name is converted to UTF-8 based strings and not ASCII
		// the resulting UTF-8 string seems to have an extra undefined character on the end. Strip that
		// character out if it is found.
		private static string UTF8_UNDEFINECHAR = Encoding.UTF8.GetString(Encoding.Default.GetBytes("£"));
		#endregion
		#region Members

		/// <summary>
		/// IE Loaded State
		/// </summary>
		protected bool IsIELoaded { get; set; }
		/// <summary>
		/// Edge loaded state
		/// </summary>
		protected bool IsEdgeLoaded { get; set; }
		/// <summary>
		/// Chrome Loaded state
		/// </summary>
		protected bool IsChromeLoaded { get; set; }
		/// <summary>
		/// Firefox loaded state
		/// </summary>
		protected bool IsFirefoxLoaded { get; set; }
		public List<string> GlobalFavouritesList { get; private set; } = new List<string>();

		/// <summary>
		/// See <see cref="Constants.XML_FAVOURITES"/>, <see cref="Constants.XML_BAR"/>, <see cref="Constants.XML_MENU"/>, <see cref="Constants.XML_OTHER"/>
		///
		/// Contatins:
		///     <list type="bullet">
		///         <item>
		///             <term><see cref="Constants.XML_BAR"/></term>
		///             <description>
		///                 <c>Bar</c> shortcuts only (optionally). The content of <see cref="Constants.XML_BAR"/> is simply
		///                 the content of <see cref="Constants.XML_FAVOURITES"/>, required to preserve the XML shortcut format.
		///             </description>
		///         </item>
		///         <item>
		///             <term><see cref="Constants.XML_MENU"/></term>
		///             <description><c>Menu</c> shortcuts only (optionally)</description>
		///         </item>
		///         <item>
		///             <term><see cref="Constants.XML_OTHER"/></term>
		///             <description><c>Other</c> shortcuts only (optionally)</description>
		///         </item>
		///     </list>
		/// </summary>
		private MitalixOrderedData _mitalixOrderedData = new MitalixOrderedData();
		#endregion
		/// <summary>
		/// Constructor
		/// </summary>
		public MitalixShortCutManager()
		{
			Clear();
		}
		/// <summary>
		/// Return the list of shortcuts via bar type
		/// </summary>
		/// <param name="type">Shortcut type</param>
		/// <returns></returns>
		protected IMitalixOrderedDataItem GetList(SHORTCUT_TYPE type)
		{
			IMitalixOrderedDataItem retValue = null;
			switch (type)
			{
				case SHORTCUT_TYPE.Bar: retValue = _mitalixOrderedData.FindFolderEntry(BAR_SHORTCUT); break;
				case SHORTCUT_TYPE.Menu: retValue = _mitalixOrderedData.FindFolderEntry(BAR_MENU); break;
				case SHORTCUT_TYPE.Other: retValue = _mitalixOrderedData.FindFolderEntry(BAR_OTHER); break;
			}
			return retValue;
		}
		/// <summary>
		/// Clean the data/time of UTF-16 oddness
		/// </summary>
		/// <param name="cleanItem"></param>
		/// <returns></returns>
		protected static string CreateCleanTitleDetails(string cleanItem)
		{
			//Hack to fix the 'URL' and 'title' being stored as the file system encoding and not UTF-16 some fixes up the strings.:(
			var value = Encoding.UTF8.GetString(Encoding.Default.GetBytes(cleanItem));
			value = value.Replace(UTF8_UNDEFINECHAR, "");
			value = value.Replace(@"\", @"");
			value = value.Replace(@"/", @"");
			value = value.Replace(@":", @"");
			value = value.Replace(@"*", @"");
			value = value.Replace(@"?", @"");
			value = value.Replace("\"", @"");
			value = value.Replace(@"<", @"");
			value = value.Replace(@">", @"");
			value = value.Replace(@"|", @"");
			return value;
		}

		/// <summary>
		/// Clean the folders of UTF-16 oddness
		/// </summary>
		/// <param name="cleanItem"></param>
		/// <returns></returns>
		public static string CreateCleanFolderDetails(string cleanItem)
		{
			var value = Encoding.UTF8.GetString(Encoding.Default.GetBytes(cleanItem));
			value = value.Replace(UTF8_UNDEFINECHAR, "");
			value = value.Replace(@"/", @"");
			value = value.Replace(@":", @"");
			value = value.Replace(@"*", @"");
			value = value.Replace(@"?", @"");
			value = value.Replace("\"", @"");
			value = value.Replace(@"<", @"");
			value = value.Replace(@">", @"");
			value = value.Replace(@"|", @"");
			return value;
		}
		/// <summary>
		/// Get the folder <paramref name="folder"/> in the specified <see cref="SHORTCUT_TYPE"/>
		/// </summary>
		/// <param name="bar">The desired <see cref="SHORTCUT_TYPE"/></param>
		/// <returns>A list of shortcuts in the specified <see cref="SHORTCUT_TYPE"/></returns>
		public IMitalixOrderedDataItem GetShortCutListWithFolder(SHORTCUT_TYPE bar, string folder)
		{
			return GetList(bar)?.FindFolderEntry(folder);
		}

		/// <summary>
		/// Checks a folder for a duplicate shortcut - of the same title and url
		/// </summary>
		/// <param name="title"></param>
		/// <param name="url"></param>
		/// <param name="currentFolderList"></param>
		/// <returns>True if it already exists in the folder</returns>
		protected bool IsDuplicate(string title, string url, IMitalixOrderedDataItem currentFolderList)
		{
			bool retValue = false;
			MitalixLogger.Log(LoggingLevel.DEBUG,$"Master: Duplicate check. '{title}','{url}'");
			if (currentFolderList != null)
			{
				MitalixLogger.Log(LoggingLevel.DEBUG, $"Master: \tFolder entries Count '{currentFolderList?.GetContainerItems().Count ??0}'");
				foreach (var item in currentFolderList?.GetContainerItems())
				{
					MitalixLogger.Log(LoggingLevel.DEBUG, $"Master: \t\t. '{item.dataURL()}','{item.dataTitle()}'");
					if ( item.dataURL().Equals(url, StringComparison.CurrentCultureIgnoreCase) && item.dataTitle().Equals(title, StringComparison.CurrentCultureIgnoreCase))
					{
						retValue = true;
						break;
					}
				}
			}
			MitalixLogger.Log(LoggingLevel.DEBUG, $"Master: Duplicate check...complete {retValue}");
			return retValue;
		}

		/// <summary>
		/// Add a shortcut to the specified <see cref="SHORTCUT_TYPE"/>
		/// </summary>
		/// <param name="type">The type of shortcut. Can be <see cref="SHORTCUT_TYPE.Bar"/>, <see cref="SHORTCUT_TYPE.Menu"/>, <see cref="SHORTCUT_TYPE.Other"/></param>
		/// <param name="folder">The folder path (<see cref="string"/>) to insert (copy or move) the shortcut into. Use '\' to deliminate sub folders.
		///
		/// [If the destination folder does not exist, it is created first.]</param>
		/// <param name="position">The value for the 'position' of the shortcut in the source <see cref="SHORTCUT_TYPE"/></param>
		/// <param name="title">The <paramref name="title"/> of the favourite before adding it to <paramref name="folder"/></param>
		/// <param name="url">The <paramref name="url"/> of the favourite before adding it to <paramref name="folder"/></param>
		/// <param name="checkduplicate">Defaults to false. True means check that the item to be added does not already exist in the folder identified.</param>
		/// <param name="browserSpecificURL"></param>
		/// <returns>True if the shortcut added successfully (or already exists when <paramref name="checkduplicate"/> is set), false if the shortcut cannot be added to the specified folder (<paramref name="folder"/>)</returns>
		public bool AddShortCut(SHORTCUT_TYPE type, string folder, int position, string title, string url, bool checkduplicate = false, string browserSpecificURL = "")
		{
			MitalixLogger.Log(LoggingLevel.INFO,$"ShortcutMgr: Adding {type}, {folder}, {position}, '{title}', {url}");
			var specifiedDetails = CreateCleanTitleDetails(title);
			var specifiedFolder = CreateCleanFolderDetails(folder);
			MitalixLogger.Log(LoggingLevel.INFO,$"ShortcutMgr: Adding cleaned {type}, {specifiedFolder}, {position}, '{specifiedDetails}', {url}");
			var listType = GetList(type);
			var currentFolderList = listType.FindFolderEntry(specifiedFolder);
			if (currentFolderList == null)
			{
				currentFolderList = listType.AddFolderEntry(specifiedFolder);
			}
			if (currentFolderList == null)
			{
				MitalixLogger.Log(LoggingLevel.WARNING, $"ShortcutMgr: Failed to add {type}, {specifiedFolder}, {position}, '{specifiedDetails}', {url}. Parent folder does not exist.");
				return false;
			}
			if (checkduplicate && IsDuplicate(specifiedDetails, url, currentFolderList))
			{
				MitalixLogger.Log(LoggingLevel.INFO, $"ShortcutMgr: Duplicate entry {type}, {specifiedFolder}, {position}, '{specifiedDetails}', {url}. not added.");
				return true;
			}
			currentFolderList.UseContainerEntry(true);
			currentFolderList.AddChildItem(new MitalixOrderedData(specifiedDetails, url, position, browserSpecificURL), position);
			GlobalFavouritesList.Add(url);
			currentFolderList.UseContainerEntry(false);
			return true;
		}

		/// <summary>
		/// Updates a <see cref="Constants.XML_SHORTCUT">favourite</see> in the specified <see cref="SHORTCUT_TYPE">shortcut type</see> 
		/// based on the original <paramref name="type"/>, <paramref name="folder"/>, <paramref name="title"/> and <paramref name="url"/>.
		/// The <paramref name="title"/> and <paramref name="url"/> are not actually changed, however the <paramref name="position"/> will be set to
		/// that passed in.
		/// </summary>
		/// <param name="type">The type of shortcut to add e.g. Bar, Menu or Other</param>
		/// <param name="folder">The folder in which the link resides</param>
		/// <param name="position">The new position</param>
		/// <param name="title">The title of the link</param>
		/// <param name="url">The url of the link</param>
		/// <returns></returns>
		public bool UpdateShortCut(SHORTCUT_TYPE type, string folder, int position, string title, string url)
		{
			bool retValue = false;
			MitalixLogger.Log(LoggingLevel.INFO,$"ShortcutMgr: Updating {type}, {folder}, {position}, '{title}', {url}");
			title = CreateCleanTitleDetails(title);
			folder = CreateCleanFolderDetails(folder);

			MitalixLogger.Log(LoggingLevel.INFO,$"ShortcutMgr: Updating cleaned {type}, {folder}, {position}, '{title}', {url}");
			var allShortcutSets = GetList(type);
			var currentFolderList = allShortcutSets.FindFolderEntry(folder);
			if (currentFolderList == null)
			{
				currentFolderList = allShortcutSets.AddFolderEntry(folder);
			}
			if (currentFolderList != null)
			{
				var dataSet = currentFolderList.FindChildEntry(title, url);
				if (dataSet != null)
				{
					if (position != dataSet.dataPosition())
					{
						dataSet.SetDataPosition(position);
						currentFolderList.UseContainerEntry(true);
						currentFolderList.RemoveChildItem(title, url);
						currentFolderList.AddChildItem(dataSet, position);
						currentFolderList.UseContainerEntry(false);
					}
					retValue = true;
				}
			}
			MitalixLogger.Log(LoggingLevel.INFO,$"ShortcutMgr: Updating {type}, {folder}, {position}, {title}, {url}: Result: {retValue.ToString()}");
			return retValue;
		}
		/// <summary>
		/// Test for existence of shortcut
		/// </summary>
		/// <param name="type"></param>
		/// <param name="folder"></param>
		/// <param name="title"></param>
		/// <param name="url"></param>
		/// <returns></returns>
		public bool DoesShortCutExist(SHORTCUT_TYPE type, string folder, string title, string url)
		{
			var returnValue = false;
			MitalixLogger.Log(LoggingLevel.INFO, $"ShortcutMgr: Finding {type}, {folder}, '{title}', {url}");
			title = CreateCleanTitleDetails(title);
			folder = CreateCleanFolderDetails(folder);

			MitalixLogger.Log(LoggingLevel.INFO, $"ShortcutMgr: Finding cleaned {type}, {folder}, '{title}', {url}");
			var typeList = GetList(type);
			var folderList = typeList.FindFolderEntry(folder);
			if (folderList != null)
			{
				var childItem = folderList.FindChildEntry(title, url);
				returnValue = childItem != null;
			}
			return returnValue;
		}

		/// <summary>
		/// Remove a shortcut from the specified <see cref="SHORTCUT_TYPE"/>
		/// </summary>
		/// <param name="type">The type of shortcut to remove e.g. Bar, Menu or Other</param>
		/// <param name="folder">The folder in which the link resides</param>
		/// <param name="position">The position of the link. (actually ignored)</param>
		/// <param name="title">The title of the link</param>
		/// <param name="url">The url of the link</param>
		/// <returns>True if successfull, false if not. False if the folder (<paramref name="folder"/>) does not exist or the shortcut cannot be removed from it</returns>
		public bool RemoveShortCut(SHORTCUT_TYPE type, string folder, int position, string title, string url)
		{
			bool retValue = false;
			title = CreateCleanTitleDetails(title);
			folder = CreateCleanFolderDetails(folder);

			var currentFolderList = GetList(type).FindFolderEntry(folder);
			if (currentFolderList != null)
			{
				var dataSet = currentFolderList.FindChildEntry(title, url);
				retValue = currentFolderList.RemoveChildItem(title, url);
				if (retValue)
				{
					RemoveFavouritesFromGlobalList(dataSet);
				}
			}
			MitalixLogger.Log(LoggingLevel.INFO, $"ShortcutMgr: Removing {type}, {folder}, {position}, {title}, {url}: Result: {retValue.ToString()}");
			return retValue;
		}

		/// <summary>
		/// Remove the favourites (recursively) from the global list
		/// </summary>
		/// <param name="favourite"></param>
		private void RemoveFavouritesFromGlobalList(IMitalixOrderedDataItem favourite)
		{
			if (!favourite.Isfolder())
			{ 
				GlobalFavouritesList.RemoveAll(new Predicate<string>(x => { return x.Equals(favourite.dataURL(), StringComparison.CurrentCultureIgnoreCase); }));
				return;
			}
			foreach ( var item in favourite.GetContainerItems())
			{
				RemoveFavouritesFromGlobalList(item);
			}
		}
		/// <summary>
		/// Remove empty lists to remove invalid URIs
		/// </summary>
		public void UpdatesComplete()
		{
			_mitalixOrderedData.UpdatesComplete();
		}
		/// <summary>
		/// Reset the shortcut manager back to its initial state
		/// </summary>
		public void Clear()
		{
			_mitalixOrderedData = new MitalixOrderedData();
			_mitalixOrderedData.AddChildItem(new MitalixOrderedData(BAR_SHORTCUT, ""));
			_mitalixOrderedData.AddChildItem(new MitalixOrderedData(BAR_OTHER, ""));
			_mitalixOrderedData.AddChildItem(new MitalixOrderedData(BAR_MENU, ""));
		}
		/// <summary>
		/// Create a copy of the <see cref="VelneNia.OrderedData"/>
		/// </summary>
		/// <returns></returns>
		public IMitalixOrderedDataItem Copy()
		{
			return _mitalixOrderedData.CreateCopy();
		}
		/// <summary>
		/// Output the Folder Container object
		/// </summary>
		/// <param name="entryContainer"></param>
		/// <param name="writer"></param>
		/// <param name="parentFolder"></param>
		protected void OutputContainerToJSON(IMitalixOrderedDataItem entryContainer, Newtonsoft.Json.JsonTextWriter writer, string parentFolder)
		{
			MitalixLogger.Log(LoggingLevel.INFO, $"Position {entryContainer.dataPosition()}, Title {entryContainer.dataTitle()}");
			writer.WriteStartObject();
			writer.WritePropertyName("Folder");
			writer.WriteValue(parentFolder.Trim(new char[] { '\\' }));
			writer.WritePropertyName("Title");
			writer.WriteValue(entryContainer.dataTitle());
			writer.WritePropertyName("Position");
			writer.WriteValue(entryContainer.dataPosition());
			if (!entryContainer.Isfolder())
			{
				writer.WritePropertyName("Url");
				writer.WriteValue(entryContainer.dataURL());
				writer.WritePropertyName("BrowserSpecificFavourite");
				writer.WriteValue(entryContainer.BrowserSpecificFavourite);
			}
			writer.WriteEndObject();
			if (entryContainer.Isfolder())
			{
				foreach (var item in entryContainer.GetContainerItems())
				{
					OutputContainerToJSON(item, writer, $"{parentFolder}\\{entryContainer.dataTitle()}");
				}
			}
		}
		/// <summary>
		/// Output the List object
		/// </summary>
		/// <param name="title"></param>
		/// <param name="type"></param>
		/// <param name="writer"></param>
		protected void OutputListToJSON(string title, SHORTCUT_TYPE type, Newtonsoft.Json.JsonTextWriter writer)
		{
			writer.WriteStartObject();
			writer.WritePropertyName(title);
			writer.WriteStartArray();
			foreach (var item in GetList(type).GetContainerItems())
			{
				OutputContainerToJSON(item, writer, "");
			}
			writer.WriteEndArray();
			writer.WriteEndObject();
		}
		/// <summary>
		/// Output (write) the current managed objects to <paramref name="outputFilename"/>
		/// </summary>
		/// <param name="outputFilename"></param>
		public void OutputToJSON(string outputFilename)
		{
			using (var textWriter = new StreamWriter(outputFilename, false, Encoding.UTF8))
			{
				using (var writer = new Newtonsoft.Json.JsonTextWriter(textWriter))
				{

					writer.Formatting = Newtonsoft.Json.Formatting.Indented;
					writer.WriteStartObject();
					writer.WritePropertyName("MitalixShortcuts");
					writer.WriteStartArray();
					OutputListToJSON("Bar", SHORTCUT_TYPE.Bar, writer);
					OutputListToJSON("Menu", SHORTCUT_TYPE.Menu, writer);
					OutputListToJSON("Other", SHORTCUT_TYPE.Other, writer);
					writer.WriteEndArray();
					writer.WritePropertyName("Loaded IE");
					writer.WriteValue(IsIELoaded);
					writer.WritePropertyName("Loaded Edge");
					writer.WriteValue(IsEdgeLoaded);
					writer.WritePropertyName("Loaded Chrome");
					writer.WriteValue(IsChromeLoaded);
					writer.WritePropertyName("Loaded Firefox");
					writer.WriteValue(IsFirefoxLoaded);

					writer.WriteEndObject();
				}
			}
		}
		/// <summary>
		/// Was the browser loaded/managed by this favourites manager
		/// </summary>
		/// <param name="browserName"></param>
		public void LoadedBrowser(BrowserName browserName)
		{
			switch (browserName)
			{
				case BrowserName.IE: IsIELoaded = true; break;
				case BrowserName.Chrome: IsChromeLoaded = true; break;
				case BrowserName.MicrosoftEdge: IsEdgeLoaded = true; break;
				case BrowserName.Firefox: IsFirefoxLoaded = true; break;
			}
		}
		/// <summary>
		/// Is the <paramref name="browserName"/> managed?
		/// </summary>
		/// <param name="browserName"></param>
		/// <returns></returns>
		public bool IsLoadedBrowser(BrowserName browserName)
		{
			switch (browserName)
			{
				case BrowserName.IE: return IsIELoaded; 
				case BrowserName.MicrosoftEdge: return IsEdgeLoaded; 
				case BrowserName.Chrome: return IsChromeLoaded; 
				case BrowserName.Firefox: return IsFirefoxLoaded; 
				default: return false;
			}
		}
		/// <summary>
		/// Get the named field from the json string pointed to by 'jsonfileSpec'
		/// </summary>
		/// <param name="jsonHelper"></param>
		/// <param name="jsonfileSpec"></param>
		/// <param name="valueName"></param>
		/// <returns></returns>
		protected bool GetLoadedValue(JSONHelper jsonHelper, string jsonfileSpec, string valueName)
		{
			var returnValue = false;
			bool retval;
			var booleanString = jsonHelper.GetKeyValueFromJSONStringFile(jsonfileSpec, valueName);
			if (Boolean.TryParse(booleanString, out retval))
			{
				returnValue = retval;
			}
			return returnValue;
		}
		/// <summary>
		/// Load one list as <see cref="OutputListToJSON"/> wrote it: entries with a URL become shortcuts (position and
		/// browser-specific flag kept), the others folders in their parent folder; no list loads nothing.
		/// </summary>
		/// <param name="type"></param>
		/// <param name="barName">The folder holding the list</param>
		/// <param name="items"></param>
		protected void LoadObjectsFromJSON(SHORTCUT_TYPE type, string barName, Newtonsoft.Json.Linq.JArray items)
		{
			foreach (var item in items ?? new Newtonsoft.Json.Linq.JArray())
			{
				string folder = (string)item["Folder"] ?? string.Empty;
				string title = (string)item["Title"] ?? string.Empty;
				int position = (int?)item["Position"] ?? -1;
				string url = (string)item["Url"];
				if (url != null)
				{
					AddShortCut(type, folder, position, title, url, false, (string)item["BrowserSpecificFavourite"] ?? string.Empty);
				}
				else
				{
					_mitalixOrderedData.FindFolderEntry(barName).AddFolderEntry(CreateCleanFolderDetails(folder.Length == 0 ? title : folder + "\\" + title))?.SetDataPosition(position);
				}
			}
		}
		/// <summary>
		/// Input from the json string pointed to by 'jsonfilespec'
		/// </summary>
		/// <param name="jsonfileSpec"></param>
		public bool InputFromJSON(string jsonfileSpec)
		{
			bool returnValue = false;
			JSONHelper jsonHelper = new JSONHelper(new FileSystem());
			Clear();
			var inputJSONItems = jsonHelper.GetChildObjects(jsonfileSpec, "MitalixShortcuts");
			if (inputJSONItems != null)
			{
				LoadObjectsFromJSON(SHORTCUT_TYPE.Bar, BAR_SHORTCUT, jsonHelper.GetChildObjects(inputJSONItems, "Bar"));
				LoadObjectsFromJSON(SHORTCUT_TYPE.Menu, BAR_MENU, jsonHelper.GetChildObjects(inputJSONItems, "Menu"));
				LoadObjectsFromJSON(SHORTCUT_TYPE.Other, BAR_OTHER, jsonHelper.GetChildObjects(inputJSONItems, "Other"));
				IsIELoaded = GetLoadedValue(jsonHelper, jsonfileSpec, "Loaded IE");
				IsEdgeLoaded = GetLoadedValue(jsonHelper, jsonfileSpec, "Loaded Edge");
				IsChromeLoaded = GetLoadedValue(jsonHelper, jsonfileSpec, "Loaded Chrome");
				IsFirefoxLoaded = GetLoadedValue(jsonHelper, jsonfileSpec, "Loaded Firefox");
				returnValue = true;
			}
			return returnValue;
		}
	}

}
