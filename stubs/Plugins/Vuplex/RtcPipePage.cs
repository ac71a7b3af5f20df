// Stand-in for the RTC pipe page ({ZensatraBaseUrl}/rtc-pipe-context.html), the web page with a
// WebRTC peer that the program loads into a hidden web view to tunnel its session. The page is not
// in the repository; this plays its part as the program's side of the exchange expects it
// (RTCPipeManager, WebSocketServer/WebSocketSession, SessionClient's tunnel), without WebRTC:
// - once loaded, the page emits "vuplex initialized";
// - the program posts {"channel":"control","data":<base64>} messages. The first is the port of
//   its loopback WebSocket server: the page opens ws://127.0.0.1:PORT/ordered and /unordered;
// - the next is the channel name "<serverKey>-<webrtcSignalingToken>". The real page joins that
//   signalling channel and connects to the space's peer; here the token is the session server's
//   endpoint "host:port" (the stand-in backend's start-session gives it), and the page opens TCP
//   and UDP to it. When they are up it emits control "WEBRTC CONNECTED" (any control reply starts
//   the program's StreamTransport over the tunnel);
// - ordered WebSocket messages and the TCP bytes are carried both ways; each unordered message is
//   one UDP datagram and back;
// - control "DISCONNECT" closes the peer side; the WebSockets stay for the next channel.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Plugins;

namespace Vuplex.WebView
{
    public sealed class RtcPipePage
    {
        static readonly ConcurrentDictionary<IWebView, RtcPipePage> pages = new ConcurrentDictionary<IWebView, RtcPipePage>();

        readonly ConcurrentQueue<string> toProgram = new ConcurrentQueue<string>();
        ClientWebSocket ordered, unordered;
        Task sockets = Task.CompletedTask;
        TcpClient tcp;
        UdpClient udp;

        // From StandaloneWebView.LoadUrl (main thread): a load of the pipe page starts the page's
        // part; any other load ends it.
        public static void Load(IWebView view, string url, Action<string> emit)
        {
            if (pages.TryRemove(view, out var old)) old.Close();
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.AbsolutePath.EndsWith("/rtc-pipe-context.html")) return;
            var page = pages[view] = new RtcPipePage();
            bool initialized = false;
            // The page's messages reach the program on the main thread, as the browser's do.
            FrameHook.Every(() =>
            {
                if (view.IsDisposed || !pages.TryGetValue(view, out var current) || current != page)
                {
                    if (pages.TryRemove(KeyValuePair.Create(view, page))) page.Close();
                    return true;
                }
                if (!initialized && view.Url == url)
                {
                    initialized = true;
                    emit("vuplex initialized");
                }
                while (page.toProgram.TryDequeue(out var message)) emit(message);
                return false;
            });
        }

        // From StandaloneWebView.PostMessage: a message the program posts to the page.
        public static void Post(IWebView view, string message)
        {
            if (!pages.TryGetValue(view, out var page)) return;
            var json = JsonNode.Parse(message);
            if ((string)json["channel"] == "control") page.OnControl(Encoding.UTF8.GetString(Convert.FromBase64String((string)json["data"])));
        }

        void OnControl(string text)
        {
            if (ordered == null && int.TryParse(text, out int port)) sockets = ConnectSockets(port);
            else if (text == "DISCONNECT") ClosePeer();
            else Task.Run(() => ConnectPeer(text));
        }

        async Task ConnectSockets(int port)
        {
            ordered = new ClientWebSocket();
            unordered = new ClientWebSocket();
            await ordered.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/ordered"), CancellationToken.None);
            await unordered.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/unordered"), CancellationToken.None);
            Run(() => FromProgram(ordered, true));
            Run(() => FromProgram(unordered, false));
        }

        async Task ConnectPeer(string channel)
        {
            try
            {
                await sockets;
                if (!IPEndPoint.TryParse(channel.Substring(channel.LastIndexOf('-') + 1), out var peer) || !IPAddress.IsLoopback(peer.Address))
                {
                    Debug.LogError($"RtcPipePage: no loopback session server in channel '{channel}'");
                    return;
                }
                ClosePeer();
                var t = new TcpClient { NoDelay = true };
                await t.ConnectAsync(peer);
                var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                u.Connect(peer);
                tcp = t;
                udp = u;
                Run(() => FromTcp(t));
                Run(() => FromUdp(u));
                Debug.Log($"RtcPipePage: channel {channel} connected to {peer}");
                toProgram.Enqueue(new JsonObject { ["channel"] = "control", ["data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("WEBRTC CONNECTED")) }.ToJsonString());
            }
            catch (Exception e)
            {
                Debug.LogError($"RtcPipePage: channel {channel} failed: {e.Message}");
            }
        }

        static void Run(ThreadStart body) => new Thread(body) { IsBackground = true, Name = "RtcPipePage" }.Start();

        // The program's ordered bytes go on to TCP, each unordered message as one datagram; what
        // comes while the peer is closed is dropped.
        void FromProgram(ClientWebSocket ws, bool toTcp)
        {
            var buffer = new byte[65536];
            var message = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var r = ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult();
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    var data = message.ToArray();
                    message.SetLength(0);
                    try
                    {
                        if (toTcp) tcp?.GetStream().Write(data, 0, data.Length);
                        else udp?.Send(data, data.Length);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception e)
            {
                Debug.Log($"RtcPipePage: WebSocket closed: {e.Message}");
            }
        }

        void FromTcp(TcpClient t)
        {
            var buffer = new byte[65536];
            try
            {
                int n;
                while ((n = t.GetStream().Read(buffer, 0, buffer.Length)) > 0) ToProgram(ordered, buffer, n);
            }
            catch (Exception) { }
        }

        void FromUdp(UdpClient u)
        {
            try
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                while (true)
                {
                    var data = u.Receive(ref from);
                    ToProgram(unordered, data, data.Length);
                }
            }
            catch (Exception) { }
        }

        static void ToProgram(ClientWebSocket ws, byte[] data, int length)
        {
            lock (ws) ws.SendAsync(new ArraySegment<byte>(data, 0, length), WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
        }

        void ClosePeer()
        {
            tcp?.Close();
            udp?.Close();
            tcp = null;
            udp = null;
        }

        void Close()
        {
            ClosePeer();
            ordered?.Abort();
            unordered?.Abort();
        }
    }
}
