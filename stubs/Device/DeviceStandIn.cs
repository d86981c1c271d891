// Stands in for the TorteVo II on-board device. It listens for the phone on port 10001, connects
// back to the phone's address on port 10002 for its pushes, answers position, KPI, code-list,
// login and working-info requests, records the codes and logins it is sent, and pushes stop-code
// requests. Its position moves along a short forest road in Värmland, Sweden.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using VALNENO.Lib.GIS;
using VALNENO.TorteVo.Communication.Data;
using VALNENO.TorteVo.Core.Business.Navigation;
using VALNENO.TorteVo.Core.Business.TES.Configuration;
using VALNENO.TorteVo.Core.Enums.TES;
using VALNENO.TorteVo.DataManager.Business.TCP;

namespace TorteVoStandIn
{
    public class DeviceStandIn
    {
        public const int DevicePort = 10001;
        public const int PhonePort = 10002;
        private const double SpeedMs = 1.5;
        private const float FuelRateLh = 12.5f;

        // WGS84 longitude, latitude; the machine drives round this loop.
        private static readonly double[][] Route =
        {
            new[] { 13.3520, 60.1050 },
            new[] { 13.3585, 60.1068 },
            new[] { 13.3630, 60.1041 },
            new[] { 13.3561, 60.1019 }
        };

        private readonly IPAddress _address;
        private readonly Dictionary<string, List<CodesInfo>> _codes;
        private TcpListener _listener;
        private TcpClient _phone;
        private TcpClient _push;
        private DateTime _started;
        private int _requestId;

        public DeviceStandIn(string address = "127.0.0.1")
        {
            _address = IPAddress.Parse(address);
            _codes = JsonConvert.DeserializeObject<Dictionary<string, List<CodesInfo>>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "codes.json")));
        }

        public ConcurrentQueue<StopCodeSetData> StopCodes { get; } = new ConcurrentQueue<StopCodeSetData>();

        public ConcurrentQueue<ActivityCodeData> ActivityCodes { get; } = new ConcurrentQueue<ActivityCodeData>();

        public ConcurrentQueue<LoginEvent> Logins { get; } = new ConcurrentQueue<LoginEvent>();

        /// <summary>
        /// A line for each message received and each connection.
        /// </summary>
        public event Action<string> Received;

        public void Start()
        {
            _started = DateTime.UtcNow;
            _listener = new TcpListener(_address, DevicePort);
            _listener.Start();
            Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        var phone = _listener.AcceptTcpClient();
                        Task.Run(() => Serve(phone));
                    }
                }
                catch (SocketException)
                {
                }
            });
        }

        public void Stop()
        {
            _listener.Stop();
            _phone?.Dispose();
            _push?.Dispose();
        }

        /// <summary>
        /// Pushes a StopCodeGetData with a new request id and the current time; false when no
        /// phone is connected.
        /// </summary>
        public bool PushStopCodeRequest()
        {
            var push = _push;
            var request = new StopCodeGetData { StopID = (ushort)Interlocked.Increment(ref _requestId), StoppedSince = DateTime.Now };
            try
            {
                Send(push.GetStream(), TesMessageType.StopCodeRequest, request.ToByteArray());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void Serve(TcpClient phone)
        {
            _phone?.Dispose();
            _phone = phone;
            var phoneAddress = ((IPEndPoint)phone.Client.RemoteEndPoint).Address;
            Received?.Invoke("phone connected from " + phoneAddress);
            Task.Run(() => ConnectBack(phoneAddress));
            try
            {
                var stream = phone.GetStream();
                while (true)
                {
                    var message = SocketMessage.Read(stream);
                    if (message != null)
                    {
                        Answer(stream, message);
                    }
                }
            }
            catch (Exception e)
            {
                phone.Dispose();
                Received?.Invoke("phone disconnected: " + e.Message);
            }
        }

        private void ConnectBack(IPAddress phoneAddress)
        {
            // The phone starts its listener just after its connection is accepted.
            for (int attempt = 0; attempt < 50; attempt++)
            {
                try
                {
                    var push = new TcpClient(phoneAddress.AddressFamily);
                    push.Connect(phoneAddress, PhonePort);
                    _push?.Dispose();
                    _push = push;
                    Received?.Invoke("connected back to " + phoneAddress + ":" + PhonePort);
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private void Answer(Stream stream, SocketMessage message)
        {
            var type = message.TesMessageType;
            var payload = message.Payload;
            string text = type.ToString();
            switch (type)
            {
                case TesMessageType.GpsPositionRequest:
                    var position = new GpsPositionStateInfo { CurrentUnfilteredGpsPoint = PointAt(Elapsed()), LastGpsPointFiltered = PointAt(Elapsed()) };
                    Send(stream, type, position.ToByteArray());
                    text += ": " + position.CurrentUnfilteredGpsPoint;
                    break;
                case TesMessageType.InformationDataRequest:
                    var kpi = new InformationData<KpiDataWifi>();
                    kpi.KpiDataList.Add(Kpi(Elapsed()));
                    Send(stream, type, kpi.ToByteArray());
                    break;
                case TesMessageType.StopCodeListDataRequest:
                case TesMessageType.ActivityCodeListDataRequest:
                    var list = new CodesList { codesList = _codes[type == TesMessageType.StopCodeListDataRequest ? "stop" : "activity"] };
                    Send(stream, type, list.ToByteArray());
                    break;
                case TesMessageType.LogInEvent:
                    var login = new LoginEvent();
                    login.FromByteArray(payload);
                    Logins.Enqueue(login);
                    Send(stream, type, new byte[0]);
                    text += $": operator {login.OperatorCode}, new shift {login.NewShift}";
                    break;
                case TesMessageType.WorkingInfoDataRequest:
                    Send(stream, type, new byte[0]);
                    break;
                case TesMessageType.StopCodeSet:
                    var stop = new StopCodeSetData();
                    stop.FromByteArray(payload);
                    StopCodes.Enqueue(stop);
                    text += $": code {stop.Code}, request {stop.RequestId}";
                    break;
                case TesMessageType.ActivityCodeSet:
                    var activity = new ActivityCodeData();
                    activity.FromByteArray(payload);
                    ActivityCodes.Enqueue(activity);
                    text += $": code {activity.Code}";
                    break;
            }
            Received?.Invoke(text);
        }

        private static void Send(Stream stream, TesMessageType type, byte[] payload)
        {
            var frame = new SocketMessage(type, payload).ToFrame();
            lock (stream)
            {
                stream.Write(frame, 0, frame.Length);
            }
        }

        private double Elapsed() => (DateTime.UtcNow - _started).TotalSeconds;

        private static KpiDataWifi Kpi(double seconds)
        {
            return new KpiDataWifi
            {
                UtilisationPercent = 80,
                LogginTimeSec = (uint)seconds,
                WorkingTimeSec = (uint)(seconds * 0.8),
                RecorderTimeSec = (uint)seconds,
                RollingTimerSec = (uint)(seconds * 0.6),
                EngineTimeSec = (uint)(seconds * 0.9),
                GpsFiltred = PointAt(seconds),
                DistanceOffKMeters = (float)(seconds * SpeedMs / 1000),
                Fuel = (float)(seconds * 0.9 * FuelRateLh / 3600),
                FuelRate = FuelRateLh
            };
        }

        private static GPSPointStateInfo PointAt(double seconds)
        {
            var legs = Route.Select((a, i) => Metres(a, Route[(i + 1) % Route.Length])).ToArray();
            double left = seconds * SpeedMs % legs.Sum();
            int leg = 0;
            while (leg < legs.Length - 1 && left > legs[leg])
            {
                left -= legs[leg++];
            }
            var from = Route[leg];
            var to = Route[(leg + 1) % Route.Length];
            double f = Math.Min(left / legs[leg], 1);
            return new GPSPointStateInfo
            {
                X = from[0] + f * (to[0] - from[0]),
                Y = from[1] + f * (to[1] - from[1]),
                Z = 210,
                TimeTag = DateTime.Now,
                State = { DGPS_Age = 1, HDOP = 0.9f, PrecisionRadius = 2.5, SatelliteCount = 11, Status = 2 }
            };
        }

        private static double Metres(double[] a, double[] b)
        {
            double dx = (b[0] - a[0]) * 111320 * Math.Cos(a[1] * Math.PI / 180);
            double dy = (b[1] - a[1]) * 110574;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
