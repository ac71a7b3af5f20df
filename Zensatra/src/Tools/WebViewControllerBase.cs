/*
 * Abstract contract for web view controllers covering the current URL, URL-change and state-update
 * notification, and relaying of web page messages. Subclasses supply the loading and messaging
 * operations.
 */
using System;
using Vuplex.WebView;
using UnityEngine;

namespace Zensatra.Tools
{
    public abstract class WebViewControllerBase : MonoBehaviour
    {
        public Action<string> InternalUrlChange;
        public event Action<string> UrlChange;
        public event EventHandler<EventArgs<string>> MessageEmitted;
        
        public Action<WebViewControllerBase> StateUpdated { get; internal set; }

        private string url = "";
        public string Url {
            get => url;
            // Every assignment raises UrlChange, even when the value is unchanged.
            set {
                url = value;
                UrlChange?.Invoke(url);
            }
        }

        public abstract void LoadUrl(string url, bool invokeUpdate = true);
        public abstract void InvokeUrlChange();
        public abstract void SetResolution(int width, int height);
        public abstract void PostMessage(string data);
        public abstract void ExecuteJavaScript(string javascript);

        /// <summary>
        /// Subclasses attach this to their web view so listeners receive messages with the original
        /// sender.
        /// </summary>
        protected void OnMessageEmitted(object sender, EventArgs<string> e) {
            MessageEmitted?.Invoke(sender, e);
        }
    }
}
