/*
 * Imports purchase orders listed as pending in a list table of a second database into
 * ICSPurchaseOrder, one work point at a time. The Quartz entry point serializes runs with a static
 * lock and calls the parameterless Execute. That method reads list rows with isin=0, fetches the
 * vendor code and order detail from a remote HTTP API, and deletes the order's stored lines first.
 * Each order line then runs a T-SQL batch that stages it in #TempPO, inserts any missing
 * ICSExtension key, updates a matching order line and inserts a new one. Afterwards the list row
 * is marked done, deleted or stamped with the API message.
 */
using Quartz;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;

namespace BrilaTro.FromERP.YS
{
    /// <summary>
    /// Quartz job: Execute(context) is the scheduler's entry point, and the parameterless Execute
    /// does the import.
    /// </summary>
    public class ICSPONEW : IJob
    {

        /// <summary>
        /// Static lock object shared by every instance of this class, so overlapping triggers in
        /// one process run the import one after another rather than concurrently.
        /// </summary>
        private static object key = new object();
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Blocks until the synchronous import finishes, then returns a completed task. Exceptions
        /// are logged and not rethrown, so the scheduler records no failure.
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
        public class DYS
        {
            //开始校验行号；
            public int pageIndex;
            //每页页码；
            public int pageSize;
            //开始时间
            public string beginTime;
            //结束时间
            public string endTime;
            public DYSs simple;
        }
        public class DYSs
        {
            public string pubts;
        }
        public class DetilBody
        {
            public string id;
            public string orgId;
        }

        /// <summary>
        /// Doubles single quotes for use inside a SQL literal, e.g. ab'c becomes ab''c. Null passes
        /// through and concatenates as nothing.
        /// </summary>
        private static string ToSqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        public void Execute()
        {
            try
            {
                // Database name used as a prefix for the list table (name.DBO.ICSPOList); all
                // statements still run through constr.
                string cescc = ICSHelper.GetCESCConnectString();
                string SELECTURL = "";
                string stoken = "";
                // One token and base URL are fetched per run and shared by every API call for
                // every work point.
                stoken = YSHepler.GetToken();
                SELECTURL = YSHepler.GetSELECTURL();

                Dictionary<string, string> data = new Dictionary<string, string>();

                string constr = ICSHelper.GetConnectString();
                string ns = this.GetType().Namespace;

                // Outer loop over work points. Each WorkPointCode is quote-escaped once and then
                // scopes every read, delete and write below.
                var CEDATABASE = ICSHelper.GetERPDB(constr);
                foreach (DataRow drced in CEDATABASE.Rows)
                {
                    string workcode = ToSqlValue(drced["WorkPointCode"].ToString());
                    // Selects only rows with isin=0. Later steps set isin=1 or delete the row,
                    // which keeps it out of future runs.
                    string selsq = "SELECT * FROM " + cescc + ".DBO.ICSPOList WHERE OrgCode='" + workcode + "' and isin=0";
                    var capacity = ICSHelper.ExecuteTable(constr, selsq);
                    if (capacity != null && capacity.Rows.Count > 0)
                    {
                        foreach (DataRow drc in capacity.Rows)
                        {
                            // Errors for a single list row are logged here and the loop continues.
                            // That row keeps isin=0 and is retried on the next run.
                            try
                            {
                                string code5 = drc["YSID"].ToString();
                                string code5cc = drc["Vendor"].ToString();
                                string code5ic = drc["Org"].ToString();
                                // A one-second pause before each row's API calls, so 30 pending
                                // orders take at least 30 seconds.
                                Thread.Sleep(1000);

                                // Resolves the vendor code from the row's Vendor and Org ids. If
                                // the response has no data, the chained access throws and the row
                                // goes to the catch.
                                string code5dd = JObject.Parse(YSHepler.PostByTokenGet(SELECTURL + "/yonbip/digitalModel/vendor/detail?access_token=" + stoken + "&id=" + code5cc + "&orgId=" + code5ic, data, ""))["data"]["code"].ToString();
                                // Order detail is fetched by the row's YSID. Header fields are
                                // under data and lines under data.purchaseOrders.
                                var supplierOName = JObject.Parse(YSHepler.PostByTokenGet(SELECTURL + "/yonbip/scm/purchaseorder/detail?access_token=" + stoken + "&id=" + code5, data, ""));
                                // Removes stored lines whose POID equals this row's YSID in the
                                // work point, before the response code is checked. So even a
                                // non-200 or empty reply leaves those lines deleted, while lines
                                // in a good reply then go through the update-or-insert below.
                                string qch = " DELETE ICSPurchaseOrder WHERE  POID='"+ ToSqlValue(code5) + "' AND WorkPoint='"+ workcode + "' ";
                                ICSHelper.ExecuteDate(constr, qch);
                                if (supplierOName["code"].ToString() == "200")
                                {
                                    // An _emptyResult marker makes the job delete the list row and
                                    // write nothing for this order.
                                    if (supplierOName["data"]["_emptyResult"] != null)
                                    {
                                        selsq = " DELETE " + cescc + ".DBO.ICSPOList  WHERE OrgCode='" + workcode + "' and ysid='" + ToSqlValue(code5) + "' ";
                                        ICSHelper.ExecuteDate(constr, selsq);
                                        continue;
                                    }
                                    else
                                    {
                                        // One SQL batch is built and executed per order line, so
                                        // an order with 4 lines means 4 database round trips.
                                        foreach (var item in supplierOName["data"]["purchaseOrders"])
                                        {
                                            JObject job = (JObject)item;
                                            string POCode = supplierOName["data"]["code"] != null ? supplierOName["data"]["code"].ToString() : "";
                                            string Sequence = job["lineno"] != null ? job["lineno"].ToString() : "";
                                            string VenName = supplierOName["data"]["vendor_name"] != null ? supplierOName["data"]["vendor_name"].ToString() : "";
                                            string PersonName = supplierOName["data"]["modifier"] != null ? supplierOName["data"]["modifier"].ToString() : "";
                                            // Unlike the receipt job, a missing qty or subQty
                                            // becomes an empty string and is written as quoted
                                            // text without numeric parsing or ABS.
                                            string Quantity = job["qty"] != null ? job["qty"].ToString() : "";
                                            string Amount = job["subQty"] != null ? job["subQty"].ToString() : "";
                                            string InvCode = job["product_cCode"] != null ? job["product_cCode"].ToString() : "";
                                            string Currency = supplierOName["data"]["currency_name"] != null ? supplierOName["data"]["currency_name"].ToString() : "";
                                            string UnitPrice = job["natUnitPrice"] != null ? job["natUnitPrice"].ToString() : "";
                                            string Creator = supplierOName["data"]["creator"] != null ? supplierOName["data"]["creator"].ToString() : "";
                                            string CreateTime = supplierOName["data"]["createTime"] != null ? supplierOName["data"]["createTime"].ToString() : "";
                                            // The XSDDH value from the order's
                                            // purchaseOrderDefineCharacter object is carried into
                                            // EATTRIBUTE10. The null-conditional chain yields an
                                            // empty string when data, that object or the key is
                                            // missing.
                                            string recieveDate = supplierOName["data"]?["purchaseOrderDefineCharacter"]?["XSDDH"] != null ? supplierOName["data"]?["purchaseOrderDefineCharacter"]?["XSDDH"].ToString() : "";
                                            // The line's recieveDate becomes PreArriveDate in
                                            // staging and is copied to PlanArriveDate in
                                            // ICSPurchaseOrder.
                                            string PlanArriveDate = job["recieveDate"] != null ? job["recieveDate"].ToString() : "";
                                            //订单ID
                                            string POID = supplierOName["data"]["id"] != null ? supplierOName["data"]["id"].ToString() : "";
                                            //物料行ID
                                            string PODetailID = job["id"] != null ? job["id"].ToString() : "";

                                            // Stages one line as a single-row #TempPO with POType
                                            // 1, Status 2 and ReleaseState 1. ReleaseDate is the
                                            // database's current time, and all extension and
                                            // EATTRIBUTE1-9 fields are empty.
                                            selsq = @"    select '" + ToSqlValue(POCode) + "' POCode,'" + ToSqlValue(Sequence) + "' Sequence,'" + ToSqlValue(code5dd) + "' VenCode, '" + ToSqlValue(VenName) + "' VenName, '' DepCode,'' PRID,'' PRDetailID, '" + ToSqlValue(PersonName) + "' PersonCode, '" + ToSqlValue(Quantity) + "' Quantity,'" + ToSqlValue(Amount) + "' Amount,'1'  POType,'" + ToSqlValue(InvCode) + "'InvCode, '" + ToSqlValue(Currency) + "' Currency,'" + ToSqlValue(UnitPrice) + "' UnitPrice,'2' Status,  '1' ReleaseState,    '" + ToSqlValue(Creator) + "' CreatePerson,'" + ToSqlValue(CreateTime) + "' CreateDateTime,'" + ToSqlValue(PlanArriveDate) + "' PreArriveDate,'" + ToSqlValue(CreateTime) + "' MTIME,GETDATE() ReleaseDate,'" + ToSqlValue(POID) + "' POID, '" + ToSqlValue(PODetailID) + "' PODetailID,'' ProjectCode,'' cBatch,'' version ,'' brand,'' as cFree1,'' as cFree2,'' as cFree3,'' as cFree4,'' as cFree5,'' as cFree6,'' as cFree7,'' as cFree8,'' as cFree9,'' as cFree10,CAST('' AS NVARCHAR(500)) as Colspan,'' WHCode ,'" + workcode + "' WorkPoint  ,'' EATTRIBUTE1 ,'' EATTRIBUTE2,'' EATTRIBUTE3 ,'' EATTRIBUTE4,'' EATTRIBUTE5 ,'' EATTRIBUTE6 ,'' EATTRIBUTE7 ,'' EATTRIBUTE8 ,'' EATTRIBUTE9 ,'" + ToSqlValue(recieveDate) + @"' EATTRIBUTE10                INTO #TempPO              ";

                                            // Joins the 14 extension fields with '~' into Colspan.
                                            // Since every one is empty here, Colspan is 13 tildes,
                                            // so all lines of a work point share one extension
                                            // key. RETURN stops the batch if #TempPO is empty.
                                            selsq = selsq + @"   
                                update #TempPO set Colspan=isNULL(ProjectCode,'')+'~'+isNULL(cBatch,'')+'~'+isNULL(Version,'')+'~'+isNULL(Brand,'')+'~'+isNULL(cFree1,'')+'~'+isnull(cFree2,'')+'~'+isnull(cFree3,'')+'~'+isnull(cFree4,'')+'~'+isnull(cFree5,'')+'~'+isnull(cFree6,'')+'~'+isnull(cFree7,'')+'~'+isnull(cFree8,'')+'~'+isnull(cFree9,'')+'~'+isnull(cFree10,'')
                                select distinct
                                Colspan,ProjectCode,cFree1,cFree2,cFree3,cFree4,cFree5,cFree6,cFree7,cFree8,cFree9,cFree10,WorkPoint,cBatch,version ,brand
                                INTO #TempExtensionPO
                                from  #TempPO

                                IF NOT EXISTS(SELECT * FROM #TempPO)
                                RETURN          ";
                                            // Map for the ICSExtension insert: a new GUID, the
                                            // staged extension fields, the database time, and
                                            // 'job' as user.
                                            Dictionary<string, string> keyValues = new Dictionary<string, string>();
                                            keyValues.Add("ID", "NEWID()");
                                            keyValues.Add("BatchCode", "a.cBatch");
                                            keyValues.Add("version", "a.version");
                                            keyValues.Add("brand", "a.brand");
                                            keyValues.Add("ProjectCode", "a.ProjectCode");
                                            keyValues.Add("cFree1", "a.cFree1");
                                            keyValues.Add("cFree2", "a.cFree2");
                                            keyValues.Add("cFree3", "a.cFree3");
                                            keyValues.Add("cFree4", "a.cFree4");
                                            keyValues.Add("cFree5", "a.cFree5");
                                            keyValues.Add("cFree6", "a.cFree6");
                                            keyValues.Add("cFree7", "a.cFree7");
                                            keyValues.Add("cFree8", "a.cFree8");
                                            keyValues.Add("cFree9", "a.cFree9");
                                            keyValues.Add("cFree10", "a.cFree10");
                                            keyValues.Add("Colspan", "a.Colspan");
                                            keyValues.Add("MTIME", "GETDATE()");
                                            keyValues.Add("MUSER", "'job'");
                                            keyValues.Add("MUSERName", "'job'");
                                            keyValues.Add("WorkPoint", "'" + workcode + "'");
                                            // Adds the extension key only when the work point
                                            // lacks it. This has to precede the order statements,
                                            // because their inner join on Colspan would otherwise
                                            // skip the line.
                                            selsq = selsq + ICSHelper.InsertSQL("ICSExtension", keyValues) + "#TempExtensionPO a\r\n                        LEFT JOIN ICSExtension b ON a.ProjectCode+'~'+a.cBatch+'~'+a.Version+'~'+a.Brand+'~'+a.cFree1+'~'+a.cFree2+'~'+a.cFree3+'~'+a.cFree4+'~'+a.cFree5+'~'+a.cFree6+'~'+a.cFree7+'~'+a.cFree8+'~'+a.cFree9+'~'+a.cFree10=b.Colspan  and a.WorkPoint=b.WorkPoint\r\n                        WHERE b.Colspan IS NULL                  ";
                                            // Used first for the ICSPurchaseOrder update and
                                            // afterwards, with more columns, for the insert.
                                            Dictionary<string, string> keyVa = new Dictionary<string, string>();

                                            keyVa.Add("POID", "a.POID");
                                            keyVa.Add("ReleaseState", "a.ReleaseState");
                                            keyVa.Add("ReleaseDate", "a.ReleaseDate");
                                            keyVa.Add("POCode", "a.POCode");
                                            keyVa.Add("Sequence", "a.Sequence");
                                            keyVa.Add("VenCode", "a.VenCode");
                                            keyVa.Add("DepCode", "a.DepCode");
                                            keyVa.Add("PersonCode", "a.PersonCode");
                                            keyVa.Add("InvCode", "a.InvCode");
                                            keyVa.Add("Quantity", "a.Quantity");
                                            keyVa.Add("Amount", "a.Amount");
                                            keyVa.Add("UnitPrice", "a.UnitPrice");
                                            keyVa.Add("Currency", "a.Currency");
                                            keyVa.Add("Status", "a.Status");
                                            keyVa.Add("CreatePerson", "a.CreatePerson");
                                            keyVa.Add("PlanArriveDate", "a.PreArriveDate");

                                            keyVa.Add("CreateDateTime", "a.CreateDateTime");
                                            keyVa.Add("PRDetailID", "a.PRDetailID");
                                            keyVa.Add("PRID", "a.PRID");
                                            keyVa.Add("ExtensionID", "c.ID");


                                            keyVa.Add("PODetailID", "a.PODetailID");
                                            keyVa.Add("MTIME", "a.MTIME");

                                            keyVa.Add("EATTRIBUTE2", "a.EATTRIBUTE2");
                                            keyVa.Add("EATTRIBUTE3", "a.EATTRIBUTE3");
                                            keyVa.Add("EATTRIBUTE4", "a.EATTRIBUTE4");
                                            keyVa.Add("EATTRIBUTE5", "a.EATTRIBUTE5");
                                            keyVa.Add("EATTRIBUTE6", "a.EATTRIBUTE6");
                                            keyVa.Add("EATTRIBUTE7", "a.EATTRIBUTE7");
                                            keyVa.Add("EATTRIBUTE8", "a.EATTRIBUTE8");
                                            keyVa.Add("EATTRIBUTE9", "a.EATTRIBUTE9");
                                            keyVa.Add("EATTRIBUTE10", "a.EATTRIBUTE10");
                                            // The update matches on PODetailID and POType
                                            // concatenated as text, e.g. detail 1001 with type 1
                                            // gives 10011, plus the work point. It also points
                                            // ExtensionID at the joined extension row.
                                            selsq = selsq + ICSHelper.UpdateSQL("b", keyVa) + @" #TempPO a
                          INNER JOIN ICSPurchaseOrder b ON  a.PODetailID+a.POType=b.PODetailID+b.POType   and a.WorkPoint=b.WorkPoint
                          inner join ICSExtension c on a.Colspan=c.Colspan    and a.WorkPoint=c.WorkPoint
                            WHERE a.WorkPoint='" + workcode + "'               ";
                                            // ID, POType, MUSER, MUSERName and WorkPoint are added
                                            // only after the update text exists, so they are set
                                            // on new rows and never changed by the update.
                                            keyVa.Add("ID", "NEWID()");
                                            keyVa.Add("POType", "a.POType");

                                            keyVa.Add("MUSER", "'job'");
                                            keyVa.Add("MUSERName", "'job'");
                                            keyVa.Add("WorkPoint", "'" + workcode + "'");
                                            // The insert checks PODetailID alone, not POType, so
                                            // any stored line with the same detail id in this work
                                            // point blocks the insert whatever its type.
                                            selsq = selsq + ICSHelper.InsertSQL("ICSPurchaseOrder", keyVa) + @"  #TempPO a
                            LEFT JOIN ICSPurchaseOrder b  ON a.PODetailID=b.PODetailID  and a.WorkPoint=b.WorkPoint
                        inner join ICSExtension c on a.Colspan=c.Colspan   and a.WorkPoint=c.WorkPoint
                            WHERE b.PODetailID IS NULL  and a.WorkPoint='" + workcode + "' ";

                                            // Both staging tables are dropped at the end of the
                                            // batch so they do not outlive it.
                                            selsq = selsq + @" DROP TABLE #TempPO   DROP TABLE #TempExtensionPO ";
                                            // Puts the work-point code in place of each {0} token
                                            // before the assembled batch runs.
                                            selsq = selsq.Replace("{0}", workcode);
                                            ICSHelper.ExecuteDate(constr, selsq);
                                        }
                                        // Runs only after every line's batch has succeeded. If any
                                        // line throws, the row stays pending and the whole order
                                        // is processed again next run.
                                        ICSHelper.ExecuteDate(constr, " update " + cescc + ".DBO.ICSPOList set isin=1 WHERE OrgCode='" + workcode + "' and ysid='" + ToSqlValue(code5) + "' ");
                                    }
                                }
                                else
                                {
                                    // A non-200 reply marks the row done and saves the API message
                                    // in MSG, so the order is not requested again.
                                    selsq = " update " + cescc + ".DBO.ICSPOList set isin=1,MSG='" + ToSqlValue(supplierOName["message"].ToString()) + "' WHERE OrgCode='" + workcode + "' and ysid='" + ToSqlValue(code5) + "' ";
                                    ICSHelper.ExecuteDate(constr, selsq);
                                }


                            }
                            catch (Exception ex)
                            {
                                // Only the exception text is logged, without the order's YSID or
                                // work point.
                                log.Error(ex.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures before the per-row loop, such as fetching the token or the work-point
                // list, end the whole run here.
                log.Error(ex.ToString());
            }
        }
        public class InvList
        {
            public string ID;
            public string WorkPointID;
        }

    }
}
