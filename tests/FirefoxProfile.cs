using System;
using System.IO;

namespace Mitalix.Tests
{
    /// <summary>
    /// A Firefox profile in a test home: profiles.ini is read from the lower-cased path, the profile from the path as written.
    /// </summary>
    public sealed class FirefoxProfile : TestHome
    {
        public string Profile => Path.Combine(AppData, "Mozilla", "Firefox", "Profiles", "test.default");
        public string LocalProfile => Path.Combine(LocalAppData, "Mozilla", "Firefox", "Profiles", "test.default");

        protected override string DatabaseFolder => Profile;

        public FirefoxProfile(string root = null) : base(root)
        {
            Directory.CreateDirectory(Path.Combine(AppData, "mozilla", "firefox"));
            File.WriteAllText(Path.Combine(AppData, "mozilla", "firefox", "profiles.ini"), "[Profile0]\nName=default\nIsRelative=1\nPath=Profiles/test.default\n");
        }

        /// <summary>The bookmarks part of Firefox's places database, with its root folders.</summary>
        public void CreatePlaces()
        {
            Execute("places.sqlite", "CREATE TABLE moz_places (id INTEGER PRIMARY KEY, url LONGVARCHAR, title LONGVARCHAR, rev_host LONGVARCHAR, visit_count INTEGER DEFAULT 0, hidden INTEGER DEFAULT 0 NOT NULL, typed INTEGER DEFAULT 0 NOT NULL, frecency INTEGER DEFAULT -1 NOT NULL, last_visit_date INTEGER, guid TEXT);" +
                "CREATE TABLE moz_bookmarks (id INTEGER PRIMARY KEY, type INTEGER, fk INTEGER DEFAULT NULL, parent INTEGER, position INTEGER, title LONGVARCHAR, keyword_id INTEGER, folder_type TEXT, dateAdded INTEGER, lastModified INTEGER, guid TEXT);" +
                "INSERT INTO moz_bookmarks (id, type, parent, position, title, guid) VALUES (1, 2, 0, 0, '', 'root________'), (2, 2, 1, 0, 'menu', 'menu________'), (3, 2, 1, 1, 'toolbar', 'toolbar_____'), (5, 2, 1, 3, 'unfiled', 'unfiled_____');");
        }

        public static long Time(DateTime when) => (when.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / 10;

        public void AddCookie(string baseDomain, string host, string name, DateTime lastAccess, DateTime expires)
        {
            Execute("cookies.sqlite", "CREATE TABLE IF NOT EXISTS moz_cookies (id INTEGER PRIMARY KEY, baseDomain TEXT, name TEXT, value TEXT, host TEXT, expiry INTEGER, lastAccessed INTEGER, creationTime INTEGER);" +
                $"INSERT INTO moz_cookies (baseDomain, name, value, host, expiry, lastAccessed, creationTime) VALUES ('{baseDomain}', '{name}', 'v', '{host}', {Time(expires) / 1000000}, {Time(lastAccess)}, {Time(lastAccess)});");
        }
    }
}
