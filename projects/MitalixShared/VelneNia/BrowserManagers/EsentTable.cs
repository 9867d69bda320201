using System;
using System.Collections.Generic;
using Microsoft.Isam.Esent.Interop;
using SolleNor;

namespace VelneNia.BrowserManagers
{
    public class EsentTable : IDisposable
    {
        private Session _session;
        public JET_TABLEID _tableId = JET_TABLEID.Nil;
        private JET_DBID _databaseId = JET_DBID.Nil;
        private String _tableName;
        private OpenTableGrbit _options;
        private IDictionary<string, JET_COLUMNID> _columnNames;

        public EsentTable(Session session, JET_DBID databaseId, String tableName, OpenTableGrbit options)
        {
            _session = session;
            _databaseId = databaseId;
            _tableName = tableName;
            _options = options;
            OpenTable();
        }

        private bool OpenTable()
        {
            if (!Api.TryOpenTable(_session, _databaseId, _tableName, _options, out _tableId))
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Esent: Failed to open table {0}.", _tableName));
                _tableId = JET_TABLEID.Nil;
                return false;
            }

            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Successfully opened {0}.", _tableName));
            MoveBeforeFirstRow();
            return true;
        }

        private void CloseTable()
        {
            if (_tableId != JET_TABLEID.Nil)
            {
                MitalixLogger.Log(LoggingLevel.INFO, string.Format("Esent: Closing table id {0}.", _tableId));
                Api.JetCloseTable(_session, _tableId);
                _tableId = JET_TABLEID.Nil;
            }
        }

        private void MoveBeforeFirstRow()
        {
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Moving to before the first row of table: {0}.", _tableName));
            Api.MoveBeforeFirst(_session, _tableId);
        }

        public bool MoveNextRow()
        {
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Moving to next row of table: {0}.", _tableName));
            return Api.TryMoveNext(_session, _tableId);
        }

        public string GetColumnDataAsString(JET_COLUMNID columnId)
        {
            if (_tableId == JET_TABLEID.Nil)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Esent: Failed to get string column data for table {0}", _tableName));
                return string.Empty;
            }

            var s = Api.RetrieveColumnAsString(_session, _tableId, columnId) ?? string.Empty;
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Read string value {0}", s));
            return s;
        }

        public bool GetColumnDataAsBoolean(JET_COLUMNID columnId)
        {
            if (_tableId == JET_TABLEID.Nil)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Esent: Failed to get boolean column data for table {0}", _tableName));
                return false;
            }

            var s = Api.RetrieveColumnAsBoolean(_session, _tableId, columnId) ?? false;
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Read boolean value {0}", s.ToString()));
            return s;
        }

        public int GetColumnDataAsInt32(JET_COLUMNID columnId)
        {
            if (_tableId == JET_TABLEID.Nil)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Esent: Failed to get Int32 column data for table {0}", _tableName));
                return 0;
            }

            int s = Api.RetrieveColumnAsInt32(_session, _tableId, columnId) ?? 0;
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Read Int32 value {0}", s.ToString()));
            return s;
        }

        public long GetColumnDataAsInt64(JET_COLUMNID columnId)
        {
            if (_tableId == JET_TABLEID.Nil)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Esent: Failed to get Int64 column data for table {0}", _tableName));
                return 0;
            }

            long s = Api.RetrieveColumnAsInt64(_session, _tableId, columnId) ?? 0;
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Read Int64 value {0}", s.ToString()));
            return s;
        }

        public Guid GetColumnDataAsGuid(JET_COLUMNID columnId)
        {
            if (_tableId == JET_TABLEID.Nil)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Esent: Failed to get Guid column data for table {0}", _tableName));
                return new Guid();
            }

            Guid s = Api.RetrieveColumnAsGuid(_session, _tableId, columnId) ?? new Guid();
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Read Guid value {0}", s.ToString()));
            return s;
        }

        private bool GetColumnNames()
        {
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Esent: Getting column names for table {0}", _tableName));

            if (_columnNames != null)
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, "Esent: Already loaded column names. Skipping.");
                return true;
            }

            if (_tableId == JET_TABLEID.Nil)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, string.Format("Esent: Failed to get column names for table {0}", _tableName));
                return false;
            }

            _columnNames = Api.GetColumnDictionary(_session, _tableId);
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Successfully read columns names for table: {0}", _tableName));
            return true;
        }

        public JET_COLUMNID GetColumnId(string columnName)
        {
            MitalixLogger.Log(LoggingLevel.DEBUG,
                string.Format("Esent: Getting column id for column {0} in table {1}", columnName, _tableName));

            if (!GetColumnNames())
            {
                MitalixLogger.Log(LoggingLevel.WARNING, string.Format("Esent: Unable to get column id for column {0}. Unable to read column names.", columnName));
                return JET_COLUMNID.Nil;
            }

            JET_COLUMNID colId = _columnNames.ContainsKey(columnName) ? _columnNames[columnName] : JET_COLUMNID.Nil;

            if (colId == JET_COLUMNID.Nil)
            {
                MitalixLogger.Log(LoggingLevel.WARNING, string.Format("Esent: Failed to get column id for column {0}", columnName));
                return colId;
            }

            MitalixLogger.Log(LoggingLevel.DEBUG,
                string.Format("Esent: Successfully read column id for column {0}. Column id: {1}", columnName, colId.ToString()));
            return colId;
        }

        public bool InsertRow(Dictionary<JET_COLUMNID, object> data)
        {
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Esent: Inserting row into table {0}", _tableId));

            Api.JetPrepareUpdate(_session, _tableId, JET_prep.Insert);

            try
            {
                foreach (var item in data)
                {
                    if (!SetColumnValue(item.Key, item.Value))
                    {
                        MitalixLogger.Log(LoggingLevel.WARNING, string.Format("Esent: Unknown object type. Couldn't insert data {0}: {1}. Rolling back changes.", item.Key, item.Value.ToString()));
                        Api.JetPrepareUpdate(_session, _tableId, JET_prep.Cancel);
                        return false;
                    }
                }

                MitalixLogger.Log(LoggingLevel.DEBUG, "Inserting.");
                Api.JetUpdate(_session, _tableId);
            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.WARNING, e, "Esent: Exception thrown inserting data. Rolling back changes.");
                Api.JetPrepareUpdate(_session, _tableId, JET_prep.Cancel);
                return false;
            }

            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Successfully added new row in esent database {0}.", _tableId));
            return true;
        }

        public bool FindRow(JET_COLUMNID colId, object value)
        {
            MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Finding row in table {0}", _tableId));
            while (Api.TryMoveNext(_session, _tableId))
            {
                var res = GetColumnValue(colId, value.GetType());
                if (value.ToString().Equals(res?.ToString(), StringComparison.CurrentCultureIgnoreCase))
                {
                    MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Column value {0} matches {1}. Row found.", res, value));
                    return true;
                }
            }
            MitalixLogger.Log(LoggingLevel.INFO, "Unable to find row.");
            return false;
        }

        public bool UpdateRow(JET_COLUMNID colId, object value)
        {
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Esent: Updating row in table {0}", _tableId));

            Api.JetPrepareUpdate(_session, _tableId, JET_prep.Replace);

            try
            {
                if (!SetColumnValue(colId, value))
                {
                    MitalixLogger.Log(LoggingLevel.ERROR, "Esent: Failed to update row. Rolling back changes.");
                    Api.JetPrepareUpdate(_session, _tableId, JET_prep.Cancel);
                    return false;
                }

                MitalixLogger.Log(LoggingLevel.DEBUG, "Updating.");
                Api.JetUpdate(_session, _tableId);
                MitalixLogger.Log(LoggingLevel.INFO, string.Format("Successfully updated row in esent database {0}.", _tableId));
            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.WARNING, e, "Esent: Exception thrown udpating data. Rolling back changes.");
                Api.JetPrepareUpdate(_session, _tableId, JET_prep.Cancel);
                return false;
            }
            return true;
        }

        private object GetColumnValue(JET_COLUMNID colId, Type type)
        {
            if (type == typeof(String))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Getting String Value in Column {0}.", colId));
                return Api.RetrieveColumnAsString(_session, _tableId, colId);
            }

            if (type == typeof(Guid))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Setting Guid Value in Column {0}.", colId));
                return Api.RetrieveColumnAsGuid(_session, _tableId, colId);
            }

            if (type == typeof(Boolean))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Setting Boolean Value in Column {0}.", colId));
                return Api.RetrieveColumnAsBoolean(_session, _tableId, colId);
            }
            else if (type == typeof(Int64))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Setting Long Value in Column {0}.", colId));
                return Api.RetrieveColumnAsInt64(_session, _tableId, colId);
            }
            else if (type == typeof(Int32))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Setting Int Value in Column {0}.", colId));
                return Api.RetrieveColumnAsInt32(_session, _tableId, colId);
            }

            MitalixLogger.Log(LoggingLevel.WARNING, string.Format("Esent: Unknown object type. Couldn't find column {0}'s type.", colId));
            return null;
        }

        private bool SetColumnValue(JET_COLUMNID colId, object data)
        {
            var type = data.GetType();
            if (type == typeof(String))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Setting String Value in Column {0}. Data: {1}.", colId, data));
                Api.SetColumn(_session, _tableId, colId, (String)data, System.Text.Encoding.Unicode);
            }
            else if (type == typeof(Guid))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Setting Guid Value in Column {0}. Data: {1}.", colId, data.ToString()));
                Api.SetColumn(_session, _tableId, colId, (Guid)data);
            }
            else if (type == typeof(Boolean))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Setting Boolean Value in Column {0}. Data: {1}.", colId, data));
                Api.SetColumn(_session, _tableId, colId, (Boolean)data);
            }
            else if ((type == typeof(Int64) || type == typeof(long)) && long.TryParse(data.ToString(), out long longvalue))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Setting Long Value in Column {0}. Data: {1}.", colId, data));
                Api.SetColumn(_session, _tableId, colId, longvalue);
            }
            else if ((type == typeof(Int32) || type == typeof(int)) && int.TryParse(data.ToString(), out int intvalue))
            {
                MitalixLogger.Log(LoggingLevel.DEBUG, string.Format("Esent: Setting Int Value in Column {0}. Data: {1}.", colId, data));
                Api.SetColumn(_session, _tableId, colId, intvalue);
            }
            else
            {
                MitalixLogger.Log(LoggingLevel.WARNING, string.Format("Esent: Unknown object type. Couldn't set column {0}'s value.", colId));
                return false;
            }
            return true;
        }

        public bool DeleteCurrentRow()
        {
            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Esent: Deleting current row in table {0}", _tableId));

            try
            {
                Api.JetDelete(_session, _tableId);
            }
            catch (Exception e)
            {
                MitalixLogger.Log(LoggingLevel.WARNING, e, "Esent: Exception thrown deleting row. Rolling back changes.");
                return false;
            }

            MitalixLogger.Log(LoggingLevel.INFO, string.Format("Esent: Successfully deleted current row in table {0}", _tableId));
            return true;
        }

        public void Dispose()
        {
            CloseTable();
        }

    }
}
