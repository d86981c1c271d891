/*
 * Shows the app's live settings as bound controls and checks edits when the user leaves the page.
 * The constructor binds the controls to the shared settings model held by AppModel. It also loads
 * the stored settings row as a baseline for comparison. On disappearing, every property that
 * differs from that baseline is validated, and non-quiet ones are logged. Rejected values are
 * handed back to the model, then everything is saved and the baseline reloaded. Tap handlers do
 * three things: pick the block boundary colour, export the block databases for troubleshooting,
 * and relabel slider units when the length unit changes.
 */
using System;
using System.IO;
using Beldalor.Utils;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Xamarin.Forms;
using OpTracker2;
using OpTracker2.Constants;
using OpTracker2.Controls;
using OpTracker2.Enums;
using OpTracker2.Internationalization;
using OpTracker2.Internationalization.Resources;
using OpTracker2.Models;
using OpTracker2.Services;
using OpTracker2.TorteVoII;
using OpTracker2.ViewModel;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using Serilog;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace OpTracker2.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {

        /// <summary>
        /// Create our entry points to the database, Feature Layer, and Mapview/Map
        /// </summary>
        DatabaseAccessService _settingsDatabase;
        MapViewModel _mapController;
        MapView Map;

        /// <summary>
        /// To see if our map controller has a userlicense - In Settings, there are a couple of items that would update our geo notes  and/or boundaryService URLS
        /// </summary>
        UserLicense userlicense;

        /// <summary>
        /// To get our settings store - in xaml, Bind From here by SettingsStore == Settings ?? new SettingsModel();
        /// </summary>
        private SettingsModel _settingsModel;
        /// <summary>
        /// Baseline for change detection. It holds the stored settings row, not the live model, and
        /// it is reloaded after every save so each visit is compared against what was last written.
        /// </summary>
        private SettingsModel oldSettingsModel;

        /// <summary>
        /// How long the data coverage lasts, which the automatic online interval may not exceed.
        /// </summary>
        private double autCoverageTime;

        /// <summary>
        /// The controls below are created in code by InitializeComponent. The constructor uses
        /// several of them right away, so they must exist before any handler is attached.
        /// </summary>
        private ScrollView ScrollViewAccordion;
        private Label _blockBoundaryFeatureService;
        private Label _geoNotesFeatureService;
        private IronIconButton _changeGeoNoteButton;
        private Label _esriLicenseStatus;
        private IronIconButton _testScreenButton;
        private IronIconButton _logOutButton;
        private Label _tortevoSerialNumber;
        private Label _tortevoConnectionStatus;
        private IronIconButton _tortevoConnectButton;
        private UpDownSlider _geolocationIntervalSlider;
        private UpDownSlider _maxDistanceBetweenPointsSlider;
        private UpDownSlider _minAccuracySlider;
        private UpDownSlider _autIntervalSlider;
        private UpDownSlider _machineSwathSlider;
        private Picker _utmZonePicker;
        private IronIcon _BlackMarker;
        private IronIcon _WhiteMarker;
        private IronIcon _YellowMarker;
        private IronIcon _RedMarker;
        private UpDownSlider _locationMarkerSizeSlider;
        private UpDownSlider _layerDisplayHaloDistSlider;
        private UpDownSlider _boundaryBufferSlider;
        private UpDownSlider _alarmBufferSlider;
        private Picker _bufferColorPicker;
        private IronIcon _boundaryGreen;
        private IronIcon _boundaryBlack;
        private IronIcon _boundaryWhite;
        private IronIcon _boundaryYellow;
        private IronIcon _boundaryRed;
        private UpDownSlider _blockBoundaryLineSlider;
        private UpDownSlider _offlineDataBufferSlider;
        private Picker _measureLengthUnitPicker;
        private Picker _measureAreaUnitPicker;
        private UpDownSlider _connectionTimeOutSlider;
        private ToggleButton _passwordToggle;
        private IronIconButton _copyBlockDatabase;
        private IronIconButton _sendLogButton;
        private ContentView _progressBarOverlay;
        /// <summary>
        /// Lines shown inside the progress overlay, which InitializeComponent builds hidden.
        /// </summary>
        private Label PrimaryProgressMessage;
        private Label SecondaryProgressMessage;
        /// <summary>
        /// Password overlay with its entry and buttons, also created hidden and placed over the
        /// scroll view in the same grid cell.
        /// </summary>
        private ContentView _passwordOverlay;
        private Entry _passwordEntry;
        private IronIconButton _passwordCancelButton;
        private IronIconButton _passwordOkButton;

        /// <summary>
        /// Order matters here: the controls are built first, then the binding context is set, and
        /// only after that are handlers and extra bindings attached, because every later step
        /// dereferences controls and reads the model.
        /// </summary>
        public SettingsPage()
        {
            Metrics.TrackEvent("Settings Page Called");
            InitializeComponent();

            // The live model is shared app-wide. Every binding on this page writes straight into
            // AppModel.Instance.Settings, so edits take effect before the page is left.
            _settingsModel = AppModel.Instance.Settings;
            // The stored row is the copy the changes are checked against when the page closes.
            oldSettingsModel = AppModel.Instance.DatabaseAccessService.LoadSettings();
            // The Entry, Switch and slider bindings made in InitializeComponent use property paths
            // only. They start resolving once this context is set.
            BindingContext = _settingsModel;

            _copyBlockDatabase.Text = AppResources.TroubleshootBlock;
            // Each colour icon and button gets its own TapGestureRecognizer from CreateTap.
            _copyBlockDatabase.GestureRecognizers.Add(CreateTap(OnTroubleshootBlockTapped));
            _tortevoConnectButton.Text = "TorteVo II";
            _tortevoConnectButton.GestureRecognizers.Add(CreateTap(OnTorteVoConnectTapped));
            _boundaryGreen.Color = Color.Lime;
            _boundaryBlack.Color = Color.Black;
            _boundaryWhite.Color = Color.White;
            _boundaryYellow.Color = Color.Yellow;
            _boundaryRed.Color = Color.Red;
            // All five boundary icons share one handler, which reads the tapped icon's Color to
            // know which was chosen.
            foreach (IronIcon boundaryIcon in new[] { _boundaryGreen, _boundaryBlack, _boundaryWhite, _boundaryYellow, _boundaryRed })
            {
                boundaryIcon.GestureRecognizers.Add(CreateTap(BlockBoundary_TappedColor));
            }
            // The stored hex colour is parsed and matched against the five preset colours to
            // highlight the current choice when the page opens.
            UpdateSelectedBoundaryColor(Color.FromHex(_settingsModel.BLOCK_BOUNDARY_COLOR));
            // Items are set before the binding so the stored unit text can match one of them. The
            // handler is attached before SetBinding, so the initial selection made by the binding
            // also updates the slider units.
            _measureLengthUnitPicker.ItemsSource = new[] { "Meters", "Feet" };
            _measureLengthUnitPicker.SelectedIndexChanged += OnLengthPickerSelectedIndexChanged;
            _measureLengthUnitPicker.SetBinding(Picker.SelectedItemProperty, nameof(SettingsModel.MeasureLength_Unit));
        }

        private static TapGestureRecognizer CreateTap(EventHandler handler)
        {
            var tap = new TapGestureRecognizer();
            tap.Tapped += handler;
            return tap;
        }

        /// <summary>
        /// Opens the TorteVo II Wi-Fi popup with a fresh view model each tap.
        /// </summary>
        private async void OnTorteVoConnectTapped(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PushAsync(new TorteVoWifiPopupPage { BindingContext = new TorteVoWifiViewModel() });
        }

        /// <summary>
        /// Changes must be checked before saving, because once saved the stored row would equal the
        /// live model and no differences would be found. Reloading afterwards makes the next leave
        /// compare against this save.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            CheckForSettingsChanges(oldSettingsModel, _settingsModel);
            AppModel.Instance.SaveSettings();
            oldSettingsModel = AppModel.Instance.DatabaseAccessService.LoadSettings();
        }

        /// <summary>
        /// Builds the page layout; the settings model is the binding context.
        /// </summary>
        private void InitializeComponent()
        {
            ScrollViewAccordion = new ScrollView();
            _blockBoundaryFeatureService = new Label();
            _geoNotesFeatureService = new Label();
            _changeGeoNoteButton = new IronIconButton();
            _esriLicenseStatus = new Label();
            _testScreenButton = new IronIconButton();
            _logOutButton = new IronIconButton();
            _tortevoSerialNumber = new Label();
            _tortevoConnectionStatus = new Label();
            _tortevoConnectButton = new IronIconButton();
            _geolocationIntervalSlider = new UpDownSlider();
            _maxDistanceBetweenPointsSlider = new UpDownSlider();
            _minAccuracySlider = new UpDownSlider();
            _autIntervalSlider = new UpDownSlider();
            _machineSwathSlider = new UpDownSlider();
            _utmZonePicker = new Picker();
            _BlackMarker = new IronIcon();
            _WhiteMarker = new IronIcon();
            _YellowMarker = new IronIcon();
            _RedMarker = new IronIcon();
            _locationMarkerSizeSlider = new UpDownSlider();
            _layerDisplayHaloDistSlider = new UpDownSlider();
            _boundaryBufferSlider = new UpDownSlider();
            _alarmBufferSlider = new UpDownSlider();
            _bufferColorPicker = new Picker();
            _boundaryGreen = new IronIcon();
            _boundaryBlack = new IronIcon();
            _boundaryWhite = new IronIcon();
            _boundaryYellow = new IronIcon();
            _boundaryRed = new IronIcon();
            _blockBoundaryLineSlider = new UpDownSlider();
            _offlineDataBufferSlider = new UpDownSlider();
            _measureLengthUnitPicker = new Picker();
            _measureAreaUnitPicker = new Picker();
            _connectionTimeOutSlider = new UpDownSlider();
            _passwordToggle = new ToggleButton();
            _copyBlockDatabase = new IronIconButton();
            _sendLogButton = new IronIconButton();
            PrimaryProgressMessage = new Label();
            SecondaryProgressMessage = new Label();
            _passwordEntry = new Entry { IsPassword = true };
            _passwordCancelButton = new IronIconButton();
            _passwordOkButton = new IronIconButton();

            _geolocationIntervalSlider.SetBinding(UpDownSlider.ValueProperty, nameof(SettingsModel.GEOLOCATION_TRACK_INTERVAL));
            _maxDistanceBetweenPointsSlider.SetBinding(UpDownSlider.ValueProperty, nameof(SettingsModel.MAX_DIST_BETWEEN_POINTS));
            _minAccuracySlider.SetBinding(UpDownSlider.ValueProperty, nameof(SettingsModel.MIN_ACCURACY));
            _passwordToggle.SetBinding(ToggleButton.ValueProperty, nameof(SettingsModel.SETTINGS_PASSWORD_SET));

            var settingsStack = new StackLayout
            {
                Children =
                {
                    CreateBoundEntry(nameof(SettingsModel.COMPANY)),
                    CreateBoundEntry(nameof(SettingsModel.USER_NAME)),
                    CreateBoundEntry(nameof(SettingsModel.AGOL_USERNAME)),
                    CreateBoundEntry(nameof(SettingsModel.SERVER_REST_URL)),
                    _blockBoundaryFeatureService,
                    CreateBoundEntry(nameof(SettingsModel.GEONOTE_SERVICE_URL)),
                    _geoNotesFeatureService,
                    _changeGeoNoteButton,
                    _esriLicenseStatus,
                    _testScreenButton,
                    _logOutButton,
                    CreateBoundEntry(nameof(SettingsModel.TORTEVO_II_SSID)),
                    _tortevoSerialNumber,
                    _tortevoConnectionStatus,
                    _tortevoConnectButton,
                    CreateBoundSwitch(nameof(SettingsModel.KPI_UTILIZATION)),
                    CreateBoundSwitch(nameof(SettingsModel.KPI_CHANNEL_1)),
                    CreateBoundSwitch(nameof(SettingsModel.KPI_CHANNEL_2)),
                    CreateBoundSwitch(nameof(SettingsModel.KPI_CHANNEL_3)),
                    CreateBoundSwitch(nameof(SettingsModel.KPI_CHANNEL_4)),
                    CreateBoundSwitch(nameof(SettingsModel.KPI_LOGGED_IN_TIME)),
                    CreateBoundSwitch(nameof(SettingsModel.KPI_WORKING_TIME)),
                    CreateBoundSwitch(nameof(SettingsModel.KPI_RECORDER_TIME)),
                    CreateBoundSwitch(nameof(SettingsModel.KPI_CURRENT_POSITION)),
                    CreateBoundSwitch(nameof(SettingsModel.KPI_TRAVELED_DISTANCE)),
                    CreateBoundSwitch(nameof(SettingsModel.KPI_FUEL_CONSUMPTION)),
                    CreateBoundSwitch(nameof(SettingsModel.KPI_ROLLING_TIME)),
                    CreateBoundSwitch(nameof(SettingsModel.KPI_ENGINE_TIME)),
                    CreateBoundSwitch(nameof(SettingsModel.KPI_FUEL_RATE)),
                    CreateBoundSwitch(nameof(SettingsModel.ENABLE_ACTIVITY_CODES)),
                    CreateBoundSwitch(nameof(SettingsModel.ENABLE_STOP_CODES)),
                    _geolocationIntervalSlider,
                    CreateBoundLabel(nameof(SettingsModel.MeasureLength_Unit)),
                    _maxDistanceBetweenPointsSlider,
                    CreateBoundLabel(nameof(SettingsModel.MeasureLength_Unit)),
                    _minAccuracySlider,
                    _autIntervalSlider,
                    _machineSwathSlider,
                    _utmZonePicker,
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children = { _BlackMarker, _WhiteMarker, _YellowMarker, _RedMarker }
                    },
                    _locationMarkerSizeSlider,
                    _layerDisplayHaloDistSlider,
                    _boundaryBufferSlider,
                    _alarmBufferSlider,
                    _bufferColorPicker,
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children = { _boundaryGreen, _boundaryBlack, _boundaryWhite, _boundaryYellow, _boundaryRed }
                    },
                    _blockBoundaryLineSlider,
                    _offlineDataBufferSlider,
                    _measureLengthUnitPicker,
                    _measureAreaUnitPicker,
                    _connectionTimeOutSlider,
                    _passwordToggle,
                    _copyBlockDatabase,
                    _sendLogButton
                }
            };
            ScrollViewAccordion.Content = settingsStack;

            _progressBarOverlay = new ContentView
            {
                IsVisible = false,
                Content = new StackLayout
                {
                    Children = { PrimaryProgressMessage, SecondaryProgressMessage }
                }
            };

            _passwordOverlay = new ContentView
            {
                IsVisible = false,
                Content = new StackLayout
                {
                    Children =
                    {
                        _passwordEntry,
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            Children = { _passwordCancelButton, _passwordOkButton }
                        }
                    }
                }
            };

            Content = new Grid
            {
                Children = { ScrollViewAccordion, _progressBarOverlay, _passwordOverlay }
            };
        }

        /// <summary>
        /// Entry.Text binds two-way by default, so typing writes the named settings property
        /// directly.
        /// </summary>
        private static Entry CreateBoundEntry(string path)
        {
            var entry = new Entry();
            entry.SetBinding(Entry.TextProperty, path);
            return entry;
        }

        /// <summary>
        /// Switch.IsToggled also binds two-way by default, so toggling a KPI or code switch updates
        /// the model immediately.
        /// </summary>
        private static Switch CreateBoundSwitch(string path)
        {
            var toggle = new Switch();
            toggle.SetBinding(Switch.IsToggledProperty, path);
            return toggle;
        }

        /// <summary>
        /// Read-only label used beside distance sliders to show the current MeasureLength_Unit
        /// text.
        /// </summary>
        private static Label CreateBoundLabel(string path)
        {
            var label = new Label();
            label.SetBinding(Label.TextProperty, path);
            return label;
        }

        /// <summary>
        /// ! ignore items in the Validation method that are of no current value to us
        /// </summary>
        /// <param name="oldSM"></param>
        /// <param name="newSM"></param>
        /// <returns></returns>
        private bool CheckForSettingsChanges(SettingsModel oldSM, SettingsModel newSM)
        {
            // Walks each difference between the stored baseline and the live model.
            foreach (string oldItem in oldSM.GetDifferencesFrom(newSM))
            {
                // Only the text before the first colon is kept and matched against property names.
                // A string with no colon is used whole.
                string prop = oldItem.Split(':')[0];

                // Validation runs before the logging switch, so properties in the quiet list below
                // are still validated.
                bool AllGood = Validation(newSM, prop);
                // The listed KPI, tracking, unit and interval properties change often and are not
                // logged. Any other changed property produces one log entry.
                switch (prop)
                {
                    case nameof(newSM.KPI_UTILIZATION):
                    case nameof(newSM.KPI_CHANNEL_1):
                    case nameof(newSM.KPI_CHANNEL_2):
                    case nameof(newSM.KPI_CHANNEL_3):
                    case nameof(newSM.KPI_CHANNEL_4):
                    case nameof(newSM.KPI_LOGGED_IN_TIME):
                    case nameof(newSM.KPI_WORKING_TIME):
                    case nameof(newSM.KPI_RECORDER_TIME):
                    case nameof(newSM.KPI_CURRENT_POSITION):
                    case nameof(newSM.KPI_TRAVELED_DISTANCE):
                    case nameof(newSM.KPI_FUEL_CONSUMPTION):
                    case nameof(newSM.KPI_ROLLING_TIME):
                    case nameof(newSM.KPI_ENGINE_TIME):
                    case nameof(newSM.KPI_FUEL_RATE):
                    case nameof(newSM.GEOLOCATION_TRACK_INTERVAL):
                    case nameof(newSM.MeasureLength_Unit):
                    case nameof(newSM.MAX_DIST_BETWEEN_POINTS):
                    case nameof(newSM.MIN_ACCURACY):
                    case nameof(newSM.MeasureArea_Unit):
                    case nameof(newSM.MACHINE_SWATH):
                    case nameof(newSM.TIMEZONE_OFFSET):
                    case nameof(newSM.AUTO_ONLINE_INTERVAL):
                        break;

                    default:
                        App.AppLog.Information($"Setting \"{prop}\" was Updated.");
                        break;
                }

                // Stops at the first rejected property, so later differences in the same pass are
                // neither validated nor logged.
                if (!AllGood)
                {
                    return false;
                }
            }

            // Reached when every difference passed, or when there were none.
            return true;
        }

        /// <summary>
        /// Checks to see if the items changed are valid, or reset the db and validaiton object to the old value
        /// </summary>
        /// <param name="settingsUpdate"></param>
        /// <param name="prop"></param>
        /// <returns></returns>
        private bool Validation(SettingsModel settingsUpdate, string prop)
        {
            // Properties with no rule here, including the unlisted ones sent to default, count as
            // valid.
            bool allGood = true;
            switch (prop)
            {
                case nameof(settingsUpdate.MAX_DIST_BETWEEN_POINTS):
                    // Accuracy must stay below 1.5 times the point distance. With a distance of
                    // 1.0 the limit is 1.5, so an accuracy of 1.5 is rejected while 1.4 passes.
                    // The accuracy, not the distance, is the value handed back here.
                    if (settingsUpdate.MIN_ACCURACY >= settingsUpdate.MAX_DIST_BETWEEN_POINTS * 1.5)
                    {
                        //The min accuracy should be 1.5 times smaller than the tracking distance or there will be no updates when working at slow speeds. Ex. Min Accuracy 3 = track at least every 2 meters.
                        allGood = false;
                        settingsUpdate.UpdateValue("MIN_ACCURACY", oldSettingsModel.MIN_ACCURACY.ToString()); //saves the old value to the db so we can get the latest update when navigating through the settings
                    }
                    // The 2.00 ceiling only applies when configurationPath.Printer2 equals
                    // TelenavSelection.Selected. In other cases larger distances pass this check.
                    if (settingsUpdate.MAX_DIST_BETWEEN_POINTS > 2.00 && configurationPath.Printer2 == TelenavSelection.Selected)
                    {
                        //The max distance between points should not be greater than 2 meters when using the an external receiver due to known GPS drift. Set a value between (0.2 - 2.00) and restart the Operation Tracker.
                        allGood = false;
                        settingsUpdate.UpdateValue("MAX_DIST_BETWEEN_POINTS", oldSettingsModel.MAX_DIST_BETWEEN_POINTS.ToString()); //saves the old value to the db so we can get the latest update when navigating through the settings
                    }
                    // This floor applies in every configuration. A value like 0.1 fails and the
                    // stored distance is handed back.
                    if (settingsUpdate.MAX_DIST_BETWEEN_POINTS < 0.2)
                    {
                        //The min distance between points is 0.2 meters, but really is only useful at 2m and less if using an external GPS receiver due to intrinsic receiver drift.
                        allGood = false;
                        settingsUpdate.UpdateValue("MAX_DIST_BETWEEN_POINTS", oldSettingsModel.MAX_DIST_BETWEEN_POINTS.ToString()); //saves the old value to the db so we can get the latest update when navigating through the settings
                    }
                    // Only when none of the three checks failed is the slider's current value
                    // passed to UpdateValue. A single failure leaves just the reverting calls
                    // above.
                    if (allGood)
                        settingsUpdate.UpdateValue("MAX_DIST_BETWEEN_POINTS", _maxDistanceBetweenPointsSlider.Value.ToString());
                    break;
                case nameof(settingsUpdate.MIN_ACCURACY):                            
                    // Same 1.5 rule as for the distance, checked from the accuracy side. With a
                    // distance of 2, an accuracy of 3 is rejected and 2.9 is written from the
                    // slider.
                    if (settingsUpdate.MIN_ACCURACY >= settingsUpdate.MAX_DIST_BETWEEN_POINTS * 1.5)
                    {
                        //from above. 1.5 times larger for processing purposes.
                        allGood = false;
                        settingsUpdate.UpdateValue("MIN_ACCURACY", oldSettingsModel.MIN_ACCURACY.ToString());//saves the old value to the db so we can get the latest update when navigating through the settings
                    }
                    else
                    {
                        settingsUpdate.UpdateValue("MIN_ACCURACY", _minAccuracySlider.Value.ToString());
                    }
                    break;
                case nameof(settingsUpdate.AUTO_ONLINE_INTERVAL):
                    // An interval above autCoverageTime is rejected. Unlike the distance and
                    // accuracy rules, no UpdateValue call hands the old value back.
                    if (settingsUpdate.AUTO_ONLINE_INTERVAL > autCoverageTime)
                    {
                        //DATA_SENDING_INTERVAL must be smaller than AUTO_ONLINE_INTERVAL
                        allGood = false;
                    }
                    else
                    {
                        settingsUpdate.UpdateValue("AUTO_ONLINE_INTERVAL", _autIntervalSlider.Value.ToString());
                    }
                    break;
                // These properties need no checks and fall through to a valid result.
                case nameof(settingsUpdate.CONNECTION_TIMEOUT):

                    break;
                case nameof(settingsUpdate.GEOLOCATION_TRACK_INTERVAL):
                    break;
                case nameof(settingsUpdate.BOUNDARY_SERVICE_URL):
                    // An empty boundary URL removes the boundary feature from the user licence. A
                    // non-empty one adds it unless the feature already reports Licensed. When
                    // userlicense is null, each ?. call is skipped.
                    if (_settingsModel.BOUNDARY_SERVICE_URL.Length == 0)
                    {
                        userlicense?.RemoveLicensedFeatures(configurationPath.FeatureBoundary);
                    }
                    else
                    {
                        var licenceStatus = userlicense?.CanUseLicensedFeature(configurationPath.FeatureBoundary);
                        // With no licence object the status is null, which differs from Licensed,
                        // but the add call below is still skipped by ?..
                        if (licenceStatus != UserLicenseType.Licensed)
                        {
                            userlicense?.AddLicensedFeatures(configurationPath.FeatureBoundary);
                        }

                    }
                    break;
                case nameof(settingsUpdate.GEONOTE_SERVICE_URL):
                    if (_settingsModel.GEONOTE_SERVICE_URL.Length == 0)
                    {
                        userlicense?.RemoveLicensedFeatures(configurationPath.FeatureGeonote);
                    }
                    else
                    {
                        var licenceStatus = userlicense?.CanUseLicensedFeature(configurationPath.FeatureGeonote);
                        // Unlike the boundary case, the geo-notes feature is added only when its
                        // status is exactly None.
                        if (licenceStatus == UserLicenseType.None)
                        {
                            userlicense?.AddLicensedFeatures(configurationPath.FeatureGeonote);
                        } // if the license for this type is not set, we need to Add it
                    }
                    // Runs whether the URL was emptied or changed. The method is async void, so
                    // the lookup finishes after Validation has returned.
                    SetGeoNotesLayerUrls(_settingsModel.GEONOTE_SERVICE_URL);
                    break;
                // The picker index follows the stored name: index 0 for the Orange buffer, index 1
                // for any other value.
                case "BufferColor":
                    //no need to validate, just make sure the picker is set correctly
                    if (_settingsModel.BufferColor == nameof(BoundaryBuffer.Orange))
                        _bufferColorPicker.SelectedIndex = 0; // "Orange/Red Buffer");
                    else
                        _bufferColorPicker.SelectedIndex = 1; // "Green Buffer");

                    break;
                case nameof(settingsUpdate.ConnectionType):
                    break;
                case nameof(settingsUpdate.MeasureLength_Unit):
                    break;
                // Its slider is bound to the model's unit labels but has no validation rule.
                case nameof(settingsUpdate.OFFLINE_DATA_BUFFER):
                    //do nothing, not used
                    break;
                case nameof(settingsUpdate.AGOL_USERNAME):
                    break;
                case nameof(settingsUpdate.Password):
                    break;
                // Any property not listed above is accepted without checks.
                default:
                    allGood = true;
                    break;
            }

            return allGood;

        }

        /// <summary>
        /// The geo-notes service's point, line and polygon layers become the three layer URLs the
        /// notes are downloaded from and sent to; an empty service clears them.
        /// </summary>
        private async void SetGeoNotesLayerUrls(string serviceUrl)
        {
            // On the non-empty path, the validating call returns three URLs that are assigned only
            // after it completes. An exception leaves the three stored URLs unchanged.
            try
            {
                (_settingsModel.GEONOTES_POINT_URL, _settingsModel.GEONOTES_LINE_URL, _settingsModel.GEONOTES_POLYGON_URL) = serviceUrl.Length == 0
                    ? ("", "", "")
                    : await AppModel.Instance.BlockManagementService.GeoNotesTypeURLValidate(serviceUrl);
                // Saved here as well because this runs after OnDisappearing may already have
                // saved.
                AppModel.Instance.SaveSettings();
            }
            catch (Exception ex)
            {
                // Shown on the application's main page, since this page may already be gone when
                // the lookup fails. The message carries the service URL and the exception text.
                await Application.Current.MainPage.DisplayAlert(AppResources.ErrorQueryGeoNotes, serviceUrl + "\n" + ex.Message, AppResources.OK);
            }
        }

        /// <summary>
        /// Copies every block database from private storage into a public folder so they can be
        /// retrieved for troubleshooting, after the user confirms.
        /// </summary>
        private async void OnTroubleshootBlockTapped(object sender, EventArgs e)
        {
            bool confirmed = await DisplayAlert(AppResources.TroubleshootBlock, AppResources.TroubleshootBlockConfirmationMsg, AppResources.Yes, AppResources.No);
            if (confirmed)
            {
                // Write permission is checked first and only requested when not already granted.
                var status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
                if (status != PermissionStatus.Granted)
                {
                    status = await Permissions.RequestAsync<Permissions.StorageWrite>();

                    // A second refusal ends the export with an explanatory alert and nothing
                    // copied.
                    if (status != PermissionStatus.Granted)
                    {
                        await DisplayAlert(AppResources.TroubleshootFailTitle, AppResources.UnauthorizedAccessStorageService, AppResources.OK);
                        return;
                    }
                }

                if (status == PermissionStatus.Granted)
                {
                    // The export folder is named after the AGOL user name with a "-Blocks" suffix,
                    // so each account gets its own folder.
                    var exportFolderPath = Path.Combine(LocalStorageConstants.PublicFolderPath, AppModel.Instance.Settings.AGOL_USERNAME + "-Blocks");

                    // Deleting the old folder recursively means stale copies never remain. It also
                    // keeps File.Copy, which does not overwrite, from failing on existing names.
                    if (Directory.Exists(exportFolderPath))
                        Directory.Delete(exportFolderPath, true);
                    Directory.CreateDirectory(exportFolderPath);

                    // The wildcard in the formatted pattern matches every block database file in
                    // the private folder, one copy per file.
                    foreach (string dbFilePath in Directory.GetFiles(LocalStorageConstants.PrivateFolderPath, string.Format("ellevik_op_tracker_data_{0}.db", "*")))
                    {
                        File.Copy(dbFilePath, Path.Combine(exportFolderPath, Path.GetFileName(dbFilePath)));
                    }
                }
                // The success alert follows the copy loop.
                await DisplayAlert(AppResources.TroubleshootSuccessTitle, AppResources.TroubleshootSuccessMsg, AppResources.OK);
            }
        }

        /// <summary>
        /// Gives the activeColor resource to the icon whose colour equals the selection and
        /// midgroundColor to the other four. A stored colour matching none of the five presets
        /// leaves all five in midgroundColor.
        /// </summary>
        private void UpdateSelectedBoundaryColor(Color selectedColor)
        {
            if (selectedColor == Color.Lime)
            {
                _boundaryGreen.SetDynamicResource(BackgroundColorProperty, "activeColor");
            }
            else
            {
                _boundaryGreen.SetDynamicResource(BackgroundColorProperty, "midgroundColor");
            }

            if (selectedColor == Color.Black)
            {
                _boundaryBlack.SetDynamicResource(BackgroundColorProperty, "activeColor");
            }
            else
            {
                _boundaryBlack.SetDynamicResource(BackgroundColorProperty, "midgroundColor");
            }

            if (selectedColor == Color.White)
            {
                _boundaryWhite.SetDynamicResource(BackgroundColorProperty, "activeColor");
            }
            else
            {
                _boundaryWhite.SetDynamicResource(BackgroundColorProperty, "midgroundColor");
            }

            if (selectedColor == Color.Yellow)
            {
                _boundaryYellow.SetDynamicResource(BackgroundColorProperty, "activeColor");
            }
            else
            {
                _boundaryYellow.SetDynamicResource(BackgroundColorProperty, "midgroundColor");
            }

            if (selectedColor == Color.Red)
            {
                _boundaryRed.SetDynamicResource(BackgroundColorProperty, "activeColor");
            }
            else
            {
                _boundaryRed.SetDynamicResource(BackgroundColorProperty, "midgroundColor");
            }
        }

        /// <summary>
        /// The tapped icon's own colour drives both the highlight and the stored value.
        /// </summary>
        private void BlockBoundary_TappedColor(object sender, EventArgs e)
        {
            // The colour is converted to hex and written into the bound model, so the change is
            // picked up when the page disappears.
            UpdateSelectedBoundaryColor((sender as Controls.IronIcon).Color);

            (BindingContext as SettingsModel).BLOCK_BOUNDARY_COLOR = (sender as Controls.IronIcon).Color.ToHex();
        }

        /// <summary>
        /// Copies the chosen unit text, Meters or Feet, onto every slider measuring a distance. The
        /// geolocation interval slider is left unchanged.
        /// </summary>
        private void OnLengthPickerSelectedIndexChanged(object sender, EventArgs e)
        {
            var pickerSelectedItem = (sender as Picker).SelectedItem as string;

            _maxDistanceBetweenPointsSlider.Unit = pickerSelectedItem;
            _minAccuracySlider.Unit = pickerSelectedItem;
            _autIntervalSlider.Unit = pickerSelectedItem;
            _layerDisplayHaloDistSlider.Unit = pickerSelectedItem;
            _boundaryBufferSlider.Unit = pickerSelectedItem;
            _alarmBufferSlider.Unit = pickerSelectedItem;
            _offlineDataBufferSlider.Unit = pickerSelectedItem;
            _machineSwathSlider.Unit = pickerSelectedItem;
        }
    }
}
