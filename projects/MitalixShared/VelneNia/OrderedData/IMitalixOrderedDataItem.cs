using System.Collections.Generic;

namespace VelneNia.OrderedData
{
    /// <summary>
    /// Provides the interface to an ordered data item, useful for testing
    /// </summary>
    public interface IMitalixOrderedDataItem
    {
        string dataTitle();
        string dataURL();
        bool Isfolder();
        int dataPosition();
        /// <summary>
        /// Typed as object, so callers must cast back to whatever type was given to SetInternalId.
        /// </summary>
        object dataInternalId();

        void SetDataPosition(int position);
        void SetInternalId(object idValue);
        /// <summary>
        /// If child data added use container, if not, avoid the container object whevever possible
        /// </summary>
        /// <param name="addContainer"></param>
        void UseContainerEntry(bool addContainer);

        List<IMitalixOrderedDataItem> GetChildItems();
        /// <summary>
        /// Get the data entry for the container, would like to get the name of the container too
        /// </summary>
        /// <returns></returns>
        List<IMitalixOrderedDataItem> GetContainerItems();
        void AddChildItem(IMitalixOrderedDataItem newItem);
        /// <summary>
        /// The location overload fixes the insertion point; UpdatesComplete is where the comment
        /// above says sorting happens once all children are in.
        /// </summary>
        void AddChildItem(IMitalixOrderedDataItem newItem, int location);
        IMitalixOrderedDataItem FindFolderEntry(string folderName);
        IMitalixOrderedDataItem FindChildEntry(string title, string url);
        IMitalixOrderedDataItem AddFolderEntry(string folderName);
        /// <summary>
        /// Title and url together identify a child; with duplicates, which one is removed or moved
        /// is not pinned down here, as RemoveEntry on IMitalixBrowser warns.
        /// </summary>
        bool RemoveChildItem(string title, string url);
        bool UpdateChildItem(string title, string url, int position);
        /// <summary>
        /// Two copy forms: this one fills a caller-supplied destination, the next returns a new
        /// item.
        /// </summary>
        void CreateCopy(IMitalixOrderedDataItem destination);
        IMitalixOrderedDataItem CreateCopy();
        /// <summary>
        /// reminder that all the children have been added, so we can sort and confirm all correct
        /// </summary>
        void UpdatesComplete();

        /// <summary>
        /// used to group entries, so one data source, and breakdown by the browser type used, if empty code ignores it
        /// </summary>
        string BrowserSpecificFavourite{get;set;}

    }
}
