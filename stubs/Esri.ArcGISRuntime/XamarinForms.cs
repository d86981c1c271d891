// Stands in for the ArcGIS Runtime 100.x Xamarin.Forms MapView (Esri.ArcGISRuntime.Xamarin.Forms) and the toolkit's
// ScaleLine (Esri.ArcGISRuntime.Toolkit.Xamarin.Forms). Nothing is drawn: the view works on the map points the host
// delivers as taps, mapping them to screen points through the current viewpoint (Web Mercator, extent centred on
// the view).
using System;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Location;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;
using Xamarin.Forms;

namespace Esri.ArcGISRuntime.Xamarin.Forms
{
    public class GeoViewInputEventArgs : EventArgs
    {
        public GeoViewInputEventArgs(Point position, MapPoint location)
        {
            Position = position;
            Location = location;
        }

        public Point Position { get; }

        public MapPoint Location { get; }

        public bool Handled { get; set; }
    }

    public class MapView : View
    {
        private Viewpoint _viewpoint;

        public MapView()
        {
            LocationDisplay = new LocationDisplay(new SystemLocationDataSource());
        }

        public event EventHandler<GeoViewInputEventArgs> GeoViewTapped;

        public event EventHandler ViewpointChanged;

        public Map Map { get; set; }

        public GraphicsOverlayCollection GraphicsOverlays { get; } = new GraphicsOverlayCollection();

        public LocationDisplay LocationDisplay { get; }

        public SketchEditor SketchEditor { get; set; } = new SketchEditor();

        /// <summary>
        /// Nothing turns the map, so it stays north up.
        /// </summary>
        public double MapRotation => 0;

        // Host feed: a tap on the map at this location (projected to Web Mercator); raises GeoViewTapped and, unless a
        // handler sets Handled, adds the point to a running sketch.
        public void HostTap(MapPoint location)
        {
            MapPoint point = (MapPoint)GeometryEngine.Project(location, SpatialReferences.WebMercator);
            GeoViewInputEventArgs e = new GeoViewInputEventArgs(LocationToScreen(point), point);
            GeoViewTapped?.Invoke(this, e);
            if (!e.Handled)
            {
                SketchEditor.AddPoint(point);
            }
        }

        public void SetViewpoint(Viewpoint viewpoint)
        {
            _viewpoint = viewpoint;
            ViewpointChanged?.Invoke(this, EventArgs.Empty);
        }

        public Task<bool> SetViewpointAsync(Viewpoint viewpoint)
        {
            SetViewpoint(viewpoint);
            return Task.FromResult(true);
        }

        /// <summary>
        /// The visible graphics whose shape lies within tolerance device-independent pixels of the screen point.
        /// </summary>
        public Task<IdentifyGraphicsOverlayResult> IdentifyGraphicsOverlayAsync(GraphicsOverlay graphicsOverlay, Point screenPoint, double tolerance, bool returnPopupsOnly, long maximumResults)
        {
            double metersPerDip = Screen().MetersPerDip;
            var tap = ScreenToLocation(screenPoint).ToNts();
            Graphic[] hits = graphicsOverlay.Graphics
                .Where(g => graphicsOverlay.IsVisible && g.IsVisible && g.Geometry != null && !g.Geometry.IsEmpty
                    && GeometryEngine.Project(g.Geometry, SpatialReferences.WebMercator).ToNts().Distance(tap) <= tolerance * metersPerDip)
                .Take((int)maximumResults).ToArray();
            return Task.FromResult(new IdentifyGraphicsOverlayResult(graphicsOverlay, hits));
        }

        /// <summary>
        /// The view's centre in Web Mercator and its scale: the current (or else the map's initial) viewpoint's extent
        /// fills the view's width (1000 when not laid out); without a viewpoint, (0, 0) at 1 m per pixel.
        /// </summary>
        private (double X, double Y, double MetersPerDip, double Width, double Height) Screen()
        {
            double width = Width > 0 ? Width : 1000;
            double height = Height > 0 ? Height : 1000;
            Geometry.Geometry target = (_viewpoint ?? Map?.InitialViewpoint)?.TargetGeometry;
            if (target == null || target.IsEmpty)
            {
                return (0, 0, 1, width, height);
            }
            Envelope e = GeometryEngine.Project(target, SpatialReferences.WebMercator).Extent;
            return ((e.XMin + e.XMax) / 2, (e.YMin + e.YMax) / 2, Math.Max(e.XMax - e.XMin, 1) / width, width, height);
        }

        private Point LocationToScreen(MapPoint location)
        {
            var view = Screen();
            return new Point(view.Width / 2 + (location.X - view.X) / view.MetersPerDip, view.Height / 2 - (location.Y - view.Y) / view.MetersPerDip);
        }

        private MapPoint ScreenToLocation(Point screenPoint)
        {
            var view = Screen();
            return new MapPoint(view.X + (screenPoint.X - view.Width / 2) * view.MetersPerDip, view.Y - (screenPoint.Y - view.Height / 2) * view.MetersPerDip, SpatialReferences.WebMercator);
        }
    }
}

namespace Esri.ArcGISRuntime.Toolkit.Xamarin.Forms
{
    public class ScaleLine : View
    {
        public static readonly BindableProperty ForegroundProperty = BindableProperty.Create(nameof(Foreground), typeof(Color), typeof(ScaleLine), Color.Black);

        public Color Foreground
        {
            get => (Color)GetValue(ForegroundProperty);
            set => SetValue(ForegroundProperty, value);
        }

        public MapView MapView { get; set; }
    }
}
