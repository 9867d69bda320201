using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using LorlaTro;
using LorlaTro.RegistrySystem;
using Newtonsoft.Json.Linq;
using QuavoZo;
using SolleNor;
using Xunit;
using Hive = LorlaTro.RegistrySystem.MitalixRegistrySystem.RegistryHive;

namespace Mitalix.Tests
{
    public class ChromeTests
    {
        private const string Policy = @"Software\Policies\Mitalix\PelvivioWDC";

        private static MitalixProcessingOptions OptionsFromPolicy(Action<TestPolicyRegistry> setPolicy)
        {
            using (var registry = new TestPolicyRegistry())
            {
                setPolicy(registry);
                var settings = new MitalixConfigurationSettings(false, registry);
                settings.LoadSettings(null);
                return settings.GenerateProcessingOptions();
            }
        }

        private static bool ProcessChrome(MitalixProcessingOptions options)
        {
            return new ChromeHandler(new FileSystem(), new MitalixRegistrySystem()).ProcessChrome(options);
        }

        [Fact]
        public void ProcessChromeCleansWhatThePolicySaysAndKeepsTheRest()
        {
            using (var profile = new ChromeProfile())
            {
                DateTime now = DateTime.Now;
                profile.AddCookie(".old.example", "a", now.AddDays(-30), now.AddDays(30));
                profile.AddCookie(".keep.example", "b", now.AddDays(-30), now.AddDays(30));
                profile.AddCookie(".fresh.example", "c", now.AddDays(-1), now.AddDays(30));
                profile.AddCookie(".expired.example", "d", now.AddDays(-1), now.AddDays(-1));
                profile.AddCookie(".blacklisted.example", "e", now.AddDays(-1), now.AddDays(30));
                profile.AddVisit(1, "https://old.example/", now.AddDays(-30));
                profile.AddVisit(2, "https://fresh.example/", now.AddDays(-1));
                profile.AddVisit(3, "https://blacklisted.example/page", now.AddDays(-1));
                profile.Execute("top sites", "CREATE TABLE top_sites (url TEXT, url_rank INTEGER, title TEXT);" +
                    "INSERT INTO top_sites VALUES ('https://old.example/', 1, 'o'), ('https://fresh.example/', 2, 'f');");
                profile.Execute("favicons", "CREATE TABLE favicons (id INTEGER PRIMARY KEY, url TEXT); CREATE TABLE icon_mapping (id INTEGER PRIMARY KEY, page_url TEXT, icon_id INTEGER);" +
                    "CREATE TABLE favicon_bitmaps (id INTEGER PRIMARY KEY, icon_id INTEGER);" +
                    "INSERT INTO favicons VALUES (1, 'o.ico'), (2, 'f.ico'); INSERT INTO icon_mapping VALUES (1, 'https://old.example/', 1), (2, 'https://fresh.example/', 2);" +
                    "INSERT INTO favicon_bitmaps VALUES (1, 1), (2, 2);");
                profile.AddExtension("aaaaaaaa", "Bad Extension");
                profile.AddExtension("bbbbbbbb", "Good Extension");
                File.WriteAllText(Path.Combine(profile.Profile, "Preferences"), "{ \"extensions\": { \"settings\": { \"aaaaaaaa\": {}, \"bbbbbbbb\": {} } } }");
                Directory.CreateDirectory(Path.Combine(profile.Databases, "Cache"));
                File.WriteAllText(Path.Combine(profile.Databases, "Cache", "data_1"), "cached");
                File.WriteAllText(Path.Combine(profile.UserData, "crash.dmp"), "dump");
                string collection = Path.Combine(profile.Root, "collection");

                MitalixProcessingOptions options = OptionsFromPolicy(registry =>
                {
                    foreach (var value in new Dictionary<string, object> { ["CookieCleanDownType"] = 1, ["CookieHistoryDays"] = 10, ["CookieExpired"] = 1,
                        ["HistoryCleanDownType"] = 1, ["HistoryToRetain"] = 10, ["TempFileClearDown"] = 1, ["Extension"] = 1, ["ExtensionType"] = 0,
                        ["ExtensionNameList"] = new[] { "Bad Extension" }, ["DataCollection"] = 1, ["DataCollectionPath"] = collection })
                    {
                        registry.SetValue(Hive.LocalMachine, Policy + @"\Chrome", value.Key, value.Value);
                    }

                    registry.SetValue(Hive.LocalMachine, Policy, "Compaction", 1);
                    registry.SetValue(Hive.LocalMachine, Policy, "BlackListCookies", 1);
                    registry.SetValue(Hive.LocalMachine, Policy, "BlackListHistory", 1);
                    registry.SetValue(Hive.LocalMachine, Policy, "BlackListList", new[] { "blacklisted.example" });
                    registry.SetValue(Hive.LocalMachine, Policy, "KeySiteRetentionCookies", 1);
                    registry.SetValue(Hive.LocalMachine, Policy, "KeySiteRetentionList", new[] { "keep.example" });
                });
                int removedBefore = DataCounters.overallDataCounters.CounterInformation[DataEntry.Chrome_Cookies].removedEntries;
                long compressedBefore = DataCounters.overallDataCounters.compressionInfo[DbType.Chrome].before;

                Assert.True(ProcessChrome(options));

                Assert.Equal(2, profile.Count("cookies", "SELECT count(*) FROM cookies WHERE host_key IN ('.keep.example', '.fresh.example')"));
                Assert.Equal(2, profile.Count("cookies", "SELECT count(*) FROM cookies"));
                Assert.Equal(1, profile.Count("history", "SELECT count(*) FROM urls"));
                Assert.Equal(1, profile.Count("history", "SELECT count(*) FROM visits"));
                Assert.Equal(1, profile.Count("top sites", "SELECT count(*) FROM top_sites WHERE url = 'https://fresh.example/'"));
                Assert.Equal(1, profile.Count("top sites", "SELECT count(*) FROM top_sites"));
                Assert.Equal(1, profile.Count("favicons", "SELECT count(*) FROM favicons"));
                Assert.Equal(1, profile.Count("favicons", "SELECT count(*) FROM favicon_bitmaps"));
                Assert.False(Directory.Exists(Path.Combine(profile.Profile, "Extensions", "aaaaaaaa")));
                Assert.True(Directory.Exists(Path.Combine(profile.Profile, "Extensions", "bbbbbbbb")));
                JObject settings = (JObject)JObject.Parse(File.ReadAllText(Path.Combine(profile.Profile, "Preferences"))).SelectToken("extensions.settings");
                Assert.Equal(new[] { "bbbbbbbb" }, settings.Properties().Select(property => property.Name));
                Assert.False(Directory.Exists(Path.Combine(profile.Databases, "Cache")));
                Assert.False(File.Exists(Path.Combine(profile.UserData, "crash.dmp")));
                Assert.True(DataCounters.overallDataCounters.CounterInformation[DataEntry.Chrome_Cookies].removedEntries >= removedBefore + 2);
                Assert.True(DataCounters.overallDataCounters.compressionInfo[DbType.Chrome].before > compressedBefore);
                string cookieReport = File.ReadAllText(Path.Combine(collection, "N_ChromeCookies_" + options.sessionGuid + ".txt"));
                Assert.Contains("|Removed|.old.example|.old.example|a|", cookieReport);
                Assert.Contains("|Expired|.expired.example|", cookieReport);
                Assert.True(File.Exists(Path.Combine(collection, "N_ChromeHistory_" + options.sessionGuid + ".txt")));
            }
        }

        private static MitalixProcessingOptions Options()
        {
            return new MitalixProcessingOptions { todayDate = DateTime.Now, logonTime = "", sessionGuid = Guid.NewGuid().ToString() };
        }

        [Fact]
        public void AuditOnlyCountsButChangesNothing()
        {
            using (var profile = new ChromeProfile())
            {
                DateTime now = DateTime.Now;
                profile.AddCookie(".old.example", "a", now.AddDays(-30), now.AddDays(30));
                profile.AddVisit(1, "https://old.example/", now.AddDays(-30));
                profile.AddExtension("aaaaaaaa", "Any Extension");
                Directory.CreateDirectory(Path.Combine(profile.Databases, "Cache"));
                File.WriteAllText(Path.Combine(profile.Databases, "Cache", "data_1"), "cached");
                Directory.CreateDirectory(Path.Combine(profile.Databases, "Local Storage"));
                File.WriteAllText(Path.Combine(profile.Databases, "Local Storage", "chrome-extension_aaaaaaaa_0.localstorage"), "xx");
                File.WriteAllText(Path.Combine(profile.Databases, "Local Storage", "https_site.example_0.localstorage"), "x");
                MitalixProcessingOptions options = Options();
                options.IsAuditOnlyMode = true;
                options.chromeCookies = options.chromeHistory = options.chromeRemoveTempData = options.chromeRemoveExtensions = options.chromeRemoveDOMData = true;
                options.chromeCookiesCount = options.chromeHistoryCount = 10;
                options.chromeRemoveExtensionType = 2;
                int removedBefore = DataCounters.overallDataCounters.CounterInformation[DataEntry.Chrome_Cookies].removedEntries;
                long domBefore = DataCounters.overallDataCounters.CounterInformation[DataEntry.Chrome_DomEntries].DiskSpaceTotal;

                Assert.True(ProcessChrome(options));

                Assert.Equal(1, profile.Count("cookies", "SELECT count(*) FROM cookies"));
                Assert.Equal(1, profile.Count("history", "SELECT count(*) FROM urls"));
                Assert.True(Directory.Exists(Path.Combine(profile.Profile, "Extensions", "aaaaaaaa")));
                Assert.True(File.Exists(Path.Combine(profile.Databases, "Cache", "data_1")));
                Assert.Equal(removedBefore + 1, DataCounters.overallDataCounters.CounterInformation[DataEntry.Chrome_Cookies].removedEntries);
                Assert.Equal(domBefore + 2, DataCounters.overallDataCounters.CounterInformation[DataEntry.Chrome_DomEntries].DiskSpaceTotal);
                Assert.Equal(2, Directory.GetFiles(Path.Combine(profile.Databases, "Local Storage")).Length);
            }
        }

        [Fact]
        public void BrowsingDaysRetentionKeepsTheDaysWithVisits()
        {
            using (var profile = new ChromeProfile())
            {
                DateTime today = DateTime.Today.AddHours(12);
                profile.AddVisit(1, "https://a.example/", today.AddDays(-1));
                profile.AddVisit(2, "https://b.example/", today.AddDays(-6));
                profile.AddVisit(3, "https://c.example/", today.AddDays(-20));
                MitalixProcessingOptions options = Options();
                options.chromeHistory = true;
                options.chromeHistoryCount = 2;
                options.chromeHistoryCountActiveDays = true;

                Assert.True(ProcessChrome(options));

                Assert.Equal(2, profile.Count("history", "SELECT count(*) FROM urls WHERE url IN ('https://a.example/', 'https://b.example/')"));
                Assert.Equal(2, profile.Count("history", "SELECT count(*) FROM urls"));
            }
        }

        [Fact]
        public void CookieRulesFindThirdPartiesAndNamedCookiesAndQuoteKeySites()
        {
            using (var profile = new ChromeProfile())
            {
                DateTime now = DateTime.Now;
                profile.AddVisit(1, "https://www.visited.example/page", now);
                profile.AddCookie(".visited.example", "session", now, now.AddDays(30));
                profile.AddCookie(".tracker.example", "id", now, now.AddDays(30));
                profile.AddCookie(".o''brien.example", "id", now, now.AddDays(30));
                profile.AddCookie(".visited.example", "_ga", now, now.AddDays(30));
                profile.AddCookie(".visited.example", "_gat_1", now, now.AddDays(30));
                MitalixProcessingOptions options = Options();
                options.chromeCookies = true;
                options.chromeCookiesCount = 1000;
                options.chromeCookiesThirdParty = true;
                options.chromeCookiesThirdPartyType = true;
                options.chromeCookieThirdPartyNames = new List<string> { "_ga*" };
                options.keySiteRetentionCookies = true;
                options.keySiteRetentionList = new[] { "o'brien.example" };

                Assert.True(ProcessChrome(options));

                Assert.Equal(new long[] { 1, 1, 0 }, new[] { "session", "id", "_ga%" }.Select(name =>
                    profile.Count("cookies", $"SELECT count(*) FROM cookies WHERE name LIKE '{name}'")));
                Assert.Equal(1, profile.Count("cookies", "SELECT count(*) FROM cookies WHERE host_key = '.o''brien.example'"));
            }
        }

        [Fact]
        public void DomDataAndExtensionLocalesAreRemovedAsConfigured()
        {
            using (var profile = new ChromeProfile())
            {
                profile.AddExtension("cccccccc", "Translated", "en", "de", "fr");
                string localStorage = Path.Combine(profile.Databases, "Local Storage");
                Directory.CreateDirectory(localStorage);
                File.WriteAllText(Path.Combine(localStorage, "chrome-extension_cccccccc_0.localstorage"), "x");
                File.WriteAllText(Path.Combine(localStorage, "https_site.example_0.localstorage"), "x");
                MitalixProcessingOptions options = Options();
                options.chromeRemoveDOMData = true;
                options.chromeRemoveExtensionLocales = true;
                options.chromeExtensionLocales = new List<string> { "de" };

                ProcessChrome(options);

                Assert.Equal(new[] { "https_site.example_0.localstorage" }, Directory.GetFiles(localStorage).Select(Path.GetFileName));
                string locales = Path.Combine(profile.Profile, "Extensions", "cccccccc", "1.0_0", "_locales");
                Assert.Equal(new[] { "de", "en" }, Directory.GetDirectories(locales).Select(Path.GetFileName).OrderBy(name => name));
            }
        }
    }
}
