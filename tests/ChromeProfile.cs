using System;
using System.Data.SQLite;
using System.IO;

namespace Mitalix.Tests
{
    /// <summary>
    /// A Chrome profile under a test home (USERPROFILE and LOCALAPPDATA, in both cases as the code writes them, point at it while it lives):
    /// the code lower-cases the user-data path, so the folders up to "user data" are lower case.
    /// </summary>
    public sealed class ChromeProfile : IDisposable
    {
        private static readonly DateTime ChromeEpoch = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly string[] Variables = { "USERPROFILE", "userprofile", "LOCALAPPDATA", "localappdata" };
        private readonly string[] _oldValues = Array.ConvertAll(Variables, Environment.GetEnvironmentVariable);

        public string Root { get; } = Path.Combine(Path.GetTempPath(), "mitalixchrome" + Guid.NewGuid().ToString("N"));
        public string UserData => Path.Combine(Root, "appdata", "local", "google", "chrome", "user data");
        public string Databases => Path.Combine(UserData, "default");
        public string Profile => Path.Combine(UserData, "Default");

        public ChromeProfile()
        {
            Directory.CreateDirectory(Databases);
            Directory.CreateDirectory(Profile);
            string[] values = { Root, Root, Path.Combine(Root, "appdata", "local"), Path.Combine(Root, "appdata", "local") };
            for (int i = 0; i < Variables.Length; i++)
            {
                Environment.SetEnvironmentVariable(Variables[i], values[i]);
            }
        }

        public static long Time(DateTime when) => (when.ToUniversalTime() - ChromeEpoch).Ticks / 10;

        public void Execute(string database, string sql)
        {
            using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(Databases, database)))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                }
            }
        }

        public long Count(string database, string sql)
        {
            using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(Databases, database)))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    return (long)command.ExecuteScalar();
                }
            }
        }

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

        public void Dispose()
        {
            for (int i = 0; i < Variables.Length; i++)
            {
                Environment.SetEnvironmentVariable(Variables[i], _oldValues[i]);
            }
            SQLiteConnection.ClearAllPools();
            Directory.Delete(Root, true);
        }
    }
}
