/*
 * Pulls arrival notices from the remote service for each plant listed in the ERP database and
 * records their ids in SQL Server. The Quartz entry point runs the worker under a static lock. For
 * each plant, the worker resolves the plant's org id and reads the plant's last stored time. It
 * then pages through the arrival order list filtered by that time, once in total or once per
 * configured business type name. Each page goes to BulkInsertUsers, which refills the
 * ICSDeliveryNoticeLists staging table and merges it into ICSDeliveryNoticeList. Only after every
 * page of a plant succeeds is the run's start time written back for that plant.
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
using static BrilaTro.FromERP.YS.YSHepler;

namespace BrilaTro.FromERP.YS
{
    /// <summary>
    /// Quartz job. The nested DYS, DYSs and DYSq classes shape the JSON list request, and InvLists
    /// holds the fields read from each returned record.
    /// </summary>
    public class ICSDeliveryNoticeList:IJob
    {
        /// <summary>
        /// Static so every job instance shares it. Quartz normally builds a new instance per
        /// firing, so an instance field would not stop two firings in this process from running the
        /// worker at once.
        /// </summary>
        private static object key = new object();
        private static ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static string url = "";
        /// <summary>
        /// The worker runs synchronously while the lock is held, and an already completed task is
        /// returned. Anything that escapes is logged here and not passed to the scheduler, so
        /// Quartz sees each run as finished normally.
        /// </summary>
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {
                lock (key)
                {
                    log.Info("开始……………………………………………………………………");
                    this.Execute();
                    log.Info("结束……………………………………………………………………");
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
            }
            return System.Threading.Tasks.Task.CompletedTask;
        }
        public void Execute()
        {
            try
            {
                string connectcesc = ICSHelper.GetCESCConnectString();
                string nowtime, ERPconnectString, path;
                // Captured once before any request, so every plant in this run records the same
                // start time rather than the time its own fetch finished.
                nowtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                ERPconnectString = ICSHelper.GetConnectString();
                // The namespace, together with className (the class name plus the plant code),
                // keys the stored time in both GetlastTime and Time.
                path = this.GetType().Namespace;

                foreach (DataRow rowCom in ICSHelper.GetERPDB(ERPconnectString).Rows)
                {
                    try
                    {
                        string url = "";
                        string token = "";
                        token = YSHepler.GetToken();
                        url = YSHepler.GetSELECTURL();
                        string distime = "";
                        // This config value is formatted with the plant code further down and then
                        // passed as the second format argument of the time-recording SQL.
                        distime = ICSHelper.GetConfigString()["ERPDB"];
                        string WorkPointCode = rowCom["WorkPointCode"].ToString();


                        string YSDATA = "";
                        ORG org = new ORG();

                        // Disabled orgs are included in the lookup. Only the first returned
                        // entry's orgId is used, and an empty data array makes the index throw,
                        // which skips the plant.
                        org.includeDisabled = true;
                        org.code = new string[] { WorkPointCode };
                        string param = JsonConvert.SerializeObject(org);

                        JObject jo = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/digitalModel/queryOrgFuncList?access_token=" + token, param,"" ,"POST"));
                        // If the org lookup does not return code 200, the plant is skipped and its
                        // stored time stays.
                        if (jo["code"].ToString() == "200")
                        {
                            YSDATA = jo["data"][0]["orgId"].ToString();
                        }
                        else
                            throw new Exception(jo.ToString());
                        string className = this.GetType().Name + WorkPointCode;
                        distime = String.Format(distime, WorkPointCode);

                        // Row 0 holds the plant's stored time under className. It becomes the
                        // lower bound of a strictly-greater pubts filter, so a notice whose pubts
                        // equals the stored time is not fetched again.
                        string lasttime = ICSHelper.GetlastTime(ERPconnectString, path, className, WorkPointCode, "", "#ICSDelive").Rows[0]["DateTime"].ToString();
                        param = "";

                        string transTypeId = "";
                        // dt holds the configuration rows for this job's class name. F_Define1 of
                        // the first row names the transaction type to find, and F_Define2 to
                        // F_Define4 of every row hold business type names.
                        DataTable dt = ICSHelper.getYS(ERPconnectString, this.GetType().Name);
                        // The tree is requested with an empty body. If the response is not 200, no
                        // exception is raised and transTypeId stays empty.
                        jo = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/digitalModel/transtype/tree?access_token=" + token, param, "", "POST"));
                        if (jo["code"].ToString() == "200")
                        {

                            // Only grandchildren of the top-level node with that fixed name are
                            // searched, and when several match, the last one wins. If dt has no
                            // rows, nothing matches.
                            foreach (var data in jo["data"])
                            {
                                if (data["name"].ToString() == "采购供应")
                                {
                                    foreach (var datas in data["children"])
                                    {
                                        foreach (var datass in datas["children"])
                                        {
                                            if (dt.Rows.Count > 0 && datass["name"].ToString() == dt.Rows[0]["F_Define1"].ToString())
                                            {
                                                transTypeId = datass["id"].ToString();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Empty cells are skipped but duplicates are kept, so a name listed twice
                        // is queried twice; the MERGE absorbs the repeated ids.
                        List<string> Codes = new List<string>();
                        foreach (DataRow dr in dt.Rows)
                        {
                            if (dr["F_Define2"].ToString() != "")
                            {
                                Codes.Add(dr["F_Define2"].ToString());
                            }
                            if (dr["F_Define3"].ToString() != "")
                            {
                                Codes.Add(dr["F_Define3"].ToString());
                            }
                            if (dr["F_Define4"].ToString() != "")
                            {
                                Codes.Add(dr["F_Define4"].ToString());
                            }
                        }
                        // With no business type names configured, the plant's notices are fetched
                        // without a business type filter. Otherwise one filtered, paged query is
                        // run per name.
                        if (Codes.Count == 0)
                        {
                            DYS Dys = new DYS();
                            List<DYSs> DYSs = new List<DYSs>();
                            List<DYSq> DYSq = new List<DYSq>();
                            // Pages of 200 records starting at page 1. The filters are pubts after
                            // the stored time, status 1 and this plant's org id, with results
                            // ordered newest modifyTime first.
                            Dys.pageSize = 200;
                            Dys.pageIndex = 1;
                            Dys.isSum = true;

                            DYSs DYSss = new DYSs();
                            DYSss.field = "pubts";
                            DYSss.op = "gt";
                            // The stored time is parsed and reformatted, so a value that cannot be
                            // parsed throws here and skips the plant.
                            DYSss.value1 = Convert.ToDateTime(lasttime).ToString("yyyy-MM-dd HH:mm:ss");
                            DYSs.Add(DYSss);
                            DYSs DYSss1 = new DYSs();
                            DYSss1.field = "status";
                            DYSss1.op = "eq";
                            DYSss1.value1 = "1";
                            DYSs.Add(DYSss1);

                            DYSs DYSss2 = new DYSs();
                            DYSss2.field = "org";
                            DYSss2.op = "eq";
                            DYSss2.value1 = YSDATA;
                            DYSs.Add(DYSss2);

                            DYSq DYSs1 = new DYSq();
                            DYSs1.field = "modifyTime";
                            DYSs1.order = "desc";
                            DYSq.Add(DYSs1);
                            Dys.simpleVOs = DYSs;
                            Dys.queryOrders = DYSq;
                            param = JsonConvert.SerializeObject(Dys);

                            JObject joS = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/scm/arrivalorder/list?access_token=" + token, param, "", "POST"));
                            if (joS["code"].ToString() == "200")
                            {

                                // Duplicate ids within one page are reduced to the first record;
                                // for example, ids A, A, B give A and B, keeping the first A's
                                // vendor and code. Without this, the MERGE would see two source
                                // rows for one target row, which SQL Server rejects, or would
                                // insert the id twice.
                                BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(
                                    joS["data"]["recordList"].ToString()).GroupBy(p => p.id).Select(g => g.First()).ToList(), YSDATA, WorkPointCode);
                                // Empties the staging table in the database named by connectcesc
                                // once the batch has been merged, so rows do not stay there
                                // between runs.
                                String info = " delete " + connectcesc + ".DBO.ICSDeliveryNoticeLists ";
                                ICSHelper.ExecuteDate(ERPconnectString, info);
                                // endPageIndex is the last page number; for example, 450 records at
                                // 200 per page give pages 1 to 3, so the loop fetches pages 2 and 3. A
                                // page whose response is not 200 skips the plant's run time.
                                int InvMaxpageIndex = Convert.ToInt32(joS["data"]["endPageIndex"].ToString());
                                if (InvMaxpageIndex > 1)
                                {
                                    for (int i = 2; i <= InvMaxpageIndex; i++)
                                    {
                                        // Dys is reused with only pageIndex changed, so every page
                                        // repeats the same filters and order.
                                        Dys.pageIndex = i;
                                        param = JsonConvert.SerializeObject(Dys);
                                        joS = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/scm/arrivalorder/list?access_token=" + token, param, "", "POST"));

                                        if (joS["code"].ToString() == "200")
                                        {
                                            BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(
                                                joS["data"]["recordList"].ToString()).GroupBy(p => p.id).Select(g => g.First()).ToList(), YSDATA, WorkPointCode);
                                            info = " delete " + connectcesc + ".DBO.ICSDeliveryNoticeLists ";
                                            ICSHelper.ExecuteDate(ERPconnectString, info);
                                        }
                                        else
                                            throw new Exception(joS.ToString());
                                    }
                                }
                            }
                            else
                                throw new Exception(joS.ToString());
                            // Reached only after all pages succeeded. ICSHelper.Time builds the
                            // SQL around the #ICSDelive temp table that holds the run's start
                            // time. The temp table is then dropped, and the text is formatted with
                            // the plant code and distime before it runs.
                            string strtime;
                            strtime = "select '" + nowtime + "' MTIME into  #ICSDelive" +
                                     "   delete " + connectcesc + ".DBO.ICSDeliveryNoticeLists ";
                            strtime = ICSHelper.Time(path, className, WorkPointCode, strtime, "#ICSDelive");
                            strtime = strtime + "  DROP TABLE #ICSDelive ";
                            strtime = string.Format(strtime, WorkPointCode, distime);
                            ICSHelper.ExecuteDate(ERPconnectString, strtime);
                        }
                        else
                        {
                            // The run time is recorded once after all codes, so if a later code fails,
                            // a rerun starts from the old time for all of them.
                            foreach (string str in Codes)
                            {
                                // Id of the business type for this name; it stays empty if no
                                // enabled type matches.
                                string IMPORT = "";
                            
                                Date date = new Date();

                                // The list is scoped by the transaction type id found in the tree,
                                // and only the first page of 500 types is examined. If transTypeId
                                // is empty, the request is sent with an empty path.
                                date.path = transTypeId;
                                YSHepler.page page = new YSHepler.page();
                                page.pageSize = 500;
                                page.pageIndex = 1;
                                date.page = page;
                                param = JsonConvert.SerializeObject(date);
                                jo = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/digitalModel/transtype/list?access_token=" + token, param, "", "POST"));
                                if (jo["code"].ToString() == "200")
                                {
                                    foreach (var data in jo["data"]["recordList"])
                                    {
                                        // A business type matches only if its Chinese name equals the
                                        // code and it is enabled; if nothing matches, the plant is
                                        // skipped and its run time stays.
                                        if (data["name"]["zh_CN"].ToString() == str
                                            & data["enable"].ToString() == "1")
                                        {
                                            IMPORT = data["id"].ToString();
                                        }
                                    }
                                }
                                else
                                    throw new Exception(jo.ToString());
                                if (IMPORT == "")
                                    throw new Exception("未找到交易类型：" + str);
                                DYS Dys = new DYS();
                                List<DYSs> DYSs = new List<DYSs>();
                                List<DYSq> DYSq = new List<DYSq>();
                                Dys.pageSize = 200;
                                Dys.pageIndex = 1;
                                Dys.isSum = true;
                                DYSs DYSss = new DYSs();
                                DYSss.field = "pubts";
                                DYSss.op = "gt";
                                DYSss.value1 = Convert.ToDateTime(lasttime).ToString("yyyy-MM-dd HH:mm:ss");
                                DYSs.Add(DYSss);
                                DYSs DYSss1 = new DYSs();
                                DYSss1.field = "status";
                                DYSss1.op = "eq";
                                DYSss1.value1 = "1";
                                DYSs.Add(DYSss1);

                                DYSs DYSss2 = new DYSs();
                                DYSss2.field = "org";
                                DYSss2.op = "eq";
                                DYSss2.value1 = YSDATA;
                                DYSs.Add(DYSss2);

                                // Same filters as the branch without names, plus busType, so each
                                // configured name gets its own paged query and its own batches.
                                DYSs DYSss3 = new DYSs();
                                DYSss3.field = "busType";
                                DYSss3.op = "eq";
                                DYSss3.value1 = IMPORT;
                                DYSs.Add(DYSss3);
                                DYSq DYSs1 = new DYSq();
                                DYSs1.field = "modifyTime";
                                DYSs1.order = "desc";
                                DYSq.Add(DYSs1);
                                Dys.simpleVOs = DYSs;
                                Dys.queryOrders = DYSq;
                                param = JsonConvert.SerializeObject(Dys);

                                JObject joS = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/scm/arrivalorder/list?access_token=" + token, param, "", "POST"));
                                if (joS["code"].ToString() == "200")
                                {

                                    BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(
                                        joS["data"]["recordList"].ToString()).GroupBy(p => p.id).Select(g => g.First()).ToList(), YSDATA, WorkPointCode);
                                    String info = " delete " + connectcesc + ".DBO.ICSDeliveryNoticeLists ";
                                    ICSHelper.ExecuteDate(ERPconnectString, info);
                                    int InvMaxpageIndex = Convert.ToInt32(joS["data"]["endPageIndex"].ToString());
                                    if (InvMaxpageIndex > 1)
                                    {
                                        for (int i = 2; i <= InvMaxpageIndex; i++)
                                        {
                                            Dys.pageIndex = i;
                                            param = JsonConvert.SerializeObject(Dys);
                                            joS = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/scm/arrivalorder/list?access_token=" + token, param, "", "POST"));

                                            if (joS["code"].ToString() == "200")
                                            {
                                                BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(
                                                    joS["data"]["recordList"].ToString()).GroupBy(p => p.id).Select(g => g.First()).ToList(), YSDATA, WorkPointCode);
                                                info = " delete " + connectcesc + ".DBO.ICSDeliveryNoticeLists ";
                                                ICSHelper.ExecuteDate(ERPconnectString, info);
                                            }
                                            else
                                                throw new Exception(joS.ToString());
                                        }
                                    }
                                }
                                else
                                    throw new Exception(joS.ToString());
                            }
                            // Reached only when the pages for every name have succeeded, so one
                            // time stamp covers all of them.
                            string strtime;
                            strtime = "select '" + nowtime + "' MTIME into  #ICSDelive" +
                                     "   delete " + connectcesc + ".DBO.ICSDeliveryNoticeLists ";
                            strtime = ICSHelper.Time(path, className, WorkPointCode, strtime, "#ICSDelive");
                            strtime = strtime + "  DROP TABLE #ICSDelive ";
                            strtime = string.Format(strtime, WorkPointCode, distime);
                            ICSHelper.ExecuteDate(ERPconnectString, strtime);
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
                // A failure of one plant is logged in the loop, and the other plants go on; only a
                // failure outside the plants ends here.
                log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Writes one batch of notice ids into ICSDeliveryNoticeList through the
        /// ICSDeliveryNoticeLists staging table, which is emptied, filled by bulk copy and then
        /// merged on YSID and Org. Existing rows only get ISIN reset to 0 and keep their Vendor and
        /// CODE, while new rows are inserted with ISIN 0. ORG is the resolved org id and WorkPoint
        /// the plant code, stored in Org and OrgCode.
        /// </summary>
        private static void BulkInsertUsers(List<InvLists> users, string ORG, string WorkPoint)
        {
            try
            {
                // All three steps use this one connection, opened once below.
                string connectcesc = ICSHelper.GetYSString();
                DataTable userTable = new DataTable();

                userTable.Columns.Add("YSID", typeof(string));
                userTable.Columns.Add("Org", typeof(string));
                userTable.Columns.Add("OrgCode", typeof(string));
                userTable.Columns.Add("Vendor", typeof(string));
                userTable.Columns.Add("CODE", typeof(string));
                // Every row gets 0 here, and the MERGE writes 0 on its own as well.
                userTable.Columns.Add("ISIN", typeof(int));


                foreach (var user in users)
                {
                    userTable.Rows.Add(user.id, ORG, WorkPoint, user.vendor, user.code, 0);
                }

                using (SqlConnection connection = new SqlConnection(connectcesc))
                {
                    connection.Open();
                    // Clearing first keeps rows from an earlier batch out of this merge, including
                    // rows left behind when a previous merge threw.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSDeliveryNoticeLists", connection))
                        clear.ExecuteNonQuery();

                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        bulkCopy.DestinationTableName = "ICSDeliveryNoticeLists";
                        // Columns are mapped by name, so the DataTable's column order does not
                        // have to match the table's.
                        bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
                        bulkCopy.ColumnMappings.Add("Vendor", "Vendor");
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");
                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");
                        bulkCopy.WriteToServer(userTable);
                    }
                    // Matching on both YSID and Org means the same id under another org becomes a
                    // separate row.
                    using (SqlCommand command = new SqlCommand(@"
                        MERGE INTO ICSDeliveryNoticeList AS Target
                        USING ICSDeliveryNoticeLists AS Source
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
                // Bulk copy or merge errors are logged and rethrown, so the caller does not record
                // the run time and the notices in that batch are requested again.
                log.Error(ex.ToString());
                throw;
            }
        }
        /// <summary>
        /// Body of the arrival order list request. isSum is always sent as true, and simpleVOs and
        /// queryOrders carry the filters and sort order.
        /// </summary>
        public class DYS
        {
            public int pageIndex { get; set; }
            public int pageSize { get; set; }
            public bool isSum { get; set; }
            public List<DYSs> simpleVOs { get; set; }
            public List<DYSq> queryOrders { get; set; }
        }
        /// <summary>
        /// One filter condition: the field, an operator such as gt or eq, and the value as a
        /// string.
        /// </summary>
        public class DYSs
        {
            public string field;
            public string op;
            public string value1;
        }
        /// <summary>
        /// One sort entry: the field and its direction, such as desc.
        /// </summary>
        public class DYSq
        {
            public string field;
            public string order;
        }

        /// <summary>
        /// Only these three fields are read from each record; other JSON properties are ignored
        /// when deserializing.
        /// </summary>
        public class InvLists
        {
            public string id { get; set; }
            public string vendor { get; set; }
            public string code { get; set; }
        }
    }


    
}
