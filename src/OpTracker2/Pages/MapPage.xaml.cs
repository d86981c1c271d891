/*
 * Shows the map for one block with overlay panels around it, joining an ArcGIS MapView to a
 * MapViewModel built from a BlockModel. Construction runs in order: the private constructor counts
 * live instances per type, InitializeComponent creates every view field and the layout, then the
 * view model supplies the map and graphics overlays, becomes the binding context, and has its
 * color theme and track display mode restored from settings. Location and auto-pan changes flow
 * from the LocationDisplay into the view model, and auto-pan changes in the view model flow back
 * to the display. Menu handlers show one panel at a time and most of them switch measuring off.
 * OnDisappearing releases handlers, the stop-code subscription and the view model unless another
 * modal page sits above this one, and stop-code requests from TorteVoService open the stop code
 * view on the main thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Location;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.Toolkit.Xamarin.Forms;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;
using Xamarin.Forms;
using OpTracker2.Controls;
using OpTracker2.Models;
using OpTracker2.ViewModel;
using OpTracker2.Enums;
using VALNENO.TorteVo.Communication.Data;
using OpTracker2.Services;
using Beldalor.Utils;

using OpTracker2.Internationalization.Resources;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using Rg.Plugins.Popup.Services;
using Serilog;

namespace OpTracker2.Pages
{
    /// <summary>
    /// The map page in the application, which will display the MapPage
    /// </summary>
    public partial class MapPage : ContentPage, IDisposable
    {
        /// <summary>
        /// Live instance count per runtime type name, shared by every MapPage; the private
        /// constructor adds one and the finalizer takes one away, so a page counts until it is
        /// collected, not until it disappears.
        /// </summary>
        private static readonly IDictionary<string, int> sPagesInstanceCount = new Dictionary<string, int>();

        /// <summary>
        /// Created in InitializeComponent together with the other view fields below, and set to
        /// null in OnDisappearing after its handlers are detached.
        /// </summary>
        private MapView _mapView;
        private IronIcon TorteVoConnected;
        private ScaleLine _scaleLine;
        private MapStatusBarView statusBar;
        private MapBottomView _bottomView;
        private MapMenuView _menuView;
        private MapInfoView _infoView;
        private MapGeoNotesView _geoNotesView;
        private MapOperatorsView _operatorView;
        private MapMeasureView _measureView;
        private MapLegendView _legendView;
        private MapLayerView _layerView;
        private MapAlarmView _alarmView;
        private ActivityStopCodeView _activityStopCodeView;
        private MapWarningPopupView _warningPopUpView;

        /// <summary>
		/// To detect redundant calls
		/// </summary>
		protected bool disposedValue = false;
        /// <summary>
        /// Created from the block in the public constructor and disposed in OnDisappearing;
        /// handlers read it directly rather than through BindingContext, which OnDisappearing also
        /// clears.
        /// </summary>
        private MapViewModel _mapViewModel;

        /// <summary>
        /// Last measure type and mode in use, kept so OnMeasureTapped can restore them when the
        /// measure panel reopens; until first saved they hold the enums' default values.
        /// </summary>
        private MeasureType _currentMeasureType;
        private MeasureMode _currentMeasureMode;

        /// <summary>
        /// The key is always present, because the constructor adds it before anything else runs, so
        /// the decrement always happens; Dispose(false) then only sets the disposed flag.
        /// </summary>
        ~MapPage()
        {
            String lPageName = this.GetType().ToString();
            if (sPagesInstanceCount.ContainsKey(lPageName))
            {
                sPagesInstanceCount[lPageName] = sPagesInstanceCount[lPageName] - 1;
            }
            // The finalizer drops the stop-code subscription as well, for a page collected without
            // having been released in OnDisappearing.
            MessagingCenter.Unsubscribe<TorteVoService, StopCodeGetData>(this, TorteVoService.STOP_CODE_REQUESTED);
            Dispose(false);
        }

        /// <summary>
        /// Only the first call does anything; with disposing true it also drops the binding
        /// context, while the finalizer path (false) just marks the page disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        	if (!disposedValue)
        	{
        		if (disposing)
        		{
                    if (BindingContext != null)
                    {
                        BindingContext = null;
                    }
        		}

        		disposedValue = true;
        	}
        }

        /// <summary>
        /// No finalizer suppression happens here, so the finalizer still runs later and the
        /// instance count drops only when the page is collected.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Makes LocationSource_DisplayErrorWhenNoGPS act once per page instance.
        /// </summary>
        private bool firsTime = true;

        /// <summary>
        /// Example: the first MapPage created sets the count to 1 and a second one raises it to 2;
        /// a finalized page lowers it again.
        /// </summary>
        private MapPage()
        {
            String lPageName = this.GetType().ToString();
            if (sPagesInstanceCount.ContainsKey(lPageName))
            {
                sPagesInstanceCount[lPageName] = sPagesInstanceCount[lPageName] + 1;
            }
            else
            {
                sPagesInstanceCount[lPageName] = 1;
            }
        }

        /// <summary>
        /// InitializeComponent must run before anything else here touches _mapView or the panels,
        /// since it is what creates them.
        /// </summary>
        public MapPage(BlockModel aBlock)
            : this()
        {
            Metrics.TrackEvent("MapPage Called");
            
            InitializeComponent();

            _mapViewModel = new MapViewModel(aBlock);
            _mapViewModel.PropertyChanged += _mapViewModel_PropertyChanged;

            // The map comes from the view model; rotation changes are then copied back into the
            // view model by _mapView_ViewpointChanged.
            _mapView.Map = _mapViewModel.Map;
            _mapView.ViewpointChanged += _mapView_ViewpointChanged;
            
            //Add all GraphicOverLays to Map View
            foreach (var graphicLayer in _mapViewModel.GraphicLayers)
            {
                // Each overlay is the value of one GraphicLayers entry; OnDisappearing clears this
                // collection again.
                _mapView.GraphicsOverlays.Add(graphicLayer.Value);
            }


            _mapView.GeoViewTapped += _mapView_GeoViewTapped;
            // Set after the panels exist, so their bindings such as KPIViewModel and
            // ActivityStopCodeViewModel resolve against the view model.
            BindingContext = _mapViewModel;
            // The bottom bar is shown only when a TorteVo SSID is configured; OnHideMenuTapped
            // applies the same rule.
            _bottomView.IsVisible = !string.IsNullOrWhiteSpace(AppModel.Instance.Settings.TORTEVO_II_SSID);

            // **************************************************************************************
            //  restore the color theme for this device
            _mapViewModel.CurrentColorTheme=DefinedColorModel.Instance.ColorThemeModels.FirstOrDefault(x => x.Name == AppModel.Instance.Settings.COLOR_THEME) ?? DefinedColorModel.Instance.ColorThemeModels[0];
            // A saved theme name that matches no defined theme falls back to the first entry, as
            // the track display mode below does.
            _mapViewModel.CurrentColorTheme.Selected=true;
            // **************************************************************************************
            //  restore the track display modes for this device
            //  (IsSelected property is not 2-way bound...must do it manually)
            _mapViewModel.CurrentTrackDisplayMode = DefinedColorModel.Instance.TrackDisplayModeModels.FirstOrDefault(x => x.DisplayBy == AppModel.Instance.Settings.TRACK_DISPLAY_MODE);
            // When no mode matches the saved setting, the first defined mode is assigned and
            // marked selected in one expression.
            if (_mapViewModel.CurrentTrackDisplayMode != null) _mapViewModel.CurrentTrackDisplayMode.Selected = true;
            else (_mapViewModel.CurrentTrackDisplayMode = DefinedColorModel.Instance.TrackDisplayModeModels[0]).Selected = true;
            
            // LocationDisplay may not exist yet when the page is built, so setup waits for the
            // MapView to publish it.
            if (_mapView.LocationDisplay == null)
            {
                //if The LocationDisplay identifying LocationDisplay is NULL, we will subscribe to 
                //OnMapViewPropertyChanged method which executes when _mapView property changes
                _mapView.PropertyChanged += OnMapViewPropertyChanged;
            }
            else
            {
                SetupLocationDisplay();
            }

            // Removed again in OnDisappearing and in the finalizer.
            MessagingCenter.Subscribe<TorteVoService, StopCodeGetData>(this, TorteVoService.STOP_CODE_REQUESTED, StopCodeRequested);
        }

        private void OnMapViewPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEvent)
        {
            // The handler removes itself before running setup, so SetupLocationDisplay runs once
            // even if LocationDisplay changes again.
            if (propertyChangedEvent.PropertyName == "LocationDisplay")
            {
                if (_mapView.LocationDisplay != null)
                {
                    //when the LocationDisplayIs not null, unsubscribe to OnMapViewPropertyChanged method
                    _mapView.PropertyChanged -= OnMapViewPropertyChanged;

                    //run the setupLocationDisplay method
                    SetupLocationDisplay();
                }
            }
        }

        /// <summary>
        /// SetupLocationDisplay is responsible for all gps pinpoint display of the current locatoin
        ///     in the map including but not limited to:
        ///     - Sets the location data
        ///     - Display accuracy
        ///     - Location location pane direction pin
        /// </summary>
        private void SetupLocationDisplay()
        {
            // With an SSID configured, locations come from TorteVoLocationDataSource; otherwise
            // the display keeps its default data source.
            if (!string.IsNullOrWhiteSpace(AppModel.Instance.Settings.TORTEVO_II_SSID))
            {
                //Gets the location from TORTEVO when available otherwise it defaults to  our GPS location
                _mapView.LocationDisplay.DataSource = new TorteVoLocationDataSource();
            }

            //subscribe events just for the LocationDisplay Element
            _mapView.LocationDisplay.LocationChanged += LocationDisplay_LocationChanged;
            _mapView.LocationDisplay.AutoPanModeChanged += LocationDisplay_AutoPanModeChanged;

            // A factor of 0 makes the map recenter on every location update while auto-pan is on.
            _mapView.LocationDisplay.WanderExtentFactor = 0;

            _mapView.LocationDisplay.UseCourseSymbolOnMovement = true;
            _mapView.LocationDisplay.ShowAccuracy = false;
            _mapView.LocationDisplay.ShowLocation = false;
            // Left off here; OnAppearing switches it on and OnDisappearing switches it off again.
            _mapView.LocationDisplay.IsEnabled = false;
        }

        /// <summary>
        /// Every location update is stored in the view model, which the FromMe measure check below
        /// depends on.
        /// </summary>
        private void LocationDisplay_LocationChanged(object sender, Location locationEvent)
        {
            _mapViewModel.Location = locationEvent;
        }

        /// <summary>
        /// Carries auto-pan changes made on the map, for example by the user panning, into the view
        /// model.
        /// </summary>
        private void LocationDisplay_AutoPanModeChanged(object sender, LocationDisplayAutoPanMode autoPanModeEvent)
        {
            _mapViewModel.LocationDisplayAutoPanMode = autoPanModeEvent;
        }

        /// <summary>
        /// Only LocationDisplayAutoPanMode is pushed back to the map; other view model properties
        /// reach the view through bindings.
        /// </summary>
        private void _mapViewModel_PropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEvent)
        {
            if (propertyChangedEvent.PropertyName == "LocationDisplayAutoPanMode")
            {
                _mapView.LocationDisplay.AutoPanMode = _mapViewModel.LocationDisplayAutoPanMode;
            }
        }

        /// <summary>
        /// Taps do nothing unless measuring is on; FromMe measuring with no location yet shows an
        /// alert and records nothing.
        /// </summary>
        private async void _mapView_GeoViewTapped(object sender, GeoViewInputEventArgs e)
        {
            if (_mapViewModel.MeasuringSwitch)
            {
                if (_mapViewModel.MeasuringMode == MeasureMode.FromMe && _mapViewModel.Location == null)
                {
                    await Application.Current.MainPage.DisplayAlert(AppResources.Message,
                        AppResources.AllowGPSToLoadLocation, AppResources.OK);
                    return;
                }
                _mapViewModel.TriggerMeasureEvent(e);
            }
        }

        /// <summary>
        /// The first call clears firsTime, so later calls do nothing; the alert and the return are
        /// queued as two separate actions, so the pop does not wait for the alert to be dismissed.
        /// </summary>
        private async void LocationSource_DisplayErrorWhenNoGPS(object sender, EventArgs e)
        {
            if (firsTime)
            {
                firsTime = false;
                Device.BeginInvokeOnMainThread(async () => {
                    await DisplayAlert(
                        AppResources.Warning, AppResources.GPSDisabledMsg, AppResources.OK);
                });
                Device.BeginInvokeOnMainThread(() => {
                    ReturnToMyBlockPage();
                });
            }
        }

        /// <summary>
        /// Logs allocated memory on each appearance, formatted with group separators, for example
        /// 1,234,567 bytes.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            Metrics.TrackEvent("On Appearing Called",
                "Allocated memory",
                GC.GetTotalMemory(false).ToString("0,0", System.Globalization.CultureInfo.InvariantCulture) + " bytes");
            // Location display runs only while the page is visible.
            _mapView.LocationDisplay.IsEnabled = true;
        }

        protected override void OnDisappearing()
        {
            // A page pushed over the map only covers it until the map returns, so nothing is
            // released then; the map popped (or gone while on top) is released below.
            if (Navigation.ModalStack.Contains(this) && Navigation.ModalStack.Last() != this)
            {
                base.OnDisappearing();
                return;
            }
            // Order matters: panels and handlers are released first, then overlays and the message
            // subscription, then the view model, and references are cleared last.
            _geoNotesView.Dispose();
            _warningPopUpView.Dispose();
            _mapViewModel.PropertyChanged -= _mapViewModel_PropertyChanged;
            _mapView.ViewpointChanged -= _mapView_ViewpointChanged;
            _mapView.GeoViewTapped -= _mapView_GeoViewTapped;
            _mapView.LocationDisplay.IsEnabled = false;
            _mapView.LocationDisplay.AutoPanModeChanged -= LocationDisplay_AutoPanModeChanged;
            _mapView.LocationDisplay.LocationChanged -= LocationDisplay_LocationChanged;
            _mapView.GraphicsOverlays.Clear();
            MessagingCenter.Unsubscribe<TorteVoService, StopCodeGetData>(this, TorteVoService.STOP_CODE_REQUESTED);
            _mapViewModel.Dispose();
            _mapView = null;
            BindingContext = null;
            // A full collection followed by waiting for pending finalizers, which may run other
            // collected pages' finalizers and lower their instance counts before this returns.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            base.OnDisappearing();
        }

        /// <summary>
        /// Keeps the view model's rotation equal to the map's after each viewpoint change.
        /// </summary>
        private void _mapView_ViewpointChanged(object sender, EventArgs e)
        {
            _mapViewModel.MapRotation = _mapView.MapRotation;
        }

        /// <summary>
        /// The menu and the bottom bar never show together; OnHideMenuTapped restores the bottom
        /// bar.
        /// </summary>
        private void OnMenuTapped(Object sender, EventArgs e)
        {
            _menuView.IsVisible = true;
            _bottomView.IsVisible = false;
        }

        /// <summary>
        /// Leaves the page only after the user answers Yes.
        /// </summary>
        private async void OnExitTapped(Object sender, EventArgs args)
        {
            var answer = await DisplayAlert(AppResources.Exit, AppResources.ExitConfirmationMsg, AppResources.Yes, AppResources.No);
            if (answer)
            {
                ReturnToMyBlockPage();
                Metrics.TrackEvent("On Exit Tapped Called and Exit Yes");
            }
        }

        /// <summary>
        /// Each panel handler hides the other panels and switches measuring off; this one toggles
        /// the layer panel instead of only opening it.
        /// </summary>
        private void OnLayerTapped(Object sender, EventArgs args)
        {
            _infoView.IsVisible = false;
            _measureView.IsVisible = false;
            _mapViewModel.MeasuringSwitch = false;

            _layerView.IsVisible = !_layerView.IsVisible;
            _alarmView.IsVisible = false;
            _legendView.IsVisible = false;
        }

        /// <summary>
        /// The geo notes panel is always opened, never toggled, and no other handler here hides it;
        /// with no point URL configured it opens in Disabled mode. The panel's own ShowGeoNotes
        /// event also calls this handler.
        /// </summary>
        private void OnGeoNotesTapped(Object sender, EventArgs args)
        {
            _infoView.IsVisible = false;
            _measureView.IsVisible = false;
            _mapViewModel.MeasuringSwitch = false;
            _layerView.IsVisible = false;
            _alarmView.IsVisible = false;
            _legendView.IsVisible = false;
            _geoNotesView.IsVisible = true;
            if (string.IsNullOrWhiteSpace(AppModel.Instance.Settings.GEONOTES_POINT_URL))
            {
                (BindingContext as MapViewModel).GeoNotesViewModel.GeoNotesMode = GeoNotesMode.Disabled;
            }
            else
            {
                (BindingContext as MapViewModel).GeoNotesViewModel.GeoNotesMode = GeoNotesMode.Main;
            }
        }

        /// <summary>
        /// Opens the operators panel rather than toggling it; ToggleOperatorView does the toggling.
        /// </summary>
        private void OnOperatorTapped(object sender, EventArgs e)
        {
            _infoView.IsVisible = false;
            _layerView.IsVisible = false;
            _measureView.IsVisible = false;
            _mapViewModel.MeasuringSwitch = false;
            _alarmView.IsVisible = false;
            _legendView.IsVisible = false;
            _operatorView.IsVisible = true;
        }

        private void OnMeasureTapped(Object sender, EventArgs e)
        {
            _infoView.IsVisible = false;
            // The type and mode in use (not None) are saved before the panel toggles, so closing
            // the panel resets both to None and reopening restores the saved values.
            if ((BindingContext as MapViewModel).MeasuringType != MeasureType.None)
            {
                _currentMeasureType = (BindingContext as MapViewModel).MeasuringType;
                _currentMeasureMode = (BindingContext as MapViewModel).MeasuringMode;
            }
            _measureView.IsVisible = !_measureView.IsVisible;
            // Example: with a type and mode saved, closing the panel sets both to None and
            // switches measuring off; the next tap reopens it with the saved type and mode and
            // switches measuring on.
            _mapViewModel.MeasuringType = _measureView.IsVisible ? _currentMeasureType : MeasureType.None;
            _mapViewModel.MeasuringMode = _measureView.IsVisible ? _currentMeasureMode : MeasureMode.None;
            _mapViewModel.MeasuringSwitch = _measureView.IsVisible;
            _layerView.IsVisible = false;
            _alarmView.IsVisible = false;
            _legendView.IsVisible = false;
        }

        private void OnLegendTapped(object sender, EventArgs e)
        {
            _infoView.IsVisible = false;
            _layerView.IsVisible = false;
            _measureView.IsVisible = false;
            _mapViewModel.MeasuringSwitch = false;
            _alarmView.IsVisible = false;
            _legendView.IsVisible = !_legendView.IsVisible;
        }

        /// <summary>
        /// Toggles the info panel while closing every other panel.
        /// </summary>
        private void OnInfoTapped(Object sender, EventArgs e)
        {
            _infoView.IsVisible = !_infoView.IsVisible;
            _measureView.IsVisible = false;
            _mapViewModel.MeasuringSwitch = false;
            _layerView.IsVisible = false;
            _alarmView.IsVisible = false;
            _legendView.IsVisible = false;
        }

        /// <summary>
        /// Closes the menu and every panel, then shows the bottom bar again only when an SSID is
        /// configured.
        /// </summary>
        private void OnHideMenuTapped(Object sender, EventArgs e)
        {
            _menuView.IsVisible = false;
            _infoView.IsVisible = false;
            _measureView.IsVisible = false;
            _mapViewModel.MeasuringSwitch = false;
            _layerView.IsVisible = false;
            _alarmView.IsVisible = false;
            _legendView.IsVisible = false;
            _bottomView.IsVisible = !string.IsNullOrWhiteSpace(AppModel.Instance.Settings.TORTEVO_II_SSID);
        }

        /// <summary>
        /// Toggles the alarm panel while closing the others.
        /// </summary>
        private void OnAlarmsTapped(Object sender, EventArgs e)
        {
            _infoView.IsVisible = false;
            _measureView.IsVisible = false;
            _mapViewModel.MeasuringSwitch = false;
            _layerView.IsVisible = false;
            _alarmView.IsVisible = !_alarmView.IsVisible;
            _legendView.IsVisible = false;
        }

        /// <summary>
        /// Returns the map to the viewpoint it started with.
        /// </summary>
        private void OnZoomToBlockTapped(Object sender, EventArgs e)
        {
            _mapView.SetViewpoint(_mapView.Map.InitialViewpoint);
        }

        /// <summary>
        /// Public so code outside the page can show or hide the operators panel.
        /// </summary>
        public void ToggleOperatorView()
        {
            _operatorView.IsVisible = !_operatorView.IsVisible;
        }

        /// <summary>
        /// The map page is shown modally, so leaving it is a modal pop, which also triggers
        /// OnDisappearing's release.
        /// </summary>
        private async void ReturnToMyBlockPage()
        {
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// An empty or blank code type hides the view; any other type switches the stop code view
        /// model to that mode and shows the view only if the device returned codes.
        /// </summary>
        public async System.Threading.Tasks.Task ToggleASCodeView(String codeType = "")
        {
            if (!string.IsNullOrWhiteSpace(codeType))
            {
                if (!_mapViewModel.ActivityStopCodeViewModel.SetMode(codeType, false))
                {
                    await DisplayAlert("Device Failure", "Failed to get codes from device." , AppResources.OK);
                }
                else
                {
                    _activityStopCodeView.IsVisible = true;
                }
            }
            else
            {
                _activityStopCodeView.IsVisible = false;
            }
        }

        /// <summary>
        /// Ignored when stop codes are disabled in settings; the work is queued to the main thread
        /// because it changes views and shows alerts.
        /// </summary>
        private void StopCodeRequested(TorteVoService sender, StopCodeGetData args)
        {
            if (AppModel.Instance.Settings.ENABLE_STOP_CODES)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (!_mapViewModel.ActivityStopCodeViewModel.SetMode("Stop" ,true))
                    {
                        await DisplayAlert("Device Failure", "Failed to get codes from device.", AppResources.OK);
                    }
                    else
                    {
                        _activityStopCodeView.IsVisible = true;
                        // Stop details are filled in only after the mode switch succeeded and the
                        // view is shown.
                        _mapViewModel.ActivityStopCodeViewModel.StoppedSince = args.StoppedSince;
                        _mapViewModel.ActivityStopCodeViewModel.StopID = args.StopID;
                    }
                });
            }
        }

        /// <summary>
        /// Builds the page layout: the map, the status bar, the buttons and the overlay panels.
        /// </summary>
        private void InitializeComponent()
        {
            _mapView = new MapView();
            statusBar = new MapStatusBarView();
            TorteVoConnected = new IronIcon();
            _bottomView = new MapBottomView();
            _menuView = new MapMenuView();
            _infoView = new MapInfoView();
            _geoNotesView = new MapGeoNotesView();
            _operatorView = new MapOperatorsView();
            _measureView = new MapMeasureView();
            _legendView = new MapLegendView();
            _layerView = new MapLayerView();
            _alarmView = new MapAlarmView();
            _scaleLine = new ScaleLine();
            _activityStopCodeView = new ActivityStopCodeView();
            _warningPopUpView = new MapWarningPopupView();

            SetValue(Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.ModalPresentationStyleProperty,
                Xamarin.Forms.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.FullScreen);
            NavigationPage.SetHasNavigationBar(this, false);

            Layout<View> layout = new RelativeLayout();

            // Map
            RelativeLayout.SetHeightConstraint(_mapView, Constraint.RelativeToParent(parent => parent.Height));
            RelativeLayout.SetWidthConstraint(_mapView, Constraint.RelativeToParent(parent => parent.Width));
            RelativeLayout.SetYConstraint(_mapView, Constraint.Constant(0));
            layout.Children.Add(_mapView);

            // Status bar
            RelativeLayout.SetHeightConstraint(statusBar, Constraint.Constant(50));
            RelativeLayout.SetWidthConstraint(statusBar, Constraint.RelativeToParent(parent => parent.Width));
            layout.Children.Add(statusBar);

            // Device connection warning
            var deviceStatus = new StackLayout
            {
                Margin = new Thickness(10, 10, 10, 10),
                BackgroundColor = (Color)Application.Current.Resources["alarmColor"],
                Orientation = StackOrientation.Horizontal
            };
            RelativeLayout.SetHeightConstraint(deviceStatus, Constraint.Constant(80));
            RelativeLayout.SetWidthConstraint(deviceStatus, Constraint.RelativeToParent(parent => parent.Width - 240));
            RelativeLayout.SetXConstraint(deviceStatus, Constraint.Constant(110));
            RelativeLayout.SetYConstraint(deviceStatus, Constraint.Constant(50));

            var disconnectedTrigger = new MultiTrigger(typeof(StackLayout));
            disconnectedTrigger.Conditions.Add(new BindingCondition { Binding = new Binding("TorteVoConnected"), Value = "False" });
            disconnectedTrigger.Conditions.Add(new BindingCondition { Binding = new Binding("TorteVoEnabled"), Value = "True" });
            disconnectedTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = true });
            deviceStatus.Triggers.Add(disconnectedTrigger);

            var disabledTrigger = new DataTrigger(typeof(StackLayout)) { Binding = new Binding("TorteVoEnabled"), Value = "False" };
            disabledTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = false });
            deviceStatus.Triggers.Add(disabledTrigger);

            var connectedTrigger = new DataTrigger(typeof(StackLayout)) { Binding = new Binding("TorteVoConnected"), Value = "True" };
            connectedTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = false });
            deviceStatus.Triggers.Add(connectedTrigger);

            TorteVoConnected.HeightRequest = 35;
            TorteVoConnected.HorizontalOptions = LayoutOptions.EndAndExpand;
            TorteVoConnected.SetValue(IronIcon.IconProperty, "satellite-disconnected");
            TorteVoConnected.SetValue(IronIcon.IconCollectionProperty, "LimIcons");
            TorteVoConnected.VerticalOptions = LayoutOptions.CenterAndExpand;
            TorteVoConnected.WidthRequest = 35;
            TorteVoConnected.SetValue(IronIcon.ColorProperty, Color.White);
            deviceStatus.Children.Add(TorteVoConnected);

            var reconnectingLabel = new Label
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Text = "Device Disconnected. Reconnecting...",
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            reconnectingLabel.SetDynamicResource(VisualElement.StyleProperty, "mapStatusBarCoordLabel");
            deviceStatus.Children.Add(reconnectingLabel);

            layout.Children.Add(deviceStatus);

            // Left buttons
            var leftButtons = new MapLeftButtonsView { Margin = new Thickness(10, 10, 0, 0) };
            RelativeLayout.SetWidthConstraint(leftButtons, Constraint.Constant(120));
            RelativeLayout.SetYConstraint(leftButtons, Constraint.Constant(50));
            layout.Children.Add(leftButtons);

            // Menu button
            var menuButton = new IronIconButton
            {
                Margin = new Thickness(0, 10, 10, 10),
                WidthRequest = 130
            };
            menuButton.SetValue(Xamarin.Forms.Layout.PaddingProperty, new Thickness(0, -10, 0, 0));
            menuButton.SetValue(IronIconButton.IconProperty, "menu");
            menuButton.SetValue(IronIconButton.IconCollectionProperty, "IronIcons");
            RelativeLayout.SetHeightConstraint(menuButton, Constraint.Constant(110));
            RelativeLayout.SetWidthConstraint(menuButton, Constraint.Constant(130));
            RelativeLayout.SetXConstraint(menuButton, Constraint.RelativeToParent(parent => parent.Width - 130));
            RelativeLayout.SetYConstraint(menuButton, Constraint.Constant(50));
            menuButton.SetValue(StackLayout.SpacingProperty, -20d);
            menuButton.SetDynamicResource(VisualElement.StyleProperty, "mapPageButton");
            menuButton.SetValue(IronIconButton.TextProperty, AppResources.Menu);
            var menuTap = new TapGestureRecognizer();
            menuTap.Tapped += OnMenuTapped;
            menuButton.GestureRecognizers.Add(menuTap);
            layout.Children.Add(menuButton);

            // Bottom view
            _bottomView.Margin = new Thickness(0);
            _bottomView.SetBinding(BindingContextProperty, "KPIViewModel");
            _bottomView.HeightRequest = 95;
            RelativeLayout.SetWidthConstraint(_bottomView, Constraint.RelativeToParent(parent => parent.Width));
            RelativeLayout.SetYConstraint(_bottomView, Constraint.RelativeToParent(parent => parent.Height - 95));
            layout.Children.Add(_bottomView);

            // Menu
            _menuView.Margin = new Thickness(0, 10, 10, 10);
            _menuView.AlarmsTapped += OnAlarmsTapped;
            _menuView.ExitTapped += OnExitTapped;
            _menuView.GeoNotesTapped += OnGeoNotesTapped;
            _menuView.HideMenuTapped += OnHideMenuTapped;
            _menuView.InfoTapped += OnInfoTapped;
            _menuView.IsVisible = false;
            _menuView.LayerTapped += OnLayerTapped;
            _menuView.LegendTapped += OnLegendTapped;
            _menuView.MeasureTapped += OnMeasureTapped;
            _menuView.OperatorTapped += OnOperatorTapped;
            RelativeLayout.SetHeightConstraint(_menuView, Constraint.RelativeToParent(parent => parent.Height - 50));
            RelativeLayout.SetWidthConstraint(_menuView, Constraint.Constant(130));
            RelativeLayout.SetXConstraint(_menuView, Constraint.RelativeToParent(parent => parent.Width - 130));
            RelativeLayout.SetYConstraint(_menuView, Constraint.Constant(50));
            _menuView.ZoomToBlockTapped += OnZoomToBlockTapped;
            layout.Children.Add(_menuView);

            // Info panel
            _infoView.Margin = new Thickness(0, 10, 0, 10);
            _infoView.IsVisible = false;
            RelativeLayout.SetHeightConstraint(_infoView, Constraint.RelativeToParent(parent => parent.Height - 50));
            RelativeLayout.SetWidthConstraint(_infoView, Constraint.Constant(385));
            RelativeLayout.SetXConstraint(_infoView, Constraint.RelativeToParent(parent => parent.Width - 515));
            RelativeLayout.SetYConstraint(_infoView, Constraint.Constant(50));
            _infoView.WidthRequest = 385;
            layout.Children.Add(_infoView);

            // Geo notes panel
            _geoNotesView.Margin = new Thickness(0, 10, 0, 10);
            _geoNotesView.IsVisible = false;
            _geoNotesView.MapView = _mapView;
            RelativeLayout.SetHeightConstraint(_geoNotesView, Constraint.RelativeToParent(parent => parent.Height - 50));
            RelativeLayout.SetWidthConstraint(_geoNotesView, Constraint.Constant(385));
            RelativeLayout.SetXConstraint(_geoNotesView, Constraint.RelativeToParent(parent => parent.Width - 395));
            RelativeLayout.SetYConstraint(_geoNotesView, Constraint.Constant(50));
            _geoNotesView.ShowGeoNotes += OnGeoNotesTapped;
            _geoNotesView.WidthRequest = 385;
            layout.Children.Add(_geoNotesView);

            // Operators panel
            _operatorView.Margin = new Thickness(0);
            _operatorView.SetBinding(BindingContextProperty, "KPIViewModel");
            _operatorView.IsVisible = false;
            RelativeLayout.SetHeightConstraint(_operatorView, Constraint.RelativeToParent(parent => parent.Height - 50));
            RelativeLayout.SetYConstraint(_operatorView, Constraint.Constant(50));
            layout.Children.Add(_operatorView);

            // Measure panel
            _measureView.Margin = new Thickness(0, 10, 0, 10);
            _measureView.IsVisible = false;
            RelativeLayout.SetHeightConstraint(_measureView, Constraint.RelativeToParent(parent => parent.Height - 50));
            RelativeLayout.SetWidthConstraint(_measureView, Constraint.Constant(385));
            RelativeLayout.SetXConstraint(_measureView, Constraint.RelativeToParent(parent => parent.Width - 395));
            RelativeLayout.SetYConstraint(_measureView, Constraint.Constant(50));
            _measureView.WidthRequest = 385;
            layout.Children.Add(_measureView);

            // Legend panel
            _legendView.Margin = new Thickness(0, 10, 0, 10);
            _legendView.IsVisible = false;
            RelativeLayout.SetHeightConstraint(_legendView, Constraint.RelativeToParent(parent => parent.Height - 50));
            RelativeLayout.SetWidthConstraint(_legendView, Constraint.Constant(385));
            RelativeLayout.SetXConstraint(_legendView, Constraint.RelativeToParent(parent => parent.Width - 515));
            RelativeLayout.SetYConstraint(_legendView, Constraint.Constant(50));
            _legendView.WidthRequest = 385;
            layout.Children.Add(_legendView);

            // Layer panel
            _layerView.Margin = new Thickness(0, 10, 0, 10);
            _layerView.IsVisible = false;
            RelativeLayout.SetHeightConstraint(_layerView, Constraint.RelativeToParent(parent => parent.Height - 50));
            RelativeLayout.SetWidthConstraint(_layerView, Constraint.Constant(385));
            RelativeLayout.SetXConstraint(_layerView, Constraint.RelativeToParent(parent => parent.Width - 515));
            RelativeLayout.SetYConstraint(_layerView, Constraint.Constant(50));
            _layerView.WidthRequest = 385;
            layout.Children.Add(_layerView);

            // Alarm panel
            _alarmView.Margin = new Thickness(0, 10, 0, 10);
            _alarmView.IsVisible = false;
            RelativeLayout.SetHeightConstraint(_alarmView, Constraint.RelativeToParent(parent => parent.Height - 50));
            RelativeLayout.SetWidthConstraint(_alarmView, Constraint.Constant(385));
            RelativeLayout.SetXConstraint(_alarmView, Constraint.RelativeToParent(parent => parent.Width - 515));
            RelativeLayout.SetYConstraint(_alarmView, Constraint.Constant(50));
            _alarmView.WidthRequest = 385;
            layout.Children.Add(_alarmView);

            // Scale line
            _scaleLine.Margin = new Thickness(18, 0, 0, 0);
            _scaleLine.SetDynamicResource(ScaleLine.ForegroundProperty, "iconButtonColor");
            _scaleLine.HorizontalOptions = LayoutOptions.StartAndExpand;
            _scaleLine.MapView = _mapView;
            RelativeLayout.SetYConstraint(_scaleLine, Constraint.RelativeToParent(parent => parent.Height - 145));
            _scaleLine.VerticalOptions = LayoutOptions.End;

            // Move the scale line up while the warning popup is shown
            var warningShownTrigger = new DataTrigger(typeof(ScaleLine))
            {
                Binding = new Binding("IsVisible", source: _warningPopUpView),
                Value = "True"
            };
            warningShownTrigger.Setters.Add(new Setter
            {
                Property = RelativeLayout.YConstraintProperty,
                Value = Constraint.RelativeToParent(parent => parent.Height - 275)
            });
            _scaleLine.Triggers.Add(warningShownTrigger);

            // Hide the scale line while the operators panel is shown
            var operatorsShownTrigger = new DataTrigger(typeof(ScaleLine))
            {
                Binding = new Binding("IsVisible", source: _operatorView),
                Value = "True"
            };
            operatorsShownTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = false });
            _scaleLine.Triggers.Add(operatorsShownTrigger);

            layout.Children.Add(_scaleLine);

            // Activity stop code view
            _activityStopCodeView.Margin = new Thickness(0);
            _activityStopCodeView.SetBinding(BindingContextProperty, "ActivityStopCodeViewModel");
            _activityStopCodeView.IsVisible = false;
            RelativeLayout.SetHeightConstraint(_activityStopCodeView, Constraint.RelativeToParent(parent => parent.Height));
            RelativeLayout.SetYConstraint(_activityStopCodeView, Constraint.Constant(0));
            layout.Children.Add(_activityStopCodeView);

            // Warning popup
            _warningPopUpView.Margin = new Thickness(10, 0, 0, 10);
            _warningPopUpView.IsVisible = false;
            RelativeLayout.SetHeightConstraint(_warningPopUpView, Constraint.Constant(225));
            RelativeLayout.SetWidthConstraint(_warningPopUpView, Constraint.Constant(450));
            RelativeLayout.SetXConstraint(_warningPopUpView, Constraint.Constant(0));
            RelativeLayout.SetYConstraint(_warningPopUpView, Constraint.RelativeToParent(parent => parent.Height - 225));
            layout.Children.Add(_warningPopUpView);

            Content = layout;
        }
    }
}
