using System;
using System.Collections.Generic;

namespace LorlaTro
{
    /// <summary>
    /// What one run processes, generated from the policy by MitalixConfigurationSettings.GenerateProcessingOptions.
    /// </summary>
    public class MitalixProcessingOptions
    {
        public DateTime todayDate;
        public string logonTime;
        public string sessionGuid;
        public string azurecollectionFolder;
        public bool compressData;
        public bool IsAuditOnlyMode;
        public bool EventDataCollectionRequired;
        public long UserProfileSize;

        public string[] blackListSiteList = new string[0];
        public string[] keySiteRetentionList = new string[0];
        public bool blackListCookies;
        public bool blackListHistory;
        public bool keySiteRetentionCookies;
        public bool keySiteRetentionHistory;

        public bool iePolicySet;
        public bool edgePolicyset;
        public bool universalAppsPolicySet;
        public bool chromePolicySet;
        public bool firefoxPolicySet;
        public bool ieCookieRemoveFiles;
        public bool edgeCookieRemoveFiles;
        public bool ieAzureDataCollection;
        public bool edgeAzureDataCollection;
        public bool chromeAzureDataCollection;
        public bool firefoxAzureDataCollection;

        public bool chromeHistory;
        public int chromeHistoryCount;
        public bool chromeHistoryCountActiveDays;
        public bool chromeCookies;
        public int chromeCookiesCount;
        public bool chromeCookieCountActiveDays;
        public bool chromeCookiesExpired;
        public bool chromeCookiesThirdParty;
        public bool chromeCookiesThirdPartyType;
        public List<string> chromeCookieThirdPartyNames = new List<string>();
        public bool chromeRemoveTempData;
        public bool chromeRemoveDOMData;
        public bool chromeRemoveExtensions;
        public int chromeRemoveExtensionType;
        public List<string> chromeExtensionNames = new List<string>();
        public bool chromeRemoveExtensionLocales;
        public List<string> chromeExtensionLocales = new List<string>();
        public bool chromeDataCollectionRequired;
        public string chromeDataCollectionPath;
        public bool chromeDataCollectionAnon;

        public bool firefoxCookies;
        public int firefoxCookiesCount;
        public bool firefoxCookieCountActiveDays;
        public bool firefoxCookiesExpired;
        public bool firefoxCookiesThirdParty;
        public bool firefoxCookiesThirdPartyType;
        public List<string> firefoxCookieThirdPartyNames = new List<string>();
        public bool firefoxRemoveTempData;
        public bool firefoxRemoveDOMData;
        public bool firefoxDataCollectionRequired;
        public string firefoxDataCollectionPath;
        public bool firefoxDataCollectionAnon;

        public WebCacheBrowserOptions ieOptions = new WebCacheBrowserOptions();
        public WebCacheBrowserOptions edgeOptions = new WebCacheBrowserOptions();
        public bool keySiteRetentionContent;
        public bool keySiteRetentionDOMStore;
        public bool blackListContent;
        public bool blackListDOMStore;
        public bool winAppCleardown;
        public string[] winAppExclusions = new string[0];
    }

    /// <summary>
    /// What the WebCache clean-up does for Internet Explorer or for Edge (policy items IE_* and Edge_*).
    /// File options: 0 keeps the files, 1 deletes the files of removed entries, 2 deletes all files.
    /// </summary>
    public class WebCacheBrowserOptions
    {
        public bool cookies;
        public int cookiesCount;
        public bool cookieCountActiveDays;
        public bool cookiesExpired;
        public bool cookiesThirdParty;
        public bool cookiesThirdPartyType;
        public List<string> cookieThirdPartyNames = new List<string>();
        public bool cookiesOrphaned;
        public int cookieFiles;
        public bool history;
        public int historyCount;
        public bool historyCountActiveDays;
        public bool contentTable;
        public int contentFiles;
        public bool domTable;
        public int domFiles;
        public bool removeCompatibilityEntries;
        public bool removeEnterpriseEntries;
        public bool dataCollectionRequired;
        public string dataCollectionPath;
        public bool dataCollectionAnon;
    }
}
