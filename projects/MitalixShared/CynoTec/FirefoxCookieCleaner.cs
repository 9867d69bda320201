/*
 * Reports on, deletes and compacts rows of the Firefox cookie store, which the base class opens
 * from cookies.sqlite under the given profile folder. ClearCookies creates the optional data
 * loggers and hands them to ClearCookiesInternal, which runs a fixed sequence of filters. For each
 * filter, OutputReportInformation first reads the matching rows, logs them and updates the shared
 * counters, and then RemoveData deletes rows using the same WHERE text. AnalyseDetails runs a
 * subset of the same filters through OutputReportInformation only, so it counts without deleting.
 * Every method uses the inherited connection _sqlDB, and CompressDB closes it, so CompressDB has
 * to come after the other calls on an instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LorlaTro;
using SolleNor;
using System.Data.SQLite;

namespace CynoTec
{
    /// <summary>
    /// Keeps no fields of its own; every query goes through the inherited connection and file
    /// location.
    /// </summary>
    public class FirefoxCookieCleaner : FirefoxSQLite, IDisposable
    {
        #region INIT

        /// <summary>
        /// The cookie store file name is fixed here, and the history database is found later by
        /// name through GenerateDBLocation.
        /// </summary>
        public FirefoxCookieCleaner(String firefoxDataLocation) : base(firefoxDataLocation, "cookies.sqlite")
        {
        }

        #endregion

        #region EXPORT COOKIES

        /// <summary>
        /// Lazy iterator: the query runs on the first MoveNext, and the command and reader stay
        /// open until enumeration ends or the enumerator is disposed. Closing the connection
        /// mid-iteration breaks it.
        /// </summary>
        public IEnumerable<CookieDetails> GetCookieDetails()
        {
            using (SQLiteCommand sqlQuery = _sqlDB.CreateCommand())
            {
                sqlQuery.CommandText =
                    @"
                    SELECT 
                                host, 
			                    name, 
			                    creationtime, 
			                    expiry, 
			                    lastaccessed
                    FROM 
			                    moz_cookies
                    ";

                using (SQLiteDataReader sqlData = sqlQuery.ExecuteReader())
                {
                    while (sqlData.Read())
                    {
                        // creationtime and lastaccessed go to ConvertFromUTC unscaled, while
                        // expiry is scaled up first; for example, an expiry of 3600 becomes
                        // 3600000000. Int64.Parse throws on a NULL column, which ends the
                        // enumeration with an exception.
                        CookieDetails item = new CookieDetails
                        {
                            cookieURL = sqlData["host"].ToString(),
                            cookieName = sqlData["name"].ToString(),
                            creationTime = ConvertFromUTC(Int64.Parse(sqlData["creationtime"].ToString())),
                            expiredTime = ConvertFromUTC(Int64.Parse(sqlData["expiry"].ToString()) * 1000* 1000), // exiry as seconds not microseonds
                            lastAccessedTime = ConvertFromUTC(Int64.Parse(sqlData["lastaccessed"].ToString()))
                        };

                        yield return item;
                    }

                    sqlData.Close();
                }
            }
        }

        /// <summary>
        /// Dry run of the clean: it reports and counts what the age, expired and third-party
        /// filters match, but deletes nothing. Since no rows are removed, a cookie matched by
        /// several filters is counted under each of them, unlike in ClearCookiesInternal.
        /// retentionCount is used directly as calendar days, and no key-site or black-list
        /// conditions are applied. It returns false after logging any exception.
        /// </summary>
        public bool AnalyseDetails(DateTime today,  
                                        int retentionCount,
                                        bool removeExpired,
                                        bool removeThirdParty,
                                        bool removeThirdPartyType,
                                        List<String> thirdPartyCookieNames)
        {
            bool summaryResult = false;

            try
            {
                // 3rd PARTY FILTERS
                String cookieListThirdPartySearch = "";

                // With a null name list the type condition stays empty, and the
                // removeThirdPartyType branch below then adds nothing.
                if (thirdPartyCookieNames != null)
                {
                    cookieListThirdPartySearch = ProcessCookieListSite(thirdPartyCookieNames.ToArray(), "name");
                }

                StringBuilder cookieSearch = new StringBuilder();
                // For example, retentionCount 30 selects cookies whose lastaccessed is earlier
                // than ConvertToUTC of the date 30 days before today.
                cookieSearch.Append(string.Format(" lastaccessed < {0}", ConvertToUTC(today.AddDays(-retentionCount))));

                // Both loggers are null, so only the shared counters change.
                OutputReportInformation(cookieSearch.ToString(), null, null, DataEntryUpdateType.Removed);

                if (removeExpired)
                {
                    // The ConvertToUTC value is divided by a million to compare with expiry, which
                    // this class treats as seconds.
                    String cookieSearchExpired = string.Format(" expiry < {0} ", ConvertToUTC(today)/1000/1000);

                    OutputReportInformation(cookieSearchExpired, null, null, DataEntryUpdateType.Expired);
                }


                // THIRD PARTY FILTERS
                if (removeThirdParty || removeThirdPartyType)
                {
                    // Attaching places.sqlite as historyDB lets the third-party query read
                    // moz_places. The query names moz_places unqualified, so SQLite resolves it to
                    // the attached table when the cookie database has none of that name. Doubling
                    // single quotes keeps the path intact inside the SQL literal.
                    using (SQLiteCommand sqlCommand = _sqlDB.CreateCommand())
                    {
                        sqlCommand.CommandText = String.Format(@"attach '{0}' as historyDB;", GenerateDBLocation("places.sqlite").Replace("'", "''"));
                        MitalixLogger.Log(LoggingLevel.DEBUG, String.Format("SQL: Attach history DB:{0}", sqlCommand.CommandText));
                        sqlCommand.ExecuteNonQuery();
                        MitalixLogger.Log(LoggingLevel.DEBUG, "Attached history DB");
                    }
                }

                if (removeThirdParty)
                {
                    cookieSearch.Clear();
                    cookieSearch.Append(" host NOT IN ");
                    cookieSearch.Append("( ");
                    cookieSearch.Append(" SELECT host FROM ");
                    cookieSearch.Append(" ( ");
                    cookieSearch.Append("   SELECT 'www.' || baseDomain AS matchKey, host FROM moz_cookies ");
                    cookieSearch.Append("   WHERE ");
                    cookieSearch.Append("     matchKey IN ");
                    cookieSearch.Append("    ( ");
                    cookieSearch.Append("       SELECT substr(URLEntry, 1, instr(URLEntry, '/') - 1) AS URLTrimmed FROM (SELECT replace(replace(URL, 'http://', ''), 'https://', '') || '/' as URLEntry FROM moz_places) ");
                    cookieSearch.Append("    ) ");
                    cookieSearch.Append("     UNION ");
                    cookieSearch.Append("   SELECT baseDomain AS matchKey, host FROM moz_cookies ");
                    cookieSearch.Append("   WHERE ");
                    cookieSearch.Append("     ltrim(matchKey, '.') IN ");
                    cookieSearch.Append("    ( ");
                    cookieSearch.Append("       SELECT substr(URLEntry, 1, instr(URLEntry, '/') - 1) AS URLTrimmed FROM (SELECT replace(replace(URL, 'http://', ''), 'https://', '') || '/' as URLEntry FROM moz_places) ");
                    cookieSearch.Append("    ) ");
                    cookieSearch.Append(" ) ");
                    cookieSearch.Append(") ");

                    OutputReportInformation(cookieSearch.ToString(), null, null, DataEntryUpdateType.Removed3rdParty);
                }


                if (removeThirdPartyType)
                {
                    cookieSearch.Clear();

                    // Skipped when no name condition was built, so empty parentheses never reach
                    // the WHERE clause.
                    if (!String.IsNullOrEmpty(cookieListThirdPartySearch))
                    {
                        cookieSearch.Append(" (( ");
                        cookieSearch.Append(cookieListThirdPartySearch);
                        cookieSearch.Append(" )) ");

                        OutputReportInformation(cookieSearch.ToString(), null, null, DataEntryUpdateType.RemovedType);
                    }
                }

                // An empty condition selects every row; since nothing was deleted, Remaining here
                // counts the whole table.
                OutputReportInformation("", null, null, DataEntryUpdateType.Remaining);

                summaryResult = true;
            }
            catch (Exception ex)
            {
                // Any failure, including a failed attach, ends the run with false, and filters
                // reported before it stay in the counters.
                MitalixLogger.Log(LoggingLevel.WARNING, ex, "Clearing Firefox Cookies");
                summaryResult = false;
            }

            return summaryResult;
        }




        #endregion

        #region CLEAN COOKIES
        /// <summary>
        /// Turns a count of active days into calendar days. Without countActiveDays it returns
        /// retentionCount unchanged. Otherwise it walks the distinct UTC dates of lastaccessed,
        /// newest first, stops after retentionCount of them, and returns the days between today and
        /// the oldest date reached. Example: retentionCount 3 with cookie dates today-1, today-4,
        /// today-10 and today-20 stops at today-10 and returns 10. An empty table returns 0,
        /// because the cutoff stays at today.
        /// </summary>
        public int GetCookieRetentionPeriod(int retentionCount, bool countActiveDays, DateTime today)
        {
            int retentionDays = retentionCount;

            if (countActiveDays)
            {
                //SQL
                using (SQLiteCommand sqlCommand = _sqlDB.CreateCommand())
                {
                    // lastaccessed is divided by a million to get seconds.
                    // strftime('%s','1970-01-01') is 0, so 'unixepoch' reads the plain Unix
                    // seconds, and date() yields a UTC YYYY-MM-DD string.
                    sqlCommand.CommandText =
                            @"
                                        SELECT 
	                                        count(*), date(lastaccessed / 1000000 + (strftime('%s', '1970-01-01')), 'unixepoch') dayItem
                                        FROM 
	                                        moz_cookies 
                                        GROUP BY 
	                                        date(lastaccessed / 1000000 + (strftime('%s', '1970-01-01')), 'unixepoch')
                                        ORDER BY 
	                                        date(lastaccessed / 1000000 + (strftime('%s', '1970-01-01')), 'unixepoch') DESC;
                                    ";

                    retentionDays = 0;
                    using (SQLiteDataReader sqlData = sqlCommand.ExecuteReader())
                    {
                        DateTime dateCutOff = today;
                        // Read runs before the count check, so once the limit is reached one more
                        // row is read but not used.
                        while (sqlData.Read() && retentionDays < retentionCount)
                        {
                            retentionDays++;
                            dateCutOff = DateTime.Parse(sqlData["dayItem"].ToString());
                        }
                        // Days truncates the span; for example, today at 14:00 against a date 10
                        // days back at midnight still gives 10.
                        retentionDays = today.Subtract(dateCutOff).Days;

                        sqlData.Close();
                    }
                }
            }

            return retentionDays;
        }

        /// <summary>
        /// Public entry for a real clean. It creates a local data logger when
        /// dataCollectionRequired is set, and a second one for the Azure export folder when
        /// azureDataCollection is set and the configuration reports Azure output as valid; that
        /// second logger always gets false for anonymisation and for the last flag. Both loggers
        /// are disposed after ClearCookiesInternal returns, which catches its own exceptions, and
        /// its result is passed back unchanged.
        /// </summary>
        public bool ClearCookies(   int retentionCount, 
                                    bool includeActiveDays, 
                                    bool removeExpired,
                                    bool removeThirdParty,
                                    bool removeThirdPartyType,
                                    DateTime today, 
                                    String[] keySites, 
                                    String[] blackListList, 
                                    List<String> thirdPartyCookieNames, 
                                    bool dataCollectionRequired, 
                                    bool encrypted, 
                                    String dataCollectionPath,
                                    bool dataCollectionAnon,
                                    bool azureDataCollection,
                                    String logonTime,
                                    string sessionGuid)
        {
            MitalixDataLogger dataLogger = null;
            if (dataCollectionRequired)
            {
                dataLogger = new MitalixDataLogger(BrowserType.Firefox,
                                                    DataCollectionType.Cookie,
                                                    dataCollectionPath,
                                                    "FirefoxCookies",
                                                    encrypted,
                                                    logonTime,
                                                    1,
                                                    dataCollectionAnon,
                                                    sessionGuid,
                                                    true);
            }


            MitalixDataLogger azureDataLogger = null;
            if (azureDataCollection && MitalixConfigurationSettings.IsAzureOutputValid)
            {
                azureDataLogger = new MitalixDataLogger(BrowserType.Firefox,
                                                            DataCollectionType.Cookie,
                                                            MitalixConfigurationSettings.GetAzureExportFolder(),
                                                            "FirefoxCookies",
                                                            encrypted,
                                                            logonTime,
                                                            1,
                                                            false,
                                                            sessionGuid,
                                                            false);
            }

            bool clearCookiesResult = ClearCookiesInternal(retentionCount,
                                    includeActiveDays,
                                    removeExpired,
                                    removeThirdParty,
                                    removeThirdPartyType,
                                    today,
                                    keySites,
                                    blackListList,
                                    thirdPartyCookieNames,
                                    dataLogger,
                                    azureDataLogger);

            if (dataLogger != null)
            {
                dataLogger.Dispose();
            }

            if (azureDataLogger != null)
            {
                azureDataLogger.Dispose();
            }

            return clearCookiesResult;
        }

        /// <summary>
        /// Runs the filters in a fixed order, reporting each through OutputReportInformation and
        /// then deleting through RemoveData with the same condition text. The order is: age
        /// (narrowed by the key-site condition), expired, black list, third party (narrowed by key
        /// sites), and cookie-name type (narrowed by key sites). Rows are gone after each delete,
        /// so a cookie is reported only under the first filter that removes it. A final Remaining
        /// report lists what is left. Any exception skips the later filters and returns false.
        /// </summary>
        protected bool ClearCookiesInternal(int retentionCount, 
                                                bool includeActiveDays, 
                                                bool removeExpired,
                                                bool removeThirdParty,
                                                bool removeThirdPartyType,
                                                DateTime today, 
                                                String[] keySites, 
                                                String[] blackListList, 
                                                List<String> thirdPartyCookieNames,
                                                MitalixDataLogger dataLogger, 
                                                MitalixDataLogger azureDataLogger)
        {
            bool summaryResult = false;

            try
            {
                int retentionDays = retentionCount;

                // Same active-day walk as GetCookieRetentionPeriod, turning retentionCount active
                // days into the calendar days used for the age cutoff.
                if (includeActiveDays)
                {
                    //SQL
                    using (SQLiteCommand sqlCommand = _sqlDB.CreateCommand())
                    {
                        sqlCommand.CommandText =
                                @"
                                        SELECT 
	                                        count(*), date(lastaccessed / 1000000 + (strftime('%s', '1970-01-01')), 'unixepoch') dayItem
                                        FROM 
	                                        moz_cookies 
                                        GROUP BY 
	                                        date(lastaccessed / 1000000 + (strftime('%s', '1970-01-01')), 'unixepoch')
                                        ORDER BY 
	                                        date(lastaccessed / 1000000 + (strftime('%s', '1970-01-01')), 'unixepoch') DESC;
                                    ";

                        retentionDays = 0;
                        using (SQLiteDataReader sqlData = sqlCommand.ExecuteReader())
                        {
                            DateTime dateCutOff = today;
                            while (sqlData.Read() && retentionDays < retentionCount)
                            {
                                retentionDays++;
                                dateCutOff = DateTime.Parse(sqlData["dayItem"].ToString());
                            }
                            retentionDays = today.Subtract(dateCutOff).Days;

                            sqlData.Close();
                        }
                    }
                }

                // INCLUDE/EXCLUDES FILTERS
                String cookieListSearch = ProcessKeySite(keySites, "host");

                // 3rd PARTY FILTERS
                String cookieListThirdPartySearch = "";

                if (thirdPartyCookieNames != null)
                {
                    cookieListThirdPartySearch = ProcessCookieListSite(thirdPartyCookieNames.ToArray(), "name");
                }

                // SQL
                StringBuilder cookieSearch = new StringBuilder();
                // For example, retentionDays 10 targets cookies last accessed before today minus
                // 10 days. When a key-site condition exists it is ANDed on, so only rows that also
                // satisfy it are removed.
                cookieSearch.Append(string.Format(" lastaccessed < {0}", ConvertToUTC(today.AddDays(-retentionDays))));
                if (!string.IsNullOrEmpty(cookieListSearch))
                {
                    cookieSearch.Append(" AND ");
                    cookieSearch.Append(cookieListSearch);
                }

                // Reporting has to precede the delete, because it reads the very rows the delete
                // then removes.
                OutputReportInformation(cookieSearch.ToString(), dataLogger, azureDataLogger, DataEntryUpdateType.Removed);
                RemoveData(cookieSearch.ToString());


                if (removeExpired)
                {
                    // Expired rows are removed without the key-site condition.
                    String cookieSearchExpired = string.Format(" expiry < {0} ", ConvertToUTC(today)/1000 / 1000);

                    OutputReportInformation(cookieSearchExpired, dataLogger, azureDataLogger, DataEntryUpdateType.Expired);
                    RemoveData(cookieSearchExpired);
                }

                // BLACK LIST FILTERS
                String cookieBlackListSearch = ProcessBlackListSite(blackListList, "host");

                // Black-list rows are removed with no age or key-site limit.
                if (!String.IsNullOrEmpty(cookieBlackListSearch))
                {
                    OutputReportInformation(cookieBlackListSearch, dataLogger, azureDataLogger, DataEntryUpdateType.Removed);
                    RemoveData(cookieBlackListSearch);
                }


                // THIRD PARTY FILTERS
                if (removeThirdParty || removeThirdPartyType)
                {
                    using (SQLiteCommand sqlCommand = _sqlDB.CreateCommand())
                    {
                        sqlCommand.CommandText = String.Format(@"attach '{0}' as historyDB;", GenerateDBLocation("places.sqlite").Replace("'", "''"));
                        MitalixLogger.Log(LoggingLevel.DEBUG, String.Format("SQL: Attach history DB:{0}", sqlCommand.CommandText));
                        sqlCommand.ExecuteNonQuery();
                        MitalixLogger.Log(LoggingLevel.DEBUG, "Attached history DB");
                    }
                }

                if (removeThirdParty)
                {
                    cookieSearch.Clear();
                    cookieSearch.Append(" host NOT IN ");
                    cookieSearch.Append("( ");
                    cookieSearch.Append(" SELECT host FROM ");
                    cookieSearch.Append(" ( ");
                    cookieSearch.Append("   SELECT 'www.' || baseDomain AS matchKey, host FROM moz_cookies ");
                    cookieSearch.Append("   WHERE ");
                    cookieSearch.Append("     matchKey IN ");
                    cookieSearch.Append("    ( ");
                    cookieSearch.Append("       SELECT substr(URLEntry, 1, instr(URLEntry, '/') - 1) AS URLTrimmed FROM (SELECT replace(replace(URL, 'http://', ''), 'https://', '') || '/' as URLEntry FROM moz_places) ");
                    cookieSearch.Append("    ) ");
                    cookieSearch.Append("     UNION ");
                    cookieSearch.Append("   SELECT baseDomain AS matchKey, host FROM moz_cookies ");
                    cookieSearch.Append("   WHERE ");
                    cookieSearch.Append("     ltrim(matchKey, '.') IN ");
                    cookieSearch.Append("    ( ");
                    cookieSearch.Append("       SELECT substr(URLEntry, 1, instr(URLEntry, '/') - 1) AS URLTrimmed FROM (SELECT replace(replace(URL, 'http://', ''), 'https://', '') || '/' as URLEntry FROM moz_places) ");
                    cookieSearch.Append("    ) ");
                    cookieSearch.Append(" ) ");
                    cookieSearch.Append(") ");
                    // The key-site condition narrows the third-party delete in the same way it
                    // narrowed the age delete.
                    if (!string.IsNullOrEmpty(cookieListSearch))
                    {
                        cookieSearch.Append(" AND ");
                        cookieSearch.Append(cookieListSearch);
                    }

                    OutputReportInformation(cookieSearch.ToString(), dataLogger, azureDataLogger, DataEntryUpdateType.Removed3rdParty);
                    RemoveData(cookieSearch.ToString());
                }


                if (removeThirdPartyType)
                {
                    cookieSearch.Clear();

                    // The resulting condition is (( names ) AND ( keys )) when key sites exist, or
                    // (( names )) without them.
                    if (!String.IsNullOrEmpty(cookieListThirdPartySearch))
                    {
                        cookieSearch.Append(" (( ");
                        cookieSearch.Append(cookieListThirdPartySearch);
                        if (!String.IsNullOrEmpty(cookieListSearch))
                        {
                            cookieSearch.Append(" ) AND ( ");
                            cookieSearch.Append(cookieListSearch);
                        }
                        cookieSearch.Append(" )) ");

                        OutputReportInformation(cookieSearch.ToString(), dataLogger, azureDataLogger, DataEntryUpdateType.RemovedType);
                        RemoveData(cookieSearch.ToString());
                    }
                }



                // An empty condition, so every cookie still present is logged and counted as
                // Remaining.
                OutputReportInformation("", dataLogger, azureDataLogger, DataEntryUpdateType.Remaining);

                summaryResult = true;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.WARNING, ex, "Clearing Firefox Cookies");
                summaryResult = false;
            }

            return summaryResult;
        }

        /// <summary>
        /// Selects host, name and the three times as UTC date strings for rows matching
        /// searchString, or for all rows when it is empty. Each row goes to whichever loggers are
        /// not null. The row count, even 0, is then added to the shared Firefox_Cookies counter for
        /// dataType. Callers pass the same text they give RemoveData, so the select and the delete
        /// see the same rows.
        /// </summary>
        protected void OutputReportInformation(String searchString,     MitalixDataLogger dataLogger,
                                                MitalixDataLogger azureDataLogger,
                                                DataEntryUpdateType dataType)
        {
            int recordCount = 0;

            StringBuilder cookieSearch = new StringBuilder();
            cookieSearch.Append("SELECT ");
            cookieSearch.Append("    host,");
            cookieSearch.Append("    name,");
            cookieSearch.Append("    date(creationtime / 1000000 + (strftime('%s', '1970-01-01')), 'unixepoch') as creation,");
            // expiry is added without division because it is held in seconds, while the other two
            // times are divided down from microseconds.
            cookieSearch.Append("    date(expiry + (strftime('%s', '1970-01-01')), 'unixepoch') as expires,");
            cookieSearch.Append("    date(lastaccessed / 1000000 + (strftime('%s', '1970-01-01')), 'unixepoch') as last_access ");
            cookieSearch.Append("FROM ");
            cookieSearch.Append("    moz_cookies ");

            using (SQLiteCommand sqlCommand = _sqlDB.CreateCommand())
            {
                if (!String.IsNullOrEmpty(searchString))
                {
                    cookieSearch.Append("WHERE ");
                    cookieSearch.Append(searchString);
                }

                sqlCommand.CommandText = cookieSearch.ToString();
                MitalixLogger.Log(LoggingLevel.DEBUG, String.Format("Cookie delete SQL: {0}", sqlCommand.CommandText));

                using (SQLiteDataReader sqlData = sqlCommand.ExecuteReader())
                {
                    while (sqlData.Read())
                    {
                        recordCount++;

                        // If expires cannot be parsed, for instance when date() returned NULL and
                        // the string is empty, the row falls back to today's date. The creation
                        // and last-access parses have no such fallback and throw.
                        DateTime expiredDate = DateTime.Today;
                        try
                        {
                            expiredDate = DateTime.Parse(sqlData["expires"].ToString());
                        }
                        catch
                        {
                        }

                        if (dataLogger != null)
                        {
                            dataLogger.LogData(dataType,
                                            sqlData["host"].ToString(),
                                            DateTime.Parse(sqlData["creation"].ToString()),
                                            DateTime.Parse(sqlData["last_access"].ToString()),
                                            expiredDate,
                                            sqlData["name"].ToString());
                        }

                        if (azureDataLogger != null)
                        {
                            azureDataLogger.LogData(dataType,
                                            sqlData["host"].ToString(),
                                            DateTime.Parse(sqlData["creation"].ToString()),
                                            DateTime.Parse(sqlData["last_access"].ToString()),
                                            expiredDate,
                                            sqlData["name"].ToString());
                        }
                    }

                    sqlData.Close();
                }

                DataCounters.overallDataCounters.UpdateCounterTotals(DataEntry.Firefox_Cookies, dataType, recordCount);
            }
        }


        /// <summary>
        /// Deletes the rows matching searchString and logs the affected count. WHERE is always
        /// written, so searchString must be a non-empty condition, and every caller here passes
        /// one.
        /// </summary>
        protected void RemoveData(String searchString)
        {
            using (SQLiteCommand sqlCommand = _sqlDB.CreateCommand())
            {
                StringBuilder cookieSearch = new StringBuilder();
                cookieSearch.Append("DELETE ");
                cookieSearch.Append("FROM ");
                cookieSearch.Append("    moz_cookies ");
                cookieSearch.Append("WHERE ");
                cookieSearch.Append(searchString);

                sqlCommand.CommandText = cookieSearch.ToString();
                MitalixLogger.Log(LoggingLevel.DEBUG, String.Format("cookies:{0}", sqlCommand.CommandText));
                int affectedRows = sqlCommand.ExecuteNonQuery();
                MitalixLogger.Log(LoggingLevel.INFO, String.Format("Removed {0} cookie entries", affectedRows));
            }
        }
        #endregion

        #region COMPRESSION

        /// <summary>
        /// Records the file size, runs VACUUM unless auditModeOnly is set, closes the connection,
        /// records the size again and reports both sizes to the shared compression stats. In audit
        /// mode both sizes come from the untouched file, and the result stays false even when no
        /// error occurs.
        /// </summary>
        public override bool CompressDB(bool auditModeOnly)
        {
            bool summaryResult = false;

            try
            {
                long fileSizeBefore = FileManager.GetFileSize(_dbLocation);

                if (!auditModeOnly)
                {
                    using (SQLiteCommand sqlCommand = _sqlDB.CreateCommand())
                    {
                        StringBuilder sbSql = new StringBuilder();
                        sbSql.Append(" VACUUM;");

                        sqlCommand.CommandText = sbSql.ToString();
                        MitalixLogger.Log(LoggingLevel.DEBUG, String.Format("compress cookie:{0}", sbSql.ToString()));
                        int affectedRows = sqlCommand.ExecuteNonQuery();
                        MitalixLogger.Log(LoggingLevel.INFO, String.Format("Compress cookie {0} entries", affectedRows));

                        summaryResult = true;
                    }

                    if (_sqlDB != null)
                    {
                        _sqlDB.Close();
                    }
                }

                long fileSizeAfter = FileManager.GetFileSize(_dbLocation);
                MitalixLogger.Log(LoggingLevel.DEBUG, String.Format("Processing filesize {0} before {1} after {2}", _dbLocation, fileSizeBefore, fileSizeAfter));

                DataCounters.overallDataCounters.UpdateCompressionStats(DbType.Firefox,
                    fileSizeBefore,
                    fileSizeAfter);
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.WARNING, ex, "Compressing Firefox Cookies");
                summaryResult = false;
            }

            return summaryResult;
        }

        #endregion

    }
}
