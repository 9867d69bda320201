using System;
using System.IO;
using LorlaTro.RegistrySystem;
using Microsoft.Win32;
using SolleNor;
using Xunit;

namespace Mitalix.Tests
{
    public class SharedLibraryTests
    {
        [Fact]
        public void RegistrySystemReadsStoredValuesAndDefaultsForMissingOnes()
        {
            string key = @"Software\MitalixTests\" + Guid.NewGuid().ToString("N");
            using (RegistryKey testKey = Registry.CurrentUser.CreateSubKey(key))
            {
                testKey.SetValue("Days", 14, RegistryValueKind.DWord);
                testKey.SetValue("Folder", "logs", RegistryValueKind.String);
                testKey.SetValue("Sites", new[] { "a.com", "b.com" }, RegistryValueKind.MultiString);
            }

            try
            {
                var registry = new MitalixRegistrySystem();
                var hive = MitalixRegistrySystem.RegistryHive.CurrentUser;
                Assert.Equal(14, registry.GetRegistryKeyValue(hive, key, "Days"));
                Assert.Equal("logs", registry.GetRegistryKeyValue(hive, key, "Folder"));
                Assert.Equal(new[] { "a.com", "b.com" }, registry.GetRegistryKeyValue(hive, key, "Sites"));
                Assert.Equal(new[] { "Days", "Folder", "Sites" }, registry.GetValueNames(hive, key).ToArray());

                Assert.Null(registry.GetRegistryKeyValue(hive, key, "Missing"));
                Assert.Equal("none", registry.GetRegistryKeyValue(hive, key + @"\Missing", "Folder", "none"));
                Assert.Empty(registry.GetSubKeyNames(hive, key + @"\Missing"));
                Assert.False(registry.RegistryKeyExists(hive, key + @"\Missing"));

                Assert.True(registry.DeleteRegistryValue(hive, key, "Folder"));
                Assert.False(registry.DeleteRegistryValue(hive, key, "Folder"));
                Assert.False(registry.RegistryValueExists(hive, key, "Folder"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(key);
            }
        }

        [Fact]
        public void FileLoggerWritesTheLoggedLinesAtOrAboveTheLevel()
        {
            string folder = Path.Combine(Path.GetTempPath(), "MitalixLog" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string oldLocalAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            Environment.SetEnvironmentVariable("LOCALAPPDATA", folder);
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
            }
            finally
            {
                Environment.SetEnvironmentVariable("LOCALAPPDATA", oldLocalAppData);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void DataCountersAddUpPerEntryAndUpdateType()
        {
            var counters = new DataCounters();
            counters.UpdateCounterTotals(DataEntry.Chrome_Cookies, DataEntryUpdateType.Removed, 3);
            counters.UpdateCounterTotals(DataEntry.Chrome_Cookies, DataEntryUpdateType.Removed, 2);
            counters.UpdateCounterTotals(DataEntry.Chrome_Cookies, DataEntryUpdateType.Remaining, 4);
            counters.UpdateDiskTotals(DataEntry.Chrome_TempFiles, DataEntryUpdateType.OriginalSize, 100);
            counters.UpdateDiskTotals(DataEntry.Chrome_TempFiles, DataEntryUpdateType.RemovedSize, 40);
            counters.UpdateCompressionStats(DbType.Chrome, 1000, 600);
            counters.UpdateCompressionStats(DbType.Chrome, 500, 400);

            DataRowCounter cookies = counters.CounterInformation[DataEntry.Chrome_Cookies];
            Assert.Equal(5, cookies.removedEntries);
            Assert.Equal(4, cookies.remainingEntries);
            Assert.Equal(9, cookies.totalEntries);
            Assert.Equal(0, counters.CounterInformation[DataEntry.Firefox_Cookies].totalEntries);
            Assert.Equal(100, counters.CounterInformation[DataEntry.Chrome_TempFiles].DiskSpaceTotal);
            Assert.Equal(40, counters.CounterInformation[DataEntry.Chrome_TempFiles].DiskSpaceRemoved);
            Assert.Equal(1500, counters.compressionInfo[DbType.Chrome].before);
            Assert.Equal(1000, counters.compressionInfo[DbType.Chrome].after);
        }
    }
}
