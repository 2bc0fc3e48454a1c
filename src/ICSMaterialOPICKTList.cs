/*
 * Quartz job that, for each plant returned by ICSHelper.GetERPDB, fetches picking requisition ids
 * and codes changed since that plant's last sync and merges them into two local tables with ISIN
 * set to 0. Execute holds a static lock and calls the parameterless Execute, which resolves the
 * plant's org id, may narrow the query by configured transaction types, and reads every result
 * page. Each page is deduplicated by id and passed to BulkInsertUsers and then BulkInsertUsers1,
 * which each empty a staging table, bulk copy the page into it and MERGE it into its target. The
 * run's start time becomes the plant's new sync time only when every page and type succeeds; a
 * failure is logged and the loop moves on to the next plant.
 */
using BrilaTro.FromERP.YS;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace BrilaTro.FromERP.YS
{
    public class ICSMaterialOPICKTList : IJob
    {
        /// <summary>
        /// Shared by every instance, so two firings of this job in one process never run the sync
        /// at the same time or interleave their clears of the staging tables.
        /// </summary>
        private static object key = new object();
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #region oa任务调用
        /// <summary>
        /// Holds the lock for the whole sync and logs start and end. Any exception that escapes is
        /// logged here, so the returned task is completed even when the sync fails and the
        /// scheduler sees no error.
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
            catch (Exception e)
            {
                log.Error(e.ToString());
            }
            return System.Threading.Tasks.Task.CompletedTask;
        }
        #endregion
        /// <summary>
        /// Errors are caught per plant, so one failing plant does not stop the others. The outer
        /// catch only covers the setup before the loop, such as reading the connection strings or
        /// the plant list.
        /// </summary>
        public void Execute()
        {
            try
            {
                // Name of the temp table that the sync-time SQL creates and that ICSHelper.Time is
                // given; it must match the "#TempPick" literal in that SQL.
                string table = "#TempPick";
                // Used only as the database prefix in "CESC.DBO.ICSMaterialOPICK...Lists", which
                // is how the staging tables are reached over the connetStr connection.
                string CESC = ICSHelper.GetCESCConnectString();
                string connetStr = ICSHelper.GetConnectString();
                string Namespace = this.GetType().Namespace;
                // Taken once, before any request, and stored as the new sync time for every plant.
                // Because it precedes the fetch, records whose pubts falls between this moment and
                // the end of the run are requested again next run and not skipped.
                string datetime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                DataTable dtc = ICSHelper.GetERPDB(connetStr);
                foreach (DataRow dr in dtc.Rows)
                {
                    try
                    {
                        string ERPDB = ICSHelper.GetConfigString()["ERPDB"];
                        string WorkPointCode = dr["WorkPointCode"].ToString();
                        // Key under which this plant's sync time is read and written. For example,
                        // plant "1001" gives "ICSMaterialOPICKTList1001", so each plant keeps its
                        // own window.
                        string TableName = this.GetType().Name + WorkPointCode;
                        // The config value is a format string whose {0} receives the plant code;
                        // the result fills {1} in the sync-time SQL.
                        ERPDB = string.Format(ERPDB, WorkPointCode);
                        string YS_SOUrl = "";
                        string YS_Ticket = "";
                        // A fresh token and base URL are fetched for each plant, and every request
                        // for that plant passes the token as the access_token query parameter.
                        YS_Ticket = YSHepler.GetToken();
                        YS_SOUrl = YSHepler.GetSELECTURL();
                        string json = "";
                        // The returned table must have at least one row, otherwise Rows[0] throws and
                        // this plant is skipped.
                        string lastime = ICSHelper.GetlastTime(connetStr, Namespace, TableName, WorkPointCode, "", "#TempPO").Rows[0]["DateTime"].ToString();
                        string ORG = "";
                        // Asks for the org whose code equals the plant code and includes disabled
                        // orgs, so a disabled org still resolves.
                        YSHepler.ORG orgs = new YSHepler.ORG();
                        orgs.includeDisabled = true;
                        orgs.code = new string[] { WorkPointCode };
                        json = JsonConvert.SerializeObject(orgs);
                        JObject jotgs = JObject.Parse(YSHepler.HttpPost(YS_SOUrl + "/yonbip/digitalModel/queryOrgFuncList?access_token=" + YS_Ticket, json, "", "POST"));
                        // If the org lookup does not return 200, the plant is skipped and its sync time
                        // stays.
                        if (jotgs["code"].ToString() == "200")
                        {
                            // Takes the first org returned. An empty data array throws here and
                            // skips the plant, just as a non-200 reply does.
                            ORG = jotgs["data"][0]["orgId"].ToString();
                        }
                        else
                            throw new Exception(jotgs.ToString());
                        json = "";
                        // Id of the transaction-type tree node that serves as the path for the
                        // type lookups below; it stays empty when nothing matches.
                        string Ptype = "";
                        // Configuration rows for this job. The first row's F_Define1 names the
                        // tree node to use, and F_Define2 to F_Define4 of every row name the types
                        // to fetch.
                        DataTable Pdt = ICSHelper.getYS(connetStr, this.GetType().Name);
                        JObject ptype = JObject.Parse(YSHepler.HttpPost(YS_SOUrl + "/yonbip/digitalModel/transtype/tree?access_token=" + YS_Ticket, json, "", "POST"));
                        // A non-200 reply here raises nothing: Ptype stays empty, and the type
                        // lookups further down still run with that empty path.
                        if (ptype["code"].ToString() == "200")
                        {
                            // Walks exactly three levels: a top node with the fixed name, its
                            // children, and their children. Only the third level is compared with
                            // F_Define1, and a later match overwrites an earlier one.
                            foreach (var gy in ptype["data"])
                            {
                                if (gy["name"].ToString() == "采购供应")
                                {
                                    foreach (var qcg in gy["children"])
                                    {
                                        foreach (var ckd in qcg["children"])
                                        {
                                            // The count check guards Rows[0] when the job has no
                                            // configuration rows.
                                            if (Pdt.Rows.Count > 0 && ckd["name"].ToString() == Pdt.Rows[0]["F_Define1"].ToString())
                                            {
                                                Ptype = ckd["id"].ToString();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Type names to filter by, in row order and then column order. Blanks are
                        // skipped but repeats are kept, so a name listed twice is fetched and
                        // merged twice, which only sets ISIN to 0 again.
                        List<string> list = new List<string>();
                        foreach (DataRow item in Pdt.Rows)
                        {
                            if (item["F_Define2"].ToString() != "")
                            {
                                list.Add(item["F_Define2"].ToString());
                            }
                            if (item["F_Define3"].ToString() != "")
                            {
                                list.Add(item["F_Define3"].ToString());
                            }
                            if (item["F_Define4"].ToString() != "")
                            {
                                list.Add(item["F_Define4"].ToString());
                            }
                        }
                        // With no configured type names, one unfiltered query covers the whole
                        // org; otherwise there is one query per name.
                        if (list.Count == 0)
                        {
                            DYS po = new DYS();
                            List<DYSs> dyss = new List<DYSs>();
                            // Request body for the list endpoint: status "1" in this org, pubts
                            // after the last sync time, 500 records per page, starting at page 1.
                            po.pageSize = 500;

                            po.pageIndex = 1;
                            po.status = "1";
                            po.orgId = ORG;
                            DYSs dys = new DYSs();
                            dys.field = "pubts";
                            dys.op = "gt";
                            // Re-renders the stored time in the fixed "yyyy-MM-dd HH:mm:ss"
                            // pattern. A stored value that cannot be parsed throws and skips the
                            // plant.
                            dys.value1 = Convert.ToDateTime(lastime).ToString("yyyy-MM-dd HH:mm:ss");
                            dyss.Add(dys);
                            po.simpleVOs = dyss;
                            json = JsonConvert.SerializeObject(po);
                            JObject jo1 = JObject.Parse(YSHepler.HttpPost(YS_SOUrl + "/yonbip/scm/pickingrequisition/list?access_token=" + YS_Ticket, json, "", "POST"));
                            if (jo1["code"].ToString() == "200")
                            {
                                // Keeps the first record for each id, so ids A, A, B become A, B.
                                // The MERGE needs unique keys, and because staging is cleared on
                                // every call, only duplicates within a single page matter.
                                List<InvLists> unique = JsonConvert.DeserializeObject<List<InvLists>>(jo1["data"]["recordList"].ToString())
                      .GroupBy(p => p.id)
                      .Select(g => g.First())
                      .ToList();
                                BulkInsertUsers(unique, ORG, WorkPointCode);
                                // Empties the staging table again after the merge, through the
                                // CESC-qualified name on connetStr, so page rows do not remain
                                // there between calls.
                                string cmdStr = " delete " + CESC + ".DBO.ICSMaterialOPICKTLists ";
                                ICSHelper.ExecuteDate(connetStr, cmdStr);
                                // The same page goes to both target tables, so both receive the
                                // same ids and codes.
                                BulkInsertUsers1(unique, ORG, WorkPointCode);
                                cmdStr = " delete " + CESC + ".DBO.ICSMaterialOPICKLists ";
                                ICSHelper.ExecuteDate(connetStr, cmdStr);
                                // Page 1 is already merged. With endPageIndex 3 the loop requests
                                // pages 2 and 3; with 0 or 1 nothing more is fetched.
                                int endPage = Convert.ToInt32(jo1["data"]["endPageIndex"].ToString());
                                if (endPage > 1)
                                {
                                    for (int i = 2; i <= endPage; i++)
                                    {
                                        // Only pageIndex changes, so every page reuses the same
                                        // org, status and pubts filter.
                                        po.pageIndex = i;
                                        json = JsonConvert.SerializeObject(po);
                                        jo1 = JObject.Parse(YSHepler.HttpPost(YS_SOUrl + "/yonbip/scm/pickingrequisition/list?access_token=" + YS_Ticket, json, "", "POST"));
                                        // A page that fails skips the rest of this plant, and its sync time
                                        // stays.
                                        if (jo1["code"].ToString() == "200")
                                        {
                                            List<InvLists> pageUnique = JsonConvert.DeserializeObject<List<InvLists>>(jo1["data"]["recordList"].ToString())
                                  .GroupBy(p => p.id)
                                  .Select(g => g.First())
                                  .ToList();
                                            BulkInsertUsers(pageUnique, ORG, WorkPointCode);
                                            cmdStr = " delete " + CESC + ".DBO.ICSMaterialOPICKTLists ";
                                            ICSHelper.ExecuteDate(connetStr, cmdStr);
                                            BulkInsertUsers1(pageUnique, ORG, WorkPointCode);
                                            cmdStr = " delete " + CESC + ".DBO.ICSMaterialOPICKLists ";
                                            ICSHelper.ExecuteDate(connetStr, cmdStr);
                                        }
                                        else
                                            throw new Exception(jo1.ToString());
                                    }
                                }
                            }
                            else
                                throw new Exception(jo1.ToString());

                            // The sync time is written only after every page was merged.
                            string time = "select '" + datetime + "' MTIME into  #TempPick ";
                            // The script selects the start time into #TempPick and clears the
                            // staging table. ICSHelper.Time then appends the statements that store
                            // that time under this plant's key.
                            time += "  delete " + CESC + ".DBO.ICSMaterialOPICKTLists ";
                            time = ICSHelper.Time(Namespace, TableName, WorkPointCode, time, table);
                            time += "  DROP TABLE #TempPick ";
                            // Fills {0} with the plant code and {1} with the ERPDB name in the SQL
                            // that ICSHelper.Time appended, so the script must contain no other
                            // braces or the format call throws.
                            time = string.Format(time, WorkPointCode, ERPDB);
                            ICSHelper.ExecuteDate(connetStr, time);
                        }
                        else
                        {
                            // Each type name is resolved and fetched in turn. The first failure
                            // leaves the loop, so no sync time is written even if earlier types
                            // were merged; the next run fetches those again, and the MERGE only
                            // resets their ISIN to 0.
                            foreach (var item in list)
                            {
                                string Rtype = "";
                                // Reads one page of up to 500 types under the node found above.
                                YSHepler.Date rtype = new YSHepler.Date { path = Ptype };
                                YSHepler.page page = new YSHepler.page();
                                page.pageSize = 500; page.pageIndex = 1;
                                rtype.page = page;
                                json = JsonConvert.SerializeObject(rtype);
                                JObject jo = JObject.Parse(YSHepler.HttpPost(YS_SOUrl + "/yonbip/digitalModel/transtype/list?access_token=" + YS_Ticket, json, "", "POST"));
                                if (jo["code"].ToString() == "200")
                                {
                                    foreach (var item1 in jo["data"]["recordList"])
                                    {
                                        // Only an enabled type whose Chinese name matches is used; if
                                        // none matches, the plant is skipped and its sync time stays.
                                        if (item1["name"]["zh_CN"].ToString() == item & item1["enable"].ToString() == "1")
                                        {
                                            // A later enabled match with the same name overwrites
                                            // an earlier one.
                                            Rtype = item1["id"].ToString();
                                        }

                                    }
                                }
                                else
                                    throw new Exception(jo.ToString());
                                // Both an empty result page and the absence of an enabled match
                                // end the plant here, and the missing name is logged.
                                if (Rtype == "")
                                    throw new Exception("未找到交易类型：" + item);
                                DYS po = new DYS();
                                List<DYSs> dyss = new List<DYSs>();
                                po.pageSize = 500;

                                po.pageIndex = 1;
                                po.status = "1";
                                po.orgId = ORG;
                                DYSs dys = new DYSs();
                                dys.field = "pubts";
                                dys.op = "gt";
                                dys.value1 = Convert.ToDateTime(lastime).ToString("yyyy-MM-dd HH:mm:ss");
                                dyss.Add(dys);
                                // The second condition narrows the list to the resolved type, on
                                // top of the pubts window.
                                DYSs dys1 = new DYSs();
                                dys1.field = "transTypeId";
                                dys1.op = "eq";
                                dys1.value1 = Rtype;
                                dyss.Add(dys1);
                                po.simpleVOs = dyss;
                                json = JsonConvert.SerializeObject(po);
                                JObject jo1 = JObject.Parse(YSHepler.HttpPost(YS_SOUrl + "/yonbip/scm/pickingrequisition/list?access_token=" + YS_Ticket, json, "", "POST"));
                                if (jo1["code"].ToString() == "200")
                                {
                                    List<InvLists> unique = JsonConvert.DeserializeObject<List<InvLists>>(jo1["data"]["recordList"].ToString())
                          .GroupBy(p => p.id)
                          .Select(g => g.First())
                          .ToList();
                                    BulkInsertUsers(unique, ORG, WorkPointCode);
                                    string cmdStr = " delete " + CESC + ".DBO.ICSMaterialOPICKTLists ";
                                    ICSHelper.ExecuteDate(connetStr, cmdStr);
                                    BulkInsertUsers1(unique, ORG, WorkPointCode);
                                    cmdStr = " delete " + CESC + ".DBO.ICSMaterialOPICKLists ";
                                    ICSHelper.ExecuteDate(connetStr, cmdStr);
                                    // Same paging as the unfiltered branch, repeated separately
                                    // for each type.
                                    int endPage = Convert.ToInt32(jo1["data"]["endPageIndex"].ToString());
                                    if (endPage > 1)
                                    {
                                        for (int i = 2; i <= endPage; i++)
                                        {
                                            po.pageIndex = i;
                                            json = JsonConvert.SerializeObject(po);
                                            jo1 = JObject.Parse(YSHepler.HttpPost(YS_SOUrl + "/yonbip/scm/pickingrequisition/list?access_token=" + YS_Ticket, json, "", "POST"));
                                            if (jo1["code"].ToString() == "200")
                                            {
                                                List<InvLists> pageUnique = JsonConvert.DeserializeObject<List<InvLists>>(jo1["data"]["recordList"].ToString())
                                      .GroupBy(p => p.id)
                                      .Select(g => g.First())
                                      .ToList();
                                                BulkInsertUsers(pageUnique, ORG, WorkPointCode);
                                                cmdStr = " delete " + CESC + ".DBO.ICSMaterialOPICKTLists ";
                                                ICSHelper.ExecuteDate(connetStr, cmdStr);
                                                BulkInsertUsers1(pageUnique, ORG, WorkPointCode);
                                                cmdStr = " delete " + CESC + ".DBO.ICSMaterialOPICKLists ";
                                                ICSHelper.ExecuteDate(connetStr, cmdStr);
                                            }
                                            else
                                                throw new Exception(jo1.ToString());
                                        }
                                    }
                                }
                                else
                                    throw new Exception(jo1.ToString());

                            }
                            // Runs once after all configured types, so the sync time is recorded
                            // only when every type succeeded; all types share the lastime read
                            // before the loop.
                            string time = "select '" + datetime + "' MTIME into  #TempPick ";
                            time += "  delete " + CESC + ".DBO.ICSMaterialOPICKTLists ";
                            time = ICSHelper.Time(Namespace, TableName, WorkPointCode, time, table);
                            time += "  DROP TABLE #TempPick ";
                            time = string.Format(time, WorkPointCode, ERPDB);
                            ICSHelper.ExecuteDate(connetStr, time);
                        }

                    }
                    catch (Exception ex)
                    {
                        // Logs the plant's failure and continues with the next plant. Pages merged
                        // before the failure stay in the target tables.
                        log.Error(ex.ToString());
                    }
                }

            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
            }
        }
        #region 省略

        /// <summary>
        /// Body posted to the picking requisition list endpoint; Json.NET serializes the public
        /// fields under these exact names.
        /// </summary>
        public class DYS
        {
            public int pageIndex;
            public int pageSize;
            public string status;

            public string orgId;
            /// <summary>
            /// Filter conditions sent with the request; the sync adds a pubts condition and, per
            /// type, a transTypeId condition.
            /// </summary>
            public List<DYSs> simpleVOs;
        }
        /// <summary>
        /// One condition, for example field "pubts", op "gt", value1 the last sync time.
        /// </summary>
        public class DYSs
        {
            public string field;
            public string op;
            public string value1;
        }
        /// <summary>
        /// Only id and code are read from each record; Json.NET ignores the reply's other
        /// properties. id becomes YSID and code becomes CODE in the staging rows.
        /// </summary>
        public class InvLists
        {
            public string id;
            public string code;
        }
        /// <summary>
        /// Appends the page to ICSMaterialOPICKTLists, then merges it into ICSMaterialOPICKTList on
        /// YSID and Org. Existing rows get ISIN reset to 0 without their code changing; new rows
        /// are inserted with ISIN 0. The staging table is emptied first; the caller also clears it
        /// after each page.
        /// </summary>
        private static void BulkInsertUsers(List<InvLists> users, string ORG, string WorkPoint)
        {
            try
            {
                // Connects with GetYSString, not with the connetStr that the caller uses for its
                // own staging deletes.
                string CESCDB = ICSHelper.GetYSString();
                DataTable dtMaterial = new DataTable();
                dtMaterial.Columns.Add("YSID", typeof(string));
                dtMaterial.Columns.Add("Org", typeof(string));
                dtMaterial.Columns.Add("OrgCode", typeof(string));
                dtMaterial.Columns.Add("CODE", typeof(string));
                dtMaterial.Columns.Add("ISIN", typeof(int));
                foreach (InvLists user in users)
                {
                    // Every row carries the same org id and plant code and starts with ISIN 0.
                    dtMaterial.Rows.Add(user.id, ORG, WorkPoint, user.code, 0);
                }
                // 批量保存到ICSMaterialOPICKTLists表
                using (SqlConnection conn = new SqlConnection(CESCDB))
                {
                    conn.Open();
                    // Without this clear, rows from an earlier page would be merged again and
                    // could repeat a YSID and Org pair in staging.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSMaterialOPICKTLists", conn))
                        clear.ExecuteNonQuery();
                    // Runs on the same open connection as the clear and the MERGE. The mappings
                    // match columns by name, so the DataTable's column order need not match the
                    // table's.
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conn))
                    {
                        bulkCopy.DestinationTableName = "ICSMaterialOPICKTLists";
                        bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");
                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");
                        bulkCopy.WriteToServer(dtMaterial);
                    }

                    // If staging holds two rows with the same YSID and Org, the MERGE fails because
                    // a target row would match more than once.
                    string sql = @"
                        MERGE INTO ICSMaterialOPICKTList AS Target
                        USING ICSMaterialOPICKTLists AS Source
                        ON Target.YSID = Source.YSID and Target.Org = Source.Org
                        WHEN MATCHED THEN
                        UPDATE SET Target.ISIN = 0
                        WHEN NOT MATCHED BY TARGET THEN
                        INSERT (YSID, Org, ISIN,OrgCode,CODE)
                        VALUES (Source.YSID, Source.Org,0, Source.OrgCode,Source.CODE);";
                    using (SqlCommand command = new SqlCommand(sql, conn))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and rethrown, so the plant is skipped and its sync time
                // stays.
                log.Error(ex.ToString());
                throw;
            }
        }
        /// <summary>
        /// Same steps as BulkInsertUsers, but stages into ICSMaterialOPICKLists and merges into
        /// ICSMaterialOPICKList on YSID and Org. Matched rows only get ISIN reset to 0, unmatched
        /// rows are inserted with their code, and failures are logged and rethrown.
        /// </summary>
        private static void BulkInsertUsers1(List<InvLists> users, string ORG, string WorkPoint)
        {
            try
            {
                string CESCDB = ICSHelper.GetYSString();
                DataTable dtMaterial = new DataTable();
                dtMaterial.Columns.Add("YSID", typeof(string));
                dtMaterial.Columns.Add("Org", typeof(string));
                dtMaterial.Columns.Add("OrgCode", typeof(string));
                dtMaterial.Columns.Add("CODE", typeof(string));
                dtMaterial.Columns.Add("ISIN", typeof(int));
                foreach (InvLists user in users)
                {
                    dtMaterial.Rows.Add(user.id, ORG, WorkPoint, user.code, 0);
                }
                // 批量保存到ICSMaterialOPICKLists表
                using (SqlConnection conn = new SqlConnection(CESCDB))
                {
                    conn.Open();
                    // Clears staging first so that this MERGE sees only the current page.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSMaterialOPICKLists", conn))
                        clear.ExecuteNonQuery();
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conn))
                    {
                        bulkCopy.DestinationTableName = "ICSMaterialOPICKLists";
                        bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");
                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");
                        bulkCopy.WriteToServer(dtMaterial);
                    }

                    // As with the other target, two staged rows with the same YSID and Org make
                    // this MERGE fail.
                    string sql = @"
                        MERGE INTO ICSMaterialOPICKList AS Target
                        USING ICSMaterialOPICKLists AS Source
                        ON Target.YSID = Source.YSID and Target.Org = Source.Org
                        WHEN MATCHED THEN
                        UPDATE SET Target.ISIN = 0
                        WHEN NOT MATCHED BY TARGET THEN
                        INSERT (YSID, Org, ISIN,OrgCode,CODE)
                        VALUES (Source.YSID, Source.Org,0, Source.OrgCode,Source.CODE);";
                    using (SqlCommand command = new SqlCommand(sql, conn))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                // Rethrowing lets the caller's per-plant catch skip the sync-time write for this
                // plant.
                throw;
            }
        }
        #endregion
    }
}
