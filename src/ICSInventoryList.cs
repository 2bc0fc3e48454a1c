/*
 * A Quartz job that pulls product records from the YS web API for each work point and merges them
 * into ICSInventoryList. For each Sys_WorkPoint row it reads the last sync time with
 * ICSHelper.GetlastTime, resolves the org id by code, then requests querylist pages of 500 for the
 * window from that time to the run's start. Each page is de-duplicated by id and passed to
 * BulkInsertUsers, which refills the staging table ICSInventoryLists and merges it into the
 * target. After the last page, a batch built with ICSHelper.Time stores the run's start time so
 * the next run begins there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;

namespace BrilaTro.FromERP.YS
{
    public class ICSInventoryList : IJob
    {
        /// <summary>
        /// A static lock object, so overlapping triggers of this job in one process run one after
        /// another instead of sharing the staging table.
        /// </summary>
        private static object key = new object();
        static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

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
                // Exceptions are logged here and not passed on to the scheduler, which always gets
                // a completed task.
                log.Error(ex.ToString());
            }
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public void Execute()
        {
            try
            {
                string CESCStr = ICSHelper.GetCESCConnectString();
                string conStr = ICSHelper.GetConnectString();
                string Namespace = this.GetType().Namespace;
                DataTable ERPDB = ICSHelper.GetERPDB(conStr);
                // An exception for one plant is logged and skips only that plant, whose sync time
                // then stays.
                foreach (DataRow item in ERPDB.Rows)
                {
                    try
                    {
                        // The ERPDB appSetting is read and formatted with the work point again on
                        // every row; a missing key throws KeyNotFoundException, which skips this
                        // plant.
                        string sqlTemp = ICSHelper.GetConfigString()["ERPDB"];
                        var WorkPoint = item["WorkPointCode"].ToString();
                        // The class name plus the work point code, so each plant gets its own
                        // ICSERPTime row.
                        string Class = this.GetType().Name + WorkPoint;
                        sqlTemp = string.Format(sqlTemp, WorkPoint);
                        string tokenurl = "";
                        string weburl = "";
                        // weburl receives the token and tokenurl the base address; the requests
                        // below use them that way round.
                        weburl = YSHepler.GetToken();
                        tokenurl = YSHepler.GetSELECTURL();
                        DYS dys = new DYS();
                        // Taken before any request, so records changed while pages are loading
                        // fall after this time and are requested again by the next run instead of
                        // being lost.
                        string time = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        // The row is seeded by GetlastTime, so on a plant's first run the window
                        // starts at 2020-01-01.
                        string sqlq1 = ICSHelper.GetlastTime(conStr, Namespace, Class, WorkPoint, "", "#TempINV").Rows[0]["DateTime"].ToString();
                        dys.pageSize = 500;
                        dys.pageIndex = 1;
                        dys.beginTime = Convert.ToDateTime(sqlq1).ToString("yyyy-MM-dd HH:mm:ss");
                        dys.endTime = time;
                        var createorgid = "";
                        ORG ord = new ORG();
                        ord.includeDisabled = true;
                        string[] ss = { WorkPoint };
                        ord.code = ss;
                        var ordata = JsonConvert.SerializeObject(ord);

                        // The org lookup sends includeDisabled true and one code, and the org id
                        // of the first returned entry is used for every page; an empty data array
                        // throws there and skips this plant.
                        JObject jobjectQ1 = JObject.Parse(YSHepler.HttpPost(@tokenurl + "/yonbip/digitalModel/queryOrgFuncList" + "?access_token=" + weburl, ordata, "", "POST"));
                        if (jobjectQ1["code"].ToString() == "200")
                        {
                            createorgid = jobjectQ1["data"][0]["orgId"].ToString();
                        }
                        else
                            throw new Exception(jobjectQ1.ToString());
                        var pqdata = JsonConvert.SerializeObject(dys);
                        JObject jobject = JObject.Parse(YSHepler.HttpPost(@tokenurl + "/yonbip/digitalModel/product/integration/querylist" + "?access_token=" + weburl, pqdata, "", "POST"));
                        if (jobject["code"].ToString() == "200")
                        {
                            // MERGE rejects a source in which two rows match the same target row,
                            // so duplicates by id are reduced to their first record before
                            // staging; Org is the same for the whole page.
                            BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(jobject["data"]["recordList"].ToString()).GroupBy(p => p.id)
                                  .Select(g => g.First()).ToList(), createorgid, WorkPoint);
                            // Runs on the SysConnectionString connection and empties the staging
                            // table through the CESC database name.
                            string strsqlt = " delete " + CESCStr + ".DBO.ICSInventoryLists ";
                            ICSHelper.ExecuteDate(conStr, strsqlt);
                            // endPageIndex sets how many pages exist; with 1 or less only the
                            // first page is loaded.
                            int num = System.Convert.ToInt32(jobject["data"]["endPageIndex"].ToString());
                            if (num > 1)
                            {
                                for (int numb = 2; numb <= num; numb++)
                                {
                                    dys.pageIndex = numb;
                                    pqdata = JsonConvert.SerializeObject(dys);
                                    jobject = JObject.Parse(YSHepler.HttpPost(@tokenurl + "/yonbip/digitalModel/product/integration/querylist" + "?access_token=" + weburl, pqdata, "", "POST"));
                                    // A page that returns another code ends this plant without a
                                    // time update.
                                    if (jobject["code"].ToString() == "200")
                                    {
                                        BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(jobject["data"]["recordList"].ToString()).GroupBy(p => p.id)
                                  .Select(g => g.First()).ToList(), createorgid, WorkPoint);
                                        strsqlt = " delete " + CESCStr + ".DBO.ICSInventoryLists ";
                                        ICSHelper.ExecuteDate(conStr, strsqlt);
                                    }
                                    else
                                        throw new Exception(jobject.ToString());
                                }
                            }

                        }
                        else
                            throw new Exception(jobject.ToString());
                        // #TempINV carries this run's start time as MTIME, and Time() stores it as the
                        // new DateTime. This runs only when every page was loaded.
                        string Sql = "select '" + time + "' MTIME into  #TempINV " +
                                   "   delete " + CESCStr + ".DBO.ICSInventoryLists ";
                        // Time inserts Namespace, Class and WorkPoint as literals and stores
                        // MAX(MTIME), which is the single run-start value in #TempINV.
                        Sql = ICSHelper.Time(Namespace, Class, WorkPoint, Sql, "#TempINV");
                        // The temp table is dropped only at the end of this batch, after Time has
                        // read it.
                        Sql += "  DROP TABLE #TempINV ";
                        Sql = string.Format(Sql, WorkPoint, sqlTemp);

                        ICSHelper.ExecuteDate(conStr, Sql);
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
        /// Serialized as the org lookup body, for example {"includeDisabled":true,"code":["P1"]}.
        /// </summary>
        public class ORG
        {
            public bool includeDisabled { get; set; }
            public string[] code { get; set; }
        }
        /// <summary>
        /// Public fields are serialized by Json.NET, so pageIndex, pageSize, beginTime and endTime
        /// form the querylist body; both times use yyyy-MM-dd HH:mm:ss.
        /// </summary>
        public class DYS
        {
            public int pageIndex;
            public int pageSize;
            public string beginTime;
            public string endTime;
            /// <summary>
            /// Never set here, so it goes out as "simple":null under Json.NET's default null
            /// handling.
            /// </summary>
            public DYSs simple;
        }
        public class DYSs
        {
            public string pubts;
        }
        /// <summary>
        /// Only these three properties are read from each recordList entry; other JSON properties
        /// are ignored by default.
        /// </summary>
        public class InvLists
        {
            public string id;
            public string createOrgId;
            public string code;

        }
        /// <summary>
        /// Loads one page into the staging table over SysYSString, then merges it into
        /// ICSInventoryList. Staging is emptied first. Errors are logged and rethrown, so the
        /// caller skips the sync time update.
        /// </summary>
        private static void BulkInsertUsers(List<InvLists> users, string ORG, string WorkPoint)
        {
            try
            {
                string YS = ICSHelper.GetYSString();
                DataTable dataTable = new DataTable();
                // The column names match the destination columns; the mappings below pair them by
                // name, not by position.
                dataTable.Columns.Add("YSID", typeof(string));
                dataTable.Columns.Add("Org", typeof(string));
                dataTable.Columns.Add("OrgCode", typeof(string));
                dataTable.Columns.Add("CreateOrg", typeof(string));
                dataTable.Columns.Add("CODE", typeof(string));

                // Every staged row carries 0, and the MERGE below also writes 0 to matched and new
                // rows.
                dataTable.Columns.Add("ISIN", typeof(int));

                foreach (var user in users)
                {
                    // Add data to the DataTable based on the User objects
                    dataTable.Rows.Add(user.id, ORG, WorkPoint, user.createOrgId, user.code, 0);
                }


                using (SqlConnection connection = new SqlConnection(YS))
                {
                    connection.Open();
                    // Staging holds only the current page; rows left from an earlier page or plant
                    // would otherwise be merged again with their own Org.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSInventoryLists", connection))
                        clear.ExecuteNonQuery();

                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        bulkCopy.DestinationTableName = "ICSInventoryLists";

                        bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
                        bulkCopy.ColumnMappings.Add("CreateOrg", "CreateOrg");
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");
                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");
                        bulkCopy.WriteToServer(dataTable);
                    }

                    // Rows match on YSID and Org together, so the same id under another org is
                    // inserted as a separate row. Matched rows only get ISIN reset to 0, so their
                    // OrgCode, CreateOrg and CODE keep their old values.
                    using (SqlCommand command = new SqlCommand(
                        @"
                        MERGE INTO ICSInventoryList AS Target
                        USING ICSInventoryLists AS Source
                        ON Target.YSID = Source.YSID and Target.Org = Source.Org
                        WHEN MATCHED THEN
                        UPDATE SET Target.ISIN = 0
                        WHEN NOT MATCHED BY TARGET THEN
                        INSERT (YSID, Org, ISIN,OrgCode,CreateOrg,CODE)
                        VALUES (Source.YSID, Source.Org,0, Source.OrgCode,Source.CreateOrg,Source.CODE);", connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }

            }

            catch (Exception ex)
            {
                log.Error(ex.ToString());
                throw;
            }



        }
    }
}
