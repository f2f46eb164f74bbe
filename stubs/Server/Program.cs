// Stand-in (replacement) for the outside servers, for running and testing here: the command line
// entry, `mono BELLERO.StubServer.exe PORT USERS_FILE [PACKAGE_FOLDER]`.
using System;
using System.Threading;

namespace BELLERO.Stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port;
            if (args.Length < 2 || args.Length > 3 || !int.TryParse(args[0], out port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("Usage: mono BELLERO.StubServer.exe PORT USERS_FILE [PACKAGE_FOLDER]");
                return 2;
            }

            try
            {
                StubServer.Start(port, args[1], args.Length > 2 ? args[2] : null, Console.Out);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Cannot start: " + e.Message);
                return 1;
            }

            // Runs until Ctrl+C or until killed.
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            Console.WriteLine("Listening on " + StubServer.BaseAddress);
            Console.Out.Flush();
            stop.WaitOne();
            StubServer.Stop();
            Console.WriteLine("Stopped");
            return 0;
        }
    }
}
