// Stand-in host: starts the registration server stand-in on the port given (add "relay" to serve
// only the relay server paths) and runs until Ctrl+C or a stop signal.
using System;
using System.Linq;
using System.Threading;
using Stubs.Server;

namespace Stubs
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            using (var server = new RegistrationServer(args.Length > 0 ? int.Parse(args[0]) : 0, args.Contains("relay")))
            using (var stopped = new ManualResetEventSlim())
            {
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => stopped.Set();
                Console.WriteLine("Registration server stand-in listening on " + server.Url);
                stopped.Wait();
            }
        }
    }
}
