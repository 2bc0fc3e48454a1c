using System;
using System.Data;
using Newtonsoft.Json.Linq;
using Quartz;
using Xunit;
using static BrilaTro.FromERP.YS.Tests.StandIns;

namespace BrilaTro.FromERP.YS.Tests
{
    // ICSOtherInList, ICSOtherInNEW, ICSOtherOutList and ICSOtherOutNEW through IJob.Execute, as the scheduler calls them.
    [Collection("stand-ins")]
    public class OtherInOutJobTests
    {
        // A list record of othinrecord/list or othoutrecord/list.
        private static JObject Record(string id, string pubts, string bustype)
        {
            // Status and org are the same on every record, so only id, pubts and bustype vary
            // between tests.
            return new JObject { ["id"] = id, ["code"] = "QT-" + id, ["org"] = OrgId, ["status"] = "0", ["bustype"] = bustype, ["pubts"] = pubts };
        }

        // A detail document; lines is "othInRecords" or "othOutRecords". The second line has a negative quantity.
        private static JObject Detail(string id, string lines)
        {
            // Starts from a record dated after the seeded sync time and adds the warehouse,
            // creator and two lines under the given key.
            JObject doc = Record(id, "2026-02-01 10:00:00", "BT-OI1");
            doc["warehouse"] = "WH1";
            doc["creator"] = "张三";
            doc["createTime"] = "2026-02-01 09:00:00";
            // The second line's -3 in qty and subQty shows how negatives are stored: Quantity 3,
            // Amount -3, and Type and EATTRIBUTE2 2 instead of 1.
            doc[lines] = new JArray(
                new JObject { ["id"] = id + "-1", ["lineno"] = 10, ["qty"] = 5, ["subQty"] = 5, ["product_cCode"] = "M001", ["batchno"] = "B1", ["sourceid"] = "S1", ["sourceautoid"] = "S1-1" },
                new JObject { ["id"] = id + "-2", ["lineno"] = 20, ["qty"] = -3, ["subQty"] = -3, ["product_cCode"] = "M002", ["batchno"] = "B1", ["sourceid"] = "S1", ["sourceautoid"] = "S1-2" });
            return doc;
        }

        private static void Serve(JObject[] ins, JObject[] outs)
        {
            // Two branches, 其他入库 under TT-OI and 其他出库 under TT-OO, each with two types; ins are
            // served under othinrecord, outs under othoutrecord, and warehouse WH1 resolves to
            // WHC01.
            Ys(new JObject
            {
                ["digitalModel/transtype/tree"] = TransTypeTree("T0", "采购供应", "T01", "库存", "TT-OI", "其他入库", "TT-OO", "其他出库"),
                ["digitalModel/transtype"] = new JArray(TransType("BT-OI1", "TT-OI", "普通其他入库"), TransType("BT-OI2", "TT-OI", "盘盈入库"),
                    TransType("BT-OO1", "TT-OO", "普通其他出库"), TransType("BT-OO2", "TT-OO", "盘亏出库")),
                ["scm/othinrecord"] = new JArray(ins),
                ["scm/othoutrecord"] = new JArray(outs),
                ["digitalModel/warehouse"] = JArray.Parse(@"[{ ""id"": ""WH1"", ""code"": ""WHC01"" }]"),
            });
        }

        [Fact]
        public void OtherInListStagesTheReceiptsChangedSinceTheLastSync()
        {
            Reset("ICSOtherInList", "其他入库", "普通其他入库", Middle + ".DBO.ICSOtherInList", Middle + ".DBO.ICSOtherInLists");
            SeedSyncTime("ICSOtherInList", "2026-01-10 00:00:00");
            // OI2 is already staged and done, with ISIN 1.
            Exec(Middle, "INSERT INTO ICSOtherInList (YSID, Org, OrgCode, CODE, ISIN) VALUES ('OI2', '" + OrgId + "', '6000', 'QT-OI2', 1)");
            // OI3 is older than the sync time and OI4 is of 盘盈入库 rather than the configured
            // 普通其他入库, so both are skipped.
            Serve(new[] { Record("OI1", "2026-02-01 00:00:00", "BT-OI1"), Record("OI2", "2026-02-02 00:00:00", "BT-OI1"),
                Record("OI3", "2026-01-09 00:00:00", "BT-OI1"), Record("OI4", "2026-02-03 00:00:00", "BT-OI2") }, new JObject[0]);
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(new ICSOtherInList());

            // OI2 changed after its first staging and comes back with ISIN 0, pending again.
            AssertStaged("ICSOtherInList", "YSID, Org, OrgCode, CODE, ISIN", new[] { "OI1|ORG6000|6000|QT-OI1|0", "OI2|ORG6000|6000|QT-OI2|0" }, "ICSOtherInList", before);
        }

        [Fact]
        public void OtherInNewWritesOneRowPerLineWithItsBatchAndMarksTheReceiptDone()
        {
            // Clears the target table and the middle-database list before one pending receipt is
            // queued.
            Reset("ICSOtherInNEW", tables: new[] { "ICSOtherIn", Middle + ".DBO.ICSOtherInList" });
            Exec(Middle, "INSERT INTO ICSOtherInList (YSID, Org, OrgCode, CODE, ISIN) VALUES ('OI1', '" + OrgId + "', '6000', 'QT-OI1', 0)");
            Serve(new[] { Detail("OI1", "othInRecords") }, new JObject[0]);

            Run(new ICSOtherInNEW());

            DataTable lines = Rows(Main, "SELECT InCode, Sequence, WHCode, InvCode, Quantity, Amount, Type, EATTRIBUTE2, InID, InDetailID, TransferID, TransferDetailID, CreatePerson, WorkPoint, ExtensionID FROM ICSOtherIn ORDER BY Sequence");
            // Joined(lines, 14) leaves out ExtensionID; InID and InDetailID come from the document
            // and line ids, TransferID and TransferDetailID from sourceid and sourceautoid, and
            // WHCode from the warehouse lookup.
            Assert.Equal(new[] { "QT-OI1|10|WHC01|M001|5.000000|5.000000|1|1|OI1|OI1-1|S1|S1-1|张三|6000", "QT-OI1|20|WHC01|M002|3.000000|-3.000000|2|2|OI1|OI1-2|S1|S1-2|张三|6000" },
                Joined(lines, 14));
            // BatchCode B1 also appears in Colspan after the first tilde, followed by 12 more
            // tildes, and the extension row carries plant 6000.
            Assert.Equal(new[] { "B1|~B1" + new string('~', 12) + "|6000" }, Joined(Main, "SELECT BatchCode, Colspan, WorkPoint FROM ICSExtension WHERE ID='" + lines.Rows[0]["ExtensionID"] + "'"));
            // Both lines have batch B1 and are expected to share one extension row.
            Assert.Equal(lines.Rows[0]["ExtensionID"], lines.Rows[1]["ExtensionID"]);
            // The receipt's list row is marked done.
            Assert.Equal(1, (int)Rows(Middle, "SELECT ISIN FROM ICSOtherInList WHERE YSID='OI1'").Rows[0][0]);
        }

        [Fact]
        public void OtherInNewDeletesAReceiptThatIsNoLongerThere()
        {
            Reset("ICSOtherInNEW", tables: new[] { "ICSOtherIn", Middle + ".DBO.ICSOtherInList" });
            Exec(Middle, "INSERT INTO ICSOtherInList (YSID, Org, OrgCode, CODE, ISIN) VALUES ('OI9', '" + OrgId + "', '6000', 'QT-OI9', 0)");
            // Nothing is served, so OI9 is not found: its list row is deleted and no line is
            // written.
            Serve(new JObject[0], new JObject[0]);

            Run(new ICSOtherInNEW());

            Assert.Equal(0, Rows(Middle, "SELECT * FROM ICSOtherInList").Rows.Count);
            Assert.Equal(0, Rows(Main, "SELECT * FROM ICSOtherIn").Rows.Count);
        }

        [Fact]
        public void OtherOutListStagesTheIssuesChangedSinceTheLastSyncAndEmptiesItsOwnStagingTable()
        {
            Reset("ICSOtherOutList", "其他出库", "普通其他出库", Middle + ".DBO.ICSOtherOutList", Middle + ".DBO.ICSOtherOutLists", Middle + ".DBO.ICSManufactureReceiveLists");
            SeedSyncTime("ICSOtherOutList", "2026-01-10 00:00:00");
            // ICSManufactureReceiveLists is cleared by Reset and then given one row unrelated to
            // any issue record.
            Exec(Middle, "INSERT INTO ICSOtherOutList (YSID, Org, OrgCode, CODE, ISIN) VALUES ('OO2', '" + OrgId + "', '6000', 'QT-OO2', 1) "
                + "INSERT INTO ICSManufactureReceiveLists (YSID, Org, OrgCode, CODE, ISIN) VALUES ('MR1', '" + OrgId + "', '6000', 'WG-MR1', 0)");
            // OO3 is older than the sync time and OO4 is of 盘亏出库, not the configured type; OO2,
            // already done, comes back pending.
            Serve(new JObject[0], new[] { Record("OO1", "2026-02-01 00:00:00", "BT-OO1"), Record("OO2", "2026-02-02 00:00:00", "BT-OO1"),
                Record("OO3", "2026-01-09 00:00:00", "BT-OO1"), Record("OO4", "2026-02-03 00:00:00", "BT-OO2") });
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(new ICSOtherOutList());

            AssertStaged("ICSOtherOutList", "YSID, Org, OrgCode, CODE, ISIN", new[] { "OO1|ORG6000|6000|QT-OO1|0", "OO2|ORG6000|6000|QT-OO2|0" }, "ICSOtherOutList", before);
            // The run must leave the row in the other job's table in place.
            Assert.Equal(1, Rows(Middle, "SELECT * FROM ICSManufactureReceiveLists").Rows.Count);
        }

        [Fact]
        public void OtherOutNewWritesOneRowPerLineAndMarksTheIssueDone()
        {
            Reset("ICSOtherOutNEW", tables: new[] { "ICSOtherOut", Middle + ".DBO.ICSOtherOutList" });
            Exec(Middle, "INSERT INTO ICSOtherOutList (YSID, Org, OrgCode, CODE, ISIN) VALUES ('OO1', '" + OrgId + "', '6000', 'QT-OO1', 0)");
            Serve(new JObject[0], new[] { Detail("OO1", "othOutRecords") });

            Run(new ICSOtherOutNEW());

            DataTable lines = Rows(Main, "SELECT OutCode, Sequence, WHCode, InvCode, Quantity, Amount, Type, EATTRIBUTE2, OutID, OutDetailID, TransferID, TransferDetailID, CreatePerson, WorkPoint, ExtensionID FROM ICSOtherOut ORDER BY Sequence");
            Assert.Equal(new[] { "QT-OO1|10|WHC01|M001|5.000000|5.000000|1|1|OO1|OO1-1|S1|S1-1|张三|6000", "QT-OO1|20|WHC01|M002|3.000000|-3.000000|2|2|OO1|OO1-2|S1|S1-2|张三|6000" },
                Joined(lines, 14));
            // Unlike the receipt job, the issue job stores no batch although the lines carry B1:
            // BatchCode is empty and Colspan holds 13 tildes.
            Assert.Equal(new[] { "|" + new string('~', 13) + "|6000" }, Joined(Main, "SELECT BatchCode, Colspan, WorkPoint FROM ICSExtension WHERE ID='" + lines.Rows[0]["ExtensionID"] + "'"));
            // The issue's list row is marked done.
            Assert.Equal(1, (int)Rows(Middle, "SELECT ISIN FROM ICSOtherOutList WHERE YSID='OO1'").Rows[0][0]);
        }

        [Fact]
        public void OtherListsKeepTheSyncTimeOfAFailingPlantAndGoOnWithTheNext()
        {
            // The same scenarios run first for receipts, then for issues.
            AssertListKeepsTheSyncTimeOfAFailingPlant(new ICSOtherInList(), "其他入库", "普通其他入库", "BT-OI1");
            AssertListKeepsTheSyncTimeOfAFailingPlant(new ICSOtherOutList(), "其他出库", "普通其他出库", "BT-OO1");
        }

        // Without settings rows: a refused org lookup keeps the seeded sync time, an answered one stages the record. With
        // a second configured type name that no enabled type has, or a record whose id is longer than the staging
        // column, the run keeps the seeded sync time. A plant without an organisation before the work point does not
        // stop it.
        private static void AssertListKeepsTheSyncTimeOfAFailingPlant(IJob job, string branch, string type, string bustype)
        {
            string name = job.GetType().Name;
            JObject[] records = { Record("R1", "2026-02-01 00:00:00", bustype) };
            // A 101-character id is longer than the staging column, so a page holding it cannot be
            // inserted.
            JObject[] tooLong = { Record(new string('R', 101), "2026-02-01 00:00:00", bustype) };

            Reset(name, branch, type, Middle + ".DBO." + name, Middle + ".DBO." + name + "s");
            SeedSyncTime(name, "2026-01-10 00:00:00");
            // Deletes all settings rows before the first two runs.
            Exec(Main, "DELETE Sys_SRM_ItemsDetail");
            // The same records are served as both receipts and issues, so the helper needs no
            // branch on the job.
            Serve(records, records);
            RunWithWrongSecret(job);
            AssertStaged(name, "YSID", new string[0]);
            Assert.Equal(new DateTime(2026, 1, 10), SyncTime(name));
            // The second run is answered and stages R1 with the settings rows still gone.
            DateTime before = DateTime.Now.AddSeconds(-1);
            Run(job);
            AssertStaged(name, "YSID", new[] { "R1" }, name, before);

            Reset(name, branch, type, Middle + ".DBO." + name, Middle + ".DBO." + name + "s");
            SeedSyncTime(name, "2026-01-10 00:00:00");
            // Sets F_Define3 on every settings row to a name that no served type has.
            Exec(Main, "UPDATE Sys_SRM_ItemsDetail SET F_Define3=N'没有的类型'");
            Run(job);
            Assert.Equal(new DateTime(2026, 1, 10), SyncTime(name));

            Reset(name, branch, type, Middle + ".DBO." + name, Middle + ".DBO." + name + "s");
            SeedSyncTime(name, "2026-01-10 00:00:00");
            // Only the too-long record is served, so the job's single page fails to insert.
            Serve(tooLong, tooLong);
            Run(job);
            Assert.Equal(new DateTime(2026, 1, 10), SyncTime(name));

            Reset(name, branch, type, Middle + ".DBO." + name, Middle + ".DBO." + name + "s");
            SeedSyncTime(name, "2026-01-10 00:00:00");
            // Plant 5000 is inserted before the test plant and has no organisation; R1 must still
            // be staged for the plant after it.
            Exec(Main, "DELETE Sys_WorkPoint INSERT INTO Sys_WorkPoint (WorkPointCode, WorkPointName) VALUES ('5000', N'无组织工厂'), ('" + WorkPoint + "', N'测试工厂')");
            Serve(records, records);
            // Read anew, as the earlier value predates two runs.
            before = DateTime.Now.AddSeconds(-1);
            Run(job);
            AssertStaged(name, "YSID", new[] { "R1" }, name, before);
        }

        [Fact]
        public void OtherNewJobsGoOnAfterADocumentWhoseSecondLineFailsAndLeaveItPending()
        {
            AssertNewGoesOnAfterAFailingDocument(new ICSOtherInNEW(), "In", "othInRecords");
            AssertNewGoesOnAfterAFailingDocument(new ICSOtherOutNEW(), "Out", "othOutRecords");
        }

        // A: its second line's material code is longer than the column; B: no longer in YS; C: fine.
        private static void AssertNewGoesOnAfterAFailingDocument(IJob job, string kind, string lines)
        {
            // Kind In gives list ICSOtherInList, target table ICSOtherIn and column InDetailID;
            // Out gives the Out counterparts.
            string list = "ICSOther" + kind + "List";
            Reset(job.GetType().Name, tables: new[] { "ICSOther" + kind, Middle + ".DBO." + list });
            // B is queued but never served.
            Exec(Middle, "INSERT INTO " + list + " (YSID, Org, OrgCode, CODE, ISIN) VALUES ('A', '" + OrgId + "', '6000', 'QT-A', 0), "
                + "('B', '" + OrgId + "', '6000', 'QT-B', 0), ('C', '" + OrgId + "', '6000', 'QT-C', 0)");
            JObject a = Detail("A", lines);
            // Only A's second line is too long; its first line is valid.
            a[lines][1]["product_cCode"] = new string('M', 101);
            JObject[] docs = { a, Detail("C", lines) };
            // The documents go to the in path for the receipt job and to the out path otherwise,
            // with the other side served empty.
            Serve(kind == "In" ? docs : new JObject[0], kind == "In" ? new JObject[0] : docs);

            Run(job);

            // A stays pending, B's row is deleted and C is done.
            Assert.Equal(new[] { "A|0", "C|1" }, Joined(Middle, "SELECT YSID, ISIN FROM " + list + " ORDER BY YSID"));
            // A-1 is expected in the target table although A failed on its second line and stays
            // pending; both of C's lines are written.
            Assert.Equal(new[] { "A-1", "C-1", "C-2" }, Joined(Main, "SELECT " + kind + "DetailID FROM ICSOther" + kind + " ORDER BY " + kind + "DetailID"));
        }
    }
}
