/*
 * Pulls finished-report records page by page from an HTTP API for each plant and merges their id
 * and code into a SQL Server table, leaving matched and new rows with ISIN 0. The Quartz entry
 * point runs the work under a static lock and calls the parameterless Execute. That method walks
 * the plant rows, resolves each plant's org id and any configured transaction type ids, then
 * queries the window from the stored last sync time to now. Each page goes through
 * BulkInsertUsers, which stages it in ICSManufactureReceiveLists and merges it. Once every page
 * for a plant succeeds, the window end is written back as that plant's next start time.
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
{
    /// <summary>
    /// Quartz job with no instance state; all per-run data lives in locals of Execute, so a fresh
    /// instance per trigger works the same.
    /// </summary>
    public class ICSManufactureReceiveList : IJob
    {
        /// <summary>
        /// Static, so it is shared by every instance of this job in the process; overlapping
        /// triggers wait for the running sync instead of working on the shared staging table at the
        /// same time.
        /// </summary>
        private static readonly object key = new object();
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Quartz entry point. It logs start and end markers around the real work and always
        /// returns a completed task, so the scheduler never sees a failure.
        /// </summary>
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {
                // Holds the lock for the whole synchronous run, including every HTTP call and
                // database write, so a second trigger blocks until this one finishes.
                lock (key)
                {
                    log.Info("开始……………………………………………………………………");


                    Execute();

                    log.Info("结束……………………………………………………………………");
                }
            }
            catch (Exception err)
            {
                log.Error(err.ToString());
            }
            // The work is synchronous, so the task is already complete when returned.
            return System.Threading.Tasks.Task.CompletedTask;
        }


        /// <summary>
        /// Processes plants one by one in the order GetERPDB returns them; each plant makes its own
        /// org, type and list requests with a freshly fetched token.
        /// </summary>
        public void Execute()
        {
            // An exception in a plant skips only that plant, and its sync time is not advanced.
            try
            {
                // This value is spliced into SQL text as a database-name qualifier in front of
                // .DBO, not opened as a connection.
                string JKconnectionString = ICSHelper.GetCESCConnectString();
                string connectionString = ICSHelper.GetConnectString();
                // The namespace and the class name plus plant code (TimeDbl) together key the
                // stored sync time. For example, plant code 1001 gives TimeDbl
                // "ICSManufactureReceiveList1001".
                string TimeDblX = this.GetType().Namespace;
                var dt = ICSHelper.GetERPDB(connectionString);
                foreach (DataRow row in dt.Rows)
                {
                    try
                    {
                        // The ERPDB setting is a format template. Its {0} is filled with the plant
                        // code, and the result is passed as the {1} argument when the sync-time
                        // SQL is formatted.
                        string value = ICSHelper.GetConfigString()["ERPDB"];
                        string WorkPoint = row["WorkPointCode"].ToString();
                        string TimeDbl = this.GetType().Name + WorkPoint;
                        value = string.Format(value, WorkPoint);
                        string uri = "";

                        string access_token = "";
                        List<string> title;





                        // A token is fetched for each plant. It is appended as a query parameter
                        // to every request for that plant.
                        access_token = YSHepler.GetToken();  //获取access_token

                        uri = YSHepler.GetSELECTURL();
                        // Reads the last sync time stored for this job and plant. Rows[0] throws if no
                        // row comes back, and the catch below then skips this plant.
                        string TimeDate = ICSHelper.GetlastTime(connectionString, TimeDblX, TimeDbl, WorkPoint, "", "#TempMFR").Rows[0]["DateTime"].ToString();



                        string orgId = "";

                        YSHepler.ORG orgrequest = new YSHepler.ORG()
                        {
                            includeDisabled = true,
                            code = new string[] { WorkPoint }
                        };
                        string orgContent = Newtonsoft.Json.JsonConvert.SerializeObject(orgrequest);
                        // The lookup asks by plant code with disabled orgs included. Only the
                        // first returned org's id is used, and an empty data array throws on [0].
                        JObject org = JObject.Parse(YSHepler.HttpPost(uri + "/yonbip/digitalModel/queryOrgFuncList?access_token=" + access_token, orgContent, "", "POST"));
                        if (org["code"].ToString() == "200")
                        {
                            // When the lookup fails, the plant is skipped and its sync time stays.
                            orgId = org["data"][0]["orgId"].ToString();
                        }
                        else
                            throw new Exception(org.ToString());





                        orgContent = "";
                        string vt = "";
                        // Configuration rows for this job, looked up by class name. Their
                        // F_Define1 selects the transaction-type category, and F_Define2 to
                        // F_Define4 list type names.
                        var dtYS = ICSHelper.getYS(connectionString, this.GetType().Name);
                        // Requests the whole transaction-type tree with an empty body; a non-200
                        // reply is not an error here and simply leaves vt empty.
                        JObject b = JObject.Parse(YSHepler.HttpPost(uri + "/yonbip/digitalModel/transtype/tree?access_token=" + access_token, orgContent, "", "POST"));
                        if (b["code"].ToString() == "200")
                        {

                            foreach (JToken a in b["data"])
                            {
                                // Only the top-level node with this exact name is searched, and
                                // within it only its grandchildren are compared with F_Define1.
                                if (a["name"].ToString() == "生产制造")
                                {
                                    foreach (var bt in a["children"])
                                    {
                                        foreach (var pid in bt["children"])
                                        {

                                            // Only the first configuration row's F_Define1 names the
                                            // category node. If several nodes match, the last one
                                            // wins, and vt stays empty when none do, as it does for
                                            // an empty dtYS.
                                            if (dtYS.Rows.Count > 0 && pid["name"].ToString() == dtYS.Rows[0]["F_Define1"].ToString())
                                            {
                                                vt = pid["id"].ToString();
                                            }
                                        }
                                    }

                                }
                            }
                        }

                        // Non-empty names from F_Define2 to F_Define4 across all configuration
                        // rows, in row order. A name that appears twice is queried twice and
                        // merged twice.
                        title = new List<string>();
                        foreach (DataRow rw in dtYS.Rows)
                        {
                            if (rw["F_Define2"].ToString() != "")
                            {
                                title.Add(rw["F_Define2"].ToString());

                            }
                            if (rw["F_Define3"].ToString() != "")
                            {
                                title.Add(rw["F_Define3"].ToString());

                            }
                            if (rw["F_Define4"].ToString() != "")
                            {
                                title.Add(rw["F_Define4"].ToString());

                            }
                        }
                        // With no type names configured, one unfiltered query covers the plant.
                        // Otherwise each name gets its own filtered query, and the sync time is
                        // updated once after all of them.
                        if (title.Count == 0)
                        {
                            // Request body for one page. Status "1" and the org id always apply;
                            // the time window is added below, and simpleVOs stays unset, so no
                            // type filter is sent.
                            DYS list = new DYS
                            {
                                pageSize = 500,
                                pageIndex = 1,
                                status = "1",

                                orgId = orgId

                            };
                            // The window runs from the stored last sync time to now, both
                            // formatted as "yyyy-MM-dd HH:mm:ss". Convert.ToDateTime throws on a
                            // stored value it cannot parse, and that skips the plant.
                            simple simple = new simple
                            {
                                open_pubts_begin = Convert.ToDateTime(TimeDate).ToString("yyyy-MM-dd HH:mm:ss"),
                                open_pubts_end = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                            };
                            list.simple = simple;
                            string content = JsonConvert.SerializeObject(list);
                            // The first page's response also reports endPageIndex, which drives
                            // the loop over the rest.
                            JObject respbody = JObject.Parse(YSHepler.HttpPost(uri + "/yonbip/mfg/finishedreport/list?access_token=" + access_token, content, "", "POST"));
                            if (respbody["code"].ToString() == "200")
                            {
                                // Records are deduplicated by id within the page, keeping the
                                // first; two records with the same id in one staged batch would
                                // match the same target row twice in the MERGE.
                                BulkInsertUsers(
                               Newtonsoft.Json.JsonConvert.DeserializeObject<List<InvLists>>(respbody["data"]["recordList"].ToString())
                                .GroupBy(p => p.id)
                                .Select(g => g.First()).ToList(), orgId, WorkPoint);
                                // Clears the staging table again through the other database
                                // qualifier once the page is merged.
                                string strAA = " delete " + JKconnectionString + ".DBO.ICSManufactureReceiveLists ";


                                ICSHelper.ExecuteDate(connectionString, strAA);





                                // endPageIndex is the last page number. For example, 1,200 records
                                // at 500 per page give 3, so pages 2 and 3 are fetched; a value of
                                // 1 or 0 skips the loop.
                                int totalpage = Convert.ToInt32((respbody["data"]["endPageIndex"]).ToString());
                                if (totalpage > 1)
                                {
                                    // Later pages reuse the same body, including the fixed window,
                                    // and change only pageIndex. Any non-200 page throws, and the
                                    // plant's sync time stays where it was.
                                    for (int i = 2; i <= totalpage; i++)
                                    {
                                        list.pageIndex = i;
                                        content = JsonConvert.SerializeObject(list);
                                        respbody = JObject.Parse(YSHepler.HttpPost(uri + "/yonbip/mfg/finishedreport/list?access_token=" + access_token, content, "", "POST"));
                                        if (respbody["code"].ToString() == "200")
                                        {
                                            BulkInsertUsers(
                                                  Newtonsoft.Json.JsonConvert.DeserializeObject<List<InvLists>>(respbody["data"]["recordList"].ToString())
                                                  .GroupBy(p => p.id)
                                                  .Select(g => g.First()).ToList(), orgId, WorkPoint);
                                            strAA = " delete " + JKconnectionString + ".DBO.ICSManufactureReceiveLists ";


                                            ICSHelper.ExecuteDate(connectionString, strAA);


                                        }
                                        else
                                            throw new Exception(respbody.ToString());
                                    }
                                }
                            }
                            else
                                throw new Exception(respbody.ToString());


                            // The window end is put into a temporary table for the SQL that
                            // ICSHelper.Time builds around it. The same batch also clears the
                            // staging table, and the temporary table is dropped at the end.
                            string strCC = "select '" + simple.open_pubts_end + "' MTIME into  #TempMFR   delete " + JKconnectionString + ".DBO.ICSManufactureReceiveLists ";
                            // ICSHelper.Time receives the same keys that were used to read the
                            // last sync time, so the new time goes to this job and plant.
                            strCC = ICSHelper.Time(TimeDblX, TimeDbl, WorkPoint, strCC, "#TempMFR");
                            strCC = strCC + "  DROP TABLE #TempMFR ";
                            // string.Format fills {0} with the plant code and {1} with the
                            // formatted ERPDB value. Any other braces in the SQL text would make
                            // it throw.
                            strCC = string.Format(strCC, WorkPoint, value);
                            ICSHelper.ExecuteDate(connectionString, strCC);
                        }
                        else
                        {
                            // Fixed once before the loop, so every transaction type shares one
                            // window end, which is also the value stored afterwards.
                            string open_pubts_end = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            foreach (var ts in title)
                            {

                                string transTypeId = "";

                                // Asks for up to 500 transaction types under the category id vt
                                // found above. An empty vt is still sent as the path.
                                YSHepler.Date req = new YSHepler.Date
                                {
                                    path = vt,
                                    page = new YSHepler.page
                                    {
                                        pageSize = 500,
                                        pageIndex = 1
                                    }
                                };
                                orgContent = Newtonsoft.Json.JsonConvert.SerializeObject(req);
                                // If several enabled records share the name, the last one's id is
                                // kept.
                                b = JObject.Parse(YSHepler.HttpPost(uri + "/yonbip/digitalModel/transtype/list?access_token=" + access_token, orgContent, "", "POST"));
                                if (b["code"].ToString() == "200")
                                {


                                    foreach (JToken a in b["data"]["recordList"])
                                    {

                                        // & evaluates both sides, so a record without "enable" throws
                                        // even when its name does not match. If no enabled type
                                        // matches, the plant is skipped and its sync time stays.
                                        if (a["name"]["zh_CN"].ToString() == ts & a["enable"].ToString() == "1")
                                        {
                                            transTypeId = a["id"].ToString();
                                        }
                                    }

                                }
                                else
                                    throw new Exception(b.ToString());
                                // A configured name with no enabled match stops the plant,
                                // including any types listed after it.
                                if (transTypeId == "")
                                    throw new Exception("未找到交易类型：" + ts);

                                DYS list = new DYS
                                {
                                    pageSize = 500,
                                    pageIndex = 1,
                                    status = "1",

                                    orgId = orgId

                                };
                                simple simple = new simple
                                {
                                    open_pubts_begin = Convert.ToDateTime(TimeDate).ToString("yyyy-MM-dd HH:mm:ss"),
                                    open_pubts_end = open_pubts_end
                                };
                                // One equality filter on transTypeId limits the list to the
                                // matched type. It is combined with the org, status and time
                                // window.
                                var simpleVO = new List<DYSs>();
                                DYSs sim = new DYSs();
                                sim.field = "transTypeId";
                                sim.op = "eq";
                                sim.value1 = transTypeId;
                                simpleVO.Add(sim);

                                list.simpleVOs = simpleVO;
                                list.simple = simple;
                                string content = JsonConvert.SerializeObject(list);
                                // Same paging and merging as the unfiltered branch, repeated for
                                // each transaction type.
                                JObject respbody = JObject.Parse(YSHepler.HttpPost(uri + "/yonbip/mfg/finishedreport/list?access_token=" + access_token, content, "", "POST"));
                                if (respbody["code"].ToString() == "200")
                                {
                                    BulkInsertUsers(
                                   Newtonsoft.Json.JsonConvert.DeserializeObject<List<InvLists>>(respbody["data"]["recordList"].ToString())
                                    .GroupBy(p => p.id)
                                    .Select(g => g.First()).ToList(), orgId, WorkPoint);
                                    // Clears the staging table through the qualified name after
                                    // each page's merge.
                                    string strAA = " delete " + JKconnectionString + ".DBO.ICSManufactureReceiveLists ";


                                    ICSHelper.ExecuteDate(connectionString, strAA);





                                    // Each transaction type has its own page count; pages are
                                    // fetched from 2 up to this value.
                                    int totalpage = Convert.ToInt32((respbody["data"]["endPageIndex"]).ToString());
                                    if (totalpage > 1)
                                    {
                                        for (int i = 2; i <= totalpage; i++)
                                        {
                                            list.pageIndex = i;
                                            content = JsonConvert.SerializeObject(list);
                                            respbody = JObject.Parse(YSHepler.HttpPost(uri + "/yonbip/mfg/finishedreport/list?access_token=" + access_token, content, "", "POST"));
                                            if (respbody["code"].ToString() == "200")
                                            {
                                                BulkInsertUsers(
                                                      Newtonsoft.Json.JsonConvert.DeserializeObject<List<InvLists>>(respbody["data"]["recordList"].ToString())
                                                      .GroupBy(p => p.id)
                                                      .Select(g => g.First()).ToList(), orgId, WorkPoint);
                                                strAA = " delete " + JKconnectionString + ".DBO.ICSManufactureReceiveLists ";


                                                ICSHelper.ExecuteDate(connectionString, strAA);


                                            }
                                            else
                                                throw new Exception(respbody.ToString());
                                        }
                                    }
                                }
                                else
                                    throw new Exception(respbody.ToString());

                            }


                            // The sync time is written once, after every transaction type succeeded.
                            // Every type queries the same window, from TimeDate to open_pubts_end.
                            string strCC = "select '" + open_pubts_end + "' MTIME into  #TempMFR   delete " + JKconnectionString + ".DBO.ICSManufactureReceiveLists ";
                            strCC = ICSHelper.Time(TimeDblX, TimeDbl, WorkPoint, strCC, "#TempMFR");
                            strCC = strCC + "  DROP TABLE #TempMFR ";
                            strCC = string.Format(strCC, WorkPoint, value);
                            ICSHelper.ExecuteDate(connectionString, strCC);
                        }



                    }
                    catch (Exception err)
                    {
                        log.Error(err.ToString());
                    }
                }
            }
            catch (Exception err)
            {
                log.Error(err.ToString());
            }
        }





        #region
        /// <summary>
        /// JSON body for the finished-report list request. The field names are serialized exactly
        /// as written, so renaming them changes the request.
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
        /// Time window on the pubts field, sent as strings in "yyyy-MM-dd HH:mm:ss" form.
        /// </summary>
        public class simple
        {
            public string open_pubts_begin;
            public string open_pubts_end;

        }
        /// <summary>
        /// One filter condition: a field name, an operator and its value.
        /// </summary>
        public class DYSs
        {

            public string field;
            public string op;
            public string value1;


        }
        /// <summary>
        /// Only id and code are read from each record; Json.NET ignores the other fields in the
        /// response by default.
        /// </summary>
        public class InvLists
        {
            public string id;

            public string code;
        }
        #endregion
        /// <summary>
        /// Stages one page of records tagged with the org id and plant code, with ISIN 0, then
        /// merges them into ICSManufactureReceiveList on the same connection. Exceptions are
        /// logged and rethrown, so the caller does not advance the sync time.
        /// </summary>
        private static void BulkInsertUsers(List<InvLists> users, string ORG, string WorkPoint)
        {
            try
            {
                // Connection string for the database that holds both the staging table and the
                // merge target.
                string str = ICSHelper.GetYSString();
                // 创建一个临时的 DataTable
                DataTable dt = new DataTable();
                // Column names match the staging table, and the mappings below pair them by name,
                // so the column order here does not matter.
                dt.Columns.Add("YSID", typeof(string));
                dt.Columns.Add("Org", typeof(string));
                dt.Columns.Add("OrgCode", typeof(string));
                dt.Columns.Add("CODE", typeof(string));
                dt.Columns.Add("ISIN", typeof(int));

                foreach (var user in users)
                {
                    // ISIN is always staged as 0, and the merge writes 0 as well.
                    dt.Rows.Add(user.id, ORG, WorkPoint, user.code, 0);
                }


                // All steps share one connection but no transaction. If the merge fails, the
                // staged rows stay until the next call clears them.
                using (SqlConnection connection = new SqlConnection(str))
                {
                    connection.Open();
                    // Clearing first means the merge sees only this page's rows, never earlier
                    // pages or rows left by a failed run.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSManufactureReceiveLists", connection))
                        clear.ExecuteNonQuery();

                    // 创建 SqlBulkCopy
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        // An empty list still clears the table and runs the merge, which then
                        // changes nothing.
                        bulkCopy.DestinationTableName = "ICSManufactureReceiveLists";
                        bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");
                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");

                        // Writes every DataTable row in one bulk operation.
                        bulkCopy.WriteToServer(dt);
                    }

                    // 执行 MERGE 语句
                    string mergeSql = @"
                        MERGE INTO ICSManufactureReceiveList AS Target
                        USING ICSManufactureReceiveLists AS Source
                        ON Target.YSID = Source.YSID and Target.Org = Source.Org
                        WHEN MATCHED THEN
                        UPDATE SET Target.ISIN = 0
                        WHEN NOT MATCHED BY TARGET THEN
                        INSERT (YSID, Org, ISIN,OrgCode,CODE)
                        VALUES (Source.YSID, Source.Org,0, Source.OrgCode,Source.CODE);";

                    // Rows are matched on YSID and Org together. A match only resets ISIN to 0 and
                    // keeps the stored code. A new pair is inserted with the staged OrgCode and
                    // CODE. Target rows missing from the page are left untouched.
                    using (SqlCommand mergeCommand = new SqlCommand(mergeSql, connection))
                    {
                        mergeCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception err)
            {
                log.Error(err.ToString());
                // Rethrowing keeps the original stack trace and lets the caller's per-plant catch
                // stop this plant's paging.
                throw;
            }
        }



    }
}
