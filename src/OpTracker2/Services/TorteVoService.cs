/*
 * Manages the app's link to a device reached over that device's own Wi-Fi network, through one
 * shared instance. Connect derives a network key from the SSID and asks WifiService to join. When
 * Wi-Fi reports connected, the service finds the phone's address on the device subnet, and
 * SocketManager connects to the address from settings and starts a local listener. SocketManager's
 * connection events switch between two timers: one polls for information and GPS data while
 * connected, and one retries while an SSID is stored. Replies and state changes are published
 * through MessagingCenter under the string keys declared first.
 */
using VALNENO.TorteVo.Communication.Data;
using VALNENO.TorteVo.Core.Business.TES.Configuration;
using VALNENO.TorteVo.Core.Enums.TES;
using VALNENO.TorteVo.DataManager.Business.TCP;
using Beldalor.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.Forms;

namespace OpTracker2.Services
{
    public class TorteVoService
    {
        /// <summary>
        /// These are message keys for MessagingCenter.Send, with this service as sender, and
        /// subscribers must use the same strings.
        /// </summary>
        public static string CONNECTED = "CONNECTED";
        public static string DISCONNECTED = "DISCONNECTED";
        public static string GPS_POSITION_UPDATE = "GPS_POSITION_UPDATE";
        public static string KPI_UPDATE = "KPI_UPDATE";
        public static string STOP_CODE_REQUESTED = "STOP_CODE_REQUESTED";

        public bool Connected { get; private set; }

        public static TorteVoService Instance => _instance;
        /// <summary>
        /// Built during type initialization, and the constructor is private, so the event
        /// subscriptions below are made once.
        /// </summary>
        private static readonly TorteVoService _instance = new TorteVoService();

        /// <summary>
        /// An empty value means no reconnection should be attempted; OnDisconnectedEvent checks
        /// this and Disconnect sets it.
        /// </summary>
        private string _torteVoSsid = string.Empty;
        private SocketManager _toTesMessageSender;
        private System.Timers.Timer _requestTimer;
        private System.Timers.Timer _reconnectTimer;

        private TorteVoService()
        {
            _toTesMessageSender = new SocketManager();
            // Fires every 5 s while connected, and each tick sends two requests half an interval
            // apart.
            _requestTimer = new System.Timers.Timer(5000)
            {
                AutoReset = true,
                Enabled = false
            };
            _requestTimer.Elapsed += TimedRequestTick;

            // Calls Connect every 15 s until OnNowConnectedEvent stops it or Disconnect stops it.
            _reconnectTimer = new System.Timers.Timer(15000)
            {
                AutoReset = true,
                Enabled = false
            };
            _reconnectTimer.Elapsed += ReconnectTick;

            // Wi-Fi join results drive socket setup; see WifiConnected.
            WifiService.WifiConnected += WifiConnected;

            _toTesMessageSender.OnNowConnectedEvent += OnNowConnectedEvent;
            _toTesMessageSender.OnDisconnectedEvent += OnDisconnectedEvent;
            _toTesMessageSender.OnMessageReceived += OnMessageReceived;
        }

        private async void WifiConnected(object sender, bool connected)
        {
            Metrics.LogEvent("WifiConnected", "connected", connected.ToString());

            if (connected)
            {
                // Waits up to about 10 s for an address on the device subnet to appear.
                var deviceIP = await GetDeviceIpAddress();
                Metrics.LogEvent("GetDeviceIpAddress", "localhost", deviceIP?.ToString());

                if (deviceIP != null)
                {
                    // The device address from settings is the remote end, and Parse throws
                    // FormatException if the setting is not a valid address.
                    var gateway = System.Net.IPAddress.Parse(Models.AppModel.Instance.Settings.TORTEVO_II_IP);
                    if (!InitSocketManager(deviceIP, gateway))
                    {
                        MessagingCenter.Send(this, DISCONNECTED);
                    }
                }
                else
                {
                    MessagingCenter.Send(this, DISCONNECTED);
                }
            }
            else
            {
                MessagingCenter.Send(this, DISCONNECTED);
            }
        }

        private void OnNowConnectedEvent()
        {
            Metrics.LogEvent("Called");

            // The SSID is saved only after a socket connection succeeds, so a later Reconnect
            // reuses a network that has worked.
            Models.AppModel.Instance.Settings.TORTEVO_II_SSID = this._torteVoSsid;
            Models.AppModel.Instance.SaveSettings();

            Connected = true;
            // The reconnect timer must stop here because each ReconnectTick calls Connect, which
            // would tear down this new session.
            _reconnectTimer.Stop();
            _requestTimer.Start();

            MessagingCenter.Send(this, CONNECTED);
        }

        private void OnDisconnectedEvent()
        {
            Metrics.LogEvent("Called");

            Connected = false;

            // An empty SSID means Disconnect was called on purpose, so no retry is scheduled.
            if (!string.IsNullOrWhiteSpace(_torteVoSsid))
                _reconnectTimer.Start();
            _requestTimer.Stop();

            MessagingCenter.Send(this, DISCONNECTED);
        }

        private void ReconnectTick(object sender, ElapsedEventArgs e)
        {
            Metrics.LogEvent("Called");

            // Runs on a timer thread, and Connect first drops any session that is still open.
            Connect(_torteVoSsid);
        }

        public void Reconnect()
        {
            // Does nothing when no SSID was saved by an earlier successful connection.
            if (!string.IsNullOrWhiteSpace(Models.AppModel.Instance.Settings.TORTEVO_II_SSID))
            {
                _torteVoSsid = Models.AppModel.Instance.Settings.TORTEVO_II_SSID;
                Connect(_torteVoSsid);
                // Retries start at once in case this first attempt fails, and a success stops
                // them.
                _reconnectTimer.Start();
            }
        }

        public async void Connect(string ssid)
        {
            Metrics.LogEvent("Called", "SSID", ssid);

            // Closes an existing session and allows it 2 s before joining again.
            if (_toTesMessageSender.IsConnected2BlackBox)
            {
                _toTesMessageSender.DisconnectClientAndServer();
                await Task.Delay(2000);
            }

            _torteVoSsid = ssid;
            // Only starts the Wi-Fi join; the socket opens later, when WifiService raises
            // WifiConnected.
            WifiService.ConnectToNetwork(ssid, GetTorteVoNetworkKey(ssid));
        }

        /// <summary>
        /// The first three parts of the device's address, which the phone's address on the
        /// device's network shares.
        /// </summary>
        private static string DeviceNetwork => Models.AppModel.Instance.Settings.TORTEVO_II_IP.Substring(0, Models.AppModel.Instance.Settings.TORTEVO_II_IP.LastIndexOf('.'));

        /// <summary>
        /// Hashes the SSID's ASCII bytes with MD5 (non-ASCII characters become '?') and writes the
        /// hash as 32 hex digits. It keeps the first 16 digits, which are the first 8 hash bytes,
        /// in lower case. A null SSID throws.
        /// </summary>
        private static string GetTorteVoNetworkKey(string ssid)
        {
            using (var alg = MD5.Create())
            {
                var asciiBytes = System.Text.Encoding.ASCII.GetBytes(ssid);
                var hashBytes = alg.ComputeHash(asciiBytes);

                var sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("X2"));
                }

                return sb.ToString().Substring(0, 16).ToLower();
            }
        }

        /// <summary>
        /// Drops the first four characters of the serial, so "ABCD1234" gives "TorteVo_1234". A
        /// serial shorter than four characters throws ArgumentOutOfRangeException.
        /// </summary>
        public static string GetTorteVoSsid(string serialNumber)
        {
            return "TorteVo_" + serialNumber.Substring(4);
        }

        /// <summary>
        /// Scans every interface's unicast addresses up to 10 times, 1 s apart. It returns the last
        /// address in a scan that contains DeviceNetwork, or null after ten scans with no match.
        /// </summary>
        private static async Task<IPAddress> GetDeviceIpAddress()
        {
            int attemptNumber = 0;

            while (attemptNumber < 10)
            {
                IPAddress deviceIP = null;
                string ipDebug = string.Empty;
                foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (UnicastIPAddressInformation ipInfo in netInterface.GetIPProperties().UnicastAddresses)
                    {
                        ipDebug += $"{ipInfo.Address.ToString()}, ";

                        // DeviceNetwork is the settings address cut at its last dot, so a.b.c.d
                        // gives a.b.c. A settings address with no dot makes Substring throw.
                        if (ipInfo.Address.ToString().Contains(DeviceNetwork))
                        {
                            deviceIP = ipInfo.Address;
                        }
                    }
                }

                // Logs every address seen in this scan, separated by commas.
                Metrics.LogEvent("IPAddresses", "IPAddresses", ipDebug);

                if (deviceIP != null)
                    return deviceIP;

                attemptNumber++;
                await Task.Delay(1000);
            }

            return null;
        }

        private void OnMessageReceived(VALNENO.TorteVo.DataManager.Business.TCP.SocketMessage message)
        {
            if (message.TesMessageType == TesMessageType.GpsPositionRequest)
            {
                // GPS replies are forwarded as the whole SocketMessage.
                MessagingCenter.Send(this, GPS_POSITION_UPDATE, message);
            }
            else if (message.TesMessageType == TesMessageType.StopCodeRequest)
            {
                // This is a direct cast, so a payload of any other type throws
                // InvalidCastException here.
                var stopCode = (StopCodeGetData)message.MessageData;
                MessagingCenter.Send(this, STOP_CODE_REQUESTED, stopCode);
            }
            else if (message.TesMessageType == TesMessageType.InformationDataRequest)
            {
                // A payload of another type gives null and sends nothing, as does an empty KPI
                // list. Only the first KPI entry is published.
                var informationData = message.MessageData as InformationData<KpiDataWifi>;
                KpiDataWifi kpi = informationData?.KpiDataList.FirstOrDefault();

                if (kpi != null)
                    MessagingCenter.Send(this, KPI_UPDATE, kpi);
            }
        }

        /// <summary>
        /// Returns true only when both addresses lie in DeviceNetwork, the connection succeeds and
        /// the listener starts. Any exception is swallowed and reported as false, which
        /// WifiConnected turns into a DISCONNECTED message.
        /// </summary>
        private bool InitSocketManager(IPAddress localhost, IPAddress gateway)
        {
            try
            {
                // The local listener uses port 10002, and the remote device endpoint uses port
                // 10001.
                IPEndPoint ipep2bb = new IPEndPoint(localhost, 10002);
                IPEndPoint ipep2Client = new IPEndPoint(gateway, 10001);

                _toTesMessageSender.DebugPrint("blackBox Ip Address=" + ipep2Client.Address.ToString());
                _toTesMessageSender.DebugPrint("local Ip Address=" + ipep2bb.Address.ToString());

                if (ipep2bb.Address.ToString().StartsWith(DeviceNetwork) && ipep2Client.Address.ToString().StartsWith(DeviceNetwork))
                {
                    if (_toTesMessageSender.Connect2BlackBox(ipep2Client, ipep2bb, true, 5000))
                    {
                        _toTesMessageSender.StartListener(ipep2bb);
                        return true;
                    }
                    else
                    {
                        // A failed attempt is closed so that a later retry starts from a
                        // disconnected state.
                        _toTesMessageSender.DisconnectClientAndServer();
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public void Disconnect()
        {
            // Clearing the saved SSID keeps Reconnect from reusing it on a later start.
            Models.AppModel.Instance.Settings.TORTEVO_II_SSID = String.Empty;
            Models.AppModel.Instance.SaveSettings();

            // Cleared before the socket closes, so any OnDisconnectedEvent that follows finds an
            // empty SSID and does not restart the reconnect timer.
            _torteVoSsid = string.Empty;
            _reconnectTimer.Stop();

            if (_toTesMessageSender != null)
                _toTesMessageSender.DisconnectClientAndServer();
        }

        /// <summary>
        /// Runs on a timer thread and sends nothing while disconnected. With the 5000 ms interval,
        /// the GPS request follows the information request by 2500 ms.
        /// </summary>
        private async void TimedRequestTick(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (_toTesMessageSender.IsConnected2BlackBox)
            {
                _toTesMessageSender.SendMessage(TesMessageType.InformationDataRequest, new byte[0]);
                await Task.Delay(TimeSpan.FromMilliseconds(_requestTimer.Interval / 2));
                _toTesMessageSender.SendMessage(TesMessageType.GpsPositionRequest, new byte[0]);
            }
        }

        /// <summary>
        /// A stopCodeRequestID of -1 sends a code with no request ID, and any other value answers
        /// that request. True means the message was handed to SendMessage while connected, not that
        /// the device acknowledged it. Convert.ToUInt16 throws OverflowException outside 0 to
        /// 65535.
        /// </summary>
        public bool SendStopCode(int stopCode, int stopCodeRequestID = -1)
        {
            {
                if (_toTesMessageSender.IsConnected2BlackBox)
                {
                    if (stopCodeRequestID == -1)
                        _toTesMessageSender.SendMessage(TesMessageType.StopCodeSet, new StopCodeSetData(Convert.ToUInt16(stopCode)));
                    else
                        _toTesMessageSender.SendMessage(TesMessageType.StopCodeSet, new StopCodeSetData(stopCodeRequestID, Convert.ToUInt16(stopCode)));

                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Uses the same connection check and the same 0 to 65535 range as SendStopCode.
        /// </summary>
        public bool SendActivityCode(int codeData)
        {
            {
                if (_toTesMessageSender.IsConnected2BlackBox)
                {
                    _toTesMessageSender.SendMessage(TesMessageType.ActivityCodeSet, new ActivityCodeData(Convert.ToUInt16(codeData)));

                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Sends the login query with no connection check first, and returns true only when a
        /// non-null AckSuccessData comes back.
        /// </summary>
        public bool SendOperatorStartCode(uint operatorCode, bool newShift)
        {
            var response = _toTesMessageSender.SendQuery<AckSuccessData>(TesMessageType.LogInEvent, new LoginEvent(operatorCode, newShift).ToByteArray());
            return (response != null);
        }

        public WorkingInfoData SendWorkingInfoRequest()
        {
            // Returns whatever SendQuery returns, including null.
            return _toTesMessageSender.SendQuery<WorkingInfoData>(TesMessageType.WorkingInfoDataRequest, new byte[0]);
        }

        public List<CodesInfo> RetreiveStopCodeList()
        {
            // Returns null when the query gives no response; otherwise returns the device's list.
            CodesList response = _toTesMessageSender.SendQuery<CodesList>(TesMessageType.StopCodeListDataRequest, new byte[0]);
            if (response != null)
                return response.codesList;
            return null;
        }

        public List<CodesInfo> RetreiveActivityCodeList()
        {
            // Same as RetreiveStopCodeList, but for activity codes.
            CodesList response = _toTesMessageSender.SendQuery<CodesList>(TesMessageType.ActivityCodeListDataRequest, new byte[0]);
            if (response != null)
                return response.codesList;
            return null;
        }
    }
}
