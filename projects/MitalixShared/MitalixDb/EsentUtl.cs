using System.IO.Abstractions;
using LorlaTro;
using Microsoft.Isam.Esent.Interop;
using SolleNor;
using VelneNia.BrowserManagers;

namespace MitalixDb
{
    public class EsentUtl
    {
        /// <summary>
        /// Brings the database to a clean state: opening it through ESENT replays its transaction logs.
        /// False when it is locked by another process or cannot be recovered.
        /// </summary>
        public bool RecoverDB(string dbFile)
        {
            using (var db = new EsentDb(dbFile, new MitalixFileSystem(new FileSystem()), dbFile))
            {
                bool recovered = db.GetDbId() != JET_DBID.Nil;
                MitalixLogger.Log(recovered ? LoggingLevel.VERBOSE : LoggingLevel.ERROR, string.Format("Recovering {0}: {1}", dbFile, recovered ? "done" : "failed"));
                return recovered;
            }
        }
    }
}
