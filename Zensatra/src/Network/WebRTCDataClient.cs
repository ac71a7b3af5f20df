/*
 * Bridges a Unity app to a WebRTC data link that runs inside a hidden Vuplex web view page.
 * WebRTCDataClient loads the backend page and waits for it to report "vuplex initialized". It then
 * sends the page the port of a loopback WebSocketServer, and once the page reports the WebSocket
 * is up, it sends its ConnectionParameters as JSON. Control messages travel as JSON envelopes
 * through the web view's message bridge. Ordered and unordered payloads go over the WebSocket
 * sessions the page opens, and ordered data falls back to the bridge when the socket send fails.
 * Incoming data from either path is routed by channel to the callbacks given to the constructor.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using UnityEngine;
using Vuplex.WebView;
using Newtonsoft.Json;

namespace Zensatra.Network
{
    public partial class WebSocketServer
    {
        /// <summary>
        /// Holds only sessions whose handshake completed, and each is removed again on disconnect.
        /// A session's Id is Clients.Count at accept time, so ids can repeat: with two clients
        /// listed and one gone, the next accepted session also gets id 1.
        /// </summary>
        public readonly List<WebSocketSession> Clients = new List<WebSocketSession>();

        /// <summary>
        /// Set by Listen from the listener's bound endpoint, so a requested port of 0 becomes the
        /// port the OS chose; WebRTCDataClient sends this value to the page.
        /// </summary>
        public int serverPort;

        /// <summary>
        /// Raised right after the TCP accept and before the handshake, so the session's channelType
        /// is not known yet at that point.
        /// </summary>
        public event EventHandler<WebSocketSession> ClientConnected;
        public event EventHandler<WebSocketSession> ClientDisconnected;

        /// <summary>
        /// Raised only for sessions whose channel was set to receive data as events in Listen.
        /// </summary>
        public event Action<byte[], Channel> receivedData;
        public event Action<string, Channel> receivedTextData;

        /// <summary>
        /// The most recent handshaken session per channel; a newer one replaces the older. The
        /// Disconnected handler does not reset these, so sends also check IsConnected.
        /// </summary>
        private WebSocketSession orderedSession = null;
        private WebSocketSession unorderedSession = null;


        /// <summary>
        /// Pending ordered messages as (copied buffer, length), drained in FIFO order by the thread
        /// started in Listen.
        /// </summary>
        private ConcurrentQueue<(byte[], long)> orderedMessageQueue = new ConcurrentQueue<(byte[], long)>();

        /// <summary>
        /// Copied into a session's writePosition when its handshake completes; ResetInputStreams
        /// sets both back to zero.
        /// </summary>
        public long orderedWritePosition = 0;
        public long unorderedWritePosition = 0;

        /// <summary>
        /// Copies the first size bytes, so a queued message no longer depends on the caller's
        /// array, which the caller may change after sendData returns; size is narrowed to int for
        /// the copy.
        /// </summary>
        static byte[] CloneByteArray(byte[] array, long size)
        {
            byte[] newArray = new byte[size];
            Buffer.BlockCopy(array, 0, newArray, 0, (int)size);
            return newArray;
        }

        /// <summary>
        /// Returns false only for the ordered channel when queueData is false and the message could
        /// not go out directly; the unordered channel always returns true, even when the message
        /// was dropped.
        /// </summary>
        public bool sendData(byte[] data, long size, Channel channel, bool queueData = true)
        {
            switch (channel)
            {
                case Channel.ordered:
                    {
                        // A direct send happens only while the queue is empty, so a new message
                        // cannot overtake older queued ones: with two messages waiting, a third is
                        // queued behind them even if the session is up.
                        if (orderedSession != null && orderedSession.IsConnected() && orderedMessageQueue.Count == 0)
                        {
                            try
                            {
                                orderedSession.SendMessage(data, size, true, false);
                            }
                            catch (Exception e)
                            {
                                if (queueData)
                                {
                                    Debug.LogWarning($"WebSocketServer::sendData: Failed to send ordered message due channel was not connected, enqueuing: {e.Message}");
                                    // The copy is retried later by the drain thread in Listen.
                                    orderedMessageQueue.Enqueue((CloneByteArray(data, size), size));
                                }
                                else
                                {
                                    return false;
                                }
                            }
                        }
                        else
                        {
                            if (queueData)
                            {
                                orderedMessageQueue.Enqueue((CloneByteArray(data, size), size));
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                    break;
                case Channel.unordered:
                    {
                        // The unordered channel has no queue: with no connected session, the
                        // message is silently dropped.
                        if (unorderedSession != null && unorderedSession.IsConnected())
                        {
                            try
                            {
                                unorderedSession.SendMessage(data, size, true, false);
                            }
                            catch (Exception e)
                            {
                                Debug.LogWarning($"WebSocketServer::sendData: Failed to send unordered message due channel was not connected, skipping: {e.Message}");
                            }
                        }
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Only clears the flag. The drain thread stops after its current sleep, and the accept
        /// loop exits the next time it checks the flag, which happens after its pending blocking
        /// accept returns.
        /// </summary>
        public void Close()
        {
            _listening = false;
        }
        /// <summary>
        /// Also zeroes both positions, so sessions that complete a handshake afterwards start
        /// writing at 0.
        /// </summary>
        public void ResetInputStreams()
        {
            foreach (var client in Clients)
            {
                client.ResetInputStream();
            }

            orderedWritePosition = 0;
            unorderedWritePosition = 0;
        }

        /// <summary>
        /// hostReady is kept so that sessions finishing their handshake later are also marked
        /// ready.
        /// </summary>
        public void SetReady(bool ready)
        {
            hostReady = ready;
            foreach (var client in Clients)
            {
                Debug.Log($"WebSocketServer::SetReady: Client state ready {ready}");
                client.SetReady(ready);
            }
        }
        private bool _listening = false;

        private bool hostReady = false;

        /// <summary>
        /// Binds to loopback only, starts the ordered-queue drain thread and the accept loop, then
        /// returns at once. Throws if called again while the flag is still set.
        /// </summary>
        public void Listen(MemoryStream orderedInputStream, MemoryStream unorderedInputStream, bool receiveOrderedDataAsEvent, bool receiveUnOrderedDataAsEvent, int port = 0)
        {
            if (_listening)
                throw new Exception("WebSocketServer already listening!");
            _listening = true;

            TcpListener server = new TcpListener(IPAddress.Loopback, port);
            
            // On non-Windows platforms the address is marked reusable before Start, so the port
            // can be bound again while earlier sockets on it are still closing.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) server.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

            server.Start();


            // Read after Start because, with port 0, the real port is known only once the listener
            // is bound.
            serverPort = ((IPEndPoint)server.LocalEndpoint).Port;

            // Create a thread to watch ordered message queue and send the pending messages
            var orderedMessageThread = new Thread(() =>
            {
                // Drain loop: while messages are pending, it sends them in order whenever the
                // ordered session is connected, and otherwise checks every 200 ms.
                while (_listening)
                {
                    try
                    {
                        while (orderedMessageQueue.Count > 0)
                        {
                            if (orderedSession != null && orderedSession.IsConnected())
                            {
                                (byte[] data, long length) msg = (null, 0);
                                // Peek rather than dequeue, so the message stays at the head
                                // during retries; that keeps Count above zero and makes sendData
                                // queue new ordered messages behind it.
                                if (orderedMessageQueue.TryPeek(out msg))
                                {
                                    bool failed = true;
                                    int retryCounter = 10;
                                    // Up to 10 attempts 200 ms apart (about two seconds), since
                                    // the post-decrement stops the loop once the counter passes 0.
                                    // After the last attempt the message is dequeued whether it
                                    // was sent or not.
                                    while (failed && (retryCounter--) > 0)
                                    {
                                        try
                                        {
                                            orderedSession.SendMessage(msg.data, msg.length, true, false);
                                            failed = false;
                                        }
                                        catch (Exception e)
                                        {
                                            Debug.LogWarning($"WebSocketServer::Listen: Failed to send queued ordered websocket message due connection was not present, retrying: {e.Message}");
                                            Thread.Sleep(200);
                                        }
                                    }
                                    orderedMessageQueue.TryDequeue(out msg);
                                }
                            }
                            else
                            {
                                // No connected session: the message stays queued and is retried
                                // after 200 ms.
                                Debug.LogWarning($"WebSocketServer::Listen: Failed to send queued ordered websocket message due connection was not present, waiting to reconnect...");
                                Thread.Sleep(200);
                            }
                        }
                        Thread.Sleep(200);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"WebSocketServer::Listen: Exception while trying to send queued ordered websocket message: {e.Message}!");
                    }
                }
            });
            orderedMessageThread.Start();

            // Accept loop on a pool thread. Each accepted TcpClient becomes a session numbered by
            // the current Clients.Count.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                while (_listening)
                {
                    var session = new WebSocketSession(server.AcceptTcpClient(), Clients.Count, this);

                    // The channel type is known only after the handshake, so stream, position,
                    // event wiring and slot assignment all happen here rather than at accept.
                    session.HandshakeCompleted += (_, __) =>
                    {
                        Debug.Log($"WebSocketServer::Listen: {session.Id}, Handshake Valid, session type: {session.channelType}");
                        if (hostReady)
                            session.SetReady(true);

                        if (session.channelType == Channel.ordered)
                        {
                            if (receiveOrderedDataAsEvent)
                            {
                                session.AnyMessageReceived += Session_AnyMessageReceived;
                                session.TextMessageReceived += Session_TextMessageReceived;
                            }
                            // WebRTCDataClient passes null for both streams and receives data
                            // through the events instead.
                            session.customInputStream = orderedInputStream;
                            session.writePosition = orderedWritePosition;
                            orderedSession = session;
                        }
                        else if (session.channelType == Channel.unordered)
                        {
                            if (receiveUnOrderedDataAsEvent)
                            {
                                session.AnyMessageReceived += Session_AnyMessageReceived;
                                session.TextMessageReceived += Session_TextMessageReceived;
                            }
                            session.customInputStream = unorderedInputStream;
                            session.writePosition = unorderedWritePosition;
                            unorderedSession = session;
                        }
                        // Added only here, so sessions that never finish the handshake never
                        // appear in Clients.
                        Clients.Add(session);
                    };

                    // Removes the session, raises ClientDisconnected, then disposes the session.
                    session.Disconnected += (_, __) =>
                    {
                        Debug.Log("WebSocketServer::Listen: " + session.Id + ", Disconnected.");
                        Clients.Remove(session);
                        ClientDisconnected?.Invoke(this, session);
                        session.Dispose();
                    };

                    Debug.Log("WebSocketServer::Listen: " + session.Id + ", Connected.");
                    ClientConnected?.Invoke(this, session);
                    // Started only after its handlers are attached, so they are in place before
                    // the session can raise them.
                    session.Start();
                }
                server.Stop();
            });
        }

        /// <summary>
        /// The sender is the session itself, and its channelType tells listeners which channel the
        /// bytes came from.
        /// </summary>
        private void Session_AnyMessageReceived(object sender, byte[] e)
        {
            var session = (WebSocketSession)sender;
            receivedData?.Invoke(e, session.channelType);
        }

        private void Session_TextMessageReceived(object sender, string e)
        {
            var session = (WebSocketSession)sender;
            receivedTextData?.Invoke(e, session.channelType);
        }
    }

    /// <summary>
    /// Owns one WebSocketServer and one hidden web view, and exposes SendData for all three
    /// channels. Dispose shuts both down.
    /// </summary>
    public class WebRTCDataClient : IDisposable
    {
        public struct ConnectionParameters
        {
            // for server client
            public string clientId;
            public string channelName;
            // for aws kvs, used for screen sharing, not available here
            public string region;
            public string accessKeyId;
            public string secretAccessKey;
        }

        /// <summary>
        /// Shape of JSON messages from the page: a channel name matching the Channel member names,
        /// and base64 payload text.
        /// </summary>
        private struct WebSocketMessage
        {
            public string channel;
            public string data;
        }

        private ConnectionParameters parameters;

        /// <summary>
        /// Compared exactly against the UTF-8 text of decoded control payloads from the page.
        /// </summary>
        private const string websocketConnected = "WEBSOCKET CONNECTED";
        private const string webrtcConnected = "WEBRTC CONNECTED";
        private const string webrtcError = "WEBRTC ERROR";
        
        WebSocketServer webSocketServer;
        Vuplex.WebView.WebViewPrefab webView;

        /// <summary>
        /// Set when the page reports WEBSOCKET CONNECTED. It stops the port from being sent again
        /// on a later "vuplex initialized" and decides whether Disconnect sends DISCONNECT.
        /// </summary>
        private bool socketConnection = false;

        Thread webSocketThread;

        private event Action onConnect;
        private event Action<byte[]> receiveRawControlMessage;
        private event Action<byte[]> receiveRawOrderedMessage;
        private event Action<byte[]> receiveRawUnorderedMessage;

        private event Action<string> receiveTextControlMessage;
        private event Action<string> receiveTextOrderedMessage;
        private event Action<string> receiveTextUnorderedMessage;


        /// <summary>
        /// Wires the callbacks, starts the server thread and creates the web view. The backend page
        /// loads only after the view raises Initialized, and all page traffic is then handled in
        /// MessageEmitted.
        /// </summary>
        public WebRTCDataClient(string backendUrl, ConnectionParameters parameters, Action onConnect = null, Action onError = null, Action<byte[]> onRawControlMessage = null, Action<byte[]> onRawOrderedMessage = null, Action<byte[]> onRawUnorderedMessage = null, Action<string> onTextControlMessage = null, Action<string> onTextOrderedMessage = null, Action<string> onTextUnorderedMessage = null)
        {
            this.parameters = parameters;

            this.onConnect += onConnect;

            receiveRawControlMessage += onRawControlMessage;
            receiveRawOrderedMessage += onRawOrderedMessage;
            receiveRawUnorderedMessage += onRawUnorderedMessage;

            receiveTextControlMessage += onTextControlMessage;
            receiveTextOrderedMessage += onTextOrderedMessage;
            receiveTextUnorderedMessage += onTextUnorderedMessage;

            webSocketServer = new WebSocketServer();
            webSocketServer.ClientConnected += OnSocketConnection;

            webSocketThread = new Thread(WebSocketThread);
            webSocketThread.Start();

            // The view is made small and non-interactive, and hidden once initialized; this class
            // uses only its message bridge.
            webView = WebViewPrefab.Instantiate(0.1f, 0.1f);
            webView.HoveringEnabled = false;
            webView.ClickingEnabled = false;
            webView.LogConsoleMessages = true;
            webView.DragMode = Vuplex.WebView.DragMode.Disabled;
            webView.Initialized += (object eventSender, System.EventArgs eventArgs) =>
            {
                webView.Visible = false;
                webView.WebView.PageLoadFailed += (object s, System.EventArgs ev) =>
                {
                    Debug.LogError($"WebRTCDataClient: Failed to load {backendUrl}");
                };

                webView.WebView.MessageEmitted += (object sender, Vuplex.WebView.EventArgs<string> message) =>
                {
                    Debug.Log($"WebRTCDataClient::MessageEmitted: {message.Value}");
                    if (message.Value == "vuplex initialized")
                    {
                        if (!socketConnection)
                        {
                            // The port goes as decimal text, for example 52110 becomes the UTF-8
                            // bytes of "52110", wrapped in a control envelope.
                            byte[] port = System.Text.Encoding.UTF8.GetBytes($"{webSocketServer.serverPort}");
                            SendMessageData(Channel.control, port, port.Length);
                        }
                    }
                    else
                    {
                        // Any other message is read as a channel/data envelope, the same shape
                        // SendMessageData writes.
                        var webMessage = JsonConvert.DeserializeObject<WebSocketMessage>(message.Value);

                        if (webMessage.channel == "control")
                        {
                            byte[] data = Convert.FromBase64String(webMessage.data);
                            string str = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);

                            // Control text other than the three constants is forwarded as the raw
                            // decoded bytes.
                            switch (str)
                            {
                                case websocketConnected:
                                    {
                                        Debug.Log($"WebRTCDataClient::OnCommand: WebSocket connected!");
                                        OnWebsocketConnected();
                                    }
                                    break;
                                case webrtcConnected:
                                    {
                                        Debug.Log($"WebRTCDataClient::OnCommand: WebRTC connected!");
                                        // This is the constructor's onConnect argument, which
                                        // shadows the event field of the same name.
                                        onConnect?.Invoke();
                                    }
                                    break;
                                case webrtcError:
                                    {
                                        Debug.Log($"WebRTCDataClient::OnCommand: WebRTC error!");
                                        onError?.Invoke();
                                    }
                                    break;
                                default:
                                    receiveRawControlMessage?.Invoke(data);
                                    break;
                            }
                        }
                        else if (webMessage.channel == "ordered")
                        {
                            byte[] data = Convert.FromBase64String(webMessage.data);
                            receiveRawOrderedMessage?.Invoke(data);
                        }
                        else if (webMessage.channel == "unordered")
                        {
                            byte[] data = Convert.FromBase64String(webMessage.data);
                            receiveRawUnorderedMessage?.Invoke(data);
                        }
                    }
                };

                webView.WebView.LoadUrl(backendUrl);
            };
        }

        /// <summary>
        /// Handlers are subscribed before Listen. Listen returns as soon as its own threads are
        /// running, so this thread ends quickly, and port 0 lets the OS choose the port that is
        /// later sent to the page.
        /// </summary>
        void WebSocketThread()
        {
            webSocketServer.SetReady(false);
            webSocketServer.receivedData += OnWebSocketReceiveData;
            webSocketServer.receivedTextData += OnWebSocketReceiveTextData;
            webSocketServer.Listen(null, null, true, true);
        }

        /// <summary>
        /// Fires on every TCP accept, before any handshake. It marks sessions already in Clients as
        /// ready, and through hostReady also marks sessions that finish their handshake later.
        /// </summary>
        private void OnSocketConnection(object sender, WebSocketSession e)
        {
            webSocketServer.SetReady(true);
        }

        /// <summary>
        /// Sends the connection parameters as JSON text over the control envelope through the web
        /// view bridge.
        /// </summary>
        private void OnWebsocketConnected()
        {
            Debug.Log("WebRTCDataClient::OnWebSocketConnected");

            socketConnection = true;

            var str = JsonUtility.ToJson(parameters);
            var bytes = new UTF8Encoding().GetBytes(str);
            SendMessageData(Channel.control, bytes, bytes.Length);
        }

        private void OnWebSocketReceiveTextData(string data, Channel channel)
        {
            switch (channel)
            {
                case Channel.control:
                    receiveTextControlMessage?.Invoke(data);
                    break;
                case Channel.ordered:
                    receiveTextOrderedMessage?.Invoke(data);
                    break;
                case Channel.unordered:
                    receiveTextUnorderedMessage?.Invoke(data);
                    break;
                default:
                    Debug.LogError(string.Format("WebRTCDataClient::OnWebSocketReceiveTextData: Unknown channel {0}", channel));
                    break;
            }
        }

        private void OnWebSocketReceiveData(byte[] data, Channel channel)
        {
            Debug.Log($"WebRTCDataClient::OnWebSocketReceiveData {channel.ToString()}, data {data.Length}");
            switch (channel)
            {
                case Channel.control:
                    receiveRawControlMessage?.Invoke(data);
                    break;
                case Channel.ordered:
                    receiveRawOrderedMessage?.Invoke(data);
                    break;
                case Channel.unordered:
                    receiveRawUnorderedMessage?.Invoke(data);
                    break;
                default:
                    Debug.LogError(string.Format("WebRTCDataClient::OnWebSocketReceiveData: Unknown channel {0}", channel));
                    break;
            }
        }

        /// <summary>
        /// DISCONNECT is sent through the bridge only if the page had reported a WebSocket
        /// connection. Then the sessions are marked not ready, their input streams are reset, and
        /// listening is stopped.
        /// </summary>
        private void Disconnect()
        {
            Debug.Log("WebRTCDataClient::Disconnect");
            if (socketConnection)
            {
                byte[] disconnect = Encoding.ASCII.GetBytes("DISCONNECT");
                SendData(Channel.control, disconnect, disconnect.Length);
                socketConnection = false;
            }

            webSocketServer.SetReady(false);
            webSocketServer.ResetInputStreams();
            webSocketServer.Close();
        }

        /// <summary>
        /// Builds {"channel":"&lt;name&gt;","data":"&lt;base64&gt;"} from the first length bytes
        /// only; for example, the bytes of "abc" with length 3 give data "YWJj". The JSON text goes
        /// to the page through PostMessage.
        /// </summary>
        private void SendMessageData(Channel channel, byte[] data, int length)
        {
            string b64 = System.Convert.ToBase64String(data, 0, length);
            using (StringWriter stringWriter = new StringWriter())
            using (JsonWriter jsonWriter = new JsonTextWriter(stringWriter))
            {
                jsonWriter.WriteStartObject();
                jsonWriter.WritePropertyName("channel");
                jsonWriter.WriteValue(channel.ToString());
                jsonWriter.WritePropertyName("data");
                jsonWriter.WriteValue(b64);
                jsonWriter.WriteEnd();
                webView.WebView.PostMessage(stringWriter.ToString());
            }
        }

        public void SendData(Channel channel, string data)
        {
            byte[] bytes = new UTF8Encoding().GetBytes(data);
            SendData(channel, bytes, bytes.Length);
        }

        /// <summary>
        /// Control data always goes through the bridge. Other channels call sendData with queueing
        /// off, so ordered data falls back to the bridge when there is no connected session, the
        /// send throws or the queue is non-empty. Unordered data never falls back, because sendData
        /// reports success for it.
        /// </summary>
        public void SendData(Channel channel, byte[] data, int length)
        {
            if (channel == Channel.control)
            {
                SendMessageData(channel, data, length);
                return;
            }

            var sent = webSocketServer.sendData(data, length, channel, false);
            if (!sent)
            {
                if (channel == Channel.ordered)
                {
                    Debug.LogWarning("WebRTCDataClient::SendData: Sending ordered data via Vuplex postmessage channel due WebSocket is down!");
                    SendMessageData(Channel.ordered, data, length);
                }
            }
        }

        /// <summary>
        /// Runs Disconnect before destroying the web view, because Disconnect may still post
        /// DISCONNECT through it.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
            UnityEngine.Object.Destroy(webView);
        }
    }
}
