/*
 * Moves data between the app and a hidden Vuplex web page, which acts as the network endpoint. A
 * background thread runs a WebSocketServer that is given orderedInputStream. Data reported through
 * the server's receivedData event goes out through receivedUnorderedMessage. Messages posted by
 * the page carry the control channel, plus ordered data when the socket is down. On the page's
 * "vuplex initialized" message, the server port goes back over postMessage, and the first control
 * reply marks the pipe ready. SendData always sends control data by postMessage and other channels
 * over the socket, and only ordered data falls back to postMessage.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using AOT;
using Newtonsoft.Json;
using Vuplex.WebView;
using System.Linq;

namespace Zensatra.Network
{
    [Zensatra.Managers.AllowImplicitInstantiation]
    public class RTCPipeManager : Zensatra.Managers.ZensatraManager< RTCPipeManager > {

        /// <summary>
        /// Shape of the JSON the page posts: a channel name ("control" or "ordered") and the
        /// payload as Base64 text.
        /// </summary>
        private struct MessageFromWeb {
            public string channel;
            public string data;
        }

        public event System.Action< byte[] > receivedOrderedMessage; 
        public event System.Action< byte[], int > receivedUnorderedMessage;
        public event System.Action< byte[] > receivedControlMessage;

        /// <summary>
        /// Written both by the WebSocket server and by the postMessage path below; both share
        /// webSocketServer.orderedWritePosition as the append cursor.
        /// </summary>
        public MemoryStream orderedInputStream {
            get ; set;
        }

        public MemoryStream unorderedInputStream {
            get ; set;
        }

        public WebViewPrefab webViewPrefab;

        /// <summary>
        /// Stays false until the page sends a control message; while false, each "vuplex
        /// initialized" message posts the port again.
        /// </summary>
        private bool isReady;
        private WebSocketServer webSocketServer;

        public void NOP() { }

        protected override void Awake() {
            base.Awake();
            DontDestroyOnLoad(gameObject);

            // Both streams must exist before the server thread starts, because PipeServerThread
            // passes orderedInputStream to Listen.
            orderedInputStream = new MemoryStream();
            unorderedInputStream = new MemoryStream();
            Debug.Log("### Created streams...");

            isReady = false;

            Debug.Log("### Starting RTC Pipe task...");
            Thread thread = new Thread(PipeServerThread);
            thread.Start();

            // Pointer input is switched off because the page serves only as a message endpoint,
            // and Initialized hides it as well.
            webViewPrefab.HoveringEnabled = false;
            webViewPrefab.ClickingEnabled = false;
            webViewPrefab.DragMode = DragMode.Disabled;
            webViewPrefab.LogConsoleMessages = true;

            webViewPrefab.Initialized += (eventSender, eventArgs) => {
                webViewPrefab.Visible = false;
                webViewPrefab.WebView.PageLoadFailed += (s, ev) => {
                    Debug.LogError("RTC Pipe Context page loading failed");
                };

                webViewPrefab.WebView.MessageEmitted += (sender, message) => {
                    if (message.Value == "vuplex initialized") {
                        if (!isReady) {
                            // The port is sent as decimal UTF-8 text, so port 8080 becomes the
                            // four bytes of "8080", posted as Base64 on the control channel.
                            byte[] data = System.Text.Encoding.UTF8.GetBytes(webSocketServer.serverPort.ToString());
                            SendPostMessageData(Channel.control, data, data.Length);
                        }
                    } else {
                        MessageFromWeb jsonMessage = JsonConvert.DeserializeObject< MessageFromWeb >(message.Value);
                        if (jsonMessage.channel == "control") {
                            // Any control message marks both the server and this manager ready
                            // before its Base64 payload is decoded and passed to
                            // receivedControlMessage.
                            webSocketServer.SetReady(true);
                            isReady = true;

                            byte[] data = Convert.FromBase64String(jsonMessage.data);
                            receivedControlMessage?.Invoke(data);
                        }

                        if (jsonMessage.channel == "ordered") {
                            byte[] data = Convert.FromBase64String(jsonMessage.data);
                            Debug.LogWarning($"#### Received ordered Vuplex PostMessage data from server due WebSocket is down: {data.Length}");
                            // The shared cursor is restored before writing because other writes
                            // may have moved Position; saving it afterwards lets the next write
                            // append after this data.
                            lock (orderedInputStream) {
                                orderedInputStream.Position = webSocketServer.orderedWritePosition;
                                orderedInputStream.Write(data, 0, data.Length);
                                webSocketServer.orderedWritePosition = orderedInputStream.Position;
                            }
                        }
                    }
                };


                // The page is served from the configured base URL with useWebSocket=true.
                string url = $"{Zensatra.Managers.ConfigManager.Config.ZensatraBaseUrl}/rtc-pipe-context.html?useWebSocket=true";
                webViewPrefab.WebView.LoadUrl(url);
            };
        }

        /// <summary>
        /// Posts {"channel": name, "data": base64} to the page; only the first length bytes are
        /// encoded, and the channel name comes from the enum's ToString.
        /// </summary>
        private void SendPostMessageData(Channel channel, byte[] data, int length) {
            string base64Data = System.Convert.ToBase64String(data, 0, length);

            using (StringWriter stringWriter = new StringWriter()) {
                using (JsonWriter jsonWriter = new JsonTextWriter(stringWriter)) {
                    jsonWriter.WriteStartObject();

                    jsonWriter.WritePropertyName("channel");
                    jsonWriter.WriteValue(channel.ToString());

                    jsonWriter.WritePropertyName("data");
                    jsonWriter.WriteValue(base64Data);

                    jsonWriter.WriteEnd();
                    webViewPrefab.WebView.PostMessage(stringWriter.ToString());
                }
            }
        }


        private void PipeServerThread() {
            // The server is created on this thread and held not ready until the page answers on
            // the control channel.
            webSocketServer = new WebSocketServer();

            webSocketServer.SetReady(false);
            webSocketServer.receivedData += WebSocketServer_receivedData;

            webSocketServer.Listen(orderedInputStream, null, false, true);
        }


        // unordered channel
        //we can call unorderedInputStream.Flush(), webSocketServer.unorderedWritePosition = 0, unorderedInputStream.Position = 0 to simulate "datagram" message flow
        private void WebSocketServer_receivedData(byte[] data, Channel channelType) {
            receivedUnorderedMessage?.Invoke(data, data.Length);
        }


        //send data to WebSocket, or use Vuplex postMessage if WebSocket is unavailable
        public void SendData(Channel channel, string data) {
            UTF8Encoding utf8 = new UTF8Encoding();
            byte[] messageBytes = utf8.GetBytes(data);
            SendData(channel, messageBytes, messageBytes.Length);
        }

        public void SendData(Channel channel, byte[] data, int length) {

            if (channel == Channel.control) {
                // Control messages are compared as text; "DISCONNECT" clears readiness and the
                // server's input streams, so the next "vuplex initialized" resends the port.
                string str_data = System.Text.Encoding.UTF8.GetString(data, 0, length); //do not pass the whole "data" array, some bytes from it are already encoded by WebSocket
                if (str_data == "DISCONNECT") {
                    isReady = false;
                    webSocketServer.SetReady(false);
                    webSocketServer.ResetInputStreams();
                    Debug.LogWarning($"#### Sending DISCONNECT via Vuplex postmessage channel!");
                }

                SendPostMessageData(channel, data, length);
                return;
            }

            // When sendData reports failure, only ordered data is rerouted through the page; data
            // on other channels is dropped.
            if (!webSocketServer.sendData(data, length, channel)) {
                if (channel == Channel.ordered) {
                    Debug.LogWarning($"#### Sending ordered data via Vuplex postmessage channel due WebSocket is down!");
                    SendPostMessageData(Channel.ordered, data, length);
                }
            }
        }

    }

}
