/*
 * Runs DataAccess with the MySQL type against a local server reached through ConnString,
 * recreating the Camera table on each run. It checks row counts from ExecSQL and that parameters
 * passed by ref keep their quote characters. It also checks that multi-statement reads give one
 * table per statement and that server errors reach the caller.
 */
using System.Data;
using CyvaRex.DB;
using MySql.Data.MySqlClient;
using Xunit;

namespace VallelorMonitor.Tests
{
    /// <summary>
    /// Runs against the MariaDB database and user that the README's test command creates.
    /// </summary>
    public class MySqlTests
    {
        private const string ConnString = "Server=127.0.0.1;Database=vallelor_test;Uid=vallelor;Pwd=vallelor;SslMode=None";

        public MySqlTests()
        {
            DataAccess.SetDBString(ConnString, DBType.MySQL);
        }

        [Fact]
        public void StatementsCountRowsParametersKeepQuotesAndQueriesReadThemBack()
        {
            // Dropping the table first lets the test rerun against a database left over from an
            // earlier run.
            DataAccess.ExecSQL("drop table if exists Camera");
            DataAccess.ExecSQL("create table Camera (Id int, Name varchar(100))");
            Assert.Equal(2, DataAccess.ExecSQL("insert into Camera values (1, 'Gate'), (2, 'Dock')"));
            MySqlParameter[] paras = { new MySqlParameter("@id", 3), new MySqlParameter("@name", "O'Neil's Yard") };
            // The array is passed by ref, matching the ExecSQL overload that takes MySqlParameter
            // values.
            Assert.Equal(1, DataAccess.ExecSQL("insert into Camera values (@id, @name)", ref paras));

            Assert.Equal("O'Neil's Yard", DataAccess.GetDataBySQL("select Name from Camera where Id = 3").Rows[0]["Name"]);
            DataSet ds = DataAccess.GetDataBySQL2("select count(*) as N from Camera; select Name from Camera order by Id");
            // MySQL returns COUNT(*) as a 64-bit integer, hence 3L.
            Assert.Equal(3L, ds.Tables[0].Rows[0]["N"]);
            Assert.Equal("Dock", ds.Tables[1].Rows[1]["Name"]);
        }

        [Fact]
        public void FailingStatementReachesTheCaller()
        {
            Assert.Throws<MySqlException>(() => DataAccess.ExecSQL("insert into NoSuchTable values (1)"));
        }
    }
}
