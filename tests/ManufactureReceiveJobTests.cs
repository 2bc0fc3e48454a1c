/*
 * Runs ICSManufactureReceiveList and ICSManufactureReceiveNEW through IJob. The List job stages
 * finished reports from mfg/finishedreport into the middle list table, and the NEW job turns each
 * pending staged report into ICSManufactureReceive rows in the main database, then marks it done.
 * The tests cover the sync-time window and type filter, re-staging a report already done, keeping
 * the sync time when a run fails, moving past a plant with no organisation, and keeping one
 * report's failure from affecting the others.
 */
using System;
using System.Data;
using Newtonsoft.Json.Linq;
using Xunit;
using static BrilaTro.FromERP.YS.Tests.StandIns;

namespace BrilaTro.FromERP.YS.Tests
{
    // ICSManufactureReceiveList and ICSManufactureReceiveNEW through IJob.Execute, as the scheduler calls them.
    [Collection("stand-ins")]
    public class ManufactureReceiveJobTests
    {
        private static JObject Report(string id, string pubts, string transTypeId)
        {
            return new JObject
            {
                ["id"] = id, ["code"] = "WG-" + id, ["orgId"] = OrgId, ["status"] = "1", ["transTypeId"] = transTypeId,
                ["pubts"] = pubts, ["creator"] = "张三", ["createTime"] = "2026-02-01 09:00:00",
                ["finishedReportDetail"] = new JArray(
                    new JObject { ["id"] = id + "-1", ["lineNo"] = 10, ["materialCode"] = "P001", ["quantity"] = 8, ["auxiliaryQuantity"] = 8, ["upsourcecode"] = "MO-1", ["upsourceautocode"] = "1" },
                    new JObject { ["id"] = id + "-2", ["lineNo"] = 20, ["materialCode"] = "P002", ["quantity"] = -2, ["auxiliaryQuantity"] = -2, ["upsourcecode"] = "MO-1", ["upsourceautocode"] = "2" }),
            };
        }

        /// <summary>
        /// One completion-report type sits in the tree, with BT-MR1 and BT-MR2 under it; only
        /// reports whose transTypeId maps to the configured name are staged.
        /// </summary>
        private static void Serve(params JObject[] reports)
        {
            Ys(new JObject
            {
                ["digitalModel/transtype/tree"] = TransTypeTree("T0", "生产制造", "T01", "生产", "TT-MR", "完工报告"),
                ["digitalModel/transtype"] = new JArray(TransType("BT-MR1", "TT-MR", "普通完工"), TransType("BT-MR2", "TT-MR", "返工完工")),
                ["mfg/finishedreport"] = new JArray(reports),
            });
        }

        [Fact]
        public void ManufactureReceiveListStagesTheReportsChangedSinceTheLastSync()
        {
            Reset("ICSManufactureReceiveList", "完工报告", "普通完工", Middle + ".DBO.ICSManufactureReceiveList", Middle + ".DBO.ICSManufactureReceiveLists");
            SeedSyncTime("ICSManufactureReceiveList", "2026-01-10 00:00:00");
            // MR2 is already staged and done with ISIN 1; since YS republished it after the sync
            // time, the expected result has it once with ISIN 0 again.
            Exec(Middle, "INSERT INTO ICSManufactureReceiveList (YSID, Org, OrgCode, CODE, ISIN) VALUES ('MR2', '" + OrgId + "', '6000', 'WG-MR2', 1)");
            // MR3 predates the sync time and MR4 has the other type, so both are left out.
            Serve(Report("MR1", "2026-02-01 00:00:00", "BT-MR1"), Report("MR2", "2026-02-02 00:00:00", "BT-MR1"),
                Report("MR3", "2026-01-09 00:00:00", "BT-MR1"), Report("MR4", "2026-02-03 00:00:00", "BT-MR2"));
            // One second early so that a sync time stamped in the same second still counts as
            // later.
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(new ICSManufactureReceiveList());

            AssertStaged("ICSManufactureReceiveList", "YSID, Org, OrgCode, CODE, ISIN", new[] { "MR1|ORG6000|6000|WG-MR1|0", "MR2|ORG6000|6000|WG-MR2|0" },
                "ICSManufactureReceiveList", before);
        }

        [Fact]
        public void ManufactureReceiveListKeepsTheSyncTimeWhenYsRefusesATypeNameMatchesNoTypeOrTheDatabaseRefusesAPage()
        {
            Reset("ICSManufactureReceiveList", "完工报告", "普通完工", Middle + ".DBO.ICSManufactureReceiveList", Middle + ".DBO.ICSManufactureReceiveLists");
            SeedSyncTime("ICSManufactureReceiveList", "2026-01-10 00:00:00");
            Serve(Report("MR1", "2026-02-01 00:00:00", "BT-MR1"));

            // YS refuses a wrong secret, so nothing is staged and the seeded time must stay.
            RunWithWrongSecret(new ICSManufactureReceiveList());

            AssertStaged("ICSManufactureReceiveList", "YSID", new string[0]);
            Assert.Equal(new DateTime(2026, 1, 10), SyncTime("ICSManufactureReceiveList"));

            // The first type is staged, the second matches no enabled type.
            Exec(Main, "UPDATE Sys_SRM_ItemsDetail SET F_Define3=N'无此类型'");

            // Reset already set the ordinary type, so only the unmatched third name is added
            // before this run.
            Run(new ICSManufactureReceiveList());

            Assert.Equal(new DateTime(2026, 1, 10), SyncTime("ICSManufactureReceiveList"));

            // An id longer than the staging column.
            Reset("ICSManufactureReceiveList", "完工报告", "普通完工", Middle + ".DBO.ICSManufactureReceiveList", Middle + ".DBO.ICSManufactureReceiveLists");
            SeedSyncTime("ICSManufactureReceiveList", "2026-01-10 00:00:00");
            // A 101-character id makes the page insert fail, which must again leave the sync time
            // unchanged.
            Serve(Report(new string('9', 101), "2026-02-01 00:00:00", "BT-MR1"));

            Run(new ICSManufactureReceiveList());

            Assert.Equal(new DateTime(2026, 1, 10), SyncTime("ICSManufactureReceiveList"));
        }

        [Fact]
        public void ManufactureReceiveListSyncsTheNextPlantWhenAPlantHasNoOrganisation()
        {
            Reset("ICSManufactureReceiveList", "完工报告", "普通完工", Middle + ".DBO.ICSManufactureReceiveList", Middle + ".DBO.ICSManufactureReceiveLists");
            // Plant 5000 comes first and has no organisation; the job must go on to WorkPoint.
            Exec(Main, "DELETE Sys_WorkPoint INSERT INTO Sys_WorkPoint (WorkPointCode) VALUES ('5000') INSERT INTO Sys_WorkPoint (WorkPointCode) VALUES ('" + WorkPoint + "')");
            SeedSyncTime("ICSManufactureReceiveList", "2026-01-10 00:00:00");
            Serve(Report("MR1", "2026-02-01 00:00:00", "BT-MR1"));
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(new ICSManufactureReceiveList());

            AssertStaged("ICSManufactureReceiveList", "YSID, OrgCode", new[] { "MR1|6000" }, "ICSManufactureReceiveList", before);
        }

        [Fact]
        public void ManufactureReceiveNewWritesOneRowPerLineAndMarksTheReportDone()
        {
            Reset("ICSManufactureReceiveNEW", tables: new[] { "ICSManufactureReceive", Middle + ".DBO.ICSManufactureReceiveList" });
            Exec(Middle, "INSERT INTO ICSManufactureReceiveList (YSID, Org, OrgCode, CODE, ISIN) VALUES ('MR1', '" + OrgId + "', '6000', 'WG-MR1', 0)");
            // The second line is already in WMS with 3 received: the job updates it and keeps that quantity.
            Exec(Main, "INSERT INTO ICSManufactureReceive (ID, RCVID, RCVDetailID, RCVQuantity, WorkPoint) VALUES ('old-line', 'MR1', 'MR1-2', 3, '6000')");
            // The served report is the one already staged as pending.
            Serve(Report("MR1", "2026-02-01 10:00:00", "BT-MR1"));

            Run(new ICSManufactureReceiveNEW());

            DataTable lines = Rows(Main, "SELECT RCVCode, Sequence, SourceCode, SourceSequence, InvCode, Quantity, Amount, Type, Status, CreatePerson, RCVID, RCVDetailID, WorkPoint, RCVQuantity, ExtensionID FROM ICSManufactureReceive ORDER BY Sequence");
            Assert.Equal(new[] { "WG-MR1|10|MO-1|1|P001|8.000000|8.000000|1|1|张三|MR1|MR1-1|6000|0.000000", "WG-MR1|20|MO-1|2|P002|2.000000|-2.000000|2|1|张三|MR1|MR1-2|6000|3.000000" },
                Joined(lines, 14));
            // The new line's ExtensionID must point at an ICSExtension row whose Colspan is 13
            // tildes.
            Assert.Equal(1, Rows(Main, "SELECT * FROM ICSExtension WHERE ID='" + lines.Rows[0]["ExtensionID"] + "' AND Colspan='" + new string('~', 13) + "'").Rows.Count);
            Assert.Equal(1, (int)Rows(Middle, "SELECT ISIN FROM ICSManufactureReceiveList WHERE YSID='MR1'").Rows[0][0]);
        }

        [Fact]
        public void ManufactureReceiveNewGoesOnAfterAFailingReportAndLeavesAReportWithAFailingLinePending()
        {
            Reset("ICSManufactureReceiveNEW", tables: new[] { "ICSManufactureReceive", Middle + ".DBO.ICSManufactureReceiveList" });
            // MR9 is staged but never served.
            foreach (string id in new[] { "MR1", "MR9", "MR2" })
                Exec(Middle, "INSERT INTO ICSManufactureReceiveList (YSID, Org, OrgCode, CODE, ISIN) VALUES ('" + id + "', '" + OrgId + "', '6000', 'WG-" + id + "', 0)");
            JObject badLine = Report("MR1", "2026-02-01 10:00:00", "BT-MR1");
            // Only MR1's second line is bad; its first line is valid, yet MR1 must still end at
            // ISIN 0.
            badLine["finishedReportDetail"][1]["lineNo"] = new string('9', 51);
            JObject braces = Report("MR2", "2026-02-01 10:00:00", "BT-MR1");
            // Braces in the creator must reach CreatePerson unchanged.
            braces["creator"] = "张{三}";
            Serve(badLine, braces);

            Run(new ICSManufactureReceiveNEW());

            // MR1's second line has a sequence longer than its column, MR9 is gone.
            Assert.Equal(new[] { "MR1|0", "MR2|1" }, Joined(Middle, "SELECT YSID, ISIN FROM ICSManufactureReceiveList ORDER BY YSID"));
            // Both of MR2's lines carry the braced creator exactly as served.
            Assert.Equal(new[] { "MR2-1|张{三}", "MR2-2|张{三}" }, Joined(Main, "SELECT RCVDetailID, CreatePerson FROM ICSManufactureReceive WHERE RCVID='MR2' ORDER BY RCVDetailID"));
        }

        [Fact]
        public void ManufactureReceiveNewDeletesAReportThatIsNoLongerThere()
        {
            Reset("ICSManufactureReceiveNEW", tables: new[] { "ICSManufactureReceive", Middle + ".DBO.ICSManufactureReceiveList" });
            Exec(Middle, "INSERT INTO ICSManufactureReceiveList (YSID, Org, OrgCode, CODE, ISIN) VALUES ('MR9', '" + OrgId + "', '6000', 'WG-MR9', 0)");
            // Nothing is served, so the pending MR9 has no document in YS.
            Serve();

            Run(new ICSManufactureReceiveNEW());

            // Its list row is removed and no receive line is written.
            Assert.Equal(0, Rows(Middle, "SELECT * FROM ICSManufactureReceiveList").Rows.Count);
            Assert.Equal(0, Rows(Main, "SELECT * FROM ICSManufactureReceive").Rows.Count);
        }
    }
}
