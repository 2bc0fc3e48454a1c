// SQL Server stand-in, TDS side: listens on 127.0.0.1 and runs each client connection on its own
// thread with its own Session.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    sealed class TdsServer
    {
        readonly int _port;
        readonly string _pg;

        public TdsServer(int port, string pgConnectionString)
        {
            _port = port;
            _pg = pgConnectionString;
        }

        public void Run()
        {
            var listener = new TcpListener(IPAddress.Loopback, _port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", _port);
            int next = 0;
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                var connection = new TdsConnection(client, _pg, Interlocked.Increment(ref next));
                new Thread(connection.Run) { IsBackground = true, Name = "tds-" + next }.Start();
            }
        }
    }
}
