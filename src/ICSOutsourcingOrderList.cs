/*
 * Copies changed subcontract orders from the remote ERP's HTTP API into the local
 * ICSOutsourcingOrderList table, one plant at a time. The Quartz entry point takes a process-wide
 * lock and runs the parameterless Execute. For each plant, Execute resolves the organisation id
 * and the optional business type ids, then pages through orders modified since that plant's last
 * sync. It hands each page to BulkInsertUsers, which stages the page in ICSOutsourcingOrderLists
 * and merges it into ICSOutsourcingOrderList with ISIN 0. Only after every page and type has gone
 * through does Execute write the new sync time through ICSHelper.Time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Security.Cryptography;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;


namespace BrilaTro.FromERP.YS
{
    /// <summary>
    /// Quartz job type; the scheduler calls Execute(IJobExecutionContext) and all work happens
    /// synchronously inside that call.
    /// </summary>
    public class ICSOutsourcingOrderList : IJob
    {
        /// <summary>
        /// Static, so every instance of the job shares it and two runs in the same process never
        /// overlap the staging table or the sync-time writes.
        /// </summary>
        static object key = new object();
        /// <summary>
        /// The logger is named after this class; each per-plant failure is logged here as a full
        /// exception string.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region 查询单据


        /// <summary>
        /// Quartz entry point: it logs start and end markers around one full sync of all plants and
        /// never lets an exception reach the scheduler.
        /// </summary>
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {
                // A second trigger firing while a run is active blocks here until the first run
                // finishes, rather than running in parallel.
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
            // The work has already finished by this point, so an already completed task is
            // returned and Quartz treats the job as done as soon as the method returns.
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Per plant: resolve organisation and business types, pull changed orders page by page,
        /// merge each page locally and record the sync time. An exception skips that plant and
        /// keeps its sync time; the remaining plants still run.
        /// </summary>
        public void Execute()
        {
            try
            {
                // The value is used as the database qualifier in front of
                // DBO.ICSOutsourcingOrderLists when the staging table is emptied through the
                // connection below.
                String ConnectStrings = ICSHelper.GetCESCConnectString();//获取连接

                //生产数据库连接
                String Response = ICSHelper.GetConnectString();
                // Each row of the result is one plant; only its WorkPointCode column is read.
                DataTable dts = ICSHelper.GetERPDB(Response);
                foreach (DataRow dr in dts.Rows)
                {
                    try
                    {
                        // The ERPDB setting is a format string whose {0} receives the plant code;
                        // the result is passed on as {1} when the sync-time SQL is formatted.
                        string datasql = ICSHelper.GetConfigString()["ERPDB"];
                        string WorkPoint = dr["WorkPointCode"].ToString();
                        // This key identifies the plant's last-run record, for example
                        // "ICSOutsourcingOrderList" plus plant code 1001 gives
                        // ICSOutsourcingOrderList1001.
                        string ID = this.GetType().Name + WorkPoint;
                        datasql = String.Format(datasql, WorkPoint);



                        string url = "";
                        string token = "";

                        // A token and base URL are fetched again for every plant, so one plant's
                        // failed token call does not stop the others.
                        token = YSHepler.GetToken();
                        url = YSHepler.GetSELECTURL();

                        // Row 0 of the stored last-run time is the lower bound of the modification
                        // window; a missing row throws and skips this plant.
                        string lm = ICSHelper.GetlastTime(Response, this.GetType().Namespace, ID, WorkPoint, "", "#TempINV").Rows[0]["DateTime"].ToString();

                        string timestamp, url1, strs;
                        string orgid;

                        string FDefine1;//存储TYPEID

                        // Taken once per plant, before any query, so that every page and every
                        // business type share the same upper bound of the modification window.
                        timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                        url1 = "";
                        orgid = "";
                        // The request body asks for the organisation whose code equals the plant
                        // code; only the first returned entry's orgId is used, and an empty data
                        // array throws when indexed.
                        YSHepler.ORG BOM1 = new YSHepler.ORG();
                        BOM1.includeDisabled = true;
                        string[] arr1 = {
                                    WorkPoint
                                };
                        BOM1.code = arr1;
                        strs = JsonConvert.SerializeObject(BOM1);
                        // The plant code is looked up as an organisation code, disabled ones included;
                        // if the call fails, the plant is skipped and its sync time stays.
                        JObject jo1 = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/digitalModel/queryOrgFuncList?access_token=" + token, strs, "", "POST"));
                        if (jo1["code"].ToString() == "200")
                        {
                            orgid = jo1["data"][0]["orgId"].ToString();
                        }
                        else
                            throw new Exception(jo1.ToString());

                        // The transaction-type tree is requested with an empty body. A non-200
                        // reply does not throw here; it only leaves FDefine1 empty.
                        strs = "";
                        FDefine1 = "";
                        // These are the job's configuration rows. F_Define1 of the first row names
                        // a transaction-type node, and F_Define2 to F_Define4 of every row name
                        // business types.
                        DataTable FDefine1dt = ICSHelper.getYS(Response, this.GetType().Name);

                        JObject jo = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/digitalModel/transtype/tree?access_token=" + token, strs, "", "POST"));
                        if (jo["code"].ToString() == "200")
                        {
                            foreach (JToken sss in jo["data"])
                            {
                                // Only the top-level node with this exact name is searched, and
                                // only two levels below it (children, then their children).
                                if (sss["name"].ToString() == "生产制造")
                                {
                                    foreach (JToken sss1 in sss["children"])
                                    {
                                        foreach (JToken sss2 in sss1["children"])
                                        {
                                            // Every grandchild whose name equals the configured
                                            // F_Define1 overwrites FDefine1, so the last match in
                                            // tree order wins. With no configuration rows,
                                            // FDefine1 stays empty.
                                            if (FDefine1dt.Rows.Count > 0 && sss2["name"].ToString() == FDefine1dt.Rows[0]["F_Define1"].ToString())
                                            {
                                                FDefine1 = sss2["id"].ToString();
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Non-empty F_Define2, F_Define3 and F_Define4 values are gathered in row
                        // order, with duplicates kept. A row holding "A", "" and "B" adds ["A",
                        // "B"], and a repeated name is queried twice.
                        List<string> datedr = new List<string>();
                        foreach (DataRow sss2 in FDefine1dt.Rows)
                        {
                            if (sss2["F_Define2"].ToString() != "")
                            {
                                datedr.Add(sss2["F_Define2"].ToString());
                            }
                            if (sss2["F_Define3"].ToString() != "")
                            {
                                datedr.Add(sss2["F_Define3"].ToString());
                            }
                            if (sss2["F_Define4"].ToString() != "")
                            {
                                datedr.Add(sss2["F_Define4"].ToString());
                            }
                        }

                        // With no business types configured, a single query covers all of the
                        // organisation's orders in the window, without a bustype filter.
                        if (datedr.Count == 0)
                        {
                            #region MyRegion

                            DYS BOM = new DYS();

                            List<DYSs> dys = new List<DYSs>();
                            List<DYSq> DYSQ = new List<DYSq>();

                            // 500 orders per request; each page goes through one stage, merge and
                            // clear cycle before the next page is requested.
                            BOM.pageSize = 500;
                            BOM.pageIndex = 1;
                            BOM.isSum = true;//子表是否查询
                            BOM.status = "1";
                            BOM.orgId = orgid;//组织
                            simple simple = new simple();
                            // The stored last-run time is parsed and rewritten as yyyy-MM-dd
                            // HH:mm:ss; a value that cannot be parsed throws and skips the plant.
                            simple.open_pubts_begin = Convert.ToDateTime(lm).ToString("yyyy-MM-dd HH:mm:ss");
                            simple.open_pubts_end = timestamp;
                            BOM.simple = simple;

                            // Results are sorted by last modification time, newest first.
                            DYSq order = new DYSq();
                            order.field = "modifyTime";//最后修改时间
                            order.order = "desc";
                            DYSQ.Add(order);
                            // An empty filter list means only the organisation, status and time
                            // window restrict the query.
                            BOM.simpleVOs = dys;
                            BOM.queryOrders = DYSQ;

                            string strsss = JsonConvert.SerializeObject(BOM);
                            JObject jo3 = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/mfg/subcontractorder/list?access_token=" + token, strsss, "", "POST"));
                            if (jo3["code"].ToString() == "200")
                            {
                                // Records sharing an id collapse to the first one, so every order
                                // id appears once per page. The MERGE needs this: SQL Server
                                // rejects a MERGE in which several source rows match the same
                                // target row.
                                BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(jo3["data"]["recordList"].ToString()).GroupBy(p => p.id).Select(g => g.First()).ToList(), orgid, WorkPoint);

                                // The staging table holds only the current page: BulkInsertUsers has
                                // already merged it into ICSOutsourcingOrderList, so it is emptied
                                // before the next page is staged. If BulkInsertUsers fails, it
                                // rethrows and the plant's sync time stays.
                                string sql1 = " delete " + ConnectStrings + ".DBO.ICSOutsourcingOrderLists ";
                                BrilaTro.FromERP.YS.ICSHelper.ExecuteDate(Response, sql1);

                                //查询页数
                                int endPageIndex = Convert.ToInt32(jo3["data"]["endPageIndex"].ToString());

                                //当页数大于1继续循环
                                if (endPageIndex > 1)
                                {
                                    // Pages 2..endPageIndex are fetched with the same filter; a failed
                                    // page skips the rest of this plant and its sync time stays.
                                    for (int i = 2; i <= endPageIndex; i++)
                                    {
                                        // Only pageIndex changes between requests; the
                                        // organisation, window and sort are reused unchanged. For
                                        // example, with endPageIndex 3, pages 2 and 3 are fetched
                                        // here.
                                        BOM.pageIndex = i;
                                        strsss = JsonConvert.SerializeObject(BOM);
                                        jo3 = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/mfg/subcontractorder/list?access_token=" + token, strsss, "", "POST"));
                                        if (jo3["code"].ToString() == "200")
                                        {
                                            BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(jo3["data"]["recordList"].ToString()).GroupBy(p => p.id).Select(g => g.First()).ToList(), orgid, WorkPoint);
                                            sql1 = " delete " + ConnectStrings + ".DBO.ICSOutsourcingOrderLists ";
                                            BrilaTro.FromERP.YS.ICSHelper.ExecuteDate(Response, sql1);
                                        }
                                        else
                                            throw new Exception(jo3.ToString());
                                    }

                                }

                            }
                            else
                                throw new Exception(jo3.ToString());

                            // The temporary table holds the single timestamp value that
                            // ICSHelper.Time uses as this plant's new sync time, and the appended
                            // delete empties the staging table once more.
                            string sqlss = "select '" + timestamp + "' MTIME into  #TempPOWW   " +
                                          "delete " + ConnectStrings + ".DBO.ICSOutsourcingOrderLists ";

                            // The sync time recorded for this plant is the timestamp taken before the
                            // query, not the finish time, so orders modified during the run fall
                            // inside the next window. It is only reached when every page was merged.
                            sqlss = ICSHelper.Time(this.GetType().Namespace, ID, WorkPoint, sqlss, "#TempPOWW");

                            // The temporary table is dropped in the same batch that created it.
                            sqlss = sqlss + "  DROP TABLE #TempPOWW ";

                            // {0} becomes the plant code and {1} the ERPDB setting already
                            // formatted with that code. The timestamp contains no braces, so it
                            // passes through Format unchanged.
                            sqlss = String.Format(sqlss, WorkPoint, datasql);
                            BrilaTro.FromERP.YS.ICSHelper.ExecuteDate(Response, sqlss);

                            #endregion
                        }
                        else
                        {
                            // One query per business type; the sync time is recorded once, after all
                            // types succeeded.
                            foreach (string dds in datedr)
                            {
                                // This is reset for each business type, so an id found for one
                                // name is never reused for the next.
                                string id = "";

                                // The type list is searched under the FDefine1 node, and only its
                                // first page of up to 500 entries is examined.
                                YSHepler.Date typesid = new YSHepler.Date();
                                typesid.path = FDefine1;
                                YSHepler.page bn1 = new YSHepler.page();
                                bn1.pageSize = 500;
                                bn1.pageIndex = 1;
                                typesid.page = bn1;
                                strs = JsonConvert.SerializeObject(typesid);
                                jo = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/digitalModel/transtype/list?access_token=" + token, strs, "", "POST"));
                                if (jo["code"].ToString() == "200")
                                {
                                    foreach (JToken sss1 in jo["data"]["recordList"])
                                    {
                                        // Only an enabled type whose Chinese name matches is taken; if
                                        // none matches, the plant is skipped and its sync time stays.
                                        if (sss1["name"]["zh_CN"].ToString() == dds && sss1["enable"].ToString() == "1")
                                        {
                                            // When several enabled entries carry the same name,
                                            // the last one in the list is used.
                                            id = sss1["id"].ToString();
                                        }
                                    }
                                }
                                else
                                    throw new Exception(jo.ToString());
                                // The thrown message carries the configured type name, so the log
                                // shows which name failed to resolve.
                                if (id == "")
                                    throw new Exception("未找到交易类型：" + dds);

                                #region MyRegion

                                DYS BOM = new DYS();

                                List<DYSs> dys = new List<DYSs>();
                                List<DYSq> DYSQ = new List<DYSq>();

                                BOM.pageSize = 500;
                                BOM.pageIndex = 1;
                                BOM.isSum = true;//子表是否查询
                                BOM.status = "1";
                                BOM.orgId = orgid;//组织
                                simple simple = new simple();
                                simple.open_pubts_begin = Convert.ToDateTime(lm).ToString("yyyy-MM-dd HH:mm:ss");
                                simple.open_pubts_end = timestamp;
                                BOM.simple = simple;

                                // Here the query also requires the order's bustype to equal the
                                // resolved type id, so each pass over the loop fetches only that
                                // type's orders.
                                DYSs DYSss = new DYSs();//业务类型
                                DYSss.field = "bustype";
                                DYSss.op = "eq";
                                DYSss.value1 = id;
                                dys.Add(DYSss);

                                DYSq order = new DYSq();
                                order.field = "modifyTime";//最后修改时间
                                order.order = "desc";
                                DYSQ.Add(order);
                                BOM.simpleVOs = dys;
                                BOM.queryOrders = DYSQ;

                                string strsss = JsonConvert.SerializeObject(BOM);
                                JObject jo3 = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/mfg/subcontractorder/list?access_token=" + token, strsss, "", "POST"));
                                if (jo3["code"].ToString() == "200")
                                {
                                    // As in the unfiltered branch, each page is deduplicated,
                                    // merged and then cleared from staging before the next page is
                                    // requested.
                                    BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(jo3["data"]["recordList"].ToString()).GroupBy(p => p.id).Select(g => g.First()).ToList(), orgid, WorkPoint);
                                    string sql1 = " delete " + ConnectStrings + ".DBO.ICSOutsourcingOrderLists ";
                                    BrilaTro.FromERP.YS.ICSHelper.ExecuteDate(Response, sql1);

                                    //查询页数
                                    int endPageIndex = Convert.ToInt32(jo3["data"]["endPageIndex"].ToString());

                                    //当页数大于1继续循环
                                    if (endPageIndex > 1)
                                    {
                                        // Paging repeats the same bustype filter; the page count
                                        // comes from the first reply for this business type only.
                                        for (int i = 2; i <= endPageIndex; i++)
                                        {
                                            BOM.pageIndex = i;
                                            strsss = JsonConvert.SerializeObject(BOM);
                                            jo3 = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/mfg/subcontractorder/list?access_token=" + token, strsss, "", "POST"));
                                            if (jo3["code"].ToString() == "200")
                                            {
                                                BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(jo3["data"]["recordList"].ToString()).GroupBy(p => p.id).Select(g => g.First()).ToList(), orgid, WorkPoint);
                                                sql1 = " delete " + ConnectStrings + ".DBO.ICSOutsourcingOrderLists ";
                                                BrilaTro.FromERP.YS.ICSHelper.ExecuteDate(Response, sql1);
                                            }
                                            else
                                                throw new Exception(jo3.ToString());
                                        }

                                    }

                                }
                                else
                                    throw new Exception(jo3.ToString());

                                #endregion
                            }

                            // This runs once, after the loop has completed for every name in
                            // datedr, so a single type failure leaves the whole plant's sync time
                            // unchanged.
                            string sqlss = "select '" + timestamp + "' MTIME into  #TempPOWW   " +
                                      "delete " + ConnectStrings + ".DBO.ICSOutsourcingOrderLists ";

                            sqlss = ICSHelper.Time(this.GetType().Namespace, ID, WorkPoint, sqlss, "#TempPOWW");

                            sqlss = sqlss + "  DROP TABLE #TempPOWW ";

                            // The same substitution as in the unfiltered branch: the plant code
                            // goes to {0} and the formatted ERPDB setting to {1}.
                            sqlss = String.Format(sqlss, WorkPoint, datasql);
                            BrilaTro.FromERP.YS.ICSHelper.ExecuteDate(Response, sqlss);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed plant is logged and the loop moves on. Leftover staging rows
                        // cannot reach the next plant's merge, because BulkInsertUsers clears the
                        // staging table before writing.
                        log.Error(ex.ToString());
                    }
                }

            }
            catch (Exception ex)
            {
                // This catch is reached when the connection lookups or the plant list fail, in
                // which case no plant is processed in this run.
                log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Stages one page of order ids and codes into ICSOutsourcingOrderLists, then merges them
        /// into ICSOutsourcingOrderList keyed on YSID and Org. Existing orders are reset to ISIN 0
        /// so they are imported again; new ones are inserted with ISIN 0. The staging table is
        /// emptied first. Errors are logged and rethrown, so the plant's sync time stays.
        /// </summary>
        private static void BulkInsertUsers(List<InvLists> users, string ORG, string WorkPoint)
        {
            try
            {
                // This connection string differs from the one Execute uses for its own deletes;
                // the tables here are named without a database qualifier.
                String ConnectStrings = ICSHelper.GetYSString();//获取连接
                // The in-memory columns are mapped one to one, by name, onto the staging table's
                // columns.
                DataTable dt = new DataTable();
                dt.Columns.Add("YSID", typeof(string));
                dt.Columns.Add("Org", typeof(string));
                dt.Columns.Add("OrgCode", typeof(string));
                dt.Columns.Add("CODE", typeof(string));
                dt.Columns.Add("ISIN", typeof(int));

                foreach (InvLists user in users)
                {
                    // Every staged row gets ISIN 0 and the caller's organisation id and plant
                    // code. An empty page stages nothing, and the merge then changes nothing.
                    dt.Rows.Add(user.id, ORG, WorkPoint, user.code, 0);
                }
                using (SqlConnection connection = new SqlConnection(ConnectStrings))
                {
                    connection.Open();
                    // The table is cleared on the same open connection before the bulk copy, so
                    // rows left by an earlier failed run never join this merge.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSOutsourcingOrderLists", connection))
                        clear.ExecuteNonQuery();
                    // SqlBulkCopy writes all rows in one operation instead of issuing one INSERT
                    // per order.
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        bulkCopy.DestinationTableName = "ICSOutsourcingOrderLists";
                        bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");
                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");
                        bulkCopy.WriteToServer(dt);
                    }
                    // The merge reads the whole staging table, which was emptied above, so it
                    // sees only this page.
                    using (SqlCommand command = new SqlCommand(@"
                        MERGE INTO ICSOutsourcingOrderList AS Target
                        USING ICSOutsourcingOrderLists AS Source
                        ON Target.YSID = Source.YSID and Target.Org = Source.Org
                        WHEN MATCHED THEN
                        UPDATE SET Target.ISIN = 0
                        WHEN NOT MATCHED BY TARGET THEN
                        INSERT (YSID, Org, ISIN,OrgCode,CODE)
                        VALUES (Source.YSID, Source.Org,0, Source.OrgCode,Source.CODE);", connection))
                    {
                        // Matched orders keep their stored CODE and OrgCode; only ISIN is set back
                        // to 0. OrgCode is not part of the match key.
                        command.ExecuteNonQuery();
                    }
                }

            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                // Rethrowing makes the caller abandon the plant before its sync time is recorded,
                // so the same window is queried again on the next run.
                throw;
            }
        }

        /// <summary>
        /// Request body for the subcontract order list call. Newtonsoft serialises the property
        /// names exactly as written, so these lowercase names are the JSON keys and must not be
        /// renamed.
        /// </summary>
        public class DYS
        {
            public int pageIndex { get; set; }

            public int pageSize { get; set; }

            public bool isSum { get; set; }

            public String orgId { get; set; }

            public String status { get; set; }

            public simple simple { get; set; }

            public List<DYSs> simpleVOs { get; set; }
            public List<DYSq> queryOrders { get; set; }
        }
        /// <summary>
        /// Time window on the pubts field, both ends as yyyy-MM-dd HH:mm:ss strings; the end is the
        /// timestamp taken at the start of the plant's run.
        /// </summary>
        public class simple
        {
            public string open_pubts_begin { get; set; }
            public string open_pubts_end { get; set; }
        }
        /// <summary>
        /// One filter condition. Only a bustype equality filter is built, with value1 carrying the
        /// resolved type id.
        /// </summary>
        public class DYSs
        {
            public string field { get; set; }

            public string op { get; set; }

            public string value1 { get; set; }

        }
        /// <summary>
        /// One sort instruction, consisting of a field name and a direction.
        /// </summary>
        public class DYSq
        {
            public string field { get; set; }

            public string order { get; set; }


        }

        /// <summary>
        /// Only id and code are read from each record; Newtonsoft ignores the other JSON fields
        /// when deserialising into this type.
        /// </summary>
        public class InvLists
        {
            public string id { get; set; }

            public string code { get; set; }

        }
        #endregion
    }



}
