/*
 * View model for a selection view where the user picks either a stop code or an activity code,
 * which is then sent through TorteVoService. SetMode must run first: it chooses the mode from a
 * code type string and fills the title, visibility flags and code list. In stop mode it also
 * starts a one-second timer that keeps Duration measured from StoppedSince. A tapped code goes to
 * the stop or activity send call, depending on the mode SetMode chose. Close then stops the timer
 * and asks the top modal MapPage to hide the view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows.Input;
using VALNENO.TorteVo.Core.Business.TES.Configuration;
using Beldalor.Utils;
using OpTracker2.Pages;
using OpTracker2.Services;
using Serilog;
using Xamarin.Forms;

namespace OpTracker2.ViewModel {
	public class ActivityStopCodeViewModel : INotifyPropertyChanged {

		/// <summary>
		/// Ticks every second while running. Only SetMode (stop mode) starts it, and only Close
		/// stops it.
		/// </summary>
		private Timer _stopedTimer;
		/// <summary>
		/// SetMode resets this to -1 on each stop-mode entry, and CodeTapped sends it along with
		/// every stop code.
		/// </summary>
		public int StopID { get; set; } = -1;

		/// <summary>
		/// Set by SetMode and read by CodeTapped to choose between the stop and activity send
		/// calls.
		/// </summary>
		bool _isStopCode;

		public string Title {
			get {
				return _title;
			}
			set {
				SetProperty<string>(ref _title, value, nameof(Title));
			}
		}

		bool _isCloseVisible;
		public bool IsCloseVisible {
			get {
				return _isCloseVisible;
			}
			set {
				SetProperty<bool>(ref _isCloseVisible, value, nameof(IsCloseVisible));
			}
		}

		bool _isSubHeaderVisible;
		public bool IsSubHeaderVisible {
			get {
				return _isSubHeaderVisible;
			}
			set {
				SetProperty<bool>(ref _isSubHeaderVisible, value, nameof(IsSubHeaderVisible));
			}
		}

		DateTime _stoppedSince;
		public DateTime StoppedSince {
			get {
				return _stoppedSince;
			}
			set {
				SetProperty<DateTime>(ref _stoppedSince, value, nameof(StoppedSince));
			}
		}

		TimeSpan _duration;
		public TimeSpan Duration {
			get {
				return _duration;
			}
			set {
				SetProperty<TimeSpan>(ref _duration, value, nameof(Duration));
			}
		}

		List<CodesInfo> _codeList;
		public List<CodesInfo> CodeList {
			get {
				return _codeList;
			}
			set {
				SetProperty<List<CodesInfo>>(ref _codeList, value, nameof(CodeList));
			}
		}
		public ICommand CloseCommand { get; private set; }
		public ICommand CodeTappedCommand { get; private set; }

		public event PropertyChangedEventHandler PropertyChanged;

		void OnPropertyChanged([CallerMemberName] string propertyName = "") {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
		public ActivityStopCodeViewModel() {
			// The command parameter must be a uint. It is cast to int before sending, so values
			// above int.MaxValue become negative.
			CodeTappedCommand = new Command<uint>(code => CodeTapped((int)code));
			CloseCommand = new Command(Close);

			_stopedTimer = new Timer(1000) { AutoReset = true, Enabled = false };
			_stopedTimer.Elapsed += StopedTimerElapsed;
		}

		private void StopedTimerElapsed(object sender, ElapsedEventArgs e) {
			// Elapsed fires on a thread pool thread, so this change notification is raised off the
			// UI thread. For example, starting at 10:00:00 and ticking at 10:00:05 gives 00:00:05.
			Duration = DateTime.Now - StoppedSince;
		}

		string _title;

		private void CodeTapped(int code) {
			Metrics.LogEvent($"Code entered, is stopcode:{_isStopCode}", "code", code.ToString());
			if (_isStopCode) {
				// The alert is posted to the main thread because it touches the UI. Close below
				// runs without waiting for it.
				if (!TorteVoService.Instance.SendStopCode(code, StopID)) {
					Device.BeginInvokeOnMainThread(async () => {
						await Application.Current.MainPage.DisplayAlert("Device Failure",
							"Failed to send code to device.",
							Internationalization.Resources.AppResources.OK);
					});
				}
			}
			else {
				if (!TorteVoService.Instance.SendActivityCode(code)) {
					Device.BeginInvokeOnMainThread(async () => {
						await Application.Current.MainPage.DisplayAlert("Device Failure",
							"Failed to send code to device.",
							Internationalization.Resources.AppResources.OK);
					});
				}
			}
			// Runs whether or not the send succeeded.
			Close();            
		}

		public bool SetMode(string codeType, bool isAuto = false) {
			try {
				// Matching is a case-sensitive substring test, and "Stop" is checked first, so a
				// type containing both words selects stop mode.
				if (codeType.Contains("Stop")) {
					_isStopCode = true;
					StopID = -1;
					Title = Internationalization.Resources.AppResources.StopCodeSelection;
					IsSubHeaderVisible = isAuto;
					IsCloseVisible = !isAuto;
					CodeList = TorteVoService.Instance.RetreiveStopCodeList();
					// Returning here leaves the title and flags already changed, and the timer not
					// started.
					if (CodeList == null) {
					    return false;
                    }
					// Duration stays zero until the first tick, about one second after the timer
					// starts.
					Duration = TimeSpan.Zero;
					StoppedSince = DateTime.Now;
					_stopedTimer.Start();
				}
				else if (codeType.Contains("Activity")) {
					_isStopCode = false;
					Title = Internationalization.Resources.AppResources.ActivitySelection;
					IsSubHeaderVisible = false;
					IsCloseVisible = !isAuto;
					CodeList = TorteVoService.Instance.RetreiveActivityCodeList();
					if (CodeList == null) {
					    return false;
                    }
				}
				else {
					_isStopCode = false;
					Title = Internationalization.Resources.AppResources.NoCodeSelected;
					IsSubHeaderVisible = false;
					IsCloseVisible = true;
					CodeList = null;
				}
			} catch (Exception error) {
				Metrics.TrackError(error);
				return false;
			}
                // The fallback branch also reaches this, so an unrecognised type returns true with
                // a null CodeList.
                return true;
		}
	
		private void Close() {
			_stopedTimer.Stop();
			var nav = Application.Current.MainPage.Navigation;
			if (nav != null) {
				// The view is hidden only when the topmost modal page is a MapPage. Otherwise only
				// the timer stop has any effect.
				var last = nav.ModalStack.Last();
				// close this selection view
				if (last is MapPage) {
					(last as MapPage).ToggleASCodeView("");
				}
			}
		}

		/// <summary>
		///  This method sets a member variable and calls OnPropertychanged when dataMember != value, returns false otherwise
		/// </summary>
		/// <typeparam name="T">member data type</typeparam>
		/// <param name="dataMember">member variable</param>
		/// <param name="value">value to be set to member</param>
		/// <param name="propertyName">OnPropertyChange object</param>
		private bool SetProperty<T>(ref T dataMember, T value,
		                            [CallerMemberName] string propertyName = null) {
			// List properties compare by reference, so assigning a new list with the same items
			// still raises PropertyChanged.
			if (Equals(dataMember, value)) {
				return false;
			}
			dataMember = value;
			OnPropertyChanged(propertyName);
			return true;
		}
	}
}
