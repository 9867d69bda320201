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
    }
}
