// Stand-in for Mono.Android's network and location services: Wi-Fi sees the networks the host
// names and connects to them, connectivity reports that connection, the GPS provider is on.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;

namespace Android.Net
{
    public enum ConnectivityType
    {
        Mobile = 0,
        Wifi = 1,
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        // The phone has no mobile data here; the Wi-Fi network's state as it is now.
        public NetworkInfo GetNetworkInfo(ConnectivityType networkType)
        {
            return networkType == ConnectivityType.Wifi ? new NetworkInfo() : null;
        }
    }

    public class NetworkInfo : Java.Lang.Object
    {
        public bool IsConnected { get; } = Wifi.WifiManager.Connected != null;
    }
}

namespace Android.Net.Wifi
{
    public class WifiManager : Java.Lang.Object
    {
        private const string StateChange = "android.net.wifi.STATE_CHANGE";

        private static string[] _visible = new string[0];
        private static readonly List<WifiConfiguration> _configured = new List<WifiConfiguration>();
        private static bool _enabled = true;

        // Host feed: the SSIDs of the Wi-Fi networks in range.
        public static void SetVisibleNetworks(params string[] ssids)
        {
            _visible = ssids;
        }

        internal static string Connected { get; private set; }

        public bool IsWifiEnabled => _enabled;

        public WifiInfo ConnectionInfo => new WifiInfo(Connected == null ? "<unknown ssid>" : $"\"{Connected}\"");

        // Null while Wi-Fi is off, as on a phone.
        public IList<WifiConfiguration> ConfiguredNetworks
        {
            get
            {
                lock (_configured)
                {
                    return _enabled ? _configured.ToList() : null;
                }
            }
        }

        public IList<ScanResult> ScanResults => _enabled ? _visible.Select(s => new ScanResult(s)).ToList() : new List<ScanResult>();

        // Turning Wi-Fi on takes a moment, as on a phone; turning it off is at once.
        public bool SetWifiEnabled(bool enabled)
        {
            if (enabled && !_enabled)
            {
                Task.Delay(1000).ContinueWith(_ => _enabled = true);
                return true;
            }
            _enabled = enabled;
            if (!enabled && Connected != null)
            {
                Disconnect();
            }
            return true;
        }

        public int AddNetwork(WifiConfiguration config)
        {
            lock (_configured)
            {
                config.NetworkId = _configured.Count == 0 ? 0 : _configured.Max(c => c.NetworkId) + 1;
                _configured.Add(config);
                return config.NetworkId;
            }
        }

        public bool Disconnect()
        {
            Connected = null;
            Context.SendBroadcast(new Intent(StateChange));
            return true;
        }

        // Joins the network when it is in range. Joining takes a moment: the state while
        // connecting is broadcast first, then the state it ends in.
        public bool EnableNetwork(int netId, bool attemptConnect)
        {
            var config = ConfiguredNetworks?.FirstOrDefault(c => c.NetworkId == netId);
            if (config == null)
            {
                return false;
            }
            var ssid = config.Ssid.Trim('"');
            if (attemptConnect)
            {
                Connected = null;
                Context.SendBroadcast(new Intent(StateChange));
                Context.AfterBroadcasts(() => Connected = _visible.Contains(ssid) ? ssid : null);
            }
            Context.SendBroadcast(new Intent(StateChange));
            return true;
        }

        public bool StartScan()
        {
            if (_enabled)
            {
                Context.SendBroadcast(new Intent("android.net.wifi.SCAN_RESULTS"));
            }
            return _enabled;
        }
    }

    public class WifiConfiguration : Java.Lang.Object
    {
        public string Ssid { get; set; }
        public string PreSharedKey { get; set; }
        public int NetworkId { get; set; } = -1;
    }

    public class WifiInfo : Java.Lang.Object
    {
        internal WifiInfo(string ssid)
        {
            SSID = ssid;
        }

        public string SSID { get; }
    }

    public class ScanResult : Java.Lang.Object
    {
        internal ScanResult(string ssid)
        {
            Ssid = ssid;
        }

        public string Ssid { get; }
    }
}

namespace Android.Locations
{
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";

        // The host feeds GPS positions, so the GPS provider is on.
        public bool IsProviderEnabled(string provider)
        {
            return provider == GpsProvider;
        }
    }
}
