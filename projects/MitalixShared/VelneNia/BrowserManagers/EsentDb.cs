using System;
using Microsoft.Isam.Esent.Interop;
using Microsoft.Isam.Esent.Interop.Windows7;
using LorlaTro;
using SolleNor;

namespace VelneNia.BrowserManagers
{
    public class EsentDb : IDisposable
    {
        private string _dbFileSpec = string.Empty;
        private JET_DBID _dbId = JET_DBID.Nil;
        private EsentSession _session;

        public EsentDb(string fileSpec, IMitalixFileSystem mitalixFileSystem, string dbFile)
        {
            _dbFileSpec = fileSpec;

            _session = new EsentSession(mitalixFileSystem, dbFile);

            if (_session.Session() != null)
            {
                OpenDb();
            }
        }

        public JET_DBID GetDbId()
        {
            return _dbId;
        }

        public Session GetSession()
        {
            return _session.Session();
        }

        private void OpenDb()
        {
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Opening DB '{0}'", _dbFileSpec));

            try
            {
                var ret = Api.JetAttachDatabase(_session.Session(), _dbFileSpec, AttachDatabaseGrbit.DeleteCorruptIndexes | Windows7Grbits.EnableAttachDbBackgroundMaintenance);

                if (ret != JET_wrn.Success)
                {
                    MitalixLogger.Log(LoggingLevel.WARNING, string.Format("Esent: Failed to attach to database {0}. Error: {1}.", _dbFileSpec, ret));
                    return;
                }

                ret = Api.JetOpenDatabase(_session.Session(), _dbFileSpec, null, out _dbId, OpenDatabaseGrbit.None);

                if (ret != JET_wrn.Success)
                {
                    MitalixLogger.Log(LoggingLevel.WARNING, string.Format("Esent: Failed to open database {0}. Error: {1}.", _dbFileSpec, ret));
                    CloseDb();
                }

                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Successfully opened database {0}.", _dbFileSpec));
            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.WARNING, e, string.Format("Esent: Failed to open DB '{0}'", _dbFileSpec));
                CloseDb();
            }

            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Opening DB '{0}' ... completed", _dbFileSpec));
        }

        private void CloseDb()
        {
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Closing DB '{0}'", _dbFileSpec));

            try
            {
                if (_dbId != JET_DBID.Nil)
                {
                    Api.JetCloseDatabase(_session.Session(), _dbId, CloseDatabaseGrbit.None);
                    _dbId = JET_DBID.Nil;
                }

                Api.JetDetachDatabase(_session.Session(), _dbFileSpec);
            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, e, "Esent: Closing DB Failed");
            }

            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Closing DB '{0}' ... completed", _dbFileSpec));
        }

        public void Dispose()
        {
            CloseDb();

            if (_session != null)
            {
                _session.Dispose();
            }
        }

        public void BeginTransaction()
        {
            if (_session.Session() != null)
            {
                Api.JetBeginTransaction(_session.Session());
            }
        }

        public bool EndTransaction(bool commit)
        {
            try
            {
                if (_session.Session() == null)
                {
                    return false;
                }

                if (commit)
                {
                    MitalixLogger.Log(LoggingLevel.DEBUG, "Esent: Commiting changes to ESENT database.");
                    Api.JetCommitTransaction(_session.Session(), CommitTransactionGrbit.None);
                    MitalixLogger.Log(LoggingLevel.DEBUG, "Esent: Successfully committed changes to ESENT database.");
                    return true;
                }

                MitalixLogger.Log(LoggingLevel.WARNING, "Esent: Rolling back changes to esent database because of earlier error.");
                Api.JetRollback(_session.Session(), RollbackTransactionGrbit.RollbackAll);
                return false;
            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.WARNING, e, "Esent: Exception throw commiting to ESENT database. Rolling back.");
                Api.JetRollback(_session.Session(), RollbackTransactionGrbit.RollbackAll);
                return false;
            }
        }

    }
}
