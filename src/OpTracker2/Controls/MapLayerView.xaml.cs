/*
 * Provides a map side panel, built entirely in code, where the user picks a location marker color,
 * a track display mode, a color theme and a base-map tile pack, and sees a legend for the chosen
 * pack. InitializeComponent builds the view tree and wires the handlers. The constructor then
 * points the legend at this view and fills the two category lists from the DefinedColorModel
 * singleton. The tile list binds to TileLayers on the MapViewModel binding context. Selection
 * handlers copy each choice into the models' Selected flags, which the row templates turn into a
 * highlight.
 */
using OpTracker2.Converters;
using OpTracker2.Extensions;
using OpTracker2.Internationalization.Resources;
using OpTracker2.Models;
using OpTracker2.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Portal;
using Esri.ArcGISRuntime.Xamarin.Forms;
using Newtonsoft.Json.Linq;
using Rg.Plugins.Popup.Services;
using Serilog;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;

namespace OpTracker2.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapLayerView : ContentView
    {
        private bool MbAddLocked { get; set; }
        private bool MbSizeLocked { get; set; }
        private bool MbCategoryLocked { get; set; }

        /// <summary>
        /// Assigned only inside InitializeComponent, so the constructor and handlers that use them
        /// depend on it having run first.
        /// </summary>
        private StackLayout ConnectionInfoStack;
        private IronIcon _BlackMarker;
        private IronIcon _WhiteMarker;
        private IronIcon _YellowMarker;
        private IronIcon _RedMarker;
        private ListView _displayTypeListView;
        private ListView _colorSchemeListView;
        private ListView _tileLayerListView;
        private StackLayout _legendStackLayout;

        TilePackModel _currentTilePack;
        /// <summary>
        /// Raises a change notification only when a different pack is assigned. The legend bindings
        /// use paths under CurrentTilePack, so assigning a new pack here is what refreshes the
        /// legend.
        /// </summary>
        public TilePackModel CurrentTilePack
        {
            get => _currentTilePack;
            set
            {
                if (_currentTilePack != value)
                {
                    _currentTilePack = value;
                    OnPropertyChanged(nameof(CurrentTilePack));
                }
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (BindingContext != null)
            {
                // Expects the binding context to be a MapViewModel; every later use in this method
                // casts it again the same way.
                UpdateSelectedLocationMarker((BindingContext as MapViewModel).LocationMarkerColor);
                // With several packs, the current one is the first whose layer array is non-null
                // and whose first layer is visible. This requires at least one such entry and
                // non-empty arrays. With no packs, CurrentTilePack keeps its old value.
                if ((BindingContext as MapViewModel).TileLayers.Count > 1)
                    CurrentTilePack = (BindingContext as MapViewModel).TileLayers.Where(X => (X.Value != null) && (X.Value[0].IsVisible)).First().Key;
                else if ((BindingContext as MapViewModel).TileLayers.Count == 1)
                {
                    CurrentTilePack = (BindingContext as MapViewModel).TileLayers[0].Key;
                    // A lone pack is marked selected here because no list selection would ever set
                    // it.
                    CurrentTilePack.Selected = true;
                }
            }
        }
        public MapLayerView()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which creates the field. It makes the legend's
            // CurrentTilePack paths resolve against this view instead of the inherited view model.
            _legendStackLayout.BindingContext = this;
            _colorSchemeListView.ItemsSource = DefinedColorModel.Instance.ColorThemeModels;
            _displayTypeListView.ItemsSource = DefinedColorModel.Instance.TrackDisplayModeModels;
        }
        void _tileLayerListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            CurrentTilePack = ((KeyValuePair<TilePackModel, Esri.ArcGISRuntime.Mapping.Layer[]>)e.SelectedItem).Key;
            foreach (var item in (BindingContext as MapViewModel).TileLayers)
            {
                // Packs are matched by Name, so choosing a pack named Topo shows only the layers
                // stored under Topo and hides the rest. Null layers are skipped.
                item.Key.Selected = (item.Key.Name == CurrentTilePack.Name);
                if (item.Value != null)
                    foreach (var layer in item.Value)
                        if (layer != null)
                            layer.IsVisible = (item.Key.Name == CurrentTilePack.Name);
            }
        }
        void _displayTypeListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            foreach (var item in DefinedColorModel.Instance.TrackDisplayModeModels)
            {
                // Reference comparison leaves exactly one item selected. A null or foreign
                // SelectedItem clears every flag.
                item.Selected = (item == e.SelectedItem as TrackDisplayModeModel);
            }
        }

        void _colorSchemeListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            foreach (var item in DefinedColorModel.Instance.ColorThemeModels)
            {
                item.Selected = (item == e.SelectedItem as ColorThemeModel);
            }
        }

        void UpdateSelectedLocationMarker(Xamarin.Forms.Color selectedColor)
        {
            // Gives the marker matching the color the activeColor background and every other
            // marker midgroundColor. A color outside the four leaves all of them unhighlighted.
            if (selectedColor == Xamarin.Forms.Color.Black)
                _BlackMarker.SetDynamicResource(VisualElement.BackgroundColorProperty, "activeColor");
            else
                _BlackMarker.SetDynamicResource(VisualElement.BackgroundColorProperty, "midgroundColor");
            if (selectedColor == Xamarin.Forms.Color.White)
                _WhiteMarker.SetDynamicResource(VisualElement.BackgroundColorProperty, "activeColor");
            else
                _WhiteMarker.SetDynamicResource(VisualElement.BackgroundColorProperty, "midgroundColor");
            if (selectedColor == Xamarin.Forms.Color.Yellow)
                _YellowMarker.SetDynamicResource(VisualElement.BackgroundColorProperty, "activeColor");
            else
                _YellowMarker.SetDynamicResource(VisualElement.BackgroundColorProperty, "midgroundColor");
            if (selectedColor == Xamarin.Forms.Color.Red)
                _RedMarker.SetDynamicResource(VisualElement.BackgroundColorProperty, "activeColor");
            else
                _RedMarker.SetDynamicResource(VisualElement.BackgroundColorProperty, "midgroundColor");
        }

        void OnMarkerTapped(object sender, EventArgs e)
        {
            // The sender's Color is the one CreateMarker assigned. The highlight is updated before
            // the value is pushed to the view model.
            UpdateSelectedLocationMarker((sender as IronIcon).Color);
            (BindingContext as MapViewModel).LocationMarkerColor = (sender as IronIcon).Color;
        }

        /// <summary>
        /// Builds the whole tree. The legend triggers pass CurrentTilePack.LegendImageFilename
        /// through StringLongerThanConverter with parameter "0" and compare the result with "True"
        /// and "False". This swaps the visibility of the no-legend label and the image-and-text
        /// stack, so exactly one is shown whenever the converter yields either value.
        /// </summary>
        private void InitializeComponent()
        {
            var stringLongerThanConverter = new StringLongerThanConverter();
            Resources = new ResourceDictionary();
            Resources.Add("StringLongerThanConverter", stringLongerThanConverter);
            SetDynamicResource(VisualElement.BackgroundColorProperty, "backgroundColor");

            BoxView CreateDivider()
            {
                var divider = new BoxView { HeightRequest = 2, VerticalOptions = LayoutOptions.Start };
                divider.SetDynamicResource(VisualElement.BackgroundColorProperty, "foregroundColor");
                return divider;
            }

            BoxView CreateColumnDivider()
            {
                var divider = new BoxView { HorizontalOptions = LayoutOptions.End, WidthRequest = 2 };
                divider.SetDynamicResource(VisualElement.BackgroundColorProperty, "foregroundColor");
                return divider;
            }

            ContentView CreateCategoryHeader(string text)
            {
                var label = new Label { Text = text };
                label.SetDynamicResource(VisualElement.StyleProperty, "mapLayerCategoryLabel");
                return new ContentView { Padding = new Thickness(10), Content = label };
            }

            Label CreateColumnHeader(string text)
            {
                var label = new Label { Margin = new Thickness(5), Text = text };
                label.SetDynamicResource(VisualElement.StyleProperty, "mapInfoCategoryLabel");
                return label;
            }

            IronIcon CreateMarker(string styleId, Color color)
            {
                var marker = new IronIcon { StyleId = styleId };
                marker.SetValue(IronIcon.IconProperty, "map-marker");
                marker.SetValue(IronIcon.IconCollectionProperty, "LimIcons");
                marker.SetDynamicResource(VisualElement.StyleProperty, "mapPageIronIcon");
                marker.SetValue(IronIcon.ColorProperty, color);
                var tapGesture = new TapGestureRecognizer();
                tapGesture.Tapped += OnMarkerTapped;
                marker.GestureRecognizers.Add(tapGesture);
                return marker;
            }

            DataTrigger CreateLegendTrigger(Type targetType, string value, bool isVisible)
            {
                var trigger = new DataTrigger(targetType)
                {
                    Binding = new Binding("CurrentTilePack.LegendImageFilename", converter: stringLongerThanConverter, converterParameter: "0"),
                    Value = value
                };
                trigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = isVisible });
                return trigger;
            }

            Grid CreateThreeColumnGrid()
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                return grid;
            }

            var outerStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Spacing = 0
            };
            var mainStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Spacing = 0
            };

            // Header
            var headerStack = new StackLayout { Margin = new Thickness(10), Orientation = StackOrientation.Horizontal };
            var layersIcon = new IronIcon { HeightRequest = 70, HorizontalOptions = LayoutOptions.Start, WidthRequest = 70 };
            layersIcon.SetValue(IronIcon.IconProperty, "layers");
            layersIcon.SetValue(IronIcon.IconCollectionProperty, "MapsIcons");
            headerStack.Children.Add(layersIcon);

            ConnectionInfoStack = new StackLayout
            {
                StyleId = "ConnectionInfoStack",
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Orientation = StackOrientation.Vertical
            };
            var titleLabel = new Label { Text = AppResources.LayerControl };
            titleLabel.SetDynamicResource(VisualElement.StyleProperty, "mapPanelTitleLabel");
            ConnectionInfoStack.Children.Add(titleLabel);
            var subTitleLabel = new Label { Text = AppResources.AdjustMapDisplayLayers };
            subTitleLabel.SetDynamicResource(VisualElement.StyleProperty, "mapPanelSubTitleLabel");
            ConnectionInfoStack.Children.Add(subTitleLabel);
            headerStack.Children.Add(ConnectionInfoStack);
            mainStack.Children.Add(headerStack);

            // Marker symbols
            mainStack.Children.Add(CreateDivider());
            mainStack.Children.Add(CreateCategoryHeader(AppResources.MarkerSymbolMP));
            mainStack.Children.Add(CreateDivider());

            var markerStack = new StackLayout
            {
                Margin = new Thickness(9),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Spacing = 8
            };
            _BlackMarker = CreateMarker("_BlackMarker", Color.Black);
            markerStack.Children.Add(_BlackMarker);
            _WhiteMarker = CreateMarker("_WhiteMarker", Color.White);
            markerStack.Children.Add(_WhiteMarker);
            _YellowMarker = CreateMarker("_YellowMarker", Color.Yellow);
            markerStack.Children.Add(_YellowMarker);
            _RedMarker = CreateMarker("_RedMarker", Color.Red);
            markerStack.Children.Add(_RedMarker);
            mainStack.Children.Add(markerStack);

            // Layer display
            mainStack.Children.Add(CreateDivider());
            mainStack.Children.Add(CreateCategoryHeader(AppResources.LayerDisplay));
            mainStack.Children.Add(CreateDivider());

            var layerDisplayGrid = CreateThreeColumnGrid();

            var displayTypeStack = new StackLayout { Orientation = StackOrientation.Vertical };
            Grid.SetColumn(displayTypeStack, 0);
            displayTypeStack.Children.Add(CreateColumnHeader(AppResources.DisplayType));
            _displayTypeListView = new ListView
            {
                StyleId = "_displayTypeListView",
                IsEnabled = true,
                SeparatorVisibility = SeparatorVisibility.None
            };
            _displayTypeListView.SetDynamicResource(VisualElement.BackgroundColorProperty, "backgroundColor");
            _displayTypeListView.ItemSelected += _displayTypeListView_ItemSelected;
            _displayTypeListView.SetBinding(ListView.SelectedItemProperty, "CurrentTrackDisplayMode");
            _displayTypeListView.ItemTemplate = CreateCategoryItemTemplate();
            displayTypeStack.Children.Add(_displayTypeListView);
            layerDisplayGrid.Children.Add(displayTypeStack);

            var layerDisplayDivider = CreateColumnDivider();
            Grid.SetColumn(layerDisplayDivider, 1);
            layerDisplayGrid.Children.Add(layerDisplayDivider);

            var colorSchemeStack = new StackLayout { Orientation = StackOrientation.Vertical };
            Grid.SetColumn(colorSchemeStack, 2);
            colorSchemeStack.Children.Add(CreateColumnHeader(AppResources.ColorScheme));
            _colorSchemeListView = new ListView
            {
                StyleId = "_colorSchemeListView",
                IsEnabled = true,
                SeparatorVisibility = SeparatorVisibility.None
            };
            _colorSchemeListView.SetDynamicResource(VisualElement.BackgroundColorProperty, "backgroundColor");
            _colorSchemeListView.ItemSelected += _colorSchemeListView_ItemSelected;
            _colorSchemeListView.SetBinding(ListView.SelectedItemProperty, "CurrentColorTheme");
            _colorSchemeListView.ItemTemplate = CreateCategoryItemTemplate();
            colorSchemeStack.Children.Add(_colorSchemeListView);
            layerDisplayGrid.Children.Add(colorSchemeStack);
            mainStack.Children.Add(layerDisplayGrid);

            // Base data
            mainStack.Children.Add(CreateDivider());
            mainStack.Children.Add(CreateCategoryHeader(AppResources.BaseData));
            mainStack.Children.Add(CreateDivider());

            var baseDataGrid = CreateThreeColumnGrid();

            var tileLayerStack = new StackLayout { Orientation = StackOrientation.Vertical };
            Grid.SetColumn(tileLayerStack, 0);
            tileLayerStack.Children.Add(CreateColumnHeader(AppResources.Name));
            _tileLayerListView = new ListView
            {
                StyleId = "_tileLayerListView",
                SeparatorVisibility = SeparatorVisibility.None
            };
            _tileLayerListView.SetDynamicResource(VisualElement.BackgroundColorProperty, "backgroundColor");
            _tileLayerListView.ItemSelected += _tileLayerListView_ItemSelected;
            _tileLayerListView.SetBinding(ListView.ItemsSourceProperty, "TileLayers");
            _tileLayerListView.ItemTemplate = CreateGroupItemTemplate();
            tileLayerStack.Children.Add(_tileLayerListView);
            baseDataGrid.Children.Add(tileLayerStack);

            var baseDataDivider = CreateColumnDivider();
            Grid.SetColumn(baseDataDivider, 1);
            baseDataGrid.Children.Add(baseDataDivider);

            // Legend
            _legendStackLayout = new StackLayout
            {
                StyleId = "_legendStackLayout",
                Padding = new Thickness(5),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical
            };
            Grid.SetColumn(_legendStackLayout, 2);

            var legendLabel = new Label { Text = AppResources.Legend };
            legendLabel.SetDynamicResource(VisualElement.StyleProperty, "mapInfoCategoryLabel");
            _legendStackLayout.Children.Add(legendLabel);

            var noLegendLabel = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsVisible = true,
                Text = AppResources.NoLegendAvailable,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            noLegendLabel.SetDynamicResource(VisualElement.StyleProperty, "mapInfoCategoryLabel");
            noLegendLabel.Triggers.Add(CreateLegendTrigger(typeof(Label), "True", false));
            noLegendLabel.Triggers.Add(CreateLegendTrigger(typeof(Label), "False", true));
            _legendStackLayout.Children.Add(noLegendLabel);

            var legendImageStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsVisible = false,
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            legendImageStack.Triggers.Add(CreateLegendTrigger(typeof(StackLayout), "True", true));
            legendImageStack.Triggers.Add(CreateLegendTrigger(typeof(StackLayout), "False", false));

            var legendImage = new Image
            {
                Aspect = Aspect.Fill,
                HeightRequest = 80,
                VerticalOptions = LayoutOptions.Fill
            };
            legendImage.SetBinding(Image.SourceProperty, "CurrentTilePack.LegendImageFilename");
            legendImageStack.Children.Add(legendImage);

            var legendTextStack = new StackLayout { Orientation = StackOrientation.Vertical };
            var topLegendLabel = new Label { VerticalOptions = LayoutOptions.StartAndExpand };
            topLegendLabel.SetDynamicResource(VisualElement.StyleProperty, "mapInfoRightLabel");
            topLegendLabel.SetBinding(Label.TextProperty, "CurrentTilePack.TopLegendText");
            legendTextStack.Children.Add(topLegendLabel);
            var bottomLegendLabel = new Label { VerticalOptions = LayoutOptions.End };
            bottomLegendLabel.SetDynamicResource(VisualElement.StyleProperty, "mapInfoRightLabel");
            bottomLegendLabel.SetBinding(Label.TextProperty, "CurrentTilePack.BottomLegendText");
            legendTextStack.Children.Add(bottomLegendLabel);
            legendImageStack.Children.Add(legendTextStack);

            _legendStackLayout.Children.Add(legendImageStack);
            baseDataGrid.Children.Add(_legendStackLayout);
            mainStack.Children.Add(baseDataGrid);

            outerStack.Children.Add(mainStack);
            outerStack.Children.Add(CreateColumnDivider());

            Content = outerStack;
        }

        // Row for a single layer category: highlighted while selected, shows its name.
        internal static DataTemplate CreateCategoryItemTemplate()
        {
            return new DataTemplate(() => CreateItemCell("Selected", "Name"));
        }

        // Row for a grouped entry whose data sits in its key.
        internal static DataTemplate CreateGroupItemTemplate()
        {
            return new DataTemplate(() => CreateItemCell("Key.Selected", "Key.FullName"));
        }

        /// <summary>
        /// Both templates share this cell. Each call returns a fresh cell, so no layout or trigger
        /// is reused between rows.
        /// </summary>
        private static ViewCell CreateItemCell(string selectedPath, string textPath)
        {
            var layout = new StackLayout
            {
                Padding = new Thickness(5),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal
            };
            layout.SetDynamicResource(VisualElement.BackgroundColorProperty, "backgroundColor");

            // While the bound flag matches "True", the row background takes the activeColor
            // resource, and it returns to backgroundColor otherwise. The highlight therefore
            // follows the model's Selected flag rather than the ListView's own selection.
            var selectedTrigger = new DataTrigger(typeof(StackLayout))
            {
                Binding = new Binding(selectedPath),
                Value = "True"
            };
            selectedTrigger.Setters.Add(new Setter
            {
                Property = VisualElement.BackgroundColorProperty,
                Value = new DynamicResource("activeColor")
            });
            layout.Triggers.Add(selectedTrigger);

            var label = new Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            label.SetDynamicResource(VisualElement.StyleProperty, "mapLayerCategoryLabel");
            label.SetBinding(Label.TextProperty, new Binding(textPath));
            layout.Children.Add(label);

            var cell = new ViewCell
            {
                View = layout
            };
            return cell;
        }
    }
}
