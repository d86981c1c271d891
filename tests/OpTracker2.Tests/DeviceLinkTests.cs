/*
 * Checks the link between the app's TorteVoService and a DeviceStandIn, and the Wi-Fi reports that
 * come before that link. The first test turns each service message it needs into a
 * TaskCompletionSource, starts the device and then the app, and awaits the steps in order:
 * connection, a position from TorteVoLocationDataSource, a KPI update, and a stop-code request
 * pushed by the device. It then sends codes back and reads them from the device's records, stops
 * the device and starts a new one to await a reconnect. The second test records every
 * WifiConnected event with the SSID current at that moment. Both helpers time out, so a message
 * that never comes fails the test instead of hanging it.
 */
extern alias device;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Location;
using OpTracker2.Host;
using OpTracker2.Models;
using OpTracker2.Services;
using OpTracker2.ViewModel;
using VALNENO.TorteVo.Communication.Data;
using VALNENO.TorteVo.Core.Business.TES.Configuration;
using Xamarin.Forms;
using Xunit;
using DeviceStandIn = device::TorteVoStandIn.DeviceStandIn;

namespace OpTracker2.Tests
{
    public class DeviceLinkTests
    {
        /// <summary>
        /// WaitAsync throws a TimeoutException if the task has not finished within the given
        /// seconds; otherwise it returns the task's result.
        /// </summary>
        private static async Task<T> Within<T>(TaskCompletionSource<T> done, int seconds)
        {
            return await done.Task.WaitAsync(TimeSpan.FromSeconds(seconds));
        }

        /// <summary>
        /// Polls up to 50 times with 100 ms pauses, about 5 s in all, and stops early once the
        /// condition holds. The final assert checks again, so a condition that becomes true during
        /// the last pause still passes.
        /// </summary>
        private static async Task Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 50 && !condition(); i++)
            {
                await Task.Delay(100);
            }
            Assert.True(condition());
        }

        [Fact]
        public async Task TheLinkConnectsAtStartCarriesPositionsKpisCodesAndRequestsAndReconnects()
        {
            HostPlatform.Init();
            var device = new DeviceStandIn();
            var subscriber = new object();
            // RunContinuationsAsynchronously keeps the awaiting test code from running inline
            // inside the MessagingCenter callback that completes the source.
            var connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var disconnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var kpi = new TaskCompletionSource<KpiDataWifi>(TaskCreationOptions.RunContinuationsAsynchronously);
            var request = new TaskCompletionSource<StopCodeGetData>(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult keeps only the first message of each kind; repeated KPI updates or
            // later connects are ignored instead of throwing. The subscriber object is the key
            // that the finally block uses to unsubscribe.
            MessagingCenter.Subscribe<TorteVoService>(subscriber, TorteVoService.CONNECTED, _ => connected.TrySetResult(true));
            MessagingCenter.Subscribe<TorteVoService>(subscriber, TorteVoService.DISCONNECTED, _ => disconnected.TrySetResult(true));
            MessagingCenter.Subscribe<TorteVoService, KpiDataWifi>(subscriber, TorteVoService.KPI_UPDATE, (_, data) => kpi.TrySetResult(data));
            MessagingCenter.Subscribe<TorteVoService, StopCodeGetData>(subscriber, TorteVoService.STOP_CODE_REQUESTED, (_, data) => request.TrySetResult(data));
            // This is the same SSID that the settings receive at start below.
            Android.Net.Wifi.WifiManager.SetVisibleNetworks("TorteVo_15384");
            // The device starts before the app, so the connection the app makes at start can find
            // it.
            device.Start();
            try
            {
                TestApp.Start(s =>
                {
                    s.TORTEVO_II_SSID = "TorteVo_15384";
                    s.TORTEVO_II_IP = "127.0.0.1";
                });
                // Up to 20 s are allowed for the first connection.
                await Within(connected, 20);

                var source = new TorteVoLocationDataSource();
                var location = new TaskCompletionSource<Location>(TaskCreationOptions.RunContinuationsAsynchronously);
                source.LocationChanged += (_, l) => location.TrySetResult(l);
                await source.StartAsync();
                // The position must be in WGS84. X is longitude and Y is latitude, and each is
                // checked only against a wide range, not an exact value.
                MapPoint position = (await Within(location, 15)).Position;
                Assert.Equal(SpatialReferences.Wgs84.Wkid, position.SpatialReference.Wkid);
                Assert.InRange(position.X, 5, 30);
                Assert.InRange(position.Y, 55, 70);
                // A positive logged-in time shows that the update carried real values and not just
                // a default object.
                Assert.True((await Within(kpi, 15)).LogginTimeSec > 0);

                // First() throws on an empty list, so these lines also require both code lists to
                // hold entries.
                CodesInfo stopCode = TorteVoService.Instance.RetreiveStopCodeList().First();
                CodesInfo activity = TorteVoService.Instance.RetreiveActivityCodeList().First();
                Assert.True(device.PushStopCodeRequest());
                // The StopID of the request is sent back with the stop code, and the check below
                // uses it to match the device's record (RequestId) to this request.
                StopCodeGetData pending = await Within(request, 10);
                Assert.True(TorteVoService.Instance.SendStopCode((int)stopCode.codes, pending.StopID));
                Assert.True(TorteVoService.Instance.SendActivityCode((int)activity.codes));
                Assert.True(TorteVoService.Instance.SendOperatorStartCode(42, true));
                // The device records codes asynchronously, so the test polls for them.
                await Eventually(() => device.StopCodes.Any(s => s.Code == stopCode.codes && s.RequestId == pending.StopID));
                await Eventually(() => device.ActivityCodes.Any(a => a.Code == activity.codes));
                Assert.Contains(device.Logins, l => l.OperatorCode == 42 && l.NewShift);

                // The old source has already completed. The subscription lambda captures the
                // variable, not the object, so the reconnect completes this new source.
                connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                device.Stop();
                await Within(disconnected, 10);
                // A new DeviceStandIn instance is started, and the service gets up to 30 s to
                // reconnect without further calls from the test.
                device = new DeviceStandIn();
                device.Start();
                await Within(connected, 30);
            }
            finally
            {
                // The subscriptions are removed so later tests that send these messages cannot
                // touch these sources. The service is disconnected and the current device is
                // stopped, which after a reconnect is the second instance.
                MessagingCenter.Unsubscribe<TorteVoService>(subscriber, TorteVoService.CONNECTED);
                MessagingCenter.Unsubscribe<TorteVoService>(subscriber, TorteVoService.DISCONNECTED);
                MessagingCenter.Unsubscribe<TorteVoService, KpiDataWifi>(subscriber, TorteVoService.KPI_UPDATE);
                MessagingCenter.Unsubscribe<TorteVoService, StopCodeGetData>(subscriber, TorteVoService.STOP_CODE_REQUESTED);
                TorteVoService.Instance.Disconnect();
                device.Stop();
            }
        }

        [Fact]
        public async Task TheWifiReportsOnlyAnEstablishedLinkAndDisconnectStopsReconnecting()
        {
            HostPlatform.Init();
            var wifi = new Android.Net.Wifi.WifiManager();
            // Each entry holds the reported success flag and the SSID read at the moment of the
            // event.
            var reports = new List<(bool, string)>();
            EventHandler<bool> report = (_, ok) => reports.Add((ok, WifiService.GetSsid()));
            WifiService.WifiConnected += report;
            Android.Net.Wifi.WifiManager.SetVisibleNetworks("TorteVo_15384");
            // The test starts from no Wi-Fi link.
            wifi.Disconnect();
            try
            {
                // With Wi-Fi off, ConnectToNetwork must turn it on, so the wait requires both that
                // and the first report. The expected first report is a failure with Android's
                // "<unknown ssid>".
                wifi.SetWifiEnabled(false);
                WifiService.ConnectToNetwork("TorteVo_15384", "key");
                await Eventually(() => wifi.IsWifiEnabled && reports.Count == 1);

                (AppModel.Instance.Settings.TORTEVO_II_SSID, AppModel.Instance.Settings.TORTEVO_II_IP) = ("TorteVo_15384", "127.0.0.1");
                // The settings now name the SSID and the loopback address, so Reconnect is
                // expected to bring the second report: success with that SSID.
                TorteVoService.Instance.Reconnect();
                await Eventually(() => reports.Count == 2);
                TorteVoService.Instance.Disconnect();
                // After Disconnect, 16 s pass and the list must still hold exactly the two
                // reports, so no further connection attempts were reported.
                await Task.Delay(16000);
                Assert.Equal(new[] { (false, "<unknown ssid>"), (true, "TorteVo_15384") }, reports);
                Assert.Equal("TorteVo_15384", WifiService.GetSsid());
            }
            finally
            {
                // WifiConnected is static, so the handler must be removed or later tests would
                // keep adding to this list.
                WifiService.WifiConnected -= report;
            }
        }
    }
}
