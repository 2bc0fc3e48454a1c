/*
 * Runs the four outsourced-requisition jobs through IJob.Execute: two list jobs stage changed
 * requisitions, one job writes issue lines into ICSOApply, and one writes returns into
 * ICSOApplyNeg with their details. Requisition and Line build the YS JSON, Serve publishes it with
 * the type tree, the two bill types BT-OPK and BT-OPKT and a warehouse lookup, and Queue seeds
 * pending rows for the writing jobs. List tests compare each requisition's pubts with a seeded
 * sync time and check whether that time moves. Writing tests check the rows written and the ISIN
 * flag, including the case where one bad line leaves a requisition pending while later ones go on.
 */
using System;
using Newtonsoft.Json.Linq;
using Quartz;
using Xunit;
using static BrilaTro.FromERP.YS.Tests.StandIns;

namespace BrilaTro.FromERP.YS.Tests
{
    // ICSMaterialOPICKList, ICSMaterialOPICKTList, ICSMaterialOPICKNEW and ICSMaterialOPICKTNEW
    // through IJob.Execute, as the scheduler calls them.
    [Collection("stand-ins")]
    public class OutsourcedRequisitionJobTests
    {
        /// <summary>
        /// Every requisition is audited (status "1") and has code "WWLL-" + id, which is the CODE
        /// the list jobs stage and Queue inserts. The creator's value is what CreatePerson and
        /// MUSER come out as in the written rows.
        /// </summary>
        private static JObject Requisition(string id, string type, string pubts, params JObject[] lines)
        {
            return new JObject
            {
                ["id"] = id, ["code"] = "WWLL-" + id, ["orgId"] = OrgId, ["status"] = "1", ["transTypeId"] = type, ["pubts"] = pubts,
                ["creator"] = "王五", ["modifier"] = "赵六", ["createTime"] = "2026-01-05 09:00:00", ["requisitionDetail"] = new JArray(lines),
            };
        }

        private static JObject Line(string id, int lineno, decimal quantity, string material)
        {
            return new JObject
            {
                ["id"] = id, ["lineno"] = lineno, ["warehouseId"] = "WH2", ["quantity"] = quantity, ["auxiliaryQuantity"] = quantity * 2,
                ["stockQuantity"] = quantity, ["materialCode"] = material, ["upcode"] = "WW-1", ["uplineno"] = lineno / 10,
                ["sourceGrandchildrenId"] = "SG-" + id, ["batchno"] = "B2",
            };
        }

        private static void Serve(params JObject[] requisitions)
        {
            Ys(new JObject
            {
                ["digitalModel/transtype/tree"] = TransTypeTree("T0", "采购供应", "T00", "委外", "TT-OPK", "委外领料申请"),
                ["digitalModel/transtype"] = new JArray(TransType("BT-OPK", "TT-OPK", "委外领料"), TransType("BT-OPKT", "TT-OPK", "委外退料")),
                ["scm/pickingrequisition"] = new JArray(requisitions),
                ["digitalModel/warehouse"] = JArray.Parse(@"[{ ""id"": ""WH2"", ""code"": ""WH02"" }]"),
            });
        }

        private static void Queue(string table, params string[] ids)
        {
            // Both queue tables are emptied before the inserts, even when only one table is
            // filled. This keeps rows from an earlier test out of the one the job reads.
            Exec(Middle, "DELETE ICSMaterialOPICKList DELETE ICSMaterialOPICKTList");
            foreach (string id in ids)
                Exec(Middle, "INSERT INTO " + table + " (YSID, Org, OrgCode, CODE, ISIN) VALUES ('" + id + "', '" + OrgId + "', '6000', 'WWLL-" + id + "', 0)");
        }

        private static IJob ListJob(string job)
        {
            // Any name other than ICSMaterialOPICKList yields the return-list job.
            return job == "ICSMaterialOPICKList" ? (IJob)new ICSMaterialOPICKList() : new ICSMaterialOPICKTList();
        }

        private static void ResetList(string job, string type)
        {
            Reset(job, "委外领料申请", type, Middle + ".DBO.ICSMaterialOPICKList", Middle + ".DBO.ICSMaterialOPICKLists",
                Middle + ".DBO.ICSMaterialOPICKTList", Middle + ".DBO.ICSMaterialOPICKTLists");
        }

        [Fact]
        public void OPickListStagesTheRequisitionsOfItsTypeChangedSinceTheLastSync()
        {
            Reset("ICSMaterialOPICKList", "委外领料申请", "委外领料", Middle + ".DBO.ICSMaterialOPICKList", Middle + ".DBO.ICSMaterialOPICKLists");
            SeedSyncTime("ICSMaterialOPICKList", "2026-01-10 00:00:00");
            // The sync time is seeded, and only OPK1 is both newer than it and of BT-OPK. OPK2's
            // pubts is a day before the seeded time, and OPK3 is a return.
            Serve(Requisition("OPK1", "BT-OPK", "2026-02-01 00:00:00"), Requisition("OPK2", "BT-OPK", "2026-01-09 00:00:00"),
                Requisition("OPK3", "BT-OPKT", "2026-02-01 00:00:00"));
            // This is taken one second before the run. In this document, the job name and this
            // moment are passed to AssertStaged in the tests whose runs are expected to succeed.
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(new ICSMaterialOPICKList());

            AssertStaged("ICSMaterialOPICKList", "YSID, Org, OrgCode, CODE, ISIN", new[] { "OPK1|ORG6000|6000|WWLL-OPK1|0" }, "ICSMaterialOPICKList", before);
        }

        [Fact]
        public void OPickTListStagesTheReturnRequisitionsIntoBothQueues()
        {
            Reset("ICSMaterialOPICKTList", "委外领料申请", "委外退料", Middle + ".DBO.ICSMaterialOPICKList", Middle + ".DBO.ICSMaterialOPICKTList");
            SeedSyncTime("ICSMaterialOPICKTList", "2026-01-10 00:00:00");
            // OPKT2 falls before the seeded sync time and OPK1 is the issue type, so OPKT1 is the
            // only requisition staged.
            Serve(Requisition("OPKT1", "BT-OPKT", "2026-02-01 00:00:00"), Requisition("OPKT2", "BT-OPKT", "2026-01-09 00:00:00"),
                Requisition("OPK1", "BT-OPK", "2026-02-01 00:00:00"));

            Run(new ICSMaterialOPICKTList());

            // The same OPKT1 row must appear in both queues: ICSMaterialOPICKTList and
            // ICSMaterialOPICKList.
            AssertStaged("ICSMaterialOPICKTList", "YSID, Org, OrgCode, CODE, ISIN", new[] { "OPKT1|ORG6000|6000|WWLL-OPKT1|0" });
            AssertStaged("ICSMaterialOPICKList", "YSID, Org, OrgCode, CODE, ISIN", new[] { "OPKT1|ORG6000|6000|WWLL-OPKT1|0" });
        }

        [Theory]
        [InlineData("ICSMaterialOPICKList", "委外领料")]
        [InlineData("ICSMaterialOPICKTList", "委外退料")]
        public void ListKeepsTheSyncTimeWhenYsRefusesATypeNameMatchesNoTypeOrTheDatabaseRefusesAPage(string job, string type)
        {
            ResetList(job, type);
            SeedSyncTime(job, "2026-01-10 00:00:00");
            Serve(Requisition("OPK1", "BT-OPK", "2026-02-01 00:00:00"), Requisition("OPKT1", "BT-OPKT", "2026-02-01 00:00:00"));

            // With the wrong secret the YS calls are refused, so the queue stays empty and the
            // seeded time holds.
            RunWithWrongSecret(ListJob(job));

            AssertStaged(job, "YSID", new string[0]);
            Assert.Equal(new DateTime(2026, 1, 10), SyncTime(job));

            // The first type is staged, the second matches no enabled type.
            Exec(Main, "UPDATE Sys_SRM_ItemsDetail SET F_Define3=N'无此类型'");

            // Even if the first type stages rows, the unmatched second type must keep the sync
            // time from moving.
            Run(ListJob(job));

            Assert.Equal(new DateTime(2026, 1, 10), SyncTime(job));

            // An id longer than the staging column.
            ResetList(job, type);
            SeedSyncTime(job, "2026-01-10 00:00:00");
            string id = new string('9', 101);
            // Both bill types carry the same 101-character id. Whichever type a job reads, its
            // insert overruns the staging column.
            Serve(Requisition(id, "BT-OPK", "2026-02-01 00:00:00"), Requisition(id, "BT-OPKT", "2026-02-01 00:00:00"));

            Run(ListJob(job));

            Assert.Equal(new DateTime(2026, 1, 10), SyncTime(job));
        }

        [Theory]
        [InlineData("ICSMaterialOPICKList", "委外领料", "OPK1|6000")]
        [InlineData("ICSMaterialOPICKTList", "委外退料", "OPKT1|6000")]
        public void ListSyncsTheNextPlantWhenAPlantHasNoOrganisation(string job, string type, string staged)
        {
            ResetList(job, type);
            // The plant list becomes 5000 followed by WorkPoint. The requisition is still expected
            // to be staged with OrgCode 6000 after 5000 is passed over.
            Exec(Main, "DELETE Sys_WorkPoint INSERT INTO Sys_WorkPoint (WorkPointCode) VALUES ('5000') INSERT INTO Sys_WorkPoint (WorkPointCode) VALUES ('" + WorkPoint + "')");
            SeedSyncTime(job, "2026-01-10 00:00:00");
            Serve(Requisition("OPK1", "BT-OPK", "2026-02-01 00:00:00"), Requisition("OPKT1", "BT-OPKT", "2026-02-01 00:00:00"));
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(ListJob(job));

            AssertStaged(job, "YSID, OrgCode", new[] { staged }, job, before);
        }

        [Theory]
        [InlineData("ICSMaterialOPICKList")]
        [InlineData("ICSMaterialOPICKTList")]
        public void ListStagesEveryTypeWhenNoTypeIsConfigured(string job)
        {
            // An empty type name plus deleting the configuration table means no type filter
            // applies. Either job then stages both OPK1 and OPKT1.
            ResetList(job, "");
            Exec(Main, "DELETE Sys_SRM_ItemsDetail");
            SeedSyncTime(job, "2026-01-10 00:00:00");
            Serve(Requisition("OPK1", "BT-OPK", "2026-02-01 00:00:00"), Requisition("OPKT1", "BT-OPKT", "2026-02-01 00:00:00"));
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(ListJob(job));

            AssertStaged(job, "YSID", new[] { "OPK1", "OPKT1" }, job, before);
        }

        [Fact]
        public void OPickNewWritesEveryLineIntoOApply()
        {
            Reset("ICSMaterialOPICKNEW", tables: new[] { "ICSOApply" });
            Queue("ICSMaterialOPICKList", "OPK1");
            // The queue row for OPK1 exists, and its two lines of 5 and 2.5 must become two
            // ICSOApply rows.
            Serve(Requisition("OPK1", "BT-OPK", "2026-02-01 00:00:00", Line("OPK1-1", 10, 5, "M001"), Line("OPK1-2", 20, 2.5m, "M002")));

            Run(new ICSMaterialOPICKNEW());

            // Tracing OPK1-1: sequence 10, SourceCode WW-1, SourceSequence 10/10=1, Quantity 5,
            // Amount 5*2=10, IssueQuantity 5, WHCode WH02, Type 1, Status 2, work point 6000. The
            // last column counts matching ICSExtension rows, so each line must get exactly one
            // extension.
            Assert.Equal(new[] { "OPK1|WWLL-OPK1|OPK1-1|10|WW-1|1|M001|5.000000|10.000000|5.000000|WH02|1|2|王五|王五|6000|1",
                    "OPK1|WWLL-OPK1|OPK1-2|20|WW-1|2|M002|2.500000|5.000000|2.500000|WH02|1|2|王五|王五|6000|1" },
                Joined(Main, "SELECT a.ApplyID, a.ApplyCode, a.ApplyDetailID, a.Sequence, a.SourceCode, a.SourceSequence, a.InvCode, a.Quantity, a.Amount, a.IssueQuantity, a.WHCode, a.Type, a.Status, a.CreatePerson, a.MUSER, a.WorkPoint, "
                    + "(SELECT COUNT(*) FROM ICSExtension e WHERE e.ID=a.ExtensionID) FROM ICSOApply a ORDER BY a.ApplyDetailID"));
            Assert.Equal(new[] { "1" }, Joined(Middle, "SELECT ISIN FROM ICSMaterialOPICKList WHERE YSID='OPK1'"));
        }

        [Fact]
        public void OPickNewDeletesARequisitionThatIsNoLongerThere()
        {
            Reset("ICSMaterialOPICKNEW", tables: new[] { "ICSOApply" });
            Queue("ICSMaterialOPICKList", "OPK9");
            // OPK9 is queued but YS returns nothing. Its queue row is deleted and no apply row is
            // written.
            Serve();

            Run(new ICSMaterialOPICKNEW());

            Assert.Empty(Joined(Middle, "SELECT * FROM ICSMaterialOPICKList"));
            Assert.Empty(Joined(Main, "SELECT * FROM ICSOApply"));
        }

        [Fact]
        public void OPickNewGoesOnAfterAFailingRequisitionAndLeavesARequisitionWithAFailingLinePending()
        {
            Reset("ICSMaterialOPICKNEW", tables: new[] { "ICSOApply" });
            Queue("ICSMaterialOPICKList", "OPK1", "OPK9", "OPK2");
            JObject badLine = Line("OPK1-2", 20, 2.5m, "M002");
            // A 51-character line number is too long for Sequence, so OPK1's second line fails
            // after OPK1-1 was written.
            badLine["lineno"] = new string('9', 51);
            Serve(Requisition("OPK1", "BT-OPK", "2026-02-01 00:00:00", Line("OPK1-1", 10, 5, "M001"), badLine),
                Requisition("OPK2", "BT-OPK", "2026-02-01 00:00:00", Line("OPK2-1", 10, 5, "M{1}")));

            Run(new ICSMaterialOPICKNEW());

            // OPK1's second line has a sequence longer than its column, OPK9 is gone.
            Assert.Equal(new[] { "OPK1|0", "OPK2|1" }, Joined(Middle, "SELECT YSID, ISIN FROM ICSMaterialOPICKList ORDER BY YSID"));
            // OPK1-1 stays written even though OPK1 remains pending. The braces in OPK2's material
            // code are stored literally, and OPK9 is neither written nor kept.
            Assert.Equal(new[] { "OPK1-1|M001", "OPK2-1|M{1}" }, Joined(Main, "SELECT ApplyDetailID, InvCode FROM ICSOApply ORDER BY ApplyDetailID"));
        }

        [Fact]
        public void OPickTNewGoesOnAfterAFailingRequisitionAndLeavesARequisitionWithAFailingLinePending()
        {
            Reset("ICSMaterialOPICKTNEW", tables: new[] { "ICSOApplyNeg", "ICSOApplyNegDetail" });
            Queue("ICSMaterialOPICKTList", "OPKT1", "OPKT2");
            JObject badLine = Line("OPKT1-2", 20, -2.5m, "M002");
            // As in the issue case, the oversized sequence fails OPKT1's second line, while OPKT2
            // is written and marked done.
            badLine["lineno"] = new string('9', 51);
            Serve(Requisition("OPKT1", "BT-OPKT", "2026-02-01 00:00:00", Line("OPKT1-1", 10, -5, "M001"), badLine),
                Requisition("OPKT2", "BT-OPKT", "2026-02-01 00:00:00", Line("OPKT2-1", 10, -5, "M{1}")));

            Run(new ICSMaterialOPICKTNEW());

            // OPKT1's second line has a sequence longer than its column.
            Assert.Equal(new[] { "OPKT1|0", "OPKT2|1" }, Joined(Middle, "SELECT YSID, ISIN FROM ICSMaterialOPICKTList ORDER BY YSID"));
            Assert.Equal(new[] { "OPKT1-1|M001", "OPKT2-1|M{1}" }, Joined(Main, "SELECT ID, InvCode FROM ICSOApplyNegDetail ORDER BY ID"));
        }

        [Fact]
        public void OPickTNewWritesTheReturnHeaderAndItsLines()
        {
            Reset("ICSMaterialOPICKTNEW", tables: new[] { "ICSOApplyNeg", "ICSOApplyNegDetail" });
            Queue("ICSMaterialOPICKTList", "OPKT1");
            // Return lines carry negative quantities, -5 and -2.5.
            Serve(Requisition("OPKT1", "BT-OPKT", "2026-02-01 00:00:00", Line("OPKT1-1", 10, -5, "M001"), Line("OPKT1-2", 20, -2.5m, "M002")));

            Run(new ICSMaterialOPICKTNEW());

            // There is one header per requisition: ID is the requisition id, WHCode is WH02 from
            // the line's warehouse, and Type and Status are both 2.
            Assert.Equal(new[] { "OPKT1|WWLL-OPKT1|WH02|2|2|王五|王五|6000" },
                Joined(Main, "SELECT ID, OApplyNegCode, WHCode, Type, Status, CreatePerson, MUSER, WorkPoint FROM ICSOApplyNeg"));
            // The quantities come out positive: -5 is stored as Quantity 5, Amount 10 and
            // IssueNegQuantity 5. SourceDetailID is the line's sourceGrandchildrenId. The final 1
            // shows the extension holds batch B2.
            Assert.Equal(new[] { "OPKT1-1|WWLL-OPKT1|10|SG-OPKT1-1|M001|5.000000|10.000000|5.000000|王五|6000|1",
                    "OPKT1-2|WWLL-OPKT1|20|SG-OPKT1-2|M002|2.500000|5.000000|2.500000|王五|6000|1" },
                Joined(Main, "SELECT d.ID, d.OApplyNegCode, d.Sequence, d.SourceDetailID, d.InvCode, d.Quantity, d.Amount, d.IssueNegQuantity, d.MUSER, d.WorkPoint, "
                    + "(SELECT COUNT(*) FROM ICSExtension e WHERE e.ID=d.ExtensionID AND e.BatchCode='B2') FROM ICSOApplyNegDetail d ORDER BY d.ID"));
            Assert.Equal(new[] { "1" }, Joined(Middle, "SELECT ISIN FROM ICSMaterialOPICKTList WHERE YSID='OPKT1'"));
        }
    }
}
