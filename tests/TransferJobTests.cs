/*
 * Runs the two transfer jobs the way the scheduler does. The List job stages YS transfers created
 * since the last sync into YSMIDTEST's ICSTransferZKList with ISIN 0 and advances the ICSERPTime
 * time. The NEW job takes the staged rows that still have ISIN 0, fetches each transfer and writes
 * one ICSTransfer row per line in WMSTEST. It then sets ISIN to 1, or deletes the staged row when
 * YS no longer returns the transfer. Transfer builds a YS document and Serve publishes it with the
 * type tree and warehouses the jobs look up.
 */
using System;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static BrilaTro.FromERP.YS.Tests.StandIns;

namespace BrilaTro.FromERP.YS.Tests
{
    // ICSTransferZKList and ICSTransferZKNEW through IJob.Execute, as the scheduler calls them.
    [Collection("stand-ins")]
    public class TransferJobTests
    {
        private static JObject Transfer(string id, string createTime, string businesstype)
        {
            return new JObject
            {
                ["id"] = id, ["code"] = "DB-" + id, ["org_name"] = OrgId, ["status"] = "0", ["businesstype"] = businesstype,
                ["createTime"] = createTime, ["pubts"] = "2026-02-05 08:00:00", ["creator"] = "张三",
                ["outWarehouse"] = "WH1", ["inWarehouse"] = "WH2",
                ["details"] = new JArray(
                    new JObject { ["id"] = id + "-1", ["lineno"] = 10, ["qty"] = 5, ["subQty"] = 5, ["product_cCode"] = "M001", ["memo"] = "备注一" },
                    new JObject { ["id"] = id + "-2", ["lineno"] = 20, ["qty"] = 2.5, ["subQty"] = 2.5, ["product_cCode"] = "M002", ["memo"] = "备注二" }),
            };
        }

        /// <summary>
        /// The tree leaf TT-TR is named like Reset's first define, under which BT-TR1 is 直接调拨 and
        /// BT-TR2 is 借用调拨. Warehouse ids WH1 and WH2 map to codes WHC01 and WHC02. With no
        /// arguments, this serves an empty transfer list.
        /// </summary>
        private static void Serve(params JObject[] transfers)
        {
            Ys(new JObject
            {
                ["digitalModel/transtype/tree"] = TransTypeTree("T0", "采购供应", "T01", "库存", "TT-TR", "调拨订单"),
                ["digitalModel/transtype"] = new JArray(TransType("BT-TR1", "TT-TR", "直接调拨"), TransType("BT-TR2", "TT-TR", "借用调拨")),
                ["scm/storetransfer"] = new JArray(transfers),
                ["digitalModel/warehouse"] = JArray.Parse(@"[{ ""id"": ""WH1"", ""code"": ""WHC01"" }, { ""id"": ""WH2"", ""code"": ""WHC02"" }]"),
            });
        }

        [Fact]
        public void TransferListStagesTheTransfersCreatedSinceTheLastSync()
        {
            // The list name goes in F_Define1 and the single allowed transaction type in
            // F_Define2. The middle tables are cleared through three-part names because Reset runs
            // on the main database.
            Reset("ICSTransferZKList", "调拨订单", "直接调拨", Middle + ".DBO.ICSTransferZKList", Middle + ".DBO.ICSTransferZKLists");
            SeedSyncTime("ICSTransferZKList", "2026-01-10 00:00:00");
            // TR2 is already staged and done.
            Exec(Middle, "INSERT INTO ICSTransferZKList (YSID, Org, OrgCode, CODE, ISIN) VALUES ('TR2', '" + OrgId + "', '6000', 'DB-TR2', 1)");
            // TR1 qualifies. TR2 is expected back at ISIN 0. TR3 was created before the 2026-01-10
            // sync time, and TR4's type BT-TR2 is not configured.
            Serve(Transfer("TR1", "2026-02-01 00:00:00", "BT-TR1"), Transfer("TR2", "2026-02-02 00:00:00", "BT-TR1"),
                Transfer("TR3", "2026-01-09 00:00:00", "BT-TR1"), Transfer("TR4", "2026-02-03 00:00:00", "BT-TR2"));
            // Taken a second early so a stored sync time that lost its fraction of a second still
            // counts as at or after it.
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(new ICSTransferZKList());

            // Besides these rows, the job must leave ICSTransferZKLists empty and move the sync
            // time forward.
            AssertStaged("ICSTransferZKList", "YSID, Org, OrgCode, CODE, ISIN", new[] { "TR1|ORG6000|6000|DB-TR1|0", "TR2|ORG6000|6000|DB-TR2|0" }, "ICSTransferZKList", before);
        }

        [Fact]
        public void TransferListKeepsTheSyncTimeWhenACallATypeOrAPageFails()
        {
            JObject tooLong = Transfer("TR4", "2026-02-01 00:00:00", "BT-TR1");
            // One character more than the staging table's CODE column accepts.
            tooLong["code"] = new string('X', 101);
            // YS refuses every call (no type configured); the second configured type is unknown; the staging table refuses a code of 101 characters.
            foreach (var (firstType, secondType, transfer, refused) in new[] { ("", "", Transfer("TR1", "2026-02-01 00:00:00", "BT-TR1"), true), ("直接调拨", "未知调拨", Transfer("TR1", "2026-02-01 00:00:00", "BT-TR1"), false), ("直接调拨", "", tooLong, false) })
            {
                // In the first case no type is configured.
                Reset("ICSTransferZKList", "调拨订单", firstType, Middle + ".DBO.ICSTransferZKList", Middle + ".DBO.ICSTransferZKLists");
                // F_Define3 holds a second transaction type. 未知调拨 is absent from the served types.
                Exec(Main, "UPDATE Sys_SRM_ItemsDetail SET F_Define3=N'" + secondType + "'");
                SeedSyncTime("ICSTransferZKList", "2026-01-10 00:00:00");
                Serve(transfer);

                // With the wrong secret, every YS call answers code 401.
                if (refused)
                    RunWithWrongSecret(new ICSTransferZKList());
                else
                    Run(new ICSTransferZKList());

                // The time stays at its seed in each case. Since the List job skips transfers
                // created before it, an advanced time would lose the failed ones.
                Assert.Equal(new DateTime(2026, 1, 10), SyncTime("ICSTransferZKList"));
            }
        }

        [Fact]
        public void TransferNewWritesOneRowPerLineWithBothWarehousesAndMarksTheTransferDone()
        {
            // No list or type settings are needed; the job works from staged rows with ISIN 0.
            Reset("ICSTransferZKNEW", tables: new[] { "ICSTransfer", Middle + ".DBO.ICSTransferZKList" });
            Exec(Middle, "INSERT INTO ICSTransferZKList (YSID, Org, OrgCode, CODE, ISIN) VALUES ('TR1', '" + OrgId + "', '6000', 'DB-TR1', 0)");
            Serve(Transfer("TR1", "2026-02-01 09:00:00", "BT-TR1"));

            Run(new ICSTransferZKNEW());

            // Eighteen columns are selected, but only the first 17 are compared; ExtensionID is
            // checked on its own below.
            DataTable lines = Rows(Main, "SELECT TransferNO, Sequence, FromWarehouseCode, ToWarehouseCode, InvCode, Quantity, Amount, TransferQuantity, Type, Status, Memo, CreatePerson, CreateDateTime, TransferID, TransferDetailID, MTIME, WorkPoint, ExtensionID FROM ICSTransfer ORDER BY Sequence");
            // Sequence comes from lineno and the warehouses are mapped to their codes.
            // CreatePerson, CreateDateTime and MTIME come from creator, createTime and pubts.
            // Dates are formatted so the text does not depend on culture.
            Assert.Equal(new[]
                {
                    "DB-TR1|10|WHC01|WHC02|M001|5.000000|5.000000|0.000000|1|1|备注一|张三|2026-02-01 09:00:00|TR1|TR1-1|2026-02-05 08:00:00|6000",
                    "DB-TR1|20|WHC01|WHC02|M002|2.500000|2.500000|0.000000|1|1|备注二|张三|2026-02-01 09:00:00|TR1|TR1-2|2026-02-05 08:00:00|6000",
                },
                lines.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Take(17).Select(v => v is DateTime t ? t.ToString("yyyy-MM-dd HH:mm:ss") : v))));
            // The first line's extension row must exist with a Colspan of 13 tildes.
            Assert.Equal(1, Rows(Main, "SELECT * FROM ICSExtension WHERE ID='" + lines.Rows[0]["ExtensionID"] + "' AND Colspan='" + new string('~', 13) + "'").Rows.Count);
            // One set of written lines is enough to mark the transfer done.
            Assert.Equal(1, (int)Rows(Middle, "SELECT ISIN FROM ICSTransferZKList WHERE YSID='TR1'").Rows[0][0]);
        }

        [Fact]
        public void TransferNewGoesOnAfterAFailingTransferAndLeavesATransferWithAFailingLinePending()
        {
            Reset("ICSTransferZKNEW", tables: new[] { "ICSTransfer", Middle + ".DBO.ICSTransferZKList" });
            foreach (string id in new[] { "TR1", "TR2", "TR3" })
                Exec(Middle, "INSERT INTO ICSTransferZKList (YSID, Org, OrgCode, CODE, ISIN) VALUES ('" + id + "', '" + OrgId + "', '6000', 'DB-" + id + "', 0)");
            // TR1: its out-warehouse is unknown; TR2: a memo with braces; TR3: the second line's product code is longer than ICSTransfer.InvCode.
            JObject unknownWarehouse = Transfer("TR1", "2026-02-01 09:00:00", "BT-TR1"), braces = Transfer("TR2", "2026-02-01 09:00:00", "BT-TR1"), longLine = Transfer("TR3", "2026-02-01 09:00:00", "BT-TR1");
            // WH9 is not among the served warehouses.
            unknownWarehouse["outWarehouse"] = "WH9";
            // The braces must reach ICSTransfer verbatim.
            braces["details"][0]["memo"] = "{备注}";
            // Longer than ICSTransfer.InvCode allows.
            longLine["details"][1]["product_cCode"] = new string('M', 101);
            Serve(unknownWarehouse, braces, longLine);

            Run(new ICSTransferZKNEW());

            // Only TR2 is done. TR1 and TR3 stay pending for the next run.
            Assert.Equal(new[] { "TR1|0", "TR2|1", "TR3|0" }, Joined(Middle, "SELECT YSID, ISIN FROM ICSTransferZKList ORDER BY YSID"));
            // TR1 writes no line. TR3's first line is expected to remain even though TR3 stays
            // pending.
            Assert.Equal(new[] { "TR2-1|{备注}", "TR2-2|备注二", "TR3-1|备注一" }, Joined(Main, "SELECT TransferDetailID, Memo FROM ICSTransfer ORDER BY TransferDetailID"));
        }

        [Fact]
        public void TransferNewDeletesATransferThatIsNoLongerThere()
        {
            Reset("ICSTransferZKNEW", tables: new[] { "ICSTransfer", Middle + ".DBO.ICSTransferZKList" });
            Exec(Middle, "INSERT INTO ICSTransferZKList (YSID, Org, OrgCode, CODE, ISIN) VALUES ('TR9', '" + OrgId + "', '6000', 'DB-TR9', 0)");
            // YS returns no transfers at all, so TR9 is missing there.
            Serve();

            Run(new ICSTransferZKNEW());

            // The staged row is removed rather than left pending.
            Assert.Equal(0, Rows(Middle, "SELECT * FROM ICSTransferZKList").Rows.Count);
            // The deleted transfer writes no lines.
            Assert.Equal(0, Rows(Main, "SELECT * FROM ICSTransfer").Rows.Count);
        }
    }
}
