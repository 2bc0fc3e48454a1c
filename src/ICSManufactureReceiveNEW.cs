/*
 * Pulls pending finished-goods report documents from the YS service and copies their lines into
 * the local ICSManufactureReceive table. Quartz calls Execute(context), which runs Execute() under
 * a static lock. That method walks every work point returned by GetERPDB, reads the
 * ICSManufactureReceiveList rows with isin=0, and fetches each document's detail by its YSID. Each
 * detail line becomes one SQL batch. The batch stages the line in #TempMFR, adds any missing
 * ICSExtension row, then updates or inserts the matching ICSManufactureReceive row keyed by
 * RCVDetailID and WorkPoint. Afterwards the list row is flagged isin=1, with MSG set when the
 * response code is not 200, or deleted when the service returns an empty result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Quartz;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace BrilaTro.FromERP.YS
{
    public class ICSManufactureReceiveNEW : IJob
    {
    
        /// <summary>
        /// The lock object is static, so all instances share it and two triggers of this job in one
        /// process never run Execute() at the same time; a second trigger waits for the first to
        /// finish.
        /// </summary>
        private static object key = new object();
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Quartz entry point. It runs the whole sync synchronously inside the lock and then
        /// returns an already completed task, so the scheduler sees the job end only after every
        /// work point is processed. An exception reaching this method is logged and not rethrown.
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
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil; null becomes an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Normalizes a numeric string with the invariant culture, accepting a sign, a decimal
        /// point and an exponent: "-2.50" stays "-2.50" and "1e2" becomes "100". Empty or
        /// non-numeric text throws, which the per-row catch in Execute() logs.
        /// </summary>
        private static string SqlNumber(string value)
        {
            return decimal.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A failure before the work-point loop (token, base URL, connection strings, work-point
        /// table) ends the whole run. A failure for a single list row is caught inside the loop, so
        /// later rows still run.
        /// </summary>
        public void Execute()
        {
            try{
            // Used as the database part of the three-part name when reading, flagging or deleting
            // rows in ICSManufactureReceiveList.
            string MITERIAConnectString = ICSHelper.GetCESCConnectString();
                     string SELECTURL = "";

                     string token = "";
                     // One token and one base URL are fetched per run and reused for every detail
                     // request.
                     token = YSHepler.GetToken();
                     SELECTURL = YSHepler.GetSELECTURL();

                         Dictionary<string, string> pagepara = new Dictionary<string, string>();


                         string connectstring = ICSHelper.GetConnectString();
                         string executingFunNamespace = this.GetType().Namespace;

                // Holds one row per work point. Its WorkPointCode filters the staging list by
                // OrgCode and is stamped on every row the batches write.
                DataTable ERPDB = ICSHelper.GetERPDB(connectstring);

                foreach (DataRow row in ERPDB.Rows)
                {
                    string WorkPoint = row["WorkPointCode"].ToString();



                    // Only rows with isin=0 are pending. Each one is flagged or deleted below once
                    // handled, so a later run no longer selects it.
                    string sql = "SELECT * FROM " + MITERIAConnectString + ".DBO.ICSManufactureReceiveList WHERE OrgCode='" + WorkPoint + "' and isin=0";




                    DataTable dt = ICSHelper.ExecuteTable(connectstring, sql);



                    if (dt != null && dt.Rows.Count > 0)
                    {

                        foreach (DataRow dtrow in dt.Rows)
                        {
                            try
                            {
                                string YSID = dtrow["YSID"].ToString();
                                string Org = dtrow["Org"].ToString();
                                // Pauses one second before each detail request, so documents are
                                // requested one at a time with a gap between calls.
                                System.Threading.Thread.Sleep(1000);
                                // The detail endpoint takes the YSID as id. The response is read
                                // for code, data and, when the code is not 200, message.
                                var data = JObject.Parse(YSHepler.PostByTokenGet(SELECTURL + "/yonbip/mfg/finishedreport/detail?access_token=" + token + "&id=" + YSID, pagepara, ""));

                                if (data["code"].ToString() == "200")
                                {

                                    // The service answered 200 but with an empty result. The
                                    // staging row is deleted rather than flagged, and nothing is
                                    // written.
                                    if (data["data"]["_emptyResult"] != null)
                                    {
                                        sql = " DELETE " + MITERIAConnectString + ".DBO.ICSManufactureReceiveList  WHERE OrgCode='" + WorkPoint + "' and ysid='" + YSID + @"' ";

                                        ICSHelper.ExecuteDate(connectstring, sql);
                                    continue;
                                    }
                                    // Each detail line is built and executed as its own batch, so
                                    // the temp tables are created and dropped once per line.
                                    // Header values such as code, id, creator and createTime are
                                    // read from data again for every line.
                                    foreach (var item in data["data"]["finishedReportDetail"])
                                    {


                                        var json = (JObject)item;

                    // A missing property becomes an empty string, and every text value goes
                    // through SqlText before it is embedded in the SELECT.
                    string code = (data["data"]?["code"] != null) ? SqlText(data["data"]["code"].ToString()) : "";
                    string lineNo = (json["lineNo"] != null) ? SqlText(json["lineNo"].ToString()) : "";
                    string materialCode = (json["materialCode"] != null) ? SqlText(json["materialCode"].ToString()) : "";
                    string quantity = (json["quantity"] != null) ? SqlText(json["quantity"].ToString()) : "";
                    string auxiliaryQuantity = (json["auxiliaryQuantity"] != null) ? SqlText(json["auxiliaryQuantity"].ToString()) : "";
                    string upsourcecode = (json["upsourcecode"] != null) ? SqlText(json["upsourcecode"].ToString()) : "";
                    string upsourceautocode = (json["upsourceautocode"] != null) ? SqlText(json["upsourceautocode"].ToString()) : "";
                    string id = (data["data"]["id"] != null) ? SqlText(data["data"]["id"].ToString()) : "";
                    string lineId = (json["id"] != null) ? SqlText(json["id"].ToString()) : "";
                    string creator = (data["data"]?["creator"] != null) ? SqlText(data["data"]["creator"].ToString()) : "";
                    string createTime = (data["data"]?["createTime"] != null) ? SqlText(data["data"]["createTime"].ToString()) : "";
                    // Builds a one-row #TempMFR. Type follows the sign of quantity: "-5" gives
                    // '2', while "0" or "3" give '1'. Status is fixed at '1' and RCVQuantity at 0;
                    // WhCode and all extension fields are empty, and createTime also serves as
                    // MTIME. If quantity cannot be parsed, SqlNumber throws here before any SQL
                    // runs.
                    sql = $@" SELECT '" + code + "' AS RCVCode,'" + lineNo + "' AS Sequence,'" + upsourcecode + "' SourceCode,'" + upsourceautocode + "' SourceSequence,\r\n"
                                            + "'" + materialCode + "' InvCode,'" + quantity + "' Quantity,'" + auxiliaryQuantity + "' as Amount,\r\n"
                                            + "0 as RCVQuantity,'' AS WhCode,CASE WHEN " + SqlNumber(quantity) + " >= 0 THEN '1' ELSE '2' END AS Type,'1' AS Status,'" + creator + "' CreatePerson,\r\n" +
                        "'" + createTime + "' CreateDateTime,'" + id + "' RCVID,'" + lineId + "' as RCVDetailID,'" + createTime + "' AS MTIME,'' ProjectCode,'' cBatch,'' version ,'' brand,\r\n"
                                            + "'' as cFree1,'' as cFree2,'' as cFree3,'' as cFree4,'' as cFree5,'' as cFree6,'' as cFree7,'' as cFree8,'' as cFree9,\r\n"
                                            + "'' as cFree10,CAST('' AS NVARCHAR(500)) as Colspan,'" + WorkPoint + @"' WorkPoint      INTO #TempMFR       ";

                                    // Colspan joins the fourteen extension fields with '~'; with
                                    // all of them empty it is thirteen tildes, and that text is
                                    // the key used to find or create the ICSExtension row.
                                    // #TempExtension keeps the distinct combinations, and the
                                    // batch returns early if #TempMFR has no rows.
                                    sql += $@" 

                                          update #TempMFR set Colspan=isNULL(ProjectCode,'')+'~'+isNULL(cBatch,'')+'~'+isNULL(Version,'')+'~'+isNULL(Brand,'')+'~'+isNULL(cFree1,'')+'~'+isnull(cFree2,'')+'~'+isnull(cFree3,'')+'~'+isnull(cFree4,'')+'~'+isnull(cFree5,'')+'~'+isnull(cFree6,'')+'~'+isnull(cFree7,'')+'~'+isnull(cFree8,'')+'~'+isnull(cFree9,'')+'~'+isnull(cFree10,'')
                                select distinct
                                Colspan,ProjectCode,cFree1,cFree2,cFree3,cFree4,cFree5,cFree6,cFree7,cFree8,cFree9,cFree10,WorkPoint,cBatch,version ,brand
                                INTO #TempExtension
                                from  #TempMFR
                                        IF NOT EXISTS(SELECT * FROM #TempMFR)
                                        RETURN   ";


                                    // Maps each ICSExtension column to a SQL expression over alias
                                    // a (#TempExtension). The new row gets NEWID(), the current
                                    // time and the job user.
                                    Dictionary<string, string> pagepara1 = new Dictionary<string, string>();
                                    pagepara1.Add("ID", "NEWID()");

                                    pagepara1.Add("BatchCode", "a.cBatch");
                                    pagepara1.Add("version", "a.version");
                                    pagepara1.Add("brand", "a.brand");
                                    pagepara1.Add("ProjectCode", "a.ProjectCode");
                                    pagepara1.Add("cFree1", "a.cFree1");
                                    pagepara1.Add("cFree2", "a.cFree2");
                                    pagepara1.Add("cFree3", "a.cFree3");
                                    pagepara1.Add("cFree4", "a.cFree4");
                                    pagepara1.Add("cFree5", "a.cFree5");
                                    pagepara1.Add("cFree6", "a.cFree6");
                                    pagepara1.Add("cFree7", "a.cFree7");
                                    pagepara1.Add("cFree8", "a.cFree8");
                                    pagepara1.Add("cFree9", "a.cFree9");
                                    pagepara1.Add("cFree10", "a.cFree10");
                                    pagepara1.Add("Colspan", "a.Colspan");
                                    pagepara1.Add("MTIME", "GETDATE()");
                                    pagepara1.Add("MUSER", "'job'");
                                    pagepara1.Add("MUSERName", "'job'");
                                    pagepara1.Add("WorkPoint", "'" + WorkPoint + "'");

                                    // Inserts only the combinations with no ICSExtension row of
                                    // the same Colspan and WorkPoint, so repeated runs add nothing
                                    // twice. The text InsertSQL returns is completed by the source
                                    // and join appended here.
                                    sql += ICSHelper.InsertSQL("ICSExtension", pagepara1) +
                                        $@"#TempExtension a
                        LEFT JOIN ICSExtension b ON a.ProjectCode+'~'+a.cBatch+'~'+a.Version+'~'+a.Brand+'~'+a.cFree1+'~'+a.cFree2+'~'+a.cFree3+'~'+a.cFree4+'~'+a.cFree5+'~'+a.cFree6+'~'+a.cFree7+'~'+a.cFree8+'~'+a.cFree9+'~'+a.cFree10=b.Colspan  and a.WorkPoint=b.WorkPoint
                        WHERE b.Colspan IS NULL   ";

                                    //固定字段
                                    Dictionary<string, string> fieldpara = new Dictionary<string, string>();
                                    // These columns are shared by the update and the insert below.
                                    // Quantity is stored as ABS, so a line of -5 is saved as 5 and
                                    // Type '2' keeps the sign.
                                    fieldpara.Add("RCVCode", "a.RCVCode");
                                    fieldpara.Add("Sequence", "a.Sequence");
                                    fieldpara.Add("SourceCode", "a.SourceCode");
                                    fieldpara.Add("SourceSequence", "a.SourceSequence");
                                    fieldpara.Add("InvCode", "a.InvCode");
                                    fieldpara.Add("Quantity", "ABS(a.Quantity)");
                                    fieldpara.Add("Amount", "a.Amount");
                                    fieldpara.Add("WHCode", "a.WHCode");
                                    fieldpara.Add("RCVDetailID", "a.RCVDetailID");
                                    fieldpara.Add("RCVID", "a.RCVID");
                                    fieldpara.Add("CreateDateTime", "a.CreateDateTime");
                                    fieldpara.Add("CreatePerson", "a.CreatePerson");
                                    fieldpara.Add("Status", "a.Status");
                                    // ExtensionID is the ICSExtension ID matched by Colspan and
                                    // WorkPoint. The insert earlier in this batch makes sure that
                                    // row exists before these statements run.
                                    fieldpara.Add("ExtensionID", "c.ID");
                                    fieldpara.Add("MTIME", "a.MTIME");
                                    fieldpara.Add("Type", "a.Type");

                                    // Refreshes lines that already exist, matched on RCVDetailID
                                    // and WorkPoint. It must be built before the next additions,
                                    // because at this point fieldpara holds only the columns that
                                    // may be overwritten.
                                    sql += ICSHelper.UpdateSQL("b", fieldpara) + $@" #TempMFR a
                            INNER JOIN ICSManufactureReceive b ON a.RCVDetailID=b.RCVDetailID   and a.WorkPoint=b.WorkPoint
                             inner join ICSExtension c on a.Colspan=c.Colspan    and a.WorkPoint=c.WorkPoint
                            WHERE a.WorkPoint='{WorkPoint}' ";
                                    //固定字段
                                    fieldpara.Add("MUSER", "'job'");
                                    // The columns added from here apply only to new rows: the job
                                    // user, the work point, a new ID, and RCVQuantity, which
                                    // starts at 0 from #TempMFR.
                                    fieldpara.Add("MUSERName", "'job'");
                                    fieldpara.Add("WorkPoint", "'" + WorkPoint + "'");
                                    fieldpara.Add("ID", "NewID()");
                                    fieldpara.Add("RCVQuantity", "a.RCVQuantity");
                                    sql += @"
";
                                    // Inserts the lines whose RCVDetailID is not yet stored for
                                    // this work point. Together with the update above, this leaves
                                    // one row per detail line however often the document is
                                    // pulled.
                                    sql += ICSHelper.InsertSQL("ICSManufactureReceive", fieldpara) + $@"  #TempMFR a
                                        LEFT JOIN ICSManufactureReceive b ON a.RCVDetailID=b.RCVDetailID   and a.WorkPoint=b.WorkPoint
                                        inner join ICSExtension c on a.Colspan=c.Colspan    and a.WorkPoint=c.WorkPoint
                                        WHERE b.RCVID IS NULL and a.WorkPoint='{WorkPoint}' ";
                                    // Both temp tables are dropped at the end of the batch,
                                    // because the next line's batch creates them again with SELECT
                                    // INTO under the same names.
                                    sql += @" DROP TABLE #TempMFR";
                                    sql += @" DROP TABLE #TempExtension";


                                    // Replaces any literal {0} in the batch text with the work
                                    // point code before the batch runs.
                                    sql = sql.Replace("{0}", WorkPoint);
                                    ICSHelper.ExecuteDate(connectstring, sql);

                                }
                                    // Runs once all lines of a 200 response have been written. If
                                    // any line's batch throws, this step is skipped and the row
                                    // stays at isin=0, so the whole document is fetched again on a
                                    // later run.
                                    ICSHelper.ExecuteDate(connectstring, " update " + MITERIAConnectString + ".DBO.ICSManufactureReceiveList set isin=1 WHERE OrgCode='" + WorkPoint + "' and ysid='" + YSID + @"' ");
                                }
                                else
                                {

                                    // A non-200 response is still flagged isin=1 so it is not
                                    // requested again, and the service message is stored in MSG
                                    // after quote escaping.
                                    sql = " update " + MITERIAConnectString + ".DBO.ICSManufactureReceiveList set isin=1,MSG='" + SqlText(data["message"].ToString()) + "' WHERE OrgCode='" + WorkPoint + "' and ysid='" + YSID + @"' ";

                                    ICSHelper.ExecuteDate(connectstring, sql);
                                }

                            }
                            catch (Exception ex)
                            {
                                // Logs the failure for this list row only; the loop continues with
                                // the next row.
                                log.Error(ex.ToString());
                            }
                        }
                }
            }
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());

            }
        }
        /// <summary>
        /// Holds paging fields (pageIndex, pageSize), a time range kept as strings, and a nested
        /// DYSs carrying pubts.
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
        public class DetilBody
        {
            public string id;
            public string orgId;
        }
        public class InvList
        {
            public string ID;
            public string WorkPointID;
        }
    }
}
