using System;
using System.IO;
using System.IO.Abstractions;
using LorlaTro;
using Microsoft.Isam.Esent.Interop;
using VelneNia.BrowserManagers;
using Xunit;

namespace Mitalix.Tests
{
    public class EsentTests
    {
        [Fact]
        public void MissingDatabaseOrTableIsReportedNotThrown()
        {
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".edb");
            using (var db = new EsentDb(missing, new MitalixFileSystem(new FileSystem()), missing))
            {
                Assert.Equal(JET_DBID.Nil, db.GetDbId());
            }

            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".edb");
            File.WriteAllText(path, @"{ ""Tables"": { } }");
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

        [Fact]
        public void SearchPassesNullColumnsAndAFailedUpdateLeavesTheCursorUsable()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".edb");
            File.WriteAllText(path, @"{ ""Tables"": { ""Favorites"": { ""Columns"": { ""Title"": ""Text"", ""OrderNumber"": ""Int64"" },
                ""Rows"": [ { ""Title"": null, ""OrderNumber"": 1 }, { ""Title"": ""Site"", ""OrderNumber"": 2 } ] } } }");
            try
            {
                using (var db = new EsentDb(path, new MitalixFileSystem(new FileSystem()), path))
                using (var table = new EsentTable(db.GetSession(), db.GetDbId(), "Favorites", OpenTableGrbit.Updatable))
                {
                    JET_COLUMNID title = table.GetColumnId("Title"), order = table.GetColumnId("OrderNumber");
                    Assert.True(table.FindRow(title, "Site"));
                    Assert.False(table.UpdateRow(order, 1.5));
                    Assert.True(table.UpdateRow(order, 7L));
                    Assert.False(table.InsertRow(new System.Collections.Generic.Dictionary<JET_COLUMNID, object> { [title] = 1.5 }));
                    Assert.True(table.InsertRow(new System.Collections.Generic.Dictionary<JET_COLUMNID, object> { [title] = "New" }));
                }

                var rows = (Newtonsoft.Json.Linq.JArray)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path)).SelectToken("Tables.Favorites.Rows");
                Assert.Equal(7L, (long)rows[1]["OrderNumber"]);
                Assert.Equal("New", (string)rows[2]["Title"]);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
