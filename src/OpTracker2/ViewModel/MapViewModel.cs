using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Location;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;
using OpTracker2.Enums;
using OpTracker2.Models;
using Xamarin.Forms;

namespace OpTracker2.ViewModel
{
    /// <summary>
    /// The map page's view model: the block's map and overlays, the location, the status flags and
    /// the panels' state.
    /// </summary>
    public class MapViewModel : INotifyPropertyChanged
    {
        private ColorThemeModel _currentColorTheme;
        private TrackDisplayModeModel _currentTrackDisplayMode;
        private Color _locationMarkerColor;
        private Color _locationHaloColor;
        private Location _location;
        private MapPoint _utmLocation;
        private string _utmZone;
        private LocationDisplayAutoPanMode _locationDisplayAutoPanMode;
        private double _mapRotation;
        private DateTime _currentTime;
        private bool _tracking;
        private bool _trackingAuto;
        private bool _internetConnected;
        private bool _locationUnavailable;
        private bool _torteVoEnabled;
        private bool _torteVoConnected;
        private int _alarmSnoozeCounter;
        private AlarmStatus _alarmStatus = AlarmStatus.Clear;
        private bool _alarmDisplayWindow;
        private bool _alarmRepeatWarning;
        private bool _alarmRepeatBoundary;
        private bool _alarmMute;
        private double _alarmBuffer;
        private bool _measuringSwitch;
        private MeasureType _measuringType;
        private MeasureMode _measuringMode;
        private Color _measuringLineColor;
        private Color _measuringAreaColor;

        public event PropertyChangedEventHandler PropertyChanged;

        public MapViewModel(BlockModel block)
        {
            Map = new Map();
            GeoNotesViewModel = new GeoNotesViewModel();
            KPIViewModel = new KPIViewModel();
            ActivityStopCodeViewModel = new ActivityStopCodeViewModel();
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

        public ColorThemeModel CurrentColorTheme
        {
            get => _currentColorTheme;
            set => SetProperty(ref _currentColorTheme, value);
        }

        public TrackDisplayModeModel CurrentTrackDisplayMode
        {
            get => _currentTrackDisplayMode;
            set => SetProperty(ref _currentTrackDisplayMode, value);
        }

        public Color LocationMarkerColor
        {
            get => _locationMarkerColor;
            set => SetProperty(ref _locationMarkerColor, value);
        }

        public Color LocationHaloColor
        {
            get => _locationHaloColor;
            set => SetProperty(ref _locationHaloColor, value);
        }

        public Location Location
        {
            get => _location;
            set => SetProperty(ref _location, value);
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

        public bool Tracking
        {
            get => _tracking;
            set => SetProperty(ref _tracking, value);
        }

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
            set => SetProperty(ref _torteVoConnected, value);
        }

        public int AlarmSnoozeCounter
        {
            get => _alarmSnoozeCounter;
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

        public bool AlarmRepeatWarning
        {
            get => _alarmRepeatWarning;
            set => SetProperty(ref _alarmRepeatWarning, value);
        }

        public bool AlarmRepeatBoundary
        {
            get => _alarmRepeatBoundary;
            set => SetProperty(ref _alarmRepeatBoundary, value);
        }

        public bool AlarmMute
        {
            get => _alarmMute;
            set => SetProperty(ref _alarmMute, value);
        }

        public double AlarmBuffer
        {
            get => _alarmBuffer;
            set => SetProperty(ref _alarmBuffer, value);
        }

        public bool MeasuringSwitch
        {
            get => _measuringSwitch;
            set => SetProperty(ref _measuringSwitch, value);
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
            set => SetProperty(ref _measuringLineColor, value);
        }

        public Color MeasuringAreaColor
        {
            get => _measuringAreaColor;
            set => SetProperty(ref _measuringAreaColor, value);
        }

        public void TriggerMeasureEvent(GeoViewInputEventArgs e)
        {
        }

        public void DeleteLengthMeasure(bool all = false)
        {
        }

        public void DeleteAreaMeasure(bool all = false)
        {
        }

        public void Dispose()
        {
        }

        private bool SetProperty<T>(ref T dataMember, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(dataMember, value))
            {
                return false;
            }

            dataMember = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
