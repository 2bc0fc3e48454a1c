using System;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using Quartz;
using Xunit;
using static BrilaTro.FromERP.YS.Tests.StandIns;

namespace BrilaTro.FromERP.YS.Tests
{
    // ICSMaterialPICKList, ICSMaterialPICKTList, ICSMaterialPICKNEW, ICSMaterialPICKTNEW and
    // ICSMOReplenishmentNEW through IJob.Execute, as the scheduler calls them.
    [Collection("stand-ins")]
    public class MaterialRequisitionJobTests
    {
        /// <summary>
        /// auditTime and pubts share one value, so these tests cannot tell which one the List jobs
        /// compare with the sync time; creator and modifier differ, and the expected ICSMOApply and
        /// ICSMOReplenishment rows show CreatePerson and MUSER both taken from creator.
        /// </summary>
        private static JObject Requisition(string id, string type, string time, params JObject[] lines)
        {
            return new JObject
            {
                ["id"] = id, ["code"] = "LL-" + id, ["orgId"] = OrgId, ["status"] = "1", ["transTypeId"] = type,
                ["auditTime"] = time, ["pubts"] = time, ["creator"] = "张三", ["modifier"] = "李四", ["createTime"] = "2026-01-05 09:00:00",
                ["requisitionDetail"] = new JArray(lines),
            };
        }

        /// <summary>
        /// The derived fields make the mapping visible in the expected rows: quantity 5 gives
        /// auxiliaryQuantity 10, which lands in Amount; lineno 20 gives uplineno 2; lineno 10 gives
        /// sourceOrderProductRowno R10; and SG- plus the line id turns up as SourceDetailID of
        /// return lines.
        /// </summary>
        private static JObject Line(string id, int lineno, bool isExcess, decimal quantity, string material)
        {
            return new JObject
            {
                ["id"] = id, ["lineno"] = lineno, ["isExcess"] = isExcess, ["warehouseId"] = "WH1", ["quantity"] = quantity,
                ["auxiliaryQuantity"] = quantity * 2, ["stockQuantity"] = quantity, ["materialCode"] = material, ["upcode"] = "MO-1",
                ["uplineno"] = lineno / 10, ["sourceOrderProductRowno"] = "R" + lineno, ["sourceGrandchildrenId"] = "SG-" + id, ["batchno"] = "B1",
            };
        }

        private static void Serve(params JObject[] requisitions)
        {
            // The type tree puts the 领料申请 branch under TT-PK, with BT-PK named 生产领料 and BT-PKT
            // named 生产退料, and these are the names passed to Reset; warehouse WH1 resolves to the
            // code WH01 written into WHCode.
            Ys(new JObject
            {
                ["digitalModel/transtype/tree"] = TransTypeTree("T0", "采购供应", "T00", "库存", "TT-PK", "领料申请"),
                ["digitalModel/transtype"] = new JArray(TransType("BT-PK", "TT-PK", "生产领料"), TransType("BT-PKT", "TT-PK", "生产退料")),
                ["scm/pickingrequisition"] = new JArray(requisitions),
                ["digitalModel/warehouse"] = JArray.Parse(@"[{ ""id"": ""WH1"", ""code"": ""WH01"" }]"),
            });
        }

        private static void Queue(string table, params string[] ids)
        {
            // Empties both queues whatever table is named, then inserts each id with code LL- plus
            // the id and ISIN 0, the pending state the NEW jobs pick up.
            string sql = "DELETE ICSMaterialPICKList DELETE ICSMaterialPICKTList";
            foreach (string id in ids)
                sql += " INSERT INTO " + table + " (YSID, Org, OrgCode, CODE, ISIN) VALUES ('" + id + "', '" + OrgId + "', '6000', 'LL-" + id + "', 0)";
            Exec(Middle, sql);
        }

        // The two List jobs, each with its type name and the requisition of that type; each fills the list named as the job.
        private static readonly (IJob Job, string Type, string Id)[] ListJobs = { (new ICSMaterialPICKList(), "生产领料", "PK1"), (new ICSMaterialPICKTList(), "生产退料", "PKT1") };

        private static void ResetList(IJob job, string type)
        {
            // Both queues and their "s" tables are cleared because ICSMaterialPICKTList stages
            // into ICSMaterialPICKList as well as into its own queue.
            Reset(job.GetType().Name, "领料申请", type, Middle + ".DBO.ICSMaterialPICKList", Middle + ".DBO.ICSMaterialPICKLists", Middle + ".DBO.ICSMaterialPICKTList", Middle + ".DBO.ICSMaterialPICKTLists");
            SeedSyncTime(job.GetType().Name, "2026-01-10 00:00:00");
        }

        /// <summary>
        /// 2026-01-10 is the time ResetList seeds, so an equal value means the run did not move it.
        /// </summary>
        private static void AssertSyncTimeKept(IJob job)
        {
            Assert.Equal(new DateTime(2026, 1, 10), SyncTime(job.GetType().Name));
        }

        [Fact]
        public void PickListStagesTheRequisitionsOfItsTypeAuditedSinceTheLastSync()
        {
            Reset("ICSMaterialPICKList", "领料申请", "生产领料", Middle + ".DBO.ICSMaterialPICKList", Middle + ".DBO.ICSMaterialPICKLists");
            SeedSyncTime("ICSMaterialPICKList", "2026-01-10 00:00:00");
            // PK2 was audited on 2026-01-09, before the sync time, and PK3 has the return type
            // BT-PKT, so only PK1 should be staged.
            Serve(Requisition("PK1", "BT-PK", "2026-02-01 00:00:00"), Requisition("PK2", "BT-PK", "2026-01-09 00:00:00"),
                Requisition("PK3", "BT-PKT", "2026-02-01 00:00:00"));
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(new ICSMaterialPICKList());

            AssertStaged("ICSMaterialPICKList", "YSID, Org, OrgCode, CODE, ISIN", new[] { "PK1|ORG6000|6000|LL-PK1|0" }, "ICSMaterialPICKList", before);
        }

        [Fact]
        public void PickTListStagesTheReturnRequisitionsIntoBothQueues()
        {
            Reset("ICSMaterialPICKTList", "领料申请", "生产退料", Middle + ".DBO.ICSMaterialPICKList", Middle + ".DBO.ICSMaterialPICKTList");
            SeedSyncTime("ICSMaterialPICKTList", "2026-01-10 00:00:00");
            // PKT2 is older than the sync time and PK1 is of the pick type, so only PKT1 is
            // expected, with the same values in both queues.
            Serve(Requisition("PKT1", "BT-PKT", "2026-02-01 00:00:00"), Requisition("PKT2", "BT-PKT", "2026-01-09 00:00:00"),
                Requisition("PK1", "BT-PK", "2026-02-01 00:00:00"));

            Run(new ICSMaterialPICKTList());

            AssertStaged("ICSMaterialPICKTList", "YSID, Org, OrgCode, CODE, ISIN", new[] { "PKT1|ORG6000|6000|LL-PKT1|0" });
            AssertStaged("ICSMaterialPICKList", "YSID, Org, OrgCode, CODE, ISIN", new[] { "PKT1|ORG6000|6000|LL-PKT1|0" });
        }

        [Fact]
        public void PickNewWritesTheLinesThatAreNotExcessIntoMoApply()
        {
            Reset("ICSMaterialPICKNEW", tables: new[] { "ICSMOApply" });
            Queue("ICSMaterialPICKList", "PK1");
            // PK1-1 is a normal line and PK1-2 an excess one; this job writes only PK1-1, and
            // ICSMOReplenishmentNEW takes PK1-2 from the same served requisition.
            Serve(Requisition("PK1", "BT-PK", "2026-02-01 00:00:00", Line("PK1-1", 10, false, 5, "M001"), Line("PK1-2", 20, true, 2.5m, "M002")));

            Run(new ICSMaterialPICKNEW());

            DataTable apply = Rows(Main, "SELECT ApplyID, ApplyCode, ApplyDetailID, Sequence, SourceCode, SourceSequence, InvCode, Quantity, Amount, IssueQuantity, WHCode, Type, Status, CreatePerson, MUSER, WorkPoint, ExtensionID FROM ICSMOApply");
            // Joined(apply, 16) compares the first 16 columns and leaves out the generated
            // ExtensionID; quantity 5 gives Quantity 5 and Amount 10, SourceSequence is R10 from
            // sourceOrderProductRowno, and WHCode is WH01 from the warehouse lookup.
            Assert.Equal(new[] { "PK1|LL-PK1|PK1-1|10|MO-1|R10|M001|5.000000|10.000000|5.000000|WH01|1|2|张三|张三|6000" },
                Joined(apply, 16));
            // The generated ExtensionID must point at exactly one ICSExtension row.
            Assert.Single(Joined(Main, "SELECT * FROM ICSExtension WHERE ID='" + apply.Rows[0]["ExtensionID"] + "'"));
            // The queue row flips to ISIN 1 once the requisition's lines are written.
            Assert.Equal(new[] { "1" }, Joined(Middle, "SELECT ISIN FROM ICSMaterialPICKList WHERE YSID='PK1'"));
        }

        [Fact]
        public void PickNewDeletesARequisitionThatIsNoLongerThere()
        {
            Reset("ICSMaterialPICKNEW", tables: new[] { "ICSMOApply" });
            Queue("ICSMaterialPICKList", "PK9");
            // No requisition is served, so PK9 cannot be found: its queue row is deleted and
            // nothing is written.
            Serve();

            Run(new ICSMaterialPICKNEW());

            Assert.Empty(Joined(Middle, "SELECT * FROM ICSMaterialPICKList"));
            Assert.Empty(Joined(Main, "SELECT * FROM ICSMOApply"));
        }

        [Fact]
        public void ReplenishmentNewWritesTheExcessLinesIntoMoReplenishment()
        {
            Reset("ICSMOReplenishmentNEW", tables: new[] { "ICSMOReplenishment" });
            Queue("ICSMaterialPICKList", "PK1");
            Serve(Requisition("PK1", "BT-PK", "2026-02-01 00:00:00", Line("PK1-1", 10, false, 5, "M001"), Line("PK1-2", 20, true, 2.5m, "M002")));

            Run(new ICSMOReplenishmentNEW());

            DataTable lines = Rows(Main, "SELECT ReplenishmentID, ReplenishmentCode, ReplenishmentDetailID, Sequence, SourceCode, SourceSequence, InvCode, Quantity, Amount, IssueQuantity, WHCode, Type, Status, CreatePerson, MUSER, WorkPoint, ExtensionID FROM ICSMOReplenishment");
            // Only the excess line PK1-2 is written; its SourceSequence is 2, from uplineno 20/10,
            // where ICSMOApply shows sourceOrderProductRowno, and quantity 2.5 gives Amount 5.
            Assert.Equal(new[] { "PK1|LL-PK1|PK1-2|20|MO-1|2|M002|2.500000|5.000000|2.500000|WH01|1|2|张三|张三|6000" },
                Joined(lines, 16));
            Assert.Single(Joined(Main, "SELECT * FROM ICSExtension WHERE ID='" + lines.Rows[0]["ExtensionID"] + "'"));
            // The replenishment job marks the shared queue row as well.
            Assert.Equal(new[] { "1" }, Joined(Middle, "SELECT ISIN FROM ICSMaterialPICKList WHERE YSID='PK1'"));
        }

        [Fact]
        public void PickTNewWritesTheReturnHeaderAndItsLines()
        {
            Reset("ICSMaterialPICKTNEW", tables: new[] { "ICSMOApplyNeg", "ICSMOApplyNegDetail" });
            Queue("ICSMaterialPICKTList", "PKT1");
            // Return lines carry negative quantities, -5 and -2.5.
            Serve(Requisition("PKT1", "BT-PKT", "2026-02-01 00:00:00", Line("PKT1-1", 10, false, -5, "M001"), Line("PKT1-2", 20, false, -2.5m, "M002")));

            Run(new ICSMaterialPICKTNEW());

            // The header takes the requisition's id, code and creator and WHCode WH01, while MUSER
            // is written as job rather than taken from the requisition.
            Assert.Equal(new[] { "PKT1|LL-PKT1|WH01|2|2|张三|job|6000" },
                Joined(Main, "SELECT ID, ApplyNegCode, WHCode, Type, Status, CreatePerson, MUSER, WorkPoint FROM ICSMOApplyNeg"));
            // Quantity and Amount are stored as magnitudes (-5 as 5, auxiliary -10 as 10),
            // IssueNegQuantity keeps -5, SourceDetailID comes from sourceGrandchildrenId, and the
            // last column counts one ICSExtension row with BatchCode B1 per line.
            Assert.Equal(new[] { "PKT1-1|LL-PKT1|10|SG-PKT1-1|M001|5.000000|10.000000|-5.000000|6000|1", "PKT1-2|LL-PKT1|20|SG-PKT1-2|M002|2.500000|5.000000|-2.500000|6000|1" },
                Joined(Main, "SELECT d.ID, d.ApplyNegCode, d.Sequence, d.SourceDetailID, d.InvCode, d.Quantity, d.Amount, d.IssueNegQuantity, d.WorkPoint, COUNT(e.ID) FROM ICSMOApplyNegDetail d "
                    + "LEFT JOIN ICSExtension e ON e.ID=d.ExtensionID AND e.BatchCode='B1' GROUP BY d.ID, d.ApplyNegCode, d.Sequence, d.SourceDetailID, d.InvCode, d.Quantity, d.Amount, d.IssueNegQuantity, d.WorkPoint ORDER BY d.ID"));
            Assert.Equal(new[] { "1" }, Joined(Middle, "SELECT ISIN FROM ICSMaterialPICKTList WHERE YSID='PKT1'"));
        }

        [Fact]
        public void ListJobsKeepTheSyncTimeWhenYsRefusesTheOrgLookup()
        {
            foreach (var (job, _, _) in ListJobs)
            {
                ResetList(job, ""); // no type: one unfiltered query
                Serve(Requisition("PK1", "BT-PK", "2026-02-01 00:00:00"), Requisition("PKT1", "BT-PKT", "2026-02-01 00:00:00"));

                // For both List jobs a refused org lookup must leave nothing staged and the sync
                // time unchanged.
                RunWithWrongSecret(job);

                AssertStaged(job.GetType().Name, "YSID", new string[0]);
                AssertSyncTimeKept(job);
            }
        }

        [Fact]
        public void ListJobsKeepTheSyncTimeWhenASecondTypeIsNotFound()
        {
            foreach (var (job, type, _) in ListJobs)
            {
                ResetList(job, type);
                // Sets F_Define3 in the job's settings row to a type name that none of the served
                // types has, so resolving that second type fails and the run must leave the sync
                // time at 2026-01-10.
                Exec(Main, "UPDATE Sys_SRM_ItemsDetail SET F_Define3=N'不存在' WHERE F_Id='" + job.GetType().Name + "'");
                Serve(Requisition("PK1", "BT-PK", "2026-02-01 00:00:00"), Requisition("PKT1", "BT-PKT", "2026-02-01 00:00:00"));

                Run(job);

                AssertSyncTimeKept(job);
            }
        }

        [Fact]
        public void ListJobsKeepTheSyncTimeWhenTheDatabaseRefusesAPage()
        {
            foreach (var (job, type, _) in ListJobs)
            {
                ResetList(job, type);
                JObject pick = Requisition("PK1", "BT-PK", "2026-02-01 00:00:00"), pickT = Requisition("PKT1", "BT-PKT", "2026-02-01 00:00:00");
                pick["code"] = pickT["code"] = new string('L', 101); // longer than the staging column
                Serve(pick, pickT);

                Run(job);

                // The refused insert leaves the staging table empty, not partly filled.
                Assert.Empty(Joined(Middle, "SELECT * FROM " + job.GetType().Name));
                AssertSyncTimeKept(job);
            }
        }

        [Fact]
        public void ListJobsGoOnWithTheNextPlantWhenOneFails()
        {
            foreach (var (job, type, id) in ListJobs)
            {
                ResetList(job, type);
                // 5000 comes first and has no organisation in YS.
                Exec(Main, "DELETE Sys_WorkPoint INSERT INTO Sys_WorkPoint (WorkPointCode, WorkPointName) VALUES ('5000', N'无组织') "
                    + "INSERT INTO Sys_WorkPoint (WorkPointCode, WorkPointName) VALUES ('" + WorkPoint + "', N'测试工厂')");
                // With plant 5000 passed over, each job stages only the requisition of its own
                // type, under OrgCode 6000.
                Serve(Requisition("PK1", "BT-PK", "2026-02-01 00:00:00"), Requisition("PKT1", "BT-PKT", "2026-02-01 00:00:00"));

                Run(job);

                Assert.Equal(new[] { id + "|6000" }, Joined(Middle, "SELECT YSID, OrgCode FROM " + job.GetType().Name));
            }
        }

        [Fact]
        public void PickNewGoesOnAfterAFailingRequisitionAndLeavesItPending()
        {
            Reset("ICSMaterialPICKNEW", tables: new[] { "ICSMOApply" });
            Queue("ICSMaterialPICKList", "PKA", "PKB", "PKC");
            // PKC's only line has material M{1} and no quantity; the expected row shows the braces
            // kept as served and Quantity 0.
            JObject brace = Line("PKC-1", 10, false, 5, "M{1}");
            brace.Remove("quantity");
            // PKA's line is longer than InvCode, PKB is no longer in YS.
            Serve(Requisition("PKA", "BT-PK", "2026-02-01 00:00:00", Line("PKA-1", 10, false, 5, new string('M', 101))),
                Requisition("PKC", "BT-PK", "2026-02-01 00:00:00", brace));

            Run(new ICSMaterialPICKNEW());

            // Only PKC is written.
            Assert.Equal(new[] { "PKC-1|M{1}|0.000000" }, Joined(Main, "SELECT ApplyDetailID, InvCode, Quantity FROM ICSMOApply ORDER BY ApplyDetailID"));
            // PKA keeps ISIN 0 after its failed write, PKB's row is gone because YS no longer
            // returns it, and PKC is done; one failing requisition stops neither the others nor
            // the run.
            Assert.Equal(new[] { "PKA|0", "PKC|1" }, Joined(Middle, "SELECT YSID, ISIN FROM ICSMaterialPICKList ORDER BY YSID"));
        }

        [Fact]
        public void ReplenishmentNewGoesOnAfterAFailingRequisitionAndLeavesOneWithoutExcessLinesToPickNew()
        {
            Reset("ICSMOReplenishmentNEW", tables: new[] { "ICSMOReplenishment" });
            Queue("ICSMaterialPICKList", "PKA", "PKB", "PKC");
            // An excess line this time, so the replenishment job is the one to write it.
            JObject brace = Line("PKC-1", 10, true, 5, "M{1}");
            brace.Remove("quantity");
            // PKA's line is longer than InvCode, PKB has no excess line: ICSMaterialPICKNEW marks it, as they share the queue.
            Serve(Requisition("PKA", "BT-PK", "2026-02-01 00:00:00", Line("PKA-1", 10, true, 5, new string('M', 101))),
                Requisition("PKB", "BT-PK", "2026-02-01 00:00:00", Line("PKB-1", 10, false, 5, "M001")),
                Requisition("PKC", "BT-PK", "2026-02-01 00:00:00", brace));

            Run(new ICSMOReplenishmentNEW());

            Assert.Equal(new[] { "PKC-1|M{1}|0.000000" }, Joined(Main, "SELECT ReplenishmentDetailID, InvCode, Quantity FROM ICSMOReplenishment ORDER BY ReplenishmentDetailID"));
            // PKB is found in YS but has no excess line, so this job writes nothing for it and
            // leaves it at 0, neither deleted nor marked; PKA stays pending after its failure and
            // only PKC is written and marked.
            Assert.Equal(new[] { "PKA|0", "PKB|0", "PKC|1" }, Joined(Middle, "SELECT YSID, ISIN FROM ICSMaterialPICKList ORDER BY YSID"));
        }

        [Fact]
        public void PickTNewGoesOnAfterAFailingRequisitionAndKeepsBraces()
        {
            Reset("ICSMaterialPICKTNEW", tables: new[] { "ICSMOApplyNeg", "ICSMOApplyNegDetail" });
            Queue("ICSMaterialPICKTList", "PKTA", "PKTB", "PKTC");
            // Braces in material codes, and below in creator, must reach the database unchanged.
            JObject braces = Requisition("PKTC", "BT-PKT", "2026-02-01 00:00:00", Line("PKTC-1", 10, false, -5, "M{1}"), Line("PKTC-2", 20, false, -2.5m, "M}2"));
            braces["creator"] = "张}三";
            // PKTA's line is longer than InvCode, PKTB is no longer in YS.
            Serve(Requisition("PKTA", "BT-PKT", "2026-02-01 00:00:00", Line("PKTA-1", 10, false, -5, new string('M', 101))), braces);

            Run(new ICSMaterialPICKTNEW());

            // The header keeps creator 张}三 exactly as served.
            Assert.Equal(new[] { "PKTC|张}三" }, Joined(Main, "SELECT ID, CreatePerson FROM ICSMOApplyNeg"));
            Assert.Equal(new[] { "PKTC-1|M{1}", "PKTC-2|M}2" }, Joined(Main, "SELECT ID, InvCode FROM ICSMOApplyNegDetail ORDER BY ID"));
            // PKTB, not served, is removed from the queue; PKTA stays pending and PKTC is done.
            Assert.Equal(new[] { "PKTA|0", "PKTC|1" }, Joined(Middle, "SELECT YSID, ISIN FROM ICSMaterialPICKTList ORDER BY YSID"));
        }
    }
}
