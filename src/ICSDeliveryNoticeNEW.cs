/*
 * A scheduled job copies arrival orders from a remote ERP web API into local ICS tables. Under a
 * process-wide lock, it reads each work point's pending rows from ICSDeliveryNoticeList and
 * fetches each order's vendor code and detail. Each order line then goes through one SQL batch.
 * The batch stages the line in a temp table, adds any missing ICSExtension row, then updates or
 * inserts the ICSDeliveryNotice row. The pending row is then marked done. The extension insert
 * must come first in the batch, because the notice update and insert both inner-join ICSExtension
 * on Colspan.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace BrilaTro.FromERP.YS
{
    /// <summary>
    /// Quartz calls Execute(context) on each trigger. All real work happens synchronously in the
    /// parameterless Execute.
    /// </summary>
    public class ICSDeliveryNoticeNEW : IJob

    {
        /// <summary>
        /// Static, so every instance of the job locks the same object and runs inside this process
        /// never overlap.
        /// </summary>
        static object key = new object();
        static ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {
                // The whole run, including every two-second pause per record, happens while the
                // lock is held. A trigger that fires meanwhile waits here.
                lock (key)
                {
                    log.Info("开始……………………………………………………………………");
                    Execute();
                    log.Info("结束……………………………………………………………………");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so Quartz always sees a completed task.
                log.Error(ex.ToString());
            }
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Doubles single quotes for use inside a SQL string literal and turns null into an empty
        /// string. For example, O'Neil becomes O''Neil.
        /// </summary>
        private static string SqlValue(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Normalises a JSON number to an invariant decimal literal for unquoted SQL, so "1.5E2"
        /// becomes "150". An empty or non-numeric value throws, which ends the current record in
        /// the per-record catch.
        /// </summary>
        private static string SqlNumber(string value)
        {
            return decimal.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An exception of one record is logged and the remaining records and orgs go on. Rows not
        /// yet marked isin=1 are picked up again next run.
        /// </summary>
        public void Execute()
        {
            try
            {

                // Spliced in as the database part of the three-part name ICSDeliveryNoticeList is
                // read from and written to.
                string ICSConnectString = ICSHelper.GetCESCConnectString();
                string selectUrl = "";
                string Token = "";
                // The token and base URL are fetched once per run and reused for every API call
                // below.
                Token = YSHepler.GetToken();
                selectUrl = YSHepler.GetSELECTURL();
                // An empty header set, passed to every GET.
                Dictionary<string, string> Herders = new Dictionary<string, string>();

                string CONN = ICSHelper.GetConnectString();
                string Schema = this.GetType().Namespace;
                // Each returned row must carry a WorkPointCode column. One pass over pending
                // records is made per work point.
                DataTable dt_OrgCode = ICSHelper.GetERPDB(CONN);

                foreach (DataRow dr_OrgCode in dt_OrgCode.Rows)
                {
                    // OrgCode is escaped here once, so every later concatenation of OrgCode is
                    // already quote-safe.
                    string OrgCode = SqlValue(dr_OrgCode["WorkPointCode"].ToString());


                    // Only rows with isin=0 are pending. Rows marked 1 by either branch below are
                    // never read again.
                    string sqldd = @"SELECT * FROM " + ICSConnectString + ".DBO.ICSDeliveryNoticeList WHERE OrgCode='" + OrgCode + "' and isin=0";
                    DataTable dt_danb = ICSHelper.ExecuteTable(CONN, sqldd);
                    if (dt_danb != null && dt_danb.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dt_danb.Rows)
                        {
                            try
                            {
                                string YSID = dr["YSID"].ToString();
                                string medto = dr["Vendor"].ToString();
                                string Org = dr["Org"].ToString();

                                // Each pending record waits two seconds before its two API calls.
                                // So a run with 30 pending rows takes at least 60 seconds.
                                System.Threading.Thread.Sleep(2000);
                                // The vendor code is looked up before the order's own result code is
                                // checked. If this call fails or returns no data, the exception skips
                                // this record, which stays pending.
                                string VenCode = JObject.Parse(YSHepler.PostByTokenGet(selectUrl + "/yonbip/digitalModel/vendor/detail?access_token=" + Token + "&id=" + medto + "&orgId=" + Org, Herders, ""))["data"]["code"].ToString();

                                // The arrival order detail for this pending row's YSID supplies
                                // both header fields and the arrivalOrders line array.
                                JObject res = JObject.Parse(YSHepler.PostByTokenGet(selectUrl + "/yonbip/scm/arrivalorder/detail?access_token=" + Token + "&id=" + YSID, Herders, ""));//获取订单接口

                                // The code is compared as text. If the response has no code field,
                                // the resulting exception leaves the row pending.
                                if (res["code"].ToString() == "200")
                                {
                                    // When the API reports an empty result, the pending row is
                                    // deleted rather than marked, so nothing is imported for it.
                                    if (res["data"]["_emptyResult"] != null)
                                    {
                                        sqldd = " DELETE " + ICSConnectString + ".DBO.ICSDeliveryNoticeList  WHERE OrgCode='" + OrgCode + "' and ysid='" + SqlValue(YSID) + "' ";
                                        ICSHelper.ExecuteDate(CONN, sqldd);

                                    }
                                    else
                                    {
                                        // Each arrival line is sent as its own SQL batch. isin=1 is
                                        // set for the whole YSID once every line has succeeded.
                                        foreach (JToken jToken in res["data"]["arrivalOrders"])
                                        {
                                            // Each line object supplies the per-line fields below.
                                            // Header fields still come from res["data"].
                                            JObject arrive = (JObject)jToken;

                                            if (res["data"]?["arrivalOrderDefineCharacter__dystz001"] != null)
                                            {
                                                res["data"]["arrivalOrderDefineCharacter__dystz001"].ToString();
                                            }
                                            string DNCode = res["data"]?["code"] != null ? res["data"]["code"].ToString() : "";
                                            string Sequence = arrive["lineno"] != null ? arrive["lineno"].ToString() : "";
                                            if (res["data"]?["vendor_name"] != null)
                                            {
                                                res["data"]["vendor_name"].ToString();
                                            }
                                            if (res["data"]?["modifier"] != null)
                                            {
                                                res["data"]["modifier"].ToString();
                                            }


                                            string Quantity = arrive["qty"] != null ? arrive["qty"].ToString() : "";
                                            // Accepted and refused quantities default to "0" when
                                            // absent. They end up in EATTRIBUTE9 and EATTRIBUTE10.
                                            string Quantity1 = arrive["valuationAcceptQty"] != null ? arrive["valuationAcceptQty"].ToString() : "0";
                                            string Quantity2 = arrive["valuationRefuseQty"] != null ? arrive["valuationRefuseQty"].ToString() : "0";
                                            string amount = arrive["subQty"] != null ? arrive["subQty"].ToString() : "";
                                            string batch = arrive["batchno"] != null ? arrive["batchno"].ToString() : "";
                                            string InvCode = arrive["product_cCode"] != null ? arrive["product_cCode"].ToString() : "";
                                            string Currency = res["data"]?["currency_name"] != null ? res["data"]["currency_name"].ToString() : "";
                                            string UnitPrice = arrive["natUnitPrice"] != null ? arrive["natUnitPrice"].ToString() : "";
                                            string CreatePerson = res["data"]?["creator"] != null ? res["data"]["creator"].ToString() : "";
                                            string CreateDateTime = res["data"]?["createTime"] != null ? res["data"]["createTime"].ToString() : "";
                                            string MTIME = res["data"]?["pubts"] != null ? res["data"]["pubts"].ToString() : "";
                                            string DNID = res["data"]["id"] != null ? res["data"]["id"].ToString() : "";//ID
                                            string DNDetailID = arrive["id"] != null ? arrive["id"].ToString() : "";
                                            string POID = arrive["sourceid"] != null ? arrive["sourceid"].ToString() : "";
                                            string PODetailID = arrive["sourceautoid"] != null ? arrive["sourceautoid"].ToString() : "";
                                            // The line's produce date is stored as EATTRIBUTE11.
                                            string EATTRIBUTE11 = arrive["producedate"] != null ? arrive["producedate"].ToString() : "";

                                            // Builds a one-row temp table for this line. Quantity
                                            // and Amount go in unquoted through SqlNumber, and
                                            // every other value is a quoted string. DNType is 2
                                            // for a negative qty and 1 otherwise; with qty -5,
                                            // DNType is 2 and the stored Quantity becomes
                                            // abs(-5)=5. Colspan is cast to NVARCHAR(500) so the
                                            // later concatenation has room.
                                            sqldd = "select '" + SqlValue(DNCode) + "' DNCode,'" + SqlValue(Sequence) + "' Sequence,'" + SqlValue(VenCode) + "' VenCode,'' DepCode,"
                                            + SqlNumber(Quantity) + " Quantity," + SqlNumber(amount) + " Amount,'" + (Convert.ToDecimal(arrive["qty"].ToString()) < 0 ? 2 : 1) +
                                             "' DNType,'" + SqlValue(InvCode) + "'InvCode," + "'" + SqlValue(Currency) + "' Currency,'" + SqlValue(UnitPrice) + "' UnitPrice,'2' Status,'" + SqlValue(CreatePerson) + "' CreatePerson,'"
                                            + SqlValue(CreateDateTime) + "' CreateDateTime,'" + SqlValue(MTIME) + "' MTIME,'" + SqlValue(DNID) + "' DNID,'" + SqlValue(DNDetailID) + "' DNDetailID," + "'" + SqlValue(POID) + "' POID,'"
                                            + SqlValue(PODetailID) + "' PODetailID,'' ProjectCode,'" + SqlValue(batch) + "' cBatch,'' version ,'' brand,'' as cFree1,'' as cFree2,'' as cFree3,'' as cFree4,'' as cFree5,'' as cFree6,'' as cFree7,'' as cFree8,'' as cFree9,'' as cFree10,CAST('' AS NVARCHAR(500)) as Colspan,'' WHCode,'" + OrgCode + "' WorkPoint,'" + SqlValue(Quantity1) + "' EATTRIBUTE9,'" + SqlValue(Quantity2) + "' EATTRIBUTE10,'" + SqlValue(EATTRIBUTE11) + "' EATTRIBUTE11     INTO #ICSDelive ";

                                            // Colspan joins 14 fields with '~'. With only cBatch
                                            // set to B01, it becomes "~B01" followed by twelve
                                            // '~'. The distinct copy in #TempExtension holds one
                                            // row per combination for the ICSExtension insert.
                                            sqldd = sqldd + @" 
update #ICSDelive set Colspan=isNULL(ProjectCode,'')+'~'+isNULL(cBatch,'')+'~'+isNULL(Version,'')+'~'+isNULL(Brand,'')+'~'+isNULL(cFree1,'')+'~'+isnull(cFree2,'')+'~'+isnull(cFree3,'')+'~'+isnull(cFree4,'')+'~'+isnull(cFree5,'')+'~'+isnull(cFree6,'')+'~'+isnull(cFree7,'')+'~'+isnull(cFree8,'')+'~'+isnull(cFree9,'')+'~'+isnull(cFree10,'')
                                select distinct
                                Colspan,ProjectCode,cFree1,cFree2,cFree3,cFree4,cFree5,cFree6,cFree7,cFree8,cFree9,cFree10,WorkPoint,cBatch,version ,brand
                                INTO #TempExtension
                                from  #ICSDelive
                                        IF NOT EXISTS(SELECT * FROM #ICSDelive)
                                        RETURN  ";
                                            // Maps ICSExtension columns to source expressions over
                                            // alias a. New rows get a fresh GUID, the current
                                            // server time and 'job' as the user.
                                            Dictionary<string, string> dic_Extension = new Dictionary<string, string>();
                                            dic_Extension.Add("ID", "NEWID()");
                                            dic_Extension.Add("BatchCode", "a.cBatch");
                                            dic_Extension.Add("version", "a.version");
                                            dic_Extension.Add("brand", "a.brand");
                                            dic_Extension.Add("ProjectCode", "a.ProjectCode");
                                            dic_Extension.Add("cFree1", "a.cFree1");
                                            dic_Extension.Add("cFree2", "a.cFree2");
                                            dic_Extension.Add("cFree3", "a.cFree3");
                                            dic_Extension.Add("cFree4", "a.cFree4");
                                            dic_Extension.Add("cFree5", "a.cFree5");
                                            dic_Extension.Add("cFree6", "a.cFree6");
                                            dic_Extension.Add("cFree7", "a.cFree7");
                                            dic_Extension.Add("cFree8", "a.cFree8");
                                            dic_Extension.Add("cFree9", "a.cFree9");
                                            dic_Extension.Add("cFree10", "a.cFree10");
                                            dic_Extension.Add("Colspan", "a.Colspan");
                                            dic_Extension.Add("MTIME", "GETDATE()");
                                            dic_Extension.Add("MUSER", "'job'");
                                            dic_Extension.Add("MUSERName", "'job'");
                                            dic_Extension.Add("WorkPoint", "'" + OrgCode + "'");
                                            // The LEFT JOIN with IS NULL adds only combinations
                                            // not yet present for this work point. So reruns and
                                            // repeated batches do not add a second extension row
                                            // with the same Colspan.
                                            sqldd = sqldd + ICSHelper.InsertSQL("ICSExtension", dic_Extension) + @"#TempExtension a
                        LEFT JOIN ICSExtension b ON a.ProjectCode+'~'+a.cBatch+'~'+a.Version+'~'+a.Brand+'~'+a.cFree1+'~'+a.cFree2+'~'+a.cFree3+'~'+a.cFree4+'~'+a.cFree5+'~'+a.cFree6+'~'+a.cFree7+'~'+a.cFree8+'~'+a.cFree9+'~'+a.cFree10=b.Colspan  and a.WorkPoint=b.WorkPoint
                        WHERE b.Colspan IS NULL  ";

                                            // One column map serves both statements. Entries added
                                            // before the UPDATE apply to both, and those added
                                            // after it apply only to the INSERT. ExtensionID takes
                                            // the ID of the extension row matched by Colspan.
                                            Dictionary<string, string> dtu = new Dictionary<string, string>();
                                            dtu.Add("DNCode", "a.DNCode");
                                            dtu.Add("Sequence", "a.Sequence");
                                            dtu.Add("VenCode", "a.VenCode");
                                            dtu.Add("DepCode", "a.DepCode");
                                            dtu.Add("DNType", "a.DNType");
                                            dtu.Add("InvCode", "a.InvCode");
                                            dtu.Add("Quantity", "abs(a.Quantity)");
                                            dtu.Add("Amount", "a.Amount");
                                            dtu.Add("UnitPrice", "a.UnitPrice");
                                            dtu.Add("Currency", "a.Currency");
                                            dtu.Add("Status", "a.Status");
                                            dtu.Add("WHCode", "a.WHCode");
                                            dtu.Add("CreatePerson", "a.CreatePerson");
                                            dtu.Add("CreateDateTime", "a.CreateDateTime");
                                            dtu.Add("POID", "a.POID");
                                            dtu.Add("PODetailID", "a.PODetailID");
                                            dtu.Add("DNDetailID", "a.DNDetailID");
                                            dtu.Add("DNID", "a.DNID");
                                            dtu.Add("ExtensionID", "c.ID");

                                            dtu.Add("EATTRIBUTE1", "''");
                                            dtu.Add("EATTRIBUTE9", "a.EATTRIBUTE9");

                                            dtu.Add("EATTRIBUTE10", "a.EATTRIBUTE10");
                                            dtu.Add("EATTRIBUTE11", "a.EATTRIBUTE11");





                                            // Refreshes an existing notice line matched by
                                            // DNDetailID and work point. Rows whose EATTRIBUTE2 is
                                            // not 0 are left untouched.
                                            sqldd = sqldd + ICSHelper.UpdateSQL("b", dtu) + @" #ICSDelive a
                            INNER JOIN ICSDeliveryNotice b ON a.DNDetailID=b.DNDetailID  and a.WorkPoint=b.WorkPoint
                             inner join ICSExtension c on a.Colspan=c.Colspan   and a.WorkPoint=c.WorkPoint
                            WHERE a.WorkPoint='" + OrgCode + "' and b.EATTRIBUTE2=0 ";

                                            // These columns are only written on insert. An updated
                                            // row keeps its own MUSER, MTIME, ID and RCVQuantity.
                                            dtu.Add("MUSER", "'job'");
                                            dtu.Add("MUSERName", "'job'");
                                            dtu.Add("WorkPoint", "'" + OrgCode + "'");
                                            dtu.Add("MTIME", "a.MTIME");
                                            dtu.Add("ID", "NEWID()");
                                            dtu.Add("RCVQuantity", "0");
                                            // New lines start with EATTRIBUTE2 '0', which makes
                                            // them eligible for later refreshes by the UPDATE
                                            // above.
                                            dtu.Add("EATTRIBUTE2", "'0'");

                                            // Inserts the line only when no notice with this
                                            // DNDetailID exists at the work point. The inner join
                                            // needs the extension row that the earlier statement
                                            // in this batch guarantees.
                                            sqldd = sqldd + ICSHelper.InsertSQL("ICSDeliveryNotice", dtu) + @"  #ICSDelive a
                            LEFT JOIN ICSDeliveryNotice b ON a.DNDetailID=b.DNDetailID  and a.WorkPoint=b.WorkPoint
                             inner join ICSExtension c on a.Colspan=c.Colspan   and a.WorkPoint=c.WorkPoint
                            WHERE b.DNDetailID IS NULL  and a.WorkPoint='" + OrgCode + "' ";
                                            // Dropping both temp tables lets the next line's
                                            // SELECT INTO create them again if the session is
                                            // reused.
                                            sqldd = sqldd + " DROP TABLE #ICSDelive   DROP TABLE #TempExtension ";
                                            // Any "{0}" in the batch, ERP values included, becomes
                                            // OrgCode. Other braces are kept as they are.
                                            sqldd = sqldd.Replace("{0}", OrgCode);
                                            // Each line's batch runs on its own. If a later line
                                            // fails, earlier lines stay written, and the rerun on
                                            // the still-pending row updates them instead of
                                            // duplicating them.
                                            ICSHelper.ExecuteDate(CONN, sqldd);
                                        }
                                        // Runs only after every line's batch has succeeded.
                                        ICSHelper.ExecuteDate(CONN, " update " + ICSConnectString + ".DBO.ICSDeliveryNoticeList set isin=1 WHERE OrgCode='" + OrgCode + "' and ysid='" + SqlValue(YSID) + "' ");
                                    }
                                }
                                else
                                {
                                    // A non-200 reply is recorded with its message and marked
                                    // done, so that order is not requested again.
                                    sqldd = " update " + ICSConnectString + ".DBO.ICSDeliveryNoticeList set isin=1,MSG='" + SqlValue(res["message"].ToString()) + "' WHERE OrgCode='" + OrgCode + "' and ysid='" + SqlValue(YSID) + "' ";
                                    ICSHelper.ExecuteDate(CONN, sqldd);
                                }


                            }
                            catch (Exception ex)
                            {
                                // Logs the error and moves on to the next record. A row that never
                                // reached an isin update stays pending for the next run.
                                log.Error(ex.ToString());
                            }
                        }


                    }
                }
            }
            catch (Exception ex)
            {
                // Failures before the record loop, such as fetching the token or the work-point
                // list, end the whole run here.
                log.Error(ex.ToString());
            }
        }


        /// <summary>
        /// Plain public-field holders that Newtonsoft can serialize as JSON. DYS carries a page
        /// index and size, a begin and end time as strings, and a nested DYSs with a pubts value.
        /// </summary>
        public class DYS
        {
            public int pageIndex;
            public int pageSize;
            public string beginTime;
            public string endTime;
            public DYSs simple;
        }

        public class DYSs
        {
            public string pubts;
        }

        /// <summary>
        /// Holds an id and an orgId as strings.
        /// </summary>
        public class DetilBody
        {
            public string id;
            public string orgId;
        }

        /// <summary>
        /// Holds an ID and a WorkPointID as strings.
        /// </summary>
        public class InvList
        {

            public string ID;
            public string WorkPointID;

        }


    }
}
