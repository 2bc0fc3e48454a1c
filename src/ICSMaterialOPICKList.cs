/*
 * Runs as a Quartz job that, for each plant listed by ICSHelper.GetERPDB, pulls picking
 * requisitions changed since that plant's last recorded run from a remote HTTP API and merges
 * their id and code into ICSMaterialOPICKList. For each plant, Execute gets an access token and
 * the org id, then reads this job's configuration rows to decide between one unfiltered list query
 * and one query per configured transaction type. It pages through results 500 at a time. Each page
 * goes through BulkInsertUsers, which refills the staging table ICSMaterialOPICKLists and merges
 * it into the target. Only after every query for a plant succeeds is the run's start time saved as
 * that plant's new last time, so a failed plant is fetched again from its old time.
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
using System.Web;

namespace BrilaTro.FromERP.YS
{
    public class ICSMaterialOPICKList : IJob
    {
        /// <summary>
        /// Static so that every instance shares one lock. Quartz by default builds a new job
        /// instance per firing, so an instance field would not make overlapping runs in the same
        /// process wait for each other.
        /// </summary>
        private static object key = new object();
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Quartz entry point. It runs the whole sync synchronously under the lock and returns an
        /// already completed task. Any exception is logged and not rethrown, so the scheduler never
        /// sees the firing fail.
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
        /// Does the work for every plant in turn. The outer try covers setup such as reading
        /// connection strings and the plant table; the inner try isolates each plant.
        /// </summary>
        public void Execute()
        {
            try
            {
                string YSString = ICSHelper.GetCESCConnectString();
                string ConString = ICSHelper.GetConnectString();
                string Space = this.GetType().Namespace;// 命名空间名字       
                // Captured once, before any remote query, and later saved as the new last time. A
                // record changed while the run is still going gets a pubts after this value, so
                // the next run picks it up again rather than missing it.
                string DateTim = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                DataTable ERPDB = ICSHelper.GetERPDB(ConString);

                // A failure for one plant is logged by the inner catch and the loop moves on to
                // the next plant; that plant's last time is not moved.
                foreach (DataRow dr in ERPDB.Rows)
                {
                    try
                    {
                        string Sql = ICSHelper.GetConfigString()["ERPDB"];
                        string WorkPoint = dr["WorkPointCode"].ToString();
                        // Appending the plant code gives each plant its own last-time key. For
                        // plant P01 the key is ICSMaterialOPICKListP01.
                        string JobName = this.GetType().Name + WorkPoint;
                        // Replaces {0} in the configured ERPDB text with the plant code. The
                        // result is spliced in later as {1} of the time-update statement.
                        Sql = string.Format(Sql, WorkPoint);
                        string requestBody = "";
                        string url = "";
                        List<string> org = new List<string>();
                        #region 获取access_token
                        // One token per plant, reused on every request for that plant, including
                        // all pages and transaction types.
                        string token = YSHepler.GetToken();
                        url = YSHepler.GetSELECTURL();
                        #endregion
                        Dictionary<string, string> headers = new Dictionary<string, string>();
                        // Takes the first row's DateTime as the lower bound for pubts. If no row
                        // comes back, the indexer throws and the plant is skipped.
                        string lastime = ICSHelper.GetlastTime(ConString, Space, JobName, WorkPoint, "", "#TempPO").Rows[0]["DateTime"].ToString();
                        string ORG = "";

                        #region 获取OrgCode code*
                        YSHepler.ORG RG = new YSHepler.ORG();
                        RG.includeDisabled = true;
                        string[] code = { WorkPoint };
                        RG.code = code;
                        string a = JsonConvert.SerializeObject(RG);
                        // Looks up the org by the plant code. includeDisabled is set so that a
                        // disabled org still resolves.
                        var result = YSHepler.HttpPost(url + "/yonbip/digitalModel/queryOrgFuncList?access_token=" + token, a, "", "POST");
                        JObject json = JObject.Parse(result);
                        // If the org query does not return code 200, the plant is skipped and its run
                        // time stays.
                        if (json["code"].ToString() == "200")
                        {
                            // Uses only the first returned org. An empty data array throws here,
                            // so the plant is skipped.
                            ORG = json["data"][0]["orgId"].ToString();
                        }
                        else
                            throw new Exception(json.ToString());
                        #endregion
                        requestBody = "";
                        string DID = "";
                        // Configuration rows for this job's class name. F_Define1 names the
                        // transaction-type folder, and F_Define2 to F_Define4 hold type names to
                        // filter by.
                        DataTable ys = ICSHelper.getYS(ConString, this.GetType().Name);
                        // Reads the transaction-type tree. A non-200 answer is not thrown, so DID
                        // simply stays empty.
                        result = YSHepler.HttpPost(url + "/yonbip/digitalModel/transtype/tree?access_token=" + token, requestBody, "", "POST");
                        json = JObject.Parse(result);
                        if (json["code"].ToString() == "200")
                        {

                            foreach (var data in json["data"])
                            {
                                if (data["name"].ToString() == "采购供应")
                                {
                                    foreach (var data1 in data["children"])
                                    {
                                        foreach (var data2 in data1["children"])
                                        {
                                            // Only the first configuration row's F_Define1 is
                                            // compared. If several nodes share that name, the last
                                            // one found wins.
                                            if (ys.Rows.Count > 0 && data2["name"].ToString() == ys.Rows[0]["F_Define1"].ToString())
                                            {
                                                DID = data2["id"].ToString();

                                            }
                                        }
                                    }
                                }
                            }
                        }
                        List<string> SOURCE = new List<string>();
                        // Collects the type names from every configuration row and skips blanks.
                        // Rows with F_Define2 "A" and F_Define3 "B" give ["A", "B"]. A repeated
                        // name is kept, so the same type would be queried twice.
                        foreach (DataRow i in ys.Rows)
                        {
                            if (i["F_Define2"].ToString() != "")
                            {
                                SOURCE.Add(i["F_Define2"].ToString());
                            }
                            if (i["F_Define3"].ToString() != "")
                            {
                                SOURCE.Add(i["F_Define3"].ToString());
                            }
                            if (i["F_Define4"].ToString() != "")
                            {
                                SOURCE.Add(i["F_Define4"].ToString());
                            }
                        }
                        // With no type names configured, one query fetches every matching
                        // requisition of the org, whatever its type.
                        if (SOURCE.Count == 0)
                        {
                            #region 查询无下游业务流程单据接口
                            DYS Data = new DYS();
                            List<DYSs> query = new List<DYSs>();
                            Data.pageSize = 500;
                            Data.pageIndex = 1;
                            // Only records whose status is "1" are requested.
                            Data.status = "1";
                            Data.orgId = ORG;
                            DYSs Update = new DYSs();
                            Update.field = "pubts";
                            Update.op = "gt";
                            // lastime is reformatted as "yyyy-MM-dd HH:mm:ss". If it cannot be parsed
                            // as a date, Convert.ToDateTime throws and the rest of this plant is
                            // skipped.
                            Update.value1 = Convert.ToDateTime(lastime).ToString("yyyy-MM-dd HH:mm:ss");
                            query.Add(Update);
                            Data.simpleVOs = query;
                            requestBody = JsonConvert.SerializeObject(Data);
                            result = YSHepler.HttpPost(url + "/yonbip/scm/pickingrequisition/list?access_token=" + token, requestBody, "", "POST");
                            json = JObject.Parse(result);
                            if (json["code"].ToString() == "200")
                            {
                                List<InvLists> users = new List<InvLists>();
                                // Only id and code are bound; Json.NET ignores the record's other
                                // properties.
                                var listNode = JsonConvert.DeserializeObject<List<InvLists>>(json["data"]["recordList"].ToString());
                                // Keeps one record per id so the staging batch has no repeated
                                // YSID. SQL Server's MERGE raises an error when more than one
                                // source row matches the same target row.
                                BulkInsertUsers(listNode.GroupBy(p => p.id).Select(g => g.First()).ToList(), ORG, WorkPoint);
                                // Empties the staging table again after the merge. BulkInsertUsers
                                // also clears it before each batch.
                                String sqla = " delete " + YSString + ".DBO.ICSMaterialOPICKLists ";
                                ICSHelper.ExecuteDate(ConString, sqla);
                                // For example, endPageIndex 3 means page 1 is already handled and
                                // the loop requests pages 2 and 3. A value of 0 or 1 skips the
                                // loop.
                                int pag = Convert.ToInt32(json["data"]["endPageIndex"].ToString());
                                if (pag > 1)
                                {
                                    for (int i = 2; i <= pag; i++)
                                    {
                                        // The same request object is reused with only pageIndex
                                        // changed, so the org, status and pubts filters stay the
                                        // same on every page.
                                        Data.pageIndex = i;
                                        requestBody = JsonConvert.SerializeObject(Data);
                                        result = YSHepler.HttpPost(url + "/yonbip/scm/pickingrequisition/list?access_token=" + token, requestBody, "", "POST");
                                        json = JObject.Parse(result);
                                        // A page that does not return 200 skips the rest of this plant,
                                        // and its run time stays.
                                        if (json["code"].ToString() == "200")
                                        {
                                            var user = new List<InvLists>();
                                            var listNode1 = JsonConvert.DeserializeObject<List<InvLists>>(json["data"]["recordList"].ToString());
                                            BulkInsertUsers(listNode1.GroupBy(p => p.id).Select(g => g.First()).ToList(), ORG, WorkPoint);
                                            sqla = " delete " + YSString + ".DBO.ICSMaterialOPICKLists ";
                                            ICSHelper.ExecuteDate(ConString, sqla);
                                        }
                                        else
                                            throw new Exception(json.ToString());
                                    }
                                }
                            }
                            else
                                throw new Exception(json.ToString());
                            // #TempPick holds the run time that ICSHelper.Time writes back for this
                            // job and plant. In string.Format, {0} is the plant code and {1} is the
                            // ERPDB config SQL. The time is recorded only when every page returned
                            // 200.
                            string sql = "select '" + DateTim + "' MTIME into  #TempPick   delete " + YSString + ".DBO.ICSMaterialOPICKLists ";
                            sql = ICSHelper.Time(Space, JobName, WorkPoint, sql, "#TempPick");//修改更新时间
                            sql = sql + "  DROP TABLE #TempPick ";
                            sql = string.Format(sql, WorkPoint, Sql);
                            ICSHelper.ExecuteDate(ConString, sql);
                            #endregion
                        }
                        else
                        {
                            // One list query is made per configured transaction type name. The run
                            // time is recorded once, after all of them.
                            foreach (var pp in SOURCE)
                            {
                                string DIDd = "";
                                #region 获取单据ID
                                // Restricts the type list to the folder found in the tree. Only
                                // page 1 is requested, holding up to 500 types.
                                YSHepler.Date Data1 = new YSHepler.Date();
                                Data1.path = DID;
                                YSHepler.page pge = new YSHepler.page();
                                pge.pageSize = 500;
                                pge.pageIndex = 1;
                                Data1.page = pge;
                                requestBody = JsonConvert.SerializeObject(Data1);
                                result = YSHepler.HttpPost(url + "/yonbip/digitalModel/transtype/list?access_token=" + token, requestBody, "", "POST");
                                json = JObject.Parse(result);

                                if (json["code"].ToString() == "200")
                                {
                                    foreach (var data in json["data"]["recordList"])
                                    {
                                        // Only enabled types whose zh_CN name equals the configured
                                        // name count, and the last match wins. If none matches, the
                                        // plant is skipped and its run time stays.
                                        if (data["name"]["zh_CN"].ToString() == pp && data["enable"].ToString() == "1")
                                        {
                                            DIDd = data["id"].ToString();
                                        }
                                    }
                                }
                                else
                                    throw new Exception(json.ToString());
                                if (DIDd == "")
                                    throw new Exception("未找到交易类型：" + pp);
                                #endregion
                                #region 获取领料单单据
                                DYS Data = new DYS();
                                List<DYSs> query = new List<DYSs>();
                                Data.pageSize = 500;
                                Data.pageIndex = 1;
                                Data.status = "1";
                                Data.orgId = ORG;
                                DYSs Update = new DYSs();
                                Update.field = "pubts";
                                Update.op = "gt";
                                Update.value1 = Convert.ToDateTime(lastime).ToString("yyyy-MM-dd HH:mm:ss");
                                query.Add(Update);
                                // The second filter narrows the list to the resolved type id. Both
                                // filters go in simpleVOs along with the pubts bound.
                                DYSs trantype = new DYSs();
                                trantype.field = "transTypeId";
                                trantype.op = "eq";
                                trantype.value1 = DIDd;
                                query.Add(trantype);
                                Data.simpleVOs = query;
                                requestBody = JsonConvert.SerializeObject(Data);
                                result = YSHepler.HttpPost(url + "/yonbip/scm/pickingrequisition/list?access_token=" + token, requestBody, "", "POST");
                                json = JObject.Parse(result);
                                if (json["code"].ToString() == "200")
                                {
                                    var users = new List<InvLists>();
                                    var listNode = JsonConvert.DeserializeObject<List<InvLists>>(json["data"]["recordList"].ToString());
                                    BulkInsertUsers(listNode.GroupBy(p => p.id).Select(g => g.First()).ToList(), ORG, WorkPoint);
                                    String sqlb = " delete " + YSString + ".DBO.ICSMaterialOPICKLists ";
                                    ICSHelper.ExecuteDate(ConString, sqlb);
                                    int pag = Convert.ToInt32(json["data"]["endPageIndex"].ToString());
                                    if (pag > 1)
                                    {
                                        for (int i = 2; i <= pag; i++)
                                        {
                                            Data.pageIndex = i;
                                            requestBody = JsonConvert.SerializeObject(Data);
                                            result = YSHepler.HttpPost(url + "/yonbip/scm/pickingrequisition/list?access_token=" + token, requestBody, "", "POST");
                                            json = JObject.Parse(result);
                                            if (json["code"].ToString() == "200")
                                            {
                                                var user = new List<InvLists>();
                                                var listNode1 = JsonConvert.DeserializeObject<List<InvLists>>(json["data"]["recordList"].ToString());
                                                BulkInsertUsers(listNode1.GroupBy(p => p.id).Select(g => g.First()).ToList(), ORG, WorkPoint);
                                                sqlb = " delete " + YSString + ".DBO.ICSMaterialOPICKLists ";
                                                ICSHelper.ExecuteDate(ConString, sqlb);
                                            }
                                            else
                                                throw new Exception(json.ToString());
                                        }
                                    }
                                }
                                else
                                    throw new Exception(json.ToString());
                                #endregion
                            }
                            // Same time write as in the unfiltered branch. If a later type throws,
                            // merges done for earlier types already stand, but the time is not
                            // moved. Those records are fetched again next run, and the MERGE only
                            // resets their ISIN.
                            string sql = "select '" + DateTim + "' MTIME into  #TempPick   delete " + YSString + ".DBO.ICSMaterialOPICKLists ";
                            sql = ICSHelper.Time(Space, JobName, WorkPoint, sql, "#TempPick");//修改更新时间
                            sql = sql + "  DROP TABLE #TempPick ";
                            sql = string.Format(sql, WorkPoint, Sql);
                            ICSHelper.ExecuteDate(ConString, sql);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logs and continues with the next plant.
                        log.Error(ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the per-plant loop, such as reading connection
                // strings or the plant table; nothing is synced in that run.
                log.Error(ex.ToString());
            }

        }

        /// <summary>
        /// Stages one batch of request ids and codes, then merges them into ICSMaterialOPICKList.
        /// The staging table is emptied first. Errors are logged and rethrown, so the caller skips
        /// the plant and its run time stays.
        /// </summary>
        private static void BulkInsertUsers(List<InvLists> users, string ORG, string WorkPoint)
        {
            try
            {
                // This connection string comes from ICSHelper.GetYSString, a different call from
                // the GetCESCConnectString used in Execute.
                string YSString = ICSHelper.GetYSString();
                DataTable usersTable = new DataTable();
                usersTable.Columns.Add("YSID", typeof(string));
                usersTable.Columns.Add("Org", typeof(string));
                usersTable.Columns.Add("OrgCode", typeof(string));

                usersTable.Columns.Add("CODE", typeof(string));
                // ISIN is set to 0 on every staged row, and the MERGE writes 0 for both new and
                // existing records.
                usersTable.Columns.Add("ISIN", typeof(int));
                foreach (var user in users)
                {
                    // Each row gets the same org id and plant code; only id and code vary per
                    // record. An empty list stages nothing, and the MERGE then changes nothing.
                    usersTable.Rows.Add(user.id, ORG, WorkPoint, user.code, 0);
                }
                using (SqlConnection connection = new SqlConnection(YSString))
                {
                    connection.Open();
                    // Clearing first ensures the MERGE sees only this batch, not rows left over
                    // from an earlier page or plant.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSMaterialOPICKLists", connection))
                        clear.ExecuteNonQuery();
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        bulkCopy.DestinationTableName = "ICSMaterialOPICKLists";
                        // Columns are mapped by name, so the DataTable's column order does not
                        // have to match the table's.
                        bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");
                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");
                        //把DataTable批量插入数据库
                        bulkCopy.WriteToServer(usersTable);
                    }
                    // 批量插入到临时表之后，执行MERGE语句
                    using (SqlCommand command = new SqlCommand(@"
                        MERGE INTO ICSMaterialOPICKList AS Target
                        USING ICSMaterialOPICKLists AS Source
                        ON Target.YSID = Source.YSID and Target.Org = Source.Org
                        WHEN MATCHED THEN
                        UPDATE SET Target.ISIN = 0
                        WHEN NOT MATCHED BY TARGET THEN
                        INSERT (YSID, Org, ISIN,OrgCode,CODE)
                        VALUES (Source.YSID, Source.Org,0, Source.OrgCode,Source.CODE);", connection))
                    {
                        // A record already present with the same YSID and Org only has its ISIN
                        // reset to 0; a new one is inserted with ISIN 0. Target rows missing from
                        // the batch are left as they are.
                        command.ExecuteNonQuery();
                    }
                }

            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                // Rethrows after logging so the plant's loop in Execute aborts and the last time
                // is not moved.
                throw;
            }
        }
        /// <summary>
        /// Request body for the picking requisition list query. Json.NET uses the field names as
        /// the JSON keys, so they must stay as written.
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
        /// One filter condition. For example, field "pubts", op "gt" and value1 set to the
        /// formatted last time.
        /// </summary>
        public class DYSs
        {
            public string field;
            public string op;
            public string value1;
        }
        /// <summary>
        /// Holds the only two properties read from each returned requisition record.
        /// </summary>
        public class InvLists
        {
            public string id;
            public string code;
        }
    }
}
