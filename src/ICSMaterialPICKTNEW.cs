/*
 * Runs as a Quartz job that copies pending material picking requisitions from the ERP's REST API
 * into local tables. For each plant returned by ICSHelper.GetERPDB, it reads the
 * ICSMaterialPICKTList rows whose isin flag is 0 and fetches each requisition's detail by its
 * YSID. From the reply it builds one T-SQL batch. The batch puts the header into #TempMO and the
 * lines into #TempBOM. It then upserts ICSMOApplyNeg, adds any missing ICSExtension attribute
 * sets, upserts ICSMOApplyNegDetail, and finally sets isin to 1. Requisitions the ERP no longer
 * has are deleted from the pending list, and error replies are marked done with their message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Web;
using System.Web.UI;

using log4net;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Quartz;


namespace BrilaTro.FromERP.YS
{
    /// <summary>
    /// 领料申请单
    /// </summary>
    public class ICSMaterialPICKTNEW : IJob
    {
        /// <summary>
        /// Static lock object shared by every instance, so runs that overlap inside one process
        /// take turns instead of working on the same pending rows at once.
        /// </summary>
        private static readonly object key = new object();
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Quartz entry point. Any exception is logged here and a completed task is returned, so
        /// the scheduler always sees the run as finished.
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
        /// Does one full synchronisation pass over all plants and their pending requisitions. The
        /// outer catch ends the whole pass on a setup or plant-query error, while the inner catch
        /// only skips one requisition.
        /// </summary>
        public void Execute()
        {
            try
            {

                string ICSMag = ICSHelper.GetCESCConnectString();


                string YUrl = string.Empty;

                string agenttoken = string.Empty;


                // The token and base URL are fetched once per pass and reused for every plant and
                // every detail or warehouse call.
                agenttoken = BrilaTro.FromERP.YS. YSHepler.GetToken();

                YUrl = BrilaTro.FromERP.YS. YSHepler.GetSELECTURL();


                // Empty parameter dictionary passed to every GET call. All request data travels in
                // the query string.
                Dictionary<string, string> Parame = new Dictionary<string, string>();
                string connstring = ICSHelper.GetConnectString();
                var doMain = this.GetType().Namespace;

                // Each row of the ERP database table stands for one plant. Its WorkPointCode
                // becomes the OrgCode filter and the WorkPoint value written to every local row.
                foreach (DataRow ERP in ICSHelper.GetERPDB(connstring).Rows)
                {
                    var nyOrg = SqlText(ERP["WorkPointCode"].ToString());

                    // isin=0 selects only the entries that have not been handled yet. Handled
                    // entries are later set to 1 or deleted.
                    string SQL = "SELECT * FROM " + ICSMag + ".DBO.ICSMaterialPICKTList WHERE OrgCode='" + nyOrg + "' and isin=0";

                    DataTable dt = ICSHelper.ExecuteTable(connstring, SQL);

                    if (dt != null && dt.Rows.Count > 0)
                    {
                        foreach (DataRow drr in dt.Rows)
                        {
                            try
                            {

                                string YSID = drr["YSID"].ToString();

                                string Org = drr["Org"].ToString();

                                // Waits 300 ms before each requisition's detail request, so a list
                                // of 100 pending rows adds about 30 seconds to the pass.
                                System.Threading.Thread.Sleep(300);
                                JObject reOps = JObject.Parse(BrilaTro.FromERP.YS. YSHepler.PostByTokenGet(YUrl + "/yonbip/scm/pickingrequisition/detail?access_token=" + agenttoken + "&id=" + YSID, Parame, ""));

                                // The reply code is compared as text, so only the exact string
                                // "200" counts as success.
                                if (reOps["code"].ToString() == "200")
                                {

                                    if (reOps["data"]["_emptyResult"] != null)
                                    {
                                        // The requisition no longer exists in the ERP, so its
                                        // pending entry is removed rather than marked as done.
                                        SQL = " DELETE " + ICSMag + ".DBO.ICSMaterialPICKTList  WHERE OrgCode='" + nyOrg + "' and ysid='" + SqlText(YSID) + "' ";


                                        ICSHelper.ExecuteDate(connstring, SQL);


                                        continue;

                                    }
                                    else
                                    {

                                        // SQL is reset per requisition because it still holds the
                                        // pending-list query or the previous requisition's batch.
                                        SQL = "";

                                        // Each pass overwrites SQL, so only the last detail line's
                                        // warehouse code ends up on the header.
                                        foreach (JObject itemM
                                            in reOps["data"]["requisitionDetail"])
                                        {

                                            string WHCode = "";
                                            if (itemM["warehouseId"] != null) {
                                                // One extra ERP call per detail line that has a
                                                // warehouse. A failed lookup throws here and skips
                                                // this requisition, which stays pending.
                                                WHCode = JObject.Parse(BrilaTro.FromERP.YS.YSHepler.PostByTokenGet(YUrl + "/yonbip/digitalModel/warehouse/detail?access_token=" + agenttoken + "&id=" + itemM["warehouseId"].ToString(), Parame, ""))["data"]["code"].ToString();
                                            }


                                            // Header values are passed through SqlText so that an
                                            // apostrophe in a code or name cannot end the SQL
                                            // literal early.
                                            var ApplyNegCode = SqlText(reOps["data"]?["code"] != null ? reOps["data"]["code"].ToString() : "");

                                            var Creator = SqlText(reOps["data"]?["creator"] != null ? reOps["data"]["creator"].ToString() : "");

                                            var Createtime = SqlText(reOps["data"]?["createTime"] != null ? reOps["data"]["createTime"].ToString() : "");

                                            var ApplyNegID = SqlText(reOps["data"]["id"] != null ? reOps["data"]["id"].ToString() : "");




                                            // SELECT without FROM yields exactly one row, and INTO
                                            // creates #TempMO from it. Type and Status are fixed
                                            // at '2', and the CAST gives Colspan an NVARCHAR(500)
                                            // column.
                                            SQL = @"SELECT  '" + ApplyNegID + @"' AS ApplyNegID ,'" + ApplyNegCode + @"' AS ApplyNegCode,'2' Type,
                                            '" + SqlText(WHCode) + @"' AS WHCode ,'2'  AS Status ,'" + Creator + @"' AS MUSER,'" + Creator + @"' AS MUSERName,
                                            '" + Creator + @"' as CreatePerson,'" + Createtime + @"' as CreateDateTime,
                                            '" + Createtime + "' AS MTIME ,CAST('' AS NVARCHAR(500)) as Colspan,'" + nyOrg + @"' WorkPoint    INTO #TempMO   ";

                                        }

                                        // index tells the first detail line apart from the rest.
                                        // Only the first one carries the INTO clause that creates
                                        // #TempBOM.
                                        int index = 0;
                                        string InsertSQL = "";


                                        foreach (JObject item

                                            in reOps["data"]["requisitionDetail"])
                                        {
                                            index++;

                                            var ApplyNegCode = SqlText(reOps["data"]?["code"] != null ? reOps["data"]["code"].ToString() : "");

                                            var Sequence = SqlText(item["lineno"] != null ? item["lineno"].ToString() : "");

                                            var Modifier = reOps["data"]?["modifier"] != null ? reOps["data"]["modifier"].ToString() : "";

                                            // SqlNumber turns the quantity into a bare
                                            // invariant-culture number, so it can be put into the
                                            // SQL unquoted inside ABS(). Anything unparsable
                                            // becomes 0.
                                            var Quantity = SqlNumber(item["quantity"] != null ? item["quantity"].ToString() : "0");

                                            var Amount = SqlNumber(item["auxiliaryQuantity"] != null ? item["auxiliaryQuantity"].ToString() : "0");


                                            // Unlike Quantity and Amount, the stock quantity is
                                            // escaped as text and later written as a quoted
                                            // string.
                                            var IssueNegQuantity = SqlText(item["stockQuantity"] != null ? item["stockQuantity"].ToString() : "0");

                                            var InvCode = SqlText(item["materialCode"] != null ? item["materialCode"].ToString() : "");


                                            var Creator = reOps["data"]?["creator"] != null ? reOps["data"]["creator"].ToString() : "";

                                            var Createtime = SqlText(reOps["data"]?["createTime"] != null ? reOps["data"]["createTime"].ToString() : "");

                                            var ApplyNegID = SqlText(reOps["data"]["id"] != null ? reOps["data"]["id"].ToString() : "");

                                            var ApplyNegDetailID = SqlText(item["id"] != null ? item["id"].ToString() : "");

                                            string upcode = "";
                                            if (item["upcode"] != null) {
                                                upcode = item["upcode"].ToString();
                                            }

                                            string sourceOrderProductRowno = "";

                                            if (item["sourceOrderProductRowno"] != null)
                                            {
                                                sourceOrderProductRowno = item["sourceOrderProductRowno"].ToString();
                                            }

                                            var SourceDetailID = SqlText(item["sourceGrandchildrenId"] != null ? item["sourceGrandchildrenId"].ToString() : "");
                                            string ProjectCode = "";




                                            var cBatch = SqlText(item["batchno"] != null ? item["batchno"].ToString() : "");
                                            string version = "";

                                            string brand = "";
                                            string cFree1 = "";
                                            string cFree2 = "";
                                            string cFree3 = "";
                                            string cFree4 = "";
                                            string cFree5 = "";
                                            string cFree6 = "";
                                            string cFree7 = "";
                                            string cFree8 = "";
                                            string cFree9 = "";
                                            string cFree10 = "";

                                            // One SELECT row per detail line. Quantity and Amount
                                            // are stored as absolute values, so a line quantity of
                                            // -5 becomes 5. The extension attributes besides the
                                            // batch number are always empty strings here.
                                            string RowSQL = @"   SELECT '" + ApplyNegID + @"' AS ApplyNegID,'" + ApplyNegCode + @"' AS ApplyNegCode ,
                                            '" + ApplyNegDetailID + @"' AS ApplyNegDetailID,'" + InvCode + @"' AS InvCode,'" + SourceDetailID + @"' SourceDetailID,
                                            '" + Sequence + @"' AS Sequence,ABS(" + Quantity + @") AS Quantity,ABS(" + Amount + @") AS Amount,'" + IssueNegQuantity + @"' as IssueNegQuantity,
                                            '" + Createtime + @"' as MTIME,'" + ProjectCode + @"' ProjectCode,
                                            '" + cBatch + @"' cBatch,'" + version + @"' version ,'" + brand + @"' brand,'" + cFree1 + @"' as cFree1,'" + cFree2 + @"' as cFree2,'" + cFree3 + @"' as cFree3,'" + cFree4 + @"' as cFree4,'" + cFree5 + @"' as cFree5,'" + cFree6 + @"' as cFree6,
                                            '" + cFree7 + @"' as cFree7,'" + cFree8 + @"' as cFree8,'" + cFree9 + @"' as cFree9,'" + cFree10 + @"' as cFree10,CAST('' AS NVARCHAR(500)) as Colspan
                                            ,'" + nyOrg + @"' WorkPoint   ";

                                            // For three lines the result is "SELECT … INTO
                                            // #TempBOM union all SELECT … union all SELECT …",
                                            // which T-SQL treats as a single statement that
                                            // creates the table.
                                            if (index == 1)
                                            {
                                                InsertSQL = RowSQL + @"      INTO #TempBOM         ";
                                            }
                                            else
                                            {
                                                // Concatenated as is, so a brace in a value is kept.
                                                InsertSQL = InsertSQL + @" union all " + RowSQL + " ";
                                            }

                                        }
                                        // RETURN ends the whole batch, so if #TempMO were empty,
                                        // nothing after it would run, including the final isin
                                        // update.
                                        SQL = SQL + @"

                                            IF NOT EXISTS(SELECT * FROM #TempMO)
                                            RETURN   ";
                                        // Maps each target column to its SQL source expression.
                                        // The same map feeds both the update and the insert, so
                                        // the header is written the same way in both paths.
                                        Dictionary<string, string> IE_LineType = new Dictionary<string, string>();

                                        IE_LineType.Add("ApplyNegCode", "a.ApplyNegCode");
                                        IE_LineType.Add("WHCode", "a.WHCode");
                                        IE_LineType.Add("Status", "a.Status");
                                        IE_LineType.Add("Type", "a.Type");
                                        IE_LineType.Add("CreatePerson", "a.CreatePerson");
                                        IE_LineType.Add("CreateDateTime", "a.CreateDateTime");

                                        // The ERP creator is kept in #TempMO, but the modify-user
                                        // columns of the stored header are always written as
                                        // 'job'.
                                        IE_LineType.Add("MUSER", "'job'");
                                        IE_LineType.Add("MUSERName", "'job'");


                                        IE_LineType.Add("WorkPoint", "'" + nyOrg + "'");
                                        IE_LineType.Add("MTIME", "a."+"MTIME");
                                        // Updates headers that already exist with the same ERP id
                                        // and WorkPoint. The helper's text is followed directly by
                                        // the source table and join.
                                        SQL = SQL + BrilaTro.FromERP.YS.ICSHelper.UpdateSQL("b", IE_LineType) + @" #TempMO a
                                INNER JOIN ICSMOApplyNeg b ON a.ApplyNegID=b.ID  and a.WorkPoint=b.WorkPoint
                                WHERE a.WorkPoint='" + nyOrg + "' ";

                                        // ID is added only after the update has been built, so the
                                        // update never rewrites the key and only the insert sets
                                        // it.
                                        IE_LineType.Add("ID", "a.ApplyNegID");


                                        // Inserts only headers that have no match (b.ID IS NULL).
                                        // Together with the update above, this makes rerunning the
                                        // same requisition safe.
                                        SQL = SQL + ICSHelper.InsertSQL("ICSMOApplyNeg", IE_LineType) + @"  #TempMO a
                                LEFT JOIN ICSMOApplyNeg b ON a.ApplyNegID=b.ID  and a.WorkPoint=b.WorkPoint
                                WHERE b.ID IS NULL and a.WorkPoint='" + nyOrg + @"' 
                                ";
                                        SQL = SQL + "DROP TABLE #TempMO ";




                                        // Only {0} is replaced, with the plant code, so other braces
                                        // in ERP values stay as they are.
                                        SQL = SQL.Replace("{0}", nyOrg);


                                        // InsertSQL is non-empty only when the requisition has at
                                        // least one detail line. With no lines, the else branch
                                        // replaces SQL, so the header batch is never run.
                                        if (
                                            InsertSQL != ""

                                            )
                                        {


                                            // Colspan joins 14 attribute fields with '~'. With
                                            // only cBatch set to B01, it is one tilde, B01, then
                                            // twelve tildes. Distinct combinations go into
                                            // #TempExtension.
                                            InsertSQL = 
                                                InsertSQL + @" update #TempBOM set Colspan=isNULL(ProjectCode,'')+'~'+isNULL(cBatch,'')+'~'+isNULL(Version,'')+'~'+isNULL(Brand,'')+'~'+isNULL(cFree1,'')+'~'+isnull(cFree2,'')+'~'+isnull(cFree3,'')+'~'+isnull(cFree4,'')+'~'+isnull(cFree5,'')+'~'+isnull(cFree6,'')+'~'+isnull(cFree7,'')+'~'+isnull(cFree8,'')+'~'+isnull(cFree9,'')+'~'+isnull(cFree10,'')
    select distinct
    Colspan,ProjectCode,cFree1,cFree2,cFree3,cFree4,cFree5,cFree6,cFree7,cFree8,cFree9,cFree10,WorkPoint,cBatch,version ,brand
    INTO #TempExtension
    from  #TempBOM

                                            IF NOT EXISTS(SELECT * FROM #TempBOM)
                                            RETURN ";



                                            // Column map for new ICSExtension rows. Each new row
                                            // gets a fresh NEWID() key and the server time,
                                            // stamped as user 'job'.
                                            Dictionary<string, string> IE_LT = new Dictionary<string, string>();

                                            IE_LT.Add("ID", "NEWID()");
                                            IE_LT.Add("BatchCode", "a.cBatch");
                                            IE_LT.Add("version", "a.version");
                                            IE_LT.Add("brand", "a.brand");

                                            IE_LT.Add("ProjectCode", "a.ProjectCode");
                                            IE_LT.Add("cFree1", "a.cFree1");
                                            IE_LT.Add("cFree2", "a.cFree2");
                                            IE_LT.Add("cFree3", "a.cFree3");
                                            IE_LT.Add("cFree4", "a.cFree4");
                                            IE_LT.Add("cFree5", "a.cFree5");
                                            IE_LT.Add("cFree6", "a.cFree6");
                                            IE_LT.Add("cFree7", "a.cFree7");
                                            IE_LT.Add("cFree8", "a.cFree8");
                                            IE_LT.Add("cFree9", "a.cFree9");
                                            IE_LT.Add("cFree10", "a.cFree10");

                                            IE_LT.Add("Colspan", "a.Colspan");

                                            IE_LT.Add("MTIME", "GETDATE()");
                                            IE_LT.Add("MUSER", "'job'");
                                            IE_LT.Add("MUSERName", "'job'");
                                            IE_LT.Add("WorkPoint", "'" + nyOrg + "'");






                                            // Adds only the attribute combinations that the plant
                                            // does not have yet, matched on Colspan and WorkPoint,
                                            // so lines with the same attributes share one
                                            // extension row.
                                            InsertSQL = InsertSQL + ICSHelper.InsertSQL("ICSExtension", IE_LT) + @" #TempExtension a
                                        LEFT JOIN ICSExtension b ON a.ProjectCode+'~'+a.cBatch+'~'+a.Version+'~'+a.Brand+'~'+a.cFree1+'~'+a.cFree2+'~'+a.cFree3+'~'+a.cFree4+'~'+a.cFree5+'~'+a.cFree6+'~'+a.cFree7+'~'+a.cFree8+'~'+a.cFree9+'~'+a.cFree10=b.Colspan and a.WorkPoint=b.WorkPoint
                                        WHERE b.Colspan IS NULL    ";

                                            InsertSQL = InsertSQL + @"
    ";

                                            // Line columns that are refreshed on update and also
                                            // copied on insert. ExtensionID comes from the
                                            // ICSExtension row that was found or just inserted.
                                            Dictionary<string, string> IE_LineType2 = new Dictionary<string, string>();

                                            IE_LineType2.Add("ApplyNegCode", "a.ApplyNegCode");
                                            IE_LineType2.Add("SourceDetailID", "a.SourceDetailID");
                                            IE_LineType2.Add("InvCode", "a.InvCode");
                                            IE_LineType2.Add("Sequence", "a.Sequence");
                                            IE_LineType2.Add("Quantity", "a.Quantity");
                                            IE_LineType2.Add("Amount", "a.Amount");

                                            //合并明细的扩展信息
                                            IE_LineType2.Add("ExtensionID", "c.ID");
                                            // Updates the lines that already exist, matched by the
                                            // ERP line id and WorkPoint. The inner join on
                                            // ICSExtension needs the extension insert above to
                                            // have run first.
                                            InsertSQL = InsertSQL + ICSHelper.UpdateSQL("b", IE_LineType2) + @" #TempBOM a
                                INNER JOIN ICSMOApplyNegDetail b ON a.ApplyNegDetailID=b.ID  and a.WorkPoint=b.WorkPoint
                                inner join ICSExtension c on a.Colspan=c.Colspan   and a.WorkPoint=c.WorkPoint
                                WHERE a.WorkPoint='" + nyOrg + "' ";

                                            // Key, audit and stock-quantity columns are added only
                                            // after the update has been built, so they are set on
                                            // insert and left alone on existing lines.
                                            IE_LineType2.Add("ID", "a.ApplyNegDetailID");

                                            IE_LineType2.Add("MUSER", "'job'");
                                            IE_LineType2.Add("MUSERName", "'job'");
                                            IE_LineType2.Add("WorkPoint", "'" + nyOrg + "'");
                                            IE_LineType2.Add("MTIME", "a.MTIME");
                                            IE_LineType2.Add("IssueNegQuantity", "a.IssueNegQuantity");

                                            InsertSQL = InsertSQL + @"
    ";
                                            // Inserts the lines not yet present. Because of the
                                            // inner join, a line is only written if its Colspan
                                            // matches an extension row for the plant.
                                            InsertSQL = InsertSQL + ICSHelper.InsertSQL("ICSMOApplyNegDetail", IE_LineType2) + @"  #TempBOM a
                                LEFT JOIN ICSMOApplyNegDetail b ON a.ApplyNegDetailID=b.ID  and a.WorkPoint=b.WorkPoint
                                inner join ICSExtension c on a.Colspan=c.Colspan   and a.WorkPoint=c.WorkPoint
                                WHERE b.ID IS NULL  and a.WorkPoint='" + nyOrg + @"' 
                                ";

                                            InsertSQL = InsertSQL + " DROP TABLE #TempBOM ";


                                            // Marking the entry as handled is the last statement
                                            // of the batch, so an early RETURN leaves it pending
                                            // for the next pass.
                                            InsertSQL = InsertSQL + @"  DROP TABLE #TempExtension  update " + ICSMag + @".DBO.ICSMaterialPICKTList set isin = 1 WHERE OrgCode = '" + nyOrg + "' and ysid = '" + SqlText(YSID) + "' ";


                                            InsertSQL = InsertSQL.Replace("{0}", nyOrg);


                                            // Header statements come first, then the extension and
                                            // line statements, all sent in one ExecuteDate call.
                                            // The line statements rely on the header step having
                                            // already run.
                                            SQL = SQL + InsertSQL;

                                            ICSHelper.ExecuteDate(connstring, SQL);
                                        }
                                        else
                                        {

                                            // A requisition with no detail lines is only marked as
                                            // handled, and nothing is written to the header or
                                            // line tables.
                                            SQL = @"   update " + ICSMag + @".DBO.ICSMaterialPICKTList set isin = 1 WHERE OrgCode = '" + nyOrg + "' and ysid = '" + SqlText(YSID) + "' ";


                                            ICSHelper.ExecuteDate(connstring, SQL);
                                        }


                                    }




                                }
                                else
                                {
                                    // A non-200 reply also marks the entry done, with the ERP message
                                    // stored. It is therefore not retried automatically.
                                    SQL = @" update " + ICSMag + @".DBO.ICSMaterialPICKTList set isin=1,MSG='" + SqlText(reOps["message"].ToString()) + @"' WHERE OrgCode='" + nyOrg + "' and ysid='" + SqlText(YSID) + "' ";




                                    // This branch reads reOps["message"], so a non-200 reply
                                    // without a message throws here and the entry stays pending.
                                    ICSHelper.ExecuteDate(connstring, SQL);


                                }

                            }
                            catch (Exception ex)
                            {
                                // Catching per requisition lets the remaining entries and plants
                                // go on after one failure. An entry that fails before its final
                                // update keeps isin=0 and is picked up again on the next pass.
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
        /// Escapes text for a single-quoted SQL literal by doubling each apostrophe, so O'Neil
        /// becomes O''Neil. Null becomes an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Accepts decimal and exponent forms under the invariant culture, so "12.50" stays "12.50"
        /// and "1e3" becomes "1000". Null, empty or non-numeric input returns "0".
        /// </summary>
        private static string SqlNumber(string value)
        {
            decimal number;
            return decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number.ToString(CultureInfo.InvariantCulture) : "0";
        }



        /// <summary>
        /// Request shape holding a page number, a page size, a begin and end time as strings, and a
        /// nested DYSs object that carries a pubts string.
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
