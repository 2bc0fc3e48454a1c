/*
 * Quartz job that copies staff records from a remote open API into the ICSUserList table, one
 * plant at a time. For each plant row from ICSHelper.GetERPDB it gets a token and gateway URL from
 * YSHepler, resolves the plant code to an organisation id, then requests staff filtered by the
 * plant's last sync time, 500 per page. BulkInsertUsers loads each page into the ICSUserLists
 * staging table and merges it into ICSUserList, and staging is then emptied. The closing batch
 * records the new sync time through ICSHelper.Time only after every page succeeds, so a failed
 * plant is fetched again from its old time on the next run.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Security;
using System.Linq;

namespace BrilaTro.FromERP.YS
{
    public class ICSUserList : IJob
    {
        /// <summary>
        /// Static, so all instances of this job share one lock and two triggers of ICSUserList
        /// never run Execute at the same time; other job classes hold their own lock and can run
        /// alongside.
        /// </summary>
        private static object key = new object();

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Quartz entry point. Exceptions are logged here rather than passed back, and a completed
        /// task is returned in every case, so the scheduler never sees a failed run.
        /// </summary>
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {
                lock (key)
                {
                    log.Info("开始……………………………………………………………………");
                    // Runs synchronously while the lock is held; a second trigger blocks here
                    // until the first run ends.
                    Execute();
                    log.Info("结束……………………………………………………………………");

                }
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
            }
            return System.Threading.Tasks.Task.CompletedTask;
        }
        /// <summary>
        /// An exception for one plant is logged and skips only that plant, whose sync time then
        /// stays.
        /// </summary>
        public void Execute()
        {
            // Database name placed in front of .DBO.ICSUserLists in the staging deletes that run
            // over connstr.
            string cescconnectstring = ICSHelper.GetCESCConnectString(); ;
             var abc = GuId(); ;
            string connstr = ICSHelper.GetConnectString();
            string ICSMODEL = this.GetType().Namespace;
            // Captured once before the loop and before any request, so every plant processed in
            // this run is stamped with the same time.
            string CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            DataTable erpdb = ICSHelper.GetERPDB(connstr);
            foreach (DataRow dr in erpdb.Rows)
            {
                try
                {
                    // Template whose {0} is filled with the plant code just below; it is used only
                    // as argument {1} of the final string.Format.
                    string ERPCONNECTSTRING = ICSHelper.GetConfigString()["ERPDB"];
                    string WorkPoint = dr["WorkPointCode"].ToString();
                    // Per-plant key for the sync-time bookkeeping, e.g. plant 1001 gives
                    // ICSUserList1001, so each plant keeps its own last time.
                    string TableName = this.GetType().Name + WorkPoint;
                    ERPCONNECTSTRING = string.Format(ERPCONNECTSTRING, WorkPoint);

                    //获取AuthorizationKey
                    string URL = "";
                    String access_token = "";
                    List<String> headlist = new List<string>();
                    // A fresh token and gateway URL are fetched for every plant. GetToken returns
                    // an empty string instead of throwing when the auth service reports a code
                    // other than its success code.
                    access_token = YSHepler.GetToken();
                    URL = YSHepler.GetSELECTURL();
                    Dictionary<String, String> Headdic = new Dictionary<string, string>();


                    string ORG = "";

                    ORG org =new ORG();
                    // The lookup asks for this one plant code and includes disabled organisations,
                    // so a disabled plant still resolves to an org id.
                    org.includeDisabled= true;
                    string[] code =new string[] { WorkPoint };
                    org.code = code;
                   string body= JsonConvert.SerializeObject(org); 
                    JObject Ojson = JObject.Parse(YSHepler.HttpPost(URL + "/yonbip/digitalModel/queryOrgFuncList?access_token=" + access_token,body, "", "POST"));
                    // A code other than 200, or an empty "data" array, ends this plant without a
                    // time update.
                    if (Ojson["code"].ToString() == "200")
                    {
                        // Only the first entry is read; if more than one organisation comes back,
                        // the rest are ignored.
                        ORG = Ojson["data"][0]["orgId"].ToString();
                    }
                    else
                        throw new Exception(Ojson.ToString());
                    ICSUserList.DYS DYS =new DYS();
                    List<ICSUserList.DYSs> listDYSs =new List<DYSs>();
                    // A failure here or in parsing lastTime skips this plant.
                    string lastTime = ICSHelper.GetlastTime(connstr, ICSMODEL, TableName, WorkPoint, "", "#TempPO").Rows[0]["DateTime"].ToString();
                    // Staff list request: 500 records a page, limited to the resolved org and
                    // enable = 1. simpleVOs is left unset and goes out as null; the change filter
                    // travels in simple.pubts.
                    DYS.pageSize = 500;
                    DYS.pageIndex = 1;
                    DYS.orgVid = ORG;
                    DYS.enable = 1;
                    ICSUserList.simple DYSs = new simple();
                    // Reformats whatever GetlastTime returned into the yyyy-MM-dd HH:mm:ss form
                    // sent in the request body.
                    DYSs.pubts = Convert.ToDateTime(lastTime).ToString("yyyy-MM-dd HH:mm:ss");
                    DYS.simple = DYSs;
                    string bodys = JsonConvert.SerializeObject(DYS);
                    JObject JsonObj = JObject.Parse(YSHepler.HttpPost(URL + "/yonbip/hrcloud/staff/listmdd?access_token=" + access_token, bodys, "", "POST"));
                    if (JsonObj["code"].ToString() == "200")
                    {
                        List<InvLists> Users = new List<InvLists>();
                        // Each recordList entry is mapped onto InvLists, keeping only id, code and
                        // name.
                        Users = Newtonsoft.Json.JsonConvert.DeserializeObject<List<InvLists>>(JsonObj["data"]["recordList"].ToString());

                        // Keeps the first record for each id. The MERGE matches on YSID plus Org,
                        // and Org is the same for the whole page, so a repeated id in staging
                        // would make one target row match several source rows, which SQL Server's
                        // MERGE rejects, or would insert the same id twice.
                        Users = Users.GroupBy(p => p.id).Select(g => g.First()).ToList();

                        BulkInsertUsers(Users, ORG, WorkPoint);

                        // Staging is emptied after each page's merge, and BulkInsertUsers empties it
                        // again first, so each MERGE sees only its own page.
                        string SQLSTRING1 = " delete " + cescconnectstring + ".DBO.ICSUserLists ";
                        ICSHelper.ExecuteDate(connstr, SQLSTRING1);
                        // Last page number from the first response; e.g. 3 makes the loop request
                        // pages 2 and 3, while 1 or 0 skips it.
                        int PageSizeERP = Convert.ToInt32(JsonObj["data"]["endPageIndex"].ToString());
                        if (PageSizeERP > 1)
                        {
                            for (int i = 2; i <= PageSizeERP; i++)
                            {
                                // Only pageIndex changes, so every later page uses the same org
                                // and pubts filter as page 1.
                                DYS.pageIndex = i;
                                 bodys = JsonConvert.SerializeObject(DYS);
                                JsonObj = JObject.Parse(YSHepler.HttpPost(URL + "/yonbip/hrcloud/staff/listmdd?access_token=" + access_token, bodys, "", "POST"));
                                // A page whose code is not 200 ends this plant without a time update.
                                if (JsonObj["code"].ToString() == "200")
                                {
                                    List<InvLists> Users1 = new List<InvLists>();
                                    Users1 = Newtonsoft.Json.JsonConvert.DeserializeObject<List<InvLists>>(JsonObj["data"]["recordList"].ToString());
                                    // Deduplication is per page only; an id repeated on a later
                                    // page just matches the row merged earlier and resets its ISIN
                                    // to 0.
                                    Users1 = Users1.GroupBy(p => p.id).Select(g => g.First()).ToList();
                                    BulkInsertUsers(Users1, ORG, WorkPoint);
                                    SQLSTRING1 = " delete " + cescconnectstring + ".DBO.ICSUserLists ";
                                    ICSHelper.ExecuteDate(connstr, SQLSTRING1);
                                }
                                else
                                    throw new Exception(JsonObj.ToString());
                            }
                        }
                    }
                    else
                        throw new Exception(JsonObj.ToString());
 
                    // This runs only when every page was loaded. The temp table carries CreateTime
                    // for ICSHelper.Time.
                    string StrSql = "select '" + CreateTime + "' MTIME into  #TempUser  ";
                    // Staging is emptied once more inside the same batch that stores the time.
                    StrSql += " delete " + cescconnectstring + ".DBO.ICSUserLists ";
                    // The batch built so far is passed in and the returned text replaces it, so
                    // whatever ICSHelper.Time adds runs in the same call.
                    StrSql = ICSHelper.Time(ICSMODEL, TableName, WorkPoint, StrSql, "#TempUser");
                    StrSql += "  DROP TABLE #TempUser ";
                    // Fills {0} with the plant code and {1} with the plant's ERPDB value wherever
                    // they appear in the combined batch.
                    StrSql = string.Format(StrSql, WorkPoint, ERPCONNECTSTRING);
                    // All of it runs as one ExecuteDate call over connstr; if it throws, the
                    // plant's catch logs it and the stored time stays as it was.
                    ICSHelper.ExecuteDate(connstr, StrSql);
                }
                catch (Exception ex)
                {
                    log.Error(ex.ToString());
                }
            }
        }
        /// <summary>
        /// Returns a new random GUID as a 36-character string of hex digits and hyphens.
        /// </summary>
        public static string GuId()
        {
            return System.Guid.NewGuid().ToString();
        }
        /// <summary>
        /// Builds an 18-character number: the current local time as 14 digits (yyyyMMddHHmmss)
        /// followed by a value from 1000 to 9999, since Random.Next excludes its upper bound.
        /// </summary>
        public static string CreateNo()
        {   //生成四位随机数，保证生成编号的唯一性
            string strRandom = new Random().Next(1000, 10000).ToString();
            return DateTime.Now.ToString("yyyyMMddHHmmss") + strRandom;
        }

        /// <summary>
        /// Empties staging, loads one page into it and merges it on YSID plus Org. Errors are
        /// logged and rethrown, so the caller skips the sync time update.
        /// </summary>
        private static void BulkInsertUsers( List<ICSUserList.InvLists> users, string ORG, string WorkPoint)
        {
            try
            {
                // Staging and target tables are reached through this connection string, not
                // through the connstr that Execute uses.
                string YScconString = ICSHelper.GetYSString();

                // 创建 DataTable 并定义列
                DataTable dataTable = new DataTable();
                dataTable.Columns.Add("YSID", typeof(string));
                dataTable.Columns.Add("Org", typeof(string));
                dataTable.Columns.Add("OrgCode", typeof(string));
                dataTable.Columns.Add("CODE", typeof(string));
                dataTable.Columns.Add("NAME", typeof(string));
                // ISIN is loaded as 0 for every row, and the merge also writes 0 into matched
                // rows.
                dataTable.Columns.Add("ISIN", typeof(Int32));

                // 添加数据到 DataTable
                foreach (var user in users)
                {
                    // Every row gets the same Org and OrgCode: the resolved org id and the plant
                    // code passed in.
                    dataTable.Rows.Add(user.id, ORG, WorkPoint, user.code, user.name, 0);
                }

                // 使用 SqlBulkCopy 插入 DataTable 数据到数据库
                using (SqlConnection connection = new SqlConnection(YScconString))
                {
                    connection.Open();
                    // Cleared on this connection right before the copy, so rows left by a page
                    // that failed midway cannot take part in this merge.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSUserLists", connection))
                        clear.ExecuteNonQuery();
                    // Columns are mapped by name, so column order in ICSUserLists does not matter;
                    // a staging column not listed here gets its default.
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        // 设置目标表名
                        bulkCopy.DestinationTableName = "ICSUserLists";

                        // 设置列映射
                        bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");
                        bulkCopy.ColumnMappings.Add("NAME", "NAME");

                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");

                        // 批量插入 DataTable 数据
                        bulkCopy.WriteToServer(dataTable);
                    }
                    // Matched rows only get ISIN reset to 0 and keep their stored CODE and NAME.
                    // Unmatched staging rows are inserted. Target rows missing from this page are
                    // untouched, as there is no WHEN NOT MATCHED BY SOURCE clause.
                    string mergeSql = @"
                        MERGE INTO ICSUserList AS Target
                        USING ICSUserLists AS Source
                        ON Target.YSID = Source.YSID and Target.Org = Source.Org
                        WHEN MATCHED THEN
                        UPDATE SET Target.ISIN = 0
                        WHEN NOT MATCHED BY TARGET THEN
                        INSERT (YSID, Org, ISIN,OrgCode,CODE,NAME)
                        VALUES (Source.YSID, Source.Org,0, Source.OrgCode,Source.CODE,Source.NAME);";

                    using (SqlCommand mergeCommand = new SqlCommand(mergeSql, connection))
                    {
                        mergeCommand.ExecuteNonQuery();
                    }
                }
            }
            catch(Exception ex)
            {
                 log.Error(ex.ToString());
                 throw;

            }


        }

        /// <summary>
        /// Body for the organisation lookup, serialized as includeDisabled plus an array of codes.
        /// </summary>
        public class ORG
        {
            public bool includeDisabled{ get; set; }
            public string[] code { get; set; }
        }
        /// <summary>
        /// Uppercase hex MD5 of str: code 32 returns all 32 characters, code 16 the 16 characters
        /// starting at index 8, and any other value an empty string.
        /// </summary>
        public class Md5
        {
            public static string md5(string str, int code)
            {
                string strResult = string.Empty;
                if (code == 16)
                {
                    strResult = FormsAuthentication.HashPasswordForStoringInConfigFile(str, "MD5").Substring(8, 16);
                }
                if (code == 32)
                {
                    strResult = FormsAuthentication.HashPasswordForStoringInConfigFile(str, "MD5");
                }
                return strResult;
            }
        }
        /// <summary>
        /// DES with key and IV both set to the ASCII bytes of the first 8 hex characters of the MD5
        /// of the key string; cipher text is passed around as uppercase hex, two characters per
        /// byte.
        /// </summary>
        public class DESEncrypt
        {
            private static string DESKey = "YOUR_DES_KEY";
            /// <summary>
            /// Encrypts with the class's built-in key.
            /// </summary>
            public static string Encrypt(string Text)
            {
                return Encrypt(Text, DESKey);
            }
            public static string Encrypt(string Text, string sKey)
            {
                DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
                // Text becomes bytes through Encoding.Default, so Decrypt needs the same default
                // code page to return the same text.
                byte[] inputByteArray; inputByteArray = Encoding.Default.GetBytes(Text);
                DES.Key = ASCIIEncoding.ASCII.GetBytes(System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(sKey, "md5").Substring(0, 8)); DES.IV = ASCIIEncoding.ASCII.GetBytes(System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(sKey, "md5").Substring(0, 8));
                System.IO.MemoryStream ms = new System.IO.MemoryStream(); CryptoStream cs = new CryptoStream(ms, DES.CreateEncryptor(), CryptoStreamMode.Write);
                cs.Write(inputByteArray, 0, inputByteArray.Length); cs.FlushFinalBlock();
                StringBuilder ret = new StringBuilder();
                foreach (byte b in ms.ToArray())
                {
                    // Each byte becomes two hex digits, e.g. 0x0A becomes 0A.
                    ret.AppendFormat("{0:X2}", b);
                }
                return ret.ToString();
            }
            public static string Decrypt(string Text)
            {
                // Null or empty input returns an empty string without running DES.
                if (!string.IsNullOrEmpty(Text))
                {
                    return Decrypt(Text, DESKey);
                }
                else
                {
                    return "";
                }
            }
            public static string Decrypt(string Text, string sKey)
            {
                DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
                // Each pair of hex characters becomes one byte; with an odd length the last
                // character is dropped, and a pair that is not hex makes Convert.ToInt32 throw.
                int len; len = Text.Length / 2; byte[] inputByteArray = new byte[len]; int x, i;
                for (x = 0; x < len; x++) { i = Convert.ToInt32(Text.Substring(x * 2, 2), 16); inputByteArray[x] = (byte)i; }
                DES.Key = ASCIIEncoding.ASCII.GetBytes(System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(sKey, "md5").Substring(0, 8)); DES.IV = ASCIIEncoding.ASCII.GetBytes(System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(sKey, "md5").Substring(0, 8));
                System.IO.MemoryStream ms = new System.IO.MemoryStream(); CryptoStream cs = new CryptoStream(ms, DES.CreateDecryptor(), CryptoStreamMode.Write);
                // FlushFinalBlock strips the padding; cipher text made with another key normally
                // fails here with a CryptographicException.
                cs.Write(inputByteArray, 0, inputByteArray.Length); cs.FlushFinalBlock();
                return Encoding.Default.GetString(ms.ToArray());
            }
        }
        /// <summary>
        /// Staff list request body; Json.NET writes each public field under its own name.
        /// </summary>
        public class DYS
        {
            public int pageIndex;
            public int pageSize;
            public String orgVid;
            public int enable;
            public List<DYSs> simpleVOs;
            public simple simple;
        }
   /// <summary>
   /// Carries pubts, the timestamp the staff list request is filtered by.
   /// </summary>
   public class simple
        {
            public String pubts;
        }
        /// <summary>
        /// Field, operator and value condition with the shape of one simpleVOs entry.
        /// </summary>
        public class DYSs
        {
            public string field;
            public string op;
            public string value1;
        }
        /// <summary>
        /// One staff record from recordList; other properties in the JSON are ignored.
        /// </summary>
        public class InvLists
        {
            public String id;
            public String code;
            public String name;
        }
    }
}
