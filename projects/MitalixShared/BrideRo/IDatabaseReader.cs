using System.Collections.Generic;
using System.Data;

namespace BrideRo
{
    public interface IDatabaseReader
    {
        IEnumerable<T> ExecuteCommand<T>(string commandText, CommandType commandType, List<IDbDataParameter> parameters) where T : new();
        bool ExecuteNonQuery(string commandText, CommandType commandType, List<IDbDataParameter> parameters);
        void StartTransaction();
        bool StopTransaction(bool commit);
    }
}
