// SQL Server stand-in for development and tests: speaks TDS on 127.0.0.1 and runs the T-SQL on PostgreSQL 15 through Npgsql; not SQL Server.
//
//   SqlServer [port]
//       serve TDS on 127.0.0.1:port (default 1433)
//   SqlServer load <Database> <file.sql>
//       run a .sql file into a database and exit with its code
// Both use the PostgreSQL database "sqlserver" on 127.0.0.1:55432 (stubs/start.sh starts it).
using System.Globalization;

namespace SqlServerStandIn
{
    static class Program
    {
        const string Pg = "Host=127.0.0.1;Port=55432;Username=postgres;Database=sqlserver";

        static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "load")
                return SqlLoader.Run(Pg, args[1], args[2]);
            new TdsServer(args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 1433, Pg).Run();
            return 0;
        }
    }
}
