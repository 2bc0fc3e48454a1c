using System;
using Newtonsoft.Json.Linq;
using Quartz;
using Xunit;
using static BrilaTro.FromERP.YS.Tests.StandIns;

namespace BrilaTro.FromERP.YS.Tests
{
    // ICSODeliveryNoticeList, ICSODeliveryNoticeTList, ICSODeliveryNoticeNEW and ICSODeliveryNoticeTNEW
    // through IJob.Execute, as the scheduler calls them.
    [Collection("stand-ins")]
    public class OutsourcedDeliveryJobTests
    {
        private static JObject Arrival(string id, string code, string status, string transTypeId, string pubts)
        {
            return new JObject
            {
                ["id"] = id, ["code"] = code, ["subcontractVendorId"] = "V1", ["orgId"] = OrgId, ["status"] = status, ["transTypeId"] = transTypeId,
                ["pubts"] = pubts, ["modifyTime"] = pubts, ["subcontractVendorName"] = "委外商一", ["modifier"] = "李四",
                ["tcName"] = "人民币", ["creator"] = "张三", ["createTime"] = "2026-02-01 09:00:00",
                ["osmArriveOrderProduct"] = new JArray(
                    new JObject { ["id"] = id + "-1", ["lineNo"] = 10, ["arriveQuantity"] = 6, ["arriveSubQuantity"] = 6, ["materialCode"] = "M001", ["oriUnitPrice"] = 2.5,
                        ["firstSourceId"] = "OO1", ["firstSourceAutoId"] = "OO1-1", ["acceptQuantity"] = 5, ["refuseQuantity"] = 1, ["batchNo"] = "B01" }),
            };
        }

        private static void Serve(params JObject[] arrivals)
        {
            // Called with no arrivals, this still serves the type tree and vendor but an empty
            // mfg/arriveorder array. That is how the delete test presents an arrival that no
            // longer exists in YS.
            Ys(Documents(arrivals));
        }

        private static JObject Documents(params JObject[] arrivals)
        {
            // The tree places TT-WW under the outsourcing node. Both bill types, BT-WWDH and
            // BT-WWTH, hang from TT-WW and differ only by name, so the type name passed to Reset
            // decides which arrivals a list job keeps. Vendor V1 maps to VEN001, the VenCode
            // expected on the notices. V9 has no entry here.
            return new JObject
            {
                ["digitalModel/transtype/tree"] = TransTypeTree("T1", "生产制造", "T10", "委外", "TT-WW", "委外到货"),
                ["digitalModel/transtype"] = new JArray(TransType("BT-WWDH", "TT-WW", "普通委外到货"), TransType("BT-WWTH", "TT-WW", "委外退货")),
                ["mfg/arriveorder"] = new JArray(arrivals),
                ["digitalModel/vendor"] = JArray.Parse(@"[{ ""id"": ""V1"", ""code"": ""VEN001"" }]"),
            };
        }

        private const string Lines = "SELECT n.ODNCode, n.Sequence, n.ODNType, n.VenCode, n.InvCode, n.Quantity, n.Amount, n.UnitPrice, n.Currency, n.Status, n.ODNID, n.ODNDetailID, "
            + "n.OOID, n.OODetailID, n.EATTRIBUTE9, n.EATTRIBUTE10, n.RCVQuantity, n.WorkPoint, e.BatchCode FROM ICSODeliveryNotice n JOIN ICSExtension e ON e.ID = n.ExtensionID";

        [Fact]
        public void ODeliveryNoticeListStagesTheAuditedArrivalsOfTheType()
        {
            // Of the three arrivals, only OA1 is both audited (status "1") and of BT-WWDH, whose
            // name is the type given here. OA2 is unaudited and OA3 is of the return type, so
            // neither is staged.
            Reset("ICSODeliveryNoticeList", "委外到货", "普通委外到货", Middle + ".DBO.ICSODeliveryNoticeList", Middle + ".DBO.ICSODeliveryNoticeLists");
            Serve(Arrival("OA1", "WWDH-1", "1", "BT-WWDH", "2026-02-01 00:00:00"), Arrival("OA2", "WWDH-2", "0", "BT-WWDH", "2026-02-02 00:00:00"),
                Arrival("OA3", "WWTH-3", "1", "BT-WWTH", "2026-02-03 00:00:00"));

            Run(new ICSODeliveryNoticeList());

            AssertStaged("ICSODeliveryNoticeList", "YSID, Org, OrgCode, Vendor, CODE, ISIN", new[] { "OA1|ORG6000|6000|V1|WWDH-1|0" });
        }

        [Fact]
        public void ODeliveryNoticeTListStagesTheUnauditedArrivalsOfTheType()
        {
            // This is the mirror case for the return list. OT1 qualifies because it is unaudited
            // (status "0") and of BT-WWTH. OT2 is audited and OT3 is of the delivery type.
            Reset("ICSODeliveryNoticeTList", "委外到货", "委外退货", Middle + ".DBO.ICSODeliveryNoticeTList", Middle + ".DBO.ICSODeliveryNoticeTLists");
            Serve(Arrival("OT1", "WWTH-1", "0", "BT-WWTH", "2026-02-01 00:00:00"), Arrival("OT2", "WWTH-2", "1", "BT-WWTH", "2026-02-02 00:00:00"),
                Arrival("OT3", "WWDH-3", "0", "BT-WWDH", "2026-02-03 00:00:00"));

            Run(new ICSODeliveryNoticeTList());

            AssertStaged("ICSODeliveryNoticeTList", "YSID, Org, OrgCode, Vendor, CODE, ISIN", new[] { "OT1|ORG6000|6000|V1|WWTH-1|0" });
        }

        [Fact]
        public void ODeliveryNoticeNewWritesOneNoticePerArrivalLineAndMarksTheArrivalDone()
        {
            Reset("ICSODeliveryNoticeNEW", tables: new[] { "ICSODeliveryNotice", Middle + ".DBO.ICSODeliveryNoticeList" });
            // The NEW job works from this queue row: ISIN 0 marks it pending, and Vendor V1
            // resolves to VEN001 in the written notice.
            Exec(Middle, "INSERT INTO ICSODeliveryNoticeList (YSID, Org, OrgCode, Vendor, CODE, ISIN) VALUES ('OA1', '" + OrgId + "', '6000', 'V1', 'WWDH-1', 0)");
            Serve(Arrival("OA1", "WWDH-1", "1", "BT-WWDH", "2026-02-01 00:00:00"));

            Run(new ICSODeliveryNoticeNEW());

            // Tracing OA1's single line: sequence 10, ODNType 1, Quantity and Amount 6 from the
            // arrive quantities, unit price 2.5, Status 2, then 5 and 1 (accept and refuse),
            // RCVQuantity 0, work point 6000 and batch B01.
            Assert.Equal(new[] { "WWDH-1|10|1|VEN001|M001|6.000000|6.000000|2.500000|人民币|2|OA1|OA1-1|OO1|OO1-1|5|1|0.000000|6000|B01" },
                Joined(Main, Lines));
            // ISIN going from 0 to 1 shows the arrival was written and leaves the pending set.
            Assert.Equal(1, (int)Rows(Middle, "SELECT ISIN FROM ICSODeliveryNoticeList WHERE YSID='OA1'").Rows[0][0]);
        }

        [Fact]
        public void ODeliveryNoticeTNewWritesOneReturnLinePerArrivalLineAndMarksTheArrivalDone()
        {
            Reset("ICSODeliveryNoticeTNEW", tables: new[] { "ICSODeliveryNotice", Middle + ".DBO.ICSODeliveryNoticeTList" });
            Exec(Middle, "INSERT INTO ICSODeliveryNoticeTList (YSID, Org, OrgCode, Vendor, CODE, ISIN) VALUES ('OT1', '" + OrgId + "', '6000', 'V1', 'WWTH-1', 0)");
            Serve(Arrival("OT1", "WWTH-1", "0", "BT-WWTH", "2026-02-01 00:00:00"));

            Run(new ICSODeliveryNoticeTNEW());

            Assert.Equal(new[] { "WWTH-1|10|2|VEN001|M001|6.000000|6.000000|2.500000|人民币|1|OT1|OT1-1|OO1|OO1-1|||0.000000|6000|B01" },
                Joined(Main, Lines));
            Assert.Equal(1, (int)Rows(Middle, "SELECT ISIN FROM ICSODeliveryNoticeTList WHERE YSID='OT1'").Rows[0][0]);
        }

        [Fact]
        public void ODeliveryNoticeTNewDeletesAnArrivalThatIsNoLongerThere()
        {
            Reset("ICSODeliveryNoticeTNEW", tables: new[] { "ICSODeliveryNotice", Middle + ".DBO.ICSODeliveryNoticeTList" });
            Exec(Middle, "INSERT INTO ICSODeliveryNoticeTList (YSID, Org, OrgCode, Vendor, CODE, ISIN) VALUES ('OT9', '" + OrgId + "', '6000', 'V1', 'WWTH-9', 0)");
            // OT9 is queued but YS returns no arrival for it. The job must drop the queue row and
            // write no notice.
            Serve();

            Run(new ICSODeliveryNoticeTNEW());

            Assert.Equal(0, Rows(Middle, "SELECT * FROM ICSODeliveryNoticeTList").Rows.Count);
            Assert.Equal(0, Rows(Main, "SELECT * FROM ICSODeliveryNotice").Rows.Count);
        }

        [Fact]
        public void ODeliveryNoticeListsKeepTheSyncTimeWhenTheOrgLookupATypeOrAPageFails()
        {
            // The same three failure cases run for each list job, each with the status and bill
            // type that job would otherwise stage.
            KeepsTheSyncTime(new ICSODeliveryNoticeList(), "普通委外到货", "1", "BT-WWDH");
            KeepsTheSyncTime(new ICSODeliveryNoticeTList(), "委外退货", "0", "BT-WWTH");
        }

        // The YS calls refused (no type configured), a second configured type that matches no enabled type, an id longer than the staging column.
        private static void KeepsTheSyncTime(IJob job, string type, string status, string typeId)
        {
            // Each job's staging tables are named after its class, plus the same name with an "s"
            // suffix.
            string list = job.GetType().Name;
            string[] tables = { Middle + ".DBO." + list, Middle + ".DBO." + list + "s" };
            Serve(Arrival("OA1", "WW-1", status, typeId, "2026-02-01 00:00:00"));
            Reset(list, tables: tables);
            SeedSyncTime(list, "2026-01-01");
            // Case one: with a wrong secret the YS calls fail, so nothing may be staged and the
            // seeded sync time must stay.
            RunWithWrongSecret(job);
            AssertSyncTimeKept(list, new string[0]);

            Reset(list, "委外到货", type, tables);
            // Case two: F_Define3 is set to a name no bill type has. OA1 is still staged through
            // the first type, as the expected ["OA1"] shows, yet the sync time must not advance.
            Exec(Main, "UPDATE Sys_SRM_ItemsDetail SET F_Define3 = N'委外返工'");
            SeedSyncTime(list, "2026-01-01");
            Run(job);
            AssertSyncTimeKept(list, new[] { "OA1" });

            Reset(list, "委外到货", type, tables);
            SeedSyncTime(list, "2026-01-01");
            // Case three: the id has 101 characters, one more than the staging column takes. The
            // insert fails, nothing is staged and the sync time is kept.
            Serve(Arrival(new string('9', 101), "WW-1", status, typeId, "2026-02-01 00:00:00"));
            Run(job);
            AssertSyncTimeKept(list, new string[0]);
        }

        [Fact]
        public void ODeliveryNoticeListsStageTheNextWorkPointWithoutConfigurationWhenOneHasNoOrganisation()
        {
            StagesTheNextWorkPoint(new ICSODeliveryNoticeList(), "1");
            StagesTheNextWorkPoint(new ICSODeliveryNoticeTList(), "0");
        }

        // No configuration row; work point 6000 has no organisation in YS, 7000 has one.
        private static void StagesTheNextWorkPoint(IJob job, string status)
        {
            string list = job.GetType().Name;
            Reset(list, tables: new[] { Middle + ".DBO." + list, Middle + ".DBO." + list + "s" });
            // Deleting Sys_SRM_ItemsDetail removes the type configuration entirely, and a second
            // work point 7000 is added beside 6000.
            Exec(Main, "DELETE Sys_SRM_ItemsDetail INSERT INTO Sys_WorkPoint (WorkPointCode, WorkPointName) VALUES ('7000', N'第二工厂')");
            SeedSyncTime(list, "2026-01-01");
            JObject arrival = Arrival("OA7", "WW-7", status, "BT-WWDH", "2026-02-01 00:00:00");
            // The arrival belongs to ORG7000. queryOrgFuncList then maps only ORG7000 to code
            // 7000, so work point 6000 finds no organisation.
            arrival["orgId"] = "ORG7000";
            JObject documents = Documents(arrival);
            documents["digitalModel/queryOrgFuncList"] = new JArray(new JObject { ["orgId"] = "ORG7000", ["code"] = "7000" });
            Ys(documents);

            Run(job);

            // OA7 is staged although 6000 was skipped, but the sync time stays at the seeded
            // value.
            AssertSyncTimeKept(list, new[] { "OA7" });
        }

        private static void AssertSyncTimeKept(string list, string[] staged)
        {
            // This checks two things together: exactly these YSIDs are staged, and the job's sync
            // time still equals the value SeedSyncTime wrote.
            AssertStaged(list, "YSID", staged);
            Assert.Equal(new DateTime(2026, 1, 1), SyncTime(list));
        }

        [Fact]
        public void ODeliveryNoticeNewJobsGoOnAfterAFailingArrivalAndLeaveAPartlyWrittenOnePending()
        {
            GoesOnAfterAFailingArrival(new ICSODeliveryNoticeNEW(), "ICSODeliveryNoticeList", "WWDH", "1");
            GoesOnAfterAFailingArrival(new ICSODeliveryNoticeTNEW(), "ICSODeliveryNoticeTList", "WWTH", "0");
        }

        // OA1's vendor is unknown, OA2 has a batch with braces and a line without quantities, OA3's second line has a
        // material code longer than InvCode, OA4 is no longer there.
        private static void GoesOnAfterAFailingArrival(IJob job, string list, string code, string status)
        {
            // Four pending rows are queued. OA1's row names vendor V9, which has no mapping in
            // Documents, while the others name V1. OA4 is never served.
            Reset(job.GetType().Name, tables: new[] { "ICSODeliveryNotice", Middle + ".DBO." + list });
            foreach (string arrival in new[] { "OA1|V9", "OA2|V1", "OA3|V1", "OA4|V1" })
                Exec(Middle, "INSERT INTO " + list + " (YSID, Org, OrgCode, Vendor, CODE, ISIN) VALUES ('" + arrival.Split('|')[0] + "', '" + OrgId + "', '6000', '"
                    + arrival.Split('|')[1] + "', '" + code + "', 0)");
            // The arrivals are served with an empty transTypeId, and OA2 and OA3 still get
            // written. So the NEW jobs write queued arrivals without checking their type.
            JObject braces = Arrival("OA2", code + "-2", status, "", "2026-02-01 00:00:00");
            // Braces in the batch number must be stored literally: the expected BatchCode is B{1}.
            braces["osmArriveOrderProduct"][0]["batchNo"] = "B{1}";
            ((JArray)braces["osmArriveOrderProduct"]).Add(new JObject { ["id"] = "OA2-2", ["lineNo"] = 20, ["materialCode"] = "M002", ["oriUnitPrice"] = 2.5 });
            JObject longLine = Arrival("OA3", code + "-3", status, "", "2026-02-01 00:00:00");
            ((JArray)longLine["osmArriveOrderProduct"]).Add(new JObject { ["id"] = "OA3-2", ["lineNo"] = 20, ["arriveQuantity"] = 1, ["arriveSubQuantity"] = 1,
                ["materialCode"] = new string('M', 101) });
            Serve(Arrival("OA1", code + "-1", status, "", "2026-02-01 00:00:00"), braces, longLine);

            Run(job);

            // OA1 writes nothing because its vendor is unknown. OA2 is written in full, and OA3
            // keeps only its first line.
            Assert.Equal(new[] { "OA2-1|6.000000|6.000000|B{1}", "OA2-2|0.000000|0.000000|", "OA3-1|6.000000|6.000000|B01" },
                Joined(Main, "SELECT n.ODNDetailID, n.Quantity, n.Amount, e.BatchCode FROM ICSODeliveryNotice n JOIN ICSExtension e ON e.ID = n.ExtensionID ORDER BY n.ODNDetailID"));
            // OA2 is the only arrival marked done. OA1 and OA3 stay pending, and OA4's row is gone
            // because YS no longer has it.
            Assert.Equal(new[] { "OA1|0", "OA2|1", "OA3|0" }, Joined(Middle, "SELECT YSID, ISIN FROM " + list + " ORDER BY YSID"));
        }
    }
}
