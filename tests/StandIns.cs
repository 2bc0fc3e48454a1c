using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Quartz;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrilaTro.FromERP.YS.Tests
{
    // Points the library's settings (BrilaTro.FromERP.YS.dll.config beside the test DLL) at the test
    // databases WMSTEST and YSMIDTEST of the SQL Server stand-in (tests/run.sh starts it and loads db/
    // into them) and at a YS stand-in of the tests' own, serving the data file that each test writes.
    public sealed class StandIns : IDisposable
    {
        public const string Main = "WMSTEST";
        public const string Middle = "YSMIDTEST";
        public const string WorkPoint = "6000";
        public const string OrgId = "ORG6000";
        private const int YsPort = 8091;
        private static readonly string Root = FindRoot();
        private static readonly string DataFile = Path.Combine(Path.GetTempPath(), "brilatro-ys-tests.json");
        private readonly Process ys;

        public StandIns()
        {
            WriteConfig("test-app-secret");
            Ys(new JObject());
            ys = Process.Start(new ProcessStartInfo("dotnet", "stubs/YsApi/bin/Debug/net10.0/YsApi.dll " + YsPort + " " + DataFile)
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            ys.OutputDataReceived += (s, e) => { };
            ys.BeginOutputReadLine();
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", YsPort).Close(); return; }
                catch (SocketException) { Thread.Sleep(200); }
            }
            throw new InvalidOperationException("stubs/YsApi did not start");
        }

        public void Dispose()
        {
            ys.Kill();
        }

        /// <summary>Writes the library's settings; AppSecret is the secret the library signs with.</summary>
        public static void WriteConfig(string appSecret)
        {
            string config = Path.Combine(Path.GetDirectoryName(typeof(ICSHelper).Assembly.Location), "BrilaTro.FromERP.YS.dll.config");
            File.WriteAllText(config, @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <connectionStrings>
    <add name=""SysConnectionString"" connectionString=""" + Connection(Main) + @""" />
    <add name=""SysYSString"" connectionString=""" + Connection(Middle) + @""" />
    <add name=""CESC"" connectionString=""" + Middle + @""" />
    <add name=""ZH"" connectionString=""test-tenant"" />
    <add name=""AppKey"" connectionString=""test-app-key"" />
    <add name=""AppSecret"" connectionString=""" + appSecret + @""" />
  </connectionStrings>
  <appSettings>
    <add key=""ERPDB"" value=""ERP_{0}"" />
    <add key=""YSURL"" value=""http://127.0.0.1:" + YsPort + @""" />
  </appSettings>
</configuration>
");
        }

        public static string Connection(string database)
        {
            return "Data Source=127.0.0.1,1433;Initial Catalog=" + database + ";User ID=sa;Password=stand-in";
        }

        /// <summary>Serves these documents (key: the API path as stubs/YsApi names it) beside the tenant, the app and the work point's organisation.</summary>
        public static void Ys(JObject documents)
        {
            if (documents["digitalModel/queryOrgFuncList"] == null)
                documents["digitalModel/queryOrgFuncList"] = new JArray(new JObject { ["orgId"] = OrgId, ["code"] = WorkPoint });
            JObject data = new JObject
            {
                ["tenants"] = new JArray("test-tenant"),
                ["apps"] = new JObject { ["test-app-key"] = "test-app-secret" },
                ["documents"] = documents,
            };
            File.WriteAllText(DataFile + ".new", data.ToString());
            File.Copy(DataFile + ".new", DataFile, true);
        }

        /// <summary>Runs a job as the scheduler does.</summary>
        public static void Run(IJob job)
        {
            job.Execute(null).Wait();
        }

        /// <summary>Runs a job as the scheduler does, but with a wrong AppSecret: the YS stand-in gives it no token, so every YS call answers code "401". Restores the secret after.</summary>
        public static void RunWithWrongSecret(IJob job)
        {
            try
            {
                WriteConfig("wrong-secret");
                Run(job);
            }
            finally
            {
                WriteConfig("test-app-secret");
            }
        }

        /// <summary>Runs a batch on a test database; a failing statement throws.</summary>
        public static void Exec(string database, string sql)
        {
            using (SqlConnection connection = new SqlConnection(Connection(database)))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        public static DataTable Rows(string database, string sql)
        {
            using (SqlConnection connection = new SqlConnection(Connection(database)))
            using (SqlDataAdapter adapter = new SqlDataAdapter(sql, connection))
            {
                DataTable table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        /// <summary>The rows of a table, each with its values (the first columns of them when given) joined by "|".</summary>
        public static string[] Joined(DataTable table, int columns = int.MaxValue)
        {
            return table.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Take(columns))).ToArray();
        }

        /// <summary>The rows a query on a test database returns, each with its values joined by "|".</summary>
        public static string[] Joined(string database, string sql)
        {
            return Joined(Rows(database, sql));
        }

        /// <summary>The ICSERPTime row of a List job: the time it last synced up to at the work point.</summary>
        public static void SeedSyncTime(string job, string time)
        {
            Exec(Main, "INSERT INTO ICSERPTime (Namespace, Class, WorkPoint, DateTime) VALUES ('BrilaTro.FromERP.YS', '" + job + WorkPoint + "', '" + WorkPoint + "', '" + time + "')");
        }

        /// <summary>The ICSERPTime DateTime of a List job at the work point.</summary>
        public static DateTime SyncTime(string job)
        {
            return (DateTime)Rows(Main, "SELECT DateTime FROM ICSERPTime WHERE Class='" + job + WorkPoint + "'").Rows[0][0];
        }

        /// <summary>Checks what a List job staged: the columns of the list's rows (by YSID, joined by "|") and that its staging table (the list's name and "s") is empty.</summary>
        public static void AssertStaged(string list, string columns, string[] expected)
        {
            Assert.Equal(expected, Joined(Middle, "SELECT " + columns + " FROM " + list + " ORDER BY YSID"));
            Assert.Equal(0, Rows(Middle, "SELECT * FROM " + list + "s").Rows.Count);
        }

        /// <summary>Checks what a List job staged, as above, and that the ICSERPTime DateTime of the job's class is at or after before (taken before the run).</summary>
        public static void AssertStaged(string list, string columns, string[] expected, string syncClass, DateTime before)
        {
            AssertStaged(list, columns, expected);
            DateTime synced = SyncTime(syncClass);
            Assert.True(synced >= before, synced.ToString("s"));
        }

        /// <summary>A digitalModel/transtype/tree answer: one root with one child, whose leaves are the pairs of id and name in leaves.</summary>
        public static JArray TransTypeTree(string rootId, string rootName, string childId, string childName, params string[] leaves)
        {
            JArray leafNodes = new JArray();
            for (int i = 0; i < leaves.Length; i += 2)
                leafNodes.Add(new JObject { ["id"] = leaves[i], ["name"] = leaves[i + 1] });
            JObject child = new JObject { ["id"] = childId, ["name"] = childName, ["children"] = leafNodes };
            return new JArray(new JObject { ["id"] = rootId, ["name"] = rootName, ["children"] = new JArray(child) });
        }

        /// <summary>An enabled entry of digitalModel/transtype: a transaction type under the tree's leaf path.</summary>
        public static JObject TransType(string id, string path, string name)
        {
            return new JObject { ["id"] = id, ["path"] = path, ["name"] = new JObject { ["zh_CN"] = name }, ["enable"] = "1" };
        }

        /// <summary>One work point with its YSJY settings row for the job (F_Define1..4), and empty tables.</summary>
        public static void Reset(string job, string define1 = "", string define2 = "", params string[] tables)
        {
            string sql = "DELETE Sys_WorkPoint DELETE Sys_SRM_Items DELETE Sys_SRM_ItemsDetail DELETE ICSERPTime DELETE ICSExtension "
                + "INSERT INTO Sys_WorkPoint (WorkPointCode, WorkPointName) VALUES ('" + WorkPoint + "', N'测试工厂') "
                + "INSERT INTO Sys_SRM_Items (F_Id, F_EnCode, F_EnabledMark) VALUES ('YSJY', 'YSJY', '1') "
                + "INSERT INTO Sys_SRM_ItemsDetail (F_Id, F_ItemId, F_ItemCode, F_Define1, F_Define2, F_EnabledMark) VALUES ('" + job + "', 'YSJY', '" + job + "', N'" + define1 + "', N'" + define2 + "', '1') ";
            foreach (string table in tables)
                sql += " DELETE " + table;
            Exec(Main, sql);
        }

        private static string FindRoot()
        {
            string dir = Path.GetDirectoryName(typeof(StandIns).Assembly.Location);
            while (!File.Exists(Path.Combine(dir, "BrilaTro.FromERP.YS.sln")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
