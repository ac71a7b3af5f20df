/*
 * Streams a source texture to a meeting through a separate outbound WebView media object, which
 * runs the meeting page and receives encoded frames over a local WebSocket server.
 * StartPresentation subscribes to the source, keeps the source webview enabled and asks
 * MediaManager to create the outbound webview. Its init callback opens the socket server, loads
 * the meeting URL and starts the UpdateEncoder coroutine. The page's messages drive the setup:
 * MeetingJoin passes it the socket port, ShareSetup starts streaming, and Error stops the
 * presentation. Once a socket client connects, the coroutine creates the encoder, and each encoded
 * frame is sent straight away on the ordered channel.
 */
using System.Collections;
using System.Threading;
using static Zensatra.Media.Dailyshare;
using Zensatra.JalnoRel;
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.MediaLibrary.Video;
using Zensatra.Network;
using Zensatra.Protocol.Proto.MediaObject;
using Zensatra.Media.Objects;
using Newtonsoft.Json;
using UnityEngine;
using Vuplex.WebView;
using DispatcherThread = Zensatra.Managers.Dispatcher;

namespace Zensatra.Media.Presentation
{
    public class TextureStream : BaseMediaPresentation, ITextureConsumer
    {
        private int sourceId;
        private Zensatra.Media.Objects.WebView sourceWebView;
        private bool origSourceBlitState;

        // Outbound streaming
        private int socketServerPort;
        private Zensatra.Media.Objects.WebView outbound;
        private WebSocketServer server;

        private volatile bool enableEncoder;

        private Texture sourceTexture;
        private Encoder encoder;
        private Coroutine updateEncoderCoroutine;
        
        private CancellationTokenSource fallbackCts;
        private Coroutine receiveFallbackCoroutine;

        public TextureStream(string id, uint sourceClientId, IMediaObject sourceMediaObject)
            : base(id, Zensatra.Protocol.Proto.Presentation.Start.Types.Type.TextureStream, sourceClientId, sourceMediaObject)
        {
            sourceId = sourceMediaObject.GetId();
        }

        /// <summary>
        /// The flag is cleared only when a texture exists, so a connection made before SetSource
        /// retries on every tick; Update runs on every tick, including the one that creates the
        /// encoder.
        /// </summary>
        private IEnumerator UpdateEncoder()
        {
            while (true)
            {
                if (enableEncoder && sourceTexture != null)
                {
                    EnableEncoder();
                    enableEncoder = false;
                }

                encoder?.Update();
                
                yield return null;
            }
        }

        private void OnWebSocketServerClientConnected(object sender, WebSocketSession e)
        {
            // Runs when a client connects to the server opened in OpenSocketServer; the encoder
            // itself is created on the coroutine's next tick.
            Debug.Log($"TextureStream::OnWebSocketServerClientConnected: {id}");
            server.SetReady(true);

            // Enable Encoder once peer has been notified that socket connection is ready outbound and inbound
            enableEncoder = true;
        }
        
        private void OnWebSocketServerClientDisconnected(object sender, WebSocketSession e)
        {
            Debug.LogWarning($"TextureStream::OnWebSocketServerClientDisconnected: {id}");
        }

        /// <summary>
        /// Frames are forwarded immediately, with no queue, pool or acknowledgement.
        /// </summary>
        private void OnEncodedFrame(Unity.Collections.NativeArray<byte> data)
        {
            SendData(data);
        }

        /// <summary>
        /// Handles messages emitted by the page in the outbound webview; each is logged and routed
        /// by its type field.
        /// </summary>
        private void OnTargetWebViewMessageEmitted(object sender, EventArgs<string> e)
        {
            Debug.Log($"TextureStream::OnTargetWebViewMessageEmitted: {id}, {e.Value}");
            
            FromRemoteMessage baseMsg = JsonConvert.DeserializeObject<FromRemoteMessage>(e.Value);

            switch (baseMsg.type)
            {
                case MessageType.Error:
                    OnError(e.Value);
                    break;
                case MessageType.MeetingJoin:
                    OpenSocketConnection();
                    break;
                case MessageType.ShareSetup:
                    StartShare();
                    break;
                default:
#pragma warning disable CS0612
                    Debug.LogError($"TextureStream::OnCanvasWebViewMessageEmitted: {id},  Unknown message type {baseMsg.type}");
#pragma warning restore CS0612
                    break;
            }
        }
        
        private void OnError(string message)
        {
            ErrorMessage errorMsg = JsonConvert.DeserializeObject<ErrorMessage>(message);
            Debug.LogError($"TextureStream::OnError: {id}, Title {errorMsg.title}, Error {errorMsg.error}");
            MediaManager.StopPresentation(id);
        }
        
        private void OpenSocketConnection()
        {
            // Calls a function in the outbound page with the server port and target framerate, for
            // example openSocketConnection(5000, 30).
            string command = $"openSocketConnection({socketServerPort}, {JalnoRel.Components.Streaming.GetEncoderSettings().TargetFramerate})";
            Debug.Log($"TextureStream::OpenSocketConnection: {id}, Executing command; {command}");
            outbound.ExecuteJavaScript(command);
        }

        private void StartShare()
        {
            Debug.Log($"TextureStream::EnableOutboundStreaming: {id}");
            outbound.ExecuteJavaScript("enableStreaming()");
        }

        /// <summary>
        /// Guards against creating a second encoder and against a missing texture; the frame
        /// handler is attached before Init.
        /// </summary>
        private void EnableEncoder()
        {
            if (encoder != null)
            {
                Debug.Log($"TextureStream::EnableEncoder: {id}, Encoder already alive, ignoring!");
                return;
            }

            if (sourceTexture == null)
            {
                Debug.LogError($"TextureStream::EnableEncoder: {id}, Source Texture not found!");
                return;
            }

            int width = sourceTexture.width;
            int height = sourceTexture.height;

            Debug.Log($"TextureStream::EnableEncoder: width {width}, height {height}");
            encoder = new Encoder(width, height, sourceTexture.graphicsFormat, JalnoRel.Components.Streaming.GetEncoderSettings());

            encoder.EncodedFrame += OnEncodedFrame;
            encoder.Init(sourceTexture);
        }

        private void SendData(Unity.Collections.NativeArray<byte> data)
        {
            // Copies the native frame into a managed array for the socket send; frames are dropped
            // once Cleanup has cleared outbound or server.
            if (outbound != null)
            {
                server?.sendData(data.ToArray(), data.Length, Channel.ordered, true);
            }
        }

        private void OpenSocketServer()
        {
            Debug.Log($"TextureStream::OpenSocketServer: {id}");
            server = new WebSocketServer();
            server.SetReady(true); // Not using phase 0
            server.ClientConnected += OnWebSocketServerClientConnected;
            server.ClientDisconnected += OnWebSocketServerClientDisconnected;
            // The port is read after Listen and stored for OpenSocketConnection to pass to the
            // page.
            server.Listen(userName: null, password: null, continuousAccept: false, useLocalIP: true);
            
            socketServerPort = server.serverPort;
        }

        private void OutboundWebViewInitialized(int mediaObjectId, string url)
        {
            // The server is opened before the page loads, because the page's MeetingJoin leads to
            // OpenSocketConnection, which needs the port.
            OpenSocketServer();
            
            outbound = MediaManager.GetMediaObject<Zensatra.Media.Objects.WebView>(mediaObjectId);
            outbound.Terminated += OnOutboundTerminated;
            outbound.MessageEmitted += OnTargetWebViewMessageEmitted;
            
            outbound.LoadUrl(url);

            updateEncoderCoroutine = MediaManager.Instance.StartCoroutine(UpdateEncoder());
        }
        
        /// <summary>
        /// The coroutine is stopped first, so no encoder updates run while parts are released. Then
        /// the outbound webview and socket server are removed along with their handlers, the
        /// fallback work is cancelled and the encoder stopped; the source is restored only if a
        /// source webview was found, and the subscription is removed.
        /// </summary>
        private void Cleanup()
        {
            // Main encoder
            if (updateEncoderCoroutine != null)
            {
                MediaManager.Instance.StopCoroutine(updateEncoderCoroutine);
                updateEncoderCoroutine = null;
            }

            // Outbound
            if (outbound != null)
            {
                outbound.MessageEmitted -= OnTargetWebViewMessageEmitted;
                MediaManager.Destroy(outbound.Id);
                outbound = null;
            }

            // Outbound socket
            if (server != null)
            {
                server.ClientConnected -= OnWebSocketServerClientConnected;
                server.ClientDisconnected -= OnWebSocketServerClientDisconnected;
                server.Close();
                server = null;
            }

            if (fallbackCts != null)
            {
                fallbackCts.Cancel();
            }

            if (receiveFallbackCoroutine != null)
            {
                MediaManager.Instance.StopCoroutine(receiveFallbackCoroutine);
            }

            if (encoder != null)
            {
                DisposeEncoder(id, encoder);
                encoder = null;
            }

            if (sourceWebView != null)
            {
                Dailyshare.Cleanup(id, sourceId, origSourceBlitState, nameof(TextureStream));
            }

            MediaManager.Unsubscribe(sourceId, this);
        }
        
        private static void DisposeEncoder(string id, Encoder encoder)
        {
            Debug.Log($"TextureStream::DisposeEncoder: {id}, Start");
            encoder.Stop();
            Debug.Log($"TextureStream::DisposeEncoder: {id}, Complete");
            
        }
        
        private void OnOutboundTerminated()
        {
            MediaManager.StopPresentation(id);
        }
        
        void ITextureConsumer.SetSource(ITextureProducer source)
        {
            sourceTexture = source.GetTexture();
        }

        void ITextureConsumer.RemoveSource()
        {
            sourceTexture = null;
        }

        protected override bool IsPersistent()
        {
            return false;
        }

        protected override bool CanReuse()
        {
            return false;
        }

        protected override bool JoinPresentation(MediaObjectState state)
        {
            return Dailyshare.JoinPresentation(id, sourceId, state, ref sourceWebView, ref origSourceBlitState, ref receiveFallbackCoroutine, nameof(TextureStream));
        }
  
        protected override bool StartPresentation(out MediaObjectState state)
        {
            MediaManager.Subscribe(sourceId, this);
            
            sourceWebView = MediaManager.GetMediaObject<Zensatra.Media.Objects.WebView>(sourceId);
            if (sourceWebView != null)
            {
                // The original AlwaysEnabled value is saved so that Cleanup can pass it to
                // Dailyshare.Cleanup.
                origSourceBlitState = sourceWebView.AlwaysEnabled;
                sourceWebView.SetAlwaysEnabled(true);
            }

            string url = Dailyshare.GetCurrentDailyUrl();
            MediaManager.Create<Zensatra.Media.Objects.WebView>($"TextureStreaming Outbound",
                mediaObjectId => OutboundWebViewInitialized(mediaObjectId, url), null);

            return Dailyshare.StartPresentation(sourceId, this.id, nameof(TextureStream), ref fallbackCts, out state);
        }

        protected override void UpdatePresentation(MediaObjectState state)
        {
            Debug.LogError($"TextureStream::UpdatePresentation: Not supported!");
        }

        protected override void StopPresentation()
        {
            Cleanup();
        }
    }
}
