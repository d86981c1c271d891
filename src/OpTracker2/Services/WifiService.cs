/*
 * A static front for a platform WifiManager, which the static constructor gets from the
 * Xamarin.Forms DependencyService. It passes connect, scan and SSID calls straight through, and it
 * re-raises the manager's connection event as its own.
 */
using System;
using Xamarin.Forms;

namespace OpTracker2.Services
{
    public static class WifiService
    {
        public static event EventHandler<bool> WifiConnected;
        private static readonly WifiManager _wifiManager;

        public static WifiManager WifiManager { get => _wifiManager; }

        private static bool _isFirstConnection;

        static WifiService()
        {
            _wifiManager = DependencyService.Get<WifiManager>();
            _isFirstConnection = true;
            _wifiManager.WifiConnected += _wifiManager_WifiConnected;
        }

        private static void _wifiManager_WifiConnected(object sender, bool e)
        {
            // Subscribers receive null as the sender. The bool is the manager's connected flag,
            // which TorteVoService uses to decide whether to open a socket.
            WifiConnected?.Invoke(null, e);
        }

        public static void ConnectToNetwork(string ssid, string password)
        {
            _wifiManager.ConnectToNetwork(ssid, password);
        }

        public static void ScanForNetworks()
        {
            _wifiManager.StartNetworkListPolling();
        }

        public static void StopScanForNetworks()
        {
            _wifiManager.StopNetworkListPolling();
        }

        public static string GetSsid()
        {
            return _wifiManager.GetSsid();
        }
    }
}
