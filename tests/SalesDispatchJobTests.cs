/*
 * Runs the sales delivery and return jobs end to end and checks the ICSSDN rows and list flags
 * they leave. ICSSoDispatchNEW and ICSSoDispatchTNEW share the helpers Voucher, Line, Serve and
 * Pending and differ in the detail key and list table they use. Each writes one ICSSDN row per
 * line, sets ISIN to 1 on success, and keeps the list row at 0 when the document or any line
 * fails. ICSSoDispatchTList stages returns of the configured type changed since the seeded sync
 * time, and keeps that sync time when a call, type or page fails. Sdn reads back the written rows
 * and checks each one's ICSExtension row.
 */
using System;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static BrilaTro.FromERP.YS.Tests.StandIns;

namespace BrilaTro.FromERP.YS.Tests
{
    // ICSSoDispatchNEW, ICSSoDispatchTList and ICSSoDispatchTNEW through IJob.Execute, as the scheduler calls them.
    [Collection("stand-ins")]
    public class SalesDispatchJobTests
    {
        /// <summary>
        /// The columns Sdn reads back. ExtensionID is last so that Take(22) can drop its generated
        /// value.
        /// </summary>
        private const string SdnColumns = @"SDNCode, Sequence, SOCode, SOSequence, CusCode, CusName, Type, InvCode, WHCode, Quantity, Amount, CreatePerson, CreateDateTime,
            Status, SDNID, SDNDetailID, ArriveDate, MTIME, SDNQuantity, EATTRIBUTE9, EATTRIBUTE10, WorkPoint, ExtensionID";

        /// <summary>
        /// Builds one confirmed voucher of type BT1 for customer C1, dated 2026-02-01 09:00. lines
        /// names the detail array, deliveryDetails for deliveries and saleReturnDetails for
        /// returns, and the voucher may have no details.
        /// </summary>
        private static JObject Voucher(string id, string lines, params JObject[] details)
        {
            return new JObject
            {
                ["id"] = id, ["code"] = "XS-" + id, ["agentId"] = "C1", ["agentId_name"] = "客户一", ["creator"] = "张三", ["createTime"] = "2026-02-01 09:00:00",
                ["pubts"] = "2026-02-01 09:00:00", ["auditTime"] = "2026-02-01 09:00:00", ["saleReturnStatus"] = "CONFIRMSALERETURNORDER", ["transactionTypeId"] = "BT1",
                [lines] = new JArray(details),
            };
        }

        /// <summary>
        /// Builds a detail line whose productCode and orderDetailId derive from lineno: 10 gives
        /// M001 and SOD-10, and 20 gives M002 and SOD-20. more holds field name and value pairs
        /// that add or overwrite fields, so its length must be even.
        /// </summary>
        private static JObject Line(string id, int lineno, decimal qty, params object[] more)
        {
            JObject line = new JObject { ["id"] = id, ["lineno"] = lineno, ["qty"] = qty, ["subQty"] = qty, ["productCode"] = "M00" + lineno / 10, ["orderNo"] = "SO-1", ["orderDetailId"] = "SOD-" + lineno };
            for (int i = 0; i < more.Length; i += 2)
                line[(string)more[i]] = JToken.FromObject(more[i + 1]);
            return line;
        }

        private static void Serve(string key, params JObject[] vouchers)
        {
            // The merchant list maps C1, which belongs to ORG6000, to code CUS001, the value the
            // expected rows carry as CusCode.
            Ys(new JObject { [key] = new JArray(vouchers), ["digitalModel/merchant"] = JArray.Parse(@"[{ ""id"": ""C1"", ""belongOrgId"": ""ORG6000"", ""code"": ""CUS001"" }]") });
        }

        private static void Pending(string job, string list, params string[] ids)
        {
            // Clears the job's state, ICSSDN and the given list table. Then it adds one pending
            // row per id with code XS- plus the id, the same code Voucher gives.
            Reset(job, tables: new[] { "ICSSDN", Middle + ".DBO." + list });
            foreach (string id in ids)
                Exec(Middle, "INSERT INTO " + list + " (YSID, Org, OrgCode, CODE, ISIN) VALUES ('" + id + "', '" + OrgId + "', '6000', 'XS-" + id + "', 0)");
        }

        // SD1/SR1: the customer lookup finds nothing; SD3/SR3: the second line's product code is longer than ICSSDN.InvCode.
        private static void ServeOneFailingDocumentAndOneFailingLine(string key, string prefix, string lines, decimal qty)
        {
            JObject unknownCustomer = Voucher(prefix + "1", lines, Line(prefix + "1-1", 10, qty));
            unknownCustomer["agentId"] = "C9";
            // The second voucher is the only one expected to succeed. The third has a valid first
            // line and a second line whose product code is 101 characters long.
            Serve(key, unknownCustomer, Voucher(prefix + "2", lines, Line(prefix + "2-1", 10, qty)),
                Voucher(prefix + "3", lines, Line(prefix + "3-1", 10, qty), Line(prefix + "3-2", 20, qty, "productCode", new string('M', 101))));
        }

        private static string[] Sdn()
        {
            // Every written line must have exactly one ICSExtension row of work point 6000 before
            // the rows are formatted.
            DataTable lines = Rows(Main, "SELECT " + SdnColumns + " FROM ICSSDN ORDER BY Sequence");
            foreach (DataRow line in lines.Rows)
                Assert.Equal(1, Rows(Main, "SELECT * FROM ICSExtension WHERE ID='" + line["ExtensionID"] + "' AND WorkPoint='6000'").Rows.Count);
            // Dates are cut to minutes, and DBNull shows as an empty field, as in the empty WHCode
            // and EATTRIBUTE columns of the delivery rows.
            return lines.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Take(22).Select(v => v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm") : v))).ToArray();
        }

        [Fact]
        public void SoDispatchNewWritesOneSdnLinePerDeliveryLineAndMarksTheDeliveryDone()
        {
            Pending("ICSSoDispatchNEW", "ICSSoDispatchList", "SD1");
            // Quantities 5 and 2.5 become both Quantity and Amount; deliveries are expected with
            // Type 1 and SDNQuantity 0.
            Serve("sd/voucherdelivery", Voucher("SD1", "deliveryDetails", Line("SD1-1", 10, 5), Line("SD1-2", 20, 2.5m)));

            Run(new ICSSoDispatchNEW());

            Assert.Equal(new[]
            {
                "XS-SD1|10|SO-1|SOD-10|CUS001|客户一|1|M001||5.000000|5.000000|张三|2026-02-01 09:00|2|SD1|SD1-1|2026-02-01 09:00|2026-02-01 09:00|0.000000|||6000",
                "XS-SD1|20|SO-1|SOD-20|CUS001|客户一|1|M002||2.500000|2.500000|张三|2026-02-01 09:00|2|SD1|SD1-2|2026-02-01 09:00|2026-02-01 09:00|0.000000|||6000",
            }, Sdn());
            Assert.Equal(1, (int)Rows(Middle, "SELECT ISIN FROM ICSSoDispatchList WHERE YSID='SD1'").Rows[0][0]);
        }

        [Fact]
        public void SoDispatchNewMarksTheDeliveryDoneWithTheMessageWhenTheDetailIsRefused()
        {
            Pending("ICSSoDispatchNEW", "ICSSoDispatchList", "SD9");
            Serve("sd/voucherdelivery", Voucher("SD9", "deliveryDetails", Line("SD9-1", 10, 5)));
            // With every call refused, the delivery is still marked done with the returned
            // message, and ICSSDN stays empty.
            RunWithWrongSecret(new ICSSoDispatchNEW());

            DataRow row = Rows(Middle, "SELECT ISIN, MSG FROM ICSSoDispatchList WHERE YSID='SD9'").Rows[0];
            Assert.Equal(1, (int)row["ISIN"]);
            Assert.Equal("access_token is missing, unknown or expired", row["MSG"]);
            Assert.Equal(0, Rows(Main, "SELECT * FROM ICSSDN").Rows.Count);
        }

        [Fact]
        public void SoDispatchNewGoesOnAfterAFailingDeliveryAndLeavesADeliveryWithAFailingLinePending()
        {
            Pending("ICSSoDispatchNEW", "ICSSoDispatchList", "SD1", "SD2", "SD3");
            ServeOneFailingDocumentAndOneFailingLine("sd/voucherdelivery", "SD", "deliveryDetails", 5);

            Run(new ICSSoDispatchNEW());

            Assert.Equal(new[] { "SD1|0", "SD2|1", "SD3|0" }, Joined(Middle, "SELECT YSID, ISIN FROM ICSSoDispatchList ORDER BY YSID"));
            // SD3's first line stays written even though SD3's list row remains at 0.
            Assert.Equal(new[] { "SD2-1", "SD3-1" }, Joined(Main, "SELECT SDNDetailID FROM ICSSDN ORDER BY SDNDetailID"));
        }

        [Fact]
        public void SoDispatchTListKeepsTheSyncTimeWhenACallATypeOrAPageFails()
        {
            JObject tooLong = Voucher("SR4", "saleReturnDetails");
            // A code 101 characters long, which the staging table refuses.
            tooLong["code"] = new string('X', 101);
            // YS refuses every call (no type configured); the second configured type is unknown; the staging table refuses a code of 101 characters.
            foreach (var (firstType, secondType, voucher, refused) in new[] { ("", "", Voucher("SR1", "saleReturnDetails"), true), ("普通退货", "未知退货", Voucher("SR1", "saleReturnDetails"), false), ("普通退货", "", tooLong, false) })
            {
                Reset("ICSSoDispatchTList", "销售退货", firstType, Middle + ".DBO.ICSSoDispatchTList", Middle + ".DBO.ICSSoDispatchTLists");
                // secondType goes into F_Define3 on every configuration row for the current case.
                Exec(Main, "UPDATE Sys_SRM_ItemsDetail SET F_Define3=N'" + secondType + "'");
                SeedSyncTime("ICSSoDispatchTList", "2026-01-10 00:00:00");
                Ys(new JObject
                {
                    ["digitalModel/transtype/tree"] = TransTypeTree("T0", "销售服务", "T00", "销售", "TT-SR", "销售退货"),
                    ["digitalModel/transtype"] = new JArray(TransType("BT1", "TT-SR", "普通退货")),
                    ["sd/vouchersalereturn"] = new JArray(voucher),
                });

                // Only the first case runs with the wrong secret. The other two fail on the
                // unknown type or on the page insert.
                if (refused)
                    RunWithWrongSecret(new ICSSoDispatchTList());
                else
                    Run(new ICSSoDispatchTList());

                // All three cases must keep the seeded sync time.
                Assert.Equal(new DateTime(2026, 1, 10), SyncTime("ICSSoDispatchTList"));
            }
        }

        [Fact]
        public void SoDispatchTListStagesTheConfirmedReturnsOfTheTypeChangedSinceTheLastSync()
        {
            Reset("ICSSoDispatchTList", "销售退货", "普通退货", Middle + ".DBO.ICSSoDispatchTList", Middle + ".DBO.ICSSoDispatchTLists");
            SeedSyncTime("ICSSoDispatchTList", "2026-01-10 00:00:00");
            JObject older = Voucher("SR2", "saleReturnDetails"), otherType = Voucher("SR3", "saleReturnDetails");
            // SR2 has an older pubts but the same auditTime as SR1, so being left out shows
            // returns are picked by pubts. SR3 is of type BT2, not the configured one, so only SR1
            // is staged.
            older["pubts"] = "2026-01-09 00:00:00";
            otherType["transactionTypeId"] = "BT2";
            Ys(new JObject
            {
                ["digitalModel/transtype/tree"] = TransTypeTree("T0", "销售服务", "T00", "销售", "TT-SR", "销售退货"),
                ["digitalModel/transtype"] = new JArray(TransType("BT1", "TT-SR", "普通退货"), TransType("BT2", "TT-SR", "样品退货")),
                ["sd/vouchersalereturn"] = new JArray(Voucher("SR1", "saleReturnDetails"), older, otherType),
            });
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(new ICSSoDispatchTList());

            AssertStaged("ICSSoDispatchTList", "YSID, Org, OrgCode, CODE, ISIN", new[] { "SR1|ORG6000|6000|XS-SR1|0" }, "ICSSoDispatchTList", before);
        }

        [Fact]
        public void SoDispatchTNewWritesTheReturnLinesWithPositiveQuantitiesAndMarksTheReturnDone()
        {
            Pending("ICSSoDispatchTNEW", "ICSSoDispatchTList", "SR1");
            // Return lines carry negative qty, -5 and -2.5, and are expected back positive as 5
            // and 2.5 with Type 2. outStockQty and notStockQty land in EATTRIBUTE9 and
            // EATTRIBUTE10: 3 and 2 for the first line, 0 and 2.5 for the second. Only the first
            // line has a batch number.
            Serve("sd/vouchersalereturn", Voucher("SR1", "saleReturnDetails",
                Line("SR1-1", 10, -5, "batchNo", "B1", "outStockQty", 3, "notStockQty", 2), Line("SR1-2", 20, -2.5m, "outStockQty", 0, "notStockQty", 2.5)));

            Run(new ICSSoDispatchTNEW());

            Assert.Equal(new[]
            {
                "XS-SR1|10|SO-1|SOD-10|CUS001|客户一|2|M001||5.000000|5.000000|张三|2026-02-01 09:00|2|SR1|SR1-1|2026-02-01 09:00|2026-02-01 09:00|0.000000|3|2|6000",
                "XS-SR1|20|SO-1|SOD-20|CUS001|客户一|2|M002||2.500000|2.500000|张三|2026-02-01 09:00|2|SR1|SR1-2|2026-02-01 09:00|2026-02-01 09:00|0.000000|0|2.5|6000",
            }, Sdn());
            // The first return line's batch number B1 sits in the second tilde-separated field of
            // its extension's Colspan.
            Assert.Equal("~B1~~~~~~~~~~~~", Rows(Main, "SELECT e.Colspan FROM ICSSDN s JOIN ICSExtension e ON e.ID=s.ExtensionID WHERE s.Sequence='10'").Rows[0][0]);
            Assert.Equal(1, (int)Rows(Middle, "SELECT ISIN FROM ICSSoDispatchTList WHERE YSID='SR1'").Rows[0][0]);
        }

        [Fact]
        public void SoDispatchTNewGoesOnAfterAFailingReturnAndLeavesAReturnWithAFailingLinePending()
        {
            Pending("ICSSoDispatchTNEW", "ICSSoDispatchTList", "SR1", "SR2", "SR3");
            // The same failure layout as for deliveries, with the negative quantity that returns
            // carry.
            ServeOneFailingDocumentAndOneFailingLine("sd/vouchersalereturn", "SR", "saleReturnDetails", -5);

            Run(new ICSSoDispatchTNEW());

            Assert.Equal(new[] { "SR1|0", "SR2|1", "SR3|0" }, Joined(Middle, "SELECT YSID, ISIN FROM ICSSoDispatchTList ORDER BY YSID"));
            // As with deliveries, SR3's first line is written while SR3 stays pending.
            Assert.Equal(new[] { "SR2-1", "SR3-1" }, Joined(Main, "SELECT SDNDetailID FROM ICSSDN ORDER BY SDNDetailID"));
        }
    }
}
