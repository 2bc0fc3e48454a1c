/*
 * Pulls pending delivery documents from the YS service and copies their lines into the local
 * ICSSDN table. Quartz calls Execute(context), which runs Execute() under a static lock. That
 * method walks every work point returned by GetERPDB, reads the ICSSoDispatchList rows with
 * isin=0, and fetches each document's detail by YSID. Before any line is written, the document's
 * agentId is sent to the merchant batch-detail endpoint to get the customer code used on every
 * line. Each line then runs as one SQL batch that stages it in #TempSO, adds any missing
 * ICSExtension row and updates or inserts the ICSSDN row keyed by SDNDetailID and WorkPoint, and
 * the list row is then flagged isin=1.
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
    public class ICSSoDispatchNEW : IJob
    {
        /// <summary>
        /// The lock object is static, so all instances share it and overlapping triggers of this
        /// job in one process run one after another, never at the same time.
        /// </summary>
        private static object key = new object();
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Quartz entry point. It runs the sync synchronously under the lock, logs any exception
        /// that reaches it instead of rethrowing, and returns an already completed task.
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
        /// Doubles single quotes so the value fits inside a quoted SQL literal, e.g. O'Neil becomes
        /// O''Neil; null becomes an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Parses with the invariant culture, allowing a sign, a decimal point and an exponent, and
        /// writes the number back out, e.g. "12.0" stays "12.0". The result is placed in the SQL
        /// without quotes, so empty or non-numeric text throws before the batch is built.
        /// </summary>
        private static string SqlNumber(string value)
        {
            return decimal.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An exception before the work-point loop ends the run. Exceptions for one list row are
        /// caught per row, so the remaining rows are still processed.
        /// </summary>
        public void Execute()
        {
            try{
                // Used as the database part of the three-part name for ICSSoDispatchList.
                string MITERIAConnectString = ICSHelper.GetCESCConnectString();
                string SELECTURL = "";

                string token = "";
                // One token and one base URL are fetched per run and shared by the detail and
                // merchant requests.
                token = YSHepler.GetToken();
                SELECTURL = YSHepler.GetSELECTURL();

                Dictionary<string, string> pagepara = new Dictionary<string, string>();


                string connectstring = ICSHelper.GetConnectString();

                string executingFunNamespace = this.GetType().Namespace;

                // Holds one row per work point. WorkPointCode selects staging rows by OrgCode and
                // is written to every ICSSDN and ICSExtension row.
                DataTable ERPDB = ICSHelper.GetERPDB (connectstring) ;

                foreach (DataRow row in ERPDB.Rows)
               {
                string WorkPoint =  row["WorkPointCode"].ToString();


                //主表SQL
                string sql = "SELECT * FROM " + MITERIAConnectString + ".DBO.ICSSoDispatchList WHERE OrgCode='" + WorkPoint + "' and isin=0";
                 
                // The result holds only pending rows (isin=0) for this work point.
                DataTable dt = ICSHelper.ExecuteTable(connectstring, sql);



                if (dt != null && dt.Rows.Count > 0)
                {

                    foreach (DataRow dtrow in dt.Rows)
                    {
                        try
                        {
                            string YSID = dtrow["YSID"].ToString();
                            string Org = dtrow["Org"].ToString();
                            // Pauses two seconds before each document's requests. Each document
                            // makes two calls, one for detail and one for the merchant lookup.
                            System.Threading.Thread.Sleep(2000);
                            // The delivery detail is fetched by YSID; the code, data and message
                            // fields of the response drive the branches below.
                            var data = JObject.Parse(YSHepler.PostByTokenGet(SELECTURL + "/yonbip/sd/voucherdelivery/detail?access_token=" + token + "&id=" + YSID, pagepara, ""));

                            if (data["code"].ToString() == "200")
                            {
                                // The merchant endpoint takes a JSON array of Cust objects. Here
                                // it holds a single entry pairing the document's agentId with the
                                // Org column of the list row.
                                List<Cust> cust = new List<Cust>();

                                Cust cus = new Cust();
                                // If agentId is missing, calling ToString on it throws, which
                                // sends this row to the catch and leaves it at isin=0.
                                cus.id = data["data"]["agentId"].ToString();
                                cus.belongOrgId = Org;

                                cust.Add(cus);

                                String custbody = JsonConvert.SerializeObject(cust);
                                // The customer code is taken from data[0].code of the merchant
                                // response. It is looked up once per document, then quote-escaped
                                // and reused for every delivery line.
                                string agentIdcode = SqlText(JObject.Parse(YSHepler.HttpPost(SELECTURL + "/yonbip/digitalModel/merchant/newBatchDetail?access_token=" + token, custbody, "", "POST"))["data"][0]["code"].ToString());


                                // Each delivery line is built and executed as its own batch.
                                // Header fields such as code, agentId_name, creator and createTime
                                // are read from data again for every line.
                                foreach (var item in data["data"]["deliveryDetails"])
                                {


                                    var json = (JObject)item;

                                    // A missing property becomes an empty string, and each value
                                    // passes through SqlText before it is embedded.
                                    string code = (data["data"]?["code"] != null) ? SqlText(data["data"]["code"].ToString()) : "";
                                    string lineno = (json["lineno"] != null) ? SqlText(json["lineno"].ToString()) : "";
                                    string agentId_name = (data["data"]?["agentId_name"] != null) ? SqlText(data["data"]["agentId_name"].ToString()) : "";
                                    string qty = (json["qty"] != null) ? SqlText(json["qty"].ToString()) : "";
                                    string subQty = (json["subQty"] != null) ? SqlText(json["subQty"].ToString()) : "";
                                    string productCode = (json["productCode"] != null) ? SqlText(json["productCode"].ToString()) : "";
                                    string creator = (data["data"]?["creator"] != null) ? SqlText(data["data"]["creator"].ToString()) : "";
                                    string createTime = (data["data"]?["createTime"] != null) ? SqlText(data["data"]["createTime"].ToString()) : "";
                                    string id = (data["data"]["id"] != null) ? SqlText(data["data"]["id"].ToString()) : "";
                                    string lineid = (json["id"] != null) ? SqlText(json["id"].ToString()) : "";
                                    string orderNo = (json["orderNo"] != null) ? SqlText(json["orderNo"].ToString()) : "";
                                    string orderDetailId = (json["orderDetailId"] != null) ? SqlText(json["orderDetailId"].ToString()) : "";

                                    // Builds a one-row #TempSO. Quantity is the unquoted
                                    // SqlNumber(qty), so a missing qty throws here. Amount is
                                    // subQty as text, Type is fixed at '1' and Status at '2', and
                                    // createTime fills CreateDateTime, MTIME and ArriveDate.
                                    sql = " SELECT '" + code + "' AS SDNCode,'" + lineno + "' AS Sequence,'" + orderNo + "' AS SOCode,'" + orderDetailId + "' AS SOSequence,\r\n"
                                        + "'" + agentIdcode + "' AS CusCode,'" + agentId_name + "' AS CusName,\r\n"
                                        + "'1' AS Type,'" + productCode + "' AS InvCode,'' AS WHCode," + SqlNumber(qty) + "  AS Quantity,'" + subQty + "' as Amount,\r\n"
                                        + "'" + creator + "' AS CreatePerson,'" + createTime + "' as CreateDateTime,'2' AS Status,\r\n"
                                        + "'" + id + "' AS SDNID,'" + lineid + "' AS SDNDetailID,'" + createTime + "' AS MTIME,'" + createTime + "' AS ArriveDate,\r\n"
                                        + "'' ProjectCode,'' cBatch,'' version ,'' brand,'' as cFree1,'' as cFree2,'' as cFree3,'' as cFree4,'' as cFree5,'' as cFree6,'' as cFree7,\r\n"
                                        + "    '' as cFree8,'' as cFree9,'' as cFree10,CAST('' AS NVARCHAR(500)) as Colspan,'" + WorkPoint + $@"' WorkPoint    INTO #TempSO   ";

                                    // Colspan joins the fourteen extension fields with '~'; with
                                    // all of them empty it is thirteen tildes. #TempExtension
                                    // holds the distinct combinations, and the batch returns early
                                    // if #TempSO has no rows.
                                    sql += $@" 
      update #TempSO set Colspan=isNULL(ProjectCode,'')+'~'+isNULL(cBatch,'')+'~'+isNULL(Version,'')+'~'+isNULL(Brand,'')+'~'+isNULL(cFree1,'')+'~'+isnull(cFree2,'')+'~'+isnull(cFree3,'')+'~'+isnull(cFree4,'')+'~'+isnull(cFree5,'')+'~'+isnull(cFree6,'')+'~'+isnull(cFree7,'')+'~'+isnull(cFree8,'')+'~'+isnull(cFree9,'')+'~'+isnull(cFree10,'')
                                    select distinct
                                    Colspan,ProjectCode,cFree1,cFree2,cFree3,cFree4,cFree5,cFree6,cFree7,cFree8,cFree9,cFree10,WorkPoint,cBatch,version ,brand
                                    INTO #TempExtension
                                    from  #TempSO
                                            IF NOT EXISTS(SELECT * FROM #TempSO)
                                            RETURN   ";


                                    // Maps each ICSExtension column to a SQL expression over alias
                                    // a (#TempExtension); new rows get NEWID(), GETDATE() and the
                                    // job user.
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

                                    // Adds only the combinations with no ICSExtension row of equal
                                    // Colspan and WorkPoint, so the inner joins below find one.
                                    // The text InsertSQL returns is completed by the appended
                                    // source and join.
                                    sql += ICSHelper.InsertSQL("ICSExtension", pagepara1) +
                                        $@"#TempExtension a
                            LEFT JOIN ICSExtension b ON a.ProjectCode+'~'+a.cBatch+'~'+a.Version+'~'+a.Brand+'~'+a.cFree1+'~'+a.cFree2+'~'+a.cFree3+'~'+a.cFree4+'~'+a.cFree5+'~'+a.cFree6+'~'+a.cFree7+'~'+a.cFree8+'~'+a.cFree9+'~'+a.cFree10=b.Colspan  and a.WorkPoint=b.WorkPoint
                            WHERE b.Colspan IS NULL   ";



                                    //固定字段
                                    Dictionary<string, string> fieldpara = new Dictionary<string, string>();
                                    // These columns are shared by the update and the insert.
                                    // Quantity keeps its sign as fetched.
                                    fieldpara.Add("SDNCode", "a.SDNCode");
                                    fieldpara.Add("Sequence", "a.Sequence");
                                    fieldpara.Add("SOCode", "a.SOCode");
                                    fieldpara.Add("SOSequence", "a.SOSequence");
                                    fieldpara.Add("CusCode", "a.CusCode");
                                    fieldpara.Add("CusName", "a.CusName");
                                    fieldpara.Add("Type", "a.Type");
                                    fieldpara.Add("InvCode", "a.InvCode");
                                    fieldpara.Add("WHCode", "a.WHCode");
                                    fieldpara.Add("ArriveDate", "a.ArriveDate");
                                    fieldpara.Add("Quantity", "a.Quantity");
                                    fieldpara.Add("Amount", "a.Amount");
                                    fieldpara.Add("CreatePerson", "a.CreatePerson");
                                    fieldpara.Add("CreateDateTime", "a.CreateDateTime");
                                    fieldpara.Add("Status", "a.Status");
                                    fieldpara.Add("SDNID", "a.SDNID");
                                    // ExtensionID comes from the ICSExtension row matched by
                                    // Colspan and WorkPoint, which the insert earlier in the batch
                                    // provides.
                                    fieldpara.Add("ExtensionID", "c.ID");
                                    fieldpara.Add("SDNDetailID", "a.SDNDetailID");



                                    // Updates delivery lines already stored under the same
                                    // SDNDetailID and WorkPoint. MTIME is not in the map yet, so
                                    // existing rows keep their MTIME.
                                    sql += ICSHelper.UpdateSQL("b", fieldpara) + $@" #TempSO a
                                INNER JOIN ICSSDN b ON a.SDNDetailID=b.SDNDetailID and a.WorkPoint=b.WorkPoint
                                 inner join ICSExtension c on a.Colspan=c.Colspan  and a.WorkPoint=c.WorkPoint
                                WHERE a.WorkPoint='{WorkPoint}' ";
                                    //固定字段
                                    fieldpara.Add("MTIME", "a.MTIME");
                                    // The columns added after the update apply only to inserted
                                    // rows: MTIME, a new ID, SDNQuantity starting at 0, the job
                                    // user and the work point.
                                    fieldpara.Add("ID", "NEWID()");
                                    fieldpara.Add("SDNQuantity", "0");

                                    fieldpara.Add("MUSER", "'job'");
                                    fieldpara.Add("MUSERNAME", "'job'");
                                    fieldpara.Add("WorkPoint", "'" + WorkPoint + "'");

                                    // Inserts the lines whose SDNDetailID is not stored yet for
                                    // this work point, so repeated pulls of a document update its
                                    // lines instead of duplicating them.
                                    sql += ICSHelper.InsertSQL("ICSSDN", fieldpara) + $@"  #TempSO a
                                LEFT JOIN ICSSDN b ON a.SDNDetailID=b.SDNDetailID and a.WorkPoint=b.WorkPoint
                                 inner join ICSExtension c on a.Colspan=c.Colspan  and a.WorkPoint=c.WorkPoint
                                WHERE b.SDNDetailID IS NULL and a.WorkPoint='{WorkPoint}' 
                                ";
                                    // Both temp tables are dropped at the end of the batch, since
                                    // the next line's batch creates them again with SELECT INTO.
                                    sql += @" DROP TABLE #TempSO";
                                    sql += " DROP TABLE #TempExtension    ";
                                    ICSHelper.ExecuteDate(connectstring, sql);


                                }
                                // Runs once every line of a 200 response has been written. If a
                                // line throws first, this step is skipped and the document is
                                // fetched again on a later run.
                                ICSHelper.ExecuteDate(connectstring, " update " + MITERIAConnectString + ".DBO.ICSSoDispatchList set isin=1 WHERE OrgCode='" + WorkPoint + "' and ysid='" + YSID + "' ");
                                continue;
                            }
                            else
                            {

                                // A non-200 response is flagged isin=1 so it is not requested
                                // again, and the service message is saved in MSG after quote
                                // escaping.
                                sql = " update " + MITERIAConnectString + ".DBO.ICSSoDispatchList set isin=1,MSG='" + SqlText(data["message"].ToString()) + "' WHERE OrgCode='" + WorkPoint + "' and ysid='" + YSID + @"' ";

                                ICSHelper.ExecuteDate(connectstring, sql);

                            }

                        }
                        catch (Exception ex)
                        {
                            // Logs the failure for this list row only; the loop continues with the
                            // next row.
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
        /// Holds paging fields, a begin and end time kept as strings, and a nested DYSs carrying
        /// pubts.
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
        /// Serialized by JsonConvert as one element of the merchant lookup body; its field names
        /// become the JSON keys id and belongOrgId.
        /// </summary>
        public class Cust
        {
            public string id;
            public string belongOrgId;
        }
        /// <summary>
        /// Holds two string fields, id and orgId, as public fields.
        /// </summary>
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
