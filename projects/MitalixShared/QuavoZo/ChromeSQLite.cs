using System;
using LorlaTro;
using SolleNor;

namespace QuavoZo
{
    /// <summary>
    /// A database of a Chrome profile; Chrome's times are microseconds since 1601-01-01 UTC.
    /// </summary>
    public abstract class ChromeSQLite : BrowserSQLite
    {
        protected ChromeSQLite(string chromeDataLocation, string dbName)
            : base(chromeDataLocation, dbName, new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc), DbType.Chrome)
        {
        }
    }
}
