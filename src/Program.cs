/*
 * Pulls pending picking requisitions for each work point from a staging list, fetches each one
 * from a remote REST service, and writes only its excess lines into ICSMOReplenishment. It also
 * adds ICSExtension rows for new attribute combinations. The Quartz entry point takes a static
 * lock and calls the parameterless Execute, which fetches one access token for the run. Each
 * excess line is one SQL batch that also marks the staging row isin=1. A requisition with no
 * excess lines, or whose processing throws, stays at isin=0 and is fetched again on the next run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using log4net;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Web;
using Quartz;
using System.Data.SqlTypes;
using System.Globalization;

namespace BrilaTro.FromERP.YS
{
    /// <summary>
    /// Implements Quartz IJob. Its lock object belongs to this class alone, so it does not
    /// serialize against other job classes.
    /// </summary>
    public class ICSMOReplenishmentNEW : IJob
    {
        /// <summary>
        /// Static, so overlapping triggers of this job in one process take turns.
        /// </summary>
        private static object key = new object();
        private static log4net.ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Always returns a completed task; failures are only logged.
        /// </summary>
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {
                // Covers the whole sync, HTTP calls included, so a slow run holds back the next
                // trigger.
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
        /// Called directly, this runs without the entry point's lock.
        /// </summary>
        public void Execute()
        {

            try
            {
                // Used as the database part of names such as value.DBO.ICSMaterialPICKList.
                string CESCDB = ICSHelper.GetCESCConnectString();
                string rul = "";

                string ACCESS_TOKEN = "";

                // One token serves every request in this run.
                ACCESS_TOKEN = YSHepler.GetToken();

                rul = YSHepler.GetSELECTURL();

                Dictionary<string, string> myParametersLogin = new Dictionary<string, string>();
                string ConnectString = ICSHelper.GetConnectString();
                string NamespaceRul = this.GetType().Namespace;

                // Each row's WorkPointCode filters the staging list and tags every row written for
                // that point.
                DataTable Datable = ICSHelper.GetERPDB(ConnectString);
                foreach (DataRow iRow in Datable.Rows)
                {
                    var workcode = iRow["WorkPointCode"].ToString();

                    // Reads requisitions still at isin=0; they leave this set only through the
                    // non-200 branch or an excess line's batch.
                    string sql = " SELECT * FROM " + CESCDB + ".DBO.ICSMaterialPICKList WHERE OrgCode='" + workcode + "' and isin=0";

                    var BodylistDate=  ICSHelper.ExecuteTable(ConnectString, sql);
                    if (BodylistDate!=null&&BodylistDate.Rows.Count>0)
                    {
                        foreach (DataRow item in BodylistDate.Rows)
                        {
                            // An exception on one requisition is logged by the matching catch;
                            // that row keeps isin=0 while the loop continues.
                            try
                            {
                                string YSID= item["YSID"].ToString();
                                string Org = item["Org"].ToString();
                                // Waits one second per requisition before its detail request.
                                System.Threading.Thread.Sleep(1000);



                                var bodylistJosnozx = YSHepler.PostByTokenGet(rul + "/yonbip/scm/pickingrequisition/detail?access_token=" + ACCESS_TOKEN + "&id=" + YSID, myParametersLogin, "");
                                var bodylistJosnobjx = JObject.Parse(bodylistJosnozx);
                                // A non-200 reply marks the row isin=1 with the service message in
                                // MSG, so it is not fetched again.
                                if (bodylistJosnobjx["code"].ToString() != "200")
                                {
                                    sql = " update " + CESCDB + ".DBO.ICSMaterialPICKList set isin=1,MSG='" + SqlText(bodylistJosnobjx["message"].ToString()) + "' WHERE OrgCode='" + workcode + "' and ysid='" + SqlText(YSID) + "' ";
                                    ICSHelper.ExecuteDate(ConnectString, sql);
                                    continue;
                                }
                                // Lines without the excess flag set produce no SQL at all.
                                foreach (JObject Lines in bodylistJosnobjx["data"]["requisitionDetail"])
                                {
                                    //是不是超额 
                                    var isExcess = Convert.ToBoolean((Lines["isExcess"]).ToString());
                                    // Convert.ToBoolean accepts "True" or "False" text. A line
                                    // without isExcess makes the ToString call above throw, which
                                    // the per-row catch handles.
                                    if (isExcess)
                                    {
                                        var fxCode = "";
                                        // The warehouse code is looked up only when warehouseId is
                                        // present; otherwise WHCode is written empty. These
                                        // requests have no pause between them, so several excess
                                        // lines make back-to-back calls.
                                        if (Lines["warehouseId"] != null)
                                        {
                                            var bodylistJosnw = YSHepler.PostByTokenGet(rul + "/yonbip/digitalModel/warehouse/detail?access_token=" + ACCESS_TOKEN + "&id=" + Lines["warehouseId"].ToString(), myParametersLogin, "");
                                            var bodylistJosnobj = JObject.Parse(bodylistJosnw);
                                            fxCode = (bodylistJosnobj["data"]["code"]).ToString();
                                        }
                                        var NOTICEnumber = (bodylistJosnobjx["data"] != null && bodylistJosnobjx["data"]["code"] != null) ? (bodylistJosnobjx["data"]["code"]).ToString() : "";
                                        var BLOCK = (Lines["lineno"] != null) ? (Lines["lineno"]).ToString() : "";
                                        var Operator = (bodylistJosnobjx["data"] != null && bodylistJosnobjx["data"]["modifier"] != null) ? (bodylistJosnobjx["data"]["modifier"]).ToString() : "";
                                        // Missing quantities default to "0" for SqlNumber; text
                                        // that is not numeric throws.
                                        var qty = (Lines["quantity"] != null) ? (Lines["quantity"]).ToString() : "0";
                                        var Qty = (Lines["auxiliaryQuantity"] != null) ? (Lines["auxiliaryQuantity"]).ToString() : "0";
                                        var STOCK_QTY = (Lines["stockQuantity"] != null) ? (Lines["stockQuantity"]).ToString() : "0";
                                        var ProCode = (Lines["materialCode"] != null) ? (Lines["materialCode"]).ToString() : "";
                                        var MUSER = (bodylistJosnobjx["data"] != null && bodylistJosnobjx["data"]["creator"] != null) ? (bodylistJosnobjx["data"]["creator"]).ToString() : "";
                                        var MTIME = (bodylistJosnobjx["data"] != null && bodylistJosnobjx["data"]["createTime"] != null) ? (bodylistJosnobjx["data"]["createTime"]).ToString() : "";

                                        var KEYID = (bodylistJosnobjx["data"][("id")] != null) ? (bodylistJosnobjx["data"][("id")]).ToString() : "";
                                        var BID = (Lines["id"] != null) ? (Lines["id"]).ToString() : "";
                                        var sourceid = (Lines["upcode"] != null) ? (Lines["upcode"]).ToString() : "";
                                        var sourceidline = (Lines["uplineno"] != null) ? (Lines["uplineno"]).ToString() : "";
                                        // Builds the one-row #TempPick with Status '2' and
                                        // DemandQuantity taken from stockQuantity. MUSER,
                                        // MUSERName and CreatePerson all come from the remote
                                        // creator.
                                        sql = @" 
                                            SELECT  '" + SqlText(KEYID) + "' AS ReplenishmentID ,'" + SqlText(NOTICEnumber) + "' AS ReplenishmentCode ,'" + SqlText(BID) + "' AS ReplenishmentDetailID ,'" + SqlText(BLOCK) + @"' AS Sequence,
                                            '" + SqlText(sourceid) + "' AS SourceCode ,'" + SqlText(sourceidline) + "' AS SourceSequence ,'" + SqlText(ProCode) + @"'  AS InvCode ," + SqlNumber(qty) + @"  AS Quantity ,
                                            " + SqlNumber(Qty) + @"  AS Amount ," + SqlNumber(STOCK_QTY) + " AS DemandQuantity,'" + SqlText(fxCode) + @"' AS WHCode ,'2'  AS Status ,
                                            '" + SqlText(MUSER) + "' AS MUSER,'" + SqlText(MUSER) + "' AS MUSERName,'" + SqlText(MUSER) + "' as CreatePerson,'" + SqlText(MTIME) + "' as CreateDateTime,'" + SqlText(MTIME) + @"' AS MTIME ,
                                            '' AS ORDERNO ,'' AS DepCode,'' ProjectCode,'' cBatch,'' version ,'' brand,'' as cFree1,'' as cFree2,'' as cFree3,'' as cFree4,'' as cFree5,'' as cFree6,'' as cFree7,'' as cFree8,'' as cFree9,'' as cFree10,CAST('' AS NVARCHAR(500)) as Colspan,'" + workcode + @"' WorkPoint    INTO #TempPick   ";
                                        // Colspan is the 14 attribute fields joined by '~'; here
                                        // they are all empty, so it is thirteen tildes. The
                                        // distinct rows go to #TempExtension.
                                        sql += @"  
                                    update #TempPick set Colspan=isNULL(ProjectCode,'')+'~'+isNULL(cBatch,'')+'~'+isNULL(Version,'')+'~'+isNULL(Brand,'')+'~'+isNULL(cFree1,'')+'~'+isnull(cFree2,'')+'~'+isnull(cFree3,'')+'~'+isnull(cFree4,'')+'~'+isnull(cFree5,'')+'~'+isnull(cFree6,'')+'~'+isnull(cFree7,'')+'~'+isnull(cFree8,'')+'~'+isnull(cFree9,'')+'~'+isnull(cFree10,'')
                                    select distinct
                                    Colspan,ProjectCode,cFree1,cFree2,cFree3,cFree4,cFree5,cFree6,cFree7,cFree8,cFree9,cFree10,WorkPoint,cBatch,version ,brand
                                    INTO #TempExtension
                                    from  #TempPick
                                            IF NOT EXISTS(SELECT * FROM #TempPick)
                                            RETURN  ";

                                        // Maps ICSExtension columns to expressions; the joined
                                        // source table follows InsertSQL's text directly.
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
                                        // Adds an extension row only when this Colspan is new for
                                        // the work point.
                                        sql += ICSHelper.InsertSQL("ICSExtension", insertpar3) + @"#TempExtension a
                            LEFT JOIN ICSExtension b ON a.ProjectCode+'~'+a.cBatch+'~'+a.Version+'~'+a.Brand+'~'+a.cFree1+'~'+a.cFree2+'~'+a.cFree3+'~'+a.cFree4+'~'+a.cFree5+'~'+a.cFree6+'~'+a.cFree7+'~'+a.cFree8+'~'+a.cFree9+'~'+a.cFree10=b.Colspan  and a.WorkPoint=b.WorkPoint
                            WHERE b.Colspan IS NULL  ";
                                        // Serves first as the update's SET list and then, with two
                                        // more keys, as the insert's column list.
                                        Dictionary<string, string> wherepar2 = new Dictionary<string, string>();
                                        wherepar2.Add("ReplenishmentCode", "a.ReplenishmentCode");
                                        wherepar2.Add("Sequence", "a.Sequence");
                                        wherepar2.Add("SourceCode", "a.SourceCode");
                                        wherepar2.Add("SourceSequence", "a.SourceSequence");
                                        wherepar2.Add("InvCode", "a.InvCode");
                                        wherepar2.Add("Quantity", "a.Quantity");
                                        wherepar2.Add("Amount", "a.Amount");
                                        wherepar2.Add("WHCode", "a.WHCode");
                                        // Type is always written as the literal 1.
                                        wherepar2.Add("Type", "1");
                                        wherepar2.Add("Status", "a.Status");
                                        wherepar2.Add("CreatePerson", "a.CreatePerson");
                                        wherepar2.Add("CreateDateTime", "a.CreateDateTime");
                                        wherepar2.Add("ReplenishmentID", "a.ReplenishmentID");
                                        wherepar2.Add("ReplenishmentDetailID", "a.ReplenishmentDetailID");
                                        wherepar2.Add("ExtensionID", "c.ID");
                                        wherepar2.Add("MUSER", "a.MUSER");
                                        wherepar2.Add("MUSERName", "a.MUSERName");
                                        wherepar2.Add("MTIME", "a.MTIME");
                                        wherepar2.Add("WorkPoint", "'" + workcode + "'");
                                        // Refreshes a replenishment row that already has this
                                        // ReplenishmentDetailID at the work point. IssueQuantity
                                        // is not in this list, so an existing row keeps its value.
                                        sql += ICSHelper.UpdateSQL("b", wherepar2) + @" #TempPick a
                                INNER JOIN ICSMOReplenishment b ON a.ReplenishmentDetailID=b.ReplenishmentDetailID  and a.WorkPoint=b.WorkPoint
     inner join ICSExtension c on a.Colspan=c.Colspan  and a.WorkPoint=c.WorkPoint
                                WHERE a.WorkPoint='" + workcode + @"' ";
                                        // Added after the update text, so only new rows get a
                                        // fresh ID and an IssueQuantity that starts at
                                        // DemandQuantity.
                                        wherepar2.Add("ID", "NEWID()");
                                        wherepar2.Add("IssueQuantity", "a.DemandQuantity");
                                        // Inserts only when no row with this ReplenishmentDetailID
                                        // exists; the inner join relies on the extension row
                                        // created earlier in the batch.
                                        sql += ICSHelper.InsertSQL("ICSMOReplenishment", wherepar2) + @"  #TempPick a
                                LEFT JOIN ICSMOReplenishment b ON a.ReplenishmentDetailID=b.ReplenishmentDetailID  and a.WorkPoint=b.WorkPoint
            inner join ICSExtension c on a.Colspan=c.Colspan   and a.WorkPoint=c.WorkPoint
                                WHERE b.ID IS NULL and a.WorkPoint='" + workcode + @"' ";
                                        // The staging update sits inside each excess line's batch,
                                        // so it commits together with that line's writes. Three
                                        // excess lines run it three times, and a requisition with
                                        // none never reaches it.
                                        sql += @" DROP TABLE #TempPick   DROP TABLE #TempExtension  update " + CESCDB + ".DBO.ICSMaterialPICKList set isin=1 WHERE OrgCode='" + workcode + "' and ysid='" + SqlText(YSID) + "' ";
                                        // Every {0} in the assembled text becomes the work point
                                        // code.
                                        sql = sql.Replace("{0}", workcode);
                                        ICSHelper.ExecuteDate(ConnectString, sql);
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
            }
            catch (Exception ex)
            {
                // Errors before the per-row try, such as in the token, work point or staging-list
                // queries, end the run.
                log.Error(ex.ToString());
            }




        }

        /// <summary>
        /// Doubles single quotes for use inside '...' literals, so a'b becomes a''b; null becomes
        /// an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// The invariant culture keeps '.' as the decimal point: "12" returns "12", while "1,5"
        /// throws FormatException and ends the current requisition.
        /// </summary>
        private static string SqlNumber(string value)
        {
            return decimal.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }



        /// <summary>
        /// Paging fields and a begin/end time pair; simple nests a DYSs.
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
        /// Holds an id and an orgId string pair.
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
