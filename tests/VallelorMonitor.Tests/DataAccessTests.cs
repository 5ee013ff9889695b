/*
 * Exercises DataAccess's static settings and SQL helpers against the settings file in the test
 * folder and against throwaway SQLite files. The class joins the StandIns collection, so the
 * settings table already holds the ports the shared fixture wrote. Each constructor runs
 * InitSetting first. Rows are changed through StandIns.SetSetting, which writes the file directly,
 * and are restored in finally blocks so later tests see the original values. One test runs in a
 * new AppDomain so that DataAccess's statics start empty there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using CyvaRex.DB;
using Xunit;

namespace VallelorMonitor.Tests
{
    [Collection("StandIns")]
    public class DataAccessTests
    {
        public DataAccessTests()
        {
            // Initialises again for each test, because an earlier test may have switched the
            // connection to another database type through SetDBString.
            DataAccess.InitSetting("VallelorMonitor.db", DBType.SQLLite, "");
        }

        [Fact]
        public void SettingsComeFromTheShippedTableAndGetSettingValKeepsItsCache()
        {
            string interval = DataAccess.GetSettingVal("SYS", "SERVICE_INTERVAL");
            StandIns.SetSetting("SYS", "SERVICE_INTERVAL", "9");
            try
            {
                // GetSettingVal is expected to keep returning the value it had before the row
                // changed. The overloads that take a trailing 0, GetSetting() and GetSettingRows
                // are expected to see the table's new value, 9.
                Assert.Equal(interval, DataAccess.GetSettingVal("SYS", "SERVICE_INTERVAL"));
                Assert.Equal("9", DataAccess.GetSetting("SYS", "SERVICE_INTERVAL", 0));
                Assert.Equal("9", DataAccess.GetSetting()["SYS_SERVICE_INTERVAL"].Val);
                Assert.Equal("9", ((DataRow)Assert.Single(DataAccess.GetSettingRows("SYS", "SERVICE_INTERVAL", 0).Rows))["Val"]);
                // GetSettingDataBySQL2 is expected to return one table per statement, and the SYS
                // key is expected to have two rows.
                Assert.Equal("127.0.0.1", DataAccess.GetSettingDataBySQL("select Val from Setting where Key='DW' and Code='SERVER_IP'").Rows[0]["Val"]);
                DataSet ds = DataAccess.GetSettingDataBySQL2("select * from Setting where Key='DW'; select * from Setting where Key='SYS'");
                Assert.Equal(2, ds.Tables.Count);
                Assert.Equal(2, ds.Tables[1].Rows.Count);
            }
            finally
            {
                StandIns.SetSetting("SYS", "SERVICE_INTERVAL", interval);
            }
        }

        [Fact]
        public void MissingKeyThrowsFromTheCacheAndGivesEmptyFromTheTable()
        {
            // A missing code throws from the cached lookup but reads as an empty string from the
            // table overload.
            Assert.Throws<KeyNotFoundException>(() => DataAccess.GetSettingVal("SYS", "NO_SUCH_CODE"));
            Assert.Equal("", DataAccess.GetSetting("SYS", "NO_SUCH_CODE", 0));
        }

        [Fact]
        public void WithoutASettingsFileOrAnyStatementReadsGiveEmpty()
        {
            // A fresh domain holds DataAccess before any setting or statement, with no Setting.db.
            AppDomain fresh = AppDomain.CreateDomain("without settings", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // ReadWithoutASettingsFile runs inside the fresh domain and hands its results back
                // through domain data, since the DataAccess statics there are separate from this
                // domain's.
                fresh.DoCallBack(ReadWithoutASettingsFile);
                Assert.Equal("", fresh.GetData("LastRunSQL"));
                Assert.Equal("", fresh.GetData("Setting"));
            }
            finally
            {
                AppDomain.Unload(fresh);
            }
        }

        private static void ReadWithoutASettingsFile()
        {
            AppDomain.CurrentDomain.SetData("LastRunSQL", DataAccess.LastRunSQL);
            AppDomain.CurrentDomain.SetData("Setting", DataAccess.GetSetting("SYS", "LOG_LEVEL", 0));
        }

        [Fact]
        public void NoConnectionStringOrUnknownTypeThrows()
        {
            // Each bad setting is expected to raise its own exception type.
            DataAccess.SetDBString("", DBType.SQLLite);
            Assert.Throws<InvalidConnectStringException>(() => DataAccess.GetDataBySQL("select 1"));
            DataAccess.SetDBString("Data Source=unused.db;Version=3;", DBType.UnKnown);
            Assert.Throws<InvalidSettingException>(() => DataAccess.ExecSQL("select 1"));
        }

        [Fact]
        public void SQLiteStatementsCountRowsAndQueriesReadThemBack()
        {
            // Path.GetTempFileName creates an empty file, which SQLite opens as an empty database.
            DataAccess.SetDBString("Data Source=" + Path.GetTempFileName() + ";Version=3;", DBType.SQLLite);

            DataAccess.ExecSQL("create table Camera (Id integer, Name text)");
            // FormatSQLKey is expected to escape the quotes so that the literal survives. The 2 is
            // the number of rows one multi-row insert changed.
            Assert.Equal(2, DataAccess.ExecSQL("insert into Camera values (1, 'Gate'), (2, '" + DataAccess.FormatSQLKey("O'Neil's Yard") + "')"));
            Assert.Equal("O'Neil's Yard", DataAccess.GetDataBySQL("select Name from Camera where Id = 2").Rows[0]["Name"]);
            DataSet ds = DataAccess.GetDataBySQL2("select count(*) as N from Camera; select Name from Camera order by Id");
            Assert.Equal(2L, ds.Tables[0].Rows[0]["N"]);
            Assert.Equal("Gate", ds.Tables[1].Rows[0]["Name"]);
            // LastRunSQL is expected to list statements newest first, numbered from 1 and
            // separated by CRLF. StartsWith allows older entries to follow.
            Assert.StartsWith("1.select count(*) as N from Camera; select Name from Camera order by Id\r\n2.select Name from Camera where Id = 2\r\n", DataAccess.LastRunSQL);
        }
    }
}
