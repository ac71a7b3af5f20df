/*
 * Mirrors a WebView media object's URL across participants. The presenting side records the
 * current URL as the start state, keeps the source always enabled, and reports each later
 * navigation through UpdatePresentationInternal. Joining sides load the shared URL, and
 * UpdatePresentation reloads it whenever an update arrives.
 */
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Protocol.Proto.MediaObject;
using Zensatra.Media.Objects;
using Zensatra.Protocol.Proto.Presentation;
using UnityEngine;

namespace Zensatra.Media.Presentation
{
    public class WebView : BaseMediaPresentation
    {
        private Zensatra.Media.Objects.WebView source;
        private bool persistent;
        private bool origSourceBlitState;

        public WebView(string id, uint sourceClientId, IMediaObject sourceMediaObject, Start.Types.Type type, bool persistent = false)
            : base(id, type, sourceClientId, sourceMediaObject)
        {
            this.source = sourceMediaObject as Zensatra.Media.Objects.WebView;
            this.persistent = persistent;
        }

        protected override bool IsPersistent()
        {
            return persistent;
        }

        protected override bool CanReuse()
        {
            return false;
        }

        protected override bool JoinPresentation(MediaObjectState state)
        {
            Debug.Log($"WebView::JoinPresentation: {id}, {state}");

            // Joiners set the restore options to the shared URL before loading it and enabling the
            // view.
            source.SetRestoreOnTermination(true);
            source.SetRestoreUrl(state.Web.Url);
            source.LoadUrl(state.Web.Url);
            source.SetAlwaysEnabled(true);

            return true;
        }

        protected override bool StartPresentation(out MediaObjectState state)
        {
            string url = source.Url;
            Debug.Log($"WebView::StartPresentation: {id}, {url}");
            // The prior AlwaysEnabled value is saved here so StopPresentation can put it back.
            origSourceBlitState = source.AlwaysEnabled;
            source.SetAlwaysEnabled(true);
            source.UrlChanged += OnSourceUrlChanged;

            state = new MediaObjectState()
            {
                Web = new WebState()
                {
                    Url = url
                }
            };
            
            return true;
        }

        protected override void UpdatePresentation(MediaObjectState state)
        {
            source.LoadUrl(state.Web.Url);
        }

        protected override void StopPresentation()
        {
            // Unsubscribes before restoring, so no further URL changes are reported for this
            // presentation.
            source.UrlChanged -= OnSourceUrlChanged;
            source.SetAlwaysEnabled(origSourceBlitState);
        }

        private void OnSourceUrlChanged(object sender, Vuplex.WebView.UrlChangedEventArgs e)
        {
            UpdatePresentationInternal(new MediaObjectState() { Web = new WebState() { Url = e.Url } });
        }
    }
}
