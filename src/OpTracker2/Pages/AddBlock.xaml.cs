/*
 * Shows a list of blocks from the server and downloads the ones the user selects to the device,
 * with sign-in and a first-run setup step in front of it. When the page appears with no stored
 * AGOL username, a login overlay shows. The login button then authenticates, checks the licence,
 * registers the device and loads the portal's block boundary services into the first-run form. The
 * first-run OK button saves the organization, user, company and chosen service layer URL, then
 * loads the block list. With a username stored, the list is fetched on each appearance and sorted
 * by the current column; tapping rows toggles selection on "ready" blocks, and the add button
 * registers the device again and downloads each selected block in turn. The _availableBlocks
 * collection is shared by the list view, sorting, selection and adding, and every step reports
 * through the shared progress overlay.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Serilog;
using Beldalor.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Esri.ArcGISRuntime;
using Esri.ArcGISRuntime.Security;
using Esri.ArcGISRuntime.Portal;
using Microsoft.AppCenter;

using OpTracker2.Beldalor.Utils;
using OpTracker2.Controls;
using OpTracker2.Extensions;
using OpTracker2.Models;
using OpTracker2.Services;
using OpTracker2.Internationalization.Resources;

namespace OpTracker2.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddBlock : ContentPage
    {
        private AppModel _appModel;
        /// <summary>
        /// Sort direction for the current column: ColumnTapped flips it when the same header is
        /// tapped again and resets it to ascending when a different header is chosen.
        /// </summary>
        private bool _sortIsAscending = true;
        /// <summary>
        /// Raw server result; the observable copy below is what the list view binds to and what
        /// sorting and selection work on.
        /// </summary>
        private List<BlockDetailsModel> _availableBlocksList;
        /// <summary>
        /// Sorted in place by SortBlocks, and read by every selection handler to count Selected
        /// items. The first-run and login failure paths set it to null.
        /// </summary>
        private ObservableCollection<BlockDetailsModel> _availableBlocks;
        /// <summary>
        /// Filled only by ShowBlockBoundaryServices. The first-run OK handler later walks it to map
        /// the picked text back to a service URL.
        /// </summary>
        private PortalQueryResultSet<PortalItem> _availableBlockBoundaryServices;

        /// <summary>
        /// Reentrancy guard for GetDetailsFromServer: a call made while one is running returns at
        /// once instead of waiting for it.
        /// </summary>
        private bool _getDetailsInProgress;

        /// <summary>
        /// The header currently sorted by, compared by reference with the three header fields in
        /// SortBlocks. Its first child is a StackLayout whose second child is the sort icon.
        /// </summary>
        StackLayout _sortByColumnHeader;

        public AddBlock()
        {
            Metrics.TrackEvent("Add Block Called");
            InitializeComponent();
            // The system back button is hidden; OnBackTapped pops the page instead.
            NavigationPage.SetHasBackButton(this, false);

            _appModel = AppModel.Instance;
            // The initial sort column is Block ID, ascending.
            _sortByColumnHeader = _blockIdHeader;
            // Rows are built in code by CreateBlockRowCell, which is called once for each cell the
            // list view creates.
            _availableBlocksListView.ItemTemplate = new DataTemplate(CreateBlockRowCell);
        }


        /// <summary>
        /// Runs every time the page is shown, so the block list is fetched again on each return to
        /// this page.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // If Logged Out, Display AGOL login prompt
            if (string.IsNullOrWhiteSpace(_appModel.Settings.AGOL_USERNAME))
                _loginOrDemoOverlay.IsVisible = true;
            else
            {
                // Else Find Block Assets on Server
                await GetDetailsFromServer();
            }
        }

        #region GetData
        private async Task GetDetailsFromServer()
        {
            // Check and Set Status flag for fetching server details
            if (!_getDetailsInProgress)
            {
                // Set before the first await so a second call that starts during the fetch sees it
                // and skips.
                _getDetailsInProgress = true;

                Metrics.LogEvent("GetDetailsFromServer() Called");
                _primaryProgressLabel.Text = AppResources.Wait;
                _secondaryProgressLabel.Text = AppResources.GetBlockMsg;
                _progressBarOverlay.IsVisible = true;

                try
                {
                    // Uses the company saved in settings; the first-run handler passes the entry
                    // text instead.
                    _availableBlocksList = await AppModel.Instance.BlockManagementService.GetBlockDetailsFromServer(_appModel.Settings.COMPANY);
                    _availableBlocks = new ObservableCollection<BlockDetailsModel>(_availableBlocksList);
                    _availableBlocksListView.ItemsSource = _availableBlocks;
                    Metrics.LogEvent("GetDetailsFromServer Success");
                    _statusLabel.Text = AppResources.BlockRefreshMsg;

                    // Sort Initial view
                    SortBlocks();
                }
                catch (Exception e)
                {
                    // On failure an empty collection is bound, so later select and add handlers
                    // iterate nothing rather than a stale list.
                    _availableBlocks = new ObservableCollection<BlockDetailsModel>();
                    _availableBlocksListView.ItemsSource = _availableBlocks;
                    _statusLabel.Text = AppResources.BlockRefreshFail;
                    Metrics.TrackError(e);
                    await DisplayAlert(AppResources.BlockRefreshFail, e.Message, AppResources.OK);
                }

                // After every refresh, successful or not, the add button is off. Only a selection
                // handler turns it back on.
                _addBlockButton.Active = false;
                _progressBarOverlay.IsVisible = false;
                // Cleared after the try/catch so a failed fetch still allows the next refresh.
                _getDetailsInProgress = false;
                GC.Collect();
            }

        }
        #endregion

        #region Button TAPS

        async void OnBackTapped(object sender, EventArgs args)
        {
            Metrics.TrackEvent("On Back Tapped");
            await Navigation.PopAsync();
        }

        async void OnRefreshTapped(object sender, EventArgs args)
        {
            Metrics.TrackEvent("On Refresh Tapped");
            await GetDetailsFromServer();
        }

        async void OnAddBlockTapped(object sender, EventArgs args)
        {
            Metrics.TrackEvent("On Add Block Tapped");

            // If more than 1 block is selected, confirm action via popup from user
            int numSelectedBlocks = _availableBlocks.Where(n => n.Selected == true).Count();
            // Only two or more blocks need confirmation; a single block is added without a prompt,
            // and "No" ends the tap here.
            if (numSelectedBlocks >= 2)
                if (!(await DisplayAlert(AppResources.AddSelectedBlockTitle, AppResources.MultipleBlockAddedFirstMsg + " " + numSelectedBlocks + " " + AppResources.MultipleBlockAddedLastMsg, AppResources.Yes, AppResources.No)))
                    return;

            // Nothing happens unless something is selected and the button was activated by a
            // selection handler.
            if (numSelectedBlocks != 0 && _addBlockButton.Active)
            {
                // Catch if Blocks are added without login; refresh organization ID if needed and intiate device registration
                var selectedBlocks = _availableBlocks.Where(x => x.Selected == true);
                // The organization ID can be empty if blocks are added without completing
                // first-run login. It is fetched and saved before registration, because
                // registration needs it.
                // A failed organization lookup or registration stops the add with its message.
                RegistrationResponse response;
                try
                {
                    if (string.IsNullOrWhiteSpace(AppModel.Instance.Settings.AGOL_ORGANIZATION_ID))
                    {
                        // The second argument requires sign-in, so PortalInfo describes the
                        // signed-in user's organization. Both values are saved before registration
                        // uses them.
                        ArcGISPortal tmpPortal = await ArcGISPortal.CreateAsync(new Uri(AppModel.Instance.Settings.ARCGIS_PORTAL_URL + "/sharing/rest"), true);
                        AppModel.Instance.Settings.AGOL_ORGANIZATION_ID = tmpPortal.PortalInfo.OrganizationId;
                        AppModel.Instance.Settings.AGOL_ORGANIZATION_NAME = tmpPortal.PortalInfo.OrganizationName;
                        AppModel.Instance.SaveSettings();
                    }
                    // The login flow makes the same registration call with false as the last
                    // argument.
                    response = await DeviceRegistration.RegisterDevice(AppModel.Instance.Settings.AGOL_USERNAME, AppModel.Instance.Settings.AGOL_ORGANIZATION_ID, AppModel.Instance.Settings.AGOL_ORGANIZATION_NAME, true);
                }
                catch (Exception ex)
                {
                    Metrics.TrackError(ex);
                    await DisplayAlert(AppResources.DeviceRegistrationTitle, ex.Message, AppResources.OK);
                    return;
                }
                // A null response skips the message and status checks, and the add goes ahead.
                if (response != null)
                {
                    if (!string.IsNullOrWhiteSpace(response.Message))
                        await DisplayAlert(AppResources.DeviceRegistrationTitle, response.Message, AppResources.OK);

                    // Only a Deactivated status stops the add; any other status shows its message,
                    // if any, and continues.
                    if (response.DeviceStatus == ResponseStatus.Deactivated)
                    {
                        await DisplayAlert(AppResources.UserDeactivatedTitle, AppResources.ArcOnlineUserMsg + " " + AppModel.Instance.Settings.AGOL_USERNAME + " " + AppResources.UserTransferredMsg, AppResources.OK);
                        return;
                    }
                }


                await AddBlocks(selectedBlocks, numSelectedBlocks);
            }
        }

        /// <summary>
        /// Downloads the selected blocks one after another, once the device registration has passed.
        /// </summary>
        internal async Task AddBlocks(IEnumerable<BlockDetailsModel> selectedBlocks, int numSelectedBlocks)
        {
            // Create New Block(s)
            int currentBlockNum = 0;
            // Blocks are downloaded one at a time, each awaited before the next. The try/catch is
            // inside the loop, so one failure is reported and the remaining blocks are still
            // attempted.
            foreach (var blockDetails in selectedBlocks)
            {
                currentBlockNum++;
                // For the second of three selected blocks with ID B7, this reads "<AddingBlock>:
                // B7 (2/3)". The total is the count taken before the confirmation prompt.
                _primaryProgressLabel.Text = AppResources.AddingBlock + ": " + blockDetails.BlockID + " (" + currentBlockNum + "/" + numSelectedBlocks + ")";
                _secondaryProgressLabel.Text = "";
                _progressBarOverlay.IsVisible = true;
                _statusLabel.Text = "";
                // Progress<string> captures the UI synchronization context when it is created, so
                // the handler can update the label. A new instance per block keeps handlers from
                // earlier blocks from firing.
                Progress<string> progress = new Progress<string>();
                progress.ProgressChanged += (progSender, progMessage) =>
                {
                    _secondaryProgressLabel.Text = progMessage;
                };

                // The task is kept in a variable so the catch block can read its Exception
                // property.
                Task taskCreateNewBlock = _appModel.BlockManagementService.CreateNewBlock(blockDetails, progress);
                try
                {
                    await taskCreateNewBlock;
                    _progressBarOverlay.IsVisible = false;
                    _statusLabel.Text = AppResources.BlockAddSuccess;
                    // A status other than "ready" stops the row from being selected again by a tap
                    // or by Select All.
                    blockDetails.Status = "on device";
                    blockDetails.Selected = false;
                    _availableBlocksListView.SelectedItem = null;
                    Metrics.LogEvent("On Add Block Tapped Success");
                }
                catch (Exception e)
                {
                    string displayError = string.Empty;
                    // A cancelled download has no Exception; the caught one stands for it then.
                    AggregateException taskException = taskCreateNewBlock.Exception ?? new AggregateException(e);
                    taskException = taskException.Flatten();
                    taskException.Handle((ex) => { displayError += ex.Message + "\n"; return true; });
                    _progressBarOverlay.IsVisible = false;
                    _statusLabel.Text = AppResources.BlockAddFail + blockDetails.BlockID;
                    // The exception that the await rethrew is the one reported, not the aggregate.
                    Metrics.TrackError(e);
                    // Only the awaited exception's message is checked; a match replaces all the
                    // collected messages with the single localized one.
                    if (e.Message.Contains("Invalid URI"))
                    {
                        displayError = AppResources.InvalidTrackURL;
                    }
                    await DisplayAlert(AppResources.BlockAddFail + blockDetails.BlockID, displayError, AppResources.OK);
                }

                GC.Collect();
            }
        }
        #endregion

        #region Select Item Tapped
        /// <summary>
        /// The sender is the row StackLayout from CreateBlockRowCell, whose BindingContext is the
        /// row's BlockDetailsModel.
        /// </summary>
        void BlockListViewItemTapped(object sender, EventArgs args)
        {
            // Get tapped block object
            BlockDetailsModel tappedBlock = (sender as View).BindingContext as BlockDetailsModel;

            // Only if "Ready" to be added, set selected flag (Toggle off/on) for ListView Views
            if (tappedBlock.Status.ToLower() == "ready" && tappedBlock.Selected == false)
            {
                // Toggling only applies to "ready" blocks, compared case-insensitively through
                // ToLower; taps on any other status do nothing.
                tappedBlock.Selected = true;
                // The button state comes from recounting the whole collection, the same way the
                // Select All and Unselect All handlers set it.
                int num = _availableBlocks.Where(n => n.Selected == true).Count();
                _addBlockButton.Active = num > 0;
            }
            else if (tappedBlock.Status.ToLower() == "ready" && tappedBlock.Selected == true)
            {
                // A second tap on a selected ready block clears it, and the button goes off when
                // none remain.
                tappedBlock.Selected = false;
                int num = _availableBlocks.Where(n => n.Selected == true).Count();
                _addBlockButton.Active = num > 0;
            }
        }
        #endregion

        #region FirstRun Setup

        void _firstRunValidateEntry(object sender, System.EventArgs e)
        {
            // The form is complete when both text entries are non-blank and a service is picked; a
            // SelectedIndex of -1 means nothing is picked.
            _firstRunOkButton.Active = (!string.IsNullOrWhiteSpace(_companyNameEntry.Text) && !string.IsNullOrWhiteSpace(_userNameEntry.Text) && _blockBoundaryEntry.SelectedIndex>-1);
        }


        void OnHelpSetupLinkTapped(object sender, EventArgs e)
        {
            Device.OpenUri(new Uri("http://www.optracker-help.example/op-tracker-setup"));
        }

        private async void _firstRunOkButtonTapped(object sender, EventArgs e)
        {
            Metrics.TrackEvent("first Run Ok Button Tapped");
            // Until the form is complete the tap does nothing beyond the metric.
            if (!_firstRunOkButton.Active)
                return;
            // The overlay stays up until the block list has loaded or the attempt fails.
            _primaryProgressLabel.Text = AppResources.Wait;
            _secondaryProgressLabel.Text = AppResources.GetBlockMsg;
            _progressBarOverlay.IsVisible = true;
            string serviceOwner = string.Empty;
            string serviceFeature = string.Empty;

            try
            {
                // No login flag is passed here; portal.User below comes from the session set up by
                // the login flow that showed this form.
                var portal = await ArcGISPortal.CreateAsync(new Uri(AppModel.Instance.Settings.ARCGIS_PORTAL_URL + "/sharing/rest"));

                _appModel.Settings.AGOL_ORGANIZATION_ID = portal.PortalInfo.OrganizationId;
                _appModel.Settings.AGOL_ORGANIZATION_NAME = portal.PortalInfo.OrganizationName;
                _appModel.Settings.AGOL_USERNAME = portal.User.UserName;
                _appModel.Settings.COMPANY = _companyNameEntry.Text.Trim();
                _appModel.Settings.USER_NAME = _userNameEntry.Text.Trim();

                // The concatenation is non-blank if either name is. For example, AGOL name "u1"
                // and user name "u2" give the ID "AGOL=u1;USER=u2".
                if (!string.IsNullOrWhiteSpace(_appModel.Settings.AGOL_USERNAME + _appModel.Settings.USER_NAME))
                    AppCenter.SetUserId("AGOL=" + _appModel.Settings.AGOL_USERNAME + ";USER=" + _appModel.Settings.USER_NAME);

                // Picker entries are "Name by: Owner" strings built by ShowBlockBoundaryServices,
                // so each item's text is rebuilt and compared. An item named "Blocks" owned by
                // "o1" matches "Blocks by: o1". Owner and name are stored before the comparison,
                // so an error message names the last item examined. With no match, SERVER_REST_URL
                // keeps its previous value.
                foreach (var item in _availableBlockBoundaryServices.Results)
                {
                    serviceOwner = item.Owner;
                    serviceFeature = item.Name;
                    if (item.Name + " by: " + item.Owner == _blockBoundaryEntry.Items[_blockBoundaryEntry.SelectedIndex])
                    {
                        // Appending "/0" points at the layer with id 0 of the chosen feature
                        // service.
                        _appModel.Settings.SERVER_REST_URL = item.ServiceUrl.AbsoluteUri + "/0";
                        break;
                    }
                }

                // Passes the trimmed entry text, the same value just stored in COMPANY.
                _availableBlocksList = await AppModel.Instance.BlockManagementService.GetBlockDetailsFromServer(_companyNameEntry.Text.Trim());
                _availableBlocks = new ObservableCollection<BlockDetailsModel>(_availableBlocksList);
                _availableBlocksListView.ItemsSource = _availableBlocks;

                // Settings are saved only after the list has loaded. On failure, LoadSettings in
                // the catch reloads the saved values and discards the changes made above.
                _appModel.SaveSettings();
                Metrics.LogEvent("first Run Ok Button Tapped Success");
                _statusLabel.Text = AppResources.BlockRefreshMsg;
                _progressBarOverlay.IsVisible = false;
                _firstRunOverlay.IsVisible = false;
            }
            catch (Exception ex)
            {
                _availableBlocks = null;
                _availableBlocksListView.ItemsSource = _availableBlocks;
                Metrics.TrackError(ex);
                _progressBarOverlay.IsVisible = false;
                _appModel.LoadSettings();

                string errorMessage = string.Empty;
                // Errors are classified by message text. The first text is the HttpClient message
                // for a failed request, shown as a server connection error.
                if (ex.Message.Contains("An error occurred while sending the request"))
                {
                    errorMessage = AppResources.ArcGISServerConnectionError;
                }
                else if (ex.Message.Contains("Invalid URL"))
                {
                    // Reads "<BBFSServerResponseError> {Blocks} <By> {o1} <BBInvalidServiceURL>"
                    // for the example item above.
                    errorMessage = AppResources.BBFSServerResponseError + " {" + serviceFeature + "} " + AppResources.By + " {" + serviceOwner + "} " + AppResources.BBInvalidServiceURL;
                }
                else
                {
                    errorMessage = AppResources.BBFSServerResponseError + " {" + serviceFeature + "} " + AppResources.By + " {" + serviceOwner + "}" + ex.Message;
                }
                await DisplayAlert(AppResources.ServerConnectionFailTitle, errorMessage, AppResources.OK);

            }

            _addBlockButton.Active = false;
            GC.Collect();
        }

        private async void _loginButtonButtonTapped(object sender, EventArgs e)
        {
            Metrics.TrackEvent("login Button Button Tapped");
            _primaryProgressLabel.Text = AppResources.Wait;
            _secondaryProgressLabel.Text = AppResources.LoadLoginPage;
            _progressBarOverlay.IsVisible = true;
            string errorMessage = string.Empty;


            try
            {
                // Earlier credentials are cleared first so that GetCredentials prompts for a fresh
                // sign-in.
                AuthenticationService.Instance.ClearCredentialsAsync();

                // Get User Credentials via ArcGIS Online
                await AuthenticationService.Instance.GetCredentials();
                // Licence checks run in order: a level below Basic fails first, then any status
                // other than Valid. Each sets errorMessage before throwing, so the catch keeps
                // that text unless a later check overrides it.
                var currentLicense = await AuthenticationService.Instance.UpdateAndSaveLicense();
                if (currentLicense.LicenseLevel < LicenseLevel.Basic)
                {
                    errorMessage = AppResources.LicensePrivilegeError;
                    throw new Exception(errorMessage);
                }

                if (currentLicense.LicenseStatus != LicenseStatus.Valid)
                {
                    errorMessage = AppResources.InvalidLicenseError;
                    throw new Exception(errorMessage);
                }


                // Get User Profile Information
                ArcGISPortal portal = await ArcGISPortal.CreateAsync(new Uri(AppModel.Instance.Settings.ARCGIS_PORTAL_URL + "/sharing/rest"));

                // Device must be registered to User Account
                var response = await DeviceRegistration.RegisterDevice(portal.User.UserName, portal.PortalInfo.OrganizationId, portal.PortalInfo.OrganizationName, false);
                if (response != null)
                {
                    if (!string.IsNullOrWhiteSpace(response.Message))
                        await DisplayAlert(AppResources.DeviceRegistrationTitle, response.Message, AppResources.OK);

                    // Transferred is only informational and login continues. Deactivated shows its
                    // own alert and throws a marker message that the catch uses to skip a second
                    // alert.
                    if (response.DeviceStatus == ResponseStatus.Transferred)
                        await DisplayAlert(AppResources.UserTransferredTitle, AppResources.ArcOnlineUserMsg + " " + portal.User.UserName + " " + AppResources.DeviceTransferred + " " + response.RemainingTransfers + " " + AppResources.MoreTime, AppResources.OK);
                    else if (response.DeviceStatus == ResponseStatus.Deactivated)
                    {
                        await DisplayAlert(AppResources.UserDeactivatedTitle, AppResources.ArcOnlineUserMsg + " " + portal.User.UserName + " " + AppResources.NoTransferLeft, AppResources.OK);
                        throw new Exception("UserDeactivated");
                    }
                }

                // Query for block boundary REST service(s) based on current users
                // When no tagged service exists at all, login fails with its own message.
                if (!await ShowBlockBoundaryServices(portal))
                {
                    errorMessage = AppResources.BlockBoundaryServiceNotFound;
                    throw new Exception(errorMessage);
                }
            }
            catch (Exception ex)
            {
                // Any failure returns the page to a signed-out state: the list is unbound,
                // credentials are cleared, and settings are reset to defaults and saved.
                _availableBlocks = null;
                _availableBlocksListView.ItemsSource = _availableBlocks;

                Metrics.TrackError(ex);
                _progressBarOverlay.IsVisible = false;

                AuthenticationService.Instance.ClearCredentialsAsync();
                _appModel.Settings.ResetDefaults(true);
                _appModel.SaveSettings();

                // Later checks win: a preset licence or service message can be replaced by the
                // permission message, and both by the sign-in message. CheckInternetMsg is used
                // only when nothing has matched.
                if (ex.Message.Contains("You do not have permissions to access this application") || (ex.InnerException != null && ex.InnerException.Message.Contains("You do not have permissions to access this application")))
                    errorMessage = AppResources.InvalidOpTrackerLicense;

                if (ex.Message.Contains("The user denied your request.") || ex.Message.Contains("Unable to authenticate user."))
                    errorMessage = AppResources.LoginMsg;

                if (string.IsNullOrWhiteSpace(errorMessage))
                    errorMessage = AppResources.CheckInternetMsg;

                // A deactivated user has already seen an alert inside the try, so no second one is
                // shown.
                if (!ex.Message.Contains("UserDeactivated"))
                    await DisplayAlert(AppResources.LoginFailTitle, errorMessage, AppResources.OK);
            }

            _addBlockButton.Active = false;
            GC.Collect();
        }

        /// <summary>
        /// The sign-in's last step, once the licence and the device registration have passed: the
        /// portal's block boundary services fill the first-run picker and the first-run form shows.
        /// False when the portal has none.
        /// </summary>
        internal async Task<bool> ShowBlockBoundaryServices(ArcGISPortal portal)
        {
            // Finds items tagged with the exact phrase, public items included, with at most 100 in
            // the single page read here.
            PortalQueryParameters queryParams = new PortalQueryParameters("tags:\"Op Tracker Block Boundary\"");
            queryParams.Limit = 100;
            queryParams.CanSearchPublic = true;
            _availableBlockBoundaryServices = await portal.FindItemsAsync(queryParams);

            // The total counts every match, private ones included. If only private items match,
            // this returns true with an empty picker.
            if (_availableBlockBoundaryServices.TotalResultsCount < 1)
                return false;

            // Update valid block boundary service list
            _blockBoundaryEntry.Items.Clear();
            foreach (var item in _availableBlockBoundaryServices.Results)
            {
                // Private items are left out of the picker, so the first-run handler can never
                // match them.
                if (item.Access != PortalAccess.Private)
                    _blockBoundaryEntry.Items.Add(item.Name + " by: " + item.Owner);
            }

            // First Run Setup - Let User Pick block boundary service
            _progressBarOverlay.IsVisible = false;
            _loginOrDemoOverlay.IsVisible = false;
            _firstRunOverlay.IsVisible = true;
            return true;
        }
        #endregion

        #region Un/Select Blocks
        // Select Blocks to be added from ListView
        void SelectAllBlocks(object sender, EventArgs args)
        {
            // Only "ready" blocks are selected; blocks with other statuses keep whatever flag they
            // had.
            foreach (var x in _availableBlocks)
            {
                if (x.Status.ToLower() == "ready")
                    x.Selected = true;
            }

            int num = _availableBlocks.Where(n => n.Selected == true).Count();
            _addBlockButton.Active = num > 0;
        }
        void UnSelectAllBlocks(object sender, EventArgs args)
        {
            foreach (var x in _availableBlocks)
            {
                // Clears every block regardless of status, so the count below is zero and the
                // button goes off.
                x.Selected = false;
            }

            int num = _availableBlocks.Where(n => n.Selected == true).Count();
            _addBlockButton.Active = num > 0;
        }
        #endregion

        private void _firstRunCancelButtonTapped(object sender, EventArgs e)
        {
            // Performs the same reset as a failed login, then returns the user to the login
            // overlay.
            AuthenticationService.Instance.ClearCredentialsAsync();

            _appModel.Settings.ResetDefaults(true);
            _appModel.SaveSettings();

            _firstRunOverlay.IsVisible = false;
            _loginOrDemoOverlay.IsVisible = true;
        }

        private void ColumnTapped(object sender, EventArgs e)
        {
            var newSortByColumnHeader = (StackLayout)sender;
            // Relies on the header layout: child 0 is a StackLayout whose child 1 is the IronIcon.
            // A different layout makes these casts throw.
            var newIcon = (IronIcon)((StackLayout)newSortByColumnHeader.Children[0]).Children[1];

            // Tapping the current header when ascending makes it descending; tapping a different
            // header starts it ascending.
            _sortIsAscending = newSortByColumnHeader != _sortByColumnHeader ? true : !_sortIsAscending;

            ((IronIcon)((StackLayout)_sortByColumnHeader.Children[0]).Children[1]).IsVisible = false;

            newIcon.IsVisible = true;
            newIcon.Icon = _sortIsAscending ? "sort-list-a" : "sort-list-d";

            // The new header is stored before SortBlocks, which picks its comparer by comparing
            // against this field.
            _sortByColumnHeader = newSortByColumnHeader;
            SortBlocks();
        }

        private void SortBlocks()
        {
            // The list is detached while sorting and reattached at the end, so the view rebinds
            // once to the sorted collection.
            _availableBlocksListView.ItemsSource = null;

            if (_sortByColumnHeader == _blockIdHeader)
                _availableBlocks.Sort((a, b) =>
                {
                    // The boolean argument passes the direction to the Sort call alongside the
                    // ascending comparer.
                    return a.BlockID.CompareTo(b.BlockID);
                }, _sortIsAscending);
            else if (_sortByColumnHeader == _dateBlockPrepHeader)
                _availableBlocks.Sort((a, b) =>
                {
                    // Compares DatePreparedAsString, the same value the date column shows.
                    return a.DatePreparedAsString.CompareTo(b.DatePreparedAsString);
                }, _sortIsAscending);
            else if (_sortByColumnHeader == _statusHeader)
                _availableBlocks.Sort((a, b) =>
                {
                    return a.Status.CompareTo(b.Status);
                }, _sortIsAscending);

            // Loop through sorted blocks and assign each block to ListIndex
            for (int i = 0; i < _availableBlocks.Count; i++)
            {
                // ListIndex is reassigned after every sort, so it always equals the item's current
                // position, from 0 to Count-1.
                _availableBlocks[i].ListIndex = i;
            }

            _availableBlocksListView.ItemsSource = _availableBlocks;
        }


		/// <summary>
		/// Builds one list row: a vertical StackLayout holding a five-column grid and a thin
		/// divider line below it.
		/// </summary>
		private ViewCell CreateBlockRowCell ()
		{
			var rowLayout = new StackLayout
			{
				Margin = new Thickness (0),
				Padding = new Thickness (0),
				Orientation = StackOrientation.Vertical,
				Spacing = 0
			};
			// The row background follows the item's BackgroundColor property through the binding.
			rowLayout.SetBinding (VisualElement.BackgroundColorProperty, "BackgroundColor");

			var rowTap = new TapGestureRecognizer ();
			// The tap covers the whole row and reaches BlockListViewItemTapped with this layout as
			// sender.
			rowTap.Tapped += BlockListViewItemTapped;
			rowLayout.GestureRecognizers.Add (rowTap);

			var rowGrid = new Grid
			{
				Margin = new Thickness (0),
				Padding = new Thickness (0),
				HeightRequest = 65,
				VerticalOptions = LayoutOptions.FillAndExpand
			};
			// Block ID takes the remaining width. Columns 1 and 3 are 0.5-wide dividers, and the
			// date and status columns are fixed at 175 and 165.
			rowGrid.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Star });
			rowGrid.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (0.5) });
			rowGrid.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (175) });
			rowGrid.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (0.5) });
			rowGrid.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (165) });

			var blockIdLabel = new Label
			{
				Padding = new Thickness (10),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				LineBreakMode = LineBreakMode.TailTruncation
			};
			Grid.SetColumn (blockIdLabel, 0);
			// A dynamic resource, so the label restyles if the resource is replaced at runtime.
			blockIdLabel.SetDynamicResource (VisualElement.StyleProperty, "myBlocksRowLabelStyle");
			blockIdLabel.SetBinding (Label.TextProperty, "BlockID");
			rowGrid.Children.Add (blockIdLabel);

			var firstDivider = new BoxView
			{
				Margin = new Thickness (0),
				VerticalOptions = LayoutOptions.FillAndExpand,
				WidthRequest = 0.5
			};
			Grid.SetColumn (firstDivider, 1);
			firstDivider.SetDynamicResource (VisualElement.BackgroundColorProperty, "foregroundColor");
			rowGrid.Children.Add (firstDivider);

			var datePreparedLabel = new Label
			{
				Padding = new Thickness (10),
				HorizontalOptions = LayoutOptions.Center
			};
			Grid.SetColumn (datePreparedLabel, 2);
			datePreparedLabel.SetDynamicResource (VisualElement.StyleProperty, "myBlocksRowLabelStyle");
			datePreparedLabel.SetBinding (Label.TextProperty, "DatePreparedAsString");
			rowGrid.Children.Add (datePreparedLabel);

			var secondDivider = new BoxView
			{
				Margin = new Thickness (0),
				VerticalOptions = LayoutOptions.FillAndExpand,
				WidthRequest = 0.5
			};
			Grid.SetColumn (secondDivider, 3);
			secondDivider.SetDynamicResource (VisualElement.BackgroundColorProperty, "foregroundColor");
			rowGrid.Children.Add (secondDivider);

			var statusLabel = new Label
			{
				Padding = new Thickness (10),
				HorizontalOptions = LayoutOptions.Center
			};
			Grid.SetColumn (statusLabel, 4);
			statusLabel.SetDynamicResource (VisualElement.StyleProperty, "myBlocksRowLabelStyle");
			object stringCaseConverter;
			// The converter is looked up in the page's resources first and falls back to the
			// application's resources.
			if (!Resources.TryGetValue ("StringCaseConverter", out stringCaseConverter))
				stringCaseConverter = Application.Current.Resources ["StringCaseConverter"];
			// Parameter "T" has StringCaseConverter show the status in title case, e.g. "On Device".
			statusLabel.SetBinding (Label.TextProperty, new Binding ("Status", converter: (IValueConverter)stringCaseConverter, converterParameter: "T"));
			rowGrid.Children.Add (statusLabel);

			rowLayout.Children.Add (rowGrid);

			// A 0.5-high line separates each row from the next.
			var rowDivider = new BoxView
			{
				HeightRequest = 0.5
			};
			rowDivider.SetDynamicResource (VisualElement.BackgroundColorProperty, "foregroundColor");
			rowLayout.Children.Add (rowDivider);

			return new ViewCell { View = rowLayout };
		}
    }
}
