/*
 * Quartz job that copies warehouse records from the remote open API into the ICSWarehouseList
 * table, one plant at a time. For each plant it gets a token and gateway URL from YSHepler,
 * resolves the plant code to an org id, then pages through warehouses created after the plant's
 * last sync time, 500 per request. BulkInsertUsers loads each page into the ICSWarehouseLists
 * staging table and merges it, and staging is emptied between pages. The new sync time is written
 * through ICSHelper.Time only after all pages succeed, so a failed plant starts again from its old
 * time on the next run.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Web.Security;
using System.Linq;

namespace BrilaTro.FromERP.YS
{
    public class ICSWarehouseList : IJob
    {
        /// <summary>
        /// Shared by all instances of this job, so two triggers of ICSWarehouseList never run
        /// Execute at once; the lock is separate from ICSUserList's.
        /// </summary>
        private static object key = new object();

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Exceptions are logged and a completed task is returned, so Quartz never sees this job
        /// fail.
        /// </summary>
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {
                lock (key)
                {
                    log.Info("开始……………………………………………………………………");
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
        /// Processes plants one by one. An exception in one plant is logged and skips only that
        /// plant, whose sync time then stays.
        /// </summary>
        public void Execute()
        {
            // This outer handler catches failures before the loop, such as reading connection
            // settings or the plant list; in that case no plant is processed.
            try
            {
                // Database name placed in front of .DBO.ICSWarehouseLists in the staging deletes
                // run over connstr.
                string cescconnectstring = ICSHelper.GetCESCConnectString();
                string connstr = ICSHelper.GetConnectString();
                string ICSMODEL = this.GetType().Namespace;
                // One timestamp, captured before any request, is stamped on every plant in this
                // run.
                string CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                DataTable erpdb = ICSHelper.GetERPDB(connstr);
                foreach (DataRow dr in erpdb.Rows)
                {
                    try
                    {
                        string ERPCONNECTSTRING = ICSHelper.GetConfigString()["ERPDB"];
                        string WorkPoint = dr["WorkPointCode"].ToString();
                        // Per-plant sync key, e.g. ICSWarehouseList1001 for plant 1001.
                        string TableName = this.GetType().Name + WorkPoint;
                        // Used only as argument {1} of the final string.Format.
                        ERPCONNECTSTRING = string.Format(ERPCONNECTSTRING, WorkPoint);
                        string URL = "";
                        String access_token = "";
                        List<String> headlist = new List<string>();
                        // Token and gateway URL are fetched anew for each plant.
                        access_token = YSHepler.GetToken();
                        URL = YSHepler.GetSELECTURL();
                        Dictionary<String, String> Headdic = new Dictionary<string, string>();
                        string ORG = "";
                        ORG org = new ORG();
                        // Disabled organisations are included, so a disabled plant code still
                        // resolves.
                        org.includeDisabled = true;
                        string[] code = new string[] { WorkPoint };
                        org.code = code;
                        string body = JsonConvert.SerializeObject(org);
                        JObject Ojson = JObject.Parse(YSHepler.HttpPost(URL + "/yonbip/digitalModel/queryOrgFuncList?access_token=" + access_token, body, "", "POST"));
                        // A code other than 200, or an empty "data" array, ends this plant without a
                        // time update.
                        if (Ojson["code"].ToString() == "200")
                        {
                            ORG = Ojson["data"][0]["orgId"].ToString();
                        }
                        else
                            throw new Exception(Ojson.ToString());
                        ICSWarehouseList.DYS DYS = new DYS();
                        List<ICSWarehouseList.DYSs> listDYSs = new List<DYSs>();
                        // Rows[0] throws if GetlastTime returns no row, and the plant's catch
                        // turns that into a skipped plant.
                        string lastTime = ICSHelper.GetlastTime(connstr, ICSMODEL, TableName, WorkPoint, "", "#TempPO").Rows[0]["DateTime"].ToString();
                        DYS.pageSize = 500;
                        DYS.pageIndex = 1;
                        DYS.org = ORG;
                        // Warehouse list filter: only the resolved org, iUsed set to enable, plus
                        // the single condition built below.
                        DYS.iUsed = "enable";
                        ICSWarehouseList.DYSs DYSs = new DYSs();
                        // Condition createTime gt lastTime selects warehouses created after the
                        // last successful sync; a change to an older warehouse does not match it.
                        DYSs.field = "createTime";
                        DYSs.op = "gt";
                        DYSs.value1 = Convert.ToDateTime(lastTime).ToString("yyyy-MM-dd HH:mm:ss");
                        listDYSs.Add(DYSs);
                        DYS.simpleVOs = listDYSs;
                        string bodys = JsonConvert.SerializeObject(DYS);
                        JObject JsonObj = JObject.Parse(YSHepler.HttpPost(URL + "/yonbip/digitalModel/warehouse/list?access_token=" + access_token, bodys, "", "POST"));
                        if (JsonObj["code"].ToString() == "200")
                        {
                            List<InvLists> Users = new List<InvLists>();
                            // Only id and code are mapped from each recordList entry.
                            Users = Newtonsoft.Json.JsonConvert.DeserializeObject<List<InvLists>>(JsonObj["data"]["recordList"].ToString());
                            // The first record per id is kept, so the MERGE, keyed on YSID plus a
                            // single Org, never gets two source rows for one key.
                            Users = Users.GroupBy(p => p.id).Select(g => g.First()).ToList();
                            BulkInsertUsers(Users, ORG, WorkPoint);
                            // Staging is cleared after each page's merge, and BulkInsertUsers clears it
                            // again first, so the next merge sees only the next page's rows.
                            string SQLSTRING1 = " delete "+ cescconnectstring + ".DBO.ICSWarehouseLists ";
                            ICSHelper.ExecuteDate(connstr, SQLSTRING1);
                            // endPageIndex from the first response drives the loop, e.g. 4
                            // requests pages 2, 3 and 4.
                            int PageSizeERP = Convert.ToInt32(JsonObj["data"]["endPageIndex"].ToString());
                            if (PageSizeERP > 1)
                            {
                                for (int i = 2; i <= PageSizeERP; i++)
                                {
                                    // The same DYS object is reused, so every page keeps the org
                                    // and createTime filter.
                                    DYS.pageIndex = i;
                                    bodys = JsonConvert.SerializeObject(DYS);
                                    JsonObj = JObject.Parse(YSHepler.HttpPost(URL + "/yonbip/digitalModel/warehouse/list?access_token=" + access_token, bodys, "", "POST"));

                                    // A page that does not return 200 ends this plant without a time
                                    // update.
                                    if (JsonObj["code"].ToString() == "200")
                                    {
                                        List<InvLists> Users1 = new List<InvLists>();
                                        Users1 = Newtonsoft.Json.JsonConvert.DeserializeObject<List<InvLists>>(JsonObj["data"]["recordList"].ToString());
                                        Users1 = Users1.GroupBy(p => p.id).Select(g => g.First()).ToList();
                                        BulkInsertUsers(Users1, ORG, WorkPoint);
                                        SQLSTRING1 = " delete " + cescconnectstring + ".DBO.ICSWarehouseLists ";
                                        ICSHelper.ExecuteDate(connstr, SQLSTRING1);
                                    }
                                    else
                                        throw new Exception(JsonObj.ToString());
                                }
                            }
                        }
                        else
                            throw new Exception(JsonObj.ToString());

                        // This block runs only when every page was loaded. The temp table carries
                        // CreateTime for ICSHelper.Time to use.
                        string StrSql = "select '" + CreateTime + "' MTIME into  #TempWarehouse  ";
                        // Staging is emptied again inside the same batch that records the time.
                        StrSql += " delete " + cescconnectstring + ".DBO.ICSWarehouseLists ";
                        // The batch built so far is passed in and the returned text replaces it.
                        StrSql = ICSHelper.Time(ICSMODEL, TableName, WorkPoint, StrSql, "#TempWarehouse");
                        StrSql += "  DROP TABLE #TempWarehouse ";
                        // {0} becomes the plant code and {1} the plant's ERPDB value wherever they
                        // occur in the batch.
                        StrSql = string.Format(StrSql, WorkPoint, ERPCONNECTSTRING);
                        // If this fails, the plant's catch logs it and the stored time is left as
                        // it was.
                        ICSHelper.ExecuteDate(connstr, StrSql);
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
        /// Empties staging, bulk-loads one page into it and merges it into the target table. Errors
        /// are logged and rethrown, so the caller skips the sync time update.
        /// </summary>
        private static void BulkInsertUsers(List<ICSWarehouseList.InvLists> users, string ORG, string WorkPoint)
        {
            try
            {
                // Staging and target live behind the YS connection string, separate from connstr.
                string YScconString = ICSHelper.GetYSString();

                // 创建 DataTable 并定义列
                DataTable dataTable = new DataTable();
                dataTable.Columns.Add("YSID", typeof(string));
                dataTable.Columns.Add("Org", typeof(string));
                dataTable.Columns.Add("OrgCode", typeof(string));
                dataTable.Columns.Add("CODE", typeof(string));
                // There is no NAME column; warehouse rows carry only id, org, plant code, code and
                // ISIN.
                dataTable.Columns.Add("ISIN", typeof(Int32));

                // 添加数据到 DataTable
                foreach (var user in users)
                {
                    // ISIN is loaded as 0, and the merge also sets matched rows to 0.
                    dataTable.Rows.Add(user.id, ORG, WorkPoint, user.code, 0);
                }

                // 使用 SqlBulkCopy 插入 DataTable 数据到数据库
                using (SqlConnection connection = new SqlConnection(YScconString))
                {
                    connection.Open();
                    // Cleared on this connection just before the copy, so rows left by a page that
                    // failed midway cannot enter this merge.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSWarehouseLists", connection))
                        clear.ExecuteNonQuery();
                    // Columns are mapped by name, not by position.
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        // 设置目标表名
                        bulkCopy.DestinationTableName = "ICSWarehouseLists";

                        // 设置列映射
                        bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");

                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");

                        // 批量插入 DataTable 数据
                        bulkCopy.WriteToServer(dataTable);
                    }
                    // Match on YSID plus Org: existing rows only get ISIN = 0 and keep their
                    // stored CODE, new rows are inserted, and target rows missing from the page
                    // are not touched.
                    string mergeSql = @"
                        MERGE INTO ICSWarehouseList AS Target
                        USING ICSWarehouseLists AS Source
                        ON Target.YSID = Source.YSID and Target.Org = Source.Org
                        WHEN MATCHED THEN
                        UPDATE SET Target.ISIN = 0
                        WHEN NOT MATCHED BY TARGET THEN
                        INSERT (YSID, Org, ISIN,OrgCode,CODE)
                        VALUES (Source.YSID, Source.Org,0, Source.OrgCode,Source.CODE);";

                    using (SqlCommand mergeCommand = new SqlCommand(mergeSql, connection))
                    {
                        mergeCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                throw;

            }


        }

        /// <summary>
        /// Request body for the organisation lookup by plant code.
        /// </summary>
        public class ORG
        {
            public bool includeDisabled { get; set; }
            public string[] code { get; set; }
        }
        /// <summary>
        /// Warehouse list request body; Json.NET writes each public field under its own name.
        /// </summary>
        public class DYS
        {
            public int pageIndex;
            public int pageSize;
            public string iUsed;
            public string org;
            public List<DYSs> simpleVOs;
        }
        /// <summary>
        /// One simpleVOs condition: field name, operator and value.
        /// </summary>
        public class DYSs
        {
            public string field;
            public string op;
            public string value1;
        }
        /// <summary>
        /// Warehouse record as read from recordList; extra JSON properties are dropped.
        /// </summary>
        public class InvLists
        {
            public String id;
            public String code;
        }

    }
}
