// Part of the VALNENO device library (written for this project): the phone's TCP link to the
// TorteVo device. Requests go out on a client connection to the device (port 10001), which also
// carries the answers; the device connects back to the phone's listener (port 10002) for what it
// pushes. An answer has the type of its request (see SocketMessage for the frame). Events are
// raised on the socket threads.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using VALNENO.TorteVo.Communication.Data;
using VALNENO.TorteVo.Core.Enums.TES;

namespace VALNENO.TorteVo.DataManager.Business.TCP
{
    public class SocketManager
    {
        private const int QueryTimeoutMs = 3000;
        private readonly object _lock = new object();
        private readonly Dictionary<TesMessageType, TaskCompletionSource<SocketMessage>> _queries = new Dictionary<TesMessageType, TaskCompletionSource<SocketMessage>>();
        private TcpClient _client;
        private TcpClient _pushClient;
        private TcpListener _listener;

        /// <summary>
        /// Raised when the device has connected back to the listener: both channels are up.
        /// </summary>
        public event Action OnNowConnectedEvent;

        /// <summary>
        /// Raised once when an open link ends: a channel fails, the device closes it, or
        /// DisconnectClientAndServer closes it.
        /// </summary>
        public event Action OnDisconnectedEvent;

        /// <summary>
        /// Raised for each message that does not answer a waiting SendQuery.
        /// </summary>
        public event Action<SocketMessage> OnMessageReceived;

        public bool IsConnected2BlackBox => _client != null;

        public void DebugPrint(string text)
        {
            Debug.WriteLine("SocketManager: " + text);
        }

        /// <summary>
        /// Connects to the device within timeoutMs; with bindToLocal the connection leaves from the
        /// local endpoint's address.
        /// </summary>
        public bool Connect2BlackBox(IPEndPoint blackBox, IPEndPoint local, bool bindToLocal, int timeoutMs)
        {
            var client = bindToLocal ? new TcpClient(new IPEndPoint(local.Address, 0)) : new TcpClient(blackBox.AddressFamily);
            bool connected;
            try
            {
                connected = client.ConnectAsync(blackBox.Address, blackBox.Port).Wait(timeoutMs);
            }
            catch (AggregateException e)
            {
                DebugPrint("connect failed: " + e.InnerException?.Message);
                connected = false;
            }
            if (!connected)
            {
                client.Dispose();
                return false;
            }
            lock (_lock)
            {
                _client = client;
            }
            Task.Run(() => Read(client));
            return true;
        }

        public void StartListener(IPEndPoint local)
        {
            var listener = new TcpListener(local);
            listener.Start();
            lock (_lock)
            {
                _listener = listener;
            }
            Task.Run(() =>
            {
                TcpClient push;
                try
                {
                    push = listener.AcceptTcpClient();
                }
                catch (Exception e)
                {
                    DebugPrint("listener stopped: " + e.Message);
                    return;
                }
                lock (_lock)
                {
                    if (_listener != listener)
                    {
                        push.Dispose();
                        return;
                    }
                    _pushClient = push;
                }
                OnNowConnectedEvent?.Invoke();
                Read(push);
            });
        }

        public void SendMessage(TesMessageType type, IByteArraySerializer data)
        {
            SendMessage(type, data.ToByteArray());
        }

        public void SendMessage(TesMessageType type, byte[] payload)
        {
            var client = _client;
            if (client == null)
            {
                return;
            }
            var frame = new SocketMessage(type, payload).ToFrame();
            try
            {
                lock (client)
                {
                    client.GetStream().Write(frame, 0, frame.Length);
                }
            }
            catch (Exception e)
            {
                DebugPrint("send failed: " + e.Message);
            }
        }

        /// <summary>
        /// Sends the request and waits for the answer of the same type; null without a link or when
        /// none comes within QueryTimeoutMs.
        /// </summary>
        public T SendQuery<T>(TesMessageType type, byte[] payload) where T : class
        {
            if (!IsConnected2BlackBox)
            {
                return null;
            }
            var answer = new TaskCompletionSource<SocketMessage>();
            lock (_lock)
            {
                _queries[type] = answer;
            }
            SendMessage(type, payload);
            if (answer.Task.Wait(QueryTimeoutMs))
            {
                return answer.Task.Result.MessageData as T;
            }
            lock (_lock)
            {
                if (_queries.GetValueOrDefault(type) == answer)
                {
                    _queries.Remove(type);
                }
            }
            return null;
        }

        public void DisconnectClientAndServer()
        {
            bool wasOpen;
            lock (_lock)
            {
                wasOpen = _client != null;
                Close();
            }
            if (wasOpen)
            {
                OnDisconnectedEvent?.Invoke();
            }
        }

        private void Read(TcpClient link)
        {
            try
            {
                var stream = link.GetStream();
                while (true)
                {
                    var message = SocketMessage.Read(stream);
                    if (message == null)
                    {
                        DebugPrint("frame with a wrong CRC dropped");
                        continue;
                    }
                    TaskCompletionSource<SocketMessage> query;
                    lock (_lock)
                    {
                        _queries.Remove(message.TesMessageType, out query);
                    }
                    if (query != null)
                    {
                        query.SetResult(message);
                    }
                    else
                    {
                        OnMessageReceived?.Invoke(message);
                    }
                }
            }
            catch (Exception e)
            {
                DebugPrint("link ended: " + e.Message);
            }
            bool lost;
            lock (_lock)
            {
                lost = link == _client || link == _pushClient;
                if (lost)
                {
                    Close();
                }
            }
            if (lost)
            {
                OnDisconnectedEvent?.Invoke();
            }
        }

        private void Close()
        {
            _client?.Dispose();
            _pushClient?.Dispose();
            _listener?.Stop();
            _client = null;
            _pushClient = null;
            _listener = null;
        }
    }
}
