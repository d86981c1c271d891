/*
 * A platform Wi-Fi contract: join a network by SSID and key, poll visible networks, and report
 * both through events.
 */
using System;
using System.Collections.Generic;

namespace OpTracker2.Interfaces
{
    public interface IWifiManager
    {
        event EventHandler<bool> WifiConnected;

        event EventHandler<List<string>> WifiNetworkResults;

        void ConnectToNetwork(string ssid, string key);

        void StartNetworkListPolling();

        void StopNetworkListPolling();

        string GetSsid();
    }
}
