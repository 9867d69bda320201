using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using SolleNor;

namespace LorlaTro
{
    /// <summary>
    /// One SQLite database of a browser profile: opening it, compressing it, its time stamps
    /// (microseconds since the browser's epoch) and the SQL clauses for site and cookie-name lists.
    /// </summary>
    public abstract class BrowserSQLite : IDisposable
    {
        protected SQLiteConnection _sqlDB;
        protected string _dbLocation;

        private readonly string _dataLocation;
        private readonly DateTime _epoch;
        private readonly DbType _dbType;

        protected BrowserSQLite(string dataLocation, string dbName, DateTime epoch, DbType dbType)
        {
            _dataLocation = dataLocation;
            _epoch = epoch;
            _dbType = dbType;
            _dbLocation = GenerateDBLocation(dbName);
        }

        /// <summary>
        /// A database beside this one; SQLite takes the platform's separators only.
        /// </summary>
        protected string GenerateDBLocation(string dbName)
        {
            return Path.Combine(Environment.ExpandEnvironmentVariables(_dataLocation), dbName).Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// The database is there and opens (the browser locks it while it runs).
        /// </summary>
        public bool IsDBAccessible()
        {
            if (!File.Exists(_dbLocation))
            {
                MitalixLogger.Log(LoggingLevel.VERBOSE, string.Format("Database {0} does not exist", _dbLocation));
                return false;
            }

            try
            {
                _sqlDB = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = _dbLocation }.ToString());
                _sqlDB.Open();
                using (SQLiteCommand sqlCommand = _sqlDB.CreateCommand())
                {
                    sqlCommand.CommandText = "SELECT count(*) FROM sqlite_master";
                    sqlCommand.ExecuteScalar();
                }

                return true;
            }
            catch (SQLiteException e)
            {
                MitalixLogger.Log(LoggingLevel.WARNING, e, string.Format("Database {0} cannot be opened", _dbLocation));
                Dispose();
                return false;
            }
        }

        public virtual bool CompressDB(bool auditModeOnly)
        {
            try
            {
                long originalSize = FileManager.GetFileSize(_dbLocation);
                if (!auditModeOnly)
                {
                    using (SQLiteCommand sqlCommand = _sqlDB.CreateCommand())
                    {
                        sqlCommand.CommandText = "VACUUM;";
                        sqlCommand.ExecuteNonQuery();
                    }

                    _sqlDB.Close();
                }

                DataCounters.overallDataCounters.UpdateCompressionStats(_dbType, originalSize, FileManager.GetFileSize(_dbLocation));
                return !auditModeOnly;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, string.Format("Compressing {0}", _dbLocation));
                return false;
            }
        }

        protected long ConvertToUTC(DateTime dateTime)
        {
            return (dateTime.ToUniversalTime() - _epoch).Ticks / 10;
        }

        protected DateTime ConvertFromUTC(long microseconds)
        {
            return _epoch.AddTicks(microseconds * 10).ToLocalTime();
        }

        /// <summary>
        /// True for rows whose column holds none of the key sites; "" when there is no list.
        /// </summary>
        protected string ProcessKeySite(string[] sites, string column)
        {
            return JoinClauses(sites, site => string.Format("instr(lower({0}), {1}) = 0", column, Quote(site.ToLower())), " AND ");
        }

        /// <summary>
        /// True for rows whose column holds one of the blacklisted sites; "" when there is no list.
        /// </summary>
        protected string ProcessBlackListSite(string[] sites, string column)
        {
            return JoinClauses(sites, site => string.Format("instr(lower({0}), {1}) > 0", column, Quote(site.ToLower())), " OR ");
        }

        /// <summary>
        /// True for rows whose column is one of the cookie names, '*' standing for any characters; "" when there is no list.
        /// </summary>
        protected string ProcessCookieListSite(string[] names, string column)
        {
            return JoinClauses(names, name => string.Format("{0} GLOB {1}", column, Quote(name.Replace("[", "[[]").Replace("?", "[?]"))), " OR ");
        }

        private static string JoinClauses(IEnumerable<string> entries, Func<string, string> clause, string separator)
        {
            List<string> clauses = (entries ?? new string[0]).Where(entry => !string.IsNullOrWhiteSpace(entry)).Select(entry => clause(entry.Trim())).ToList();
            return clauses.Count == 0 ? string.Empty : "(" + string.Join(separator, clauses) + ")";
        }

        private static string Quote(string value)
        {
            return "'" + value.Replace("'", "''") + "'";
        }

        public void Dispose()
        {
            if (_sqlDB != null)
            {
                _sqlDB.Dispose();
                _sqlDB = null;
            }
        }
    }
}
