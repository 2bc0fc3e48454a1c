/*
 * Copies subcontract arrival notices from a remote ERP web API into the local ICSODeliveryNotice
 * table, one staged record at a time. A Quartz trigger calls Execute(context), which takes a
 * process-wide lock and runs Execute(). For each work point, Execute() reads pending staging rows
 * (isin=0). For each row it fetches the vendor code and the arrival-order detail over HTTP. It
 * then runs one SQL batch per product line, which fills a temp table, adds any missing
 * ICSExtension key rows, and updates or inserts the matching notice line. Finally it flags the
 * staging row as processed, or deletes it when the remote order no longer exists.
 */
using log4net;
using Newtonsoft.Json.Linq;
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Threading;

namespace BrilaTro.FromERP.YS
{
    public class ICSODeliveryNoticeNEW : IJob
    {
        /// <summary>
        /// One logger shared by every instance, named after the declaring type.
        /// </summary>
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// 任务调度执行方法
        /// </summary>
        /// <param name="context"></param>
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {
                // The lock is on a static object, so two firings in the same process never run
                // Execute() at the same time, even when they run on separate job instances.
                lock (key)
                {
                    log.Info("开始……………………………………………………………………");
                    Execute();
                    log.Info("结束……………………………………………………………………");
                }

            }
            catch (Exception ex)
            {
                // Every exception is logged and swallowed, so the scheduler always sees a
                // completed task and never a failed one.
                log.Error(ex.ToString());
            }
            return System.Threading.Tasks.Task.CompletedTask;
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
        /// Doubles single quotes so the value can sit inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil. A null value becomes an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Parses with invariant culture and float style, then prints the number back for unquoted
        /// use in SQL. For example "1.5E2" becomes 150, and "12.500" keeps its scale as 12.500.
        /// Empty or non-numeric text throws a FormatException, which the per-row catch in Execute()
        /// logs.
        /// </summary>
        private static string SqlNumber(string value)
        {
            return decimal.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }

        public void Execute()
        {
            try
            {
                //读取中间表建立的链接
                string CESCconnectString = ICSHelper.GetCESCConnectString();
                string URL = "";
                string TOKEN = "";
                //云数接口认证
                TOKEN = YSHepler.GetToken();
                URL = YSHepler.GetSELECTURL();
                // An empty header set is passed to each GET; authentication travels in the
                // access_token query parameter.
                Dictionary<string, string> headerParam = new Dictionary<string, string>();

                // Every SQL statement, including those on the staging table, runs on this ERP
                // connection. The CESC value is used only as a database-name prefix in three-part
                // table names.
                string ERPconnectString = ICSHelper.GetConnectString();
                var lM_PACKAGE = this.GetType().Namespace;
                
                //查询ERP数据库
                foreach (DataRow dt in ICSHelper.GetERPDB(ERPconnectString).Rows)
                {
                    string VendorWorkPoint = dt["WorkPointCode"].ToString();
                    // Selects only the staging rows of this work point that are still pending
                    // (isin=0). Rows that end with isin=1 or are deleted are not read again.
                    string SelectSql = "SELECT * FROM " + CESCconnectString + ".DBO.ICSODeliveryNoticeList WHERE OrgCode='" + SqlText(VendorWorkPoint) + "' and isin=0";
                    DataTable dt1 = ICSHelper.ExecuteTable(ERPconnectString, SelectSql);

                    if (dt1 != null && dt1.Rows.Count > 0)
                    {
                        
                        foreach (DataRow dr in dt1.Rows)
                        {
                            // Each staging row has its own try, so one failing row does not stop
                            // the others. A row whose work throws keeps isin=0 and is retried on
                            // the next run.
                            try
                            {
                                string YSID = dr["YSID"].ToString();
                                string Vendor = dr["Vendor"].ToString();
                                string Org = dr["Org"].ToString();
                                // Adds a two-second pause before each row's two API calls, so 30
                                // pending rows cost at least 60 seconds.
                                Thread.Sleep(2000);
                                // Reads data.code from the vendor detail response. If data is
                                // absent, the cast yields null and indexing it throws, which sends
                                // the row to the catch below.
                                string VendorCode = ((JObject)JObject.Parse(YSHepler.PostByTokenGet(URL + "/yonbip/digitalModel/vendor/detail?access_token=" + TOKEN + "&id=" + Vendor + "&orgId=" + Org, headerParam, ""))["data"])["code"].ToString();
                                //查询详细信息;
                                string resultDETAIL = YSHepler.PostByTokenGet(URL + "/yonbip/mfg/arriveorder/detail?access_token=" + TOKEN + "&id=" + YSID, headerParam, "");
                                JObject jsonparDDETAIL = JObject.Parse(resultDETAIL);
                                // The response code is compared as text. Any value other than
                                // "200" goes to the else branch.
                                if (jsonparDDETAIL["code"].ToString() == "200")
                                {
                                    // An _emptyResult marker means the order has no data remotely.
                                    // The staging row is then deleted rather than flagged, and the
                                    // loop moves on.
                                    if (jsonparDDETAIL["data"]["_emptyResult"] != null)
                                    {
                                        SelectSql = " DELETE " + CESCconnectString + ".DBO.ICSODeliveryNoticeList " +
                                           " WHERE OrgCode='" + SqlText(VendorWorkPoint) + "' and ysid='" + SqlText(YSID) + "' ";
                                        ICSHelper.ExecuteDate(ERPconnectString, SelectSql);
                                        continue;
                                   }
                                   // Each product line builds and runs its own complete SQL batch,
                                   // so the lines of one order are written by separate ExecuteDate
                                   // calls.
                                   foreach (JToken s in jsonparDDETAIL["data"]["osmArriveOrderProduct"])
                                   {
                                       //单据内码
                                       JObject sa = (JObject)s;
                                       string ODNCode = jsonparDDETAIL["data"]?["code"] != null ? jsonparDDETAIL["data"]["code"].ToString() : "";
                                       // ODNCode comes from the header, so a WWTH code skips every
                                       // line of the order. The staging row is still flagged
                                       // isin=1 below.
                                       if (ODNCode.Contains("WWTH"))
                                       {//剔除外委退货的单据
                                           continue;
                                       }
                                       string Sequence = sa["lineNo"] != null ? sa["lineNo"].ToString() : "";

                                       string ProviderName = jsonparDDETAIL["data"]?["subcontractVendorName"] != null ? jsonparDDETAIL["data"]["subcontractVendorName"].ToString() : "";

                                       string modifier = jsonparDDETAIL["data"]?["modifier"] != null ? jsonparDDETAIL["data"]["modifier"].ToString() : "";

                                       // Quantity and Amount default to "0" rather than "" because
                                       // SqlNumber inlines them as unquoted numbers, and an empty
                                       // value would throw. All other fields are quoted text.
                                       string Quantity = sa["arriveQuantity"] != null ? sa["arriveQuantity"].ToString() : "0";
                                       string Amount = sa["arriveSubQuantity"] != null ? sa["arriveSubQuantity"].ToString() : "0";
                                       string InvCode = sa["materialCode"] != null ? sa["materialCode"].ToString() : "";

                                       string Currency = jsonparDDETAIL["data"]?["tcName"] != null ? jsonparDDETAIL["data"]["tcName"].ToString() : "";

                                       string UnitPrice = sa["oriUnitPrice"] != null ? sa["oriUnitPrice"].ToString() : "";

                                       string CreatePerson = jsonparDDETAIL["data"]?["creator"] != null ? jsonparDDETAIL["data"]["creator"].ToString() : "";

                                       string CreateDateTime = jsonparDDETAIL["data"]?["createTime"] != null ? jsonparDDETAIL["data"]["createTime"].ToString() : "";

                                       string ODNID = jsonparDDETAIL["data"]["id"] != null ? jsonparDDETAIL["data"]["id"].ToString() : "";

                                       string ODNDetailID = sa["id"] != null ? sa["id"].ToString() : "";

                                       string OOID = sa["firstSourceId"] != null ? sa["firstSourceId"].ToString() : "";

                                       string OODetailID = sa["firstSourceAutoId"] != null ? sa["firstSourceAutoId"].ToString() : "";

                                       string EATTRIBUTE9 = sa["acceptQuantity"] != null ? sa["acceptQuantity"].ToString() : "";//接收数量
                                       string EATTRIBUTE10 = sa["refuseQuantity"] != null ? sa["refuseQuantity"].ToString() : "";//拒收数量
                                       string cBatch = sa["batchNo"] != null ? sa["batchNo"].ToString() : "";//批号

                                        // SELECT INTO with literals creates #ICSDelive holding
                                        // this one line. MTIME is filled from the creation time.
                                        // Colspan is cast to NVARCHAR(500) so it can hold the
                                        // joined key that the following update writes into it.
                                        SelectSql = "select '" + SqlText(ODNCode) + "' ODNCode,'" + SqlText(Sequence) + "' Sequence,'" + SqlText(VendorCode) + "' VenCode,'' DepCode," + SqlNumber(Quantity) + " Quantity," + SqlNumber(Amount) + " Amount,'1' DNType,'" + SqlText(InvCode)
                                            + "'InvCode,'" + SqlText(Currency) + "' Currency,'" + SqlText(UnitPrice) + "' UnitPrice,'2' Status,'" + SqlText(CreatePerson) + "' CreatePerson,'" + SqlText(CreateDateTime) + "' CreateDateTime,'" + SqlText(CreateDateTime) + "' MTIME,'"
                                            + SqlText(ODNID) + "' ODNID,'" + SqlText(ODNDetailID) + "' ODNDetailID,'" + SqlText(OOID) + "' OOID,'" + SqlText(OODetailID) + "' OODetailID,'" + "" + "' ProjectCode,'" + SqlText(cBatch) + "' cBatch,'" + "" + "' version ,'"
                                            + "" + "' brand,'"
                                            + "" + "' as cFree1,"
                                            + "'" + "" + "' as cFree2,"
                                            + "'" + "" + "' as cFree3,"
                                            + "'" + "" + "' as cFree4,"
                                            + "'" + "" + "' as cFree5,"
                                            + "'" + "" + "' as cFree6,"
                                            + "'" + "" + "' as cFree7,"
                                            + "'" + "" + "' as cFree8,"
                                            + "'" + "" + "' as cFree9,"
                                            + "'" + "" + "' as cFree10,"
                                            + "CAST('' AS NVARCHAR(500)) as Colspan,'' WHCode,'" + SqlText(VendorWorkPoint) + "' WorkPoint,'" + SqlText(EATTRIBUTE9) + "' EATTRIBUTE9,'" + SqlText(EATTRIBUTE10) + "' EATTRIBUTE10" + "   INTO #ICSDelive ";

                                        // Colspan joins fourteen fields with '~'. For example, an
                                        // empty ProjectCode and batch B1 with all other fields
                                        // empty give "~B1" followed by twelve tildes. The distinct
                                        // key set is copied to #TempExtension for the extension
                                        // insert.
                                        SelectSql = SelectSql + " " + @"
update #ICSDelive set Colspan=isNULL(ProjectCode,'')+'~'+isNULL(cBatch,'')+'~'+isNULL(Version,'')+'~'+isNULL(Brand,'')+'~'+isNULL(cFree1,'')+'~'+isnull(cFree2,'')+'~'+isnull(cFree3,'')+'~'+isnull(cFree4,'')+'~'+isnull(cFree5,'')+'~'+isnull(cFree6,'')+'~'+isnull(cFree7,'')+'~'+isnull(cFree8,'')+'~'+isnull(cFree9,'')+'~'+isnull(cFree10,'')
                                select distinct
                                Colspan,ProjectCode,cFree1,cFree2,cFree3,cFree4,cFree5,cFree6,cFree7,cFree8,cFree9,cFree10,WorkPoint,cBatch,version ,brand
                                INTO #TempExtension
                                from  #ICSDelive
                                        IF NOT EXISTS(SELECT * FROM #ICSDelive)
                                        RETURN  ";

                                    
                                        // Maps ICSExtension columns to SQL expressions over alias
                                        // a. Literal values such as 'job' and the work point carry
                                        // their own quotes here.
                                        Dictionary<string, string> condition = new Dictionary<string, string>();
                                        condition.Add("ID", "NEWID()");
                                        condition.Add("BatchCode", "a.cBatch");
                                        condition.Add("version", "a.version");
                                        condition.Add("brand", "a.brand");
                                        condition.Add("ProjectCode", "a.ProjectCode");
                                        condition.Add("cFree1", "a.cFree1");
                                        condition.Add("cFree2", "a.cFree2");
                                        condition.Add("cFree3", "a.cFree3");
                                        condition.Add("cFree4", "a.cFree4");
                                        condition.Add("cFree5", "a.cFree5");
                                        condition.Add("cFree6", "a.cFree6");
                                        condition.Add("cFree7", "a.cFree7");
                                        condition.Add("cFree8", "a.cFree8");
                                        condition.Add("cFree9", "a.cFree9");
                                        condition.Add("cFree10", "a.cFree10");
                                        condition.Add("Colspan", "a.Colspan");
                                        condition.Add("MTIME", "GETDATE()");
                                        condition.Add("MUSER", "'job'");
                                        condition.Add("MUSERName", "'job'");
                                        condition.Add("WorkPoint", "'"+ SqlText(VendorWorkPoint) + "'");
                                        // The LEFT JOIN with b.Colspan IS NULL adds an extension
                                        // row only when this key is not yet present for the work
                                        // point. The join rebuilds the same '~' key from the temp
                                        // columns, which are non-null literals.
                                        SelectSql = SelectSql + ICSHelper.InsertSQL("ICSExtension", condition) + @"#TempExtension a
                        LEFT JOIN ICSExtension b ON a.ProjectCode+'~'+a.cBatch+'~'+a.Version+'~'+a.Brand+'~'+a.cFree1+'~'+a.cFree2+'~'+a.cFree3+'~'+a.cFree4+'~'+a.cFree5+'~'+a.cFree6+'~'+a.cFree7+'~'+a.cFree8+'~'+a.cFree9+'~'+a.cFree10=b.Colspan  and a.WorkPoint=b.WorkPoint
                        WHERE b.Colspan IS NULL  ";

                                        //更新到货单
                                        Dictionary<string, string> condition02 = new Dictionary<string, string>();
                                        // condition02 serves both the update and the later insert.
                                        // It is built up to this point for the update, before the
                                        // insert-only keys are added.
                                        condition02.Add("ODNCode", "a.ODNCode");
                                        condition02.Add("Sequence", "a.Sequence");
                                        condition02.Add("VenCode", "a.VenCode");
                                        condition02.Add("DepCode", "a.DepCode");
                                        condition02.Add("ODNType", "a.DNType");
                                        condition02.Add("InvCode", "a.InvCode");
                                        // abs() stores a negative arrival quantity as positive on
                                        // both update and insert.
                                        condition02.Add("Quantity", "abs(a.Quantity)");
                                        condition02.Add("Amount", "a.Amount");
                                        condition02.Add("UnitPrice", "a.UnitPrice");
                                        condition02.Add("Currency", "a.Currency");
                                        condition02.Add("Status", "a.Status");
                                        condition02.Add("WHCode", "a.WHCode");
                                        condition02.Add("CreatePerson", "a.CreatePerson");
                                        condition02.Add("CreateDateTime", "a.CreateDateTime");
                                        condition02.Add("OOID", "a.OOID");
                                        condition02.Add("OODetailID", "a.OODetailID");
                                        condition02.Add("ODNDetailID", "a.ODNDetailID");
                                        condition02.Add("ODNID", "a.ODNID");
                                        // ExtensionID comes from the ICSExtension row matched by
                                        // Colspan. This only works because the extension insert is
                                        // placed earlier in the same batch.
                                        condition02.Add("ExtensionID", "c.ID");
                                        condition02.Add("EATTRIBUTE1", "''");
                                        condition02.Add("EATTRIBUTE9", "a.EATTRIBUTE9");
                                        condition02.Add("EATTRIBUTE10", "a.EATTRIBUTE10");
                                        // Notice lines that already exist, matched by ODNDetailID
                                        // and work point, are overwritten with the latest remote
                                        // values. ID, RCVQuantity, MTIME and MUSER are not in this
                                        // update, so they keep their stored values.
                                        SelectSql = SelectSql + ICSHelper.UpdateSQL("b", condition02) + @" #ICSDelive a
                            INNER JOIN ICSODeliveryNotice b ON a.ODNDetailID=b.ODNDetailID  and a.WorkPoint=b.WorkPoint
                             inner join ICSExtension c on a.Colspan=c.Colspan   and a.WorkPoint=c.WorkPoint
                            WHERE a.WorkPoint='" + SqlText(VendorWorkPoint) + "' ";
                                        //插入到货单
                                        condition02.Add("MUSER", "'job'");
                                        // These keys are added after the update text is built, so
                                        // they affect only the insert.
                                        condition02.Add("MUSERName", "'job'");
                                        condition02.Add("WorkPoint", "'" + SqlText(VendorWorkPoint) + "'");
                                        condition02.Add("MTIME", "a.MTIME");
                                        condition02.Add("ID", "NEWID()");
                                        // New notice lines start with a received quantity of 0.
                                        // Re-synchronising an existing line never resets this
                                        // value, because the update does not include it.
                                        condition02.Add("RCVQuantity", "0");
                                        // The insert is limited to lines with no existing notice
                                        // for the same ODNDetailID and work point. Together with
                                        // the update above, each detail id is written once per
                                        // work point.
                                        SelectSql = SelectSql + ICSHelper.InsertSQL("ICSODeliveryNotice", condition02) + @"  #ICSDelive a
                            LEFT JOIN ICSODeliveryNotice b ON a.ODNDetailID=b.ODNDetailID  and a.WorkPoint=b.WorkPoint
                             inner join ICSExtension c on a.Colspan=c.Colspan   and a.WorkPoint=c.WorkPoint
                            WHERE b.ODNDetailID IS NULL  and a.WorkPoint='" + SqlText(VendorWorkPoint) + "' ";
                                        // Both temp tables are dropped at the end of the batch.
                                        SelectSql = SelectSql + " DROP TABLE #ICSDelive ";


                                        SelectSql = SelectSql + @"   DROP TABLE #TempExtension ";

                                        // Any "{0}" left in the assembled batch is replaced with
                                        // the raw work point code, without quote doubling.
                                        SelectSql = SelectSql.Replace("{0}", VendorWorkPoint);
                                        ICSHelper.ExecuteDate(ERPconnectString, SelectSql);
                                    }
                                    // Runs only when every line of the order succeeded or was
                                    // skipped. If any line's batch throws, control jumps to the
                                    // catch and the row stays pending. On retry, lines already
                                    // written take the update path.
                                    ICSHelper.ExecuteDate(ERPconnectString, " update " + CESCconnectString + ".DBO.ICSODeliveryNoticeList set isin=1 WHERE OrgCode='" + SqlText(VendorWorkPoint) + "' and ysid='" + SqlText(YSID) + "' ");
                                }
                                else
                                {
                                    //更新
                                    SelectSql = " update " + CESCconnectString + ".DBO.ICSODeliveryNoticeList set isin=1,MSG='" + SqlText(jsonparDDETAIL["message"].ToString()) + "' WHERE OrgCode='" + SqlText(VendorWorkPoint) + "' and ysid='" + SqlText(YSID) + "' ";
                                    // A non-200 response is still flagged isin=1, with the API
                                    // message stored in MSG, so this row is not requested again.
                                    ICSHelper.ExecuteDate(ERPconnectString, SelectSql);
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
                //出错时，调用日志类输出日志
                log.Error(ex.ToString());
            }
        }
        /// <summary>
        /// Static lock object shared by all instances, used by Execute(context).
        /// </summary>
        static object key = new object();
    }
}
