/*
 * Copies store transfer headers from the YonBIP open API into a local pending list, one work point
 * at a time. For each work point it does three things. It resolves the organisation ID. It
 * optionally resolves business-type IDs from the names configured in the getYS rows. It then pages
 * through storetransfer/list for transfers created after the work point's last recorded time. Each
 * page is de-duplicated by id and handed to BulkInsertUsers, which stages the page and merges it
 * into ICSTransferZKList with ISIN 0. Once every page has succeeded, the run's start time is
 * stored as the next lower bound. The static lock stops two triggers from overlapping inside one
 * process.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;


namespace BrilaTro.FromERP.YS
{
	public class ICSTransferZKList : IJob
	{
		/// <summary>
		/// Static, so every instance of this job shares the same lock, and a trigger that fires
		/// during a run waits for that run to finish.
		/// </summary>
		static object key = new object();
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Quartz entry point. The work is synchronous, so a completed task is returned, and
		/// exceptions are logged instead of failing the trigger.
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
				string DataLink = ICSHelper.GetCESCConnectString();
				string connstr = ICSHelper.GetConnectString();
				string Type = this.GetType().Namespace;
				// Taken once before the loop, so every work point records the same run start.
				// Transfers created while the run is in progress are queried again next time, and
				// the MERGE absorbs the repeat.
				string dateg = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

				foreach (DataRow dr1 in ICSHelper.GetERPDB(connstr).Rows)
				{
					try
					{

						// The configured text is a format template. Its {0} becomes the work point
						// code, and the result is used as {1} when the time batch is formatted.
						var ERPDB = ICSHelper.GetConfigString()["ERPDB"];

						string WorkPointCode = dr1["WorkPointCode"].ToString();
						// Adding the work point code gives each work point its own stored last
						// time under this job's name.
						string actionname = this.GetType().Name + WorkPointCode;
						ERPDB = string.Format(ERPDB, WorkPointCode);
						string url = "";

						List<string> Datelist = new List<string>();

						string access_token = "";

						access_token = YSHepler.GetToken();
						url = YSHepler.GetSELECTURL();
						Dictionary<string, string> header = new Dictionary<string, string>();
						// The lower bound of the createTime filter is read from the first row that
						// GetlastTime returns.
						string Time = ICSHelper.GetlastTime(connstr, Type, actionname, WorkPointCode, "", "#TempPO").Rows[0]["DateTime"].ToString();
						string org = "";

						YSHepler.ORG _org = new YSHepler.ORG();
						_org.includeDisabled = true;
						string[] CODEList = new string[] { WorkPointCode };
						_org.code = CODEList;
						// For work point 1001 this sends includeDisabled true and code ["1001"].
						// The first org in the reply is used.
						string y = JsonConvert.SerializeObject(_org);
						// The work point code is resolved to the ERP org ID. On a non-200 reply the
						// work point is skipped and its window time stays.
						var j = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/digitalModel/queryOrgFuncList?access_token=" + access_token, y, "", "POST"));
						if (j["code"].ToString() == "200")
						{
							org = j["data"][0]["orgId"].ToString();
						}
						else
							throw new Exception(j.ToString());

						string treeBody = "";
						string purchaseTypeId = "";


						// Configuration rows for this job. F_Define1 names the transaction-type
						// node, and F_Define2 to F_Define4 hold business type names.
						DataTable dt1 = ICSHelper.getYS(connstr, this.GetType().Name);

						// The walk goes into the children and grandchildren of the top-level 采购供应
						// node. A grandchild whose name equals F_Define1 of the first config row
						// supplies purchaseTypeId, and the last match wins. A non-200 reply here
						// is not thrown, so purchaseTypeId simply stays empty.
						j = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/digitalModel/transtype/tree?access_token=" + access_token, treeBody, "", "POST"));
						if (j["code"].ToString() == "200")
						{

							foreach (var list in j["data"])
							{
								if (list["name"].ToString() == "采购供应")
								{
									foreach (var list1 in list["children"])
									{
										foreach (var list2 in list1["children"])
										{
											if (dt1.Rows.Count > 0 && list2["name"].ToString() == dt1.Rows[0]["F_Define1"].ToString())
											{
												purchaseTypeId = list2["id"].ToString();
											}
										}
									}
								}
							}
						}
						// Non-empty names from all config rows are collected without removing
						// repeats. A repeated name is queried twice, and the MERGE leaves one row
						// per transfer.
						List<string> business = new List<string>();
						foreach (DataRow dr in dt1.Rows)
						{
							if (dr["F_Define2"].ToString() != "")
							{
								business.Add(dr["F_Define2"].ToString());
							}
							if (dr["F_Define3"].ToString() != "")
							{
								business.Add(dr["F_Define3"].ToString());
							}
							if (dr["F_Define4"].ToString() != "")
							{
								business.Add(dr["F_Define4"].ToString());
							}
						}
						// With no business names, every transfer of the org after the time bound
						// is pulled, with no businesstype filter.
						if (business.Count == 0)
						{
							DYS _dys = new DYS();
							List<DYSs> _DYSs = new List<DYSs>();
							_dys.pageSize = 500;
							_dys.pageIndex = 1;
							_dys.org_name = new List<string> { org };
							_dys.status = "0";
							// The stored time is reparsed and rewritten in yyyy-MM-dd HH:mm:ss
							// form, so the API receives one fixed format whatever the stored text
							// looked like.
							_DYSs.Add(new DYSs { field = "createTime", op = "gt", value1 = Convert.ToDateTime(Time).ToString("yyyy-MM-dd HH:mm:ss") });
				
							_dys.simpleVOs = _DYSs;
							string y2 = JsonConvert.SerializeObject(_dys);
							var j2 = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/scm/storetransfer/list?access_token=" + access_token, y2, "", "POST"));

							if (j2["code"].ToString() == "200")
							{
								List<InvLists> Invlistsss = new List<InvLists>();

								// Grouping by id keeps the first record of each id, so the staging
								// table and the MERGE source see each transfer once per page.
								var distinctUsers = JsonConvert.DeserializeObject<List<InvLists>>(j2["data"]["recordList"].ToString())
									   .GroupBy(p => p.id)
									   .Select(g => g.First())
									   .ToList();
								BulkInsertUsers(distinctUsers, org, WorkPointCode);
								// The staging table is emptied after each page's merge.
								string aa = @" delete " + DataLink + ".DBO.ICSTransferZKLists ";
								ICSHelper.ExecuteDate(connstr, aa);
								// If the first reply reports endPageIndex 3, pages 2 and 3 are
								// requested next. The same body is reused with only pageIndex
								// changed, so the filters stay identical.
								int pageCount = Convert.ToInt32(j2["data"]["endPageIndex"].ToString());
								if (pageCount > 1)
								{
									for (var i = 2; i <= pageCount; ++i)
									{
										_dys.pageIndex = i;
										y2 = JsonConvert.SerializeObject(_dys);
										j2 = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/scm/storetransfer/list?access_token=" + access_token, y2, "", "POST"));
										if (j2["code"].ToString() == "200")
										{

											var distinctUsers1 = JsonConvert.DeserializeObject<List<InvLists>>(j2["data"]["recordList"].ToString())
									   .GroupBy(p => p.id)
									   .Select(g => g.First())
									   .ToList();
											BulkInsertUsers(distinctUsers1, org, WorkPointCode);
											aa = @" delete " + DataLink + ".DBO.ICSTransferZKLists ";
											ICSHelper.ExecuteDate(connstr, aa);
										}
										else
											throw new Exception(j2.ToString());
									}
								}
							}
							else
								throw new Exception(j2.ToString());

							// The batch saves the run start into #TempPick and clears staging.
							// ICSHelper.Time then appends the statements that store that time for
							// this action. This line is reached only when every page succeeded,
							// because any failure throws before it.
							string sqlData1 = "select '" + dateg + @"' MTIME into  #TempPick   delete " + DataLink + @".DBO.ICSTransferZKLists ";
							sqlData1 = ICSHelper.Time(Type, actionname, WorkPointCode, sqlData1, "#TempPick");
							sqlData1 += "  DROP TABLE #TempPick ";

							// {0} becomes the work point code and {1} the formatted ERPDB, so the
							// batch text must contain no other brace pairs.
							sqlData1 = string.Format(sqlData1, WorkPointCode, ERPDB);
							ICSHelper.ExecuteDate(connstr, sqlData1);
						}
						else {
							// For each business name, its transaction-type ID is found under
							// purchaseTypeId, and the transfer list is then paged with both the
							// createTime and businesstype conditions.
							foreach (var biness in business)
							{
								string uuid = "";

								DYSs aaaaa;
								List<DYSs> simpleVOs;
								List<string> orgList;
								DYSs aaaa;
								DYS _dys;
								JObject j3;
								// Only the first page, of up to 500 transaction types under
								// purchaseTypeId, is searched for the name.
								YSHepler.page _page = new YSHepler.page();
								_page.pageSize = 500;
								_page.pageIndex = 1;

								YSHepler.Date dates = new YSHepler.Date();
								dates.path = purchaseTypeId;
								dates.page = _page;
								y = JsonConvert.SerializeObject(dates);
								j = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/digitalModel/transtype/list?access_token=" + access_token, y, "", "POST"));
								if (j["code"].ToString() == "200")
								{
									foreach (var list in j["data"]["recordList"])
									{
										// Only enabled types whose Chinese name matches are taken, and
										// the last match wins. With no match the work point is skipped
										// and its window time stays.
										if (list["name"]["zh_CN"].ToString() == biness && list["enable"].ToString() == "1")
										{
											uuid = list["id"].ToString();
										}
									}
									if (uuid == "")
										throw new Exception("未找到交易类型：" + biness);
								}
								else
									throw new Exception(j.ToString());
								_dys = new DYS();

								simpleVOs = new List<DYSs>();
								_dys.pageSize = 500;
								_dys.pageIndex = 1;
								orgList = new List<string> { org };
								_dys.org_name = orgList;
								_dys.status = "0";
								aaaaa = new DYSs();
								aaaaa.field = "createTime";
								aaaaa.op = "gt";
								aaaaa.value1 = Convert.ToDateTime(Time).ToString("yyyy-MM-dd HH:mm:ss");
								simpleVOs.Add(aaaaa);
								// Both conditions go in simpleVOs together, so a transfer must
								// match the time bound and this business type.
								aaaa = new DYSs();
								aaaa.field = "businesstype";
								aaaa.op = "eq";
								aaaa.value1 = uuid;
								simpleVOs.Add(aaaa);

								_dys.simpleVOs = simpleVOs;
								y = JsonConvert.SerializeObject(_dys);
								j3 = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/scm/storetransfer/list?access_token=" + access_token, y, "", "POST"));
								if (j3["code"].ToString() == "200")
								{
									List<InvLists> Invlistsss = new List<InvLists>();

									var distinctUsers = JsonConvert.DeserializeObject<List<InvLists>>(j3["data"]["recordList"].ToString())
										   .GroupBy(p => p.id)
										   .Select(g => g.First())
										   .ToList();
									BulkInsertUsers(distinctUsers, org, WorkPointCode);
									string aa = @" delete " + DataLink + ".DBO.ICSTransferZKLists ";
									ICSHelper.ExecuteDate(connstr, aa);

									int pageCount = Convert.ToInt32(j3["data"]["endPageIndex"].ToString());
									if (pageCount > 1)
									{
										for (var i = 2; i <= pageCount; ++i)
										{
											_dys.pageIndex = i;
											y = JsonConvert.SerializeObject(_dys);
											j3 = JObject.Parse(YSHepler.HttpPost(url + "/yonbip/scm/storetransfer/list?access_token=" + access_token, y, "", "POST"));
											if (j3["code"].ToString() == "200")
											{
												var distinctUsers1 = JsonConvert.DeserializeObject<List<InvLists>>(j3["data"]["recordList"].ToString())
									   .GroupBy(p => p.id)
									   .Select(g => g.First())
									   .ToList();
												BulkInsertUsers(distinctUsers1, org, WorkPointCode);
												aa = @" delete " + DataLink + ".DBO.ICSTransferZKLists ";
												ICSHelper.ExecuteDate(connstr, aa);
											}
											else
												throw new Exception(j3.ToString());
										}
									}
								}
								else
									throw new Exception(j3.ToString());
							}

							// The window time is recorded once, after all business types, with the
							// same start time.
							string sqlData = "select '" + dateg + @"' MTIME into  #TempPick   delete " + DataLink + @".DBO.ICSTransferZKLists ";
							sqlData = ICSHelper.Time(Type, actionname, WorkPointCode, sqlData, "#TempPick");
							sqlData += "  DROP TABLE #TempPick ";

							sqlData = string.Format(sqlData, WorkPointCode, ERPDB);
							ICSHelper.ExecuteDate(connstr, sqlData);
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
		/// Stages one page of transfer IDs and merges them into the pending list, all on a
		/// connection from GetYSString. Existing (YSID, Org) pairs get ISIN reset to 0, so a
		/// transfer that reappears in a later query is queued for detail processing again. New
		/// pairs are inserted with ISIN 0.
		/// </summary>
		private static void BulkInsertUsers(List<InvLists> users, string ORG, string WorkPoint)
		{
			try
			{
				string connectionString = ICSHelper.GetYSString();
				DataTable dataTable = new DataTable();
				dataTable.Columns.Add("YSID", typeof(string));
				dataTable.Columns.Add("Org", typeof(string));
				dataTable.Columns.Add("OrgCode", typeof(string));
				dataTable.Columns.Add("CODE", typeof(string));

				dataTable.Columns.Add("ISIN", typeof(int));
				foreach (var user in users)
				{
					// Values are added in column order: transfer id, org ID, work point code,
					// transfer code, and 0.
					dataTable.Rows.Add(user.id, ORG, WorkPoint, user.code, 0);
				}

				using (SqlConnection connection = new SqlConnection(connectionString))
				{
					connection.Open();
					// The staging table is cleared first, so the MERGE source holds only this
					// page.
					using (SqlCommand clear = new SqlCommand("DELETE ICSTransferZKLists", connection))
						clear.ExecuteNonQuery();

					// 使用SqlBulkCopy批量导入
					using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
					{
						bulkCopy.DestinationTableName = "ICSTransferZKLists";
						bulkCopy.ColumnMappings.Add("YSID", "YSID");
						bulkCopy.ColumnMappings.Add("Org", "Org");
						bulkCopy.ColumnMappings.Add("OrgCode", "OrgCode");
						bulkCopy.ColumnMappings.Add("CODE", "CODE");

						bulkCopy.ColumnMappings.Add("ISIN", "ISIN");
						bulkCopy.WriteToServer(dataTable);
					}
					// The match key is YSID plus Org. Matched rows change only ISIN, so their
					// OrgCode and CODE keep their first values.
					using (SqlCommand command = new SqlCommand(@"
                        MERGE INTO ICSTransferZKList AS Target
                        USING ICSTransferZKLists AS Source
                        ON Target.YSID = Source.YSID and Target.Org = Source.Org
                        WHEN MATCHED THEN
                        UPDATE SET Target.ISIN = 0
                        WHEN NOT MATCHED BY TARGET THEN
                        INSERT (YSID, Org, ISIN,OrgCode,CODE)
                        VALUES (Source.YSID, Source.Org,0, Source.OrgCode,Source.CODE);", connection))
					{
						// 执行插入/更新命令
						command.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
				// Errors are logged and rethrown, so the caller does not record the window time.
				log.Error(ex.ToString());
				throw;
			}
		}
		/// <summary>
		/// Request body for storetransfer/list. org_name carries the org ID, status is sent as 0,
		/// and simpleVOs holds the filter conditions.
		/// </summary>
		public class DYS
		{
			public int pageIndex { get; set; }
			public int pageSize { get; set; }
			public List<string> org_name { get; set; }
			public string status { get; set; }
			public List<DYSs> simpleVOs { get; set; }

		}
		/// <summary>
		/// One filter condition: a field name, an operator such as gt or eq, and the compared
		/// value.
		/// </summary>
		public class DYSs
		{
			public string field { get; set; }
			public string op { get; set; }
			public string value1 { get; set; }
		}
		/// <summary>
		/// Only id and code are read from each list record. Json.NET ignores the other fields.
		/// </summary>
		public class InvLists
		{
			public string id { get; set; }
			public string code { get; set; }
		}
	}
}
