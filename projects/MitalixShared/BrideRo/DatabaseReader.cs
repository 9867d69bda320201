using System;
using System.Collections.Generic;
using System.Data;

namespace BrideRo
{
    public class DatabaseReader : IDatabaseReader, IDisposable
    {
        private IDbConnection _sqlConnection = null;
        private readonly IDatabaseAccess _databaseAccess = null;
        private IDbTransaction _dbTransaction = null;
        private IDbCommand _dbCommand = null;
        private readonly string _connectionString;

        public DatabaseReader(IDatabaseAccess databaseAccess, string connectionString)
        {
            _databaseAccess = databaseAccess;
            _connectionString = connectionString;

            _sqlConnection = databaseAccess.CreateConnection(_connectionString);
            _sqlConnection.Open();
        }

        public void StartTransaction()
        {
            _dbTransaction = _sqlConnection.BeginTransaction();
        }

        public bool StopTransaction(bool commit)
        {
            try
            {
                if (commit)
                {
                    _dbTransaction.Commit();
                    _dbTransaction = null;
                    return true;
                }
            }
            catch (Exception ex)
            {
                SolleNor.MitalixLogger.Log(SolleNor.LoggingLevel.ERROR, ex, "Exception thrown commiting the firefox transaction. Rolling back.");
                _dbTransaction.Rollback();
                _dbTransaction = null;
                return false;
            }
            _dbTransaction.Rollback();
            _dbTransaction = null;
            return false;
        }

        public IEnumerable<T> ExecuteCommand<T>(string commandText, CommandType commandType, List<IDbDataParameter> parameters) where T : new()
        {
            if (string.IsNullOrWhiteSpace(commandText))
            {
                return null;
            }

            try
            {
                using (_dbCommand = _databaseAccess.CreateCommand(commandText, commandType, _sqlConnection, parameters))
                {
                    _dbCommand.Transaction = _dbTransaction;
                    return _databaseAccess.ExecuteCommand<T>(_dbCommand);
                }
            }
            catch (Exception ex)
            {
                SolleNor.MitalixLogger.Log(SolleNor.LoggingLevel.ERROR, ex, $"Exception thrown executing command '{commandText}'.");
                return null;
            }
        }

        public bool ExecuteNonQuery(string commandText, CommandType commandType, List<IDbDataParameter> parameters)
        {
            try
            {
                using (_dbCommand = _databaseAccess.CreateCommand(commandText, commandType, _sqlConnection, parameters))
                {
                    _dbCommand.Transaction = _dbTransaction;
                    return _databaseAccess.ExecuteNonQuery(_dbCommand);
                }
            }
            catch (Exception ex)
            {
                SolleNor.MitalixLogger.Log(SolleNor.LoggingLevel.ERROR, ex, $"Exception thrown executing {commandText}");
                return false;
            }
        }

        public void Dispose()
        {
            if (_dbTransaction != null)
            {
                _dbTransaction.Dispose();
                _dbTransaction = null;
            }

            if (_sqlConnection != null)
            {
                _sqlConnection.Close();
                _sqlConnection.Dispose();
                _sqlConnection = null;
            }
        }
    }
}
