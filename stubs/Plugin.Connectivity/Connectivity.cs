// Stand-in for Plugin.Connectivity: reachability is a real TCP connection made within the timeout.
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    public interface IConnectivity
    {
        Task<bool> IsRemoteReachable(string host, int port = 80, int msTimeout = 5000);
    }
}

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static IConnectivity Current { get; } = new ConnectivityImplementation();

        private class ConnectivityImplementation : IConnectivity
        {
            public async Task<bool> IsRemoteReachable(string host, int port = 80, int msTimeout = 5000)
            {
                using (var client = new TcpClient())
                using (var timeout = new CancellationTokenSource(msTimeout))
                {
                    try
                    {
                        await client.ConnectAsync(host, port, timeout.Token);
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
            }
        }
    }
}
