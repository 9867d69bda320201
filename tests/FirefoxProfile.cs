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

        public static long Time(DateTime when) => (when.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / 10;

        public void AddCookie(string baseDomain, string host, string name, DateTime lastAccess, DateTime expires)
        {
            Execute("cookies.sqlite", "CREATE TABLE IF NOT EXISTS moz_cookies (id INTEGER PRIMARY KEY, baseDomain TEXT, name TEXT, value TEXT, host TEXT, expiry INTEGER, lastAccessed INTEGER, creationTime INTEGER);" +
                $"INSERT INTO moz_cookies (baseDomain, name, value, host, expiry, lastAccessed, creationTime) VALUES ('{baseDomain}', '{name}', 'v', '{host}', {Time(expires) / 1000000}, {Time(lastAccess)}, {Time(lastAccess)});");
        }
    }
}
