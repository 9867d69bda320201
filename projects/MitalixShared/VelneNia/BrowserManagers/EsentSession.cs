using System;
using System.IO;
using System.Threading;
using Microsoft.Isam.Esent.Interop;
using LorlaTro;
using SolleNor;

namespace VelneNia.BrowserManagers
{
    public class EsentSession : IDisposable
    {
        private Session _session;
        private Instance _instance;
        private IMitalixFileSystem _mitalixFileSystem;
        private string _dbFile = string.Empty;

        public EsentSession(IMitalixFileSystem mitalixFileSystem, string dbFile)
        {
            _mitalixFileSystem = mitalixFileSystem;
            _dbFile = dbFile;
            SetSystemParameters();

            try
            {
                //Loop is required to ensure we can get in there.
                for (int i = 0; !InitInstanceFunction() && i < 10; i++)
                {
                    Thread.Sleep(500);
                }

                _session = new Session(_instance);
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.WARNING, ex, "Api.Init failed critically.");
            }
        }

        protected bool InitInstanceFunction()
        {
            try
            {
                _instance.Init();
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.INFO, ex, "Api.Init failed but this is not an issue but we do need the info.");
                return false;
            }

            return true;
        }

        public void Dispose()
        {
            _session?.Dispose();
            _session = null;
            _instance?.Dispose();
            _instance = null;
        }

        public Session Session()
        {
            return _session;
        }

        private void SetSystemParameters()
        {
            var dbPath = Path.GetDirectoryName(_dbFile) + Path.DirectorySeparatorChar;
            var logFilePath = Path.Combine(Path.GetDirectoryName(_dbFile), "LogFiles");

            if (!_mitalixFileSystem.DirectoryExists(logFilePath))
            {
                logFilePath = Path.GetDirectoryName(_dbFile);
            }

            logFilePath = logFilePath + Path.DirectorySeparatorChar;
            int pagesize = 0;
            Api.JetGetDatabaseFileInfo(_dbFile, out pagesize, JET_DbInfo.PageSize);
            SetGlobalJetSystemParameter(JET_param.DatabasePageSize, pagesize);
            _instance = new Instance("MitalixEsent", "Mitalix Esent Db Access", TermGrbit.Complete);
            SetInstanceJetSystemParameter(JET_param.TempPath, dbPath);
            SetInstanceJetSystemParameter(JET_param.LogFilePath, logFilePath);
            SetInstanceJetSystemParameter(JET_param.SystemPath, dbPath);
            SetInstanceJetSystemParameter(JET_param.AlternateDatabaseRecoveryPath, Path.GetDirectoryName(_dbFile));
            SetInstanceJetSystemParameter(JET_param.LogFileSize, 512);
            SetInstanceJetSystemParameter(JET_param.CircularLog, 1);
        }

        private void SetInstanceJetSystemParameter(JET_param paramid, string strvalue)
        {
            var retVal = Api.JetSetSystemParameter(_instance, JET_SESID.Nil, paramid, 0, strvalue);

            ReportJetFailure(paramid, strvalue, retVal);
        }

        private void SetInstanceJetSystemParameter(JET_param paramid, int parmValue)
        {
            var retVal = Api.JetSetSystemParameter(_instance, JET_SESID.Nil, paramid, parmValue, string.Empty);

            ReportJetFailure(paramid, parmValue.ToString(), retVal);
        }

        private void SetGlobalJetSystemParameter(JET_param paramid, int parmValue)
        {
            var retVal = Api.JetSetSystemParameter(JET_INSTANCE.Nil, JET_SESID.Nil, paramid, parmValue, string.Empty);

            ReportJetFailure(paramid, parmValue.ToString(), retVal);
        }

        private void ReportJetFailure(JET_param paramid, string intvalue, JET_wrn retVal)
        {
            if (retVal != JET_wrn.Success)
            {
                MitalixLogger.Log(LoggingLevel.WARNING, string.Format("Api.JetSetSystemParameter(JET_INSTANCE.Nil, JET_SESID.Nil, {0}, 0, {1})", paramid, intvalue));
            }
        }

    }
}
