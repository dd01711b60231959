/*
 * Creates a SQLite file with a Patients table and a SavedQueries table whose rows hold the SQL
 * that the tests call by name as stored procedures. It then points AbstractDBManager at that file
 * through a ConfiguredDomain, so the settings the manager keeps in statics come from that domain's
 * appSettings rather than from the test process. Tests reach the manager only through the DBCalls
 * proxy created inside that domain. xUnit builds the fixture once per test class and hands it to
 * every test, so the tests leave the seeded rows as they found them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using ElveTec.DBManager;
using Mono.Data.Sqlite;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// AbstractDBManager's calls, made inside a ConfiguredDomain; stored procedures take their
    /// parameters as names and values.
    /// </summary>
    public class DBCalls : MarshalByRefObject
    {
        public DataTable Table(string strSql) { return AbstractDBManager.ExecuteDataTable(CommandType.Text, strSql); }
        public DataSet Set(string strSql) { return AbstractDBManager.ExecuteDataset(CommandType.Text, strSql); }
        public int NonQuery(string strSql) { return AbstractDBManager.ExecuteNonQuery(CommandType.Text, strSql); }
        /// <summary>
        /// A call with no names and values still passes an array, empty, to the manager;
        /// ProcedureWithoutList is the path that passes null.
        /// </summary>
        public object Scalar(string strSpName, params object[] namesAndValues) { return AbstractDBManager.ExecuteScalar(strSpName, Params(namesAndValues)); }
        public int Procedure(string strSpName, params object[] namesAndValues) { return AbstractDBManager.ExecuteNonQuery(strSpName, Params(namesAndValues)); }
        public int ProcedureWithoutList(string strSpName) { return AbstractDBManager.ExecuteNonQuery(strSpName, null); }
        public DataTable ProcedureTable(string strSpName, params object[] namesAndValues) { return AbstractDBManager.ExecuteDataTable(strSpName, Params(namesAndValues)); }

        public object Output(string strSpName, string strName)
        {
            // The parameter starts as a boxed 0 marked Output, and the same ParamList object is
            // read after the call, so the result appears only if the manager writes the output
            // back into the array it was given.
            ParamList[] parameters = { new ParamList(strName, (object)0) { Direction = ParameterDirection.Output } };
            AbstractDBManager.ExecuteNonQuery(strSpName, parameters);
            return parameters[0].Value;
        }

        public object SendDate(string strSpName, string strName, DateTime dtValue)
        {
            // The parameter is built with an explicit DbType.DateTime and then given its value, so
            // its type is set by hand rather than taken from the value.
            return AbstractDBManager.ExecuteScalar(strSpName, new[] { new ParamList(strName, DbType.DateTime) { Value = dtValue } });
        }

        private static ParamList[] Params(object[] namesAndValues)
        {
            // Integer division drops a trailing name that has no value: five items give two
            // parameters. A name slot that holds no string throws InvalidCastException at the
            // cast.
            ParamList[] parameters = new ParamList[namesAndValues.Length / 2];
            for (int i = 0; i < parameters.Length; i++)
                parameters[i] = new ParamList((string)namesAndValues[2 * i], namesAndValues[2 * i + 1]);
            return parameters;
        }

        /// <summary>
        /// Drains and disposes the reader inside the domain and returns only the first column of
        /// each row; GetString(0) needs that column to hold text.
        /// </summary>
        public List<string> Read(string strSql)
        {
            List<string> values = new List<string>();
            using (DbDataReader reader = AbstractDBManager.ExecuteReader(CommandType.Text, strSql))
            {
                while (reader.Read())
                    values.Add(reader.GetString(0));
            }
            return values;
        }
    }

    /// <summary>
    /// A SQLite database of two patients and saved queries, and the calls of a domain configured for it.
    /// </summary>
    public abstract class TestDatabase : IDisposable
    {
        /// <summary>
        /// A new GUID file name per fixture keeps concurrently running fixtures from sharing a
        /// database.
        /// </summary>
        protected readonly string strFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        private ConfiguredDomain domain;
        public DBCalls calls;

        protected TestDatabase()
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + strFile))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                // Ann has Id 1 and Bob Id 2. The saved bodies use @Id, @Name and @Value, the names
                // the tests pass, and CountPatients's column is Total, matching the test's @Total
                // output parameter.
                command.CommandText =
                    "CREATE TABLE Patients (Id INTEGER, Name TEXT); INSERT INTO Patients VALUES (1, 'Ann'), (2, 'Bob');" +
                    "CREATE TABLE SavedQueries (Name TEXT PRIMARY KEY, Body TEXT);" +
                    "INSERT INTO SavedQueries VALUES ('GetPatient', 'SELECT Name FROM Patients WHERE Id = @Id')," +
                    " ('RenamePatient', 'UPDATE Patients SET Name = @Name WHERE Id = @Id')," +
                    " ('CountPatients', 'SELECT COUNT(*) AS Total FROM Patients'), ('Echo', 'SELECT @Value');";
                command.ExecuteNonQuery();
            }
        }

        protected void Configure(string strActiveDB, string strConnectionString)
        {
            domain = new ConfiguredDomain("ActiveDB", strActiveDB, strActiveDB, strConnectionString);
            // Derived constructors call this after the base constructor has written the database
            // file; calls stays null until it runs.
            calls = domain.Create<DBCalls>();
        }

        public virtual void Dispose()
        {
            // Unloading the domain discards the statics AbstractDBManager filled inside it.
            domain.Dispose();
        }
    }

    public sealed class OleDbDatabase : TestDatabase
    {
        public OleDbDatabase()
        {
            Configure("OLEDB", "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + strFile);
        }
    }

    public class DBManagerTests : IClassFixture<OleDbDatabase>
    {
        private readonly DBCalls calls;

        public DBManagerTests(OleDbDatabase database)
        {
            calls = database.calls;
        }

        [Fact]
        public void AQueryReturnsItsRowsAsDataTableAndDataSet()
        {
            Assert.Equal("Bob", calls.Table("SELECT Name FROM Patients ORDER BY Id").Rows[1]["Name"]);
            Assert.Equal(2, calls.Set("SELECT Name FROM Patients").Tables[0].Rows.Count);
        }

        [Fact]
        public void AReaderReadsTheRows()
        {
            Assert.Equal(new[] { "Ann", "Bob" }, calls.Read("SELECT Name FROM Patients WHERE Id < 3 ORDER BY Id"));
        }

        [Fact]
        public void AStoredProcedureWithParametersReturnsItsScalar()
        {
            Assert.Equal("Bob", calls.Scalar("GetPatient", "@Id", 2));
        }

        [Fact]
        public void AStoredProcedureOutputParameterComesBackInTheParamList()
        {
            Assert.Equal(2L, calls.Output("CountPatients", "@Total"));
        }

        [Fact]
        public void ANonQueryReturnsTheRowsChanged()
        {
            // Renames Bob to Bob, so one row is counted while the shared data stays as the other
            // tests expect.
            Assert.Equal(1, calls.Procedure("RenamePatient", "@Name", "Bob", "@Id", 2));
            // Setting Name to itself touches both rows without changing them, so the expected
            // count is 2.
            Assert.Equal(2, calls.NonQuery("UPDATE Patients SET Name = Name"));
        }

        [Fact]
        public void AStoredProcedureCallWithoutParametersRunsNothing()
        {
            // The saved queries need parameters, and with none given the tests expect no result at
            // all: a null table and -1 rather than rows or an error.
            Assert.Null(calls.ProcedureTable("GetPatient"));
            Assert.Equal(-1, calls.Procedure("RenamePatient"));
        }

        [Fact]
        public void AnEmptyConnectionSettingReturnsNullOrZero()
        {
            // A domain of its own with an empty connection string, so the DELETE cannot reach the
            // shared fixture's rows; the test expects null and 0 rather than an exception.
            using (ConfiguredDomain domain = new ConfiguredDomain("ActiveDB", "OLEDB", "OLEDB", ""))
            {
                DBCalls emptyCalls = domain.Create<DBCalls>();
                Assert.Null(emptyCalls.Table("SELECT 1"));
                Assert.Equal(0, emptyCalls.NonQuery("DELETE FROM Patients"));
            }
        }
    }
}
