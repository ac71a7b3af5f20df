/*
 * Streams a source texture to a remote media proxy over a WebRTC data client, after a JSON
 * handshake on the ordered channel. OnTextOrderedMessage routes the proxy's messages: a
 * ClientConnected carrying our own client id triggers a meeting-join request, ShareSetup is
 * answered with ShareStart, and MeetingJoin raises the enableEncoder flag. The UpdateEncoder
 * coroutine then builds the encoder from the texture supplied through ITextureConsumer, and
 * OnEncodedFrame queues each encoded frame in a pooled buffer. The coroutine sends one frame at a
 * time on the unordered channel, prefixed with a frame number. A FrameReceive that acknowledges
 * that number releases the next frame; without it, the same packet is sent again after a timeout.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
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
using Channel = Zensatra.Network.Channel;
using DispatcherThread = Zensatra.Managers.Dispatcher;

namespace Zensatra.Media.Presentation
{
    public class MediaProxyTextureStream : BaseMediaPresentation, ITextureConsumer
    {
        /// <summary>
        /// Pairs a pooled array with the number of valid bytes in it, because pooled arrays are
        /// sized to OutputBufferSize and a frame may be shorter.
        /// </summary>
        private struct FrameBuffer
        {
            public int Length;
            public byte[] Buffer;
        }
        /// <summary>
        /// Number of frame intervals without an acknowledgement before the last packet is sent
        /// again; EnableEncoder turns it into outputPacketRetryThreshold.
        /// </summary>
        private int missedFramesResendThreshold = 2;
        private int sourceId;
        private Zensatra.Media.Objects.WebView sourceWebView;
        private bool origSourceBlitState;

        /// <summary>
        /// Set by OnFrameReceive when the proxy acknowledges lastSentFrameNumber, and cleared by
        /// the coroutine once it dequeues the next frame; volatile because the message callback
        /// writes it and the coroutine reads it.
        /// </summary>
        private volatile bool sendNextFrame;
        /// <summary>
        /// Shared by the header and every frame and incremented before each new packet, so the
        /// header is frame 1 and each acknowledgement must match the latest value.
        /// </summary>
        private uint lastSentFrameNumber;

        private int bufferPrefixLength;
        private int frameBufferSize;

        /// <summary>
        /// Cap on queued encoded frames, and also the number of pool buffers allocated up front;
        /// EnableEncoder derives it from the target framerate.
        /// </summary>
        private int maxOutboundFrames;
        private float maxOutboundFPSPercentage = 0.2f;
        /// <summary>
        /// Free buffers and frames awaiting send are kept in concurrent collections because both
        /// the encoder callback and the coroutine use them.
        /// </summary>
        private ConcurrentBag<byte[]> frameBufferPool = new();
        private ConcurrentQueue<FrameBuffer> frameBuffers = new();

        /// <summary>
        /// Copied from Time.realtimeSinceStartup on each coroutine tick, so SendOutboundBuffer and
        /// the resend check use that tick's time.
        /// </summary>
        private volatile float realtimeSinceStartup;
        private float lastFrameSentTime;
        private float outputPacketRetryThreshold;

        /// <summary>
        /// Last packet built by SetupOutboundBuffer, kept so it can be sent again unchanged;
        /// outboundLength is its valid byte count.
        /// </summary>
        private int outboundLength;
        private byte[] outboundBuffer;

        private string backendUrl;
        private string dataClientId;
        private WebRTCDataClient dataClient;

        private volatile bool enableEncoder;

        private Texture sourceTexture;
        private Encoder encoder;
        private Coroutine updateEncoderCoroutine;

        private string dailyRoomName;
        private CancellationTokenSource fallbackCts;
        private Coroutine receiveFallbackCoroutine;

        public MediaProxyTextureStream(string id, uint sourceClientId, IMediaObject sourceMediaObject)
            : base(id, Zensatra.Protocol.Proto.Presentation.Start.Types.Type.TextureProxyStream, sourceClientId, sourceMediaObject)
        {
            sourceId = sourceMediaObject.GetId();
        }

        /// <summary>
        /// Each tick runs three stages in order: create the encoder once requested, encode unless
        /// the queue is full, then either send the next frame after an acknowledgement or resend
        /// the previous packet after the timeout.
        /// </summary>
        private IEnumerator UpdateEncoder()
        {
            while (true)
            {
                realtimeSinceStartup = Time.realtimeSinceStartup;
                
                // The flag is cleared only when a texture exists, so a meeting join that arrives
                // before SetSource retries on every tick.
                if (enableEncoder && sourceTexture != null)
                {
                    EnableEncoder();
                    enableEncoder = false;
                }
                else if (frameBuffers.Count < maxOutboundFrames) // Don't need to encode yet if there are still queued buffers
                {
                    // Update is skipped on the tick the encoder is created; with maxOutboundFrames
                    // 6, no encoding happens while six frames are waiting.
                    encoder?.Update();
                }

                if (sendNextFrame)
                {
                    // If the acknowledgement arrives while the queue is empty, sendNextFrame stays
                    // true and the next queued frame goes out on a later tick; no resend happens
                    // meanwhile, because the resend branch runs only while the flag is false.
                    if (frameBuffers.TryDequeue(out FrameBuffer frameBuffer))
                    {
                        sendNextFrame = false;
                        
                        // The frame is copied into outboundBuffer, so its pooled array can return
                        // to the pool at once while resends still use the copy.
                        SetupOutboundBuffer(frameBuffer);
                        SendOutboundBuffer();
                        
                        // Return buffer to pool
                        frameBufferPool.Add(frameBuffer.Buffer);
                    }
                }
                else if (outboundBuffer != null && realtimeSinceStartup - lastFrameSentTime > outputPacketRetryThreshold) // Re-send frame if needed
                {
                    // Stop-and-wait resend: at 30 fps with a threshold of 2 frames, a packet left
                    // unacknowledged for about 0.067 s is sent again with its original frame
                    // number.
                    Debug.LogWarning("MediaProxyTextureStream::UpdateEncoder: Resending outbound buffer!");
                    SendOutboundBuffer();
                }

                yield return null;
            }
        }

        /// <summary>
        /// Dispatches JSON from the ordered channel by its type field; each handler deserializes
        /// the text again as its specific message type. Ping, Log and Error are marshalled to the
        /// main thread, while the others run on the calling thread.
        /// </summary>
        private void OnTextOrderedMessage(string message)
        {
            FromRemoteMessage baseMsg = JsonConvert.DeserializeObject<FromRemoteMessage>(message);

            switch (baseMsg.type)
            {
                case MessageType.Ping:
                    DispatcherThread.RunOnMainThread(() => OnProxyPing());
                    break;
                case MessageType.Log:
                    DispatcherThread.RunOnMainThread(() => OnProxyLog(message));
                    break;
                case MessageType.Error:
                    DispatcherThread.RunOnMainThread(() => OnError(message));
                    break;
                case MessageType.ClientConnected:
                    OnClientJoin(message);
                    break;
                case MessageType.ShareSetup:
                    OnShareSetup();
                    break;
                case MessageType.MeetingJoin:
                    OnMeetingJoin();
                    break;
                case MessageType.FrameReceive:
                    OnFrameReceive(message);
                    break;
                default:
#pragma warning disable CS0612
                    Debug.LogError($"MediaProxyTextureStream::OnTextOrderedMessage: Unknown command type {baseMsg.type}");
#pragma warning restore CS0612
                    break;
            }
        }

        private void OnFrameReceive(string message)
        {
            FrameReceiveMessage frameReceiveMessage = JsonConvert.DeserializeObject<FrameReceiveMessage>(message);

            // An acknowledgement for any number other than the latest packet is only logged, and
            // the resend timer in UpdateEncoder keeps repeating the current packet.
            if (frameReceiveMessage.frameNumber == lastSentFrameNumber)
            {
                sendNextFrame = true;
            }
            else
            {
                Debug.LogError(
                    $"MediaProxyTextureStream::OnFrameReceive: Frame number mismatch; current {lastSentFrameNumber} != received {frameReceiveMessage.frameNumber}!");
            }
        }

        private void OnClientJoin(string message)
        {
            ClientJoinedMessage clientJoinedMsg = JsonConvert.DeserializeObject<ClientJoinedMessage>(message);
            // Only our own client id starts the meeting join; the proxy receives the room name,
            // the meeting token and the target framerate in the chunkBufferSize field.
            if (clientJoinedMsg.clientId == dataClientId)
            {
                Debug.Log($"MediaProxyTextureStream::OnClientJoin: Connected to media proxy with clientId {dataClientId}, joining daily meeting {dailyRoomName}");
                
                ConnectToDailyMessage connectDailyMsg = new ConnectToDailyMessage()
                {
                    type = (int)MessageType.MeetingJoin,
                    room = dailyRoomName,
                    token = RoomManager.Current.dailyMeetingToken,
                    chunkBufferSize = JalnoRel.Components.Streaming.GetEncoderSettings().TargetFramerate // FPS
                };

                dataClient.SendData(Channel.ordered, JsonConvert.SerializeObject(connectDailyMsg));
            }
            else
            {
                // Any other client id stops this presentation, dispatched to the main thread.
                Debug.LogWarning($"MediaProxyTextureStream::OnClientJoin: New client {clientJoinedMsg.clientId} joined, stopping our current presentation! (dataClientId {dataClientId})");
                DispatcherThread.RunOnMainThread(() => MediaManager.StopPresentation(id));
            }
        }

        private void OnShareSetup()
        {
            Debug.Log("MediaProxyTextureStream::OnShareSetup: Instructing remote to start share");
            
            ToRemoteMessage message = new ToRemoteMessage()
            {
                type = (int)MessageType.ShareStart
            };

            dataClient.SendData(Channel.ordered, JsonConvert.SerializeObject(message));
        }

        private void OnMeetingJoin()
        {
            Debug.Log("MediaProxyTextureStream::OnJoinedMeeting");
            // Only raises a flag; the coroutine creates the encoder on a later tick once a source
            // texture is present.
            enableEncoder = true;
        }
        
        private void OnProxyPing()
        {
            Debug.Log("MediaProxyTextureStream::OnProxyPing");
        }
        
        private void OnProxyLog(string message)
        {
            LogMessage logMsg = JsonConvert.DeserializeObject<LogMessage>(message);
            Debug.Log($"MediaProxyTextureStream::OnProxyLog: {logMsg.message}");
        }
        
        private void OnError(string message)
        {
            ErrorMessage errorMsg = JsonConvert.DeserializeObject<ErrorMessage>(message);
            OnError(errorMsg.title, errorMsg.error);
        }

        private void OnError(string title, string error)
        {
            // Both error paths end here: the error is logged with its title, and the presentation
            // is stopped by id.
            Debug.LogError($"MediaProxyTextureStream::OnError: {id}, Title {title}, Error {error}");
            MediaManager.StopPresentation(id);
        }

        /// <summary>
        /// Sizes the buffers and timers from the encoder settings, sends the encoder header as the
        /// first packet, then subscribes to encoded frames. At TargetFramerate 30,
        /// maxOutboundFrames is round(30 × 0.2) = 6 and the resend threshold is (1/30) × 2 ≈ 0.067
        /// s; at 2 fps the rounding gives 0, and Mathf.Max raises it to 1.
        /// </summary>
        private void EnableEncoder()
        {
            if (encoder != null)
            {
                Debug.Log($"MediaProxyTextureStream::EnableEncoder: Encoder already alive, ignoring!");
                return;
            }
            
            int width = sourceTexture.width;
            int height = sourceTexture.height;

            EncoderSettings encoderSettings = JalnoRel.Components.Streaming.GetEncoderSettings();
            
            frameBufferSize = encoderSettings.OutputBufferSize;
            maxOutboundFrames = Mathf.Max(1, Mathf.RoundToInt(encoderSettings.TargetFramerate * maxOutboundFPSPercentage));
            outputPacketRetryThreshold = (1 / (float)encoderSettings.TargetFramerate) * missedFramesResendThreshold;
            
            // Rent a set of buffers to use for outbound egress
            // Frame number (4) + Frame Data (n)
            bufferPrefixLength = sizeof(uint);
            Debug.Log($"MediaProxyTextureStream::EnableEncoder: Parameters; maxOutboundFrames {maxOutboundFrames}, outputPacketRetryThreshold {outputPacketRetryThreshold}, bufferPrefixLength {bufferPrefixLength}");
            
            // The pool gets one buffer per allowed queued frame; OnEncodedFrame allocates extra
            // buffers if the pool runs dry.
            for (int i = 0; i < maxOutboundFrames; ++i)
            {
                frameBufferPool.Add(new byte[frameBufferSize]);
            }

            // Sized for the 4-byte frame-number prefix plus a full OutputBufferSize frame.
            outboundBuffer = new byte[frameBufferSize + bufferPrefixLength];

            encoder = new Encoder(width, height, sourceTexture.graphicsFormat, encoderSettings);
            encoder.Init(sourceTexture);
            
            // Send header
            Debug.Log("MediaProxyTextureStream::EnableEncoder: Sending header");
            // The header is sent without waiting for an acknowledgement and takes frame number 1;
            // once the proxy acknowledges it, sendNextFrame lets the first encoded frame follow.
            SetupOutboundBuffer(new FrameBuffer()
            {
                Length = encoder.Header.Length,
                Buffer = encoder.Header
            });
            SendOutboundBuffer();
            
            encoder.EncodedFrame += OnEncodedFrame;
        }

        /// <summary>
        /// Encoder callback: copies the frame into a pooled managed array and queues it with its
        /// length for the coroutine to send.
        /// </summary>
        private void OnEncodedFrame(Unity.Collections.NativeArray<byte> frame)
        {
            // Copy frame into output buffer
            if (!frameBufferPool.TryTake(out byte[] frameBuffer))
            {
                Debug.LogError($"MediaProxyTextureStream::OnEncodedFrame: Pool exhausted, creating new element!");
                frameBuffer = new byte[frameBufferSize];
            }

            Unity.Collections.NativeArray<byte>.Copy(frame, frameBuffer, frame.Length);
            
            frameBuffers.Enqueue(new FrameBuffer()
            {
                Length = frame.Length,
                Buffer = frameBuffer
            });
        }

        /// <summary>
        /// Builds the packet as the incremented frame number in 4 bytes, in BitConverter's machine
        /// byte order, followed by Length bytes of frame data; a 1000-byte frame gives
        /// outboundLength 1004.
        /// </summary>
        private void SetupOutboundBuffer(FrameBuffer frameBuffer)
        {
            uint frameNumber = ++lastSentFrameNumber;
            // Copy frame number
            Array.Copy(BitConverter.GetBytes(frameNumber), outboundBuffer, bufferPrefixLength);

            // Copy frame data
            Array.Copy(frameBuffer.Buffer, 0, outboundBuffer, bufferPrefixLength, frameBuffer.Length);
            outboundLength = frameBuffer.Length + bufferPrefixLength;
        }

        /// <summary>
        /// Records the send time used by the resend check; the timestamp is updated even when
        /// dataClient is null and nothing is sent.
        /// </summary>
        private void SendOutboundBuffer()
        {
            lastFrameSentTime = realtimeSinceStartup;
            dataClient?.SendData(Channel.unordered, outboundBuffer, outboundLength);
        }

        private void DisposeEncoder(Encoder encoder)
        {
            Debug.Log($"MediaProxyTextureStream::DisposeEncoder: Start");
            encoder.Stop();
            Debug.Log($"MediaProxyTextureStream::DisposeEncoder: Stop");
        }

        void ITextureConsumer.SetSource(ITextureProducer source)
        {
            // The texture is read once from the producer; RemoveSource blocks a pending encoder
            // creation but leaves an existing encoder running.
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
            // Dailyshare fills sourceWebView, the original always-enabled state and the fallback
            // coroutine through ref parameters; StartPresentation gets fallbackCts the same way,
            // and StopPresentation releases them.
            return Dailyshare.JoinPresentation(id, sourceId, state, ref sourceWebView, ref origSourceBlitState, ref receiveFallbackCoroutine, nameof(MediaProxyTextureStream));
        }

        protected override bool StartPresentation(out MediaObjectState state)
        {
            return Dailyshare.StartPresentation(sourceId, id, nameof(MediaProxyTextureStream), ref fallbackCts, out state);
        }

        protected override void UpdatePresentation(MediaObjectState state)
        {
            Debug.LogError($"MediaProxyTextureStream::UpdatePresentation: Not supported!");
        }

        /// <summary>
        /// The coroutine is stopped first so no later tick touches the encoder or client being
        /// released. Then the encoder is stopped, the data client disposed and the fallback work
        /// cancelled; the source is restored through Dailyshare only if a source webview was
        /// recorded, and the subscription is removed.
        /// </summary>
        protected override void StopPresentation()
        {
            Debug.Log($"MediaProxyTextureStream::StopPresentation: {id}");
            
            if (updateEncoderCoroutine != null)
            {
                MediaManager.Instance.StopCoroutine(updateEncoderCoroutine);
                updateEncoderCoroutine = null;
            }
            
            if (encoder != null)
            {
                DisposeEncoder(encoder);
                encoder = null;
            }

            if (dataClient != null)
            {
                dataClient.Dispose();
                dataClient = null;
            }

            if (fallbackCts != null)
            {
                fallbackCts.Cancel();
            }

            if (receiveFallbackCoroutine != null)
            {
                MediaManager.Instance.StopCoroutine(receiveFallbackCoroutine);
            }

            if (sourceWebView != null)
            {
                Dailyshare.Cleanup(id, sourceId, origSourceBlitState, nameof(MediaProxyTextureStream));
            }

            MediaManager.Unsubscribe(sourceId, this);
        }
    }
}
