// SQL Server stand-in for development and tests: speaks TDS on 127.0.0.1 and runs the T-SQL on PostgreSQL 15 through Npgsql; not SQL Server.
//
//   SqlServer [port] [--pg "<Npgsql connection string>"] [--trace]
//       serve TDS on 127.0.0.1:port (default 1433); --trace logs each request to stderr
//   SqlServer load <Database> <file.sql> [--pg "<Npgsql connection string>"]
//       run a .sql file into a database and exit with its code
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SqlServerStandIn
{
    static class Program
    {
        const string DefaultPg = "Host=127.0.0.1;Port=55432;Username=postgres;Database=sqlserver";

        static int Usage()
        {
            Console.Error.WriteLine("usage: SqlServer [port] [--pg \"<Npgsql connection string>\"] [--trace]");
            Console.Error.WriteLine("       SqlServer load <Database> <file.sql> [--pg \"<Npgsql connection string>\"]");
            return 2;
        }

        static int Main(string[] args)
        {
            string pg = DefaultPg;
            bool trace = false;
            var rest = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--pg")
                {
                    if (i + 1 >= args.Length) return Usage();
                    pg = args[++i];
                }
                else if (args[i] == "--trace") trace = true;
                else if (args[i] == "-h" || args[i] == "--help") { Usage(); return 0; }
                else rest.Add(args[i]);
            }

            if (rest.Count > 0 && rest[0] == "load")
            {
                if (rest.Count != 3) return Usage();
                return SqlLoader.Run(pg, rest[1], rest[2]);
            }

            int port = 1433;
            if (rest.Count > 1) return Usage();
            if (rest.Count == 1 && (!int.TryParse(rest[0], NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535))
                return Usage();
            try
            {
                new TdsServer(port, pg, trace).Run();
            }
            catch (System.Net.Sockets.SocketException e)
            {
                Console.Error.WriteLine("cannot listen on 127.0.0.1:{0}: {1}", port, e.Message);
                return 1;
            }
            return 0;
        }
    }
}
