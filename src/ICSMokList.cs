/*
 * Copies approved production orders (status "5") from the cloud ERP into the local ICSMoList table
 * on a Quartz schedule, one work point at a time. For each work point it resolves the ERP orgId
 * and reads this job's configuration rows. It then pages through the production order list for the
 * audit-time window that runs from the last saved sync time to now. With no configured transaction
 * type names it sends one unfiltered query; otherwise it sends one query per type, filtered by
 * transTypeId. Each page goes through BulkInsertUsers, which stages it in ICSMoLists and merges it
 * into ICSMoList, and the window end is saved as the next start only after all pages succeed.
 */
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrilaTro.FromERP.YS
{
    public class ICSMokList : IJob
    {
        /// <summary>
        /// Static, so it is shared by every instance of the job; two firings in the same process
        /// never run the body at the same time.
        /// </summary>
        private static readonly object key = new object();
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Quartz entry point: it runs the parameterless Execute under the lock and logs any
        /// exception. It returns a completed task whether or not the run failed, so Quartz never
        /// sees an error from this job.
        /// </summary>
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {
                lock (key)
                {
                    log.Info("开始……………………………………………………………………");
                    this.Execute();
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
        /// Reads the connection strings and work point rows once. Each work point then runs in its
        /// own try block, so a failure for one is logged and the loop moves on to the next.
        /// </summary>
        public void Execute()
        {
            try
            {
                string CESC = ICSHelper.GetCESCConnectString();
                string conn = ICSHelper.GetConnectString();
                string Namespace = this.GetType().Namespace;
                // Each row must carry a WorkPointCode column; it drives the org lookup, the
                // sync-time key and the staged rows.
                DataTable erpdb = ICSHelper.GetERPDB(conn);
                foreach (DataRow row1 in erpdb.Rows)
                {
                    try
                    {
                        // The configured ERPDB value is used as a format pattern: any {0} in it is
                        // filled with the work point code, which gives the ERP database name
                        // passed to the sync-time script.
                        string WorkPointERPDB = ICSHelper.GetConfigString()["ERPDB"];
                        string WorkPointCode = row1["WorkPointCode"].ToString();
                        // Appending the work point keeps a separate sync time per work point; a
                        // code of 01 gives the key ICSMokList01.
                        string ClassName = this.GetType().Name + WorkPointCode;
                        WorkPointERPDB = string.Format(WorkPointERPDB, WorkPointCode);
                        string url = "";
                        string access_token = "";
                        // A fresh token and base URL are fetched for every work point, so a long
                        // run does not reuse one token across all of them.
                        access_token = YSHepler.GetToken();
                        url = YSHepler.GetSELECTURL();
                        // The DateTime of the first returned row is the lower bound of the audit
                        // window for every list query made for this work point.
                        string modifydateOne = ICSHelper.GetlastTime(conn, Namespace, ClassName, WorkPointCode, "", "#TempMFR").Rows[0]["DateTime"].ToString();
                        string orgId = "";
                        // The org query body carries exactly one code, the current work point, so
                        // only the first entry of the returned data is used.
                        YSHepler.ORG Oorg = new YSHepler.ORG();
                        Oorg.includeDisabled = true;
                        string[] lsto = new string[1];
                        lsto[0] = WorkPointCode;
                        Oorg.code = lsto;
                        var sendData = JsonConvert.SerializeObject(Oorg);
                        // Resolves the work point code to the ERP orgId, and includeDisabled also
                        // matches disabled organisations. If the code is not 200, the work point is
                        // skipped and its sync time stays.
                        JObject jsonorgid = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/digitalModel/queryOrgFuncList?access_token=" + access_token, sendData));
                        if (jsonorgid["code"].ToString() == "200")
                        {
                            orgId = jsonorgid["data"][0]["orgId"].ToString();
                        }
                        else
                            throw new Exception(jsonorgid.ToString());
                        // The transaction type tree call is posted with an empty body.
                        sendData = "";
                        string transtype = "";
                        // This job's configuration rows, looked up by class name. F_Define1 is
                        // compared with tree node names, and F_Define2 to F_Define4 with
                        // transaction type names.
                        DataTable _dt = ICSHelper.getYS(conn, this.GetType().Name);
                        // Unlike the other calls, a non-200 answer here does not throw; transtype
                        // simply stays empty.
                        jsonorgid = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/digitalModel/transtype/tree?access_token=" + access_token, sendData));
                        if (jsonorgid["code"].ToString() == "200")
                        {
                            foreach (var val in jsonorgid["data"])
                            {
                                // Only top-level nodes with this exact name are searched, and only
                                // their grandchildren are compared with the configured name.
                                if (val["name"].ToString() == "生产制造")
                                {
                                    foreach (var vals in val["children"])
                                    {
                                        foreach (var valss in vals["children"])
                                        {
                                            // If several nodes share the configured name, the last
                                            // match wins. With no configuration row nothing matches.
                                            if (_dt.Rows.Count > 0 && valss["name"].ToString() == _dt.Rows[0]["F_Define1"].ToString())
                                            {
                                                transtype = valss["id"].ToString();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Gathers the non-empty F_Define2 to F_Define4 values of every
                        // configuration row in row order. Duplicates are kept, so a name
                        // configured twice is queried twice.
                        List<string> lstCollection = new List<string>();
                        foreach (DataRow row in _dt.Rows)
                        {
                            if (row["F_Define2"].ToString() != "")
                            {
                                lstCollection.Add(row["F_Define2"].ToString());
                            }
                            if (row["F_Define3"].ToString() != "")
                            {
                                lstCollection.Add(row["F_Define3"].ToString());
                            }
                            if (row["F_Define4"].ToString() != "")
                            {
                                lstCollection.Add(row["F_Define4"].ToString());
                            }
                        }
                        // With no type names configured, one query covers every approved order of
                        // the org in the window.
                        if (lstCollection.Count == 0)
                        {
                            // pageSize 500 and pageIndex 1 start the paging. For example, an
                            // endPageIndex of 3 makes the loop below request pages 2 and 3 with
                            // the same body.
                            DYS body = new DYS();
                            body.pageSize = 500;
                            body.pageIndex = 1;
                            body.status = "5";
                            body.orgId = orgId;
                            simple simple = new simple();
                            // The saved time is parsed with the current culture and sent as
                            // yyyy-MM-dd HH:mm:ss. The end is taken once, so every page and the
                            // saved sync time share the same upper bound.
                            simple.open_auditTime_begin = Convert.ToDateTime(modifydateOne).ToString("yyyy-MM-dd HH:mm:ss");
                            simple.open_auditTime_end = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            body.simple = simple;
                            sendData = JsonConvert.SerializeObject(body);
                            JObject json = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/mfg/productionorder/list?access_token=" + access_token, sendData));
                            if (json["code"].ToString() == "200")
                            {
                                // Grouping by id and keeping the first record drops duplicate ids
                                // within one page. Repeats across pages are absorbed by the MERGE
                                // key in BulkInsertUsers.
                                BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(json["data"]["recordList"].ToString())
                .GroupBy(p => p.id)
                .Select(g => g.First())
                .ToList(), orgId, WorkPointCode);
                                // After each merged page the ICSMoLists table in the CESC database
                                // is emptied through the main connection.
                                string DeleteICSMoLists = " delete " + CESC + ".DBO.ICSMoLists ";
                                ICSHelper.ExecuteDate(conn, DeleteICSMoLists);
                                // endPageIndex is the last page number; if it is 1 or lower, only
                                // the first page was needed.
                                int page = Convert.ToInt32(json["data"]["endPageIndex"].ToString());
                                if (page > 1)
                                {
                                    for (int j = 2; j <= page; j++)
                                    {
                                        body.pageIndex = j;
                                        sendData = JsonConvert.SerializeObject(body);
                                        json = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/mfg/productionorder/list?access_token=" + access_token, sendData));
                                        if (json["code"].ToString() == "200")
                                        {
                                            BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(json["data"]["recordList"].ToString())
            .GroupBy(p => p.id)
            .Select(g => g.First())
            .ToList(), orgId, WorkPointCode);
                                            DeleteICSMoLists = " delete " + CESC + ".DBO.ICSMoLists ";
                                            ICSHelper.ExecuteDate(conn, DeleteICSMoLists);
                                        }
                                        else
                                            throw new Exception(json.ToString());
                                    }
                                }


                            }
                            else
                                throw new Exception(json.ToString());


                            // The script stores the window end as MTIME in #TempMO and empties the
                            // staging table. ICSHelper.Time then adds the statements that save the
                            // sync time, and string.Format fills {0} with the work point code and
                            // {1} with the ERP database name.
                            string END = "select '" + simple.open_auditTime_end + "' MTIME into  #TempMO   delete " + CESC + ".DBO.ICSMoLists ";
                            END = ICSHelper.Time(Namespace, ClassName, WorkPointCode, END, "#TempMO");
                            END += "  DROP TABLE #TempMO ";
                            END = string.Format(END, WorkPointCode, WorkPointERPDB);
                            // A non-200 list call has already thrown, so the window only moves forward
                            // after every page was staged.
                            ICSHelper.ExecuteDate(conn, END);
                        }
                        else
                        {
                            // Fixed once before the type loop, so every type is queried up to the
                            // same moment and the saved sync time matches them all.
                            string open_auditTime_end = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            foreach (var val in lstCollection)
                            {
                                // Reset for each type, so a type whose lookup finds nothing cannot
                                // reuse the previous type's id.
                                string transtypeid = "";
                                YSHepler.Date jsonDate = new YSHepler.Date();
                                // The path is the tree id found above, or empty if no node matched
                                // F_Define1.
                                jsonDate.path = transtype;
                                YSHepler.page page = new YSHepler.page();
                                page.pageSize = 500;
                                page.pageIndex = 1;
                                jsonDate.page = page;
                                sendData = JsonConvert.SerializeObject(jsonDate);
                                // Looks up the id of the named type under the tree node found above;
                                // only enabled entries (enable = "1") match. If no entry matches,
                                // the work point is skipped and its sync time stays.
                                jsonorgid = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/digitalModel/transtype/list?access_token=" + access_token, sendData));
                                if (jsonorgid["code"].ToString() == "200")
                                {
                                    foreach (var val1 in jsonorgid["data"]["recordList"])
                                    {
                                        // Both comparisons are evaluated, and with several
                                        // matching entries the last one's id is used.
                                        if (val1["name"]["zh_CN"].ToString() == val & val1["enable"].ToString() == "1")
                                        {
                                            transtypeid = val1["id"].ToString();
                                        }
                                    }
                                }
                                else
                                    throw new Exception(jsonorgid.ToString());
                                if (transtypeid == "")
                                    throw new Exception("未找到交易类型：" + val);


                                DYS body = new DYS();
                                body.pageSize = 500;
                                body.pageIndex = 1;
                                body.status = "5";
                                body.orgId = orgId;
                                simple simple = new simple();
                                simple.open_auditTime_begin = Convert.ToDateTime(modifydateOne).ToString("yyyy-MM-dd HH:mm:ss");
                                simple.open_auditTime_end = open_auditTime_end;
                                body.simple = simple;
                                // A single filter, transTypeId eq the id just found, restricts the
                                // list to this type. The rest of the body matches the unfiltered
                                // branch.
                                List<DYSs> dYSs = new List<DYSs>();
                                DYSs dys = new DYSs();
                                dys.field = "transTypeId";
                                dys.op = "eq";
                                dys.value1 = transtypeid;
                                dYSs.Add(dys);
                                body.simpleVOs = dYSs;
                                sendData = JsonConvert.SerializeObject(body);
                                JObject json = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/mfg/productionorder/list?access_token=" + access_token, sendData));
                                if (json["code"].ToString() == "200")
                                {
                                    // The same per-page de-duplication, staging and merge as in
                                    // the unfiltered branch.
                                    BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(json["data"]["recordList"].ToString())
                    .GroupBy(p => p.id)
                    .Select(g => g.First())
                    .ToList(), orgId, WorkPointCode);
                                    string DeleteICSMoLists = " delete " + CESC + ".DBO.ICSMoLists ";
                                    ICSHelper.ExecuteDate(conn, DeleteICSMoLists);
                                    // Pages 2 to endPageIndex are fetched for this type with only
                                    // pageIndex changed.
                                    int page1 = Convert.ToInt32(json["data"]["endPageIndex"].ToString());
                                    if (page1 > 1)
                                    {
                                        for (int j = 2; j <= page1; j++)
                                        {
                                            body.pageIndex = j;
                                            sendData = JsonConvert.SerializeObject(body);
                                            json = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/mfg/productionorder/list?access_token=" + access_token, sendData));
                                            if (json["code"].ToString() == "200")
                                            {
                                                BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(json["data"]["recordList"].ToString())
                .GroupBy(p => p.id)
                .Select(g => g.First())
                .ToList(), orgId, WorkPointCode);
                                                DeleteICSMoLists = " delete " + CESC + ".DBO.ICSMoLists ";
                                                ICSHelper.ExecuteDate(conn, DeleteICSMoLists);
                                            }
                                            else
                                                throw new Exception(json.ToString());
                                        }
                                    }


                                }
                                else
                                    throw new Exception(json.ToString());
                            }



                            // The sync time is saved once after all types, so if a later type fails,
                            // every type is pulled again from the same window.
                            string END = "select '" + open_auditTime_end + "' MTIME into  #TempMO   delete " + CESC + ".DBO.ICSMoLists ";
                            END = ICSHelper.Time(Namespace, ClassName, WorkPointCode, END, "#TempMO");
                            END += "  DROP TABLE #TempMO ";
                            END = string.Format(END, WorkPointCode, WorkPointERPDB);
                            ICSHelper.ExecuteDate(conn, END);
                        }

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
        /// Request body for the production order list. Newtonsoft serializes the field names as the
        /// JSON keys, so renaming a field changes the request.
        /// </summary>
        public class DYS
        {
            public int pageIndex;
            public int pageSize;
            public string status;
            public string orgId;
            public simple simple;
            public List<DYSs> simpleVOs;
        }
        /// <summary>
        /// One filter condition in simpleVOs: the field name, the operator and the compared value.
        /// </summary>
        public class DYSs
        {
            public string field;
            public string op;
            public string value1;
        }
        /// <summary>
        /// Audit-time window bounds, sent as yyyy-MM-dd HH:mm:ss strings.
        /// </summary>
        public class simple
        {
            public string open_auditTime_begin;
            public string open_auditTime_end;
        }

        /// <summary>
        /// Only these three properties are read from each order record; the other JSON properties
        /// are ignored during deserialization.
        /// </summary>
        public class InvLists
        {
            public string id;
            public string code;
            public string productionDepartmentId;
        }
        /// <summary>
        /// Bulk-copies one page of orders into ICSMoLists, then merges it into ICSMoList. Errors
        /// are logged and rethrown, so the caller does not save the sync time.
        /// </summary>
        private static void BulkInsertUsers(List<InvLists> users, string ORG, string WorkPoint)
        {
            try
            {
                // This uses the connection from GetYSString, not the one Execute uses, so the
                // unqualified ICSMoLists and ICSMoList below refer to that database.
                string connectionString = ICSHelper.GetYSString();

                // 创建一个 DataTable 来存储用户数据
                DataTable userTable = new DataTable();
                // Column names match ICSMoLists; ORG and WorkPoint are copied onto every row, and
                // ISIN starts at 0.
                userTable.Columns.Add("YSID", typeof(string));
                userTable.Columns.Add("Org", typeof(string));
                userTable.Columns.Add("OrgCode", typeof(string));
                userTable.Columns.Add("CODE", typeof(string));
                userTable.Columns.Add("DepCode", typeof(string));
                userTable.Columns.Add("ISIN", typeof(int));
                // 将用户数据添加到 DataTable 中
                foreach (InvLists user in users)
                {
                    userTable.Rows.Add(user.id, ORG, WorkPoint, user.code, user.productionDepartmentId, 0);
                }

                // 执行批量插入操作
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    // The staging table is emptied first so the MERGE sees only the current page.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSMoLists", connection))
                        clear.ExecuteNonQuery();

                    // The explicit name mappings make the copy independent of the column order in
                    // ICSMoLists.
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        bulkCopy.DestinationTableName = "ICSMoLists"; // 指定目标表名
                                                                      // 设置列映射（如果需要）
                        bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");
                        bulkCopy.ColumnMappings.Add("DepCode", "DepCode");
                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");
                        bulkCopy.WriteToServer(userTable); // 将 DataTable 批量插入目标表
                    }
                    // Keyed on YSID and Org. A known order only has ISIN reset to 0, and a new one
                    // is inserted with ISIN 0. Orders missing from the page are left unchanged.
                    // For example, a page with known A and new B sets A's ISIN to 0 and inserts B.
                    string mergeStatement = @"
                        MERGE INTO ICSMoList AS Target
                        USING ICSMoLists AS Source
                        ON Target.YSID = Source.YSID and Target.Org = Source.Org
                        WHEN MATCHED THEN
                        UPDATE SET Target.ISIN = 0
                        WHEN NOT MATCHED BY TARGET THEN
                        INSERT (YSID, Org, ISIN,OrgCode,CODE,DepCode)
                        VALUES (Source.YSID, Source.Org,0, Source.OrgCode,Source.CODE,Source.DepCode);";
                    using (SqlCommand command = new SqlCommand(mergeStatement, connection))
                    {
                        command.ExecuteNonQuery();
                    }

                }
            }
            catch (Exception ex)
            {

                log.Error(ex.ToString());
                throw;
            }
        }
    }
}
