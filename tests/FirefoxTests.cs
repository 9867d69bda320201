using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using CynoTec;
using LorlaTro;
using SolleNor;
using Xunit;

namespace Mitalix.Tests
{
    public class FirefoxTests
    {
        private static MitalixProcessingOptions Options()
        {
            return new MitalixProcessingOptions { todayDate = DateTime.Now, logonTime = "", sessionGuid = Guid.NewGuid().ToString() };
        }

        [Fact]
        public void ProcessFireFoxCleansCookiesFavIconsAndTempFolders()
        {
            using (var profile = new FirefoxProfile())
            {
                DateTime now = DateTime.Now;
                profile.AddCookie("old.example", ".old.example", "a", now.AddDays(-30), now.AddDays(30));
                profile.AddCookie("keep.example", ".keep.example", "b", now.AddDays(-30), now.AddDays(30));
                profile.AddCookie("fresh.example", ".fresh.example", "c", now.AddDays(-1), now.AddDays(30));
                profile.AddCookie("expired.example", ".expired.example", "d", now.AddDays(-1), now.AddDays(-1));
                profile.Execute("places.sqlite", "CREATE TABLE moz_places (id INTEGER PRIMARY KEY, url TEXT); INSERT INTO moz_places (url) VALUES ('https://fresh.example/');");
                profile.Execute("favicons.sqlite", "CREATE TABLE moz_pages_w_icons (id INTEGER PRIMARY KEY, page_url TEXT); CREATE TABLE moz_icons_to_pages (page_id INTEGER, icon_id INTEGER);" +
                    "CREATE TABLE moz_icons (id INTEGER PRIMARY KEY, icon_url TEXT, root INTEGER);" +
                    "INSERT INTO moz_pages_w_icons VALUES (1, 'https://fresh.example/'), (2, 'https://gone.example/'); INSERT INTO moz_icons_to_pages VALUES (1, 1), (2, 2);" +
                    "INSERT INTO moz_icons VALUES (1, 'https://fresh.example/icon.png', 0), (2, 'https://gone.example/icon.png', 0);");
                Directory.CreateDirectory(Path.Combine(profile.LocalProfile, "cache2", "entries"));
                File.WriteAllText(Path.Combine(profile.LocalProfile, "cache2", "entries", "1"), "cached");
                File.WriteAllText(Path.Combine(profile.Profile, "webappsstore.sqlite"), "dom");
                Directory.CreateDirectory(Path.Combine(profile.Profile, "storage", "default", "https+++site.example"));
                Directory.CreateDirectory(Path.Combine(profile.Profile, "storage", "default", "moz-extension+++1234"));
                string collection = Path.Combine(profile.Root, "collection");
                MitalixProcessingOptions options = Options();
                options.firefoxRemoveDOMData = true;
                options.compressData = true;
                options.firefoxCookies = true;
                options.firefoxCookiesCount = 10;
                options.firefoxCookiesExpired = true;
                options.firefoxRemoveTempData = true;
                options.keySiteRetentionCookies = true;
                options.keySiteRetentionList = new[] { "keep.example" };
                options.firefoxDataCollectionRequired = true;
                options.firefoxDataCollectionPath = collection;
                int remainingBefore = DataCounters.overallDataCounters.CounterInformation[DataEntry.Firefox_Cookies].remainingEntries;
                long compressedBefore = DataCounters.overallDataCounters.compressionInfo[DbType.Firefox].before;

                Assert.True(new FirefoxHandler(new FileSystem()).ProcessFireFox(options));

                Assert.Equal(2, profile.Count("cookies.sqlite", "SELECT count(*) FROM moz_cookies WHERE host IN ('.keep.example', '.fresh.example')"));
                Assert.Equal(2, profile.Count("cookies.sqlite", "SELECT count(*) FROM moz_cookies"));
                Assert.Equal(1, profile.Count("favicons.sqlite", "SELECT count(*) FROM moz_pages_w_icons"));
                Assert.Equal(1, profile.Count("favicons.sqlite", "SELECT count(*) FROM moz_icons"));
                Assert.False(Directory.Exists(Path.Combine(profile.LocalProfile, "cache2")));
                Assert.False(File.Exists(Path.Combine(profile.Profile, "webappsstore.sqlite")));
                Assert.Equal(new[] { "moz-extension+++1234" }, Directory.GetDirectories(Path.Combine(profile.Profile, "storage", "default")).Select(Path.GetFileName));
                Assert.True(DataCounters.overallDataCounters.compressionInfo[DbType.Firefox].before > compressedBefore);
                Assert.Equal(remainingBefore + 2, DataCounters.overallDataCounters.CounterInformation[DataEntry.Firefox_Cookies].remainingEntries);
                string report = File.ReadAllText(Path.Combine(collection, "N_FirefoxCookies_" + options.sessionGuid + ".txt"));
                Assert.Contains("|Removed|.old.example|.old.example|a|", report);
                Assert.Contains("|Expired|.expired.example|", report);
            }
        }

        [Fact]
        public void AuditOnlyCountsButChangesNothing()
        {
            using (var profile = new FirefoxProfile())
            {
                DateTime now = DateTime.Now;
                profile.AddCookie("old.example", ".old.example", "a", now.AddDays(-30), now.AddDays(30));
                Directory.CreateDirectory(Path.Combine(profile.LocalProfile, "cache2"));
                File.WriteAllText(Path.Combine(profile.Profile, "webappsstore.sqlite"), "dom");
                Directory.CreateDirectory(Path.Combine(profile.Profile, "storage", "default", "https+++site.example"));
                MitalixProcessingOptions options = Options();
                options.IsAuditOnlyMode = options.firefoxCookies = options.firefoxRemoveTempData = options.firefoxRemoveDOMData = true;
                options.firefoxCookiesCount = 10;
                int removedBefore = DataCounters.overallDataCounters.CounterInformation[DataEntry.Firefox_Cookies].removedEntries;

                Assert.True(new FirefoxHandler(new FileSystem()).ProcessFireFox(options));

                Assert.Equal(1, profile.Count("cookies.sqlite", "SELECT count(*) FROM moz_cookies"));
                Assert.True(Directory.Exists(Path.Combine(profile.LocalProfile, "cache2")));
                Assert.True(File.Exists(Path.Combine(profile.Profile, "webappsstore.sqlite")));
                Assert.True(Directory.Exists(Path.Combine(profile.Profile, "storage", "default", "https+++site.example")));
                Assert.Equal(removedBefore + 1, DataCounters.overallDataCounters.CounterInformation[DataEntry.Firefox_Cookies].removedEntries);
            }
        }

        [Fact]
        public void InstallsIniProfilesLoseTheirLocalCachesAndReportAllTheirCookies()
        {
            using (var profile = new FirefoxProfile())
            {
                DateTime now = DateTime.Now;
                profile.AddCookie("old.example", ".old.example", "a", now.AddDays(-30), now.AddDays(30));
                string second = Path.Combine(Path.GetDirectoryName(profile.Profile), "second.default");
                string secondLocal = Path.Combine(Path.GetDirectoryName(profile.LocalProfile), "second.default");
                Directory.CreateDirectory(second);
                File.Copy(Path.Combine(profile.Profile, "cookies.sqlite"), Path.Combine(second, "cookies.sqlite"));
                File.WriteAllText(Path.Combine(profile.AppData, "mozilla", "firefox", "installs.ini"), "[308046B0AF4A39CB]\nDefault=Profiles/test.default\n[Second]\nDefault=Profiles/second.default\n");
                foreach (string local in new[] { profile.LocalProfile, secondLocal })
                {
                    Directory.CreateDirectory(Path.Combine(local, "cache2"));
                    File.WriteAllText(Path.Combine(local, "cache2", "entry"), "cached");
                }

                string collection = Path.Combine(profile.Root, "collection");
                MitalixProcessingOptions options = Options();
                options.firefoxCookies = options.firefoxRemoveTempData = options.firefoxDataCollectionRequired = true;
                options.firefoxCookiesCount = 10;
                options.firefoxDataCollectionPath = collection;

                Assert.True(new FirefoxHandler(new FileSystem()).ProcessFireFox(options));

                Assert.False(Directory.Exists(Path.Combine(profile.LocalProfile, "cache2")));
                Assert.False(Directory.Exists(Path.Combine(secondLocal, "cache2")));
                string report = File.ReadAllText(Path.Combine(collection, "N_FirefoxCookies_" + options.sessionGuid + ".txt"));
                Assert.Equal(2, report.Split(new[] { "|Removed|.old.example|" }, StringSplitOptions.None).Length - 1);
            }
        }

        [Fact]
        public void ThirdPartyCookiesAreThoseOfSitesNotInPlaces()
        {
            using (var profile = new FirefoxProfile())
            {
                DateTime now = DateTime.Now;
                profile.AddCookie("visited.example", ".visited.example", "a", now, now.AddDays(30));
                profile.AddCookie("tracker.example", ".tracker.example", "b", now, now.AddDays(30));
                profile.Execute("places.sqlite", "CREATE TABLE moz_places (id INTEGER PRIMARY KEY, url TEXT); INSERT INTO moz_places (url) VALUES ('https://www.visited.example/page');");
                MitalixProcessingOptions options = Options();
                options.firefoxCookies = true;
                options.firefoxCookiesCount = 1000;
                options.firefoxCookiesThirdParty = true;

                Assert.True(new FirefoxHandler(new FileSystem()).ProcessFireFox(options));

                Assert.Equal(1, profile.Count("cookies.sqlite", "SELECT count(*) FROM moz_cookies WHERE host = '.visited.example'"));
                Assert.Equal(1, profile.Count("cookies.sqlite", "SELECT count(*) FROM moz_cookies"));
            }
        }

        [Fact]
        public void WithoutAProfileNothingIsProcessed()
        {
            using (var home = new ChromeProfile())
            {
                Assert.False(new FirefoxHandler(new FileSystem()).ProcessFireFox(Options()));
            }
        }
    }
}
