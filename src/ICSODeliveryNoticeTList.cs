/*
 * Pulls changed arrival orders from a remote HTTP API for each plant listed in the ERP database,
 * and merges each order's id, org, plant code, vendor and code into ICSODeliveryNoticeTList
 * through a staging table. Execute(context) runs one pass at a time under a static lock and calls
 * Execute(). Execute gets a token and base URL, resolves the plant's org id, reads optional
 * transaction-type names from a configuration table, then pages through the order list, passing
 * each page to BulkInsertUsers. The run's start time is saved as the plant's new sync time only
 * after every page for that plant succeeds. An exception skips the rest of that plant, and the
 * loop moves on to the next one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Reflection;
using Quartz;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace BrilaTro.FromERP.YS
{
    public class ICSODeliveryNoticeTList : IJob
    {
        /// <summary>
        /// Static, so every instance of the job shares one lock and overlapping triggers in this
        /// process wait for the running pass to finish.
        /// </summary>
        static object key = new object();
        ///静态变量用static修饰，只与类相关，与对象无关
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        static string url = "";
        /// <summary>
        /// Quartz entry point. All exceptions are logged here, not passed to the scheduler, and a
        /// completed task is returned because the work runs synchronously inside the lock.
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
        /// Two levels of error handling: the outer try covers reading connection strings and the
        /// plant list, and the inner try isolates each plant, so one failing plant does not stop
        /// the others.
        /// </summary>
        public void Execute()
        {
            try
            {
                string CESC_CONN = ICSHelper.GetCESCConnectString();

                string Stime, DB_CONN, NAME;
                // Captured once before the plant loop, so every plant saves the same run start
                // time as its sync time, not the moment that plant finished.
                Stime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                DB_CONN = ICSHelper.GetConnectString();
                // NAME together with NAMESPACE (class name plus plant code) identifies the
                // sync-time record of one plant; for example, plant "1001" gives NAMESPACE
                // "ICSODeliveryNoticeTList1001".
                NAME = this.GetType().Namespace;


                foreach (DataRow dr in ICSHelper.GetERPDB(DB_CONN).Rows)
                {
                    try
                    {

                        string TID = "";
                        string TREF = "";
                        // The ERPDB setting is used as a format string, and the plant code is
                        // substituted into it before it is passed into the sync-time SQL.
                        string SAPTable = ICSHelper.GetConfigString()["ERPDB"];
                        string ORG = dr["WorkPointCode"].ToString();
                        string NAMESPACE = this.GetType().Name + ORG;
                        SAPTable = string.Format(SAPTable, ORG);



                        List<String> connections = new List<String>();

                        // A fresh token and base URL are fetched for every plant and reused for
                        // all requests made for that plant.
                        TREF = YSHepler.GetToken();

                        TID = YSHepler.GetSELECTURL();

                        Dictionary<string, string> header = new Dictionary<string, string>();

                        // Reads row 0 of the returned table; if the table has no rows, the indexer
                        // throws and the plant is skipped by the catch below.
                        string MTIME = ICSHelper.GetlastTime(DB_CONN, NAME, NAMESPACE, ORG, "", "#ICSDelive").Rows[0]["DateTime"].ToString();


                        string ORGid = "";
                        // Looks up the org by plant code, including disabled orgs, and takes the
                        // orgId of the first record in data.
                        YSHepler.ORG zz = new YSHepler.ORG();
                        zz.includeDisabled = true;
                        zz.code = new string[] { ORG };
                        string txz = JsonConvert.SerializeObject(zz);
                        JObject jOBjz = JObject.Parse(YSHepler.HttpPost(TID + "/yonbip/digitalModel/queryOrgFuncList?access_token=" + TREF, txz, "", "POST"));
                        if (jOBjz["code"].ToString() == "200")
                        {
                            // If the org lookup fails the plant is skipped and keeps its sync time.
                            ORGid = jOBjz["data"][0]["orgId"].ToString();
                        }
                        else
                            throw new Exception(jOBjz.ToString());
                        string tx = "";
                        string transType = "";
                        // Configuration rows looked up by this class's name; they drive both the
                        // transaction-type tree match and the list of type names to filter on.
                        DataTable dtr = ICSHelper.getYS(DB_CONN, this.GetType().Name);
                        //交易类型查询
                        JObject jOBj = JObject.Parse(YSHepler.HttpPost(TID + "/yonbip/digitalModel/transtype/tree?access_token=" + TREF, tx, "", "POST"));
                        if (jOBj["code"].ToString() == "200")
                        {
                            foreach (JToken jt in jOBj["data"])
                            {
                                if (jt["name"].ToString() == "生产制造")
                                {
                                    foreach (JToken jt2 in jt["children"])
                                    {
                                        foreach (JToken jt3 in jt2["children"])
                                        {
                                            // Only the first configuration row's F_Define1 selects the
                                            // transaction-type branch under the "生产制造" node; if
                                            // several nodes match, the last one wins. transType stays
                                            // empty when nothing matches or no configuration row exists.
                                            if (dtr.Rows.Count > 0 && jt3["name"].ToString() == dtr.Rows[0]["F_Define1"].ToString())
                                            {
                                                transType = jt3["id"].ToString();
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Collects every non-empty F_Define2, F_Define3 and F_Define4 from all
                        // configuration rows, in row order, keeping duplicates; one row holding
                        // "A", "" and "B" gives ["A", "B"].
                        List<string> lists = new List<string>();
                        ///拼接交易类型
                        foreach (DataRow dw in dtr.Rows)
                        {
                            if (dw["F_Define2"].ToString() != "")
                            {
                                lists.Add(dw["F_Define2"].ToString());
                            }
                            if (dw["F_Define3"].ToString() != "")
                            {
                                lists.Add(dw["F_Define3"].ToString());
                            }
                            if (dw["F_Define4"].ToString() != "")
                            {
                                lists.Add(dw["F_Define4"].ToString());
                            }
                        }

                        // With no type names configured, one unfiltered query runs for the plant,
                        // limited only by change time, status and org.
                        if (lists.Count == 0)
                        {
                            DYS sp = new DYS();
                            List<DYSs> ss = new List<DYSs>();
                            List<DYSq> pp = new List<DYSq>();
                            // Pages hold 200 records and numbering starts at 1; the same request
                            // object is reused for later pages with only pageIndex changed.
                            sp.pageSize = 200;
                            sp.pageIndex = 1;
                            sp.isSum = true;
                            DYSs ssb = new DYSs();
                            ssb.field = "pubts";
                            ssb.op = "gt";
                            // Only records whose pubts is strictly later than the last sync time
                            // are requested. Convert.ToDateTime throws on an unparsable value,
                            // which skips the plant.
                            ssb.value1 = Convert.ToDateTime(MTIME).ToString("yyyy-MM-dd HH:mm:ss");
                            ss.Add(ssb);
                            DYSs ssc = new DYSs();
                            ssc.field = "status";
                            ssc.op = "eq";
                            ssc.value1 = "0";
                            ss.Add(ssc);
                            DYSs ssa = new DYSs();
                            ssa.field = "orgId";
                            ssa.op = "eq";
                            ssa.value1 = ORGid;
                            ss.Add(ssa);

                            DYSq ppa = new DYSq();
                            // Newest modification first.
                            ppa.field = "modifyTime";
                            ppa.order = "desc";
                            pp.Add(ppa);

                            sp.simpleVOs = ss;
                            sp.queryOrders = pp;
                            string tc = JsonConvert.SerializeObject(sp);

                            JObject ps = JObject.Parse(YSHepler.HttpPost(TID + "/yonbip/mfg/arriveorder/list?access_token=" + TREF, tc, "", "POST"));

                            if (ps["code"].ToString() == "200")
                            {
                                List<InvLists> sup = new List<InvLists>();
                                // Duplicate ids within one page are reduced to their first
                                // occurrence. Ids repeated across pages or runs are handled by the
                                // MERGE, which only resets ISIN for rows that already exist.
                                BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(ps["data"]["recordList"].ToString()).GroupBy(p => p.id).Select(g => g.First()).ToList(), ORGid, ORG);
                                // Empties the staging table again through the DB_CONN connection,
                                // using the CESC_CONN database prefix, once the page has been
                                // merged.
                                string txq = " delete " + CESC_CONN + ".DBO.ICSODeliveryNoticeTLists ";
                                ICSHelper.ExecuteDate(DB_CONN, txq);
                                // The page count comes from the first response only; if it reports
                                // 3, the loop below requests pages 2 and 3 with the same filters.
                                int endPageIndex = Convert.ToInt32(ps["data"]["endPageIndex"].ToString());
                                if(endPageIndex > 1)
                                {
                                    // Any non-200 page throws before the sync time is saved, so
                                    // the next run reads again from the old time. Pages already
                                    // merged are merged again, which changes nothing but ISIN.
                                    for (int j = 2; j <= endPageIndex; j++)
                                    {
                                        sp.pageIndex = j;
                                        tc = JsonConvert.SerializeObject(sp);

                                         ps = JObject.Parse(YSHepler.HttpPost(TID + "/yonbip/mfg/arriveorder/list?access_token=" + TREF, tc, "", "POST"));

                                        if (ps["code"].ToString() == "200")
                                        {
                                            List<InvLists> suqp = new List<InvLists>();
                                            BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(ps["data"]["recordList"].ToString()).GroupBy(p => p.id).Select(g => g.First()).ToList(), ORGid, ORG);
                                            txq = " delete " + CESC_CONN + ".DBO.ICSODeliveryNoticeTLists ";
                                            ICSHelper.ExecuteDate(DB_CONN, txq);
                                       

                                        }
                                        else
                                            throw new Exception(ps.ToString());
                                    }
                                }
                            

                            }
                            else
                                throw new Exception(ps.ToString());


                            // Saves Stime, captured before any request was sent, as the new last-sync
                            // time, so orders changed while this run was paging are picked up again
                            // next run instead of being missed. The time is saved only after every
                            // page was merged.
                            string tv = "select '" + Stime + "' MTIME into  #ICSDelive" + "   delete " + CESC_CONN + ".DBO.ICSODeliveryNoticeTLists ";

                            // ICSHelper.Time extends the statement that fills #ICSDelive with the
                            // sync-time update for this plant. The result is then formatted with
                            // ORG as {0} and SAPTable as {1}.
                            tv = ICSHelper.Time(NAME, NAMESPACE, ORG, tv, "#ICSDelive");
                            // The temporary table is dropped in the same batch, so the next plant
                            // can create #ICSDelive again.
                            tv += "  DROP TABLE #ICSDelive ";
                            tv = String.Format(tv,ORG, SAPTable);
                            ICSHelper.ExecuteDate(DB_CONN, tv);
                        }
                        else
                        {
                            // One filtered query per configured name. Every name uses the same
                            // MTIME, so each type is read from the same starting point.
                            foreach (string transName in lists)
                            {
                                string transTypeId = "";

                                YSHepler.Date xzq = new YSHepler.Date();
                                // The types are listed under the tree node found earlier; when no
                                // node matched, the path is an empty string.
                                xzq.path = transType;
                                YSHepler.page ppp = new YSHepler.page();
                                // Only the first page of up to 500 transaction types is searched
                                // for transName.
                                ppp.pageSize = 500;
                                ppp.pageIndex = 1;
                                xzq.page = ppp;
                                tx = JsonConvert.SerializeObject(xzq);
                                jOBj = JObject.Parse(YSHepler.HttpPost(TID + "/yonbip/digitalModel/transtype/list?access_token=" + TREF, tx, "", "POST"));

                                if (jOBj["code"].ToString() == "200")
                                {

                                    foreach (JToken jt in jOBj["data"]["recordList"])
                                    {
                                        // The last enabled type whose Chinese name equals transName
                                        // wins. If none match, the plant is skipped and keeps its sync
                                        // time.
                                        if (jt["name"]["zh_CN"].ToString() == transName & jt["enable"].ToString() == "1")
                                        {
                                            transTypeId = jt["id"].ToString();


                                        }
                                    }
                                }
                                else
                                    throw new Exception(jOBj.ToString());
                                if (transTypeId == "")
                                    throw new Exception("未找到交易类型：" + transName);


                                DYS sp = new DYS();
                                List<DYSs> ss = new List<DYSs>();
                                List<DYSq> pp = new List<DYSq>();
                                sp.pageSize = 200;
                                sp.pageIndex = 1;
                                sp.isSum = true;
                                DYSs ssb = new DYSs();
                                ssb.field = "pubts";
                                ssb.op = "gt";
                                ssb.value1 = Convert.ToDateTime(MTIME).ToString("yyyy-MM-dd HH:mm:ss");
                                ss.Add(ssb);
                                DYSs ssc = new DYSs();
                                ssc.field = "status";
                                ssc.op = "eq";
                                ssc.value1 = "0";
                                ss.Add(ssc);
                                DYSs ssa = new DYSs();
                                ssa.field = "orgId";
                                ssa.op = "eq";
                                ssa.value1 = ORGid;
                                ss.Add(ssa);
                                // This condition is the only difference from the unfiltered
                                // branch; orders are also restricted to the resolved transaction
                                // type.
                                DYSs sst = new DYSs();
                                sst.field = "transTypeId";
                                sst.op = "eq";
                                sst.value1 = transTypeId;
                                ss.Add(sst);
                                DYSq ppa = new DYSq();
                                ppa.field = "modifyTime";
                                ppa.order = "desc";
                                pp.Add(ppa);

                                sp.simpleVOs = ss;
                                sp.queryOrders = pp;
                                 tx = JsonConvert.SerializeObject(sp);

                                JObject ps = JObject.Parse(YSHepler.HttpPost(TID + "/yonbip/mfg/arriveorder/list?access_token=" + TREF, tx, "", "POST"));

                                if (ps["code"].ToString() == "200")
                                {
                                    List<InvLists> sup = new List<InvLists>();
                                    // Same per-page handling as the unfiltered branch: records are
                                    // deduplicated by id, merged, and the staging table is
                                    // emptied.
                                    BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(ps["data"]["recordList"].ToString()).GroupBy(p => p.id).Select(g => g.First()).ToList(), ORGid, ORG);
                                    string txq = " delete " + CESC_CONN + ".DBO.ICSODeliveryNoticeTLists ";
                                    ICSHelper.ExecuteDate(DB_CONN, txq);
                                    int endPageIndex = Convert.ToInt32(ps["data"]["endPageIndex"].ToString());
                                    if (endPageIndex > 1)
                                    {
                                        // Later pages use the page count reported by the first
                                        // response for this transaction type.
                                        for (int j = 2; j <= endPageIndex; j++)
                                        {
                                            sp.pageIndex = j;
                                            tx = JsonConvert.SerializeObject(sp);

                                            ps = JObject.Parse(YSHepler.HttpPost(TID + "/yonbip/mfg/arriveorder/list?access_token=" + TREF, tx, "", "POST"));

                                            if (ps["code"].ToString() == "200")
                                            {
                                                List<InvLists> suqp = new List<InvLists>();
                                                BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(ps["data"]["recordList"].ToString()).GroupBy(p => p.id).Select(g => g.First()).ToList(), ORGid, ORG);
                                                txq = " delete " + CESC_CONN + ".DBO.ICSODeliveryNoticeTLists ";
                                                ICSHelper.ExecuteDate(DB_CONN, txq);


                                            }
                                            else
                                                throw new Exception(ps.ToString());
                                        }
                                    }


                                }
                                else
                                    throw new Exception(ps.ToString());


                            }
                            // In the filtered branch the sync time is saved once, after every
                            // transaction type succeeded.
                            string tv = "select '" + Stime + "' MTIME into  #ICSDelive" + "   delete " + CESC_CONN + ".DBO.ICSODeliveryNoticeTLists ";

                            tv = ICSHelper.Time(NAME, NAMESPACE, ORG, tv, "#ICSDelive");
                            tv += "  DROP TABLE #ICSDelive ";
                            tv = String.Format(tv, ORG, SAPTable);
                            ICSHelper.ExecuteDate(DB_CONN, tv);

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
        /// Bulk-copies one page of orders into the staging table ICSODeliveryNoticeTLists and
        /// merges it into ICSODeliveryNoticeTList keyed on YSID plus Org. Every row is written with
        /// ISIN 0. It starts from an empty staging table. Errors are logged and rethrown, so a
        /// failed page stops the plant before its sync-time update.
        /// </summary>
        private static void BulkInsertUsers(List<InvLists> users, string ORG,string WorkPoint)
        {
            try
            {
                // The staging and target tables are named without a database prefix, so they
                // resolve in the database of this connection string.
                String connString = ICSHelper.GetYSString();

                DataTable dataTable = new DataTable();
                // The column names match the bulk-copy mappings below one for one.
                dataTable.Columns.Add("YSID", typeof(string));
                dataTable.Columns.Add("Org", typeof(string));
                dataTable.Columns.Add("OrgCode", typeof(string));
                dataTable.Columns.Add("Vendor", typeof(string));
                dataTable.Columns.Add("CODE", typeof(string));
                dataTable.Columns.Add("ISIN", typeof(int));

                foreach (InvLists user in users)
                {
                    // ORG carries the org id resolved by the caller and WorkPoint the plant code,
                    // so Org holds the id and OrgCode holds the code. An empty list writes no
                    // rows, and the MERGE then has nothing to apply.
                    dataTable.Rows.Add(user.id, ORG, WorkPoint, user.subcontractVendorId, user.code, 0);

                }
                using (SqlConnection conn = new SqlConnection(connString))
                {
                    conn.Open();
                    // Clearing, bulk copy and MERGE share one open connection but no transaction.
                    // Rows left in staging after a failed MERGE are removed by the next call's
                    // delete.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSODeliveryNoticeTLists", conn))
                        clear.ExecuteNonQuery();
                    // Default SqlBulkCopy options; rows go in one WriteToServer call.
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conn))
                    {
                        bulkCopy.DestinationTableName = "ICSODeliveryNoticeTLists";
                        bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
                        bulkCopy.ColumnMappings.Add("Vendor", "Vendor");
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");
                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");
                        bulkCopy.WriteToServer(dataTable);
                    }
                    // The MERGE reads the whole staging table, not only the rows just bulk-copied,
                    // so the staging table is emptied before every page; otherwise rows from an
                    // earlier page or plant would be merged again under their own Org. Matched
                    // rows have ISIN reset to 0, so an order seen again is marked for processing
                    // again.
                    using (SqlCommand command = new SqlCommand(@"
                        MERGE INTO ICSODeliveryNoticeTList AS Target
                        USING ICSODeliveryNoticeTLists AS Source
                        ON Target.YSID = Source.YSID and Target.Org = Source.Org
                        WHEN MATCHED THEN
                        UPDATE SET Target.ISIN = 0
                        WHEN NOT MATCHED BY TARGET THEN
                        INSERT (YSID, Org, ISIN,OrgCode,Vendor,CODE)
                        VALUES (Source.YSID, Source.Org,0, Source.OrgCode,Source.vendor,Source.CODE);", conn))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged here and rethrown with its stack trace intact, so the
                // caller's per-plant catch stops that plant.
                log.Error(ex.ToString());
                throw;
            }
           

        }
        /// <summary>
        /// Request body for the order list. It is serialized by field name into page number, page
        /// size, the sum flag, filter conditions and sort orders.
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
        /// One filter condition. This class uses only the operators "gt" and "eq", and the value is
        /// always sent as a string.
        /// </summary>
        public class DYSs
        {
            public string field;
            public string op; 
            public string value1;
            
        }
        /// <summary>
        /// One sort entry: the field name and the direction ("desc" here).
        /// </summary>
        public class DYSq
        {
            public string field;
            public string order;
        }
        /// <summary>
        /// Only these three properties are read from each order record. Json.NET ignores the other
        /// properties in the JSON by default.
        /// </summary>
        public class InvLists
        {
            public string id;
            public string subcontractVendorId;
            public string code;
        }
    }
}
