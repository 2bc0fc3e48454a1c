/*
 * Runs the four delivery-notice jobs through IJob the way the scheduler does. Each test resets the
 * databases, seeds list rows or a sync time, has YS serve documents built by Arrival, Receipt and
 * Serve, runs one job, then reads rows back and compares them as pipe-separated strings, so the
 * column order in each SELECT must match the expected text. The List jobs stage document headers
 * into a middle-database list table with ISIN 0 and are expected to keep the stored sync time when
 * any part of a run fails. The NEW jobs fetch each pending staged document again, write one
 * main-database row per line and set ISIN to 1.
 */
using System;
using System.Data;
using Newtonsoft.Json.Linq;
using Quartz;
using Xunit;
using static BrilaTro.FromERP.YS.Tests.StandIns;

namespace BrilaTro.FromERP.YS.Tests
{
    // ICSDeliveryNoticeList, ICSDeliveryNoticeTList, ICSDeliveryNoticeNEW and ICSDeliveryNoticeTNEW
    // through IJob.Execute, as the scheduler calls them.
    [Collection("stand-ins")]
    public class DeliveryNoticeJobTests
    {
        /// <summary>
        /// Builds an arrival as scm/arrivalorder serves it: pubts and modifyTime both hold the
        /// publish time compared with the sync time, and busType ties it to a transaction type in
        /// Serve. The first line is a receipt of 5 with 4 accepted and 1 refused, a batch and a
        /// produce date. The second is a return of -2 with an empty batch and no accept, refuse or
        /// produce-date fields, which the NEW test expects to come through as zeros and an empty
        /// date.
        /// </summary>
        private static JObject Arrival(string id, string busType, string pubts)
        {
            return new JObject
            {
                ["id"] = id, ["code"] = "DH-" + id, ["vendor"] = "V1", ["org"] = OrgId, ["status"] = "1", ["busType"] = busType,
                ["pubts"] = pubts, ["modifyTime"] = pubts, ["currency_name"] = "人民币", ["creator"] = "张三", ["createTime"] = "2026-02-01 09:00:00",
                ["arrivalOrders"] = new JArray(
                    new JObject { ["id"] = id + "-1", ["lineno"] = 10, ["qty"] = 5, ["subQty"] = 5, ["valuationAcceptQty"] = 4, ["valuationRefuseQty"] = 1,
                        ["batchno"] = "B01", ["product_cCode"] = "M001", ["natUnitPrice"] = 1.5, ["sourceid"] = "PO1", ["sourceautoid"] = "PO1-1", ["producedate"] = "2026-01-20" },
                    new JObject { ["id"] = id + "-2", ["lineno"] = 20, ["qty"] = -2, ["subQty"] = -2,
                        ["batchno"] = "", ["product_cCode"] = "M002", ["natUnitPrice"] = 3, ["sourceid"] = "PO1", ["sourceautoid"] = "PO1-2" }),
            };
        }

        /// <summary>
        /// Builds a purchase receipt as scm/purinrecord serves it; the type key is lower-case
        /// bustype here, not busType as on arrivals. Status 0 is the state the TList job stages,
        /// and the test sets R2 to 1 to show that any other status is skipped. Its one line is a
        /// return of -5 whose sourceid and sourceautoid name arrival A1's code and line, which the
        /// TNEW test expects in SourceCode and SourceSequence.
        /// </summary>
        private static JObject Receipt(string id, string bustype, string pubts)
        {
            return new JObject
            {
                ["id"] = id, ["code"] = "RK-" + id, ["vendor"] = "V1", ["org"] = OrgId, ["status"] = "0", ["bustype"] = bustype,
                ["pubts"] = pubts, ["modifyTime"] = pubts, ["warehouse"] = "W1", ["currency_name"] = "人民币", ["creator"] = "张三", ["createTime"] = "2026-02-03 09:00:00",
                ["purInRecords"] = new JArray(
                    new JObject { ["id"] = id + "-1", ["lineno"] = 10, ["qty"] = -5, ["subQty"] = -5, ["product_cCode"] = "M001", ["natUnitPrice"] = 1.5,
                        ["sourceid"] = "DH-A1", ["sourceautoid"] = "A1-1", ["batchno"] = "B01" }),
            };
        }

        /// <summary>
        /// Hands Ys one response per endpoint path. The tree holds the arrival and receipt
        /// categories, and the flat list maps BT-DH1, BT-DH2 and BT-RK1 to the type names that
        /// Reset configures, so a document is staged only when its type id maps to a configured
        /// name. Vendor V1 and warehouse W1 resolve to VEN001 and WH01; the failure tests use V9,
        /// which has no entry here.
        /// </summary>
        private static void Serve(JObject[] arrivals, JObject[] receipts)
        {
            Ys(new JObject
            {
                ["digitalModel/transtype/tree"] = TransTypeTree("T0", "采购供应", "T00", "采购", "TT-DH", "到货单", "TT-RK", "采购入库"),
                ["digitalModel/transtype"] = new JArray(TransType("BT-DH1", "TT-DH", "普通到货"), TransType("BT-DH2", "TT-DH", "委外到货"), TransType("BT-RK1", "TT-RK", "普通入库")),
                ["scm/arrivalorder"] = new JArray(arrivals),
                ["scm/purinrecord"] = new JArray(receipts),
                ["digitalModel/vendor"] = JArray.Parse(@"[{ ""id"": ""V1"", ""code"": ""VEN001"" }]"),
                ["digitalModel/warehouse"] = JArray.Parse(@"[{ ""id"": ""W1"", ""code"": ""WH01"" }]"),
            });
        }

        [Fact]
        public void DeliveryNoticeListStagesTheArrivalsOfTheTypePublishedSinceTheLastSync()
        {
            // Reset is given the job, the category and type names it selects by, and its header
            // and line staging tables.
            Reset("ICSDeliveryNoticeList", "到货单", "普通到货", Middle + ".DBO.ICSDeliveryNoticeList", Middle + ".DBO.ICSDeliveryNoticeLists");
            SeedSyncTime("ICSDeliveryNoticeList", "2026-01-10 00:00:00");
            // Worked case: A1 has the configured type and is newer than the seeded sync time, so
            // it is staged; A2 is newer but its type is BT-DH2, and A3 has the right type but was
            // published before the sync time.
            Serve(new[] { Arrival("A1", "BT-DH1", "2026-02-01 00:00:00"), Arrival("A2", "BT-DH2", "2026-02-02 00:00:00"), Arrival("A3", "BT-DH1", "2026-01-09 00:00:00") },
                new JObject[0]);

            Run(new ICSDeliveryNoticeList());

            AssertStaged("ICSDeliveryNoticeList", "YSID, Org, OrgCode, Vendor, CODE, ISIN", new[] { "A1|ORG6000|6000|V1|DH-A1|0" });
        }

        [Fact]
        public void DeliveryNoticeTListStagesTheUnauditedReceiptsOfTheTypePublishedSinceTheLastSync()
        {
            Reset("ICSDeliveryNoticeTList", "采购入库", "普通入库", Middle + ".DBO.ICSDeliveryNoticeTList", Middle + ".DBO.ICSDeliveryNoticeTLists");
            // R2 is R1 with the status changed to audited; with no sync time seeded both documents
            // are new, so the status alone decides which one is staged.
            JObject audited = Receipt("R2", "BT-RK1", "2026-02-02 00:00:00");
            audited["status"] = "1";
            Serve(new JObject[0], new[] { Receipt("R1", "BT-RK1", "2026-02-01 00:00:00"), audited });

            Run(new ICSDeliveryNoticeTList());

            AssertStaged("ICSDeliveryNoticeTList", "YSID, Org, OrgCode, Vendor, CODE, ISIN", new[] { "R1|ORG6000|6000|V1|RK-R1|0" });
        }

        private static IJob ListJob(string job)
        {
            // Lets each List theory share one body; any name other than ICSDeliveryNoticeList
            // yields the TList job.
            return job == "ICSDeliveryNoticeList" ? (IJob)new ICSDeliveryNoticeList() : new ICSDeliveryNoticeTList();
        }

        [Theory]
        [InlineData("ICSDeliveryNoticeList", "到货单", "普通到货")]
        [InlineData("ICSDeliveryNoticeTList", "采购入库", "普通入库")]
        public void ListKeepsTheSyncTimeWhenYsRefusesATypeNameMatchesNoTypeOrTheDatabaseRefusesAPage(string job, string define1, string define2)
        {
            // The second type name is left empty here and is written into Sys_SRM_ItemsDetail in
            // the second step.
            Reset(job, define1, "", Middle + ".DBO." + job, Middle + ".DBO." + job + "s");
            SeedSyncTime(job, "2026-01-10 00:00:00");
            Serve(new[] { Arrival("A1", "BT-DH1", "2026-02-01 00:00:00") }, new[] { Receipt("R1", "BT-RK1", "2026-02-01 00:00:00") });

            // With a wrong app secret YS refuses the call, so nothing may be staged and the seeded
            // sync time must survive.
            RunWithWrongSecret(ListJob(job));

            AssertStaged(job, "YSID", new string[0]);
            Assert.Equal(new DateTime(2026, 1, 10), SyncTime(job));

            // The first type is staged, the second matches no enabled type.
            Exec(Main, "UPDATE Sys_SRM_ItemsDetail SET F_Define2=N'" + define2 + "', F_Define3=N'无此类型'");

            // Now one configured type matches and the other matches nothing; the run still has to
            // leave the sync time at its seeded value.
            Run(ListJob(job));

            Assert.Equal(new DateTime(2026, 1, 10), SyncTime(job));

            // An id longer than the staging column.
            Reset(job, define1, define2, Middle + ".DBO." + job, Middle + ".DBO." + job + "s");
            SeedSyncTime(job, "2026-01-10 00:00:00");
            // The same overlong id is used for both the arrival and the receipt, so the failed
            // page insert hits whichever job the theory runs.
            string id = new string('9', 101);
            Serve(new[] { Arrival(id, "BT-DH1", "2026-02-01 00:00:00") }, new[] { Receipt(id, "BT-RK1", "2026-02-01 00:00:00") });

            Run(ListJob(job));

            Assert.Equal(new DateTime(2026, 1, 10), SyncTime(job));
        }

        [Theory]
        [InlineData("ICSDeliveryNoticeList", "到货单", "普通到货", "A1|6000")]
        [InlineData("ICSDeliveryNoticeTList", "采购入库", "普通入库", "R1|6000")]
        public void ListSyncsTheNextPlantWhenAPlantHasNoOrganisation(string job, string define1, string define2, string staged)
        {
            Reset(job, define1, define2, Middle + ".DBO." + job, Middle + ".DBO." + job + "s");
            // Plant 5000 is listed first and has no organisation; the job has to skip it and still
            // sync WorkPoint.
            Exec(Main, "DELETE Sys_WorkPoint INSERT INTO Sys_WorkPoint (WorkPointCode) VALUES ('5000') INSERT INTO Sys_WorkPoint (WorkPointCode) VALUES ('" + WorkPoint + "')");
            SeedSyncTime(job, "2026-01-10 00:00:00");
            Serve(new[] { Arrival("A1", "BT-DH1", "2026-02-01 00:00:00") }, new[] { Receipt("R1", "BT-RK1", "2026-02-01 00:00:00") });
            // Taken one second early so that a time stamped during this run in the same second
            // still counts as later than it.
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(ListJob(job));

            // The one document is staged under the second plant's code 6000.
            AssertStaged(job, "YSID, OrgCode", new[] { staged }, job, before);
        }

        [Fact]
        public void DeliveryNoticeNewWritesOneNoticePerArrivalLineAndMarksTheArrivalDone()
        {
            // The list row seeded next is the pending work that ICSDeliveryNoticeNEW picks up.
            Reset("ICSDeliveryNoticeNEW", tables: new[] { "ICSDeliveryNotice", Middle + ".DBO.ICSDeliveryNoticeList" });
            Exec(Middle, "INSERT INTO ICSDeliveryNoticeList (YSID, Org, OrgCode, Vendor, CODE, ISIN) VALUES ('A1', '" + OrgId + "', '6000', 'V1', 'DH-A1', 0)");
            Serve(new[] { Arrival("A1", "BT-DH1", "2026-02-01 00:00:00") }, new JObject[0]);

            Run(new ICSDeliveryNoticeNEW());

            DataTable lines = Rows(Main, "SELECT n.DNCode, n.Sequence, n.DNType, n.VenCode, n.InvCode, n.Quantity, n.Amount, n.UnitPrice, n.Currency, n.Status, n.DNID, n.DNDetailID, "
                + "n.POID, n.PODetailID, n.EATTRIBUTE9, n.EATTRIBUTE10, n.EATTRIBUTE11, n.RCVQuantity, n.WorkPoint, e.BatchCode "
                + "FROM ICSDeliveryNotice n JOIN ICSExtension e ON e.ID = n.ExtensionID ORDER BY n.Sequence");
            Assert.Equal(new[]
            {
                "DH-A1|10|1|VEN001|M001|5.000000|5.000000|1.500000|人民币|2|A1|A1-1|PO1|PO1-1|4|1|2026-01-20|0.000000|6000|B01",
                "DH-A1|20|2|VEN001|M002|2.000000|-2.000000|3.000000|人民币|2|A1|A1-2|PO1|PO1-2|0|0||0.000000|6000|",
            }, Joined(lines));
            // ISIN goes from 0 to 1 once the arrival's lines are written.
            Assert.Equal(1, (int)Rows(Middle, "SELECT ISIN FROM ICSDeliveryNoticeList WHERE YSID='A1'").Rows[0][0]);
        }

        [Fact]
        public void DeliveryNoticeNewDeletesAnArrivalThatIsNoLongerThere()
        {
            Reset("ICSDeliveryNoticeNEW", tables: new[] { "ICSDeliveryNotice", Middle + ".DBO.ICSDeliveryNoticeList" });
            Exec(Middle, "INSERT INTO ICSDeliveryNoticeList (YSID, Org, OrgCode, Vendor, CODE, ISIN) VALUES ('A9', '" + OrgId + "', '6000', 'V1', 'DH-A9', 0)");
            // A9 is pending but YS serves no arrivals, so its list row is removed and no notice is
            // written.
            Serve(new JObject[0], new JObject[0]);

            Run(new ICSDeliveryNoticeNEW());

            Assert.Equal(0, Rows(Middle, "SELECT * FROM ICSDeliveryNoticeList").Rows.Count);
            Assert.Equal(0, Rows(Main, "SELECT * FROM ICSDeliveryNotice").Rows.Count);
        }

        [Fact]
        public void DeliveryNoticeNewGoesOnAfterAFailingArrivalAndLeavesAnArrivalWithAFailingLinePending()
        {
            Reset("ICSDeliveryNoticeNEW", tables: new[] { "ICSDeliveryNotice", Middle + ".DBO.ICSDeliveryNoticeList" });
            foreach (string id in new[] { "A1", "A2", "A3" })
                Exec(Middle, "INSERT INTO ICSDeliveryNoticeList (YSID, Org, OrgCode, Vendor, CODE, ISIN) VALUES ('" + id + "', '" + OrgId + "', '6000', '" + (id == "A1" ? "V9" : "V1") + "', 'DH-" + id + "', 0)");
            // Braces in a batch must reach ICSExtension unchanged.
            JObject braces = Arrival("A2", "BT-DH1", "2026-02-01 00:00:00");
            braces["arrivalOrders"][0]["batchno"] = "B{1}";
            JObject badLine = Arrival("A3", "BT-DH1", "2026-02-01 00:00:00");
            ((JObject)badLine["arrivalOrders"][1]).Remove("qty");
            // A1 has vendor V9, which has no code in Serve, and A3's second line has no qty field.
            Serve(new[] { Arrival("A1", "BT-DH1", "2026-02-01 00:00:00"), braces, badLine }, new JObject[0]);

            Run(new ICSDeliveryNoticeNEW());

            // A1's vendor is unknown, A3's second line has no quantity.
            Assert.Equal(new[] { "A1|0", "A2|1", "A3|0" }, Joined(Middle, "SELECT YSID, ISIN FROM ICSDeliveryNoticeList ORDER BY YSID"));
            // A1 and A3 stay at ISIN 0 for a later run, while A2 between them is written in full
            // and marked done, so one failing arrival does not stop the others.
            Assert.Equal(new[] { "A2-1|B{1}", "A2-2|" }, Joined(Main, "SELECT n.DNDetailID, e.BatchCode FROM ICSDeliveryNotice n JOIN ICSExtension e ON e.ID = n.ExtensionID WHERE n.DNID='A2' ORDER BY n.DNDetailID"));
        }

        [Fact]
        public void DeliveryNoticeTNewGoesOnAfterAFailingReceiptAndLeavesAReceiptWithAFailingLinePending()
        {
            Reset("ICSDeliveryNoticeTNEW", tables: new[] { "ICSPurchaseReceive", Middle + ".DBO.ICSDeliveryNoticeTList" });
            // R9 is staged but not served; only R1 gets the unresolvable vendor V9.
            foreach (string id in new[] { "R1", "R2", "R3", "R9" })
                Exec(Middle, "INSERT INTO ICSDeliveryNoticeTList (YSID, Org, OrgCode, Vendor, CODE, ISIN) VALUES ('" + id + "', '" + OrgId + "', '6000', '" + (id == "R1" ? "V9" : "V1") + "', 'RK-" + id + "', 0)");
            JObject braces = Receipt("R2", "BT-RK1", "2026-02-01 00:00:00");
            braces["purInRecords"][0]["batchno"] = "B{1}";
            // R3 gets a second line with a 51-digit lineno and no source or price fields.
            JObject badLine = Receipt("R3", "BT-RK1", "2026-02-01 00:00:00");
            ((JArray)badLine["purInRecords"]).Add(new JObject { ["id"] = "R3-2", ["lineno"] = new string('9', 51), ["qty"] = -1, ["subQty"] = -1, ["product_cCode"] = "M002" });
            Serve(new JObject[0], new[] { Receipt("R1", "BT-RK1", "2026-02-01 00:00:00"), braces, badLine });

            Run(new ICSDeliveryNoticeTNEW());

            // R1's vendor is unknown, R3's second line has a sequence longer than its column, R9 is gone.
            Assert.Equal(new[] { "R1|0", "R2|1", "R3|0" }, Joined(Middle, "SELECT YSID, ISIN FROM ICSDeliveryNoticeTList ORDER BY YSID"));
            // R2's single line is written with its braced batch intact.
            Assert.Equal(new[] { "R2-1|B{1}" }, Joined(Main, "SELECT r.RCVDetailID, e.BatchCode FROM ICSPurchaseReceive r JOIN ICSExtension e ON e.ID = r.ExtensionID WHERE r.RCVID='R2'"));
        }

        [Fact]
        public void DeliveryNoticeTNewWritesOnePurchaseReceiveLinePerReceiptLineAndMarksTheReceiptDone()
        {
            Reset("ICSDeliveryNoticeTNEW", tables: new[] { "ICSPurchaseReceive", Middle + ".DBO.ICSDeliveryNoticeTList" });
            Exec(Middle, "INSERT INTO ICSDeliveryNoticeTList (YSID, Org, OrgCode, Vendor, CODE, ISIN) VALUES ('R1', '" + OrgId + "', '6000', 'V1', 'RK-R1', 0)");
            Serve(new JObject[0], new[] { Receipt("R1", "BT-RK1", "2026-02-01 00:00:00") });

            Run(new ICSDeliveryNoticeTNEW());

            DataTable lines = Rows(Main, "SELECT r.RCVCode, r.Sequence, r.Type, r.InvCode, r.Quantity, r.Amount, r.Status, r.WHCode, r.RCVID, r.RCVDetailID, "
                + "r.SourceCode, r.SourceSequence, r.RCVQuantity, r.CreatePerson, r.WorkPoint, e.BatchCode "
                + "FROM ICSPurchaseReceive r JOIN ICSExtension e ON e.ID = r.ExtensionID");
            // Worked row: the -5 return becomes Type 2 with Quantity 5 and Amount 5 and Status 1;
            // WHCode is the warehouse code WH01, CreatePerson the creator and RCVQuantity starts
            // at 0.
            Assert.Equal(new[] { "RK-R1|10|2|M001|5.000000|5.000000|1|WH01|R1|R1-1|DH-A1|A1-1|0.000000|张三|6000|B01" }, Joined(lines));
            Assert.Equal(1, (int)Rows(Middle, "SELECT ISIN FROM ICSDeliveryNoticeTList WHERE YSID='R1'").Rows[0][0]);
        }
    }
}
