/*
 * Pulls pending arrival notices for each work point from a staging list, fetches each notice's
 * header and lines from a remote REST service, and writes the lines into ICSODeliveryNotice. It
 * also adds an ICSExtension row for each new attribute combination. The Quartz entry point
 * serializes runs through a static lock and calls the parameterless Execute, which reuses one
 * access token for the whole run. A staging row ends up marked isin=1 or deleted, or stays at
 * isin=0 when processing it throws, so the next run fetches it again. SqlText and SqlNumber shape
 * every remote value that is spliced into the SQL text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading;
using Newtonsoft.Json.Linq;
using Quartz;

namespace BrilaTro.FromERP.YS
{
    /// <summary>
    /// Implements Quartz IJob, so the scheduler calls Execute(IJobExecutionContext) on each
    /// trigger.
    /// </summary>
    public class ICSODeliveryNoticeTNEW : IJob
    {
        /// <summary>
        /// Static, so all instances of this class share one lock, and overlapping triggers in one
        /// process run one after the other.
        /// </summary>
        private static object key = new object();
        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Always returns an already completed task, even after a failure, so exceptions never
        /// reach the scheduler and are only logged.
        /// </summary>
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {
                // Held for the whole sync, including every HTTP call and sleep, so a slow run
                // delays the next trigger instead of overlapping with it.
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
        /// Calling this directly skips the lock that the scheduler entry point takes.
        /// </summary>
        public void Execute()
        {

            try
            {
                // Spliced into the SQL as the database part of three-part names such as
                // value.DBO.ICSODeliveryNoticeTList.
                string CESCDB = ICSHelper.GetCESCConnectString();
                string rul = "";

                string ACCESS_TOKEN = "";

                // Fetched once and sent as a query parameter on every request made during this
                // run.
                ACCESS_TOKEN = YSHepler.GetToken();

                rul = YSHepler.GetSELECTURL();

                // Never filled; the same empty map is passed to every GET helper call.
                Dictionary<string, string> myParametersLogin = new Dictionary<string, string>();
                string ConnectString = ICSHelper.GetConnectString();
                string NamespaceRul = this.GetType().Namespace;

                // Each returned row supplies a WorkPointCode, which filters the staging list and
                // tags every row written for that point.
                DataTable Datable = ICSHelper.GetERPDB(ConnectString);
                foreach (DataRow iRow in Datable.Rows)
                {
                    var workcode = iRow["WorkPointCode"].ToString();

                    // Only rows with isin=0 are read; a row leaves this set when it is marked
                    // isin=1 or deleted further down.
                    string sql = " SELECT * FROM " + CESCDB + ".DBO.ICSODeliveryNoticeTList WHERE OrgCode='" + workcode + "' and isin=0";

                    var BodylistDate=  ICSHelper.ExecuteTable(ConnectString, sql);
                    if (BodylistDate!=null&&BodylistDate.Rows.Count>0)
                    {
                        foreach (DataRow item in BodylistDate.Rows)
                        {
                            // A failure on one staging row is logged by the matching catch, and
                            // the loop goes on to the next row; the failed row keeps isin=0 and is
                            // retried on the next run.
                            try
                            {
                                string YSID= item["YSID"].ToString();
                                string Vendor = item["Vendor"].ToString();
                                string Org = item["Org"].ToString();
                                // Waits two seconds before each row's requests, so 50 pending rows
                                // add at least 100 seconds to a run.
                                System.Threading.Thread.Sleep(2000);

                                // Looks up the vendor by id and orgId; its data.code becomes
                                // VenCode. If data is missing, this line throws and the per-row
                                // catch handles it.
                                var bodylistJosnocj = YSHepler.PostByTokenGet(rul+ "/yonbip/digitalModel/vendor/detail?access_token=" +ACCESS_TOKEN+"&id=" + Vendor+ "&orgId=" + Org, myParametersLogin, "");
                                var bodylistJosnobjc = JObject.Parse(bodylistJosnocj);
                                string vencode = (bodylistJosnobjc["data"]["code"]).ToString();

                                var bodylistJosnozx = YSHepler.PostByTokenGet(rul + "/yonbip/mfg/arriveorder/detail?access_token=" + ACCESS_TOKEN + "&id=" + YSID, myParametersLogin, "");
                                var bodylistJosnobjx = JObject.Parse(bodylistJosnozx);
                                // A non-200 reply is final: the row is marked isin=1, the service
                                // message is stored in MSG, and the row is not fetched again.
                                if (bodylistJosnobjx["code"].ToString() != "200")
                                {
                                    sql = " update " + CESCDB + ".DBO.ICSODeliveryNoticeTList set isin=1,MSG='" + SqlText(bodylistJosnobjx["message"].ToString()) + "' WHERE OrgCode='" + workcode + "' and ysid='" + SqlText(YSID) + "' ";
                                    ICSHelper.ExecuteDate(ConnectString, sql);
                                    continue;
                                }
                                // When data carries an _emptyResult member, the staging row is
                                // deleted instead of marked, and no lines are written.
                                if (bodylistJosnobjx["data"]["_emptyResult"] != null)
                                {
                                        sql = " DELETE " + CESCDB + ".DBO.ICSODeliveryNoticeTList  WHERE OrgCode='" + workcode + "' and ysid='" + SqlText(YSID) + "' ";
                                        ICSHelper.ExecuteDate(ConnectString, sql);
                                        continue;
                                            
                                }
                                // Each line becomes its own SQL batch and its own ExecuteDate
                                // call. If a later line fails, the lines before it stay written,
                                // while the staging row stays at isin=0.
                                foreach (JObject Lines in bodylistJosnobjx["data"]["osmArriveOrderProduct"])
                                {

                                    string ysNoticenumber = (bodylistJosnobjx["data"]["code"] != null) ? (bodylistJosnobjx["data"]["code"]).ToString() : "";
                                    // The header code is the same for every line, so a code
                                    // containing WWDH skips all of them; the row is still marked
                                    // isin=1 after the loop.
                                    if (ysNoticenumber.Contains("WWDH"))
                                    {
                                    
                                        continue;
                                    }
                                    var NOTICEnumber = (bodylistJosnobjx["data"]["code"] != null) ? (bodylistJosnobjx["data"]["code"]).ToString() : "";
                                    var BLOCK = (Lines["lineNo"] != null) ? (Lines["lineNo"]).ToString() : "";
                                    var VEN_CODES = (bodylistJosnobjx["data"]["subcontractVendorName"] != null) ? (bodylistJosnobjx["data"]["subcontractVendorName"]).ToString() : "";
                                    var Operator = (bodylistJosnobjx["data"]["modifier"] != null) ? (bodylistJosnobjx["data"]["modifier"]).ToString() : "";
                                    // Missing quantities default to "0" so SqlNumber can parse
                                    // them; a quantity that is present but not numeric throws and
                                    // ends this row's processing.
                                    var IocomeQty = (Lines["arriveQuantity"] != null) ? (Lines["arriveQuantity"]).ToString() : "0";
                                    var IcomeQty = (Lines["arriveSubQuantity"] != null) ? (Lines["arriveSubQuantity"]).ToString() : "0";
                                    var ProCode = (Lines["materialCode"] != null) ? (Lines["materialCode"]).ToString() : "";
                                    var PriceCode = (bodylistJosnobjx["data"]["tcName"] != null) ? (bodylistJosnobjx["data"]["tcName"]).ToString() : "";
                                    var BOMUNIT = (Lines["oriUnitPrice"] != null) ? (Lines["oriUnitPrice"]).ToString() : "";
                                    var MUSER = (bodylistJosnobjx["data"]["creator"] != null) ? (bodylistJosnobjx["data"]["creator"]).ToString() : "";
                                    var MTIME = (bodylistJosnobjx["data"]["createTime"] != null) ? (bodylistJosnobjx["data"]["createTime"]).ToString() : "";

                                    var KEYID = (bodylistJosnobjx["data"]["id"] != null) ? (bodylistJosnobjx["data"]["id"]).ToString() : "";
                                    var BID = (Lines["id"] != null) ? (Lines["id"]).ToString() : "";
                                    var sourceid = (Lines["firstSourceId"] != null) ? (Lines["firstSourceId"]).ToString() : "";
                                    var sourceidline = (Lines["firstSourceAutoId"] != null) ? (Lines["firstSourceAutoId"]).ToString() : "";
                                    var sourceidlineBatch = (Lines["batchNo"] != null) ? (Lines["batchNo"]).ToString() : "";

                                    // Builds a one-row temp table #ICSDelive from the line, with
                                    // DNType '2' and Status '1'. Every extension field is empty
                                    // except cBatch, which carries batchNo.
                                    sql = @"select '" + SqlText(NOTICEnumber) + @"' ODNCode,'" + SqlText(BLOCK) + @"' Sequence,'" + SqlText(vencode) + @"' VenCode,'' DepCode," + SqlNumber(IocomeQty) + @" Quantity," + SqlNumber(IcomeQty) + @" Amount,'2' DNType,'" +
                                        SqlText(ProCode) + @"'InvCode,'" + SqlText(PriceCode) + @"' Currency,'" + SqlText(BOMUNIT) + @"' UnitPrice,'1' Status,'" +
                                        SqlText(MUSER) + @"' CreatePerson,'" + SqlText(MTIME) + @"' CreateDateTime,'" + SqlText(MTIME) + @"' MTIME,
                                    '" + SqlText(KEYID) + @"' ODNID,'" + SqlText(BID) + @"' ODNDetailID,'" + SqlText(sourceid) + "' OOID,'" +
                                        SqlText(sourceidline) + "' OODetailID,'' ProjectCode,'" + SqlText(sourceidlineBatch) + "' cBatch,'' version ,'' brand,'' as cFree1,'' as cFree2,'' as cFree3,'' as cFree4,'' as cFree5,'' as cFree6,'' as cFree7,'' as cFree8,'' as cFree9,'' as cFree10,CAST('' AS NVARCHAR(500)) as Colspan,'' WHCode,'" + workcode + @"' WorkPoint    INTO #ICSDelive ";
                                    // Colspan joins 14 attribute fields with '~'. With cBatch B1
                                    // and the rest empty, it becomes ~B1 followed by twelve
                                    // tildes. #TempExtension keeps the distinct combinations, and
                                    // the batch stops early if #ICSDelive is empty.
                                    sql += @" 
update #ICSDelive set Colspan=isNULL(ProjectCode,'')+'~'+isNULL(cBatch,'')+'~'+isNULL(Version,'')+'~'+isNULL(Brand,'')+'~'+isNULL(cFree1,'')+'~'+isnull(cFree2,'')+'~'+isnull(cFree3,'')+'~'+isnull(cFree4,'')+'~'+isnull(cFree5,'')+'~'+isnull(cFree6,'')+'~'+isnull(cFree7,'')+'~'+isnull(cFree8,'')+'~'+isnull(cFree9,'')+'~'+isnull(cFree10,'')
                                select distinct
                                Colspan,ProjectCode,cFree1,cFree2,cFree3,cFree4,cFree5,cFree6,cFree7,cFree8,cFree9,cFree10,WorkPoint,cBatch,version ,brand
                                INTO #TempExtension
                                from  #ICSDelive
                                        IF NOT EXISTS(SELECT * FROM #ICSDelive)
                                        RETURN  ";


                                    // Maps ICSExtension columns to SQL expressions. The source
                                    // table is appended straight after InsertSQL's text, so that
                                    // text must end ready for a table name.
                                    Dictionary<string, string> insertpar3 = new Dictionary<string, string>();

                                    insertpar3.Add("ID", "NEWID()");
                                    insertpar3.Add("BatchCode", "a.cBatch");
                                    insertpar3.Add("version", "a.version");
                                    insertpar3.Add("brand", "a.brand");
                                    insertpar3.Add("ProjectCode", "a.ProjectCode");
                                    insertpar3.Add("cFree1", "a.cFree1");
                                    insertpar3.Add("cFree2", "a.cFree2");
                                    insertpar3.Add("cFree3", "a.cFree3");
                                    insertpar3.Add("cFree4", "a.cFree4");
                                    insertpar3.Add("cFree5", "a.cFree5");
                                    insertpar3.Add("cFree6", "a.cFree6");
                                    insertpar3.Add("cFree7", "a.cFree7");
                                    insertpar3.Add("cFree8", "a.cFree8");
                                    insertpar3.Add("cFree9", "a.cFree9");
                                    insertpar3.Add("cFree10", "a.cFree10");
                                    insertpar3.Add("Colspan", "a.Colspan");
                                    insertpar3.Add("MTIME", "GETDATE()");
                                    insertpar3.Add("MUSER", "'job'");
                                    insertpar3.Add("MUSERName", "'job'");
                                    insertpar3.Add("WorkPoint", "'" + workcode + "'");
                                    // Adds an extension row only when no row with the same Colspan
                                    // exists at this work point, so rerunning a line does not
                                    // duplicate it.
                                    sql += ICSHelper.InsertSQL("ICSExtension", insertpar3) + @"#TempExtension a
                        LEFT JOIN ICSExtension b ON a.ProjectCode+'~'+a.cBatch+'~'+a.Version+'~'+a.Brand+'~'+a.cFree1+'~'+a.cFree2+'~'+a.cFree3+'~'+a.cFree4+'~'+a.cFree5+'~'+a.cFree6+'~'+a.cFree7+'~'+a.cFree8+'~'+a.cFree9+'~'+a.cFree10=b.Colspan  and a.WorkPoint=b.WorkPoint
                        WHERE b.Colspan IS NULL  ";
                                    // The same map is used twice: first as the SET list that
                                    // updates existing notices, then, after more keys are added,
                                    // as the column list for new ones.
                                    Dictionary<string, string> wherepar2 = new Dictionary<string, string>();
                                    wherepar2.Add("ODNCode", "a.ODNCode");
                                    wherepar2.Add("Sequence", "a.Sequence");
                                    wherepar2.Add("VenCode", "a.VenCode");
                                    wherepar2.Add("DepCode", "a.DepCode");
                                    wherepar2.Add("ODNType", "a.DNType");
                                    wherepar2.Add("InvCode", "a.InvCode");
                                    // Quantity is stored as an absolute value; Amount is stored as
                                    // read.
                                    wherepar2.Add("Quantity", "abs(a.Quantity)");
                                    wherepar2.Add("Amount", "a.Amount");
                                    wherepar2.Add("UnitPrice", "a.UnitPrice");
                                    wherepar2.Add("Currency", "a.Currency");
                                    wherepar2.Add("Status", "a.Status");
                                    wherepar2.Add("WHCode", "a.WHCode");
                                    wherepar2.Add("CreatePerson", "a.CreatePerson");
                                    wherepar2.Add("CreateDateTime", "a.CreateDateTime");
                                    wherepar2.Add("OOID", "a.OOID");
                                    wherepar2.Add("OODetailID", "a.OODetailID");
                                    wherepar2.Add("ODNDetailID", "a.ODNDetailID");
                                    wherepar2.Add("ODNID", "a.ODNID");
                                    wherepar2.Add("ExtensionID", "c.ID");
                                    wherepar2.Add("EATTRIBUTE1", "''");
                                    // Updates a notice that already exists for this ODNDetailID
                                    // and work point, pointing ExtensionID at the row matched by
                                    // Colspan. Because the update runs first, an existing line is
                                    // updated and then skipped by the insert's IS NULL test.
                                    sql += ICSHelper.UpdateSQL("b", wherepar2) + @" #ICSDelive a
                            INNER JOIN ICSODeliveryNotice b ON a.ODNDetailID=b.ODNDetailID  and a.WorkPoint=b.WorkPoint
                             inner join ICSExtension c on a.Colspan=c.Colspan   and a.WorkPoint=c.WorkPoint
                            WHERE a.WorkPoint='" + workcode + @"' ";
                                    // These keys are added after the update text is built, so they
                                    // reach only the insert: new rows get MUSER 'job', a fresh ID,
                                    // RCVQuantity 0 and the remote createTime as MTIME.
                                    // Dictionary.Add would throw if any of these keys were already
                                    // present.
                                    wherepar2.Add("MUSER", "'job'");
                                    wherepar2.Add("MUSERName", "'job'");
                                    wherepar2.Add("WorkPoint", "'" + workcode + "'");
                                    wherepar2.Add("MTIME", "a.MTIME");
                                    wherepar2.Add("ID", "NEWID()");
                                    wherepar2.Add("RCVQuantity", "0");

                                    // Inserts only when no notice with this ODNDetailID exists at
                                    // the work point. The inner join needs the extension row
                                    // created earlier in the same batch.
                                    sql += ICSHelper.InsertSQL("ICSODeliveryNotice", wherepar2) + @"  #ICSDelive a
                            LEFT JOIN ICSODeliveryNotice b ON a.ODNDetailID=b.ODNDetailID  and a.WorkPoint=b.WorkPoint
                             inner join ICSExtension c on a.Colspan=c.Colspan   and a.WorkPoint=c.WorkPoint
                            WHERE b.ODNDetailID IS NULL  and a.WorkPoint='" + workcode + @"' ";


                                    // Drops both temp tables before the batch ends, so a later
                                    // batch on the same session can create them again.
                                    sql += " DROP TABLE #ICSDelive   DROP TABLE #TempExtension ";
                                    // Every {0} in the assembled text, including any in the
                                    // helper-built statements, becomes the work point code.
                                    sql = sql.Replace("{0}", workcode);
                                    ICSHelper.ExecuteDate(ConnectString, sql);

                                }
                                // Reached only when no line threw; marks the staging row as done
                                // so later runs skip it.
                                ICSHelper.ExecuteDate(ConnectString, " update " + CESCDB + ".DBO.ICSODeliveryNoticeTList set isin=1 WHERE OrgCode='" + workcode + "' and ysid='" + SqlText(YSID) + "' ");
                            }
                            catch (Exception ex)
                            {
                                log.Error(ex.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors outside the per-row try, such as in the token, URL, work point or
                // staging-list queries, end the whole run here.
                log.Error(ex.ToString());
            }




        }

        /// <summary>
        /// Doubles single quotes so the value fits inside a '...' literal, turning a'b into a''b;
        /// null becomes an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Parses with the invariant culture and Float style, so the decimal point is always '.'
        /// whatever the server culture. For example, "-3.5" returns "-3.5", and "1,5" or an empty
        /// string throws FormatException, which ends the current row.
        /// </summary>
        private static string SqlNumber(string value)
        {
            return decimal.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }



        /// <summary>
        /// Holds paging fields and a begin/end time pair; simple nests a DYSs with one pubts
        /// string.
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
        /// Holds an id and an orgId, the same two keys that the vendor detail request passes in its
        /// query string.
        /// </summary>
        public class DetilBody
        {
            public string id;
            public string orgId;
        }

        /// <summary>
        /// Pairs an ID string with a WorkPointID string.
        /// </summary>
        public class InvList
        {
            public string ID;
            public string WorkPointID;
        }
    }
}
