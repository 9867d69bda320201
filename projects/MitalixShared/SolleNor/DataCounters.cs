using System;
using System.Collections.Generic;

namespace SolleNor
{
    /// <summary>
    /// Row, disk and compression counters per data entry, updated by the browser threads at the same time.
    /// </summary>
    public class DataCounters
    {
        public static DataCounters overallDataCounters = new DataCounters();

        public Dictionary<DbType, CompressionStats> compressionInfo = new Dictionary<DbType, CompressionStats>();
        public Dictionary<DataEntry, DataRowCounter> CounterInformation = new Dictionary<DataEntry, DataRowCounter>();

        public DataCounters()
        {
            foreach (DbType dbType in Enum.GetValues(typeof(DbType)))
            {
                compressionInfo[dbType] = new CompressionStats();
            }

            foreach (DataEntry dataEntry in Enum.GetValues(typeof(DataEntry)))
            {
                CounterInformation[dataEntry] = new DataRowCounter();
            }
        }

        public void UpdateCompressionStats(DbType dbType, long before, long after)
        {
            lock (this)
            {
                compressionInfo[dbType].before += before;
                compressionInfo[dbType].after += after;
            }
        }

        public void UpdateCounterTotals(DataEntry dataEntry, DataEntryUpdateType updateType, int count)
        {
            lock (this)
            {
                DataRowCounter counter = CounterInformation[dataEntry];
                counter.totalEntries += count;
                switch (updateType)
                {
                    case DataEntryUpdateType.Remaining: counter.remainingEntries += count; break;
                    case DataEntryUpdateType.Removed: counter.removedEntries += count; break;
                    case DataEntryUpdateType.Removed3rdParty: counter.removedThirdPartyEntries += count; break;
                    case DataEntryUpdateType.RemovedType: counter.removedTypeEntries += count; break;
                    case DataEntryUpdateType.Expired: counter.expiredEntries += count; break;
                    case DataEntryUpdateType.OrphanedOnDisk: counter.orphanedOnDiskEntries += count; break;
                    case DataEntryUpdateType.OrphanedInDB: counter.orphanedInDBEntries += count; break;
                }
            }
        }

        public void UpdateDiskTotals(DataEntry dataEntry, DataEntryUpdateType updateType, long size)
        {
            lock (this)
            {
                DataRowCounter counter = CounterInformation[dataEntry];
                switch (updateType)
                {
                    case DataEntryUpdateType.OriginalSize: counter.DiskSpaceTotal += size; break;
                    case DataEntryUpdateType.Remaining: counter.DiskSpaceRemaining += size; break;
                    case DataEntryUpdateType.DIRECT_SET: counter.DiskSpaceRemaining = size; break;
                    case DataEntryUpdateType.Removed:
                    case DataEntryUpdateType.RemovedSize: counter.DiskSpaceRemoved += size; break;
                    case DataEntryUpdateType.Removed3rdParty: counter.DiskSpaceThirdParty += size; break;
                    case DataEntryUpdateType.RemovedType: counter.DiskSpaceType += size; break;
                    case DataEntryUpdateType.Expired: counter.DiskSpaceExpired += size; break;
                    case DataEntryUpdateType.OrphanedOnDisk:
                    case DataEntryUpdateType.OrphanedInDB: counter.DiskSpaceOrphaned += size; break;
                }
            }
        }
    }

    public class DataRowCounter
    {
        public int totalEntries;     
        public int expiredEntries;   
        public int removedEntries;   
        public int removedThirdPartyEntries;
        public int removedTypeEntries;
        public int remainingEntries; 
        
        public int orphanedOnDiskEntries; 
        public int orphanedInDBEntries;
        
        public int FileTotalEntries;
        public int FileExpiredEntries;
        public int FileRemovedEntries;
        public int FileRemovedThirdPartyEntries;
        public int FileRemovedTypeEntries;
        public int FileRemainingEntries;
        public int FileOrphanedOnDiskEntries;
        public int FileOrphanedInDBEntries;

        public long DiskSpaceTotal;
        public long DiskSpaceExpired;
        public long DiskSpaceRemoved;
        public long DiskSpaceThirdParty;
        public long DiskSpaceType;
        public long DiskSpaceOrphaned;
        public long DiskSpaceRemaining;

        public DataRowCounter Copy()
        {
            return new DataRowCounter()
            {
                totalEntries = this.totalEntries,
                expiredEntries = this.expiredEntries,
                removedEntries = this.removedEntries,
                removedThirdPartyEntries = this.removedThirdPartyEntries,
                removedTypeEntries = this.removedTypeEntries,
                remainingEntries = this.remainingEntries,
                orphanedOnDiskEntries = this.orphanedOnDiskEntries,
                orphanedInDBEntries = this.orphanedInDBEntries,
                FileTotalEntries = this.FileTotalEntries,
                FileExpiredEntries = this.FileExpiredEntries,
                FileRemovedEntries = this.FileRemovedEntries,
                FileRemovedThirdPartyEntries = this.FileRemovedThirdPartyEntries,
                FileRemovedTypeEntries = this.FileRemovedTypeEntries,
                FileRemainingEntries = this.FileRemainingEntries,
                FileOrphanedOnDiskEntries = this.FileOrphanedOnDiskEntries,
                FileOrphanedInDBEntries = this.FileOrphanedInDBEntries,
                DiskSpaceTotal = this.DiskSpaceTotal,
                DiskSpaceExpired = this.DiskSpaceExpired,
                DiskSpaceRemoved = this.DiskSpaceRemoved,
                DiskSpaceThirdParty = this.DiskSpaceThirdParty,
                DiskSpaceType = this.DiskSpaceType,
                DiskSpaceOrphaned = this.DiskSpaceOrphaned,
                DiskSpaceRemaining = this.DiskSpaceRemaining
            };
        }

        public bool Compare(DataRowCounter target)
        {
            bool compareSuccess = false;
            if (target.totalEntries == this.totalEntries &&
            target.expiredEntries == this.expiredEntries &&
            target.removedEntries == this.removedEntries &&
            target.remainingEntries == this.remainingEntries &&
            target.removedThirdPartyEntries == this.removedThirdPartyEntries &&
            target.removedTypeEntries == this.removedTypeEntries &&
            target.orphanedOnDiskEntries == this.orphanedOnDiskEntries &&
            target.orphanedInDBEntries == this.orphanedInDBEntries &&
            target.FileTotalEntries == this.FileTotalEntries &&
            target.FileExpiredEntries == this.FileExpiredEntries &&
            target.FileRemovedEntries == this.FileRemovedEntries &&
            target.FileRemovedThirdPartyEntries == this.FileRemovedThirdPartyEntries &&
            target.FileRemovedTypeEntries == this.FileRemovedTypeEntries &&
            target.FileRemainingEntries == this.FileRemainingEntries &&
            target.FileOrphanedOnDiskEntries == this.FileOrphanedOnDiskEntries &&
            target.FileOrphanedInDBEntries == this.FileOrphanedInDBEntries &&
            target.DiskSpaceTotal == this.DiskSpaceTotal &&
            target.DiskSpaceExpired == this.DiskSpaceExpired &&
            target.DiskSpaceRemoved == this.DiskSpaceRemoved &&
            target.DiskSpaceThirdParty == this.DiskSpaceThirdParty &&
            target.DiskSpaceType == this.DiskSpaceType &&
            target.DiskSpaceOrphaned == this.DiskSpaceOrphaned &&
            target.DiskSpaceRemaining == this.DiskSpaceRemaining)
            {
                compareSuccess = true;
            }
            return compareSuccess;
        }
    }

    public class CompressionStats
    {
        public long before;
        public long after;

            public CompressionStats Copy()
        {
            return new CompressionStats()
            {
                before = this.before,
                after = this.after
            };
        }

        public bool Compare(CompressionStats target)
        {
            bool compareSuccess = false;
            if (target.before == this.before &&
            target.after == this.after)
            {
                compareSuccess = true;
            }
            return compareSuccess;
         }
    }
}
