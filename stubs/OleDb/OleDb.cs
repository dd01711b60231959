// STAND-IN for System.Data.OleDb, compiled into ElveTec.DBManager and CynoZo off Windows only
// (Mono has no OleDb; Jet/ACE and the Excel driver are Windows components). It declares only the
// members that the project calls and hands the work on:
// - a connection whose Extended Properties name Excel reads the workbook in Data Source with
//   ExcelDataReader; each sheet is a table "Name$", its first row the column names;
// - any other connection opens Data Source as a SQLite database (Mono.Data.Sqlite). Text commands
//   run as they are, parameters bound by name. A StoredProcedure command runs the SQL saved under
//   its name, as Access keeps saved queries, in the table
//       CREATE TABLE SavedQueries (Name TEXT PRIMARY KEY, Body TEXT)
//   An output parameter of a non-query takes the column of its name from the first row.
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using ExcelDataReader;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    /// <summary>
    /// Schema names for GetOleDbSchemaTable.
    /// </summary>
    internal static class OleDbSchemaGuid
    {
        public static readonly Guid Tables = new Guid("c8b52229-5cf3-11ce-ade5-00aa0044773d");
    }

    /// <summary>
    /// Connection to an Excel workbook or, for any other provider, a SQLite database file.
    /// </summary>
    internal sealed class OleDbConnection : IDisposable
    {
        internal DataSet dsWorkbook;
        internal SqliteConnection conDatabase;

        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; set; }

        public ConnectionState State { get; private set; }

        public void Open()
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            object dataSource, extendedProperties;
            builder.TryGetValue("Data Source", out dataSource);
            builder.TryGetValue("Extended Properties", out extendedProperties);
            if (Convert.ToString(extendedProperties).IndexOf("Excel", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                dsWorkbook = ReadWorkbook(Convert.ToString(dataSource));
            }
            else
            {
                conDatabase = new SqliteConnection("Data Source=" + dataSource);
                conDatabase.Open();
            }
            State = ConnectionState.Open;
        }

        public void Close()
        {
            if (conDatabase != null)
                conDatabase.Dispose();
            conDatabase = null;
            dsWorkbook = null;
            State = ConnectionState.Closed;
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Lists the sheets of the open workbook in TABLE_NAME as Jet does: "Sheet1$", and
        /// 'Name$' in quotes when the name starts with a digit or holds a space.
        /// </summary>
        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            DataTable dtTables = new DataTable("Tables");
            dtTables.Columns.Add("TABLE_NAME");
            foreach (DataTable dtSheet in dsWorkbook.Tables)
            {
                string strName = dtSheet.TableName + "$";
                dtTables.Rows.Add(Regex.IsMatch(strName, @"^\d|\s") ? "'" + strName + "'" : strName);
            }
            return dtTables;
        }

        private static DataSet ReadWorkbook(string strFileName)
        {
            DataSet dsSheets = new DataSet();
            using (FileStream stream = File.OpenRead(strFileName))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    DataTable dtSheet = dsSheets.Tables.Add(reader.Name);
                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        for (int i = 0; i < values.Length; i++)
                            values[i] = reader.GetValue(i) ?? DBNull.Value;

                        if (dtSheet.Columns.Count == 0)
                        {
                            for (int i = 0; i < values.Length; i++)
                                dtSheet.Columns.Add(values[i] == DBNull.Value ? "F" + (i + 1) : values[i].ToString(), typeof(object));
                        }
                        else
                            dtSheet.Rows.Add(values);
                    }
                } while (reader.NextResult());
            }
            return dsSheets;
        }
    }

    /// <summary>
    /// A command text, or a saved query's name, on an OleDbConnection.
    /// </summary>
    internal sealed class OleDbCommand
    {
        private readonly OleDbConnection connection;
        private readonly string strCommandText;

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            this.strCommandText = commandText;
            this.connection = connection;
            CommandType = CommandType.Text;
            Parameters = new List<OleDbParameter>();
        }

        public CommandType CommandType { get; set; }

        public List<OleDbParameter> Parameters { get; private set; }

        public DbDataReader ExecuteReader(CommandBehavior behavior)
        {
            if (connection.dsWorkbook == null)
                return CreateSqliteCommand().ExecuteReader(behavior);

            // Select * FROM [Sheet1$] names the sheet in brackets, with or without quotes.
            string strSheet = Regex.Match(strCommandText, @"\[(.*)\]").Groups[1].Value.Trim('\'').TrimEnd('$');
            if (!connection.dsWorkbook.Tables.Contains(strSheet))
                throw new InvalidOperationException("The workbook has no sheet '" + strSheet + "'.");
            return connection.dsWorkbook.Tables[strSheet].CreateDataReader();
        }

        public int ExecuteNonQuery()
        {
            if (Parameters.TrueForAll(parameter => parameter.Direction == ParameterDirection.Input))
                return CreateSqliteCommand().ExecuteNonQuery();
            using (DbDataReader reader = CreateSqliteCommand().ExecuteReader())
            {
                if (reader.Read())
                    for (int i = 0; i < reader.FieldCount; i++)
                        foreach (OleDbParameter parameter in Parameters)
                            if (parameter.Direction != ParameterDirection.Input && string.Equals(parameter.ParameterName.TrimStart('@'), reader.GetName(i), StringComparison.OrdinalIgnoreCase))
                                parameter.Value = reader.GetValue(i);
                return reader.RecordsAffected;
            }
        }

        public object ExecuteScalar()
        {
            return CreateSqliteCommand().ExecuteScalar();
        }

        private SqliteCommand CreateSqliteCommand()
        {
            SqliteCommand command = connection.conDatabase.CreateCommand();
            command.CommandText = strCommandText;
            if (CommandType == CommandType.StoredProcedure)
            {
                command.CommandText = "SELECT Body FROM SavedQueries WHERE Name = @Name";
                command.Parameters.AddWithValue("@Name", strCommandText);
                object body = command.ExecuteScalar();
                if (body == null)
                    throw new InvalidOperationException("No saved query named '" + strCommandText + "'.");
                command.Parameters.Clear();
                command.CommandText = body.ToString();
            }
            foreach (OleDbParameter parameter in Parameters)
                command.Parameters.AddWithValue(parameter.ParameterName, parameter.Value ?? DBNull.Value);
            return command;
        }
    }

    /// <summary>
    /// A named parameter value.
    /// </summary>
    internal sealed class OleDbParameter
    {
        public OleDbParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public string ParameterName { get; set; }

        public object Value { get; set; }

        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    }

    /// <summary>
    /// Fills a DataSet with the result of its select command.
    /// </summary>
    internal sealed class OleDbDataAdapter
    {
        private readonly OleDbCommand selectCommand;

        public OleDbDataAdapter(OleDbCommand selectCommand)
        {
            this.selectCommand = selectCommand;
        }

        public int Fill(DataSet dataSet)
        {
            return Fill(dataSet, "Table");
        }

        public int Fill(DataSet dataSet, string srcTable)
        {
            using (DbDataReader reader = selectCommand.ExecuteReader(CommandBehavior.Default))
            {
                DataTable dtResult = dataSet.Tables.Add(srcTable);
                dtResult.Load(reader);
                return dtResult.Rows.Count;
            }
        }
    }
}
