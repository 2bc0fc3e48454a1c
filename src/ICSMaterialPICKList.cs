/*
 * Quartz job that copies the ids and codes of audited picking requisitions from the ERP's REST API
 * into ICSMaterialPICKList, plant by plant. For each plant, the parameterless Execute resolves the
 * organisation id, reads the job's settings rows through ICSHelper.getYS and collects
 * transaction-type names from them. With no names, it pages through all requisitions of the
 * organisation that were audited after the watermark. With names, it resolves each one to a type
 * id under a folder found in the transaction-type tree, then pages through each type separately.
 * Every page goes through BulkInsertUsers, which stages the rows in ICSMaterialPICKLists and
 * merges them into ICSMaterialPICKList on YSID and Org; the watermark batch then runs.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

using System.Reflection;

namespace BrilaTro.FromERP.YS
{
    //物料调拨请求单列表
    public class ICSMaterialPICKList : IJob
    {
        //锁
        static object key = new object();
        #region 定义一个log4net日志类
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region 方法初始化
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {
                // The static key is shared by all instances, so overlapping triggers of this job
                // in one process run one after another and do not fill the staging table at the
                // same time.
                lock (key)
                {
                    log.Info("开始……………………………………………………………………");
                    Execute();
                    log.Info("结束……………………………………………………………………");
                }
            }
            catch (Exception ex)
            {
                // Only logging happens here, and a completed task is returned, so Quartz does not
                // record a failure.
                log.Error(ex.ToString());

            }
            return System.Threading.Tasks.Task.CompletedTask;
        }
        #endregion
        /// <summary>
        /// For each configured plant, pulls picking requisitions audited after that plant's stored
        /// watermark, stages them and merges them into ICSMaterialPICKList. It then advances the
        /// watermark. An exception skips that plant, whose watermark then stays, and is logged.
        /// </summary>
        public void Execute()
        {
            //连接
            try
            {
                string connStr = ICSHelper.GetConnectString();
                string ss = GetType().Namespace;//获取命名空间
                // MTIME is fixed once, before any plant is fetched. All plants get the same stamp
                // in the watermark batch, and that stamp is earlier than every fetch of this run.
                DateTime dt = DateTime.Now;
                string MTIME = dt.ToString("yyyy-MM-dd HH:mm:ss");
                foreach (DataRow m in ICSHelper.GetERPDB(connStr).Rows)
                {
                    try
                    {
                        //物料调拨请求单
                        string CESCconn = ICSHelper.GetCESCConnectString();
                        // The ERPDB text is formatted with the plant code. It is used only as the
                        // second format argument of the watermark batch.
                        string SQL = ICSHelper.GetConfigString()["ERPDB"];
                        string ORG = m["WorkPointCode"].ToString();
                        // gg (class name plus plant code) and ss are passed both to GetlastTime
                        // and to Time, so the read and the write of the watermark use the same
                        // keys.
                        string gg = GetType().Name + ORG;
                        SQL = string.Format(SQL, ORG);
                        string token = "";
                        string getUrl = "";
                        List<string> Codes = new List<string>();
                        token = YSHepler.GetToken();
                        getUrl = YSHepler.GetSELECTURL();
                        Dictionary<string, string> Resl = new Dictionary<string, string>();
                        // The first row's DateTime value is the audit-time bound for every query
                        // of this plant. A value that cannot be converted to a date throws later,
                        // when the filter is built.
                        String LastTime = ICSHelper.GetlastTime(connStr, ss, gg, ORG, "", "#TempPO").Rows[0]["DateTime"].ToString();
                        String FinanceOrgID = "";
                        YSHepler.ORG body = new YSHepler.ORG();
                        body.includeDisabled = true;
                        body.code = new string[] { ORG };
                        var Jbody = JsonConvert.SerializeObject(body);
                        // Maps the plant code to the ERP organisation id. Any code other than 200
                        // throws, so the plant is skipped.
                        JObject resultjson = JObject.Parse(YSHepler.HttpPost(getUrl + $"/yonbip/digitalModel/queryOrgFuncList?access_token=" + token, Jbody));
                        if (resultjson["code"].ToString() == "200")//请求访问正常
                        {
                            // Only the first returned org is used. An empty data array throws here
                            // and skips the plant.
                            FinanceOrgID = resultjson["data"][0]["orgId"].ToString();
                        }
                        else
                            throw new Exception(resultjson.ToString());
                        // The tree request below is sent with an empty body.
                        Jbody = "";
                        string jylxid = "";
                        // Per-job settings. F_Define1 of the first row names the transaction-type
                        // folder, and F_Define2 to F_Define4 of every row name the transaction types.
                        // With no row, no folder matches and no type is configured.
                        DataTable dt5 = ICSHelper.getYS(connStr, GetType().Name);
                        // Unlike the other calls, a non-200 reply from the tree does not throw.
                        // jylxid then stays empty and the transaction-type list is requested with
                        // an empty path.
                        resultjson = JObject.Parse(YSHepler.HttpPost(getUrl + $"/yonbip/digitalModel/transtype/tree?access_token=" + token, Jbody));
                        if (resultjson["code"].ToString() == "200")//请求访问正常
                        {
                            foreach (var item in resultjson["data"])
                            {
                                // The folder is looked for two levels below each top node named
                                // 采购供应. If several nodes match the name in F_Define1, the last one
                                // wins.
                                if (item["name"].ToString() == "采购供应")
                                {
                                    foreach (var item1 in item["children"])
                                    {
                                        foreach (var items in item1["children"])
                                        {
                                            if (dt5.Rows.Count > 0 && items["name"].ToString() == dt5.Rows[0]["F_Define1"].ToString())
                                            {
                                                jylxid = items["id"].ToString();
                                            }
                                        }
                                    }
                                }

                            }
                        }

                        List<string> TypeIDs = new List<string>();
                        // Values come from every settings row, in row order, and only empty
                        // strings are dropped. A name listed twice is therefore fetched twice, and
                        // the merge absorbs the repeated rows.
                        foreach (DataRow item in dt5.Rows)
                        {
                            if (item["F_Define2"].ToString() != "")
                            {
                                TypeIDs.Add(item["F_Define2"].ToString());
                            }
                            if (item["F_Define3"].ToString() != "")
                            {
                                TypeIDs.Add(item["F_Define3"].ToString());
                            }
                            if (item["F_Define4"].ToString() != "")
                            {
                                TypeIDs.Add(item["F_Define4"].ToString());
                            }
                        }
                        // With no configured names, the query is filtered only by status,
                        // organisation and audit time, so requisitions of every transaction type
                        // are taken.
                        if (TypeIDs.Count == 0)
                        {
                            DYS body1 = new DYS();
                            List<DYSs> bodyss1 = new List<DYSs>();
                            body1.pageSize = 500;
                            body1.pageIndex = 1;
                            // status and orgId are sent as top-level body fields here, not as
                            // simpleVOs conditions.
                            body1.status = "1";
                            body1.orgId = FinanceOrgID;
                            // The bound is strict (gt) and has second precision, so a requisition
                            // audited exactly at the watermark is not returned again.
                            bodyss1.Add(new DYSs()
                            {
                                field = "auditTime",

                                op = "gt",
                                value1 = Convert.ToDateTime(LastTime).ToString("yyyy-MM-dd HH:mm:ss")
                            });
                            body1.simpleVOs = bodyss1;
                            var Jbody1 = JsonConvert.SerializeObject(body1);
                            JObject resultjson1 = JObject.Parse(YSHepler.HttpPost(getUrl + $"/yonbip/scm/pickingrequisition/list?access_token=" + token, Jbody1));
                            string datetimelist, SQLSTR;
                            if (resultjson1["code"].ToString() == "200")//请求访问正常
                            {
                                List<InvLists> Materials = new List<InvLists>();
                                // Duplicate ids within a page collapse to their first record. The
                                // merge source then has one row per YSID and Org, which SQL
                                // Server's MERGE needs when several source rows would match one
                                // target row. FinanceOrgID fills Org and the plant code fills
                                // OrgCode.
                                BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(resultjson1["data"]["recordList"].ToString())
                        .GroupBy(p => p.id)  // 按照 ID 分组
                        .Select(g => g.First())  // 获取每组中的第一个记录
                        .ToList(), FinanceOrgID, ORG);//批量insert 数据
                                // The staging table is emptied after each page's merge (the bulk insert
                                // also empties it before it copies).
                                string sql3 = $" delete {CESCconn}.DBO.ICSMaterialPICKLists ";
                                ICSHelper.ExecuteDate(connStr, sql3);
                                // endPageIndex is the last page number. For 4, the loop requests
                                // pages 2 to 4, up to 2000 records counting page 1. A value of 0
                                // or 1 skips the loop.
                                int num1 = Convert.ToInt32(resultjson1["data"]["endPageIndex"].ToString());
                                if (num1 > 1)
                                {
                                    for (int i = 2; i <= num1; i++)
                                    {
                                        // Only pageIndex changes, so later pages use the same
                                        // filters and the same bound as page 1.
                                        body1.pageIndex = i;
                                        Jbody1 = JsonConvert.SerializeObject(body1);
                                        resultjson1 = JObject.Parse(YSHepler.HttpPost(getUrl + $"/yonbip/scm/pickingrequisition/list?access_token=" + token, Jbody1));
                                        if (resultjson1["code"].ToString() == "200")//请求访问正常
                                        {
                                            List<InvLists> Materials1 = new List<InvLists>();
                                            BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(resultjson1["data"]["recordList"].ToString())
                    .GroupBy(p => p.id)  // 按照 ID 分组
                    .Select(g => g.First())  // 获取每组中的第一个记录
                    .ToList(), FinanceOrgID, ORG);//批量insert 数据
                                            sql3 = $" delete {CESCconn}.DBO.ICSMaterialPICKLists ";
                                            ICSHelper.ExecuteDate(connStr, sql3);
                                        }
                                        else
                                            throw new Exception(resultjson1.ToString());
                                    }
                                }
                            }
                            else
                                throw new Exception(resultjson1.ToString());
                            // This batch stores MTIME in #TempPick, empties staging, adds the SQL
                            // from ICSHelper.Time and drops the temp table. It is reached only
                            // after every page has succeeded.
                            datetimelist = $"select '{MTIME}' MTIME into  #TempPick   delete {CESCconn}.DBO.ICSMaterialPICKLists ";
                            datetimelist = ICSHelper.Time(ss, gg, ORG, datetimelist, "#TempPick");
                            datetimelist += "  DROP TABLE #TempPick ";
                            // string.Format puts the plant code into {0} and the ERPDB text into
                            // {1}, so any literal braces in the built batch must be doubled.
                            SQLSTR = string.Format(datetimelist, ORG, SQL);
                            ICSHelper.ExecuteDate(connStr, SQLSTR);
                        }
                        else
                        {
                            // Each type runs the full fetch, stage and merge on its own. The
                            // watermark is written once, after all types.
                            foreach (var item2 in TypeIDs)
                            {
                                string TypeID = "";
                                YSHepler.Date body4 = new YSHepler.Date();
                                // The list is read under the folder id found in the tree. Only one
                                // page of up to 500 types is searched for each name.
                                body4.path = jylxid;
                                JObject resultjson4;
                                YSHepler.page page4 = new YSHepler.page();
                                page4.pageSize = 500;
                                page4.pageIndex = 1;
                                body4.page = page4;
                                Jbody = JsonConvert.SerializeObject(body4);
                                // The same type list is requested again for every name, even
                                // though path and paging do not change.
                                resultjson4 = JObject.Parse(YSHepler.HttpPost(getUrl + $"/yonbip/digitalModel/transtype/list?access_token=" + token, Jbody));
                                if (resultjson4["code"].ToString() == "200")//请求访问正常
                                {
                                    foreach (var item1 in resultjson4["data"]["recordList"])
                                    {
                                        // Matches on the Chinese name and requires enable to be "1".
                                        // If nothing matches, the plant is skipped.
                                        if (item1["name"]["zh_CN"].ToString() == item2 & item1["enable"].ToString() == "1")
                                        {
                                            TypeID = item1["id"].ToString();
                                        }
                                    }
                                }
                                else
                                    throw new Exception(resultjson4.ToString());
                                // A name with no enabled match throws. The names fetched before it
                                // have already been merged, but the watermark is not advanced.
                                if (TypeID == "")
                                    throw new Exception("未找到交易类型：" + item2);
                                DYS body1 = new DYS();
                                List<DYSs> bodyss1 = new List<DYSs>();
                                body1.pageSize = 500;
                                body1.pageIndex = 1;
                                body1.status = "1";
                                body1.orgId = FinanceOrgID;
                                bodyss1.Add(new DYSs()
                                {
                                    field = "auditTime",

                                    op = "gt",
                                    value1 = Convert.ToDateTime(LastTime).ToString("yyyy-MM-dd HH:mm:ss")
                                });
                                // Each type is fetched on its own with an extra transTypeId
                                // condition, so requisitions of types not named in the settings
                                // are not taken.
                                bodyss1.Add(new DYSs()
                                {
                                    field = "transTypeId",

                                    op = "eq",
                                    value1 = TypeID
                                });
                                body1.simpleVOs = bodyss1;
                                var Jbody1 = JsonConvert.SerializeObject(body1);
                                // The first page is requested here, and endPageIndex in its reply
                                // controls how many pages follow for this type.
                                JObject resultjson1 = JObject.Parse(YSHepler.HttpPost(getUrl + $"/yonbip/scm/pickingrequisition/list?access_token=" + token, Jbody1));
                                if (resultjson1["code"].ToString() == "200")//请求访问正常
                                {

                                    List<InvLists> Materials = new List<InvLists>();
                                    // A requisition returned under two types is merged twice, and
                                    // the second merge only resets ISIN on the existing row.
                                    BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(resultjson1["data"]["recordList"].ToString())
                        .GroupBy(p => p.id)  // 按照 ID 分组
                        .Select(g => g.First())  // 获取每组中的第一个记录
                        .ToList(), FinanceOrgID, ORG);//批量insert 数据
                                    string sql3 = $" delete {CESCconn}.DBO.ICSMaterialPICKLists ";
                                    ICSHelper.ExecuteDate(connStr, sql3);
                                    // The page count is per type. For example, type A with
                                    // endPageIndex 2 and type B with 1 make three list requests in
                                    // total.
                                    int num1 = Convert.ToInt32(resultjson1["data"]["endPageIndex"].ToString());
                                    if (num1 > 1)
                                    {
                                        for (int i = 2; i <= num1; i++)
                                        {
                                            body1.pageIndex = i;
                                            Jbody1 = JsonConvert.SerializeObject(body1);
                                            // Any non-200 page throws, which abandons the
                                            // remaining types and keeps the old watermark.
                                            resultjson1 = JObject.Parse(YSHepler.HttpPost(getUrl + $"/yonbip/scm/pickingrequisition/list?access_token=" + token, Jbody1));
                                            if (resultjson1["code"].ToString() == "200")//请求访问正常
                                            {
                                                List<InvLists> Materials1 = new List<InvLists>();
                                                BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(resultjson1["data"]["recordList"].ToString())
                        .GroupBy(p => p.id)  // 按照 ID 分组
                        .Select(g => g.First())  // 获取每组中的第一个记录
                        .ToList(), FinanceOrgID, ORG);//批量insert 数据
                                                sql3 = $" delete {CESCconn}.DBO.ICSMaterialPICKLists ";
                                                ICSHelper.ExecuteDate(connStr, sql3);
                                            }
                                            else
                                                throw new Exception(resultjson1.ToString());
                                        }
                                    }
                                }
                                else
                                    throw new Exception(resultjson1.ToString());
                            }
                            string datetimelist, SQLSTR;
                            // The watermark is written once, after all types succeeded. The query
                            // bound stays the LastTime read earlier, so later types are not narrowed
                            // by earlier ones.
                            datetimelist = $"select '{MTIME}' MTIME into  #TempPick   delete {CESCconn}.DBO.ICSMaterialPICKLists ";
                            datetimelist = ICSHelper.Time(ss, gg, ORG, datetimelist, "#TempPick");
                            datetimelist += "  DROP TABLE #TempPick ";
                            SQLSTR = string.Format(datetimelist, ORG, SQL);
                            ICSHelper.ExecuteDate(connStr, SQLSTR);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
            }
        }
        /// <summary>
        /// 数据批量插入至中间表
        /// </summary>
        private static void BulkInsertUsers(List<InvLists> users, string ORG, string WorkPoint)
        {
            try
            {
                // Clearing, copying and merging all run on this one connection, opened from
                // GetYSString rather than the connStr used in Execute.
                string CESCconn = ICSHelper.GetYSString();
                // 创建数据表
                DataTable dataTable = new DataTable();
                dataTable.Columns.Add("YSID", typeof(string));    // Id 列
                dataTable.Columns.Add("Org", typeof(string)); // ORG 列
                dataTable.Columns.Add("OrgCode", typeof(string)); // OrgCode 列
                dataTable.Columns.Add("CODE", typeof(string)); // CODE 列
                // ISIN is 0 for every staged row.
                dataTable.Columns.Add("ISIN", typeof(int));
                // 填充数据到数据表
                foreach (var user in users)
                {
                    dataTable.Rows.Add(user.id, ORG, WorkPoint, user.code, 0);
                }

                // 使用 SqlConnection 对象执行操作
                using (SqlConnection connection = new SqlConnection(CESCconn))
                {
                    connection.Open();
                    // Clearing first makes the merge source exactly this page, whatever an earlier
                    // failed call left in staging.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSMaterialPICKLists", connection))
                        clear.ExecuteNonQuery();

                    // 执行 SqlBulkCopy
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        bulkCopy.DestinationTableName = "ICSMaterialPICKLists";
                        // Mappings are by name, so the column order of the destination table does
                        // not matter.
                        bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");
                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");
                        bulkCopy.WriteToServer(dataTable);
                    }
                    // Rows already present, matched by YSID and Org, only get ISIN reset to 0, and
                    // their CODE and OrgCode stay unchanged. New rows are inserted with ISIN 0.
                    // Target rows missing from the page are left as they are.
                    using (SqlCommand mergeCommand = new SqlCommand("\r\n                        MERGE INTO ICSMaterialPICKList AS Target\r\n                        USING ICSMaterialPICKLists AS Source\r\n                        ON Target.YSID = Source.YSID and Target.Org = Source.Org\r\n                        WHEN MATCHED THEN\r\n                        UPDATE SET Target.ISIN = 0\r\n                        WHEN NOT MATCHED BY TARGET THEN\r\n                        INSERT (YSID, Org, ISIN,OrgCode,CODE)\r\n                        VALUES (Source.YSID, Source.Org,0, Source.OrgCode,Source.CODE);", connection))
                    {
                        mergeCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                // The exception is rethrown so that the caller's per-plant catch abandons that
                // plant and its watermark does not advance.
                throw;
            }
        }
        #region 定义接口入参

        /// <summary>
        /// Request body of the picking requisition list. Organisation and status are top-level
        /// fields, and the remaining conditions go in simpleVOs.
        /// </summary>
        public class DYS
        {
            public int pageIndex;
            public int pageSize;
            public string status;
            public string orgId;
            public List<DYSs> simpleVOs;
        }
        /// <summary>
        /// One filter condition: field, operator such as gt or eq, and a value passed as a string.
        /// </summary>
        public class DYSs
        {
            public string field;
            public string op;
            public string value1;
        }
        #endregion
        #region 定义返回值
        /// <summary>
        /// Only id and code are read from each record. Json.NET ignores the other fields.
        /// </summary>
        public class InvLists
        {
            public string id;
            public string code;
        }
        #endregion
    }
}
