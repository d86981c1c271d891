/*
 * Holds each app setting in a backing field whose initialiser is its default, exposes it as a
 * property that raises PropertyChanged only when the value changes, and stores the object as a
 * SQLite row. The reflection list Values (writable properties except ID) drives refilling,
 * resetting, diffing and printing, so a new property is taken up by all of them without further
 * code. Defaults come from a freshly built instance, and the two name lists decide which settings
 * a reset leaves alone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using SQLite;

namespace OpTracker2.Models
{
    /// <summary>
    /// The app's settings: one row in the settings database (the primary key never changes), bound
    /// by the pages. A stored row that lacks a newer setting keeps that setting's default.
    /// </summary>
    public class SettingsModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Where the app finds this machine's device, portal and web functions; a run points them
        /// elsewhere, so resetting the settings leaves them as they are.
        /// </summary>
        private static readonly string[] _addressSettings = { nameof(TORTEVO_II_IP), nameof(ARCGIS_PORTAL_URL), nameof(FUNCTIONS_URL) };

        /// <summary>
        /// The signed-in identity and its server: ResetDefaults(false) keeps these,
        /// ResetDefaults(true) resets them. Password is in neither list, so it is reset either way.
        /// </summary>
        private static readonly string[] _accountSettings = { nameof(COMPANY), nameof(USER_NAME), nameof(AGOL_USERNAME), nameof(AGOL_ORGANIZATION_ID), nameof(AGOL_ORGANIZATION_NAME), nameof(SERVER_REST_URL) };

        /// <summary>
        /// Each initialiser is the setting's default: UpdateSettings and ResetDefaults copy values
        /// from a new SettingsModel, so changing a default here changes both.
        /// </summary>
        private string _company = "";
        private string _userName = "";
        private string _agolUsername = "";
        private string _agolOrganizationId = "";
        private string _agolOrganizationName = "";
        private string _serverRestUrl = "";
        private string _boundaryServiceUrl = "";
        private string _geonoteServiceUrl = "";
        private string _geonotesPointUrl = "";
        private string _geonotesLineUrl = "";
        private string _geonotesPolygonUrl = "";
        private string _arcgisruntimeLicense = "";
        private string _tortevoIiSsid = "";
        /// <summary>
        /// ResetDefaults skips the address settings, so once changed only UpdateSettings, on a null
        /// value, brings back these initial values.
        /// </summary>
        private string _tortevoIiIp = "192.168.2.20";
        private string _arcgisPortalUrl = "https://www.arcgis.com";
        private string _functionsUrl = "https://jobs.notify.example";
        private string _password = "";
        private string _connectiontype = "";
        private string _colorTheme = "Theme 1 Med.";
        private string _trackDisplayMode = "TRACK_THEME_BY_SYNCED_UNSYNCED";
        private string _geonotesColor = "#FFFF0000";
        private string _blockBoundaryColor = "#FF00FF00";
        private string _buffercolor = "Orange";
        private string _measurelengthUnit = "Meters";
        private string _measureareaUnit = "SquareMeters";
        /// <summary>
        /// The numeric and plain bool settings are value types, so they are never null and
        /// UpdateSettings never refills them; they keep whatever value the object was given.
        /// </summary>
        private int _connectionTimeout = 10;
        private int _alarmRepeatInterval = 30;
        private int _timezoneOffset = 0;
        private long _lastSuccessfulySync = 0;
        private double _autosyncForegroundTimeout = 12;
        /// <summary>
        /// The only nullable non-string setting: a null here is refilled with true by
        /// UpdateSettings, and UpdateValue converts text to bool for it.
        /// </summary>
        private bool? _autosyncUnsyncedOnly = true;
        private double _offlineDataBuffer = 500;
        private double _machineSwath = 10;
        private double _autoOnlineInterval = 0;
        private double _geolocationTrackInterval = 5;
        private double _maxDistBetweenPoints = 5;
        private double _minAccuracy = 7;
        private double _alarmBuffer = 50;
        private bool _alarmMute = false;
        private bool _alarmRepeatWarning = true;
        private bool _alarmRepeatBoundary = true;
        private bool _allowingDeleteBlock = true;
        private bool _settingsPasswordSet = false;
        private bool _enableStopCodes = true;
        private bool _enableActivityCodes = true;
        private bool _kpiUtilization = true;
        private bool _kpiChannel1 = false;
        private bool _kpiChannel2 = false;
        private bool _kpiChannel3 = false;
        private bool _kpiChannel4 = false;
        private bool _kpiLoggedInTime = true;
        private bool _kpiWorkingTime = true;
        private bool _kpiRecorderTime = false;
        private bool _kpiCurrentPosition = false;
        private bool _kpiTraveledDistance = true;
        private bool _kpiFuelConsumption = false;
        private bool _kpiRollingTime = false;
        private bool _kpiEngineTime = true;
        private bool _kpiFuelRate = false;

        /// <summary>
        /// Every setter goes through Set, so a page bound to these properties is notified only when
        /// the stored value really changes.
        /// </summary>
        public string COMPANY { get => _company; set => Set(ref _company, value); }
        public string USER_NAME { get => _userName; set => Set(ref _userName, value); }
        public string AGOL_USERNAME { get => _agolUsername; set => Set(ref _agolUsername, value); }
        public string AGOL_ORGANIZATION_ID { get => _agolOrganizationId; set => Set(ref _agolOrganizationId, value); }
        public string AGOL_ORGANIZATION_NAME { get => _agolOrganizationName; set => Set(ref _agolOrganizationName, value); }
        public string SERVER_REST_URL { get => _serverRestUrl; set => Set(ref _serverRestUrl, value); }
        public string BOUNDARY_SERVICE_URL { get => _boundaryServiceUrl; set => Set(ref _boundaryServiceUrl, value); }
        public string GEONOTE_SERVICE_URL { get => _geonoteServiceUrl; set => Set(ref _geonoteServiceUrl, value); }
        public string GEONOTES_POINT_URL { get => _geonotesPointUrl; set => Set(ref _geonotesPointUrl, value); }
        public string GEONOTES_LINE_URL { get => _geonotesLineUrl; set => Set(ref _geonotesLineUrl, value); }
        public string GEONOTES_POLYGON_URL { get => _geonotesPolygonUrl; set => Set(ref _geonotesPolygonUrl, value); }
        public string ARCGISRUNTIME_LICENSE { get => _arcgisruntimeLicense; set => Set(ref _arcgisruntimeLicense, value); }
        public string TORTEVO_II_SSID { get => _tortevoIiSsid; set => Set(ref _tortevoIiSsid, value); }
        public string TORTEVO_II_IP { get => _tortevoIiIp; set => Set(ref _tortevoIiIp, value); }
        public string ARCGIS_PORTAL_URL { get => _arcgisPortalUrl; set => Set(ref _arcgisPortalUrl, value); }
        public string FUNCTIONS_URL { get => _functionsUrl; set => Set(ref _functionsUrl, value); }
        public string Password { get => _password; set => Set(ref _password, value); }
        public string ConnectionType { get => _connectiontype; set => Set(ref _connectiontype, value); }
        public string COLOR_THEME { get => _colorTheme; set => Set(ref _colorTheme, value); }
        public string TRACK_DISPLAY_MODE { get => _trackDisplayMode; set => Set(ref _trackDisplayMode, value); }
        public string GEONOTES_COLOR { get => _geonotesColor; set => Set(ref _geonotesColor, value); }
        public string BLOCK_BOUNDARY_COLOR { get => _blockBoundaryColor; set => Set(ref _blockBoundaryColor, value); }
        public string BufferColor { get => _buffercolor; set => Set(ref _buffercolor, value); }
        public string MeasureLength_Unit { get => _measurelengthUnit; set => Set(ref _measurelengthUnit, value); }
        public string MeasureArea_Unit { get => _measureareaUnit; set => Set(ref _measureareaUnit, value); }
        public int CONNECTION_TIMEOUT { get => _connectionTimeout; set => Set(ref _connectionTimeout, value); }
        public int ALARM_REPEAT_INTERVAL { get => _alarmRepeatInterval; set => Set(ref _alarmRepeatInterval, value); }
        public int TIMEZONE_OFFSET { get => _timezoneOffset; set => Set(ref _timezoneOffset, value); }
        public long LAST_SUCCESSFULY_SYNC { get => _lastSuccessfulySync; set => Set(ref _lastSuccessfulySync, value); }
        public double AUTOSYNC_FOREGROUND_TIMEOUT { get => _autosyncForegroundTimeout; set => Set(ref _autosyncForegroundTimeout, value); }
        public bool? AUTOSYNC_UNSYNCED_ONLY { get => _autosyncUnsyncedOnly; set => Set(ref _autosyncUnsyncedOnly, value); }
        public double OFFLINE_DATA_BUFFER { get => _offlineDataBuffer; set => Set(ref _offlineDataBuffer, value); }
        public double MACHINE_SWATH { get => _machineSwath; set => Set(ref _machineSwath, value); }
        public double AUTO_ONLINE_INTERVAL { get => _autoOnlineInterval; set => Set(ref _autoOnlineInterval, value); }
        public double GEOLOCATION_TRACK_INTERVAL { get => _geolocationTrackInterval; set => Set(ref _geolocationTrackInterval, value); }
        public double MAX_DIST_BETWEEN_POINTS { get => _maxDistBetweenPoints; set => Set(ref _maxDistBetweenPoints, value); }
        public double MIN_ACCURACY { get => _minAccuracy; set => Set(ref _minAccuracy, value); }
        public double ALARM_BUFFER { get => _alarmBuffer; set => Set(ref _alarmBuffer, value); }
        public bool ALARM_MUTE { get => _alarmMute; set => Set(ref _alarmMute, value); }
        public bool ALARM_REPEAT_WARNING { get => _alarmRepeatWarning; set => Set(ref _alarmRepeatWarning, value); }
        public bool ALARM_REPEAT_BOUNDARY { get => _alarmRepeatBoundary; set => Set(ref _alarmRepeatBoundary, value); }
        public bool ALLOWING_DELETE_BLOCK { get => _allowingDeleteBlock; set => Set(ref _allowingDeleteBlock, value); }
        public bool SETTINGS_PASSWORD_SET { get => _settingsPasswordSet; set => Set(ref _settingsPasswordSet, value); }
        public bool ENABLE_STOP_CODES { get => _enableStopCodes; set => Set(ref _enableStopCodes, value); }
        public bool ENABLE_ACTIVITY_CODES { get => _enableActivityCodes; set => Set(ref _enableActivityCodes, value); }
        public bool KPI_UTILIZATION { get => _kpiUtilization; set => Set(ref _kpiUtilization, value); }
        public bool KPI_CHANNEL_1 { get => _kpiChannel1; set => Set(ref _kpiChannel1, value); }
        public bool KPI_CHANNEL_2 { get => _kpiChannel2; set => Set(ref _kpiChannel2, value); }
        public bool KPI_CHANNEL_3 { get => _kpiChannel3; set => Set(ref _kpiChannel3, value); }
        public bool KPI_CHANNEL_4 { get => _kpiChannel4; set => Set(ref _kpiChannel4, value); }
        public bool KPI_LOGGED_IN_TIME { get => _kpiLoggedInTime; set => Set(ref _kpiLoggedInTime, value); }
        public bool KPI_WORKING_TIME { get => _kpiWorkingTime; set => Set(ref _kpiWorkingTime, value); }
        public bool KPI_RECORDER_TIME { get => _kpiRecorderTime; set => Set(ref _kpiRecorderTime, value); }
        public bool KPI_CURRENT_POSITION { get => _kpiCurrentPosition; set => Set(ref _kpiCurrentPosition, value); }
        public bool KPI_TRAVELED_DISTANCE { get => _kpiTraveledDistance; set => Set(ref _kpiTraveledDistance, value); }
        public bool KPI_FUEL_CONSUMPTION { get => _kpiFuelConsumption; set => Set(ref _kpiFuelConsumption, value); }
        public bool KPI_ROLLING_TIME { get => _kpiRollingTime; set => Set(ref _kpiRollingTime, value); }
        public bool KPI_ENGINE_TIME { get => _kpiEngineTime; set => Set(ref _kpiEngineTime, value); }
        public bool KPI_FUEL_RATE { get => _kpiFuelRate; set => Set(ref _kpiFuelRate, value); }

        /// <summary>
        /// Raised by Set with the property's name, including for each value that UpdateSettings,
        /// ResetDefaults or UpdateValue changes, because reflection writes go through the setters.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Initialised to 1 in every instance, the defaults included; Values leaves ID out, so
        /// resets, diffs and ToString never touch or print it.
        /// </summary>
        [PrimaryKey]
        public int ID { get; set; } = 1;

        /// <summary>
        /// Recomputed by reflection on each use; it yields every public property with a setter,
        /// which here means every setting.
        /// </summary>
        private static IEnumerable<PropertyInfo> Values => typeof(SettingsModel).GetProperties().Where(p => p.CanWrite && p.Name != nameof(ID));

        /// <summary>
        /// Fills every setting that a stored row left empty with its default.
        /// </summary>
        public void UpdateSettings()
        {
            // A fresh instance holds only initialiser values and has no listeners, so it serves as
            // the table of defaults.
            var defaults = new SettingsModel();
            // Only strings and bool? can be null, so only those are refilled; an empty string is
            // not null and stays empty.
            foreach (var property in Values.Where(p => p.GetValue(this) == null))
            {
                property.SetValue(this, property.GetValue(defaults));
            }
        }

        /// <summary>
        /// Puts every setting back to its default; the account stays unless includeAccount is set.
        /// </summary>
        public void ResetDefaults(bool includeAccount)
        {
            var defaults = new SettingsModel();
            // Address settings are always kept; account settings are kept unless includeAccount is
            // true. Example: ResetDefaults(false) puts ALARM_BUFFER back to 50 but leaves
            // USER_NAME and FUNCTIONS_URL as they are.
            foreach (var property in Values.Where(p => !_addressSettings.Contains(p.Name) && (includeAccount || !_accountSettings.Contains(p.Name))))
            {
                property.SetValue(this, property.GetValue(defaults));
            }
        }

        /// <summary>
        /// Sets the named setting from its text form.
        /// </summary>
        public void UpdateValue(string name, string value)
        {
            // The name must match a property exactly, case included; an unknown name leaves
            // property null and the next line throws NullReferenceException.
            PropertyInfo property = typeof(SettingsModel).GetProperty(name);
            // Unwrapping Nullable lets bool? take "true", since Convert.ChangeType cannot target a
            // Nullable type directly.
            Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            // Parsing follows the current culture and throws FormatException on unreadable text;
            // UpdateValue("ALARM_BUFFER", "75") sets 75.0 and raises PropertyChanged.
            property.SetValue(this, Convert.ChangeType(value, type));
        }

        /// <summary>
        /// One "NAME:this value:other value" entry for each setting that differs.
        /// </summary>
        public IEnumerable<string> GetDifferencesFrom(SettingsModel other)
        {
            // Compares boxed values with object.Equals, so numbers and strings match by value;
            // ALARM_BUFFER at 50 here and 75 in other gives "ALARM_BUFFER:50:75". The query is
            // lazy, so it reads both objects when enumerated, not when called.
            return Values.Where(p => !Equals(p.GetValue(this), p.GetValue(other))).Select(p => $"{p.Name}:{p.GetValue(this)}:{p.GetValue(other)}");
        }

        public override string ToString()
        {
            // One NAME=value line per setting in reflection order; a null string prints as an
            // empty value.
            return string.Join(Environment.NewLine, Values.Select(p => $"{p.Name}={p.GetValue(this)}"));
        }

        /// <summary>
        /// Comparing first stops repeat events when a binding writes back the same value;
        /// CallerMemberName fills name with the calling property, so COMPANY's setter raises
        /// "COMPANY".
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (Equals(field, value))
            {
                return;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
