using VelneNia.OrderedData;

namespace VelneNia.Interfaces
{
    /// <summary>
    /// This class provides the interface to talk to the different browsers, just abstracted some methods so the platform specific code is abstracted
    /// </summary>
    public interface IMitalixBrowser
    {
        /// <summary>
        /// Returns the same BrowserName type that IMitalixProcessDataMonitor.ProcessEvent takes, so
        /// a browser instance and its process events can be compared directly.
        /// </summary>
        BrowserName GetBrowserName();
        void InitialiseBrowser();
        /// <summary>
        /// Callers can check this before passing SHORTCUT_TYPE.Menu to AddEntry, RemoveEntry or
        /// UpdateEntryPosition.
        /// </summary>
        bool SupportsMenuItems();
        /// <summary>
        /// Pass in the complete file structure
        /// </summary>
        /// <returns></returns>
        bool UseCompleteFile(IMitalixOrderedDataItem completeFileList);

        /// <summary>
        /// Add a single item to the browser, return success flag
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="newItem"></param>
        /// <returns></returns>
        bool AddEntry(SHORTCUT_TYPE shortcutType, string folder, IMitalixOrderedDataItem newItem);
        /// <summary>
        /// Remove an item, but cant be sure how many have the same entry, then it doesnt fix position, shouldnt be used with
        /// more than one have
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="title"></param>
        /// <param name="url"></param>
        /// <returns></returns>
        bool RemoveEntry(SHORTCUT_TYPE shortcutType, string folder, string title, string url);
        /// <summary>
        /// Update an item position, fairly safe to be used with multiple shortcuts, using the position provided
        /// to Update
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="title"></param>
        /// <param name="url"></param>
        /// <param name="position"></param>
        /// <returns></returns>
        bool UpdateEntryPosition(SHORTCUT_TYPE shortcutType, string folder,string title,string url,int position);

        /// <summary>
        /// Get the baseline of the folder structure, used when pulling info (but not when pushing)
        /// </summary>
        /// <returns></returns>
        IMitalixOrderedDataItem GetFolderBaseLine();
        /// <summary>
        /// Used to set the folder baseline, used when pushing info (but not when pulling data)
        /// </summary>
        /// <param name="baseline"></param>
        void SetFolderBaseLine(IMitalixOrderedDataItem baseline);
        /// <summary>
        /// Get the complete shortcut list, including the fold by filter, which is to allow linkbar shortcut to cover those
        /// bits that dont match the filter set
        /// </summary>
        /// <returns></returns>
        IMitalixOrderedDataItem GetShortcutDetailsIncFolders();
        /// <summary>
        /// If the registry is being used make it so we close it without writing anything back,
        /// otherwise it makes multiple registry updates during a single sync
        /// </summary>
        bool ReadonlyMode{get;set;}
        /// <summary>
        /// Meant to be paired with StopTransaction, whose commit flag decides whether changes made
        /// in between are kept or discarded.
        /// </summary>
        void StartTransaction();
        void StopTransaction(bool commit);
    }
}
