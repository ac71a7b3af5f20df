using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Vuplex.WebView;

namespace Zensatra.Browser.Vuplex
{
    /// <summary>
    /// By default, Vuplex's CanvasWebView has a 640x480 resolution that is to small for most web pages.
    /// A common practice is to scale the resulting screen down such that interface elements appear bigger,
    /// rather than using a low resolution.
    /// 
    /// One tragedy of CanvasWebView is that it reinitializes the web page after the scaling script has been executed (if present).
    /// To undo the hassle of resetting the scaling, this script will listen to all loaded web pages, and if the website is configured
    /// in the scaledUrls settings, it will be resized.
    /// </summary>
    public class CanvasWebViewScaler : MonoBehaviour
    {
        [Tooltip("CanvasWebView to scale.")]
        [SerializeField]
        private CanvasWebViewPrefab canvasWebViewPrefab;
        
        [Tooltip("Amount of scaling applied to the WebView when any site is reloaded.")]
        [SerializeField]
        private float scale = 2.5f;

        [Tooltip("Interval for updating the scaling. This is to make sure that the WebView stays scaled.")]
        [SerializeField]
        private float updateInterval = 0.5f;

        /// <summary>
        /// Each entry is tried in list order and the first prefix match wins, so a more specific
        /// prefix must come before a broader one. The script goes through string.Format, so literal
        /// braces in it must be doubled; with scale 2.5 each {0} becomes "2.5".
        /// </summary>
        [Tooltip("URL prefixes and associated JavaScipt commands to execute. Use {0} in the string to inject the scale.")]
        [SerializeField]
        private List<UrlScale> scaledUrls = new List<UrlScale>();
        
        [System.Serializable]
        public class UrlScale
        {
            public string urlPrefix;
            public string scaleScript;
        }

        private void Start()
        {
        }

        private void OnEnable()
        {
            // The loop never ends on its own; Unity stops it when the component is disabled, and
            // OnEnable starts it again from the one-second wait.
            StartCoroutine(UpdateScaling());
        }

        private System.Collections.IEnumerator UpdateScaling()
        {
            // Wait for a second for the web page to load.
            yield return new WaitForSeconds(1.0f);

            // The script is re-run on every tick, not once per page, because the page can reset
            // the scaling after it has been applied.
            while (true)
            {
                // Updating the content.
                yield return new WaitForSeconds(updateInterval);

                // Get the current web-page URL.
                string url = canvasWebViewPrefab?.WebView?.Url;
                // A missing prefab, a missing WebView or an empty URL just skips this tick and
                // tries again next interval.
                if (!string.IsNullOrEmpty(url))
                {
                    // Get the matching URL.
                    string scaleScript = scaledUrls.FirstOrDefault(s => url.StartsWith(s.urlPrefix))?.scaleScript;
                    
                    // Scale the webview if the URL matches.
                    if (!string.IsNullOrEmpty(scaleScript))
                    {
                        // A scaleScript with a placeholder other than {0}, or with stray braces,
                        // makes string.Format throw, which ends this coroutine until the component
                        // is re-enabled.
                        canvasWebViewPrefab?.WebView?.ExecuteJavaScript(string.Format(scaleScript, scale));
                    }
                }
            }
        }
    }
}
