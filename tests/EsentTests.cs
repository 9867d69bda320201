using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using LorlaTro;
using Microsoft.Isam.Esent.Interop;
using Newtonsoft.Json.Linq;
using VelneNia.BrowserManagers;
using Xunit;

namespace Mitalix.Tests
{
    public class EsentTests
    {
        private const string Database = @"{ ""Tables"": { ""Favorites"": {
            ""Columns"": { ""RowId"": ""Int32"", ""Title"": ""Text"", ""ItemId"": ""Guid"", ""IsDeleted"": ""Boolean"" },
            ""Rows"": [ { ""RowId"": 1, ""Title"": ""a"", ""ItemId"": ""00000000-0000-0000-0000-000000000001"", ""IsDeleted"": false },
                       { ""RowId"": 2, ""Title"": ""b"", ""ItemId"": ""00000000-0000-0000-0000-000000000002"", ""IsDeleted"": false },
                       { ""RowId"": 3, ""Title"": ""c"", ""ItemId"": null, ""IsDeleted"": false } ] } } }";

        private static void Edit(string path, bool commit)
        {
            using (var db = new EsentDb(path, new MitalixFileSystem(new FileSystem()), path))
            {
                db.BeginTransaction();
                using (var table = new EsentTable(db.GetSession(), db.GetDbId(), "Favorites", OpenTableGrbit.Updatable))
                {
                    JET_COLUMNID title = table.GetColumnId("Title");
                    Assert.True(table.FindRow(title, "b"));
                    Assert.Equal(new Guid("00000000-0000-0000-0000-000000000002"), table.GetColumnDataAsGuid(table.GetColumnId("ItemId")));
                    Assert.True(table.UpdateRow(title, "b2"));
                    Assert.True(table.FindRow(title, "c"));
                    Assert.Equal(Guid.Empty, table.GetColumnDataAsGuid(table.GetColumnId("ItemId")));
                    Assert.True(table.DeleteCurrentRow());
                    Assert.True(table.InsertRow(new Dictionary<JET_COLUMNID, object> { [table.GetColumnId("RowId")] = 4, [title] = "d", [table.GetColumnId("IsDeleted")] = true }));
                }

                Assert.Equal(commit, db.EndTransaction(commit));
            }
        }

        [Fact]
        public void CommittedChangesReachTheFile()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".edb");
            File.WriteAllText(path, Database);
            try
            {
                Edit(path, true);

                JArray rows = (JArray)JObject.Parse(File.ReadAllText(path)).SelectToken("Tables.Favorites.Rows");
                Assert.Equal(new[] { "a", "b2", "d" }, rows.Select(row => (string)row["Title"]));
                Assert.True((bool)rows[2]["IsDeleted"]);
                Assert.Equal(JTokenType.Null, rows[2]["ItemId"].Type);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void RolledBackChangesLeaveTheFileAsItWas()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".edb");
            File.WriteAllText(path, Database);
            try
            {
                Edit(path, false);

                Assert.Equal(Database, File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void MissingDatabaseOrTableIsReportedNotThrown()
        {
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".edb");
            using (var db = new EsentDb(missing, new MitalixFileSystem(new FileSystem()), missing))
            {
                Assert.Equal(JET_DBID.Nil, db.GetDbId());
            }

            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".edb");
            File.WriteAllText(path, Database);
            try
            {
                using (var db = new EsentDb(path, new MitalixFileSystem(new FileSystem()), path))
                using (var table = new EsentTable(db.GetSession(), db.GetDbId(), "Missing", OpenTableGrbit.ReadOnly))
                {
                    Assert.NotEqual(JET_DBID.Nil, db.GetDbId());
                    Assert.Equal(JET_TABLEID.Nil, table._tableId);
                    Assert.Equal(string.Empty, table.GetColumnDataAsString(JET_COLUMNID.Nil));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
