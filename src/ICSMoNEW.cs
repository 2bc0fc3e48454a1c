/*
 * Copies production orders from a remote ERP web service into local tables, run as a Quartz job.
 * For each site returned by ICSHelper.GetERPDB it reads ICSMoList rows still at isin=0, fetches
 * each order's detail over HTTP with one access token, and builds a single SQL batch that stages
 * product lines in #TempMO and material lines in #TempBOM. That batch adds missing ICSExtension
 * rows, updates or inserts ICSMO and icsMOPick rows matched on detail and pick ids, and ends by
 * setting isin=1 so the order drops out of the next query. Orders the service reports as empty are
 * deleted from ICSMoList, and non-200 replies are stored in MSG with isin=1. A static lock keeps
 * runs in the same process from overlapping.
 */
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Threading;
using BrilaTro.FromERP.YS;
using static BrilaTro.FromERP.YS.YSHepler;
using log4net;
using Newtonsoft.Json.Linq;

namespace BrilaTro.FromERP.YS
{
    public class ICSMoNEW : IJob
    {
        /// <summary>
        /// Static, so every instance of the job shares it, and a trigger that fires while a run is
        /// still working waits for that run to finish.
        /// </summary>
        private static object key = new object();
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Quartz entry point. The work is synchronous inside the lock, and any exception is logged
        /// rather than rethrown, so Quartz always receives a completed task.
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

                // Swallowing the exception here means Quartz records the run as finished normally;
                // the next trigger simply tries again.
                log.Error(ex.ToString());
            }
            // Nothing is awaited, so an already completed task is returned.
            return System.Threading.Tasks.Task.CompletedTask;
        }
        /// <summary>
        /// Does the whole sync in one pass: one token and base URL per run, then per site, per
        /// pending order, one or two HTTP calls per product line and one SQL call per order.
        /// </summary>
        public void Execute()
        {
            try
            {

                // This value is put in front of ".DBO.ICSMoList" in every statement below, so it
                // is used as the database name qualifier for the list table.
                string CESC = ICSHelper.GetCESCConnectString();
                string selecturl = "";

                string bodyid = "";




                // Fetched once and reused for every request in this run, so a run that outlives
                // the token's lifetime fails its later requests, which the per-order catch logs.
                string token = GetToken();
                selecturl = GetSELECTURL();
                // Left empty and passed unchanged to every request; the token travels in the query
                // string instead.
                Dictionary<string, string> headers = new Dictionary<string, string>();
                string connStr = ICSHelper.GetConnectString();
                
                // An exception for one order is logged, and the remaining orders and sites go on.
                // Orders still at isin=0 are picked up again on the next run.
                foreach (DataRow NoWlist in  ICSHelper.GetERPDB(connStr).Rows)
                {
                    // Escaped once here and then pasted into every statement for this site,
                    // including the column lists that InsertSQL and UpdateSQL receive.
                    string OrgCode = SqlEscape(NoWlist["WorkPointCode"].ToString());
                    // Only rows with isin=0 are read, so an order that failed with an exception
                    // (flag never set) is retried on the next run, while handled orders are
                    // skipped.
                    string selradatabaselist = $"SELECT * FROM "+CESC+ ".DBO.ICSMoList WHERE OrgCode='"+ OrgCode +"' and isin=0";
                    // A null table or zero rows means this site has nothing pending and the loop
                    // moves to the next site.
                    DataTable dt = ICSHelper.ExecuteTable(connStr, selradatabaselist);
                    if (dt != null && dt.Rows.Count>0)
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            try
                            {
                                // YSID is the remote order id used in the detail URL and in the
                                // final WHERE that flags or deletes this list row; DepCode is the
                                // remote department id looked up later.
                                string ID = dr["YSID"].ToString();
                                string Org = dr["Org"].ToString();
                                string DepCode = dr["DepCode"].ToString();
                                // Pauses 300 ms before each order's requests, so 100 pending
                                // orders add at least 30 seconds to a run.
                                Thread.Sleep(300);


                            

                                // JObject.Parse throws on a body that is not JSON, and a missing
                                // "code" key makes the next line throw; both land in the per-order
                                // catch and leave isin=0.
                                JObject jo = JObject.Parse(YSHepler.PostByTokenGet(selecturl + "/yonbip/mfg/productionorder/detail?access_token=" + token + "&id=" + ID, headers, ""));
                            
                                if (jo["code"].ToString() == "200")//成功
                                {
                                    // A 200 reply carrying _emptyResult means the id found
                                    // nothing, so the list row is removed instead of flagged, and
                                    // the order is not asked for again.
                                    if (jo["data"]["_emptyResult"] != null)//判断失败，有返回值号不正确
                                    {
                                        #region 
                                        selradatabaselist = $" DELETE " + CESC + ".DBO.ICSMoList  WHERE OrgCode='" + OrgCode + "' and ysid='" +
                                            SqlEscape(ID) + "' ";
                                        ICSHelper.ExecuteDate(connStr, selradatabaselist);
                                    
                                        #endregion
                                    }
                                    else
                                    {
                                        // i counts product lines; it decides which line opens
                                        // #TempMO and, in the no-materials branch, whether any
                                        // header SQL exists at all.
                                        int i = 0;
                                        selradatabaselist = "";


                                        #region 生产订单表头
                                        // If the order has no orderProduct key, iterating the null
                                        // token throws and the per-order catch logs it, leaving
                                        // the row at isin=0.
                                        foreach (JToken jt in jo["data"]["orderProduct"])
                                        {
                                            JObject jobect = (JObject)jt;
                                       


                                            i++;
                                            // Resolves the list row's DepCode into the
                                            // department's code. The same id is requested once per
                                            // product line, so an order with three lines makes
                                            // three identical calls.
                                            JObject jo1 = JObject.Parse(YSHepler.PostByTokenGet(selecturl + "/yonbip/digitalModel/admindept/detail?access_token=" + token + "&id=" + DepCode, headers, ""));
                                            string DepCode1 = jo1["data"]["code"].ToString();
                                            // Each value is turned into a string and its quotes
                                            // doubled by SqlEscape before being pasted between
                                            // quotes in the SELECT below; a missing key becomes an
                                            // empty string.
                                            string MOCODE = SqlEscape(jo["data"]?["code"] != null ? jo["data"]["code"].ToString() : "");

                                            string Sequence = SqlEscape(jobect["lineNo"] != null ? jobect["lineNo"].ToString() : "");
                                            string InvCode = SqlEscape(jobect["productCode"] != null ? jobect["productCode"].ToString() : "");
                                            string Quantity = SqlEscape(jobect["quantity"] != null ? jobect["quantity"].ToString() : "");
                                            string Amount = SqlEscape(jobect["auxiliaryQuantity"] != null ? jobect["auxiliaryQuantity"].ToString() : "");
                                            string MoId = SqlEscape(jo["data"]["id"] != null ? jo["data"]["id"].ToString() : "");
                                            string MODetailID = SqlEscape(jobect["id"] != null ? jobect["id"].ToString() : "");
                                            string CreatePerson = SqlEscape(jo["data"]?["creator"] != null ? jo["data"]["creator"].ToString() : "");
                                            string CreateDateTime = SqlEscape(jo["data"]?["createTime"] != null ? jo["data"]["createTime"].ToString() : "");
                                            string DueDate = SqlEscape(jobect["finishDate"] != null ? jobect["finishDate"].ToString() : "");
                                            string StartDate = SqlEscape(jobect["startDate"] != null ? jobect["startDate"].ToString() : "");

                                            string MOType = SqlEscape(jo["data"]?["transTypeName"] != null ? jo["data"]["transTypeName"].ToString() : "");



                                            // One literal row per product line. RCVQuantity is
                                            // fixed at 0, MOStatus and ERPStatus at 2, and the
                                            // extension columns are empty, so every line later
                                            // gets the same Colspan.
                                            string aaa = $@"
        select '{MODetailID}' as ID,'{MOCODE}' as MOCODE,'{Sequence}' as Sequence,'{InvCode}' as InvCode,
                                        '{Quantity}' as Quantity,'{CreatePerson}' as CreatePerson,'{CreateDateTime}' as CreateDateTime,
                                        '{Amount}' as Amount,'0' as RCVQuantity,'{SqlEscape(DepCode1)}' as DepCode,'' as WHCode,'2' as MOStatus,'' as MOMemo,'2' as ERPStatus,
                                        '{StartDate}' as StartDate,'{DueDate}' as DueDate,'{MoId}' as MOID,'{MODetailID}' as MODetailID,
                                        '{MOType}' MOType,'{CreateDateTime}' as MTIME,'' ProjectCode,'' cBatch, '' version ,'' brand,
                                        '' as cFree1,'' as cFree2,'' as cFree3,'' as cFree4,'' as cFree5,'' as cFree6,'' as cFree7,'' as cFree8,'' as cFree9,
                                        '' as cFree10,CAST('' AS NVARCHAR(500)) as Colspan,'{OrgCode}' WorkPoint    ";
                                            // The first line's SELECT gets INTO #TempMO, which
                                            // creates the temp table from the whole UNION ALL that
                                            // follows. For three lines the text reads: SELECT row1
                                            // INTO #TempMO union all SELECT row2 union all SELECT
                                            // row3.
                                            if (i == 1)
                                            {
                                                selradatabaselist = aaa + "      INTO #TempMO         ";
                                            }
                                            else
                                            {
                                                // Only the " union all {0} " template is formatted, so
                                                // braces in the values are kept as they are.
                                                selradatabaselist += string.Format(" union all {0} ", aaa);
                                            }



                                        }
                                        #endregion




                                        #region 生产订单子表
                                        // t counts materials across all product lines of the
                                        // order, so only the very first material opens #TempBOM,
                                        // even when the first product line has none.
                                        int t = 0;
                                        bodyid = "";
                                        foreach (JToken jt in jo["data"]["orderProduct"])
                                        {
                                            JObject jobect = (JObject)jt;

                                            // The order header's createTime becomes MTIME for each
                                            // material row.
                                            string createtime = SqlEscape(jo["data"]?["createTime"] != null ? jo["data"]["createTime"].ToString() : "");
                                            // Product lines without an orderMaterial key add no
                                            // rows; if no line has one, bodyid stays empty and the
                                            // no-materials branch runs.
                                            if (jobect["orderMaterial"] != null)
                                            {
                                                foreach (JToken jt1 in jobect["orderMaterial"])
                                                {
                                                    JObject jobect1 = (JObject)jt1;
                                                    t++;

                                                    string Sequence = SqlEscape(jobect1["lineNo"] != null ? jobect1["lineNo"].ToString() : "");


                                                    string InvCode = SqlEscape(jobect1["productCode"] != null ? jobect1["productCode"].ToString() : "");
                                                    // The material's recipient quantities map to
                                                    // Quantity and Amount; they stay strings here and
                                                    // are converted by TRY_CAST when written to
                                                    // icsMOPick.
                                                    string Quantity = SqlEscape(jobect1["recipientQuantity"] != null ? jobect1["recipientQuantity"].ToString() : "");
                                                    string Amount = SqlEscape(jobect1["auxiliaryRecipientQuantity"] != null ? jobect1["auxiliaryRecipientQuantity"].ToString() : "");

                                                    // The parent product line's id, so each pick row is
                                                    // tied back to the ICSMO row with the same
                                                    // MODetailID.
                                                    string MODetailID = SqlEscape(jobect["id"] != null ? jobect["id"].ToString() : "");
                                                    // PickID is the key icsMOPick rows are matched on
                                                    // for update versus insert.
                                                    string PickID = SqlEscape(jobect1["id"] != null ? jobect1["id"].ToString() : "");








                                                    // One literal row per material. IssueQuantity starts
                                                    // at 0, SupplyType is fixed at 3, and the Parent
                                                    // columns are NULL or 0.
                                                    string aaa = $@"   SELECT '{MODetailID}' AS MODetailID ,'{PickID}' AS PickID,'{InvCode}' AS InvCode,'{Sequence}' AS Sequence,
                                        '{Quantity}' AS Quantity,'{Amount}' AS Amount,0 as IssueQuantity,'' as WHCode,'3' AS SupplyType,
                                        '{createtime}' as MTIME,'' ProjectCode,
                                        '' cBatch,'' version ,'' brand,'' as cFree1,'' as cFree2,'' as cFree3,'' as cFree4,'' as cFree5,'' as cFree6,
                                        '' as cFree7,'' as cFree8,'' as cFree9,'' as cFree10,CAST('' AS NVARCHAR(500)) as Colspan
                                        ,'{OrgCode}' WorkPoint,null ParentPickID,0 ParentQuantity,0 ParentAmount   ";
                                                    // Same pattern as the header: the first material
                                                    // creates #TempBOM through INTO, later ones join
                                                    // with UNION ALL.
                                                    if (t == 1)
                                                    {
                                                        bodyid = aaa + "      INTO #TempBOM         ";
                                                    }
                                                    else
                                                    {
                                                        bodyid += string.Format(" union all {0} ", aaa);
                                                    }
                                                }
                                            }
                                        }


                                        #endregion






                                        // Builds Colspan by joining the fourteen extension columns
                                        // with '~'. With all of them empty, as here, Colspan is
                                        // thirteen tildes, which is the key used to find or create
                                        // the matching ICSExtension row. The IF NOT EXISTS ...
                                        // RETURN ends the whole batch, later statements included,
                                        // when #TempMO is empty.
                                        selradatabaselist += $@"
                                          update #TempMO set Colspan=isNULL(ProjectCode,'')+'~'+isNULL(cBatch,'')+'~'+isNULL(Version,'')+'~'+isNULL(Brand,'')+'~'+isNULL(cFree1,'')+'~'+isnull(cFree2,'')+'~'+isnull(cFree3,'')+'~'+isnull(cFree4,'')+'~'+isnull(cFree5,'')+'~'+isnull(cFree6,'')+'~'+isnull(cFree7,'')+'~'+isnull(cFree8,'')+'~'+isnull(cFree9,'')+'~'+isnull(cFree10,'')
select distinct
Colspan,ProjectCode,cFree1,cFree2,cFree3,cFree4,cFree5,cFree6,cFree7,cFree8,cFree9,cFree10,WorkPoint,cBatch,version ,brand
INTO #TempExtensionMO
from  #TempMO

        IF NOT EXISTS(SELECT * FROM #TempMO)
        RETURN   ";



                                        #region 插入扩展字段表
                                        // Keys are target columns and values are raw SQL
                                        // expressions, which is why constants are written with
                                        // their own quotes, such as "'job'", and row values come
                                        // from alias a.
                                        Dictionary<string, string> sets = new Dictionary<string, string>();

                                        sets.Add("ID", "NEWID()");
                                        sets.Add("BatchCode", "a.cBatch");
                                        sets.Add("version", "a.version");
                                        sets.Add("brand", "a.brand");
                                        sets.Add("ProjectCode", "a.ProjectCode");
                                        sets.Add("cFree1", "a.cFree1");
                                        sets.Add("cFree2", "a.cFree2");
                                        sets.Add("cFree3", "a.cFree3");
                                        sets.Add("cFree4", "a.cFree4");
                                        sets.Add("cFree5", "a.cFree5");
                                        sets.Add("cFree6", "a.cFree6");
                                        sets.Add("cFree7", "a.cFree7");
                                        sets.Add("cFree8", "a.cFree8");
                                        sets.Add("cFree9", "a.cFree9");
                                        sets.Add("cFree10", "a.cFree10");
                                        sets.Add("Colspan", "a.Colspan");
                                        sets.Add("MTIME", "GETDATE()");
                                        sets.Add("MUSER", "'job'");
                                        sets.Add("MUSERName", "'job'");
                                        sets.Add("WorkPoint", $"'{OrgCode}'");

                                        // The text after InsertSQL names the source rows. The LEFT
                                        // JOIN with b.Colspan IS NULL keeps only combinations not
                                        // yet stored for this WorkPoint, so a Colspan already
                                        // present is not inserted twice.
                                        selradatabaselist += ICSHelper.InsertSQL("ICSExtension", sets) + $@"#TempExtensionMO a
                        LEFT JOIN ICSExtension b ON a.ProjectCode+'~'+a.cBatch+'~'+a.Version+'~'+a.Brand+'~'+a.cFree1+'~'+a.cFree2+'~'+a.cFree3+'~'+a.cFree4+'~'+a.cFree5+'~'+a.cFree6+'~'+a.cFree7+'~'+a.cFree8+'~'+a.cFree9+'~'+a.cFree10=b.Colspan  and a.WorkPoint=b.WorkPoint
                        WHERE b.Colspan IS NULL  ";

                                        #endregion


                                        #region 生产订单更新和插入
                                        // Shared by the update and the insert below; the insert
                                        // adds two more columns to the same dictionary.
                                        Dictionary<string, string> setic = new Dictionary<string, string>();
                                        setic.Add("MOCODE", "a.MOCODE");
                                        setic.Add("Sequence", "a.Sequence");
                                        setic.Add("InvCode", "a.InvCode");
                                        setic.Add("Quantity", "a.Quantity");

                                        setic.Add("Amount", "a.Amount");
                                        setic.Add("DepCode", "a.DepCode");
                                        setic.Add("WHCode", "a.WHCode");
                                        setic.Add("StartDate", "a.StartDate");
                                        setic.Add("DueDate", "a.DueDate");

                                        setic.Add("MOSTATUS", "a.MOStatus");
                                        setic.Add("MOMemo", "a.MOMemo");
                                        setic.Add("CreatePerson", "a.CreatePerson");
                                        setic.Add("CreateDateTime", "a.CreateDateTime");
                                        setic.Add("ERPStatus", "a.ERPStatus");

                                        setic.Add("MOID", "a.MoId");
                                        setic.Add("MODetailID", "a.MODetailID");
                                        setic.Add("ExtensionID", "c.ID");
                                        setic.Add("MOType", "a.MOType");
                                        setic.Add("MUSER", "'job'");
                                        setic.Add("MUSERName", "'job'");
                                        setic.Add("WorkPoint", $"'{OrgCode}'");
                                        setic.Add("MTIME", "a.MTIME");


                                        // Updates ICSMO rows already matched on MODetailID and
                                        // WorkPoint. It has to follow the ICSExtension insert,
                                        // because the inner join to c needs that row to supply
                                        // ExtensionID; without it no row would be updated.
                                        selradatabaselist += ICSHelper.UpdateSQL("b", setic) + $@" #TempMO a
                            INNER JOIN ICSMO b ON a.MODetailID=b.MODetailID  and a.WorkPoint=b.WorkPoint
                             inner join ICSExtension c on a.Colspan=c.Colspan  and a.WorkPoint=c.WorkPoint
                            WHERE a.WorkPoint='{OrgCode}' ";

                                        // Added only after the update was built, so existing rows
                                        // keep their ID and RCVQuantity while new rows get a
                                        // NEWID() and the staged RCVQuantity of 0.
                                        setic.Add("ID", "NEWID()");
                                        setic.Add("RCVQuantity", "a.RCVQuantity");
                                        // Inserts the staged lines that found no ICSMO row (b.ID
                                        // IS NULL), again taking ExtensionID from the Colspan
                                        // match.
                                        selradatabaselist += ICSHelper.InsertSQL("ICSMO", setic) + $@"  #TempMO a
                            LEFT JOIN ICSMO b ON a.MODetailID=b.MODetailID  and a.WorkPoint=b.WorkPoint
                             inner join ICSExtension c on a.Colspan=c.Colspan  and a.WorkPoint=c.WorkPoint
                            WHERE b.ID IS NULL and a.WorkPoint='{OrgCode}' 
                            ";



                                        //用完释放
                                        selradatabaselist += "DROP TABLE #TempMO";
                                        // The header temp tables are dropped at the end of the
                                        // header part, so the next order can create them again
                                        // under the same names.
                                        selradatabaselist += "  DROP TABLE #TempExtensionMO ";
                                        // Any "{0}" in the text, values included, becomes OrgCode.
                                        // Other braces are kept as they are.
                                        selradatabaselist = selradatabaselist.Replace("{0}", OrgCode);

                                        #endregion



                                        #region 生产订单子表下面的子表
                                        // Non-empty only when at least one material was staged;
                                        // then the header SQL and the material SQL run together as
                                        // one call.
                                        if (bodyid != "")
                                        {
                                            // Same Colspan construction for materials, with its
                                            // own #TempExtension; as with the header, the RETURN
                                            // ends the batch if #TempBOM is empty.
                                            bodyid += @" update #TempBOM set Colspan=isNULL(ProjectCode,'')+'~'+isNULL(cBatch,'')+'~'+isNULL(Version,'')+'~'+isNULL(Brand,'')+'~'+isNULL(cFree1,'')+'~'+isnull(cFree2,'')+'~'+isnull(cFree3,'')+'~'+isnull(cFree4,'')+'~'+isnull(cFree5,'')+'~'+isnull(cFree6,'')+'~'+isnull(cFree7,'')+'~'+isnull(cFree8,'')+'~'+isnull(cFree9,'')+'~'+isnull(cFree10,'')
select distinct
Colspan,ProjectCode,cFree1,cFree2,cFree3,cFree4,cFree5,cFree6,cFree7,cFree8,cFree9,cFree10,WorkPoint,cBatch,version ,brand
INTO #TempExtension
from  #TempBOM

        IF NOT EXISTS(SELECT * FROM #TempBOM)
        RETURN ";

                                            #region 插入扩展字段表
                                            // Same column mapping as the header's extension
                                            // insert, built again for the material staging table.
                                            Dictionary<string, string> setsical = new Dictionary<string, string>();
                                            setsical.Add("ID", "NEWID()");
                                            setsical.Add("BatchCode", "a.cBatch");
                                            setsical.Add("version", "a.version");
                                            setsical.Add("brand", "a.brand");
                                            setsical.Add("ProjectCode", "a.ProjectCode");
                                            setsical.Add("cFree1", "a.cFree1");
                                            setsical.Add("cFree2", "a.cFree2");
                                            setsical.Add("cFree3", "a.cFree3");
                                            setsical.Add("cFree4", "a.cFree4");
                                            setsical.Add("cFree5", "a.cFree5");
                                            setsical.Add("cFree6", "a.cFree6");
                                            setsical.Add("cFree7", "a.cFree7");
                                            setsical.Add("cFree8", "a.cFree8");
                                            setsical.Add("cFree9", "a.cFree9");
                                            setsical.Add("cFree10", "a.cFree10");
                                            setsical.Add("Colspan", "a.Colspan");
                                            setsical.Add("MTIME", "GETDATE()");
                                            setsical.Add("MUSER", "'job'");
                                            setsical.Add("MUSERName", "'job'");
                                            setsical.Add("WorkPoint", $"'{OrgCode}'");

                                            // Adds the materials' extension combinations that the
                                            // header part did not create for this WorkPoint.
                                            bodyid += ICSHelper.InsertSQL("ICSExtension", setsical) + $@" #TempExtension a
                                    LEFT JOIN ICSExtension b ON a.ProjectCode+'~'+a.cBatch+'~'+a.Version+'~'+a.Brand+'~'+a.cFree1+'~'+a.cFree2+'~'+a.cFree3+'~'+a.cFree4+'~'+a.cFree5+'~'+a.cFree6+'~'+a.cFree7+'~'+a.cFree8+'~'+a.cFree9+'~'+a.cFree10=b.Colspan and a.WorkPoint=b.WorkPoint
                                    WHERE b.Colspan IS NULL    ";
                                            #endregion

                                            // Line breaks keep the generated statements apart in
                                            // the batch text.
                                            bodyid += "\r\n";
                                            #region 监制子表和分录
                                            // Column mapping for the pick rows; the update uses
                                            // these keys and the insert adds more afterwards.
                                            Dictionary<string, string> setsic = new Dictionary<string, string>();

                                            setsic.Add("MODetailID", "a.MODetailID");
                                            setsic.Add("PickID", "a.PickID");
                                            setsic.Add("InvCode", "a.InvCode");
                                            setsic.Add("Sequence", "a.Sequence");
                                            // TRY_CAST gives NULL for a value that is not a
                                            // number, instead of stopping the batch with a
                                            // conversion error.
                                            setsic.Add("Quantity", "TRY_CAST(a.Quantity AS FLOAT)");
                                            setsic.Add("Amount", "TRY_CAST(a.Amount AS FLOAT)");
                                            setsic.Add("ParentPickID", "a.ParentPickID");
                                            setsic.Add("ParentQuantity", "a.ParentQuantity");
                                            setsic.Add("ParentAmount", "a.ParentAmount");

                                            setsic.Add("WHCode", "a.WHCode");
                                            setsic.Add("SupplyType", "a.SupplyType");
                                            setsic.Add("ExtensionID", "c.ID");


                                            // Updates pick rows already matched on PickID and
                                            // WorkPoint, taking ExtensionID from the extension row
                                            // with the same Colspan.
                                            bodyid += ICSHelper.UpdateSQL("b", setsic) + $@" #TempBOM a
                            INNER JOIN icsMOPick b ON a.PickID=b.PickID  and a.WorkPoint=b.WorkPoint
                            inner join ICSExtension c on a.Colspan=c.Colspan   and a.WorkPoint=c.WorkPoint
                            WHERE a.WorkPoint='{OrgCode}' ";



                                            // Added after the update was built, so existing pick
                                            // rows keep their ID, WorkPoint, MTIME and
                                            // IssueQuantity, and only new rows get these values.
                                            setsic.Add("ID", "NEWID()");
                                            setsic.Add("MUSER", "'job'");
                                            setsic.Add("MUSERName", "'job'");
                                            setsic.Add("WorkPoint", $"'{OrgCode}'");
                                            setsic.Add("MTIME", "a.MTIME");
                                            setsic.Add("IssueQuantity", "a.IssueQuantity");

                                            bodyid += "\r\n";

                                            // Inserts materials that have no pick row yet
                                            // (b.PickID IS NULL) for this site.
                                            bodyid += ICSHelper.InsertSQL("icsMOPick", setsic) + $@"  #TempBOM a
                            LEFT JOIN icsMOPick b ON a.PickID=b.PickID  and a.WorkPoint=b.WorkPoint
                            inner join ICSExtension c on a.Colspan=c.Colspan   and a.WorkPoint=c.WorkPoint
                            WHERE b.PickID IS NULL  and a.WorkPoint='{OrgCode}' 
                            ";

                                            // Material staging is dropped the same way as the
                                            // header staging.
                                            bodyid += " DROP TABLE #TempBOM ";
                                            #endregion



                                            // The isin=1 flag is the last statement, so it is
                                            // written after the order's header, material and
                                            // extension rows in the same batch.
                                            bodyid += "  DROP TABLE #TempExtension  update " + CESC + ".DBO.ICSMoList set isin = 1 WHERE OrgCode = '" +
                                            OrgCode + "' and ysid = '" + SqlEscape(ID) + "' ";
                                            // Needed because bodyid is joined on after the header
                                            // text had its own Replace; "{0}" in the material text
                                            // becomes OrgCode here.
                                            bodyid = bodyid.Replace("{0}", OrgCode);
                                            selradatabaselist += bodyid;

                                            // The header part and the material part go to the
                                            // database in one call.
                                            ICSHelper.ExecuteDate(connStr, selradatabaselist);
                                        }
                                        else
                                        {
                                            // With no materials, only the header SQL runs, followed by
                                            // the isin=1 flag. An order without product lines has no
                                            // #TempMO, so the flag runs on its own.
                                            selradatabaselist = (i == 0 ? "" : selradatabaselist) + $"   update " + CESC + ".DBO.ICSMoList set isin = 1 WHERE OrgCode = '" + OrgCode + "' and ysid = '" + SqlEscape(ID) + "' ";


                                            // Runs the header SQL plus the flag, or just the flag
                                            // when the order had no product lines.
                                            ICSHelper.ExecuteDate(connStr, selradatabaselist);



                                        }
                                        #endregion


                                    }

                              

                                }
                                else
                                {
                                    // Any code other than 200 also sets isin=1, storing the
                                    // service's message in MSG, so the order is not fetched again
                                    // until the flag is reset.
                                    selradatabaselist = $" update " + CESC + ".DBO.ICSMoList set isin=1,MSG='" + SqlEscape(jo["message"].ToString()) + "' WHERE OrgCode='" +
                                        OrgCode + "' and ysid='" + SqlEscape(ID) + "' ";
                                    ICSHelper.ExecuteDate(connStr, selradatabaselist);
                                }

                            }
                            catch (Exception ex)
                            {
                                // Per-order catch: the failure is logged, isin stays 0, and the
                                // next order is processed.
                                log.Error(ex.ToString());
                            }
                        }
                      
                    }
                }
              

            }
            catch (Exception ex)
            {
                // Reached when setup fails, for example getting the token, the URL or the site
                // list, which ends this run without processing any order.
                log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Doubles each single quote so a value can sit between quotes in the SQL text, e.g. a'b
        /// becomes a''b; null stays null.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value?.Replace("'", "''");
        }


        /// <summary>
        /// Plain field holder: paging values, a begin and end time, and a nested DYSs.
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
        /// Holds only a pubts string.
        /// </summary>
        public class DYSs
        {
            public string pubts;
        }
        /// <summary>
        /// Pairs an id with an orgId string.
        /// </summary>
        public class DetilBody
        {
            public string id;
            public string orgId;
        }
        /// <summary>
        /// Pairs an ID with a WorkPointID string.
        /// </summary>
        public class InvList
        {
            public string ID;
            public string WorkPointID;
        }
    }
}
