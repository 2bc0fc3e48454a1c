/*
 * Copies "other inbound" documents from a remote ERP API into local tables, one work point at a
 * time. Execute reads pending rows (isin=0) from ICSOtherInList and fetches each document's detail
 * by its YSID. For every document line it builds one SQL batch that stages the line in a temp
 * table, registers its attribute combination in ICSExtension, then updates or inserts the matching
 * ICSOtherIn row. After all lines are written, or when the API answers with a non-200 code, the
 * list row is set to isin=1; an empty result deletes it instead. SqlText and SqlNumber shape every
 * value spliced into that SQL.
 */
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Security.Policy;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Reflection;
using log4net;
using Newtonsoft.Json.Linq;



namespace BrilaTro.FromERP.YS
{
    /// <summary>
    /// Quartz job; the scheduler calls Execute(IJobExecutionContext), which wraps the parameterless
    /// Execute that does the work.
    /// </summary>
    public class ICSOtherInNEW : IJob
    {
        /// <summary>
        /// Static, so every instance of this class shares one lock and runs of this job inside one
        /// process never overlap, even when a new trigger fires while an earlier run is still
        /// going.
        /// </summary>
        static object key = new object();

        static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Any exception that escapes the run is logged here and a completed task is returned, so a
        /// failed run does not reach the scheduler as a faulted task.
        /// </summary>
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {
                // The lock is held for the whole synchronous run, so a second trigger waits here
                // until the first run has ended.
                lock (key)
                {
                    log.Info("开始……………………………………………………………………");

                    Execute();

                    log.Info("结束……………………………………………………………………");
                }
            }
            catch (System.Exception exp)
            {
                log.Error(exp.ToString());
            }
            return System.Threading.Tasks.Task.CompletedTask;
        }

        #region 方法
        /// <summary>
        /// 其他入库单生成接口
        /// </summary>
        public void Execute()
        {
            // Failures of a single list row are caught by the inner handler so the remaining rows
            // still run; this outer handler catches failures in setup or in reading a work point's
            // list, which end the whole run after logging.
            try
            {
                // This value is spliced as a database qualifier in front of .DBO.ICSOtherInList,
                // so the list table is read from that database while ICSOtherIn and ICSExtension
                // resolve in the database of streConn.
                string DBW_NAME = ICSHelper.GetCESCConnectString();
                string url = "";
                string token = "";
                // The token and base URL are fetched once per run and reused for every detail and
                // warehouse request below.
                token = YSHepler.GetToken(); //获取token
                url = YSHepler.GetSELECTURL(); //获取接口地址


                Dictionary<string, string> headers = new Dictionary<string, string>();

                string streConn = ICSHelper.GetConnectString();
                string nameSpace = GetType().Namespace;

                // Each row of this table is one work point; its WorkPointCode selects the list
                // rows and is written as WorkPoint on every row created.
                DataTable dtOut = ICSHelper.GetERPDB(streConn);
                foreach (DataRow dr in dtOut.Rows)
                {
                    string Org = SqlText(dr["WorkPointCode"].ToString());

                    // isin=0 marks documents not yet handled; handled rows are set to 1 or deleted
                    // below, so each run only sees what earlier runs left pending.
                    string strSql = "SELECT * FROM " + DBW_NAME + ".DBO.ICSOtherInList WHERE OrgCode='" + Org + "' and isin=0";

                    DataTable dtList = ICSHelper.ExecuteTable(streConn, strSql);
                    if (dtList != null && dtList.Rows.Count >0)
                    {
                        foreach (DataRow dtt in dtList.Rows)
                        {
                            try
                            {

                                string DelWherein = "";
                                string ysID = dtt["YSID"].ToString();
                                string Org1 = dtt["Org"].ToString();
                                // Pauses 300 ms before each detail request, spacing out the calls
                                // this loop makes to the API.
                                Thread.Sleep(300);
                                // The reply is parsed as JSON, with the document header in data
                                // and its lines in data.othInRecords. A reply that is not JSON
                                // throws, is logged by the catch below, and leaves the row at
                                // isin=0 for the next run.
                                JObject oInv = JObject.Parse(YSHepler.PostByTokenGet(url + "/yonbip/scm/othinrecord/detail?access_token=" + token + "&id=" + ysID, headers, "")); //获取其他入库详情
                                if (oInv["code"].ToString() == "200") //请求返回成功
                                {
                                    // An _emptyResult marker means the document has no data, so
                                    // its list row is deleted rather than marked.
                                    if (oInv["data"]["_emptyResult"] != null) //无数据，删除对应数据
                                    {
                                        strSql = " DELETE "+ DBW_NAME + ".DBO.ICSOtherInList  WHERE OrgCode='" + Org + "' and ysid='" + SqlText(ysID) + "' ";
                                        ICSHelper.ExecuteDate(streConn, strSql);
                                    }
                                    else
                                    {
                                        // Each array entry is one document line and gets its own
                                        // SQL batch and its own ExecuteDate call.
                                        JArray array = (JArray)oInv["data"]["othInRecords"];
                                        foreach (var item in array)
                                        {
                                            JObject jdata = (JObject)item;
                                            string WHCode = "";

                                            // The warehouse id sits on the header, so its code
                                            // needs a second API call; when the header has no
                                            // warehouse, WHCode stays empty.
                                            if (oInv["data"]["warehouse"] != null)
                                            {
                                                JObject oWarehouse = JObject.Parse(YSHepler.PostByTokenGet(url + "/yonbip/digitalModel/warehouse/detail?access_token=" + token + "&id=" + oInv["data"]["warehouse"].ToString(), headers, ""));
                                                WHCode = SqlText(oWarehouse["data"]["code"].ToString());
                                            }

                                            // Text values pass through SqlText because they are
                                            // placed inside single quotes in the SQL below; a
                                            // missing field becomes an empty string.
                                            string VOUCHCODE = oInv["data"]?["code"] != null ? SqlText(oInv["data"]["code"].ToString()) : "";   //单据编码
                                            string VOUCHCODEDETAIL = jdata["lineno"] != null ? SqlText(jdata["lineno"].ToString()) : "";   //单据行号
                                            // Quantities pass through SqlNumber because they are
                                            // spliced unquoted; a missing or unparsable value
                                            // becomes 0, which keeps the statement valid.
                                            string quantity = jdata["qty"] != null ? SqlNumber(jdata["qty"].ToString()) : "0";     //       实发数量
                                            string installnum = jdata["subQty"] != null ? SqlNumber(jdata["subQty"].ToString()) : "0";   //  计价数量
                                            string InvCode = jdata["product_cCode"] != null ? SqlText(jdata["product_cCode"].ToString()) : ""; //物料编码

                                            string Person = oInv["data"]?["creator"] != null ? SqlText(oInv["data"]["creator"].ToString()) : "";  //  创建人
                                            string EXIST = oInv["data"]?["createTime"] != null ? SqlText(oInv["data"]["createTime"].ToString()) : "";  // 创建时间 

                                            // The batch number is the only attribute taken from
                                            // the line; it fills cBatch and so becomes part of the
                                            // Colspan key.
                                            string cBATCH = jdata["batchno"] != null ? SqlText(jdata["batchno"].ToString()) : "";

                                            string EID = oInv["data"]["id"] != null ? SqlText(oInv["data"]["id"].ToString()) : "";//单据主表ID
                                            string DID = jdata["id"] != null ? SqlText(jdata["id"].ToString()) : "";//单据子表ID
                                            string OutID = jdata["sourceid"] != null ? SqlText(jdata["sourceid"].ToString()) : "";// 应用源单主表
                                            string OutDetailID = jdata["sourceautoid"] != null ? SqlText(jdata["sourceautoid"].ToString()) : "";//应用源单子表


                                            // SELECT without FROM plus INTO creates #TempPickIN
                                            // holding exactly this one line. Quantity is stored as
                                            // an absolute value while EATTRIBUTE2 and type carry
                                            // the sign: qty 3 gives Quantity 3 and type '1', qty
                                            // -5 gives Quantity 5 and type '2', qty 0 gives 0 and
                                            // type '2'. Colspan is cast to NVARCHAR(500) so the
                                            // column can hold the joined key written next, instead
                                            // of taking the type of an empty literal.
                                            strSql = @"SELECT '" + DID + @"' AS InDetailID,'" + EID + @"' AS InID,'" + VOUCHCODE + @"' AS InCode,'" + WHCode + @"' AS cWhCode,
                                                '" + OutID + @"' as TransferID,'" + OutDetailID + @"' as TransferDetailID,'"
                                                                        + VOUCHCODEDETAIL + @"' AS Sequence,
                                                '" + InvCode + @"' AS InvCode,CASE WHEN " + quantity + @" >= 0 THEN " + quantity + @" ELSE -(" + quantity + @") END AS Quantity,
                                                " + installnum + @" as Amount,'" + Person + @"' as CreatePerson,'"
                                                                    + EXIST + @"' as CreateDateTime,
                                                '" + EXIST + @"' AS VoucherDate,'1' AS Status,0 AS iFQuantity,'入' AS TransType,'" + EXIST + @"' AS MTIME,
                                         '' ProjectCode,'"+ cBATCH + @"' cBatch,'' version ,'' brand,'' as cFree1,'' as cFree2,'' as cFree3,'' as cFree4,'' as cFree5,'' as cFree6,'' as cFree7,
                                        '' as cFree8,'' as cFree9,'' as cFree10,CAST('' AS NVARCHAR(500)) as Colspan
                                        , '" + Org + @"' WorkPoint,(case when " + quantity + @" > 0 then '1' else '2' end) EATTRIBUTE2 ,(case when " + quantity + @"> 0 then '1' else '2' end) type    INTO #TempPickIN ";

                                            // Colspan joins the fourteen attribute fields with
                                            // '~', treating NULL as empty; with batch B1 and every
                                            // other field empty it becomes '~B1' followed by
                                            // twelve more '~'. #TempExtension keeps the distinct
                                            // combinations for the ICSExtension insert.
                                            strSql = strSql + @"

                                     update #TempPickIN set Colspan=isNULL(ProjectCode,'')+'~'+isNULL(cBatch,'')+'~'+isNULL(Version,'')+'~'+isNULL(Brand,'')+'~'+isNULL(cFree1,'')+'~'+isnull(cFree2,'')+'~'+isnull(cFree3,'')+'~'+isnull(cFree4,'')+'~'+isnull(cFree5,'')+'~'+isnull(cFree6,'')+'~'+isnull(cFree7,'')+'~'+isnull(cFree8,'')+'~'+isnull(cFree9,'')+'~'+isnull(cFree10,'')
                                                                    select distinct
                                                                    Colspan,ProjectCode,cFree1,cFree2,cFree3,cFree4,cFree5,cFree6,cFree7,cFree8,cFree9,cFree10,WorkPoint,cBatch,version ,brand
                                                                    INTO #TempExtension
                                                                    from  #TempPickIN
                                                                        ";
                                            // Stops the batch when the staging table has no row,
                                            // before any extension or document row is written.
                                            strSql = strSql + @" 
                                    IF NOT EXISTS(SELECT * FROM #TempPickIN)   RETURN
                                                        ";
                                            // Maps ICSExtension columns to SQL expressions over
                                            // alias a, the #TempExtension source appended after
                                            // the helper's text. ID gets a new GUID and MTIME the
                                            // server time, whereas the document row keeps the API
                                            // creation time.
                                            Dictionary<string, string> dics = new Dictionary<string, string>();
                                            dics.Add("ID", "NEWID()");
                                            dics.Add("BatchCode", "a.cBatch");
                                            dics.Add("version", "a.version");
                                            dics.Add("brand", "a.brand");
                                            dics.Add("ProjectCode", "a.ProjectCode");
                                            dics.Add("cFree1", "a.cFree1");
                                            dics.Add("cFree2", "a.cFree2");
                                            dics.Add("cFree3", "a.cFree3");
                                            dics.Add("cFree4", "a.cFree4");
                                            dics.Add("cFree5", "a.cFree5");
                                            dics.Add("cFree6", "a.cFree6");
                                            dics.Add("cFree7", "a.cFree7");
                                            dics.Add("cFree8", "a.cFree8");
                                            dics.Add("cFree9", "a.cFree9");
                                            dics.Add("cFree10", "a.cFree10");
                                            dics.Add("Colspan", "a.Colspan");
                                            dics.Add("MTIME", "GETDATE()");
                                            dics.Add("MUSER", "'job'");
                                            dics.Add("MUSERName", "'job'");
                                            // Org has already been quote-escaped by SqlText, so it
                                            // can sit inside this literal.
                                            dics.Add("WorkPoint", "'" + Org + "'");
                                            // The LEFT JOIN rebuilds the same '~' string from a's
                                            // fields and compares it with the stored Colspan of
                                            // this WorkPoint, so a combination already present is
                                            // not inserted twice. This insert must run before the
                                            // ICSOtherIn statements, because their inner join to
                                            // ICSExtension drops any line whose combination has no
                                            // extension row.
                                            strSql = strSql + ICSHelper.InsertSQL("ICSExtension", (Dictionary<string, string>)dics) + @"#TempExtension a
                                                            LEFT JOIN ICSExtension b ON a.ProjectCode+'~'+a.cBatch+'~'+a.Version+'~'+a.Brand+'~'+a.cFree1+'~'+a.cFree2+'~'+a.cFree3+'~'+a.cFree4+'~'+a.cFree5+'~'+a.cFree6+'~'+a.cFree7+'~'+a.cFree8+'~'+a.cFree9+'~'+a.cFree10=b.Colspan and a.WorkPoint=b.WorkPoint
                                                            WHERE b.Colspan IS NULL  ";

                                            // One map serves first the update and then the insert
                                            // of ICSOtherIn; ExtensionID comes from alias c, the
                                            // ICSExtension row matched on Colspan and WorkPoint.
                                            Dictionary<string, string> dic = new Dictionary<string, string>();
                                            dic.Add("EATTRIBUTE2", "a.EATTRIBUTE2");
                                            dic.Add("InCode", "a.InCode");
                                            dic.Add("WHCode", "a.cWhCode");
                                            dic.Add("Sequence", "a.Sequence");
                                            dic.Add("InvCode", "a.InvCode");
                                            dic.Add("Quantity", "a.Quantity");
                                            dic.Add("Amount", "a.Amount");
                                            dic.Add("Status", "a.Status");
                                            dic.Add("type", "a.type");
                                            dic.Add("CreatePerson", "a.CreatePerson");
                                            dic.Add("CreateDateTime", "a.CreateDateTime");
                                            dic.Add("InID", "a.InID");
                                            dic.Add("InDetailID", "a.InDetailID");
                                            dic.Add("TransferID", "a.TransferID");
                                            dic.Add("TransferDetailID", "a.TransferDetailID");
                                            dic.Add("ExtensionID", "c.ID");
                                            dic.Add("MUSER", "'job'");
                                            dic.Add("MUSERName", "'job'");
                                            dic.Add("WorkPoint", "'" + Org + "'");
                                            dic.Add("MTIME", "a.MTIME");
                                            // Updates the ICSOtherIn row that already holds this
                                            // line, paired on InDetailID and WorkPoint, with the
                                            // same TransType appended on both sides of the first
                                            // condition. A document read again therefore refreshes
                                            // its rows instead of adding copies.
                                            strSql = strSql + ICSHelper.UpdateSQL("b", (Dictionary<string, string>)dic) +
                                                @" #TempPickIN a
                                                                INNER JOIN ICSOtherIn b ON a.InDetailID+a.TransType=b.InDetailID+a.TransType and a.WorkPoint=b.WorkPoint
                                                                inner join ICSExtension c on a.Colspan=c.Colspan  and a.WorkPoint=c.WorkPoint
                                                                WHERE a.WorkPoint='" + Org + "' ";
                                            // ID and InQuantity are added only after the update
                                            // text is built, so an update keeps the row's existing
                                            // ID and InQuantity while a new row gets a fresh GUID
                                            // and InQuantity 0. Dictionary.Add throws if either
                                            // key is already present.
                                            dic.Add("ID", "NEWID()");
                                            dic.Add("InQuantity", "0");
                                            // Inserts the line only when no ICSOtherIn row
                                            // matched, seen as b.ID being NULL after the LEFT
                                            // JOIN.
                                            strSql = strSql + ICSHelper.InsertSQL("ICSOtherIn", (Dictionary<string, string>)dic) +
                                            @"  #TempPickIN a
                                                                LEFT JOIN ICSOtherIn b ON a.InDetailID+a.TransType=b.InDetailID+a.TransType and a.WorkPoint=b.WorkPoint
                                                                inner join ICSExtension c on a.Colspan=c.Colspan  and a.WorkPoint=c.WorkPoint
                                                                WHERE b.ID IS NULL and a.WorkPoint='" + Org + @"' 
                                                                ";

                                            // Both temp tables are dropped at the end of the batch
                                            // so the next line's batch can create them again under
                                            // the same names.
                                            strSql = strSql + @" DROP TABLE #TempPickIN ";
                                            strSql = strSql + @" DROP TABLE #TempExtension  ";
                                            DelWherein = string.Format(DelWherein, Org);
                                            strSql = strSql + DelWherein;


                                            // One call runs the whole batch for this line; an
                                            // exception here skips the remaining lines and the
                                            // isin=1 update, so the row stays pending and lines
                                            // already written are updated on the next run.
                                            ICSHelper.ExecuteDate(streConn, strSql);

                                        }
                                        // Marks the list row done once, after every line was written.
                                        ICSHelper.ExecuteDate(streConn, " update "+ DBW_NAME + ".DBO.ICSOtherInList set isin=1 WHERE OrgCode='" + Org + "' and ysid='" + SqlText(ysID) + "' ");
                                    }
                                }
                                else
                                {
                                    // A non-200 answer is stored in MSG and the row is set to
                                    // isin=1, so later runs do not request this document again.
                                    strSql = " update " + DBW_NAME + ".DBO.ICSOtherInList set isin=1,MSG='"+ SqlText(oInv["message"].ToString()) + "' WHERE OrgCode='" + Org + "' and ysid='"+ SqlText(ysID) + "' ";
                                    ICSHelper.ExecuteDate(streConn, strSql);
                                }
                            }
                            catch (Exception Exp)
                            {
                                // Logs the failure and continues with the next list row.
                                log.Error(Exp.ToString());
                            }
                        }
                    }




                }
            }
            catch (Exception Exp)

            {
                log.Error(Exp.ToString());
            }
        }
        #endregion

        /// <summary>
        /// Doubles each single quote so the value can sit inside a SQL string literal: A'B becomes
        /// A''B, and null becomes an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Parses with NumberStyles.Float and the invariant culture and writes the number back in
        /// invariant form, so the result is a plain number or "0". For example "1.50" stays "1.50",
        /// "1e3" becomes "1000", and "1,000" or "abc" becomes "0" because Float allows no group
        /// separators.
        /// </summary>
        private static string SqlNumber(string value)
        {
            decimal number;
            return decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number.ToString(CultureInfo.InvariantCulture) : "0";
        }


        /// <summary>
        /// Request shape with a page index and size, a begin and end time, and a nested DYSs in
        /// simple.
        /// </summary>
        public class DYS
        {
            public int pageIndex;
            public int pageSize;
            public string beginTime;
            public string endTime;
            public DYSs simple;

        }


        /// <summary>
        /// Holds a single pubts string, used as DYS.simple.
        /// </summary>
        public class DYSs
        {
            public string pubts;
        }


        /// <summary>
        /// Holds an id together with an orgId.
        /// </summary>
        public class DetilBody
        {
            public string id;

            public string orgId;
        }

        /// <summary>
        /// Holds an ID together with a WorkPointID.
        /// </summary>
        public class InvList
        {
            public string ID;
            public string WorkPointID;

        }

    }
}
