/*
 * Desktop media object whose texture comes from a Vuplex canvas web view routed through
 * WebViewBlitSystem. When the canvas web view finishes initializing it is registered with the blit
 * system. The WebViewAdded callback then takes the WebViewBlitSurface child as the texture
 * producer, keeps the view always enabled, loads the local desktop URL and calls Initialize. Later
 * WebViewUpdated callbacks for this view resend the producer to every registered consumer.
 */
using UnityEngine;
using Vuplex.WebView;
using System;
using Zensatra.Browser;
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Systems.Browser;

namespace Zensatra.Media.Objects
{
    public class DesktopView : BaseMediaObject
    {
        [SerializeField] private RectTransform rectTransform;
        public IWebView WebView => canvasWebViewPrefab.WebView;
        [SerializeField] private CanvasWebViewPrefab canvasWebViewPrefab;

        protected virtual void Awake()
        {
            // Subscribed once in Awake, independent of whether the component is enabled.
            canvasWebViewPrefab.Initialized += OnCanvasWebViewInitialized;
        }

        protected virtual void OnEnable()
        {
            // These blit system events are static and fire for every web view, so both handlers
            // return early unless the view is this component's own.
            WebViewBlitSystem.WebViewAdded += OnBlitSystemWebViewAdded;
            WebViewBlitSystem.WebViewUpdated += OnBlitSystemWebViewUpdated;
        }


        protected virtual void OnDisable()
        {
            WebViewBlitSystem.WebViewAdded -= OnBlitSystemWebViewAdded;
            WebViewBlitSystem.WebViewUpdated -= OnBlitSystemWebViewUpdated;
        }

        private void OnCanvasWebViewInitialized(object sender, EventArgs e)
        {
            WebViewBlitSystem.AddWebView(canvasWebViewPrefab.WebView, true, canvasWebViewPrefab.gameObject);
        }

        private void OnBlitSystemWebViewAdded(IWebView webView)
        {
            if (webView != canvasWebViewPrefab.WebView)
                return;

            texture = GetComponentInChildren<WebViewBlitSurface>();

            // Without a blit surface child, Initialize is never called, so the Initialize event
            // never fires for this object.
            if (texture == null)
            {
                Debug.LogError("WebView::OnBlitSystemWebViewAdded: ITextureProducer not found, WebView failed to initialize!");
                return;
            }
            
            WebViewBlitSystem.SetAlwaysEnabled(webView, true);
            
            webView.LoadUrl(Dailyshare.LocalDesktopView);
            
            Initialize();
        }

        private void OnBlitSystemWebViewUpdated(IWebView webView)
        {
            if (webView != canvasWebViewPrefab.WebView)
                return;
        
            // Calling SetSource again makes each consumer re-read GetTexture and GetMaterial from
            // the surface after the update.
            textureConsumers?.ForEach(c =>
            {
                c.SetSource(texture);
            });
        }

        protected override void SetInitParameters(object parameters)
        {
            
        }

        protected override void DestroyInternal()
        {
            // Destroying the GameObject takes this component with it; BaseMediaObject raises the
            // Destroy event after this returns.
            Destroy(gameObject);
        }

        public override MediaObjectType GetMediaObjectType() => MediaObjectType.Desktop;

        public Texture GetTexture()
        {
            // Returns null until the prefab has created its web view.
            if (WebView != null)
                return WebViewBlitSystem.GetBlitTexture(WebView);

            return null;
        }
    }
}
