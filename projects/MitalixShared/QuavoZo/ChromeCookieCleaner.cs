/*
 * Reports on and deletes rows of a Chrome cookies SQLite database through the _sqlDB connection
 * and helpers of the ChromeSQLite base class. ClearCookies creates optional data loggers and hands
 * them to ClearCookiesInternal. For each removal category, ClearCookiesInternal first calls
 * OutputReportInformation to log and count the matching rows, then RemoveData to delete them with
 * the same WHERE fragment. AnalyseDetails walks similar categories with null loggers and no
 * deletes, so it only updates counters. Third-party checks need the history database attached to
 * the same connection, and CompressDB vacuums the file and records its size before and after.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LorlaTro;
using System.Data.SQLite;
using SolleNor;

namespace QuavoZo
{
    public class ChromeCookieCleaner : ChromeSQLite
    {
        public ChromeCookieCleaner(string chromeDataLocation) : base(chromeDataLocation, "cookies")
        {
        }
        
        /// <summary>
        /// Show cookie details
        /// </summary>
        public IEnumerable<CookieDetails> GetCookieDetails()
        {
            // Runs as an iterator, so the query executes only when the caller starts enumerating,
            // and the command and reader stay open until enumeration ends or the enumerator is
            // disposed. Each timestamp is read as text and parsed with long.Parse before
            // ConvertFromUTC, so a value that is not an integer throws mid-enumeration.
            using (SQLiteCommand sqlQuery = _sqlDB.CreateCommand())
            {
                sqlQuery.CommandText = @"
                    SELECT 
                                host_key, 
			                    name, 
			                    creation_utc, 
			                    expires_utc, 
			                    last_access_utc
                    FROM 
			                    cookies
                    ";
                using (SQLiteDataReader sqlData = sqlQuery.ExecuteReader())
                {
                    while (sqlData.Read())
                    {
                        CookieDetails cookie = new CookieDetails()
                        {
                            cookieURL = sqlData["host_key"].ToString(),
                            cookieName = sqlData["name"].ToString(),
                            creationTime = ConvertFromUTC(long.Parse(sqlData["creation_utc"].ToString())),
                            expiredTime = ConvertFromUTC(long.Parse(sqlData["expires_utc"].ToString())),
                            lastAccessedTime = ConvertFromUTC(long.Parse(sqlData["last_access_utc"].ToString()))
                        };
                        yield return cookie;
                    }
                    // Reached only when the caller enumerates to the end; an early stop leaves
                    // closing to the using blocks when the enumerator is disposed.
                    sqlData.Close();
                }
            }
        }

        /// <summary>
        /// Counts the cookies each removal category would select, without deleting anything. Every
        /// OutputReportInformation call gets null loggers, so it only updates DataCounters. Key
        /// sites and the blacklist are not applied here, and because no rows are removed between
        /// steps, a cookie can be counted under several categories. Any exception is logged and
        /// makes the result false.
        /// </summary>
        public bool AnalyseDetails(DateTime today, int retentionCount, bool removeExpired, 
            bool removeThirdParty, bool removeThirdPartyType, List<string> thirdPartyCookieNames)
        {
            bool result = false;
            try
            {
                // Stays empty when no cookie names are given, which later skips the name-based
                // category.
                string thirdPartyMatch = "";
                if (thirdPartyCookieNames != null)
                {
                    thirdPartyMatch = ProcessCookieListSite(thirdPartyCookieNames.ToArray(), "name");
                }
                
                StringBuilder sbSearchString = new StringBuilder();

                // Retention cutoff: with retentionCount 30, the bound is ConvertToUTC of today
                // minus 30 days, compared against last_access_utc.
                sbSearchString.Append(string.Format(" last_access_utc < {0} ",
                    ConvertToUTC(today.AddDays(-retentionCount))));
                OutputReportInformation(sbSearchString.ToString(), null, null, DataEntryUpdateType.Removed);

                if (removeExpired)
                {
                    string expiredQuery = string.Format(" expires_utc < {0} ",
                        ConvertToUTC(today));
                    OutputReportInformation(expiredQuery, null, null, DataEntryUpdateType.Expired);
                }

                // Attaching the history database as historyDB lets the third-party query read its
                // urls table through this connection; it is done once, before either third-party
                // step.
                if (removeThirdParty || removeThirdPartyType)
                {
                    using (SQLiteCommand sqlAttachQuery = this._sqlDB.CreateCommand())
                    {
                        sqlAttachQuery.CommandText = @"attach @historyLocation as historyDB;";
                        sqlAttachQuery.Parameters.AddWithValue("@historyLocation", GenerateDBLocation("history"));
                        MitalixLogger.Log(LoggingLevel.DEBUG, $"SQL: Attach history DB:{sqlAttachQuery.CommandText}");
                        sqlAttachQuery.ExecuteNonQuery();
                        MitalixLogger.Log(LoggingLevel.DEBUG, "Attached history DB");
                    }
                }

                // Same host condition as in ClearCookiesInternal, here only counted.
                if (removeThirdParty)
                {
                    sbSearchString.Clear();
                    sbSearchString.Append(" host_key NOT IN ");
                    sbSearchString.Append("( ");
                    sbSearchString.Append(" SELECT host_key FROM ");
                    sbSearchString.Append(" ( ");
                    sbSearchString.Append("   SELECT 'www.' || host_key AS matchKey, host_key FROM cookies ");
                    sbSearchString.Append("   WHERE ");
                    sbSearchString.Append("     matchKey IN ");
                    sbSearchString.Append("    ( ");
                    sbSearchString.Append(
                        "       SELECT substr(URLEntry, 1, instr(URLEntry, '/') - 1) AS URLTrimmed FROM (SELECT replace(replace(URL, 'http://', ''), 'https://', '') || '/' as URLEntry FROM urls) ");
                    sbSearchString.Append("    ) ");
                    sbSearchString.Append("     UNION ");
                    sbSearchString.Append("   SELECT 'www' || host_key AS matchKey, host_key FROM cookies ");
                    sbSearchString.Append("   WHERE ");
                    sbSearchString.Append("     matchKey IN ");
                    sbSearchString.Append("    ( ");
                    sbSearchString.Append(
                        "       SELECT substr(URLEntry, 1, instr(URLEntry, '/') - 1) AS URLTrimmed FROM (SELECT replace(replace(URL, 'http://', ''), 'https://', '') || '/' as URLEntry FROM urls) ");
                    sbSearchString.Append("    ) ");
                    sbSearchString.Append("     UNION ");
                    sbSearchString.Append("   SELECT host_key AS matchKey, host_key FROM cookies ");
                    sbSearchString.Append("   WHERE ");
                    sbSearchString.Append("     ltrim(matchKey, '.') IN ");
                    sbSearchString.Append("    ( ");
                    sbSearchString.Append(
                        "       SELECT substr(URLEntry, 1, instr(URLEntry, '/') - 1) AS URLTrimmed FROM (SELECT replace(replace(URL, 'http://', ''), 'https://', '') || '/' as URLEntry FROM urls) ");
                    sbSearchString.Append("    ) ");
                    sbSearchString.Append(" ) ");
                    sbSearchString.Append(") ");

                    OutputReportInformation(sbSearchString.ToString(), null, null, DataEntryUpdateType.Removed3rdParty);
                }

                if (removeThirdPartyType)
                {
                    sbSearchString.Clear();
                    if (!string.IsNullOrEmpty(thirdPartyMatch))
                    {
                        sbSearchString.Append(" (( ");
                        sbSearchString.Append(thirdPartyMatch);
                        sbSearchString.Append(" )) ");

                        OutputReportInformation(sbSearchString.ToString(), null, null, DataEntryUpdateType.RemovedType);
                    }
                }
                // With an empty search string the report has no WHERE clause, so this counts the
                // whole table under Remaining.
                OutputReportInformation("", null, null, DataEntryUpdateType.Remaining);

                result = true;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Clearing Chrome Cookies");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Turns a count of active days into a span of calendar days. Days are grouped from
        /// last_access_utc, newest first, and the loop stops after retentionCount distinct days.
        /// The result is the number of whole days between today and the last day read. Example:
        /// retentionCount 3 with cookie activity today and 2, 10 and 11 days ago reads three days,
        /// stops at 10 days ago and returns 10. With no cookies, or retentionCount 0, oldestDay
        /// stays today and the result is 0. When countActiveDays is false, retentionCount is
        /// returned unchanged.
        /// </summary>
        public int GetCookieRetentionPeriod(int retentionCount, bool countActiveDays, DateTime today)
        {
            int result = retentionCount;
            if (countActiveDays)
            {
                using (SQLiteCommand sqlDayQuery = this._sqlDB.CreateCommand())
                {
                    // last_access_utc counts microseconds from the epoch named in the expression.
                    // Dividing by 1000000 gives seconds, and adding strftime('%s', '1601-01-01'),
                    // which is -11644473600, shifts them to Unix seconds for date(). E.g.
                    // 13000000000000000 becomes 13000000000 seconds and then 1355526400 Unix
                    // seconds.
                    sqlDayQuery.CommandText = @"
                                        SELECT 
	                                        count(*), date(last_access_utc / 1000000 + (strftime('%s', '1601-01-01')), 'unixepoch') dayItem
                                        FROM 
	                                        cookies 
                                        GROUP BY 
	                                        date(last_access_utc / 1000000 + (strftime('%s', '1601-01-01')), 'unixepoch')
                                        ORDER BY 
	                                        date(last_access_utc / 1000000 + (strftime('%s', '1601-01-01')), 'unixepoch') DESC;
                                    ";
                    result = 0;
                    using (SQLiteDataReader sqlData = sqlDayQuery.ExecuteReader())
                    {
                        DateTime oldestDay = today;
                        // Ends at retentionCount days or when rows run out, whichever comes first,
                        // leaving oldestDay on the last day read.
                        while (sqlData.Read() && result < retentionCount)
                        {
                            result++;
                            oldestDay = DateTime.Parse(sqlData["dayItem"].ToString());
                        }

                        // Days truncates, so a today value carrying a time of day still yields
                        // whole days, e.g. 10 days and 15 hours gives 10.
                        result = today.Subtract(oldestDay).Days;

                        sqlData.Close();
                        return result;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds up to two MitalixDataLogger instances from the flags: one writing to
        /// dataCollectionPath, one to the configured Azure export folder. It runs
        /// ClearCookiesInternal with them and disposes whichever were created. The result is
        /// ClearCookiesInternal's, which catches and logs its own exceptions.
        /// </summary>
        public bool ClearCookies(int retentionCount, bool includeActiveDays, bool removeExpired, 
            bool removeThirdParty, bool removeThirdPartyType, DateTime today,  string[] keySites, 
            string[] blackListList, List<string> thirdPartyCookieNames, bool dataCollectionRequired, 
            bool encrypted, string dataCollectionPath, bool dataCollectionAnon, bool azureDataCollection, 
            string logonTime, string sessionGuid)
        {
            MitalixDataLogger dataLogger = null;
            if (dataCollectionRequired)
            {
                dataLogger = new MitalixDataLogger(BrowserType.Chrome, DataCollectionType.Cookie, 
                    dataCollectionPath, "ChromeCookies", encrypted, logonTime, 1, 
                    dataCollectionAnon, sessionGuid, true);
            }

            MitalixDataLogger azureDataLogger = null;
            if (azureDataCollection)
            {
                // Passes false where the local logger passes dataCollectionAnon, and false again
                // in the last argument where the local one passes true.
                azureDataLogger = new MitalixDataLogger(BrowserType.Chrome, DataCollectionType.Cookie,
                    MitalixConfigurationSettings.GetAzureExportFolder(), "ChromeCookies", encrypted, logonTime, 1,
                    false, sessionGuid, false);
            }

            bool result = this.ClearCookiesInternal(retentionCount, includeActiveDays, removeExpired, 
                removeThirdParty, removeThirdPartyType, today, keySites, blackListList, 
                thirdPartyCookieNames, dataLogger, azureDataLogger);

            // Disposal comes after ClearCookiesInternal returns, so both loggers stay usable for
            // every category it reports.
            if (dataLogger != null)
            {
                dataLogger.Dispose();
            }

            if (azureDataLogger != null)
            {
                azureDataLogger.Dispose();
            }

            return result;

        }
        /// <summary>
        /// Deletes cookies in a fixed order of categories: retention, expired, blacklisted,
        /// third-party by host, then third-party by name, followed by a final Remaining report.
        /// Each category is reported before it is deleted, because OutputReportInformation reads
        /// the rows that RemoveData then removes. Earlier deletes shrink the table, so a cookie is
        /// reported only under the first category that matches it. Any exception stops the
        /// remaining steps and returns false.
        /// </summary>
        protected bool ClearCookiesInternal(int retentionCount, bool includeActiveDays, bool removeExpired, 
            bool removeThirdParty, bool removeThirdPartyType, DateTime today, string[] keySites, 
            string[] blackListList, List<string> thirdPartyCookieNames, MitalixDataLogger dataLogger, 
            MitalixDataLogger azureDataLogger)
        {

            bool result = false;
            try
            {
                int retentionCountUpdated = retentionCount;

                // Same active-day calculation as GetCookieRetentionPeriod: the window becomes the
                // number of calendar days back to the retentionCount-th most recent day with
                // cookie activity.
                if (includeActiveDays)
                {
                    using (SQLiteCommand sqlDayQuery = this._sqlDB.CreateCommand())
                    {
                        sqlDayQuery.CommandText = @"
                                        SELECT 
	                                        count(*), date(last_access_utc / 1000000 + (strftime('%s', '1601-01-01')), 'unixepoch') dayItem
                                        FROM 
	                                        cookies 
                                        GROUP BY 
	                                        date(last_access_utc / 1000000 + (strftime('%s', '1601-01-01')), 'unixepoch')
                                        ORDER BY 
	                                        date(last_access_utc / 1000000 + (strftime('%s', '1601-01-01')), 'unixepoch') DESC;
                                    ";
                        retentionCountUpdated = 0;
                        using (SQLiteDataReader sqlData = sqlDayQuery.ExecuteReader())
                        {
                            DateTime oldestDay = today;
                            while (sqlData.Read() && retentionCountUpdated < retentionCount)
                            {
                                retentionCountUpdated++;
                                oldestDay = DateTime.Parse(sqlData["dayItem"].ToString());
                            }

                            retentionCountUpdated = today.Subtract(oldestDay).Days;

                            sqlData.Close();
                        }
                    }
                }

                // The key-site condition is ANDed onto the retention, third-party host and
                // third-party name deletions only; the expired and blacklist deletions ignore it.
                string keySiteQuery = ProcessKeySite(keySites, "host_key");

                string thirdPartyMatchName = "";
                if (thirdPartyCookieNames != null)
                {
                    thirdPartyMatchName = ProcessCookieListSite(thirdPartyCookieNames.ToArray(), "name");
                }

                StringBuilder sbSearchString = new StringBuilder();

                // E.g. retentionCountUpdated 10 selects cookies last accessed before today minus
                // 10 days, narrowed by the key-site condition when there is one.
                sbSearchString.Append(string.Format(" last_access_utc < {0} ",
                    ConvertToUTC(today.AddDays(-retentionCountUpdated))));
                if (!String.IsNullOrEmpty(keySiteQuery))
                {
                    sbSearchString.Append(" AND ");
                    sbSearchString.Append(keySiteQuery);
                }
                OutputReportInformation(sbSearchString.ToString(), dataLogger, azureDataLogger, DataEntryUpdateType.Removed);
                RemoveData(sbSearchString.ToString());

                if (removeExpired)
                {
                    string expiredQuery = string.Format(" expires_utc < {0} ",
                        ConvertToUTC(today));
                    OutputReportInformation(expiredQuery, dataLogger, azureDataLogger, DataEntryUpdateType.Expired);
                    RemoveData(expiredQuery);
                }

                // The blacklist condition is used alone, with no retention or key-site terms, and
                // the step is skipped when it comes back null or empty.
                string blackListQuery = ProcessBlackListSite(blackListList, "host_key");
                if (!String.IsNullOrEmpty(blackListQuery))
                {
                    OutputReportInformation(blackListQuery, dataLogger, azureDataLogger, DataEntryUpdateType.Removed);
                    RemoveData(blackListQuery);
                }

                // Must run before the third-party query, whose unqualified urls table SQLite
                // resolves by searching the main and attached databases.
                if (removeThirdParty || removeThirdPartyType)
                {
                    using (SQLiteCommand sqlAttachQuery = this._sqlDB.CreateCommand())
                    {
                        sqlAttachQuery.CommandText = @"attach @historyLocation as historyDB;";
                        sqlAttachQuery.Parameters.AddWithValue("@historyLocation", GenerateDBLocation("history"));
                        MitalixLogger.Log(LoggingLevel.DEBUG, $"SQL: Attach history DB:{sqlAttachQuery.CommandText}");
                        sqlAttachQuery.ExecuteNonQuery();
                        MitalixLogger.Log(LoggingLevel.DEBUG, "Attached history DB");
                    }
                }

                if (removeThirdParty)
                {
                    sbSearchString.Clear();
                    sbSearchString.Append(" host_key NOT IN ");
                    sbSearchString.Append("( ");
                    sbSearchString.Append(" SELECT host_key FROM ");
                    sbSearchString.Append(" ( ");
                    sbSearchString.Append("   SELECT 'www.' || host_key AS matchKey, host_key FROM cookies ");
                    sbSearchString.Append("   WHERE ");
                    sbSearchString.Append("     matchKey IN ");
                    sbSearchString.Append("    ( ");
                    sbSearchString.Append("       SELECT substr(URLEntry, 1, instr(URLEntry, '/') - 1) AS URLTrimmed FROM (SELECT replace(replace(URL, 'http://', ''), 'https://', '') || '/' as URLEntry FROM urls) ");
                    sbSearchString.Append("    ) ");
                    sbSearchString.Append("     UNION ");
                    sbSearchString.Append("   SELECT 'www' || host_key AS matchKey, host_key FROM cookies ");
                    sbSearchString.Append("   WHERE ");
                    sbSearchString.Append("     matchKey IN ");
                    sbSearchString.Append("    ( ");
                    sbSearchString.Append("       SELECT substr(URLEntry, 1, instr(URLEntry, '/') - 1) AS URLTrimmed FROM (SELECT replace(replace(URL, 'http://', ''), 'https://', '') || '/' as URLEntry FROM urls) ");
                    sbSearchString.Append("    ) ");
                    sbSearchString.Append("     UNION ");
                    sbSearchString.Append("   SELECT host_key AS matchKey, host_key FROM cookies ");
                    sbSearchString.Append("   WHERE ");
                    sbSearchString.Append("     ltrim(matchKey, '.') IN ");
                    sbSearchString.Append("    ( ");
                    sbSearchString.Append("       SELECT substr(URLEntry, 1, instr(URLEntry, '/') - 1) AS URLTrimmed FROM (SELECT replace(replace(URL, 'http://', ''), 'https://', '') || '/' as URLEntry FROM urls) ");
                    sbSearchString.Append("    ) ");
                    sbSearchString.Append(" ) ");
                    sbSearchString.Append(") ");
                    if (!String.IsNullOrEmpty(keySiteQuery))
                    {
                        sbSearchString.Append(" AND ");
                        sbSearchString.Append(keySiteQuery);
                    }
                    OutputReportInformation(sbSearchString.ToString(), dataLogger, azureDataLogger, DataEntryUpdateType.Removed3rdParty);
                    RemoveData(sbSearchString.ToString());
                }

                // Wrapped as (( names ) AND ( key sites )) when a key-site condition exists, or as
                // (( names )) alone; the step is skipped when no name condition was built.
                if (removeThirdPartyType)
                {
                    sbSearchString.Clear();
                    if (!string.IsNullOrEmpty(thirdPartyMatchName))
                    {
                        sbSearchString.Append(" (( ");
                        sbSearchString.Append(thirdPartyMatchName);
                        if (!String.IsNullOrEmpty(keySiteQuery))
                        {
                            sbSearchString.Append(") AND (");
                            sbSearchString.Append(keySiteQuery); 
                        }
                        sbSearchString.Append(" )) ");

                        OutputReportInformation(sbSearchString.ToString(), dataLogger, azureDataLogger, DataEntryUpdateType.RemovedType);
                        RemoveData(sbSearchString.ToString());
                    }                    
                }
                // Runs after every deletion, so Remaining counts only the cookies that survived
                // them.
                OutputReportInformation("", dataLogger, azureDataLogger, DataEntryUpdateType.Remaining);

                result = true;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Clearing Chrome Cookies");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Selects the rows a WHERE fragment matches, turning the three timestamps into date
        /// strings with the same microsecond-to-Unix conversion as the retention query. Each row
        /// goes to whichever loggers are not null, and the row count is added to DataCounters under
        /// Chrome_Cookies and the given update type. The count is taken even with both loggers
        /// null, which is how AnalyseDetails gets its figures. A null or empty fragment omits WHERE
        /// and covers the whole table.
        /// </summary>
        protected void OutputReportInformation(string searchString,MitalixDataLogger dataLogger, 
            MitalixDataLogger azureDataLogger, DataEntryUpdateType dataType)
        {
            int count = 0;
            StringBuilder sbCommand = new StringBuilder();
            sbCommand.Append("SELECT ");
            sbCommand.Append("    host_key,");
            sbCommand.Append("    name,");
            sbCommand.Append("    date(creation_utc / 1000000 + (strftime('%s', '1601-01-01')), 'unixepoch') as creation,");
            sbCommand.Append("    date(expires_utc / 1000000 + (strftime('%s', '1601-01-01')), 'unixepoch') as expires,");
            sbCommand.Append("    date(last_access_utc / 1000000 + (strftime('%s', '1601-01-01')), 'unixepoch') as last_access ");
            sbCommand.Append("FROM ");
            sbCommand.Append("    Cookies ");

            using (SQLiteCommand sqlCommand = this._sqlDB.CreateCommand())
            {
                StringBuilder sbCompleteSQLCommand = new StringBuilder();
                sbCompleteSQLCommand.Append(sbCommand);
                if (!String.IsNullOrEmpty(searchString))
                {
                    sbCompleteSQLCommand.Append("WHERE ");
                    sbCompleteSQLCommand.Append(searchString);
                }
                sqlCommand.CommandText = sbCompleteSQLCommand.ToString();
                MitalixLogger.Log(LoggingLevel.DEBUG, $"Cookie report SQL: {sqlCommand.CommandText}");
                using (SQLiteDataReader sqlData = sqlCommand.ExecuteReader())
                {
                    while (sqlData.Read())
                    {
                        count++;
                        // cookies sometimes contain no expiry date. 
                        // Just set the date to this calendar date
                        DateTime expiresDate = DateTime.Today;
                        
                        try
                        {
                            // A failed parse keeps the fallback rather than abandoning the report.
                            // Creation and last-access dates have no such guard, so a bad value
                            // there throws to the caller.
                            expiresDate = DateTime.Parse(sqlData["expires"].ToString());
                        }
                        catch
                        {

                        }

                        if (dataLogger != null)
                        {
                            dataLogger.LogData(dataType, sqlData["host_key"].ToString(), 
                                DateTime.Parse(sqlData["creation"].ToString()), 
                                DateTime.Parse(sqlData["last_access"].ToString()), 
                                expiresDate,
                                sqlData["name"].ToString());
                        }
                        if (azureDataLogger != null)
                        {
                            azureDataLogger.LogData(dataType, sqlData["host_key"].ToString(),
                                DateTime.Parse(sqlData["creation"].ToString()),
                                DateTime.Parse(sqlData["last_access"].ToString()),
                                expiresDate,
                                sqlData["name"].ToString());
                        }
                    }
                    sqlData.Close();
                }
                MitalixLogger.Log(LoggingLevel.DEBUG, "Cookie report SQL completed");
                // The count reflects rows selected by the report, not rows deleted.
                DataCounters.overallDataCounters.UpdateCounterTotals(
                    DataEntry.Chrome_Cookies, dataType, count);
            }
        }

        /// <summary>
        /// Deletes every cookie row matching the fragment already passed to
        /// OutputReportInformation. The fragment must be non-empty, because an empty one leaves a
        /// bare WHERE and the statement fails to parse. The affected row count is only logged.
        /// </summary>
        protected void RemoveData(string searchString)
        {
            using (SQLiteCommand sqlCommand = this._sqlDB.CreateCommand())
            {
                StringBuilder sbFullSQLCommand = new StringBuilder();

                sbFullSQLCommand.Append("DELETE ");
                sbFullSQLCommand.Append("FROM ");
                sbFullSQLCommand.Append("    cookies ");
                sbFullSQLCommand.Append("WHERE ");
                sbFullSQLCommand.Append(searchString);

                sqlCommand.CommandText = sbFullSQLCommand.ToString();
                MitalixLogger.Log(LoggingLevel.DEBUG, $"cookies:{sqlCommand.CommandText}");
                int count = sqlCommand.ExecuteNonQuery();
                MitalixLogger.Log(LoggingLevel.DEBUG, $"Removed {count} cookie entries");
            }
        }
        /// <summary>
        /// Measures the database file, runs VACUUM and closes _sqlDB, then measures again and
        /// records both sizes with UpdateCompressionStats. In audit mode nothing runs against the
        /// database, both sizes come from the same untouched file, and the method returns false.
        /// After a full run, commands issued through _sqlDB find the connection closed.
        /// </summary>
        public override bool CompressDB(bool auditModeOnly)
        {
            bool result = false;

            try
            {
                long originalSize = FileManager.GetFileSize(_dbLocation);
                if (!auditModeOnly)
                {

                    using (SQLiteCommand sqlAttachQuery = this._sqlDB.CreateCommand())
                    {
                        StringBuilder sbFullSQLCommand = new StringBuilder();

                        sbFullSQLCommand.Append(" VACUUM;");

                        sqlAttachQuery.CommandText = sbFullSQLCommand.ToString();
                        MitalixLogger.Log(LoggingLevel.DEBUG, $"compress cookie:{sbFullSQLCommand.ToString()}");
                        // VACUUM rebuilds the database file, dropping free pages left behind by
                        // the deletions.
                        int count = sqlAttachQuery.ExecuteNonQuery();
                        MitalixLogger.Log(LoggingLevel.DEBUG, $"Compress cookie {count} entries");
                        result = true;
                    }
                    if (_sqlDB != null)
                    {
                        _sqlDB.Close();
                    }
                }
                long newFileSize = FileManager.GetFileSize(_dbLocation);
                DataCounters.overallDataCounters.UpdateCompressionStats(DbType.Chrome, originalSize, newFileSize);
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Compressing Chrome Cookies");
                result = false;
            }

            return result;
        }
    }
}
