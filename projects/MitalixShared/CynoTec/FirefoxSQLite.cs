using System;
using LorlaTro;
using SolleNor;

namespace CynoTec
{
    /// <summary>
    /// A database of a Firefox profile; Firefox's times are microseconds since 1970-01-01 UTC.
    /// </summary>
    public abstract class FirefoxSQLite : BrowserSQLite
    {
        protected FirefoxSQLite(string firefoxDataLocation, string dbName)
            : base(firefoxDataLocation, dbName, new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc), DbType.Firefox)
        {
        }
    }
}
