using System;
using Newtonsoft.Json.Linq;
using Quartz;
using Xunit;
using static BrilaTro.FromERP.YS.Tests.StandIns;

namespace BrilaTro.FromERP.YS.Tests
{
    // ICSVendorList, ICSInventoryList, ICSWarehouseList and ICSUserList through IJob.Execute, as the scheduler calls them.
    [Collection("stand-ins")]
    public class MasterDataJobTests
    {
        /// <summary>
        /// Clears the job's staging table and the table of the same name with an added "s" in the
        /// middle database, then stores time as the job's last sync; records dated before it must
        /// not be staged.
        /// </summary>
        private static void Synced(string job, string time)
        {
            Reset(job, tables: new[] { Middle + ".DBO." + job, Middle + ".DBO." + job + "s" });
            SeedSyncTime(job, time);
        }

        /// <summary>
        /// Builds a record with id and code plus name/value pairs taken two at a time from more, so
        /// Doc("V1", "VEN001", "pubts", "2026-02-01 00:00:00") adds one pubts key; an odd count
        /// reads past the array's end and throws.
        /// </summary>
        private static JObject Doc(string id, string code, params object[] more)
        {
            JObject doc = new JObject { ["id"] = id, ["code"] = code };
            for (int i = 0; i < more.Length; i += 2)
                doc[(string)more[i]] = JToken.FromObject(more[i + 1]);
            return doc;
        }

        /// <summary>
        /// The job instances the loop tests run in turn; each one's type name picks its staging
        /// table and its sync-time key.
        /// </summary>
        private static readonly IJob[] Lists = { new ICSVendorList(), new ICSInventoryList(), new ICSWarehouseList(), new ICSUserList() };

        // One record that each of the four list calls answers, served to all of them.
        private static JObject EveryList(string id, string code)
        {
            // Carries every field any of the four jobs filters on, with pubts and createTime both
            // after the seeded sync time, the org fields set to OrgId and both enable flags set,
            // so one record passes each job's filter.
            JObject doc = Doc(id, code, "name", "张三", "createOrgId", OrgId, "org", OrgId, "orgVid", OrgId, "iUsed", "enable", "enable", 1,
                "pubts", "2026-02-01 00:00:00", "createTime", "2026-02-01 00:00:00");
            return new JObject { ["digitalModel/vendor"] = new JArray(doc), ["digitalModel/product/integration"] = new JArray(doc),
                ["digitalModel/warehouse"] = new JArray(doc), ["hrcloud/staff"] = new JArray(doc) };
        }

        [Fact]
        public void VendorListStagesTheVendorsChangedSinceTheLastSync()
        {
            Synced("ICSVendorList", "2026-01-10 00:00:00");
            // Neither vendor carries an org field, yet both are expected with Org ORG6000 and
            // OrgCode 6000, so those columns come from the plant's org lookup and not from the
            // record; both pubts values fall after the seeded 2026-01-10.
            Ys(new JObject { ["digitalModel/vendor"] = new JArray(Doc("V1", "VEN001", "pubts", "2026-02-01 00:00:00"), Doc("V2", "VEN002", "pubts", "2026-02-02 00:00:00")) });
            // Read a second before the run and handed to AssertStaged with the job name, for the
            // sync time the run stores.
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(new ICSVendorList());

            AssertStaged("ICSVendorList", "YSID, Org, OrgCode, CODE, ISIN", new[] { "V1|ORG6000|6000|VEN001|0", "V2|ORG6000|6000|VEN002|0" }, "ICSVendorList", before);
        }

        [Fact]
        public void VendorListStagesNothingWhenEveryVendorIsOlderThanTheLastSync()
        {
            Synced("ICSVendorList", "2026-01-10 00:00:00");
            // V1's pubts, 2026-01-09, is one day before the seeded sync time, so no staged row is
            // expected.
            Ys(new JObject { ["digitalModel/vendor"] = new JArray(Doc("V1", "VEN001", "pubts", "2026-01-09 00:00:00")) });
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(new ICSVendorList());

            AssertStaged("ICSVendorList", "YSID", new string[0], "ICSVendorList", before);
        }

        [Fact]
        public void InventoryListStagesTheProductsChangedSinceTheLastSync()
        {
            Synced("ICSInventoryList", "2026-01-10 00:00:00");
            // P2 was created by ORG0001, not the plant's org, yet it is still expected: CreateOrg
            // keeps the record's createOrgId while Org and OrgCode come from the plant.
            Ys(new JObject { ["digitalModel/product/integration"] = new JArray(
                Doc("P1", "M001", "createOrgId", "ORG6000", "pubts", "2026-02-01 00:00:00"), Doc("P2", "M002", "createOrgId", "ORG0001", "pubts", "2026-02-02 00:00:00")) });
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(new ICSInventoryList());

            AssertStaged("ICSInventoryList", "YSID, Org, OrgCode, CreateOrg, CODE, ISIN", new[] { "P1|ORG6000|6000|ORG6000|M001|0", "P2|ORG6000|6000|ORG0001|M002|0" },
                "ICSInventoryList", before);
        }

        [Fact]
        public void WarehouseListStagesTheEnabledWarehousesOfTheOrgCreatedSinceTheLastSync()
        {
            Synced("ICSWarehouseList", "2026-01-10 00:00:00");
            // These records carry createTime rather than pubts, together with org and iUsed, since
            // the warehouse job selects by creation date.
            Ys(new JObject { ["digitalModel/warehouse"] = new JArray(
                Doc("W1", "WH01", "org", OrgId, "iUsed", "enable", "createTime", "2026-02-01 00:00:00"),
                Doc("W2", "WH02", "org", OrgId, "iUsed", "enable", "createTime", "2026-02-02 00:00:00")) });
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(new ICSWarehouseList());

            AssertStaged("ICSWarehouseList", "YSID, Org, OrgCode, CODE, ISIN", new[] { "W1|ORG6000|6000|WH01|0", "W2|ORG6000|6000|WH02|0" }, "ICSWarehouseList", before);
        }

        [Fact]
        public void UserListStagesTheEnabledStaffOfTheOrgChangedSinceTheLastSync()
        {
            Synced("ICSUserList", "2026-01-10 00:00:00");
            // Staff records match on orgVid and enable, NAME is staged from name, and pubts
            // carries the change date.
            Ys(new JObject { ["hrcloud/staff"] = new JArray(
                Doc("U1", "E001", "name", "张三", "orgVid", OrgId, "enable", 1, "pubts", "2026-02-01 00:00:00"),
                Doc("U2", "E002", "name", "李四", "orgVid", OrgId, "enable", 1, "pubts", "2026-02-02 00:00:00")) });
            DateTime before = DateTime.Now.AddSeconds(-1);

            Run(new ICSUserList());

            AssertStaged("ICSUserList", "YSID, Org, OrgCode, CODE, NAME, ISIN", new[] { "U1|ORG6000|6000|E001|张三|0", "U2|ORG6000|6000|E002|李四|0" }, "ICSUserList", before);
        }

        [Fact]
        public void ListJobsKeepTheSyncTimeWhenTheOrgLookupIsRefused()
        {
            // Each pass resets, seeds and serves before its own run, so the four jobs are checked
            // one after another with the same setup.
            foreach (IJob job in Lists)
            {
                string name = job.GetType().Name;
                Synced(name, "2026-01-10 00:00:00");
                Ys(EveryList("X1", "C001"));

                // With the wrong secret the org lookup is refused; the job must stage nothing and
                // leave the sync time at the seeded 2026-01-10, so the next run still asks for
                // records since then.
                RunWithWrongSecret(job);

                AssertStaged(name, "YSID", new string[0]);
                Assert.Equal(new DateTime(2026, 1, 10), SyncTime(name));
            }
        }

        [Fact]
        public void ListJobsKeepTheSyncTimeWhenTheDatabaseRefusesThePage()
        {
            foreach (IJob job in Lists)
            {
                string name = job.GetType().Name;
                Synced(name, "2026-01-10 00:00:00");
                Ys(EveryList("X1", new string('C', 101))); // the staging tables' CODE is nvarchar(100)

                // The 101-character code cannot be inserted, so the page fails as a whole: no row
                // remains staged and the sync time stays where it was.
                Run(job);

                AssertStaged(name, "YSID", new string[0]);
                Assert.Equal(new DateTime(2026, 1, 10), SyncTime(name));
            }
        }

        [Fact]
        public void ListJobsSyncTheNextPlantWhenAPlantHasNoOrg()
        {
            foreach (IJob job in Lists)
            {
                string name = job.GetType().Name;
                Synced(name, "2026-01-10 00:00:00");
                // 5000 comes first and the org lookup answers it with no data.
                Exec(Main, "DELETE Sys_WorkPoint INSERT INTO Sys_WorkPoint (WorkPointCode, WorkPointName) VALUES ('5000', N'无组织工厂') "
                    + "INSERT INTO Sys_WorkPoint (WorkPointCode, WorkPointName) VALUES ('" + WorkPoint + "', N'测试工厂')");
                Ys(EveryList("X1", "C001"));
                DateTime before = DateTime.Now.AddSeconds(-1);

                Run(job);

                // Only the record for the test plant is expected, with OrgCode 6000: plant 5000,
                // whose org lookup returns no data, is passed over and the run goes on to the next
                // plant.
                AssertStaged(name, "YSID, OrgCode", new[] { "X1|6000" }, name, before);
            }
        }
    }
}
