using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using LorlaTro;
using LorlaTro.BrowserConfigurations;
using LorlaTro.Chrome;
using Newtonsoft.Json.Linq;
using VelneNia;
using VelneNia.BrowserManagers;
using VelneNia.Data;
using VelneNia.Interfaces;
using Xunit;

namespace Mitalix.Tests
{
    public class FavouritesTests
    {
        private const string MasterFile = "MitalixFavoritesMaster.pelvivio";

        private static void WriteBookmarks(ChromeProfile chrome, params (string title, string url)[] bar)
        {
            var children = new JArray();
            foreach (var bookmark in bar)
            {
                children.Add(new JObject { ["name"] = bookmark.title, ["type"] = "url", ["url"] = bookmark.url });
            }

            Directory.CreateDirectory(chrome.Profile);
            File.WriteAllText(Path.Combine(chrome.Profile, "Bookmarks"), new JObject
            {
                ["roots"] = new JObject
                {
                    ["bookmark_bar"] = new JObject { ["children"] = children, ["name"] = "Bookmarks bar", ["type"] = "folder" },
                    ["other"] = new JObject { ["children"] = new JArray(), ["name"] = "Other bookmarks", ["type"] = "folder" },
                    ["synced"] = new JObject { ["children"] = new JArray(), ["name"] = "Mobile bookmarks", ["type"] = "folder" },
                },
                ["version"] = 1
            }.ToString());
        }

        private static MasterListManager Master(ChromeProfile chrome, TestPolicyRegistry registry, List<DefaultBrowserFavorites> defaults, List<string> browserSpecific)
        {
            var fileSystem = new MitalixFileSystem(new FileSystem());
            var master = new MasterListManager(fileSystem);
            master.AddBrowserToHandle(new QuavoZoSyncBrowser(new ChromeBrowserConfiguration(new QuavoZoHelper(registry)), fileSystem));
            master.AddBrowserToHandle(new CynoTecSyncBrowser(new FirefoxBrowserConfiguration(), fileSystem));
            master.LoadMasterList(Path.Combine(chrome.Root, "master"), MasterFile, defaults, browserSpecific);
            return master;
        }

        [Fact]
        public void ChromeAndFirefoxFavouritesGoThroughTheMasterListBothWays()
        {
            using (var chrome = new ChromeProfile())
            using (var firefox = new FirefoxProfile(chrome.Root))
            using (var registry = new TestPolicyRegistry())
            {
                WriteBookmarks(chrome, ("Chrome site", "https://chrome.example/"));
                firefox.CreatePlaces();
                MasterListManager master = Master(chrome, registry, new List<DefaultBrowserFavorites>(), new List<string>());

                Assert.True(master.SyncBrowserListFromMaster(BrowserName.Firefox));
                Assert.Equal(1, firefox.Count("places.sqlite", "SELECT count(*) FROM moz_bookmarks b JOIN moz_places p ON b.fk = p.id WHERE p.url = 'https://chrome.example/'"));

                firefox.Execute("places.sqlite", "INSERT INTO moz_places (id, url, title, guid) VALUES (100, 'https://firefox.example/', 'Firefox site', 'placeguid100');" +
                    "INSERT INTO moz_bookmarks (type, fk, parent, position, title, guid) VALUES (1, 100, 3, 5, 'Firefox site', 'bookmark0100')");
                master.SyncMasterList(BrowserName.Firefox);
                Assert.True(master.SyncBrowserListFromMaster(BrowserName.Chrome));

                Assert.Contains("https://firefox.example/", File.ReadAllText(Path.Combine(chrome.Profile, "Bookmarks")));
                Assert.Contains("https://firefox.example/", File.ReadAllText(Path.Combine(chrome.Root, "master", MasterFile)));
            }
        }
    }
}
