/*
 * Runs a desktop share in one of two roles. As presenter, StartPresentation loads the share page
 * into the local desktop object's web view, reacts to the page's messages and starts the JPEG
 * fallback upload. As joiner, JoinPresentation delegates to Dailyshare, which points the source
 * web view at the shared URL and starts the fallback receiver. StopPresentation tells the roles
 * apart by which of desktopView or webView was set, and then cancels or stops whichever fallback
 * routine exists.
 */
using System;
using System.Threading;
using Zensatra.Managers;
using Zensatra.Media.Objects;
using Zensatra.Protocol.Proto.MediaObject;
using Zensatra.Protocol.Proto.Presentation;
using Newtonsoft.Json;
using UnityEngine;

using ZensatraMediaDailyshare = Zensatra.Media.Dailyshare;

namespace Zensatra.Media.Presentation
{
    public class DesktopView : BaseMediaPresentation
    {
        private Objects.WebView webView;
        /// <summary>
        /// Fully qualified because, inside this class, the name DesktopView refers to the
        /// presentation class itself.
        /// </summary>
        private global::Zensatra.Media.Objects.DesktopView desktopView;
        private bool origSourceBlitState = false;
        private CancellationTokenSource fallbackCts;
        private Coroutine receiveFallbackCoroutine;

        public DesktopView(string id, uint sourceClientId, Interfaces.IMediaObject sourceMediaObject) :
            base(id, Start.Types.Type.DesktopView, sourceClientId, sourceMediaObject)
        {
        }

        /// <summary>
        /// Page messages are parsed as JSON carrying only a type. Error stops the whole
        /// presentation, MeetingJoin triggers screen sharing, and ShareStart is only logged. Types
        /// such as Ping and Log end up in the default branch.
        /// </summary>
        private void OnWebViewMessageEmitted(object sender, Vuplex.WebView.EventArgs<string> e)
        {
            Debug.Log($"DesktopView::OnWebViewMessageEmitted: {id}, {e.Value}");
            ZensatraMediaDailyshare.FromRemoteMessage message = JsonConvert.DeserializeObject<ZensatraMediaDailyshare.FromRemoteMessage>(e.Value);
            switch (message.type)
            {
                case ZensatraMediaDailyshare.MessageType.Error:
                    OnError(e.Value);
                    break;

                case ZensatraMediaDailyshare.MessageType.MeetingJoin:
                    EnableDesktopShare();
                    break;

                case ZensatraMediaDailyshare.MessageType.ShareStart:
                    Debug.Log($"DesktopView::OnWebViewMessageEmitted: {id}, screenshare started!");
                    break;

                default:
                    Debug.LogError($"DesktopView::OnWebViewMessageEmitted: {id}, unknown message type {message.type}");
                    break;
            }
        }

        /// <summary>
        /// Parses the same payload again as title and error text before asking MediaManager to stop
        /// this presentation by id.
        /// </summary>
        private void OnError(string message)
        {
            ZensatraMediaDailyshare.ErrorMessage error = JsonConvert.DeserializeObject<ZensatraMediaDailyshare.ErrorMessage>(message);
            Debug.LogError($"DesktopView::OnError: {id}, Title " + error.title + ", Error " + error.error);

            MediaManager.StopPresentation(id);
        }

        /// <summary>
        /// Runs only after MeetingJoin, so the page has joined the meeting before screen sharing is
        /// requested.
        /// </summary>
        private void EnableDesktopShare()
        {
            Debug.Log($"DesktopView::EnableDesktopShare: {id}, enabling streamed desktop view.");
            desktopView.WebView.ExecuteJavaScript(ZensatraMediaDailyshare.StartScreenshareCommand);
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
            return ZensatraMediaDailyshare.JoinPresentation(id, sourceMediaObject.GetId(), state, ref webView,
                ref origSourceBlitState, ref receiveFallbackCoroutine, "DesktopView");
        }

        /// <summary>
        /// Subscribes before loading the URL so no page message is missed. The page is loaded
        /// without the fallback parameter. Dailyshare.StartPresentation then starts capturing from
        /// this desktop object and returns the URL with the parameter for joiners.
        /// </summary>
        protected override bool StartPresentation(out MediaObjectState state)
        {
            state = null;
            desktopView = sourceMediaObject as global::Zensatra.Media.Objects.DesktopView;
            if (desktopView == null)
            {
                Debug.LogError($"DesktopViewState::StartPresentation: {id}, source not found!");
                return false;
            }

            desktopView.WebView.MessageEmitted += OnWebViewMessageEmitted;
            var url = ZensatraMediaDailyshare.GetCurrentDailyUrl();
            desktopView.WebView.LoadUrl(url);

            return ZensatraMediaDailyshare.StartPresentation(desktopView.Id, id, "DesktopView", ref fallbackCts, out state);
        }

        /// <summary>
        /// Shared desktop state cannot be updated; only an error is logged.
        /// </summary>
        protected override void UpdatePresentation(MediaObjectState state)
        {
            Debug.LogError($"DesktopViewState::UpdatePresentation: {id}, not supported!");
        }

        /// <summary>
        /// Presenter side: switches the web view back to LocalDesktopView and unsubscribes. Joiner
        /// side: restores the saved AlwaysEnabled state. In both cases, any fallback routine is
        /// then ended.
        /// </summary>
        protected override void StopPresentation()
        {
            Debug.Log($"DesktopView::StopPresentation: {id},");
            if (desktopView != null)
            {
                desktopView.WebView.LoadUrl(ZensatraMediaDailyshare.LocalDesktopView);
                desktopView.WebView.MessageEmitted -= OnWebViewMessageEmitted;
            }
            else if (webView != null)
            {
                ZensatraMediaDailyshare.Cleanup(id, sourceMediaObject.GetId(), origSourceBlitState, "DesktopView");
            }
            else
            {
                Debug.LogError($"DesktopView::StopPresentation: {id}, source object not found!");
            }

            // Cancelling ends SendFallback's loop, which then stops the encoder and disposes this
            // source.
            if (fallbackCts != null)
                fallbackCts.Cancel();

            if (receiveFallbackCoroutine != null)
                MediaManager.Instance.StopCoroutine(receiveFallbackCoroutine);
        }
    }
}
