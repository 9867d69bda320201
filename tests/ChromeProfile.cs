using System;
using System.IO;

namespace Mitalix.Tests
{
    /// <summary>
    /// A Chrome profile in a test home: databases under the lower-cased "default", extensions and preferences under "Default".
    /// </summary>
    public sealed class ChromeProfile : TestHome
    {
        private static readonly DateTime ChromeEpoch = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public string UserData => Path.Combine(LocalAppData, "google", "chrome", "user data");
        public string Databases => Path.Combine(UserData, "default");
        public string Profile => Path.Combine(UserData, "Default");

        protected override string DatabaseFolder => Databases;

        public ChromeProfile(string root = null) : base(root)
        {
        }

        public static long Time(DateTime when) => (when.ToUniversalTime() - ChromeEpoch).Ticks / 10;

        public void AddCookie(string host, string name, DateTime lastAccess, DateTime expires)
        {
            Execute("cookies", "CREATE TABLE IF NOT EXISTS cookies (creation_utc INTEGER, host_key TEXT, name TEXT, value TEXT, expires_utc INTEGER, last_access_utc INTEGER);" +
                $"INSERT INTO cookies VALUES ({Time(lastAccess)}, '{host}', '{name}', 'v', {Time(expires)}, {Time(lastAccess)});");
        }

        public void AddVisit(int id, string url, DateTime lastVisit)
        {
            Execute("history", "CREATE TABLE IF NOT EXISTS urls (id INTEGER PRIMARY KEY, url TEXT, title TEXT, last_visit_time INTEGER);" +
                "CREATE TABLE IF NOT EXISTS visits (id INTEGER PRIMARY KEY, url INTEGER, visit_time INTEGER);" +
                $"INSERT INTO urls VALUES ({id}, '{url}', 't', {Time(lastVisit)}); INSERT INTO visits (url, visit_time) VALUES ({id}, {Time(lastVisit)});");
        }

        public void AddExtension(string id, string name, params string[] locales)
        {
            string version = Path.Combine(Profile, "Extensions", id, "1.0_0");
            Directory.CreateDirectory(version);
            File.WriteAllText(Path.Combine(version, "manifest.json"), $"{{ \"name\": \"{name}\", \"default_locale\": \"en\" }}");
            foreach (string locale in locales)
            {
                Directory.CreateDirectory(Path.Combine(version, "_locales", locale));
            }
        }
    }
}
