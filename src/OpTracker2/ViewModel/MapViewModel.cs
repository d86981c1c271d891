/*
 * Builds one Esri map for a block and keeps the state of the map page in step with it. Tile packs
 * become map layers. The block's feature layers, tracks, geo-notes, measurements and the current
 * position become graphics overlays, listed in GraphicLayers. The page feeds locations through
 * Location, which works out the UTM zone and position and the boundary alarm status; while
 * Tracking is on, it records track points into the local database along with heading, velocity and
 * motion-sensor statistics gathered since the previous point. Map taps fill two point lists that
 * UpdateMeasures turns into drawn shapes and length and area texts. A one-second timer drives the
 * clock, the snooze countdown and a periodic reachability check, and Dispose undoes the timer,
 * tracking and message subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Beldalor.Utils;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Location;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;
using OpTracker2.Constants;
using OpTracker2.Enums;
using OpTracker2.Internationalization.Resources;
using OpTracker2.Models;
using OpTracker2.Services;
using Plugin.Connectivity;
using Xamarin.Essentials;
using Location = Esri.ArcGISRuntime.Location.Location;
using Map = Esri.ArcGISRuntime.Mapping.Map;
using Xamarin.Forms;

namespace OpTracker2.ViewModel
{
    /// <summary>
    /// The map page's view model: the block's map and overlays, the location, the status flags and
    /// the panels' state.
    /// </summary>
    public class MapViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Legend keys of the two track overlays in GraphicLayers, public so code outside this
        /// class can find those overlays by name.
        /// </summary>
        public const string SyncedTracksLayerName = "Synced Tracks";
        public const string UnsyncedTracksLayerName = "Unsynced Tracks";

        /// <summary>
        /// Tracks loaded from the block as synced; never changed after construction.
        /// </summary>
        private readonly GraphicsOverlay _syncedTracks;
        /// <summary>
        /// Tracks loaded as unsynced, plus the line of each track recorded on this page, which
        /// RecordTrackPoint adds here.
        /// </summary>
        private readonly GraphicsOverlay _unsyncedTracks;
        /// <summary>
        /// Holds only _locationGraphic; the marker symbol comes from the overlay renderer built by
        /// UpdateLocationSymbol, so the graphic itself carries no symbol.
        /// </summary>
        private readonly GraphicsOverlay _locationOverlay = new GraphicsOverlay();
        private readonly Graphic _locationGraphic = new Graphic();
        /// <summary>
        /// Holds the area and line graphics, added once in the constructor; UpdateMeasures only
        /// replaces their geometry and symbol.
        /// </summary>
        private readonly GraphicsOverlay _measureOverlay = new GraphicsOverlay();
        private readonly Graphic _lengthGraphic = new Graphic();
        private readonly Graphic _areaGraphic = new Graphic();
        /// <summary>
        /// Tap points of the measured line; UpdateMeasures builds them into a Web Mercator
        /// polyline, so the points are taken to be in that spatial reference.
        /// </summary>
        private readonly List<MapPoint> _lengthPoints = new List<MapPoint>();
        /// <summary>
        /// Tap points of the measured area, built into a Web Mercator polygon in the same way.
        /// </summary>
        private readonly List<MapPoint> _areaPoints = new List<MapPoint>();
        /// <summary>
        /// Fires OnTimerTick every 1000 ms from construction until Dispose.
        /// </summary>
        private readonly Timer _timer;
        /// <summary>
        /// The block whose unsynced track count grows with each recorded point and under which
        /// points are saved.
        /// </summary>
        private readonly BlockDetailsModel _blockDetails;
        /// <summary>
        /// The union of all boundary features in WGS84; it stays null when the boundary has no
        /// features, and then the alarm status is never recomputed.
        /// </summary>
        private readonly Geometry _boundary;
        /// <summary>
        /// Counts timer ticks; the reachability check runs when the count before increment is a
        /// multiple of 30.
        /// </summary>
        private int _timerTicks;
        /// <summary>
        /// Seconds into the current snooze minute, 0 to 59, and 0 whenever no snooze is running.
        /// </summary>
        private int _snoozeSeconds;
        /// <summary>
        /// Id of the track being recorded, renewed on every change of Tracking.
        /// </summary>
        private string _trackId;
        /// <summary>
        /// Web Mercator points of the current track; an empty list tells RecordTrackPoint that the
        /// next point starts the track.
        /// </summary>
        private List<MapPoint> _trackPoints;
        /// <summary>
        /// The line drawn for the current track, created with its first point.
        /// </summary>
        private Graphic _trackGraphic;
        /// <summary>
        /// UTC time of the last recorded point, used for the GEOLOCATION_TRACK_INTERVAL check.
        /// </summary>
        private DateTime _lastPointTime;
        /// <summary>
        /// Heading and velocity statistics of locations since the last recorded point; null until
        /// the first location after a reset.
        /// </summary>
        private LocationStatsModel _locationStats;
        /// <summary>
        /// Sensor readings collected since the last recorded point; the sensor handlers append to
        /// whichever object is current.
        /// </summary>
        private SensorDataModel _sensorData;
        private ColorThemeModel _currentColorTheme;
        private TrackDisplayModeModel _currentTrackDisplayMode;
        private Color _locationMarkerColor = Color.Red;
        private Color _locationHaloColor = Color.White;
        private Location _location;
        private MapPoint _utmLocation;
        private string _utmZone;
        private LocationDisplayAutoPanMode _locationDisplayAutoPanMode;
        private double _mapRotation;
        private DateTime _currentTime;
        private bool _tracking;
        private bool _trackingAuto;
        private bool _internetConnected;
        /// <summary>
        /// Starts true, so the page shows no location until a location that is not a last-known one
        /// arrives.
        /// </summary>
        private bool _locationUnavailable = true;
        private bool _torteVoEnabled;
        private bool _torteVoConnected;
        private int _alarmSnoozeCounter;
        /// <summary>
        /// Starts Clear; only the Location setter changes it, and only when a boundary exists.
        /// </summary>
        private AlarmStatus _alarmStatus = AlarmStatus.Clear;
        private bool _alarmDisplayWindow = true;
        private bool _measuringSwitch;
        private MeasureType _measuringType;
        private MeasureMode _measuringMode;
        private Color _measuringLineColor = Color.Red;
        private Color _measuringAreaColor = Color.Red;
        private string _measuredLength;
        private string _measuredArea;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The block's tile packs make the map's layers (only the first pack's shown); its layers,
        /// tracks and notes become graphics overlays, drawn in the order of GraphicLayers, and the map
        /// opens on the boundary.
        /// </summary>
        public MapViewModel(BlockModel block)
        {
            // Logs the block id before any map work starts.
            Metrics.LogEvent("MapViewModel Called", "block.Details.BlockID", block.Details.BlockID);

            // The map starts empty; the tile pack layers are added to its operational layers
            // below.
            Map = new Map();
            foreach (TilePackModel tilePack in block.TilePacks)
            {
                // A path whose extension is .vtpk in any letter case, such as "Area.VTPK", opens
                // as a vector tile layer; every other extension opens as a raster tile cache.
                Layer[] layers = tilePack.Paths.Select(path => Path.GetExtension(path).ToLowerInvariant() == ".vtpk"
                    ? (Layer)new ArcGISVectorTiledLayer(new VectorTileCache(path))
                    : new ArcGISTiledLayer(new TileCache(path))).ToArray();
                // TileLayers is still empty only while the first pack is handled, so exactly the
                // first pack is selected; Selected raises PropertyChanged so bound lists show it.
                tilePack.Selected = TileLayers.Count == 0;
                foreach (Layer layer in layers)
                {
                    // All packs' layers stay in the map, with only the selected pack's layers
                    // visible, so switching packs can be done by toggling IsVisible.
                    layer.IsVisible = tilePack.Selected;
                    Map.OperationalLayers.Add(layer);
                }
                // Keeps each pack with its own layers so the layers can be found from the pack the
                // user picks.
                TileLayers.Add(new KeyValuePair<TilePackModel, Layer[]>(tilePack, layers));
            }

            // Secondary layers marked as not above the boundary are added first, then the
            // boundary, then the rest, which puts the boundary between the two groups in
            // GraphicLayers.
            foreach (FeatureLayerModel layer in block.SecondaryLayers.Where(x => !x.AboveBoundary))
            {
                AddFeatureLayer(layer);
            }
            AddFeatureLayer(block.Boundary);
            foreach (FeatureLayerModel layer in block.SecondaryLayers.Where(x => x.AboveBoundary))
            {
                AddFeatureLayer(layer);
            }
            // Without boundary features there is no initial viewpoint and _boundary stays null.
            if (block.Boundary.FeatureModels.Count > 0)
            {
                // Unites every boundary feature into one geometry, so a block with several parts
                // has one outer extent and one containment test.
                Geometry boundary = GeometryEngine.Union(block.Boundary.FeatureModels.Select(x => x.GetGeometryAsGeometry()));
                // The viewpoint uses the extent in the geometry's own spatial reference; only the
                // stored copy is projected.
                Map.InitialViewpoint = new Viewpoint(boundary.Extent);
                // Projected to WGS84 because the Location setter compares it with a WGS84
                // position.
                _boundary = GeometryEngine.Project(boundary, SpatialReferences.Wgs84);
            }
            _blockDetails = block.Details;

            // Each track feature becomes a tuple whose X and Y CreateTracksOverlay reads as Web
            // Mercator coordinates.
            _syncedTracks = CreateTracksOverlay(block.SyncedTracks.Select(x => (x.TrackID, x.PointIndex, x.UserID, x.DateUTC, x.X, x.Y)));
            _unsyncedTracks = CreateTracksOverlay(block.UnsyncedTracks.Select(x => (x.TrackID, x.PointIndex, x.UserID, x.DateUTC, x.X, x.Y)));
            // The track overlays come after all block layers in GraphicLayers.
            GraphicLayers.Add(new KeyValuePair<string, GraphicsOverlay>(SyncedTracksLayerName, _syncedTracks));
            GraphicLayers.Add(new KeyValuePair<string, GraphicsOverlay>(UnsyncedTracksLayerName, _unsyncedTracks));

            // The block details are set before LoadGeoNotes runs.
            GeoNotesViewModel = new GeoNotesViewModel { BlockDetails = block.Details };
            GeoNotesViewModel.LoadGeoNotes(block.GeoNotes);
            // The geo-note overlays are listed polygons, then lines, then points.
            GraphicLayers.Add(new KeyValuePair<string, GraphicsOverlay>(AppResources.GeoNotes + " (Polygon)", GeoNotesViewModel.GeoNotesPolygonGraphicsOverlay));
            GraphicLayers.Add(new KeyValuePair<string, GraphicsOverlay>(AppResources.GeoNotes + " (Line)", GeoNotesViewModel.GeoNotesLineGraphicsOverlay));
            GraphicLayers.Add(new KeyValuePair<string, GraphicsOverlay>(AppResources.GeoNotes + " (Point)", GeoNotesViewModel.GeoNotesPointGraphicsOverlay));

            // The area graphic is added before the line graphic.
            _measureOverlay.Graphics.Add(_areaGraphic);
            _measureOverlay.Graphics.Add(_lengthGraphic);
            GraphicLayers.Add(new KeyValuePair<string, GraphicsOverlay>(AppResources.Measure, _measureOverlay));

            // The position overlay is added last of all the overlays in GraphicLayers.
            _locationOverlay.Graphics.Add(_locationGraphic);
            // Builds the marker renderer from the default red and white before the overlay is
            // listed.
            UpdateLocationSymbol();
            GraphicLayers.Add(new KeyValuePair<string, GraphicsOverlay>(AppResources.CurrentPosition, _locationOverlay));

            KPIViewModel = new KPIViewModel();
            ActivityStopCodeViewModel = new ActivityStopCodeViewModel();

            // TorteVo is enabled when the TORTEVO_II_SSID setting is not blank, and then tracking
            // follows the connection automatically.
            TorteVoEnabled = !string.IsNullOrWhiteSpace(AppModel.Instance.Settings.TORTEVO_II_SSID);
            TrackingAuto = TorteVoEnabled;
            // TrackingAuto must be set first: the TorteVoConnected setter then copies the current
            // connection state into Tracking, so a device already connected starts a track at
            // once.
            TorteVoConnected = TorteVoService.Instance.Connected;
            // These subscriptions keep the connection flag current and last until Dispose removes
            // them.
            MessagingCenter.Subscribe<TorteVoService>(this, TorteVoService.CONNECTED, sender => TorteVoConnected = true);
            MessagingCenter.Subscribe<TorteVoService>(this, TorteVoService.DISCONNECTED, sender => TorteVoConnected = false);

            // A due time of 0 makes the first tick run at once; System.Threading.Timer calls
            // OnTimerTick on a thread-pool thread.
            _timer = new Timer(OnTimerTick, null, 0, 1000);
        }

        public Map Map { get; }

        /// <summary>
        /// The overlays shown on the map, keyed by their legend label.
        /// </summary>
        public ObservableCollection<KeyValuePair<string, GraphicsOverlay>> GraphicLayers { get; } = new ObservableCollection<KeyValuePair<string, GraphicsOverlay>>();

        /// <summary>
        /// The block's tile packs, each with the layers of its files.
        /// </summary>
        public IList<KeyValuePair<TilePackModel, Layer[]>> TileLayers { get; } = new List<KeyValuePair<TilePackModel, Layer[]>>();

        public GeoNotesViewModel GeoNotesViewModel { get; }

        public KPIViewModel KPIViewModel { get; }

        public ActivityStopCodeViewModel ActivityStopCodeViewModel { get; }

        /// <summary>
        /// The colours and width of the tracks; a choice is kept in the settings. The layer panel's
        /// list hands on its empty selection when it is bound.
        /// </summary>
        public ColorThemeModel CurrentColorTheme
        {
            get => _currentColorTheme;
            set
            {
                // Null is stored too, but it skips the settings save, and UpdateTrackRenderers
                // then leaves the renderers as they were.
                _currentColorTheme = value;
                if (value != null)
                {
                    // Saved by theme name.
                    AppModel.Instance.Settings.COLOR_THEME = value.Name;
                    AppModel.Instance.SaveSettings();
                }
                // Rebuilds both track renderers in the new colours and width.
                UpdateTrackRenderers();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// How the tracks are told apart (synced or not, by operator, by date); the choice is kept in
        /// the settings.
        /// </summary>
        public TrackDisplayModeModel CurrentTrackDisplayMode
        {
            get => _currentTrackDisplayMode;
            set
            {
                _currentTrackDisplayMode = value;
                if (value != null)
                {
                    // Saved by the DisplayBy key, the same strings UpdateTrackRenderers switches
                    // on.
                    AppModel.Instance.Settings.TRACK_DISPLAY_MODE = value.DisplayBy;
                    AppModel.Instance.SaveSettings();
                }
                // Rebuilds the renderers so the tracks regroup by the new mode.
                UpdateTrackRenderers();
                OnPropertyChanged();
            }
        }

        public Color LocationMarkerColor
        {
            get => _locationMarkerColor;
            set
            {
                // There is no equality check here, so every assignment rebuilds the renderer and
                // raises PropertyChanged.
                _locationMarkerColor = value;
                UpdateLocationSymbol();
                OnPropertyChanged();
            }
        }

        public Color LocationHaloColor
        {
            get => _locationHaloColor;
            set
            {
                // Rebuilds the marker renderer with the new halo colour.
                _locationHaloColor = value;
                UpdateLocationSymbol();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The latest location of the page's location display; moves the location marker, gives
        /// the UTM zone (the zone of its longitude, N or S) and position, and the alarm status: Alert
        /// outside the boundary, Warning inside within AlarmBuffer metres of its edge, else Clear.
        /// While tracking, a fresh location may become a track point.
        /// </summary>
        public Location Location
        {
            get => _location;
            set
            {
                _location = value;
                // The marker takes the position in its original spatial reference.
                _locationGraphic.Geometry = value.Position;
                // In WGS84, X is longitude and Y latitude in degrees, which the zone formula and
                // the boundary test need.
                MapPoint position = (MapPoint)GeometryEngine.Project(value.Position, SpatialReferences.Wgs84);
                // Six-degree zones from 180 W: longitude 174.8 gives floor(354.8 / 6) = 59, so
                // zone 60; longitude -3 gives floor(177 / 6) = 29, so zone 30; the modulo sends
                // longitude 180 back to zone 1.
                int zone = (int)Math.Floor((position.X + 180) / 6) % 60 + 1;
                // The latitude sign picks the hemisphere; a latitude of exactly 0 counts as N.
                UTMZone = zone + (position.Y < 0 ? "S" : "N");
                // Projects into WGS 84 UTM by well-known ID, 32600 plus the zone in the north and
                // 32700 plus the zone in the south, for example 32760 for zone 60 S.
                UTMLocation = (MapPoint)GeometryEngine.Project(position, new SpatialReference((position.Y < 0 ? 32700 : 32600) + zone));
                // A last-known location marks the location as unavailable, even though the marker
                // still moves to it.
                LocationUnavailable = value.IsLastKnown;
                if (_boundary != null)
                {
                    // Outside the boundary is Alert. Inside, a geodetic buffer of AlarmBuffer
                    // metres is drawn around the position: with a 100 m buffer, a point 40 m from
                    // the edge has a buffer crossing the edge, which gives Warning.
                    AlarmStatus = !GeometryEngine.Contains(_boundary, position) ? AlarmStatus.Alert
                        : GeometryEngine.Contains(_boundary, GeometryEngine.BufferGeodetic(position, AlarmBuffer, LinearUnits.Meters)) ? AlarmStatus.Clear : AlarmStatus.Warning;
                }
                // Only fresh fixes are offered as track points; RecordTrackPoint relies on
                // UTMLocation having been set above.
                if (Tracking && !value.IsLastKnown)
                {
                    RecordTrackPoint(value);
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The location in its UTM zone: X easting, Y northing, in metres.
        /// </summary>
        public MapPoint UTMLocation
        {
            get => _utmLocation;
            private set => SetProperty(ref _utmLocation, value);
        }

        public string UTMZone
        {
            get => _utmZone;
            private set => SetProperty(ref _utmZone, value);
        }

        public LocationDisplayAutoPanMode LocationDisplayAutoPanMode
        {
            get => _locationDisplayAutoPanMode;
            set => SetProperty(ref _locationDisplayAutoPanMode, value);
        }

        public double MapRotation
        {
            get => _mapRotation;
            set => SetProperty(ref _mapRotation, value);
        }

        public DateTime CurrentTime
        {
            get => _currentTime;
            set => SetProperty(ref _currentTime, value);
        }

        /// <summary>
        /// Each time tracking starts a new track begins: its own id, its points from index 0, the
        /// motion sensors read from then until tracking stops.
        /// </summary>
        public bool Tracking
        {
            get => _tracking;
            set
            {
                // SetProperty returns true only on a real change, so setting the current value
                // keeps the track going; both starting and stopping reset the track state and
                // switch the sensors.
                if (SetProperty(ref _tracking, value))
                {
                    _trackId = Guid.NewGuid().ToString();
                    // A new empty list makes the next recorded point start a new line graphic.
                    _trackPoints = new List<MapPoint>();
                    _locationStats = null;
                    _sensorData = new SensorDataModel();
                    // Subscribes and starts the sensors when tracking turns on, and unsubscribes
                    // and stops them when it turns off.
                    MonitorSensors(value);
                }
            }
        }

        /// <summary>
        /// With a device, tracking is automatic: on while the device is connected (the Track button
        /// then ignores taps).
        /// </summary>
        public bool TrackingAuto
        {
            get => _trackingAuto;
            set => SetProperty(ref _trackingAuto, value);
        }

        public bool InternetConnected
        {
            get => _internetConnected;
            set => SetProperty(ref _internetConnected, value);
        }

        public bool LocationUnavailable
        {
            get => _locationUnavailable;
            set => SetProperty(ref _locationUnavailable, value);
        }

        public bool TorteVoEnabled
        {
            get => _torteVoEnabled;
            set => SetProperty(ref _torteVoEnabled, value);
        }

        public bool TorteVoConnected
        {
            get => _torteVoConnected;
            set
            {
                // Tracking only follows the connection when TrackingAuto is on; Tracking ignores
                // the value when it is unchanged.
                SetProperty(ref _torteVoConnected, value);
                if (TrackingAuto)
                {
                    Tracking = value;
                }
            }
        }

        /// <summary>
        /// Minutes the alarms stay silent; counted down by the clock.
        /// </summary>
        public int AlarmSnoozeCounter
        {
            get => _alarmSnoozeCounter;
            // OnTimerTick lowers this by one at the end of each full snooze minute.
            set => SetProperty(ref _alarmSnoozeCounter, value);
        }

        public AlarmStatus AlarmStatus
        {
            get => _alarmStatus;
            set => SetProperty(ref _alarmStatus, value);
        }

        public bool AlarmDisplayWindow
        {
            get => _alarmDisplayWindow;
            set => SetProperty(ref _alarmDisplayWindow, value);
        }

        /// <summary>
        /// The alarm panel's switches are the settings the warning popup reads; a choice is kept.
        /// </summary>
        public bool AlarmRepeatWarning
        {
            // No backing field: each read comes from the settings and each write saves them at
            // once.
            get => AppModel.Instance.Settings.ALARM_REPEAT_WARNING;
            set
            {
                AppModel.Instance.Settings.ALARM_REPEAT_WARNING = value;
                AppModel.Instance.SaveSettings();
                OnPropertyChanged();
            }
        }

        public bool AlarmRepeatBoundary
        {
            get => AppModel.Instance.Settings.ALARM_REPEAT_BOUNDARY;
            set
            {
                AppModel.Instance.Settings.ALARM_REPEAT_BOUNDARY = value;
                AppModel.Instance.SaveSettings();
                OnPropertyChanged();
            }
        }

        public bool AlarmMute
        {
            get => AppModel.Instance.Settings.ALARM_MUTE;
            set
            {
                AppModel.Instance.Settings.ALARM_MUTE = value;
                AppModel.Instance.SaveSettings();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The warning distance from the boundary's edge in metres, from the settings.
        /// </summary>
        public double AlarmBuffer => AppModel.Instance.Settings.ALARM_BUFFER;

        /// <summary>
        /// Whether map taps measure; switching it off clears the measured line and area.
        /// </summary>
        public bool MeasuringSwitch
        {
            get => _measuringSwitch;
            set
            {
                // Turning the switch off clears both measures on every assignment of false, even
                // when it was already off.
                SetProperty(ref _measuringSwitch, value);
                if (!value)
                {
                    // Clearing runs UpdateMeasures, so the length and area texts drop to zero as
                    // well.
                    DeleteLengthMeasure(true);
                    DeleteAreaMeasure(true);
                }
            }
        }

        public MeasureType MeasuringType
        {
            get => _measuringType;
            set => SetProperty(ref _measuringType, value);
        }

        public MeasureMode MeasuringMode
        {
            get => _measuringMode;
            set => SetProperty(ref _measuringMode, value);
        }

        public Color MeasuringLineColor
        {
            get => _measuringLineColor;
            set
            {
                // Reruns UpdateMeasures to redraw the line in the new colour.
                SetProperty(ref _measuringLineColor, value);
                UpdateMeasures();
            }
        }

        public Color MeasuringAreaColor
        {
            get => _measuringAreaColor;
            set
            {
                // Reruns UpdateMeasures to redraw the fill and outline in the new colour.
                SetProperty(ref _measuringAreaColor, value);
                UpdateMeasures();
            }
        }

        /// <summary>
        /// The geodesic length of the measured line, in the unit of MeasureLength_Unit.
        /// </summary>
        public string MeasuredLength
        {
            get => _measuredLength;
            private set => SetProperty(ref _measuredLength, value);
        }

        /// <summary>
        /// The geodesic area of the measured polygon, in the unit of MeasureArea_Unit.
        /// </summary>
        public string MeasuredArea
        {
            get => _measuredArea;
            private set => SetProperty(ref _measuredArea, value);
        }

        /// <summary>
        /// A map tap adds a point to the measured area (type Area) or else to the measured line; in
        /// From Me mode a new line starts at the current location.
        /// </summary>
        public void TriggerMeasureEvent(GeoViewInputEventArgs e)
        {
            // MeasureType Area picks the area list; every other type measures a line.
            List<MapPoint> points = MeasuringType == MeasureType.Area ? _areaPoints : _lengthPoints;
            // Only an empty line in From Me mode gets the current location first, projected into
            // the tap's spatial reference, so the first tap gives two points, [me, tap].
            if (points == _lengthPoints && MeasuringMode == MeasureMode.FromMe && points.Count == 0)
            {
                points.Add((MapPoint)GeometryEngine.Project(Location.Position, e.Location.SpatialReference));
            }
            // The tap point is added as it is; UpdateMeasures treats the points as Web Mercator.
            points.Add(e.Location);
            UpdateMeasures();
        }

        /// <summary>
        /// Removes the line's last point, or all of them.
        /// </summary>
        public void DeleteLengthMeasure(bool all = false)
        {
            DeleteMeasure(_lengthPoints, all);
        }

        /// <summary>
        /// Removes the area's last point, or all of them.
        /// </summary>
        public void DeleteAreaMeasure(bool all = false)
        {
            DeleteMeasure(_areaPoints, all);
        }

        public void Dispose()
        {
            // Setting Tracking to false unsubscribes the sensor handlers and stops the sensors.
            Tracking = false;
            _timer.Dispose();
            // Removes both message subscriptions made in the constructor.
            MessagingCenter.Unsubscribe<TorteVoService>(this, TorteVoService.CONNECTED);
            MessagingCenter.Unsubscribe<TorteVoService>(this, TorteVoService.DISCONNECTED);
        }

        /// <summary>
        /// A layer of the block as an overlay with its stored renderer, opacity and labels.
        /// </summary>
        private void AddFeatureLayer(FeatureLayerModel layer)
        {
            // The overlay takes the layer's stored opacity.
            GraphicsOverlay overlay = new GraphicsOverlay { Opacity = layer.Opacity };
            // With a blank renderer JSON the overlay keeps no renderer.
            if (!string.IsNullOrWhiteSpace(layer.RendererJson))
            {
                overlay.Renderer = Renderer.FromJson(layer.RendererJson);
            }
            // LabelJson holds several label definitions joined by LayerConstants.LabelDelineator;
            // null counts as empty and empty pieces are dropped.
            foreach (string label in (layer.LabelJson ?? "").Split(LayerConstants.LabelDelineator, StringSplitOptions.RemoveEmptyEntries))
            {
                overlay.LabelDefinitions.Add(LabelDefinition.FromJson(label));
            }
            // Labels are switched on only when at least one definition was read.
            overlay.LabelsEnabled = overlay.LabelDefinitions.Count > 0;
            foreach (FeatureModel feature in layer.FeatureModels)
            {
                overlay.Graphics.Add(new Graphic(feature.GetGeometryAsGeometry(), feature.GetAttributesAsKeyValuePair()));
            }
            // The overlay is listed under the layer's own name.
            GraphicLayers.Add(new KeyValuePair<string, GraphicsOverlay>(layer.LayerName, overlay));
        }

        /// <summary>
        /// One line per track through its points (Web Mercator) in PointIndex order, with the track's
        /// operator and the day of its first point.
        /// </summary>
        private static GraphicsOverlay CreateTracksOverlay(IEnumerable<(string TrackID, int PointIndex, string UserID, DateTime DateUTC, double X, double Y)> points)
        {
            GraphicsOverlay overlay = new GraphicsOverlay();
            // One line per distinct TrackID.
            foreach (var track in points.GroupBy(x => x.TrackID))
            {
                // The points are sorted by PointIndex, so the order in which the features arrive
                // does not matter.
                var ordered = track.OrderBy(x => x.PointIndex).ToList();
                // The three attributes are the fields the track renderers classify on. DateUTC is
                // the first point's date as an OLE Automation day number with the time removed, so
                // it is always a whole number.
                overlay.Graphics.Add(new Graphic(new Polyline(ordered.Select(x => new MapPoint(x.X, x.Y)), SpatialReferences.WebMercator), new Dictionary<string, object>
                {
                    { "TrackID", track.Key },
                    { "UserID", ordered[0].UserID },
                    { "DateUTC", ordered[0].DateUTC.Date.ToOADate() }
                }));
            }
            return overlay;
        }

        /// <summary>
        /// Synced/Unsynced: the theme's first and second colour; By Operator: a colour per operator; By
        /// Date: a colour per day. The operators and days are those of both overlays, so both share one
        /// legend.
        /// </summary>
        private void UpdateTrackRenderers()
        {
            // Returns until both the theme and the mode are set; after the first of the two is
            // set, the other is still null.
            if (CurrentColorTheme == null || CurrentTrackDisplayMode == null)
            {
                return;
            }
            // Values from both overlays are taken together, so one renderer object serves both and
            // both share one legend.
            List<Graphic> tracks = _syncedTracks.Graphics.Concat(_unsyncedTracks.Graphics).ToList();
            // Colours cycle through the theme: with 3 colours, index 4 takes colour 1.
            SimpleLineSymbol Line(int i) => new SimpleLineSymbol { Color = (System.Drawing.Color)CurrentColorTheme.Colors[i % CurrentColorTheme.Colors.Length], Width = CurrentColorTheme.TrackWidth };
            switch (CurrentTrackDisplayMode.DisplayBy)
            {
                // These strings are the DisplayBy values stored in TRACK_DISPLAY_MODE.
                case "TRACK_THEME_BY_OPERATOR":
                    UniqueValueRenderer byOperator = new UniqueValueRenderer();
                    byOperator.FieldNames.Add("UserID");
                    // Each distinct operator, sorted, gets the next colour in turn, using the
                    // number of values already added as its index.
                    foreach (string user in tracks.Select(x => (string)x.Attributes["UserID"]).Distinct().OrderBy(x => x))
                    {
                        byOperator.UniqueValues.Add(new UniqueValue { Label = user, Symbol = Line(byOperator.UniqueValues.Count), Values = { user } });
                    }
                    _syncedTracks.Renderer = _unsyncedTracks.Renderer = byOperator;
                    break;
                case "TRACK_THEME_BY_DATE":
                    // One class per distinct day, from the day number d to d + 1, labelled with
                    // the date.
                    ClassBreaksRenderer byDate = new ClassBreaksRenderer { FieldName = "DateUTC" };
                    foreach (double day in tracks.Select(x => (double)x.Attributes["DateUTC"]).Distinct().OrderBy(x => x))
                    {
                        byDate.ClassBreaks.Add(new ClassBreak { Label = DateTime.FromOADate(day).ToString("yyyy-MM-dd"), Symbol = Line(byDate.ClassBreaks.Count), MinValue = day, MaxValue = day + 1 });
                    }
                    _syncedTracks.Renderer = _unsyncedTracks.Renderer = byDate;
                    break;
                default:
                    // Every other mode colours synced tracks with colour 0 and unsynced tracks
                    // with colour 1.
                    _syncedTracks.Renderer = new SimpleRenderer(Line(0));
                    _unsyncedTracks.Renderer = new SimpleRenderer(Line(1));
                    break;
            }
        }

        private void DeleteMeasure(List<MapPoint> points, bool all)
        {
            // An empty list is left as it is, but the measures are still redrawn.
            if (points.Count > 0)
            {
                // With all set, it removes from index 0 for Count points; otherwise only the last
                // one, for example index 2 of 3 points.
                points.RemoveRange(all ? 0 : points.Count - 1, all ? points.Count : 1);
            }
            UpdateMeasures();
        }

        /// <summary>
        /// Draws the measured line and area in their colours and gives their geodesic length and area.
        /// </summary>
        private void UpdateMeasures()
        {
            // The units are read from the settings on every update, so a unit change shows on the
            // next redraw.
            LinearUnit lengthUnit = UnitUtility.GetLinearUnit(AppModel.Instance.Settings.MeasureLength_Unit);
            AreaUnit areaUnit = UnitUtility.GetAreaUnit(AppModel.Instance.Settings.MeasureArea_Unit);
            _lengthGraphic.Geometry = new Polyline(_lengthPoints, SpatialReferences.WebMercator);
            _lengthGraphic.Symbol = new SimpleLineSymbol { Color = (System.Drawing.Color)MeasuringLineColor, Width = 3 };
            _areaGraphic.Geometry = new Polygon(_areaPoints, SpatialReferences.WebMercator);
            // The fill uses the area colour at half its alpha, under a full-colour outline 2 wide.
            _areaGraphic.Symbol = new SimpleFillSymbol { Color = (System.Drawing.Color)MeasuringAreaColor.MultiplyAlpha(0.5), Outline = new SimpleLineSymbol { Color = (System.Drawing.Color)MeasuringAreaColor, Width = 2 } };
            // Up to two decimals in the current culture, for example 1234.567 shows as 1234.57
            // followed by the unit abbreviation.
            MeasuredLength = $"{GeometryEngine.LengthGeodetic(_lengthGraphic.Geometry, lengthUnit):0.##} {lengthUnit.Abbreviation}";
            MeasuredArea = $"{GeometryEngine.AreaGeodetic(_areaGraphic.Geometry, areaUnit):0.##} {areaUnit.Abbreviation}";
        }

        /// <summary>
        /// A location as accurate as MIN_ACCURACY becomes the track's next point when the track has
        /// none yet or its last point lies at least MAX_DIST_BETWEEN_POINTS metres and
        /// GEOLOCATION_TRACK_INTERVAL seconds back. The point (Web Mercator) carries the heading and
        /// velocity of the locations and the sensor readings since that last point; it is stored,
        /// drawn and counted on the block.
        /// </summary>
        private void RecordTrackPoint(Location location)
        {
            // Adds to existing statistics first and creates them only when missing, so the first
            // location after a reset seeds them and is not counted twice.
            _locationStats?.AddLocationUpdate(location);
            _locationStats = _locationStats ?? new LocationStatsModel(location);
            SettingsModel settings = AppModel.Instance.Settings;
            // Parsed as A or (B and (C or D)): a poor accuracy always skips; with earlier points,
            // a point that is too near or too soon also skips. With 5 m and 10 s, a point 8 m away
            // after 4 s is skipped, and after 12 s it is kept.
            if (location.HorizontalAccuracy > settings.MIN_ACCURACY || _trackPoints.Count > 0
                && (GeometryEngine.Distance(UTMLocation, GeometryEngine.Project(_trackPoints.Last(), UTMLocation.SpatialReference)) < settings.MAX_DIST_BETWEEN_POINTS
                    || (DateTime.UtcNow - _lastPointTime).TotalSeconds < settings.GEOLOCATION_TRACK_INTERVAL))
            {
                return;
            }

            // Stored and drawn in Web Mercator, like the loaded tracks.
            MapPoint point = (MapPoint)GeometryEngine.Project(location.Position, SpatialReferences.WebMercator);
            LocationStatsModel l = _locationStats;
            // Ten series in a fixed order, accelerometer X Y Z, gyroscope X Y Z, magnetometer X Y
            // Z and compass, so indices 0 to 9 line up with the argument groups below.
            SensorStatsModel[] s = new[]
            {
                _sensorData.SensorAcc_X, _sensorData.SensorAcc_Y, _sensorData.SensorAcc_Z, _sensorData.SensorGyro_X, _sensorData.SensorGyro_Y,
                _sensorData.SensorGyro_Z, _sensorData.SensorMag_X, _sensorData.SensorMag_Y, _sensorData.SensorMag_Z, _sensorData.SensorCompass_M
            }.Select(readings => new SensorStatsModel(readings)).ToArray();
            // This one timestamp gives the interval check, the saved time and the day attribute.
            _lastPointTime = DateTime.UtcNow;
            // A NaN Z is stored as 0, the point index is the count of earlier points (0 for the
            // first), and the time text uses invariant HH:mm:ss.
            UnsyncedTrackFeatureModel track = new UnsyncedTrackFeatureModel(point.X, point.Y, double.IsNaN(point.Z) ? 0 : point.Z, settings.USER_NAME,
                _trackId, _trackPoints.Count, _lastPointTime, _lastPointTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture), location.Course, location.Velocity,
                l.MinHeading, l.MaxHeading, l.MeanHeading, l.DeltaHeading, l._UpdateCount, l.MinVelocity, l.MaxVelocity, l.MeanVelocity, l.DeltaVelocity, l._UpdateCount,
                s[0].SensorDataCount, s[0].SensorDataMin, s[0].SensorDataMax, s[0].SensorDataAverage, s[0].SensorDataSD, s[0].SensorDataDelta,
                s[1].SensorDataCount, s[1].SensorDataMin, s[1].SensorDataMax, s[1].SensorDataAverage, s[1].SensorDataSD, s[1].SensorDataDelta,
                s[2].SensorDataCount, s[2].SensorDataMin, s[2].SensorDataMax, s[2].SensorDataAverage, s[2].SensorDataSD, s[2].SensorDataDelta,
                s[3].SensorDataCount, s[3].SensorDataMin, s[3].SensorDataMax, s[3].SensorDataAverage, s[3].SensorDataSD, s[3].SensorDataDelta,
                s[4].SensorDataCount, s[4].SensorDataMin, s[4].SensorDataMax, s[4].SensorDataAverage, s[4].SensorDataSD, s[4].SensorDataDelta,
                s[5].SensorDataCount, s[5].SensorDataMin, s[5].SensorDataMax, s[5].SensorDataAverage, s[5].SensorDataSD, s[5].SensorDataDelta,
                s[6].SensorDataCount, s[6].SensorDataMin, s[6].SensorDataMax, s[6].SensorDataAverage, s[6].SensorDataSD, s[6].SensorDataDelta,
                s[7].SensorDataCount, s[7].SensorDataMin, s[7].SensorDataMax, s[7].SensorDataAverage, s[7].SensorDataSD, s[7].SensorDataDelta,
                s[8].SensorDataCount, s[8].SensorDataMin, s[8].SensorDataMax, s[8].SensorDataAverage, s[8].SensorDataSD, s[8].SensorDataDelta,
                s[9].SensorDataCount, s[9].SensorDataMin, s[9].SensorDataMax, s[9].SensorDataAverage, s[9].SensorDataSD, s[9].SensorDataDelta);
            // The point is saved before it is drawn, and the block's unsynced count grows by one.
            AppModel.Instance.BlockManagementService.SaveUnsyncedTracksToLocalDB(_blockDetails, track);
            _blockDetails.UnsyncedTrackCount++;
            // Both collections are reset, so the next point carries only the readings taken after
            // this one.
            _locationStats = null;
            _sensorData = new SensorDataModel();

            // The first point creates the track's line with the same attributes as
            // CreateTracksOverlay gives, so the renderers can classify it.
            if (_trackPoints.Count == 0)
            {
                _trackGraphic = new Graphic(null, new Dictionary<string, object>
                {
                    { "TrackID", _trackId },
                    { "UserID", settings.USER_NAME },
                    { "DateUTC", _lastPointTime.Date.ToOADate() }
                });
                _unsyncedTracks.Graphics.Add(_trackGraphic);
                // Rebuilt because a new operator or day may need its own legend entry.
                UpdateTrackRenderers();
            }
            _trackPoints.Add(point);
            // The line is rebuilt from every point, since the Polyline is created from the whole
            // list.
            _trackGraphic.Geometry = new Polyline(_trackPoints, SpatialReferences.WebMercator);
        }

        /// <summary>
        /// Handlers are attached before the sensors start and detached before they stop; every
        /// sensor uses the UI reading speed.
        /// </summary>
        private void MonitorSensors(bool on)
        {
            if (on)
            {
                Accelerometer.ReadingChanged += OnAccelerometerReadingChanged;
                Gyroscope.ReadingChanged += OnGyroscopeReadingChanged;
                Magnetometer.ReadingChanged += OnMagnetometerReadingChanged;
                Compass.ReadingChanged += OnCompassReadingChanged;
                Accelerometer.Start(SensorSpeed.UI);
                Gyroscope.Start(SensorSpeed.UI);
                Magnetometer.Start(SensorSpeed.UI);
                Compass.Start(SensorSpeed.UI);
            }
            else
            {
                Accelerometer.ReadingChanged -= OnAccelerometerReadingChanged;
                Gyroscope.ReadingChanged -= OnGyroscopeReadingChanged;
                Magnetometer.ReadingChanged -= OnMagnetometerReadingChanged;
                Compass.ReadingChanged -= OnCompassReadingChanged;
                Accelerometer.Stop();
                Gyroscope.Stop();
                Magnetometer.Stop();
                Compass.Stop();
            }
        }

        private void OnAccelerometerReadingChanged(object sender, AccelerometerChangedEventArgs e)
        {
            // Readings go into whichever SensorDataModel is current, so after each recorded point
            // they go to the new one.
            _sensorData.SensorAcc_X.Add(e.Reading.Acceleration.X);
            _sensorData.SensorAcc_Y.Add(e.Reading.Acceleration.Y);
            _sensorData.SensorAcc_Z.Add(e.Reading.Acceleration.Z);
        }

        private void OnGyroscopeReadingChanged(object sender, GyroscopeChangedEventArgs e)
        {
            _sensorData.SensorGyro_X.Add(e.Reading.AngularVelocity.X);
            _sensorData.SensorGyro_Y.Add(e.Reading.AngularVelocity.Y);
            _sensorData.SensorGyro_Z.Add(e.Reading.AngularVelocity.Z);
        }

        private void OnMagnetometerReadingChanged(object sender, MagnetometerChangedEventArgs e)
        {
            _sensorData.SensorMag_X.Add(e.Reading.MagneticField.X);
            _sensorData.SensorMag_Y.Add(e.Reading.MagneticField.Y);
            _sensorData.SensorMag_Z.Add(e.Reading.MagneticField.Z);
        }

        private void OnCompassReadingChanged(object sender, CompassChangedEventArgs e)
        {
            _sensorData.SensorCompass_M.Add(e.Reading.HeadingMagneticNorth);
        }

        private void UpdateLocationSymbol()
        {
            // One shared renderer for the overlay: a 16-size circle in the marker colour with a
            // 4-wide outline in the halo colour.
            _locationOverlay.Renderer = new SimpleRenderer(new SimpleMarkerSymbol
            {
                Color = (System.Drawing.Color)LocationMarkerColor,
                Style = SimpleMarkerSymbolStyle.Circle,
                Size = 16,
                Outline = new SimpleLineSymbol { Color = (System.Drawing.Color)LocationHaloColor, Width = 4 }
            });
        }

        /// <summary>
        /// Every second the clock; every 60 seconds of a snooze one minute less; every 30 seconds
        /// whether the portal can be reached.
        /// </summary>
        private async void OnTimerTick(object state)
        {
            // The clock shows local time.
            CurrentTime = DateTime.Now;
            // While a snooze runs this counts 1 to 59 and wraps to 0; with the counter at 2, sixty
            // ticks bring it to 1 and sixty more bring it to 0.
            _snoozeSeconds = AlarmSnoozeCounter > 0 ? (_snoozeSeconds + 1) % 60 : 0;
            if (AlarmSnoozeCounter > 0 && _snoozeSeconds == 0)
            {
                AlarmSnoozeCounter--;
            }
            // The post-increment makes ticks 0, 30, 60 and so on run the check, so the first check
            // happens on the very first tick.
            if (_timerTicks++ % 30 == 0)
            {
                // Reachability is tested against the portal URL's host and port, with
                // CONNECTION_TIMEOUT converted from seconds to milliseconds.
                Uri portal = new Uri(AppModel.Instance.Settings.ARCGIS_PORTAL_URL);
                InternetConnected = await CrossConnectivity.Current.IsRemoteReachable(portal.Host, portal.Port, AppModel.Instance.Settings.CONNECTION_TIMEOUT * 1000);
            }
        }

        /// <summary>
        /// Returns whether the value changed, so callers such as Tracking act only on a real
        /// change; object.Equals also handles null values.
        /// </summary>
        private bool SetProperty<T>(ref T dataMember, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(dataMember, value))
            {
                return false;
            }

            dataMember = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name when none is given.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
