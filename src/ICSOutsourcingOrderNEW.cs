/*
 * Runs as a scheduled Quartz job that copies outsourcing orders from a remote HTTP service into
 * local SQL tables. The scheduler calls Execute(context), which takes a static lock and runs the
 * parameterless Execute. That method walks each site returned by ICSHelper.GetERPDB and reads that
 * site's pending rows from a staging list. For each row it fetches the order detail and the vendor
 * detail, then turns the order lines and their material rows into a single SQL batch of temp
 * tables, upserts and a status-flag update. SqlText escapes single quotes in every string spliced
 * into that SQL.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;

namespace BrilaTro.FromERP.YS
{
    /// <summary>
    /// Quartz entry point plus the sync routine it drives; the nested classes at the end are plain
    /// field holders.
    /// </summary>
    public class ICSOutsourcingOrderNEW : IJob
    {
        /// <summary>
        /// Shared by every instance in the process, so overlapping triggers of this job run one
        /// after another instead of writing the same staging rows at once.
        /// </summary>
        private static object key = new object();
        static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Runs the whole sync synchronously inside the lock and then returns an already-completed
        /// task. Any exception is logged here and not passed back to the scheduler, so Quartz
        /// always sees the run as finished.
        /// </summary>
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {
                // A second trigger that fires while a run is still in progress blocks here until
                // the first run releases the lock.
                lock (key)
                {
                    log.Info("开始……………………………………………………………………");
                    Execute();
                    log.Info("结束……………………………………………………………………");
                }
            }
            catch (Exception ex)
            {
                // Logging the full exception text keeps the stack trace. The job itself stays
                // scheduled.
                log.Error(ex.ToString());
            }
            // No awaited work exists, so the completed task is the result.
            return System.Threading.Tasks.Task.CompletedTask;
        }



        /// <summary>
        /// Per site, this reads up to 2000 pending rows (isin=0) from the staging list. For each
        /// row it fetches the order detail, then sends one SQL batch that updates or inserts the
        /// order lines, the attribute sets and the material picks. The same batch sets isin=1. An
        /// exception skips only that row; the remaining rows and sites still run. Rows not yet
        /// marked stay at isin=0 and are picked up on the next run.
        /// </summary>
        public void Execute()
        {

            try
            {
                // Filled below from YSHepler.GetToken and sent as the access_token query parameter
                // on every detail call, despite the variable name.
                string serverUrl = "";

                string SELECTurl = "";

                // Stays empty and is passed as the body argument to each PostByTokenGet call.
                string POST_DATA = "";
                // Name of the database that holds ICSOutsourcingOrderList. It is spliced in front
                // of ".DBO." so the staging list is reached through the main connection by a
                // three-part name.
                string CESCDB = BrilaTro.FromERP.YS.ICSHelper.GetCESCConnectString();
                serverUrl = YSHepler.GetToken();
                SELECTurl = YSHepler.GetSELECTURL();
                // Passed to every HTTP call with no entries added.
                Dictionary<string, string> headers = new Dictionary<string, string>();
                string connectString = BrilaTro.FromERP.YS.ICSHelper.GetConnectString();
                string namespaceName = GetType().Namespace;

                // One table row per site. Each row's WorkPointCode scopes both the staging query
                // and every insert and update below.
                DataTable dt3 = ICSHelper.GetERPDB(connectString);
                foreach (DataRow dr3 in dt3.Rows)
                {
                    // Escaped once here because WorkPoint is reused as a quoted literal in many
                    // statements of each batch.
                    string WorkPoint = SqlText(dr3["WorkPointCode"].ToString());
                    // isin=0 marks a staging row not yet processed. TOP 2000 caps each site's work
                    // per run, so a backlog larger than that drains over several runs.
                    string Pushsql = "SELECT TOP 2000 * FROM "+CESCDB+".DBO.ICSOutsourcingOrderList WHERE OrgCode='" + WorkPoint + "' and isin=0" ;
                    DataTable tbPush = ICSHelper.ExecuteTable(connectString, Pushsql);
                    if (tbPush != null && tbPush.Rows.Count > 0)
                    {

                        // Each pending order is handled inside its own try block, so one bad order
                        // does not stop the others.
                        foreach (DataRow drpush in tbPush.Rows)
                        {
                            try
                            {
                                string ysids = "";
                                string ysid = drpush["YSID"].ToString();
                                string Org = drpush["Org"].ToString();
                                // Spaces consecutive order-detail requests at least 300 ms apart;
                                // with 2000 rows this alone adds about ten minutes per site.
                                Thread.Sleep(300);
                                // The token and the staging row's YSID go into the query string.
                                // The response is parsed as JSON, and a body that is not JSON
                                // throws into this row's catch block.
                                var ysresult = JObject.Parse(YSHepler.PostByTokenGet(SELECTurl + "/yonbip/mfg/subcontractorder/detail?access_token=" + serverUrl + "&id=" + ysid, headers, POST_DATA));
                                // The code field is compared as text. Any other value takes the
                                // else branch at the end, which records the service message and
                                // closes the row.
                                if (ysresult["code"].ToString() == "200")
                                {

                                    // Counts order lines so that the first line can create
                                    // #TempPOWW and each later line can be appended to it with
                                    // UNION ALL.
                                    int ICSPCount = 0;
                                    string Pushdetailsql = "";

                                    // Throws if data.orderProduct is absent, because the foreach
                                    // gets a null sequence. The cast on the next line also throws
                                    // for a non-object element.
                                    foreach (JToken item in ysresult["data"]["orderProduct"])
                                    {
                                        var product = (JObject)item;
                                        ICSPCount++;
                                        // The vendor lookup sits inside the line loop, so it is
                                        // requested once per order line with the same vendor id
                                        // and orgId each time.
                                        var YSresult2 = JObject.Parse(YSHepler.PostByTokenGet(SELECTurl + "/yonbip/digitalModel/vendor/detail?access_token=" + serverUrl + "&id=" + ysresult["data"]["orderSubcontract"]["subcontractVendorId"].ToString() + "&orgId=" + ysresult["data"]["orgId"].ToString() , headers, POST_DATA));
                                        string VenCode = SqlText(YSresult2["data"]["code"].ToString());
                                        string Code = SqlText(ysresult["data"]["code"] != null ? ysresult["data"]["code"].ToString() : "");
                                        string Sequence = SqlText(product["lineNo"] != null ? product["lineNo"].ToString() : "");
                                        // Reads the zh_CN entry of the multilingual name object.
                                        // If that entry is missing, ToString on null throws and
                                        // the row stays pending.
                                        string VenName = SqlText(YSresult2["data"]["name"]["zh_CN"].ToString());
                                        string PersonCode = SqlText(ysresult["data"]["modifier"] != null ? ysresult["data"]["modifier"].ToString() : "");
                                        // Quantity and Amount below are both taken from
                                        // mrpQuantity, and both default to the text 0 when the
                                        // field is absent.
                                        string Quantity = SqlText(product["mrpQuantity"] != null ? product["mrpQuantity"].ToString() : "0");
                                        string Amount = SqlText(product["mrpQuantity"] != null ? product["mrpQuantity"].ToString() : "0");
                                        // productCode, tcIdName, deliveryDate and the ids are read
                                        // without a null check. A missing field throws, and the order
                                        // stays pending.
                                        string InvCode = SqlText(product["productCode"].ToString());
                                        string ExchName = SqlText(ysresult["data"]["tcIdName"].ToString());
                                        // Only natTaxUnitPrice itself is null-checked. The
                                        // orderSubcontractProduct object is indexed directly and
                                        // must exist.
                                        string UnitPrice = SqlText(product["orderSubcontractProduct"]["natTaxUnitPrice"] != null ? product["orderSubcontractProduct"]["natTaxUnitPrice"].ToString() : "0");
                                        string CreatePerson = SqlText(ysresult["data"]["creator"] != null ? ysresult["data"]["creator"].ToString() : "");
                                        string CreateDateTime = SqlText(ysresult["data"]["createTime"] != null ? ysresult["data"]["createTime"].ToString() : "");
                                        string PreArriveDate = SqlText(product["orderSubcontractProduct"]["deliveryDate"].ToString());
                                        string POID = SqlText(ysresult["data"]["id"].ToString());
                                        string PODID = SqlText(product["id"].ToString());
                                        string BusiType =   ysresult["data"]["id"] != null ? ysresult["data"]["id"].ToString() : "";
                                        string costruleId = product["id"] != null ? product["id"].ToString() : "";

                                        // Builds one SELECT of literals per order line. Every
                                        // value is quoted, so SELECT INTO gives the temp columns
                                        // character types taken from the first row. Colspan is
                                        // cast to NVARCHAR(500) so that the joined key written
                                        // into it later fits, instead of taking the width of an
                                        // empty literal. POType, Status and ReleaseState are fixed
                                        // at 1, and ReleaseDate is the server time of the batch.
                                        string Pushrowsql = "    select '" + Code + "' OOCode,'" + Sequence + "' Sequence,'" + VenCode + "' VenCode, '" + VenName + "' VenName, '' DepCode,'' PRID,'' PRDetailID, '" + PersonCode + "' PersonCode, '" + Quantity + "' Quantity,'" + Amount + "' Amount,'1'  POType,'" + InvCode + "'InvCode, '" + ExchName + "' CurrencyName,'" + UnitPrice + "' UnitPrice,'1' Status,  '1' ReleaseState,    '" + CreatePerson + "' CreatePerson,'" + CreateDateTime + "' CreateDateTime,'" + PreArriveDate + "' PreArriveDate,'" + CreateDateTime + "' MTIME,GETDATE() ReleaseDate,'" + POID + "' OOID, '" + PODID + "' OODetailID,'' ProjectCode,'' cBatch,'' version ,'' brand,'' as cFree1,'' as cFree2,'' as cFree3,'' as cFree4,'' as cFree5,'' as cFree6,'' as cFree7,'' as cFree8,'' as cFree9,'' as cFree10,CAST('' AS NVARCHAR(500)) as Colspan,'' WHCode ,'" + WorkPoint + "' WorkPoint  ,'' EATTRIBUTE1 ,'' EATTRIBUTE2,'' EATTRIBUTE3 ,'' EATTRIBUTE4,'' EATTRIBUTE5 ,'' EATTRIBUTE6 ,'' EATTRIBUTE7 ,'' EATTRIBUTE8 ,'' EATTRIBUTE9 ,'' EATTRIBUTE10                         ";

                                        // With three lines the text becomes: row1 INTO #TempPOWW
                                        // union all row2 union all row3. SQL Server accepts INTO
                                        // on the first SELECT of a UNION ALL and creates the table
                                        // from the combined result.
                                        if (ICSPCount == 1)
                                        {
                                            Pushdetailsql = Pushrowsql + "      INTO #TempPOWW         ";
                                        }
                                        else
                                        {
                                            Pushdetailsql = Pushdetailsql + " union all " + Pushrowsql + " ";
                                        }

                                    }
                                    // Runs across all material rows of all lines. It drives the
                                    // same create-then-UNION-ALL pattern for #TempPickWW and also
                                    // becomes each pick's Sequence value.
                                    int ICSWCount = 0;
                                    string Pushdetailsql2 = "";
                                    foreach (JToken item in ysresult["data"]["orderProduct"])
                                    {
                                        var product = (JObject)item;
                                        string PODID = SqlText(product["id"].ToString());
                                        string CreateDateTime = SqlText(ysresult["data"]["createTime"] != null ? ysresult["data"]["createTime"].ToString() : "");
                                        // Lines without an orderMaterial array add no pick rows.
                                        // If no line has one, Pushdetailsql2 stays empty and the
                                        // order goes through the else branch further down.
                                        if (product["orderMaterial"] != null)
                                        {
                                            foreach (JToken item2 in product["orderMaterial"])
                                            {
                                                var orderMaterial = (JObject)item2;
                                                ICSWCount++;
                                                string orderMaterialid = SqlText(orderMaterial["id"].ToString());
                                                string InvCode = SqlText(orderMaterial["materialCode"].ToString());
                                                string PickType = "";
                                                // Maps supplyType to the stored SupplyType code: 0
                                                // becomes 3, 1 becomes 1, 2 becomes 2. Any other
                                                // value leaves it empty.
                                                if (orderMaterial["supplyType"].ToString() == "0")
                                                {
                                                    PickType = "3";
                                                }
                                                else if (orderMaterial["supplyType"].ToString() == "1")
                                                {
                                                    PickType = "1";
                                                }
                                                else if (orderMaterial["supplyType"].ToString() == "2")
                                                {
                                                    PickType = "2";
                                                }
                                                string Sequence = orderMaterial["lineNo"].ToString();
                                                // Converted to decimal and formatted with the
                                                // invariant culture, so the decimal separator is
                                                // always a dot. The value is placed in the SQL
                                                // unquoted as a numeric literal; 12.5 is written as
                                                // 12.5 whatever the server locale. A missing field
                                                // throws.
                                                string PickQuantity = orderMaterial["recipientQuantity"].Value<decimal>().ToString(CultureInfo.InvariantCulture);
                                                string WHCode = "";
                                                // WHCode holds the remote warehouse id. The pick
                                                // SELECT converts it to a local code through
                                                // ICSWarehouse.ERPID. When no warehouse matches, or
                                                // the id is absent and the match is on an empty
                                                // string, the subquery gives NULL.
                                                if (orderMaterial["warehouseId"] != null)
                                                {
                                                    WHCode = SqlText(orderMaterial["warehouseId"].ToString());
                                                }

                                                // Sequence here is the running ICSWCount, so picks
                                                // are numbered 1, 2, 3 across the whole order rather
                                                // than restarting per line. Amount, ParentQuantity
                                                // and ParentAmount start at 0, and ParentPickID is
                                                // null.
                                                string Pushpicksql = " SELECT  '" + PODID + "' as OODetailID,\r\n                                            '" + orderMaterialid + "' as PickID,\r\n                                            '" + ICSWCount.ToString() + "' Sequence,\r\n                                            '" + InvCode + "' AS InvCode,\r\n                                            0 AS Amount,\r\n                                            " + PickQuantity + "  AS Quantity,\r\n                                            (select WarehouseCode from ICSWarehouse where ERPID = '" + WHCode + "' )  AS WHCode,\r\n                                            null ParentPickID,\r\n                                            0 as ParentQuantity,\r\n                                            0 as ParentAmount,\r\n                                            '" + PickType + "' as SupplyType,\r\n                                            '" + CreateDateTime + "' AS MTIME,\r\n                                            ''  ProjectCode,\r\n                                            '' cBatch,\r\n                                            '' version ,\r\n                                            '' brand,\r\n                                            '' as cFree1,\r\n                                            '' as cFree2,\r\n                                            '' as cFree3,\r\n                                            '' as cFree4,\r\n                                            '' as cFree5,\r\n                                            '' as cFree6,\r\n                                            '' as cFree7,\r\n                                            '' as cFree8,\r\n                                            '' as cFree9,\r\n                                            '' as cFree10,\r\n                                            CAST('' AS NVARCHAR(500)) as Colspan,  \r\n                                            '" + WorkPoint + "' as WorkPoint  \r\n                                            ";
                                                if (ICSWCount == 1)
                                                {
                                                    Pushdetailsql2 = Pushpicksql + "      INTO #TempPickWW        ";
                                                }
                                                else
                                                {
                                                    Pushdetailsql2 = Pushdetailsql2 + " union all " + Pushpicksql + " ";
                                                }
                                            }
                                        }
                                    }



                                    #region
                                    // Joins the fourteen attribute columns with ~ into Colspan.
                                    // Every attribute was written as an empty string, so each
                                    // row's key is thirteen tildes. DISTINCT then leaves one
                                    // #TempExtension row per key and site. RETURN ends the entire
                                    // batch, so statements placed after it never run when the
                                    // table is empty.
                                    Pushdetailsql = Pushdetailsql + "   update #TempPOWW set Colspan=isNULL(ProjectCode,'')+'~'+isNULL(cBatch,'')+'~'+isNULL(Version,'')+'~'+isNULL(Brand,'')+'~'+isNULL(cFree1,'')+'~'+isnull(cFree2,'')+'~'+isnull(cFree3,'')+'~'+isnull(cFree4,'')+'~'+isnull(cFree5,'')+'~'+isnull(cFree6,'')+'~'+isnull(cFree7,'')+'~'+isnull(cFree8,'')+'~'+isnull(cFree9,'')+'~'+isnull(cFree10,'')\r\n                                select distinct\r\n                                Colspan,ProjectCode,cFree1,cFree2,cFree3,cFree4,cFree5,cFree6,cFree7,cFree8,cFree9,cFree10,WorkPoint,cBatch,version ,brand\r\n                                INTO #TempExtension\r\n                                from  #TempPOWW\r\n\r\n                                IF NOT EXISTS(SELECT * FROM #TempPOWW)\r\n                                RETURN ";
                                    // Column-to-expression map for new attribute-set rows. The
                                    // text appended after the helper's output supplies the
                                    // #TempExtension source and the join.
                                    Dictionary<string, string> columnFieldPMVendor = new Dictionary<string, string>();
                                    columnFieldPMVendor.Add("ID", "NEWID()");

                                    columnFieldPMVendor.Add("BatchCode", "a.cBatch");
                                    columnFieldPMVendor.Add("version", "a.version");
                                    columnFieldPMVendor.Add("brand", "a.brand");
                                    columnFieldPMVendor.Add("ProjectCode", "a.ProjectCode");
                                    columnFieldPMVendor.Add("cFree1", "a.cFree1");
                                    columnFieldPMVendor.Add("cFree2", "a.cFree2");
                                    columnFieldPMVendor.Add("cFree3", "a.cFree3");
                                    columnFieldPMVendor.Add("cFree4", "a.cFree4");
                                    columnFieldPMVendor.Add("cFree5", "a.cFree5");
                                    columnFieldPMVendor.Add("cFree6", "a.cFree6");
                                    columnFieldPMVendor.Add("cFree7", "a.cFree7");
                                    columnFieldPMVendor.Add("cFree8", "a.cFree8");
                                    columnFieldPMVendor.Add("cFree9", "a.cFree9");
                                    columnFieldPMVendor.Add("cFree10", "a.cFree10");
                                    columnFieldPMVendor.Add("Colspan", "a.Colspan");

                                    columnFieldPMVendor.Add("MTIME", "GETDATE()");
                                    columnFieldPMVendor.Add("MUSER", "'job'");
                                    columnFieldPMVendor.Add("MUSERName", "'job'");
                                    columnFieldPMVendor.Add("WorkPoint", "'" + WorkPoint + "'");

                                    // The left join rebuilds the key from the separate columns and
                                    // compares it with stored Colspan values. Only combinations
                                    // with no stored row at this site are inserted, so repeated
                                    // runs do not add duplicate attribute sets.
                                    Pushdetailsql = Pushdetailsql + ICSHelper.InsertSQL("ICSExtension", columnFieldPMVendor) + " #TempExtension a\r\n                        LEFT JOIN ICSExtension b ON a.ProjectCode+'~'+a.cBatch+'~'+a.Version+'~'+a.Brand+'~'+a.cFree1+'~'+a.cFree2+'~'+a.cFree3+'~'+a.cFree4+'~'+a.cFree5+'~'+a.cFree6+'~'+a.cFree7+'~'+a.cFree8+'~'+a.cFree9+'~'+a.cFree10=b.Colspan and a.WorkPoint=b.WorkPoint\r\n                        WHERE b.Colspan IS NULL    ";




                                    // Shared by the update and then the insert of order lines.
                                    // Keys added after UpdateSQL is built appear only in the
                                    // insert, and a second Add of an existing key would throw.
                                    Dictionary<string, string> columnFieldPM = new Dictionary<string, string>();
                                    columnFieldPM.Add("OOCode", "a.OOCode");
                                    columnFieldPM.Add("Sequence", "a.Sequence");
                                    columnFieldPM.Add("VenCode", "a.VenCode");
                                    columnFieldPM.Add("Amount", "a.Amount");
                                    columnFieldPM.Add("DepCode", "a.DepCode");
                                    columnFieldPM.Add("PersonCode", "a.PersonCode");
                                    columnFieldPM.Add("Type", "a.POType");
                                    columnFieldPM.Add("InvCode", "a.InvCode");
                                    columnFieldPM.Add("Quantity", "a.Quantity");
                                    columnFieldPM.Add("UnitPrice", "a.UnitPrice");
                                    columnFieldPM.Add("Currency", "a.CurrencyName");
                                    columnFieldPM.Add("Status", "a.Status");
                                    columnFieldPM.Add("CreatePerson", "a.CreatePerson");
                                    columnFieldPM.Add("PlanArriveDate", "a.PreArriveDate");
                                    columnFieldPM.Add("CreateDateTime", "a.CreateDateTime");
                                    columnFieldPM.Add("OODetailID", "a.OODetailID");
                                    columnFieldPM.Add("OOID", "a.OOID");
                                    columnFieldPM.Add("ReleaseState", "a.ReleaseState");
                                    columnFieldPM.Add("ReleaseDate", "a.ReleaseDate");
                                    columnFieldPM.Add("ExtensionID", "c.ID");
                                    columnFieldPM.Add("MTIME", "a.MTIME");
                                    // Updates lines already stored. They are matched on OODetailID
                                    // concatenated with the type, so detail 123 with POType 1
                                    // matches on 1231. The inner join to ICSExtension supplies the
                                    // attribute set's ID, which the previous statement ensured
                                    // exists.
                                    Pushdetailsql = Pushdetailsql + ICSHelper.UpdateSQL("b", columnFieldPM) + " #TempPOWW a\r\n                           INNER JOIN ICSOutsourcingOrder b ON  a.OODetailID+a.POType=b.OODetailID+b.Type and a.WorkPoint=b.WorkPoint\r\n                           inner join ICSExtension c on a.Colspan=c.Colspan  and a.WorkPoint=c.WorkPoint\r\n                           WHERE a.WorkPoint='" + WorkPoint + "' ";




                                    // ID, MUSER, MUSERName and WorkPoint are added only now. The
                                    // update above therefore keeps each stored row's ID and site,
                                    // and only new rows get them set.
                                    columnFieldPM.Add("ID", "NEWID()"); ;
                                    columnFieldPM.Add("MUSER", "'job'");
                                    columnFieldPM.Add("MUSERName", "'job'");
                                    columnFieldPM.Add("WorkPoint", "'" + WorkPoint + "'");

                                    // The left join with IS NULL is an anti-join, so only lines
                                    // absent after the update are inserted. Running the update
                                    // first keeps it from touching rows inserted in the same
                                    // batch.
                                    Pushdetailsql = Pushdetailsql + ICSHelper.InsertSQL("ICSOutsourcingOrder", columnFieldPM) + "  #TempPOWW a\r\n                            LEFT JOIN ICSOutsourcingOrder b  ON a.OODetailID+a.POType=b.OODetailID+b.Type and a.WorkPoint=b.WorkPoint\r\n                            inner join ICSExtension c on a.Colspan=c.Colspan  and a.WorkPoint=c.WorkPoint\r\n                            WHERE b.OODetailID IS NULL  and a.WorkPoint='" + WorkPoint + "'  ";





                                    // Both temp tables are dropped in the same batch. A later
                                    // batch on the same connection can then create them again with
                                    // SELECT INTO.
                                    Pushdetailsql = Pushdetailsql + " DROP TABLE #TempPOWW";
                                    Pushdetailsql = Pushdetailsql + "  DROP TABLE #TempExtension ";


                                    #endregion

                                    #region
                                    // Pushdetailsql2 is non-empty only when at least one material
                                    // row was found. Its statements follow the same extension,
                                    // update and insert pattern as the order lines, using
                                    // #TempPickWW.
                                    if (Pushdetailsql2 != "")
                                    {
                                        // Same key building and DISTINCT reduction as for the
                                        // order lines, over the pick rows. The RETURN here also
                                        // ends the combined batch.
                                        Pushdetailsql2 = Pushdetailsql2 + " update #TempPickWW set Colspan=isNULL(ProjectCode,'')+'~'+isNULL(cBatch,'')+'~'+isNULL(Version,'')+'~'+isNULL(Brand,'')+'~'+isNULL(cFree1,'')+'~'+isnull(cFree2,'')+'~'+isnull(cFree3,'')+'~'+isnull(cFree4,'')+'~'+isnull(cFree5,'')+'~'+isnull(cFree6,'')+'~'+isnull(cFree7,'')+'~'+isnull(cFree8,'')+'~'+isnull(cFree9,'')+'~'+isnull(cFree10,'')\r\n                                select distinct\r\n                                Colspan,ProjectCode,cFree1,cFree2,cFree3,cFree4,cFree5,cFree6,cFree7,cFree8,cFree9,cFree10,WorkPoint,cBatch,version ,brand\r\n                                INTO #TempPickExtension\r\n                                from  #TempPickWW\r\n\r\n                                        IF NOT EXISTS(SELECT * FROM #TempPickWW) \r\n                                        RETURN ";
                                        Dictionary<string, string> columnFieldPMVendor2 = new Dictionary<string, string>();
                                        columnFieldPMVendor2.Add("ID", "NEWID()");

                                        columnFieldPMVendor2.Add("BatchCode", "a.cBatch");
                                        columnFieldPMVendor2.Add("version", "a.version");
                                        columnFieldPMVendor2.Add("brand", "a.brand");
                                        columnFieldPMVendor2.Add("ProjectCode", "a.ProjectCode");
                                        columnFieldPMVendor2.Add("cFree1", "a.cFree1");
                                        columnFieldPMVendor2.Add("cFree2", "a.cFree2");
                                        columnFieldPMVendor2.Add("cFree3", "a.cFree3");
                                        columnFieldPMVendor2.Add("cFree4", "a.cFree4");
                                        columnFieldPMVendor2.Add("cFree5", "a.cFree5");
                                        columnFieldPMVendor2.Add("cFree6", "a.cFree6");
                                        columnFieldPMVendor2.Add("cFree7", "a.cFree7");
                                        columnFieldPMVendor2.Add("cFree8", "a.cFree8");
                                        columnFieldPMVendor2.Add("cFree9", "a.cFree9");
                                        columnFieldPMVendor2.Add("cFree10", "a.cFree10");
                                        columnFieldPMVendor2.Add("Colspan", "a.Colspan");

                                        columnFieldPMVendor2.Add("MTIME", "GETDATE()");
                                        columnFieldPMVendor2.Add("MUSER", "'job'");
                                        columnFieldPMVendor2.Add("MUSERName", "'job'");
                                        columnFieldPMVendor2.Add("WorkPoint", "'" + WorkPoint + "'");

                                        // Inserts any attribute-set combination from the picks
                                        // that this site does not have yet.
                                        Pushdetailsql2 = Pushdetailsql2 + ICSHelper.InsertSQL("ICSExtension", columnFieldPMVendor2) + " #TempPickExtension a\r\n                        LEFT JOIN ICSExtension b ON a.ProjectCode+'~'+a.cBatch+'~'+a.Version+'~'+a.Brand+'~'+a.cFree1+'~'+a.cFree2+'~'+a.cFree3+'~'+a.cFree4+'~'+a.cFree5+'~'+a.cFree6+'~'+a.cFree7+'~'+a.cFree8+'~'+a.cFree9+'~'+a.cFree10=b.Colspan and a.WorkPoint=b.WorkPoint\r\n                        WHERE b.Colspan IS NULL    ";



                                        // As with the order lines, this map is used for the update
                                        // first, and the insert-only columns are added after
                                        // UpdateSQL is built.
                                        Dictionary<string, string> columnFieldPM2 = new Dictionary<string, string>();
                                        columnFieldPM2.Add("OODetailID", "a.OODetailID");
                                        columnFieldPM2.Add("PickID", "a.PickID");
                                        columnFieldPM2.Add("Sequence", "a.Sequence");
                                        columnFieldPM2.Add("InvCode", "a.InvCode");
                                        columnFieldPM2.Add("Quantity", "a.Quantity");
                                        columnFieldPM2.Add("Amount", "a.Amount");
                                        columnFieldPM2.Add("WHCode", "a.WHCode");
                                        columnFieldPM2.Add("SupplyType", "a.SupplyType");
                                        columnFieldPM2.Add("ExtensionID", "c.ID");
                                        columnFieldPM2.Add("MTIME", "a.MTIME");
                                        // Existing picks are matched by PickID and site and
                                        // overwritten with the current quantities, warehouse,
                                        // supply type and attribute set.
                                        Pushdetailsql2 = Pushdetailsql2 + ICSHelper.UpdateSQL("b", columnFieldPM2) + " #TempPickWW a\r\n                            INNER JOIN ICSOOPick b ON a.PickID=b.PickID and a.WorkPoint=b.WorkPoint\r\n                            INNER JOIN ICSExtension c on a.Colspan=c.Colspan  and a.WorkPoint=c.WorkPoint\r\n                            WHERE a.WorkPoint='" + WorkPoint + "' ";


                                        columnFieldPM2.Add("ID", "NEWID()");
                                        // Only new picks get IssueQuantity 0 and the parent
                                        // columns. The update above leaves these fields unchanged
                                        // on stored picks.
                                        columnFieldPM2.Add("IssueQuantity", "0");
                                        columnFieldPM2.Add("MUSER", "'job'");
                                        columnFieldPM2.Add("MUSERName", "'job'");
                                        columnFieldPM2.Add("WorkPoint", "'" + WorkPoint + "'");

                                        columnFieldPM2.Add("ParentPickID", "a.ParentPickID");
                                        columnFieldPM2.Add("ParentQuantity", "a.ParentQuantity");
                                        columnFieldPM2.Add("ParentAmount", "a.ParentAmount");
                                        // Inserts only picks whose PickID is not yet stored for
                                        // this site.
                                        Pushdetailsql2 = Pushdetailsql2 + "\r\n" + ICSHelper.InsertSQL("ICSOOPick", columnFieldPM2) + "  #TempPickWW a\r\n                            LEFT JOIN ICSOOPick b ON a.PickID=b.PickID and a.WorkPoint=b.WorkPoint\r\n                            INNER JOIN ICSExtension c on a.Colspan=c.Colspan  and a.WorkPoint=c.WorkPoint\r\n                            WHERE b.PickID IS NULL and a.WorkPoint='" + WorkPoint + "' ";





                                        Pushdetailsql2 = Pushdetailsql2 + " DROP TABLE #TempPickWW ";
                                        // Closing the staging row is the last statement of the
                                        // batch. It runs only after every earlier statement in the
                                        // batch has run.
                                        Pushdetailsql2 = Pushdetailsql2 + " DROP TABLE #TempPickExtension   update " + CESCDB + ".DBO.ICSOutsourcingOrderList set isin=1 WHERE OrgCode='" + WorkPoint + "' and ysid='" + SqlText(ysid) + "' ";


                                        // The order-line part runs before the pick part. Order
                                        // lines and picks are then sent in one call, together with
                                        // the status change.
                                        Pushdetailsql = Pushdetailsql + Pushdetailsql2;

                                        // If this call throws, the row's catch block logs it and
                                        // the row is retried on the next run, unless the status
                                        // update was already applied.
                                        ICSHelper.ExecuteDate(connectString, Pushdetailsql);

                                    }
                                    else
                                    {
                                        // No material rows exist, so only the order-line
                                        // statements and the status change are sent.
                                        Pushdetailsql = Pushdetailsql +"   update " + CESCDB + ".DBO.ICSOutsourcingOrderList set isin = 1 WHERE OrgCode = '" + WorkPoint + "' and ysid = '" + SqlText(ysid) + "' ";

                                        ICSHelper.ExecuteDate(connectString, Pushdetailsql);

                                    }
                                    #endregion
                                }
                                else
                                {
                                    // A non-200 reply also sets isin=1, together with the service
                                    // message in MSG. Such orders are not requested again on later
                                    // runs.
                                    string Pushdetailsql = " update " + CESCDB + ".DBO.ICSOutsourcingOrderList set isin=1,MSG='" + SqlText(ysresult["message"].ToString()) + "' WHERE OrgCode='" + WorkPoint + "' and ysid='" + SqlText(ysid) + "' ";
                                    ICSHelper.ExecuteDate(connectString, Pushdetailsql);
                                }

                            }
                            catch (Exception ex)
                            {
                                // Only this order is abandoned. Its staging row keeps isin=0
                                // unless the batch had already set it, and the loop moves on to
                                // the next row.
                                log.Error(ex.ToString());
                            }
                        }
                    }






                }


            }
            catch (Exception ex)
            {
                // Reached by failures outside the per-row loop, such as the token call or the site
                // query. All sites not yet processed in this run are then skipped.
                log.Error(ex.ToString());
            }



        }

        /// <summary>
        /// Doubles each single quote so that the value can sit inside a quoted SQL literal. For
        /// example, a'b becomes a''b, and null becomes an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }



        /// <summary>
        /// Field holder for an id and orgId pair.
        /// </summary>
        public class DetilBody
        {

            public string id;
            public string orgId;
        }

        /// <summary>
        /// Field holder for paging (pageIndex, pageSize), a begin and end time as strings, and a
        /// nested DYSs value.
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
        /// Holds a single pubts string used as the simple member of DYS.
        /// </summary>
        public class DYSs
        {
            public string pubts;
        }

        /// <summary>
        /// Field holder pairing an ID with a WorkPointID.
        /// </summary>
        public class InvList
        {
            public string ID;
            public string WorkPointID;
        }
    }
}
