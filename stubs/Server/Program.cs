// Stands in for the ArcGIS Online services and the maker's web functions: the console start of ServerStandIn.
// Usage: OpTracker2.Server [--port N] [--data DIR]; an empty or new DIR gets a copy of the sample data.
using System;
using System.IO;
using System.Threading;

namespace OpTracker2.Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 8080;
            string data = Path.Combine(Path.GetTempPath(), "OpTracker2.Server");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                {
                    port = int.Parse(args[i + 1]);
                }
                else if (args[i] == "--data")
                {
                    data = args[i + 1];
                }
            }
            if (!File.Exists(Path.Combine(data, "portal.json")))
            {
                ServerStandIn.CopySample(data);
            }
            ServerStandIn server = new ServerStandIn();
            server.Start(port, data);
            Console.WriteLine(server.BaseUrl);
            Console.WriteLine("portal: " + server.BaseUrl + "  functions: " + server.FunctionsUrl + "  data: " + data);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
