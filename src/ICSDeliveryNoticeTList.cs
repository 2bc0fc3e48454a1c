/*
 * Pulls purchase inbound records from the YonBIP cloud API into a SQL Server table, one plant at a
 * time, and keeps a sync time for each plant. Execute walks the plant rows from
 * ICSHelper.GetERPDB. For each plant it gets a token, resolves the org id, reads the last sync
 * time and picks transaction types from the getYS config rows. Each page of records changed since
 * that time goes to BulkInsertUsers, which clears a staging table, bulk copies the page and merges
 * it into ICSDeliveryNoticeTList by YSID and Org. The run's start time is written back for a plant
 * only when every page and type of that plant succeeded.
 */
namespace BrilaTro.FromERP.YS
{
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
    using log4net;
    using log4net.Config;

    /// <summary>
    /// 订单管理 
    /// </summary>
    public class ICSDeliveryNoticeTList : IJob
    {
        /// <summary>
        /// Static lock object shared by every instance of the job, so a run triggered while another
        /// is in progress in this process waits for it instead of overlapping.
        /// </summary>
        private static object key = new object();
        /// <summary>
        /// 日志
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// 执行任务
        /// </summary>
        /// <param name="context"></param>
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            // Any exception from a run is logged and swallowed, so Quartz sees the job as
            // completed; the work runs synchronously and the already finished task is returned at
            // the end.
            try
            {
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
            return System.Threading.Tasks.Task.CompletedTask;
        }

        #region 定时
        /// <summary>
        /// 执行任务
        /// </summary>
        public void Execute()
        {
            try
            {
                // connerpdb is the database prefix used in the staging delete statements below, as
                // in connerpdb plus .DBO.ICSDeliveryNoticeTLists; those statements run on Conn.
                string connerpdb = ICSHelper.GetCESCConnectString();//u8语句获取连接字符串
                string Time, Conn, Method;
                // Time is fixed once, before any plant is queried, so every plant in this run is
                // stamped with the same value, taken before its records were fetched.
                Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                Conn = ICSHelper.GetConnectString();
                // Method is this class's namespace; together with Service it keys the sync-time
                // rows read by GetlastTime and written through ICSHelper.Time.
                Method = GetType().Namespace;
                DataTable employeeTable1 = ICSHelper.GetERPDB(Conn);

                // Each row is one plant; its WorkPointCode drives the org lookup, the sync-time
                // key and the OrgCode column of the merged rows.
                foreach (DataRow item in employeeTable1.Rows)
                {
                    // Per-plant try: any exception, including the non-200 replies thrown below, is
                    // logged at the end of the loop body, and the loop moves on to the next plant.
                    try
                    {
                        string sql;
                        sql = ICSHelper.GetConfigString()["ERPDB"];
                        string WorkPoint = item["WorkPointCode"].ToString();
                        // Service example: the class name plus plant code 1001 gives
                        // ICSDeliveryNoticeTList1001, so each plant keeps its own sync time.
                        string Service = GetType().Name + WorkPoint;
                        // The ERPDB config string has its {0} placeholder filled with the plant
                        // code; it is used only later, as the {1} argument when the sync-time
                        // statement is formatted.
                        sql = string.Format(sql, WorkPoint);

                        string path = "";
                        string tokenkey = "";
                        // A fresh token and base URL are fetched for each plant and appended as
                        // access_token to every API call for that plant.
                        tokenkey = YSHepler.GetToken();
                        path = YSHepler.GetSELECTURL();
                        string ItemID = "";
                        YSHepler.ORG org = new YSHepler.ORG();
                        org.includeDisabled = true;
                        // The org query filters by the plant code and includes disabled orgs; the
                        // orgId from the reply becomes ItemID, which is sent as org_id in every
                        // record query and stored in the Org column.
                        org.code = new string[] { WorkPoint };
                        string orgData = JsonConvert.SerializeObject(org);
                        JObject orgObj = JObject.Parse(YSHepler.HttpPost(path + "/yonbip/digitalModel/queryOrgFuncList?access_token=" + tokenkey, orgData, "", "POST"));
                        // If the organisation lookup does not return 200, the plant is skipped and its
                        // sync time stays.
                        if (orgObj["code"].ToString() == "200")
                        {
                            // Only data[0] is read, so if several orgs match the code, the first
                            // one returned is used.
                            ItemID = orgObj["data"][0]["orgId"].ToString();
                        }
                        else
                            throw new Exception(orgObj.ToString());
                        // This expects GetlastTime to return at least one row; an empty table throws,
                        // and the catch below then skips this plant.
                        string LastTime = ICSHelper.GetlastTime(Conn, Method, Service, WorkPoint, "", "#TempPO").Rows[0]["DateTime"].ToString();
                        string BUSINESSTYPE = "";
                        // dt1 holds the job's config rows, looked up by class name: F_Define1 of
                        // the first row names the parent transaction type, and F_Define2 to
                        // F_Define4 of all rows name specific types.
                        DataTable dt1 = ICSHelper.getYS(Conn, GetType().Name);

                        string APIURL = path + "/yonbip/digitalModel/transtype/tree?access_token=" + tokenkey;
                        string BodyData1 = "";
                        // Fetches the transaction-type tree with an empty body; a non-200 reply is
                        // not thrown here, and BUSINESSTYPE then stays empty.
                        string returnstr1 = YSHepler.HttpPost(APIURL, BodyData1, "", "POST");

                        JObject jsonObj1 = JObject.Parse(returnstr1);
                        string code1 = jsonObj1["code"].ToString();
                        if (code1 == "200")
                        {
                            foreach (JToken jtok in jsonObj1["data"])
                            {
                                // Only the top node named 采购供应 is searched, two levels down. A
                                // grandchild whose name equals F_Define1 of the first config row
                                // supplies BUSINESSTYPE, and if several match, the last one wins.
                                if (jtok["name"].ToString() == "采购供应")
                                {
                                    foreach (JToken t1 in jtok["children"])
                                    {
                                        foreach (JToken t2 in t1["children"])
                                        {
                                            if (dt1.Rows.Count > 0 && t2["name"].ToString() == dt1.Rows[0]["F_Define1"].ToString())
                                            {
                                                BUSINESSTYPE = t2["id"].ToString();
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // li collects every non-empty F_Define2, F_Define3 and F_Define4 value in
                        // row order, duplicates included; for example, a row with F_Define2 A and
                        // F_Define4 B adds A, then B.
                        List<string> li = new List<string>();
                        foreach (DataRow da1 in dt1.Rows)
                        {
                            if (da1["F_Define2"].ToString() != "")
                            {
                                li.Add(da1["F_Define2"].ToString());
                            }
                            if (da1["F_Define3"].ToString() != "")
                            {
                                li.Add(da1["F_Define3"].ToString());
                            }
                            if (da1["F_Define4"].ToString() != "")
                            {
                                li.Add(da1["F_Define4"].ToString());
                            }
                        }

                        // With no specific types configured, records of every business type are
                        // fetched, filtered only by time and status; otherwise each named type is
                        // queried on its own with an added bustype filter.
                        if (li.Count == 0)
                        {
                            List<string> li1 = new List<string>();
                            YSHepler.Date d = new YSHepler.Date();
                            d.path = BUSINESSTYPE;
                            YSHepler.page p = new YSHepler.page();
                            p.pageSize = 500;
                            p.pageIndex = 1;
                            d.page = p;
                            string data = JsonConvert.SerializeObject(d);
                            JObject jsonObj = JObject.Parse(YSHepler.HttpPost(path + "/yonbip/digitalModel/transtype/list?access_token=" + tokenkey, data, "", "POST"));
                            if (jsonObj["code"].ToString() == "200")
                            {
                                foreach (var item1 in jsonObj["data"]["recordList"])
                                {
                                    if (item1["enable"].ToString() == "1")
                                    {
                                        li1.Add(item1["id"].ToString());
                                    }
                                }
                            }
                            // The query starts at page 1 with 500 records per page and asks for
                            // records whose pubts is after the stored sync time and whose status
                            // is 0, newest modifyTime first.
                            DYS sa = new DYS();
                            sa.pageSize = 500;
                            sa.pageIndex = 1;
                            sa.isSum = true;
                            sa.org_id = ItemID;
                            List<DYSs> oSimpleVO = new List<DYSs>();
                            List<DYSq> oSimpleVOq = new List<DYSq>();
                            DYSs s = new DYSs();
                            s.field = "pubts";
                            s.op = "gt";
                            // LastTime must parse as a date: Convert.ToDateTime throws otherwise,
                            // which skips the plant. The parsed value is reformatted to yyyy-MM-dd
                            // HH:mm:ss for the API.
                            s.value1 = Convert.ToDateTime(LastTime).ToString("yyyy-MM-dd HH:mm:ss");
                            oSimpleVO.Add(s);
                            DYSs n = new DYSs();
                            n.field = "status";
                            n.op = "eq";
                            n.value1 = "0";
                            oSimpleVO.Add(n);
                            DYSq ss = new DYSq();
                            ss.field = "modifyTime";
                            ss.order = "desc";
                            oSimpleVOq.Add(ss);
                            sa.simpleVOs = oSimpleVO;
                            sa.queryOrders = oSimpleVOq;

                            string httpBodyParams = JsonConvert.SerializeObject(sa);
                            JObject json = JObject.Parse(YSHepler.HttpPost(path + "/yonbip/scm/purinrecord/list?access_token=" + tokenkey, httpBodyParams, "", "POST"));
                            if (json["code"].ToString() == "200")
                            {
                                // Records are deduplicated by id before merging, keeping the first
                                // of each, so ids A, A, B become A, B. Page 1 is merged before the
                                // page count is read, so a single-page result is still stored.
                                BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(json["data"]["recordList"].ToString()).GroupBy(p => p.id).Select(g => g.First()).ToList(), ItemID, WorkPoint);
                                // After each merged page, the staging table under the connerpdb
                                // prefix is emptied through Conn.
                                string sql1 = " delete " + connerpdb + ".DBO.ICSDeliveryNoticeTLists ";
                                ICSHelper.ExecuteDate(Conn, sql1);
                                // endPageIndex is taken as the last page number: with 3, the loop
                                // requests pages 2 and 3 with the same filter, reusing sa with
                                // only pageIndex changed.
                                int Count = Convert.ToInt32(json["data"]["endPageIndex"].ToString());
                                if (Count > 1)
                                {
                                    for (int iCount = 2; iCount <= Count; iCount++)
                                    {
                                        sa.pageIndex = iCount;
                                        httpBodyParams = JsonConvert.SerializeObject(sa);
                                        json = JObject.Parse(YSHepler.HttpPost(path + "/yonbip/scm/purinrecord/list?access_token=" + tokenkey, httpBodyParams, "", "POST"));
                                        // A page that does not return 200 skips the plant, and its sync
                                        // time stays.
                                        if (json["code"].ToString() == "200")
                                        {
                                            BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(json["data"]["recordList"].ToString()).GroupBy(p => p.id).Select(g => g.First()).ToList(), ItemID, WorkPoint);
                                            sql1 = " delete " + connerpdb + ".DBO.ICSDeliveryNoticeTLists ";
                                            ICSHelper.ExecuteDate(Conn, sql1);
                                        }
                                        else
                                            throw new Exception(json.ToString());
                                    }
                                }
                            }
                            else
                                throw new Exception(json.ToString());

                            string sqll = "";

                            // The run's start Time is selected into the temp table #ICSDelive and
                            // handed to ICSHelper.Time together with the Service key to build the
                            // statement that stores it; the temp table is dropped in the same
                            // batch.
                            sqll = "select '" + Time + "' MTIME into  #ICSDelive   delete " + connerpdb + ".DBO.ICSDeliveryNoticeTLists ";
                            sqll = ICSHelper.Time(Method, Service, WorkPoint, sqll, "#ICSDelive");
                            sqll = sqll + " " + " DROP TABLE #ICSDelive ";
                            // Any {0} and {1} placeholders left in the built statement become the
                            // plant code and the formatted ERPDB string.
                            sqll = string.Format(sqll, WorkPoint, sql);
                            ICSHelper.ExecuteDate(Conn, sqll);
                        }
                        else
                        {
                            // Each configured name runs its own full query and paging. A failure
                            // on any name throws and leaves the sync time unwritten, even when
                            // earlier names were already merged.
                            foreach (string xx in li)
                            {
                                // If no enabled type has this name, the plant is skipped and its sync
                                // time stays.
                                string BUSINESSTYPEID = "";
                                YSHepler.Date d = new YSHepler.Date();
                                d.path = BUSINESSTYPE;
                                YSHepler.page p = new YSHepler.page();
                                p.pageSize = 500;
                                p.pageIndex = 1;
                                d.page = p;
                                string data = JsonConvert.SerializeObject(d);
                                // Only the first page of up to 500 types under the BUSINESSTYPE
                                // parent is searched for the configured name.
                                JObject jsonObj = JObject.Parse(YSHepler.HttpPost(path + "/yonbip/digitalModel/transtype/list?access_token=" + tokenkey, data, "", "POST"));
                                if (jsonObj["code"].ToString() == "200")
                                {
                                    foreach (var item1 in jsonObj["data"]["recordList"])
                                    {
                                        // A match needs the Chinese name to equal the configured
                                        // value and enable to equal 1; if several match, the last
                                        // id wins.
                                        if (item1["name"]["zh_CN"].ToString() == xx && item1["enable"].ToString() == "1")
                                        {
                                            BUSINESSTYPEID = item1["id"].ToString();
                                        }
                                    }
                                }
                                else
                                    throw new Exception(jsonObj.ToString());
                                if (BUSINESSTYPEID == "")
                                    throw new Exception("未找到交易类型：" + xx);
                                // Same request as in the all-types branch, plus a bustype
                                // condition equal to the resolved type id.
                                DYS sa = new DYS();
                                sa.pageSize = 500;
                                sa.pageIndex = 1;
                                sa.isSum = true;
                                sa.org_id = ItemID;
                                List<DYSs> oSimpleVO = new List<DYSs>();
                                List<DYSq> oSimpleVOq = new List<DYSq>();
                                DYSs s = new DYSs();
                                s.field = "pubts";
                                s.op = "gt";
                                s.value1 = Convert.ToDateTime(LastTime).ToString("yyyy-MM-dd HH:mm:ss");
                                oSimpleVO.Add(s);
                                DYSs n = new DYSs();
                                n.field = "bustype";
                                n.op = "eq";
                                n.value1 = BUSINESSTYPEID;
                                oSimpleVO.Add(n);
                                DYSs nn = new DYSs();
                                nn.field = "status";
                                nn.op = "eq";
                                nn.value1 = "0";
                                oSimpleVO.Add(nn);
                                DYSq ss = new DYSq();
                                ss.field = "modifyTime";
                                ss.order = "desc";
                                oSimpleVOq.Add(ss);
                                sa.simpleVOs = oSimpleVO;
                                sa.queryOrders = oSimpleVOq;


                                string httpBodyParams = JsonConvert.SerializeObject(sa);
                                JObject json = JObject.Parse(YSHepler.HttpPost(path + "/yonbip/scm/purinrecord/list?access_token=" + tokenkey, httpBodyParams, "", "POST"));
                                if (json["code"].ToString() == "200")
                                {
                                    BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(json["data"]["recordList"].ToString()).GroupBy(p => p.id).Select(g => g.First()).ToList(), ItemID, WorkPoint);
                                    string sql1 = " delete " + connerpdb + ".DBO.ICSDeliveryNoticeTLists ";
                                    ICSHelper.ExecuteDate(Conn, sql1);
                                    // Paging works as in the all-types branch, but every page
                                    // keeps the bustype filter for this type.
                                    int Count = Convert.ToInt32(json["data"]["endPageIndex"].ToString());
                                    if (Count > 1)
                                    {
                                        for (int iCount = 2; iCount <= Count; iCount++)
                                        {
                                            sa.pageIndex = iCount;
                                            httpBodyParams = JsonConvert.SerializeObject(sa);
                                            json = JObject.Parse(YSHepler.HttpPost(path + "/yonbip/scm/purinrecord/list?access_token=" + tokenkey, httpBodyParams, "", "POST"));
                                            if (json["code"].ToString() == "200")
                                            {
                                                BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(json["data"]["recordList"].ToString()).GroupBy(p => p.id).Select(g => g.First()).ToList(), ItemID, WorkPoint);
                                                sql1 = " delete " + connerpdb + ".DBO.ICSDeliveryNoticeTLists ";
                                                ICSHelper.ExecuteDate(Conn, sql1);
                                            }
                                            else
                                                throw new Exception(json.ToString());
                                        }
                                    }
                                }
                                else
                                    throw new Exception(json.ToString());
                            }

                            // The sync time is written once, after every configured type succeeded,
                            // under the same Service key. It covers the whole plant.
                            string sqll = "";

                            sqll = "select '" + Time + "' MTIME into  #ICSDelive   delete " + connerpdb + ".DBO.ICSDeliveryNoticeTLists ";
                            sqll = ICSHelper.Time(Method, Service, WorkPoint, sqll, "#ICSDelive");
                            sqll = sqll + " " + " DROP TABLE #ICSDelive ";
                            sqll = string.Format(sqll, WorkPoint, sql);
                            ICSHelper.ExecuteDate(Conn, sqll);
                        }
                    }
                    catch (Exception err)
                    {
                        // When a non-200 reply was thrown, the logged error holds the whole API
                        // reply text, so the failing call can be read from the log.
                        log.Error(err.ToString());
                    }
                }
            }
            catch (Exception err)
            {
                // A failing plant is logged in the loop and the plants after it are still synced;
                // only an exception outside the plants ends here.
                log.Error(err.ToString());
            }
        }
        #endregion

        #region 参数
        /// <summary>
        /// Request body for purinrecord/list. Json.NET writes the property names as declared, so
        /// their lower-case spelling is what the API receives.
        /// </summary>
        public class DYS
        {
            public int pageIndex { get; set; }
            public int pageSize { get; set; }
            public bool isSum { get; set; }
            public string org_id { get; set; }
            public List<DYSs> simpleVOs { get; set; }
            public List<DYSq> queryOrders { get; set; }
        }
        /// <summary>
        /// One filter condition: the field name, an operator such as gt or eq as used above, and
        /// the value compared in value1.
        /// </summary>
        public class DYSs
        {
            public string field { get; set; }
            public string op { get; set; }
            public string value1 { get; set; }
        }
        /// <summary>
        /// One sort order: a field name and a direction, set to desc above.
        /// </summary>
        public class DYSq
        {
            public string field { get; set; }
            public string order { get; set; }
        }
        /// <summary>
        /// Only id, vendor and code are taken from each record; Json.NET ignores the other fields
        /// of the reply when it deserialises.
        /// </summary>
        public class InvLists
        {
            public string id { get; set; }
            public string vendor { get; set; }
            public string code { get; set; }
        }
        #endregion

        /// <summary>
        /// 批量插入订单管理
        /// </summary>
        /// <param name="users"></param>
        private static void BulkInsertUsers(List<InvLists> users, string ORG, string WorkPoint)
        {
            try
            {
                // The staging and target tables are reached through the GetYSString connection,
                // not through the Conn that holds the sync times.
                string connString = ICSHelper.GetYSString();
                DataTable usersTable = new DataTable();

                usersTable.Columns.Add("YSID", typeof(string));
                usersTable.Columns.Add("Org", typeof(string));
                usersTable.Columns.Add("OrgCode", typeof(string));
                usersTable.Columns.Add("Vendor", typeof(string));
                usersTable.Columns.Add("CODE", typeof(string));
                // ISIN is set to 0 on every row here, and the MERGE below also writes 0.
                usersTable.Columns.Add("ISIN", typeof(int));

                foreach (var user in users)
                {
                    // Org carries the YonBIP org id and OrgCode the plant code. An empty list
                    // still clears the staging table, copies nothing and merges nothing.
                    usersTable.Rows.Add(user.id, ORG, WorkPoint, user.vendor, user.code, 0);
                }

                using (SqlConnection connection = new SqlConnection(connString))
                {
                    connection.Open();
                    // The delete, the bulk copy and the merge share one open connection but run
                    // without a transaction, so each step commits on its own.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSDeliveryNoticeTLists", connection))
                        clear.ExecuteNonQuery();

                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        // The staging table was cleared above, so only this batch is merged.
                        bulkCopy.DestinationTableName = "ICSDeliveryNoticeTLists";

                        // 配置列映射（根据需要）
                        bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        // Mappings are made by column name, so the DataTable column names must
                        // match the staging table's columns.
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
                        bulkCopy.ColumnMappings.Add("Vendor", "Vendor");
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");
                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");

                        bulkCopy.WriteToServer(usersTable);
                    }

                    // Rows are matched on both YSID and Org. A match only resets ISIN to 0 and
                    // keeps the stored Vendor and CODE, a new pair is inserted with ISIN 0, and
                    // target rows missing from this batch are left as they are.
                    using (SqlCommand command = new SqlCommand(@"
                        MERGE INTO ICSDeliveryNoticeTList AS Target
                        USING ICSDeliveryNoticeTLists AS Source
                        ON Target.YSID = Source.YSID and Target.Org = Source.Org
                        WHEN MATCHED THEN
                        UPDATE SET Target.ISIN = 0
                        WHEN NOT MATCHED BY TARGET THEN
                        INSERT (YSID, Org, ISIN,OrgCode,Vendor,CODE)
                        VALUES (Source.YSID, Source.Org,0, Source.OrgCode,Source.vendor,Source.CODE);", connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }

            }
            catch (Exception err)
            {
                // Errors are logged and rethrown, so the caller skips the plant's sync time and
                // the rows are fetched again next run.
                log.Error(err.ToString());
                throw;
            }
        }
    }
}
