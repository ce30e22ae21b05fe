// Stand-in for Microsoft SQL Server: command line entry, `SqlServerStandIn.exe PORT DBFILE [script.sql ...]`.
using System;
using System.Threading;

namespace SqlServerStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServerStandIn.exe PORT DBFILE [script.sql ...]");
                return 2;
            }
            string[] scripts = new string[args.Length - 2];
            Array.Copy(args, 2, scripts, 0, scripts.Length);
            StandInServer server = new StandInServer();
            server.Start(int.Parse(args[0]), args[1], scripts);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, data in {1} (Ctrl+C stops)", server.Port, args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
