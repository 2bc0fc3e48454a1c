/*
 * Copies other-outbound records from the ERP cloud API into SQL Server, one plant at a time. Only
 * records whose pubts is later than the plant's stored sync time are fetched. For each plant the
 * job resolves the organisation id and reads job configuration. That configuration decides between
 * one query without a business-type filter and one query per configured business type. Each query
 * pages through results 500 at a time and passes each page to BulkInsertUsers, which stages it and
 * merges it into ICSOtherOutList. The plant's sync time moves to the run's start time only after
 * every page of every query succeeded.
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
    public class ICSOtherOutList : IJob
    {
        /// <summary>
        /// Logger named after the declaring type, shared by both Execute methods and
        /// BulkInsertUsers.
        /// </summary>
        static log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static lock object that serializes runs of this job class within one process, so a
        /// trigger firing mid-run waits instead of interleaving with it in the staging table.
        /// </summary>
        private static object key = new object();
        /// <summary>
        /// Quartz entry point. Exceptions from the run are logged here and a completed task is
        /// returned, so they are not passed on to the scheduler.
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
        /// Runs one sync over every plant. An exception for one plant is logged, keeps that plant's
        /// sync time and the run goes on with the next plant.
        /// </summary>
        public void Execute()
        {
            try
            {
                // The value is concatenated in front of ".DBO.ICSOtherOutLists" below, so it acts
                // as the database qualifier of the staging-table deletes.
                string TPSConnString = ICSHelper.GetCESCConnectString();
                //抬头时间
                string TempTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var CONN = ICSHelper.GetConnectString();
                string NameSpace = this.GetType().Namespace;//获得该类的命名空间  

                // One row per plant. Each row's WorkPointCode drives one pass of the loop below.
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
                        // The sync-time key combines class and plant, e.g. plant code 1001 gives
                        // ICSOtherOutList1001, so each plant keeps its own time.
                        var ClassName = this.GetType().Name+ Point;//获取类名 

                        TptString = string.Format(TptString, Point);
                        List<string> DataList = new List<string>();

                        // A fresh access token is requested for each plant and appended as a query
                        // parameter to every call for that plant.
                        var ACCESS_TOKEN = YSHepler.GetToken();

                        var RESTFUL = YSHepler.GetSELECTURL();

                        var Parameters = new Dictionary<string, string>();

                        // Reads the last successful sync time for this class and plant. Row 0 must
                        // exist, or this plant stops with an exception.
                        var ERPTitel = ICSHelper.GetlastTime(CONN, NameSpace, ClassName, Point, "", "#TempPO");
                        // lastTime keeps the stored text. It is reparsed with Convert.ToDateTime
                        // wherever a filter is built, which normalises it to yyyy-MM-dd HH:mm:ss.
                        var lastTime = ERPTitel.Rows[0]["DateTime"].ToString();
                        //组织ID
                        string ORGID = "";

                        //构造请求体
                        YSHepler.ORG ORG = new YSHepler.ORG
                        {
                            includeDisabled = true,
                            code = new string[] { Point }
                        };
                        // The organisation lookup filters by this plant's code and includes
                        // disabled organisations.
                        string RequestUrl = Newtonsoft.Json.JsonConvert.SerializeObject(ORG);
                        var oREsult = JObject.Parse(

                                YSHepler.HttpPost(RESTFUL + "/yonbip/digitalModel/queryOrgFuncList?access_token=" + ACCESS_TOKEN,
                                RequestUrl, "", "POST")
                                );
                        // If the organisation lookup does not return code 200, this plant is skipped
                        // and its sync time is kept.
                        if (oREsult["code"].ToString() == "200")
                        {
                            // The first organisation returned is used. Its id is sent as org_id in
                            // the list queries and stored in the Org column of every row.
                            ORGID = oREsult["data"][0]["orgId"].ToString();
                        }
                        else
                            throw new Exception(oREsult.ToString());
                        RequestUrl = string.Empty;
                        var TYPEID = string.Empty;
                    
                        // Configuration rows for this job. F_Define1 names the transaction-type
                        // branch, and F_Define2 to F_Define4 name the business types to fetch.
                        var Data = ICSHelper.getYS(CONN, this.GetType().Name);
                        // The transaction-type tree is fetched once per plant and searched for the
                        // node whose id becomes TYPEID.
                        var TREE = JObject.Parse(
                                YSHepler.HttpPost(RESTFUL + "/yonbip/digitalModel/transtype/tree?access_token=" + ACCESS_TOKEN,
                                RequestUrl, "", "POST")
                                );
                    
                        // A non-200 tree response raises no error here. TYPEID then keeps its
                        // initial value, and only the business-type queries below use it.
                        if (TREE["code"].ToString() == "200")
                        {
                            foreach (var Result in TREE["data"])
                            {
                                // Only the top-level branch with this exact name is searched.
                                if (Result["name"].ToString() == "采购供应")
                                {
                           

                                    // The search goes two levels below that branch, through its
                                    // children's children.
                                    foreach (var single in Result["children"])
                                    {
                                        foreach (var childrensingle in single["children"])
                                        {
                                            // The name is compared with F_Define1 of the first
                                            // configuration row only. The loops do not stop at a
                                            // match, so if several nodes carry that name, the last
                                            // one visited sets TYPEID.
                                            if (Data.Rows.Count > 0 && childrensingle["name"].ToString() == Data.Rows[0]["F_Define1"].ToString())
                                            {
                                                TYPEID = childrensingle["id"].ToString();
                                            }
                                        }
                                    }

                                }
                            }
                        }

                        // Collects business-type names from every configuration row, skipping
                        // empty cells and keeping repeats. For example, rows (A, "", B) and (C,
                        // "", "") give [A, B, C]. A name listed twice is queried twice, and the
                        // merge makes the repeat harmless.
                        var State = new List<string>();
                        foreach (DataRow yea in Data.Rows)
                        {
                            if (yea["F_Define2"].ToString() != "")
                            {
                            
                                State.Add(yea["F_Define2"].ToString());
                            }
                            if (yea["F_Define3"].ToString() != "")
                            {
                          
                                State.Add(yea["F_Define3"].ToString());
                            }
                            if (yea["F_Define4"].ToString() != "")
                            {
                            
                                State.Add(yea["F_Define4"].ToString());
                            }
                        }
                        // With no business types configured, a single query filtered only by pubts
                        // and status covers the plant. Otherwise this block is skipped and the
                        // foreach below does the work.
                        if (State.Count == 0)
                        {
                            DYS re = new DYS
                            {
                                pageSize = 500,
                                pageIndex = 1,
                                org_id = ORGID
                            };
                            // Two conditions apply: pubts strictly after the last sync time, and
                            // status equal to 0.
                            List<DYSs> reT = new List<DYSs>(){new DYSs
                            {
                                field = "pubts",
                               op= "gt",
                                value1 = Convert.ToDateTime(lastTime).ToString("yyyy-MM-dd HH:mm:ss"),
                            },
                                new DYSs {
                                field= "status",
                                op= "eq",
                                value1= "0"
                                },
                            };
                            re.simpleVOs = reT;
                            RequestUrl = Newtonsoft.Json.JsonConvert.SerializeObject(re);
                            oREsult = JObject.Parse(
                                    YSHepler.HttpPost(RESTFUL + "/yonbip/scm/othoutrecord/list?access_token=" + ACCESS_TOKEN,
                                    RequestUrl, "", "POST")
                                    );
                            if (oREsult["code"].ToString() == "200")
                            {
                                var Result = JsonConvert.DeserializeObject<List<InvLists>>(oREsult["data"]["recordList"].ToString());
                                // Records are deduplicated by id, keeping the first of each. The
                                // merge matches on YSID and Org, and a SQL Server MERGE fails when
                                // two source rows match the same target row. For example, ids [7,
                                // 7, 9] become [7, 9].
                                BulkInsertUsers(Result.GroupBy(p => p.id).Select(g => g.First()).ToList(), ORGID, Point);
                                string DelTemp = " delete " + TPSConnString + ".DBO.ICSOtherOutLists ";
                                // Empties the staging table again after the page is merged, this
                                // time through the main connection and the database qualifier.
                                ICSHelper.ExecuteDate(CONN, DelTemp);
                                // endPageIndex from the first response fixes the page count. For
                                // example, 3 means pages 2 and 3 are requested next with the same
                                // filters, only pageIndex changing.
                                int pageceshu = Convert.ToInt32(oREsult["data"]["endPageIndex"].ToString());
                                if (Convert.ToInt32(oREsult["data"]["endPageIndex"].ToString()) > 1)
                                {
                                    for (int i = 2; i <= pageceshu; i++)
                                    {
                                        re.pageIndex = i;
                                        RequestUrl = Newtonsoft.Json.JsonConvert.SerializeObject(re);
                                        oREsult = JObject.Parse(
                                            YSHepler.HttpPost(RESTFUL + "/yonbip/scm/othoutrecord/list?access_token=" + ACCESS_TOKEN,
                                            RequestUrl, "", "POST")
                                            );
                                        // A page that fails throws, so the sync time below is not
                                        // advanced and that page's records are requested again.
                                        if (oREsult["code"].ToString() == "200")
                                        {
                                            Result = JsonConvert.DeserializeObject<List<InvLists>>(oREsult["data"]["recordList"].ToString());
                                            BulkInsertUsers(Result.GroupBy(p => p.id).Select(g => g.First()).ToList(), ORGID, Point);
                                            DelTemp = " delete " + TPSConnString + ".DBO.ICSOtherOutLists ";
                                            ICSHelper.ExecuteDate(CONN, DelTemp);
                                        }
                                        else
                                            throw new Exception(oREsult.ToString());
                                    }
                                }
                            }
                            else
                                throw new Exception(oREsult.ToString());
                            // The stored time is TempTime, taken once before any plant was read.
                            // Records published while this run was in progress therefore fall
                            // after it and are fetched again next run rather than missed.
                            string SQLSTR_V = "select '" + TempTime + "' MTIME into  #TempPick";
                            SQLSTR_V += " delete " + TPSConnString + ".DBO.ICSOtherOutLists ";
                            // ICSHelper.Time appends SQL built from the namespace, the
                            // class-and-plant key, the plant and the #TempPick name. The temp
                            // table therefore has to be created before that SQL and dropped after
                            // it.
                            SQLSTR_V = ICSHelper.Time(NameSpace, ClassName, Point, SQLSTR_V, "#TempPick");
                            SQLSTR_V += "  DROP TABLE #TempPick ";
                            // Fills {0} with the plant code and {1} with the plant's database
                            // string wherever they occur in the assembled SQL.
                            SQLSTR_V = string.Format(SQLSTR_V, Point, TptString);
                            ICSHelper.ExecuteDate(CONN, SQLSTR_V);
                        }
                        // Each business type triggers its own paged query, all from the same lastTime.
                        // The sync time is updated once, after all types.
                        foreach (string FOR in State)
                        {
                            // If no enabled transaction type has this name, Code stays empty and the
                            // plant is skipped with its sync time kept.
                            var Code = "";
                            // Lists transaction types under the tree node found above. Only the
                            // first page of 500 is requested, so types beyond it are not searched.
                            YSHepler.Date Date = new YSHepler.Date()
                            {
                                path = TYPEID,
                            };
                            YSHepler.page page = new YSHepler.page()
                            {
                                pageSize = 500,
                                pageIndex = 1,
                            };
                            Date.page = page;
                            RequestUrl = Newtonsoft.Json.JsonConvert.SerializeObject(Date);
                            TREE = JObject.Parse(
                                    YSHepler.HttpPost(RESTFUL + "/yonbip/digitalModel/transtype/list?access_token=" + ACCESS_TOKEN,
                                    RequestUrl, "", "POST")
                                    );
                            if (TREE["code"].ToString() == "200")
                            {
                                foreach (var Result in TREE["data"]["recordList"])
                                {
                                    // The match needs the Chinese display name to equal the
                                    // configured name exactly and enable to be 1. With several
                                    // matches, the last one wins.
                                    if (Result["name"]["zh_CN"].ToString() == FOR && Result["enable"].ToString() == "1")
                                    {
                                        Code = Result["id"].ToString();
                                    }
                                }

                            }
                            else
                                throw new Exception(TREE.ToString());
                            if (Code == "")
                                throw new Exception("未找到交易类型：" + FOR);
                            var dys = new DYS()
                            {
                                pageSize = 500,
                                pageIndex = 1,
                                org_id = ORGID,
                            };
                            // Uses the same pubts and status conditions as the single query, plus
                            // bustype equal to the matched transaction-type id.
                            var Collect = new List<DYSs>() {
                                new DYSs
                            {
                                field = "pubts",
                                op = "gt",
                                value1 = Convert.ToDateTime(lastTime).ToString("yyyy-MM-dd HH:mm:ss"),
                            },
                            new DYSs
                            {
                                field = "status",
                                op = "eq",
                                value1 = "0",
                            },
                             new DYSs
                            {
                                field= "bustype",
                                op= "eq",
                                value1= Code

                            }
                            };
                            dys.simpleVOs = Collect;
                            RequestUrl = Newtonsoft.Json.JsonConvert.SerializeObject(dys);
                            var OREsults = JObject.Parse(
                                    YSHepler.HttpPost(RESTFUL + "/yonbip/scm/othoutrecord/list?access_token=" + ACCESS_TOKEN,
                                    RequestUrl, "", "POST")
                                    );
                            if (OREsults["code"].ToString() == "200")
                            {
                                var Result = JsonConvert.DeserializeObject<List<InvLists>>(OREsults["data"]["recordList"].ToString());
                                // Follows the same dedupe, stage-and-merge, then clear sequence as
                                // the single-query branch.
                                BulkInsertUsers(Result.GroupBy(p => p.id).Select(g => g.First()).ToList(), ORGID, Point);
                                string DelTemp = " delete " + TPSConnString + ".DBO.ICSOtherOutLists ";
                                ICSHelper.ExecuteDate(CONN, DelTemp);
                                // Paging works as in the single-query branch, with the bustype
                                // condition kept on every page.
                                int pageceshu = Convert.ToInt32(OREsults["data"]["endPageIndex"].ToString());
                                if (Convert.ToInt32(OREsults["data"]["endPageIndex"].ToString()) > 1)
                                {
                                    for (int i = 2; i <= pageceshu; i++)
                                    {
                                        dys.pageIndex = i;
                                        RequestUrl = Newtonsoft.Json.JsonConvert.SerializeObject(dys);
                                        OREsults = JObject.Parse(
                                            YSHepler.HttpPost(RESTFUL + "/yonbip/scm/othoutrecord/list?access_token=" + ACCESS_TOKEN,
                                            RequestUrl, "", "POST")
                                            );
                                        if (OREsults["code"].ToString() == "200")
                                        {
                                            Result = JsonConvert.DeserializeObject<List<InvLists>>(OREsults["data"]["recordList"].ToString());
                                            BulkInsertUsers(Result.GroupBy(p => p.id).Select(g => g.First()).ToList(), ORGID, Point);
                                            DelTemp = " delete " + TPSConnString + ".DBO.ICSOtherOutLists ";
                                            ICSHelper.ExecuteDate(CONN, DelTemp);
                                        }
                                        else
                                            throw new Exception(OREsults.ToString());
                                    }
                                }
                            }
                            else
                                throw new Exception(OREsults.ToString());

                        }
                        // The cursor is written once, after every business type was read.
                        if (State.Count > 0)
                        {
                            // Performs the same time update as the single-query branch. TempTime
                            // is shared by all plants and all business types of this run.
                            var SQLSTR_V = "select '" + TempTime + "' MTIME into  #TempPick";
                            SQLSTR_V += " delete " + TPSConnString + ".DBO.ICSOtherOutLists ";
                            SQLSTR_V = ICSHelper.Time(NameSpace, ClassName, Point, SQLSTR_V, "#TempPick");
                            SQLSTR_V += "  DROP TABLE #TempPick ";
                            SQLSTR_V = string.Format(SQLSTR_V, Point, TptString);
                            ICSHelper.ExecuteDate(CONN, SQLSTR_V);
                        }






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
        public class DYS
        {

            /// <summary>
            /// Request body for othoutrecord/list. pageIndex starts at 1 and is advanced by the
            /// paging loops.
            /// </summary>
            public int pageIndex;
            public int pageSize;
            /// <summary>
            /// org_id limits the list to the organisation resolved for the plant.
            /// </summary>
            public string org_id;
            /// <summary>
            /// Filter conditions: three when a business type is queried, otherwise two.
            /// </summary>
            public List<DYSs> simpleVOs;
        }
        public class DYSs
        {
            /// <summary>
            /// One filter condition: a field name, an operator such as gt or eq, and value1 as
            /// text.
            /// </summary>
            public string field;
            public string op;
            public string value1;
        }
        //查询类

        //上传类     
        public class InvLists
        {

            /// <summary>
            /// Only id and code are read from each record. id is stored as YSID and code as CODE.
            /// </summary>
            public string id;
            public string code;

        }
        //上传类  

        #region 数据处理方法
        private static void BulkInsertUsers(List<InvLists> users, string ORG, string WorkPoint)
        {
            try
            {
                // Stages one page and merges it, all on one connection opened from GetYSString. It
                // empties ICSOtherOutLists, bulk-copies the page into it, then merges it into
                // ICSOtherOutList. Under the job lock, the staging table holds only this page when
                // the merge runs.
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
                    // Emptying the staging table first keeps rows from a previous page, or from a
                    // call that failed midway, out of this merge.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSOtherOutLists", sqlBulk))
                        clear.ExecuteNonQuery();
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(sqlBulk))
                    {
                        bulkCopy.DestinationTableName = "ICSOtherOutLists";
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
                    // are inserted with ISIN 0. Rows of ICSOtherOutList that are absent from this
                    // page are left untouched.
                    string mergeQuery = @"
                        MERGE INTO ICSOtherOutList AS Target
                        USING ICSOtherOutLists AS Source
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
                // Failures are logged and rethrown, so the caller keeps the sync time.
                log.Error(err.ToString());
                throw;
            }
        }
        #endregion
    }
}
