/*
 * Drives a popup in which the user joins a TorteVo device's Wifi network, either by picking an
 * SSID from a scanned list or by typing a nine-digit serial number from which TorteVoService
 * derives the SSID. On Android and UWP the view model subscribes to WifiService scan results and
 * rebuilds the bound list of TorteVoNetworkModel rows each time results arrive; on iOS no scan
 * runs. A connection attempt disables the buttons, stops scanning and hands the SSID to
 * TorteVoService. Its CONNECTED and DISCONNECTED messages, received through MessagingCenter, then
 * restore the controls and restart scanning. Cancel, or Ok once connected, closes the popup and
 * detaches from the scanner.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Input;
using OpTracker2.Internationalization;
using OpTracker2.Services;
using Rg.Plugins.Popup.Services;
using Serilog;
using Xamarin.Forms;

namespace OpTracker2.TorteVoII
{
    /// <summary>
    /// The main view model for the Wifi Settings popup, which allows connection to client devices via Wifi.
    /// </summary>
    public class TorteVoWifiViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Cancel starts enabled so the popup can be closed before any attempt; Ok starts disabled
        /// until SerialNumber is assigned through its setter.
        /// </summary>
        bool _isCancelButtonActive = true;
        string _serialNumber = "190715384";
        string _selectedSsid;
        bool _isDeviceiOS;
        bool _isDeviceAndroidOrUwp;
        bool _isOkButtonActive;
        bool _isConnecting;
        /// <summary>
        /// Starts as an empty list so the view has a non-null source before the first scan result.
        /// </summary>
        List<TorteVoNetworkModel> _wifiNetworks = new List<TorteVoNetworkModel>();
        bool _isConnected;
        /// <summary>
        /// Stays true until the first non-null scan result arrives, which on iOS never happens
        /// because no scan is started there.
        /// </summary>
        bool _isSearchingForNetworks = true;
        bool _isNetworkListVisible = true;
        string _connectedSsid;

        // Properties
        public bool IsDeviceiOS
        {
            get
            {
                return _isDeviceiOS;
            }
            set
            {
                _isDeviceiOS = value;
                // After this setter runs the two platform flags are opposite; the constructor
                // relies on this before it tests _isDeviceAndroidOrUwp.
                IsDeviceAndroidOrUwp = !value;
                OnPropertyChanged(nameof(IsDeviceiOS));
            }
        }

        public bool IsDeviceAndroidOrUwp
        {
            get
            {
                return _isDeviceAndroidOrUwp;
            }
            set
            {
                _isDeviceAndroidOrUwp = value;
                OnPropertyChanged(nameof(IsDeviceAndroidOrUwp));
            }
        }

        public bool IsCancelButtonActive
        {
            get
            {
                return _isCancelButtonActive;
            }
            set
            {
                _isCancelButtonActive = value;
                OnPropertyChanged(nameof(IsCancelButtonActive));
            }
        }

        public bool IsOkButtonActive
        {
            get
            {
                return _isOkButtonActive;
            }
            set
            {
                _isOkButtonActive = value;
                OnPropertyChanged(nameof(IsOkButtonActive));
            }
        }

        public string SerialNumber
        {
            get
            {
                return _serialNumber;
            }
            set
            {
                _serialNumber = value;
                // Each assignment revalidates: "123456789" enables Ok, while "12345" or
                // "12345678A" disables it. The backing field is written first because
                // ValidateSerialNumber reads it.
                IsOkButtonActive = ValidateSerialNumber();
                OnPropertyChanged(nameof(SerialNumber));
            }
        }

        public bool IsConnecting
        {
            get
            {
                return _isConnecting;
            }
            set
            {
                _isConnecting = value;
                OnPropertyChanged(nameof(IsConnecting));
            }
        }

        public List<TorteVoNetworkModel> WifiNetworks
        {
            get
            {
                return _wifiNetworks;
            }
            set
            {
                // The view sees new rows only when the list is replaced and not mutated, and
                // WifiServiceReceived assigns a fresh list on each result.
                _wifiNetworks = value;
                OnPropertyChanged(nameof(WifiNetworks));
            }
        }

        public bool IsConnected
        {
            get
            {
                return _isConnected;
            }
            set
            {
                _isConnected = value;
                OnPropertyChanged(nameof(IsConnected));
            }
        }

        public bool IsSearchingForNetworks
        {
            get
            {
                return _isSearchingForNetworks;
            }
            set
            {
                _isSearchingForNetworks = value;
                OnPropertyChanged(nameof(IsSearchingForNetworks));
            }
        }

        public bool IsNetworkListVisible
        {
            get
            {
                return _isNetworkListVisible;
            }
            set
            {
                _isNetworkListVisible = value;
                OnPropertyChanged(nameof(IsNetworkListVisible));
            }
        }

        public string ConnectedSsid
        {
            get
            {
                return _connectedSsid;
            }
            set
            {
                _connectedSsid = value;
                OnPropertyChanged(nameof(ConnectedSsid));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<string> OkEvent;

        public ICommand CancelCommand { get; private set; }
        public ICommand OkCommand { get; private set; }
        public ICommand ConnectCommand { get; private set; }

        public TorteVoWifiViewModel()
        {
            // Must run before the platform check below, because this setter is what fills
            // _isDeviceAndroidOrUwp.
            IsDeviceiOS = CheckRuntimePlatform();

            if (_isDeviceAndroidOrUwp)
            {
                // The handler is attached before the scan starts; each later stop of scanning
                // detaches it and each restart attaches it again.
                WifiService.WifiManager.WifiNetworkResults += WifiServiceReceived;
                WifiService.ScanForNetworks();
            }

            // Read at construction and again on each connection. The list marks as connected the
            // entry whose SSID matches this value.
            ConnectedSsid = WifiService.GetSsid();

            CancelCommand = new Command(Cancel);
            OkCommand = new Command(Ok);
            ConnectCommand = new Command((selectedNetwork) =>
            {
                TorteVoNetworkModel model = selectedNetwork as TorteVoNetworkModel;
                // The command parameter must be an TorteVoNetworkModel. Tapping the network that is
                // already connected does nothing.
                if (!model.Connected)
                {
                    ConnectToNetwork(model.Ssid);
                }
            });

            // Connected and Disconnected run on messages from TorteVoService and are the only
            // places that clear IsConnecting after ConnectToNetwork sets it.
            MessagingCenter.Subscribe<TorteVoService>(this, TorteVoService.CONNECTED, Connected);
            MessagingCenter.Subscribe<TorteVoService>(this, TorteVoService.DISCONNECTED, Disconnected);
        }

        /// <summary>
        /// Raises the PropertyChanged event to set up databinding for UI elements to this VM
        /// </summary>
        /// <param name="propertyName">the auto-filled property name, from nameof(PropertyName)</param>
        void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Checks whether the app is running on iOS.
        /// </summary>
        /// <returns><c>true</c>, if runtime platform is iOS, <c>false</c> otherwise.</returns>
        bool CheckRuntimePlatform()
        {
            return Device.RuntimePlatform == Device.iOS;
        }

        /// <summary>
        /// Closes the top popup only when one is open. Detaching from scan results is harmless on
        /// iOS, where removing a handler that was never added does nothing.
        /// </summary>
        void Cancel()
        {
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                PopupNavigation.Instance.PopAsync();
                WifiService.WifiManager.WifiNetworkResults -= WifiServiceReceived;

                if (IsDeviceAndroidOrUwp)
                {
                    WifiService.StopScanForNetworks();
                }
            }
        }

        void Ok()
        {
            // Ok has two roles: once connected it closes the popup the same way Cancel does, and
            // otherwise it starts a connection from the serial number.
            if (_isConnected)
            {
                if (PopupNavigation.Instance.PopupStack.Count > 0)
                {
                    PopupNavigation.Instance.PopAsync();
                    WifiService.WifiManager.WifiNetworkResults -= WifiServiceReceived;

                    if (IsDeviceAndroidOrUwp)
                    {
                        WifiService.StopScanForNetworks();
                    }
                }
            }
            else
            {
                ConnectToNetwork();
            }
        }

        /// <summary>
        /// Puts the view into its connecting state, with the spinner on, the list hidden and both
        /// buttons disabled. It also stops scanning so the list is not rebuilt mid-attempt. The
        /// outcome arrives later through the Connected or Disconnected message, not from this call.
        /// </summary>
        void ConnectToNetwork(string ssid = null)
        {
            IsConnecting = true;
            IsNetworkListVisible = false;
            IsOkButtonActive = false;
            IsCancelButtonActive = false;

            if (IsDeviceAndroidOrUwp)
            {
                WifiService.StopScanForNetworks();
                WifiService.WifiManager.WifiNetworkResults -= WifiServiceReceived;
            }

            // if no SSID is passed, the SSID is derived from the serial number
            if (ssid == null)
            {
                // ConnectCommand passes the tapped row's SSID, while Ok passes nothing, so the
                // typed serial number is used.
                ssid = TorteVoService.GetTorteVoSsid(_serialNumber);
            }

            _selectedSsid = ssid;
            TorteVoService.Instance.Connect(ssid);
        }

        async void Connected(TorteVoService service)
        {
            // Cancel stays disabled after a successful connection, which leaves Ok, which now
            // closes the popup, as the way out.
            IsConnected = true;
            IsConnecting = false;
            IsOkButtonActive = true;
            IsCancelButtonActive = false;
            // The current SSID is read before scanning resumes, so rows built from the next
            // results mark the newly joined network as connected.
            ConnectedSsid = WifiService.GetSsid();

            if (IsDeviceAndroidOrUwp)
            {
                WifiService.ScanForNetworks();
                WifiService.WifiManager.WifiNetworkResults += WifiServiceReceived;

                IsNetworkListVisible = true;
            }
        }

        async void Disconnected(TorteVoService service)
        {
            // IsConnecting separates a failed attempt from the loss of an established connection.
            // Only a failure shows the alert, and the list is restored only after the user
            // dismisses it.
            if (IsConnecting)
            {
                await Application.Current.MainPage.DisplayAlert("Error", "Failed to connect to device.", "OK");

                // The list, scanning and results that the attempt stopped come back, so another
                // network can be chosen.
                if (IsDeviceAndroidOrUwp)
                {
                    WifiService.WifiManager.WifiNetworkResults += WifiServiceReceived;
                    WifiService.ScanForNetworks();
                    IsNetworkListVisible = true;
                }
            }

            // Both paths end with the connecting state cleared and both buttons enabled, ready for
            // another attempt.
            IsConnected = false;
            IsConnecting = false;
            IsOkButtonActive = true;
            IsCancelButtonActive = true;
        }

        void WifiServiceReceived(object sender, List<string> networks)
        {
            // A null result is ignored and leaves the searching indicator on; an empty list clears
            // the indicator and shows no rows.
            if (networks != null)
            {
                IsSearchingForNetworks = false;
                IsNetworkListVisible = true;

                // Only SSIDs starting with "TorteVo_" are kept, and the index is counted after
                // filtering. For example, ["Home", "TorteVo_A", "TorteVo_B"] gives TorteVo_A index 0 and
                // TorteVo_B index 1, so row colours keep alternating.
                WifiNetworks = networks.Where(i => i.StartsWith("TorteVo_")).Select(
                    (v, i) =>
                    new TorteVoNetworkModel
                    {
                        Ssid = v,
                        Connected = ConnectedSsid == v,
                        ListIndex = i,
                    }).ToList();
            }
        }

        bool ValidateSerialNumber()
        {
            // The pattern accepts only digits and the length check requires exactly nine
            // characters, so any other length or any non-digit character fails.
            Regex reg = new Regex(@"^[0-9]+$");
            return _serialNumber.Length == 9 && reg.IsMatch(_serialNumber);
        }
    }

    /// <summary>
    /// Item of the Wifi network list<BR />
    /// Contains view-specific colors, based on the value of ListIndex.
    /// </summary>
    public class TorteVoNetworkModel
    {
        /// <summary>
        /// WifiServiceReceived sets Connected and ListIndex on each row once, when it builds the
        /// rows for a scan result.
        /// </summary>
        bool _connected;
        int _listIndex;

        public string Ssid { get; set; }
        public bool Connected { get { return _connected; } set { _connected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Connected")); } }
        public int ListIndex
        {
            get
            {
                return _listIndex;
            }
            set
            {
                _listIndex = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ListIndex"));
                // BackgroundColor is computed from ListIndex, so its change is raised here as
                // well.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BackgroundColor"));
            }
        }

        /// <summary>
        /// Even indices use inactiveColor and odd ones backgroundColor, so indices 0, 1 and 2 give
        /// inactive, background and inactive. Both keys are looked up in the application resources
        /// each time the getter runs.
        /// </summary>
        public Color BackgroundColor { get { return (ListIndex % 2 == 0 ? (Color)Application.Current.Resources["inactiveColor"] : (Color)Application.Current.Resources["backgroundColor"]); } }
        /// <summary>
        /// The connected row's text is grey, and every other row uses foregroundColor from the
        /// application resources.
        /// </summary>
        public Color ConnectTextColor { get { return Connected ? Color.Gray : (Color)Application.Current.Resources["foregroundColor"]; } }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
