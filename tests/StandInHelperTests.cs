using System;
using System.Data;
using System.Linq;
using Xunit;
using static BrilaTro.FromERP.YS.Tests.StandIns;

namespace BrilaTro.FromERP.YS.Tests
{
    // ICSHelper and YSHepler as the jobs call them, against the running stand-ins.
    [Collection("stand-ins")]
    public class StandInHelperTests
    {
        /// <summary>
        /// Read once for the whole class and passed to every ICSHelper call below.
        /// </summary>
        private static readonly string Wms = ICSHelper.GetConnectString();

        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test and
        /// clears ICSERPTime, so no test sees another's stored times.
        /// </summary>
        public StandInHelperTests()
        {
            Reset("ICSPOList", "采购订单");
        }

        [Fact]
        public void GetErpDbReturnsTheWorkPoints()
        {
            Exec(Main, "INSERT INTO Sys_WorkPoint (WorkPointCode) VALUES ('7000')");
            // Reset leaves only 6000, so the insert makes exactly two rows. Sorting removes any
            // dependence on row order.
            Assert.Equal(new[] { "6000", "7000" }, ICSHelper.GetERPDB(Wms).Rows.Cast<DataRow>().Select(r => r["WorkPointCode"].ToString()).OrderBy(c => c));
        }

        [Fact]
        public void GetLastTimeSeedsTheFirstRunThenReturnsTheStoredTime()
        {
            // No ICSERPTime row exists after Reset, so this first call is expected to insert one
            // and return 2020-01-01 00:00.
            DataTable first = ICSHelper.GetlastTime(Wms, "NS", "ICSPOList6000", "6000", "", "#TempPO");
            Assert.Equal(new DateTime(2020, 1, 1), (DateTime)first.Rows[0]["DateTime"]);
            DataTable seeded = Rows(Main, "SELECT Date, Time FROM ICSERPTime WHERE Namespace='NS' AND Class='ICSPOList6000' AND WorkPoint='6000'");
            Assert.Equal("2020-01-01", seeded.Rows[0]["Date"]);
            Assert.Equal("00:00:00", seeded.Rows[0]["Time"]);

            // Changes every row, which is fine because the previous call left exactly one.
            Exec(Main, "UPDATE ICSERPTime SET DateTime='2026-03-04 05:06:07'");
            DataTable second = ICSHelper.GetlastTime(Wms, "NS", "ICSPOList6000", "6000", "", "#TempPO");
            // A single row shows the second call read the stored time rather than seeding again.
            Assert.Single(second.Rows);
            Assert.Equal(new DateTime(2026, 3, 4, 5, 6, 7), (DateTime)second.Rows[0]["DateTime"]);
        }

        [Fact]
        public void TheTimeBatchStoresTheMtimeOfItsTempTable()
        {
            string sql = ICSHelper.Time("NS", "ICSPOList6000", "6000", "select '2026-05-06 07:08:09' MTIME into  #TempPO ", "#TempPO") + " DROP TABLE #TempPO ";
            ICSHelper.ExecuteDate(Wms, sql);
            // The same batch with a later MTIME must update the one row, not add a second; Date
            // and Time follow as the split text of 2026-06-07 08:09:10.
            ICSHelper.ExecuteDate(Wms, sql.Replace("2026-05-06 07:08:09", "2026-06-07 08:09:10"));

            DataTable stored = Rows(Main, "SELECT Date, Time, DateTime FROM ICSERPTime WHERE Namespace='NS' AND Class='ICSPOList6000' AND WorkPoint='6000'");
            Assert.Single(stored.Rows);
            Assert.Equal(new DateTime(2026, 6, 7, 8, 9, 10), (DateTime)stored.Rows[0]["DateTime"]);
            Assert.Equal("2026-06-07", stored.Rows[0]["Date"]);
            Assert.Equal("08:09:10", stored.Rows[0]["Time"]);

            // A run whose temp table has no row keeps the stored time.
            ICSHelper.ExecuteDate(Wms, ICSHelper.Time("NS", "ICSPOList6000", "6000", "select MTIME into #TempPO from ICSERPTime where 1=0", "#TempPO") + " DROP TABLE #TempPO ");
            // The always-false filter gives a temp table with an MTIME column but no rows.
            Assert.Equal(new DateTime(2026, 6, 7, 8, 9, 10), (DateTime)Rows(Main, "SELECT DateTime FROM ICSERPTime WHERE Class='ICSPOList6000'").Rows[0][0]);
        }

        [Fact]
        public void ExecuteDateCommitsAGoodBatchAndRollsBackAndRethrowsAFailingOne()
        {
            ICSHelper.ExecuteDate(Wms, "INSERT INTO Sys_WorkPoint (WorkPointCode) VALUES ('7000') INSERT INTO Sys_WorkPoint (WorkPointCode) VALUES ('8000')");
            // The first INSERT succeeds before the missing table fails, so 9000's absence below
            // shows the whole batch was rolled back.
            Assert.ThrowsAny<Exception>(() => ICSHelper.ExecuteDate(Wms, "INSERT INTO Sys_WorkPoint (WorkPointCode) VALUES ('9000') INSERT INTO NoSuchTable (A) VALUES (1)"));

            Assert.Equal(new[] { "6000", "7000", "8000" }, Rows(Main, "SELECT WorkPointCode FROM Sys_WorkPoint").Rows.Cast<DataRow>().Select(r => r[0].ToString()).OrderBy(c => c));
        }

        [Fact]
        public void GetYsReturnsOnlyEnabledYsjyRowsOfTheJob()
        {
            // Only row a should match: b is disabled, c's parent item is disabled, d's parent is
            // not YSJY, and e and XICSPOList in f do not start with the job name. ICSPOList2 in a
            // does.
            Exec(Main, @"INSERT INTO Sys_SRM_Items (F_Id, F_EnCode, F_EnabledMark) VALUES ('OFF', 'YSJY', '0'), ('OTHER', 'PORelease', '1')
                INSERT INTO Sys_SRM_ItemsDetail (F_Id, F_ItemId, F_ItemCode, F_Define1, F_EnabledMark) VALUES
                ('a', 'YSJY', 'ICSPOList2', 'second', '1'), ('b', 'YSJY', 'ICSPOList3', 'disabled', '0'), ('c', 'OFF', 'ICSPOList4', 'parent off', '1'),
                ('d', 'OTHER', 'ICSPOList5', 'not YSJY', '1'), ('e', 'YSJY', 'ICSPONEW', 'other job', '1'), ('f', 'YSJY', 'XICSPOList', 'prefix', '1')");

            // The reset row adds the second value. Ordinal comparison keeps the expected order the
            // same under any culture.
            Assert.Equal(new[] { "second", "采购订单" }, ICSHelper.getYS(Wms, "ICSPOList").Rows.Cast<DataRow>().Select(r => r["F_Define1"].ToString()).OrderBy(c => c, StringComparer.Ordinal));
        }

        [Fact]
        public void GetTokenAndGatewayComeFromTheYsServer()
        {
            // Serves only the default organisation list, tenant and app.
            Ys(new Newtonsoft.Json.Linq.JObject());
            // Expected to equal the YSURL setting WriteConfig wrote.
            Assert.Equal("http://127.0.0.1:8091", YSHepler.GetSELECTURL());
            Assert.NotEqual("", YSHepler.GetToken());
            try
            {
                WriteConfig("wrong-secret");
                Assert.Equal("", YSHepler.GetToken());
            }
            finally
            {
                // The settings file is shared by the whole collection, so the right secret must be
                // back even if an assertion fails.
                WriteConfig("test-app-secret");
            }
        }

        [Fact]
        public void HttpPostToAServerThatIsNotThereThrowsTheNetworkError()
        {
            // Throws, unlike ThrowsAny, passes only for WebException itself.
            Assert.Throws<System.Net.WebException>(() => YSHepler.HttpPost("http://127.0.0.1:9/", "{}"));
        }
    }
}
