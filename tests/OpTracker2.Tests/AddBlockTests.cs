/*
 * Drives the app through a text console (HostConsole) to check the Add Block page: sign-in, the
 * first-run form, the server's block list with its sorting and selection, and adding a block. Each
 * test starts the app with TestApp.Start, adjusting settings through the lambda, then sends
 * commands such as "tap", "type", "pick", "row", "answer", "back" and "browse", and asserts on the
 * page text. Page changes are awaited with ShowWhen, which polls for a marker before any assertion
 * is made. All tests share AppModel.Instance and the TestServer singleton, so the constructor and
 * Dispose bracket each test with the stored settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Beldalor.OAuth;
using Esri.ArcGISRuntime.Portal;
using OpTracker2.Host;
using OpTracker2.Internationalization.Resources;
using OpTracker2.Models;
using OpTracker2.Pages;
using OpTracker2.Services;
using Xamarin.Forms;
using Xunit;

namespace OpTracker2.Tests
{
    public class AddBlockTests : IDisposable
    {
        /// <summary>
        /// Static and process-wide, so a test that changes its settings or stored blocks leaves
        /// those changes for the next test unless Dispose or OpenAddBlock undoes them.
        /// </summary>
        private static readonly AppModel _app = AppModel.Instance;
        /// <summary>
        /// The settings as stored before this test ran; Dispose writes them back.
        /// </summary>
        private readonly SettingsModel _settings;

        public AddBlockTests()
        {
            // Reading TestServer.Instance makes the shared server object exist before any settings
            // are loaded; the discard keeps only that effect.
            _ = TestServer.Instance;
            _settings = _app.DatabaseAccessService.LoadSettings();
        }

        /// <summary>
        /// The sign-in and the first-run form replace the account and the settings the other tests use.
        /// </summary>
        public void Dispose()
        {
            _app.DatabaseAccessService.SaveSettings(_settings);
            _app.LoadSettings();
            TestServer.SaveSignedInAccount(TestServer.Instance.BaseUrl);
        }

        /// <summary>
        /// The page once it shows text, or after ten seconds.
        /// </summary>
        private static string ShowWhen(HostConsole host, string text)
        {
            // Up to 100 checks, 100 ms apart, gives the ten seconds. If the text never appears,
            // the page as it stands is returned, so the caller's assertion fails and shows that
            // text.
            for (int i = 0; i < 100 && !host.Show().Contains(text); i++)
            {
                Thread.Sleep(100);
            }
            return host.Show();
        }

        /// <summary>
        /// A signed-in user opens Add Block from My Blocks; VRM-102 is stored on the device, VRM-101 is not.
        /// </summary>
        private static HostConsole OpenAddBlock()
        {
            // Any stored VRM-101, for example one left by
            // AddingDownloadsTheSelectedBlockAndMarksItOnDevice, is deleted so the list shows it
            // as Ready rather than On Device.
            foreach (BlockDetailsModel stored in _app.DatabaseAccessService.LoadAllBlockDetails().Where(b => b.BlockID == "VRM-101"))
            {
                _app.DatabaseAccessService.DeleteBlock(stored);
            }
            // Storing VRM-102 gives the list one row whose status is On Device.
            _app.DatabaseAccessService.SaveBlock(StorageTests.SampleBlock("VRM-102"));
            // A non-empty AGOL_USERNAME starts the app past sign-in. The alert it opens with must
            // be answered before Add can be tapped.
            HostConsole host = TestApp.Start(s => s.AGOL_USERNAME = "forester");
            ShowWhen(host, "ALERT");
            host.Execute("answer " + AppResources.OK);
            host.Execute("tap Add");
            // VRM-102 appearing marks the point where the server list has loaded.
            ShowWhen(host, "VRM-102");
            return host;
        }

        [Fact]
        public void SigningInReachesTheLicenceRefusalAndResetsTheSettings()
        {
            HostConsole host = TestApp.Start(s => s.AGOL_USERNAME = "");

            // Leaving the login page by the back button fails the sign-in, and a new one can start.
            host.Execute("tap Login");
            ShowWhen(host, "WebView");
            host.Execute("back");
            Assert.Contains($"ALERT \"{AppResources.LoginFailTitle}\": \"{AppResources.LoginMsg}\"", ShowWhen(host, "ALERT"));
            host.Execute("answer " + AppResources.OK);

            host.Execute("tap Login");
            ShowWhen(host, "WebView");
            // browse completes the login in the WebView. The sign-in gets as far as the licence
            // check, and the licence check is what raises the alert below.
            Assert.StartsWith("navigated to https://www.mobileapp.example/", host.Execute("browse"));

            Assert.Contains($"ALERT \"{AppResources.LoginFailTitle}\": \"{AppResources.InvalidLicenseError}\"", ShowWhen(host, "ALERT"));
            SettingsModel stored = _app.DatabaseAccessService.LoadSettings();
            // After the refusal, company, user and server URL are all emptied, and no account is
            // left stored under "OpTracker2".
            Assert.Equal(("", "", ""), (stored.COMPANY, stored.USER_NAME, stored.SERVER_REST_URL));
            Assert.Empty(SecureStorageAccountStore.FindAccountsForServiceAsync("OpTracker2").Result);
        }

        [Fact]
        public void TheFirstRunFormTakesOkOnlyWhenCompleteAndStoresTheAccount()
        {
            // With all four settings empty, the app opens on the AddBlock first-run form, as the
            // cast on the next line requires.
            HostConsole host = TestApp.Start(s => { s.AGOL_USERNAME = ""; s.COMPANY = ""; s.USER_NAME = ""; s.SERVER_REST_URL = ""; });
            var page = (AddBlock)host.TopPage();
            // What the sign-in does once the licence and the device registration have passed.
            AuthenticationService.Instance.GetCredentials().Wait();
            ArcGISPortal portal = ArcGISPortal.CreateAsync(new Uri(_app.Settings.ARCGIS_PORTAL_URL + "/sharing/rest")).Result;
            // ShowBlockBoundaryServices is run through host.Ui.Invoke so that it executes on the
            // UI thread. It returns true and fills the picker with the boundary layer owned by
            // forester.
            Assert.True(host.Ui.Invoke(() => page.ShowBlockBoundaryServices(portal)).Result);
            Assert.Contains("_blockBoundaryEntry \"(BlockBoundary by: forester)\"", host.Show());

            host.Execute("type _companyNameEntry Ransby Skog AB");
            host.Execute("type _userNameEntry anna");
            host.Execute("tap _firstRunOkButton");
            // With no boundary layer picked yet, OK does nothing: no progress overlay and no alert
            // appear.
            Assert.DoesNotMatch("_progressBarOverlay|ALERT", host.Execute("show"));
            host.Execute("pick _blockBoundaryEntry 0");
            host.Execute("tap _firstRunOkButton");

            // After OK, the page lists the server's blocks. The settings now hold the typed
            // company and user, the portal account, and layer 0 of the BlockBoundary service as
            // the server URL.
            Assert.Contains("VRM-102", ShowWhen(host, "VRM-102"));
            SettingsModel stored = _app.DatabaseAccessService.LoadSettings();
            Assert.Equal(("Ransby Skog AB", "anna", "forester"), (stored.COMPANY, stored.USER_NAME, stored.AGOL_USERNAME));
            Assert.Equal(TestServer.Services + "/BlockBoundary/FeatureServer/0", stored.SERVER_REST_URL);
        }

        [Fact]
        public void TheServersReadyBlocksAreListedAndTheStoredOneIsOnDevice()
        {
            HostConsole host = OpenAddBlock();

            string page = host.Show();
            // Each row reads as index, ID, preparation date and status. VRM-103 must not appear,
            // since only ready blocks are listed.
            Assert.Contains("[0] VRM-101 | 2024-05-01 | Ready", page);
            Assert.Contains("[1] VRM-102 | 2024-05-15 | On Device", page);
            Assert.DoesNotContain("VRM-103", page);
            // After two taps on the date header, VRM-102 (2024-05-15) sits above VRM-101
            // (2024-05-01), so the newest date comes first.
            host.Execute("tap _dateBlockPrepHeader");
            host.Execute("tap _dateBlockPrepHeader");
            Assert.Contains("[0] VRM-102", host.Show());
        }

        [Fact]
        public void OnlyAReadyRowSelectsAndAddStopsOnADeactivatedDevice()
        {
            HostConsole host = OpenAddBlock();

            // Row 1 is VRM-102, which is already On Device. Picking it leaves Add inactive; row 0,
            // the Ready VRM-101, is picked next.
            host.Execute("row _availableBlocksListView 1");
            Assert.Contains("_addBlockButton \"Add\" [inactive]", host.Show());
            host.Execute("row _availableBlocksListView 0");
            host.Execute("tap _addBlockButton");
            // Add first shows an alert that is answered OK. After that, the device registration
            // comes back deactivated, and the page ends on the refresh status message.
            ShowWhen(host, "ALERT");
            host.Execute("answer " + AppResources.OK);

            Assert.Contains($"ALERT \"{AppResources.UserDeactivatedTitle}\"", ShowWhen(host, AppResources.UserDeactivatedTitle));
            host.Execute("answer " + AppResources.OK);
            Assert.Contains($"_statusLabel \"{AppResources.BlockRefreshMsg}\"", host.Execute("show"));

            // A registration that cannot be reached stops Add with its message.
            _app.Settings.FUNCTIONS_URL = "http://127.0.0.1:9";
            host.Execute("tap _addBlockButton");
            Assert.Contains($"ALERT \"{AppResources.DeviceRegistrationTitle}\"", ShowWhen(host, "ALERT"));
        }

        [Fact]
        public void AfterAFailedRefreshTheButtonsAndHeadersFindAnEmptyList()
        {
            // A server URL on port 9 of the loopback address makes the block refresh fail. The
            // page is then left with an empty list.
            HostConsole host = TestApp.Start(s => (s.AGOL_USERNAME, s.SERVER_REST_URL) = ("forester", "http://127.0.0.1:9/0"));
            ShowWhen(host, "ALERT");
            host.Execute("answer " + AppResources.OK);
            host.Execute("tap Add");
            ShowWhen(host, AppResources.BlockRefreshFail + "\":");
            host.Execute("answer " + AppResources.OK);
            // The UI error count from before the taps; it must stay the same.
            int errors = host.Ui.Errors.Count;
            foreach (string tap in new[] { "_addBlockButton", "All", "None", "_statusHeader" })
            {
                // Each of Add, All, None and the status header must print nothing when tapped on
                // the empty list.
                Assert.Equal("", host.Execute("tap " + tap));
            }
            Assert.Equal(errors, host.Ui.Errors.Count);
        }

        [Fact]
        public void AddingDownloadsTheSelectedBlockAndMarksItOnDevice()
        {
            HostConsole host = OpenAddBlock();
            var page = (AddBlock)host.TopPage();
            // The list's ItemsSource is read as block rows so that the selected ones can be handed
            // straight to AddBlocks.
            var rows = (IEnumerable<BlockDetailsModel>)page.FindByName<ListView>("_availableBlocksListView").ItemsSource;

            host.Execute("row _availableBlocksListView 0");
            // What Add does once the device registration has passed.
            host.Ui.Invoke(() => page.AddBlocks(rows.Where(b => b.Selected), 1)).Wait();

            // The added block's row turns On Device and the block is stored locally. OpenAddBlock
            // deletes it again for later tests.
            Assert.Contains("[0] VRM-101 | 2024-05-01 | On Device", host.Show());
            Assert.Contains(_app.DatabaseAccessService.LoadAllBlockDetails(), b => b.BlockID == "VRM-101");
        }
    }
}
