/*
 * Copies picking requisitions from a remote ERP web API into local ICSOApplyNeg header and
 * ICSOApplyNegDetail tables, driven by a queue table of pending requisition ids. A Quartz trigger
 * enters through the task-returning Execute, which takes a static lock and runs the synchronous
 * Execute. That method fetches one access token, walks every work point from the ERP database
 * list, and reads its queue rows with isin=0. For each row it requests the requisition detail,
 * resolves warehouse codes per line, and runs one SQL batch per detail line. It then marks the
 * queue row done, stores the API message, or deletes the row.
 */
using log4net;
using Newtonsoft.Json.Linq;
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace BrilaTro.FromERP.YS
{

    /// <summary>
    /// Quartz job class; its only state is the static lock object and logger, shared by all
    /// instances.
    /// </summary>
    public class ICSMaterialOPICKTNEW : IJob
    {
        /// <summary>
        /// Static so every instance of the job locks the same object, which keeps two runs in this
        /// process from overlapping.
        /// </summary>
        private static object key = new object();

        /// <summary>
        /// Quartz entry point; the work runs synchronously under the lock, so the returned task is
        /// already complete and exceptions are only logged.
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

        public void Execute()
        {
            try
            {
                // The value is placed before ".DBO." in the queries below, so it names the
                // database that holds ICSMaterialOPICKTList.
                string CESCConnectString = ICSHelper.GetCESCConnectString();
                string YSSetID = "";
                string token = "";
                // One token and one base URL are fetched per run and reused for every API call in
                // the loops below.
                token = YSHepler.GetToken();

                YSSetID = YSHepler.GetSELECTURL();
                Dictionary<string, string> dicData = new Dictionary<string, string>();

                var connectString = ICSHelper.GetConnectString();
                var iClassName = this.GetType().Namespace;
                // Each returned row supplies a WorkPointCode; the queue is processed one work
                // point at a time.
                DataTable dat = ICSHelper.GetERPDB(connectString);
                foreach (DataRow dr in dat.Rows)
                {
                    // Doubling single quotes keeps a value that contains an apostrophe inside its
                    // SQL string literal; the same escaping is applied to every text value spliced
                    // into SQL below.
                    string WorkPoint = dr["WorkPointCode"].ToString().Replace("'", "''");
                    // Only rows with isin=0 are read; rows set to 1 or deleted later in this
                    // method are not picked up on later runs.
                    string SQl = $"SELECT * FROM {CESCConnectString}.DBO.ICSMaterialOPICKTList WHERE OrgCode='{WorkPoint}' and isin=0";
                    DataTable dwPu = ICSHelper.ExecuteTable(connectString, SQl);
                    if (dwPu != null && dwPu.Rows.Count > 0)
                    {
                        foreach (DataRow dr1 in dwPu.Rows)
                        {
                            try
                            {
                                // The raw id goes into the request URL, while the quote-escaped
                                // copy ysid is used only in SQL.
                                string id = dr1["YSID"].ToString();
                                string ysid = id.Replace("'", "''");
                                string Org = dr1["Org"].ToString();
                                // Pauses one second before each requisition's detail request; the
                                // warehouse lookups inside the same requisition are not delayed.
                                Thread.Sleep(1000);
                                string dagGetJson = YSHepler.PostByTokenGet(YSSetID + "/yonbip/scm/pickingrequisition/detail?access_token=" + token + "&id=" + id, dicData, "");

                                JObject jsonObject = JObject.Parse(dagGetJson);

                                // The code is compared as text; any value other than "200" stores
                                // the API message and marks the row done, so it is not retried. A
                                // response without "code" throws and is caught below, leaving the
                                // row at isin=0.
                                if (jsonObject["code"].ToString() == "200")
                                {

                                    // When the API reports an empty result the queue row is
                                    // deleted and nothing is imported.
                                    if (jsonObject["data"]["_emptyResult"] != null)
                                    {
                                        SQl = $" DELETE {CESCConnectString}.DBO.ICSMaterialOPICKTList  WHERE OrgCode='{WorkPoint}' and ysid='{ysid}' ";
                                        ICSHelper.ExecuteDate(connectString, SQl);
                                    }
                                    else
                                    {
                                        // Every detail line gets its own batch with a one-row
                                        // #TempPick, so header values are written again for each
                                        // line. The first line inserts the header and later lines
                                        // update it.
                                        foreach (JToken item in jsonObject["data"]["requisitionDetail"])
                                        {
                                            JObject jsonObject1;
                                            jsonObject1 = (JObject)item;
                                            string WHCode = "";
                                            if (jsonObject1["warehouseId"] != null)
                                            {
                                                // A separate warehouse request is made for each line
                                                // that has a warehouseId; a line without one keeps
                                                // WHCode empty.
                                                dagGetJson = YSHepler.PostByTokenGet(YSSetID + "/yonbip/digitalModel/warehouse/detail?access_token=" + token + "&id=" + jsonObject1["warehouseId"].ToString(), dicData, "");
                                                var warehouse = JObject.Parse(dagGetJson);
                                                WHCode = warehouse["data"]["code"].ToString().Replace("'", "''");
                                            }
                                            string Code = jsonObject["data"]?["code"] != null ? jsonObject["data"]["code"].ToString().Replace("'", "''") : "";
                                            string Sequence = jsonObject1["lineno"] != null ? jsonObject1["lineno"].ToString().Replace("'", "''") : "";
                                            string Creator = jsonObject["data"]?["modifier"] != null ? jsonObject["data"]["modifier"].ToString() : "";
                                            // Quantities are converted to invariant, unsigned
                                            // decimal text because they are spliced into the SQL
                                            // unquoted.
                                            string Number = jsonObject1["quantity"] != null ? ToSqlNumber(jsonObject1["quantity"].ToString()) : "0";
                                            string Number1 = jsonObject1["auxiliaryQuantity"] != null ? ToSqlNumber(jsonObject1["auxiliaryQuantity"].ToString()) : "0";
                                            string Number2 = jsonObject1["stockQuantity"] != null ? ToSqlNumber(jsonObject1["stockQuantity"].ToString()) : "0";
                                            string ItemCode = jsonObject1["materialCode"] != null ? jsonObject1["materialCode"].ToString().Replace("'", "''") : "";
                                            string Creator1 = jsonObject["data"]?["creator"] != null ? jsonObject["data"]["creator"].ToString().Replace("'", "''") : "";
                                            string CreateDate1 = jsonObject["data"]?["createTime"] != null ? jsonObject["data"]["createTime"].ToString().Replace("'", "''") : "";
                                            string ClassID = jsonObject["data"]["id"] != null ? jsonObject["data"]["id"].ToString().Replace("'", "''") : "";
                                            string DID = jsonObject1["id"] != null ? jsonObject1["id"].ToString().Replace("'", "''") : "";
                                            string SourceCode = jsonObject1["upcode"] != null ? jsonObject1["upcode"].ToString().Replace("'", "''") : "";
                                            string SourceSequence = jsonObject1["uplineno"] != null ? jsonObject1["uplineno"].ToString().Replace("'", "''") : "";
                                            string sourceautoid = jsonObject1["sourceGrandchildrenId"] != null ? jsonObject1["sourceGrandchildrenId"].ToString().Replace("'", "''") : "";

                                            string cbatch = jsonObject1["batchno"] != null ? jsonObject1["batchno"].ToString().Replace("'", "''") : "";
                                            // SELECT ... INTO with no FROM creates #TempPick
                                            // holding exactly one row. Colspan is cast to
                                            // NVARCHAR(500) so its column type does not come from
                                            // the empty literal and has room for the key built
                                            // next.
                                            string sql = $@"SELECT  '{ClassID}' AS ApplyID ,'{Code}' AS ApplyCode ,'{DID}' AS ApplyDetailID ,'{Sequence}' AS Sequence,
                                            '{SourceCode}' AS SourceCode ,'{SourceSequence}' AS SourceSequence ,'{ItemCode}'  AS InvCode ,{Number}  AS Quantity ,
                                            {Number1}  AS Amount ,{Number2} AS DemandQuantity,'{WHCode}' AS WHCode ,'2'  AS Status ,
                                            '{Creator1}' AS MUSER,'{Creator1}' AS MUSERName,'{Creator1}' as CreatePerson,'{CreateDate1}' as CreateDateTime,
                                            '{CreateDate1}' AS MTIME ,'' AS ORDERNO ,'' AS DepCode,'' ProjectCode,'{cbatch}' cBatch,'' version ,'' brand,'' as cFree1,
                                            '' as cFree2,'' as cFree3,'' as cFree4,'' as cFree5,'' as cFree6,'' as cFree7,'' as cFree8,'' as cFree9,'' as cFree10,
                                            CAST('' AS NVARCHAR(500)) as Colspan,'{WorkPoint}' WorkPoint,'{sourceautoid}' sourceautoid    INTO #TempPick   ";

                                            // Colspan joins fourteen attributes with '~'; with
                                            // cBatch 'B01' and the rest empty it becomes "~B01"
                                            // followed by twelve tildes. #TempExtension keeps the
                                            // distinct attribute sets, and RETURN stops the batch
                                            // if #TempPick has no rows.
                                            sql = sql + @"  
                                    update #TempPick set Colspan=isNULL(ProjectCode,'')+'~'+isNULL(cBatch,'')+'~'+isNULL(Version,'')+'~'+isNULL(Brand,'')+'~'+isNULL(cFree1,'')+'~'+isnull(cFree2,'')+'~'+isnull(cFree3,'')+'~'+isnull(cFree4,'')+'~'+isnull(cFree5,'')+'~'+isnull(cFree6,'')+'~'+isnull(cFree7,'')+'~'+isnull(cFree8,'')+'~'+isnull(cFree9,'')+'~'+isnull(cFree10,'')
                                    select distinct
                                    Colspan,ProjectCode,cFree1,cFree2,cFree3,cFree4,cFree5,cFree6,cFree7,cFree8,cFree9,cFree10,WorkPoint,cBatch,version ,brand
                                    INTO #TempExtension
                                    from  #TempPick
                                            IF NOT EXISTS(SELECT * FROM #TempPick)
                                            RETURN  ";

                                            // Maps ICSExtension columns to SQL expressions:
                                            // NEWID() gives each new row a fresh GUID, and 'job'
                                            // is quoted as a string literal.
                                            Dictionary<string, string> up = new Dictionary<string, string>();
                                            up.Add("ID", "NEWID()");
                                            up.Add("BatchCode", "a.cBatch");
                                            up.Add("version", "a.version");
                                            up.Add("brand", "a.brand");
                                            up.Add("ProjectCode", "a.ProjectCode");
                                            up.Add("cFree1", "a.cFree1");
                                            up.Add("cFree2", "a.cFree2");
                                            up.Add("cFree3", "a.cFree3");
                                            up.Add("cFree4", "a.cFree4");
                                            up.Add("cFree5", "a.cFree5");
                                            up.Add("cFree6", "a.cFree6");
                                            up.Add("cFree7", "a.cFree7");
                                            up.Add("cFree8", "a.cFree8");
                                            up.Add("cFree9", "a.cFree9");
                                            up.Add("cFree10", "a.cFree10");
                                            up.Add("Colspan", "a.Colspan");
                                            up.Add("MTIME", "GETDATE()");
                                            up.Add("MUSER", "'job'");
                                            up.Add("MUSERName", "'job'");
                                            up.Add("WorkPoint", "'" + WorkPoint + "'");
                                            // The LEFT JOIN with "b.Colspan IS NULL" limits the
                                            // insert to attribute sets not yet stored for this
                                            // work point. This must run before the detail
                                            // statements, which take ExtensionID from
                                            // ICSExtension.
                                            sql = sql + ICSHelper.InsertSQL("ICSExtension", up) + @"#TempExtension a
                            LEFT JOIN ICSExtension b ON a.ProjectCode+'~'+a.cBatch+'~'+a.Version+'~'+a.Brand+'~'+a.cFree1+'~'+a.cFree2+'~'+a.cFree3+'~'+a.cFree4+'~'+a.cFree5+'~'+a.cFree6+'~'+a.cFree7+'~'+a.cFree8+'~'+a.cFree9+'~'+a.cFree10=b.Colspan  and a.WorkPoint=b.WorkPoint
                            WHERE b.Colspan IS NULL  ";



                                            // Column map for the header; Type is an unquoted 2 and
                                            // WorkPoint is a quoted literal.
                                            Dictionary<string, string> up1 = new Dictionary<string, string>();
                                            up1.Add("OApplyNegCode", "a.ApplyCode");
                                            up1.Add("WHCode", "a.WHCode");
                                            up1.Add("Type", "2");
                                            up1.Add("Status", "a.Status");
                                            up1.Add("CreatePerson", "a.CreatePerson");
                                            up1.Add("CreateDateTime", "a.CreateDateTime");
                                            up1.Add("MUSER", "a.MUSER");
                                            up1.Add("MUSERName", "a.MUSERName");
                                            up1.Add("MTIME", "a.MTIME");
                                            up1.Add("WorkPoint", "'" + WorkPoint + "'");

                                            // Updates a header that already exists, matched on
                                            // ApplyID and work point.
                                            sql = sql + ICSHelper.UpdateSQL("b", up1) + @" #TempPick a
                                INNER JOIN ICSOApplyNeg b ON a.ApplyID=b.ID  and a.WorkPoint=b.WorkPoint
                                WHERE a.WorkPoint='" + WorkPoint + "' ";

                                            // ID is added only after the update has been built, so
                                            // the update never sets ID and the insert does; the
                                            // insert covers only headers with no match.
                                            up1.Add("ID", "a.ApplyID");
                                            sql = sql + ICSHelper.InsertSQL("ICSOApplyNeg", up1) + @"  #TempPick a
                                LEFT JOIN ICSOApplyNeg b ON a.ApplyID=b.ID  and a.WorkPoint=b.WorkPoint
                                WHERE b.ID IS NULL and a.WorkPoint='" + WorkPoint + "' ";


                                            Dictionary<string, string> up2 = new Dictionary<string, string>();
                                            up2.Add("OApplyNegCode", "a.ApplyCode");
                                            up2.Add("Sequence", "a.Sequence");
                                            up2.Add("SourceDetailID", "a.sourceautoid");
                                            up2.Add("InvCode", "a.InvCode");
                                            up2.Add("Quantity", "a.Quantity");
                                            up2.Add("Amount", "a.Amount");
                                            // ExtensionID comes from the ICSExtension row whose
                                            // Colspan matches. Because of the inner join, a line
                                            // with no matching extension row is neither updated
                                            // nor inserted.
                                            up2.Add("ExtensionID", "c.ID");
                                            up2.Add("MUSER", "a.MUSER");
                                            up2.Add("MUSERName", "a.MUSERName");
                                            up2.Add("MTIME", "a.MTIME");
                                            up2.Add("WorkPoint", "'" + WorkPoint + "'");
                                            sql = sql + ICSHelper.UpdateSQL("b", up2) + @" #TempPick a
                                INNER JOIN ICSOApplyNegDetail b ON a.ApplyDetailID=b.ID  and a.WorkPoint=b.WorkPoint
                                inner join ICSExtension c on a.Colspan=c.Colspan  and a.WorkPoint=c.WorkPoint
                                WHERE a.WorkPoint='" + WorkPoint + "' ";

                                            // ID and IssueNegQuantity are added after the update
                                            // has been built, so DemandQuantity only fills
                                            // IssueNegQuantity when a detail row is first
                                            // inserted.
                                            up2.Add("ID", "a.ApplyDetailID");
                                            up2.Add("IssueNegQuantity", "a.DemandQuantity");
                                            sql = sql + ICSHelper.InsertSQL("ICSOApplyNegDetail", up2) + @"  #TempPick a
                                LEFT JOIN ICSOApplyNegDetail b ON a.ApplyDetailID=b.ID  and a.WorkPoint=b.WorkPoint
                                inner join ICSExtension c on a.Colspan=c.Colspan   and a.WorkPoint=c.WorkPoint
                                WHERE b.ID IS NULL and a.WorkPoint='" + WorkPoint + "' ";


                                            sql = sql + $" DROP TABLE #TempPick   DROP TABLE #TempExtension ";
                                            // Replaces any "{0}" token in the assembled text with
                                            // the work point code before the whole batch runs in
                                            // one call.
                                            sql = sql.Replace("{0}", WorkPoint);
                                            ICSHelper.ExecuteDate(connectString, sql);
                                        }
                                        // Reached only after every detail line's batch succeeded.
                                        // If any line throws, the row stays at isin=0 and is
                                        // retried. Because header, detail and extension writes are
                                        // matched by ID or Colspan first, lines already written
                                        // are updated again rather than duplicated.
                                        ICSHelper.ExecuteDate(connectString, $" update {CESCConnectString}.DBO.ICSMaterialOPICKTList set isin=1 WHERE OrgCode='{WorkPoint}' and ysid='{ysid}' ");
                                    }
                                }
                                else
                                {
                                    // Stores the API's error text in MSG with the row marked done,
                                    // so a rejected requisition is kept for inspection but not
                                    // requested again.
                                    string message = jsonObject["message"].ToString().Replace("'", "''");
                                    SQl = $" update {CESCConnectString}.DBO.ICSMaterialOPICKTList set isin=1,MSG='{message}' WHERE OrgCode='{WorkPoint}' and ysid='{ysid}' ";
                                    ICSHelper.ExecuteDate(connectString, SQl);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Failures are contained per queue row, so one bad requisition
                                // does not stop the rest of the work point or the other work
                                // points.
                                log.Error(ex.ToString());
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Reached when the token, URL, connection strings or work point list cannot be
                // read; the whole run is then abandoned and only logged.
                log.Error(ex.ToString());
            }
        }
        /// <summary>
        /// Logger named after this class, shared by both Execute methods.
        /// </summary>
        private static ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Parses with NumberStyles.Float and the invariant culture, so "-2.50" gives 2.50 and
        /// "1E2" gives 100, then drops the sign. A value that cannot be parsed throws, which aborts
        /// the current queue row.
        /// </summary>
        private static string ToSqlNumber(string value)
        {
            decimal number = decimal.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            return Math.Abs(number).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Holder with a single pubts text field, used as the simple member of DYS.
        /// </summary>
        public class DYSs
        {
            public string pubts;
        }

        /// <summary>
        /// Field holder for page index and size, a begin and end time, and a nested DYSs; it has no
        /// behaviour of its own.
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
        /// Field holder pairing an id with an orgId, both as text.
        /// </summary>
        public class DetilBody
        {
            public string id;

            public string orgId;
        }

        /// <summary>
        /// Field holder pairing an ID with a WorkPointID, both as text.
        /// </summary>
        public class InvList
        {
            public string ID;
            public string WorkPointID;
        }
    }

}
