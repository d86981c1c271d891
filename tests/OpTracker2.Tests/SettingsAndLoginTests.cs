/*
 * Covers the Settings page and the operator login: settings edits that must survive a restart,
 * correction of accuracy values when Settings closes, the Settings password, copying block
 * databases for troubleshooting, pairing with the TorteVo device over Wi-Fi, and sending a typed
 * operator code to it. Before the app starts, the device tests set the visible Wi-Fi networks and
 * point TORTEVO_II_IP at the loopback address; most of them also start a DeviceStandIn server.
 * Each device test ends by disconnecting the shared TorteVoService instance, and stopping any
 * server it started, in a finally block. Settings a test changes are written back so that later
 * tests start from the same values.
 */
extern alias device;

using System.IO;
using System.Linq;
using System.Threading;
using device::TorteVoStandIn;
using OpTracker2.Constants;
using OpTracker2.Host;
using OpTracker2.Models;
using OpTracker2.Pages;
using OpTracker2.Services;
using OpTracker2.ViewModel;
using Xunit;

namespace OpTracker2.Tests
{
    public class SettingsAndLoginTests
    {
        private static readonly AppModel _app = AppModel.Instance;

        /// <summary>
        /// The app on My Blocks with the device at 127.0.0.1 and its network in reach, the phone not
        /// on it yet.
        /// </summary>
        private static HostConsole StartNearTheDevice()
        {
            // Only these two networks are visible, and the disconnect leaves the phone on neither.
            Android.Net.Wifi.WifiManager.SetVisibleNetworks("HomeNet", "TorteVo_15384");
            new Android.Net.Wifi.WifiManager().Disconnect();
            return TestApp.Start(s => s.TORTEVO_II_IP = "127.0.0.1");
        }

        /// <summary>
        /// Shows the operator login for a stored block as My Blocks does once the licence lets it.
        /// </summary>
        private static void ShowLogin(HostConsole host, string blockId)
        {
            BlockDetailsModel block = _app.BlockDetails.Single(b => b.BlockID == blockId);
            // Pushing on the UI thread and then calling Settle lets the page finish appearing
            // before the test reads it.
            host.Ui.Invoke(() => host.App.MainPage.Navigation.PushAsync(new LoginPage(new LoginViewModel(host.App.MainPage.Navigation, block))));
            host.Settle();
        }

        [Fact]
        public void ABoundaryColourAndLengthUnitChangedOnThePageAreKeptAfterARestart()
        {
            try
            {
                HostConsole host = TestApp.Start();
                host.Execute("tap Settings");
                host.Execute("tap _boundaryRed");
                // Picker index 1 is Feet, as the page text confirms.
                host.Execute("pick _measureLengthUnitPicker 1");
                Assert.Contains(" Feet\"", host.Show());
                host.Execute("back");

                // Reloading from the database replaces the in-memory settings, so this check
                // proves that both values were stored.
                _app.LoadSettings();
                Assert.Equal(("#FFFF0000", "Feet"), (_app.Settings.BLOCK_BOUNDARY_COLOR, _app.Settings.MeasureLength_Unit));
            }
            finally
            {
                _app.Settings.BLOCK_BOUNDARY_COLOR = "#FF00FF00";
                _app.Settings.MeasureLength_Unit = "Meters";
                _app.SaveSettings();
            }
        }

        [Fact]
        public void ClosingSettingsPutsBackAMinimumAccuracyNotBelowTheTrackDistanceAndKeepsAValidOne()
        {
            HostConsole host = TestApp.Start(s => (s.MAX_DIST_BETWEEN_POINTS, s.MIN_ACCURACY) = (5, 6));
            // Each pair is the accuracy typed and the value saved when Settings closes: 8 is put
            // back to the previous 6, and 7 is kept.
            foreach ((double moved, double kept) in new[] { (8.0, 6.0), (7.0, 7.0) })
            {
                host.Execute("tap Settings");
                // Set on the UI thread, as the page would set it.
                host.Ui.Invoke(() => _app.Settings.MIN_ACCURACY = moved);
                host.Execute("back");
                Assert.Equal(kept, _app.DatabaseAccessService.LoadSettings().MIN_ACCURACY);
            }

            // Beside a unit change, a track distance below 0.2 m and the accuracy it fails are put back.
            host.Execute("tap Settings");
            host.Execute("pick _measureLengthUnitPicker 1");
            // A distance of 0 is below 0.2 m; both values are put back to the stored 5 and 7,
            // while the unit change to Feet is saved.
            host.Ui.Invoke(() => (_app.Settings.MAX_DIST_BETWEEN_POINTS, _app.Settings.MIN_ACCURACY) = (0, 9));
            host.Execute("back");
            SettingsModel stored = _app.DatabaseAccessService.LoadSettings();
            Assert.Equal((5.0, 7.0, "Feet"), (stored.MAX_DIST_BETWEEN_POINTS, stored.MIN_ACCURACY, stored.MeasureLength_Unit));
            _app.Settings.MeasureLength_Unit = "Meters";
            _app.SaveSettings();
        }

        [Fact]
        public void ThePasswordTurnedOnInSettingsIsAskedBeforeSettingsOpenAgain()
        {
            try
            {
                HostConsole host = TestApp.Start();
                host.Execute("tap Settings");
                // Turns the Settings password on; it is asked for from the next opening on.
                host.Execute("tap _passwordToggle");
                host.Execute("back");

                host.Execute("tap Settings");
                Assert.Contains("Entry _passwordEntry", host.Show());
                host.Execute("type _passwordEntry 1234");
                host.Execute("tap OK");
                // A wrong code shows the alert and leaves My Blocks on top.
                Assert.Contains("ALERT \"Incorrect password title\": \"Incorrect password\"", host.Show());
                Assert.IsType<MyBlocksPage>(host.Ui.Invoke(() => host.TopPage()));
                host.Execute("answer OK");

                // The value typed here is accepted, so Settings opens.
                host.Execute("type _passwordEntry <SETTINGS_PASSWORD>");
                host.Execute("tap OK");
                Assert.IsType<SettingsPage>(host.Ui.Invoke(() => host.TopPage()));
            }
            finally
            {
                // Turns the password off again so other tests can open Settings directly.
                _app.Settings.SETTINGS_PASSWORD_SET = false;
                _app.SaveSettings();
            }
        }

        [Fact]
        public void TroubleshootCopiesTheBlockDatabasesToTheUsersPublicFolder()
        {
            _app.DatabaseAccessService.SaveBlock(StorageTests.SampleBlock("TS-1"));
            HostConsole host = TestApp.Start();
            host.Execute("tap Settings");
            host.Execute("tap _copyBlockDatabase");
            // The copy starts only after the confirmation is answered Yes.
            host.Execute("answer Yes");

            Assert.Contains("ALERT \"Troubleshoot success title\"", host.Show());
            // Block files land in PublicFolderPath, in a folder named after the user with -Blocks
            // appended, and keep their private file names.
            Assert.True(File.Exists(Path.Combine(LocalStorageConstants.PublicFolderPath, "forester-Blocks", "ellevik_op_tracker_data_TS-1.db")));
        }

        [Fact]
        public void ThePairingPopupListsTheDevicesNetworkAndConnectsToIt()
        {
            var standIn = new DeviceStandIn();
            // The device server is running before the app starts.
            standIn.Start();
            try
            {
                HostConsole host = StartNearTheDevice();
                host.Execute("tap Settings");
                host.Execute("tap _tortevoConnectButton");
                // Gives the popup a second to scan the networks.
                host.Execute("wait 1");
                Assert.Contains("[0] TorteVo_15384 | Connect", host.Show());
                // Only the device's network is listed; HomeNet is left out.
                Assert.DoesNotContain("HomeNet", host.Show());

                host.Execute("row ListView 0");
                // Connecting runs in the background, so this waits up to 10 s for the popup to
                // show Connected.
                Assert.True(SpinWait.SpinUntil(() => host.Show().Contains("Label \"Connected\""), 10000));
                // The SSID chosen in the popup is stored in settings.
                Assert.Equal("TorteVo_15384", _app.Settings.TORTEVO_II_SSID);
                host.Execute("tap OK");
            }
            finally
            {
                // Runs even after a failed assertion, so the shared service is disconnected and
                // the server stopped.
                TorteVoService.Instance.Disconnect();
                standIn.Stop();
            }
        }

        [Fact]
        public void ThePairingPopupReportsADeviceThatDoesNotAnswer()
        {
            try
            {
                // No DeviceStandIn is running, so nothing answers at the device address.
                HostConsole host = StartNearTheDevice();
                host.Execute("tap Settings");
                host.Execute("tap _tortevoConnectButton");
                host.Execute("wait 1");
                host.Execute("row ListView 0");
                // Waits up to 10 s for the connection error alert.
                Assert.True(SpinWait.SpinUntil(() => host.Show().Contains("ALERT \"Error\": \"Failed to connect to device.\""), 10000));
                // Once the error is acknowledged, the network is offered again for another try.
                TestApp.WaitFor(host, "[0] TorteVo_15384 | Connect", 10, okAlerts: true);
                host.Execute("tap Cancel");
            }
            finally
            {
                TorteVoService.Instance.Disconnect();
            }
        }

        [Fact]
        public void TheLoginSendsTheTypedCodeToTheDeviceAndLoadsTheBlock()
        {
            string operators = Path.Combine(LocalStorageConstants.PublicFolderPath, "operators.xml");
            // One operator, ID 101 named Anna, is written to the public folder; the file is
            // deleted in finally.
            File.WriteAllText(operators, "<Operators><Operator><ID>101</ID><Name>Anna</Name></Operator></Operators>");
            _app.DatabaseAccessService.SaveBlock(StorageTests.SampleBlock("OP-1"));
            var standIn = new DeviceStandIn();
            standIn.Start();
            try
            {
                HostConsole host = StartNearTheDevice();
                // Connects directly, without the popup, and waits up to 10 s for the link.
                TorteVoService.Instance.Connect("TorteVo_15384");
                Assert.True(SpinWait.SpinUntil(() => TorteVoService.Instance.Connected, 10000));
                ShowLogin(host, "OP-1");
                // The operator's ID and name are shown on two lines.
                Assert.Contains("Label \"101\nAnna\"", host.Show());

                // Enter code, then the digits 4, 2 and 7, then OK.
                foreach (string tap in new[] { "Enter code", "4", "2", "7", "OK" })
                {
                    host.Execute("tap " + tap);
                }
                host.Execute("answer Yes");

                // Loading the block ends on the map page; this is polled for up to 10 s.
                Assert.True(SpinWait.SpinUntil(() => host.Ui.Invoke(() => host.TopPage()) is MapPage, 10000));
                var login = Assert.Single(standIn.Logins);
                // The device received exactly one login, with code 427 and NewShift set after the
                // Yes answer.
                Assert.Equal((427u, true), (login.OperatorCode, login.NewShift));
            }
            finally
            {
                TorteVoService.Instance.Disconnect();
                standIn.Stop();
                File.Delete(operators);
            }
        }

        [Fact]
        public void OkStaysOffUntilThreeDigitsAreTyped()
        {
            _app.DatabaseAccessService.SaveBlock(StorageTests.SampleBlock("OP-2"));
            HostConsole host = TestApp.Start();
            ShowLogin(host, "OP-2");

            host.Execute("tap 4");
            host.Execute("tap 2");
            // Two digits leave OK disabled; the third enables it.
            Assert.Contains("Button _okButton \"OK\" [disabled]", host.Show());
            host.Execute("tap 7");
            Assert.DoesNotContain("\"OK\" [disabled]", host.Show());
        }
    }
}
