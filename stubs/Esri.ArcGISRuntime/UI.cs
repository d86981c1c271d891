// Stands in for the ArcGIS Runtime 100.x UI API (Esri.ArcGISRuntime.UI): graphics overlays and graphics hold their
// data; LocationDisplay takes its locations from its DataSource; SketchEditor builds a geometry from the map taps
// its MapView delivers. Nothing is drawn: a RuntimeImage is a blank PNG.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Location;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;

namespace Esri.ArcGISRuntime.UI
{
    using Geometry = Esri.ArcGISRuntime.Geometry.Geometry;
    using Location = Esri.ArcGISRuntime.Location.Location;

    /// <summary>
    /// Nothing in this stub reaches a map view: changing visibility, opacity, selection, labels or
    /// a renderer only stores the value, whereas the library redraws the map.
    /// </summary>
    public enum LocationDisplayAutoPanMode
    {
        Off, Recenter, Navigation, CompassNavigation
    }

    public enum SketchCreationMode
    {
        Point, Polyline, Polygon
    }

    public class Graphic
    {
        public Graphic() : this(null, null, null)
        {
        }

        public Graphic(Geometry geometry) : this(geometry, null, null)
        {
        }

        public Graphic(Geometry geometry, Symbol symbol) : this(geometry, null, symbol)
        {
        }

        public Graphic(Geometry geometry, IEnumerable<KeyValuePair<string, object>> attributes) : this(geometry, attributes, null)
        {
        }

        public Graphic(Geometry geometry, IEnumerable<KeyValuePair<string, object>> attributes, Symbol symbol)
        {
            Geometry = geometry;
            Symbol = symbol;
            Attributes = (attributes ?? Enumerable.Empty<KeyValuePair<string, object>>()).ToDictionary(a => a.Key, a => a.Value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Field names match without regard to case, as ArcGIS field names do.
        /// </summary>
        public IDictionary<string, object> Attributes { get; }

        public Geometry Geometry { get; set; }

        public Symbol Symbol { get; set; }

        public bool IsVisible { get; set; } = true;

        public bool IsSelected { get; set; }
    }

    public class GraphicCollection : ObservableCollection<Graphic>
    {
    }

    public class GraphicsOverlay
    {
        public string Id { get; set; }

        public GraphicCollection Graphics { get; } = new GraphicCollection();

        public bool IsVisible { get; set; } = true;

        public double Opacity { get; set; } = 1;

        public IList<LabelDefinition> LabelDefinitions { get; } = new List<LabelDefinition>();

        public bool LabelsEnabled { get; set; }

        public Color SelectionColor { get; set; }

        public Renderer Renderer { get; set; }

        public void ClearSelection()
        {
            foreach (Graphic graphic in Graphics)
            {
                graphic.IsSelected = false;
            }
        }
    }

    public class GraphicsOverlayCollection : ObservableCollection<GraphicsOverlay>
    {
    }

    public class IdentifyGraphicsOverlayResult
    {
        internal IdentifyGraphicsOverlayResult(GraphicsOverlay graphicsOverlay, IReadOnlyList<Graphic> graphics)
        {
            GraphicsOverlay = graphicsOverlay;
            Graphics = graphics;
        }

        public GraphicsOverlay GraphicsOverlay { get; }

        public IReadOnlyList<Graphic> Graphics { get; }
    }

    public class RuntimeImage
    {
        // A 1x1 transparent PNG.
        private static readonly byte[] _blankPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=");

        internal RuntimeImage()
        {
        }

        public Task<Stream> GetEncodedBufferAsync()
        {
            return Task.FromResult<Stream>(new MemoryStream(_blankPng));
        }
    }

    /// <summary>
    /// Passes on the locations of its DataSource, which runs while IsEnabled is true.
    /// </summary>
    public class LocationDisplay
    {
        private LocationDataSource _dataSource;
        private bool _isEnabled;
        private LocationDisplayAutoPanMode _autoPanMode;

        internal LocationDisplay(LocationDataSource dataSource)
        {
            DataSource = dataSource;
        }

        public event EventHandler<Location> LocationChanged;

        public event EventHandler<LocationDisplayAutoPanMode> AutoPanModeChanged;

        public LocationDataSource DataSource
        {
            get => _dataSource;
            set
            {
                if (_dataSource != null)
                {
                    _dataSource.LocationChanged -= OnLocationChanged;
                    if (_isEnabled)
                    {
                        _ = _dataSource.StopAsync();
                    }
                }
                _dataSource = value;
                _dataSource.LocationChanged += OnLocationChanged;
                if (_isEnabled)
                {
                    _ = _dataSource.StartAsync();
                }
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    _ = value ? _dataSource.StartAsync() : _dataSource.StopAsync();
                }
            }
        }

        /// <summary>
        /// AutoPanModeChanged is raised only when the mode really changes.
        /// </summary>
        public LocationDisplayAutoPanMode AutoPanMode
        {
            get => _autoPanMode;
            // Setting the mode here only stores it and raises the event. In the library, any mode
            // but Off pans the map to follow the location, and the user panning the map switches
            // the mode back to Off, which never happens here.
            set
            {
                if (_autoPanMode != value)
                {
                    _autoPanMode = value;
                    AutoPanModeChanged?.Invoke(this, value);
                }
            }
        }

        public Location Location { get; private set; }

        public double WanderExtentFactor { get; set; } = 0.5;

        public bool UseCourseSymbolOnMovement { get; set; }

        public bool ShowAccuracy { get; set; } = true;

        public bool ShowLocation { get; set; } = true;

        private void OnLocationChanged(object sender, Location location)
        {
            Location = location;
            LocationChanged?.Invoke(this, location);
        }
    }

    public class GeometryChangedEventArgs : EventArgs
    {
        internal GeometryChangedEventArgs(Geometry oldGeometry, Geometry newGeometry)
        {
            OldGeometry = oldGeometry;
            NewGeometry = newGeometry;
        }

        public Geometry OldGeometry { get; }

        public Geometry NewGeometry { get; }
    }

    /// <summary>
    /// A sketch runs from StartAsync until CompleteCommand (the task gives the geometry) or CancelCommand (the task
    /// is cancelled). While it runs and IsEnabled is true, each map tap adds a vertex (in Point mode it moves the
    /// point). The geometry is cleared when the sketch ends; the code awaiting StartAsync goes on after the command
    /// has returned, as on the platform's UI thread.
    /// </summary>
    public class SketchEditor
    {
        private readonly List<MapPoint> _points = new List<MapPoint>();
        private readonly SketchCommand _completeCommand;
        private readonly SketchCommand _cancelCommand;
        private TaskCompletionSource<Geometry> _sketch;
        private SketchCreationMode _mode;

        public SketchEditor()
        {
            _completeCommand = new SketchCommand(() => End(true), () => _sketch != null && _points.Count >= (_mode == SketchCreationMode.Point ? 1 : _mode == SketchCreationMode.Polyline ? 2 : 3));
            _cancelCommand = new SketchCommand(() => End(false), () => _sketch != null);
        }

        public event EventHandler<GeometryChangedEventArgs> GeometryChanged;

        public ICommand CompleteCommand => _completeCommand;

        public ICommand CancelCommand => _cancelCommand;

        public bool IsEnabled { get; set; }

        public Geometry Geometry { get; private set; }

        /// <summary>
        /// Starts a new sketch; one still running is cancelled.
        /// </summary>
        public Task<Geometry> StartAsync(SketchCreationMode creationMode, bool drawAndEdit)
        {
            TaskCompletionSource<Geometry> previous = _sketch;
            _sketch = new TaskCompletionSource<Geometry>(TaskCreationOptions.RunContinuationsAsynchronously);
            _mode = creationMode;
            _points.Clear();
            Geometry = null;
            IsEnabled = true;
            previous?.TrySetCanceled();
            RaiseCanExecuteChanged();
            return _sketch.Task;
        }

        public void ClearGeometry()
        {
            _points.Clear();
            SetGeometry(null);
        }

        internal void AddPoint(MapPoint point)
        {
            if (_sketch == null || !IsEnabled)
            {
                return;
            }
            if (_mode == SketchCreationMode.Point)
            {
                _points.Clear();
            }
            _points.Add(point);
            SpatialReference sr = _points[0].SpatialReference;
            SetGeometry(_mode == SketchCreationMode.Point ? point : _mode == SketchCreationMode.Polyline ? new Polyline(_points, sr) : (Geometry)new Polygon(_points, sr));
        }

        private void SetGeometry(Geometry geometry)
        {
            Geometry old = Geometry;
            Geometry = geometry;
            GeometryChanged?.Invoke(this, new GeometryChangedEventArgs(old, geometry));
            RaiseCanExecuteChanged();
        }

        private void End(bool complete)
        {
            TaskCompletionSource<Geometry> sketch = _sketch;
            Geometry geometry = Geometry;
            _sketch = null;
            _points.Clear();
            Geometry = null;
            RaiseCanExecuteChanged();
            if (complete)
            {
                sketch.TrySetResult(geometry);
            }
            else
            {
                sketch.TrySetCanceled();
            }
        }

        private void RaiseCanExecuteChanged()
        {
            _completeCommand.RaiseCanExecuteChanged();
            _cancelCommand.RaiseCanExecuteChanged();
        }

        private class SketchCommand : ICommand
        {
            private readonly Action _execute;
            private readonly Func<bool> _canExecute;

            internal SketchCommand(Action execute, Func<bool> canExecute)
            {
                _execute = execute;
                _canExecute = canExecute;
            }

            public event EventHandler CanExecuteChanged;

            public bool CanExecute(object parameter)
            {
                return _canExecute();
            }

            public void Execute(object parameter)
            {
                if (_canExecute())
                {
                    _execute();
                }
            }

            internal void RaiseCanExecuteChanged()
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}

namespace Esri.ArcGISRuntime.UI.Controls
{
    /// <summary>
    /// The namespace holds the platform views; the Xamarin.Forms MapView lives in Esri.ArcGISRuntime.Xamarin.Forms.
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}
