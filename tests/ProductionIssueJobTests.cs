/*
 * Runs the production-issue jobs end to end against seeded databases and checks what they stage
 * and write. ICSMOIssueList should stage only issues created after the seeded sync time whose
 * lines have requirement type 1. It should also leave the sync time untouched when a call or a
 * page write fails. ICSMOIssueNEW reads pending list rows, writes one ICSMOIssue row per issue
 * line, and sets ISIN to 1 on success. A failing issue or line leaves its list row at 0, while
 * later issues still go through. Each test resets its own tables first, so no test relies on
 * another having run.
 */
using System;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static BrilaTro.FromERP.YS.Tests.StandIns;

namespace BrilaTro.FromERP.YS.Tests
{
    // ICSMOIssueList and ICSMOIssueNEW through IJob.Execute, as the scheduler calls them.
    [Collection("stand-ins")]
    public class ProductionIssueJobTests
    {
        /// <summary>
        /// Builds one issue with two lines, 10 and 20, whose ids are the issue id plus -1 and -2.
        /// Both lines share reqType, so passing 2 makes the whole issue one the list job must skip,
        /// as MI3 shows. The line fields upcode, uplineno and firstsourceGrandchildrenId come back
        /// in the expected ICSMOIssue rows as SourceCode, SourceSequence and PickID.
        /// </summary>
        private static JObject Issue(string id, string createTime, int reqType = 1)
        {
            return new JObject
            {
                ["id"] = id, ["code"] = "SCLL-" + id, ["org"] = OrgId, ["status"] = "0", ["warehouse"] = "W1",
                ["creator"] = "张三", ["createTime"] = createTime, ["modifyTime"] = "2026-02-03 10:00:00",
                ["materOuts"] = new JArray(
                    new JObject { ["id"] = id + "-1", ["lineno"] = 10, ["qty"] = 5, ["subQty"] = 5, ["product_cCode"] = "M001", ["materialReqType"] = reqType,
                        ["upcode"] = "MO-1", ["uplineno"] = "1", ["firstsourceGrandchildrenId"] = "PICK-1" },
                    new JObject { ["id"] = id + "-2", ["lineno"] = 20, ["qty"] = 2.5, ["subQty"] = 2.5, ["product_cCode"] = "M002", ["materialReqType"] = reqType,
                        ["upcode"] = "MO-1", ["uplineno"] = "2", ["firstsourceGrandchildrenId"] = "PICK-2" }),
            };
        }

        /// <summary>
        /// Prepares ICSMOIssueNEW with one pending row in the middle list table. The row has ISIN
        /// 0, organisation OrgId and code SCLL- plus the id, the same code Issue gives that id.
        /// </summary>
        private static void Pending(string id)
        {
            Reset("ICSMOIssueNEW", tables: new[] { "ICSMOIssue", Middle + ".DBO.ICSMOIssueList" });
            Exec(Middle, "INSERT INTO ICSMOIssueList (YSID, Org, OrgCode, CODE, ISIN) VALUES ('" + id + "', '" + OrgId + "', '6000', 'SCLL-" + id + "', 0)");
        }

        [Fact]
        public void MoIssueListStagesTheProductionIssuesCreatedSinceTheLastSync()
        {
            Reset("ICSMOIssueList", tables: new[] { Middle + ".DBO.ICSMOIssueList", Middle + ".DBO.ICSMOIssueLists" });
            SeedSyncTime("ICSMOIssueList", "2026-01-10 00:00:00");
            // MI1 was created after the seeded sync time and has type 1. MI2 was created on
            // 2026-01-09, before that time, and MI3 is of type 2. So the one staged row expected
            // is MI1 with ISIN 0.
            Ys(new JObject { ["scm/materialout"] = new JArray(Issue("MI1", "2026-02-01 00:00:00"), Issue("MI2", "2026-01-09 00:00:00"), Issue("MI3", "2026-02-02 00:00:00", 2)) });
            // Taken one second before the run starts and handed to AssertStaged as the earliest
            // time the stored sync time may hold.
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(new ICSMOIssueList());

            AssertStaged("ICSMOIssueList", "YSID, Org, OrgCode, CODE, ISIN", new[] { "MI1|ORG6000|6000|SCLL-MI1|0" }, "ICSMOIssueList", before);
        }

        [Fact]
        public void MoIssueListKeepsTheSyncTimeWhenYsOrTheDatabaseRefusesAPage()
        {
            Reset("ICSMOIssueList", tables: new[] { Middle + ".DBO.ICSMOIssueList", Middle + ".DBO.ICSMOIssueLists" });
            SeedSyncTime("ICSMOIssueList", "2026-01-10 00:00:00");
            Ys(new JObject { ["scm/materialout"] = new JArray(Issue("MI1", "2026-02-01 00:00:00")) });

            // With the wrong secret every call is refused, so nothing is staged and the sync time
            // keeps its seeded value.
            RunWithWrongSecret(new ICSMOIssueList());

            AssertStaged("ICSMOIssueList", "YSID", new string[0]);
            Assert.Equal(new DateTime(2026, 1, 10), SyncTime("ICSMOIssueList"));

            // An id longer than the staging column.
            Ys(new JObject { ["scm/materialout"] = new JArray(Issue(new string('9', 101), "2026-02-01 00:00:00")) });

            // The staging insert fails for that id, and the sync time still stays at 2026-01-10
            // instead of moving past the page that was not stored.
            Run(new ICSMOIssueList());

            Assert.Equal(new DateTime(2026, 1, 10), SyncTime("ICSMOIssueList"));
        }

        [Fact]
        public void MoIssueListSyncsTheNextPlantWhenAPlantHasNoOrganisation()
        {
            Reset("ICSMOIssueList", tables: new[] { Middle + ".DBO.ICSMOIssueList", Middle + ".DBO.ICSMOIssueLists" });
            // Two plants now exist, with 5000 listed first. The served issue belongs to OrgId, and
            // 5000 having no organisation must not stop MI1 from being staged under 6000.
            Exec(Main, "DELETE Sys_WorkPoint INSERT INTO Sys_WorkPoint (WorkPointCode) VALUES ('5000') INSERT INTO Sys_WorkPoint (WorkPointCode) VALUES ('" + WorkPoint + "')");
            SeedSyncTime("ICSMOIssueList", "2026-01-10 00:00:00");
            Ys(new JObject { ["scm/materialout"] = new JArray(Issue("MI1", "2026-02-01 00:00:00")) });
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(new ICSMOIssueList());

            AssertStaged("ICSMOIssueList", "YSID, OrgCode", new[] { "MI1|6000" }, "ICSMOIssueList", before);
        }

        [Fact]
        public void MoIssueNewWritesOneRowPerLineWithTheWarehouseCodeAndMarksTheIssueDone()
        {
            Pending("MI1");
            // The served warehouse list maps the issue's W1 to code WH01, which the expected rows
            // carry as WHCode.
            Ys(new JObject { ["scm/materialout"] = new JArray(Issue("MI1", "2026-02-01 09:00:00")), ["digitalModel/warehouse"] = JArray.Parse(@"[{ ""id"": ""W1"", ""code"": ""WH01"" }]") });

            Run(new ICSMOIssueNEW());

            DataTable lines = Rows(Main, @"SELECT IssueCode, Sequence, SourceCode, SourceSequence, InvCode, Quantity, Amount, WHCode, Type, Status, CreatePerson,
                CreateDateTime, IssueID, IssueDetailID, PickID, IssueQuantity, MTIME, WorkPoint, ExtensionID FROM ICSMOIssue ORDER BY Sequence");
            Assert.Equal(new[]
            {
                "SCLL-MI1|10|MO-1|1|M001|5.000000|5.000000|WH01|1|1|张三|2026-02-01 09:00:00|MI1|MI1-1|PICK-1|0.000000|2026-02-03 10:00:00|6000",
                "SCLL-MI1|20|MO-1|2|M002|2.500000|2.500000|WH01|1|1|张三|2026-02-01 09:00:00|MI1|MI1-2|PICK-2|0.000000|2026-02-03 10:00:00|6000",
            }, lines.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Take(18).Select(v => v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss") : v))));
            // The first line's ExtensionID must match exactly one ICSExtension row of work point
            // 6000.
            Assert.Equal(1, Rows(Main, "SELECT * FROM ICSExtension WHERE ID='" + lines.Rows[0]["ExtensionID"] + "' AND WorkPoint='6000'").Rows.Count);
            Assert.Equal(1, (int)Rows(Middle, "SELECT ISIN FROM ICSMOIssueList WHERE YSID='MI1'").Rows[0][0]);
        }

        [Fact]
        public void MoIssueNewGoesOnAfterAFailingIssueAndLeavesAnIssueWithAFailingLinePending()
        {
            // Three pending issues are served in one run, so the outcome of each can be checked on
            // its own.
            Reset("ICSMOIssueNEW", tables: new[] { "ICSMOIssue", Middle + ".DBO.ICSMOIssueList" });
            foreach (string id in new[] { "MI1", "MI2", "MI3" })
                Exec(Middle, "INSERT INTO ICSMOIssueList (YSID, Org, OrgCode, CODE, ISIN) VALUES ('" + id + "', '" + OrgId + "', '6000', 'SCLL-" + id + "', 0)");
            JObject unknownWarehouse = Issue("MI1", "2026-02-01 09:00:00");
            unknownWarehouse["warehouse"] = "W9";
            JObject braces = Issue("MI2", "2026-02-01 09:00:00");
            braces["creator"] = "张{三}";
            JObject badLine = Issue("MI3", "2026-02-01 09:00:00");
            // Only MI3's second line gets a non-numeric qty, so one bad line is shown to hold back
            // the whole issue.
            badLine["materOuts"][1]["qty"] = "x";
            Ys(new JObject { ["scm/materialout"] = new JArray(unknownWarehouse, braces, badLine), ["digitalModel/warehouse"] = JArray.Parse(@"[{ ""id"": ""W1"", ""code"": ""WH01"" }]") });

            Run(new ICSMOIssueNEW());

            // MI1's warehouse is unknown, MI3's second line has no number as quantity.
            Assert.Equal(new[] { "MI1|0", "MI2|1", "MI3|0" }, Joined(Middle, "SELECT YSID, ISIN FROM ICSMOIssueList ORDER BY YSID"));
            // Only MI2 reaches ICSMOIssue, and its creator containing braces is stored exactly as
            // served.
            Assert.Equal(new[] { "MI2-1|张{三}", "MI2-2|张{三}" }, Joined(Main, "SELECT IssueDetailID, CreatePerson FROM ICSMOIssue WHERE IssueID='MI2' ORDER BY IssueDetailID"));
        }

        [Fact]
        public void MoIssueNewMarksTheIssueDoneWithTheMessageWhenTheDetailIsRefused()
        {
            Pending("MI9");
            Ys(new JObject { ["scm/materialout"] = new JArray(Issue("MI9", "2026-02-01 09:00:00")) });
            // Unlike the list job, the detail job still sets ISIN to 1 and stores the returned
            // message in MSG when every call is refused, and it writes no ICSMOIssue row.
            RunWithWrongSecret(new ICSMOIssueNEW());

            DataRow row = Rows(Middle, "SELECT ISIN, MSG FROM ICSMOIssueList WHERE YSID='MI9'").Rows[0];
            Assert.Equal(1, (int)row["ISIN"]);
            Assert.Equal("access_token is missing, unknown or expired", row["MSG"]);
            Assert.Equal(0, Rows(Main, "SELECT * FROM ICSMOIssue").Rows.Count);
        }
    }
}
