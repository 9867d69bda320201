using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace BrideRo
{
    public class DatabaseAccess : IDatabaseAccess
    {
        public virtual IDbConnection CreateConnection(string connectionString)
        {
            return !string.IsNullOrWhiteSpace(connectionString) ? new SqlConnection(connectionString) : null;
        }

        public virtual IDbCommand CreateCommand(string commandText, CommandType commandType, IDbConnection connection, List<IDbDataParameter> parameters)
        {
            var sqlCommand = new SqlCommand
            {
                CommandText = commandText,
                CommandType = commandType,
                Connection = connection as SqlConnection,
            };

            foreach (var parameter in parameters ?? new List<IDbDataParameter>())
            {
                sqlCommand.Parameters.Add(parameter);
            }

            return sqlCommand;
        }

        /// <summary>
        /// Executes IDbCommand executeReader function. This has been seperated to support 
        /// mocking data results from a datasource.
        /// </summary>
        /// <typeparam name="T">The type of object to create on return</typeparam>
        /// <param name="cmd">The IDbCommand to execute.</param>
        /// <returns>Returns an IEnumerable of type T</returns>
        public IEnumerable<T> ExecuteCommand<T>(IDbCommand cmd) where T : new()
        {
            List<T> collection;
            using (var dr = cmd.ExecuteReader())
            {
                var mapper = new DataObjectMapper<T>();
                collection = mapper.MapResultsToObject(dr);
            }
            return collection;
        }

        /// <summary>
        /// Executes IDbCommand ExecuteNonQuery function. This has been seperated to support 
        /// mocking data results from a datasource.
        /// </summary>
        /// <param name="cmd">The IDbCommand to execute.</param>
        /// <returns>Returns true if the command executed, otherwise false</returns>
        public bool ExecuteNonQuery(IDbCommand cmd)
        {
            try
            {
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (System.InvalidOperationException)
            {
                return false;
            }
        }
    }
}
