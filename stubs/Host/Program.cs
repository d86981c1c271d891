// Stand-in for the phone: the start command of the app. See HostConsole.cs for the commands.
using System;

namespace OpTracker2.Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            HostConsole.Start(args).Run(Console.In, Console.Out);
        }
    }
}
