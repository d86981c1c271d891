/*
 * Tests MapViewModel. Opening a stored block through BlockManagementService must yield its
 * overlays and tile layers; a location must give UTM values; theme and display-mode changes must
 * restyle the track overlays; a tile pack chosen in MapLayerView must become the only visible one;
 * and device messages must set the connected flag. xUnit creates a new instance for each test, so
 * the constructor starts the app before every test. Several tests build the view model from
 * StorageTests.SampleBlock directly, without the database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Location;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.UI;
using OpTracker2.Constants;
using OpTracker2.Controls;
using OpTracker2.Models;
using OpTracker2.Services;
using OpTracker2.ViewModel;
using Xamarin.Forms;
using Xunit;

namespace OpTracker2.Tests
{
    public class MapViewModelTests
    {
        private static readonly AppModel _app = AppModel.Instance;

        public MapViewModelTests()
        {
            TestApp.Start();
        }

        /// <summary>
        /// Stores the sample block, drops a tile pack of its own and one for every block into the
        /// public folder, and opens the block as the app does.
        /// </summary>
        private static async Task<MapViewModel> OpenStoredBlock(string blockId)
        {
            // Two empty .tpk files are written: one whose name includes the block id, and one
            // without it. Both must end up as tile packs, named ortho and wetness.
            _app.DatabaseAccessService.SaveBlock(StorageTests.SampleBlock(blockId));
            string[] packs = { "op_tracker_x_" + blockId + "_ortho.tpk", "area_wetness.tpk" };
            foreach (string pack in packs)
            {
                File.WriteAllBytes(Path.Combine(LocalStorageConstants.PublicFolderPath, pack), new byte[0]);
            }
            try
            {
                BlockDetailsModel details = _app.DatabaseAccessService.LoadAllBlockDetails().Single(b => b.BlockID == blockId);
                // The finally block deletes the packs once loading ends, including when it throws.
                return new MapViewModel(await _app.BlockManagementService.LoadBlockModel(details, null));
            }
            finally
            {
                foreach (string pack in packs)
                {
                    File.Delete(Path.Combine(LocalStorageConstants.PublicFolderPath, pack));
                }
            }
        }

        private static GraphicsOverlay Layer(MapViewModel vm, string key)
        {
            // Single throws if no layer, or more than one, has the key.
            return vm.GraphicLayers.Single(l => l.Key == key).Value;
        }

        [Fact]
        public async Task AStoredBlockOpensWithItsBoundaryBothKindsOfTracksAndItsTilePacks()
        {
            MapViewModel vm = await OpenStoredBlock("M-1");

            Graphic boundary = Layer(vm, LayerConstants.BoundaryLayerName).Graphics.Single();
            Assert.Equal(GeometryType.Polygon, boundary.Geometry.GeometryType);
            // The initial viewpoint must span x 0..100, the sample block's boundary.
            Assert.Equal((0.0, 100.0), (vm.Map.InitialViewpoint.TargetGeometry.Extent.XMin, vm.Map.InitialViewpoint.TargetGeometry.Extent.XMax));
            Assert.Equal(2, Layer(vm, "Roads").Graphics.Count);
            Geometry synced = Layer(vm, MapViewModel.SyncedTracksLayerName).Graphics.Single().Geometry;
            Assert.Equal((GeometryType.Polyline, 10.0, 21.0), (synced.GeometryType, synced.Extent.XMin, synced.Extent.YMax));
            Assert.Equal("bo", Layer(vm, MapViewModel.UnsyncedTracksLayerName).Graphics.Single().Attributes["UserID"]);
            Assert.Single(vm.GeoNotesViewModel.GeoNotesPointGraphicsOverlay.Graphics);
            Assert.Contains(vm.GraphicLayers, l => l.Value == vm.GeoNotesViewModel.GeoNotesPointGraphicsOverlay);

            Assert.Equal(new[] { "ortho", "wetness" }, vm.TileLayers.Select(t => t.Key.Name).OrderBy(n => n));
            Assert.Equal(2, vm.Map.OperationalLayers.OfType<ArcGISTiledLayer>().Count());
            // This follows the order of TileLayers, not a sorted order: only the first pack is
            // selected with all its layers visible.
            Assert.Equal(new[] { true, false }, vm.TileLayers.Select(t => t.Key.Selected && t.Value.All(l => l.IsVisible)));
            vm.Dispose();
        }

        [Fact]
        public void AKnownPositionGivesItsUtmZoneEastingAndNorthing()
        {
            MapViewModel vm = new MapViewModel(StorageTests.SampleBlock("M-2"));

            // Longitude -79.387 lies in zone 17 (84° to 78° W), north of the equator. Easting and
            // northing are checked to within 0.5 m.
            vm.Location = new Location(DateTimeOffset.Now, new MapPoint(-79.387139, 43.642567, SpatialReferences.Wgs84), 3, 3, 0, 0, false);
            Assert.Equal("17N", vm.UTMZone);
            Assert.Equal(630084.3, vm.UTMLocation.X, 0.5);
            Assert.Equal(4833438.6, vm.UTMLocation.Y, 0.5);
            Assert.False(vm.LocationUnavailable);

            // Longitude 151.2153 lies in zone 56 (150° to 156° E). The latitude is south, so the
            // suffix is S and the northing includes the 10,000,000 m southern offset.
            vm.Location = new Location(DateTimeOffset.Now, new MapPoint(151.2153, -33.8568, SpatialReferences.Wgs84), 3, 3, 0, 0, false);
            Assert.Equal("56S", vm.UTMZone);
            Assert.Equal(334900.6, vm.UTMLocation.X, 0.5);
            Assert.Equal(6252288.8, vm.UTMLocation.Y, 0.5);
            vm.Dispose();
        }

        [Fact]
        public void AColourThemeOrDisplayModeChangeRestylesTheTrackOverlays()
        {
            MapViewModel vm = new MapViewModel(StorageTests.SampleBlock("M-3"));
            GraphicsOverlay synced = Layer(vm, MapViewModel.SyncedTracksLayerName);
            GraphicsOverlay unsynced = Layer(vm, MapViewModel.UnsyncedTracksLayerName);
            ColorThemeModel wide = DefinedColorModel.Instance.ColorThemeModels.Single(t => t.Name == "Theme 2 Wide");

            // The first display mode is set before the theme. The wide theme must then draw
            // unsynced tracks in its SecondaryColor at width 8 and be saved as COLOR_THEME.
            vm.CurrentTrackDisplayMode = DefinedColorModel.Instance.TrackDisplayModeModels[0];
            vm.CurrentColorTheme = wide;
            SimpleLineSymbol line = (SimpleLineSymbol)((SimpleRenderer)unsynced.Renderer).Symbol;
            Assert.Equal(((System.Drawing.Color)wide.SecondaryColor, 8.0), (line.Color, line.Width));
            Assert.Equal("Theme 2 Wide", _app.Settings.COLOR_THEME);

            vm.CurrentTrackDisplayMode = DefinedColorModel.Instance.TrackDisplayModeModels.Single(m => m.DisplayBy == "TRACK_THEME_BY_OPERATOR");
            // Grouping by operator gives one unique value per user, and both overlays share the
            // same renderer instance.
            Assert.Equal(new[] { "anna", "bo" }, ((UniqueValueRenderer)synced.Renderer).UniqueValues.Select(v => v.Label));
            Assert.Same(synced.Renderer, unsynced.Renderer);

            vm.CurrentTrackDisplayMode = DefinedColorModel.Instance.TrackDisplayModeModels.Single(m => m.DisplayBy == "TRACK_THEME_BY_DATE");
            // Grouping by date gives one class break per day, taken from the sample tracks.
            Assert.Equal(new[] { "2026-05-01", "2026-05-02" }, ((ClassBreaksRenderer)unsynced.Renderer).ClassBreaks.Select(b => b.Label));

            vm.LocationMarkerColor = Color.Yellow;
            // The location marker is drawn on the last overlay. Yellow must become ARGB (255, 255,
            // 255, 0), compared as an int so the two colour types can match.
            SimpleMarkerSymbol marker = (SimpleMarkerSymbol)((SimpleRenderer)vm.GraphicLayers.Last().Value.Renderer).Symbol;
            Assert.Equal(System.Drawing.Color.FromArgb(255, 255, 255, 0).ToArgb(), marker.Color.ToArgb());
            vm.Dispose();
        }

        [Fact]
        public async Task SelectingATilePackShowsOnlyItsLayers()
        {
            MapViewModel vm = await OpenStoredBlock("M-4");
            MapLayerView layerView = new MapLayerView { BindingContext = vm };
            KeyValuePair<TilePackModel, Layer[]> wetness = vm.TileLayers.Single(t => t.Key.Name == "wetness");

            // The selection is made on the ListView found by StyleId, as a tap would make it,
            // rather than on the view model.
            Find<ListView>(layerView, "_tileLayerListView").SelectedItem = wetness;

            Assert.Same(wetness.Key, layerView.CurrentTilePack);
            Assert.All(vm.TileLayers, t => Assert.Equal(t.Key == wetness.Key, t.Key.Selected && t.Value.All(l => l.IsVisible)));
            // Every layer of every other pack must be hidden.
            Assert.All(vm.TileLayers.Where(t => t.Key != wetness.Key).SelectMany(t => t.Value), l => Assert.False(l.IsVisible));
            vm.Dispose();
        }

        [Fact]
        public void TheDeviceMessagesSetTorteVoConnected()
        {
            MapViewModel vm = new MapViewModel(StorageTests.SampleBlock("M-5"));

            // The messages are sent directly, with no device.
            MessagingCenter.Send(TorteVoService.Instance, TorteVoService.CONNECTED);
            Assert.True(vm.TorteVoConnected);
            MessagingCenter.Send(TorteVoService.Instance, TorteVoService.DISCONNECTED);
            Assert.False(vm.TorteVoConnected);
            vm.Dispose();
        }

        /// <summary>
        /// Searches depth-first through logical children and returns the first element of type T
        /// with the given StyleId, or null if there is none.
        /// </summary>
        private static T Find<T>(Element element, string styleId) where T : Element
        {
            return element is T found && element.StyleId == styleId ? found
                : ((IElementController)element).LogicalChildren.Select(child => Find<T>(child, styleId)).FirstOrDefault(x => x != null);
        }
    }
}
