/*
 * Runs as a Quartz job that copies picking requisition ids and codes from an ERP web API into two
 * local SQL tables, one plant at a time. For each plant row from ICSHelper.GetERPDB it resolves
 * the org id and reads the plant's last sync time. It then pages through requisitions changed
 * after that time, either with no type filter or once for each configured transaction type. Each
 * page is de-duplicated by id and passed to BulkInsertUsers and BulkInsertUsers1, which stage it
 * and merge it, and the staging tables are then emptied. The run's start time is written back as
 * the plant's sync time only after every page for that plant has succeeded, and a failure in one
 * plant is logged before the loop moves on to the next.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Web;

namespace BrilaTro.FromERP.YS
{
    public class ICSMaterialPICKTList : IJob
    {
        /// <summary>
        /// Static, so it is shared by all instances and overlapping triggers in this process run
        /// one at a time. It does not guard the shared staging tables against other processes.
        /// </summary>
        static object key = new object();
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Quartz entry point. The sync runs synchronously under the lock, and an already completed
        /// task is returned, so the scheduler sees the job finish only after the sync ends.
        /// Exceptions are logged here and never reach Quartz.
        /// </summary>
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {
                lock (key)
                {
                    log.Info(@"开始……………………………………………………………………");
                    Execute();
                log.Info(@"结束……………………………………………………………………");
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
            }
            return System.Threading.Tasks.Task.CompletedTask;
        }
        /// <summary>
        /// Syncs every plant. Exceptions are caught at two levels: a failure inside one plant skips
        /// only that plant, while a failure loading the plant list ends the run.
        /// </summary>
        public void Execute()
        {
            try
            {
                string constr = ICSHelper.GetConnectString();
                string _class = GetType().Namespace;
                // Taken once before the plant loop, so every plant is stamped with the same start
                // time. Records changed while the run is in progress have a pubts later than this,
                // so the next run's greater-than filter fetches them again.
                string _method = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // One row per plant, and each row supplies the WorkPointCode used below.
                DataTable dt = ICSHelper.GetERPDB(constr);
                foreach (DataRow dr in dt.Rows)
                {
                    try
                    {
                        string REALConstr = ICSHelper.GetCESCConnectString();
                        string constr1 = ICSHelper.GetConfigString()["ERPDB"];
                        string orgcode = dr["WorkPointCode"].ToString();
                        // Class name plus plant code: for a plant code 01 this gives
                        // ICSMaterialPICKTList01. It keys this plant's sync time in GetlastTime
                        // and ICSHelper.Time.
                        string method = GetType().Name + orgcode;
                        // The configured ERP connection string is formatted with the plant code,
                        // and the result fills placeholder {1} in the sync-time SQL.
                        constr1 = string.Format(constr1, orgcode);
                        string domain = "";
                        string token = "";
                        List<string> F_Define1 = new List<string>();
                        // The token and domain are fetched again for each plant, and every API
                        // call for that plant uses them.
                        token = YSHepler.GetToken();
                        domain = YSHepler.GetSELECTURL();
                        Dictionary<string, string> dic = new Dictionary<string, string>();
                        // The first row is required. If no last time is returned, the exception skips
                        // this plant.
                        string lasttime = ICSHelper.GetlastTime(constr, _class, method, orgcode, "", "#TempPO").Rows[0]["DateTime"].ToString();
                        String execurl = "";
                        YSHepler.ORG q = new YSHepler.ORG();
                        q.includeDisabled = true;
                        // The lookup is by this single code, with disabled orgs included so that a
                        // disabled plant still resolves.
                        string[] code = new string[] { orgcode };
                        q.code = code;
                        String json = JsonConvert.SerializeObject(q);
                        JObject jObject = JObject.Parse(YSHepler.HttpPost(domain + "/yonbip/digitalModel/queryOrgFuncList?access_token=" + token, json, "", "POST"));
                        // If the org lookup does not return 200, the exception skips this plant and
                        // its sync time stays.
                        if (jObject["code"].ToString() == "200")
                        {
                            // Only the first entry's orgId is used. An empty data array throws
                            // here, which skips the plant.
                            execurl = jObject["data"][0]["orgId"].ToString();
                        }
                        else
                            throw new Exception(jObject.ToString());
                        json = "";
                        string transtypeid = "";
                        // Configuration rows keyed by this class's name. F_Define1 of the first
                        // row names the tree node to find, and F_Define2 to F_Define4 of every row
                        // name transaction types.
                        DataTable dt1 = ICSHelper.getYS(constr, GetType().Name);

                        // Sent with an empty body. A non-200 reply here is not treated as an
                        // error; transtypeid just stays empty.
                        jObject = JObject.Parse(YSHepler.HttpPost(domain + "/yonbip/digitalModel/transtype/tree?access_token=" + token, json, "", "POST"));
                        if (jObject["code"].ToString() == "200")
                        {
                            foreach (var dr1 in jObject["data"])
                            {
                                // Only nodes exactly two levels below the top node with this fixed
                                // name are compared. Deeper nodes are never visited.
                                if (dr1["name"].ToString() == "采购供应")
                                {
                                    foreach (var dr2 in dr1["children"])
                                    {
                                        foreach (var dr3 in dr2["children"])
                                        {
                                            // With no row in dt1 nothing matches. If several
                                            // nodes match, the last one wins.
                                            if (dt1.Rows.Count > 0 && dr3["name"].ToString() == dt1.Rows[0]["F_Define1"].ToString())
                                            {
                                                transtypeid = dr3["id"].ToString();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        //单据
                        List<string> pidCode = new List<string>();
                        // Collects every non-empty F_Define2 to F_Define4 value across all rows,
                        // in row order. Duplicates are kept, so a name that appears twice is
                        // fetched twice.
                        foreach (DataRow dr1 in dt1.Rows)
                        {
                            if (dr1["F_Define2"].ToString() != "")
                            {
                                pidCode.Add(dr1["F_Define2"].ToString());
                            }
                            if (dr1["F_Define3"].ToString() != "")
                            {
                                pidCode.Add(dr1["F_Define3"].ToString());
                            }
                            if (dr1["F_Define4"].ToString() != "")
                            {
                                pidCode.Add(dr1["F_Define4"].ToString());
                            }
                        }
                        // With no configured type names, requisitions are fetched without a type
                        // filter. Otherwise the else branch runs one filtered fetch for each type
                        // name.
                        if (pidCode.Count == 0)
                        {
                            DYS ys = new DYS();
                            List<DYSs> dYSs = new List<DYSs>();
                            // 500 records per page. The status and org id narrow the list, and the
                            // single pubts filter keeps only records updated after the last sync
                            // time.
                            ys.pageSize = 500;
                            ys.pageIndex = 1;
                            ys.status = "1";
                            ys.orgId = execurl;
                            DYSs y = new DYSs();
                            y.field = "pubts";
                            y.op = "gt";
                            // Reformats the stored time to whole seconds, so a stored value with
                            // milliseconds is cut to its second and records from that same second
                            // come back again. The merge then only resets their ISIN to 0.
                            y.value1 = Convert.ToDateTime(lasttime).ToString("yyyy-MM-dd HH:mm:ss");
                            dYSs.Add(y);
                            ys.simpleVOs = dYSs;
                            json = JsonConvert.SerializeObject(ys);
                            JObject jObject1 = JObject.Parse(YSHepler.HttpPost(domain + "/yonbip/scm/pickingrequisition/list?access_token=" + token, json, "", "POST"));
                            string sql1;
                            if (jObject1["code"].ToString() == "200")
                            {
                                List<InvLists> ILists = new List<InvLists>();
                                // The list can hold several records with the same id. Keeping only
                                // the first of each group stops duplicate keys from reaching the
                                // MERGE, where a second source row for the same target would fail
                                // or insert twice. For example, three records with id A and one
                                // with id B become two rows.
                                List<InvLists> Inveintory = JsonConvert.DeserializeObject<List<InvLists>>(jObject1["data"]["recordList"].ToString())
    .GroupBy(p => p.id)
    .Select(g => g.First()).ToList();
                                // Each helper empties its staging table, bulk-copies into it and
                                // merges, and the staging table is then emptied.
                                BulkInsertUsers(Inveintory, execurl, orgcode);
                                // Empties the same-named staging table again through constr, using
                                // the REALConstr database name as a prefix, so no page is left
                                // behind between calls.
                                sql1 = " delete " + REALConstr + ".DBO.ICSMaterialPICKTLists ";
                                ICSHelper.ExecuteDate(constr, sql1);
                                BulkInsertUsers1(Inveintory, execurl, orgcode);
                                sql1 = " delete " + REALConstr + ".DBO.ICSMaterialPICKLists ";
                                ICSHelper.ExecuteDate(constr, sql1);
                                // Read from the first page only. Pages 2 through this value are
                                // then fetched with the same filter, and a value of 0 or 1 means
                                // there are no further pages.
                                int endindex = Convert.ToInt32(jObject1["data"]["endPageIndex"].ToString());
                                if (endindex > 1)
                                {
                                    for (int j = 2; j <= endindex; j++)
                                    {
                                        // Only the page index changes. The filters and org stay as
                                        // they were built for page 1.
                                        ys.pageIndex = j;
                                        json = JsonConvert.SerializeObject(ys);
                                        jObject1 = JObject.Parse(YSHepler.HttpPost(domain + "/yonbip/scm/pickingrequisition/list?access_token=" + token, json, "", "POST"));
                                        // A page that does not return 200 throws, so the sync time
                                        // below is not advanced.
                                        if (jObject1["code"].ToString() == "200")
                                        {
                                            List<InvLists> Invss = new List<InvLists>();
                                            List<InvLists> Inveints = JsonConvert.DeserializeObject<List<InvLists>>(jObject1["data"]["recordList"].ToString())
        .GroupBy(p => p.id)
        .Select(g => g.First()).ToList();
                                            BulkInsertUsers(Inveints, execurl, orgcode);
                                            sql1 = " delete " + REALConstr + ".DBO.ICSMaterialPICKTLists ";
                                            ICSHelper.ExecuteDate(constr, sql1);
                                            BulkInsertUsers1(Inveints, execurl, orgcode);
                                            sql1 = " delete " + REALConstr + ".DBO.ICSMaterialPICKLists ";
                                            ICSHelper.ExecuteDate(constr, sql1);
                                        }
                                        else
                                            throw new Exception(jObject1.ToString());
                                    }
                                }
                            }
                            else
                                throw new Exception(jObject1.ToString());
                            // #TempPick carries this run's start time into the SQL that
                            // ICSHelper.Time appends, and the staging table is emptied once more.
                            string sql = "select '" + _method + "' MTIME into  #TempPick " +
                                   "  delete " + REALConstr + ".DBO.ICSMaterialPICKTLists " +
                                   "";
                            sql = ICSHelper.Time(_class, method, orgcode, sql, "#TempPick");
                            sql = sql + "  " +
                            "DROP TABLE #TempPick " +
                            "";
                            // Fills {0} with the plant code and {1} with the plant's ERP
                            // connection string wherever those placeholders appear in the built
                            // SQL.
                            sql = String.Format(sql, orgcode, constr1);
                            // Reached only after every page has succeeded. Any earlier throw skips
                            // it, so the old sync time stays and the next run fetches from that
                            // time again.
                            ICSHelper.ExecuteDate(constr, sql);
                        }
                        else
                        {
                            // Each configured type name runs a full paged fetch. The start time is
                            // recorded as the sync time once, after all passes.
                            foreach (string s in pidCode)
                            {
                                // Reset for each type name, so a match found for an earlier name
                                // cannot carry over into this one.
                                string pid = "";
                                YSHepler.Date d = new YSHepler.Date();
                                d.path = transtypeid;
                                // Only the first 500 types under transtypeid are searched. A
                                // matching type beyond that page is not found, and the plant is
                                // skipped.
                                YSHepler.page pg = new YSHepler.page();
                                pg.pageSize = 500;
                                pg.pageIndex = 1;
                                d.page = pg;
                                json = JsonConvert.SerializeObject(d);
                                jObject = JObject.Parse(YSHepler.HttpPost(domain + "/yonbip/digitalModel/transtype/list?access_token=" + token, json, "", "POST"));
                                if (jObject["code"].ToString() == "200")
                                {
                                    foreach (var dr1 in jObject["data"]["recordList"])
                                    {
                                        // Only an enabled type whose Chinese name equals the
                                        // configured value is taken. If several match, the last one
                                        // wins. If none match, the exception below skips this plant.
                                        if (dr1["name"]["zh_CN"].ToString() == s & dr1["enable"].ToString() == "1")
                                        {
                                            pid = dr1["id"].ToString();
                                        }
                                    }
                                }
                                else
                                    throw new Exception(jObject.ToString());
                                // Stops the whole plant, including type names not yet processed.
                                // Pages already merged for earlier names stay in the tables.
                                if (pid == "")
                                    throw new Exception("未找到交易类型：" + s);
                                DYS ys = new DYS();
                                List<DYSs> dYSs = new List<DYSs>();
                                ys.pageSize = 500;
                                ys.pageIndex = 1;
                                ys.status = "1";
                                ys.orgId = execurl;
                                DYSs y = new DYSs();
                                y.field = "pubts";
                                y.op = "gt";
                                y.value1 = Convert.ToDateTime(lasttime).ToString("yyyy-MM-dd HH:mm:ss");
                                dYSs.Add(y);
                                // A second filter, added alongside the pubts filter, that
                                // restricts the list to requisitions of this transaction type.
                                DYSs y1 = new DYSs();
                                y1.field = "transTypeId";
                                y1.op = "eq";
                                y1.value1 = pid;
                                dYSs.Add(y1);
                                ys.simpleVOs = dYSs;
                                json = JsonConvert.SerializeObject(ys);
                                JObject jObject2 = JObject.Parse(YSHepler.HttpPost(domain + "/yonbip/scm/pickingrequisition/list?access_token=" + token, json, "", "POST"));
                                string sql1;
                                if (jObject2["code"].ToString() == "200")
                                {
                                    List<InvLists> ILists = new List<InvLists>();
                                    List<InvLists> Inveintory = JsonConvert.DeserializeObject<List<InvLists>>(jObject2["data"]["recordList"].ToString())
         .GroupBy(p => p.id)
         .Select(g => g.First()).ToList();
                                    BulkInsertUsers(Inveintory, execurl, orgcode);
                                    sql1 = " delete " + REALConstr + ".DBO.ICSMaterialPICKTLists ";
                                    ICSHelper.ExecuteDate(constr, sql1);
                                    BulkInsertUsers1(Inveintory, execurl, orgcode);
                                    sql1 = " delete " + REALConstr + ".DBO.ICSMaterialPICKLists ";
                                    ICSHelper.ExecuteDate(constr, sql1);
                                    // As in the unfiltered branch: read once from the first page,
                                    // and values of 0 or 1 fetch nothing more.
                                    int endindex = Convert.ToInt32(jObject2["data"]["endPageIndex"].ToString());
                                    if (endindex > 1)
                                    {
                                        for (int j = 2; j <= endindex; j++)
                                        {
                                            ys.pageIndex = j;
                                            json = JsonConvert.SerializeObject(ys);
                                            jObject2 = JObject.Parse(YSHepler.HttpPost(domain + "/yonbip/scm/pickingrequisition/list?access_token=" + token, json, "", "POST"));
                                            if (jObject2["code"].ToString() == "200")
                                            {
                                                List<InvLists> Invss = new List<InvLists>();
                                                List<InvLists> Inveints = JsonConvert.DeserializeObject<List<InvLists>>(jObject2["data"]["recordList"].ToString())
          .GroupBy(p => p.id)
          .Select(g => g.First()).ToList();
                                                BulkInsertUsers(Inveints, execurl, orgcode);
                                                sql1 = " delete " + REALConstr + ".DBO.ICSMaterialPICKTLists ";
                                                ICSHelper.ExecuteDate(constr, sql1);
                                                BulkInsertUsers1(Inveints, execurl, orgcode);
                                                sql1 = " delete " + REALConstr + ".DBO.ICSMaterialPICKLists ";
                                                ICSHelper.ExecuteDate(constr, sql1);
                                            }
                                            else
                                                throw new Exception(jObject2.ToString());
                                        }
                                    }
                                }
                                else
                                    throw new Exception(jObject2.ToString());

                            }
                            // Same sync-time update as in the unfiltered branch. It runs once,
                            // after all type names have been processed.
                            string sql = "select '" + _method + "' MTIME into  #TempPick " +
          "  delete " + REALConstr + ".DBO.ICSMaterialPICKTLists " +
          "";
                            sql = ICSHelper.Time(_class, method, orgcode, sql, "#TempPick");
                            sql = sql + "  " +
                            "DROP TABLE #TempPick " +
                            "";
                            sql = String.Format(sql, orgcode, constr1);
                            ICSHelper.ExecuteDate(constr, sql);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logs the error and continues with the next plant. Pages merged before
                        // the error remain, and the plant's sync time is unchanged.
                        log.Error(ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only when setup before the plant loop fails, such as loading the plant
                // list.
                log.Error(ex.ToString());
            }
        }


        /// <summary>
        /// Stages one page of ids into ICSMaterialPICKTLists and merges it into
        /// ICSMaterialPICKTList on YSID plus Org. Existing rows get ISIN reset to 0, and new rows
        /// are inserted with ISIN 0. The staging table is emptied first. Errors are logged and
        /// rethrown, so the caller does not advance the sync time.
        /// </summary>
        static void BulkInsertUsers(List<InvLists> users, string ORG, string WorkPoint)
        {
            try
            {
                // Uses GetYSString rather than the caller's constr. The clear, the bulk copy and
                // the merge all share this one open connection.
                string constr = ICSHelper.GetYSString();
                DataTable userTable = new DataTable();
                userTable.Columns.Add("YSID", typeof(string));
                userTable.Columns.Add("Org", typeof(string));
                userTable.Columns.Add("OrgCode", typeof(string));
                userTable.Columns.Add("CODE", typeof(string));
                // Every staged row carries ISIN 0. An empty list stages nothing, and the merge
                // then changes nothing.
                userTable.Columns.Add("ISIN", typeof(int));
                foreach(var q in users)
                {
                    userTable.Rows.Add(q.id, ORG, WorkPoint, q.code,0);
                }
                  using (SqlConnection connection = new SqlConnection(constr))
                {
                    connection.Open();
                    // Clears rows left by an earlier call or a failed run before copying, so only
                    // this page takes part in the merge.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSMaterialPICKTLists", connection))
                        clear.ExecuteNonQuery();
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        bulkCopy.DestinationTableName = "ICSMaterialPICKTLists";
                         bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");
                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");

                        bulkCopy.WriteToServer(userTable);
                    }
                    // Matched rows keep their existing OrgCode and CODE; only ISIN is reset.
                    // Target rows absent from this page are left alone, so rows are never removed
                    // here.
                    string sql = @"
                        MERGE INTO ICSMaterialPICKTList AS Target
                        USING ICSMaterialPICKTLists AS Source
                        ON Target.YSID = Source.YSID and Target.Org = Source.Org
                        WHEN MATCHED THEN
                        UPDATE SET Target.ISIN = 0
                        WHEN NOT MATCHED BY TARGET THEN
                        INSERT (YSID, Org, ISIN,OrgCode,CODE)
                        VALUES (Source.YSID, Source.Org,0, Source.OrgCode,Source.CODE);";

                    using (SqlCommand mergeCommand = new SqlCommand(sql, connection))
                    {
                        mergeCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                // Rethrown so the caller's per-plant handler skips the sync-time update.
                throw;
            }
        }

        /// <summary>
        /// Same staging and merge as BulkInsertUsers, but through ICSMaterialPICKLists into
        /// ICSMaterialPICKList, so both target tables receive identical rows from each page. Errors
        /// are logged and rethrown.
        /// </summary>
        static void BulkInsertUsers1(List<InvLists> users, string ORG, string WorkPoint)
        {
            try
            {
                string constr = ICSHelper.GetYSString();
                DataTable userTable = new DataTable();
                userTable.Columns.Add("YSID", typeof(string));
                userTable.Columns.Add("Org", typeof(string));
                userTable.Columns.Add("OrgCode", typeof(string));
                userTable.Columns.Add("CODE", typeof(string));
                userTable.Columns.Add("ISIN", typeof(int));
                foreach (var q in users)
                {
                    userTable.Rows.Add(q.id, ORG, WorkPoint, q.code, 0);
                }
                using (SqlConnection connection = new SqlConnection(constr))
                {
                    connection.Open();
                    // Clears leftover staging rows so that only this page is merged.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSMaterialPICKLists", connection))
                        clear.ExecuteNonQuery();
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        bulkCopy.DestinationTableName = "ICSMaterialPICKLists";
                        bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");
                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");

                        bulkCopy.WriteToServer(userTable);
                    }
                    // Matched rows only have ISIN reset to 0. New id and Org pairs are inserted
                    // with ISIN 0 and the staged OrgCode and CODE.
                    string sql = @"
                        MERGE INTO ICSMaterialPICKList AS Target
                        USING ICSMaterialPICKLists AS Source
                        ON Target.YSID = Source.YSID and Target.Org = Source.Org
                        WHEN MATCHED THEN
                        UPDATE SET Target.ISIN = 0
                        WHEN NOT MATCHED BY TARGET THEN
                        INSERT (YSID, Org, ISIN,OrgCode,CODE)
                        VALUES (Source.YSID, Source.Org,0, Source.OrgCode,Source.CODE);";

                    using (SqlCommand mergeCommand = new SqlCommand(sql, connection))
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
        /// Request body for the requisition list call. Json.NET serializes these public fields
        /// under their own names, so they become the JSON keys.
        /// </summary>
        public class DYS
        {
            public int pageIndex;
            public int pageSize;
            public string status;
            public string orgId;
            public List<DYSs> simpleVOs;
        }

        /// <summary>
        /// One filter condition: a field name, an operator such as gt or eq, and its value in
        /// value1.
        /// </summary>
        public class DYSs
        {
            public string field;
            public string op;
            public string value1;
        }

        /// <summary>
        /// Only id and code are read from each record. Json.NET's default settings ignore any other
        /// properties in the JSON.
        /// </summary>
        public class InvLists
        {
            public string id;
            public string code;
        }
    }
}
