using System;
using System.Data.SQLite;
using System.IO;

namespace Mitalix.Tests
{
    /// <summary>
    /// A user's home for one test: USERPROFILE, APPDATA and LOCALAPPDATA (in both cases, as the code writes them)
    /// point into it while it lives. The code lower-cases some profile paths, so these folders are lower case.
    /// </summary>
    public abstract class TestHome : IDisposable
    {
        private static readonly string[] Variables = { "USERPROFILE", "APPDATA", "LOCALAPPDATA" };
        private readonly string[] _oldValues = Array.ConvertAll(Variables, Environment.GetEnvironmentVariable);

        public string Root { get; }
        public string AppData => Path.Combine(Root, "appdata", "roaming");
        public string LocalAppData => Path.Combine(Root, "appdata", "local");

        protected abstract string DatabaseFolder { get; }

        /// <param name="root">the home of another profile to share, or null for a new one</param>
        protected TestHome(string root)
        {
            Root = root ?? Path.Combine(Path.GetTempPath(), "mitalixhome" + Guid.NewGuid().ToString("N"));
            string[] values = { Root, AppData, LocalAppData };
            for (int i = 0; i < Variables.Length; i++)
            {
                Directory.CreateDirectory(values[i]);
                Environment.SetEnvironmentVariable(Variables[i], values[i]);
                Environment.SetEnvironmentVariable(Variables[i].ToLower(), values[i]);
            }
        }

        public void Execute(string database, string sql)
        {
            Directory.CreateDirectory(DatabaseFolder);
            using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(DatabaseFolder, database)))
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
            using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(DatabaseFolder, database)))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    return (long)command.ExecuteScalar();
                }
            }
        }

        public void Dispose()
        {
            for (int i = 0; i < Variables.Length; i++)
            {
                Environment.SetEnvironmentVariable(Variables[i], _oldValues[i]);
                Environment.SetEnvironmentVariable(Variables[i].ToLower(), _oldValues[i]);
            }

            SQLiteConnection.ClearAllPools();
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
        }
    }
}
