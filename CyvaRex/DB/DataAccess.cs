/*
 * Runs SQL text against MySQL, SQL Server or SQLite through one static class, and reads
 * key/code/value rows from a separate SQLite settings file. Each query or command opens its own
 * connection, applies one shared timeout, closes the connection, and first records the statement
 * in a ten-entry history that LastRunSQL prints newest first. When a caller passes an empty
 * connection string or DBType.UnKnown, the class fills them from cached fields, which InitSetting
 * or SetDBString can preset. Otherwise the string comes from the DBConn app setting or the
 * SYSTEM_DB/DB_CON setting row, and the type comes from the SYSTEM_DB/DB_TYP row. Setting reads
 * find the settings file beside the assembly or in its System subfolder, so InitSetting must run
 * before the first setting read for a new file name to take effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using MySql.Data.MySqlClient;
using System.Reflection;
using System.IO;
using System.Data.OleDb;




namespace CyvaRex.DB
{
    /// <summary>
    /// Everything here is static, so the cached connection string, database type, settings
    /// connection and settings dictionary are shared by every caller in the process.
    /// </summary>
    public static class DataAccess
    {

        #region  subroutines

        /// <summary>
        /// One row of the Setting table; GetSetting fills all four fields, turning a null SeqNo
        /// into 0.
        /// </summary>
        public struct Setting
        {
            public string Key;
            public string Code;
            public string Val;
            public int SeqNo;
        }
        /// <summary>
        /// Timeout in seconds, copied onto every command this class creates; CommandTimeOut
        /// replaces it for later commands.
        /// </summary>
        private static int _cmd_timeout = 180;
        /// <summary>
        /// Cached main connection string; an empty value makes the resolving methods call
        /// GetDBString again on the next request.
        /// </summary>
        private static string _dbstring="";

        /// <summary>
        /// File name only, combined later with the assembly folder by GetSettingFile and
        /// InitSetting.
        /// </summary>
        private static string _setting_file = "Setting.db";
        /// <summary>
        /// SQLite connection string for the settings file, built lazily by GetSettingConn; it stays
        /// empty, and is re-checked on each call, while no settings file is found.
        /// </summary>
        private static string _setting_conn = "";

        /// <summary>
        /// Cached main database type; UnKnown until InitSetting, SetDBString or GetDBType sets it.
        /// </summary>
        private static DBType _dbtype=DBType.UnKnown;
        //save the sql statement fot debugging
        private static Queue<string> l_sql_statement = new Queue<string>();

        /// <summary>
        /// Filled once by GetSettingVal and never cleared in this class, so later edits to the
        /// Setting table are not seen through GetSettingVal.
        /// </summary>
        private static Dictionary<string, Setting> _dic_setting = null;
        /// <summary>
        /// Loads every Setting row into a new dictionary keyed by Key_Code or Key_Code_SeqNo;
        /// unlike GetSettingVal, it does not cache the result.
        /// </summary>
        public static Dictionary<string,Setting> GetSetting()
        {
            Dictionary<string,Setting> l_settings = new Dictionary<string,Setting>();
            try
            {
                // If no settings file exists, _setting_conn stays empty and GetDataBySQL falls
                // back to the main connection string while still using the SQLite provider.
                if (string.IsNullOrEmpty(_setting_conn)) _setting_conn = GetSettingConn();
                string sql = "select * from Setting";
                DataTable dt = GetDataBySQL(sql, _setting_conn, DBType.SQLLite);
                foreach (DataRow dr in dt.Rows)
                {
                    // Builds the key from the row, for example Key SYSTEM_DB and Code DB_TYP give
                    // SYSTEM_DB_DB_TYP when SeqNo is null and SYSTEM_DB_DB_TYP_2 when SeqNo is 2;
                    // a second row with the same composite key makes Add throw, and a non-integer
                    // SeqNo makes int.Parse throw.
                    l_settings.Add(dr["SeqNo"] == DBNull.Value ?
                        string.Format("{0}_{1}", dr["Key"].ToString(), dr["Code"].ToString())
                        : string.Format("{0}_{1}_{2}", dr["Key"].ToString(), dr["Code"].ToString(),dr["SeqNo"].ToString()), 
                        new Setting()
                        {
                            Key = dr["Key"].ToString(),
                            Code = dr["Code"].ToString(),
                            Val = dr["Val"].ToString(),
                            SeqNo = dr["SeqNo"] == DBNull.Value ? 0 : int.Parse(dr["SeqNo"].ToString())
                        });
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and rethrown, so the caller receives either the full
                // dictionary or an exception.
                CyvaRex.Log.LogSrv.WriteLog(ex.ToString());
                throw ex;
            }
            return l_settings;
        }
        #endregion subroutines
        
        #region functions

        /// <summary>
        /// Get Datatable with sql statement, with the current database type and conn string
        /// </summary>
        /// <param name="SQL">sql</param>
        /// <returns>datatable</returns>
        public static DataTable GetDataBySQL(string SQL)
        {
            // Passes the cached string and type, which may still be empty or UnKnown; the
            // three-argument overload then resolves them.
            return DataAccess.GetDataBySQL(SQL, _dbstring, _dbtype);
        }

        /// <summary>
        /// Get the Processing data
        /// </summary>
        /// <param name="SQL"></param>
        /// <returns></returns>
        public static DataTable GetSettingDataBySQL(string SQL)
        {
            // Uses the SQLite provider on the settings file; with no file found, the empty
            // connection string makes GetDataBySQL use the main connection string instead.
            if (string.IsNullOrEmpty(_setting_conn)) _setting_conn = GetSettingConn();
            return DataAccess.GetDataBySQL(SQL, _setting_conn, DBType.SQLLite);
        }
        /// <summary>
        /// Get the Processing proc
        /// </summary>
        /// <param name="SQL"></param>
        /// <returns></returns>
        public static DataSet GetSettingDataBySQL2(string SQL)
        {
            // Same settings-file routing as GetSettingDataBySQL, but returns a DataSet, so a
            // statement that yields several result sets fills several tables.
            if (string.IsNullOrEmpty(_setting_conn)) _setting_conn = GetSettingConn();
            return DataAccess.GetDataBySQL2(SQL, _setting_conn, DBType.SQLLite);
        }

        /// <summary>
        /// Get Datatable by sql statement and connection string
        /// </summary>
        /// <param name="SQL">sql string</param>
        /// <param name="DBConnString">connection string</param>
        /// <param name="dbType">database type</param>
        /// <returns>datatable</returns>
        public static DataTable GetDataBySQL(string SQL, string DBConnString, DBType dbType)
        {
            // Created before the try so an empty table is returned if the resolved type matches
            // none of the three cases.
            DataTable dt = new DataTable();
            try
            {
                string connstr = DBConnString;
                DBType dbt = dbType;
                // Resolution order is the argument, then the cached _dbtype, then the DB_TYP
                // setting row; for example, UnKnown passed after SetDBString(...,
                // DBType.SQLServer) runs on SQL Server.
                if (dbt == DBType.UnKnown)
                    dbt = _dbtype == DBType.UnKnown ? DataAccess.GetDBType() : _dbtype;
                if (dbt == DBType.UnKnown) throw new InvalidSettingException();

                // Only an empty string triggers the fallback to the cached string or GetDBString;
                // a null string is handed to the provider as is.
                if (connstr == "")
                    connstr = _dbstring == "" ? DataAccess.GetDBString() : _dbstring;
                if (connstr == "") throw new InvalidConnectStringException();

                // Recorded before the connection opens, so LastRunSQL also shows a statement that
                // failed to connect or run.
                SaveSQLStatement(SQL);

                // Each case uses its own provider classes but follows the same steps: open, set
                // the timeout, fill through an adapter, dispose the adapter and command.
                switch (dbt)
                {
                    case DBType.MySQL:
                        {
                            MySqlConnection conn = null;
                            try
                            {
                                conn = new MySqlConnection(connstr);
                                conn.Open();
                                MySqlCommand cmd = new MySqlCommand();
                                cmd.Connection = conn;
                                cmd.CommandText = SQL;
                                // CommandTimeout is measured in seconds, so the default of 180
                                // lets one statement run for three minutes.
                                cmd.CommandTimeout = DataAccess._cmd_timeout;
                                MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                                // Fill adds one row per result row; a statement with no result set
                                // leaves the table empty without error.
                                da.Fill(dt);
                                da.Dispose();
                                cmd.Dispose();
                            }
                            catch (Exception ex)
                            {

                                throw ex;
                            }
                            finally
                            {
                                // Runs whether Open or Fill threw, so the connection is always
                                // released; conn is null only when the constructor itself failed.
                                if (conn != null)
                                {
                                    conn.Close();
                                    conn.Dispose();
                                }
                            }
                            break;
                        }
                    case DBType.SQLServer:
                        {
                            SqlConnection conn = null;
                            try
                            {
                                conn = new SqlConnection(connstr);
                                conn.Open();
                                SqlCommand cmd = new SqlCommand(SQL, conn);
                                cmd.CommandTimeout = DataAccess._cmd_timeout;
                                SqlDataAdapter da = new SqlDataAdapter(cmd);
                                da.Fill(dt);
                                da.Dispose();
                                cmd.Dispose();
                            }
                            catch (SqlException ex)
                            {
                                throw ex;
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                            finally
                            {
                                if (conn != null)
                                {
                                    conn.Close();
                                    conn.Dispose();
                                }
                            }
                            break;
                        }
                    case DBType.SQLLite:
                        {
                            SQLiteConnection conn = null;
                            try
                            {
                                conn = new SQLiteConnection(connstr);
                                conn.Open();
                                SQLiteCommand cmd = new SQLiteCommand(SQL, conn);
                                cmd.CommandTimeout = DataAccess._cmd_timeout;
                                SQLiteDataAdapter da = new SQLiteDataAdapter(cmd);
                                da.Fill(dt);
                                da.Dispose();
                                cmd.Dispose();
                            }
                            catch (SqlException ex)
                            {
                                throw ex;
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                            finally
                            {
                                if (conn != null)
                                {
                                    conn.Close();
                                    conn.Dispose();
                                }
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // Also catches the InvalidSettingException and InvalidConnectStringException
                // thrown during resolution, so those failures are logged before reaching the
                // caller.
                CyvaRex.Log.LogSrv.WriteLog(ex.ToString());
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Get Dataset from sql statement, with the current database type and conn string
        /// </summary>
        /// <param name="SQL">sql</param>
        /// <returns>dataset</returns>
        public static DataSet GetDataBySQL2(string SQL)
        {
            // Defaults to the cached connection string and type, which the three-argument overload
            // resolves if they are empty.
            return DataAccess.GetDataBySQL2(SQL, _dbstring, _dbtype);
        }

        /// <summary>
        /// Same resolution and provider steps as GetDataBySQL, but fills a DataSet; there is no
        /// outer catch, so failures reach the caller without being written to the log here.
        /// </summary>
        public static DataSet GetDataBySQL2(string SQL, string DBConnString, DBType dbType)
        {
            DataSet ds = new DataSet();
            string connstr = DBConnString;
            DBType dbt = dbType;
            if (dbt == DBType.UnKnown)
                dbt = _dbtype == DBType.UnKnown ? DataAccess.GetDBType() : _dbtype;
            if (dbt == DBType.UnKnown) throw new InvalidSettingException();

            if (connstr == "")
                connstr = _dbstring == "" ? DataAccess.GetDBString() : _dbstring;
            if (connstr == "") throw new InvalidConnectStringException();

            // Recorded before execution, as in GetDataBySQL, so a failing statement still appears
            // in LastRunSQL.
            SaveSQLStatement(SQL);

            switch (dbt)
            {
                case DBType.MySQL:
                    {
                        MySqlConnection conn = null;
                        try
                        {
                            conn = new MySqlConnection(connstr);
                            conn.Open();
                            MySqlCommand cmd = new MySqlCommand();
                            cmd.Connection = conn;
                            cmd.CommandText = SQL;
                            cmd.CommandTimeout = DataAccess._cmd_timeout;
                            MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                            // Filling a DataSet adds one DataTable per result set the statement
                            // returns.
                            da.Fill(ds);
                            da.Dispose();
                            cmd.Dispose();
                        }
                        catch (Exception ex)
                        {

                            throw ex;
                        }
                        finally
                        {
                            if (conn != null)
                            {
                                conn.Close();
                                conn.Dispose();
                            }
                        }
                        break;
                    }
                case DBType.SQLServer:
                    {
                        SqlConnection conn = null;
                        try
                        {
                            conn = new SqlConnection(connstr);
                            conn.Open();
                            SqlCommand cmd = new SqlCommand(SQL, conn);
                            cmd.CommandTimeout = DataAccess._cmd_timeout;
                            SqlDataAdapter da = new SqlDataAdapter(cmd);
                            da.Fill(ds);
                            da.Dispose();
                            cmd.Dispose();
                        }
                        catch (SqlException ex)
                        {
                            throw ex;
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                        finally
                        {
                            if (conn != null)
                            {
                                conn.Close();
                                conn.Dispose();
                            }
                        }
                        break;
                    }
                case DBType.SQLLite:
                    {
                        SQLiteConnection conn = null;
                        try
                        {
                            conn = new SQLiteConnection(connstr);
                            conn.Open();
                            SQLiteCommand cmd = new SQLiteCommand(SQL, conn);
                            cmd.CommandTimeout = DataAccess._cmd_timeout;
                            SQLiteDataAdapter da = new SQLiteDataAdapter(cmd);
                            da.Fill(ds);
                            da.Dispose();
                            cmd.Dispose();
                        }
                        catch (SqlException ex)
                        {
                            throw ex;
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                        finally
                        {
                            if (conn != null)
                            {
                                conn.Close();
                                conn.Dispose();
                            }
                        }
                        break;
                    }
            }
            return ds;
        }

        /// <summary>
        /// Execute the sql statement with the current database type and conn string
        /// </summary>
        /// <param name="SQL">sql</param>
        public static int ExecSQL(string SQL)
        {
            // Uses the cached connection string and type; the three-argument overload resolves
            // them if they are empty or UnKnown.
            return ExecSQL(SQL, DataAccess._dbstring, DataAccess._dbtype);
        }

        /// <summary>
        /// Execute the sql statement by the database string connection and database type
        /// </summary>
        /// <param name="SQL">sql</param>
        /// <param name="DBConnString">connection string</param>
        /// <param name="dbType">database type</param>
        public static int ExecSQL(string SQL, string DBConnString, DBType dbType)
        {
            // Stays 0 when the resolved type matches none of the three cases, because then no
            // statement runs.
            int ret = 0;
            DBType dbt = dbType;
            string connstr = DBConnString;
            if (dbt == DBType.UnKnown)
                dbt = _dbtype == DBType.UnKnown ? DataAccess.GetDBType() : _dbtype;
            if (dbt == DBType.UnKnown) throw new InvalidSettingException();
            if (connstr == "")
                connstr = _dbstring == "" ? DataAccess.GetDBString() : _dbstring;
            if (connstr == "") throw new InvalidConnectStringException();
            SaveSQLStatement(SQL);
            // Same open, timeout, execute and close pattern as the query methods, but with
            // ExecuteNonQuery and no adapter.
            switch (dbt)
            {
                case DBType.MySQL:
                    {
                        MySqlConnection conn = null;
                        try
                        {
                            conn = new MySqlConnection(connstr);
                            conn.Open();
                            MySqlCommand cmd = new MySqlCommand();
                            cmd.Connection = conn;
                            cmd.CommandText = SQL;
                            cmd.CommandTimeout = DataAccess._cmd_timeout;
                            // The provider's affected-row count becomes the return value.
                            ret = cmd.ExecuteNonQuery();
                            cmd.Dispose();
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                        finally
                        {
                            if (conn != null)
                            {
                                conn.Close();
                                conn.Dispose();
                            }
                        }

                        break;
                    }
                case DBType.SQLServer:
                    {
                        SqlConnection conn = null;
                        try
                        {
                            conn = new SqlConnection(connstr);
                            conn.Open();
                            SqlCommand cmd = new SqlCommand(SQL, conn);
                            cmd.CommandTimeout = DataAccess._cmd_timeout;
                            ret = cmd.ExecuteNonQuery();
                            cmd.Dispose();
                        }
                        catch (SqlException ex)
                        {
                            throw ex;
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                        finally
                        {
                            if (conn != null)
                            {
                                conn.Close();
                                conn.Dispose();
                            }
                        }
                        break;
                    }
                case DBType.SQLLite:
                    {
                        SQLiteConnection conn = null;
                        try
                        {
                            conn = new SQLiteConnection(connstr);
                            conn.Open();
                            SQLiteCommand cmd = new SQLiteCommand(SQL, conn);
                            cmd.CommandTimeout = DataAccess._cmd_timeout;
                            ret = cmd.ExecuteNonQuery();
                            cmd.Dispose();
                        }
                        catch (SqlException ex)
                        {
                            throw ex;
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                        finally
                        {
                            if (conn != null)
                            {
                                conn.Close();
                                conn.Dispose();
                            }
                        }
                        break;
                    }
            }
            return ret;
        }

        /// <summary>
        /// Always uses the MySQL provider, whatever _dbtype holds; only the connection string falls
        /// back to the cached value.
        /// </summary>
        public static int ExecSQL(string SQL, ref MySqlParameter[] paras)
        {
            return DataAccess.ExecSQL(SQL, _dbstring, ref paras);
        }
        /// <summary>
        /// Skips the DBType resolution, so this overload works only when the resolved connection
        /// string is a MySQL one.
        /// </summary>
        public static int ExecSQL(string SQL, string DBConnString, ref MySqlParameter[] paras)
        {
            int ret = 0;
            string connstr = DBConnString;
            // Same string fallback as the other methods: an empty argument uses _dbstring, then
            // GetDBString, and an empty result throws.
            if (connstr == "")
                connstr = _dbstring == "" ? DataAccess.GetDBString() : _dbstring;
            if (connstr == "") throw new InvalidConnectStringException();

            SaveSQLStatement(SQL);
            MySqlConnection conn = null;
            try
            {
                conn = new MySqlConnection(connstr);
                conn.Open();
                MySqlCommand cmd = new MySqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = SQL;
                cmd.CommandTimeout = DataAccess._cmd_timeout;
                // The caller's parameter objects are attached to the command, so values the
                // provider writes into them during execution can be read from paras afterwards.
                cmd.Parameters.AddRange(paras);
                ret = cmd.ExecuteNonQuery();
                cmd.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
            return ret;
        }

        /// <summary>
        /// SQL Server counterpart of the MySqlParameter overload: SqlClient is used regardless of
        /// _dbtype.
        /// </summary>
        public static int ExecSQL(string SQL, ref SqlParameter[] paras)
        {
            return DataAccess.ExecSQL(SQL, _dbstring, ref paras);
        }
        /// <summary>
        /// Executes a parameterised statement through SqlClient on the given or cached connection
        /// string.
        /// </summary>
        public static int ExecSQL(string SQL, string DBConnString, ref SqlParameter[] paras)
        {
            int ret = 0;
            string connstr = DBConnString;
            if (connstr == "")
                connstr = _dbstring == "" ? DataAccess.GetDBString() : _dbstring;
            if (connstr == "") throw new InvalidConnectStringException();

            SaveSQLStatement(SQL);
            SqlConnection conn = null;
            try
            {
                conn = new SqlConnection(connstr);
                conn.Open();
                SqlCommand cmd = new SqlCommand(SQL, conn);
                cmd.CommandTimeout = DataAccess._cmd_timeout;
                cmd.Parameters.AddRange(paras);
                ret = cmd.ExecuteNonQuery();
                cmd.Dispose();
            }
            catch (SqlException ex)
            {

                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
            return ret;
        }

        /// <summary>
        /// convert ' to '' to avoid incorrect insert or update
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string FormatSQLKey(string str)
        {
            // Doubles each single quote so the text can sit inside a quoted SQL literal, for
            // example a'b becomes a''b; null yields an empty string.
            if (str != null)
                return str.Replace(@"'", @"''");
            return "";
        }

        /// <summary>
        /// Save and Archieve the last 10 sql statement executed
        /// </summary>
        /// <param name="sql"></param>
        private static void SaveSQLStatement(string sql)
        {
            // The lock makes the count check and the enqueue one step against concurrent callers
            // and the copy in LastRunSQL.
            try
            {
                lock (l_sql_statement)
                {
                    //only save 10 statement.
                    if (l_sql_statement.Count >= 10)
                    {
                        // At ten entries the oldest statement is dropped before the new one is
                        // added, so the queue never holds more than ten.
                        l_sql_statement.Dequeue();
                        l_sql_statement.Enqueue(sql);
                    }
                    else
                    {
                        l_sql_statement.Enqueue(sql);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Get the Last 10 Exeucted SQL Statement
        /// </summary>
        public static string LastRunSQL
        {
            get
            {
                // The queue is copied under the lock and formatted outside it, so the lock is held
                // only for the copy.
                string[] sl;
                string desc = "";
                lock (l_sql_statement)
                {
                    sl = new string[l_sql_statement.Count];
                    l_sql_statement.CopyTo(sl, 0);
                }
                // Walks the copy from newest to oldest, because the queue keeps insertion order
                // with the newest statement last.
                for (int i = (sl.Length - 1); i >= 0; i--)
                {
                    // Numbers entries from 1 for the newest; with statements a, b and c queued in
                    // that order, the text is 1.c, 2.b, 3.a, one per line.
                    desc = desc + (sl.Length - i).ToString() + "." + sl[i] + "\r\n";
                }
                return desc;
            }
        }

        #region 配置处理类

        /// <summary>
        /// init setting file and dbtype 
        /// </summary>
        /// <param name="SettingFile">setting filename, default is setting.db</param>
        /// <param name="dbType"> database type</param>
        public static void InitSetting(string SettingFile, DBType dbType, string dbString)
        {
            // Only changes the name that later setting reads use if _setting_conn has not yet been
            // built, because GetSettingConn runs only while _setting_conn is empty.
            _setting_file = SettingFile;
            _dbtype = dbType;
            // A non-empty dbString always wins; an empty one with a non-SQLite type leaves any
            // earlier _dbstring in place.
            if (!string.IsNullOrEmpty(dbString))
                _dbstring = dbString;
            else if (_dbtype == DBType.SQLLite)
            {
                // For SQLite with no explicit string, the main database is the settings file
                // itself, looked up only in the assembly folder and not in the System subfolder.
                string AppPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                _dbstring = "Data Source=" + AppPath + "\\" + _setting_file + ";Version=3;";
            }
        }
        /// <summary>
        /// init setting file and dbtype 
        /// </summary>
        /// <param name="dbString"> database conn string</param>
        /// <param name="dbType"> database type</param>
        public static void SetDBString(string dbString, DBType dbtype)
        {
            // Overwrites both cached values unconditionally, so passing an empty string makes the
            // next call resolve the string again through GetDBString.
            _dbstring = dbString;
            _dbtype = dbtype;
        }
        /// <summary>
        /// return the setting file path, first check exe folder, then check exe/system folder
        /// </summary>
        /// <returns></returns>
        private static string GetSettingFile()
        {
            // Looks first in the folder of the assembly containing this class, then in its System
            // subfolder, and returns an empty string when neither holds the file.
            string Settingfile = "";
            string AppPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Settingfile = AppPath + "\\" + _setting_file;
            FileInfo file = new FileInfo(Settingfile);
            // FileInfo.Exists is false for a missing file, and also for a path that is a
            // directory, so either case moves on to the System subfolder.
            if (!file.Exists)
            {
                Settingfile = AppPath + "\\System\\" + _setting_file;
                file = new FileInfo(Settingfile);
                if (!file.Exists) return "";
            }
            return Settingfile;
        }

        /// <summary>
        /// return the setting file conn
        /// </summary>
        /// <returns></returns>
        private static string GetSettingConn()
        {
            // An empty result means no settings file exists; callers test for this and keep
            // retrying on later calls.
            string f=GetSettingFile();
            if(string.IsNullOrEmpty(f)) return "";
            else return "Data Source=" + f + ";Version=3;";
        }

        /// <summary>
        ///  return the setting value, first check config, then check sqlite db
        /// </summary>
        /// <returns></returns>
        private static string GetDBString()
        {
            string connstr = "";
            try
            {
                // ConfigurationManager returns null for a missing key, which IsNullOrEmpty treats
                // like an empty value and sends to the setting row.
                connstr = ConfigurationManager.AppSettings["DBConn"];
                if (string.IsNullOrEmpty(connstr))
                    connstr = DataAccess.GetSetting("SYSTEM_DB", "DB_CON", 0);
            }
            catch
            {
                // If reading the configuration throws, the setting row is used instead of failing.
                connstr = DataAccess.GetSetting("SYSTEM_DB", "DB_CON", 0);
            }
            // Cached even when empty; because the resolving callers compare _dbstring with an
            // empty string, an empty result is looked up again on the next call.
            _dbstring = connstr;
            return _dbstring;
        }

        /// <summary>
        /// return the database type
        /// </summary>
        /// <returns></returns>
        private static DBType GetDBType()
        {
            DBType dbt = DBType.UnKnown;
            // Reads only the row whose Key is SYSTEM_DB and whose Code is DB_TYP, with no SeqNo
            // filter; a missing settings file or missing row yields an empty string.
            string v = DataAccess.GetSetting("SYSTEM_DB", "DB_TYP", 0);
            if (!string.IsNullOrEmpty(v))
            {
                // The stored text must be the enum's integer value; non-numeric text makes
                // int.Parse throw out of this method, and a number with no enum member is still
                // cast.
                _dbtype = (DBType)int.Parse(v);
                dbt = _dbtype;
            }
            return dbt;
        }

        /// <summary>
        /// Reports the cached type only; it stays UnKnown until InitSetting, SetDBString or a
        /// resolving call has set it.
        /// </summary>
        public static DBType ConnDBType
        {
            get 
            {
                return _dbtype;
            }
        }

        /// <summary>
        /// Get the value from the setting database with the key & code
        /// </summary>
        /// <param name="Key"></param>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static string GetSetting(string Key,string Code,int SeqNo)
        {
            // Built once and reused; if no file was found, it is looked for again on the next
            // call.
            if (string.IsNullOrEmpty(_setting_conn)) _setting_conn = GetSettingConn();
            // Returning early here keeps GetDataBySQL from falling back to GetDBString, which
            // itself calls this method, when no settings file exists.
            if (string.IsNullOrEmpty(_setting_conn)) return "";
            // SeqNo 0 adds no filter, for example (SYSTEM_DB, DB_CON, 0) gives where
            // Key='SYSTEM_DB' and Code='DB_CON'; SeqNo 2 adds and Seqno=2.
            string sql = "select * from Setting where Key='" + FormatSQLKey(Key) +  "' and Code='" + FormatSQLKey(Code) + "'"
                + (SeqNo!=0 ? " and Seqno=" + SeqNo.ToString()  :"");
            try
            {
                DataTable rs = GetDataBySQL(sql, _setting_conn, DBType.SQLLite);
                if (rs.Rows.Count > 0)
                {
                    // When several rows match, the first row the query returns supplies the value.
                    return rs.Rows[0]["Val"].ToString();
                }
                else
                {
                    return "";
                }
            }
            catch
            {
                // Any query failure is turned into an empty string, the same result as a missing
                // row, so callers cannot tell the two apart.
                return "";
            }
        }

        /// <summary>
        /// Get the value from the setting database with the key & code
        /// </summary>
        /// <param name="Key"></param>
        /// <param name="Code"></param>
        /// <returns></returns>
        public static DataTable GetSettingRows(string Key, string Code, int SeqNo)
        {
            // Without a settings file, _setting_conn stays empty and the query runs on the main
            // connection string through the SQLite provider.
            if (string.IsNullOrEmpty(_setting_conn)) _setting_conn = GetSettingConn();
            // The query filters on Key and Code only; the SeqNo argument does not take part in it.
            string sql = "select * from Setting where Key='" + FormatSQLKey(Key) + "' and Code='" + FormatSQLKey(Code) + "'";
            try
            {
                return GetDataBySQL(sql, _setting_conn, DBType.SQLLite);
            }
            catch
            {
                // A failure returns null, while a successful query with no matching rows returns
                // an empty table.
                return null;
            }
        }

        //parameter sqlcmd.commandtimeout
        public static int CommandTimeOut
        {
            set
            {
                // Only commands created after this assignment pick up the new value, because each
                // method reads the field when it builds its command.
                DataAccess._cmd_timeout = value;
            }
        }

        public static string GetSettingVal(string Key, string Code,int SeqNo=0)
        {
            try
            {
                // The dictionary is loaded on the first call and kept; if GetSetting throws, the
                // field stays null and the next call tries again.
                if (_dic_setting == null) _dic_setting = GetSetting();
                // With SeqNo 0, the key is Key_Code, matching rows stored with a null SeqNo; with
                // SeqNo 3, it is Key_Code_3. A missing key throws KeyNotFoundException.
                return _dic_setting[SeqNo==0?string.Format("{0}_{1}", Key, Code):string.Format("{0}_{1}_{2}", Key, Code,SeqNo)].Val;
            }
            catch (Exception e)
            {
                // Lookup and load failures are logged and rethrown, so callers must handle a
                // missing setting themselves.
                CyvaRex.Log.LogSrv.WriteLog(e.ToString());
                throw e;
            }
        }
        #endregion


        #endregion functions

    }

    /// <summary>
    /// exception for connection string
    /// </summary>
    public class InvalidConnectStringException : System.SystemException
    {
        /// <summary>
        /// Thrown when the connection string still resolves to an empty string after the cached
        /// value and GetDBString have been tried.
        /// </summary>
        public InvalidConnectStringException()
            : base()
        { }

    }

    /// <summary>
    /// invalid server caption or service name
    /// </summary>
    public class InvalidSettingException : System.SystemException
    {
        /// <summary>
        /// Thrown when the database type is still UnKnown after the cached value and the DB_TYP
        /// setting row have been tried.
        /// </summary>
        public InvalidSettingException()
            : base()
        { }
    }

}
