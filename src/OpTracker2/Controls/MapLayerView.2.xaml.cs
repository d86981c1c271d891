using System;
using System.Net.Http;

using Esri.ArcGISRuntime.Xamarin.Forms;

using Newtonsoft.Json.Linq;

using Rg.Plugins.Popup.Services;

using Serilog;

using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;

using OpTracker2.Account;
using OpTracker2.Converters;
using OpTracker2.Definitions;
using OpTracker2.Extensions;
using OpTracker2.Internationalization.Resources;
using OpTracker2.Maps;
using OpTracker2.Pages.AccountPages;
using OpTracker2.Pages.MapPages;




namespace OpTracker2.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MapLayerView : ContentView
	{
		private bool MbAddLocked { get; set; }
		private bool MbSizeLocked { get; set; }
		private bool MbCategoryLocked { get; set; }

		/// <summary>
		/// Builds the panel in code. Legend visibility hinges on whether
		/// CurrentTilePack.LegendImageFilename is longer than "0" per StringLongerThanConverter:
		/// the image stack shows on "True", the no-legend label on "False".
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
			var displayTypeItemTemplate = new DataTemplate();
			var displayTypeTemplate = new DisplayTypeTemplate
			{
				parentValues = new object[] { displayTypeItemTemplate, _displayTypeListView, displayTypeStack, layerDisplayGrid, mainStack, outerStack, this },
				root = this
			};
			((IDataTemplate)displayTypeItemTemplate).LoadTemplate = displayTypeTemplate.LoadDataTemplate;
			_displayTypeListView.ItemTemplate = displayTypeItemTemplate;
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
			var colorSchemeItemTemplate = new DataTemplate();
			var colorSchemeTemplate = new ColorSchemeTemplate
			{
				parentValues = new object[] { colorSchemeItemTemplate, _colorSchemeListView, colorSchemeStack, layerDisplayGrid, mainStack, outerStack, this },
				root = this
			};
			((IDataTemplate)colorSchemeItemTemplate).LoadTemplate = colorSchemeTemplate.LoadDataTemplate;
			_colorSchemeListView.ItemTemplate = colorSchemeItemTemplate;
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
			var tileLayerItemTemplate = new DataTemplate();
			var tileLayerTemplate = new TileLayerTemplate
			{
				parentValues = new object[] { tileLayerItemTemplate, _tileLayerListView, tileLayerStack, baseDataGrid, mainStack, outerStack, this },
				root = this
			};
			((IDataTemplate)tileLayerItemTemplate).LoadTemplate = tileLayerTemplate.LoadDataTemplate;
			_tileLayerListView.ItemTemplate = tileLayerItemTemplate;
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
	}
}
