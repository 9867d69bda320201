// Stand-in for the Windows ESENT database engine (Microsoft.Isam.Esent.Interop, ManagedEsent over esent.dll),
// which cannot run on this machine. Only the members the code calls. A database is a JSON file at the
// database's path: { "Tables": { "<name>": { "Columns": { "<column>": "<type>" }, "Rows": [ { "<column>": value } ] } } }.
// Attach/open loads it into the session; a cursor walks a table's rows in order; insert/replace/delete change
// the session's copy, which is written to the file when the outermost transaction commits (at once outside a
// transaction) and reloaded from the file on rollback.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Isam.Esent.Interop
{
    public enum JET_wrn
    {
        Success = 0,
        DatabaseNotFound = -1203,
        FileNotFound = -1811,
    }

    public enum JET_param
    {
        SystemPath = 0,
        TempPath = 1,
        LogFilePath = 2,
        CircularLog = 17,
        LogFileSize = 11,
        DatabasePageSize = 64,
        AlternateDatabaseRecoveryPath = 113,
    }

    public enum JET_DbInfo
    {
        PageSize = 17,
    }

    public enum JET_prep
    {
        Insert = 0,
        Replace = 2,
        Cancel = 3,
    }

    [Flags]
    public enum OpenTableGrbit
    {
        None = 0,
        Updatable = 0x4,
        ReadOnly = 0x8,
        Sequential = 0x8000,
    }

    [Flags]
    public enum AttachDatabaseGrbit
    {
        None = 0,
        DeleteCorruptIndexes = 0x10,
    }

    public enum OpenDatabaseGrbit
    {
        None = 0,
    }

    public enum CloseDatabaseGrbit
    {
        None = 0,
    }

    public enum CommitTransactionGrbit
    {
        None = 0,
    }

    public enum RollbackTransactionGrbit
    {
        None = 0,
        RollbackAll = 1,
    }

    public enum TermGrbit
    {
        None = 0,
        Complete = 1,
    }

    public enum CompactGrbit
    {
        None = 0,
    }

    public delegate JET_wrn JET_PFNSTATUS(JET_SESID sesid, int snp, int snt, object data);

    public class JET_CONVERT
    {
    }

    /// <summary>A handle: a number, 0 for Nil.</summary>
    public abstract class JET_HANDLE<T> : IEquatable<T> where T : JET_HANDLE<T>
    {
        public int Value { get; protected set; }

        public bool Equals(T other) => !ReferenceEquals(other, null) && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as T);
        public override int GetHashCode() => Value;
        public override string ToString() => Value.ToString();
        public static bool operator ==(JET_HANDLE<T> left, JET_HANDLE<T> right) => (left?.Value ?? 0) == (right?.Value ?? 0);
        public static bool operator !=(JET_HANDLE<T> left, JET_HANDLE<T> right) => !(left == right);
    }

    public sealed class JET_INSTANCE : JET_HANDLE<JET_INSTANCE>
    {
        public static readonly JET_INSTANCE Nil = new JET_INSTANCE(0);
        internal JET_INSTANCE(int value) { Value = value; }
    }

    public sealed class JET_SESID : JET_HANDLE<JET_SESID>
    {
        public static readonly JET_SESID Nil = new JET_SESID(0);
        internal JET_SESID(int value) { Value = value; }
    }

    public sealed class JET_DBID : JET_HANDLE<JET_DBID>
    {
        public static readonly JET_DBID Nil = new JET_DBID(0);
        internal JET_DBID(int value) { Value = value; }
    }

    public sealed class JET_TABLEID : JET_HANDLE<JET_TABLEID>
    {
        public static readonly JET_TABLEID Nil = new JET_TABLEID(0);
        internal JET_TABLEID(int value) { Value = value; }
    }

    public sealed class JET_COLUMNID : JET_HANDLE<JET_COLUMNID>
    {
        public static readonly JET_COLUMNID Nil = new JET_COLUMNID(0);
        internal JET_COLUMNID(int value) { Value = value; }
    }

    public class Instance : IDisposable
    {
        private static int lastInstance;
        private readonly JET_INSTANCE _instance = new JET_INSTANCE(System.Threading.Interlocked.Increment(ref lastInstance));

        public Instance(string name, string displayName, TermGrbit termGrbit)
        {
        }

        public void Init()
        {
        }

        public void Dispose()
        {
        }

        public static implicit operator JET_INSTANCE(Instance instance) => instance._instance;
    }

    public class Session : IDisposable
    {
        private static int lastSession;
        internal readonly JET_SESID Id = new JET_SESID(System.Threading.Interlocked.Increment(ref lastSession));
        internal readonly Dictionary<string, JObject> Databases = new Dictionary<string, JObject>();
        internal int TransactionLevel;

        public Session(JET_INSTANCE instance)
        {
            Api.Sessions[Id] = this;
        }

        public void Dispose()
        {
            Api.Sessions.Remove(Id);
        }

        public static implicit operator JET_SESID(Session session) => session.Id;

        internal void Save(string path) => File.WriteAllText(path, Databases[path].ToString(Formatting.Indented));

        internal void Reload(string path) => Databases[path] = JObject.Parse(File.ReadAllText(path));
    }

    public static class Api
    {
        internal static readonly Dictionary<JET_SESID, Session> Sessions = new Dictionary<JET_SESID, Session>();
        private static readonly Dictionary<JET_DBID, Tuple<Session, string>> databases = new Dictionary<JET_DBID, Tuple<Session, string>>();
        private static readonly Dictionary<JET_TABLEID, Cursor> cursors = new Dictionary<JET_TABLEID, Cursor>();
        private static int lastHandle;

        /// <summary>An open table: its rows, the current position and the update being prepared.</summary>
        private class Cursor
        {
            public Session Session;
            public string Path;
            public string TableName;
            public JObject Table;
            public bool ReadOnly;
            public int Position = -1;
            public JObject Pending;
            public bool PendingInsert;

            public JArray Rows => (JArray)Table["Rows"];
            public List<string> Columns => ((JObject)Table["Columns"]).Properties().Select(column => column.Name).ToList();
            public JObject Current => Position >= 0 && Position < Rows.Count ? (JObject)Rows[Position] : throw new InvalidOperationException("Esent: no current record");
        }

        public static JET_wrn JetSetSystemParameter(JET_INSTANCE instance, JET_SESID sesid, JET_param paramid, int paramValue, string paramString)
        {
            return JET_wrn.Success;
        }

        public static JET_wrn JetGetDatabaseFileInfo(string databaseName, out int value, JET_DbInfo infoLevel)
        {
            value = 8192;
            return File.Exists(databaseName) ? JET_wrn.Success : JET_wrn.FileNotFound;
        }

        public static JET_wrn JetAttachDatabase(JET_SESID sesid, string database, AttachDatabaseGrbit grbit)
        {
            if (!File.Exists(database))
            {
                return JET_wrn.FileNotFound;
            }

            Sessions[sesid].Reload(database);
            return JET_wrn.Success;
        }

        public static JET_wrn JetOpenDatabase(JET_SESID sesid, string database, string connect, out JET_DBID dbid, OpenDatabaseGrbit grbit)
        {
            dbid = JET_DBID.Nil;
            if (!Sessions[sesid].Databases.ContainsKey(database))
            {
                return JET_wrn.DatabaseNotFound;
            }

            dbid = new JET_DBID(++lastHandle);
            databases[dbid] = Tuple.Create(Sessions[sesid], database);
            return JET_wrn.Success;
        }

        public static void JetCloseDatabase(JET_SESID sesid, JET_DBID dbid, CloseDatabaseGrbit grbit)
        {
            databases.Remove(dbid);
        }

        public static void JetDetachDatabase(JET_SESID sesid, string database)
        {
            Sessions[sesid].Databases.Remove(database);
        }

        /// <summary>Writes the committed state of the source database to the destination file, compactly.</summary>
        public static void JetCompact(JET_SESID sesid, string sourceDatabase, string destinationDatabase, JET_PFNSTATUS statusCallback, JET_CONVERT ignored, CompactGrbit grbit)
        {
            File.WriteAllText(destinationDatabase, JObject.Parse(File.ReadAllText(sourceDatabase)).ToString(Formatting.None));
        }

        public static void JetBeginTransaction(JET_SESID sesid)
        {
            Sessions[sesid].TransactionLevel++;
        }

        public static void JetCommitTransaction(JET_SESID sesid, CommitTransactionGrbit grbit)
        {
            Session session = Sessions[sesid];
            if (--session.TransactionLevel <= 0)
            {
                session.TransactionLevel = 0;
                session.Databases.Keys.ToList().ForEach(session.Save);
            }
        }

        public static void JetRollback(JET_SESID sesid, RollbackTransactionGrbit grbit)
        {
            Session session = Sessions[sesid];
            session.TransactionLevel = 0;
            session.Databases.Keys.ToList().ForEach(session.Reload);
            foreach (Cursor cursor in cursors.Values.Where(cursor => cursor.Session == session))
            {
                cursor.Table = (JObject)session.Databases[cursor.Path]["Tables"][cursor.TableName];
                cursor.Position = -1;
                cursor.Pending = null;
            }
        }

        public static bool TryOpenTable(JET_SESID sesid, JET_DBID dbid, string tablename, OpenTableGrbit grbit, out JET_TABLEID tableid)
        {
            tableid = JET_TABLEID.Nil;
            if (!databases.TryGetValue(dbid, out Tuple<Session, string> database) || !(database.Item1.Databases[database.Item2]["Tables"]?[tablename] is JObject table))
            {
                return false;
            }

            tableid = new JET_TABLEID(++lastHandle);
            cursors[tableid] = new Cursor { Session = database.Item1, Path = database.Item2, TableName = tablename, Table = table, ReadOnly = grbit.HasFlag(OpenTableGrbit.ReadOnly) };
            return true;
        }

        public static void JetCloseTable(JET_SESID sesid, JET_TABLEID tableid)
        {
            cursors.Remove(tableid);
        }

        public static IDictionary<string, JET_COLUMNID> GetColumnDictionary(JET_SESID sesid, JET_TABLEID tableid)
        {
            List<string> columns = cursors[tableid].Columns;
            return Enumerable.Range(0, columns.Count).ToDictionary(i => columns[i], i => new JET_COLUMNID(i + 1), StringComparer.OrdinalIgnoreCase);
        }

        public static void MoveBeforeFirst(JET_SESID sesid, JET_TABLEID tableid)
        {
            cursors[tableid].Position = -1;
        }

        public static bool TryMoveNext(JET_SESID sesid, JET_TABLEID tableid)
        {
            Cursor cursor = cursors[tableid];
            cursor.Position = Math.Min(cursor.Position + 1, cursor.Rows.Count);
            return cursor.Position < cursor.Rows.Count;
        }

        private static JToken Retrieve(JET_TABLEID tableid, JET_COLUMNID columnid)
        {
            Cursor cursor = cursors[tableid];
            JToken value = cursor.Current[cursor.Columns[columnid.Value - 1]];
            return value == null || value.Type == JTokenType.Null ? null : value;
        }

        public static string RetrieveColumnAsString(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid) => (string)Retrieve(tableid, columnid);

        public static bool? RetrieveColumnAsBoolean(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid) => (bool?)Retrieve(tableid, columnid);

        public static int? RetrieveColumnAsInt32(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid) => (int?)Retrieve(tableid, columnid);

        public static long? RetrieveColumnAsInt64(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid) => (long?)Retrieve(tableid, columnid);

        public static Guid? RetrieveColumnAsGuid(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid) => (Guid?)Retrieve(tableid, columnid);

        public static void JetPrepareUpdate(JET_SESID sesid, JET_TABLEID tableid, JET_prep prep)
        {
            Cursor cursor = cursors[tableid];
            if (prep == JET_prep.Cancel)
            {
                cursor.Pending = null;
                return;
            }

            if (cursor.ReadOnly)
            {
                throw new InvalidOperationException("Esent: the table is open read-only");
            }

            if (cursor.Pending != null)
            {
                throw new InvalidOperationException("Esent: an update is already prepared");
            }

            cursor.PendingInsert = prep == JET_prep.Insert;
            cursor.Pending = cursor.PendingInsert ? new JObject(cursor.Columns.Select(column => new JProperty(column, null))) : (JObject)cursor.Current.DeepClone();
        }

        private static void Set(JET_TABLEID tableid, JET_COLUMNID columnid, JToken value)
        {
            Cursor cursor = cursors[tableid];
            if (cursor.Pending == null)
            {
                throw new InvalidOperationException("Esent: no update prepared");
            }

            cursor.Pending[cursor.Columns[columnid.Value - 1]] = value;
        }

        public static void SetColumn(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid, string data, Encoding encoding) => Set(tableid, columnid, data);

        public static void SetColumn(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid, Guid data) => Set(tableid, columnid, data);

        public static void SetColumn(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid, bool data) => Set(tableid, columnid, data);

        public static void SetColumn(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid, int data) => Set(tableid, columnid, data);

        public static void SetColumn(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid, long data) => Set(tableid, columnid, data);

        public static void JetUpdate(JET_SESID sesid, JET_TABLEID tableid)
        {
            Cursor cursor = cursors[tableid];
            if (cursor.PendingInsert)
            {
                cursor.Rows.Add(cursor.Pending);
            }
            else
            {
                cursor.Rows[cursor.Position] = cursor.Pending;
            }

            cursor.Pending = null;
            SaveOutsideTransaction(cursor);
        }

        /// <summary>Deletes the current record; the next move goes to the record that followed it.</summary>
        public static void JetDelete(JET_SESID sesid, JET_TABLEID tableid)
        {
            Cursor cursor = cursors[tableid];
            if (cursor.ReadOnly)
            {
                throw new InvalidOperationException("Esent: the table is open read-only");
            }

            cursor.Current.Remove();
            cursor.Position--;
            SaveOutsideTransaction(cursor);
        }

        private static void SaveOutsideTransaction(Cursor cursor)
        {
            if (cursor.Session.TransactionLevel == 0)
            {
                cursor.Session.Save(cursor.Path);
            }
        }
    }
}

namespace Microsoft.Isam.Esent.Interop.Windows7
{
    public static class Windows7Grbits
    {
        public const AttachDatabaseGrbit EnableAttachDbBackgroundMaintenance = (AttachDatabaseGrbit)0x800;
    }
}
