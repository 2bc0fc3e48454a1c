/*
 * Turns sales returns listed as unprocessed (isin=0) in ICSSoDispatchTList into ICSSDN delivery
 * lines, on a Quartz schedule. The token is fetched once per run. For each work point, each
 * pending return's detail is read from the cloud ERP after a two-second pause, and its agentId is
 * resolved to a customer code. Each detail line then becomes a SQL batch that stages the line in
 * #TempSO, adds any new attribute combination to ICSExtension, and updates or inserts the ICSSDN
 * row keyed by SDNDetailID and work point. When every line has been written the return is flagged
 * isin=1; a failure is logged and leaves it pending for the next run.
 */
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrilaTro.FromERP.YS
{
    public class ICSSoDispatchTNEW : IJob
    {
        /// <summary>
        /// Static lock shared by every instance, so overlapping firings in one process run one
        /// after another.
        /// </summary>
        private static readonly object key = new object();
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Runs the sync under the lock and logs any exception. It returns a completed task in
        /// every case, so Quartz sees no failure.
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
        /// <summary>
        /// One entry in the merchant lookup body: id is the return's agentId and belongOrgId is the
        /// stored Org of the list row.
        /// </summary>
        public class Cust
        {
            public string id;
            public string belongOrgId;
        }

        public class InvList
        {
            public string ID;
            public string WorkPointID;
        }
        public class DetilBody
        {
            public string id;
            public string orgId;
        }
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
        /// Returns "" for null and doubles each single quote so the value stays inside a '...' SQL
        /// literal; it's becomes it''s.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }
        /// <summary>
        /// Parses with the invariant culture, accepting a sign, a decimal point and an exponent but
        /// no thousands separator. It returns the invariant text of the number, or "0" when parsing
        /// fails or the value is null. For example, "-12.50" stays "-12.50", "1e3" becomes "1000"
        /// and "abc" becomes "0".
        /// </summary>
        private static string SqlNumber(string value)
        {
            decimal number;
            return decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number.ToString(CultureInfo.InvariantCulture) : "0";
        }
        /// <summary>
        /// A failure before the work point loop, such as getting the token or the work point list,
        /// ends the whole run in the outer catch.
        /// </summary>
        public void Execute()
        {
            try
            {
                string CESC = ICSHelper.GetCESCConnectString();
                string url = "";
                string access_token = "";
                access_token = YSHepler.GetToken();
                url = YSHepler.GetSELECTURL();
                // An empty parameter set is passed to every detail request; the id travels in the
                // query string.
                Dictionary<string, string> para = new Dictionary<string, string>();
                string conn = ICSHelper.GetConnectString();
                DataTable erpdb = ICSHelper.GetERPDB(conn);
                foreach (DataRow row1 in erpdb.Rows)
                {
                    string WorkPointCode = row1["WorkPointCode"].ToString();
                    // Only rows of this work point that are still at isin=0 are read, so returns
                    // already flagged are never fetched again.
                    string Msql = "SELECT * FROM " + CESC + ".DBO.ICSSoDispatchTList WHERE OrgCode='" + SqlEscape(WorkPointCode) + "' and isin=0";
                    DataTable ICSSoDispatchT = ICSHelper.ExecuteTable(conn, Msql);
                    if (ICSSoDispatchT != null && ICSSoDispatchT.Rows.Count > 0)
                    {
                        foreach (DataRow MRow in ICSSoDispatchT.Rows)
                        {
                            try
                            {
                                string id = MRow["YSID"].ToString();
                                // The row's Org column, not its OrgCode, is what gets sent as
                                // belongOrgId in the customer lookup.
                                string OrgCode = MRow["Org"].ToString();
                                // Every return waits two seconds before its detail call while the
                                // lock is held, so 30 pending returns take at least 60 seconds.
                                Thread.Sleep(2000);
                                JObject jsonordetail = JObject.Parse(YSHepler.PostByTokenGet(url + "/yonbip/sd/vouchersalereturn/detail?access_token=" + access_token + "&id=" + id, para, ""));
                                if (jsonordetail["code"].ToString() == "200")
                                {

                                    List<Cust> Clst = new List<Cust>();
                                    Cust Cs = new Cust();
                                    Cs.id = jsonordetail["data"]["agentId"].ToString();
                                    Cs.belongOrgId = OrgCode;
                                    Clst.Add(Cs);

                                    var sendDataCust = JsonConvert.SerializeObject(Clst);
                                    // Looks up the customer code from the return's agentId inside the
                                    // stored Org. Any failure skips this return, leaving it at isin=0.
                                    string custCode = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/digitalModel/merchant/newBatchDetail?access_token=" + access_token, sendDataCust))["data"][0]["code"].ToString();
                                    // Each detail line becomes its own SQL batch; the return is marked
                                    // isin=1 once all of them ran.
                                    foreach (var item in jsonordetail["data"]["saleReturnDetails"])
                                    {
                                        // Each value falls back to "" or "0" when its JSON
                                        // property is missing. Header fields come from data and
                                        // line fields from the detail item.
                                        JObject orderZD = (JObject)item;
                                        string SDNCode = jsonordetail["data"]?["code"] != null ? jsonordetail["data"]["code"].ToString() : "";
                                        string Sequence = orderZD?["lineno"] != null ? orderZD["lineno"].ToString() : "";
                                        string CusName = jsonordetail["data"]?["agentId_name"] != null ? jsonordetail["data"]["agentId_name"].ToString() : "";
                                        // Quantity and Amount are wrapped in ABS in the SQL, so a
                                        // qty of -5 is stored as 5.
                                        string Quantity = orderZD?["qty"] != null ? orderZD["qty"].ToString() : "0";
                                        string Amount = orderZD?["subQty"] != null ? orderZD["subQty"].ToString() : "0";
                                        string InvCode = orderZD?["productCode"] != null ? orderZD["productCode"].ToString() : "";
                                        string Creator = jsonordetail["data"]?["creator"] != null ? jsonordetail["data"]["creator"].ToString() : "";
                                        string createTime = jsonordetail["data"]?["createTime"] != null ? jsonordetail["data"]["createTime"].ToString() : "";
                                        string SDNID = jsonordetail["data"]?["id"] != null ? jsonordetail["data"]["id"].ToString() : "";
                                        string SDNDetailID = orderZD?["id"] != null ? orderZD["id"].ToString() : "";
                                        string outStockQty = orderZD?["outStockQty"] != null ? orderZD["outStockQty"].ToString() : "0";
                                        string notStockQty = orderZD?["notStockQty"] != null ? orderZD["notStockQty"].ToString() : "0";
                                        string batchno = orderZD?["batchNo"] != null ? orderZD["batchNo"].ToString() : "";
                                        string oSOCode = orderZD?["orderNo"] != null ? orderZD["orderNo"].ToString() : "";
                                        string oSOSequence = orderZD?["orderDetailId"] != null ? orderZD["orderDetailId"].ToString() : "";
                                        // Builds a one-row #TempSO with Type and Status fixed at
                                        // '2', an empty WHCode, and createTime reused as MTIME and
                                        // ArriveDate. Of the attribute columns, only cBatch
                                        // carries a value.
                                        Msql = " SELECT '" + SqlEscape(SDNCode) + "' AS SDNCode,'" + SqlEscape(Sequence) + "' AS Sequence,'" + SqlEscape(oSOCode) + "' AS SOCode,'" + SqlEscape(oSOSequence) + "' AS SOSequence,\r\n" +
                                            "'" + SqlEscape(custCode) + "' AS CusCode,'" + SqlEscape(CusName) + "' AS CusName,'" + SqlEscape(outStockQty) + "' AS outStockQty,'" + SqlEscape(notStockQty) + "' AS notStockQty,\r\n" +
                                            "'2' AS Type,'" + SqlEscape(InvCode) + "' AS InvCode,'' AS WHCode,ABS(" + SqlNumber(Quantity) + ")  AS Quantity,ABS(" + SqlNumber(Amount) + ") as Amount,\r\n" +
                                            "'" + SqlEscape(Creator) + "' AS CreatePerson,'" + SqlEscape(createTime) + "' as CreateDateTime,'2' AS Status,\r\n" +
                                            "'" + SqlEscape(SDNID) + "' AS SDNID,'" + SqlEscape(SDNDetailID) + "' AS SDNDetailID,'" + SqlEscape(createTime) + "' AS MTIME,'" + SqlEscape(createTime) + "' AS ArriveDate,\r\n" +
                                   "'' ProjectCode,'" + SqlEscape(batchno) + "' cBatch,'' version ,'' brand,'' as cFree1,'' as cFree2,'' as cFree3,'' as cFree4,'' as cFree5,'' as cFree6,'' as cFree7,\r\n" +
                                        "'' as cFree8,'' as cFree9,'' as cFree10,CAST('' AS NVARCHAR(500)) as Colspan,'" + SqlEscape(WorkPointCode) + "' WorkPoint    INTO #TempSO   ";
                                        // Colspan joins the 14 attribute values with '~'. With
                                        // only batch B1 set it becomes "~B1" followed by twelve
                                        // tildes, and that text is the key matched against
                                        // ICSExtension.
                                        Msql += " \r\n  update #TempSO set Colspan=isNULL(ProjectCode,'')+'~'+isNULL(cBatch,'')+'~'+isNULL(Version,'')+'~'+isNULL(Brand,'')+'~'+isNULL(cFree1,'')+'~'+isnull(cFree2,'')+'~'+isnull(cFree3,'')+'~'+isnull(cFree4,'')+'~'+isnull(cFree5,'')+'~'+isnull(cFree6,'')+'~'+isnull(cFree7,'')+'~'+isnull(cFree8,'')+'~'+isnull(cFree9,'')+'~'+isnull(cFree10,'')\r\n" +
                                        "select distinct\r\n" +
                                        "Colspan,ProjectCode,cFree1,cFree2,cFree3,cFree4,cFree5,cFree6,cFree7,cFree8,cFree9,cFree10,WorkPoint,cBatch,version ,brand\r\n" +
                                        "INTO #TempExtension\r\n" +
                                        "from  #TempSO\r\n" +
                                        "        IF NOT EXISTS(SELECT * FROM #TempSO)\r\n" +
                                        "        RETURN   ";
                                        // Maps each ICSExtension column to the expression that
                                        // fills it. The text appended after InsertSQL's output
                                        // reads from #TempExtension and keeps only combinations
                                        // that have no ICSExtension row with the same Colspan and
                                        // work point.
                                        Dictionary<string, string> para1 = new Dictionary<string, string>();
                                        para1.Add("ID", "NEWID()");
                                        para1.Add("BatchCode", "a.cBatch");
                                        para1.Add("version", "a.version");
                                        para1.Add("brand", "a.brand");
                                        para1.Add("ProjectCode", "a.ProjectCode");
                                        para1.Add("cFree1", "a.cFree1");
                                        para1.Add("cFree2", "a.cFree2");
                                        para1.Add("cFree3", "a.cFree3");
                                        para1.Add("cFree4", "a.cFree4");
                                        para1.Add("cFree5", "a.cFree5");
                                        para1.Add("cFree6", "a.cFree6");
                                        para1.Add("cFree7", "a.cFree7");
                                        para1.Add("cFree8", "a.cFree8");
                                        para1.Add("cFree9", "a.cFree9");
                                        para1.Add("cFree10", "a.cFree10");
                                        para1.Add("Colspan", "a.Colspan");
                                        para1.Add("MTIME", "GETDATE()");
                                        para1.Add("MUSER", "'job'");
                                        para1.Add("MUSERName", "'job'");
                                        para1.Add("WorkPoint", "'" + SqlEscape(WorkPointCode) + "'");

                                        Msql += ICSHelper.InsertSQL("ICSExtension", para1) +
                            "#TempExtension a\r\n" +
                            "LEFT JOIN ICSExtension b ON a.ProjectCode+'~'+a.cBatch+'~'+a.Version+'~'+a.Brand+'~'+a.cFree1+'~'+a.cFree2+'~'+a.cFree3+'~'+a.cFree4+'~'+a.cFree5+'~'+a.cFree6+'~'+a.cFree7+'~'+a.cFree8+'~'+a.cFree9+'~'+a.cFree10=b.Colspan  and a.WorkPoint=b.WorkPoint\r\n" +
                            "WHERE b.Colspan IS NULL   ";
                                        // Used first for the update of existing ICSSDN rows.
                                        // ExtensionID comes from c.ID, so the ICSExtension insert
                                        // must come earlier in the same batch.
                                        Dictionary<string, string> para2 = new Dictionary<string, string>();
                                        para2.Add("SDNCode", "a.SDNCode");
                                        para2.Add("Sequence", "a.Sequence");
                                        para2.Add("SOCode", "a.SOCode");
                                        para2.Add("SOSequence", "a.SOSequence");
                                        para2.Add("CusCode", "a.CusCode");
                                        para2.Add("CusName", "a.CusName");
                                        para2.Add("Type", "a.Type");
                                        para2.Add("InvCode", "a.InvCode");
                                        para2.Add("WHCode", "a.WHCode");
                                        para2.Add("ArriveDate", "a.ArriveDate");
                                        para2.Add("Quantity", "a.Quantity");
                                        para2.Add("Amount", "a.Amount");
                                        para2.Add("CreatePerson", "a.CreatePerson");
                                        para2.Add("CreateDateTime", "a.CreateDateTime");
                                        para2.Add("Status", "a.Status");
                                        para2.Add("SDNID", "a.SDNID");
                                        para2.Add("ExtensionID", "c.ID");
                                        para2.Add("SDNDetailID", "a.SDNDetailID");
                                        // The line's outStockQty and notStockQty are kept in
                                        // EATTRIBUTE9 and EATTRIBUTE10.
                                        para2.Add("EATTRIBUTE9", "a.outStockQty");
                                        para2.Add("EATTRIBUTE10", "a.notStockQty");
                                        Msql += ICSHelper.UpdateSQL("b", para2) + " #TempSO a\r\n" +
                                 "INNER JOIN ICSSDN b ON a.SDNDetailID=b.SDNDetailID and a.WorkPoint=b.WorkPoint\r\n" +
                                 "inner join ICSExtension c on a.Colspan=c.Colspan  and a.WorkPoint=c.WorkPoint\r\n" +
                                "WHERE a.WorkPoint='" + SqlEscape(WorkPointCode) + "' ";
                                        // These keys are added only after UpdateSQL has run, so
                                        // updates leave MTIME, ID, SDNQuantity and the MUSER
                                        // columns unchanged; only inserts set them, with
                                        // SDNQuantity starting at 0.
                                        para2.Add("MTIME", "a.MTIME");
                                        para2.Add("ID", "NEWID()");
                                        para2.Add("SDNQuantity", "0");
                                        para2.Add("MUSER", "'job'");
                                        para2.Add("MUSERNAME", "'job'");
                                        para2.Add("WorkPoint", "'" + SqlEscape(WorkPointCode) + "'");
                                        // Inserts only lines with no ICSSDN row for the same
                                        // SDNDetailID and work point. The inner join on
                                        // ICSExtension supplies ExtensionID from the row created
                                        // above.
                                        Msql += ICSHelper.InsertSQL("ICSSDN", para2) + "  #TempSO a\r\n" +
                    "LEFT JOIN ICSSDN b ON a.SDNDetailID=b.SDNDetailID and a.WorkPoint=b.WorkPoint\r\n" +
                     "inner join ICSExtension c on a.Colspan=c.Colspan  and a.WorkPoint=c.WorkPoint\r\n" +
                    "WHERE b.SDNDetailID IS NULL and a.WorkPoint='" + SqlEscape(WorkPointCode) + "' \r\n" +
                    " ";
                                        Msql += " DROP TABLE #TempSO";
                                        Msql += " DROP TABLE #TempExtension";
                                        ICSHelper.ExecuteDate(conn, Msql);
                                    }
                                    // If any line throws, this update is skipped and the return
                                    // stays at isin=0. On the next run, lines already written
                                    // match on SDNDetailID and are updated rather than inserted
                                    // again.
                                    ICSHelper.ExecuteDate(conn, " update " + CESC + ".DBO.ICSSoDispatchTList set isin=1 WHERE OrgCode='" + SqlEscape(WorkPointCode) + "' and ysid='" + SqlEscape(id) + "' ");
                                }
                                else
                                {
                                    // When the detail call fails, the return is still flagged 1 with
                                    // the ERP message, so it is not retried.
                                    Msql = " update " + CESC + ".DBO.ICSSoDispatchTList set isin=1,MSG='" + SqlEscape(jsonordetail["message"].ToString()) + "' WHERE OrgCode='" + SqlEscape(WorkPointCode) + "' and ysid='" + SqlEscape(id) + "' ";
                                    ICSHelper.ExecuteDate(conn, Msql);
                                }
                            }
                            catch (Exception ex)
                            {
                                // The failure is logged and the loop moves on to the next pending
                                // return.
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
    }
}
