using Newtonsoft.Json.Linq;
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
            Ys(new JObject
            {
                ["digitalModel/transtype/tree"] = TransTypeTree("T1", "生产制造", "T10", "委外", "TT-WW", "委外到货"),
                ["digitalModel/transtype"] = new JArray(TransType("BT-WWDH", "TT-WW", "普通委外到货"), TransType("BT-WWTH", "TT-WW", "委外退货")),
                ["mfg/arriveorder"] = new JArray(arrivals),
                ["digitalModel/vendor"] = JArray.Parse(@"[{ ""id"": ""V1"", ""code"": ""VEN001"" }]"),
            });
        }

        private const string Lines = "SELECT n.ODNCode, n.Sequence, n.ODNType, n.VenCode, n.InvCode, n.Quantity, n.Amount, n.UnitPrice, n.Currency, n.Status, n.ODNID, n.ODNDetailID, "
            + "n.OOID, n.OODetailID, n.EATTRIBUTE9, n.EATTRIBUTE10, n.RCVQuantity, n.WorkPoint, e.BatchCode FROM ICSODeliveryNotice n JOIN ICSExtension e ON e.ID = n.ExtensionID";

        [Fact]
        public void ODeliveryNoticeListStagesTheAuditedArrivalsOfTheType()
        {
            Reset("ICSODeliveryNoticeList", "委外到货", "普通委外到货", Middle + ".DBO.ICSODeliveryNoticeList", Middle + ".DBO.ICSODeliveryNoticeLists");
            Serve(Arrival("OA1", "WWDH-1", "1", "BT-WWDH", "2026-02-01 00:00:00"), Arrival("OA2", "WWDH-2", "0", "BT-WWDH", "2026-02-02 00:00:00"),
                Arrival("OA3", "WWTH-3", "1", "BT-WWTH", "2026-02-03 00:00:00"));

            Run(new ICSODeliveryNoticeList());

            AssertStaged("ICSODeliveryNoticeList", "YSID, Org, OrgCode, Vendor, CODE, ISIN", new[] { "OA1|ORG6000|6000|V1|WWDH-1|0" });
        }

        [Fact]
        public void ODeliveryNoticeTListStagesTheUnauditedArrivalsOfTheType()
        {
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
            Exec(Middle, "INSERT INTO ICSODeliveryNoticeList (YSID, Org, OrgCode, Vendor, CODE, ISIN) VALUES ('OA1', '" + OrgId + "', '6000', 'V1', 'WWDH-1', 0)");
            Serve(Arrival("OA1", "WWDH-1", "1", "BT-WWDH", "2026-02-01 00:00:00"));

            Run(new ICSODeliveryNoticeNEW());

            Assert.Equal(new[] { "WWDH-1|10|1|VEN001|M001|6.000000|6.000000|2.500000|人民币|2|OA1|OA1-1|OO1|OO1-1|5|1|0.000000|6000|B01" },
                Joined(Main, Lines));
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
            Serve();

            Run(new ICSODeliveryNoticeTNEW());

            Assert.Equal(0, Rows(Middle, "SELECT * FROM ICSODeliveryNoticeTList").Rows.Count);
            Assert.Equal(0, Rows(Main, "SELECT * FROM ICSODeliveryNotice").Rows.Count);
        }
    }
}
