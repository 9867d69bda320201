using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Text.RegularExpressions;
using LorlaTro;
using SolleNor;

namespace MitalixDb
{
    /// <summary>
    /// Cleans the IE, Edge and Store-app data of the WebCache database as the processing options say.
    /// </summary>
    public class WebCacheProcessing : IDisposable
    {
        private readonly MitalixFileSystem _fileSystem = new MitalixFileSystem(new FileSystem());
        private readonly Dictionary<string, MitalixDataLogger> _dataLoggers = new Dictionary<string, MitalixDataLogger>();
        private readonly Dictionary<string, DataEntry[]> _filesToDelete = new Dictionary<string, DataEntry[]>();
        private List<WebCacheContainer> _containers = new List<WebCacheContainer>();
        private ILookup<WebCachePartition, string> _visitedHosts;
        private WebCacheDB _webCacheDB;
        private MitalixProcessingOptions _options;

        /// <summary>
        /// What a container holds, the counter it updates and its key-site/blacklist switches.
        /// </summary>
        private class ContainerKind
        {
            public string Name;
            public DataEntry Counter;
            public bool KeySites;
            public bool BlackList;
            public int FileOption;
            public DataCollectionType? Collection;
            public Func<WebCacheEntry, DataEntryUpdateType> Rule;
        }

        /// <summary>
        /// 0 on success, 1 when the database cannot be opened, 2 when processing it failed (nothing is kept then),
        /// 3 when compacting it failed (the cleaned database stays where it is).
        /// </summary>
        public int ProcessWCMOptions(string webCacheFile, string userName, string tempPath, MitalixProcessingOptions options, string outputPath)
        {
            _options = options;
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Processing WebCache {0} for {1}", webCacheFile, userName));
            _webCacheDB = new WebCacheDB(webCacheFile, options.IsAuditOnlyMode);
            try
            {
                if (!_webCacheDB.IsOpen)
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Cannot open the WebCache database {0}", webCacheFile));
                    return 1;
                }

                _containers = _webCacheDB.GetContainers();
                _visitedHosts = GetVisitedHosts();
                if (!options.IsAuditOnlyMode)
                {
                    _webCacheDB.BeginTransaction();
                }

                bool success = true;
                foreach (WebCacheContainer container in _containers)
                {
                    success &= ProcessContainer(container);
                }

                if (options.IsAuditOnlyMode)
                {
                    return 0;
                }

                if (!_webCacheDB.EndTransaction(success))
                {
                    return 2;
                }

                foreach (KeyValuePair<string, DataEntry[]> file in _filesToDelete)
                {
                    long size = _fileSystem.GetFileSize(file.Key);
                    if (FileManager.DeleteFileWithinLimit(file.Key))
                    {
                        BookRemovedSize(size, file.Value);
                    }
                }

                return options.compressData && !_webCacheDB.Compact(tempPath) ? 3 : 0;
            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, e, "Processing the WebCache database");
                if (!options.IsAuditOnlyMode)
                {
                    _webCacheDB.EndTransaction(false);
                }

                return 2;
            }
            finally
            {
                _webCacheDB.Dispose();
                foreach (MitalixDataLogger dataLogger in _dataLoggers.Values)
                {
                    dataLogger.Dispose();
                }

                _dataLoggers.Clear();
            }
        }

        private bool ProcessContainer(WebCacheContainer container)
        {
            List<WebCacheEntry> entries = _webCacheDB.GetEntries(container);
            ContainerKind kind = GetKind(container, entries);
            if (kind == null)
            {
                return true;
            }

            var counts = new Dictionary<DataEntryUpdateType, int>();
            Action<DataEntryUpdateType> count = updateType => counts[updateType] = (counts.TryGetValue(updateType, out int counted) ? counted : 0) + 1;
            var removed = new List<long>();
            DataEntry profile = container.Partition == WebCachePartition.Edge ? DataEntry.Edge_ProfileSize : DataEntry.IE_ProfileSize;
            foreach (WebCacheEntry entry in entries)
            {
                DataEntryUpdateType result = kind.Rule(entry);
                if (kind.BlackList && IsListed(entry.Url, _options.blackListSiteList))
                {
                    result = DataEntryUpdateType.Removed;
                }
                else if (result != DataEntryUpdateType.Expired && kind.KeySites && IsListed(entry.Url, _options.keySiteRetentionList))
                {
                    result = DataEntryUpdateType.Remaining;
                }

                count(result);
                LogData(container, kind, entry, result);
                if (result == DataEntryUpdateType.Remaining)
                {
                    continue;
                }

                removed.Add(entry.EntryId);
                if (kind.FileOption == 1 && !string.IsNullOrEmpty(entry.FileName))
                {
                    RemoveFile(EntryFile(container, entry), kind.Counter, profile);
                }
            }

            if (kind.FileOption == 2)
            {
                _fileSystem.GetFiles(container.Directory, "*", true).ForEach(file => RemoveFile(file, kind.Counter, profile));
            }
            else if (kind.Name == "Cookies" && Browser(container).cookiesOrphaned)
            {
                // files that no entry refers to
                var referenced = new HashSet<string>(entries.Select(entry => entry.FileName ?? string.Empty), StringComparer.OrdinalIgnoreCase);
                foreach (string file in _fileSystem.GetFiles(container.Directory, "*", false).Where(file => !referenced.Contains(System.IO.Path.GetFileName(file))))
                {
                    count(DataEntryUpdateType.OrphanedOnDisk);
                    RemoveFile(file, kind.Counter, profile);
                }
            }

            foreach (KeyValuePair<DataEntryUpdateType, int> total in counts)
            {
                DataCounters.overallDataCounters.UpdateCounterTotals(kind.Counter, total.Key, total.Value);
            }

            MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Container {0} '{1}' ({2}): {3} of {4} entries to remove", container.ContainerId, container.Name, container.Partition, removed.Count, entries.Count));
            return _options.IsAuditOnlyMode || removed.Count == 0 || _webCacheDB.DeleteEntries(container, removed);
        }

        private WebCacheBrowserOptions Browser(WebCacheContainer container)
        {
            return container.Partition == WebCachePartition.Edge ? _options.edgeOptions : _options.ieOptions;
        }

        private ContainerKind GetKind(WebCacheContainer container, List<WebCacheEntry> entries)
        {
            bool edge = container.Partition == WebCachePartition.Edge;
            WebCacheBrowserOptions browser = Browser(container);
            string name = container.Name ?? string.Empty;
            DateTime today = _options.todayDate.Date;

            if (container.Partition == WebCachePartition.StoreApp)
            {
                bool clear = _options.winAppCleardown && !_options.winAppExclusions.Any(app => container.PackageName.StartsWith(app, StringComparison.OrdinalIgnoreCase));
                return new ContainerKind { Name = name, Counter = DataEntry.WindowsApps, FileOption = clear ? 1 : 0, Rule = entry => clear ? DataEntryUpdateType.Removed : DataEntryUpdateType.Remaining };
            }

            if (name.Equals("Cookies", StringComparison.OrdinalIgnoreCase))
            {
                DateTime cutOff = GetCutOff(entries.Select(entry => entry.AccessedTime), browser.cookiesCount, browser.cookieCountActiveDays, today);
                HashSet<string> visited = browser.cookiesThirdParty ? new HashSet<string>(_visitedHosts[container.Partition]) : null;
                return new ContainerKind
                {
                    Name = "Cookies", Counter = edge ? DataEntry.Edge_Cookies : DataEntry.IE_Cookies, KeySites = _options.keySiteRetentionCookies,
                    BlackList = _options.blackListCookies, FileOption = browser.cookieFiles, Collection = DataCollectionType.Cookie,
                    Rule = entry =>
                    {
                        string host = GetHost(entry.Url);
                        if (browser.cookiesExpired && entry.ExpiryTime != DateTime.MinValue && entry.ExpiryTime < _options.todayDate.ToUniversalTime())
                        {
                            return DataEntryUpdateType.Expired;
                        }

                        if (browser.cookies && entry.AccessedTime < cutOff)
                        {
                            return DataEntryUpdateType.Removed;
                        }

                        if (visited != null && !visited.Any(site => site == host || site.EndsWith("." + host) || host.EndsWith("." + site)))
                        {
                            return DataEntryUpdateType.Removed3rdParty;
                        }

                        if (browser.cookiesThirdPartyType && browser.cookieThirdPartyNames.Any(type => Regex.IsMatch(host, "^" + Regex.Escape(type).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase)))
                        {
                            return DataEntryUpdateType.RemovedType;
                        }

                        if (browser.cookiesOrphaned && !string.IsNullOrEmpty(entry.FileName) && !_fileSystem.FileExists(EntryFile(container, entry)))
                        {
                            return DataEntryUpdateType.OrphanedInDB;
                        }

                        return DataEntryUpdateType.Remaining;
                    }
                };
            }

            if (IsHistory(container))
            {
                DateTime cutOff = GetCutOff(entries.Select(entry => entry.AccessedTime), browser.historyCount, browser.historyCountActiveDays, today);
                return new ContainerKind
                {
                    Name = "History", Counter = edge ? DataEntry.Edge_History : DataEntry.IE_History, KeySites = _options.keySiteRetentionHistory,
                    BlackList = _options.blackListHistory, Collection = DataCollectionType.History,
                    Rule = entry => browser.history && entry.AccessedTime < cutOff ? DataEntryUpdateType.Removed : DataEntryUpdateType.Remaining
                };
            }

            if (name.Equals("Content", StringComparison.OrdinalIgnoreCase))
            {
                return new ContainerKind
                {
                    Name = "Content", Counter = edge ? DataEntry.Edge_TempFiles : DataEntry.IE_TempFiles, KeySites = _options.keySiteRetentionContent,
                    BlackList = _options.blackListContent, FileOption = browser.contentFiles,
                    Rule = entry => browser.contentTable ? DataEntryUpdateType.Removed : DataEntryUpdateType.Remaining
                };
            }

            if (name.Equals("DOMStore", StringComparison.OrdinalIgnoreCase))
            {
                return new ContainerKind
                {
                    Name = "DOMStore", Counter = edge ? DataEntry.Edge_DomEntries : DataEntry.IE_DomEntries, KeySites = _options.keySiteRetentionDOMStore,
                    BlackList = _options.blackListDOMStore, FileOption = browser.domFiles,
                    Rule = entry => browser.domTable ? DataEntryUpdateType.Removed : DataEntryUpdateType.Remaining
                };
            }

            bool compatibility = name.StartsWith("iecompat", StringComparison.OrdinalIgnoreCase);
            bool enterprise = name.StartsWith("Emie", StringComparison.OrdinalIgnoreCase);
            if (compatibility || enterprise)
            {
                bool clear = compatibility ? browser.removeCompatibilityEntries : browser.removeEnterpriseEntries;
                return new ContainerKind { Name = name, Counter = edge ? DataEntry.Edge_OtherData : DataEntry.IE_OtherData, FileOption = clear ? 1 : 0, Rule = entry => clear ? DataEntryUpdateType.Removed : DataEntryUpdateType.Remaining };
            }

            return null;
        }

        private static bool IsHistory(WebCacheContainer container)
        {
            return container.Name.Equals("History", StringComparison.OrdinalIgnoreCase) || container.Name.StartsWith("MSHist", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Entries accessed before the cut-off go: count days back (-1: none kept), or, counting browsing days,
        /// back to the oldest of the last count days that have entries.
        /// </summary>
        public static DateTime GetCutOff(IEnumerable<DateTime> accessTimes, int count, bool activeDays, DateTime today)
        {
            if (!activeDays)
            {
                return today.AddDays(-count).ToUniversalTime();
            }

            List<DateTime> days = accessTimes.Where(time => time != DateTime.MinValue).Select(time => time.ToLocalTime().Date).Distinct().OrderByDescending(day => day).Take(count).ToList();
            return (days.Count == 0 ? today : days.Last()).ToUniversalTime();
        }

        /// <summary>
        /// The site of a WebCache URL ("Cookie:user@site/", "Visited: user@https://site/page", "https://site/"), without "www.".
        /// </summary>
        public static string GetHost(string url)
        {
            string host = url ?? string.Empty;
            int at = host.IndexOf('@');
            int scheme = host.IndexOf("://", StringComparison.Ordinal);
            if (at >= 0 && (scheme < 0 || at < scheme))
            {
                host = host.Substring(at + 1);
            }

            scheme = host.IndexOf("://", StringComparison.Ordinal);
            host = host.Substring(scheme + (scheme >= 0 ? 3 : 1)).Split('/')[0].TrimStart('.').ToLower();
            return host.StartsWith("www.") ? host.Substring(4) : host;
        }

        /// <summary>
        /// The sites of the History containers of each browser that removes third-party cookies, taken before any container is cleaned.
        /// </summary>
        private ILookup<WebCachePartition, string> GetVisitedHosts()
        {
            return _containers.Where(container => IsHistory(container) && Browser(container).cookiesThirdParty)
                .SelectMany(container => _webCacheDB.GetEntries(container).Select(entry => new { container.Partition, Host = GetHost(entry.Url) }))
                .ToLookup(visit => visit.Partition, visit => visit.Host);
        }

        private static bool IsListed(string url, string[] sites)
        {
            return (sites ?? new string[0]).Any(site => !string.IsNullOrWhiteSpace(site) && (url ?? string.Empty).IndexOf(site.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static string EntryFile(WebCacheContainer container, WebCacheEntry entry)
        {
            return container.Directory.TrimEnd('\\', '/') + "\\" + entry.FileName;
        }

        /// <summary>
        /// Picks a file to delete after the entries; its bytes are booked when it is deleted (in audit mode, at once).
        /// </summary>
        private void RemoveFile(string file, DataEntry counter, DataEntry profile)
        {
            if (_options.IsAuditOnlyMode)
            {
                BookRemovedSize(_fileSystem.GetFileSize(file), counter, profile);
            }
            else if (!_filesToDelete.ContainsKey(file))
            {
                _filesToDelete.Add(file, new[] { counter, profile });
            }
        }

        private static void BookRemovedSize(long size, params DataEntry[] counters)
        {
            foreach (DataEntry counter in counters)
            {
                DataCounters.overallDataCounters.UpdateDiskTotals(counter, DataEntryUpdateType.RemovedSize, size);
            }
        }

        private void LogData(WebCacheContainer container, ContainerKind kind, WebCacheEntry entry, DataEntryUpdateType result)
        {
            if (kind.Collection == null)
            {
                return;
            }

            bool edge = container.Partition == WebCachePartition.Edge;
            WebCacheBrowserOptions browser = Browser(container);
            string name = (edge ? "Edge" : "IE") + kind.Name;
            if (browser.dataCollectionRequired)
            {
                GetDataLogger(name, edge, kind.Collection.Value, browser.dataCollectionPath, browser.dataCollectionAnon, true).LogData(result, entry.Url, entry.CreationTime.ToLocalTime(), entry.AccessedTime.ToLocalTime(), entry.ExpiryTime.ToLocalTime());
            }

            if (edge ? _options.edgeAzureDataCollection : _options.ieAzureDataCollection)
            {
                GetDataLogger(name, edge, kind.Collection.Value, MitalixConfigurationSettings.GetAzureExportFolder(), false, false).LogData(result, entry.Url, entry.CreationTime.ToLocalTime(), entry.AccessedTime.ToLocalTime(), entry.ExpiryTime.ToLocalTime());
            }
        }

        private MitalixDataLogger GetDataLogger(string name, bool edge, DataCollectionType dataType, string folder, bool anonymous, bool headersRequired)
        {
            string key = name + folder;
            if (!_dataLoggers.TryGetValue(key, out MitalixDataLogger dataLogger))
            {
                dataLogger = new MitalixDataLogger(edge ? BrowserType.Edge : BrowserType.IE, dataType, folder, name, false, _options.logonTime, 1, anonymous, _options.sessionGuid, headersRequired);
                _dataLoggers[key] = dataLogger;
            }

            return dataLogger;
        }

        /// <summary>
        /// The size of the folders the containers keep their files in.
        /// </summary>
        public long CalculateWebCacheReferencedFolderSize(string outputPath)
        {
            return _containers.Select(container => container.Directory).Distinct(StringComparer.OrdinalIgnoreCase).Sum(folder => _fileSystem.GetDirectorySize(folder));
        }

        public long CalculateWebCacheFolderSize(string outputPath)
        {
            return _fileSystem.GetDirectorySize(outputPath);
        }

        public void UpdateDataCounterForWebCache(long size, DataEntryUpdateType updateType)
        {
            DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.IE_ProfileSize, updateType, size);
            DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.Edge_ProfileSize, updateType, size);
        }

        public void Dispose()
        {
            if (_webCacheDB != null)
            {
                _webCacheDB.Dispose();
                _webCacheDB = null;
            }
        }
    }
}
