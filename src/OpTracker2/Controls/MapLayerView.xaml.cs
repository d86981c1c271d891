using OpTracker2.Models;
using OpTracker2.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace OpTracker2.Controls
{
    public partial class MapLayerView : ContentView
    {
        TilePackModel _currentTilePack;
        public TilePackModel CurrentTilePack
        {
            get => _currentTilePack;
            set
            {
                // Raises the change only on a new instance, sparing the legend redundant updates.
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
                UpdateSelectedLocationMarker((BindingContext as MapViewModel).LocationMarkerColor);
                // With more than one package, the visible one is the first entry whose first layer
                // is visible; First throws if none is, and Value[0] throws on an empty array.
                if ((BindingContext as MapViewModel).TileLayers.Count > 1)
                    CurrentTilePack = (BindingContext as MapViewModel).TileLayers.Where(X => (X.Value != null) && (X.Value[0].IsVisible)).First().Key;
                else
                {
                    // With a single package it is selected outright, whatever its layers'
                    // visibility.
                    CurrentTilePack = (BindingContext as MapViewModel).TileLayers[0].Key;
                    CurrentTilePack.Selected = true;
                }
            }
        }
        public MapLayerView()
		{
            InitializeComponent();
            // The legend binds to this view, not the view model, so it can follow CurrentTilePack.
            _legendStackLayout.BindingContext = this;
            _colorSchemeListView.ItemsSource = DefinedColorModel.Instance.ColorThemeModels;
            _displayTypeListView.ItemsSource = DefinedColorModel.Instance.TrackDisplayModeModels;
		}
        void _tileLayerListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Exactly one package ends selected and visible; matching is by Name, so packages
            // sharing a name are shown together.
            CurrentTilePack = ((KeyValuePair<TilePackModel, Esri.ArcGISRuntime.Mapping.Layer[]>)e.SelectedItem).Key;
            foreach (var item in (BindingContext as MapViewModel).TileLayers)
            {
                item.Key.Selected = (item.Key.Name == CurrentTilePack.Name);
                // Packages without layers still get their Selected flag but have nothing to hide
                // or show.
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
            // Each marker is compared independently, so the tapped color lights one marker and
            // resets the other three; a color matching none leaves all four unhighlighted.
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

        /// <summary>
        /// The highlight is refreshed before the view model is told, so the panel reflects the tap
        /// even if the assignment raises no change.
        /// </summary>
        void OnMarkerTapped(object sender, EventArgs e)
        {
            UpdateSelectedLocationMarker((sender as IronIcon).Color);
            (BindingContext as MapViewModel).LocationMarkerColor = (sender as IronIcon).Color;
        }

    }
}
