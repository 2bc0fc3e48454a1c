/*
 * Pulls purchase orders from a remote REST service, plant by plant, and merges their ids, vendors
 * and codes into a local SQL table, keeping a per-plant cutoff time so each run fetches only
 * orders audited since the last success. The scheduled Execute takes a static lock and calls the
 * parameterless Execute. For each plant row, that method gets a token and base URL, resolves the
 * organisation id, optionally resolves transaction-type ids from a configuration table, then pages
 * through the order list 500 records at a time. Each page is de-duplicated by id and passed to
 * BulkInsertUsers, which stages it and merges it into the target table. The run's start time
 * becomes the new cutoff only when all pages and type names for that plant succeed; any exception
 * skips the rest of that plant.
 */
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Newtonsoft.Json.Linq;
using log4net;
using Newtonsoft.Json;
using static BrilaTro.FromERP.YS.YSHepler;

namespace BrilaTro.FromERP.YS
{
    /// <summary>
    /// Implements Quartz's IJob so the scheduler can run it. The nested classes at the end are the
    /// JSON shapes of the order-list request and its records.
    /// </summary>
    public class ICSPOList : IJob
    {
        /// <summary>
        /// Static, so it is shared by every instance. Two firings in the same process run one after
        /// the other: the second waits for the lock rather than being skipped.
        /// </summary>
        private static object key = new object();
         private static ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Quartz entry point. The whole sync runs synchronously on the calling thread, and a
        /// completed task is returned afterwards. Exceptions are logged here and not rethrown, so
        /// the scheduler never sees a failed execution.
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
        /// Per-plant failures are caught inside the loop. This outer catch handles failures before
        /// the loop, such as reading connection strings or the plant table.
        /// </summary>
        public void Execute()
        {
            try
            {

                // The start time, not the end time, becomes the next cutoff. Orders audited while
                // this run is paging therefore have an auditTime after it and are fetched again
                // next run instead of being lost.
                string date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");//取系统时间

                // The value is not opened as a connection. It is spliced in as the name prefix
                // before .DBO.ICSPOLists in the delete statements, which run over
                // ICSConnectString.
                string CESCConnectString = ICSHelper.GetCESCConnectString();  //取中间库连接字符串

                string ICSConnectString = ICSHelper.GetConnectString(); //取订阅中心连接字符串

                // Together with TimeCut and Workpoint, this namespace string keys the stored
                // cutoff that GetlastTime reads and ICSHelper.Time writes.
                string lei = GetType().Namespace;


                //源数据库取组织数据
                DataTable DTERPDB = ICSHelper.GetERPDB(ICSConnectString);

                foreach (DataRow rr in DTERPDB.Rows)
                {
                    try
                    {
                        // Read fresh for each plant because the next lines overwrite the variable
                        // with the formatted value, which no longer holds the placeholder.
                        string TimeCutWorkSpace = ICSHelper.GetConfigString()["ERPDB"];

                        string Workpoint = rr["WorkPointCode"].ToString();

                        // Class name plus plant code, so each plant keeps its own cutoff; for
                        // example "ICSPOList" and "P01" give "ICSPOListP01".
                        string TimeCut = GetType().Name + Workpoint;

                        TimeCutWorkSpace = string.Format(TimeCutWorkSpace, Workpoint);

                        string URL = "";
                        string access_token = "";
                        // The token and URL are fetched inside the per-plant try, so a failure
                        // here skips only this plant.
                        access_token = GetToken();
                        URL = GetSELECTURL();

                        // Only the first row's DateTime column is read. It is later parsed by
                        // Convert.ToDateTime, so a value that doesn't parse throws and skips this
                        // plant.
                        string lstTime = ICSHelper.GetlastTime(ICSConnectString, lei, TimeCut, Workpoint, "", "#TempPO").Rows[0]["DateTime"].ToString();

                        // If the organisation query does not return code 200, the plant is skipped
                        // and its sync time stays.
                        string org = "";

                        //----1 查询组织功能权限列表查询
                        ORG org1 = new ORG();
                        // Disabled organisations are included so the plant code still resolves.
                        // The filter holds just this one plant code.
                        org1.includeDisabled = true;
                        string[] code = new string[] { Workpoint };
                        org1.code = code;
                        string json = JsonConvert.SerializeObject(org1);
                        JObject json1 = JObject.Parse(HttpPost(URL + "/yonbip/digitalModel/queryOrgFuncList?access_token=" + access_token, json, "", "POST"));

                        if (json1["code"].ToString() == "200")
                        {
                            // Only the first element's orgId is used. An empty data array makes
                            // this indexing throw, which skips the plant.
                            org = json1["data"][0]["orgId"].ToString();

                        }
                        else
                            throw new Exception(json1.ToString());

                        //----2 单据类型表头查询
                        json = "";
                        string bustype = "";

                        // The type configuration for this job is keyed by class name. Without a row,
                        // no parent type is looked up and orders of all types are queried.
                        DataTable DTYS = ICSHelper.getYS(ICSConnectString, GetType().Name);

                        // Posts an empty body. Unlike the other calls, a non-200 reply here
                        // doesn't throw: bustype stays empty and processing continues.
                        json1 = JObject.Parse(HttpPost(URL + "/yonbip/digitalModel/transtype/tree?access_token=" + access_token, json, "", "POST"));

                        if (json1["code"].ToString() == "200")
                        {
                            foreach (JToken j in json1["data"])
                            {

                                // Only the top-level node with this exact name is searched, and
                                // only its grandchildren are compared. The comparison uses
                                // F_Define1 of the first configuration row. If several
                                // grandchildren match, the id of the last one wins.
                                if (j["name"].ToString() == "采购供应")
                                {
                                    foreach (JToken jj in j["children"])
                                    {
                                        foreach (JToken jjj in jj["children"])
                                        {
                                            if (DTYS.Rows.Count > 0 && jjj["name"].ToString() == DTYS.Rows[0]["F_Define1"].ToString())
                                            {

                                                bustype = jjj["id"].ToString();
                                            }
                                        }
                                    }
                                }

                            }
                        }

                        // Collects the non-empty F_Define2 to F_Define4 values from every row, row
                        // by row. Duplicates are kept, so the same type is queried twice. For
                        // example, rows (A, "", B) and (C, "", "") give [A, B, C].
                        List<string> tplist = new List<string>();
                        foreach (DataRow r in DTYS.Rows)
                        {
                            if (r["F_Define2"].ToString() != "")
                            {
                                tplist.Add(r["F_Define2"].ToString());
                            }
                            if (r["F_Define3"].ToString() != "")
                            {
                                tplist.Add(r["F_Define3"].ToString());
                            }
                            if (r["F_Define4"].ToString() != "")
                            {
                                tplist.Add(r["F_Define4"].ToString());
                            }
                        }


                        // With no type names configured, one query covers every transaction type
                        // for the organisation.
                        if (tplist.Count == 0)
                        {
                            DYS m1 = new DYS();

                            List<DYSs> s = new List<DYSs>();
                            List<DYSq> q = new List<DYSq>();
                            // pageIndex is 1-based. The page size of 500 also sets how many
                            // records each BulkInsertUsers call receives.
                            m1.pageSize = 500;
                            m1.pageIndex = 1;
                            m1.isSum = true;
                            DYSs ss = new DYSs();
                            ss.field = "auditTime";
                            ss.op = "gt";
                            // The stored cutoff is reformatted to seconds. Because the operator is
                            // gt, an order audited exactly at the cutoff second is not fetched
                            // again.
                            ss.value1 = Convert.ToDateTime(lstTime).ToString("yyyy-MM-dd HH:mm:ss");
                            s.Add(ss);
                            DYSs ss1 = new DYSs();
                            ss1.field = "org";
                            ss1.op = "eq";
                            ss1.value1 = org;
                            s.Add(ss1);
                            DYSs ss2 = new DYSs();
                            ss2.field = "status";
                            ss2.op = "eq";
                            ss2.value1 = "1";
                            s.Add(ss2);

                            DYSq ss3 = new DYSq();
                            // Results are sorted by modifyTime, newest first, while the filter is
                            // on auditTime.
                            ss3.field = "modifyTime";
                            ss3.order = "desc";
                            q.Add(ss3);
                            m1.simpleVOs = s;
                            m1.queryOrders = q;

                            string json10 = JsonConvert.SerializeObject(m1);

                            JObject json110 = JObject.Parse(YSHepler.HttpPost(URL + "/yonbip/scm/purchaseorder/list?access_token=" + access_token, json10, "", "POST"));

                            if (json110["code"].ToString() == "200")
                            {
                                List<InvLists> In1 = JsonConvert.DeserializeObject<List<InvLists>>(json110["data"]["recordList"].ToString());
                                // Records sharing an id within one page collapse to the first in
                                // page order. An id repeated on a later page is not removed here;
                                // in the merge it matches the row already inserted and only resets
                                // ISIN.
                                var distinctInvoices = In1.GroupBy(p => p.id)
                                      .Select(g => g.First()).ToList();

                                BulkInsertUsers(distinctInvoices, org, Workpoint);

                                // Empties the staging table again after the merge, through the
                                // ICSConnectString connection and the prefixed name.
                                string str = " delete " + CESCConnectString + ".DBO.ICSPOLists ";
                                ICSHelper.ExecuteDate(ICSConnectString, str);

                                // endPageIndex is the last page number the service reports. With
                                // 3, pages 2 and 3 are fetched next; with 1 or 0, the loop is
                                // skipped.
                                int pageIndex = Convert.ToInt32(json110["data"]["endPageIndex"].ToString());

                                if (pageIndex > 1)
                                {
                                    for (int i = 2; i <= pageIndex; i++)
                                    {
                                        // The same request object is reused with only pageIndex
                                        // changed, so the filters and the cutoff stay identical
                                        // across pages.
                                        m1.pageIndex = i;
                                        json10 = JsonConvert.SerializeObject(m1);

                                        json110 = JObject.Parse(YSHepler.HttpPost(URL + "/yonbip/scm/purchaseorder/list?access_token=" + access_token, json10, "", "POST"));

                                        if (json110["code"].ToString() == "200")
                                        {
                                            In1 = JsonConvert.DeserializeObject<List<InvLists>>(json110["data"]["recordList"].ToString());
                                            var distinctInvoices1 = In1.GroupBy(p => p.id)
                                                  .Select(g => g.First()).ToList();
                                            BulkInsertUsers(distinctInvoices1, org, Workpoint);

                                            str = " delete " + CESCConnectString + ".DBO.ICSPOLists ";
                                            ICSHelper.ExecuteDate(ICSConnectString, str);

                                        }
                                        else
                                            throw new Exception(json110.ToString());

                                    }

                                }
                            }
                            else
                                throw new Exception(json110.ToString());
                            // Puts the run's start time into the temp table the time helper
                            // expects, then clears staging. ICSHelper.Time extends this SQL and
                            // the temp table is dropped at the end. string.Format then fills any
                            // {0} with the plant code and {1} with the formatted workspace. This
                            // step runs only if every earlier step for the plant succeeded.
                            string timeSql = "select '" + date + "' MTIME into  #TempPO   delete " + CESCConnectString + ".DBO.ICSPOLists ";

                            timeSql = ICSHelper.Time(lei, TimeCut, Workpoint, timeSql, "#TempPO");
                            timeSql += " " + " DROP TABLE #TempPO ";
                            timeSql = string.Format(timeSql, Workpoint, TimeCutWorkSpace);
                            ICSHelper.ExecuteDate(ICSConnectString, timeSql);
                        }
                        else
                        {
                            // Type names are handled in list order. An exception on one name
                            // aborts the names after it and leaves the cutoff unchanged.
                            foreach (string tt in tplist)
                            {
                                // If no enabled type matches the name tt, the plant is skipped and its
                                // sync time stays.
                                string bustype1 = "";
                                //单据类型列表查询
                                Date da = new Date();
                                // The parent id found in the tree, or "" when nothing matched.
                                // Only the first page of 500 types is read, so a type beyond it is
                                // not found.
                                da.path = bustype;

                                page pg = new page();
                                pg.pageSize = 500;
                                pg.pageIndex = 1;
                                da.page = pg;
                                json = JsonConvert.SerializeObject(da);
                                json1 = JObject.Parse(HttpPost(URL + "/yonbip/digitalModel/transtype/list?access_token=" + access_token, json, "", "POST"));

                                if (json1["code"].ToString() == "200")
                                {
                                    foreach (JToken j in json1["data"]["recordList"])
                                    {
                                        // Compares the zh_CN name and requires enable equal to
                                        // "1". The single & evaluates both sides. If several
                                        // records qualify, the last id wins.
                                        if (j["name"]["zh_CN"].ToString() == tt & j["enable"].ToString() == "1")
                                        {

                                            bustype1 = j["id"].ToString();
                                        }
                                    }
                                }
                                else
                                    throw new Exception(json1.ToString());
                                if (bustype1 == "")
                                    throw new Exception("未找到交易类型：" + tt);
                                DYS m = new DYS();

                                List<DYSs> s = new List<DYSs>();
                                List<DYSq> q = new List<DYSq>();
                                m.pageSize = 500;
                                m.pageIndex = 1;
                                m.isSum = true;
                                DYSs ss = new DYSs();
                                ss.field = "auditTime";
                                ss.op = "gt";
                                ss.value1 = Convert.ToDateTime(lstTime).ToString("yyyy-MM-dd HH:mm:ss");
                                s.Add(ss);
                                DYSs ss1 = new DYSs();
                                ss1.field = "org";
                                ss1.op = "eq";
                                ss1.value1 = org;
                                s.Add(ss1);
                                DYSs ss2 = new DYSs();
                                // The extra bustype filter restricts the query to this type.
                                // Otherwise the query matches the no-type branch, including its
                                // paging and per-page merge.
                                ss2.field = "bustype";
                                ss2.op = "eq";
                                ss2.value1 = bustype1;
                                s.Add(ss2);
                                DYSs ss3 = new DYSs();
                                ss3.field = "status";
                                ss3.op = "eq";
                                ss3.value1 = "1";
                                s.Add(ss3);

                                DYSq ss4 = new DYSq();
                                ss4.field = "modifyTime";
                                ss4.order = "desc";
                                q.Add(ss4);
                                m.simpleVOs = s;
                                m.queryOrders = q;

                                json = JsonConvert.SerializeObject(m);

                                json1 = JObject.Parse(YSHepler.HttpPost(URL + "/yonbip/scm/purchaseorder/list?access_token=" + access_token, json, "", "POST"));

                                if (json1["code"].ToString() == "200")
                                {
                                    List<InvLists> In1 = JsonConvert.DeserializeObject<List<InvLists>>(json1["data"]["recordList"].ToString());
                                    var distinctInvoices = In1.GroupBy(p => p.id)
                                          .Select(g => g.First()).ToList();

                                    BulkInsertUsers(distinctInvoices, org, Workpoint);

                                    string str = " delete " + CESCConnectString + ".DBO.ICSPOLists ";
                                    ICSHelper.ExecuteDate(ICSConnectString, str);

                                    int pageIndex = Convert.ToInt32(json1["data"]["endPageIndex"].ToString());

                                    if (pageIndex > 1)
                                    {
                                        for (int i = 2; i <= pageIndex; i++)
                                        {
                                            // As in the other branch, only the page number changes
                                            // between requests for this type.
                                            m.pageIndex = i;
                                            json = JsonConvert.SerializeObject(m);

                                            json1 = JObject.Parse(YSHepler.HttpPost(URL + "/yonbip/scm/purchaseorder/list?access_token=" + access_token, json, "", "POST"));

                                            if (json1["code"].ToString() == "200")
                                            {
                                                In1 = JsonConvert.DeserializeObject<List<InvLists>>(json1["data"]["recordList"].ToString());
                                                var distinctInvoices1 = In1.GroupBy(p => p.id)
                                                      .Select(g => g.First()).ToList();
                                                BulkInsertUsers(distinctInvoices1, org, Workpoint);


                                                str = " delete " + CESCConnectString + ".DBO.ICSPOLists ";
                                                ICSHelper.ExecuteDate(ICSConnectString, str);
                                            }
                                            else
                                                throw new Exception(json1.ToString());

                                        }

                                    }
                                }
                                else
                                    throw new Exception(json1.ToString());
                            }

                            // The start-of-run time is written once, after every type name succeeded.
                            string timeSql = "select '" + date + "' MTIME into  #TempPO   delete " + CESCConnectString + ".DBO.ICSPOLists ";

                            // The same cutoff update as the no-type branch, done once after the
                            // loop over all names.
                            timeSql = ICSHelper.Time(lei, TimeCut, Workpoint, timeSql, "#TempPO");
                            timeSql += " " + " DROP TABLE #TempPO ";
                            timeSql = string.Format(timeSql, Workpoint, TimeCutWorkSpace);
                            ICSHelper.ExecuteDate(ICSConnectString, timeSql);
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
        /// Copies one page of orders into the staging table ICSPOLists, then merges it into
        /// ICSPOList. Both steps use the same open connection, which starts from an empty staging
        /// table. Errors are logged and rethrown, so the caller skips the plant's sync time.
        /// </summary>
        private static void BulkInsertUsers(List<InvLists> users,string ORG, string WorkPoint)
        {

            try
            {
                // This connection string is separate from ICSConnectString. The unqualified table
                // names below resolve in this connection's database.
                string connectionString = ICSHelper.GetYSString();

                // 创建一个 DataTable 用于存储数据
                DataTable usersTable = new DataTable();
                usersTable.Columns.Add("YSID", typeof(string));
                usersTable.Columns.Add("Org", typeof(string));
                usersTable.Columns.Add("OrgCode", typeof(string));
                usersTable.Columns.Add("Vendor", typeof(string));
                usersTable.Columns.Add("CODE", typeof(string));
                // Every staged row starts with ISIN 0, and the merge sets ISIN to 0 on matched
                // rows as well.
                usersTable.Columns.Add("ISIN", typeof(int));
                foreach (var user in users)
                {
                    // Values are given in column order. Org is the resolved organisation id and
                    // OrgCode the plant code.
                    usersTable.Rows.Add(user.id, ORG, WorkPoint, user.vendor, user.code, 0);
                }

                // 使用 SqlBulkCopy 将数据批量插入到中间表
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    // The clear, the bulk copy and the merge all run on this single connection, in
                    // that order.
                    connection.Open();
                    using (SqlCommand clear = new SqlCommand("DELETE ICSPOLists", connection))
                        clear.ExecuteNonQuery();

                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        // The bulk copy has no explicit transaction. Rows copied before a failure
                        // stay in the staging table until the next call clears it.
                        bulkCopy.DestinationTableName = "ICSPOLists";
                        // Mapping by name lets the destination table's column order differ from
                        // this DataTable.
                        bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
                        bulkCopy.ColumnMappings.Add("Vendor", "Vendor");
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");
                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");

                        bulkCopy.WriteToServer(usersTable);

                    }
                    // Matches on YSID and Org. A matched row only has ISIN reset to 0; its Vendor
                    // and CODE are not updated. Unmatched rows are inserted. Target rows missing
                    // from this page stay as they are, since nothing is deleted. An empty page
                    // merges nothing.
                    using (SqlCommand command = new SqlCommand(@"
                        MERGE INTO ICSPOList AS Target
                        USING ICSPOLists AS Source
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
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                // The bare throw keeps the original stack trace, so the caller's catch logs it a
                // second time and skips the plant.
                throw;
            }
        }
        /// <summary>
        /// Request body for the order-list call. Json.NET uses the field names as JSON property
        /// names, so renaming a field changes the request.
        /// </summary>
        public class DYS
        {
            public int pageIndex;
            public int pageSize;
            public bool isSum;
            public List<ICSPOList.DYSs> simpleVOs;
            public List<ICSPOList.DYSq> queryOrders;
        }

        /// <summary>
        /// One filter condition. The ops used are "gt" and "eq", and value1 is always sent as a
        /// string, dates included.
        /// </summary>
        public class DYSs
        {
            public string field;
            public string op;
            public string value1;
        }

        /// <summary>
        /// One sort key; the code sorts only by modifyTime with order "desc".
        /// </summary>
        public class DYSq
        {
            public string field;
            public string order;
        }
        /// <summary>
        /// Only these three properties are read from each record; Json.NET ignores the other
        /// properties by default.
        /// </summary>
        public class InvLists
        {
            public string id;
            public string vendor;
            public string code;
        }
    }
}
