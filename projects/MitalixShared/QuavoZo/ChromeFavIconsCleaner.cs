/*
 * Prunes a Chrome favicons SQLite database to the pages still present in Chrome history, using the
 * connection from the ChromeSQLite base class. ClearFavIcons attaches the history database as
 * historyDB, then runs three deletes in sequence, each relying on the one before it. CompressDB
 * vacuums the file and records its size before and after.
 */
using System;
using System.Linq;
using System.Text;
using SolleNor;
using System.Data.SQLite;
using LorlaTro;

namespace QuavoZo
{
    public class ChromeFavIconsCleaner : ChromeSQLite
    {
        public ChromeFavIconsCleaner(string chromeDataLocation) : base(chromeDataLocation, "favicons")
        {
        }

        /// <summary>
        /// Returns true only when the attach and all three deletes run without an exception; any
        /// failure is logged, stops the sequence and returns false.
        /// </summary>
        public bool ClearFavIcons()
        {
            bool result = false;
            try
            {
                using (SQLiteCommand sqlAttachQuery = this._sqlDB.CreateCommand())
                {
                    sqlAttachQuery.CommandText = @"attach @historyLocation as historyDB;";
                    sqlAttachQuery.Parameters.AddWithValue("@historyLocation", GenerateDBLocation("history"));
                    MitalixLogger.Log(LoggingLevel.DEBUG, $"SQL: Attach history DB:{sqlAttachQuery.CommandText}");
                    sqlAttachQuery.ExecuteNonQuery();
                    MitalixLogger.Log(LoggingLevel.DEBUG, "Attached history DB");
                }

                // Removes page-to-icon mappings for pages with no row in the history urls table,
                // comparing page_url to URL as exact strings; the table is named with the
                // historyDB prefix, so the attach above must succeed first.
                using (SQLiteCommand sqlCommand = this._sqlDB.CreateCommand())
                {
                    StringBuilder sbFullSQLCommand = new StringBuilder();
                    sbFullSQLCommand.Append("DELETE ");
                    sbFullSQLCommand.Append("FROM ");
                    sbFullSQLCommand.Append("    icon_mapping ");
                    sbFullSQLCommand.Append("WHERE ");
                    sbFullSQLCommand.Append(" page_url NOT IN ");
                    sbFullSQLCommand.Append("( ");
                    sbFullSQLCommand.Append(" SELECT URL FROM historyDB.urls ");
                    sbFullSQLCommand.Append(") ");

                    sqlCommand.CommandText = sbFullSQLCommand.ToString();
                    MitalixLogger.Log(LoggingLevel.DEBUG, $"SQL remove icon_mapping:{sqlCommand.CommandText}");
                    int count = sqlCommand.ExecuteNonQuery();
                    MitalixLogger.Log(LoggingLevel.DEBUG, $"Removed {count} favicons entries");
                }

                // Must run after the mapping delete, since it drops icons that no remaining
                // mapping refers to, including icons whose only pages were just removed. GROUP BY
                // only removes duplicate ids and does not change what NOT IN matches.
                using (SQLiteCommand sqlCommand = this._sqlDB.CreateCommand())
                {
                    StringBuilder sbFullSQLCommand = new StringBuilder();
                    sbFullSQLCommand.Append("DELETE ");
                    sbFullSQLCommand.Append("FROM ");
                    sbFullSQLCommand.Append("    favicons ");
                    sbFullSQLCommand.Append("WHERE ");
                    sbFullSQLCommand.Append(" id NOT IN ");
                    sbFullSQLCommand.Append("( ");
                    sbFullSQLCommand.Append(" SELECT icon_id FROM icon_mapping GROUP BY icon_id ");
                    sbFullSQLCommand.Append(") ");

                    sqlCommand.CommandText = sbFullSQLCommand.ToString();
                    MitalixLogger.Log(LoggingLevel.DEBUG, $"SQL remove favicons:{sqlCommand.CommandText}");
                    int count = sqlCommand.ExecuteNonQuery();
                    MitalixLogger.Log(LoggingLevel.DEBUG, $"Removed {count} favicons entries");
                }

                // Removes bitmap rows for icon ids no longer mapped, again read from icon_mapping
                // after the first delete rather than from favicons.
                using (SQLiteCommand sqlCommand = this._sqlDB.CreateCommand())
                {
                    StringBuilder sbFullSQLCommand = new StringBuilder();
                    sbFullSQLCommand.Append("DELETE ");
                    sbFullSQLCommand.Append("FROM ");
                    sbFullSQLCommand.Append("    favicon_bitmaps ");
                    sbFullSQLCommand.Append("WHERE ");
                    sbFullSQLCommand.Append(" icon_id NOT IN ");
                    sbFullSQLCommand.Append("( ");
                    sbFullSQLCommand.Append(" SELECT icon_id FROM icon_mapping GROUP BY icon_id ");
                    sbFullSQLCommand.Append(") ");

                    sqlCommand.CommandText = sbFullSQLCommand.ToString();
                    MitalixLogger.Log(LoggingLevel.DEBUG, $"SQL remove favicon_bitmaps:{sqlCommand.CommandText}");
                    int count = sqlCommand.ExecuteNonQuery();
                    MitalixLogger.Log(LoggingLevel.DEBUG, $"Removed {count} favicon_bitmaps entries");
                }

                result = true;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Clearing Chrome favicons");
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Same flow as the cookie version: measure the file, VACUUM and close unless auditing,
        /// measure again, then call UpdateCompressionStats under DbType.Chrome. In audit mode the
        /// result stays false and both sizes come from the unchanged file.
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
                        MitalixLogger.Log(LoggingLevel.DEBUG, $"compress favicons:{sbFullSQLCommand.ToString()}");
                        int count = sqlAttachQuery.ExecuteNonQuery();
                        MitalixLogger.Log(LoggingLevel.DEBUG, $"Compress favicons {count} entries");
                        result = true;
                    }
                    // Closing happens only on the non-audit path; afterwards, commands issued
                    // through _sqlDB find the connection closed.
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
                MitalixLogger.Log(LoggingLevel.ERROR, ex, "Compressing Chrome favicons");
                result = false;
            }

            return result;
        }
    }
}
