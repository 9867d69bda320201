/*
 * Removes records in the Firefox favicon store that no longer belong to a page in the browsing
 * history, lists icon URLs, and compacts the file. ClearFavIcons attaches places.sqlite as
 * historyDB and then runs four deletes in a fixed order. First it removes pages missing from
 * history, then page-to-icon links whose page is gone, then non-root icons with no remaining link,
 * and finally root icons that match no history URL plus 'favicon.ico'. All methods share the
 * inherited connection, which CompressDB closes, so compression comes last.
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
    public class FirefoxFavIconsCleaner : FirefoxSQLite, IDisposable
    {
        #region INIT

        public FirefoxFavIconsCleaner(String firefoxDataLocation) : base(firefoxDataLocation, "favicons.sqlite")
        {
        }

        #endregion

        #region CLEAN FAV ICONS

        /// <summary>
        /// Returns true only if the attach and all four deletes succeed. Any exception is logged,
        /// skips the remaining deletes and returns false.
        /// </summary>
        public bool ClearFavIcons()
        {
            bool summaryResult = false;

            try
            {
                using (SQLiteCommand sqlCommand = _sqlDB.CreateCommand())
                {
                    // Doubling single quotes keeps a path that contains ' intact inside the SQL
                    // string literal.
                    sqlCommand.CommandText = String.Format(@"attach '{0}' as historyDB;", GenerateDBLocation("places.sqlite").Replace("'", "''"));
                    MitalixLogger.Log(LoggingLevel.DEBUG, String.Format("SQL: Attach history DB:{0}", sqlCommand.CommandText));
                    sqlCommand.ExecuteNonQuery();
                    MitalixLogger.Log(LoggingLevel.DEBUG, "Attached history DB");
                }


                using (SQLiteCommand sqlCommand = _sqlDB.CreateCommand())
                {
                    StringBuilder sbSql = new StringBuilder();
                    sbSql.Append("DELETE ");
                    sbSql.Append("FROM ");
                    sbSql.Append("    moz_pages_w_icons ");
                    sbSql.Append("WHERE ");
                    // Page URLs are compared as exact strings, so a page survives only if
                    // moz_places holds the identical URL.
                    sbSql.Append(" page_url NOT IN ");
                    sbSql.Append("( ");
                    sbSql.Append(" SELECT URL FROM historyDB.moz_places ");
                    sbSql.Append(") ");


                    sqlCommand.CommandText = sbSql.ToString();
                    MitalixLogger.Log(LoggingLevel.DEBUG, String.Format("SQL remove icon_mapping:{0}", sqlCommand.CommandText));
                    int affectedRows = sqlCommand.ExecuteNonQuery();
                    MitalixLogger.Log(LoggingLevel.INFO, String.Format("Removed {0} favicons entries", affectedRows));
                }

                using (SQLiteCommand sqlCommand = _sqlDB.CreateCommand())
                {
                    StringBuilder sbSql = new StringBuilder();
                    sbSql.Append("DELETE ");
                    sbSql.Append("FROM ");
                    sbSql.Append("    moz_icons_to_pages ");
                    sbSql.Append("WHERE ");
                    // Runs after the page delete, so links to pages just removed are caught. The
                    // IS NOT NULL filter matters: NOT IN against a list containing NULL is never
                    // true, which would delete nothing. GROUP BY only collapses duplicates.
                    sbSql.Append(" page_id NOT IN ");
                    sbSql.Append("( ");
                    sbSql.Append(" SELECT id FROM moz_pages_w_icons WHERE id IS NOT NULL GROUP BY id ");
                    sbSql.Append(") ");

                    sqlCommand.CommandText = sbSql.ToString();
                    MitalixLogger.Log(LoggingLevel.DEBUG, String.Format("SQL remove favicons page mapings:{0}", sqlCommand.CommandText));
                    int affectedRows = sqlCommand.ExecuteNonQuery();
                    MitalixLogger.Log(LoggingLevel.INFO, String.Format("Removed {0} favicons entries", affectedRows));
                }

                using (SQLiteCommand sqlCommand = _sqlDB.CreateCommand())
                {
                    StringBuilder sbSql = new StringBuilder();
                    sbSql.Append("DELETE ");
                    sbSql.Append("FROM ");
                    sbSql.Append("    moz_icons ");
                    sbSql.Append("WHERE ");
                    // Root icons are handled by the next delete; here a root = 0 icon is removed
                    // once no link points at it.
                    sbSql.Append(" root = 0 AND id NOT IN ");
                    sbSql.Append("( ");
                    sbSql.Append(" SELECT icon_id FROM moz_icons_to_pages WHERE icon_id IS NOT NULL GROUP BY icon_id ");
                    sbSql.Append(") ");

                    sqlCommand.CommandText = sbSql.ToString();
                    MitalixLogger.Log(LoggingLevel.DEBUG, String.Format("SQL remove favicon_bitmaps:{0}", sqlCommand.CommandText));
                    int affectedRows = sqlCommand.ExecuteNonQuery();
                    MitalixLogger.Log(LoggingLevel.INFO, String.Format("Removed {0} favicon icons", affectedRows));
                }

                using (SQLiteCommand sqlCommand = _sqlDB.CreateCommand())
                {
                    StringBuilder sbSql = new StringBuilder();
                    sbSql.Append("DELETE ");
                    sbSql.Append("FROM ");
                    sbSql.Append("    moz_icons ");
                    sbSql.Append("WHERE ");
                    sbSql.Append(" root = 1 AND icon_url NOT IN ");
                    sbSql.Append("( ");
                    sbSql.Append(" SELECT URL || 'favicon.ico' FROM historyDB.moz_places ");
                    sbSql.Append(") ");

                    sqlCommand.CommandText = sbSql.ToString();
                    MitalixLogger.Log(LoggingLevel.DEBUG, String.Format("SQL remove favicon_bitmaps2:{0}", sqlCommand.CommandText));
                    int affectedRows = sqlCommand.ExecuteNonQuery();
                    MitalixLogger.Log(LoggingLevel.INFO, String.Format("Removed {0} favicon icons", affectedRows));
                }

                summaryResult = true;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.WARNING, ex, "Clearing Firefox favicons");
                summaryResult = false;
            }

            return summaryResult;
        }

        #endregion

        #region EXPORT FAV ICONS

        /// <summary>
        /// Lazy iterator: the query runs on the first MoveNext, and the reader stays open until
        /// enumeration ends or the enumerator is disposed.
        /// </summary>
        public IEnumerable<String> GetFavIconsDetailsOnly()
        {
            using (SQLiteCommand sqlQuery = _sqlDB.CreateCommand())
            {
                sqlQuery.CommandText =
                    @"
                    SELECT 
	                    moz_icons.icon_url
                    FROM 
	                    moz_icons
                    ";

                using (SQLiteDataReader sqlData = sqlQuery.ExecuteReader())
                {
                    while (sqlData.Read())
                    {
                        yield return sqlData["icon_url"].ToString();
                    }

                    sqlData.Close();
                }
            }
        }
        #endregion

        #region COMPRESSION

        /// <summary>
        /// Same pattern as the cookie store: size before, then VACUUM and close unless
        /// auditModeOnly is set, then size after and the compression stats. Returns false in audit
        /// mode even when no error occurs.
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
                        MitalixLogger.Log(LoggingLevel.DEBUG, String.Format("compress favicons:{0}", sbSql.ToString()));
                        int affectedRows = sqlCommand.ExecuteNonQuery();
                        MitalixLogger.Log(LoggingLevel.INFO, String.Format("Compress favicons {0} entries", affectedRows));

                        summaryResult = true;
                    }

                    if (_sqlDB != null)
                    {
                        _sqlDB.Close();
                    }
                }
                long fileSizeAfter = FileManager.GetFileSize(_dbLocation);

                DataCounters.overallDataCounters.UpdateCompressionStats(DbType.Firefox,
                    fileSizeBefore,
                    fileSizeAfter);
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.WARNING, ex, "Compressing Firefox favicons");
                summaryResult = false;
            }

            return summaryResult;
        }

        #endregion
    }
}
