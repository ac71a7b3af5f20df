/*
 * Builds the share-page URLs from the current room and runs a JPEG fallback that mirrors a shared
 * view through storage. On the presenting side, SendFallback reads a web or desktop view's texture
 * back from the GPU, hands it to a background JPEG encoder and uploads each encoded frame to one
 * signed URL. On the joining side, ReceiveFallback reads the fallback item name from its web
 * view's URL and keeps pushing fresh signed download URLs into the page. StartPresentation and
 * JoinPresentation start these coroutines on MediaManager.Instance, and Cleanup restores the
 * joiner's web view. Timing and quality come from static fields that SetFallbackParameters can
 * change at any time.
 */
using Zensatra.Managers;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using LightBuzz.Jpeg;
using Newtonsoft.Json;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Vuplex.WebView;

namespace Zensatra.Media
{
    public static class Dailyshare
    {
        /// <summary>
        /// Computed once, when the type is first initialised, so ConfigManager.Config must already
        /// be loaded before anything touches Dailyshare. LocalDesktopView below relies only on a
        /// const, so field order does not matter for it.
        /// </summary>
        public readonly static string BaseDailyUrl = ConfigManager.Config.ZensatraBaseUrl + ConfigManager.Config.DailyShare;
        public readonly static string LocalDesktopView = BaseDailyUrl + "?" + ViewDesktopParameter;

        /// <summary>
        /// Defaults used until SetFallbackParameters is called. Quality is passed to the encoder
        /// once, when SendFallback starts, but the interval and threshold values are read on every
        /// loop pass, so changing them affects runs already in progress.
        /// </summary>
        private static int fallbackQuality = 50;
        private static float fallbackSendInterval = 2f;
        private static float fallbackReceiveInterval = 1f;
        private static float fallbackWaitForOutputThreshold = 5f;

        public struct ClientJoinedMessage
        {
            public string clientId;
        }

        public struct ConnectToDailyMessage
        {
            public int type;
            public string room;
            public string token;
            public int chunkBufferSize;
        }

        /// <summary>
        /// Values fall into three groups: negatives, 1 to 7, and 10 to 13. In this document,
        /// ReceiveFallback handles ShareReceive and ShareStop, and the DesktopView presentation
        /// handles Error, MeetingJoin and ShareStart; other types reach its default branch.
        /// </summary>
        public enum MessageType
        {
            None = 0,

            Ping = -3,
            Log = -2,
            Error = -1,

            MeetingJoin = 1,
            ShareSetup = 2,
            ShareStart = 3,
            ClientConnected = 4,
            ShareReceive = 5,
            ShareStop = 6,
            FrameReceive = 7,

            JoinMeeting = 10,
            SetupShare = 11,
            StartShare = 12,
            RestartShare = 13
        }

        public struct ToRemoteMessage
        {
            public int type;
        }

        public struct FromRemoteMessage
        {
            public MessageType type;
        }

        public struct ErrorMessage
        {
            public string title;
            public string error;
        }

        public struct LogMessage
        {
            public string message;
        }

        public struct FrameReceiveMessage
        {
            public MessageType type;
            public ushort frameNumber;
        }

        /// <summary>
        /// Serialized into the request sent to AWSManager.GenerateSignedUrl. The upload request
        /// leaves signedUrlType unset, while the download request sets it to getObject.
        /// </summary>
        private struct FallbackSignedUrlRequest
        {
            public string signedUrlForFile;
            public string fileType;
            public string teamId;
            public string prefix;
            public string signedUrlType;
            public int ttl;
        }

        /// <summary>
        /// The image URL is placed inside single quotes in this JavaScript call, so it becomes a
        /// string argument in the page.
        /// </summary>
        private const string fallbackUpdateCommand = "updateFallbackUrl('{0}')";
        public const string OpenSocketConnectionCommand = "openSocketConnection({0}, {1})";
        public const string StartScreenshareCommand = "enableScreenshare()";
        public const string EnableShareCommand = "enableStreaming()";

        public const string FallbackItemParameter = "fallbackItem";
        public const string ViewDesktopParameter = "viewDesktop";
        private const string fallbackContentType = "image/jpeg";
        private const string fallbackPrefix = "sessionSharing";

        /// <summary>
        /// Takes ownership of externalCts and disposes it on every exit path after frame capture
        /// has begun, so callers should only Cancel it. Exits early, without starting the encoder,
        /// if the media object, its texture or the signed upload URL is missing.
        /// </summary>
        public static IEnumerator SendFallback(int sourceId, string fallbackItem, string teamId, CancellationTokenSource externalCts)
        {
            Debug.Log($"DailyShare::SendFallback: Start with parameters; sourceId {sourceId}, quality {fallbackQuality}, interval {fallbackSendInterval}, fallbackItem {fallbackItem}, teamId {teamId}");
            CancellationToken token = externalCts.Token;

            Objects.BaseMediaObject mediaObject = MediaManager.GetMediaObject<Objects.BaseMediaObject>(sourceId);
            if (mediaObject == null)
            {
                Debug.LogError($"Dailyshare::SendFallback: Media object {sourceId} not found!");
                yield break;
            }

            // Only the two view types that expose GetTexture are checked; any other media object
            // leaves texture null and ends the coroutine.
            Texture texture = null;
            if (mediaObject is Objects.WebView)
                texture = (mediaObject as Objects.WebView).GetTexture();

            if (mediaObject is Objects.DesktopView)
                texture = (mediaObject as Objects.DesktopView).GetTexture();

            if (texture == null)
            {
                Debug.LogError($"Dailyshare::SendFallback: DesktopView {sourceId} texture not found!");
                yield break;
            }

            FallbackSignedUrlRequest request = new FallbackSignedUrlRequest()
            {
                signedUrlForFile = fallbackItem,
                fileType = fallbackContentType,
                teamId = teamId,
                prefix = fallbackPrefix,
                ttl = 21600 // 6h
            };

            string uploadUrl = null;
            Debug.Log($"Dailyshare::SendFallback: Generating signed url");
            // The signed URL is generated once and reused for every frame, so each upload replaces
            // the previous image under the same fallback item name.
            yield return AWSManager.GenerateSignedUrl(request, (url) => uploadUrl = url, null);

            if (string.IsNullOrEmpty(uploadUrl))
            {
                Debug.LogError($"Dailyshare::SendFallback: Failed to create signed upload url!");
                yield break;
            }

            Debug.Log($"Dailyshare::SendFallback: Signed upload url generated");

            if (token.IsCancellationRequested)
                yield break;

            int width = texture.width;
            int height = texture.height;
            // Four bytes per pixel to match the 8-bit RGBA or BGRA layouts ToPixelFormat supports;
            // for example, 1920 by 1080 gives 8,294,400 bytes. Because the size is taken once, a
            // later change to the texture's size would not be picked up.
            int length = width * height * 4;
            NativeArray<byte> bitmap = new NativeArray<byte>(length, Allocator.Persistent);
            byte[] encoderInput = new byte[length];

            // The encoder thread and this coroutine share three objects. encoderInput holds the
            // frame to encode, signal wakes the encoder once per captured frame, and encoderOutput
            // returns the finished JPEGs. The internal cts is separate from the caller's token so
            // the encoder is stopped only in the shutdown block below.
            ConcurrentQueue<byte[]> encoderOutput = new ConcurrentQueue<byte[]>();
            AutoResetEvent signal = new AutoResetEvent(false);
            CancellationTokenSource cts = new CancellationTokenSource();

            PixelFormat pixelFormat = ToPixelFormat(texture.graphicsFormat);
            // LongRunning asks for a dedicated thread, because FallbackEncodeTask blocks on the
            // signal for the whole session.
            Task encodeTask = new Task(() => FallbackEncodeTask(width, height, fallbackQuality, pixelFormat, encoderInput, encoderOutput, signal, cts.Token), TaskCreationOptions.LongRunning);
            encodeTask.Start();

            // Each pass captures one frame, waits for the encoder, uploads any queued output, and
            // then sleeps for fallbackSendInterval.
            while (!token.IsCancellationRequested)
            {
                var request2 = AsyncGPUReadback.RequestIntoNativeArray(ref bitmap, texture);

                while (!request2.done && !request2.hasError && !token.IsCancellationRequested)
                    yield return null;

                if (token.IsCancellationRequested)
                    break;

                if (request2.hasError)
                {
                    Debug.LogError($"Dailyshare::SendFallback: Failed to capture frame!");
                    break;
                }

                // The readback is copied into the array the encoder reads, and then the encoder is
                // woken. AutoResetEvent releases one wait per Set.
                bitmap.ToBytes(ref encoderInput);
                signal.Set();

                // Waits at most about fallbackWaitForOutputThreshold seconds of frame time. With
                // the default of 5 and 60 fps, that is roughly 300 frames. The loop ends early as
                // soon as anything is queued.
                float elapsed = fallbackWaitForOutputThreshold;
                while (encoderOutput.Count == 0 && elapsed >= 0f)
                {
                    if (token.IsCancellationRequested)
                        break;

                    yield return null;
                    elapsed -= Time.deltaTime;
                }

                if (token.IsCancellationRequested)
                    break;

                // After a timeout, this pass uploads nothing. A late frame stays queued and is
                // uploaded on a later pass together with any newer ones.
                if (elapsed <= 0f)
                    Debug.LogWarning($"Dailyshare::SendFallback: Encoder overshoot the target duration {fallbackWaitForOutputThreshold}");

                string error = null;
                // Uploads every queued frame in order, oldest first. Any upload error ends both
                // this loop and the outer capture loop.
                while (encoderOutput.TryDequeue(out byte[] frame))
                {
                    yield return AWSManager.UploadBytes(uploadUrl, fallbackContentType, frame, (e) => error = e);

                    if (!string.IsNullOrEmpty(error))
                    {
                        Debug.LogError($"DailyShare::SendFallback: Failed to upload file, reason " + error);
                        break;
                    }

                    if (token.IsCancellationRequested)
                        break;
                }

                if (!string.IsNullOrEmpty(error))
                    break;

                if (token.IsCancellationRequested)
                    break;

                yield return new WaitForSeconds(fallbackSendInterval);
            }

            // The cancel must come before Set. The woken encoder then sees cancellation and leaves
            // its loop. Without the Set, it would stay blocked in WaitOne and encodeTask.Wait
            // would never return.
            Debug.Log($"DailyShare::SendFallback: Stopping encoder");
            cts.Cancel();
            signal.Set();
            encodeTask.Wait();
            Debug.Log($"DailyShare::SendFallback: Encoder stopped");

            externalCts.Dispose();
            cts.Dispose();
            bitmap.Dispose();
            encoderInput = null;

            Debug.Log($"DailyShare::SendFallback: Stop with sourceId {sourceId}");
        }

        /// <summary>
        /// Runs on a joining client for as long as the target web view exists. It first waits for
        /// the page URL to carry the fallback item, then regenerates a short-lived signed download
        /// URL every fallbackReceiveInterval seconds and passes it to the page, except while a live
        /// share is being received.
        /// </summary>
        public static IEnumerator ReceiveFallback(int targetId, string teamId)
        {
            Objects.WebView target = MediaManager.GetMediaObject<Objects.WebView>(targetId);
            if (target == null)
            {
                Debug.LogError($"Dailyshare::ReceiveFallback: WebView not found {targetId}");
                yield break;
            }

            string fallbackItem = null;
            string url = null;
            // Polls every 0.1 seconds until the web view has navigated to a share-page URL. The
            // loop then breaks whether or not the parameter was found, and the check below handles
            // a missing parameter.
            while (string.IsNullOrEmpty(fallbackItem))
            {
                url = target.Url;
                if (url.StartsWith(BaseDailyUrl))
                {
                    Debug.Log($"Dailyshare::ReceiveFallback: Fallback url parsed; " + url);
                    // The whole URL is parsed, so the first key includes everything before the
                    // question mark. fallbackItem is appended last by GetCurrentDailyUrl(string),
                    // so its key parses normally.
                    NameValueCollection parameters = HttpUtility.ParseQueryString(url);
                    fallbackItem = parameters.Get(FallbackItemParameter);
                    break;
                }

                yield return new WaitForSeconds(0.1f);
            }

            if (string.IsNullOrEmpty(fallbackItem))
            {
                Debug.LogError($"Dailyshare::ReceiveFallback: Failed to parse fallbackItem from " + url);
                yield break;
            }

            // The ttl is 10 against 21600 for the upload URL, so each download URL is short-lived
            // and is replaced on every receive interval.
            FallbackSignedUrlRequest request = new FallbackSignedUrlRequest()
            {
                signedUrlForFile = fallbackItem,
                fileType = fallbackContentType,
                teamId = teamId,
                prefix = fallbackPrefix,
                ttl = 10,
                signedUrlType = "getObject",
            };

            // This flag is shared between the page message handler and the loop below.
            // ShareReceive pauses polling and ShareStop resumes it, so images are fetched only
            // while no live share is arriving.
            bool updateFallback = true;
            target.MessageEmitted += (sender, args) =>
            {
                FromRemoteMessage message = JsonConvert.DeserializeObject<FromRemoteMessage>(args.Value);
                if (message.type == MessageType.ShareReceive)
                {
                    updateFallback = false;
                    Debug.LogWarning($"DailyShare::ReceiveFallback: Halting fallback image retrieval!");
                }
                else if (message.type == MessageType.ShareStop)
                {
                    updateFallback = true;
                    Debug.LogWarning($"DailyShare::ReceiveFallback: Resuming fallback image retrieval!");
                }
            };

            string imageUrl = null;
            while (target != null) // Coroutine will auto-stop when target is destroyed
            {
                // While paused, the loop checks once per frame without generating URLs.
                if (!updateFallback)
                {
                    yield return null;
                    continue;
                }

                // A failed generation is only logged, and the loop retries after the usual
                // interval.
                yield return AWSManager.GenerateSignedUrl(request, (d) => imageUrl = d, null);

                if (string.IsNullOrEmpty(imageUrl))
                {
                    Debug.LogWarning($"DailyShare::ReceiveFallback: Failed to create signed download url, retrying!");
                }
                else
                {
                    if (target != null)
                        target.ExecuteJavaScript(string.Format(fallbackUpdateCommand, imageUrl));
                }

                yield return new WaitForSeconds(fallbackReceiveInterval);
            }
        }

        /// <summary>
        /// Runs on the task thread started by SendFallback. Each wake encodes the whole shared
        /// input buffer and queues the JPEG bytes. Logging is routed through
        /// Dispatcher.RunOnMainThread, and the using block disposes the encoder when cancellation
        /// ends the loop.
        /// </summary>
        private static void FallbackEncodeTask(int width, int height, int quality, PixelFormat pixelFormat, byte[] input, ConcurrentQueue<byte[]> output, AutoResetEvent signal, CancellationToken token)
        {
            Dispatcher.RunOnMainThread(() => Debug.Log($"DailyShare::FallbackEncodeTask: Start separate thread for encoding jpeg images."));

            using (JpegEncoder encoder = new JpegEncoder())
            {
                while (!token.IsCancellationRequested)
                {
                    if (!signal.WaitOne())
                        continue;

                    if (token.IsCancellationRequested)
                        break;

                    byte[] encoded = encoder.Encode(input, width, height, quality, pixelFormat);
                    output.Enqueue(encoded);
                }
            }

            Dispatcher.RunOnMainThread(() => Debug.Log($"DailyShare::FallbackEncodeTask: Stop separate thread for encoding jpeg images."));
        }

        /// <summary>
        /// Maps only the two 8-bit UNorm layouts. Any other format, for example an sRGB variant,
        /// falls back to RGBA with a warning.
        /// </summary>
        private static PixelFormat ToPixelFormat(GraphicsFormat format)
        {
            Debug.Log("ToPixelFormat: " + format.ToString());
            switch (format)
            {
                case GraphicsFormat.R8G8B8A8_UNorm:
                    return PixelFormat.RGBA;

                case GraphicsFormat.B8G8R8A8_UNorm:
                    return PixelFormat.BGRA;

                default:
                    Debug.LogWarning($"Dailyshare::ToPixelFormat: Unknown GraphicsFormat {format}");
                    return PixelFormat.RGBA;
            }
        }

        // Returns true if successful 
        public static bool JoinPresentation(string presentationId, int sourceObjectId, Protocol.Proto.MediaObject.MediaObjectState state, ref Objects.WebView sourceWebView,
    ref bool origSourceBlitState, ref Coroutine receiveFallbackRoutine, string debugPrefix)
        {
            // The outputs are written through ref parameters. On failure, sourceWebView may be
            // null and the other two refs are left unchanged.
            sourceWebView = MediaManager.GetMediaObject<Objects.WebView>(sourceObjectId);
            if (sourceWebView == null)
            {
                Debug.LogError($"{debugPrefix}::JoinPresentation: {presentationId}, WebView from {sourceObjectId} not found!");
                return false;
            }

            string url = state?.Web?.Url;
            if (string.IsNullOrEmpty(url))
            {
                Debug.LogError(debugPrefix + "::JoinPresentation: " + presentationId + ", empty URL!");
                return false;
            }

            // Saves the previous AlwaysEnabled value so Cleanup can restore it when the
            // presentation stops.
            origSourceBlitState = sourceWebView.AlwaysEnabled;
            sourceWebView.SetAlwaysEnabled(true);
            sourceWebView.SetRestoreOnTermination(true);
            sourceWebView.LoadUrl(url);
            sourceWebView.SetRestoreUrl(url);

            Debug.Log(debugPrefix + "::JoinPresentation: " + presentationId + ", url " + url);
            // The returned Coroutine lets the caller stop the receive loop, which otherwise runs
            // until the web view is destroyed.
            receiveFallbackRoutine = MediaManager.Instance.StartCoroutine(ReceiveFallback(sourceObjectId, Analytics.TeamId));
            return true;
        }

        /// <summary>
        /// Always returns true. Overwrites fallbackCts with a new source that SendFallback will
        /// dispose. The returned state's URL carries the fallback item name, which is what a
        /// joiner's ReceiveFallback later parses.
        /// </summary>
        public static bool StartPresentation(int sourceId, string presentationId, string debugPrefix, ref CancellationTokenSource fallbackCts, out Protocol.Proto.MediaObject.MediaObjectState state)
        {
            string uniqueFallbackItemName = GetCurrentUniqueFallbackItemName();
            fallbackCts = new CancellationTokenSource();
            MediaManager.Instance.StartCoroutine(SendFallback(sourceId, uniqueFallbackItemName, Analytics.TeamId, fallbackCts));

            state = new Protocol.Proto.MediaObject.MediaObjectState()
            {
                Web = new Protocol.Proto.MediaObject.WebState()
                {
                    Url = GetCurrentDailyUrl(uniqueFallbackItemName) ?? ""
                }
            };

            Debug.Log($"{debugPrefix}::StartPresentation: {presentationId}, {state}");
            return true;
        }

        /// <summary>
        /// Only restores the saved AlwaysEnabled state. Stopping the receive coroutine is left to
        /// the caller.
        /// </summary>
        public static void Cleanup(string presentationId, int sourceObjectId, bool origSourceBlitState, string debugPrefix)
        {
            Debug.Log($"{debugPrefix}::Cleanup: {presentationId}, sourceObjectId {sourceObjectId}");
            Objects.WebView sourceWebView = MediaManager.GetMediaObject<Objects.WebView>(sourceObjectId);
            if (sourceWebView == null)
            {
                Debug.LogError($"{debugPrefix}::Cleanup: {presentationId}, WebView from {sourceObjectId} not found!");
                return;
            }

            sourceWebView.SetAlwaysEnabled(origSourceBlitState);
        }

        /// <summary>
        /// Removes hyphens from the server key, so "ab-cd-ef" becomes "abcdef" and the fallback
        /// item becomes "abcdef_fallback.jpeg".
        /// </summary>
        public static string GetCurrentDailyRoomName()
        {
            return RoomManager.Current.serverKey.Replace("-", "");
        }

        public static string GetCurrentUniqueFallbackItemName()
        {
            return GetCurrentDailyRoomName() + "_fallback.jpeg";
        }

        public static string GetCurrentDailyUrl()
        {
            return BaseDailyUrl + "?roomName=" + GetCurrentDailyRoomName() + "&meetingToken=" + RoomManager.Current.dailyMeetingToken;
        }

        /// <summary>
        /// Gives
        /// BaseDailyUrl?roomName=abcdef&amp;meetingToken=…&amp;fallbackItem=abcdef_fallback.jpeg,
        /// with the item as the last parameter.
        /// </summary>
        public static string GetCurrentDailyUrl(string fallbackItem)
        {
            return GetCurrentDailyUrl() + "&" + FallbackItemParameter + "=" + fallbackItem;
        }

        public static void SetFallbackParameters(int quality, float sendInterval, float receiveInterval, float waitForOutputThreshold)
        {
            fallbackQuality = quality;
            fallbackSendInterval = sendInterval;
            fallbackReceiveInterval = receiveInterval;
            fallbackWaitForOutputThreshold = waitForOutputThreshold;
        }
    }
}
