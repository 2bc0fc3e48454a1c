using System;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static BrilaTro.FromERP.YS.Tests.StandIns;

namespace BrilaTro.FromERP.YS.Tests
{
    // ICSOutsourcingOrderList and ICSOutsourcingOrderNEW through IJob.Execute, as the scheduler calls them.
    [Collection("stand-ins")]
    public class OutsourcingOrderJobTests
    {
        /// <summary>
        /// Product lines carry mrpQuantity 6 and 2, and unit prices 4.5 and 10, which come back as
        /// Quantity, Amount and UnitPrice. Delivery dates become PlanArriveDate, and PersonCode
        /// comes out as the modifier's value. The first product's materials differ on purpose:
        /// supplyType "0" with warehouse W1, and supplyType "1" with no warehouse.
        /// </summary>
        private static JObject Order(string id, string bustype, string pubts)
        {
            return new JObject
            {
                ["id"] = id, ["code"] = "WW-" + id, ["orgId"] = OrgId, ["status"] = "1", ["bustype"] = bustype, ["pubts"] = pubts,
                ["modifyTime"] = pubts, ["modifier"] = "李四", ["creator"] = "张三", ["createTime"] = "2026-01-05 09:00:00", ["tcIdName"] = "人民币",
                ["orderSubcontract"] = new JObject { ["subcontractVendorId"] = "V1" },
                ["orderProduct"] = new JArray(
                    new JObject
                    {
                        ["id"] = id + "-1", ["lineNo"] = 10, ["productCode"] = "P001", ["mrpQuantity"] = 6,
                        ["orderSubcontractProduct"] = new JObject { ["natTaxUnitPrice"] = 4.5, ["deliveryDate"] = "2026-02-20 00:00:00" },
                        ["orderMaterial"] = new JArray(
                            new JObject { ["id"] = id + "-1-1", ["lineNo"] = 10, ["materialCode"] = "M001", ["supplyType"] = "0", ["recipientQuantity"] = 12, ["warehouseId"] = "W1" },
                            new JObject { ["id"] = id + "-1-2", ["lineNo"] = 20, ["materialCode"] = "M002", ["supplyType"] = "1", ["recipientQuantity"] = 1.5 }),
                    },
                    new JObject
                    {
                        ["id"] = id + "-2", ["lineNo"] = 20, ["productCode"] = "P002", ["mrpQuantity"] = 2,
                        ["orderSubcontractProduct"] = new JObject { ["natTaxUnitPrice"] = 10, ["deliveryDate"] = "2026-02-21 00:00:00" },
                    }),
            };
        }

        private static void Serve(params JObject[] orders)
        {
            Ys(new JObject
            {
                ["digitalModel/transtype/tree"] = TransTypeTree("T0", "生产制造", "T00", "委外", "TT-OO", "委外订单"),
                ["digitalModel/transtype"] = new JArray(TransType("OT1", "TT-OO", "标准委外"), TransType("OT2", "TT-OO", "返工委外")),
                ["mfg/subcontractorder"] = new JArray(orders),
                ["digitalModel/vendor"] = JArray.Parse(@"[{ ""id"": ""V1"", ""code"": ""VEN001"", ""name"": { ""zh_CN"": ""委外商一"" } }]"),
            });
        }

        private static void Pending(params string[] ids)
        {
            // This resets the write job's tables and inserts the ICSWarehouse row whose ERPID W1
            // resolves to WH01. Without that row the first material line's WHCode would not
            // resolve.
            Reset("ICSOutsourcingOrderNEW", tables: new[] { "ICSOutsourcingOrder", "ICSOOPick", "ICSWarehouse", Middle + ".DBO.ICSOutsourcingOrderList" });
            Exec(Main, "INSERT INTO ICSWarehouse (ID, WarehouseCode, WarehouseName, ERPID, WorkPoint) VALUES ('1', 'WH01', N'原料仓', 'W1', '6000')");
            foreach (string id in ids)
                Exec(Middle, "INSERT INTO ICSOutsourcingOrderList (YSID, Org, OrgCode, CODE, ISIN) VALUES ('" + id + "', '" + OrgId + "', '6000', 'WW-" + id + "', 0)");
        }

        private static void ResetList()
        {
            Reset("ICSOutsourcingOrderList", "委外订单", "标准委外", Middle + ".DBO.ICSOutsourcingOrderList", Middle + ".DBO.ICSOutsourcingOrderLists");
        }

        [Fact]
        public void OutsourcingOrderListStagesTheOrdersOfItsTypeChangedSinceTheLastSync()
        {
            Reset("ICSOutsourcingOrderList", "委外订单", "标准委外", Middle + ".DBO.ICSOutsourcingOrderList", Middle + ".DBO.ICSOutsourcingOrderLists");
            SeedSyncTime("ICSOutsourcingOrderList", "2026-01-10 00:00:00");
            // OO2 is already in the queue with ISIN 1. Because it changed after the sync time, the
            // run must set it back to pending (ISIN 0).
            Exec(Middle, "INSERT INTO ICSOutsourcingOrderList (YSID, Org, OrgCode, CODE, ISIN) VALUES ('OO2', '" + OrgId + "', '6000', 'WW-OO2', 1)");
            // OO3 falls before the seeded sync time and OO4 is OT2, so only OO1 and OO2 are
            // staged.
            Serve(Order("OO1", "OT1", "2026-02-01 00:00:00"), Order("OO2", "OT1", "2026-02-02 00:00:00"),
                Order("OO3", "OT1", "2026-01-09 00:00:00"), Order("OO4", "OT2", "2026-02-03 00:00:00"));
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(new ICSOutsourcingOrderList());

            AssertStaged("ICSOutsourcingOrderList", "YSID, Org, OrgCode, CODE, ISIN", new[] { "OO1|ORG6000|6000|WW-OO1|0", "OO2|ORG6000|6000|WW-OO2|0" },
                "ICSOutsourcingOrderList", before);
        }

        [Fact]
        public void OutsourcingOrderListKeepsTheSyncTimeWhenYsRefusesATypeNameMatchesNoTypeOrTheDatabaseRefusesAPage()
        {
            ResetList();
            SeedSyncTime("ICSOutsourcingOrderList", "2026-01-10 00:00:00");
            Serve(Order("OO1", "OT1", "2026-02-01 00:00:00"));

            RunWithWrongSecret(new ICSOutsourcingOrderList());

            AssertStaged("ICSOutsourcingOrderList", "YSID", new string[0]);
            Assert.Equal(new DateTime(2026, 1, 10), SyncTime("ICSOutsourcingOrderList"));

            // The first type is staged, the second matches no enabled type.
            Exec(Main, "UPDATE Sys_SRM_ItemsDetail SET F_Define3=N'无此类型'");

            Run(new ICSOutsourcingOrderList());

            Assert.Equal(new DateTime(2026, 1, 10), SyncTime("ICSOutsourcingOrderList"));

            // An id longer than the staging column.
            ResetList();
            SeedSyncTime("ICSOutsourcingOrderList", "2026-01-10 00:00:00");
            // The 101-character id overruns the staging column, so the run must leave the sync
            // time at its seed.
            Serve(Order(new string('9', 101), "OT1", "2026-02-01 00:00:00"));

            Run(new ICSOutsourcingOrderList());

            Assert.Equal(new DateTime(2026, 1, 10), SyncTime("ICSOutsourcingOrderList"));
        }

        [Fact]
        public void OutsourcingOrderListSyncsTheNextPlantWhenAPlantHasNoOrganisation()
        {
            ResetList();
            // Plant 5000 is listed first. The order must still be staged under OrgCode 6000 and
            // the sync time must move.
            Exec(Main, "DELETE Sys_WorkPoint INSERT INTO Sys_WorkPoint (WorkPointCode) VALUES ('5000') INSERT INTO Sys_WorkPoint (WorkPointCode) VALUES ('" + WorkPoint + "')");
            SeedSyncTime("ICSOutsourcingOrderList", "2026-01-10 00:00:00");
            Serve(Order("OO1", "OT1", "2026-02-01 00:00:00"));
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(new ICSOutsourcingOrderList());

            AssertStaged("ICSOutsourcingOrderList", "YSID, OrgCode", new[] { "OO1|6000" }, "ICSOutsourcingOrderList", before);
        }

        [Fact]
        public void OutsourcingOrderListStagesEveryTypeWhenNoTypeIsConfigured()
        {
            ResetList();
            // With no type configuration, both OT1's OO1 and OT2's OO4 are staged.
            Exec(Main, "DELETE Sys_SRM_ItemsDetail");
            SeedSyncTime("ICSOutsourcingOrderList", "2026-01-10 00:00:00");
            Serve(Order("OO1", "OT1", "2026-02-01 00:00:00"), Order("OO4", "OT2", "2026-02-03 00:00:00"));
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(new ICSOutsourcingOrderList());

            AssertStaged("ICSOutsourcingOrderList", "YSID", new[] { "OO1", "OO4" }, "ICSOutsourcingOrderList", before);
        }

        [Fact]
        public void OutsourcingOrderNewGoesOnAfterAFailingOrder()
        {
            Pending("OO1", "OO2");
            JObject unknownVendor = Order("OO1", "OT1", "2026-02-01 00:00:00");
            // V9 has no vendor in Serve's lookup, so OO1 writes nothing and stays pending. OO2 is
            // still written and marked done.
            unknownVendor["orderSubcontract"]["subcontractVendorId"] = "V9";
            Serve(unknownVendor, Order("OO2", "OT1", "2026-02-01 00:00:00"));

            Run(new ICSOutsourcingOrderNEW());

            Assert.Equal(new[] { "OO1|0", "OO2|1" }, Joined(Middle, "SELECT YSID, ISIN FROM ICSOutsourcingOrderList ORDER BY YSID"));
            // Each of OO2's two product lines gives one order row, OO2-1 and OO2-2.
            Assert.Equal(new[] { "OO2-1", "OO2-2" }, Joined(Main, "SELECT OODetailID FROM ICSOutsourcingOrder ORDER BY OODetailID"));
        }

        [Fact]
        public void OutsourcingOrderNewWritesProductAndMaterialLinesAndMarksTheOrderDone()
        {
            Pending("OO1");
            Serve(Order("OO1", "OT1", "2026-02-01 00:00:00"));

            Run(new ICSOutsourcingOrderNEW());

            // ExtensionID is generated, so the comparison below takes only the first 16 columns.
            // Dates are cut to yyyy-MM-dd.
            DataTable lines = Rows(Main, "SELECT OOCode, Sequence, Type, VenCode, PersonCode, InvCode, Quantity, Amount, UnitPrice, Currency, Status, ReleaseState, PlanArriveDate, OOID, OODetailID, WorkPoint, ExtensionID FROM ICSOutsourcingOrder ORDER BY Sequence");
            Assert.Equal(new[]
            {
                "WW-OO1|10|1|VEN001|李四|P001|6.000000|6.000000|4.500000|人民币|1|1|2026-02-20|OO1|OO1-1|6000",
                "WW-OO1|20|1|VEN001|李四|P002|2.000000|2.000000|10.000000|人民币|1|1|2026-02-21|OO1|OO1-2|6000",
            }, lines.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Take(16).Select(v => v is DateTime d ? d.ToString("yyyy-MM-dd") : v.ToString()))));
            DataTable picks = Rows(Main, "SELECT OODetailID, PickID, Sequence, InvCode, Quantity, Amount, IssueQuantity, WHCode, SupplyType, WorkPoint FROM ICSOOPick ORDER BY PickID");
            // Materials are numbered 1 and 2 by position, not by lineNo 10 and 20. SupplyType "0"
            // becomes 3 and "1" stays 1. Amount and IssueQuantity start at 0. The second line has
            // no warehouse, so WHCode is empty.
            Assert.Equal(new[] { "OO1-1|OO1-1-1|1|M001|12.000000|0.000000|0.000000|WH01|3|6000", "OO1-1|OO1-1-2|2|M002|1.500000|0.000000|0.000000||1|6000" },
                Joined(picks));
            // The first order row's ExtensionID must point at exactly one ICSExtension row.
            Assert.Equal(1, Rows(Main, "SELECT * FROM ICSExtension WHERE ID='" + lines.Rows[0]["ExtensionID"] + "'").Rows.Count);
            Assert.Equal(1, (int)Rows(Middle, "SELECT ISIN FROM ICSOutsourcingOrderList WHERE YSID='OO1'").Rows[0][0]);
        }

        [Fact]
        public void OutsourcingOrderNewMarksAnOrderDoneWithTheMessageWhenTheDetailIsRefused()
        {
            Pending("OO9");
            Serve(Order("OO9", "OT1", "2026-02-01 00:00:00"));
            RunWithWrongSecret(new ICSOutsourcingOrderNEW()); // no token: the detail call answers code "401"

            // A refused detail call marks the order done (ISIN 1) and stores YS's message in MSG.
            // Orders that fail in the test above are left at 0 instead.
            Assert.Equal("1|access_token is missing, unknown or expired",
                string.Join("|", Rows(Middle, "SELECT ISIN, MSG FROM ICSOutsourcingOrderList WHERE YSID='OO9'").Rows[0].ItemArray));
            // No order rows are written for the refused order.
            Assert.Equal(0, Rows(Main, "SELECT * FROM ICSOutsourcingOrder").Rows.Count);
        }
    }
}
