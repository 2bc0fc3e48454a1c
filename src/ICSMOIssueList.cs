/*
 * Quartz job that copies the ids and codes of material-out documents from the ERP's REST API into
 * the local ICSMOIssueList table, one plant at a time. The parameterless Execute reads the plant
 * list and each plant's last-run time, resolves the plant code to an organisation id, then pages
 * through the filtered material-out list. Each page goes to BulkInsertUsers, which clears the
 * ICSMOIssueLists staging table, bulk-copies the page into it and merges it into ICSMOIssueList,
 * keyed on YSID and Org. After the last page, the batch built with ICSHelper.Time advances the
 * plant's watermark.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

using System.Reflection;

namespace BrilaTro.FromERP.YS
{   //出库单列表
    public class ICSMOIssueList : IJob
    {
        //锁
        static object key = new object();
        #region 定义一个log4net日志类
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region 方法初始化
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {
                // The key is static, so it is shared by every instance of this class. Overlapping
                // triggers of this job in one process therefore run one at a time instead of
                // filling the same staging table together.
                lock (key)
                {
                    log.Info("开始……………………………………………………………………");
                    Execute();
                    log.Info("结束……………………………………………………………………");
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged and a completed task is returned, so Quartz does not see
                // the run as failed.
                log.Error(ex.ToString());

            }
            return System.Threading.Tasks.Task.CompletedTask;
        }
        #endregion
        /// <summary>
        /// Per plant: one filtered query, paged, merged, then the watermark advances. An exception
        /// skips that plant, keeps its watermark and is only logged.
        /// </summary>
        public void Execute()
        {
            //连接
            try
            {
                // CESCconn is used only as a name prefix inside SQL text. It qualifies the staging
                // table so that deletes sent over connStr can reach it.
                string CESCconn = ICSHelper.GetCESCConnectString();
                string connStr = ICSHelper.GetConnectString();
                // ss, and gg (class name plus plant code), are passed to both GetlastTime and the
                // final Time call. Reading and writing the watermark therefore use the same keys.
                string ss = GetType().Namespace;//获取命名空间
                // MTIME is taken once before the loop. It is the same for every plant, it comes
                // before every fetch, and it is the value placed in #TempRd for the watermark
                // batch.
                string MTIME = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                foreach (DataRow m in ICSHelper.GetERPDB(connStr).Rows)
                {
                    try
                    {
                        // The ERPDB setting is formatted with the plant code. It is used only as
                        // the second format argument of the final watermark batch.
                        string SQL = ICSHelper.GetConfigString()["ERPDB"];
                        string ORG = m["WorkPointCode"].ToString();
                        string gg = GetType().Name + ORG;
                        SQL = string.Format(SQL, ORG);
                        string token = "";
                        string getUrl = "";
                        List<string> Codes = new List<string>();
                        token = YSHepler.GetToken();
                        getUrl = YSHepler.GetSELECTURL();
                        Dictionary<string, string> Resl = new Dictionary<string, string>();
                        string FinanceOrgID = "";
                        // For plant code P01, this serialises to
                        // {"includeDisabled":true,"code":["P01"]}.
                        ORG body = new ORG();
                        body.includeDisabled = true;
                        body.code = new string[] { ORG };
                        var Jbody = JsonConvert.SerializeObject(body);
                        // If the lookup does not return code 200, the plant is skipped and its
                        // watermark stays.
                        JObject resultjson = JObject.Parse(YSHepler.HttpPost(getUrl + $"/yonbip/digitalModel/queryOrgFuncList?access_token=" + token, Jbody));
                        if (resultjson["code"].ToString() == "200")//请求访问正常
                        {
                            // Only the first org entry is used. An empty data array makes this
                            // index throw, which skips the plant.
                            FinanceOrgID = resultjson["data"][0]["orgId"].ToString();
                        }
                        else
                            throw new Exception(resultjson.ToString());
                        DYS body1 = new DYS();
                        List<DYSs> bodyss1 = new List<DYSs>();
                        // The first row's DateTime value becomes the lower bound. A value that
                        // Convert.ToDateTime cannot parse throws and skips the plant.
                        string LastTime1 = ICSHelper.GetlastTime(connStr, ss, gg, ORG, "", "#TempPO").Rows[0]["DateTime"].ToString();

                        body1.pageSize = 500;
                        body1.pageIndex = 1;
                        // The bound is strict (gt) and has second precision, so a document stamped
                        // exactly at the watermark is not returned again.
                        bodyss1.Add(new DYSs()
                        {
                            field = "createTime",

                            op = "gt",
                            value1 = Convert.ToDateTime(LastTime1).ToString("yyyy-MM-dd HH:mm:ss")
                        });
                        // The org filter takes the resolved organisation id, not the plant code.
                        bodyss1.Add(new DYSs()
                        {
                            field = "org",

                            op = "eq",
                            value1 = FinanceOrgID
                        });
                        bodyss1.Add(new DYSs()
                        {
                            field = "status",

                            op = "eq",
                            value1 = "0"
                        });
                        bodyss1.Add(new DYSs()
                        {
                            field = "materOuts.materialReqType",

                            op = "eq",
                            value1 = "1"
                        });
                        body1.simpleVOs = bodyss1;
                        var Jbody1 = JsonConvert.SerializeObject(body1);
                        JObject resultjson1 = JObject.Parse(YSHepler.HttpPost(getUrl + $"/yonbip/scm/materialout/list?access_token=" + token, Jbody1));
                        if (resultjson1["code"].ToString() == "200")//请求访问正常
                        {
                            List<InvLists> Materials = new List<InvLists>();
                            // Duplicate ids within a page collapse to their first record. The
                            // merge source then holds one row per YSID and Org, which SQL Server's
                            // MERGE needs when several source rows would match one target row.
                            // FinanceOrgID fills Org and the plant code fills OrgCode.
                            BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(resultjson1["data"]["recordList"].ToString())
                    .GroupBy(p => p.id)  // 按照 ID 分组
                    .Select(g => g.First())  // 获取每组中的第一个记录
                    .ToList(), FinanceOrgID, ORG);//批量insert 数据
                            // Staging is emptied after each page (the bulk insert also empties it
                            // before it copies).
                            string sql3 = $" delete {CESCconn}.DBO.ICSMOIssueLists ";
                            ICSHelper.ExecuteDate(connStr, sql3);
                            // endPageIndex is the last page number. For 3, the loop then requests
                            // pages 2 and 3, up to 1500 records counting page 1. A value of 0 or 1
                            // skips the loop.
                            int num1 = Convert.ToInt32(resultjson1["data"]["endPageIndex"].ToString());
                            if (num1 > 1)
                            {
                                for (int i = 2; i <= num1; i++)
                                {
                                    // Only pageIndex changes, so every page is requested with the
                                    // same filters and the same watermark bound.
                                    body1.pageIndex = i;
                                    Jbody1 = JsonConvert.SerializeObject(body1);
                                    resultjson1 = JObject.Parse(YSHepler.HttpPost(getUrl + $"/yonbip/scm/materialout/list?access_token=" + token, Jbody1));
                                    if (resultjson1["code"].ToString() == "200")//请求访问正常
                                    {
                                        List<InvLists> Materials1 = new List<InvLists>();
                                        BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(resultjson1["data"]["recordList"].ToString())
                    .GroupBy(p => p.id)  // 按照 ID 分组
                    .Select(g => g.First())  // 获取每组中的第一个记录
                    .ToList(), FinanceOrgID, ORG);//批量insert 数据
                                        sql3 = $" delete {CESCconn}.DBO.ICSMOIssueLists ";
                                        ICSHelper.ExecuteDate(connStr, sql3);
                                    }
                                    else
                                        throw new Exception(resultjson1.ToString());
                                }
                            }
                        }
                        else
                            throw new Exception(resultjson1.ToString());
                        string datetimelist, SQLSTR;
                        // The batch stores MTIME in #TempRd, empties staging, adds the SQL from
                        // ICSHelper.Time and finally drops the temp table. It runs only after
                        // every page has succeeded.
                        datetimelist = $"select '{MTIME}' MTIME into  #TempRd   delete {CESCconn}.DBO.ICSMOIssueLists ";
                        datetimelist = ICSHelper.Time(ss, gg, ORG, datetimelist, "#TempRd");
                        datetimelist += "  DROP TABLE #TempRd ";
                        // string.Format puts the plant code into {0} and the ERPDB text into {1}
                        // of the built batch, so any literal braces in it must be doubled.
                        SQLSTR = string.Format(datetimelist, ORG, SQL);
                        ICSHelper.ExecuteDate(connStr, SQLSTR);
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
            }
        }
        /// <summary>
        /// 数据批量插入至中间表
        /// </summary>
        private static void BulkInsertUsers(List<InvLists> users, string ORG, string WorkPoint)
        {
            try
            {
                // Clearing, copying and merging all share this one connection, opened from
                // GetYSString rather than connStr.
                string CESCconn = ICSHelper.GetYSString();
                // 创建数据表
                DataTable dataTable = new DataTable();
                dataTable.Columns.Add("YSID", typeof(string));    // Id 列
                dataTable.Columns.Add("Org", typeof(string)); // ORG 列
                dataTable.Columns.Add("OrgCode", typeof(string)); // OrgCode 列
                dataTable.Columns.Add("CODE", typeof(string)); // CODE 列
                // ISIN is 0 for every staged row.
                dataTable.Columns.Add("ISIN", typeof(int));
                // 填充数据到数据表
                foreach (var user in users)
                {
                    dataTable.Rows.Add(user.id, ORG, WorkPoint, user.code, 0);
                }

                // 使用 SqlConnection 对象执行操作
                using (SqlConnection connection = new SqlConnection(CESCconn))
                {
                    connection.Open();
                    // Clearing first makes the merge source exactly this page, whatever an earlier
                    // failed call left in staging.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSMOIssueLists", connection))
                        clear.ExecuteNonQuery();

                    // 执行 SqlBulkCopy
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        bulkCopy.DestinationTableName = "ICSMOIssueLists";
                        // Mappings are by name, so the column order of the destination table does
                        // not matter.
                        bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");
                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");
                        bulkCopy.WriteToServer(dataTable);
                    }
                    // Rows already present, matched by YSID and Org, only get ISIN reset to 0, and
                    // their CODE and OrgCode are left as they were. New rows are inserted with
                    // ISIN 0. Target rows missing from the page are not touched.
                    using (SqlCommand mergeCommand = new SqlCommand("\r\n                        MERGE INTO ICSMOIssueList AS Target\r\n                        USING ICSMOIssueLists AS Source\r\n                        ON Target.YSID = Source.YSID and Target.Org = Source.Org\r\n                        WHEN MATCHED THEN\r\n                        UPDATE SET Target.ISIN = 0\r\n                        WHEN NOT MATCHED BY TARGET THEN\r\n                        INSERT (YSID, Org, ISIN,OrgCode,CODE)\r\n                        VALUES (Source.YSID, Source.Org,0, Source.OrgCode,Source.CODE);", connection))
                    {
                        mergeCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                // The exception is rethrown so that the caller's per-plant catch skips the rest of
                // that plant.
                throw;
            }
        }
        #region 定义接口入参

        /// <summary>
        /// Request body of the material-out list. simpleVOs carries the filter conditions.
        /// </summary>
        public class DYS
        {
            public int pageIndex;
            public int pageSize;
            public List<DYSs> simpleVOs;
        }
        public class DYSs
        {
            public string field;
            public string op;
            public string value1;
        }
        /// <summary>
        /// Request body of the organisation lookup.
        /// </summary>
        public class ORG
        {
            public bool includeDisabled { get; set; }
            public string[] code { get; set; }
        }
        #endregion
        #region 定义返回值
        /// <summary>
        /// Only id and code are read from each record. Json.NET ignores the other fields.
        /// </summary>
        public class InvLists
        {
            public string id;
            public string code;
        }
        #endregion
    }
}
