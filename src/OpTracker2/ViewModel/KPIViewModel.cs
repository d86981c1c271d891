/*
 * A Xamarin.Forms view model for an operator overlay that shows one KPI string at a time from a
 * rotating list. The constructor reads the activity and stop code flags from AppModel settings,
 * wires the commands and subscribes through MessagingCenter to KPI updates sent by TorteVoService.
 * Each update builds formatted strings for the KPIs enabled in settings, then on the main thread
 * replaces the list, clamps the index and advances it at most once per _kpiInterval seconds. The
 * tap commands step the index, and the navigation commands act on the top modal page when it is a
 * MapPage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows.Input;
using VALNENO.TorteVo.Communication.Data;
using OpTracker2.Internationalization.Resources;
using OpTracker2.Models;
using OpTracker2.Services;
using Xamarin.Forms;

namespace OpTracker2.ViewModel
{
    public class KPIViewModel : INotifyPropertyChanged
    {
        #region private and protected memebers

        /// <summary>
        /// Set on each update to true when the list has more than one entry; KPICanExecute returns
        /// it for the bar and tap commands.
        /// </summary>
        private bool _kpiDetected;
        /// <summary>
        /// Index into KPIList of the entry shown in KPI; it wraps in both directions and is reset
        /// to 0 when a new list is too short for it.
        /// </summary>
        private int _kpiCounter;
        /// <summary>
        /// Minimum number of seconds between automatic advances triggered by incoming updates.
        /// </summary>
        private int _kpiInterval = 30;
        /// <summary>
        /// MinValue makes the first non-empty update advance at once.
        /// </summary>
        private DateTime _lastKpiUpdate = DateTime.MinValue;
        private bool _isActivityConfigured;
        private bool _isStopCodeConfigured;
        private bool _isKPIBarConfigured;
        private bool _buttonsVisible;
        private string _kpi;
        private string _operatorName;
        private string _lastStopValue;
        private string _activityValue;
        private List<string> _kpiList = new List<string>();

        #endregion

        #region properties

        #region model properties

        public bool IsActivityConfigured
        {
            get { return _isActivityConfigured; }
            set
            {
                // ButtonsVisible is recomputed only when the flag really changes, and is true when
                // either code type is enabled.
                if (SetProperty(ref _isActivityConfigured, value))
                {
                    ButtonsVisible = value || IsStopCodeConfigured;
                }
            }
        }

        public bool IsStopCodeConfigured
        {
            get { return _isStopCodeConfigured; }
            set
            {
                if (SetProperty(ref _isStopCodeConfigured, value))
                {
                    ButtonsVisible = value || IsActivityConfigured;
                }
            }
        }

        public bool IsKPIBarConfigured
        {
            get { return _isKPIBarConfigured; }
            set { SetProperty(ref _isKPIBarConfigured, value); }
        }

        public bool ButtonsVisible
        {
            get { return _buttonsVisible; }
            // Only the two configuration setters change this, so it always follows their last
            // changes.
            private set { SetProperty(ref _buttonsVisible, value); }
        }

        public string KPI
        {
            get { return _kpi; }
            // Holds either the current entry of KPIList or the NoKPIDetected text.
            private set { SetProperty(ref _kpi, value); }
        }
        public List<string> KPIList
        {
            get { return _kpiList; }
            // Each update assigns a new list instead of changing this one, so SetProperty sees a
            // different reference and raises PropertyChanged.
            set { SetProperty(ref _kpiList, value); }
        }

        public string OperatorName
        {
            get { return _operatorName; }
            set { SetProperty(ref _operatorName, value); }    
        }

        public string LastStopValue
        {
            get { return _lastStopValue; }
            set { SetProperty(ref _lastStopValue, value); }
        }

        public string ActivityValue
        {
            get { return _activityValue; }
            set { SetProperty(ref _activityValue, value); }
        }

        #endregion

        #region view model properties

        public ICommand ActivityStopCodeCommand { get; private set; }
        public ICommand KPIBarCommand { get; private set; }
        public ICommand LeftTapCommand { get; private set; }
        public ICommand RightTapCommand { get; private set; }
        public ICommand ExitCommand { get; private set; }

        #endregion

        #endregion

        #region INotify

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region constructor
        
        public KPIViewModel()
        {
            OperatorName = "Unknown";
            LastStopValue = "Unknown";
            ActivityValue = "Unknown";
            // With activities on and stop codes off, the first assignment sets ButtonsVisible to
            // true; the second stores the same false value, so it does not recompute, and the
            // buttons stay visible.
            IsActivityConfigured = AppModel.Instance.Settings.ENABLE_ACTIVITY_CODES;
            IsStopCodeConfigured = AppModel.Instance.Settings.ENABLE_STOP_CODES;
            IsKPIBarConfigured = true;
            ActivityStopCodeCommand = new Command<string>(ActivityStopCode);
            // These three commands share KPICanExecute, so their can-execute answer depends on how
            // many KPIs the last update produced.
            KPIBarCommand = new Command(DisplayOperatorView, KPICanExecute);
            LeftTapCommand = new Command(PreviousKPI, KPICanExecute);
            RightTapCommand = new Command(NextKPI, KPICanExecute);
            ExitCommand = new Command(ExitOperatorView);
            KPI = AppResources.NoKPIDetected;
            // Updates reach KPIUpdateReceived, which posts all its property changes to the main
            // thread.
            MessagingCenter.Subscribe<TorteVoService, KpiDataWifi>(this, TorteVoService.KPI_UPDATE, KPIUpdateReceived);
        }

        #endregion

        #region private command methods


        /// <summary>
        /// Uses the last entry of the modal stack as the top page and does nothing unless it is a
        /// MapPage.
        /// </summary>
        private void ExitOperatorView()
        {
            var navStack = Application.Current.MainPage.Navigation;
            if (navStack != null)
            {
                var topPage = navStack.ModalStack.Last();
                if (topPage is Pages.MapPage)
                {
                    (topPage as Pages.MapPage).ToggleOperatorView();
                }
            }
        }

        /// <summary>
        /// codeType is the command parameter and is passed through unchanged to the MapPage.
        /// </summary>
        private void ActivityStopCode(string codeType)
        {
            var navStack = Application.Current.MainPage.Navigation;
            if (navStack != null)
            {
                var topPage = navStack.ModalStack.Last();
                if (topPage is Pages.MapPage)
                {
                    (topPage as Pages.MapPage).ToggleASCodeView(codeType);
                }
            }
        }

        /// <summary>
        /// Entries are added in a fixed order, one for each KPI flag set in settings, so the list's
        /// order and length follow the settings.
        /// </summary>
        private void KPIUpdateReceived(TorteVoService service, KpiDataWifi kpiData)
        {
            SettingsModel settingsModel = AppModel.Instance.Settings;
            List<string> kpiList = new List<string>();

            // Whole hours are counted past a day, so 90000 s (25 h) shows as 25:00:00.
            string HoursMinutesSeconds(uint seconds) => $"{seconds / 3600:00}:{TimeSpan.FromSeconds(seconds):mm\\:ss}";
            // F3 gives three decimals, so 12.3456 becomes 12.346.
            string fStringFormat = "F3";
            // F5 gives five decimals for coordinates, so 12.3456789 becomes 12.34568.
            string fStringFormatPosition = "F5";

            if (settingsModel.KPI_UTILIZATION)
            {
                kpiList.Add($"{AppResources.Utilization}: {kpiData.UtilisationPercent} %");
            }

            if (settingsModel.KPI_CHANNEL_1)
            {
                // Channel entries read nothing from kpiData and show only the Disabled text.
                kpiList.Add($"Channel 1: {AppResources.Disabled}");
            }

            if (settingsModel.KPI_CHANNEL_2)
            {
                kpiList.Add($"Channel 2: {AppResources.Disabled}");
            }

            if (settingsModel.KPI_CHANNEL_3)
            {
                kpiList.Add($"Channel 3: {AppResources.Disabled}");
            }

            if (settingsModel.KPI_CHANNEL_4)
            {
                kpiList.Add($"Channel 4: {AppResources.Disabled}");
            }

            if (settingsModel.KPI_LOGGED_IN_TIME)
            {
                kpiList.Add($"{AppResources.LoggedInTime}: {HoursMinutesSeconds(kpiData.LogginTimeSec)}");
            }

            if (settingsModel.KPI_WORKING_TIME)
            {
                kpiList.Add($"{AppResources.WorkingTime}: {HoursMinutesSeconds(kpiData.WorkingTimeSec)}");
            }

            if (settingsModel.KPI_RECORDER_TIME)
            {
                kpiList.Add($"{AppResources.RecorderTime}: {HoursMinutesSeconds(kpiData.RecorderTimeSec)}");
            }

            if (settingsModel.KPI_CURRENT_POSITION)
            {
                kpiList.Add($"{AppResources.CurrentPosition}: {kpiData.GpsFiltred.X.ToString(fStringFormatPosition)} / {kpiData.GpsFiltred.Y.ToString(fStringFormatPosition)}");
            }

            if (settingsModel.KPI_TRAVELED_DISTANCE)
            {
                kpiList.Add($"{AppResources.TraveledDistance}: {kpiData.DistanceOffKMeters.ToString(fStringFormat)} km");
            }

            if (settingsModel.KPI_FUEL_CONSUMPTION)
            {
                kpiList.Add($"{AppResources.FuelConsumption}: {kpiData.Fuel.ToString(fStringFormat)} L");
            }

            if (settingsModel.KPI_ROLLING_TIME)
            {
                kpiList.Add($"{AppResources.RollingTime}: {HoursMinutesSeconds(kpiData.RollingTimerSec)}");
            }

            if (settingsModel.KPI_ENGINE_TIME)
            {
                kpiList.Add($"{AppResources.EngineTime}: {HoursMinutesSeconds(kpiData.EngineTimeSec)}");
            }

            if (settingsModel.KPI_FUEL_RATE)
            {
                kpiList.Add($"{AppResources.FuelRate}: {kpiData.FuelRate.ToString(fStringFormat)} L/h");
            }

            // The list is built on the calling thread, and the bound properties are changed on the
            // main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                KPIList = kpiList;
                // If the index was 4 and the new list has 3 entries, the index goes back to 0
                // before it is read.
                if (_kpiCounter >= KPIList.Count)
                {
                    _kpiCounter = 0;
                }
                KPI = KPIList.Count > 0 ? KPIList[_kpiCounter] : AppResources.NoKPIDetected;
                _kpiDetected = KPIList.Count > 1;
                // With a 30 s interval and the last advance at 10:00:00, an update at 10:00:20
                // keeps the current entry, while one at 10:00:31 advances it; with a single entry
                // NextKPI wraps back to 0.
                if (KPIList.Count > 0 && this._lastKpiUpdate < DateTime.Now.AddSeconds(-this._kpiInterval))
                {
                    this._lastKpiUpdate = DateTime.Now;
                    this.NextKPI();
                }
            });
            
            
        }

        private void DisplayOperatorView()
        {
            var navStack = Application.Current.MainPage.Navigation;
            if (navStack != null)
            {
                var topPage = navStack.ModalStack.Last();
                if (topPage is Pages.MapPage)
                {
                    (topPage as Pages.MapPage).ToggleOperatorView();
                }
            }
        }

        private void PreviousKPI()
        {
            // Stepping back from 0 wraps to the last entry, so with 3 entries the index goes from
            // 0 to 2.
            _kpiCounter = _kpiCounter < 1 ? KPIList.Count - 1 : _kpiCounter - 1;
            KPI = KPIList[_kpiCounter];
        }

        private void NextKPI()
        {
            // Stepping forward from the last entry wraps to the first, so with 3 entries the index
            // goes from 2 to 0.
            _kpiCounter = _kpiCounter >= KPIList.Count - 1 ? 0 : _kpiCounter + 1;
            KPI = KPIList[_kpiCounter];
        }

        private bool KPICanExecute()
        {
            return _kpiDetected;
        }

        #endregion

        #region helper methods

        /// <summary>
        /// Compares with object.Equals, so strings and value types compare by value; it returns
        /// true only after it has stored the value and raised PropertyChanged, which is what the
        /// configuration setters check.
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

        #endregion
    }
}
