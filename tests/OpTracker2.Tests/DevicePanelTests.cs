/*
 * Runs the app through HostConsole to check the map's device UI. The KPI bar and the operators
 * view must show only the KPIs enabled in settings. A stop-code request pushed by a DeviceStandIn
 * must open the code panel only while ENABLE_STOP_CODES is on, and tapped stop and activity codes
 * must reach the device. Both tests change shared AppModel settings and put them back in finally
 * blocks, so later tests start from the same values.
 */
extern alias device;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using OpTracker2.Host;
using OpTracker2.Internationalization.Resources;
using OpTracker2.Models;
using OpTracker2.Services;
using VALNENO.TorteVo.Communication.Data;
using Xamarin.Forms;
using Xunit;
using DeviceStandIn = device::TorteVoStandIn.DeviceStandIn;

namespace OpTracker2.Tests
{
    public class DevicePanelTests
    {
        /// <summary>
        /// Makes seconds × 10 attempts with 100 ms pauses, for example 50 attempts for the default
        /// 5 s, then asserts once more.
        /// </summary>
        private static async Task Eventually(Func<bool> condition, int seconds = 5)
        {
            for (int i = 0; i < seconds * 10 && !condition(); i++)
            {
                await Task.Delay(100);
            }
            Assert.True(condition());
        }

        [Fact]
        public void TheKpiBarAndTheOperatorsViewShowTheEnabledKpisOnly()
        {
            // The block is stored before the start so that OpenMap can find "K-1".
            AppModel.Instance.DatabaseAccessService.SaveBlock(StorageTests.SampleBlock("K-1"));
            HostConsole host = TestApp.Start(s =>
            {
                s.AGOL_USERNAME = "forester";
                s.KPI_LOGGED_IN_TIME = false;
                s.KPI_FUEL_RATE = true;
            });
            try
            {
                // A device stored after the start: the map shows the bar, and no link is tried.
                AppModel.Instance.Settings.TORTEVO_II_SSID = "TorteVo_15384";
                TestApp.OpenMap(host, "K-1");
                // The KPI message is sent directly, with no device. WorkingTimeSec 1800 must
                // appear as 00:30:00, UtilisationPercent 80 as "80 %", and FuelRate 12.5 as its F3
                // form followed by " L/h". Using ToString("F3") here gives the same
                // culture-dependent decimal separator that the page uses.
                MessagingCenter.Send(TorteVoService.Instance, TorteVoService.KPI_UPDATE, new KpiDataWifi { UtilisationPercent = 80, LogginTimeSec = 3600, WorkingTimeSec = 1800, FuelRate = 12.5f });

                // The first update shows the first entry and advances at once to the second.
                string bar = AppResources.WorkingTime + ": 00:30:00";
                TestApp.WaitFor(host, "Label \"" + bar + "\"", 5);
                // Tapping the bar opens the operators view, where the enabled KPIs are listed.
                host.Execute("tap " + bar);
                string page = host.Show();
                Assert.Contains("MapOperatorsView _operatorView", page);
                Assert.Contains(AppResources.Utilization + Environment.NewLine + "80 %", page);
                Assert.Contains(AppResources.FuelRate + Environment.NewLine + 12.5f.ToString("F3") + " L/h", page);
                // Logged-in time is switched off at start and fuel consumption is never enabled,
                // so neither may appear.
                Assert.DoesNotContain(AppResources.LoggedInTime, page);
                Assert.DoesNotContain(AppResources.FuelConsumption, page);
            }
            finally
            {
                // The settings go back to the values the other tests expect, and an empty SSID
                // keeps later starts from trying a link.
                AppModel.Instance.Settings.KPI_LOGGED_IN_TIME = true;
                AppModel.Instance.Settings.KPI_FUEL_RATE = false;
                AppModel.Instance.Settings.TORTEVO_II_SSID = "";
            }
        }

        [Fact]
        public async Task APushedStopRequestOpensTheCodePanelAndTappedCodesReachTheDevice()
        {
            AppModel.Instance.DatabaseAccessService.SaveBlock(StorageTests.SampleBlock("C-1"));
            HostPlatform.Init();
            var device = new DeviceStandIn();
            var subscriber = new object();
            // A BlockingCollection lets TryTake wait with a timeout for each of several requests
            // and take each one only once.
            var requests = new BlockingCollection<StopCodeGetData>();
            MessagingCenter.Subscribe<TorteVoService, StopCodeGetData>(subscriber, TorteVoService.STOP_CODE_REQUESTED, (_, data) => requests.Add(data));
            Android.Net.Wifi.WifiManager.SetVisibleNetworks("TorteVo_15384");
            device.Start();
            try
            {
                HostConsole host = TestApp.Start(s =>
                {
                    s.AGOL_USERNAME = "forester";
                    s.TORTEVO_II_SSID = "TorteVo_15384";
                    s.TORTEVO_II_IP = "127.0.0.1";
                });
                TestApp.OpenMap(host, "C-1");

                // Without stop codes enabled a request leaves the map as it is.
                AppModel.Instance.Settings.ENABLE_STOP_CODES = false;
                // The push is retried while it returns false, for at most 200 attempts with 100 ms
                // pauses, about 20 s.
                for (int i = 0; i < 200 && !device.PushStopCodeRequest(); i++)
                {
                    await Task.Delay(100);
                }
                // The request still arrives as a message; after Settle the panel title must be
                // absent because stop codes are off.
                Assert.True(requests.TryTake(out _, 10000));
                host.Settle();
                Assert.DoesNotContain(AppResources.StopCodeSelection, host.Show());

                AppModel.Instance.Settings.ENABLE_STOP_CODES = true;
                Assert.True(device.PushStopCodeRequest());
                Assert.True(requests.TryTake(out StopCodeGetData pending, 10000));
                // The panel text is built from the request's StoppedSince, which shows that the
                // panel opened for this request.
                TestApp.WaitFor(host, string.Format(AppResources.StoppedSince, pending.StoppedSince), 10);
                host.Execute("tap Refuelling");
                // The test expects the Refuelling code to arrive as 3, tied to the request's
                // StopID.
                await Eventually(() => device.StopCodes.Any(s => s.Code == 3 && s.RequestId == pending.StopID));
                // Choosing a code closes the panel.
                Assert.DoesNotContain(AppResources.StopCodeSelection, host.Show());

                // A stop the operator starts answers no request.
                host.Execute("tap " + AppResources.StopCode);
                host.Execute("tap Maintenance");
                host.Execute("tap " + AppResources.Activity);
                host.Execute("tap Thinning");
                // A stop the operator starts carries RequestId -1. The test expects Maintenance to
                // arrive as stop code 2 and Thinning as activity code 12.
                await Eventually(() => device.StopCodes.Any(s => s.Code == 2 && s.RequestId == -1) && device.ActivityCodes.Any(a => a.Code == 12));
            }
            finally
            {
                MessagingCenter.Unsubscribe<TorteVoService, StopCodeGetData>(subscriber, TorteVoService.STOP_CODE_REQUESTED);
                // ENABLE_STOP_CODES is restored to true even if an assert fails after it was
                // switched off.
                AppModel.Instance.Settings.ENABLE_STOP_CODES = true;
                TorteVoService.Instance.Disconnect();
                device.Stop();
            }
        }
    }
}
