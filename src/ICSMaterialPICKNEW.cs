/*
 * Copies picking requisitions from the YS web API into ICSMOApply, working one org at a time. It
 * only picks up requisitions still marked isin=0 in ICSMaterialPICKList. As in the issue job, the
 * Quartz entry point locks a static key and runs a parameterless Execute that walks orgs, pending
 * list rows and then the requisitionDetail lines of each reply. If the reply reports _emptyResult,
 * the list row is deleted; a non-200 reply sets it to isin=1 with the message. Each non-excess
 * line runs one batch that fills #TempPick, adds missing ICSExtension keys, updates or inserts
 * ICSMOApply rows and marks the list row isin=1.
 */
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Globalization;
namespace BrilaTro.FromERP.YS
{
    /// <summary>
    /// YS选单按钮
    /// </summary>
    public class ICSMaterialPICKNEW : IJob
    {
        /// <summary>
        /// One static lock object for all instances of ICSMaterialPICKNEW; two triggers of this job
        /// run one after the other, not side by side.
        /// </summary>
        private static object key = new object();
        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The scheduler always receives a completed task, because errors are logged here instead
        /// of being rethrown.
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
            catch (Exception err)
            {
                log.Error(err.ToString());
            }
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Holds no lock of its own; only the Quartz entry point serializes calls.
        /// </summary>
        public void Execute()
        {
            try
            {
                // Used as the database qualifier in CESC.DBO.ICSMaterialPICKList for the select,
                // delete and update statements.
                string CESC = ICSHelper.GetCESCConnectString();
                string http = ""; //url
                string token = "";//token
                // One token per run serves the requisition, warehouse and every later request.
                token = YSHepler.GetToken();
                http = YSHepler.GetSELECTURL();
                Dictionary<string, string> head = new Dictionary<string, string>();
                string ConnectionString = ICSHelper.GetConnectString();
                string Namespace = this.GetType().Namespace;
                // WorkPointCode of each org row filters the list and is stamped as WorkPoint on
                // the written rows.
                foreach (DataRow org in ICSHelper.GetERPDB(ConnectionString).Rows)
                {
                    string OrgCode = org["WorkPointCode"].ToString();
                    string shuju = "SELECT * FROM " + CESC + ".DBO.ICSMaterialPICKList WHERE OrgCode='" + OrgCode + "' and isin=0";
                    DataTable sj = ICSHelper.ExecuteTable(ConnectionString, shuju);
                    // A null table or zero pending rows skips the org.
                    if (sj != null && sj.Rows.Count > 0)
                    {
                        foreach (DataRow dr in sj.Rows)
                        {
                            // Errors in one requisition are logged without stopping the rest; its
                            // list row keeps its current state.
                            try
                            {
                                string YSID = dr["YSID"].ToString();
                                string Org = dr["Org"].ToString();
                                // Each requisition waits one second first, so 20 pending rows take
                                // at least 20 seconds.
                                Thread.Sleep(1000);
                                JObject reutnr = JObject.Parse(YSHepler.PostByTokenGet(http + "/yonbip/scm/pickingrequisition/detail?access_token=" + token + "&id=" + YSID, head, ""));

                                // Only the text "200" counts as success.
                                if (reutnr["code"].ToString() == "200")
                                {
                                    // The row is deleted rather than flagged, so it leaves the
                                    // list table entirely.
                                    if (reutnr["data"]["_emptyResult"] != null)
                                    {
                                        //YS中不存在该单据，直接删除
                                        shuju = @" DELETE " + CESC + ".DBO.ICSMaterialPICKList  WHERE OrgCode='" + OrgCode + "' and ysid='" + YSID + "' ";
                                        ICSHelper.ExecuteDate(ConnectionString, shuju);
                                    }
                                    else
                                    {
                                        // Each requisitionDetail element is one line.
                                        foreach (JToken jt in reutnr["data"]["requisitionDetail"])
                                        {
                                            JObject data4 = (JObject)jt;
                                            //是多余材料则跳过
                                            if (!Convert.ToBoolean(data4["isExcess"].ToString()))
                                            {
                                                string Code4 = "";
                                                // The warehouse comes from each line's own
                                                // warehouseId, resolved to its code by a second
                                                // request; without it Code4 stays empty.
                                                if (data4["warehouseId"] != null)
                                                { 
                                                    Code4 = SqlText(JObject.Parse(YSHepler.PostByTokenGet(http + "/yonbip/digitalModel/warehouse/detail?access_token=" + token + "&id=" + data4["warehouseId"].ToString(), head, ""))["data"]["code"].ToString());
                                                }

                                                //关键属性
                                                string Code2 = reutnr["data"]?["code"] != null ? SqlText(reutnr["data"]["code"].ToString()) : "";
                                                string JC2 = data4["lineno"] != null ? SqlText(data4["lineno"].ToString()) : "";
                                                string MUSER = reutnr["data"]?["modifier"] != null ? reutnr["data"]["modifier"].ToString() : "";
                                                // quantity, auxiliaryQuantity and stockQuantity
                                                // default to "0" when missing; SqlNumber then
                                                // returns invariant text that can be spliced
                                                // unquoted.
                                                string Q2 = SqlNumber(data4["quantity"] != null ? data4["quantity"].ToString() : "0");
                                                string q2 = SqlNumber(data4["auxiliaryQuantity"] != null ? data4["auxiliaryQuantity"].ToString() : "0");
                                                // stockQuantity travels as DemandQuantity and seeds
                                                // IssueQuantity only on insert.
                                                string q0 = SqlNumber(data4["stockQuantity"] != null ? data4["stockQuantity"].ToString() : "0");
                                                string INV2 = data4["materialCode"] != null ? SqlText(data4["materialCode"].ToString()) : "";
                                                // The creator fills MUSER, MUSERName and
                                                // CreatePerson in #TempPick.
                                                string CP = reutnr["data"]?["creator"] != null ? reutnr["data"]["creator"].ToString().Replace("'", "''") : "";
                                                string pm = reutnr["data"]?["createTime"] != null ? SqlText(reutnr["data"]["createTime"].ToString()) : "";
                                                string id = reutnr["data"]["id"] != null ? SqlText(reutnr["data"]["id"].ToString()) : "";
                                                string ids = data4["id"] != null ? SqlText(data4["id"].ToString()) : "";
                                                string upcode = data4["upcode"] != null ? SqlText(data4["upcode"].ToString()) : "";
                                                // SourceSequence is taken from
                                                // sourceOrderProductRowno.
                                                string uplineno = data4["sourceOrderProductRowno"] != null ? SqlText(data4["sourceOrderProductRowno"].ToString()) : "";

                                                // One-row #TempPick from literals: Status is fixed
                                                // at '2' and MTIME repeats createTime. Type is
                                                // derived from the quantity, so 5 gives '1' while 0
                                                // or -3 gives '0'.
                                                shuju = @"SELECT  '" + id + @"' AS ApplyID ,'" + Code2 + @"' AS ApplyCode ,'" + ids + @"' AS ApplyDetailID ,'" + JC2 + @"' AS Sequence,
                                            '" + upcode + @"' AS SourceCode ,'" + uplineno + @"' AS SourceSequence ,'" + INV2 + @"'  AS InvCode ," + Q2 + @"  AS Quantity ,
                                            " + q2 + @"  AS Amount ," + q0 + @" AS DemandQuantity,'" + Code4 + @"' AS WHCode ,'2'  AS Status ,
                                            '" + CP + @"' AS MUSER,'" + CP + @"' AS MUSERName,'" + CP + @"' as CreatePerson,'" + pm + @"' as CreateDateTime,
                                            '" + pm + @"' AS MTIME ,'' AS ORDERNO ,'' AS DepCode,'' ProjectCode,'' cBatch,'' version ,'' brand,'' as cFree1,
                                            '' as cFree2,'' as cFree3,'' as cFree4,'' as cFree5,'' as cFree6,'' as cFree7,'' as cFree8,'' as cFree9,'' as cFree10,
                                            CAST('' AS NVARCHAR(500)) as Colspan,'" + OrgCode + "' WorkPoint,(case when " + Q2 + @">0 then '1' else '0' end) Type   INTO #TempPick   ";

                                                // Colspan is the 14 property columns joined by '~';
                                                // with all of them empty the key is 13 tildes.
                                                // #TempExtension keeps one row per distinct key, and
                                                // the batch ends before writing when #TempPick is
                                                // empty.
                                                shuju += @"  
                                    update #TempPick set Colspan=isNULL(ProjectCode,'')+'~'+isNULL(cBatch,'')+'~'+isNULL(Version,'')+'~'+isNULL(Brand,'')+'~'+isNULL(cFree1,'')+'~'+isnull(cFree2,'')+'~'+isnull(cFree3,'')+'~'+isnull(cFree4,'')+'~'+isnull(cFree5,'')+'~'+isnull(cFree6,'')+'~'+isnull(cFree7,'')+'~'+isnull(cFree8,'')+'~'+isnull(cFree9,'')+'~'+isnull(cFree10,'')
                                    select distinct
                                    Colspan,ProjectCode,cFree1,cFree2,cFree3,cFree4,cFree5,cFree6,cFree7,cFree8,cFree9,cFree10,WorkPoint,cBatch,version ,brand
                                    INTO #TempExtension
                                    from  #TempPick
                                            IF NOT EXISTS(SELECT * FROM #TempPick)
                                            RETURN  ";
                                                // ICSExtension column map: a new NEWID() for each
                                                // key row, property columns from #TempExtension,
                                                // 'job' as the modifying user and GETDATE() as
                                                // MTIME.
                                                Dictionary<string, string> ExtensionIn = new Dictionary<string, string>();
                                                ExtensionIn.Add("ID", "NEWID()");
                                                ExtensionIn.Add("BatchCode", "a.cBatch");
                                                ExtensionIn.Add("version", "a.version");
                                                ExtensionIn.Add("brand", "a.brand");
                                                ExtensionIn.Add("ProjectCode", "a.ProjectCode");
                                                ExtensionIn.Add("cFree1", "a.cFree1");
                                                ExtensionIn.Add("cFree2", "a.cFree2");
                                                ExtensionIn.Add("cFree3", "a.cFree3");
                                                ExtensionIn.Add("cFree4", "a.cFree4");
                                                ExtensionIn.Add("cFree5", "a.cFree5");
                                                ExtensionIn.Add("cFree6", "a.cFree6");
                                                ExtensionIn.Add("cFree7", "a.cFree7");
                                                ExtensionIn.Add("cFree8", "a.cFree8");
                                                ExtensionIn.Add("cFree9", "a.cFree9");
                                                ExtensionIn.Add("cFree10", "a.cFree10");
                                                ExtensionIn.Add("Colspan", "a.Colspan");
                                                ExtensionIn.Add("MTIME", "GETDATE()");
                                                ExtensionIn.Add("MUSER", "'job'");
                                                ExtensionIn.Add("MUSERName", "'job'");
                                                ExtensionIn.Add("WorkPoint", "'" + OrgCode + "'");
                                                // Adds only keys this WorkPoint lacks; the
                                                // ICSMOApply joins below need the key row to exist,
                                                // or the line would be left out.
                                                shuju += ICSHelper.InsertSQL("ICSExtension", ExtensionIn) + @"#TempExtension a
                            LEFT JOIN ICSExtension b ON a.ProjectCode+'~'+a.cBatch+'~'+a.Version+'~'+a.Brand+'~'+a.cFree1+'~'+a.cFree2+'~'+a.cFree3+'~'+a.cFree4+'~'+a.cFree5+'~'+a.cFree6+'~'+a.cFree7+'~'+a.cFree8+'~'+a.cFree9+'~'+a.cFree10=b.Colspan  and a.WorkPoint=b.WorkPoint
                            WHERE b.Colspan IS NULL  ";


                                                // Shared by the update and the insert; unlike the
                                                // issue job, MUSER and MUSERName come from the
                                                // requisition's creator.
                                                Dictionary<string, string> PickList = new Dictionary<string, string>();
                                                PickList.Add("ApplyCode", "a.ApplyCode");
                                                PickList.Add("Sequence", "a.Sequence");
                                                PickList.Add("SourceCode", "a.SourceCode");
                                                PickList.Add("SourceSequence", "a.SourceSequence");
                                                PickList.Add("InvCode", "a.InvCode");
                                                PickList.Add("Quantity", "a.Quantity");
                                                PickList.Add("Amount", "a.Amount");
                                                PickList.Add("WHCode", "a.WHCode");
                                                PickList.Add("Type", "a.Type");
                                                PickList.Add("Status", "a.Status");
                                                PickList.Add("CreatePerson", "a.CreatePerson");
                                                PickList.Add("CreateDateTime", "a.CreateDateTime");
                                                PickList.Add("ApplyID", "a.ApplyID");
                                                PickList.Add("ApplyDetailID", "a.ApplyDetailID");
                                                PickList.Add("ExtensionID", "c.ID");
                                                PickList.Add("MUSER", "a.MUSER");
                                                PickList.Add("MUSERName", "a.MUSERName");
                                                PickList.Add("MTIME", "a.MTIME");
                                                PickList.Add("WorkPoint", "'" + OrgCode + "'");

                                                // Refreshes ICSMOApply rows that already carry this
                                                // ApplyDetailID for the org, taking ExtensionID from
                                                // the matched key row.
                                                shuju += ICSHelper.UpdateSQL("b", PickList) + @" #TempPick a
                                INNER JOIN ICSMOApply b ON a.ApplyDetailID=b.ApplyDetailID  and a.WorkPoint=b.WorkPoint
     inner join ICSExtension c on a.Colspan=c.Colspan  and a.WorkPoint=c.WorkPoint
                                WHERE a.WorkPoint='" + OrgCode + "' ";

                                                // Added after the update text, so existing rows keep
                                                // their ID and IssueQuantity; a new row starts with
                                                // IssueQuantity equal to DemandQuantity.
                                                PickList.Add("ID", "NEWID()");
                                                PickList.Add("IssueQuantity", "a.DemandQuantity");

                                                // b.ID IS NULL keeps only lines with no ICSMOApply
                                                // row; since the update ran first, a second pass
                                                // over the same line updates rather than duplicates.
                                                shuju += ICSHelper.InsertSQL("ICSMOApply", PickList) + @"  #TempPick a
                                LEFT JOIN ICSMOApply b ON a.ApplyDetailID=b.ApplyDetailID  and a.WorkPoint=b.WorkPoint
            inner join ICSExtension c on a.Colspan=c.Colspan   and a.WorkPoint=c.WorkPoint
                                WHERE b.ID IS NULL and a.WorkPoint='" + OrgCode + @"' ";
                                                //修改关联表
                                                shuju += @" DROP TABLE #TempPick   DROP TABLE #TempExtension  update " + CESC + ".DBO.ICSMaterialPICKList set isin=1 WHERE OrgCode='" + OrgCode + "' and ysid='" + YSID + "' ";
                                                // The isin=1 update sits inside each line's batch,
                                                // so the first non-excess line sets the flag; a
                                                // requisition with only excess lines is never set to
                                                // isin=1 here. Any {0} is then replaced with the org
                                                // code.
                                                shuju = shuju.Replace("{0}", OrgCode);
                                                ICSHelper.ExecuteDate(ConnectionString, shuju);
                                            }
                                        }
                                    }

                                }
                                else
                                {
                                    // An error reply sets isin=1 and stores the message with
                                    // quotes doubled, so the row is not requested again.
                                    shuju = @" update " + CESC + ".DBO.ICSMaterialPICKList set isin=1,MSG='" + reutnr["message"].ToString().Replace("'", "''") + @"' WHERE OrgCode='" + OrgCode + "' and ysid='" + YSID + "' ";
                                    ICSHelper.ExecuteDate(ConnectionString, shuju);
                                }

                            }
                            catch (Exception err)
                            {
                                log.Error(err.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Failures before or around the org loop end the whole run after logging.
                log.Error(err.ToString());
            }
        }

        /// <summary>
        /// Doubles single quotes, turning it's into it''s; the input comes from ToString() and is
        /// never null.
        /// </summary>
        private static string SqlText(string value)
        {
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Current-culture parse with exponents allowed, invariant output: "0,25" under a comma
        /// culture gives "0.25", and "1E1" gives "10".
        /// </summary>
        private static string SqlNumber(string value)
        {
            return decimal.Parse(value, NumberStyles.Float, CultureInfo.CurrentCulture).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Field holders: DYS has paging fields, a beginTime/endTime pair and a DYSs with pubts;
        /// DetilBody and InvList pair two id strings.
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
