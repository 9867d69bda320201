using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using LorlaTro;
using Microsoft.Isam.Esent.Interop;
using SolleNor;
using VelneNia.BrowserManagers;

namespace MitalixDb
{
    /// <summary>Whose data a WebCache container holds.</summary>
    public enum WebCachePartition
    {
        IE,
        Edge,
        StoreApp
    }

    /// <summary>A row of the WebCache's Containers table.</summary>
    public class WebCacheContainer
    {
        public long ContainerId;
        public string Name;
        public string Directory;
        public WebCachePartition Partition;
        public string PackageName;
    }

    /// <summary>A row of a Container_&lt;id&gt; table; times are Windows FILETIMEs converted to UTC.</summary>
    public class WebCacheEntry
    {
        public long EntryId;
        public string Url;
        public string FileName;
        public long FileSize;
        public DateTime CreationTime;
        public DateTime AccessedTime;
        public DateTime ExpiryTime;
    }

    /// <summary>
    /// The IE/Edge WebCache database (WebCacheV01.dat) through the ESENT wrappers.
    /// </summary>
    public class WebCacheDB : IDisposable
    {
        public static bool esentEventLogging;

        private readonly string _webCacheFile;
        private readonly OpenTableGrbit _tableAccess;
        private EsentDb _db;

        public WebCacheDB(string webCacheFile, bool readOnly)
        {
            _webCacheFile = webCacheFile;
            _tableAccess = readOnly ? OpenTableGrbit.ReadOnly : OpenTableGrbit.Updatable;
            _db = new EsentDb(webCacheFile, new MitalixFileSystem(new FileSystem()), webCacheFile);
        }

        public bool IsOpen
        {
            get { return _db != null && _db.GetDbId() != JET_DBID.Nil; }
        }

        public static DateTime FromFileTime(long fileTime)
        {
            return fileTime <= 0 ? DateTime.MinValue : DateTime.FromFileTimeUtc(fileTime);
        }

        public List<WebCacheContainer> GetContainers()
        {
            var containers = new List<WebCacheContainer>();
            using (var table = new EsentTable(_db.GetSession(), _db.GetDbId(), "Containers", OpenTableGrbit.ReadOnly))
            {
                while (table._tableId != JET_TABLEID.Nil && table.MoveNextRow())
                {
                    string directory = table.GetColumnDataAsString(table.GetColumnId("Directory"));
                    var container = new WebCacheContainer
                    {
                        ContainerId = table.GetColumnDataAsInt64(table.GetColumnId("ContainerId")),
                        Name = table.GetColumnDataAsString(table.GetColumnId("Name")),
                        Directory = directory,
                        Partition = WebCachePartition.IE,
                    };

                    // Edge (and Store apps) keep their data under their package folder: …\Packages\<package>\AC\…
                    string windowsPath = directory.Replace('/', '\\');
                    int packages = windowsPath.IndexOf(@"\Packages\", StringComparison.OrdinalIgnoreCase);
                    if (packages >= 0)
                    {
                        container.PackageName = windowsPath.Substring(packages + 10).Split('\\')[0];
                        container.Partition = container.PackageName.StartsWith("Microsoft.MicrosoftEdge_", StringComparison.OrdinalIgnoreCase) ? WebCachePartition.Edge : WebCachePartition.StoreApp;
                    }

                    LogEsentEvent(string.Format("Container {0} '{1}' ({2}) in {3}", container.ContainerId, container.Name, container.Partition, directory));
                    containers.Add(container);
                }
            }

            return containers;
        }

        public List<WebCacheEntry> GetEntries(WebCacheContainer container)
        {
            var entries = new List<WebCacheEntry>();
            using (var table = new EsentTable(_db.GetSession(), _db.GetDbId(), "Container_" + container.ContainerId, OpenTableGrbit.ReadOnly))
            {
                while (table._tableId != JET_TABLEID.Nil && table.MoveNextRow())
                {
                    entries.Add(new WebCacheEntry
                    {
                        EntryId = table.GetColumnDataAsInt64(table.GetColumnId("EntryId")),
                        Url = table.GetColumnDataAsString(table.GetColumnId("Url")),
                        FileName = table.GetColumnDataAsString(table.GetColumnId("Filename")),
                        FileSize = table.GetColumnDataAsInt64(table.GetColumnId("FileSize")),
                        CreationTime = FromFileTime(table.GetColumnDataAsInt64(table.GetColumnId("CreationTime"))),
                        AccessedTime = FromFileTime(table.GetColumnDataAsInt64(table.GetColumnId("AccessedTime"))),
                        ExpiryTime = FromFileTime(table.GetColumnDataAsInt64(table.GetColumnId("ExpiryTime"))),
                    });
                }
            }

            return entries;
        }

        public bool DeleteEntries(WebCacheContainer container, ICollection<long> entryIds)
        {
            bool success = true;
            using (var table = new EsentTable(_db.GetSession(), _db.GetDbId(), "Container_" + container.ContainerId, _tableAccess))
            {
                JET_COLUMNID entryId = table.GetColumnId("EntryId");
                while (table._tableId != JET_TABLEID.Nil && table.MoveNextRow())
                {
                    if (entryIds.Contains(table.GetColumnDataAsInt64(entryId)))
                    {
                        success &= table.DeleteCurrentRow();
                    }
                }
            }

            LogEsentEvent(string.Format("Deleted {0} entries of container {1}", entryIds.Count, container.ContainerId));
            return success;
        }

        public void BeginTransaction()
        {
            _db.BeginTransaction();
        }

        public bool EndTransaction(bool commit)
        {
            return _db.EndTransaction(commit);
        }

        /// <summary>
        /// Writes a compacted copy of the database, of the same name, into the given folder.
        /// </summary>
        public bool Compact(string folder)
        {
            try
            {
                System.IO.Directory.CreateDirectory(folder);
                string compacted = Path.Combine(folder, Path.GetFileName(_webCacheFile));
                Api.JetCompact(_db.GetSession(), _webCacheFile, compacted, null, null, CompactGrbit.None);
                DataCounters.overallDataCounters.UpdateCompressionStats(DbType.WebCache, FileManager.GetFileSize(_webCacheFile), FileManager.GetFileSize(compacted));
                return true;
            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, e, "Compacting the WebCache database");
                return false;
            }
        }

        private static void LogEsentEvent(string message)
        {
            if (esentEventLogging)
            {
                MitalixLogger.Log(LoggingLevel.VERBOSE, "Esent: " + message);
            }
        }

        public void Dispose()
        {
            if (_db != null)
            {
                _db.Dispose();
                _db = null;
            }
        }
    }
}
