/*
 * Runs AbstractDBManager with ActiveDB "SQL" against TdsServer, which serves the shared test
 * database file. The tests cover rows, an output parameter, a call with no parameter list and a
 * minimum date.
 */
using System;
using SqlServer;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The test database behind the SQL Server stand-in on a free loopback port, with ActiveDB "SQL".
    /// </summary>
    public sealed class SqlServerDatabase : TestDatabase
    {
        private readonly TdsServer server;

        public SqlServerDatabase()
        {
            // Port 0 is passed in, and the chosen port is read back from server.Port for the
            // connection string.
            server = new TdsServer(0, strFile);
            Configure("SQL", "Data Source=127.0.0.1," + server.Port + ";User ID=sa;Password=sa;Encrypt=false");
        }

        public override void Dispose()
        {
            // Unloads the domain, and with it the manager's statics, before stopping the server it
            // connects to.
            base.Dispose();
            server.Stop();
        }
    }

    public class SqlServerTests : IClassFixture<SqlServerDatabase>
    {
        private readonly DBCalls calls;

        public SqlServerTests(SqlServerDatabase database)
        {
            calls = database.calls;
        }

        [Fact]
        public void AQueryReturnsItsRows()
        {
            Assert.Equal("Bob", calls.Table("SELECT Name FROM Patients ORDER BY Id").Rows[1]["Name"]);
        }

        [Fact]
        public void AStoredProcedureOutputParameterComesBackInTheParamList()
        {
            // The output comes back as an int here, where the OLE DB test expects a long.
            Assert.Equal(2, calls.Output("CountPatients", "@Total"));
        }

        [Fact]
        public void AStoredProcedureCallWithoutAParameterListRunsNothing()
        {
            Assert.Equal(-1, calls.ProcedureWithoutList("RenamePatient"));
        }

        [Fact]
        public void DateTimeMinValueArrivesAsJanuaryFirst1754()
        {
            // DateTime.MinValue is sent as an explicitly typed DateTime, and the echoed value is
            // expected to start at 1754-01-01.
            Assert.StartsWith("1754-01-01", calls.SendDate("Echo", "@Value", DateTime.MinValue).ToString());
        }
    }
}
