/*
 * A tree node for ordered bookmark-style entries. Each node holds a title, a URL, a position, an
 * internal id and a browser-specific value, plus two child lists: ordinary children and container
 * children. The _addContainer flag decides which list AddChildItem fills, while AddFolderEntry
 * always creates folders in the container list. Lookups search the ordinary list before the
 * container list. Positions are set on insert by AddChildInternal, and UpdatesComplete renumbers
 * them consecutively down the whole tree. CreateCopy rebuilds a subtree through the same insert
 * path.
 */
using VelneNia.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace VelneNia.OrderedData {

	public  class MitalixOrderedData : IMitalixOrderedDataItem {
		private bool _isfolder;
		private bool _addContainer;
		private string _dataTitle = string.Empty;
		private string _dataUrl = string.Empty;
		/// <summary>
		/// Every constructor overwrites this through InitialiseData, and all but the last pass
		/// null.
		/// </summary>
		private object _internalId= 0;
		/// <summary>
		/// -1 means no position was requested, so AddChildInternal appends the item after the last
		/// one.
		/// </summary>
		private int _dataPosition = -1;

		/// <summary>
		/// Filled by AddChildItem while _addContainer is false; searched before _childContainers.
		/// </summary>
		private List<IMitalixOrderedDataItem> _childObjects = new List<IMitalixOrderedDataItem>();
		private List<IMitalixOrderedDataItem> _childContainers = new List<IMitalixOrderedDataItem>();

		public MitalixOrderedData() {
			InitialiseData(string.Empty, string.Empty, -1, null, string.Empty);
		}


		public MitalixOrderedData(string title, string url) {
			InitialiseData(title, url, -1, null, string.Empty);
		}

		public MitalixOrderedData(string title, string url, int position) {
			InitialiseData(title,url,position, null, string.Empty);
		}

		public MitalixOrderedData(string title, string url, int position, string browserSpecificURL) {
			InitialiseData(title, url, position, null, browserSpecificURL);
		}

		public MitalixOrderedData(string title, string url, int position, object internalId, string browserSpecificURL = "") {
			InitialiseData(title, url, position, internalId, browserSpecificURL);
		}

		protected void InitialiseData(string title, string url, int position, object internalId, string browserSpecificURL) {
			_dataTitle = title;
			_dataUrl = url;
			// A node with a null or empty URL counts as a folder, which is how folders created by
			// AddFolderEntry are marked.
			_isfolder = string.IsNullOrEmpty(_dataUrl);
			_addContainer = false;
			_dataPosition = position;
			_internalId = internalId;
			this.BrowserSpecificFavourite = browserSpecificURL;
		}

		/// <summary>
		/// Deep copy of this node's children into destination. Each copy is added with position -1,
		/// so within each list the copies are renumbered 0, 1, 2 in list order. For example,
		/// children at positions 2, 5, 9 become 0, 1, 2.
		/// </summary>
		public void CreateCopy(IMitalixOrderedDataItem destination) {
			//copy all the data children and add to the new destination
			foreach(IMitalixOrderedDataItem itm in _childObjects) {
				MitalixOrderedData newItm = new MitalixOrderedData(itm.dataTitle(), itm.dataURL(), -1, itm.dataInternalId(), itm.BrowserSpecificFavourite);
				destination.AddChildItem(newItm,newItm.dataPosition());
				itm.CreateCopy(newItm);
			}//for require folders at the top of everything
			// Routes the following AddChildItem calls into the destination's container list. The
			// flag is reset afterwards so that later plain adds go to the ordinary list again.
			destination.UseContainerEntry(true);
			foreach (IMitalixOrderedDataItem itm in _childContainers) {
				MitalixOrderedData newItm = new MitalixOrderedData(itm.dataTitle(), itm.dataURL(), -1, itm.dataInternalId(), itm.BrowserSpecificFavourite);
				destination.AddChildItem(newItm, newItm.dataPosition());
				itm.CreateCopy(newItm);
			}
			destination.UseContainerEntry(false);
		}

		/// <summary>
		/// Unlike the children copied beneath it, the top-level copy keeps this node's own
		/// position.
		/// </summary>
		public IMitalixOrderedDataItem CreateCopy() {
			MitalixOrderedData newObject = new MitalixOrderedData(this.dataTitle(),this.dataURL(),this.dataPosition(),this.dataInternalId(), this.BrowserSpecificFavourite);
			this.CreateCopy(newObject);
			return newObject;
		}

		/// <summary>
		/// The value name is matched case-insensitively and unknown names are ignored. Setting
		/// "url" recomputes the folder flag, but "type" can only set it to true, never back to
		/// false.
		/// </summary>
		public void SetValue(string valueName, string value) {
			switch (valueName.ToLower()) {
				case "url":
					_dataUrl = value;
					_isfolder = string.IsNullOrEmpty(_dataUrl);
					break;
				case "type":
					if(value == "folder")
						_isfolder = true;
					break;
				case "name":
					_dataTitle = value;
					break;
			}
		}



		public string dataTitle() {
			return _dataTitle;
		}

		public string dataURL() {
			return _dataUrl;
		}

		public int  dataPosition() {
			return _dataPosition;
		}
		public void SetDataPosition(int position) {
			_dataPosition = position;
		}

		public bool Isfolder() {
			return _isfolder;
		}

		public void UseContainerEntry(bool addContainer) {
			_addContainer = addContainer;
		}

		public List<IMitalixOrderedDataItem> GetChildItems() {
			return _childObjects;
		}

		public List<IMitalixOrderedDataItem> GetContainerItems() {
			return _childContainers;
		}

		/// <summary>
		/// A non-negative location inserts the item after every entry whose position is less than
		/// or equal to it. The scan expects the list to be in ascending position order, as these
		/// inserts keep it. For example, positions [0,2,5] with location 2 become [0,2,2,5], with
		/// the new item as the second 2.
		/// </summary>
		protected void AddChildInternal(List<IMitalixOrderedDataItem> listToUse,IMitalixOrderedDataItem newItem, int location) {
			//keep a new position
			newItem.SetDataPosition(location);

			//move the child objects
			if (location>-1) {
				int insertPos =0;
				//find the first entry in the list above the given position
				while(insertPos < listToUse.Count && listToUse[insertPos].dataPosition()<=location) {
					insertPos++;
				}
				//insert at that position - add item after the previous position but before the next one
				newItem.SetDataPosition(location);
				listToUse.Insert(insertPos,newItem);
			} else {

				//use last position +1
				newItem.SetDataPosition(listToUse.Count==0 ? 0 : listToUse.Last().dataPosition() + 1);
				//add to the end of the list
				listToUse.Add(newItem);
			}
		}

		public void AddChildItem(IMitalixOrderedDataItem newItem, int location) {
			List<IMitalixOrderedDataItem> listToUse = _childObjects;
			if(_addContainer)
				listToUse = _childContainers;
			AddChildInternal(listToUse, newItem, location);
		}

		public void AddChildItem(IMitalixOrderedDataItem newItem) {
			AddChildItem(newItem,-1);
		}

		/// <summary>
		/// An empty name returns this node. Otherwise the path is split on backslashes, and the
		/// first segment is matched against folder children by exact title. The rest of the path is
		/// then searched recursively, so "A\B\C" finds A here and then looks up "B\C" inside A. A
		/// segment that is not found gives null.
		/// </summary>
		public IMitalixOrderedDataItem FindFolderEntry(string folderName) {
			IMitalixOrderedDataItem targetItem = null;
			//special cases - self reference
			if (string.IsNullOrEmpty(folderName)) {
				targetItem = this;
			}else {
				string[] parts = folderName.Split(@"\".ToCharArray(),System.StringSplitOptions.RemoveEmptyEntries);
				if(parts.Count() > 0) {
					foreach(IMitalixOrderedDataItem item in _childObjects) {
						if(item.Isfolder()) {
							if(item.dataTitle() == parts[0]) {
								targetItem = item;
								//if parts are still left search the child folders for te next entries
								if(parts.Count() > 1) {
									targetItem = item.FindFolderEntry(folderName.Substring((parts[0].Count())+ 1));
								}
								break;
							}
						}
					}
					//if not found in the first item due to containers being done separately search the next
					if(targetItem==null) {
						foreach (IMitalixOrderedDataItem item in _childContainers) {
							if (item.Isfolder()) {
								if (item.dataTitle() == parts[0]) {
									targetItem = item;
									//if parts are still left search the child folders for te next entries
									if (parts.Count() > 1) {
										targetItem = item.FindFolderEntry(folderName.Substring((parts[0].Count())+1));
									}

									break;
								}
							}
						}
					}

				}
			}
			return targetItem;
		}

		/// <summary>
		/// Creates each missing path segment as a folder appended to the container list, then walks
		/// into it and repeats for the rest of the path. The result is the full-path lookup, so it
		/// is the existing folder when the path was already present.
		/// </summary>
		public IMitalixOrderedDataItem AddFolderEntry(string folderName) {
			string[] parts = folderName.Split(@"\".ToCharArray(),System.StringSplitOptions.RemoveEmptyEntries);
			if(parts.Count() > 0) {
				if(FindFolderEntry(parts[0]) == null) {
					AddChildInternal(_childContainers,new MitalixOrderedData(parts[0],""), - 1);
				}
				IMitalixOrderedDataItem containerEntry = FindFolderEntry(parts[0]);
				if(containerEntry != null && parts.Count() > 1) {
					containerEntry.AddFolderEntry(folderName.Substring(parts[0].Length + 1));
				}
			}
			return FindFolderEntry(folderName);
		}

		/// <summary>
		/// Matches both title and URL exactly, and the first match wins, checking ordinary children
		/// first.
		/// </summary>
		public IMitalixOrderedDataItem FindChildEntry(string title, string url) {
			IMitalixOrderedDataItem targetEntry = null;

			//Check which list will have the entry
			foreach(IMitalixOrderedDataItem item in _childObjects) {
				if(item.dataTitle() == title && item.dataURL() == url) {
					targetEntry = item;
					break;
				}
			}
			//if not found in the first item due to containers being done separately search the next
			if(targetEntry==null) {
				foreach (IMitalixOrderedDataItem item in _childContainers) {
					if (item.dataTitle() == title && item.dataURL() == url) {
						targetEntry = item;
						break;
					}
				}
			}

			return targetEntry;
		}

		public bool RemoveChildItem(string title, string url) {
			bool foundIt = true;
			IMitalixOrderedDataItem targetEntry = FindChildEntry(title,url);

			// An entry found only in the container list fails the first Remove, so removal falls
			// through to the container list.
			if(targetEntry != null && !_childObjects.Remove(targetEntry)) {
				foundIt = _childContainers.Remove(targetEntry);
			}

			return foundIt;
		}

		/// <summary>
		/// Only entries held in the container list are moved; a match in the ordinary list leaves
		/// everything unchanged and returns false. The entry is re-inserted through
		/// AddChildInternal, so position -1 moves it to the end.
		/// </summary>
		public bool UpdateChildItem(string title, string url, int position) {
			bool isUpdated = false;
			IMitalixOrderedDataItem targetEntry = FindChildEntry(title, url);
			if (targetEntry != null && _childContainers.Remove(targetEntry)) {
				targetEntry.SetDataPosition(position);
				AddChildInternal(_childContainers, targetEntry, position);
				isUpdated = true;
			}
			return isUpdated;
		}

		/// <summary>
		/// Ordinary children are numbered first and the containers continue the count. For example,
		/// 2 ordinary children and 3 containers get 0, 1 and 2, 3, 4. Each child then renumbers its
		/// own subtree.
		/// </summary>
		public void UpdatesComplete() {
			//recreate all the position data based on the new order.
			int pos = 0;
			foreach(IMitalixOrderedDataItem item in _childObjects) {
				item.SetDataPosition(pos);
				pos++;
				//do sub arrays
				item.UpdatesComplete();
			}
			foreach (IMitalixOrderedDataItem item in _childContainers) {
				item.SetDataPosition(pos);
				pos++;
				//do sub arrays
				item.UpdatesComplete();
			}
		}

		public object dataInternalId() {
			return _internalId;
		}

		public void SetInternalId(object idValue) {
			_internalId = idValue;
		}

		public string BrowserSpecificFavourite { get; set; }
	}
}
