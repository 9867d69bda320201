using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace BrideRo
{
    public class SQLiteDatabaseAccess : DatabaseAccess
    {
        public void CreateDatabase(string databaseFileName)
        {
            SQLiteConnection.CreateFile(databaseFileName);
        }

        public override IDbCommand CreateCommand(string commandText, CommandType commandType, IDbConnection connection, List<IDbDataParameter> parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = commandText;
            command.CommandType = commandType;

            foreach (var parameter in parameters ?? new List<IDbDataParameter>())
            {
                command.Parameters.Add(parameter);
            }
            return command;
        }

        public override IDbConnection CreateConnection(string connectionString)
        {
            var connection = string.IsNullOrWhiteSpace(connectionString) ? null : new SQLiteConnection(connectionString);
            return connection ?? new SQLiteConnection(connectionString.Replace("Data Source=", "Data Source=\\\\"));
        }
    }
}
