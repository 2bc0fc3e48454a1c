/*
 * Checks, without a database or YS, the string builders the jobs depend on: the SQL wrapper that
 * reads and stores a sync time, the INSERT and UPDATE prefixes that callers finish with their own
 * source clause, the pinyin helper and the request signature.
 */
using System.Collections.Generic;
using Xunit;

namespace BrilaTro.FromERP.YS.Tests
{
    // The rules in ICSHelper and YSHepler that every job rests on and that need no server.
    public class HelperRulesTests
    {
        [Fact]
        public void TimeWrapsTheJobSqlBetweenReadingAndStoringTheSyncTime()
        {
            string sql = ICSHelper.Time("NS", "ICSPOList6000", "6000", "select '2026-01-02 03:04:05' MTIME into #TempPO", "#TempPO");

            // The order of these fragments is the rule: seed the row if missing, read the last
            // time, run the job's SQL, take the newest MTIME from its temp table, then store it.
            // Because MAX over an empty table is NULL, the guard on the UPDATE keeps the stored
            // time when the job found nothing.
            int seed = sql.IndexOf("IF NOT EXISTS(SELECT ID FROM ICSERPTime WHERE Namespace='NS' AND Class='ICSPOList6000' AND WorkPoint='6000')");
            int read = sql.IndexOf("SELECT @LastTime=DateTime FROM ICSERPTime WHERE Namespace='NS' AND Class='ICSPOList6000' AND WorkPoint='6000'");
            int job = sql.IndexOf("select '2026-01-02 03:04:05' MTIME into #TempPO");
            int max = sql.IndexOf("SELECT @LastTime=MAX(MTIME) FROM #TempPO");
            int store = sql.IndexOf("UPDATE ICSERPTime SET Date=CONVERT(VARCHAR(10),@LastTime,23),Time=CONVERT(VARCHAR(10),@LastTime,24),DateTime=@LastTime,MTIME=GETDATE()  WHERE Namespace='NS' AND Class='ICSPOList6000' AND WorkPoint='6000' AND @LastTime IS NOT NULL");
            Assert.True(seed >= 0 && seed < read && read < job && job < max && max < store, sql);
            Assert.Contains("DECLARE @LastTime datetime='2000-01-01'", sql);
        }

        [Fact]
        public void InsertSqlPairsColumnsWithRawValuesAndLeavesTheSourceOpen()
        {
            // Values are inserted as given, so literals carry their own quotes and functions such
            // as NEWID() pass through. An empty map gives an empty string, not a bare INSERT.
            Assert.Equal("INSERT INTO  T (A) SELECT s.A FROM ", ICSHelper.InsertSQL("T", new Dictionary<string, string> { { "A", "s.A" } }));
            Assert.Equal("INSERT INTO  T (A,B,C) SELECT s.A,1,NEWID() FROM ", ICSHelper.InsertSQL("T", new Dictionary<string, string> { { "A", "s.A" }, { "B", "1" }, { "C", "NEWID()" } }));
            Assert.Equal("", ICSHelper.InsertSQL("T", new Dictionary<string, string>()));
        }

        [Fact]
        public void UpdateSqlSetsEachColumnAndLeavesTheSourceOpen()
        {
            // A quoted literal such as 'job' is kept as written, and an empty map again gives an
            // empty string.
            Assert.Equal("UPDATE b SET A=a.A FROM ", ICSHelper.UpdateSQL("b", new Dictionary<string, string> { { "A", "a.A" } }));
            Assert.Equal("UPDATE b SET A=a.A,B='job' FROM ", ICSHelper.UpdateSQL("b", new Dictionary<string, string> { { "A", "a.A" }, { "B", "'job'" } }));
            Assert.Equal("", ICSHelper.UpdateSQL("b", new Dictionary<string, string>()));
        }

        [Fact]
        public void PinyinKeepsPrintableAsciiAndStarsASpace()
        {
            Assert.Equal("a*b", ICSHelper.GetPYString("a b"));
        }

        [Fact]
        public void SignIsTheUrlEscapedBase64OfHmacSha256()
        {
            // Worked out apart from the library (Python's hmac, base64 and urllib.parse.quote).
            Assert.Equal("H0zm4ZzeiQtptrzSE56T%2BEvuW9oqausFZlTAgwjio2s%3D", YSHepler.Sign("appKeydemo-app-keytimestamp1765650000000", "demo-app-secret"));
            // Compared with the HmacSHA256 line that follows, Sign is the same Base64 text with +
            // written as %2B and = as %3D, and non-ASCII key and message are accepted.
            Assert.Equal("p%2BNAROt4zLDrfzP%2B830BXjulJjh63qn3%2BkJTBfEYIKE%3D", YSHepler.Sign("appKey密钥timestamp1", "秘密"));
            Assert.Equal("p+NYAWc6nDShjgR+554XIybvCac70bv0+dCZPrKXVDO=", YSHepler.HmacSHA256("appKey密钥timestamp1", "秘密"));
        }
    }
}
