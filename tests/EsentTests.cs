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
    }
}
