/*
 * Copies supplier records changed since a plant's stored sync time from the ERP cloud API into
 * ICSVendorList, one plant at a time. Each plant's pass resolves the organisation id, reads the
 * last sync time, and pages through vendor/list 500 records at a time. Each page goes to
 * BulkInsertUsers, which stages it in ICSVendorLists and merges it into ICSVendorList on YSID and
 * Org. The run's start time then becomes the plant's new sync time. A failure anywhere in the pass
 * skips that update, so the next run asks again from the old time.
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
using System.Runtime.CompilerServices;

namespace BrilaTro.FromERP.YS
{
    public class ICSVendorList : IJob
    {
        /// <summary>
        /// Logger named after the declaring type, shared by both Execute methods and
        /// BulkInsertUsers.
        /// </summary>
        static log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// This lock is separate from the other job's, so runs of this class are serialized while
        /// different job classes can still run at the same time.
        /// </summary>
        private static object key = new object();
        /// <summary>
        /// Quartz entry point. Exceptions from the run are logged and a completed task is returned,
        /// so they are not passed on to the scheduler.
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
        /// Runs one sync over every plant. An exception for one plant is logged and skips only
        /// that plant, whose sync time then stays.
        /// </summary>
        public void Execute()
        {
            try
            {
                // The value is concatenated in front of ".DBO.ICSVendorLists" below, so it acts as
                // the database qualifier of the staging-table deletes.
                string TPSConnString = ICSHelper.GetCESCConnectString();
                //抬头时间
                string TempTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var CONN = ICSHelper.GetConnectString();
                string NameSpace = this.GetType().Namespace;//获得该类的命名空间  

                // One row per plant. Each row's WorkPointCode drives one pass of the loop.
                DataTable Pconfig = ICSHelper.GetERPDB(CONN);
                foreach (DataRow Row in Pconfig.Rows)
                {
                    try
                    {
                        // The ERPDB config entry is a format string. Its {0} is replaced by the
                        // plant code, and the result is later passed as {1} when the sync time is
                        // written.
                        string TptString = ICSHelper.GetConfigString()["ERPDB"];
                        var Point = Row["WorkPointCode"].ToString();
                        var ClassName = this.GetType().Name+ Point;//获取类名 

                        TptString = string.Format(TptString, Point);
                        List<string> DataList = new List<string>();

                        // A fresh access token is requested for each plant and used for all of
                        // that plant's calls.
                        var ACCESS_TOKEN = YSHepler.GetToken();

                        var RESTFUL = YSHepler.GetSELECTURL();

                        var Parameters = new Dictionary<string, string>();

                        //组织ID
                        string ORGID = "";

                        //构造请求体
                        ORG ORG = new ORG
                        {
                            includeDisabled = true,
                            code = new string[] { Point }
                        };
                        // Looks up the organisation by the plant code, including disabled ones.
                        // This must succeed before lastTime is read.
                        string RequestUrl = Newtonsoft.Json.JsonConvert.SerializeObject(ORG);
                        var oREsult = JObject.Parse(
                                YSHepler.HttpPost(RESTFUL + "/yonbip/digitalModel/queryOrgFuncList?access_token=" + ACCESS_TOKEN,
                                RequestUrl, "", "POST")
                                );
                        // Without code 200 this plant ends without a time update. ORGID is only
                        // stored with the rows, because the supplier query itself carries no
                        // organisation filter.
                        if (oREsult["code"].ToString() == "200")
                        {
                            // The first organisation returned is used, and its id fills the Org
                            // column.
                            ORGID = oREsult["data"][0]["orgId"].ToString();
                        }
                        else
                            throw new Exception(oREsult.ToString());
                        // Row 0 must exist, or this plant ends with an exception.
                        var lastTime= ICSHelper.GetlastTime(CONN, NameSpace, ClassName, Point, "", "#TempVendor").Rows[0]["DateTime"].ToString();
                        // Vendor list request: pages of 500, stopstatus false, and one pubts
                        // condition built from lastTime.
                        DYS Sub = new DYS    
                        {
                            pageSize = 500,
                            pageIndex = 1,
                            stopstatus = false
                        };
                        List<DYSs> dysses = new List<DYSs>()
                        {
                            new DYSs
                            {
                                // Reparsing and reformatting normalises the stored time to
                                // yyyy-MM-dd HH:mm:ss before it is sent.
                                pubts = Convert.ToDateTime(lastTime).ToString("yyyy-MM-dd HH:mm:ss")
                            }
                        };
                        // Only the first element of the list is sent, as the single simple object.
                        Sub.simple = dysses[0];
                        RequestUrl = Newtonsoft.Json.JsonConvert.SerializeObject(Sub);
                        var REsults = JObject.Parse(
                                            YSHepler.HttpPost(RESTFUL + "/yonbip/digitalModel/vendor/list?access_token=" + ACCESS_TOKEN,
                                            RequestUrl, "", "POST")
                                            );
                        if (REsults["code"].ToString() == "200")
                        {
                            var Result = JsonConvert.DeserializeObject<List<InvLists>>(REsults["data"]["recordList"].ToString());
                            // Records are deduplicated by id, keeping the first of each, because a
                            // MERGE fails when two source rows match one target row. For example,
                            // ids [4, 4, 5] become [4, 5].
                            BulkInsertUsers(Result.GroupBy(p => p.id).Select(g => g.First()).ToList(), ORGID, Point);
                            string DelTemp = " delete " + TPSConnString + ".DBO.ICSVendorLists ";
                            ICSHelper.ExecuteDate(CONN, DelTemp);
                            // endPageIndex from the first response fixes the page count. For
                            // example, 3 means pages 2 and 3 are requested next with only
                            // pageIndex changed.
                            int pageceshu = Convert.ToInt32(REsults["data"]["endPageIndex"].ToString());
                            if (Convert.ToInt32(REsults["data"]["endPageIndex"].ToString()) > 1)
                            {
                                for (int i = 2; i <= pageceshu; i++)
                                {
                                    Sub.pageIndex = i;
                                    RequestUrl = Newtonsoft.Json.JsonConvert.SerializeObject(Sub);
                                    REsults = JObject.Parse(
                                            YSHepler.HttpPost(RESTFUL + "/yonbip/digitalModel/vendor/list?access_token=" + ACCESS_TOKEN,
                                            RequestUrl, "", "POST")
                                            );
                                    if (REsults["code"].ToString() == "200")
                                    {
                                        Result = JsonConvert.DeserializeObject<List<InvLists>>(REsults["data"]["recordList"].ToString());
                                        // On later pages the qualified staging delete runs before
                                        // the merge, and BulkInsertUsers also empties
                                        // ICSVendorLists on its own connection.
                                        DelTemp = " delete " + TPSConnString + ".DBO.ICSVendorLists ";
                                        ICSHelper.ExecuteDate(CONN, DelTemp);
                                        BulkInsertUsers(Result.GroupBy(p => p.id).Select(g => g.First()).ToList(), ORGID, Point);
                                    }
                                    else
                                        throw new Exception(REsults.ToString());
                                }
                            }
                        }
                        else
                            throw new Exception(REsults.ToString());
                        // The stored time is TempTime, taken once before any plant was read.
                        // Suppliers changed during this run fall after it and are fetched again
                        // next run rather than missed.
                        string SQLSTR_V = "select '" + TempTime + "' MTIME into  #TempVendor";
                        SQLSTR_V += " delete " + TPSConnString + ".DBO.ICSVendorLists ";
                        // ICSHelper.Time appends SQL built from the namespace, key, plant and
                        // #TempVendor name. The temp table is therefore created before that SQL
                        // and dropped after it.
                        SQLSTR_V = ICSHelper.Time(NameSpace, ClassName, Point, SQLSTR_V, "#TempVendor");
                        SQLSTR_V += "  DROP TABLE #TempVendor ";
                        // Fills {0} with the plant code and {1} with the plant's database string
                        // in the assembled SQL.
                        SQLSTR_V = string.Format(SQLSTR_V, Point, TptString);
                        ICSHelper.ExecuteDate(CONN, SQLSTR_V);
                    }
                    catch (Exception err)
                    {
                        log.Error(err.ToString());
                    }
                }
            }
            catch (Exception err)
            {
                log.Error(err.ToString());
            }

        }
        //查询类
        public class ORG
        {
            /// <summary>
            /// Request body for queryOrgFuncList: whether disabled organisations count, and the
            /// codes to look up.
            /// </summary>
            public bool includeDisabled { get; set; }
            public string[] code { get; set; }
        }

        //上传类     
        public class InvLists
        {

            /// <summary>
            /// Only id and code are read from each supplier. They are stored as YSID and CODE.
            /// </summary>
            public string id;
            public string code;

        }



        public class DYS
        {

            /// <summary>
            /// Request body for vendor/list. pageIndex starts at 1 and is advanced by the paging
            /// loop.
            /// </summary>
            public int pageIndex;
            public int pageSize;
            public bool stopstatus;
            public DYSs simple;
        }
        public class DYSs
        {
            /// <summary>
            /// Lower bound sent for the supplier's pubts, as yyyy-MM-dd HH:mm:ss text.
            /// </summary>
            public string pubts;
        }
        //查询类
        #region 数据处理方法
        private static void BulkInsertUsers(List<InvLists> users, string ORG, string WorkPoint)
        {
            try
            {
                // Stages one page and merges it, all on one connection opened from GetYSString. It
                // empties ICSVendorLists, bulk-copies the page into it, then merges it into
                // ICSVendorList.
                string TPSYS = ICSHelper.GetYSString();
                var dataTable = new DataTable();
                dataTable.Columns.Add("YSID", typeof(string));
                dataTable.Columns.Add("Org", typeof(string));
                dataTable.Columns.Add("OrgCode", typeof(string));
                dataTable.Columns.Add("CODE", typeof(string));
                dataTable.Columns.Add("ISIN", typeof(int));
                foreach (var user in users)
                {
                    // Org receives the organisation id and OrgCode the plant code. ISIN starts at
                    // 0 for every row.
                    dataTable.Rows.Add(user.id, ORG, WorkPoint, user.code, 0);
                }
                using (var sqlBulk = new SqlConnection(TPSYS))
                {
                    sqlBulk.Open();
                    // Emptying the staging table first keeps rows from an earlier page, or from a
                    // failed call, out of this merge.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSVendorLists", sqlBulk))
                        clear.ExecuteNonQuery();
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(sqlBulk))
                    {
                        // Columns are mapped by name below, so the destination table's column
                        // order does not matter.
                        bulkCopy.DestinationTableName = "ICSVendorLists";
                        // Map the columns
                        bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");
                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");
                        // Write data to the destination table
                        bulkCopy.WriteToServer(dataTable);
                    }
                    // Matched rows get ISIN reset to 0 and keep their other columns, and new rows
                    // are inserted with ISIN 0. Suppliers absent from this page are left
                    // untouched.
                    string mergeQuery = @"
                        MERGE INTO ICSVendorList AS Target
                        USING ICSVendorLists AS Source
                        ON Target.YSID = Source.YSID and Target.Org = Source.Org
                        WHEN MATCHED THEN
                        UPDATE SET Target.ISIN = 0
                        WHEN NOT MATCHED BY TARGET THEN
                        INSERT (YSID, Org, ISIN,OrgCode,CODE)
                        VALUES (Source.YSID, Source.Org,0, Source.OrgCode,Source.CODE);";

                    // 执行 MERGE 操作
                    using (SqlCommand command = new SqlCommand(mergeQuery, sqlBulk))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception err)
            {
                // Failures are logged and rethrown, so the sync time is not advanced.
                log.Error(err.ToString());
                throw;
            }
        }
        #endregion
    }
}
