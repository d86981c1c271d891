/*
 * Implements the shared IWifiManager service on Android, registered with the Xamarin.Forms
 * DependencyService, on top of the platform Wi-Fi manager. Connecting adds a quoted network
 * configuration, enables it and hands the outcome to a short-lived NetworkConnectedReceiver. That
 * receiver raises WifiConnected with true on the matching link or false after 60 seconds. Polling
 * registers a NetworkResultsReceiver for scan broadcasts and starts a scan every 30 seconds until
 * StopNetworkListPolling clears the flag and unregisters it. Both receivers copy the event
 * delegates when they are built, so handlers must be subscribed before the call that creates them.
 */
using Android.App;
using Android.Content;
using Android.Locations;
using Beldalor.Utils;
using OpTracker2.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.Forms;
using Application = Android.App.Application;
using Timer = System.Timers.Timer;
using AndroidWifiManager = Android.Net.Wifi.WifiManager;

[assembly: Dependency(typeof(OpTracker2.WifiManager))]

namespace OpTracker2
{
	public class WifiManager : IWifiManager
	{
		/// <summary>
		/// Set only once polling has really started; StartNetworkListPolling checks it to ignore
		/// repeat calls, and the scan loop reads it to know when to end.
		/// </summary>
		bool _scanForWifi;

		/// <summary>
		/// Non-null only while polling; the scan loop compares against it, so a loop from an
		/// earlier start ends once a newer receiver replaces it.
		/// </summary>
		private NetworkResultsReceiver _networkResultsReceiver;
		private readonly AndroidWifiManager _androidWifiManager;

		public event EventHandler<bool> WifiConnected;
		public event EventHandler<List<string>> WifiNetworkResults;


		public WifiManager()
		{
			_androidWifiManager = (AndroidWifiManager)Application.Context.GetSystemService(Service.WifiService);
		}


		public void ConnectToNetwork(string ssid, string password)
		{
			if (!_androidWifiManager.IsWifiEnabled)
			{
				_androidWifiManager.SetWifiEnabled(true);
			}

			// Android keeps SSIDs and pre-shared keys wrapped in double quotes, so MyNet becomes
			// "MyNet" with quotes, both for the configuration and for the comparison with
			// ConnectionInfo.SSID.
			var formattedSsid = $"\"{ssid}\"";
			var formattedPassword = $"\"{password}\"";

			// Already on that network: success is reported at once and no configuration is added.
			if (formattedSsid == _androidWifiManager.ConnectionInfo?.SSID)
			{
				WifiConnected?.Invoke(this, true);
				return;
			}

			var conf = new Android.Net.Wifi.WifiConfiguration
			{
				Ssid = formattedSsid,
			};

			// A null password leaves PreSharedKey unset, while an empty one still becomes a quoted
			// empty key.
			if (password != null)
			{
				conf.PreSharedKey = formattedPassword;
			}

			_androidWifiManager.AddNetwork(conf);

			// The network id comes from the configured list, not from AddNetwork's return value;
			// no match, or no list while Wi-Fi is still turning on, is reported as failure.
			var foundNetwork = _androidWifiManager.ConfiguredNetworks?.FirstOrDefault(i => i.Ssid == formattedSsid);

			if (foundNetwork == null)
			{
				WifiConnected?.Invoke(this, false);
				return;
			}

			// The current link is dropped and the receiver registered before EnableNetwork, so the
			// receiver is in place for the state-change broadcasts of the new connection.
			_androidWifiManager.Disconnect();

			Application.Context.RegisterReceiver(new NetworkConnectedReceiver(_androidWifiManager, WifiConnected, formattedSsid),
				new IntentFilter("android.net.wifi.STATE_CHANGE"));

			_androidWifiManager.EnableNetwork(foundNetwork.NetworkId, true);
		}

		public void StartNetworkListPolling()
		{
			if (_scanForWifi)
			{
				return;
			}

			if (!_androidWifiManager.IsWifiEnabled)
			{
				Metrics.TrackEvent($"Wifi service is not enabled. Turning it on.");
				_androidWifiManager.SetWifiEnabled(true);
			}

			// Scanning starts only when the GPS provider is on. Otherwise the user is sent to
			// location settings and the flag stays false, so a later call can try again.
			if (!((LocationManager)Application.Context.GetSystemService(Context.LocationService)).IsProviderEnabled(LocationManager.GpsProvider))
			{
				Metrics.TrackEvent($"Location service is not enabled. Prompting user to enable.");
				Device.BeginInvokeOnMainThread(async () =>
				{
					await  Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Location Service Required",
						"The system location service is required. Please enable it in settings", "OK");

					Application.Context.StartActivity(new Intent(Android.Provider.Settings.ActionLocationSourceSettings));
				});
				
				return;
			}

			_scanForWifi = true;
			_networkResultsReceiver = new NetworkResultsReceiver(_scanForWifi, _androidWifiManager, WifiNetworkResults);
			var receiver = _networkResultsReceiver;

			Application.Context.RegisterReceiver(_networkResultsReceiver,
				new IntentFilter("android.net.wifi.SCAN_RESULTS"));

			// Loop runs until StopNetworkListPolling clears the flag and the receiver it started
			// with, starting a scan every 30 seconds; results arrive through the SCAN_RESULTS
			// broadcast.
			Task.Run(async () =>
			{
				while (_scanForWifi && _networkResultsReceiver == receiver)
				{
					var scanSuccess = _androidWifiManager.StartScan();
					if (!scanSuccess)
					{
						Metrics.TrackEvent($"Scan was unable to start.");
					}
					await Task.Delay(TimeSpan.FromSeconds(30));
				}
			});
		}

		public void StopNetworkListPolling()
		{
			_scanForWifi = false;

			if (_networkResultsReceiver != null)
			{
				Application.Context.UnregisterReceiver(_networkResultsReceiver);
				_networkResultsReceiver = null;
			}
		}

		public string GetSsid()
		{
			// Strips the quotes Android puts around the SSID, so a quoted Home comes back as Home;
			// null means no SSID is reported.
			if (_androidWifiManager != null && !string.IsNullOrEmpty(_androidWifiManager.ConnectionInfo.SSID))
			{
				return _androidWifiManager.ConnectionInfo.SSID.Replace("\"", "");
			}
			return null;
		}


		public class NetworkResultsReceiver : BroadcastReceiver
		{
			private bool _scanForWifi;
			private AndroidWifiManager _androidWifiManager;

			private event EventHandler<List<string>> _wifiNetworkResults;

			public NetworkResultsReceiver(bool scanForWifi, AndroidWifiManager androidWifiManager, EventHandler<List<string>> wifiNetworkResults)
			{
				_scanForWifi = scanForWifi;
				_androidWifiManager = androidWifiManager;
				_wifiNetworkResults = wifiNetworkResults;
			}

			public override void OnReceive(Context context, Intent intent)
			{
				if (_scanForWifi)
				{
					// Networks with blank SSIDs are dropped, but repeated SSIDs from several
					// access points are all kept.
					var networks = _androidWifiManager.ScanResults.Where(i => !(string.IsNullOrWhiteSpace(i.Ssid))).Select(i => i.Ssid).ToList();
					_wifiNetworkResults?.Invoke(this, networks);
				}
			}
		}

		public class NetworkConnectedReceiver : BroadcastReceiver
		{
			private AndroidWifiManager _androidWifiManager;
			private EventHandler<bool> _wifiConnectEvent;
			private string _ssid;

			private Timer connectionTimeout;

			public NetworkConnectedReceiver(AndroidWifiManager androidWifiManager, EventHandler<bool> wifiConnected, string ssid)
			{
				_androidWifiManager = androidWifiManager;
				_wifiConnectEvent = wifiConnected;
				_ssid = ssid;
				// The 60-second window is started in OnReceive, and OnTimeEvent reports failure
				// when it ends.
				connectionTimeout = new Timer(60000);
			}

			public override void OnReceive(Context context, Intent intent)
			{
				var conMan = (Android.Net.ConnectivityManager)Application.Context.GetSystemService(Service.ConnectivityService);
				// The Wi-Fi link itself, established and on the requested network; not the active
				// network (which may be mobile data) nor a link still connecting.
				var networkInfo = conMan.GetNetworkInfo(Android.Net.ConnectivityType.Wifi);

				if (networkInfo != null && networkInfo.IsConnected && _androidWifiManager.ConnectionInfo?.SSID == _ssid)
				{
					// The timer is stopped only if it was running, and the receiver unregisters
					// itself after reporting.
					if (connectionTimeout.Enabled)
					{
						connectionTimeout.Stop();
						connectionTimeout.Elapsed -= OnTimeEvent;
					}
					_wifiConnectEvent?.Invoke(this, true);
					Application.Context.UnregisterReceiver(this);
				}
				else
				{
					// The timer starts only on the first broadcast without that link, so repeated
					// broadcasts neither restart the 60-second window nor add a second Elapsed
					// handler.
					if (!connectionTimeout.Enabled)
					{
						connectionTimeout.Start();
						connectionTimeout.Elapsed += OnTimeEvent;
					}
				}
			}

			/// <summary>
			/// Runs on a timer thread when no matching link arrived within 60 seconds; it reports
			/// false, stops the repeating timer and unregisters the receiver.
			/// </summary>
			private void OnTimeEvent(object sender, ElapsedEventArgs eventArgs)
			{
				_wifiConnectEvent?.Invoke(this, false);
				connectionTimeout.Stop();
				connectionTimeout.Elapsed -= OnTimeEvent;
				Application.Context.UnregisterReceiver(this);
			}

		}
	}
}
