/*
 * A Quartz job that, for each plant from ICSHelper.GetERPDB, copies the id and code of records
 * from the othinrecord/list web endpoint into the ICSOtherInList table, reading only records
 * changed since that plant's stored sync time. Execute(IJobExecutionContext) holds a static lock
 * and calls Execute(). For each plant, Execute() gets a token and resolves the plant code to an
 * org id. It may also resolve configured transaction type names to ids, then pages through the
 * records 500 at a time. Each page is deduplicated by id and passed to BulkInsertUsers, which
 * stages it in ICSOtherInLists and merges it into ICSOtherInList. The plant's sync time moves to
 * the run's start time only after every page and every configured type is read; any exception
 * leaves the old time, so the next run reads the same window again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using Quartz;

namespace BrilaTro.FromERP.YS
{
    public class ICSOtherInList : IJob
    {
        //定义静态锁对象
        private static object key = new object();
        //调用log4net.dll记录日志
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The whole sync runs synchronously inside the lock, and an already completed task is
        /// returned at the end. Exceptions are logged here and never reach Quartz, so the scheduler
        /// sees each run as successful.
        /// </summary>
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {
                lock (key)
                {
                    log.Info("开始……………………………………………………………………");
                    this.Execute();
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
        /// Each plant runs in its own try. An exception for one plant is logged, keeps that plant's
        /// sync time and the run goes on with the next plant.
        /// </summary>
        public void Execute()
        {
            try
            {

                // Only used as a prefix before .DBO.ICSOtherInLists in the staging deletes, so it
                // must be a name that SQL run on Connstring can resolve.
                string ICSdb = ICSHelper.GetCESCConnectString();


                string Synchronized;
                // Taken once, before any plant is processed, and each plant that succeeds stores
                // this same value. A record published after this moment can come back next run,
                // and the MERGE then only sets its ISIN back to 0.
                DateTime d = DateTime.Now;
                Synchronized = d.ToString("yyyy-MM-dd HH:mm:ss");
                string Connstring = ICSHelper.GetConnectString();


                // The namespace and String (class name plus plant code) together key this plant's
                // sync time, both when it is read by GetlastTime and when it is written through
                // ICSHelper.Time.
                string FuncName = this.GetType().Namespace;

                foreach (DataRow dt in ICSHelper.GetERPDB(Connstring).Rows)
                {
                    try
                    {
                        string ERPDB = ICSHelper.GetConfigString()["ERPDB"];
                        string WorkPoint = dt["WorkPointCode"].ToString();//工厂满足一个更新
                        string String = this.GetType().Name + WorkPoint;
                        // The configured value is a format string filled with this plant's code.
                        // The result is used later as {1} when the sync-time SQL is formatted.
                        ERPDB = string.Format(ERPDB, WorkPoint);

                        string SynUrl = "";
                        string access_token = "";

                        // Token and base URL are fetched once per plant, and all of this plant's
                        // calls reuse them.
                        access_token = YSHepler.GetToken();
                        SynUrl = YSHepler.GetSELECTURL();



                        // If GetlastTime returns no rows, Rows[0] throws and the plant is skipped.
                        // The value is later parsed with Convert.ToDateTime, so it must be a
                        // parseable date text.
                        String time1 = ICSHelper.GetlastTime(Connstring, FuncName, String, WorkPoint, "", "#TempPO").Rows[0]["DateTime"].ToString();

                        String OrgId = "";
                        YSHepler.ORG ORG = new YSHepler.ORG();
                        ORG.includeDisabled = true;
                        string[] args1 = { WorkPoint };
                        ORG.code = args1;
                        string jsonparam = JsonConvert.SerializeObject(ORG);
                        // The org is looked up by plant code with includeDisabled set, so a
                        // disabled org still resolves. Only the first entry of data is used.
                        JObject getjson = JObject.Parse(YSHepler.HttpPost($"{SynUrl}/yonbip/digitalModel/queryOrgFuncList?access_token={access_token}", jsonparam, "", "POST"));

                        // If the org lookup is not 200, this plant is skipped and its time is kept.
                        if (getjson["code"].ToString() == "200")
                        {

                            OrgId = getjson["data"][0]["orgId"].ToString();

                        }
                        else
                            throw new Exception(getjson.ToString());

                        jsonparam = "";

                        string TransIdset = "";
                        // Config rows for this job, looked up by class name. F_Define1 of the
                        // first row is matched against type tree nodes, and F_Define2 to F_Define4
                        // of all rows are matched against type names.
                        DataTable ysSQLSZ =  ICSHelper.getYS(Connstring, this.GetType().Name);
                        // Requested with an empty body. A non-200 reply is not thrown here:
                        // TransIdset stays empty and is sent as the path in the type list query
                        // below.
                        getjson = JObject.Parse(YSHepler.HttpPost($"{SynUrl}/yonbip/digitalModel/transtype/tree?access_token={access_token}", jsonparam, "", "POST"));
                        if (getjson["code"].ToString() == "200")
                        {

                            foreach (var item in getjson["data"])
                            {

                                // Only grandchildren of the top node with this name are searched.
                                // If several match F_Define1, the id of the last one wins.
                                if (item["name"].ToString() == "采购供应")
                                {
                                    foreach (var item1 in item["children"])
                                    {
                                        foreach (var item2 in item1["children"])
                                        {
                                            // The first row's F_Define1 is used, if there is a row.
                                            if(ysSQLSZ.Rows.Count > 0 && item2["name"].ToString() == ysSQLSZ.Rows[0]["F_Define1"].ToString())
                                            {
                                                TransIdset = item2["id"].ToString();
                                            }

                                        }

                                    }
                                }                        
                            }

                        }

                        // Collects each non-empty F_Define2, F_Define3 and F_Define4 in row order,
                        // keeping duplicates. For example, one row with F_Define2 'A' and
                        // F_Define3 'B' gives ['A', 'B'], and a repeated name is queried twice.
                        List<string> Conditionlis = new List<string>();
                        foreach (DataRow day in ysSQLSZ.Rows)
                        {
                            if(day["F_Define2"].ToString() != "")
                            {
                                Conditionlis.Add(day["F_Define2"].ToString());
                            }
                            if (day["F_Define3"].ToString() != "")
                            {
                                Conditionlis.Add(day["F_Define3"].ToString());
                            }
                            if (day["F_Define4"].ToString() != "")
                            {
                                Conditionlis.Add(day["F_Define4"].ToString());
                            }

                        }

                        // With no type names, a single query covers all records. Otherwise there
                        // is one query per name, each with an extra bustype filter.
                        if(Conditionlis.Count == 0)
                        {
                            DYS dYS = new DYS();
                            List<DYSs> DYSs = new List<DYSs>();
                            dYS.pageSize = 500;
                            dYS.pageIndex = 1;
                            dYS.org_id = OrgId;
                            DYSs Q1 = new DYSs();
                            Q1.field = "pubts";
                            Q1.op = "gt";
                            // The filter is strictly greater than the stored time, which is
                            // reformatted in the same pattern as Synchronized, so a record whose
                            // pubts equals the stored time is not fetched again.
                            Q1.value1 = Convert.ToDateTime(time1).ToString("yyyy-MM-dd HH:mm:ss");
                            DYSs.Add(Q1);
                            DYSs Q2 = new DYSs();
                            Q2.field = "status";
                            Q2.op = "eq";
                            Q2.value1 = "0";
                            DYSs.Add(Q2);
                            dYS.simpleVOs = DYSs;
                            string YSDataStr = JsonConvert.SerializeObject(dYS);
                            JObject YSDatajson = JObject.Parse(YSHepler.HttpPost($"{SynUrl}/yonbip/scm/othinrecord/list?access_token={access_token}", YSDataStr, "", "POST"));
                            if (YSDatajson["code"].ToString() == "200")
                            {

                                // Keeps the first record per id, so ids [a, b, a] become [a, b].
                                // Every staged row has the same Org, so this makes source rows
                                // unique on YSID and Org, which SQL Server's MERGE needs: it fails
                                // when two source rows match one target row.
                                BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(YSDatajson["data"]["recordList"].ToString()).GroupBy(p => p.id).Select(g => g.First()).ToList(), OrgId, WorkPoint);
                                // Empties the ICSOtherInLists table named under ICSdb through
                                // Connstring after each merge, so staged rows do not stay behind
                                // between pages or runs.
                                string Detele = @" delete " + ICSdb + ".DBO.ICSOtherInLists ";
                                ICSHelper.ExecuteDate(Connstring, Detele);



                                // The first reply alone decides how many pages are read. For
                                // example, 3 means pages 2 and 3 are fetched next with the same
                                // filters.
                                int End = Convert.ToInt32(YSDatajson["data"]["endPageIndex"].ToString());
                                if (End > 1)
                                {
                                    for (int i = 2; i <= End; i++)
                                    {
                                        // Only pageIndex changes. The filter list is reused, so
                                        // every page has the same time and status bounds.
                                        dYS.pageIndex = i;
                                        YSDataStr = JsonConvert.SerializeObject(dYS);
                                        YSDatajson = JObject.Parse(YSHepler.HttpPost($"{SynUrl}/yonbip/scm/othinrecord/list?access_token={access_token}", YSDataStr, "", "POST"));
                                        // A page that does not return 200 throws, so the sync time
                                        // below is not recorded.
                                        if (YSDatajson["code"].ToString() == "200")
                                        {

                                            BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(YSDatajson["data"]["recordList"].ToString()).GroupBy(p => p.id).Select(g => g.First()).ToList(), OrgId, WorkPoint);
                                            Detele = @" delete " + ICSdb + ".DBO.ICSOtherInLists ";
                                            ICSHelper.ExecuteDate(Connstring, Detele);

                                        }
                                        else
                                            throw new Exception(YSDatajson.ToString());
                                    }

                                }

                            }
                            else
                                throw new Exception(YSDatajson.ToString());

                            // The time is stored only when every page was read, so the next run
                            // starts from this run's start time.
                            string timestr2 = @"select '" + Synchronized + @"' MTIME into  #TempPickIN   delete " + ICSdb + ".DBO.ICSOtherInLists ";
                            // ICSHelper.Time gets the batch that puts Synchronized into
                            // #TempPickIN as MTIME, keyed by FuncName, String and WorkPoint, and
                            // returns it extended. The drop is appended afterwards so the temp
                            // table still exists for what Time added.
                            timestr2 = ICSHelper.Time(FuncName, String, WorkPoint, timestr2, "#TempPickIN");
                            timestr2 += @"  DROP TABLE #TempPickIN ";
                            // The whole batch goes through string.Format with WorkPoint as {0} and
                            // ERPDB as {1}, so any literal brace in it would need doubling.
                            timestr2 = string.Format(timestr2, WorkPoint, ERPDB);
                            ICSHelper.ExecuteDate(Connstring, timestr2);
                        }
                        else
                        {
                            // Names are handled one after another. An exception on any name skips
                            // the remaining names and the sync-time write after the loop.
                            foreach (String dt1 in Conditionlis)
                            {
                                string IdStr1 = "";



                                // Lists transaction types under the node found in the tree, and
                                // only the first page of 500 is read, so a type beyond the first
                                // 500 can't be matched.
                                YSHepler.Date _Date = new YSHepler.Date();
                                _Date.path = TransIdset;
                                YSHepler.page page = new YSHepler.page();
                                page.pageSize = 500;
                                page.pageIndex = 1;
                                _Date.page = page;
                                jsonparam = JsonConvert.SerializeObject(_Date);
                                getjson = JObject.Parse(YSHepler.HttpPost($"{SynUrl}/yonbip/digitalModel/transtype/list?access_token={access_token}", jsonparam, "", "POST"));
                                if (getjson["code"].ToString() == "200")
                                {

                                    foreach (var item in getjson["data"]["recordList"])
                                    {

                                        // A match needs the Chinese name equal to the configured value
                                        // and enable equal to "1". With no match, the plant is skipped
                                        // below and its time is kept.
                                        if (item["name"]["zh_CN"].ToString() == dt1 & item["enable"].ToString() == "1")
                                        {
                                            // If several enabled types share the name, the last
                                            // one listed wins.
                                            IdStr1 = item["id"].ToString();
                                        }

                                    }
                                }
                                else
                                    throw new Exception(getjson.ToString());
                                if (IdStr1 == "")
                                    throw new Exception("未找到交易类型：" + dt1);

                                DYS dYS = new DYS();
                                List<DYSs> DYSs = new List<DYSs>();
                                dYS.pageSize = 500;
                                dYS.pageIndex = 1;
                                dYS.org_id = OrgId;
                                DYSs Q1 = new DYSs();
                                Q1.field = "pubts";
                                Q1.op = "gt";
                                Q1.value1 = Convert.ToDateTime(time1).ToString("yyyy-MM-dd HH:mm:ss");
                                DYSs.Add(Q1);
                                DYSs Q2 = new DYSs();
                                Q2.field = "status";
                                Q2.op = "eq";
                                Q2.value1 = "0";
                                DYSs.Add(Q2);
                                // The resolved type id is added as a bustype filter on top of the
                                // time and status filters.
                                DYSs Q3 = new DYSs();
                                Q3.field = "bustype";
                                Q3.op = "eq";
                                Q3.value1 = IdStr1;
                                DYSs.Add(Q3);
                                dYS.simpleVOs = DYSs;
                                string YSDataStr = JsonConvert.SerializeObject(dYS);
                                JObject YSDatajson = JObject.Parse(YSHepler.HttpPost($"{SynUrl}/yonbip/scm/othinrecord/list?access_token={access_token}", YSDataStr, "", "POST"));
                                if (YSDatajson["code"].ToString() == "200")
                                {

                                    // Same per-page dedupe, staging and merge as the branch
                                    // without type names.
                                    BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(YSDatajson["data"]["recordList"].ToString()).GroupBy(p => p.id).Select(g => g.First()).ToList(), OrgId, WorkPoint);
                                    string Detele = @" delete " + ICSdb + ".DBO.ICSOtherInLists ";
                                    ICSHelper.ExecuteDate(Connstring, Detele);



                                    // Paging restarts for each name, so each name's records are
                                    // read in full before the next name.
                                    int End = Convert.ToInt32(YSDatajson["data"]["endPageIndex"].ToString());
                                    if (End > 1)
                                    {
                                        for (int i = 2; i <= End; i++)
                                        {
                                            dYS.pageIndex = i;
                                            YSDataStr = JsonConvert.SerializeObject(dYS);
                                            YSDatajson = JObject.Parse(YSHepler.HttpPost($"{SynUrl}/yonbip/scm/othinrecord/list?access_token={access_token}", YSDataStr, "", "POST"));
                                            if (YSDatajson["code"].ToString() == "200")
                                            {

                                                BulkInsertUsers(JsonConvert.DeserializeObject<List<InvLists>>(YSDatajson["data"]["recordList"].ToString()).GroupBy(p => p.id).Select(g => g.First()).ToList(), OrgId, WorkPoint);
                                                Detele = @" delete " + ICSdb + ".DBO.ICSOtherInLists ";
                                                ICSHelper.ExecuteDate(Connstring, Detele);

                                            }
                                            else
                                                throw new Exception(YSDatajson.ToString());
                                        }

                                    }

                                }
                                else
                                    throw new Exception(YSDatajson.ToString());

                            }
                            // The sync time is written once, after every type name was read.
                            string timestr2 = @"select '" + Synchronized + @"' MTIME into  #TempPickIN   delete " + ICSdb + ".DBO.ICSOtherInLists ";
                            // A failure on any name leaves the old time, so next run reads every
                            // name again from that time, not only the name that failed.
                            timestr2 = ICSHelper.Time(FuncName, String, WorkPoint, timestr2, "#TempPickIN");
                            timestr2 += @"  DROP TABLE #TempPickIN ";
                            timestr2 = string.Format(timestr2, WorkPoint, ERPDB);
                            ICSHelper.ExecuteDate(Connstring, timestr2);
                        }

                    
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                // Reached only by failures outside the per-plant loop, such as reading connection
                // strings or the plant list. In that case no plant's time is changed.
                log.Error(e.ToString());
            }
        }


        /// <summary>
        /// Request body for the record list. Json.NET writes the public fields under their own
        /// names, so the JSON keys are pageIndex, pageSize, org_id and simpleVOs.
        /// </summary>
        public class DYS
        {
            public int pageIndex;
            public int pageSize;
            public string org_id;
            public List<DYSs> simpleVOs;
        }

        /// <summary>
        /// One simpleVOs filter: field is compared by op, which is gt or eq in this job, against
        /// value1.
        /// </summary>
        public class DYSs
        {
            public string field;
            public string op;
            public string value1;
        }


        /// <summary>
        /// Only id and code are taken from each recordList entry. Json.NET ignores the other
        /// properties when it deserializes.
        /// </summary>
        public class InvLists
        {
            public string id;
            public string code;
        }



        /// <summary>
        /// Stages one batch in ICSOtherInLists on the ysdbstring connection, then merges it into
        /// ICSOtherInList. Staging is emptied first. Errors are logged and rethrown, so the caller
        /// keeps the plant's sync time.
        /// </summary>
        private static void BulkInsertUsers(List<InvLists> users, string ORG, string WorkPoint)
        {
            try
            {
                // Staging and merge run on this connection string, not on the Connstring that
                // Execute uses for its deletes and the sync time.
                string ysdbstring = ICSHelper.GetYSString();
                // 创建一个DataTable来存储数据
                DataTable usersTable = new DataTable();
                usersTable.Columns.Add("YSID", typeof(string));
                usersTable.Columns.Add("Org", typeof(string));
                usersTable.Columns.Add("OrgCode", typeof(string));
                usersTable.Columns.Add("CODE", typeof(string));
                // ISIN is staged as 0 for every row, matching what the MERGE writes for both new
                // and existing rows.
                usersTable.Columns.Add("ISIN", typeof(int));
                foreach (var user in users)
                {
                    // Rows.Add fills columns by position, so these values must stay in the order
                    // of the Columns.Add calls above.
                    usersTable.Rows.Add(user.id, ORG, WorkPoint, user.code, 0);
                }

                // 使用SqlBulkCopy进行批量插入
                using (SqlConnection connection = new SqlConnection(ysdbstring))
                {
                    connection.Open();
                    // Clears staging first so the MERGE sees only this batch. The delete, copy and
                    // merge are separate commands; if the copy throws, the merge does not run and
                    // the exception reaches the caller.
                    using (SqlCommand clear = new SqlCommand("DELETE ICSOtherInLists", connection))
                        clear.ExecuteNonQuery();

                    // The column mappings below are by name, so the DataTable column order doesn't
                    // need to match the table's. An empty list copies no rows.
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        // 设置目标表的名称
                        bulkCopy.DestinationTableName = "ICSOtherInLists";

                        // 设置列的映射
                        bulkCopy.ColumnMappings.Add("YSID", "YSID");
                        bulkCopy.ColumnMappings.Add("Org", "Org");
                        bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
                        bulkCopy.ColumnMappings.Add("CODE", "CODE");
                        bulkCopy.ColumnMappings.Add("ISIN", "ISIN");

                        // 执行批量插入
                        bulkCopy.WriteToServer(usersTable);

                    }

                    // Matches on YSID and Org. For example, staged (a, org1) against an existing
                    // row (a, org1, ISIN 1) sets ISIN to 0 and keeps the old OrgCode and CODE. A
                    // pair not in the target is inserted with ISIN 0 and its plant code and code.
                    // An empty staging table changes nothing.
                    using (SqlCommand updateCommand = new SqlCommand(

                   @"
                        MERGE INTO ICSOtherInList AS Target
                        USING ICSOtherInLists AS Source
                        ON Target.YSID = Source.YSID and Target.Org = Source.Org
                        WHEN MATCHED THEN
                        UPDATE SET Target.ISIN = 0
                        WHEN NOT MATCHED BY TARGET THEN
                        INSERT (YSID, Org, ISIN,OrgCode,CODE)
                        VALUES (Source.YSID, Source.Org,0, Source.OrgCode,Source.CODE);",
                   connection))
                    {

                        updateCommand.ExecuteNonQuery();

                    }
                }


            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                // Rethrows with the stack trace kept, so Execute's per-plant catch logs the same
                // error a second time and skips that plant's sync-time write.
                throw;
            }
        }
    }
}
