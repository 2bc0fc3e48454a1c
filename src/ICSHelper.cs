/*
 * Gives the sync jobs their configuration and database access. Connection strings and appSettings
 * come from a .config file beside the assembly through GetConfig. SQL runs through ExecuteTable
 * for queries and ExecuteDate for transactional batches, which the lookup methods here and the
 * jobs call. Time and GetlastTime work on one ICSERPTime row per Namespace, Class and WorkPoint:
 * GetlastTime seeds and reads it before a run, and Time wraps a job's batch so the stored time
 * moves forward afterwards. InsertSQL and UpdateSQL build partial statements that a caller must
 * finish, and GetPYString maps characters outside printable ASCII through a threshold table to one
 * letter or "*".
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace BrilaTro.FromERP.YS
{
    public class ICSHelper
    {
        /// <summary>
        /// One logger shared by every static helper here; most helpers log an error before
        /// rethrowing it, so a failure can show up once here and again in the caller's log.
        /// </summary>
        static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Returns the SysConnectionString entry; ICSInventoryList uses this connection for the
        /// work point list, the sync time row and its cleanup batches.
        /// </summary>
        public static string GetConnectString()
        {
            try
            {
                return GetConfigString("SysConnectionString");
            }
            catch (Exception)
            {

                throw;
            }
        }
        /// <summary>
        /// Returns the SysYSString entry, the database that BulkInsertUsers opens for its staging
        /// table and MERGE.
        /// </summary>
        public static string GetYSString()
        {
            try
            {
                return GetConfigString("SysYSString");
            }
            catch (Exception)
            {

                throw;
            }
        }
        /// <summary>
        /// Returns ItemCode and Define1 to Define4 of enabled detail rows under the enabled YSJY
        /// item whose ItemCode starts with lm, read over conStr.
        /// </summary>
        public static DataTable getYS(string conStr,string lm)
        {
            try
            {
                // Doubling single quotes keeps lm inside the SQL literal, so O'K becomes O''K. A
                // null lm becomes empty, the pattern is then '%', and every enabled YSJY entry
                // matches. A % or _ inside lm still works as a LIKE wildcard.
                string safeLm = (lm ?? "").Replace("'", "''");
                string sql = @"SELECT a.F_ItemCode,a.F_Define1,a.F_Define2,a.F_Define3,a.F_Define4 FROM Sys_SRM_ItemsDetail a 
                    LEFT JOIN Sys_SRM_Items b ON a.F_ItemId = b.F_Id
                    WHERE B.F_EnCode = 'YSJY'  and B.F_EnabledMark='1' and A.F_EnabledMark='1' AND A.F_ItemCode like '" + safeLm + "%'";
                return ExecuteTable(conStr, sql);
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                throw;
            }
        }
        /// <summary>
        /// Returns the SysPlmConnectionString entry; the catch only rethrows, so a missing entry
        /// fails the caller.
        /// </summary>
        public static string GetPLMConnectString()
        {
            try
            {
                return GetConfigString("SysPlmConnectionString");
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Returns the SysErpConnectionString entry, read the same way as the other connection
        /// names.
        /// </summary>
        public static string GetERPConnectString()
        {
            try
            {
                return GetConfigString("SysErpConnectionString");
            }
            catch (Exception)
            {

                throw;
            }
        }
        /// <summary>
        /// Returns the entry named CESC; ICSInventoryList uses its value as the database part of a
        /// three-part table name rather than as a connection.
        /// </summary>
        public static string GetCESCConnectString()
        {

            try
            {
                return GetConfigString("CESC");
            }
            catch (Exception)
            {

                throw;
            }
        }



        /// <summary>
        /// Looks up a named entry in connectionStrings. A missing name gives a null entry, so
        /// reading ConnectionString then throws NullReferenceException.
        /// </summary>
        public static string GetConfigString(string name)
        {
            try
            {
                return GetConfig().ConnectionStrings.ConnectionStrings[name].ConnectionString.ToString();
            }
            catch (Exception)
            {
                throw;
            }


        }
        /// <summary>
        /// Copies every appSettings key and value into a new dictionary. The file is opened again
        /// on each call, so callers inside a loop reread it every time.
        /// </summary>
        public static Dictionary<string, string> GetConfigString()
        {

            try
            {
                Dictionary<string, string> dic = new Dictionary<string, string>();
                // AllKeys holds each key once, so the Add below cannot hit a duplicate key.
                KeyValueConfigurationCollection source = GetConfig().AppSettings.Settings;
                foreach (string key in
                source.AllKeys)
                {
                    var t = source[key].Value.ToString();
                    dic.Add(key.ToString(), t);

                }
                return dic;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Opens the config file as an exe configuration, so connectionStrings and appSettings come
        /// from that file and not from the host process's own config.
        /// </summary>
        public static Configuration GetConfig()
        {
            // The calling assembly is the one that invoked GetConfig. For the lookups in this
            // class that is this class's own assembly, so its file must sit next to it.
            Assembly callingAssembly = Assembly.GetCallingAssembly();
            // The assembly path with .config appended: for C:\jobs\X.dll the file read is
            // C:\jobs\X.dll.config.
            string p1 = string.Format("{0}.config", callingAssembly.Location);
            if (!File.Exists(p1))
                throw new FileNotFoundException(p1 + "路径下的文件未找到！");
            try
            {
                return ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap()
                {
                    ExeConfigFilename = p1
                }, ConfigurationUserLevel.None);
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Writes two memory figures at Warn level, each prefixed with name: the process's Private
        /// Bytes counter and the managed heap size.
        /// </summary>
        public static void Log(string name)
        {
            string processName = Process.GetCurrentProcess().ProcessName;
            // The counter is looked up by process name, so if several processes share that name
            // the counter may belong to another instance.
            using (PerformanceCounter performanceCounter = new PerformanceCounter("Process", "Private Bytes", processName))
                log.Warn(name + "-当前程序内存占用：" + performanceCounter.NextValue().ToString());
            // Passing true forces a full collection first, so the figure is the heap after a
            // collection and the call can pause the process.
            long totalMemory = GC.GetTotalMemory(true);
            log.Warn(name + "-内存占用：" + totalMemory.ToString());
        }




        /// <summary>
        /// Wraps sql in a batch that keeps the ICSERPTime row for one Namespace/Class/WorkPoint
        /// current. sql must fill TempTableName with an MTIME column. With no rows, the stored time
        /// stays as it was.
        /// </summary>
        public static string Time(string Namespace, string Class, string WorkPoint, string sql, string TempTableName)
        {
            try
            {
                // The five arguments are spliced in as text. On first use the row is seeded with
                // 2000-01-01, but GetlastTime seeds 2020-01-01, so whichever runs first sets the
                // start. Styles 23 and 24 store the date as yyyy-mm-dd and the time as hh:mi:ss.
                // MAX over an empty temp table is NULL, and the IS NOT NULL condition then blocks
                // the update.
                string sqlTime = string.Format(
                                             @"DECLARE @LastTime datetime='2000-01-01'
                                            --同步时间表不存在插入记录
                                            IF NOT EXISTS(SELECT ID FROM ICSERPTime WHERE Namespace='{0}' AND Class='{1}' AND WorkPoint='{2}')
	                                            BEGIN
		                                            INSERT INTO ICSERPTime (Namespace,Class,date,time,mtime,workpoint,datetime) VALUES('{0}','{1}',CONVERT(VARCHAR(10),@LastTime,23),CONVERT(VARCHAR(10),@LastTime,24),GETDATE(),'{2}',@LastTime)
	                                            END
                                            --取出最后同步日期
                                            SELECT @LastTime=DateTime FROM ICSERPTime WHERE Namespace='{0}' AND Class='{1}' AND WorkPoint='{2}' 
                                            --根据时间过滤所需数据放入临时表，必须要有MTIME字段
                                            {3}
                                            --从临时表取出最后修改日期
                                            SELECT @LastTime=MAX(MTIME) FROM {4} --where mtime<CONVERT(CHAR(23),DATEADD(m,1,DATEADD(dd,-DAY(GETDATE())+1,GETDATE())),111)
                                            --更新时间表同步日期
                                            UPDATE ICSERPTime SET Date=CONVERT(VARCHAR(10),@LastTime,23),Time=CONVERT(VARCHAR(10),@LastTime,24),DateTime=@LastTime,MTIME=GETDATE()  WHERE Namespace='{0}' AND Class='{1}' AND WorkPoint='{2}' AND @LastTime IS NOT NULL
                                            ", Namespace, Class, WorkPoint, sql, TempTableName);
                return sqlTime;
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                throw;
            }

        }
        /// <summary>
        /// 新增SQL
        /// </summary>
        /// <param name="TableName"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public static string InsertSQL(string TableName, Dictionary<string, string> values)
        {
            try
            {
                // Values are added as raw SQL expressions, not quoted literals, so a string value
                // must carry its own quotes. {"A":"s.A","B":"'x'"} gives INSERT INTO  T (A,B)
                // SELECT s.A,'x' FROM .
                string columns = string.Empty; string valuess = string.Empty;
                foreach (var item in values)
                {
                    columns += item.Key + ",";
                    valuess += item.Value + ",";
                }
                if (!string.IsNullOrWhiteSpace(valuess))
                    return string.Format("INSERT INTO  {0} ({1}) SELECT {2} FROM ", TableName, columns.TrimEnd(','), valuess.TrimEnd(',')); ;
                // Reached only when the values text is empty or whitespace, which happens just for
                // an empty dictionary; an empty string is returned.
                return valuess;
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                throw;
            }

        }
        /// <summary>
        /// 修改SQL
        /// </summary>
        /// <param name="TableName"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public static string UpdateSQL(string TableName, Dictionary<string, string> values)
        {
            try
            {
                string svalues = string.Empty;
                foreach (var item in values)
                {

                    // Each pair becomes Key=Value with Value taken as an SQL expression:
                    // {"A":"s.A","B":"1"} gives UPDATE T SET A=s.A,B=1 FROM , with the source
                    // still to be appended.
                    svalues += item.Key + "=" + item.Value + ",";
                }
                if (!string.IsNullOrWhiteSpace(svalues))
                    return string.Format("UPDATE {0} SET {1} FROM ", TableName, svalues.TrimEnd(',')); ;
                // An empty dictionary gives an empty string, not a statement.
                return "";

            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                throw;
            }


        }
        /// <summary>
        /// 批量执行SQL  用 ； 线拼接字符串
        /// </summary>
        /// <param name="conStr"></param>
        /// <param name="sql"></param>
        public static void ExecuteDate(string conStr, string sql)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(conStr))
                {
                    conn.Open();
                    try
                    {
                        // The whole batch runs in one transaction, so a batch of several
                        // statements is committed together or rolled back together.
                        using (SqlTransaction sqlTransaction = conn.BeginTransaction())
                        {
                            using (SqlCommand command = new SqlCommand())
                            {
                                command.Connection = conn;
                                command.Transaction = sqlTransaction;
                                // Timeout in seconds; a longer batch fails, lands in the rollback
                                // below and is rethrown.
                                command.CommandTimeout = 100;

                                command.CommandText = sql;

                                try
                                {
                                    // A failing batch is rolled back, logged with its SQL and
                                    // rethrown, so the caller sees the failure.
                                    command.ExecuteNonQuery();
                                    sqlTransaction.Commit();
                                }
                                catch (Exception e)
                                {
                                    // Attempt to roll back the transaction. 
                                    sqlTransaction.Rollback();
                                    log.Error(e.ToString() + System.Environment.NewLine + "异常SQL：" + System.Environment.NewLine + sql);
                                    throw;
                                }
                            }


                        }
                    }
                    catch (Exception ex)
                    {
                        // The inner handler has already logged this failure with its SQL; this
                        // handler and the outer one log it again before rethrowing.
                        log.Error(ex.ToString());
                        throw ex;
                    }
                    finally
                    {
                        //关闭数据库
                        if (conn.State == ConnectionState.Open)
                        {
                            conn.Close();
                        }
                        conn.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// 中文转拼音方法
        /// </summary>
        /// <param name="str">需转拼音的中文</param>
        /// <returns></returns>
        public static string GetPYString(string str)
        {
            // Built by string concatenation, one piece per character; a null str throws when the
            // loop starts.
            string tempStr = "";
            foreach (char c in str)
            {
                // Codes 33 to 126 are printable ASCII and are copied unchanged. A space (32) and
                // every other character go to GetPYChar, so a space turns into "*".
                if ((int)c >= 33 && (int)c <= 126)
                {//字母和符号原样保留
                    tempStr += c.ToString();
                }
                else
                {//累加拼音声母
                    tempStr += GetPYChar(c.ToString());
                }
            }
            return tempStr;
        }

        /// <summary>
        /// 取单个字符的拼音声母
        /// </summary>
        /// <param name="c">要转换的单个汉字</param>
        /// <returns>拼音声母</returns>
        public static string GetPYChar(string c)
        {

            // This array is replaced at once by the encoder's result; only that result's length
            // and first two bytes matter below.
            byte[] array = new byte[2];

            array = System.Text.Encoding.Default.GetBytes(c);
            // A character that encodes to a single byte under Encoding.Default has no two-byte
            // code and maps to "*".
            if (array.Length < 2) return "*";

            // The first two bytes form a big-endian value: bytes 0xB0 and 0xC6 give 0xB0C6. That
            // value is not below 0xB0C5 but is below 0xB2C1, so the chain returns "b".
            int i = array[0] * 256 + array[1];

            // The thresholds rise, and each check runs only when every earlier one failed, so a
            // letter covers the range from the previous threshold up to its own.
            if (i < 0xB0A1) return "*";

            if (i < 0xB0C5) return "a";

            if (i < 0xB2C1) return "b";

            if (i < 0xB4EE) return "c";

            if (i < 0xB6EA) return "d";

            if (i < 0xB7A2) return "e";

            if (i < 0xB8C1) return "f";

            if (i < 0xB9FE) return "g";

            if (i < 0xBBF7) return "h";

            if (i < 0xBFA6) return "j";

            if (i < 0xC0AC) return "k";

            if (i < 0xC2E8) return "l";

            if (i < 0xC4C3) return "m";

            if (i < 0xC5B6) return "n";

            if (i < 0xC5BE) return "o";

            if (i < 0xC6DA) return "p";

            if (i < 0xC8BB) return "q";

            if (i < 0xC8F6) return "r";

            if (i < 0xCBFA) return "s";

            if (i < 0xCDDA) return "t";

            if (i < 0xCEF4) return "w";

            if (i < 0xD1B9) return "x";

            if (i < 0xD4D1) return "y";

            if (i < 0xD7FA) return "z";

            // Values from 0xD7FA up also map to "*", as do values below 0xB0A1.
            return "*";

        }


        public static DataTable ExecuteTable(string connection, string cmdText)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connection))
                {
                    conn.Open();
                    try
                    {
                        using (SqlCommand command = new SqlCommand())
                        {

                            command.CommandText = cmdText;


                            DataSet ds = new DataSet();

                            // The adapter opens no connection of its own because it gets the
                            // already open one; the command runs with no transaction and the
                            // default timeout.
                            SqlDataAdapter da = new SqlDataAdapter(command);
                            da.SelectCommand.Connection = conn;
                            da.Fill(ds);
                            // Only the first result set is returned. A batch that returns no
                            // result set makes Tables[0] throw, and any later result sets are
                            // dropped.
                            return ds.Tables[0];
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.ToString());
                        throw ex;
                    }
                    finally
                    {
                        //关闭数据库
                        if (conn.State == ConnectionState.Open)
                        {
                            conn.Close();
                        }
                        conn.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                throw ex;
            }

        }
        public static DataTable GetlastTime(string conStr, string Namespace, string Class, string WorkPoint, string sql, string TempTableName)
        {
            try
            {
                // Seeds the row with 2020-01-01 if none exists, then selects its DateTime; the IF
                // and INSERT return no result set, so that SELECT is the first table. The stored
                // time is only read here, never moved.
                string sqlTime = @"DECLARE @LastTime datetime='2020-01-01'
                                            --同步时间表不存在插入记录
                                            IF NOT EXISTS(SELECT ID FROM ICSERPTime WHERE Namespace='{0}' AND Class='{1}' AND WorkPoint='{2}')
	                                            BEGIN
		                                            INSERT INTO ICSERPTime (Namespace,Class,date,time,mtime,workpoint,datetime) VALUES('{0}','{1}',CONVERT(VARCHAR(10),@LastTime,23),CONVERT(VARCHAR(10),@LastTime,24),GETDATE(),'{2}',@LastTime)
	                                            END
                                            --取出最后同步日期
                                            SELECT DateTime FROM ICSERPTime WHERE Namespace='{0}' AND Class='{1}' AND WorkPoint='{2}' 
                                             ";
                sqlTime = string.Format(sqlTime, Namespace, Class, WorkPoint, sql, TempTableName);
                return ExecuteTable(conStr, sqlTime);
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                throw;
            }

        }
        public static DataTable GetERPDB(string conStr)
        {
            try
            {
                // Returns every Sys_WorkPoint row with no filter; ICSInventoryList reads the
                // WorkPointCode column of each row.
                string sqltest = @"SELECT *  FROM [dbo].[Sys_WorkPoint]";
                return ExecuteTable(conStr, sqltest);
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                throw;
            }
        }
        //单据是否采购员发放确认
        public static DataTable GetSRMPO(string conStr)
        {
            try
            {

                // Detail rows of the item coded PORelease, enabled at the detail level only; the
                // WHERE test on b drops detail rows that have no parent item.
                string sqltest = @"SELECT a.F_ItemName,a.F_Define1 FROM Sys_SRM_ItemsDetail a 
                        LEFT JOIN Sys_SRM_Items b ON a.F_ItemId = b.F_Id
                        WHERE b.F_EnCode = 'PORelease'  and a.F_EnabledMark='1'";
                return ExecuteTable(conStr, sqltest);
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                throw;
            }
        }
        //单据是否采购员发放确认  供应商退货单
        public static DataTable GetSRMPOs(string conStr)
        {
            try
            {

                // Same query as GetSRMPO but for the item coded Signback_vendor.
                string sqltest = @"SELECT a.F_ItemName,a.F_Define1 FROM Sys_SRM_ItemsDetail a 
                        LEFT JOIN Sys_SRM_Items b ON a.F_ItemId = b.F_Id
                        WHERE b.F_EnCode = 'Signback_vendor'  and a.F_EnabledMark='1'";
                return ExecuteTable(conStr, sqltest);
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                throw;
            }
        }


        //是否采购上传发放
        public static DataTable getIsRelease(string conStr)
        {
            try
            {
                // This one filters on the detail row's own ItemCode, so the join to Sys_SRM_Items
                // adds no condition and the item's code can be anything.
                string sqltest = @"SELECT a.F_ItemName,a.F_Define1 FROM Sys_SRM_ItemsDetail a 
                        LEFT JOIN Sys_SRM_Items b ON a.F_ItemId = b.F_Id
                        WHERE a.F_ItemCode = 'IsRelease'  and a.F_EnabledMark='1'";
                return ExecuteTable(conStr, sqltest);
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                throw;
            }
        }
        //是否采购签收领取供退
        public static DataTable getIsSign(string conStr)
        {
            try
            {
                // Same shape as getIsRelease, matching detail rows coded IsSign-back.
                string sqltest = @"SELECT a.F_ItemName,a.F_Define1 FROM Sys_SRM_ItemsDetail a 
                        LEFT JOIN Sys_SRM_Items b ON a.F_ItemId = b.F_Id
                        WHERE a.F_ItemCode = 'IsSign-back'  and a.F_EnabledMark='1'";
                return ExecuteTable(conStr, sqltest);
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                throw;
            }
        }
    }
}
