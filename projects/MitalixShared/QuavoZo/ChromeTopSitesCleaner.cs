using System;
using System.Data.SQLite;
using SolleNor;

namespace QuavoZo
{
    public class ChromeTopSitesCleaner : ChromeSQLite
    {
        public ChromeTopSitesCleaner(string chromeDataLocation) : base(chromeDataLocation, "top sites")
        {
        }

        /// <summary>
        /// Removes the top sites whose URL is no longer in the history.
        /// </summary>
        public bool ClearTopSites()
        {
            try
            {
                using (SQLiteCommand sqlAttachQuery = _sqlDB.CreateCommand())
                {
                    sqlAttachQuery.CommandText = @"attach @historyLocation as historyDB;";
                    sqlAttachQuery.Parameters.AddWithValue("@historyLocation", GenerateDBLocation("history"));
                    sqlAttachQuery.ExecuteNonQuery();
                }

                using (SQLiteCommand sqlCommand = _sqlDB.CreateCommand())
                {
                    sqlCommand.CommandText = "DELETE FROM top_sites WHERE url NOT IN (SELECT url FROM historyDB.urls)";
                    int count = sqlCommand.ExecuteNonQuery();
                    MitalixLogger.Log(LoggingLevel.DEBUG, $"Removed {count} top sites entries");
                }

                return true;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Clearing Chrome top sites");
                return false;
            }
        }
    }
}
