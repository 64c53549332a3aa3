// Stand-in for the endpoint protection server and the cloud sandbox service, which can't be had
// here: it starts StandInServer on 127.0.0.1 and serves until the process is killed.
using System;
using System.Threading;

namespace StandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 6)
            {
                Console.Error.WriteLine(
                    "Usage: StandIn.exe <port> <serverToken> <accessKey> <secretKey> <reportsFolder> <installFolder>");
                return 1;
            }

            using (var server = new StandInServer(int.Parse(args[0]), args[1], args[2], args[3], args[4], args[5]))
            {
                server.Start();
                Console.WriteLine($"Stand-in listening on http://127.0.0.1:{args[0]}/");
                Thread.Sleep(Timeout.Infinite);
            }

            return 0;
        }
    }
}
