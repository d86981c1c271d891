/*
 * Shows a boundary warning or alert popup driven by the bound MapViewModel's alarm properties, and
 * plays its sound on a timer. The view subscribes to the view model's PropertyChanged, and each
 * change to one of four alarm properties picks a branch: show as alert, show as warning, hide on
 * Clear, or hide otherwise. UI changes are posted to the main thread, while the timer plays audio
 * on its own callback thread. Close and snooze taps stop the sound and hold the popup back until
 * the alarm state allows it again.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Esri.ArcGISRuntime.Geometry;
using Beldalor.Utils;
using OpTracker2.Enums;
using OpTracker2.Internationalization.Resources;
using OpTracker2.Models;
using OpTracker2.Services;
using OpTracker2.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace OpTracker2.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapWarningPopupView : ContentView
    {
        /// <summary>
        /// Set by the close tap; together with _lastAlarm it stops the popup reopening for the same
        /// status, and it is cleared whenever the popup is shown or the status becomes Clear.
        /// </summary>
        bool _hasBeenClosed = false;
        Timer _audioTimer;
        /// <summary>
        /// Status seen on the previous property change, so the show conditions compare against it;
        /// e.g. closing during Warning and then moving to Alert finds Warning != Alert and shows
        /// the alert.
        /// </summary>
        AlarmStatus _lastAlarm = AlarmStatus.Clear;
        public MapWarningPopupView()
        {
            InitializeComponent();
            // Created stopped; it starts only when a warning or alert is shown.
            _audioTimer = new Timer(AudioTimerTick, null, Timeout.Infinite, Timeout.Infinite);
            _lastAlarm = AlarmStatus.Clear;
        }

        MapViewModel _viewModel;

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // The view model bound before lets go of this view.
            if (_viewModel != null)
                _viewModel.PropertyChanged -= MapWarningPopupView_PropertyChanged;
            _viewModel = BindingContext as MapViewModel;
            if (BindingContext != null)
            {
                (BindingContext as MapViewModel).PropertyChanged += MapWarningPopupView_PropertyChanged;
            }
        }

        private void MapWarningPopupView_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var viewModel = (BindingContext as MapViewModel);
            // Only these four properties re-evaluate the popup, though _lastAlarm is updated on
            // every property change below.
            if (e.PropertyName == "AlarmStatus" || e.PropertyName == "AlarmSnoozeCounter" || e.PropertyName == "AlarmMute" || e.PropertyName == "AlarmDisplayWindow")
            {
                // Alert shows only when not snoozed (counter at or below zero), the display window
                // is on, and either the popup was not closed or the status just changed to Alert.
                if (viewModel.AlarmSnoozeCounter <= 0 && viewModel.AlarmDisplayWindow && viewModel.AlarmStatus == AlarmStatus.Alert
                    && (!_hasBeenClosed || _lastAlarm != AlarmStatus.Alert))
                {
                    // The event may arrive off the UI thread, so label, color and visibility
                    // changes are posted to the main thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        _titleLabel.Text = AppResources.AlertMP;
                        _bodyLabel.Text = AppResources.OutsideBlockBoundary;
                        _headerContentView.SetDynamicResource(BackgroundColorProperty, "alarmColor");
                        _hasBeenClosed = false;
                        IsVisible = true;

                        if(AppModel.Instance.Settings.ALARM_MUTE == false)
                        _audioTimer.Change(0, AppModel.Instance.Settings.ALARM_REPEAT_INTERVAL * 1000);
                    });
                }
                else if (viewModel.AlarmSnoozeCounter <= 0 && viewModel.AlarmDisplayWindow && viewModel.AlarmStatus == AlarmStatus.Warning
                    && (!_hasBeenClosed || _lastAlarm != AlarmStatus.Warning))
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        var linearUnit = UnitUtility.GetLinearUnit(AppModel.Instance.Settings.MeasureLength_Unit);
                        var symbol = UnitUtility.GetUnitSymbol(AppModel.Instance.Settings.MeasureLength_Unit);
                        // ALARM_BUFFER is held in meters and converted to the user's length unit;
                        // the "0" format below rounds it to a whole number.
                        var distance = linearUnit.ConvertFrom(LinearUnits.Meters, AppModel.Instance.Settings.ALARM_BUFFER);

                        _titleLabel.Text = AppResources.Warning;
                        _bodyLabel.Text = $"{AppResources.YouAreWithIn} {distance:0} {symbol} {AppResources.OfTheBlockBoundary}";
                        _headerContentView.SetDynamicResource(BackgroundColorProperty, "warningColor");
                        _hasBeenClosed = false;
                        IsVisible = true;
                        if(AppModel.Instance.Settings.ALARM_MUTE == false)
                        _audioTimer.Change(0, AppModel.Instance.Settings.ALARM_REPEAT_INTERVAL * 1000);
                    });
                }
                else if (viewModel.AlarmStatus == AlarmStatus.Clear)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        _audioTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        this.IsVisible = false;
                        _hasBeenClosed = false;
                    });
                }
                else
                {
                    // Status is Warning or Alert but snoozed, outside the display window, or
                    // closed for the same status: hide and silence without clearing
                    // _hasBeenClosed, so a closed popup stays closed.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        _audioTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        this.IsVisible = false;
                    });
                }
            }

            _lastAlarm = viewModel.AlarmStatus;
        }

        /// <summary>
        /// Reads the current status on each tick, so the sound follows status changes; a tick with
        /// any other status plays nothing.
        /// </summary>
        private void AudioTimerTick(object state)
        {
            var viewModel = (BindingContext as MapViewModel);

            // Muting stops a sound that is already repeating.
            if (AppModel.Instance.Settings.ALARM_MUTE)
            {
                _audioTimer.Change(Timeout.Infinite, Timeout.Infinite);
                return;
            }

            if (viewModel.AlarmStatus == AlarmStatus.Warning)
            {
                AudioService.Instance.Play("audio-warning.mp3");
                // With repeat off the timer is stopped after this first play, making the sound
                // one-shot.
                if (AppModel.Instance.Settings.ALARM_REPEAT_WARNING == false)
                    _audioTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            else if (viewModel.AlarmStatus == AlarmStatus.Alert)
            {
                AudioService.Instance.Play("audio-alert.mp3");
                if (AppModel.Instance.Settings.ALARM_REPEAT_BOUNDARY == false)
                    _audioTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        void OnCloseTapped(object sender, EventArgs e)
        {
            _audioTimer.Change(Timeout.Infinite, Timeout.Infinite);
            // Keeps the popup hidden for the current status until the status changes or clears.
            _hasBeenClosed = true;
            IsVisible = false;
        }

        void OnSnoozeTapped(object sender, EventArgs e)
        {
            // The show conditions require the counter at or below zero, so adding 5 holds the
            // popup back until it is brought down again.
            _audioTimer.Change(Timeout.Infinite, Timeout.Infinite);
            (BindingContext as MapViewModel).AlarmSnoozeCounter += 5;
        }

        public void Dispose()
        {
            // Stops the timer and detaches from the view model so neither keeps calling into this
            // view.
            _audioTimer.Dispose();
            (BindingContext as MapViewModel).PropertyChanged -= MapWarningPopupView_PropertyChanged;
        }
    }
}
