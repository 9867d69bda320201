using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using LorlaTro;
using MitalixDb;
using Newtonsoft.Json.Linq;
using SolleNor;
using WebCacheCleanup;
using Xunit;
using Hive = LorlaTro.RegistrySystem.MitalixRegistrySystem.RegistryHive;

namespace Mitalix.Tests
{
    public class WebCacheTests
    {
        private const string Policy = @"Software\Policies\Mitalix\PelvivioWDC";
        private const string EdgePackage = @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\";
        private static readonly DateTime Now = DateTime.Now;

        private static JObject Entry(long id, string url, string file, DateTime accessed, DateTime? expiry = null)
        {
            return new JObject { ["EntryId"] = id, ["Url"] = url, ["Filename"] = file, ["FileSize"] = 1, ["CreationTime"] = accessed.ToFileTimeUtc(),
                ["AccessedTime"] = accessed.ToFileTimeUtc(), ["ExpiryTime"] = (expiry ?? Now.AddDays(30)).ToFileTimeUtc() };
        }

        /// <summary>
        /// A WebCache database in the ESENT stand-in's format, with the entries' files in each container's directory.
        /// </summary>
        private static string WriteWebCache(string folder, params (long id, string name, string directory, JObject[] entries)[] containers)
        {
            var columns = new JObject { ["EntryId"] = "Int64", ["Url"] = "Text", ["Filename"] = "Text", ["FileSize"] = "Int64", ["CreationTime"] = "Int64", ["AccessedTime"] = "Int64", ["ExpiryTime"] = "Int64" };
            var tables = new JObject { ["Containers"] = new JObject { ["Columns"] = new JObject { ["ContainerId"] = "Int64", ["Name"] = "Text", ["Directory"] = "Text" }, ["Rows"] = new JArray() } };
            foreach (var container in containers)
            {
                ((JArray)tables["Containers"]["Rows"]).Add(new JObject { ["ContainerId"] = container.id, ["Name"] = container.name, ["Directory"] = container.directory });
                tables["Container_" + container.id] = new JObject { ["Columns"] = columns.DeepClone(), ["Rows"] = new JArray(container.entries) };
                Directory.CreateDirectory(container.directory);
                foreach (JObject entry in container.entries.Where(entry => (string)entry["Filename"] != null))
                {
                    File.WriteAllText(Path.Combine(container.directory, (string)entry["Filename"]), "data");
                }
            }

            Directory.CreateDirectory(folder);
            string database = Path.Combine(folder, "WebCacheV01.dat");
            File.WriteAllText(database, new JObject { ["Tables"] = tables }.ToString());
            return database;
        }

        private static JArray Rows(string database, long container)
        {
            return (JArray)JObject.Parse(File.ReadAllText(database))["Tables"]["Container_" + container]["Rows"];
        }

        private static MitalixProcessingOptions Options(Action<MitalixProcessingOptions> set)
        {
            var options = new MitalixProcessingOptions { todayDate = Now, logonTime = "", sessionGuid = Guid.NewGuid().ToString() };
            set(options);
            return options;
        }

        private static int Process(string database, string root, MitalixProcessingOptions options)
        {
            using (var processing = new WebCacheProcessing())
            {
                return processing.ProcessWCMOptions(database, "user", Path.Combine(root, "webcache", "Temp"), options, Path.Combine(root, "webcache"));
            }
        }

        [Fact]
        public void WebCacheCleanupCoreCleansIEAndEdgeAndRunsChromeAndFirefox()
        {
            using (var chrome = new ChromeProfile())
            using (var firefox = new FirefoxProfile(chrome.Root))
            using (var registry = new TestPolicyRegistry())
            {
                chrome.AddCookie(".chrome.example", "a", Now.AddDays(-30), Now.AddDays(30));
                firefox.AddCookie("firefox.example", ".firefox.example", "a", Now.AddDays(-30), Now.AddDays(30));
                string webCache = Path.Combine(chrome.Root, "webcache");
                string ieCookies = Path.Combine(chrome.Root, "inetcookies");
                string edge = chrome.Root + EdgePackage;
                string database = WriteWebCache(webCache,
                    (1, "Cookies", ieCookies, new[] { Entry(1, "Cookie:user@old.example/", "old.cookie", Now.AddDays(-30)),
                        Entry(2, "Cookie:user@recent.example/", "recent.cookie", Now.AddDays(-1)), Entry(3, "Cookie:user@keep.example/", "keep.cookie", Now.AddDays(-30)) }),
                    (2, "History", Path.Combine(chrome.Root, "history"), new[] { Entry(1, "Visited: user@https://old.example/", null, Now.AddDays(-30)), Entry(2, "Visited: user@https://recent.example/", null, Now) }),
                    (3, "History", edge + "History", new[] { Entry(1, "Visited: user@https://a.example/", null, Now), Entry(2, "Visited: user@https://b.example/", null, Now.AddDays(-3)) }));
                string collection = Path.Combine(chrome.Root, "collection");
                foreach (var value in new Dictionary<string, object> { [@"\IE\CookieCleanDownType"] = 1, [@"\IE\CookieHistoryDays"] = 10, [@"\IE\CookieTempClearDown"] = 1,
                    [@"\IE\DataCollection"] = 1, [@"\IE\DataCollectionPath"] = collection, [@"\Edge\HistoryCleanDownType"] = 2, [@"\Chrome\CookieCleanDownType"] = 1,
                    [@"\Chrome\CookieHistoryDays"] = 10, [@"\Firefox\CookieCleanDownType"] = 1, [@"\Firefox\CookieHistoryDays"] = 10, [@"\Filename"] = database,
                    [@"\FolderName"] = webCache, [@"\Compaction"] = 1, [@"\KeySiteRetentionCookies"] = 1, [@"\KeySiteRetentionList"] = new[] { "keep.example" } })
                {
                    int split = value.Key.LastIndexOf('\\');
                    registry.SetValue(Hive.LocalMachine, Policy + value.Key.Substring(0, split), value.Key.Substring(split + 1), value.Value);
                }

                var settings = new MitalixConfigurationSettings(false, registry);
                settings.LoadSettings(null);
                typeof(WebCacheCleanupMain).GetField("configSettings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, settings);
                MitalixProcessingOptions options = settings.GenerateProcessingOptions();
                int removedBefore = DataCounters.overallDataCounters.CounterInformation[DataEntry.IE_Cookies].removedEntries;
                long compactedBefore = DataCounters.overallDataCounters.compressionInfo[DbType.WebCache].before;

                object result = typeof(WebCacheCleanupMain).GetMethod("ProcessCoreFunctionality", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { options, false });

                Assert.Equal(0, result);
                Assert.DoesNotContain("\n", File.ReadAllText(database));
                Assert.False(Directory.Exists(Path.Combine(webCache, "Temp")));
                Assert.Equal(new long[] { 2, 3 }, Rows(database, 1).Select(row => (long)row["EntryId"]));
                Assert.Equal(new[] { "keep.cookie", "recent.cookie" }, Directory.GetFiles(ieCookies).Select(Path.GetFileName).OrderBy(name => name));
                Assert.Equal(2, Rows(database, 2).Count);
                Assert.Empty(Rows(database, 3));
                Assert.Equal(removedBefore + 1, DataCounters.overallDataCounters.CounterInformation[DataEntry.IE_Cookies].removedEntries);
                Assert.True(DataCounters.overallDataCounters.compressionInfo[DbType.WebCache].before > compactedBefore);
                Assert.Contains("|Removed|old.example|old.example|", File.ReadAllText(Path.Combine(collection, "N_IECookies_" + options.sessionGuid + ".txt")));
                Assert.Equal(0, chrome.Count("cookies", "SELECT count(*) FROM cookies"));
                Assert.Equal(0, firefox.Count("cookies.sqlite", "SELECT count(*) FROM moz_cookies"));
            }
        }

        [Fact]
        public void ContentDomCompatibilityEnterpriseAndStoreAppEntriesGoAsConfigured()
        {
            string root = Path.Combine(Path.GetTempPath(), "mitalixwebcache" + Guid.NewGuid().ToString("N"));
            try
            {
                string content = Path.Combine(root, "content");
                string database = WriteWebCache(Path.Combine(root, "webcache"),
                    (1, "Content", content, new[] { Entry(1, "https://a.example/x.js", "x.js", Now), Entry(2, "https://keep.example/y.js", "y.js", Now) }),
                    (2, "DOMStore", Path.Combine(root, "dom"), new[] { Entry(1, "https://a.example/", "a.xml", Now) }),
                    (3, "iecompat", Path.Combine(root, "compat"), new[] { Entry(1, "https://a.example/", null, Now) }),
                    (4, "EmieSiteList", Path.Combine(root, "emie"), new[] { Entry(1, "https://a.example/", null, Now) }),
                    (5, "Cookies", root + @"\Packages\Contoso.App_1234\AC\INetCookies", new[] { Entry(1, "Cookie:user@a.example/", "app.cookie", Now) }),
                    (6, "Cookies", root + @"\Packages\Excluded.App_1234\AC\INetCookies", new[] { Entry(1, "Cookie:user@a.example/", "app.cookie", Now) }));
                File.WriteAllText(Path.Combine(content, "orphan.js"), "data");
                MitalixProcessingOptions options = Options(o =>
                {
                    o.ieOptions.contentTable = true;
                    o.ieOptions.contentFiles = 2;
                    o.ieOptions.removeCompatibilityEntries = true;
                    o.keySiteRetentionContent = true;
                    o.keySiteRetentionList = new[] { "keep.example" };
                    o.winAppCleardown = true;
                    o.winAppExclusions = new[] { "Excluded.App" };
                });
                FileManager.SetDeletionLimit(-1, database);

                Assert.Equal(0, Process(database, root, options));

                Assert.Equal(new long[] { 2 }, Rows(database, 1).Select(row => (long)row["EntryId"]));
                Assert.Empty(Directory.GetFiles(content));
                Assert.Single(Rows(database, 2));
                Assert.Empty(Rows(database, 3));
                Assert.Single(Rows(database, 4));
                Assert.Empty(Rows(database, 5));
                Assert.Single(Rows(database, 6));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void AuditModeCountsButChangesNothing()
        {
            string root = Path.Combine(Path.GetTempPath(), "mitalixwebcache" + Guid.NewGuid().ToString("N"));
            try
            {
                string database = WriteWebCache(Path.Combine(root, "webcache"),
                    (1, "Cookies", Path.Combine(root, "cookies"), new[] { Entry(1, "Cookie:user@old.example/", "old.cookie", Now.AddDays(-30)) }));
                string before = File.ReadAllText(database);
                MitalixProcessingOptions options = Options(o =>
                {
                    o.IsAuditOnlyMode = true;
                    o.compressData = true;
                    o.ieOptions.cookies = true;
                    o.ieOptions.cookiesCount = 10;
                    o.ieOptions.cookieFiles = 2;
                });
                int removedBefore = DataCounters.overallDataCounters.CounterInformation[DataEntry.IE_Cookies].removedEntries;

                Assert.Equal(0, Process(database, root, options));

                Assert.Equal(before, File.ReadAllText(database));
                Assert.True(File.Exists(Path.Combine(root, "cookies", "old.cookie")));
                Assert.False(Directory.Exists(Path.Combine(root, "webcache", "Temp")));
                Assert.Equal(removedBefore + 1, DataCounters.overallDataCounters.CounterInformation[DataEntry.IE_Cookies].removedEntries);
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void OrphanedCookieEntriesAndFilesGoWithinTheDeletionLimit()
        {
            string root = Path.Combine(Path.GetTempPath(), "mitalixwebcache" + Guid.NewGuid().ToString("N"));
            try
            {
                string cookies = Path.Combine(root, "cookies");
                string database = WriteWebCache(Path.Combine(root, "webcache"),
                    (1, "Cookies", cookies, new[] { Entry(1, "Cookie:user@a.example/", "a.cookie", Now), Entry(2, "Cookie:user@b.example/", "b.cookie", Now) }));
                File.Delete(Path.Combine(cookies, "b.cookie"));
                File.WriteAllText(Path.Combine(cookies, "orphan1.cookie"), "data");
                File.WriteAllText(Path.Combine(cookies, "orphan2.cookie"), "data");
                MitalixProcessingOptions options = Options(o => o.ieOptions.cookiesOrphaned = true);
                FileManager.SetDeletionLimit(1, database);
                long removedBytesBefore = DataCounters.overallDataCounters.CounterInformation[DataEntry.IE_Cookies].DiskSpaceRemoved;
                try
                {
                    Assert.Equal(0, Process(database, root, options));
                }
                finally
                {
                    FileManager.SetDeletionLimit(-1, null);
                }

                Assert.Equal(new long[] { 1 }, Rows(database, 1).Select(row => (long)row["EntryId"]));
                Assert.Equal(2, Directory.GetFiles(cookies).Length);
                Assert.Equal(removedBytesBefore + "data".Length, DataCounters.overallDataCounters.CounterInformation[DataEntry.IE_Cookies].DiskSpaceRemoved);
                Assert.Contains(Path.Combine(cookies, "a.cookie"), Directory.GetFiles(cookies));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void AFailedCompactionIsNotASuccess()
        {
            string root = Path.Combine(Path.GetTempPath(), "mitalixwebcache" + Guid.NewGuid().ToString("N"));
            try
            {
                string database = WriteWebCache(Path.Combine(root, "webcache"), (1, "Content", Path.Combine(root, "content"), new[] { Entry(1, "https://a.example/x.js", "x.js", Now) }));
                File.WriteAllText(Path.Combine(root, "webcache", "Temp"), "not a folder");

                Assert.NotEqual(0, Process(database, root, Options(o => o.compressData = true)));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void ThirdPartyCookiesAreJudgedByTheHistoryBeforeItIsCleaned()
        {
            string root = Path.Combine(Path.GetTempPath(), "mitalixwebcache" + Guid.NewGuid().ToString("N"));
            try
            {
                string database = WriteWebCache(Path.Combine(root, "webcache"),
                    (1, "History", Path.Combine(root, "history"), new[] { Entry(1, "Visited: user@https://visited.example/", null, Now) }),
                    (2, "Cookies", Path.Combine(root, "cookies"), new[] { Entry(1, "Cookie:user@visited.example/", "v.cookie", Now), Entry(2, "Cookie:user@other.example/", "o.cookie", Now) }));
                MitalixProcessingOptions options = Options(o =>
                {
                    o.ieOptions.history = true;
                    o.ieOptions.historyCount = -1;
                    o.ieOptions.cookiesThirdParty = true;
                });

                Assert.Equal(0, Process(database, root, options));

                Assert.Empty(Rows(database, 1));
                Assert.Equal(new long[] { 1 }, Rows(database, 2).Select(row => (long)row["EntryId"]));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void BrowsingDaysFollowTheWebCacheRules()
        {
            DateTime today = DateTime.Today;
            var visits = new[] { today.AddHours(-2), today.AddDays(-3).AddHours(1), today.AddDays(-3).AddHours(2), today.AddDays(-9), today.AddDays(-20) }.Select(time => time.ToUniversalTime());
            Assert.Equal(today.AddDays(-9).ToUniversalTime(), WebCacheProcessing.GetCutOff(visits, 3, true, today));
            Assert.Equal(today.AddDays(-3).ToUniversalTime(), WebCacheProcessing.GetCutOff(visits, 3, false, today));
            Assert.Equal(today.AddDays(1).ToUniversalTime(), WebCacheProcessing.GetCutOff(visits, -1, false, today));
        }
    }
}
