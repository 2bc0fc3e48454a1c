/*
 * Runs the purchase-order jobs end to end and checks the rows they stage and write. ICSPOList
 * should stage orders audited after the seeded sync time whose bustype is the configured type, and
 * reset ISIN to 0 for an order staged earlier. It should keep the sync time when a call, a
 * configured type name or a page write fails. ICSPONEW writes one ICSPurchaseOrder row per order
 * line for each pending ICSPOList row and deletes list rows whose orders are not served. A failing
 * order keeps its list row at 0 and its existing rows unchanged.
 */
using System;
using System.Data;
using Newtonsoft.Json.Linq;
using Xunit;
using static BrilaTro.FromERP.YS.Tests.StandIns;

namespace BrilaTro.FromERP.YS.Tests
{
    // ICSPOList and ICSPONEW through IJob.Execute, as the scheduler calls them.
    [Collection("stand-ins")]
    public class PurchaseOrderJobTests
    {
        /// <summary>
        /// Builds one approved order of type BT1 from vendor V1 with two lines, 10 and 20.
        /// natUnitPrice 1.5 and 3 reappear as UnitPrice, and the line ids PO1-1 and PO1-2 as
        /// PODetailID.
        /// </summary>
        private static JObject Order(string id, string auditTime)
        {
            return new JObject
            {
                ["id"] = id, ["code"] = "CG-" + id, ["vendor"] = "V1", ["org"] = OrgId, ["status"] = "1", ["bustype"] = "BT1",
                ["auditTime"] = auditTime, ["modifyTime"] = auditTime, ["vendor_name"] = "供应商一", ["currency_name"] = "人民币",
                ["creator"] = "张三", ["modifier"] = "李四", ["createTime"] = "2026-01-05 09:00:00",
                ["purchaseOrderDefineCharacter"] = new JObject { ["XSDDH"] = "SO-1" },
                ["purchaseOrders"] = new JArray(
                    new JObject { ["id"] = id + "-1", ["lineno"] = 10, ["qty"] = 5, ["subQty"] = 5, ["product_cCode"] = "M001", ["natUnitPrice"] = 1.5, ["recieveDate"] = "2026-02-01 00:00:00" },
                    new JObject { ["id"] = id + "-2", ["lineno"] = 20, ["qty"] = 2.25, ["subQty"] = 2.25, ["product_cCode"] = "M002", ["natUnitPrice"] = 3, ["recieveDate"] = "2026-02-02 00:00:00" }),
            };
        }

        /// <summary>
        /// Serves a type tree whose leaf TT-PO holds BT1 and BT2, the given orders, and a vendor
        /// list that maps V1 to VEN001.
        /// </summary>
        private static void Serve(params JObject[] orders)
        {
            Ys(new JObject
            {
                ["digitalModel/transtype/tree"] = TransTypeTree("T0", "采购供应", "T00", "采购", "TT-PO", "采购订单"),
                ["digitalModel/transtype"] = new JArray(TransType("BT1", "TT-PO", "普通采购"), TransType("BT2", "TT-PO", "委外采购")),
                ["scm/purchaseorder"] = new JArray(orders),
                ["digitalModel/vendor"] = JArray.Parse(@"[{ ""id"": ""V1"", ""code"": ""VEN001"" }]"),
            });
        }

        [Fact]
        public void PoListStagesTheOrdersAuditedSinceTheLastSync()
        {
            Reset("ICSPOList", "采购订单", "普通采购", Middle + ".DBO.ICSPOList", Middle + ".DBO.ICSPOLists");
            SeedSyncTime("ICSPOList", "2026-01-10 00:00:00");
            // PO2 is already staged with ISIN 1 and is expected back with 0.
            Exec(Middle, "INSERT INTO ICSPOList (YSID, Org, OrgCode, Vendor, CODE, ISIN) VALUES ('PO2', '" + OrgId + "', '6000', 'V1', 'CG-PO2', 1)");
            JObject otherType = Order("PO4", "2026-02-03 00:00:00");
            otherType["bustype"] = "BT2";
            // PO3 was audited on 2026-01-09, before the sync time, and PO4 is of type BT2, whose
            // name differs from the one given to Reset. Only PO1 and PO2 qualify.
            Serve(Order("PO1", "2026-02-01 00:00:00"), Order("PO2", "2026-02-02 00:00:00"), Order("PO3", "2026-01-09 00:00:00"), otherType);
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(new ICSPOList());

            AssertStaged("ICSPOList", "YSID, Org, OrgCode, Vendor, CODE, ISIN", new[] { "PO1|ORG6000|6000|V1|CG-PO1|0", "PO2|ORG6000|6000|V1|CG-PO2|0" }, "ICSPOList", before);
        }

        [Fact]
        public void PoListKeepsTheSyncTimeWhenYsRefusesATypeNameMatchesNoTypeOrTheDatabaseRefusesAPage()
        {
            // An empty type name is configured, and the wrong secret then has every call refused,
            // so nothing is staged and the sync time stays.
            Reset("ICSPOList", "采购订单", "", Middle + ".DBO.ICSPOList", Middle + ".DBO.ICSPOLists");
            SeedSyncTime("ICSPOList", "2026-01-10 00:00:00");
            Serve(Order("PO1", "2026-02-01 00:00:00"));

            RunWithWrongSecret(new ICSPOList());

            AssertStaged("ICSPOList", "YSID", new string[0]);
            Assert.Equal(new DateTime(2026, 1, 10), SyncTime("ICSPOList"));

            // The first type is staged, the second matches no enabled type.
            Exec(Main, "UPDATE Sys_SRM_ItemsDetail SET F_Define2=N'普通采购', F_Define3=N'无此类型'");

            Run(new ICSPOList());

            // One unmatched type is enough to keep the seeded sync time.
            Assert.Equal(new DateTime(2026, 1, 10), SyncTime("ICSPOList"));

            // An id longer than the staging column.
            Reset("ICSPOList", "采购订单", "普通采购", Middle + ".DBO.ICSPOList", Middle + ".DBO.ICSPOLists");
            SeedSyncTime("ICSPOList", "2026-01-10 00:00:00");
            Serve(Order(new string('9', 101), "2026-02-01 00:00:00"));

            Run(new ICSPOList());

            Assert.Equal(new DateTime(2026, 1, 10), SyncTime("ICSPOList"));
        }

        [Fact]
        public void PoListSyncsTheNextPlantWhenAPlantHasNoOrganisation()
        {
            Reset("ICSPOList", "采购订单", "普通采购", Middle + ".DBO.ICSPOList", Middle + ".DBO.ICSPOLists");
            // Plant 5000 is listed first without an organisation; PO1 must still be staged with
            // OrgCode 6000.
            Exec(Main, "DELETE Sys_WorkPoint INSERT INTO Sys_WorkPoint (WorkPointCode) VALUES ('5000') INSERT INTO Sys_WorkPoint (WorkPointCode) VALUES ('" + WorkPoint + "')");
            SeedSyncTime("ICSPOList", "2026-01-10 00:00:00");
            Serve(Order("PO1", "2026-02-01 00:00:00"));
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(new ICSPOList());

            AssertStaged("ICSPOList", "YSID, OrgCode", new[] { "PO1|6000" }, "ICSPOList", before);
        }

        [Fact]
        public void PoNewWritesOneRowPerOrderLineAndMarksTheOrderDone()
        {
            Reset("ICSPONEW", tables: new[] { "ICSPurchaseOrder", Middle + ".DBO.ICSPOList" });
            Exec(Middle, "INSERT INTO ICSPOList (YSID, Org, OrgCode, Vendor, CODE, ISIN) VALUES ('PO1', '" + OrgId + "', '6000', 'V1', 'CG-PO1', 0)");
            Serve(Order("PO1", "2026-02-01 00:00:00"));

            Run(new ICSPONEW());

            DataTable lines = Rows(Main, "SELECT POCode, Sequence, VenCode, InvCode, Quantity, UnitPrice, POID, PODetailID, WorkPoint, ExtensionID FROM ICSPurchaseOrder ORDER BY Sequence");
            // Each expected string has nine fields, matching the columns before the generated
            // ExtensionID. VenCode VEN001 comes from looking up V1.
            Assert.Equal(new[] { "CG-PO1|10|VEN001|M001|5.000000|1.500000|PO1|PO1-1|6000", "CG-PO1|20|VEN001|M002|2.250000|3.000000|PO1|PO1-2|6000" },
                Joined(lines, 9));
            Assert.Equal(1, Rows(Main, "SELECT * FROM ICSExtension WHERE ID='" + lines.Rows[0]["ExtensionID"] + "'").Rows.Count);
            Assert.Equal(1, (int)Rows(Middle, "SELECT ISIN FROM ICSPOList WHERE YSID='PO1'").Rows[0][0]);
        }

        [Fact]
        public void PoNewDeletesAnOrderThatIsNoLongerThere()
        {
            Reset("ICSPONEW", tables: new[] { "ICSPurchaseOrder", Middle + ".DBO.ICSPOList" });
            Exec(Middle, "INSERT INTO ICSPOList (YSID, Org, OrgCode, Vendor, CODE, ISIN) VALUES ('PO9', '" + OrgId + "', '6000', 'V1', 'CG-PO9', 0)");
            // No orders are served, so PO9 no longer exists at the source and its list row must be
            // deleted.
            Serve();

            Run(new ICSPONEW());

            Assert.Equal(0, Rows(Middle, "SELECT * FROM ICSPOList").Rows.Count);
            Assert.Equal(0, Rows(Main, "SELECT * FROM ICSPurchaseOrder").Rows.Count);
        }

        [Fact]
        public void PoNewGoesOnAfterAFailingOrderAndLeavesAnOrderWithAFailingLinePending()
        {
            Reset("ICSPONEW", tables: new[] { "ICSPurchaseOrder", Middle + ".DBO.ICSPOList" });
            // A row already written for PO1 before the run, with ID OLD.
            Exec(Main, "INSERT INTO ICSPurchaseOrder (ID, POID, PODetailID, WorkPoint) VALUES ('OLD', 'PO1', 'PO1-1', '6000')");
            foreach (string id in new[] { "PO1", "PO2", "PO3", "PO9" })
                Exec(Middle, "INSERT INTO ICSPOList (YSID, Org, OrgCode, Vendor, CODE, ISIN) VALUES ('" + id + "', '" + OrgId + "', '6000', '" + (id == "PO1" ? "V9" : "V1") + "', 'CG-" + id + "', 0)");
            JObject braces = Order("PO2", "2026-02-01 00:00:00");
            braces["creator"] = "张{三}";
            JObject badLine = Order("PO3", "2026-02-01 00:00:00");
            // Only PO3's second line gets a non-numeric qty.
            badLine["purchaseOrders"][1]["qty"] = "x";
            Serve(Order("PO1", "2026-02-01 00:00:00"), braces, badLine);

            Run(new ICSPONEW());

            // PO1's vendor is unknown, PO3's second line fails, PO9 is gone.
            Assert.Equal(new[] { "PO1|0", "PO2|1", "PO3|0" }, Joined(Middle, "SELECT YSID, ISIN FROM ICSPOList ORDER BY YSID"));
            // PO1's failure leaves the earlier OLD row in place and adds no row beside it.
            Assert.Equal(new[] { "OLD" }, Joined(Main, "SELECT ID FROM ICSPurchaseOrder WHERE POID='PO1'"));
            // Only PO2's lines are checked here, and the creator containing braces is stored
            // exactly as served.
            Assert.Equal(new[] { "PO2-1|张{三}", "PO2-2|张{三}" }, Joined(Main, "SELECT PODetailID, CreatePerson FROM ICSPurchaseOrder WHERE POID='PO2' ORDER BY PODetailID"));
        }
    }
}
