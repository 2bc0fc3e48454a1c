/*
 * Works through the transfers that ICSTransferZKList marks as pending (isin=0) and writes their
 * lines into ICSTransfer and ICSExtension. For each pending row it fetches the transfer detail,
 * resolves the source and target warehouse codes, and runs one SQL batch per detail line. A line's
 * batch adds a missing extension combination, then updates or inserts the transfer line by
 * TransferDetailID. An empty result deletes the pending row, and a non-200 reply closes it with
 * the message. If any step throws, the error is logged and the row stays pending for the next run.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;


namespace BrilaTro.FromERP.YS
{
	public class ICSTransferZKNEW : IJob
	{
		/// <summary>
		/// Static lock shared by all instances of this job, so overlapping triggers run one after
		/// another within the process.
		/// </summary>
		static object key = new object();
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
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

				string url = "";
				string access_token = "";

				// One token is fetched per run and reused for every work point and every transfer.
				access_token = YSHepler.GetToken();
				url = YSHepler.GetSELECTURL();
				Dictionary<string, string> header = new Dictionary<string, string>();

				string connstr = ICSHelper.GetConnectString();

				string Type = this.GetType().Namespace;
				foreach (DataRow dr1 in ICSHelper.GetERPDB(connstr).Rows)
				{
					string dr = dr1["WorkPointCode"].ToString();

					// Selects the rows the list job's MERGE left or reset at isin=0 for this work
					// point.
					string sql = "SELECT * FROM " + DataLink + ".DBO.ICSTransferZKList WHERE OrgCode='" + dr + "' and isin=0";

					DataTable dt1 = ICSHelper.ExecuteTable(connstr, sql);
					if (dt1 != null && dt1.Rows.Count > 0)
					{
						foreach (DataRow dr2 in dt1.Rows)
						{
							try
							{
								string ysid = dr2["YSID"].ToString();
								string custcode = dr2["Org"].ToString();
								// Each detail request waits 2 seconds first, so 100 pending rows
								// add at least 200 seconds to a run.
								System.Threading.Thread.Sleep(2000);
								 JObject Object = (JObject)JObject.Parse(YSHepler.PostByTokenGet(url + "/yonbip/scm/storetransfer/detail?access_token=" + access_token + "&id=" + ysid, header, ""));
							
								if (Object["code"].ToString() == "200")
								{
									// A detail reply carrying _emptyResult deletes the pending
									// row, so that transfer is not asked for again unless the list
									// job stages it anew.
									if (Object["data"]["_emptyResult"] != null)
									{
										sql = " DELETE "+DataLink+".DBO.ICSTransferZKList  WHERE OrgCode='" + dr + "' and ysid='" + SqlText(ysid) + "' ";
										ICSHelper.ExecuteDate(connstr, sql);
										continue;
									}
									else {
										// Each detail line builds and runs its own SQL batch. The
										// transfer is set isin=1 once all of its line batches ran.
										foreach (JToken val2 in Object["data"]["details"])
										{
	                            JObject o2 =(JObject)  val2 ;
											string fw_cInvCode = "";
											// The warehouse lookups sit inside the line loop, so a
											// transfer with n lines makes 2n warehouse requests
											// for the same two header values.
											if (Object["data"]["outWarehouse"] != null)
											{
												fw_cInvCode = SqlText(JObject.Parse(YSHepler.PostByTokenGet(url + "/yonbip/digitalModel/warehouse/detail?access_token=" + access_token + "&id=" + Object["data"]["outWarehouse"].ToString(), header, ""))["data"]["code"].ToString());
											}
											string tw_cInvCode = "";
											if (Object["data"]["inWarehouse"] != null)
											{
												tw_cInvCode = SqlText(JObject.Parse(YSHepler.PostByTokenGet(url + "/yonbip/digitalModel/warehouse/detail?access_token=" + access_token + "&id=" + Object["data"]["inWarehouse"].ToString(), header, ""))["data"]["code"].ToString());
											}
											string cTransferCode = Object["data"]?["code"] != null ? SqlText(Object["data"]["code"].ToString()) : "";
											string line = o2["lineno"] != null ? SqlText(o2["lineno"].ToString()) : "";
											// Quantity goes into the SQL unquoted, as a number.
											// The invariant culture keeps the decimal point as a
											// dot, so 12.5 is written 12.5 and not 12,5.
											string qty = o2["qty"] != null ? o2["qty"].Value<decimal>().ToString(CultureInfo.InvariantCulture) : "";
											string subQty = o2["subQty"] != null ? SqlText(o2["subQty"].ToString()) : "";
											string invcode = o2["product_cCode"] != null ? SqlText(o2["product_cCode"].ToString()) : "";
											string MakePersonName = Object["data"]?["creator"] != null ? SqlText(Object["data"]["creator"].ToString()) : "";
											string Mode = o2["memo"] != null ? SqlText(o2["memo"].ToString()) : "";
											string pubts = Object["data"]?["pubts"] != null ? SqlText(Object["data"]["pubts"].ToString()) : "";
											string Createdate = Object["data"]?["createTime"] != null ? SqlText(Object["data"]["createTime"].ToString()) : "";
											string ID = Object["data"]["id"] != null ? SqlText(Object["data"]["id"].ToString()) : "";
											string DetailID = o2["id"] != null ? SqlText(o2["id"].ToString()) : "";
											// Builds a one-row #TempTrans from the header and line
											// values. The extension fields are empty strings, and
											// Colspan is cast to NVARCHAR(500) so the joined key
											// computed next fits.
											sql = @"  SELECT '" + cTransferCode + "' AS TransferNO,'" + line + "' AS Sequence,'" + fw_cInvCode + @"' AS FromWarehouseCode,
	                                        '" + tw_cInvCode + @"' AS ToWarehouseCode,'1' AS Status,'" + invcode + @"' AS InvCode," + qty + @" AS Quantity,
	                                        '" + subQty + @"' as Amount,'1' AS Type,'" + Mode + @"' as Memo,'" + MakePersonName + @"' as CreatePerson,'" + Createdate + @"' as CreateDateTime,
	                                         '" + ID + @"' as TransferID,'" + DetailID + @"' AS TransferDetailID,'" + pubts + @"' AS MTIME,
	                                    '' ProjectCode,'' cBatch,'' version ,'' brand,'' as cFree1,'' as cFree2,'' as cFree3,'' as cFree4,'' as cFree5,'' as cFree6,'' as cFree7,
	                                    '' as cFree8,'' as cFree9,'' as cFree10,CAST('' AS NVARCHAR(500)) as Colspan,'" + dr +"' WorkPoint  INTO  #TempTrans  ";

											// Colspan joins the 14 extension fields with a tilde.
											// With all of them empty, it is 13 tildes.
											// #TempExtension keeps the distinct combinations, and
											// RETURN ends the batch when #TempTrans has no row.
											sql += @" 
	                                update #TempTrans set Colspan=isNULL(ProjectCode,'')+'~'+isNULL(cBatch,'')+'~'+isNULL(Version,'')+'~'+isNULL(Brand,'')+'~'+isNULL(cFree1,'')+'~'+isnull(cFree2,'')+'~'+isnull(cFree3,'')+'~'+isnull(cFree4,'')+'~'+isnull(cFree5,'')+'~'+isnull(cFree6,'')+'~'+isnull(cFree7,'')+'~'+isnull(cFree8,'')+'~'+isnull(cFree9,'')+'~'+isnull(cFree10,'')
	                                select distinct
	                                Colspan,ProjectCode,cFree1,cFree2,cFree3,cFree4,cFree5,cFree6,cFree7,cFree8,cFree9,cFree10,WorkPoint,cBatch,version ,brand
	                                INTO #TempExtension
	                                from  #TempTrans
	                                        IF NOT EXISTS(SELECT * FROM #TempTrans)
	                                        RETURN   ";
											// With the LEFT JOIN and WHERE b.Colspan IS NULL, an
											// extension row is inserted only when this work point
											// has none with the same joined key.
											Dictionary<string, string> dic2 = new Dictionary<string, string>();
											dic2.Add("ID", "NEWID()");
											dic2.Add("BatchCode", "a.cBatch");
											dic2.Add("version", "a.version");
											dic2.Add("brand", "a.brand");
											dic2.Add("ProjectCode", "a.ProjectCode");
											dic2.Add("cFree1", "a.cFree1");
											dic2.Add("cFree2", "a.cFree2");
											dic2.Add("cFree3", "a.cFree3");
											dic2.Add("cFree4", "a.cFree4");
											dic2.Add("cFree5", "a.cFree5");
											dic2.Add("cFree6", "a.cFree6");
											dic2.Add("cFree7", "a.cFree7");
											dic2.Add("cFree8", "a.cFree8");
											dic2.Add("cFree9", "a.cFree9");
											dic2.Add("cFree10", "a.cFree10");
											dic2.Add("Colspan", "a.Colspan");
											dic2.Add("MTIME", "GETDATE()");
											dic2.Add("MUSER", "'job'");
											dic2.Add("MUSERName", "'job'");
											dic2.Add("WorkPoint", "'" + dr + "'");
											sql += ICSHelper.InsertSQL("ICSExtension", dic2) + @"#TempExtension a
	                        LEFT JOIN ICSExtension b ON a.ProjectCode+'~'+a.cBatch+'~'+a.Version+'~'+a.Brand+'~'+a.cFree1+'~'+a.cFree2+'~'+a.cFree3+'~'+a.cFree4+'~'+a.cFree5+'~'+a.cFree6+'~'+a.cFree7+'~'+a.cFree8+'~'+a.cFree9+'~'+a.cFree10=b.Colspan   and a.WorkPoint=b.WorkPoint
	                        WHERE b.Colspan IS NULL   ";
											// The same mapping drives the update of existing
											// ICSTransfer rows, matched on TransferDetailID and
											// WorkPoint, and the insert of new ones. Both link
											// ExtensionID through the Colspan join.
											Dictionary<string, string> dic3 = new Dictionary<string, string>();
											dic3.Add("TransferNO", "a.TransferNO");
											dic3.Add("Sequence", "a.Sequence");
											dic3.Add("FromWarehouseCode", "a.FromWarehouseCode");
											dic3.Add("ToWarehouseCode", "a.ToWarehouseCode");
											dic3.Add("Status", "a.Status");
											dic3.Add("InvCode", "a.InvCode");
											dic3.Add("Quantity", "a.Quantity");
											dic3.Add("Amount", "a.Amount");
											dic3.Add("Type", "a.Type");
											dic3.Add("Memo", "a.Memo");
											dic3.Add("CreateDateTime", "a.CreateDateTime");
											dic3.Add("CreatePerson", "a.CreatePerson");
											dic3.Add("TransferID", "a.TransferID");
											dic3.Add("TransferDetailID", "a.TransferDetailID");
											dic3.Add("ExtensionID", "c.ID");
											dic3.Add("MUSER", "'job'");
											dic3.Add("MUSERNAME", "'job'");
											dic3.Add("WorkPoint", "'" + dr + "'");
											dic3.Add("MTIME", "a.MTIME");
											sql += @"
	";
											sql += ICSHelper.UpdateSQL("b", dic3) + @" #TempTrans a
	                            INNER JOIN ICSTransfer b ON a.TransferDetailID=b.TransferDetailID    and a.WorkPoint=b.WorkPoint
	                              inner join ICSExtension c on a.Colspan=c.Colspan     and a.WorkPoint=c.WorkPoint
	                            WHERE a.WorkPoint='" + dr + @"' ";
											// ID and TransferQuantity are added only after the
											// update text is built. So only inserted rows get a
											// new ID and a zero TransferQuantity, and existing
											// rows keep theirs.
											dic3.Add("ID", "newid()");
											dic3.Add("TransferQuantity", "0");
											sql += @"
	";
											sql += ICSHelper.InsertSQL("ICSTransfer", dic3) + @"  #TempTrans a
	                            LEFT JOIN ICSTransfer b ON a.TransferDetailID=b.TransferDetailID    and a.WorkPoint=b.WorkPoint
	                            inner join ICSExtension c on a.Colspan=c.Colspan     and a.WorkPoint=c.WorkPoint
	                            WHERE b.TransferDetailID IS NULL and a.WorkPoint='" + dr + @"' ";
											sql += " DROP TABLE #TempTrans";
											sql += " DROP TABLE #TempExtension    ";


											// Any {0} in the assembled batch text is replaced with
											// the work point code before it runs.
											sql = sql.Replace("{0}", dr);
											ICSHelper.ExecuteDate(connstr, sql);
										}
										// Runs only after every line batch succeeded. If a line
										// throws, the row stays isin=0 and the whole transfer is
										// redone next run, and lines already written are then
										// matched by TransferDetailID and updated.
										ICSHelper.ExecuteDate(connstr, " update " + DataLink + ".DBO.ICSTransferZKList set isin=1 WHERE OrgCode='" + dr + "' and ysid='" + SqlText(ysid) + "' ");
									}
								
								}
								else {
									// A non-200 detail reply closes the row and stores the API
									// message in MSG, so it is not retried unless the list job's
									// MERGE resets isin.
									sql = " update " + DataLink + ".DBO.ICSTransferZKList set isin=1,MSG='" + SqlText(Object["message"].ToString()) + "' WHERE OrgCode='" + dr + "' and ysid='" + SqlText(ysid) + "' ";
									ICSHelper.ExecuteDate(connstr, sql);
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
				// An exception outside a single transfer ends the whole run after logging, and the
				// remaining pending rows wait for the next trigger.
				log.Error(ex.ToString());
				return;
			}


		}

		/// <summary>
		/// Doubles single quotes for use inside SQL string literals, so A'B becomes A''B. A null
		/// value becomes an empty string.
		/// </summary>
		private static string SqlText(string value)
		{
			return value == null ? "" : value.Replace("'", "''");
		}

		public class DYS {
			public int pageIndex { get; set; }
			public int pageSize { get; set; }
			public string beginTime { get; set; }
			public string endTime { get; set; }

			public DYSs simple { get; set; }
			

		}
		public class DYSs
		{
			public string pubts { get; set; }
		}
		public class Cust {
			public string id { get; set; }
			public string belongOrgId { get; set; }
		}
		public class InvList {
			public string ID{ get; set; }
			public string WorkPointID { get; set; }
		}
		public class DetilBody
		{
			public string id { get; set; }
			public string orgId { get; set; }
		}
	}


}
