using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Abstractions;
using BrideRo;
using LorlaTro;
using SolleNor;
using Xunit;

namespace Mitalix.Tests
{
    public class SharedLibraryTests
    {
        [Fact]
        public void FileLoggerWritesTheLoggedLinesAtOrAboveTheLevelAndShredsItsFileWhenSetTo()
        {
            string folder = Path.Combine(Path.GetTempPath(), "MitalixLog" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string oldLocalAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            Environment.SetEnvironmentVariable("LOCALAPPDATA", folder);
            var settings = (System.Configuration.ApplicationSettingsBase)Type.GetType("SolleNor.Properties.Settings, MitalixShared", true).GetProperty("Default").GetValue(null);
            try
            {
                MitalixLogger.StartLogging(true);
                MitalixLogger.SetLoggingLevel(LoggingLevel.VERBOSE);
                MitalixLogger.AddFileLogger("test.log", LogType.General);
                MitalixLogger.Log(LoggingLevel.INFO, "kept at info");
                MitalixLogger.Log(LoggingLevel.DEBUG, "dropped at debug");
                MitalixLogger.StopLogging();

                string log = File.ReadAllText(Path.Combine(folder, "test.log"));
                Assert.Contains(" Log File appended to", log);
                Assert.Contains("INFO    : kept at info", log);
                Assert.DoesNotContain("dropped at debug", log);

                settings["ShredLog"] = true;
                MitalixLogger.StartLogging(true);
                MitalixLogger.AddFileLogger("shred.log", LogType.General);
                MitalixLogger.Log(LoggingLevel.INFO, "shredded at the end");
                MitalixLogger.StopLogging();

                Assert.DoesNotContain("shredded at the end", File.ReadAllText(Path.Combine(folder, "shred.log")));
            }
            finally
            {
                settings["ShredLog"] = false;
                Environment.SetEnvironmentVariable("LOCALAPPDATA", oldLocalAppData);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void FileSystemCopiesToAnExpandedDestinationAndIntoTheSourcesSubfolders()
        {
            string folder = Path.Combine(Path.GetTempPath(), "mitalixcopy" + Guid.NewGuid().ToString("N"));
            foreach (string sub in new[] { "a", "b" })
            {
                Directory.CreateDirectory(Path.Combine(folder, "source", sub));
                File.WriteAllText(Path.Combine(folder, "source", sub, "same.txt"), sub);
            }

            Directory.CreateDirectory(Path.Combine(folder, "target"));
            Environment.SetEnvironmentVariable("MITALIXTESTCOPY", folder);
            try
            {
                var fileSystem = new MitalixFileSystem(new FileSystem());

                Assert.True(fileSystem.CopyFilesMatchSearchPattern(Path.Combine(folder, "source"), Path.Combine(folder, "target"), "*.txt", true));
                Assert.Equal("b", File.ReadAllText(Path.Combine(folder, "target", "b", "same.txt")));
                Assert.True(fileSystem.CopyFileToNewName(Path.Combine(folder, "source", "a"), "%MITALIXTESTCOPY%", "same.txt", "renamed.txt"));
                Assert.Equal("a", File.ReadAllText(Path.Combine(folder, "renamed.txt")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MITALIXTESTCOPY", null);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void IniValuesKeepTheirEqualsSigns()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ini");
            File.WriteAllText(path, "[Profile0]\nPath=Profiles/a=b\n");
            try
            {
                using (var ini = new MitalixINIHandler(path, new MitalixFileSystem(new FileSystem())))
                {
                    Assert.Equal("Profiles/a=b", ini.GetEntry("Profile0", "Path", string.Empty));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void DatabaseReaderRunsCommandsAfterItsTransactionEnds()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sqlite");
            try
            {
                using (var reader = new DatabaseReader(new SQLiteDatabaseAccess(), $"Data Source={path};Version=3;"))
                {
                    reader.StartTransaction();
                    Assert.True(reader.ExecuteNonQuery("CREATE TABLE moz_bookmarks (guid TEXT)", CommandType.Text, new List<IDbDataParameter>()));
                    Assert.True(reader.StopTransaction(true));
                    Assert.True(reader.ExecuteNonQuery("INSERT INTO moz_bookmarks VALUES ('Pelv00000001')", CommandType.Text, new List<IDbDataParameter>()));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
