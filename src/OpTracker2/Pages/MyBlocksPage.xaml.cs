/*
 * Shows the user's blocks and keeps them synced with the ArcGIS portal. Each time the page
 * appears, it either sends a user with no saved username to AddBlock or checks the ArcGIS Runtime
 * license, renewing it when it is near expiry. It then clears selections, sorts the list and may
 * start an automatic sync. The manual sync (OnSyncTapped) and AutoSync both run blocks one at a
 * time through BlockManagementService.SyncBlock, share the progress overlay and write the same
 * last-sync timestamp. That timestamp decides when the next automatic sync is due.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Esri.ArcGISRuntime;
using Esri.ArcGISRuntime.Portal;
using Esri.ArcGISRuntime.UI;
using OpTracker2.Internationalization.Resources;
using OpTracker2.Beldalor.Utils;
using OpTracker2.Controls;
using OpTracker2.Extensions;
using OpTracker2.Models;
using OpTracker2.Services;
using Plugin.Connectivity;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Beldalor.Utils;
using License = Esri.ArcGISRuntime.License;

namespace OpTracker2.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyBlocksPage : ContentPage
    {
        /// <summary>
        /// Shared application model, also used as the page's BindingContext, so settings and block
        /// list changes here are seen by the bindings.
        /// </summary>
        private AppModel _appModel;
        /// <summary>
        /// Result of the latest license check: false once the license is found expired, true when
        /// it is still valid.
        /// </summary>
        private bool _licenseValid;
        /// <summary>
        /// Set around the body of VerifyLicenseExpiry. Because OnAppearing starts that check
        /// without awaiting it, this keeps a second appearance from starting another renewal while
        /// one is still pending.
        /// </summary>
        private bool _licenseRefreshInProgress;
        /// <summary>
        /// The list starts sorted ascending by the block id column header.
        /// </summary>
        private bool _sortIsAscending = true;
        private StackLayout _sortByColumnHeader;

        public MyBlocksPage()
        {
            Metrics.TrackEvent("MyBlocksPage Called");
            _appModel = AppModel.Instance;
            BindingContext = _appModel;
            InitializeComponent();
            // Must follow InitializeComponent, which is what assigns the XAML-named header
            // element.
            _sortByColumnHeader = _blockIdHeader;
            // Connect and disconnect messages both go to one handler, which can tell them apart by
            // reading the service state.
            MessagingCenter.Subscribe<TorteVoService>(this, TorteVoService.CONNECTED, TorteVoConnectionChanged);
            MessagingCenter.Subscribe<TorteVoService>(this, TorteVoService.DISCONNECTED, TorteVoConnectionChanged);
        }

        /// <summary>
        /// VerifyLicenseExpiry and AutoSync are async void and are not awaited. Each runs until its
        /// first await, so they can interleave and both use the progress overlay.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            if (String.IsNullOrWhiteSpace(_appModel.Settings.AGOL_USERNAME) == true)
            {
                // The check on the top of the stack avoids pushing a second AddBlock when the page
                // reappears while AddBlock is already showing.
                if (!(this.Navigation.NavigationStack.Last() is AddBlock))
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Navigation.PushAsync(new AddBlock(), false);

                    });
                }
            }
            else 
            {
                VerifyLicenseExpiry();
            }

            _statusLabel.Text = "";
            // Selections never carry over between visits, so a sync only covers blocks picked on
            // this appearance.
            _appModel.BlockDetails.ForEach(x => x.Selected = false);

            RefreshButtonState();
            SortBlocks();
            AutoSync();
            
            // Without a configured TORTEVO SSID, the connection icon and its separator are hidden
            // entirely.
            if (String.IsNullOrWhiteSpace(AppModel.Instance.Settings.TORTEVO_II_SSID))
            {
                _tortevoConnected.IsVisible = false;
                _tortevoSeperator.IsVisible = false;
            }
            else
            {
                _tortevoConnected.IsVisible = true;
                _tortevoSeperator.IsVisible = true;
                if (TorteVoService.Instance.Connected)
                {
                    _tortevoConnected.SetDynamicResource(IronIcon.ColorProperty, "tortevoConnected");
                }
                else
                {
                    _tortevoConnected.SetDynamicResource(IronIcon.ColorProperty, "tortevoDisconnected");
                }
            }
        }

        /// <summary>
        /// A license is renewed only when it has under 15 days left and the portal host answers.
        /// Example: 12 days left and the portal is reachable, so it renews. If the renewed or
        /// unchanged license then has 7 days left, the user gets a warning. With 20 days left,
        /// nothing happens.
        /// </summary>
        private async void VerifyLicenseExpiry()
        {
            Metrics.LogEvent("VerifyLicenseExpiry Called");

            if (!_licenseRefreshInProgress)
            {
                // A denied storage permission only sets the status text; the license check still
                // goes ahead.
                if (await Permissions.CheckStatusAsync<Permissions.StorageRead>() != PermissionStatus.Granted)
                {
                    if (await Permissions.RequestAsync<Permissions.StorageRead>() != PermissionStatus.Granted)
                    {
                        _statusLabel.Text = AppResources.UnauthorizedAccessStorageService;
                    }
                }
                _licenseRefreshInProgress = true;
                try
                {
                    License lic = ArcGISRuntimeEnvironment.GetLicense();
                    // CONNECTION_TIMEOUT is multiplied by 1000 before being passed as the
                    // reachability timeout, so a setting of 30 becomes 30000.
                    if (lic.Expiry - DateTime.Now < new TimeSpan(15, 0, 0, 0, 0) && await CrossConnectivity.Current.IsRemoteReachable(new Uri(AppModel.Instance.Settings.ARCGIS_PORTAL_URL).Host, new Uri(AppModel.Instance.Settings.ARCGIS_PORTAL_URL).Port, (AppModel.Instance.Settings.CONNECTION_TIMEOUT * 1000)))
                    {
                        ProgressBarOverlay.IsVisible = true;
                        PrimaryProgressMessage.Text = AppResources.RenewLicense;
                        SecondaryProgressMessage.Text = AppResources.StandbyMsg;
                        // Credentials are fetched before the license update, which uses them. The
                        // returned license replaces lic, so the checks below test the renewed
                        // expiry.
                        await OpTracker2.Services.AuthenticationService.Instance.GetCredentials();
                        lic = await OpTracker2.Services.AuthenticationService.Instance.UpdateAndSaveLicense();
                        ProgressBarOverlay.IsVisible = false;
                    }

                    if (lic.Expiry < DateTime.Now)
                    {
                        _licenseValid = false;
                        Metrics.LogEvent("VerifyLicenseExpiry failed - ArcGIS License Expired");
                        await DisplayAlert(AppResources.ArcGISLicenseExpiredTitle, AppResources.ArcGISLicenseExpiredMsg, AppResources.OK);
                    }
                    else
                    {
                        Metrics.LogEvent("VerifyLicenseExpiry success");
                        _licenseValid = true;
                        // Days truncates toward zero, so 9 days and 23 hours counts as 9 and
                        // triggers the under-10 warning.
                        int daysUntilExpiry = (lic.Expiry - DateTime.Now).Days;
                        if (daysUntilExpiry < 10)
                        {
                            Metrics.LogEvent("VerifyLicenseExpiry warning - ArcGIS License expires in " + daysUntilExpiry + "days");
                            await DisplayAlert(AppResources.ArcGISLicenseExpirySoonTitle, AppResources.ArcGISLicenseExpirySoonFirstMsg + " " + daysUntilExpiry + " " + AppResources.ArcGISLicenseExpirySoonLastMsg, AppResources.OK);
                        }
                    }


                }
                catch (Exception e)
                {
                    // Any failure hides the overlay and is logged, and _licenseValid keeps its
                    // earlier value.
                    ProgressBarOverlay.IsVisible = false;
                    Metrics.TrackError(e);
                }
                // This runs after success or failure, so the buttons reflect the latest
                // _licenseValid and the guard flag is always cleared.
                RefreshButtonState();
                _licenseRefreshInProgress = false;
            }
        }

        /// <summary>
        /// Syncs the selected blocks one after another, after registering the device. Example: 3
        /// selected blocks bring up a Yes/No prompt that mentions 3, and answering No leaves
        /// everything unchanged.
        /// </summary>
        private async void OnSyncTapped(object sender, EventArgs args)
        {
            Metrics.TrackEvent("On Sync Tapped Called");
            if (_appModel.BlockDetails.Count(x => x.Selected == true) >= 2)
            {
                if (!await DisplayAlert(AppResources.SyncMultipleBlocksTitle, AppResources.SyncMutlipleBlockFirstMsg + " " + _appModel.BlockDetails.Count(x => x.Selected == true) + " " + AppResources.SyncMutlipleBlockLastMsg, AppResources.Yes, AppResources.No))
                {
                    return;
                }
            }

            // Stays the success text unless a block fails. Each failure overwrites it, so only the
            // last failed block id is shown at the end.
            string result = AppResources.SyncSuccessMsg;
            ProgressBarOverlay.IsVisible = true;
            _statusLabel.Text = "";

            // The organisation id and name are looked up once and cached in settings, so later
            // syncs skip the portal call. A failed lookup or registration stops the sync with its
            // message.
            RegistrationResponse regResponse;
            try
            {
                if (String.IsNullOrWhiteSpace(AppModel.Instance.Settings.AGOL_ORGANIZATION_ID) == true)
                {
                    // Passing true connects with login required, so the portal info comes from the
                    // signed-in user's organisation.
                    ArcGISPortal serverPortal = await ArcGISPortal.CreateAsync(new Uri(AppModel.Instance.Settings.ARCGIS_PORTAL_URL + "/sharing/rest"), true);
                    AppModel.Instance.Settings.AGOL_ORGANIZATION_ID = serverPortal.PortalInfo.OrganizationId;
                    AppModel.Instance.Settings.AGOL_ORGANIZATION_NAME = serverPortal.PortalInfo.OrganizationName;
                    AppModel.Instance.SaveSettings();
                }
                regResponse = await DeviceRegistration.RegisterDevice(AppModel.Instance.Settings.AGOL_USERNAME, AppModel.Instance.Settings.AGOL_ORGANIZATION_ID, AppModel.Instance.Settings.AGOL_ORGANIZATION_NAME, true);
            }
            catch (Exception e)
            {
                Metrics.TrackError(e);
                ProgressBarOverlay.IsVisible = false;
                await DisplayAlert(AppResources.UserRegistrationTitle, e.Message, AppResources.OK);
                return;
            }
            if (regResponse != null)
            {
                if (!String.IsNullOrWhiteSpace(regResponse.Message))
                {
                    await DisplayAlert(AppResources.UserRegistrationTitle, regResponse.Message, AppResources.OK);
                }
                // The registration message and the deactivation notice are alerts only; the sync
                // carries on after them.
                if (regResponse.DeviceStatus == OpTracker2.Beldalor.Utils.ResponseStatus.Deactivated)
                {
                    await DisplayAlert(AppResources.UserDeactivatedTitle, $"{AppResources.ArcOnlineUserMsg} {AppModel.Instance.Settings.AGOL_USERNAME} {AppResources.UserTransferredMsg}", AppResources.OK);
                }

            }

            int currentBlockNum = 1;
            // Counted with the same predicate as the loop, so the "(n/total)" label ends at total.
            String totalBlocks = _appModel.BlockDetails.Count(x => x.Selected == true).ToString();
            foreach (var blockDetail in _appModel.BlockDetails.Where(x => x.Selected == true))
            {
                try
                {
                    PrimaryProgressMessage.Text = AppResources.SyncingBlock + ": " + blockDetail.BlockID + " (" + currentBlockNum + "/" + totalBlocks + ")";
                    SecondaryProgressMessage.Text = AppResources.Initializing;
                    // Progress<T> captures the UI synchronization context when created here, so
                    // ProgressChanged updates the label on the main thread.
                    var progress = new Progress<string>();
                    progress.ProgressChanged += (progSender, progMessage) =>
                    {
                        Metrics.TrackEvent("OnSyncTapped.ProgressChanged() Called", "progMessage", progMessage);
                        SecondaryProgressMessage.Text = progMessage;
                    };
                    await _appModel.BlockManagementService.SyncBlock(blockDetail, progress);
                    currentBlockNum++;
                }
                catch (Exception e)
                {
                    // A failed block advances the displayed position as well.
                    currentBlockNum++;
                    result = AppResources.FailedToSyncBlock + ": " + blockDetail.BlockID;
                    Metrics.TrackError(e);
                    // Each failure is reported right away and the loop moves on to the next
                    // selected block.
                    await DisplayAlert(result, e.Message, AppResources.OK);
                }
            }

            // Stored as plain UTC, as AutoSync stores and compares it.
            AppModel.Instance.Settings.LAST_SUCCESSFULY_SYNC = DateTime.UtcNow.ToBinary();
            AppModel.Instance.SaveSettings();

            // Clearing the selection after the sync means a second tap does not repeat it without
            // a new choice.
            _appModel.BlockDetails.ForEach(x => x.Selected = false);
            RefreshButtonState();
            ProgressBarOverlay.IsVisible = false;

            _statusLabel.Text = result;
            Metrics.TrackEvent("On Sync Tapped returned");
        }

        /// <summary>
        /// Syncs blocks on its own once more than AUTOSYNC_FOREGROUND_TIMEOUT hours have passed
        /// since the stored UTC timestamp. A value of zero or less turns it off. Example: timeout 4
        /// and last sync at 10:00 UTC, so the page syncs when it appears after 14:00 UTC.
        /// </summary>
        private async void AutoSync()
        {
            Metrics.LogEvent("AutoSync Called");
            if (AppModel.Instance.Settings.AUTOSYNC_FOREGROUND_TIMEOUT > 0)
            {
                if (DateTime.UtcNow > DateTime.FromBinary(AppModel.Instance.Settings.LAST_SUCCESSFULY_SYNC).AddHours((int)AppModel.Instance.Settings.AUTOSYNC_FOREGROUND_TIMEOUT))
                {
                    ProgressBarOverlay.IsVisible = true;
                    _statusLabel.Text = "";
                    PrimaryProgressMessage.Text = AppResources.AutoSyncInitializeMsg;
                    SecondaryProgressMessage.Text = "";

                    // If the portal does not answer, nothing is synced and the timestamp is not
                    // changed, so the next appearance tries again.
                    if (await CrossConnectivity.Current.IsRemoteReachable(new Uri(AppModel.Instance.Settings.ARCGIS_PORTAL_URL).Host, new Uri(AppModel.Instance.Settings.ARCGIS_PORTAL_URL).Port, _appModel.Settings.CONNECTION_TIMEOUT * 1000))
                    {
                        string result = AppResources.AutoSyncSuccess;

                        List<String> failedBlocks = new List<string>();
                        int currentBlockNum = 1;
                        // When AUTOSYNC_UNSYNCED_ONLY is true, only blocks with UnsyncedCount
                        // above zero take part. Otherwise every block does, whether selected or
                        // not.
                        String totalBlocks = _appModel.BlockDetails.Count(x => _appModel.Settings.AUTOSYNC_UNSYNCED_ONLY.Value == true ? x.UnsyncedCount > 0 : true).ToString();

                        foreach (var blockDetail in _appModel.BlockDetails.Where(x => _appModel.Settings.AUTOSYNC_UNSYNCED_ONLY.Value == true ? x.UnsyncedCount > 0 : true))
                        {
                            try
                            {
                                PrimaryProgressMessage.Text = AppResources.AutoSyncingBlock + ": " + blockDetail.BlockID + " (" + currentBlockNum + "/" + totalBlocks + ")";
                                SecondaryProgressMessage.Text = AppResources.Initializing;
                                var progress = new Progress<string>();
                                progress.ProgressChanged += (progSender, progMessage) =>
                                {
                                    Metrics.LogEvent("OnSyncTapped.AutoSync() Called", "progMessage", progMessage);
                                    SecondaryProgressMessage.Text = progMessage;
                                };
                                await _appModel.BlockManagementService.SyncBlock(blockDetail, progress);
                                currentBlockNum++;
                            }
                            catch (Exception e)
                            {
                                // A failed block advances the displayed position as well.
                                currentBlockNum++;
                                failedBlocks.Add(blockDetail.BlockID);
                                Metrics.TrackError(e);
                            }
                        }
                        // Written even when some blocks failed; the failures are reported only
                        // through the status text below.
                        AppModel.Instance.Settings.LAST_SUCCESSFULY_SYNC = DateTime.UtcNow.ToBinary();
                        AppModel.Instance.SaveSettings();

                        _appModel.BlockDetails.ForEach(x => x.Selected = false);
                        RefreshButtonState();

                        if (failedBlocks.Count > 0)
                        {
                            // Every failed block id is gathered, unlike the manual sync. Example:
                            // failures on B1 and B3 give the fail message followed by "B1, B3".
                            result = AppResources.AutoSyncBlockFail + ": " + String.Join(", ", failedBlocks);

                        }
                        _statusLabel.Text = result;

                    }
                    // Hidden whether or not the portal was reachable, because the overlay was
                    // shown before the reachability check.
                    ProgressBarOverlay.IsVisible = false;
                }
            }
            Metrics.LogEvent("AutoSync returned");
        }


    }
}
