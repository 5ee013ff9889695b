/*
 * Runs the same statement checks as the MySQL tests, using the SQLServer type. They run against
 * the TDS script, which the class fixture starts once for all tests in the class and kills
 * afterwards.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using CyvaRex.DB;
using Xunit;

namespace VallelorMonitor.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in from stubs/ on a free port.
    /// </summary>
    public class TdsStandIn : IDisposable
    {
        public readonly string ConnString;
        private readonly Process tds;

        public TdsStandIn()
        {
            // A free port is picked and passed to the script. StartStub returns only once that
            // port accepts connections.
            int port = StandIns.FreePort();
            tds = StandIns.StartStub("tds_server.py", "--port " + port, port);
            // Encrypt=false keeps the client from asking for TLS.
            ConnString = "Server=127.0.0.1," + port + ";Database=vallelor_test;User Id=vallelor;Password=vallelor;Encrypt=false";
        }

        public void Dispose()
        {
            tds.Kill();
        }
    }

    public class SqlServerTests : IClassFixture<TdsStandIn>
    {
        public SqlServerTests(TdsStandIn tds)
        {
            // Each test instance points DataAccess at the shared fixture's server, because earlier
            // tests may have switched the connection elsewhere.
            DataAccess.SetDBString(tds.ConnString, DBType.SQLServer);
        }

        [Fact]
        public void StatementsCountRowsParametersKeepQuotesAndQueriesReadThemBack()
        {
            DataAccess.ExecSQL("drop table if exists Camera");
            DataAccess.ExecSQL("create table Camera (Id int, Name varchar(100))");
            Assert.Equal(2, DataAccess.ExecSQL("insert into Camera values (1, 'Gate'), (2, 'Dock')"));
            SqlParameter[] paras = { new SqlParameter("@id", 3), new SqlParameter("@name", "O'Neil's Yard") };
            // The ref array matches the ExecSQL overload that takes SqlParameter values.
            Assert.Equal(1, DataAccess.ExecSQL("insert into Camera values (@id, @name)", ref paras));

            Assert.Equal("O'Neil's Yard", DataAccess.GetDataBySQL("select Name from Camera where Id = 3").Rows[0]["Name"]);
            DataSet ds = DataAccess.GetDataBySQL2("select count(*) as N from Camera; select Name from Camera order by Id");
            // Unlike MySQL, the count is expected back as the string "3" rather than as a number.
            Assert.Equal("3", ds.Tables[0].Rows[0]["N"]);
            Assert.Equal("Dock", ds.Tables[1].Rows[1]["Name"]);
        }

        [Fact]
        public void FailingStatementReachesTheCaller()
        {
            Assert.Throws<SqlException>(() => DataAccess.ExecSQL("insert into NoSuchTable values (1)"));
        }
    }
}
