// Stands in for the TorteVo II on-board device: the console start.
// dotnet run --project stubs/Device [-- --address 127.0.0.1]; type "stop" to push a stop-code
// request to the phone, "quit" to end.
using System;
using System.Threading;

namespace TorteVoStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int at = Array.IndexOf(args, "--address");
            string address = at >= 0 ? args[at + 1] : "127.0.0.1";
            var device = new DeviceStandIn(address);
            device.Received += Console.WriteLine;
            device.Start();
            Console.WriteLine($"TorteVo II stand-in on {address}:{DeviceStandIn.DevicePort}; type 'stop' to push a stop-code request, 'quit' to end");
            string line;
            while ((line = Console.ReadLine()?.Trim()) != "quit")
            {
                if (line == null)
                {
                    // No standard input: keep serving until the process is ended.
                    Thread.Sleep(Timeout.Infinite);
                }
                if (line == "stop")
                {
                    Console.WriteLine(device.PushStopCodeRequest() ? "stop-code request pushed" : "no phone connected");
                }
            }
            device.Stop();
        }
    }
}
