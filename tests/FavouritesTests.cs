using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using LorlaTro;
using LorlaTro.BrowserConfigurations;
using LorlaTro.Chrome;
using LorlaTro.Interfaces;
using LorlaTro.RegistrySystem;
using Newtonsoft.Json.Linq;
using VelneNia;
using VelneNia.BrowserManagers;
using VelneNia.Data;
using VelneNia.Interfaces;
using VelneNia.OrderedData;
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

        /// <summary>The master list of Chrome and a second browser (Firefox unless given).</summary>
        private static MasterListManager Master(ChromeProfile chrome, TestPolicyRegistry registry, List<DefaultBrowserFavorites> defaults, List<string> browserSpecific, Func<MitalixFileSystem, IMitalixBrowser> secondBrowser = null)
        {
            var fileSystem = new MitalixFileSystem(new FileSystem());
            var master = new MasterListManager(fileSystem);
            master.AddBrowserToHandle(new QuavoZoSyncBrowser(new ChromeBrowserConfiguration(new QuavoZoHelper(registry)), fileSystem));
            master.AddBrowserToHandle(secondBrowser?.Invoke(fileSystem) ?? new CynoTecSyncBrowser(new FirefoxBrowserConfiguration(), fileSystem));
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

        [Fact]
        public void MasterListFileReadsBackAsItWasWritten()
        {
            string folder = Path.Combine(Path.GetTempPath(), "mitalixmaster" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var written = new MitalixShortCutManager();
                written.AddShortCut(SHORTCUT_TYPE.Bar, "", 0, "Top", "https://top.example/");
                written.AddShortCut(SHORTCUT_TYPE.Bar, "Work\\Team", 1, "Team", "https://team.example/", false, "Chrome");
                written.AddShortCut(SHORTCUT_TYPE.Other, "", 0, "Café", "https://other.example/");
                written.LoadedBrowser(BrowserName.Chrome);
                written.UpdatesComplete();
                written.OutputToJSON(Path.Combine(folder, "first.json"));

                var read = new MitalixShortCutManager();
                Assert.True(read.InputFromJSON(Path.Combine(folder, "first.json")));
                read.OutputToJSON(Path.Combine(folder, "second.json"));

                Assert.Equal(File.ReadAllText(Path.Combine(folder, "first.json")), File.ReadAllText(Path.Combine(folder, "second.json")));
                Assert.Contains("\"BrowserSpecificFavourite\": \"Chrome\"", File.ReadAllText(Path.Combine(folder, "second.json")));
                Assert.Contains("\"Title\": \"Café\"", File.ReadAllText(Path.Combine(folder, "second.json")));
                Assert.True(read.IsLoadedBrowser(BrowserName.Chrome));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void DefaultAndBrowserSpecificFavouritesStayWithTheirBrowser()
        {
            using (var chrome = new ChromeProfile())
            using (var firefox = new FirefoxProfile(chrome.Root))
            using (var registry = new TestPolicyRegistry())
            {
                WriteBookmarks(chrome, ("Default", "https://www.default.example/"), ("Support", "https://support.example/chrome/"), ("Chrome only", "https://intranet.example/app"), ("Chrome too", "https://intranet.example/too"), ("Shared", "https://shared.example/"));
                firefox.CreatePlaces();
                var defaults = new List<DefaultBrowserFavorites> { new DefaultBrowserFavorites { BrowserName = "Chrome",
                    DefaultFavorites = new Dictionary<string, string> { ["Default"] = "http://default.example/", ["Support"] = "https://support.example/chrome" } } };
                MasterListManager master = Master(chrome, registry, defaults, new List<string> { "intranet.example" });

                Assert.True(master.SyncBrowserListFromMaster(BrowserName.Firefox));

                string masterFile = File.ReadAllText(Path.Combine(chrome.Root, "master", MasterFile));
                Assert.DoesNotContain("default.example", masterFile);
                Assert.DoesNotContain("support.example", masterFile);
                Assert.Contains("\"BrowserSpecificFavourite\": \"Chrome\"", masterFile);
                Assert.Equal(1, firefox.Count("places.sqlite", "SELECT count(*) FROM moz_places WHERE url = 'https://shared.example/'"));
                Assert.Equal(0, firefox.Count("places.sqlite", "SELECT count(*) FROM moz_places WHERE url LIKE '%intranet.example%'"));
                Assert.Equal(0, firefox.Count("places.sqlite", "SELECT position FROM moz_bookmarks WHERE title = 'Shared'"));
                Assert.Equal("intranet.example/app/", MitalixWebHelper.FormatURL("HTTPS://WWW.Intranet.Example/App/"));
            }
        }

        /// <summary>PelvivioSync as Program.Main starts it behind the licence check (the monitor's stop flag is static: one start a process).</summary>
        [Fact]
        public void PelvivioSyncSyncsABrowserOnItsProcessNoticesAndStops()
        {
            using (var chrome = new ChromeProfile())
            using (var firefox = new FirefoxProfile(chrome.Root))
            using (var registry = new TestPolicyRegistry())
            {
                WriteBookmarks(chrome, ("Chrome site", "https://chrome.example/"));
                firefox.CreatePlaces();
                firefox.Execute("places.sqlite", "INSERT INTO moz_places (id, url, title, guid) VALUES (100, 'https://firefox.example/', 'Firefox site', 'placeguid100');" +
                    "INSERT INTO moz_bookmarks (type, fk, parent, position, title, guid) VALUES (1, 100, 3, 0, 'Firefox site', 'bookmark0100')");
                var fileSystem = new MitalixFileSystem(new FileSystem());
                var configuration = new PelvivioFavoritesConfiguration(registry, fileSystem);
                configuration.LoadConfiguration(chrome.Root);
                configuration.ProcessChrome = configuration.ProcessFirefox = true;
                int session = System.Diagnostics.Process.GetCurrentProcess().SessionId;
                Type processingType = Type.GetType("PelvivioFav.PelvivioFavoritesProcessing, PelvivioSync", true);
                using (new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, "Global\\Mitalix_Session_" + session))
                using (var pipeReady = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, "Global\\Mitalix_Session_Pipe_" + session))
                using (var processing = (IDisposable)Activator.CreateInstance(processingType, configuration, registry, fileSystem))
                using (var browser = System.Diagnostics.Process.Start("sleep", "5"))
                {
                    var thread = new System.Threading.Thread(() => processingType.GetMethod("ProcessFavorites").Invoke(processing, null));
                    thread.Start();
                    Assert.True(pipeReady.WaitOne(10000));
                    var message = new byte[276];
                    BitConverter.GetBytes(browser.Id).CopyTo(message, 0);
                    BitConverter.GetBytes(1).CopyTo(message, 12);
                    System.Text.Encoding.UTF8.GetBytes("chrome.exe").CopyTo(message, 16);
                    using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".", "MitalixProcessNotification_" + session, System.IO.Pipes.PipeDirection.InOut))
                    {
                        pipe.Connect(10000);
                        pipe.Write(message, 0, message.Length);
                        pipe.Read(new byte[4], 0, 4);
                    }

                    Assert.Contains("https://firefox.example/", File.ReadAllText(Path.Combine(chrome.Profile, "Bookmarks")));
                    WriteBookmarks(chrome, ("Chrome site", "https://chrome.example/"), ("Firefox site", "https://firefox.example/"), ("Added", "https://added.example/"));
                    browser.WaitForExit();
                    string masterFile = Path.Combine(chrome.Root, "Mitalix", "BrowserFavorites", MasterFile);
                    for (int i = 0; i < 50 && !File.ReadAllText(masterFile).Contains("added.example"); i++)
                    {
                        System.Threading.Thread.Sleep(200);
                    }

                    processingType.GetMethod("StopProcessFavorites").Invoke(processing, new object[] { true });
                    Assert.True(thread.Join(10000));
                    Assert.Contains("https://added.example/", File.ReadAllText(masterFile));
                }
            }
        }

        [Fact]
        public void AFolderThatIsThereAlreadyTakesTheAddedFoldersFavourites()
        {
            using (var home = new FirefoxProfile())
            using (var registry = new TestPolicyRegistry())
            {
                home.CreatePlaces();
                home.Execute("places.sqlite", "INSERT INTO moz_bookmarks (id, type, parent, position, title, guid) VALUES (10, 2, 3, 0, 'Work', 'folder000010')");
                string spartan = SpartanDb(home);
                Directory.CreateDirectory(Path.GetDirectoryName(spartan));
                JObject database = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "spartan.template")));
                JObject edgeWork = Favourite(60, "Work", "");
                edgeWork["ParentId"] = MitalixEdgeSyncBrowser.BASE_FAVORITES_BAR_GUID_STRING;
                edgeWork["IsFolder"] = true;
                ((JArray)database.SelectToken("Tables.Favorites.Rows")).Add(edgeWork);
                File.WriteAllText(spartan, database.ToString());
                var fileSystem = new MitalixFileSystem(new FileSystem());

                foreach (IMitalixBrowser browser in new IMitalixBrowser[] { new CynoTecSyncBrowser(new FirefoxBrowserConfiguration(), fileSystem), new MitalixEdgeSyncBrowser(new EdgeBrowserConfiguration(registry), fileSystem, 1809) })
                {
                    var folder = new MitalixOrderedData("Work", string.Empty, 0);
                    folder.SetInternalId(browser is CynoTecSyncBrowser ? (object)99L : Guid.NewGuid());   // the id it has in the list it comes from
                    folder.UseContainerEntry(true);
                    folder.AddChildItem(new MitalixOrderedData("Team", "https://team.example/", 0), 0);
                    browser.StartTransaction();
                    browser.GetShortcutDetailsIncFolders();
                    Assert.True(browser.AddEntry(SHORTCUT_TYPE.Bar, "", folder));
                    browser.StopTransaction(true);
                }

                Assert.Equal(10, home.Count("places.sqlite", "SELECT b.parent FROM moz_bookmarks b JOIN moz_places p ON b.fk = p.id WHERE p.url = 'https://team.example/'"));
                JArray rows = (JArray)JObject.Parse(File.ReadAllText(spartan)).SelectToken("Tables.Favorites.Rows");
                Assert.Contains(rows, row => (string)row["URL"] == "https://team.example/" && (string)row["ParentId"] == (string)edgeWork["ItemId"]);
            }
        }

        private static string SpartanDb(TestHome home)
        {
            return Path.Combine(home.LocalAppData, "Packages", "Microsoft.MicrosoftEdge_8wekyb3d8bbwe", "AC", "MicrosoftEdge", "User", "Default", "DataStore", "Data", "nouser1", "120712-0049", "DBStore", "spartan.edb");
        }

        private static JObject Favourite(int row, string title, string url, bool deleted = false)
        {
            return new JObject { ["RowId"] = row, ["ItemId"] = Guid.NewGuid(), ["ParentId"] = MitalixEdgeSyncBrowser.BASE_FAVORITES_GUID_STRING, ["IsFolder"] = false,
                ["IsDeleted"] = deleted, ["OrderNumber"] = row, ["Title"] = title, ["URL"] = url };
        }

        [Fact]
        public void EdgeFavouritesGoThroughTheMasterListBothWays()
        {
            using (var chrome = new ChromeProfile())
            using (var registry = new TestPolicyRegistry())
            {
                WriteBookmarks(chrome, ("Chrome site", "https://chrome.example/"));
                string spartan = SpartanDb(chrome);
                Directory.CreateDirectory(Path.GetDirectoryName(spartan));
                JObject database = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "spartan.template")));
                ((JArray)database.SelectToken("Tables.Favorites.Rows")).Add(Favourite(60, "Edge site", "https://edge.example/"));
                ((JArray)database.SelectToken("Tables.Favorites.Rows")).Add(Favourite(61, "Deleted site", "https://deleted.example/", true));
                File.WriteAllText(spartan, database.ToString());
                var defaults = new List<DefaultBrowserFavorites> { new DefaultBrowserFavorites { BrowserName = "MicrosoftEdge",
                    DefaultFavorites = new Dictionary<string, string> { ["Edge default"] = "https://default-edge.example/" } } };
                MasterListManager master = Master(chrome, registry, defaults, new List<string>(),
                    fileSystem => new MitalixEdgeSyncBrowser(new EdgeBrowserConfiguration(registry), fileSystem, 1809));

                Assert.True(master.SyncBrowserListFromMaster(BrowserName.MicrosoftEdge));
                JArray rows = (JArray)JObject.Parse(File.ReadAllText(spartan)).SelectToken("Tables.Favorites.Rows");
                Assert.Contains(rows, row => (string)row["URL"] == "https://chrome.example/" && (bool?)row["IsDeleted"] != true && (long)row["OrderNumber"] == 1L << 48);

                rows.Add(Favourite(99, "Added in Edge", "https://added-edge.example/"));
                database = JObject.Parse(File.ReadAllText(spartan));
                database["Tables"]["Favorites"]["Rows"] = rows;
                File.WriteAllText(spartan, database.ToString());
                master.SyncMasterList(BrowserName.MicrosoftEdge);

                string masterFile = File.ReadAllText(Path.Combine(chrome.Root, "master", MasterFile));
                Assert.Contains("https://added-edge.example/", masterFile);
                Assert.Contains("https://chrome.example/", masterFile);
                Assert.Contains("https://edge.example/", masterFile);
                Assert.DoesNotContain("https://deleted.example/", masterFile);
            }
        }

        /// <summary>Internet Explorer's Favorites folder in a test home and a MenuOrder key of the test's own, removed on Dispose.</summary>
        private sealed class TestIEConfiguration : IIEConfiguration, IDisposable
        {
            private readonly string _key = @"Software\MitalixTests\" + Guid.NewGuid().ToString("N");
            public readonly string Favourites;
            public string Registry => _key + @"\Favorites";

            public TestIEConfiguration(TestHome home)
            {
                Favourites = Path.Combine(home.Root, "favorites");
                Directory.CreateDirectory(Path.Combine(Favourites, "Links"));
            }

            public string GetLocation() => Favourites;
            public string GetLinkLocation() => Path.Combine(Favourites, "Links");
            public string GetRegistryLocation() => Registry;
            public void Dispose() => Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(_key, false);
        }

        [Fact]
        public void InternetExplorerFavouritesAndTheirOrderGoThroughTheMasterListBothWays()
        {
            using (var chrome = new ChromeProfile())
            using (var registry = new TestPolicyRegistry())
            using (var ie = new TestIEConfiguration(chrome))
            {
                WriteBookmarks(chrome, ("Chrome site", "https://chrome.example/"));
                File.WriteAllText(Path.Combine(ie.Favourites, "Links", "IE site.url"), "[InternetShortcut]\r\nURL=https://ie.example/\r\n");
                MasterListManager master = Master(chrome, registry, new List<DefaultBrowserFavorites>(), new List<string>(),
                    fileSystem => new MitalixIESyncBrowser(ie, fileSystem, new MitalixRegistrySystem()));

                Assert.True(master.SyncBrowserListFromMaster(BrowserName.IE));
                Assert.Contains("URL=https://chrome.example/", File.ReadAllText(Path.Combine(ie.Favourites, "Links", "Chrome site.url")));
                IMitalixOrderedDataItem bar = new MitalixIESyncBrowser(ie, new MitalixFileSystem(new FileSystem()), new MitalixRegistrySystem()).GetShortcutDetailsIncFolders().FindFolderEntry(MitalixShortCutManager.BAR_SHORTCUT);
                Assert.Equal(new[] { "Chrome site", "IE site" }, bar.GetContainerItems().ConvertAll(item => item.dataTitle()));
                byte[] order = (byte[])new MitalixRegistrySystem().GetRegistryKeyValue(MitalixRegistrySystem.RegistryHive.CurrentUser, ie.Registry + @"\links", "Order");
                Assert.Contains(BitConverter.ToString(System.Text.Encoding.Unicode.GetBytes("Chrome site.url")), BitConverter.ToString(order));

                File.WriteAllText(Path.Combine(ie.Favourites, "Added in IE.url"), "[InternetShortcut]\r\nURL=https://added-ie.example/\r\n");
                master.SyncMasterList(BrowserName.IE);

                Assert.Contains("https://added-ie.example/", File.ReadAllText(Path.Combine(chrome.Root, "master", MasterFile)));
            }
        }

        [Fact]
        public void InternetExplorerGetsFoldersWithTheirFavouritesAndKeepsThem()
        {
            using (var chrome = new ChromeProfile())
            using (var registry = new TestPolicyRegistry())
            using (var ie = new TestIEConfiguration(chrome))
            {
                WriteBookmarks(chrome);
                string bookmarks = Path.Combine(chrome.Profile, "Bookmarks");
                JObject json = JObject.Parse(File.ReadAllText(bookmarks));
                foreach (var folder in new[] { ("Work", "Team", "https://team.example/"), ("Tools", "Wiki", "https://wiki.example/") })
                {
                    ((JArray)json.SelectToken("roots.bookmark_bar.children")).Add(new JObject { ["name"] = folder.Item1, ["type"] = "folder",
                        ["children"] = new JArray(new JObject { ["name"] = folder.Item2, ["type"] = "url", ["url"] = folder.Item3 }) });
                }

                File.WriteAllText(bookmarks, json.ToString());
                Directory.CreateDirectory(Path.Combine(ie.Favourites, "Links", "Work"));
                File.WriteAllText(Path.Combine(ie.Favourites, "Links", "Work", "Old.url"), "[InternetShortcut]\r\nURL=https://old.example/\r\n");
                MasterListManager master = Master(chrome, registry, new List<DefaultBrowserFavorites>(), new List<string>(),
                    fileSystem => new MitalixIESyncBrowser(ie, fileSystem, new MitalixRegistrySystem()));

                Assert.True(master.SyncBrowserListFromMaster(BrowserName.IE));
                Assert.Contains("URL=https://team.example/", File.ReadAllText(Path.Combine(ie.Favourites, "Links", "Work", "Team.url")));
                Assert.Contains("URL=https://wiki.example/", File.ReadAllText(Path.Combine(ie.Favourites, "Links", "Tools", "Wiki.url")));
                master.SyncMasterList(BrowserName.IE);

                string masterFile = File.ReadAllText(Path.Combine(chrome.Root, "master", MasterFile));
                Assert.Contains("https://team.example/", masterFile);
                Assert.Contains("https://wiki.example/", masterFile);
                Assert.Contains("https://old.example/", masterFile);
            }
        }

        [Fact]
        public void InternetExplorerFavouritesAreInTheUserProfileWhereTheSystemNamesNoFavoritesFolder()
        {
            string favourites = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "favorites");
            bool existed = Directory.Exists(favourites);
            string folder = "mitalixtest" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(favourites, folder));
            File.WriteAllText(Path.Combine(favourites, folder, "Site.url"), "[InternetShortcut]\r\nURL=https://ie.example/\r\n");
            try
            {
                var ie = new MitalixIESyncBrowser(new IEBrowserConfiguration(), new MitalixFileSystem(new FileSystem()), new MitalixRegistrySystem());

                Assert.Contains(ie.GetShortcutDetails(), item => item.URL == "https://ie.example/" && !item.IsShortcutBar);
            }
            finally
            {
                Directory.Delete(existed ? Path.Combine(favourites, folder) : favourites, true);
            }
        }
    }
}
