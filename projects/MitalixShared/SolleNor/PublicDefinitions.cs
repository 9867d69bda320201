/*
 * Declares the shared enumerations for logging severity, browser and database kinds, per-browser
 * data categories, update kinds for those categories, collection types and log channels.
 */
namespace SolleNor
{
    /// <summary>
    /// Values are fixed from 0 to 5 in rising severity, so levels compare numerically; WARNING (3)
    /// ranks above INFO (2).
    /// </summary>
    public enum LoggingLevel
    {
        DEBUG = 0,
        VERBOSE = 1,
        INFO = 2,
        WARNING = 3,
        ERROR = 4,
        CRITICAL = 5
    }

    public enum BrowserType
    {
        IE,
        Chrome,
        Edge,
        Firefox
    }

    /// <summary>
    /// Unlike BrowserType, this has no Edge member.
    /// </summary>
    public enum DbType
    {
        WebCache,
        Chrome,
        Firefox
    }

    /// <summary>
    /// Values come from declaration order, so inserting a member shifts every later value. The IE
    /// group puts TempFiles before ProfileSize, and only IE and Edge have OtherData.
    /// </summary>
    public enum DataEntry
    {
        // Internet Explorer Entries
        IE_TempFiles,
        IE_ProfileSize,
        IE_DomEntries,
        IE_Cookies,
        IE_History,
        IE_OtherData,

        // Edge Entries
        Edge_ProfileSize,
        Edge_TempFiles,
        Edge_DomEntries,
        Edge_Cookies,
        Edge_History,
        Edge_OtherData,

        // Chrome Entries
        Chrome_ProfileSize,
        Chrome_TempFiles,
        Chrome_DomEntries,
        Chrome_Cookies,
        Chrome_History,

        // Firefox Entries
        Firefox_ProfileSize,
        Firefox_TempFiles,
        Firefox_DomEntries,
        Firefox_Cookies,
        Firefox_History,

        // Window Store Apps
        WindowsApps,
        WindowAppsCounts,

        // User profile size
        UserProfileSize,

        /// <summary>
        /// Declared last, so Totals holds the highest value.
        /// </summary>
        Totals
    }

    public enum DataEntryUpdateType
    {
        Remaining,
        Removed,
        Removed3rdParty,
        RemovedType,
        Expired,
        OrphanedOnDisk,
        OrphanedInDB,
        OriginalSize,
        RemovedSize,
        DIRECT_SET
    }

    public enum DataCollectionType
    {
        Cookie,
        History
    }

    public enum LogType
    {
        WebCache,
        Chrome,
        Firefox,
        General,
        Fav,
        BrowserRedirector,
        BrowserRedirectorBHOManager,
        BrowserRedirectorExtensionManager
    }
}
