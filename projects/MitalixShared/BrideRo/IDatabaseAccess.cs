using System.Collections.Generic;
using System.Data;

namespace BrideRo
{
    public interface IDatabaseAccess
    {
        IDbConnection CreateConnection(string connectionString);

        IDbCommand CreateCommand(string commandText, CommandType commandType, IDbConnection connection, List<IDbDataParameter> parameters);

        /// <summary>
        /// Executes a IDbCommand that has returned from CreateCommand. This function has been seperated to support 
        /// mocking data results from a datasource.
        /// </summary>
        /// <typeparam name="T">The type of object to create on return</typeparam>
        /// <param name="cmd">The IDbCommand to execute.</param>
        /// <returns>Returns an IEnumerable of type T</returns>
        IEnumerable<T> ExecuteCommand<T>(IDbCommand cmd) where T : new();

        /// <summary>
        /// Executes a IDbCommand that has returned from CreateCommand. This function has been seperated to support 
        /// mocking data results from a datasource.
        /// </summary>
        /// <param name="cmd">The IDbCommand to execute.</param>
        /// <returns>Returns true if the command executed, otherwise false</returns>
        bool ExecuteNonQuery(IDbCommand cmd);

    }
}
