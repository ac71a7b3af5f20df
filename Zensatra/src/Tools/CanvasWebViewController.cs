/*
 * Adapts a Vuplex CanvasWebViewPrefab to WebViewControllerBase. Start subscribes to the prefab's
 * Initialized event, and that handler loads any stored Url, hooks page URL changes and emitted
 * messages, then sets the initialized flag. LoadUrl, PostMessage and ExecuteJavaScript act on the
 * web view only after that flag is set, and otherwise they log an error.
 */
using System;
using UnityEngine;
using Vuplex.WebView;

namespace Zensatra.Tools
{
    public class CanvasWebViewController : WebViewControllerBase
    {
        private bool initialized = false;

        [SerializeField]
        private CanvasWebViewPrefab canvasWebView;

        public IWebView WebView => canvasWebView != null ? canvasWebView.WebView : null;

        private void Awake()
        {
            
        }

        private void Start()
        {
            canvasWebView.Initialized += OnInitialized;
        }

        private void OnInitialized(object sender, System.EventArgs e)
        {
            if (!string.IsNullOrEmpty(Url) && canvasWebView != null && canvasWebView.WebView != null)
            {
                canvasWebView.WebView.LoadUrl(Url);
            }

            canvasWebView.WebView.UrlChanged += OnWebViewUrlChange;
            canvasWebView.WebView.MessageEmitted += OnMessageEmitted;
            // The flag is set last, after both subscriptions, so calls gated on it never reach a
            // web view whose events are not yet hooked.
            initialized = true;
        }

        private void OnWebViewUrlChange(object sender, UrlChangedEventArgs e)
        {
            // Navigation inside the page is reported through InternalUrlChange, which is separate
            // from StateUpdated; LoadUrl and InvokeUrlChange raise StateUpdated.
            InternalUrlChange?.Invoke(e.Url);
        }
        

        public override void LoadUrl(string url, bool invokeUpdate = true)
        {
            // Url is stored even when loading fails, so a call made before initialization still
            // takes effect. For example, LoadUrl("a") before the prefab is ready logs an error,
            // then the Initialized handler loads "a".
            Url = url;
            if (canvasWebView == null)
            {
                Debug.LogError("CanvasWebViewController::LoadUrl: Can't load url, CanvasWebView is null!");
            }
            else if (initialized)
            {
                canvasWebView.WebView.LoadUrl(url);
                // Passing false loads the page without notifying StateUpdated listeners.
                if (invokeUpdate)
                {
                    StateUpdated?.Invoke(this);
                }
            }
            else
            {
                Debug.LogError("CanvasWebViewController::LoadUrl: Can't load url. WebView not initialized!");
            }
        }
        
        public void LoadUrl(string url)
        {
            LoadUrl(url, true);
        }

        public override void InvokeUrlChange()
        {
            StateUpdated?.Invoke(this);
        }

        public override void PostMessage(string data)
        {
            if (initialized)
            {
                WebView.PostMessage(data);
            }
            else
            {
                Debug.LogError($"CanvasWebViewController::PostMessage: Could not post message {data}. WebView not initialized!");
            }
        }

        public override void ExecuteJavaScript(string javascript)
        {
            if (initialized)
            {
                WebView.ExecuteJavaScript(javascript);
            }
            else
            {
                Debug.LogError($"CanvasWebViewController::ExecuteJavaScript: Could not execute javascript {javascript}. WebView not initialized!");
            }
        }

        public override void SetResolution(int width, int height)
        {
            Debug.LogError($"CanvasWebViewPrefabController::SetResolution: Not supported!");
        }
    }
}
