/*
 * Runs the production-order jobs end to end and checks what they stage and write. ICSMoList and
 * ICSMokList share one set of checks through RunList and ListJob and differ only in the order
 * status they pick, 1 or 5. Both filter on audit time against the seeded sync time and on the
 * transaction type set up by Reset, and both keep the sync time when a call, type or page fails.
 * ICSMoNEW turns each pending ICSMoList row into ICSMO rows for product lines and icsMOPick rows
 * for material lines. It deletes a list row whose order is no longer served and sets ISIN to 1 on
 * success.
 */
using System;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using Quartz;
using Xunit;
using static BrilaTro.FromERP.YS.Tests.StandIns;

namespace BrilaTro.FromERP.YS.Tests
{
    // ICSMoList, ICSMokList and ICSMoNEW through IJob.Execute, as the scheduler calls them.
    [Collection("stand-ins")]
    public class ProductionOrderJobTests
    {
        private static JObject Order(string id, string status, string transType, string auditTime)
        {
            return new JObject
            {
                ["id"] = id, ["code"] = "SC-" + id, ["orgId"] = OrgId, ["status"] = status, ["transTypeId"] = transType,
                ["transTypeName"] = "标准生产", ["productionDepartmentId"] = "D1", ["auditTime"] = auditTime,
                ["creator"] = "张三", ["createTime"] = "2026-01-05 09:00:00",
                ["orderProduct"] = new JArray(
                    new JObject
                    {
                        ["id"] = id + "-1", ["lineNo"] = 10, ["productCode"] = "P001", ["quantity"] = 8, ["auxiliaryQuantity"] = 8,
                        ["startDate"] = "2026-02-01 00:00:00", ["finishDate"] = "2026-02-10 00:00:00",
                        ["orderMaterial"] = new JArray(
                            new JObject { ["id"] = id + "-1-1", ["lineNo"] = 1, ["productCode"] = "M001", ["recipientQuantity"] = 16, ["auxiliaryRecipientQuantity"] = 16 },
                            new JObject { ["id"] = id + "-1-2", ["lineNo"] = 2, ["productCode"] = "M002", ["recipientQuantity"] = 2.5, ["auxiliaryRecipientQuantity"] = 2.5 }),
                    },
                    new JObject
                    {
                        ["id"] = id + "-2", ["lineNo"] = 20, ["productCode"] = "P002", ["quantity"] = 3, ["auxiliaryQuantity"] = 3,
                        ["startDate"] = "2026-02-02 00:00:00", ["finishDate"] = "2026-02-12 00:00:00",
                    }),
            };
        }

        /// <summary>
        /// Serves a transaction type tree whose leaf TT-MO holds two types, MT1 and MT2, along with
        /// the orders and a department list that maps D1 to DEP01. Called with no orders, it serves
        /// an empty order list.
        /// </summary>
        private static void Serve(params JObject[] orders)
        {
            Ys(new JObject
            {
                ["digitalModel/transtype/tree"] = TransTypeTree("T0", "生产制造", "T00", "生产", "TT-MO", "生产订单"),
                ["digitalModel/transtype"] = new JArray(TransType("MT1", "TT-MO", "标准生产"), TransType("MT2", "TT-MO", "返工生产")),
                ["mfg/productionorder"] = new JArray(orders),
                ["digitalModel/admindept"] = JArray.Parse(@"[{ ""id"": ""D1"", ""code"": ""DEP01"" }]"),
            });
        }

        // Stages the orders of the job's status and type audited since the last sync; checks the staged rows are the expected ones.
        private static void RunList(Quartz.IJob job, string status, string[] expected)
        {
            // The status the job must not pick: 5 when the job wants 1, and 1 otherwise. So MO5 is
            // always an order the job should skip.
            string other = status == "1" ? "5" : "1";
            // The type names given here match the tree leaf and MT1's name as served by Serve, so
            // MT1 is the configured type and MT2 is not.
            Reset(job.GetType().Name, "生产订单", "标准生产", Middle + ".DBO.ICSMoList", Middle + ".DBO.ICSMoLists");
            SeedSyncTime(job.GetType().Name, "2026-01-10 00:00:00");
            // MO2 is already staged with ISIN 1. Both expected lists show it back at 0, so staging
            // an order again reopens it.
            Exec(Middle, "INSERT INTO ICSMoList (YSID, Org, OrgCode, DepCode, CODE, ISIN) VALUES ('MO2', '" + OrgId + "', '6000', 'D1', 'SC-MO2', 1)");
            // MO3 was audited on 2026-01-09, before the sync time. MO4 is of type MT2 and MO5 has
            // the other status. That leaves MO1 and MO2 as the expected rows.
            Serve(Order("MO1", status, "MT1", "2026-02-01 00:00:00"), Order("MO2", status, "MT1", "2026-02-02 00:00:00"),
                Order("MO3", status, "MT1", "2026-01-09 00:00:00"), Order("MO4", status, "MT2", "2026-02-03 00:00:00"),
                Order("MO5", other, "MT1", "2026-02-04 00:00:00"));
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(job);

            AssertStaged("ICSMoList", "YSID, Org, OrgCode, CODE, DepCode, ISIN", expected, job.GetType().Name, before);
        }

        [Fact]
        public void MoListStagesTheApprovedOrdersOfItsTypeWithTheirDepartment()
        {
            RunList(new ICSMoList(), "1", new[] { "MO1|ORG6000|6000|SC-MO1|D1|0", "MO2|ORG6000|6000|SC-MO2|D1|0" });
        }

        [Fact]
        public void MokListStagesTheOrdersOfStatus5OfItsTypeWithTheirDepartment()
        {
            RunList(new ICSMokList(), "5", new[] { "MO1|ORG6000|6000|SC-MO1|D1|0", "MO2|ORG6000|6000|SC-MO2|D1|0" });
        }

        private static IJob ListJob(string job)
        {
            // Any name other than ICSMoList yields ICSMokList.
            return job == "ICSMoList" ? (IJob)new ICSMoList() : new ICSMokList();
        }

        [Theory]
        [InlineData("ICSMoList", "1")]
        [InlineData("ICSMokList", "5")]
        public void ListKeepsTheSyncTimeWhenYsRefusesATypeNameMatchesNoTypeOrTheDatabaseRefusesAPage(string job, string status)
        {
            Reset(job, "生产订单", "标准生产", Middle + ".DBO.ICSMoList", Middle + ".DBO.ICSMoLists");
            SeedSyncTime(job, "2026-01-10 00:00:00");
            Serve(Order("MO1", status, "MT1", "2026-02-01 00:00:00"));

            // Every call is refused, so nothing is staged and the seeded sync time must remain.
            RunWithWrongSecret(ListJob(job));

            AssertStaged("ICSMoList", "YSID", new string[0]);
            Assert.Equal(new DateTime(2026, 1, 10), SyncTime(job));

            // The first type is staged, the second matches no enabled type.
            Exec(Main, "UPDATE Sys_SRM_ItemsDetail SET F_Define3=N'无此类型'");

            Run(ListJob(job));

            // The first type's orders could be staged, yet the sync time still holds its seeded
            // value, so a later run asks for the same period again.
            Assert.Equal(new DateTime(2026, 1, 10), SyncTime(job));

            // An id longer than the staging column.
            Reset(job, "生产订单", "标准生产", Middle + ".DBO.ICSMoList", Middle + ".DBO.ICSMoLists");
            SeedSyncTime(job, "2026-01-10 00:00:00");
            Serve(Order(new string('9', 101), status, "MT1", "2026-02-01 00:00:00"));

            Run(ListJob(job));

            Assert.Equal(new DateTime(2026, 1, 10), SyncTime(job));
        }

        [Theory]
        [InlineData("ICSMoList", "1")]
        [InlineData("ICSMokList", "5")]
        public void ListSyncsTheNextPlantWhenAPlantHasNoOrganisation(string job, string status)
        {
            Reset(job, "生产订单", "标准生产", Middle + ".DBO.ICSMoList", Middle + ".DBO.ICSMoLists");
            // Plant 5000 comes first and has no organisation; the order must still be staged under
            // OrgCode 6000.
            Exec(Main, "DELETE Sys_WorkPoint INSERT INTO Sys_WorkPoint (WorkPointCode) VALUES ('5000') INSERT INTO Sys_WorkPoint (WorkPointCode) VALUES ('" + WorkPoint + "')");
            SeedSyncTime(job, "2026-01-10 00:00:00");
            Serve(Order("MO1", status, "MT1", "2026-02-01 00:00:00"));
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(ListJob(job));

            AssertStaged("ICSMoList", "YSID, OrgCode", new[] { "MO1|6000" }, job, before);
        }

        [Fact]
        public void MoNewWritesProductAndMaterialLinesWithTheDepartmentCodeAndMarksTheOrderDone()
        {
            Reset("ICSMoNEW", tables: new[] { "ICSMO", "icsMOPick", Middle + ".DBO.ICSMoList" });
            Exec(Middle, "INSERT INTO ICSMoList (YSID, Org, OrgCode, DepCode, CODE, ISIN) VALUES ('MO1', '" + OrgId + "', '6000', 'D1', 'SC-MO1', 0)");
            Serve(Order("MO1", "1", "MT1", "2026-02-01 00:00:00"));

            Run(new ICSMoNEW());

            DataTable mo = Rows(Main, "SELECT MOCODE, Sequence, InvCode, Quantity, Amount, DepCode, MOID, MODetailID, MOType, StartDate, DueDate, MOStatus, WorkPoint, ExtensionID FROM ICSMO ORDER BY Sequence");
            // Take(13) stops before ExtensionID. StartDate and DueDate come from the product
            // line's startDate and finishDate, cut to minutes by Text. MOType holds MT1's type
            // name, not its id.
            Assert.Equal(new[]
            {
                "SC-MO1|10|P001|8.000000|8.000000|DEP01|MO1|MO1-1|标准生产|2026-02-01 00:00|2026-02-10 00:00|2|6000",
                "SC-MO1|20|P002|3.000000|3.000000|DEP01|MO1|MO1-2|标准生产|2026-02-02 00:00|2026-02-12 00:00|2|6000",
            }, mo.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Take(13).Select(Text))));
            DataTable picks = Rows(Main, "SELECT MODetailID, PickID, Sequence, InvCode, Quantity, Amount, SupplyType, WorkPoint FROM icsMOPick ORDER BY PickID");
            // Pick rows carry the product line id as MODetailID and their own id as PickID.
            // recipientQuantity 16 and 2.5 become both Quantity and Amount.
            Assert.Equal(new[] { "MO1-1|MO1-1-1|1|M001|16.000000|16.000000|3|6000", "MO1-1|MO1-1-2|2|M002|2.500000|2.500000|3|6000" },
                Joined(picks));
            Assert.Equal(1, Rows(Main, "SELECT * FROM ICSExtension WHERE ID='" + mo.Rows[0]["ExtensionID"] + "'").Rows.Count);
            Assert.Equal(1, (int)Rows(Middle, "SELECT ISIN FROM ICSMoList WHERE YSID='MO1'").Rows[0][0]);
        }

        [Fact]
        public void MoNewDeletesAnOrderThatIsNoLongerThere()
        {
            Reset("ICSMoNEW", tables: new[] { "ICSMO", "icsMOPick", Middle + ".DBO.ICSMoList" });
            Exec(Middle, "INSERT INTO ICSMoList (YSID, Org, OrgCode, DepCode, CODE, ISIN) VALUES ('MO9', '" + OrgId + "', '6000', 'D1', 'SC-MO9', 0)");
            // No orders are served, so MO9 no longer exists at the source, and both its list row
            // and any ICSMO rows must be gone.
            Serve();

            Run(new ICSMoNEW());

            Assert.Equal(0, Rows(Middle, "SELECT * FROM ICSMoList").Rows.Count);
            Assert.Equal(0, Rows(Main, "SELECT * FROM ICSMO").Rows.Count);
        }

        [Fact]
        public void MoNewGoesOnAfterAFailingOrderKeepsBracesAndMarksAnOrderWithoutProductLinesDone()
        {
            Reset("ICSMoNEW", tables: new[] { "ICSMO", "icsMOPick", Middle + ".DBO.ICSMoList" });
            // MO1 is staged with department D9, which the served department list does not map.
            foreach (string id in new[] { "MO1", "MO2", "MO3", "MO4", "MO9" })
                Exec(Middle, "INSERT INTO ICSMoList (YSID, Org, OrgCode, DepCode, CODE, ISIN) VALUES ('" + id + "', '" + OrgId + "', '6000', '" + (id == "MO1" ? "D9" : "D1") + "', 'SC-" + id + "', 0)");
            JObject braces = Order("MO2", "1", "MT1", "2026-02-01 00:00:00");
            braces["creator"] = "张{三}";
            braces["orderProduct"][0]["orderMaterial"][0]["productCode"] = "M{1}";
            JObject noLines = Order("MO3", "1", "MT1", "2026-02-01 00:00:00");
            // MO3 has no product lines at all; it is expected to be marked done while writing
            // nothing.
            noLines["orderProduct"] = new JArray();
            JObject badLine = Order("MO4", "1", "MT1", "2026-02-01 00:00:00");
            badLine["orderProduct"][1]["lineNo"] = new string('9', 51);
            Serve(Order("MO1", "1", "MT1", "2026-02-01 00:00:00"), braces, noLines, badLine);

            Run(new ICSMoNEW());

            // MO1's department is unknown, MO4's second line has a sequence longer than its column, MO9 is gone.
            Assert.Equal(new[] { "MO1|0", "MO2|1", "MO3|1", "MO4|0" }, Joined(Middle, "SELECT YSID, ISIN FROM ICSMoList ORDER BY YSID"));
            // This query has no WHERE clause, so only MO2's rows may exist. MO4's first line,
            // valid on its own, must not remain either.
            Assert.Equal(new[] { "MO2-1|张{三}", "MO2-2|张{三}" }, Joined(Main, "SELECT MODetailID, CreatePerson FROM ICSMO ORDER BY MODetailID"));
            // Pick rows likewise come only from MO2, with the product code containing braces
            // stored as served.
            Assert.Equal(new[] { "MO2-1-1|M{1}", "MO2-1-2|M002" }, Joined(Main, "SELECT PickID, InvCode FROM icsMOPick ORDER BY PickID"));
        }

        private static string Text(object value)
        {
            // DateTime values are cut to minutes, and every other value uses its ToString, which
            // gives an empty field for DBNull.
            return value is DateTime d ? d.ToString("yyyy-MM-dd HH:mm") : value.ToString();
        }
    }
}
