/*
 * Copies production material-out documents from the YS web API into ICSMOIssue, working one org at
 * a time. It only picks up documents whose ICSMOIssueList row still has isin=0. The Quartz entry
 * point holds a static lock and calls the parameterless Execute. That method walks the orgs from
 * ICSHelper.GetERPDB, then each pending list row, then the materOuts lines of each fetched
 * document. Each line becomes one SQL batch: a one-row #TempRd, inserts for any missing
 * ICSExtension keys, an update of matching ICSMOIssue rows and an insert of new ones. After a
 * document's lines are processed, the list row is set to isin=1; a non-200 reply is flagged isin=1
 * too, with its message stored.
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
    /// YS生产领料单
    /// </summary>
    public class ICSMOIssueNEW : IJob
    {
        /// <summary>
        /// Static, so every instance of ICSMOIssueNEW shares this one lock object: runs of this job
        /// never overlap inside the process, while other job classes lock on their own key.
        /// </summary>
        private static object key = new object();
        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Ignores the context and always returns a completed task, so an exception is logged here
        /// and never reaches the scheduler.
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
        /// Can be called without the scheduler, but then it runs outside the lock held by the
        /// Quartz entry point.
        /// </summary>
        public void Execute()
        {
            try
            {
                // The value is used as the database part of three-part names such as
                // CESC.DBO.ICSMOIssueList, so the list table is reached through ConnectionString
                // but named with this qualifier.
                string CESC = ICSHelper.GetCESCConnectString();
                string http = ""; //url
                string token = "";//token
                // The token and base URL are read once per run and reused for every detail and
                // warehouse request below.
                token = YSHepler.GetToken();
                http = YSHepler.GetSELECTURL();
                // Stays empty; it is passed as the header set on every GET.
                Dictionary<string, string> head = new Dictionary<string, string>();
                string ConnectionString = ICSHelper.GetConnectString();
                string Namespace = this.GetType().Namespace;
                // Each row is one org; its WorkPointCode filters the list table and is written as
                // WorkPoint on every ICSExtension and ICSMOIssue row the batch creates.
                foreach (DataRow org in ICSHelper.GetERPDB(ConnectionString).Rows)
                {
                    string OrgCode = org["WorkPointCode"].ToString();
                    // isin=0 marks a pending document; rows are set to 1 further down, after the
                    // lines are written or when the API replies with an error, and are then no
                    // longer selected.
                    string shuju = "SELECT * FROM " + CESC + ".DBO.ICSMOIssueList WHERE OrgCode='" + OrgCode + "' and isin=0";
                    DataTable sj = ICSHelper.ExecuteTable(ConnectionString, shuju);
                    if (sj != null && sj.Rows.Count > 0)
                    {
                        foreach (DataRow dr in sj.Rows)
                        {
                            // A failure here is logged and the loop moves to the next document;
                            // the list row keeps isin=0 and is fetched again on a later run.
                            try
                            {
                                string YSID = dr["YSID"].ToString();
                                string Org = dr["Org"].ToString();
                                // With the one-second pause per document, 30 pending rows for an
                                // org take at least 30 seconds.
                                Thread.Sleep(1000);
                                JObject reutnr = JObject.Parse(YSHepler.PostByTokenGet(http + "/yonbip/scm/materialout/detail?access_token=" + token + "&id=" + YSID, head, ""));

                                // The reply's code is compared as text; any other value goes to
                                // the else branch, which records the message.
                                if (reutnr["code"].ToString() == "200")
                                {
                                    // Each materOuts element is one document line, and each line
                                    // builds and runs its own batch.
                                    foreach (JToken jt in reutnr["data"]["materOuts"])
                                    {
                                        JObject data4 = (JObject)jt;

                                        string Code4 = "";
                                        // The warehouse id sits on the document header and is
                                        // resolved to its code by a second request; without it
                                        // Code4 stays empty.
                                        if (reutnr["data"]["warehouse"] != null)
                                        {
                                            Code4 = SqlText(JObject.Parse(YSHepler.PostByTokenGet(http + "/yonbip/digitalModel/warehouse/detail?access_token=" + token + "&id=" + reutnr["data"]["warehouse"].ToString(), head, ""))["data"]["code"].ToString());
                                        }

                                        // Values are escaped by doubling single quotes before they
                                        // are spliced into the SQL text; a missing field becomes
                                        // an empty string.
                                        string Code2 = reutnr["data"]?["code"] != null ? SqlText(reutnr["data"]["code"].ToString()) : "";
                                        string JC2 = data4["lineno"] != null ? SqlText(data4["lineno"].ToString()) : "";
                                        // When qty is missing the empty string reaches
                                        // decimal.Parse, which throws FormatException; the per-row
                                        // catch logs it and the list row stays pending.
                                        string Q2 = SqlNumber(data4["qty"] != null ? data4["qty"].ToString() : "");
                                        string q2 = SqlNumber(data4["subQty"] != null ? data4["subQty"].ToString() : "0");
                                        string INV2 = data4["product_cCode"] != null ? SqlText(data4["product_cCode"].ToString()) : "";
                                        string CP = reutnr["data"]?["creator"] != null ? reutnr["data"]["creator"].ToString().Replace("'", "''") : "";
                                        string pm = reutnr["data"]?["createTime"] != null ? SqlText(reutnr["data"]["createTime"].ToString()) : "";
                                        string id = reutnr["data"]["id"] != null ? SqlText(reutnr["data"]["id"].ToString()) : "";
                                        string ids = data4["id"] != null ? SqlText(data4["id"].ToString()) : "";
                                        string upcode = data4["upcode"] != null ? SqlText(data4["upcode"].ToString()) : "";
                                        string uplineno = data4["uplineno"] != null ? SqlText(data4["uplineno"].ToString()) : "";
                                        // MUSERName holds the header's modifyTime and ends up in
                                        // MTIME of ICSMOIssue.
                                        string MUSERName = reutnr["data"]?["modifyTime"] != null ? SqlText(reutnr["data"]["modifyTime"].ToString()) : "";
                                        string PickID = data4["firstsourceGrandchildrenId"] != null ? SqlText(data4["firstsourceGrandchildrenId"].ToString()) : ""; //选单ID                         

                                        // Builds #TempRd as a one-row table from literals. Q2 and
                                        // q2 are spliced unquoted, so they must be
                                        // invariant-culture numbers. All property columns are
                                        // empty, AppLyDetailID is null, and Type and Status are
                                        // fixed at '1'.
                                        shuju = @"select '" + Code2 + @"' as IssueCode,'" + JC2 + @"' as Sequence,'" + upcode + @"' as SourceCode,
                                        '" + uplineno + @"' as SourceSequence,'" + INV2 + @"' as InvCode," + Q2 + @" as Quantity," + q2 + @" as Amount,
                                        '" + Code4 + @"' as WHCode,'1' as Type,'1' as Status,'" + CP + @"' as CreatePerson,'" + pm + @"' as  CreateDateTime,
                                        '" + id + @"' as IssueID,'" + ids + @"' as IssueDetailID ,'" + MUSERName + @"' AS MTIME,'' ProjectCode,'' cBatch,'' version ,
                                        '' brand,'' as cFree1,'' as cFree2,'' as cFree3,'' as cFree4,'' as cFree5,'' as cFree6,'' as cFree7,'' as cFree8,'' as cFree9,
                                        '' as cFree10,CAST('' AS NVARCHAR(500)) as Colspan,'" + OrgCode + @"' as WorkPoint,'" + PickID + @"' PickID ,
                                        null AppLyDetailID INTO  #TempRd  ";

                                        // Colspan joins the 14 property columns with '~'. Here all
                                        // of them are empty, so the key is 13 tildes.
                                        // #TempExtension keeps the distinct keys, and IF NOT
                                        // EXISTS ends the batch before any write when #TempRd has
                                        // no rows.
                                        shuju += @"  
                                update #TempRd set Colspan=isNULL(ProjectCode,'')+'~'+isNULL(cBatch,'')+'~'+isNULL(Version,'')+'~'+isNULL(Brand,'')+'~'+isNULL(cFree1,'')+'~'+isnull(cFree2,'')+'~'+isnull(cFree3,'')+'~'+isnull(cFree4,'')+'~'+isnull(cFree5,'')+'~'+isnull(cFree6,'')+'~'+isnull(cFree7,'')+'~'+isnull(cFree8,'')+'~'+isnull(cFree9,'')+'~'+isnull(cFree10,'')
                                select distinct
                                Colspan,ProjectCode,cFree1,cFree2,cFree3,cFree4,cFree5,cFree6,cFree7,cFree8,cFree9,cFree10,WorkPoint,cBatch,version ,brand
                                INTO #TempExtension
                                from  #TempRd       
                                     
                                        IF NOT EXISTS(SELECT * FROM #TempRd)
                                        RETURN  ";
                                        // Maps ICSExtension columns to SQL expressions: a fresh
                                        // NEWID() for ID, the temp-table columns for the
                                        // properties, and fixed 'job' audit values.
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
                                        // The source table and join are appended right after the
                                        // InsertSQL text. The LEFT JOIN with b.Colspan IS NULL
                                        // inserts only keys this WorkPoint does not have yet.
                                        // Rebuilding the key from the parts without isnull matches
                                        // Colspan, because the parts are empty strings, not nulls.
                                        shuju += ICSHelper.InsertSQL("ICSExtension", ExtensionIn) + @"#TempExtension a
                        LEFT JOIN ICSExtension b ON a.ProjectCode+'~'+a.cBatch+'~'+a.Version+'~'+a.Brand+'~'+a.cFree1+'~'+a.cFree2+'~'+a.cFree3+'~'+a.cFree4+'~'+a.cFree5+'~'+a.cFree6+'~'+a.cFree7+'~'+a.cFree8+'~'+a.cFree9+'~'+a.cFree10=b.Colspan   and a.WorkPoint=b.WorkPoint
                        WHERE b.Colspan IS NULL   ";


                                        // Column-to-expression map shared by the update and the
                                        // insert below; ExtensionID comes from the ICSExtension
                                        // row joined as c.
                                        Dictionary<string, string> PickList = new Dictionary<string, string>();
                                        PickList.Add("IssueCode", "a.IssueCode");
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
                                        PickList.Add("IssueID", "a.IssueID");
                                        PickList.Add("IssueDetailID", "a.IssueDetailID");
                                        PickList.Add("PickID", "a.PickID");
                                        PickList.Add("AppLyDetailID", "a.AppLyDetailID");
                                        PickList.Add("ExtensionID", "c.ID");
                                        PickList.Add("MUSER", "'job'");
                                        PickList.Add("MUSERNAME", "'job'");
                                        PickList.Add("WorkPoint", "'" + OrgCode + "'");
                                        PickList.Add("MTIME", "a.MTIME");
                                        shuju += "\r\n";
                                        // Updates ICSMOIssue rows that already hold this
                                        // IssueDetailID for the org. The inner join to
                                        // ICSExtension needs the key row inserted just above;
                                        // without it the row would be dropped from both update and
                                        // insert.
                                        shuju += ICSHelper.UpdateSQL("b", PickList) + @" #TempRd a
                            INNER JOIN ICSMOIssue b ON a.IssueDetailID=b.IssueDetailID   and a.WorkPoint=b.WorkPoint
                            inner join ICSExtension c on a.Colspan=c.Colspan    and a.WorkPoint=c.WorkPoint
                            WHERE a.WorkPoint='" + OrgCode + "' ";

                                        // Added only after the update text is built, so an
                                        // existing row keeps its ID and IssueQuantity, while a new
                                        // row gets a fresh ID and IssueQuantity 0.
                                        PickList.Add("ID", "newid()");
                                        PickList.Add("IssueQuantity", "0");

                                        shuju += "\r\n";
                                        // Inserts only lines with no ICSMOIssue row yet. Because
                                        // the update runs first, a repeated run over the same line
                                        // refreshes the row instead of adding a second one.
                                        shuju += ICSHelper.InsertSQL("ICSMOIssue", PickList) + @"  #TempRd a
                            LEFT JOIN ICSMOIssue b ON a.IssueDetailID=b.IssueDetailID   and a.WorkPoint=b.WorkPoint
                            inner join ICSExtension c on a.Colspan=c.Colspan    and a.WorkPoint=c.WorkPoint
                            WHERE b.IssueDetailID IS NULL and a.WorkPoint='" + OrgCode + @"' 
                            ";
                                        //修改关联表
                                        shuju += @" DROP TABLE #TempRd   DROP TABLE #TempExtension ";
                                        // Every {0} left in the assembled text is replaced with
                                        // the org code before the batch is sent.
                                        shuju = shuju.Replace("{0}", OrgCode);
                                        ICSHelper.ExecuteDate(ConnectionString, shuju);


                                    }
                                    // Reached only when no line threw, so the document is set to
                                    // isin=1 after all its lines are written.
                                    ICSHelper.ExecuteDate(ConnectionString, @" update " + CESC + ".DBO.ICSMOIssueList set isin=1 WHERE OrgCode='" + OrgCode + "' and ysid='" + YSID + "' ");
                                }
                                else
                                {
                                    // Setting isin=1 on an error reply stops the document from
                                    // being fetched again; the message is kept in MSG with its
                                    // quotes doubled.
                                    shuju = @" update " + CESC + ".DBO.ICSMOIssueList set isin=1,MSG='" + reutnr["message"].ToString().Replace("'", "''") + @"' WHERE OrgCode='" + OrgCode + "' and ysid='" + YSID + "' ";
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
                // Catches failures outside the per-row handler, such as reading the token or org
                // list; the rest of the run is then skipped.
                log.Error(err.ToString());
            }
        }

        /// <summary>
        /// Doubles single quotes, so O'Neil becomes O''Neil inside a quoted SQL literal; callers
        /// only pass ToString() results.
        /// </summary>
        private static string SqlText(string value)
        {
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Parses with the current culture and allows exponents, then prints invariant text. Under
        /// a comma-decimal culture "1,5" becomes "1.5", and "2E3" becomes "2000". An empty string
        /// throws FormatException.
        /// </summary>
        private static string SqlNumber(string value)
        {
            return decimal.Parse(value, NumberStyles.Float, CultureInfo.CurrentCulture).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Plain field holders: DYS carries pageIndex, pageSize, a beginTime/endTime pair and a
        /// DYSs with pubts. DetilBody and InvList each hold two id strings.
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
