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
                    registry.SetPolicy(Hive.LocalMachine, Policy + value.Key.Substring(0, split), value.Key.Substring(split + 1), value.Value);
                }

                var settings = new MitalixConfigurationSettings(false, registry);
                settings.LoadSettings(null);
                typeof(WebCacheCleanupMain).GetField("configSettings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, settings);
                MitalixProcessingOptions options = settings.GenerateProcessingOptions();
                int removedBefore = DataCounters.overallDataCounters.CounterInformation[DataEntry.IE_Cookies].removedEntries;

                object result = typeof(WebCacheCleanupMain).GetMethod("ProcessCoreFunctionality", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { options, false });

                Assert.Equal(0, result);
                Assert.DoesNotContain("\n", File.ReadAllText(database));
                Assert.False(Directory.Exists(Path.Combine(webCache, "Temp")));
                Assert.Equal(new long[] { 2, 3 }, Rows(database, 1).Select(row => (long)row["EntryId"]));
                Assert.Equal(new[] { "keep.cookie", "recent.cookie" }, Directory.GetFiles(ieCookies).Select(Path.GetFileName).OrderBy(name => name));
                Assert.Equal(2, Rows(database, 2).Count);
                Assert.Empty(Rows(database, 3));
                Assert.Equal(removedBefore + 1, DataCounters.overallDataCounters.CounterInformation[DataEntry.IE_Cookies].removedEntries);
                Assert.Contains("|Removed|old.example|old.example|", File.ReadAllText(Path.Combine(collection, "N_IECookies_" + options.sessionGuid + ".txt")));
                Assert.Equal(0, chrome.Count("cookies", "SELECT count(*) FROM cookies"));
                Assert.Equal(0, firefox.Count("cookies.sqlite", "SELECT count(*) FROM moz_cookies"));
            }
        }
    }
}
