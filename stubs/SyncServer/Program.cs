/*
 * STAND-IN sync server, run on its own: SyncServer.exe <data folder> [port]. Without a port on the
 * command line, the setting "Port" of SyncServer.exe.config is taken. Runs until it is stopped.
 */
using System;
using System.Configuration;
using System.Threading;

namespace TalleRia.InterActive.SyncServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SyncServer.exe <data folder> [port]");
                return 2;
            }

            int port = int.Parse(args.Length > 1 ? args[1] : ConfigurationManager.AppSettings["Port"]);
            SyncServer server = new SyncServer(args[0]);
            server.Start(port);
            Console.WriteLine("sync server on localhost:{0}, data folder {1}", port, args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
