namespace SolleNor
{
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
