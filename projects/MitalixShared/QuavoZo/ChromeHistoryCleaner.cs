using System;
using System.Data.SQLite;
using LorlaTro;
using SolleNor;

namespace QuavoZo
{
    public class ChromeHistoryCleaner : ChromeSQLite
    {
        public ChromeHistoryCleaner(string chromeDataLocation) : base(chromeDataLocation, "history")
        {
        }

        public bool AnalyseDetails(DateTime today, int retentionCount)
        {
            try
            {
                string removeQuery = string.Format(" last_visit_time < {0} ", ConvertToUTC(GetCutOff(today, retentionCount)));
                OutputReportInformation(removeQuery, null, null, DataEntryUpdateType.Removed, today);
                OutputReportInformation(" NOT" + removeQuery, null, null, DataEntryUpdateType.Remaining, today);
                return true;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Analysing Chrome history");
                return false;
            }
        }

        /// <summary>
        /// Removes the history older than the retention (never fewer days than the cookie retention, -1 for none),
        /// except key sites, and the blacklisted sites; browsing days count the days with visits.
        /// </summary>
        public bool ClearHistory(int retentionCount, int cookieRetentionDays, bool includeActiveDays, DateTime today,
            string[] keySites, string[] blackListList, bool dataCollectionRequired, bool encrypted, string dataCollectionPath,
            bool dataCollectionAnon, bool azureDataCollection, string logonTime, string sessionGuid)
        {
            MitalixDataLogger dataLogger = null;
            if (dataCollectionRequired)
            {
                dataLogger = new MitalixDataLogger(BrowserType.Chrome, DataCollectionType.History,
                    dataCollectionPath, "ChromeHistory", encrypted, logonTime, 1,
                    dataCollectionAnon, sessionGuid, true);
            }

            MitalixDataLogger azureDataLogger = null;
            if (azureDataCollection)
            {
                azureDataLogger = new MitalixDataLogger(BrowserType.Chrome, DataCollectionType.History,
                    MitalixConfigurationSettings.GetAzureExportFolder(), "ChromeHistory", encrypted, logonTime, 1,
                    false, sessionGuid, false);
            }

            bool result = false;
            try
            {
                int retentionDays = includeActiveDays ? GetBrowsingDaysRetention(retentionCount, today) : retentionCount;
                retentionDays = Math.Max(retentionDays, cookieRetentionDays);

                string removeQuery = string.Format(" last_visit_time < {0} ", ConvertToUTC(GetCutOff(today, retentionDays)));
                string keySiteQuery = ProcessKeySite(keySites, "url");
                if (!string.IsNullOrEmpty(keySiteQuery))
                {
                    removeQuery += " AND " + keySiteQuery;
                }

                OutputReportInformation(removeQuery, dataLogger, azureDataLogger, DataEntryUpdateType.Removed, today);
                RemoveData(removeQuery);

                string blackListQuery = ProcessBlackListSite(blackListList, "url");
                if (!string.IsNullOrEmpty(blackListQuery))
                {
                    OutputReportInformation(blackListQuery, dataLogger, azureDataLogger, DataEntryUpdateType.Removed, today);
                    RemoveData(blackListQuery);
                }

                OutputReportInformation("", dataLogger, azureDataLogger, DataEntryUpdateType.Remaining, today);
                result = true;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Clearing Chrome history");
            }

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

        private static DateTime GetCutOff(DateTime today, int retentionDays)
        {
            return retentionDays >= today.Subtract(DateTime.MinValue).Days ? DateTime.MinValue : today.AddDays(-retentionDays);
        }

        /// <summary>
        /// The calendar days that hold the given number of days with visits.
        /// </summary>
        private int GetBrowsingDaysRetention(int retentionCount, DateTime today)
        {
            using (SQLiteCommand sqlDayQuery = _sqlDB.CreateCommand())
            {
                sqlDayQuery.CommandText = @"
                    SELECT date(visit_time / 1000000 + (strftime('%s', '1601-01-01')), 'unixepoch') dayItem
                    FROM visits
                    GROUP BY dayItem
                    ORDER BY dayItem DESC";
                int days = 0;
                DateTime oldestDay = today;
                using (SQLiteDataReader sqlData = sqlDayQuery.ExecuteReader())
                {
                    while (days < retentionCount && sqlData.Read())
                    {
                        days++;
                        oldestDay = DateTime.Parse(sqlData["dayItem"].ToString());
                    }
                }

                return today.Subtract(oldestDay).Days;
            }
        }

        private void RemoveData(string searchString)
        {
            using (SQLiteCommand sqlCommand = _sqlDB.CreateCommand())
            {
                sqlCommand.CommandText = "DELETE FROM urls WHERE " + searchString + "; DELETE FROM visits WHERE url NOT IN (SELECT id FROM urls);";
                MitalixLogger.Log(LoggingLevel.DEBUG, $"history:{sqlCommand.CommandText}");
                int count = sqlCommand.ExecuteNonQuery();
                MitalixLogger.Log(LoggingLevel.DEBUG, $"Removed {count} history entries");
            }
        }

        private void OutputReportInformation(string searchString, MitalixDataLogger dataLogger, MitalixDataLogger azureDataLogger, DataEntryUpdateType dataType, DateTime today)
        {
            int count = 0;
            using (SQLiteCommand sqlCommand = _sqlDB.CreateCommand())
            {
                sqlCommand.CommandText = "SELECT url, last_visit_time FROM urls" + (string.IsNullOrEmpty(searchString) ? "" : " WHERE " + searchString);
                MitalixLogger.Log(LoggingLevel.DEBUG, $"History report SQL: {sqlCommand.CommandText}");
                using (SQLiteDataReader sqlData = sqlCommand.ExecuteReader())
                {
                    while (sqlData.Read())
                    {
                        count++;
                        DateTime lastVisit = ConvertFromUTC(long.Parse(sqlData["last_visit_time"].ToString()));
                        if (dataLogger != null)
                        {
                            dataLogger.LogData(dataType, sqlData["url"].ToString(), lastVisit, lastVisit, today);
                        }

                        if (azureDataLogger != null)
                        {
                            azureDataLogger.LogData(dataType, sqlData["url"].ToString(), lastVisit, lastVisit, today);
                        }
                    }
                }
            }

            DataCounters.overallDataCounters.UpdateCounterTotals(DataEntry.Chrome_History, dataType, count);
        }
    }
}
