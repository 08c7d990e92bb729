// Local stand-in for the Microsoft Graph and Azure Resource Graph servers (these can't be had here):
//   GraphServer <directory.json> [prefix]     (prefix default http://127.0.0.1:5380/)
// Answers, from the directory file, what the project's Graph and Resource Graph clients ask (see GraphStandIn).
using System;
using System.Threading;

namespace JalreNix.Stubs.GraphServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: GraphServer <directory.json> [prefix, default " + GraphStandIn.DefaultPrefix + "]");
                return 2;
            }
            using var server = new GraphStandIn(args[0], args.Length > 1 ? args[1] : GraphStandIn.DefaultPrefix) { Log = Console.Out };
            server.Start();
            Console.WriteLine("GraphServer listening on " + server.Prefix);
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            stop.Wait();
            return 0;
        }
    }
}
