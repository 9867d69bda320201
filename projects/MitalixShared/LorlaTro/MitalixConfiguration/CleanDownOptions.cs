namespace LorlaTro.MitalixConfiguration
{

    // enum to handle the Cookie Rentention Policy options
    public enum CookieRetentionPolicyOptions
    {
        /// <summary>
        /// Values are explicit; keep them fixed so stored settings still map.
        /// </summary>
        DoNothing = 0,
        ClearAllCookies = 1,
        RetainSpecifiedBrowsingDays = 2,
        RetainSpecifiedCalendarDays = 3,
    }

    // enum to handle the History Rentention Policy options
    public enum HistoryRetentionPolicyOptions
    {
        /// <summary>
        /// Same numbering as the cookie options, so the two read alike.
        /// </summary>
        DoNothing = 0,
        ClearAllHistory = 1,
        RetainSpecifiedBrowsingDays = 2,
        RetainSpecifiedCalendarDays = 3,
    }

    // enum to handle the Temporary Data Clean Up options
    public enum TemporaryDataCleardownOptions
    {
        /// <summary>
        /// Zero means no cleanup, as in the other retention options.
        /// </summary>
        DoNothing = 0,
        DoNotDeleteAllFiles = 1,
        DeleteAllFiles = 2,
    }
}
