using Microsoft.Isam.Esent.Interop;
using System;

namespace VelneNia.BrowserManagers
{
    public class MitalixSpartanDb : IDisposable
    {
        private Session _masterSession = null;
        private string _dbFileSpec = string.Empty;
        private JET_DBID _dbId = JET_DBID.Nil;

        public MitalixSpartanDb(string fileSpec, Session masterSession)
        {
            _masterSession = masterSession;
            _dbFileSpec = fileSpec;

            OpenDb();
        }

        protected void OpenDb()
        {
            SolleNor.MitalixLogger.Log(SolleNor.LoggingLevel.DEBUG, string.Format("Edge: Opening DB '{0}'", _dbFileSpec));
            try
            {
                JET_wrn ret = Api.JetOpenDatabase(_masterSession, _dbFileSpec, null, out _dbId, OpenDatabaseGrbit.None);
                if (ret != JET_wrn.Success)
                {
                    SolleNor.MitalixLogger.Log(SolleNor.LoggingLevel.FATAL, string.Format("Edge: API error {0}, Open DB", ret));
                    CloseDb();
                }
            }
            catch (Exception ex)
            {
                SolleNor.MitalixLogger.Log(SolleNor.LoggingLevel.FATAL, ex, string.Format("Edge: Failed to open DB '{0}'", _dbFileSpec));
                CloseDb();
            }
            SolleNor.MitalixLogger.Log(SolleNor.LoggingLevel.DEBUG, string.Format("Edge: Opening DB '{0}' ... completed", _dbFileSpec));
        }

        protected void CloseDb()
        {
            SolleNor.MitalixLogger.Log(SolleNor.LoggingLevel.DEBUG, string.Format("Edge: Closing DB '{0}'", _dbFileSpec));
            try
            {
                if (_dbId != JET_DBID.Nil)
                {
                    Api.JetCloseDatabase(_masterSession, _dbId, CloseDatabaseGrbit.None);
                    _dbId = JET_DBID.Nil;
                }
            }
            catch (Exception ex)
            {
                SolleNor.MitalixLogger.Log(SolleNor.LoggingLevel.WARN, ex, "Edge: Closing DB Failed");
            }
            SolleNor.MitalixLogger.Log(SolleNor.LoggingLevel.DEBUG, string.Format("Edge: Closing DB '{0}' ... completed", _dbFileSpec));
        }



        public JET_DBID GetDbId()
        {
            return _dbId;
        }

        public void Dispose()
        {
            CloseDb();
        }
    }

}
