/*
 * Copies confirmed sales-return orders from a remote service into a local tracking table, once for
 * each plant returned by the ERP database list. For each plant the job gets an access token and
 * base URL, resolves the plant code to an organisation id and reads the last sync time. It then
 * pages through the service's return-order list, either unfiltered or once for each configured
 * transaction type. Each page is deduplicated, bulk-copied into a staging table and merged into
 * the tracking table. Only when every page of a plant succeeds is the plant's last sync time moved
 * forward to the time this run started.
 */
using log4net;
using Newtonsoft.Json.Linq;
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace BrilaTro.FromERP.YS
{
    /// <summary>
    /// Scheduled job entry point. The Quartz overload wraps the parameterless Execute, which does
    /// all the work and reports failures only through the log.
    /// </summary>
    public class ICSSoDispatchTList : IJob
    {
        /// <summary>
        /// Static, so it is shared by every instance of this job in the process. Overlapping
        /// triggers wait for the running pass instead of staging into the same table at the same
        /// time.
        /// </summary>
        private static object key = new object();
        /// <summary>
        /// Logger named after this class, used for the start and end markers and for every caught
        /// exception.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Always returns a completed task because the work runs synchronously under the lock.
        /// Exceptions are logged here and never reach the scheduler.
        /// </summary>
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {
                // Held for the whole synchronisation pass, including all network calls and
                // database writes.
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
        /// 同步销售退货单
        /// </summary>
        public void Execute()
        {
            // The outer handler only catches failures in reading settings or the plant list. Each
            // plant has its own handler further down, so one failing plant is logged and the loop
            // moves on to the next.
            try
            {
                string CESCConnectString = ICSHelper.GetCESCConnectString();//接口表连接
                // Taken once, before any query runs, and later stored as every plant's new last
                // sync time. Records changed while the run is in progress have a later pubts, so
                // the next run fetches them again.
                string sysTim = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string ICSERPconnectstring = ICSHelper.GetConnectString();
                // The namespace and the class name plus plant code together form the key under
                // which the last sync time is read and written. For example, class
                // ICSSoDispatchTList and plant 01 give ICSSoDispatchTList01.
                string JobClassName = this.GetType().Namespace;
                foreach (DataRow drData in ICSHelper.GetERPDB(ICSERPconnectstring).Rows)
                {
                    try
                    {
                        // The configured ERP database pattern is read again for each plant and
                        // filled with the plant code. It is used only when the time-update
                        // statement is formatted.
                        string ERPDBFormat = ICSHelper.GetConfigString()["ERPDB"];
                        string WorkPoint = drData["WorkPointCode"].ToString();
                        string AccountClassName = this.GetType().Name + WorkPoint;
                        //根据项目提示更改账套
                        ERPDBFormat = string.Format(ERPDBFormat, WorkPoint);
                        string URL = "";                      
                        string TOKEN = "";
                        // A fresh token and base URL are fetched for each plant, and the same
                        // token is then used for every request made for that plant.
                        TOKEN = YSHepler.GetToken();
                        URL = YSHepler.GetSELECTURL();
                        // Lower bound for this plant's incremental query. Row 0 must exist, or this
                        // plant is skipped. The value must parse
                        // with Convert.ToDateTime, because the filter below reformats it.
                        string dat = ICSHelper.GetlastTime(ICSERPconnectstring, JobClassName, AccountClassName, WorkPoint, "", "#TempPO").Rows[0]["DateTime"].ToString();
                        //取组织
                        string ORG = "";
                        // Organisation lookup by code, with disabled organisations included. Only
                        // the first returned entry's orgId is used as the sales-organisation
                        // filter.
                        YSHepler.ORG org = new YSHepler.ORG();
                        org.includeDisabled = true;
                        string[] OS = new string[] { WorkPoint };                   
                        org.code = OS;
                        string json = Newtonsoft.Json.JsonConvert.SerializeObject(org);
                        JObject jo1 = JObject.Parse(YSHepler.HttpPost(URL + "/yonbip/digitalModel/queryOrgFuncList?access_token=" + TOKEN, json, "", "POST"));
                        // When the org lookup fails, the plant is skipped and its time stays.
                        if (jo1["code"].ToString() == "200")
                        {
                            ORG = jo1["data"][0]["orgId"].ToString();
                        }
                        else
                            throw new Exception(jo1.ToString());
                        // The transaction-type tree request is posted with an empty body.
                        json = "";
                        string path = "";
                        // Configuration rows for this job, keyed by class name. Row 0's F_Define1
                        // names the transaction-type folder, and F_Define2 to F_Define4 in every
                        // row hold transaction type names.
                        DataTable dt = ICSHelper.getYS(ICSERPconnectstring, this.GetType().Name);
                        // A non-200 answer from the tree request does not throw. path stays empty
                        // and the run goes on.
                        jo1= JObject.Parse(YSHepler.HttpPost(URL + "/yonbip/digitalModel/transtype/tree?access_token=" + TOKEN, json, "", "POST"));
                        if (jo1["code"].ToString() == "200")
                        {
                            foreach(JToken jt in jo1["data"])
                            {
                                // Only the top-level node with this fixed name is searched. The
                                // folder match happens two levels below it, among its
                                // grandchildren.
                                if (jt["name"].ToString()=="销售服务")
                                {
                                    foreach(JToken jts in jt["children"])
                                    {
                                        foreach (JToken jta in jts["children"])
                                        {
                                            // Only the first row of the config table names the
                                            // transaction-type folder. If no child matches, path stays
                                            // empty and the type lists below are queried with an empty
                                            // path.
                                            if (dt.Rows.Count > 0 && jta["name"].ToString() == dt.Rows[0]["F_Define1"].ToString())
                                            {
                                                path = jta["id"].ToString();
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Every non-empty type name from all configuration rows is collected in
                        // row order. Duplicates are kept, so a repeated name is queried twice.
                        List<string> pas = new List<string>();
                        foreach (DataRow dr in dt.Rows)
                        {
                            if (dr["F_Define2"].ToString() != "")
                            {
                                pas.Add(dr["F_Define2"].ToString());
                            }
                            if (dr["F_Define3"].ToString() != "")
                            {
                                pas.Add(dr["F_Define3"].ToString());
                            }
                            if (dr["F_Define4"].ToString() != "")
                            {
                                pas.Add(dr["F_Define4"].ToString());
                            }
                        }
                        //无指定单据
                        if (pas.Count == 0)
                        {
                            // With no configured type names, every confirmed return order of the
                            // organisation changed since the last sync time is requested.
                            DYS ysa = new DYS();
                            List<DYSs> ysas = new List<DYSs>();
                            List<DYSq> ysaq = new List<DYSq>();
                            // Pages of 200 orders. Later pages reuse this same object and change
                            // only pageIndex.
                            ysa.pageSize = 200;
                            ysa.pageIndex = 1;
                            ysa.isSum = true;
                            ysa.salesOrgId_name = ORG;
                            ysa.saleReturnStatus = "CONFIRMSALERETURNORDER";
                            DYSs sAs = new DYSs();
                            sAs.field = "pubts";
                            sAs.op = "gt";
                            // Example: a stored 2024-03-01 8:05:00 becomes "2024-03-01 08:05:00".
                            // The filter asks for orders whose pubts is strictly later than this.
                            sAs.value1 = Convert.ToDateTime(dat).ToString("yyyy-MM-dd HH:mm:ss");
                            ysas.Add(sAs);
                            DYSq sAq = new DYSq();
                            sAq.field = "auditTime";
                            sAq.order = "desc";
                            ysaq.Add(sAq);
                            ysa.simpleVOs = ysas;
                            ysa.queryOrders = ysaq;
                            json = Newtonsoft.Json.JsonConvert.SerializeObject(ysa);
                            JObject data1 = JObject.Parse(YSHepler.HttpPost(URL + "/yonbip/sd/vouchersalereturn/list?access_token=" + TOKEN, json, "", "POST"));
                            if (data1["code"].ToString() == "200")
                            {
                                // Json.NET fills only id and code from each record and ignores
                                // other properties. GroupBy keeps the first record for each id, so
                                // the staging table never gets the same order twice from one page.
                                BulkInsertUsers(Newtonsoft.Json.JsonConvert.DeserializeObject<List<InvLists>>((data1["data"]["recordList"].ToString())).GroupBy(p => p.id).Select(g => g.First()).ToList<InvLists>(), ORG, WorkPoint);
                                // The staging table is cleared after every page so that the next
                                // page's MERGE sees only its own rows.
                                string Inl = " delete " + CESCConnectString + ".DBO.ICSSoDispatchTLists ";
                                ICSHelper.ExecuteDate(ICSERPconnectstring, Inl);
                                // endPageIndex comes from the first response. Page 1 is already
                                // processed, so later pages start at 2. A non-200 page throws, and
                                // the plant's time stays.
                                int eIP = Convert.ToInt32(data1["data"]["endPageIndex"].ToString());
                                if (eIP > 1)
                                {
                                    // Example: endPageIndex 3 fetches pages 2 and 3. A value of 1
                                    // or lower skips this loop, since page 1 has already been
                                    // handled.
                                    for (int ii = 2; ii <= eIP; ii++)
                                    {
                                        ysa.pageIndex = ii;
                                        json = Newtonsoft.Json.JsonConvert.SerializeObject(ysa);
                                        data1 = JObject.Parse(YSHepler.HttpPost(URL + "/yonbip/sd/vouchersalereturn/list?access_token=" + TOKEN, json, "", "POST"));
                                        if (data1["code"].ToString() == "200")
                                        {
                                            BulkInsertUsers(Newtonsoft.Json.JsonConvert.DeserializeObject<List<InvLists>>((data1["data"]["recordList"].ToString())).GroupBy(p => p.id).Select(g => g.First()).ToList<InvLists>(), ORG, WorkPoint);
                                            Inl = " delete " + CESCConnectString + ".DBO.ICSSoDispatchTLists ";
                                            ICSHelper.ExecuteDate(ICSERPconnectstring, Inl);
                                        }
                                        else
                                            throw new Exception(data1.ToString());
                                    }
                                }
                            }
                            else
                                throw new Exception(data1.ToString());
                            //更新最后时间
                            dat = "select '" + sysTim + "' MTIME into " + "  #TempSO " + "   delete " + CESCConnectString + ".DBO.ICSSoDispatchTLists ";
                            // The SELECT puts the run's start time into #TempSO. ICSHelper.Time is
                            // then given that statement together with the job key, and the result
                            // is completed with a DROP of the temporary table. It is reached only
                            // after every page has succeeded.
                            dat = ICSHelper.Time(JobClassName, AccountClassName, WorkPoint, dat, "#TempSO");
                            dat += "  DROP TABLE #TempSO ";
                            // Fills the format placeholders with the plant code and the plant's
                            // ERP database name, so the whole batch runs as one statement on the
                            // ERP connection.
                            dat = string.Format(dat, WorkPoint, ERPDBFormat);
                            ICSHelper.ExecuteDate(ICSERPconnectstring, dat);
                        }
                        else
                        {
                            // Each configured type name is resolved and queried in turn. A failure
                            // on any name throws, which skips the time update for the whole plant,
                            // including names that already succeeded.
                            foreach (string ST in pas)
                            {
                                // Holds the resolved transaction type id. It is reset for each
                                // name, so an id never carries over from the previous name.
                                string pas1 = "";
                                // Lists the transaction types under the folder found earlier, up
                                // to 500 in one page. Types beyond the first page are not
                                // searched.
                                YSHepler.Date dat1 = new YSHepler.Date();
                                dat1.path = path;
                                YSHepler.page page = new YSHepler.page();
                                page.pageSize = 500;
                                page.pageIndex = 1;
                                dat1.page = page;
                                json = Newtonsoft.Json.JsonConvert.SerializeObject(dat1);
                                jo1 = JObject.Parse(YSHepler.HttpPost(URL + "/yonbip/digitalModel/transtype/list?access_token=" + TOKEN, json, "", "POST"));
                                if (jo1["code"].ToString() == "200")
                                {
                                    foreach (JToken jt in jo1["data"]["recordList"])
                                    {
                                        // The last enabled type whose Chinese name matches wins. If
                                        // none matches, the plant is skipped and its time stays.
                                        if (jt["name"]["zh_CN"].ToString()== ST & jt["enable"].ToString() == "1")
                                        {
                                            // Later matches overwrite earlier ones, so when
                                            // duplicate names exist the last enabled one in the
                                            // list is used.
                                            pas1 = jt["id"].ToString();
                                        }
                                    }
                                    // An empty id means no enabled type has this name. The thrown
                                    // exception stops this plant before any order query for the
                                    // name.
                                    if (pas1 == "")
                                        throw new Exception("未找到交易类型：" + ST);
                                }
                                else
                                    throw new Exception(jo1.ToString());
                                // Same request as the unfiltered branch, with one more condition
                                // that limits the orders to the resolved transaction type.
                                DYS ysa = new DYS();
                                List<DYSs> ysas = new List<DYSs>();
                                List<DYSq> ysaq = new List<DYSq>();
                                ysa.pageSize = 200;
                                ysa.pageIndex = 1;
                                ysa.isSum = true;
                                ysa.salesOrgId_name = ORG;
                                ysa.saleReturnStatus = "CONFIRMSALERETURNORDER";
                                DYSs sAs = new DYSs();
                                sAs.field = "pubts";
                                sAs.op = "gt";
                                sAs.value1 = Convert.ToDateTime(dat).ToString("yyyy-MM-dd HH:mm:ss");
                                ysas.Add(sAs);
                                // The conditions in simpleVOs are sent together, so both the pubts
                                // lower bound and the type filter apply.
                                DYSs sAs1 = new DYSs();
                                sAs1.field = "transactionTypeId";
                                sAs1.op = "eq";
                                sAs1.value1 = pas1;
                                ysas.Add(sAs1);
                                DYSq sAq = new DYSq();
                                sAq.field = "auditTime";
                                sAq.order = "desc";
                                ysaq.Add(sAq);
                                ysa.simpleVOs = ysas;
                                ysa.queryOrders = ysaq;
                                json = Newtonsoft.Json.JsonConvert.SerializeObject(ysa);
                                // Each type name starts again at page 1 with its own endPageIndex.
                                JObject data1 = JObject.Parse(YSHepler.HttpPost(URL + "/yonbip/sd/vouchersalereturn/list?access_token=" + TOKEN, json, "", "POST"));
                                if (data1["code"].ToString() == "200")
                                {
                                    // Same staging and merge as the unfiltered branch: deduplicate
                                    // by id, bulk copy, merge, then clear the staging table.
                                    BulkInsertUsers(Newtonsoft.Json.JsonConvert.DeserializeObject<List<InvLists>>((data1["data"]["recordList"].ToString())).GroupBy(p => p.id).Select(g => g.First()).ToList<InvLists>(), ORG, WorkPoint);
                                    string Inl = " delete " + CESCConnectString + ".DBO.ICSSoDispatchTLists ";
                                    ICSHelper.ExecuteDate(ICSERPconnectstring, Inl);
                                    // Example: endPageIndex 2 fetches only page 2 here, and 0 or 1
                                    // fetches nothing more.
                                    int eIP = Convert.ToInt32(data1["data"]["endPageIndex"].ToString());
                                    if (eIP > 1)
                                    {
                                        for (int ii = 2; ii <= eIP; ii++)
                                        {
                                            ysa.pageIndex = ii;
                                            json = Newtonsoft.Json.JsonConvert.SerializeObject(ysa);
                                            data1 = JObject.Parse(YSHepler.HttpPost(URL + "/yonbip/sd/vouchersalereturn/list?access_token=" + TOKEN, json, "", "POST"));
                                            if (data1["code"].ToString() == "200")
                                            {
                                                BulkInsertUsers(Newtonsoft.Json.JsonConvert.DeserializeObject<List<InvLists>>((data1["data"]["recordList"].ToString())).GroupBy(p => p.id).Select(g => g.First()).ToList<InvLists>(), ORG, WorkPoint);
                                                Inl = " delete " + CESCConnectString + ".DBO.ICSSoDispatchTLists ";
                                                ICSHelper.ExecuteDate(ICSERPconnectstring, Inl);
                                            }
                                            else
                                                throw new Exception(data1.ToString());
                                        }
                                    }
                                }
                                else
                                    throw new Exception(data1.ToString());
                            }
                            //更新最后时间
                            string timeSql = "select '" + sysTim + "' MTIME into " + "  #TempSO " + "   delete " + CESCConnectString + ".DBO.ICSSoDispatchTLists ";
                            // Same time update as the unfiltered branch. It runs once after all
                            // type names have been processed, never after each one.
                            timeSql = ICSHelper.Time(JobClassName, AccountClassName, WorkPoint, timeSql, "#TempSO");
                            timeSql += "  DROP TABLE #TempSO ";
                            timeSql = string.Format(timeSql, WorkPoint, ERPDBFormat);
                            ICSHelper.ExecuteDate(ICSERPconnectstring, timeSql);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logs the plant's failure and moves on to the next plant. Anything
                        // already merged stays in place, but the stored time does not move, so the
                        // next run queries the same window again and the merge re-flags those
                        // orders.
                        log.Error(ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only when the connection settings or the plant list cannot be read, in
                // which case no plant is processed.
                log.Error(ex.ToString());
            }
        }
        #region 批量插入数据
        /// <summary>
        /// Request body for the return-order list. The property names are serialised exactly as
        /// written, so they must keep the casing the service expects.
        /// </summary>
        public class DYS
        {
            public int pageIndex { get; set; }
            public int pageSize { get; set; }
            public bool isSum { get; set; }
            public string salesOrgId_name { get; set; }
            public string saleReturnStatus { get; set; }
            public List<DYSs> simpleVOs { get; set; }
            public List<DYSq> queryOrders { get; set; }
        }
        /// <summary>
        /// One filter condition: a field name, an operator such as gt or eq, and a value.
        /// </summary>
        public class DYSs
        {
            public string field { get; set; }
            public string op { get; set; }
            public string value1 { get; set; }
        }
        /// <summary>
        /// One sort instruction. Both branches sort by auditTime in descending order.
        /// </summary>
        public class DYSq
        {
            public string field { get; set; }
            public string order { get; set; }
        }
        public class Cust
        {
            public string id { get; set; }
            public string belongOrgId { get; set; }
        }
        /// <summary>
        /// Keeps only the two values the job stores from each return record: the order's id and its
        /// code.
        /// </summary>
        public class InvLists
        {
            public string id { get; set; }
            public string code { get; set; }
        }
        /// <summary>
        /// Stages one page of orders with ISIN = 0 and merges them into the tracking table. Errors
        /// are logged and rethrown, so the caller does not advance the time.
        /// </summary>
        private static void BulkInsertUsers(List<InvLists> users,string ORG,string WorkPoint)
        {
            // Any failure is logged and then rethrown, which aborts the remaining pages and types
            // for the plant.
            try
            {
                // 连接字符串
                string connectionString = ICSHelper.GetYSString();
                // 创建内存表并填充数据
                DataTable dataTable = new DataTable();
                // These column names must match the bulk-copy mappings below. The Org column gets
                // the organisation id, and OrgCode gets the plant code.
                dataTable.Columns.Add("YSID", typeof(string));
                dataTable.Columns.Add("Org", typeof(string));
                dataTable.Columns.Add("OrgCode", typeof(string));               
                dataTable.Columns.Add("CODE", typeof(string));
                dataTable.Columns.Add("ISIN", typeof(int));
                // An empty list adds no rows. The staging table is still cleared, and the merge
                // then changes nothing.
                foreach (InvLists user in users)
                {
                    dataTable.Rows.Add(user.id, ORG, WorkPoint, user.code,0);
                }
                // 使用 SqlBulkCopy 批量插入数据
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    // Empties the staging table in this database before the copy, so leftovers
                    // from an earlier failed page cannot enter this merge.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSSoDispatchTLists", connection))
                        clear.ExecuteNonQuery();
                    // The bulk copy uses the connection's default database and the unqualified
                    // table name. It runs without an explicit transaction.
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        // 配置表名
                        bulkCopy.DestinationTableName = "ICSSoDispatchTLists";
                        // 映射列
                        bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");                       
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");
                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");
                        // 开始批量插入
                        bulkCopy.WriteToServer(dataTable);
                    }
                    // Runs on the same connection right after the bulk copy, so it merges only
                    // this page's rows (the staging table is emptied first). Matching is on YSID
                    // plus Org. An order already tracked only has ISIN reset to 0, so it is
                    // flagged again, and its stored code is not refreshed.
                    string mergeSql = @"
                        MERGE INTO ICSSoDispatchTList AS Target
                        USING ICSSoDispatchTLists AS Source
                        ON Target.YSID = Source.YSID and Target.Org = Source.Org
                        WHEN MATCHED THEN
                        UPDATE SET Target.ISIN = 0
                        WHEN NOT MATCHED BY TARGET THEN
                        INSERT (YSID, Org, ISIN,OrgCode,CODE)
                        VALUES (Source.YSID, Source.Org,0, Source.OrgCode,Source.CODE);";
                    using (SqlCommand command = new SqlCommand(mergeSql, connection))
                    {
                        // Runs separately from the bulk copy. If it fails, the staged rows stay
                        // until the next call clears them.
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                // Rethrows the original exception with its stack trace intact, so the caller's
                // per-plant handler skips the time update.
                throw;
            }       
        }
        #endregion

    }
}
