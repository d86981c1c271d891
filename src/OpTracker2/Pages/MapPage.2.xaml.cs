using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Toolkit.Xamarin.Forms;
using Esri.ArcGISRuntime.Xamarin.Forms;
using OpTracker2.Controls;
using OpTracker2.Internationalization.Resources;
using OpTracker2.Pages;
using OpTracker2.Services;
using OpTracker2.Utilities;
using OpTracker2.ViewModels;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using Rg.Plugins.Popup.Services;
using Serilog;
using System;
using Xamarin.Forms;

namespace OpTracker2.Pages;

/// <summary>
/// The map page in the application, which will display the MapPage
/// </summary>
public partial class MapPage : ContentPage, IDisposable
{


    /// <summary>
    /// Initializes a new instance of the <see cref="MapPage" /> class.
    /// </summary>
    public MapPage()
    {
        // Builds the whole layout in code, with no XAML. Children are added in drawing order, so
        // the map goes first and each later panel and popup draws over it; the warning popup,
        // added last, sits on top.
        InitializeComponent();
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

        var layout = new RelativeLayout();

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
