using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace ElveTec.DBManager
{
    /// <summary>
    /// Sql Helper that runs commands on SQL Server through SqlClient. Each call opens its own
    /// connection from the connection string and closes it again; a reader closes it when it is
    /// closed itself.
    /// </summary>
    internal sealed class SqlHelper
    {
        #region public methods

        /// <summary>
        /// Runs a stored procedure and returns its first result as DataTable.
        /// </summary>
        /// <param name="connectionString">SQL Server connection string.</param>
        /// <param name="spName">Stored procedure name.</param>
        /// <param name="commandParameters">Parameters, attached as they are.</param>
        /// <returns>First result table. Null value, if the procedure returns none.</returns>
        internal static DataTable ExecuteDataTable(string connectionString, string spName, SqlParameter[] commandParameters)
        {
            return FirstTable(ExecuteDataset(connectionString, spName, commandParameters));
        }

        /// <summary>
        /// Runs the command text and returns its first result as DataTable.
        /// </summary>
        /// <param name="connectionString">SQL Server connection string.</param>
        /// <param name="commandType">CommandType(StoredProc/Text)</param>
        /// <param name="commandText">Stored procedure name/ SQL statement text</param>
        /// <returns>First result table. Null value, if the command returns none.</returns>
        internal static DataTable ExecuteDataTable(string connectionString, CommandType commandType, string commandText)
        {
            return FirstTable(ExecuteDataset(connectionString, commandType, commandText));
        }

        /// <summary>
        /// Runs a stored procedure and returns its results as DataSet.
        /// </summary>
        internal static DataSet ExecuteDataset(string connectionString, string spName, SqlParameter[] commandParameters)
        {
            return Run(connectionString, CommandType.StoredProcedure, spName, commandParameters, Fill);
        }

        /// <summary>
        /// Runs the command text and returns its results as DataSet.
        /// </summary>
        internal static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText)
        {
            return Run(connectionString, commandType, commandText, null, Fill);
        }

        /// <summary>
        /// Runs a stored procedure and returns a reader that closes the connection when it is closed.
        /// </summary>
        internal static DbDataReader ExecuteReader(string connectionString, string spName, SqlParameter[] commandParameters)
        {
            return Read(connectionString, CommandType.StoredProcedure, spName, commandParameters);
        }

        /// <summary>
        /// Runs the command text and returns a reader that closes the connection when it is closed.
        /// </summary>
        internal static DbDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText)
        {
            return Read(connectionString, commandType, commandText, null);
        }

        /// <summary>
        /// Runs a stored procedure; output and input-output values land in commandParameters.
        /// </summary>
        /// <returns>Number of affected rows</returns>
        internal static int ExecuteNonQuery(string connectionString, string spName, SqlParameter[] commandParameters)
        {
            return Run(connectionString, CommandType.StoredProcedure, spName, commandParameters, command => command.ExecuteNonQuery());
        }

        /// <summary>
        /// Runs the command text.
        /// </summary>
        /// <returns>Number of affected rows</returns>
        internal static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText)
        {
            return Run(connectionString, commandType, commandText, null, command => command.ExecuteNonQuery());
        }

        /// <summary>
        /// Runs a stored procedure and returns the first column of the first row.
        /// </summary>
        internal static object ExecuteScalar(string connectionString, string spName, SqlParameter[] commandParameters)
        {
            return Run(connectionString, CommandType.StoredProcedure, spName, commandParameters, command => command.ExecuteScalar());
        }

        /// <summary>
        /// Runs the command text and returns the first column of the first row.
        /// </summary>
        internal static object ExecuteScalar(string connectionString, CommandType commandType, string commandText)
        {
            return Run(connectionString, commandType, commandText, null, command => command.ExecuteScalar());
        }

        #endregion

        #region private methods

        /// <summary>
        /// Builds a command on the connection with the parameters attached as they are.
        /// </summary>
        private static SqlCommand CreateCommand(SqlConnection connection, CommandType commandType, string commandText, SqlParameter[] commandParameters)
        {
            SqlCommand command = new SqlCommand(commandText, connection);
            command.CommandType = commandType;
            if (commandParameters != null)
                command.Parameters.AddRange(commandParameters);
            return command;
        }

        /// <summary>
        /// Opens a connection, runs execute on the command and closes the connection again.
        /// </summary>
        private static T Run<T>(string connectionString, CommandType commandType, string commandText, SqlParameter[] commandParameters, Func<SqlCommand, T> execute)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                return execute(CreateCommand(connection, commandType, commandText, commandParameters));
            }
        }

        /// <summary>
        /// Fills a DataSet with every result of the command.
        /// </summary>
        private static DataSet Fill(SqlCommand command)
        {
            DataSet dataSet = new DataSet();
            new SqlDataAdapter(command).Fill(dataSet);
            return dataSet;
        }

        /// <summary>
        /// Opens a reader that owns its connection.
        /// </summary>
        private static DbDataReader Read(string connectionString, CommandType commandType, string commandText, SqlParameter[] commandParameters)
        {
            SqlConnection connection = new SqlConnection(connectionString);
            try
            {
                connection.Open();
                return CreateCommand(connection, commandType, commandText, commandParameters).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception)
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns the first table of the DataSet, or null when it has none.
        /// </summary>
        private static DataTable FirstTable(DataSet dataSet)
        {
            return dataSet.Tables.Count > 0 ? dataSet.Tables[0] : null;
        }

        #endregion
    }
}
