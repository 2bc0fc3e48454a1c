/*
 * Pulls released production orders from the ERP web API into the local ICSMoList table, one plant
 * at a time, on a Quartz schedule. The Quartz entry point serialises runs with a static lock and
 * calls the worker. The worker reads the plant list and, for each plant, resolves the organisation
 * id and reads this job's configuration rows. It then either queries all orders audited since the
 * plant's last sync time, or queries them separately for each configured transaction type. Each
 * returned page is de-duplicated and passed to BulkInsertUsers, which stages it in ICSMoLists and
 * merges it into ICSMoList. Once every page of a plant succeeds, the window end is written back as
 * that plant's new sync time.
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
    /// Quartz job. The request and reply classes nested at the end are serialized with Newtonsoft,
    /// so their field names are the JSON property names on the wire.
    /// </summary>
    public class ICSMoList:IJob
    {       
       
        /// <summary>
        /// Static, so one lock object is shared by every instance of this job in the process. A
        /// trigger that fires while a run is in progress blocks until that run finishes instead of
        /// running alongside it.
        /// </summary>
        static object key = new object();
        private static log4net.ILog log = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Runs the whole sync synchronously inside the lock and then returns an already completed
        /// task. Exceptions are logged here and not passed back to the scheduler.
        /// </summary>
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {            
            try
            {
                lock (key)
                {
                    // Marker lines before and after the run make overlapping or unfinished runs
                    // visible in the log.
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
        /// Does one run across all plants. ECI_DB is used as the database-name prefix in the
        /// staging deletes. conn serves the plant list, the configuration rows, the last-time read
        /// and the sync-time write.
        /// </summary>
        public void Execute()
        {            
            try
            {
                string ECI_DB = ICSHelper.GetCESCConnectString();
                string conn = ICSHelper.GetConnectString();
                string NameSpace = this.GetType().Namespace;
                // One row per plant, and each row's WorkPointCode drives everything inside the
                // loop.
                DataTable ERPDB = ICSHelper.GetERPDB(conn);
                foreach (DataRow dr in ERPDB.Rows)
                {
                    // This per-plant try means an exception ends only the current plant. Pages
                    // already merged for that plant stay merged, but its sync time is not
                    // advanced, so the next run queries the same window again.
                    try
                    {
                        // Configured SQL text, formatted with the plant code. It is later passed
                        // as argument {1} when the sync-time statement is formatted.
                        string sqltext = ICSHelper.GetConfigString()["ERPDB"];
                        string WorkPointCode = dr["WorkPointCode"].ToString();
                        // Key under which the sync time is stored: the class name plus the plant
                        // code, so each plant keeps its own time.
                        string Method = this.GetType().Name + WorkPointCode;
                        sqltext = string.Format(sqltext, WorkPointCode);
                        string YS_URL = "";
                        string auth_token = "";
                        List<string> LabelConfs = new List<string>();
                        // A fresh token is fetched for each plant and sent as a query parameter on
                        // every request below.
                        auth_token= YSHepler.GetToken();
                        YS_URL = YSHepler.GetSELECTURL();
                        // Start of the query window: the stored last sync time from the first
                        // returned row. If it does not parse, Convert.ToDateTime throws further
                        // down and the plant is skipped.
                        string lasttime = ICSHelper.GetlastTime(conn, NameSpace, Method, WorkPointCode, "","#TempMFR").Rows[0]["DateTime"].ToString();

                        Dictionary<string, string> Channels = new Dictionary<string, string>();
                        string orgId = "";
                        YSHepler.ORG org = new YSHepler.ORG();
                        org.includeDisabled = true;
                        org.code = new string[] { WorkPointCode };
                        string json = JsonConvert.SerializeObject(org);
                        // The plant code is resolved to the ERP organisation id. Disabled
                        // organisations are included. On a non-200 reply the plant is skipped and its
                        // sync time stays.
                        JObject jsonObject = JObject.Parse(YSHepler.HttpPost(YS_URL + "/yonbip/digitalModel/queryOrgFuncList?access_token=" + auth_token, json, "", "POST"));
                        if (jsonObject["code"].ToString() == "200")
                        {
                            orgId = jsonObject["data"][0]["orgId"].ToString();
                        }
                        else
                            throw new Exception(jsonObject.ToString());

                        // Cleared so that the transaction-type tree request below is posted with
                        // an empty body.
                        json = "";


                        // Id of the matched transaction-type node. It stays empty if the tree call
                        // fails or nothing matches, and is then sent as an empty path.
                        string id = "";

                        // These configuration rows hold the transaction-type settings for this job.
                        // With no row, no group is matched and no type names are configured.
                        DataTable D = ICSHelper.getYS(conn, this.GetType().Name);

                        // Unlike the other calls, a non-200 reply here throws nothing; id simply
                        // stays empty.
                        jsonObject = JObject.Parse(YSHepler.HttpPost(YS_URL + "/yonbip/digitalModel/transtype/tree?access_token=" + auth_token, json, "", "POST"));
                        if (jsonObject["code"].ToString() == "200")
                        {                        
                            foreach (var item in jsonObject["data"])
                            {
                                // Only the top-level node with this fixed name is searched. Only
                                // its grandchildren are compared with F_Define1 of the first
                                // configuration row, and if several match, the last one wins.
                                if (item["name"].ToString() == "生产制造")
                                {
                                    foreach (var i in item["children"])
                                    {

                                        foreach (var j in i["children"])
                                        {
                                        
                                            if (D.Rows.Count > 0 && j["name"].ToString() == D.Rows[0]["F_Define1"].ToString())
                                            {
                                                id = j["id"].ToString();
                                            }
                                        }
                                   
                                    }
                                }
                            }


                        }
                 
                    
                        // Transaction-type names are collected from F_Define2 to F_Define4 of
                        // every configuration row, with empty values dropped. For example, two
                        // rows with two names each give four entries, queried one after another.
                        // An empty list selects the unfiltered query.
                        List<string> processorders = new List<string>();
                        foreach (DataRow item in D.Rows)
                        {
                            if (item["F_Define2"].ToString() != "")                        
                            {
                                processorders.Add(item["F_Define2"].ToString());
                            }
                            if (item["F_Define3"].ToString() != "")
                            {
                                processorders.Add(item["F_Define3"].ToString());
                            }
                            if (item["F_Define4"].ToString() != "")
                            {
                                processorders.Add(item["F_Define4"].ToString());
                            }
                        }
                        if (processorders.Count == 0)
                        {
                            // Request body: status "1", this organisation, and the audit window
                            // from the last sync time to now. simpleVOs stays null, which
                            // Newtonsoft writes out as null, so no type condition is sent.
                            DYS InvList = new DYS();                      
                            InvList.pageSize = 500;
                            InvList.pageIndex = 1;
                            InvList.status = "1";
                            InvList.orgId = orgId;
                            simple s = new simple();
                            s.open_auditTime_begin = Convert.ToDateTime(lasttime).ToString("yyyy-MM-dd HH:mm:ss");
                            // The window end is fixed once here. Every page of this query uses the
                            // same window, and this same value becomes the new sync time.
                            s.open_auditTime_end = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            InvList.simple = s;
                            json = JsonConvert.SerializeObject(InvList);
                            jsonObject = JObject.Parse(YSHepler.HttpPost(YS_URL + "/yonbip/mfg/productionorder/list?access_token=" + auth_token, json, "", "POST"));
                            if (jsonObject["code"].ToString() == "200")
                            {
                                List<InvLists> UList = new List<InvLists>();
                                // Each page is de-duplicated by id before staging; duplicates would
                                // make the merge source hold two rows for one target and fail. A
                                // non-200 reply skips the plant, and its sync time stays.
                                BulkInsertUsers(((((List<InvLists>)JsonConvert.DeserializeObject<List<ICSMoList.InvLists>>(jsonObject["data"]["recordList"].ToString())).GroupBy(p => p.id)).Select(g => g.First()).ToList()), orgId, WorkPointCode);
                                // The staging table in the ECI_DB database is emptied again after
                                // each page.
                                String MMM = " delete " + ECI_DB + ".DBO.ICSMoLists ";
                                ICSHelper.ExecuteDate(conn, MMM);
                                // Page count taken from the first reply. If it reports
                                // endPageIndex 3, pages 2 and 3 are fetched below with the same
                                // body, with only pageIndex changed. A value of 0 or 1 skips the
                                // loop.
                                int TotalPage = Convert.ToInt32(jsonObject["data"]["endPageIndex"].ToString());
                                if (TotalPage > 1)
                                {
                                    for (Int32 page = 2; page <= TotalPage; page++)
                                    {
                                        // The body object is reused, so the window and the filter
                                        // stay identical across pages.
                                        InvList.pageIndex = page;
                                        json = JsonConvert.SerializeObject(InvList);
                                        jsonObject = JObject.Parse(YSHepler.HttpPost(YS_URL + "/yonbip/mfg/productionorder/list?access_token=" + auth_token, json, "", "POST"));

                                        if (jsonObject["code"].ToString() == "200")
                                        {
                                            UList = new List<InvLists>();
                                            BulkInsertUsers(((((List<InvLists>)JsonConvert.DeserializeObject<List<ICSMoList.InvLists>>(jsonObject["data"]["recordList"].ToString())).GroupBy(p => p.id)).Select(g => g.First()).ToList()), orgId, WorkPointCode);
                                            MMM = " delete " + ECI_DB + ".DBO.ICSMoLists ";
                                            ICSHelper.ExecuteDate(conn, MMM);
                                        }
                                        else
                                            throw new Exception(jsonObject.ToString());
                                    }
                                }
                            }
                            else
                                throw new Exception(jsonObject.ToString());
                            // The window end goes into #TempMO as MTIME, and the staging table is
                            // emptied once more.
                            string SQLtext = "select '" + s.open_auditTime_end + "' MTIME into  #TempMO   delete " + ECI_DB + ".DBO.ICSMoLists ";
                        
                            // The SQL is handed to ICSHelper.Time together with this plant's key
                            // and the temp table name.
                            SQLtext = ICSHelper.Time(NameSpace, Method, WorkPointCode, SQLtext, "#TempMO");
                            SQLtext += "  DROP TABLE #TempMO ";
                            // Any {0} and {1} in the assembled text receive the plant code and the
                            // configured ERPDB text. The whole batch runs as one statement on
                            // conn.
                            SQLtext = string.Format(SQLtext, WorkPointCode, sqltext);
                            ICSHelper.ExecuteDate(conn, SQLtext);
                        }
                        else
                        {
                            // One window end for all types, stored once after all of them.
                            string auditTime_end = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                            foreach (var i in processorders)
                            {
                                // Reset for each type name, so an id found for an earlier name
                                // cannot carry over.
                                string transTypeId = "";
                                YSHepler.Date da = new YSHepler.Date();
                                da.path = id;
                                YSHepler.page pg = new YSHepler.page();
                                pg.pageSize = 500;
                                pg.pageIndex = 1;
                                da.page = pg;
                                // Lists the transaction types under the node id found in the tree.
                                // Only the first page of 500 is requested.
                                json = JsonConvert.SerializeObject(da);

                                jsonObject = JObject.Parse(YSHepler.HttpPost(YS_URL + "/yonbip/digitalModel/transtype/list?access_token=" + auth_token, json, "", "POST"));
                                if (jsonObject["code"].ToString() == "200")
                                {
                                    foreach (var item in jsonObject["data"]["recordList"])
                                    {                                    
                                        // Matching is on the zh_CN name and enabled state only. Only
                                        // the first 500 types are listed, and if none match, the
                                        // plant is skipped and its sync time stays.
                                        if (item["name"]["zh_CN"].ToString() == i && item["enable"].ToString() == "1")
                                        {
                                            // If several enabled types share the name, the last
                                            // one listed wins.
                                            transTypeId = item["id"].ToString();                                                                               
                                        }
                                    }
                                }
                                else
                                    throw new Exception(jsonObject.ToString());
                                // An unknown name throws before any orders are queried for it.
                                // Types handled earlier stay merged, but the sync time is not
                                // written.
                                if (transTypeId == "")
                                    throw new Exception("未找到交易类型：" + i);





                                // Same body as the unfiltered query, plus one simpleVOs condition
                                // restricting orders to this transaction type id.
                                DYS InvList = new DYS();
                                InvList.pageSize = 500;
                                InvList.pageIndex = 1;
                                InvList.status = "1";
                                InvList.orgId = orgId;
                                simple s = new simple();
                                s.open_auditTime_begin = Convert.ToDateTime(lasttime).ToString("yyyy-MM-dd HH:mm:ss");
                                // Shared end, so every type covers the same window and the stored
                                // time matches all of them.
                                s.open_auditTime_end = auditTime_end;
                                InvList.simple = s;
                                List<DYSs> Q = new List<DYSs>();

                                DYSs D1 = new DYSs();
                                D1.field = "transTypeId";
                                D1.op = "eq";
                                D1.value1 = transTypeId;
                                Q.Add(D1);
                                InvList.simpleVOs = Q;

                                json = JsonConvert.SerializeObject(InvList);
                                jsonObject = JObject.Parse(YSHepler.HttpPost(YS_URL + "/yonbip/mfg/productionorder/list?access_token=" + auth_token, json, "", "POST"));
                                if (jsonObject["code"].ToString() == "200")
                                {
                                    List<InvLists> UList = new List<InvLists>();
                                    // De-duplication is per page only. An order returned on two
                                    // pages, or under two types, is staged twice; the merge then
                                    // finds it already in ICSMoList and only resets ISIN.
                                    BulkInsertUsers(((((List<InvLists>)JsonConvert.DeserializeObject<List<ICSMoList.InvLists>>(jsonObject["data"]["recordList"].ToString())).GroupBy(p => p.id)).Select(g => g.First()).ToList()), orgId, WorkPointCode);
                                    String MMM = " delete " + ECI_DB + ".DBO.ICSMoLists ";
                                    ICSHelper.ExecuteDate(conn, MMM);
                                    // Paging works as in the unfiltered branch: pages 2 to
                                    // endPageIndex, each with the same type filter and window.
                                    int TotalPage = Convert.ToInt32(jsonObject["data"]["endPageIndex"].ToString());
                                    if (TotalPage > 1)
                                    {
                                        for (Int32 page = 2; page <= TotalPage; page++)
                                        {
                                            InvList.pageIndex = page;
                                            json = JsonConvert.SerializeObject(InvList);
                                            jsonObject = JObject.Parse(YSHepler.HttpPost(YS_URL + "/yonbip/mfg/productionorder/list?access_token=" + auth_token, json, "", "POST"));

                                            if (jsonObject["code"].ToString() == "200")
                                            {
                                                UList = new List<InvLists>();
                                                BulkInsertUsers(((((List<InvLists>)JsonConvert.DeserializeObject<List<ICSMoList.InvLists>>(jsonObject["data"]["recordList"].ToString())).GroupBy(p => p.id)).Select(g => g.First()).ToList()), orgId, WorkPointCode);
                                                MMM = " delete " + ECI_DB + ".DBO.ICSMoLists ";
                                                ICSHelper.ExecuteDate(conn, MMM);
                                            }
                                            else
                                                throw new Exception(jsonObject.ToString());
                                        }
                                    }
                                }
                                else
                                    throw new Exception(jsonObject.ToString());
                            }
                            // The sync time is written once, after every transaction type succeeded,
                            // with the window end they all shared.
                            string SQLtext = "select '" + auditTime_end + "' MTIME into  #TempMO   delete " + ECI_DB + ".DBO.ICSMoLists ";

                            SQLtext = ICSHelper.Time(NameSpace, Method, WorkPointCode, SQLtext, "#TempMO");
                            SQLtext += "  DROP TABLE #TempMO ";
                            SQLtext = string.Format(SQLtext, WorkPointCode, sqltext);
                            ICSHelper.ExecuteDate(conn, SQLtext);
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
                // A failing plant is logged in the loop and the other plants go on; only an
                // exception outside the plants ends here.
                log.Error(ex.ToString());
            }

            
        }

        /// <summary>
        /// Stages one page of orders in ICSMoLists with bulk copy, then merges it into ICSMoList on
        /// YSID and Org. Rows that already exist get ISIN reset to 0, and new rows are inserted
        /// with ISIN 0. Other columns of existing rows are not updated. Failures are logged and
        /// rethrown, so the caller does not advance the sync time.
        /// </summary>
        private static void BulkInsertUsers(List<InvLists> users, string ORG,string WorkPoint)
        {
            try
            {
                // Staging and merge both use this connection string, which is separate from conn,
                // and run on one open connection.
                string YSConn = ICSHelper.GetYSString();
                // Column names match the staging table, so the explicit mappings below line up by
                // name.
                DataTable dt = new DataTable();
                dt.Columns.Add("YSID", typeof(string));
                dt.Columns.Add("Org", typeof(string));
                dt.Columns.Add("OrgCode", typeof(string));
                dt.Columns.Add("CODE", typeof(string));
                dt.Columns.Add("DepCode", typeof(string));
                dt.Columns.Add("ISIN", typeof(int));

                foreach (var user in users)
                {

                    // The order id becomes YSID, the resolved organisation id becomes Org, the
                    // plant code becomes OrgCode, and the production department id becomes
                    // DepCode; ISIN starts at 0.
                    dt.Rows.Add(user.id, ORG, WorkPoint, user.code, user.productionDepartmentId,0);
                }

                using (SqlConnection connection = new SqlConnection(YSConn))
                {

                    connection.Open();
                    // Emptied first so rows left over from an earlier page or run are not merged
                    // again.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSMoLists", connection))
                        clear.ExecuteNonQuery();


                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        bulkCopy.DestinationTableName = "ICSMoLists";


                        bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");
                        bulkCopy.ColumnMappings.Add("DepCode", "DepCode");
                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");




                        // An empty page writes no rows, and the merge then changes nothing.
                        bulkCopy.WriteToServer(dt);
                    }
                    // The merge reads the whole staging table, which was emptied above, so only
                    // this page is merged.
                    using (SqlCommand command = new SqlCommand(@"
                        MERGE INTO ICSMoList AS Target
                        USING ICSMoLists AS Source
                        ON Target.YSID = Source.YSID and Target.Org = Source.Org
                        WHEN MATCHED THEN
                        UPDATE SET Target.ISIN = 0
                        WHEN NOT MATCHED BY TARGET THEN
                        INSERT (YSID, Org, ISIN,OrgCode,CODE,DepCode)
                        VALUES (Source.YSID, Source.Org,0, Source.OrgCode,Source.CODE,Source.DepCode);", connection))
                    {
                        // Runs after the bulk copy on the same connection, so it sees exactly the
                        // rows just written.
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged here and rethrown, so the caller's per-plant catch stops the plant before
                // its sync time is written.
                log.Error(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Body for the production-order list call. Its field names are serialized as they stand,
        /// so renaming one changes the request.
        /// </summary>
        public class DYS
        {
            public int pageIndex;
            public int pageSize;
            public string status;
            public string orgId;
            /// <summary>
            /// Audit-time window for the query, filled by the caller for each request.
            /// </summary>
            public simple simple;

            /// <summary>
            /// Optional filter conditions. Left null in the unfiltered query, and given one entry
            /// when querying by transaction type.
            /// </summary>
            public List<DYSs> simpleVOs;
        }

        /// <summary>
        /// One filter condition in simpleVOs: a field, an operator and a first value. Here it is
        /// used as transTypeId eq the resolved id.
        /// </summary>
        public class DYSs
        {
            public string field;
            public string op;
            public string value1;
        }

        /// <summary>
        /// Both ends of the window are strings in "yyyy-MM-dd HH:mm:ss" form, set by the caller.
        /// </summary>
        public class simple
        {
            public string open_auditTime_begin;
            public string open_auditTime_end;
        }

        /// <summary>
        /// Only these three properties are read from each record; Newtonsoft ignores the other
        /// properties in the reply by default.
        /// </summary>
        public class InvLists
        {
            /// <summary>
            /// Order id, used both as the de-duplication key and as YSID in the merge.
            /// </summary>
            public string id;
            public string code;
            /// <summary>
            /// Written to DepCode as it arrives from the reply, without any lookup.
            /// </summary>
            public string productionDepartmentId;
        }

    }
}
