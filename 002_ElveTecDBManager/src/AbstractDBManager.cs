using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.OleDb;
using System.Configuration;
using System.Data.SqlClient;

using ElveTec.ExceptionManager;

namespace ElveTec.DBManager
{
    /// <summary>
    /// All members are static and share the cached connection string and DB type, so every caller
    /// in the process uses the same database settings after the first successful read.
    /// </summary>
    public class AbstractDBManager
    {
        #region private fields

        /// <summary>
        /// Holds Connection String
        /// </summary>
        private static string connectionString = string.Empty;
        /// <summary>
        /// Holds DBMS type
        /// </summary>
        private static string activeDB = String.Empty;

        /// <summary>
        /// Class variable to log Exception objects. Use ElveTec.ExceptionManager class 
        /// </summary>
        private static readonly ExceptionLog exceptionLog = ExceptionLog.GetInstance();

        #endregion


        #region private constants

        /// <summary>
        /// Stores MS Sql Server database type text. 
        /// </summary>
        private const string DB_TYPE_MSSQL = "SQL";
        /// <summary>
        /// Stores ORACLE database type text. 
        /// </summary>
        private const string DB_TYPE_ORACLE = "ORACLE";
        #endregion

        #region ctors

        /// <summary>
        /// Initializes a new instance of the AbstractDBManager class.
        /// </summary>
        public AbstractDBManager()
        {
        }
        #endregion

        #region public methods

        /// <summary>
        /// Execute the stored procedure and returns result as DataTable.
        /// </summary>
        /// <param name="spName">Stored procedure name</param>
        /// <param name="parmList">Sotred procedure parameter names and values</param>
        /// <returns>result as datatable type.</returns>
        public static System.Data.DataTable ExecuteDataTable(string spName, ParamList[] parmList)
        {
            // The connection string is read from configuration only while it is still empty; after
            // that the cached value is reused for every call.
            connectionString = GetConnectionString();

            // A missing setting leaves the string empty, so the call returns null instead of
            // throwing.
            if (connectionString == String.Empty)
            {
                return null;
            }

            // Only "SQL" selects SqlClient; any other value, including "ORACLE", goes through
            // OleDb.
            switch (activeDB)
            {
                case DB_TYPE_MSSQL:
                    System.Data.SqlClient.SqlParameter[] sqldbParamList = GetSqlDbParamList(parmList);

                    // With a null or empty parameter list nothing runs and null is returned, so a
                    // procedure without parameters must be called through the CommandType
                    // overload.
                    if (parmList != null && parmList.Length > 0)
                        return SqlHelper.ExecuteDataTable(connectionString, spName, sqldbParamList);
                    break;

                default:
                    System.Data.OleDb.OleDbParameter[] oleDbParamList = GetOleDbParamList(parmList);

                    if (parmList != null && parmList.Length > 0)
                        return OleDbHelper.ExecuteDataTable(connectionString, spName, oleDbParamList);
                    break;
            }

            return null;
        }

        /// <summary>
        /// Execute the commandText and returns result as DataTable.
        /// </summary>
        /// <param name="commandType">CommandType</param>
        /// <param name="commandText">Procedure name/sql statement</param>        
        /// <returns>result as DataTable</returns>
        public static System.Data.DataTable ExecuteDataTable(System.Data.CommandType commandType,
            string commandText)
        {
            connectionString = GetConnectionString();

            if (connectionString == String.Empty)
            {
                return null;
            }

            switch (activeDB)
            {
                case DB_TYPE_MSSQL:

                    return SqlHelper.ExecuteDataTable(connectionString, commandType, commandText);
                default:

                    return OleDbHelper.ExecuteDataTable(connectionString, commandType, commandText);
            }
        }

        /// <summary>
        /// Execute the stored procedure and returns result as Dataset.
        /// </summary>
        /// <param name="spName">Stored procedure name</param>
        /// <param name="parmList">Sotred procedure parameter names and values</param>
        /// <returns>result as Dataset type.</returns>
        public static System.Data.DataSet ExecuteDataset(string spName, ParamList[] parmList)
        {
            connectionString = GetConnectionString();

            if (connectionString == String.Empty)
            {
                return null;
            }

            switch (activeDB)
            {
                case DB_TYPE_MSSQL:
                    System.Data.SqlClient.SqlParameter[] sqldbParamList = GetSqlDbParamList(parmList);

                    if (parmList != null && parmList.Length > 0)
                        return SqlHelper.ExecuteDataset(connectionString, spName, sqldbParamList);
                    break;

                default:
                    System.Data.OleDb.OleDbParameter[] oleDbParamList = GetOleDbParamList(parmList);

                    if (parmList != null && parmList.Length > 0)
                        return OleDbHelper.ExecuteDataset(connectionString, spName, oleDbParamList);
                    break;
            }

            return null;
        }

        /// <summary>
        /// Execute the commandText and returns result as Dataset.
        /// </summary>
        /// <param name="commandType">CommandType</param>
        /// <param name="commandText">Procedure name/sql statement</param>        
        /// <returns>result as Dataset</returns>
        public static System.Data.DataSet ExecuteDataset(System.Data.CommandType commandType,
            string commandText)
        {
            connectionString = GetConnectionString();

            if (connectionString == String.Empty)
            {
                return null;
            }

            switch (activeDB)
            {
                case DB_TYPE_MSSQL:

                    return SqlHelper.ExecuteDataset(connectionString, commandType, commandText);
                default:

                    return OleDbHelper.ExecuteDataset(connectionString, commandType, commandText);
            }
        }

        /// <summary>
        /// Execute the commandText and returns SqlDataReader.
        /// </summary>
        /// <param name="commandType">CommandType</param>
        /// <param name="commandText">Procedure name/sql statement</param>        
        /// <returns>result as SqlDataReader</returns>
        public static System.Data.Common.DbDataReader ExecuteReader(System.Data.CommandType commandType,
            string commandText)
        {
            connectionString = GetConnectionString();

            if (connectionString == String.Empty)
            {
                return null;
            }

            switch (activeDB)
            {
                case DB_TYPE_MSSQL:

                    return SqlHelper.ExecuteReader(connectionString, commandType, commandText);
                default:

                    return OleDbHelper.ExecuteReader(connectionString, commandType, commandText);
            }
        }

        /// <summary>
        /// Execute the commandText and returns result as DataTable.
        /// </summary>
        /// <param name="spName">Stored procedure name</param>
        /// <param name="parmList">Sotred procedure parameter names and values</param>
        /// <returns>result as object type.</returns>
        public static System.Data.Common.DbDataReader ExecuteReader(string spName, ParamList[] parmList)
        {
            connectionString = GetConnectionString();

            if (connectionString == String.Empty)
            {
                return null;
            }

            switch (activeDB)
            {
                case DB_TYPE_MSSQL:
                    System.Data.SqlClient.SqlParameter[] sqldbParamList = GetSqlDbParamList(parmList);

                    if (parmList != null && parmList.Length > 0)
                        return SqlHelper.ExecuteReader(connectionString, spName, sqldbParamList);
                    break;

                default:
                    System.Data.OleDb.OleDbParameter[] oleDbParamList = GetOleDbParamList(parmList);

                    if (parmList != null && parmList.Length > 0)
                        return OleDbHelper.ExecuteReader(connectionString, spName, oleDbParamList);
                    break;
            }

            return null;
        }


        /// <summary>
        /// Executes Non-Query command and returns numbers of affected rows.
        /// </summary>
        /// <param name="commandType">CommandType(StoredProc/Text)</param>
        /// <param name="commandText">Stored procedure name/ SQL statement text</param>
        /// <returns>Number of affected rows</returns>
        public static int ExecuteNonQuery(System.Data.CommandType commandType,
            string commandText)
        {
            connectionString = GetConnectionString();

            if (connectionString == String.Empty)
            {
                return 0;
            }

            switch (activeDB)
            {
                case DB_TYPE_MSSQL:

                    return SqlHelper.ExecuteNonQuery(connectionString, commandType, commandText);
                default:

                    return OleDbHelper.ExecuteNonQuery(connectionString, commandType, commandText);
            }
        }

        /// <summary>
        /// Executes Non-Query command and returns numbers of affected rows.
        /// </summary>
        /// <param name="spName">Stored procedure name</param>
        /// <param name="parmList">List of parameter names and their values</param>
        /// <returns>Number of affected rows</returns>
        public static int ExecuteNonQuery(string spName, ParamList[] parmList)
        {
            // Stays -1 when the parameter list is empty and nothing runs; an empty connection
            // string returns 0 instead.
            int AffRows = -1;

            connectionString = GetConnectionString();

            if (connectionString == String.Empty)
            {
                return 0;
            }

            switch (activeDB)
            {
                case DB_TYPE_MSSQL:

                    System.Data.SqlClient.SqlParameter[] sqldbParamList = GetSqlDbParamList(parmList);

                    if (parmList != null && parmList.Length > 0)
                        AffRows = SqlHelper.ExecuteNonQuery(connectionString, spName, sqldbParamList);

                    // Output values are copied back by position, which relies on sqldbParamList
                    // having been built in the same order as parmList.
                    int i = 0;
                    foreach (ParamList p in parmList ?? new ParamList[0])
                    {
                        if (p.Direction == ParameterDirection.InputOutput ||
                            p.Direction == ParameterDirection.Output)
                            p.Value = sqldbParamList[i].Value;
                        i++;
                    }

                    break;

                default:
                    System.Data.OleDb.OleDbParameter[] oleDbParamList = GetOleDbParamList(parmList);

                    // Output and input-output values are copied back by position, as on the SQL path.
                    if (parmList != null && parmList.Length > 0)
                    {
                        AffRows = OleDbHelper.ExecuteNonQuery(connectionString, spName, oleDbParamList);
                        for (int j = 0; j < parmList.Length; j++)
                            if (parmList[j].Direction == ParameterDirection.InputOutput ||
                                parmList[j].Direction == ParameterDirection.Output)
                                parmList[j].Value = oleDbParamList[j].Value;
                    }
                    break;
            }

            return AffRows;

        }

        /// <summary>
        /// Execute the commandText and returns result as Scalar value.
        /// </summary>
        /// <param name="commandType">CommandType</param>
        /// <param name="commandText">Procedure name/sql statement</param>
        /// <returns>Scalar value as object type.</returns>
        public static object ExecuteScalar(System.Data.CommandType commandType,
            string commandText)
        {
            connectionString = GetConnectionString();

            if (connectionString == String.Empty)
            {
                return null;
            }

            switch (activeDB)
            {
                case DB_TYPE_MSSQL:

                    return SqlHelper.ExecuteScalar(connectionString, commandType, commandText);
                default:

                    return OleDbHelper.ExecuteScalar(connectionString, commandType, commandText);
            }
        }

        /// <summary>
        /// Execute the stored procedure and returns result as Scalar value.
        /// </summary>
        /// <param name="spName">Stored procedure name</param>
        /// <param name="parmList">Sotred procedure parameter names and values</param>
        /// <returns>result as object type.</returns>
        public static object ExecuteScalar(string spName, ParamList[] parmList)
        {
            connectionString = GetConnectionString();

            if (connectionString == String.Empty)
            {
                return null;
            }

            switch (activeDB)
            {
                case DB_TYPE_MSSQL:
                    System.Data.SqlClient.SqlParameter[] sqldbParamList = GetSqlDbParamList(parmList);

                    if (parmList != null && parmList.Length > 0)
                        return SqlHelper.ExecuteScalar(connectionString, spName, sqldbParamList);
                    break;

                default:
                    System.Data.OleDb.OleDbParameter[] oleDbParamList = GetOleDbParamList(parmList);

                    if (parmList != null && parmList.Length > 0)
                        return OleDbHelper.ExecuteScalar(connectionString, spName, oleDbParamList);
                    break;
            }

            return null;
        }
        #endregion

        #region private methods

        /// <summary>
        /// Returns active DB type from app.config as string.
        /// </summary>
        /// <returns>
        /// Returns active DB type from app.config as string. Application
        /// may also use this method.
        /// </returns>
        private static string GetActiveDB()
        {
            // The setting is read once; a missing or empty "ActiveDB" key falls back to "SQL" and
            // stays cached.
            if (activeDB == String.Empty)
            {
                try
                {
                    activeDB = ConfigurationManager.AppSettings["ActiveDB"];
                }
                catch (ConfigurationErrorsException ex)
                {
                    exceptionLog.Publish(ex);
                }
                catch (Exception ex)
                {
                    exceptionLog.Publish(ex);
                }
                if (String.IsNullOrEmpty(activeDB))
                {
                    activeDB = DB_TYPE_MSSQL;
                }
            }

            // The stored value is not normalised, but this returns it upper-cased and trimmed, so
            // " sql " becomes "SQL" once assigned back by GetConnectionString.
            return activeDB.ToUpper().Trim();
        }

        /// <summary>
        /// Gets connection string based on the active DB specifed int .config file.
        /// </summary>
        /// <remarks>The key ActiveDB in .config file must specify whether the active
        /// DB is "SQL" or another DBMS reached through OleDb.</remarks>
        /// <returns>Connection string. If an error pccurs, it returns String.Empty</returns>
        private static string GetConnectionString()
        {
            // This assignment writes the normalised name back to the cache, and the same name is
            // then used as the appSettings key for the connection string.
            activeDB = GetActiveDB();

            if (connectionString == String.Empty)
            {
                try
                {
                    // The connection string lives in an appSettings entry whose key is the active
                    // DB name, for example "SQL".
                    connectionString = ConfigurationManager.AppSettings[activeDB] ?? String.Empty;
                }
                catch (ConfigurationErrorsException ex)
                {
                    exceptionLog.Publish(ex);
                }
                catch (Exception ex)
                {
                    exceptionLog.Publish(ex);
                }
            }
            return connectionString;
        }

        /// <summary>
        /// Constructs a SqlParameter array from List of typeof ParamList.
        /// </summary>
        /// <remarks>
        /// Returned SqlParameter array must have to follow the sequence in Stored Procedure
        /// by making consistent order of parameters in parameter list. For e.g. if first input
        /// parameter in stored procedure is @ParamID, the param passed as array must also has
        /// first parameter into array with same name or could also as ID.
        /// </remarks>
        /// <param name="parmList"></param>
        /// <returns></returns>
        private static System.Data.SqlClient.SqlParameter[] GetSqlDbParamList(ParamList[] parmList)
        {
            SqlParameter[] sqlparam = null;
            if (parmList != null && parmList.Length > 0)
            {
                sqlparam = new SqlParameter[parmList.Length];
                for (int i = 0; i < parmList.Length; i++)
                {
                    // The array index matches parmList, which the output copy-back depends on.
                    sqlparam[i] = new SqlParameter(parmList[i].ParameterName, parmList[i].DataType);
                    sqlparam[i].Direction = parmList[i].Direction;

                    //-- storing min date value of Datatype
                    //Reference: http://msdn.microsoft.com/en-us/library/03ybds8y.aspx
                    if ((parmList[i].DataType == DbType.DateTime) &&
                        (parmList[i].Value is DateTime) &&
                        (DateTime.MinValue == (DateTime)parmList[i].Value))
                    {
                        // DateTime.MinValue (year 1) is below the SQL Server datetime range, which
                        // starts at 1 January 1753, so it is replaced with 1 January 1754.
                        sqlparam[i].Value = new DateTime(1754, 1, 1);
                    }
                    else
                    {
                        sqlparam[i].Value = parmList[i].Value;
                    }
                }
            }

            return sqlparam;
        }

        /// <summary>
        /// Constructs a OracleParamater type array using the List of
        /// DBParamList generic type.
        /// </summary>
        /// <param name="parmList">DBParameterList generic array</param>
        /// <returns>Parameter list as OracleParameter types.</returns>
        private static System.Data.OracleClient.OracleParameter[] GetOraDbParamList(ParamList[] parmList)
        {
            System.Data.OracleClient.OracleParameter[] oraParam = null;
            if (parmList != null && parmList.Length > 0)
            {
                oraParam = new System.Data.OracleClient.OracleParameter[parmList.Length];
                for (int i = 0; i < parmList.Length; i++)
                {
                    // Direction is not copied, so every Oracle parameter stays input.
                    oraParam[i] = new System.Data.OracleClient.OracleParameter(parmList[i].ParameterName,
                                        parmList[i].DataType);
                    oraParam[i].Value = parmList[i].Value;
                }
            }

            return oraParam;
        }

        /// <summary>
        /// Constructs a OleDbParameter type array using the List of
        /// DBParamList generic type.
        /// </summary>
        /// <param name="parmList">DBParameterList generic array</param>
        /// <returns>Parameter list as OleDbParameter types.</returns>
        private static System.Data.OleDb.OleDbParameter[] GetOleDbParamList(ParamList[] parmList)
        {
            System.Data.OleDb.OleDbParameter[] oleDbParam = null;
            if (parmList != null && parmList.Length > 0)
            {
                oleDbParam = new System.Data.OleDb.OleDbParameter[parmList.Length];
                for (int i = 0; i < parmList.Length; i++)
                {
                    oleDbParam[i] = new System.Data.OleDb.OleDbParameter(parmList[i].ParameterName,
                                        parmList[i].DataType);
                    oleDbParam[i].Direction = parmList[i].Direction;
                    oleDbParam[i].Value = parmList[i].Value;
                }
            }

            return oleDbParam;
        }
        #endregion
    }
}
