/*
 * Copies arrive orders from the cloud ERP into the local ICSODeliveryNoticeList table, once for
 * each plant listed in the local configuration. For each plant, the job resolves the organisation
 * ID and reads that plant's last sync time. It then pages through the arriveorder list for records
 * whose pubts is newer than that time, either unfiltered or once per configured transaction type.
 * Each page is deduplicated, bulk-copied into the ICSODeliveryNoticeLists staging table and merged
 * into the target table. The run start time becomes the plant's new sync time only after all of
 * its pages have merged.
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

namespace BrilaTro.FromERP.YS
{
    /// <summary>
    /// Quartz job entry point. Both Execute overloads write to the same static logger, and each
    /// plant is handled inside its own try block.
    /// </summary>
    public class ICSODeliveryNoticeList : IJob
    {

        /// <summary>
        /// Static, so it is shared by every instance of the job. Overlapping triggers in the same
        /// process run one after another rather than at the same time.
        /// </summary>
        private static Object key = new Object();
        /// <summary>
        /// Logger named after the declaring class. Both Execute overloads and BulkInsertUsers write
        /// to it.
        /// </summary>
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static string url = "";
        /// <summary>
        /// Any exception is logged here and a completed task is still returned. Quartz therefore
        /// never sees a failed run; the log is the only record of a failure.
        /// </summary>
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {

                // The whole synchronous pass, across every plant, runs while the static key is
                // held.
                lock (key)
                {
                    log.Info("开始……………………………………………………………………");

                    // The parameterless overload does all the work synchronously on the Quartz
                    // thread.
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
        /// Runs one sync pass for every plant returned by GetERPDB. A plant that fails is logged
        /// and skipped without a new sync time; the plants after it still run.
        /// </summary>
        public void Execute()
        {
            try
            {
                // Database name that prefixes the staging-table deletes, as in
                // "<ICSDB>.DBO.ICSODeliveryNoticeLists". It is not a connection string.
                string ICSDB = ICSHelper.GetCESCConnectString();

                string time;
                #region 公共
                // Captured once, before any plant or query. Every plant in this pass records this
                // same moment as its new sync time. A record modified while the pass runs has a
                // pubts later than it and is picked up next time.
                time = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string ICSConnectString = ICSHelper.GetConnectString();
                // The namespace string, paired with scode, keys the sync-time row read by
                // GetlastTime and written by ICSHelper.Time.
                string Typename = this.GetType().Namespace;
                #endregion
                // One row per plant. Its WorkPointCode column drives the org lookup, the sync-time
                // key and the YSDB name.
                DataTable ICSERPDB = ICSHelper.GetERPDB(ICSConnectString);
                foreach (DataRow IDERP in ICSERPDB.Rows)
                {
                    try
                    {
                        #region 参数
                        string tok = "";
                        string YSURL = "";
                        // Configured pattern for the ERP database name. The {0} placeholder is
                        // filled with the plant code two lines below.
                        string YSDB = ICSHelper.GetConfigString()["ERPDB"];
                        string WorkPoint = IDERP["WorkPointCode"].ToString();
                        // Per-plant sync key. For plant code "P1" it becomes
                        // "ICSODeliveryNoticeListP1", so each plant keeps its own last time.
                        string scode = this.GetType().Name + WorkPoint;
                        YSDB = string.Format(YSDB, WorkPoint);
                        #endregion

                        #region 连接云平台

                        List<string> list = new List<string>();
                        // A fresh token and base URL are fetched for every plant. All calls for
                        // that plant reuse them.
                        tok = YSHepler.GetToken();
                        YSURL = YSHepler.GetSELECTURL();
                        Dictionary<string, string> json = new Dictionary<string, string>();
                        #endregion
                        // Takes the DateTime column of the first returned row. The value must
                        // parse with Convert.ToDateTime, because both query branches convert it
                        // before sending.
                        string lasttime = ICSHelper.GetlastTime(ICSConnectString, Typename, scode, WorkPoint, "", "#ICSDelive").Rows[0]["DateTime"].ToString();

                        //查询组织树
                        #region 组织树及模块树（获取所属组织ID及生产制造模块树ID）
                        string ORG = "";
                        YSHepler.ORG ORGjson = new YSHepler.ORG();
                        ORGjson.includeDisabled = true;
                        string[] ORGcode = new string[] { WorkPoint };
                        ORGjson.code = ORGcode;
                        string datass = JsonConvert.SerializeObject(ORGjson);
                        // Looks up the organisation whose code equals the plant code, disabled
                        // ones included. The request body is the serialized ORG object.
                        JObject GetORGs = JObject.Parse(YSHepler.HttpPost(YSURL + "/yonbip/digitalModel/queryOrgFuncList?access_token=" + tok, datass, "", "POST"));
                        // If the org lookup fails, the plant is skipped and keeps its sync time.
                        if (GetORGs["code"].ToString() == "200")
                        {
                            // Only the first returned organisation is used. Its ID filters every
                            // arriveorder query for this plant.
                            ORG = GetORGs["data"][0]["orgId"].ToString();
                        }
                        else
                            throw new Exception(GetORGs.ToString());


                        // The transaction-type tree request is sent with an empty body.
                        datass = "";

                        string Transtype = "";
                        // Configuration rows for this job, looked up by class name. F_Define1 on
                        // the first row names the tree node to pick, and F_Define2 to F_Define4 on
                        // every row list the transaction types to query.
                        DataTable DceliveryNotice = ICSHelper.getYS(ICSConnectString, this.GetType().Name);
                        // Walks the tree three levels deep: the module node, its children, then
                        // their children. Only the third level is matched against the configured
                        // name.
                        JObject gettranstype = JObject.Parse(YSHepler.HttpPost(YSURL + "/yonbip/digitalModel/transtype/tree?access_token=" + tok, datass, "", "POST"));
                        // A non-200 answer here is not an error. Transtype simply stays empty and
                        // is later sent as an empty path.
                        if (gettranstype["code"].ToString() == "200")//获取成功
                        {
                            foreach (JToken jT in gettranstype["data"])
                            {
                                if (jT["name"].ToString() == "生产制造")
                                {
                                    foreach (JToken jC in jT["children"])
                                    {

                                        foreach (JToken jCS in jC["children"])
                                        {
                                            // Without a config row no node matches. If several tree
                                            // nodes share the name, the last one wins.
                                            if (DceliveryNotice.Rows.Count > 0 && jCS["name"].ToString() == DceliveryNotice.Rows[0]["F_Define1"].ToString())
                                            {
                                                Transtype = jCS["id"].ToString();
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        #endregion

                        #region 拼接参数

                        // Collects every non-empty F_Define2/3/4 value across all config rows, in
                        // row order. Duplicate names are kept, so the same type would be queried
                        // twice.
                        List<string> fields = new List<string>();
                        foreach (DataRow dr in DceliveryNotice.Rows)
                        {
                            if (dr["F_Define2"].ToString() != "")
                            {
                                fields.Add(dr["F_Define2"].ToString());
                            }
                            if (dr["F_Define3"].ToString() != "")
                            {
                                fields.Add(dr["F_Define3"].ToString());
                            }
                            if (dr["F_Define4"].ToString() != "")
                            {
                                fields.Add(dr["F_Define4"].ToString());
                            }
                        }
                        #endregion


                        // With no type names configured, one unfiltered query covers all arrive
                        // orders of the org. Otherwise a separate query runs for each named type.
                        if (fields.Count == 0)
                        {
                            #region 查询表体
                            DYS jsonDYS = new DYS();
                            List<DYSs> jsonDYSs = new List<DYSs>();
                            List<DYSq> jsonDYSq = new List<DYSq>();  //条件

                            // 200 records per page. Paging is driven by the endPageIndex the first
                            // response reports.
                            jsonDYS.pageSize = 200;
                            jsonDYS.pageIndex = 1;
                            jsonDYS.isSum = true;

                            DYSs jsonDYSt = new DYSs();
                            // Only records published strictly after the last sync time are
                            // requested, so a record stamped exactly at that time is not fetched
                            // again.
                            jsonDYSt.field = "pubts";
                            jsonDYSt.op = "gt";
                            jsonDYSt.value1 = Convert.ToDateTime(lasttime).ToString("yyyy-MM-dd HH:mm:ss");
                            jsonDYSs.Add(jsonDYSt);

                            DYSs jsonDYSt2 = new DYSs();
                            jsonDYSt2.field = "status";
                            jsonDYSt2.op = "eq";
                            // Restricts the query to records whose status equals "1".
                            jsonDYSt2.value1 = "1";
                            jsonDYSs.Add(jsonDYSt2);

                            DYSs jsonDYSt4 = new DYSs();
                            jsonDYSt4.field = "orgId";
                            jsonDYSt4.op = "eq";
                            // Limits the query to the organisation resolved above. An empty ORG is
                            // impossible here, because a failed lookup already threw.
                            jsonDYSt4.value1 = ORG;
                            jsonDYSs.Add(jsonDYSt4);

                            DYSq dYSq = new DYSq();
                            // Newest modification first. Because the list is filtered by pubts but
                            // sorted by modifyTime, page boundaries follow modification order.
                            dYSq.field = "modifyTime";
                            dYSq.order = "desc";
                            jsonDYSq.Add(dYSq);
                            jsonDYS.simpleVOs = jsonDYSs;
                            jsonDYS.queryOrders = jsonDYSq;
                            string datas = JsonConvert.SerializeObject(jsonDYS);
                            // First page. Its response supplies both the records and the total
                            // page count.
                            JObject dataJsons = JObject.Parse(YSHepler.HttpPost(YSURL + "/yonbip/mfg/arriveorder/list?access_token=" + tok, datas, "", "POST"));
                            if (dataJsons["code"].ToString() == "200")//获取成功
                            {
                                List<InvLists> invLists = new List<InvLists>();
                                JToken DeliveryNoticeLists = dataJsons["data"]["recordList"];
                                // Removes repeated ids within this page, keeping the first
                                // occurrence. For example, ids A, A, B give A and B. Duplicates
                                // across pages are left to the MERGE, which matches on YSID and
                                // Org.
                                BulkInsertUsers(
                                JsonConvert.DeserializeObject<List<InvLists>>(DeliveryNoticeLists.ToString())
                                .GroupBy(p => p.id)
                                .Select(g => g.First())
                                .ToList(),
                                ORG,
                                WorkPoint
                                );
                                // Empties the staging table once the page has merged, so no rows
                                // carry over into the next BulkInsertUsers call or the next plant.
                                string createorder = " delete " + ICSDB + ".DBO.ICSODeliveryNoticeLists ";
                                ICSHelper.ExecuteDate(ICSConnectString, createorder);
                                // The last page number. For example, a value of 3 makes the loop
                                // below request pages 2 and 3; a value of 1 or less skips the
                                // loop.
                                int Number = Convert.ToInt32(dataJsons["data"]["endPageIndex"].ToString());
                                if (Number > 1) //分页
                                {
                                    // Reuses the same request object and changes only pageIndex,
                                    // so every page keeps identical filters and sort order.
                                    for (int i = 2; i <= Number; i++)
                                    {
                                        jsonDYS.pageIndex = i;
                                        datas = JsonConvert.SerializeObject(jsonDYS);
                                        dataJsons = JObject.Parse(YSHepler.HttpPost(YSURL + "/yonbip/mfg/arriveorder/list?access_token=" + tok, datas, "", "POST"));
                                        // A page that does not return code 200 stops this plant
                                        // before its sync time is recorded.
                                        if (dataJsons["code"].ToString() == "200")//获取成功
                                        {
                                            invLists = new List<InvLists>();
                                            DeliveryNoticeLists = dataJsons["data"]["recordList"];
                                            BulkInsertUsers(
                                            JsonConvert.DeserializeObject<List<InvLists>>(DeliveryNoticeLists.ToString())
                                            .GroupBy(p => p.id)
                                            .Select(g => g.First())
                                            .ToList(),
                                             ORG,
                                            WorkPoint
                                            );

                                            createorder = " delete " + ICSDB + ".DBO.ICSODeliveryNoticeLists ";
                                            ICSHelper.ExecuteDate(ICSConnectString, createorder);
                                        }
                                        else
                                            throw new Exception(dataJsons.ToString());
                                    }
                                }

                            }
                            else
                                throw new Exception(dataJsons.ToString());
                            // Records the run time as this plant's new watermark, via a temp table
                            // that ICSHelper.Time reads from. It also clears the staging table again.
                            // This runs only after every page was merged.
                            string Time = "select '" + time + "' MTIME into  #ICSDelive   delete " + ICSDB + ".DBO.ICSODeliveryNoticeLists ";
                            // ICSHelper.Time wraps the temp-table SQL into the statement that
                            // stores the sync time under Typename and scode.
                            Time = ICSHelper.Time(Typename, scode, WorkPoint, Time, "#ICSDelive");
                            Time += "  DROP TABLE #ICSDelive ";
                            // Fills placeholders in the SQL built by ICSHelper.Time with the plant
                            // code as {0} and the ERP database name as {1}.
                            Time = string.Format(Time, WorkPoint, YSDB);
                            ICSHelper.ExecuteDate(ICSConnectString, Time);
                            #endregion
                        }
                        else
                        {
                            #region 查找指定单据类型
                            // Each configured type name gets its own lookup and its own full paged
                            // query. All of them use the same lasttime.
                            foreach (var field in fields)
                            {
                                string search = "";
                                // The tree node ID found earlier is sent as the path under which
                                // the type list is searched.
                                YSHepler.Date DVend = new YSHepler.Date();
                                DVend.path = Transtype;
                                YSHepler.page DVpage = new YSHepler.page();
                                // Only the first page of up to 500 types under that node is
                                // searched for the name.
                                DVpage.pageSize = 500;
                                DVpage.pageIndex = 1;
                                DVend.page = DVpage;
                                datass = JsonConvert.SerializeObject(DVend);
                                // The per-field type list reuses the gettranstype variable. The
                                // tree response is no longer needed at this point.
                                gettranstype = JObject.Parse(YSHepler.HttpPost(YSURL + "/yonbip/digitalModel/transtype/list?access_token=" + tok, datass, "", "POST"));
                                if (gettranstype["code"].ToString() == "200")//获取成功
                                {
                                    foreach (JToken jC in gettranstype["data"]["recordList"])
                                    {
                                        // Matches on the zh_CN name and requires the type to be
                                        // enabled. If nothing matches, the plant is skipped and keeps
                                        // its sync time.
                                        if (jC["name"]["zh_CN"].ToString() == field & jC["enable"].ToString() == "1")
                                        {
                                            search = jC["id"].ToString();
                                        }
                                    }
                                }
                                else
                                    throw new Exception(gettranstype.ToString());
                                // An unmatched name aborts the whole plant. Types already merged
                                // for it stay in the table, but no sync time is recorded, so they
                                // are fetched again next pass.
                                if (search == "")
                                    throw new Exception("未找到交易类型：" + field);
                                #region 表体查询

                                DYS jsonDYS = new DYS();
                                List<DYSs> jsonDYSs = new List<DYSs>();
                                List<DYSq> jsonDYSq = new List<DYSq>();  //条件

                                jsonDYS.pageSize = 200;
                                jsonDYS.pageIndex = 1;
                                jsonDYS.isSum = true;

                                DYSs jsonDYSt = new DYSs();
                                jsonDYSt.field = "pubts";
                                jsonDYSt.op = "gt";
                                jsonDYSt.value1 = Convert.ToDateTime(lasttime).ToString("yyyy-MM-dd HH:mm:ss");
                                jsonDYSs.Add(jsonDYSt);

                                DYSs jsonDYSt2 = new DYSs();
                                jsonDYSt2.field = "status";
                                jsonDYSt2.op = "eq";
                                jsonDYSt2.value1 = "1";
                                jsonDYSs.Add(jsonDYSt2);

                                DYSs jsonDYSt4 = new DYSs();
                                jsonDYSt4.field = "orgId";
                                jsonDYSt4.op = "eq";
                                jsonDYSt4.value1 = ORG;
                                jsonDYSs.Add(jsonDYSt4);

                                DYSs jsonDYSt5 = new DYSs();
                                // The extra condition, compared with the unfiltered branch. It
                                // limits results to the transaction type whose ID was just found.
                                jsonDYSt5.field = "transTypeId";
                                jsonDYSt5.op = "eq";
                                jsonDYSt5.value1 = search;
                                jsonDYSs.Add(jsonDYSt5);

                                DYSq dYSq = new DYSq();
                                dYSq.field = "modifyTime";
                                dYSq.order = "desc";
                                jsonDYSq.Add(dYSq);
                                jsonDYS.simpleVOs = jsonDYSs;
                                jsonDYS.queryOrders = jsonDYSq;
                                string datas = JsonConvert.SerializeObject(jsonDYS);
                                // Same arriveorder list call and paging as the unfiltered branch,
                                // now narrowed to one transaction type.
                                JObject dataJsons = JObject.Parse(YSHepler.HttpPost(YSURL + "/yonbip/mfg/arriveorder/list?access_token=" + tok, datas, "", "POST"));
                                if (dataJsons["code"].ToString() == "200")//获取成功
                                {
                                    List<InvLists> invLists = new List<InvLists>();
                                    JToken DeliveryNoticeLists = dataJsons["data"]["recordList"];
                                    BulkInsertUsers(
                                    JsonConvert.DeserializeObject<List<InvLists>>(DeliveryNoticeLists.ToString())
                                    .GroupBy(p => p.id)
                                    .Select(g => g.First())
                                    .ToList(),
                                    ORG,
                                    WorkPoint
                                    );

                                    string createorder = " delete " + ICSDB + ".DBO.ICSODeliveryNoticeLists ";
                                    ICSHelper.ExecuteDate(ICSConnectString, createorder);
                                    // The page count is per type. For example, a type reporting 2
                                    // gets one more request for page 2.
                                    int Number = Convert.ToInt32(dataJsons["data"]["endPageIndex"].ToString());
                                    if (Number > 1) //分页
                                    {
                                        for (int i = 2; i <= Number; i++)
                                        {
                                            jsonDYS.pageIndex = i;
                                            datas = JsonConvert.SerializeObject(jsonDYS);
                                            dataJsons = JObject.Parse(YSHepler.HttpPost(YSURL + "/yonbip/mfg/arriveorder/list?access_token=" + tok, datas, "", "POST"));
                                            if (dataJsons["code"].ToString() == "200")//获取成功
                                            {
                                                invLists = new List<InvLists>();
                                                DeliveryNoticeLists = dataJsons["data"]["recordList"];
                                                BulkInsertUsers(
                                                JsonConvert.DeserializeObject<List<InvLists>>(DeliveryNoticeLists.ToString())
                                                .GroupBy(p => p.id)
                                                .Select(g => g.First())
                                                .ToList(),
                                                ORG,
                                                WorkPoint
                                                );

                                                createorder = " delete " + ICSDB + ".DBO.ICSODeliveryNoticeLists ";
                                                ICSHelper.ExecuteDate(ICSConnectString, createorder);
                                            }
                                            else
                                                throw new Exception(dataJsons.ToString());
                                        }
                                    }

                                }
                                else
                                    throw new Exception(dataJsons.ToString());
                            #endregion
                            }
                            // The watermark is written once, after every document type succeeded.
                            // Every type is queried from the same lasttime read at the start of this
                            // plant.
                            string Time = "select '" + time + "' MTIME into  #ICSDelive   delete " + ICSDB + ".DBO.ICSODeliveryNoticeLists ";
                            Time = ICSHelper.Time(Typename, scode, WorkPoint, Time, "#ICSDelive");
                            Time += "  DROP TABLE #ICSDelive ";
                            Time = string.Format(Time, WorkPoint, YSDB);
                            ICSHelper.ExecuteDate(ICSConnectString, Time);
                            #endregion
                        
                        }




                    }
                    catch (Exception ex)
                    {
                        // Logs the failure and moves on to the next plant. The failed plant's sync
                        // time is unchanged, so its window is retried whole on the next run.
                        log.Error(ex.ToString());
                    }
                }


            }
            catch (Exception ex)
            {
                // Catches failures outside the plant loop, such as reading the connection strings
                // or the plant list. No plant is processed in that case.
                log.Error(ex.ToString());

            }

        }

        /// <summary>
        /// Stages one page of notices and merges them into ICSODeliveryNoticeList, starting from an
        /// empty staging table. Errors are logged and rethrown, so the caller records no sync time.
        /// </summary>
        private static void BulkInsertUsers(List<InvLists> users, string ORG, string WorkPoint)
        {
            try
            {
                // Uses the YS connection string, not the one the caller uses for its staging
                // deletes and sync time.
                string ICSConnectString = ICSHelper.GetYSString();
                // In-memory rows whose column names match the staging table, so the bulk copy can
                // map each column by the same name.
                DataTable table = new DataTable();
                table.Columns.Add("YSID", typeof(string));
                table.Columns.Add("Org", typeof(string));
                table.Columns.Add("OrgCode", typeof(string));
                table.Columns.Add("Vendor", typeof(string));
                table.Columns.Add("CODE", typeof(string));
                table.Columns.Add("ISIN", typeof(int));
                foreach (var user in users)
                {

                    // ISIN is always written as 0 for staged rows. subcontractVendorId is stored
                    // in the Vendor column.
                    table.Rows.Add(user.id, ORG, WorkPoint, user.subcontractVendorId, user.code, 0);

                }
                using (SqlConnection connection = new SqlConnection(ICSConnectString))
                {
                    connection.Open();
                    // Clears the staging table before loading, so the MERGE sees only this page's
                    // rows even if an earlier load left some behind.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSODeliveryNoticeLists", connection))
                        clear.ExecuteNonQuery();
                    // The bulk copy and the MERGE share one open connection. The MERGE therefore
                    // sees exactly the rows just written.
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        // 设置目标数据库表名
                        bulkCopy.DestinationTableName = "ICSODeliveryNoticeLists";
                        // Explicit name mappings, so the load does not depend on the staging
                        // table's column order.
                        bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
                        bulkCopy.ColumnMappings.Add("Vendor", "Vendor");
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");
                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");
                        // 将 DataTable 数据写入数据库表中
                        bulkCopy.WriteToServer(table);
                    }
                    // Keys on YSID together with Org, so the same ERP id in two plants gives two
                    // target rows. Matched rows only have ISIN reset to 0; their Vendor and CODE
                    // are not updated. New rows are inserted with ISIN 0.
                    string mergeSql = $@"
                        MERGE INTO ICSODeliveryNoticeList AS Target
                        USING ICSODeliveryNoticeLists AS Source
                        ON Target.YSID = Source.YSID and Target.Org = Source.Org
                        WHEN MATCHED THEN
                        UPDATE SET Target.ISIN = 0
                        WHEN NOT MATCHED BY TARGET THEN
                        INSERT (YSID, Org, ISIN,OrgCode,Vendor,CODE)
                        VALUES (Source.YSID, Source.Org,0, Source.OrgCode,Source.vendor,Source.CODE);";

                    // Runs after the bulk copy on the same open connection, so it merges only the
                    // rows staged just above.
                    using (SqlCommand command = new SqlCommand(mergeSql, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {

                // Logs here and rethrows. The caller's per-plant catch then logs again, and the
                // sync-time update for that plant is skipped.
                log.Error(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Request body for the arriveorder list call. Its fields are serialized by their own
        /// names, and pageIndex is the only one changed between pages.
        /// </summary>
        public class DYS
        {
            public int pageIndex;
            public int pageSize;
            public bool isSum;
            public List<DYSs> simpleVOs;
            public List<DYSq> queryOrders;
        }
        /// <summary>
        /// One filter condition. For example, field "status", op "eq" and value1 "1" request
        /// records whose status equals "1".
        /// </summary>
        public class DYSs
        {
            public string field;
            public string op;
            public string value1;

        }
        /// <summary>
        /// One sort entry, naming the field and the direction the list is ordered by.
        /// </summary>
        public class DYSq
        {
            public string field;
            public string order;

        }
        /// <summary>
        /// The three record fields read from each recordList entry. Other properties in the
        /// response are ignored by the deserializer.
        /// </summary>
        public class InvLists

        {
            public string id;

            public string subcontractVendorId;

            public string code;

        }

    }
}
