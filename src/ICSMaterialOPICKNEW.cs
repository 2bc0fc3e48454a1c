/*
 * Imports picking-requisition documents from a remote REST service into local ICSExtension and
 * ICSOApply tables, one work point at a time. Per run it fetches a token and base URL once, then
 * for each work point reads the staging rows with isin=0. For each row it pulls the document
 * detail, looks up each line's warehouse code, and runs one T-SQL batch per line. Each batch
 * writes the extension row first because the apply update and insert join ICSExtension to get
 * ExtensionID. Afterwards the staging row is marked, deleted, or left pending according to the
 * response.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Web;

namespace BrilaTro.FromERP.YS
{
    public class ICSMaterialOPICKNEW : IJob
    {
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


        /// <summary>
        /// Static, so every instance of the job shares one lock; a second trigger firing while a
        /// run is active waits instead of running alongside it.
        /// </summary>
        private static object key = new object();
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
 
        /// <summary>
        /// Runs the import synchronously on the scheduler thread and always returns a completed
        /// task. Exceptions are logged, not rethrown, so the scheduler sees every run as
        /// successful.
        /// </summary>
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try { lock (key)
                {
                    log.Info("开始……………………………………………………………………");
                    Execute();
                    log.Info("结束……………………………………………………………………");
                }
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }
            return System.Threading.Tasks.Task.CompletedTask;
        }
        /// <summary>
        /// An exception is logged and skips only that row, which stays pending for the next run;
        /// the remaining rows and work points still run.
        /// </summary>
        public void Execute()
        {

            try
            {
                string cnYS = "";
                string SELECTURL = "";
                string Token = "";
                // Names the staging database; it is prefixed to ICSMaterialOPICKList in every
                // staging query, while all statements run on the connection from GetConnectString.
                cnYS = ICSHelper.GetCESCConnectString();

                // The token and base URL are read once and reused for every request in this run,
                // across all work points.
                Token = YSHepler.GetToken();
                SELECTURL = YSHepler.GetSELECTURL();
                // An empty dictionary passed to every GET request below.
                System.Collections.Generic.Dictionary<string, string> dictionary = new System.Collections.Generic.Dictionary<string, string>();

                string cn = ICSHelper.GetConnectString();
                string project = GetType().Namespace;
                // Yields one row per work point; each row's WorkPointCode drives a separate pass
                // over the staging table.
                DataTable ENT = ICSHelper.GetERPDB(cn);
                foreach (DataRow row in ENT.Rows)
                {
                    // Escaped once here, so later SQL embeds WorkPointCode directly without
                    // calling SqlText again.
                    string WorkPointCode = SqlText(row["WorkPointCode"].ToString());//厂区编码
                    string SQL = "SELECT * FROM " + cnYS + ".DBO.ICSMaterialOPICKList WHERE OrgCode='" + WorkPointCode + "' and isin=0";

                    DataTable dt = ICSHelper.ExecuteTable(cn, SQL);
                    if (dt != null && dt.Rows.Count > 0)
                    {


                        foreach (DataRow row1 in dt.Rows)
                        {
                            // Work done for earlier lines of this document is not rolled back if a
                            // later line throws. The staging row then stays at isin=0, and the
                            // rerun updates those lines through the ApplyDetailID match instead of
                            // inserting them again.
                            try
                            {
                                string ysid = row1["YSID"].ToString();
                                string Org = row1["Org"].ToString();
                                // Spaces the detail requests at least one second apart, so 30
                                // pending rows take at least 30 seconds before any other cost.
                                System.Threading.Thread.Sleep(1000);
                                JObject DetilJO = JObject.Parse(YSHepler.PostByTokenGet(SELECTURL + "/yonbip/scm/pickingrequisition/detail?access_token=" + Token + "&id=" + ysid, dictionary, ""));//单据详情
                                // A missing "code" member throws here, and the row's catch logs
                                // it; only the string "200" counts as success.
                                if (DetilJO["code"].ToString() == "200")
                                {
                                    // When the detail carries _emptyResult, the staging row is
                                    // deleted rather than marked, so it is neither imported nor
                                    // kept for retry.
                                    if (DetilJO["data"]["_emptyResult"] != null)
                                    {
                                        SQL = " DELETE " + cnYS + ".DBO.ICSMaterialOPICKList  WHERE OrgCode='" + WorkPointCode + "' and ysid='" + SqlText(ysid) + "' ";
                                        ICSHelper.ExecuteDate(cn, SQL);
                                        continue;
                                    }


                                    // One full SQL batch runs per detail line. A missing
                                    // requisitionDetail array makes this foreach throw, which the
                                    // row's catch logs.
                                    foreach (JToken cb in DetilJO["data"]["requisitionDetail"])
                                    {
                                        JObject jObject1 = (JObject)cb;
                                        string WHCode = "";
                                        if (jObject1["warehouseId"] != null)
                                        {
                                            // Looked up separately for every line, with no reuse
                                            // between lines that share a warehouse. Lines without
                                            // warehouseId keep WHCode as an empty string.
                                            JObject DetilJO2 = JObject.Parse(YSHepler.PostByTokenGet(SELECTURL + "/yonbip/digitalModel/warehouse/detail?access_token=" + Token + "&id=" + jObject1["warehouseId"].ToString(), dictionary, ""));//仓库详情
                                            WHCode = DetilJO2["data"]["code"].ToString();
                                        }



                                        // Header values come from data and are re-read for each
                                        // line, so every line of one document gets the same
                                        // ApplyCode, ApplyID, creator and times.
                                        string ApplyCode = DetilJO["data"]["code"] != null ? DetilJO["data"]["code"].ToString() : "";
                                        string Sequence = jObject1["lineno"] != null ? jObject1["lineno"].ToString() : "";


                                        string MUSERName = DetilJO["data"]["modifier"] != null ? DetilJO["data"]["modifier"].ToString() : "";
                                        string Quantity = jObject1["quantity"] != null ? jObject1["quantity"].ToString() : "";
                                        // Absent quantities default to "0", while a missing
                                        // quantity stays "" and becomes NULL through SqlNumber.
                                        string StockUnitQuantity = jObject1["auxiliaryQuantity"] != null ? jObject1["auxiliaryQuantity"].ToString() : "0";

                                        string DemandQuantity = jObject1["stockQuantity"] != null ? jObject1["stockQuantity"].ToString() : "0";



                                        string InvCode = jObject1["materialCode"] != null ? jObject1["materialCode"].ToString() : "";

                                        string CreatePerson = DetilJO["data"]["creator"] != null ? DetilJO["data"]["creator"].ToString() : "";
                                        string CreateDateTime = DetilJO["data"]["createTime"] != null ? DetilJO["data"]["createTime"].ToString() : "";

                                        string ApplyID = DetilJO["data"]["id"] != null ? DetilJO["data"]["id"].ToString() : "";
                                        string ApplyDetailID = jObject1["id"] != null ? jObject1["id"].ToString() : "";
                                        string SourceCode = jObject1["upcode"] != null ? jObject1["upcode"].ToString() : "";
                                        string SourceSequence = jObject1["uplineno"] != null ? jObject1["uplineno"].ToString() : "";


                                        // Builds a one-row temp table for this line. The creator
                                        // fills MUSER, MUSERName and CreatePerson, and createTime
                                        // fills MTIME. Type is '1' only for a positive quantity.
                                        // For example, a missing quantity yields NULL>0, which is
                                        // not true, so Type becomes '0'.
                                        SQL = "SELECT  '" + SqlText(ApplyID) + "' AS ApplyID ,'" + SqlText(ApplyCode) + "' AS ApplyCode ,'" + SqlText(ApplyDetailID) + "' AS ApplyDetailID ,'" + SqlText(Sequence) + "' AS Sequence,\r\n" +

                                            "                                        '" + SqlText(SourceCode) + "' AS SourceCode ,'" + SqlText(SourceSequence) + "' AS SourceSequence ,'" + SqlText(InvCode) + "'  AS InvCode ," + SqlNumber(Quantity) + "  AS Quantity ,\r\n" +

                                            "                                        " + SqlNumber(StockUnitQuantity) + "  AS Amount ," + SqlNumber(DemandQuantity) + " AS DemandQuantity,'" + SqlText(WHCode) + "' AS WHCode ,'2'  AS Status ,\r\n" +

                                            "                                        '" + SqlText(CreatePerson) + "' AS MUSER,'" + SqlText(CreatePerson) + "' AS MUSERName,'" + SqlText(CreatePerson) + "' as CreatePerson,'" + SqlText(CreateDateTime) + "' as CreateDateTime,\r\n" +

                                            "                                        '" + SqlText(CreateDateTime) + "' AS MTIME ,'' AS ORDERNO ,'' AS DepCode,'' ProjectCode,'' cBatch,'' version ,'' brand,'' as cFree1,\r\n" +
                                            "                                        '' as cFree2,'' as cFree3,'' as cFree4,'' as cFree5,'' as cFree6,'' as cFree7,'' as cFree8,'' as cFree9,'' as cFree10,\r\n" +
                                            "                                        CAST('' AS NVARCHAR(500)) as Colspan,'" + WorkPointCode + "' WorkPoint,(case when " + SqlNumber(Quantity) + ">0 then '1' else '0' end) Type     INTO #TempPick   ";
                                        // Colspan joins fourteen attribute columns with '~'. Every
                                        // attribute is '' here, so it is thirteen tildes. The
                                        // RETURN ends the batch early when #TempPick is empty,
                                        // skipping the inserts and the drops.
                                        SQL = SQL + @"  
                                    update #TempPick set Colspan=isNULL(ProjectCode,'')+'~'+isNULL(cBatch,'')+'~'+isNULL(Version,'')+'~'+isNULL(Brand,'')+'~'+isNULL(cFree1,'')+'~'+isnull(cFree2,'')+'~'+isnull(cFree3,'')+'~'+isnull(cFree4,'')+'~'+isnull(cFree5,'')+'~'+isnull(cFree6,'')+'~'+isnull(cFree7,'')+'~'+isnull(cFree8,'')+'~'+isnull(cFree9,'')+'~'+isnull(cFree10,'')
                                    select distinct
                                    Colspan,ProjectCode,cFree1,cFree2,cFree3,cFree4,cFree5,cFree6,cFree7,cFree8,cFree9,cFree10,WorkPoint,cBatch,version ,brand
                                    INTO #TempExtension
                                    from  #TempPick
                                            IF NOT EXISTS(SELECT * FROM #TempPick)
                                            RETURN  ";
                                        // Column-to-expression map for the extension insert. Audit
                                        // columns get the fixed user 'job' and the server time
                                        // instead of document values.
                                        System.Collections.Generic.Dictionary<string, string> colDic = new System.Collections.Generic.Dictionary<string, string>();
                                        colDic.Add("ID", "NEWID()");
                                        colDic.Add("BatchCode", "a.cBatch");
                                        colDic.Add("version", "a.version");
                                        colDic.Add("brand", "a.brand");
                                        colDic.Add("ProjectCode", "a.ProjectCode");
                                        colDic.Add("cFree1", "a.cFree1");
                                        colDic.Add("cFree2", "a.cFree2");
                                        colDic.Add("cFree3", "a.cFree3");
                                        colDic.Add("cFree4", "a.cFree4");
                                        colDic.Add("cFree5", "a.cFree5");
                                        colDic.Add("cFree6", "a.cFree6");
                                        colDic.Add("cFree7", "a.cFree7");
                                        colDic.Add("cFree8", "a.cFree8");
                                        colDic.Add("cFree9", "a.cFree9");
                                        colDic.Add("cFree10", "a.cFree10");
                                        colDic.Add("Colspan", "a.Colspan");
                                        colDic.Add("MTIME", "GETDATE()");
                                        colDic.Add("MUSER", "'job'");
                                        colDic.Add("MUSERName", "'job'");
                                        colDic.Add("WorkPoint", "'" + WorkPointCode + "'");
                                        // The LEFT JOIN with b.Colspan IS NULL inserts only
                                        // combinations this work point lacks, so repeated lines
                                        // reuse one ICSExtension row. The key concatenation has no
                                        // isNULL, which still matches because the temp values are
                                        // '' rather than NULL.
                                        SQL = SQL + ICSHelper.InsertSQL("ICSExtension", colDic) + "#TempExtension a\r\n                        LEFT JOIN ICSExtension b ON a.ProjectCode+'~'+a.cBatch+'~'+a.Version+'~'+a.Brand+'~'+a.cFree1+'~'+a.cFree2+'~'+a.cFree3+'~'+a.cFree4+'~'+a.cFree5+'~'+a.cFree6+'~'+a.cFree7+'~'+a.cFree8+'~'+a.cFree9+'~'+a.cFree10=b.Colspan  and a.WorkPoint=b.WorkPoint\r\n                        WHERE b.Colspan IS NULL  ";
                                        // Shared by the update and the insert that follow; the
                                        // update uses only the entries present at this point.
                                        System.Collections.Generic.Dictionary<string, string> colDicApply = new System.Collections.Generic.Dictionary<string, string>();
                                        colDicApply.Add("ApplyCode", "a.ApplyCode");
                                        colDicApply.Add("Sequence", "a.Sequence");
                                        colDicApply.Add("SourceCode", "a.SourceCode");
                                        colDicApply.Add("SourceSequence", "a.SourceSequence");
                                        colDicApply.Add("InvCode", "a.InvCode");
                                        colDicApply.Add("Quantity", "a.Quantity");
                                        colDicApply.Add("Amount", "a.Amount");
                                        colDicApply.Add("WHCode", "a.WHCode");
                                        colDicApply.Add("Type", "a.Type");
                                        colDicApply.Add("Status", "a.Status");
                                        colDicApply.Add("CreatePerson", "a.CreatePerson");
                                        colDicApply.Add("CreateDateTime", "a.CreateDateTime");
                                        colDicApply.Add("ApplyID", "a.ApplyID");
                                        colDicApply.Add("ApplyDetailID", "a.ApplyDetailID");
                                        colDicApply.Add("ExtensionID", "c.ID");
                                        colDicApply.Add("MUSER", "a.MUSER");
                                        colDicApply.Add("MUSERName", "a.MUSERName");
                                        colDicApply.Add("MTIME", "a.MTIME");
                                        colDicApply.Add("WorkPoint", "'" + WorkPointCode + "'");
                                        // The update runs first and refreshes lines already stored
                                        // for this ApplyDetailID and work point. Its inner join on
                                        // ICSExtension needs the insert above to have run earlier
                                        // in the batch.
                                        SQL = SQL + ICSHelper.UpdateSQL("b", colDicApply) + " #TempPick a\r\n                            INNER JOIN ICSOApply b ON a.ApplyDetailID=b.ApplyDetailID  and a.WorkPoint=b.WorkPoint\r\n inner join ICSExtension c on a.Colspan=c.Colspan  and a.WorkPoint=c.WorkPoint\r\n                            WHERE a.WorkPoint='" + WorkPointCode + "' ";
                                        // Added after UpdateSQL has consumed the map, so existing
                                        // rows keep their ID and IssueQuantity and only new rows
                                        // get them.
                                        colDicApply.Add("ID", "NEWID()");
                                        colDicApply.Add("IssueQuantity", "a.DemandQuantity");
                                        // Inserts only lines with no matching ApplyDetailID. Lines
                                        // already updated above are excluded, so a document is not
                                        // duplicated on rerun.
                                        SQL = SQL + ICSHelper.InsertSQL("ICSOApply", colDicApply) + "  #TempPick a\r\n                            LEFT JOIN ICSOApply b ON a.ApplyDetailID=b.ApplyDetailID  and a.WorkPoint=b.WorkPoint\r\n        inner join ICSExtension c on a.Colspan=c.Colspan   and a.WorkPoint=c.WorkPoint\r\n                            WHERE b.ID IS NULL and a.WorkPoint='" + WorkPointCode + "' ";
                                        // These drops sit after the RETURN guard, so they run only
                                        // when #TempPick had a row.
                                        SQL = SQL + @" DROP TABLE #TempPick   DROP TABLE #TempExtension ";
                                        // Substitutes the work point code for every {0} token left
                                        // anywhere in the assembled batch.
                                        SQL = SQL.Replace("{0}", WorkPointCode);
                                        ICSHelper.ExecuteDate(cn, SQL);
                                    }
                                    // Marked only after every line's batch succeeded. Any
                                    // exception before this leaves the row at isin=0 for the next
                                    // run.
                                    ICSHelper.ExecuteDate(cn, " update " + cnYS + ".DBO.ICSMaterialOPICKList set isin=1 WHERE OrgCode='" + WorkPointCode + "' and ysid='" + SqlText(ysid) + "' ");

                                }
                                else
                                {
                                    // A non-200 response still sets isin=1, so the document is not
                                    // requested again. The service's message is stored in MSG with
                                    // its quotes doubled.
                                    SQL = " update " + cnYS + ".DBO.ICSMaterialOPICKList set isin=1,MSG='" + SqlText(DetilJO["message"].ToString()) + "' WHERE OrgCode='" + WorkPointCode + "' and ysid='" + SqlText(ysid) + "' ";
                                    ICSHelper.ExecuteDate(cn, SQL);
                                }
                            }
                            catch (Exception e)
                            {
                                log.Error(e.ToString());
                            }
                        }
                    }

                }


                return;
            }
            catch (Exception e)
            {
                // Reached by failures outside the per-row catch, such as the token, the URL or the
                // work-point query. These end the whole run.
                log.Error(e.ToString());
            }
            return;
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a T-SQL string literal, for example
        /// O'Neil becomes O''Neil. A null input returns null, which concatenates as an empty
        /// string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns an invariant-culture decimal literal, or the bare word NULL. With
        /// NumberStyles.Float, "1.5" stays "1.5" and "1e3" becomes "1000". Inputs such as "", "1,5"
        /// or a value beyond the decimal range give NULL.
        /// </summary>
        private static string SqlNumber(string value)
        {
            decimal number;
            if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return number.ToString(CultureInfo.InvariantCulture);
            }
            return "NULL";
        }

    }

}
