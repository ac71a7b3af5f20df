using UnityEngine;
using Vuplex.WebView;

namespace Zensatra.Browser.Vuplex
{
    /// <summary>
    /// The WebViewTextContent instantiates a Webview and can display a simple HTML text. The webview is intended
    /// for text purposes only and has therefore been optimised to disable video processing.
    /// </summary>
    public class WebViewTextContent : MonoBehaviour
    {
        [Tooltip("Width of the instantiated screen in Unity units.")]
        public float ScreenWidth;

        [Tooltip("Height of the instantiated screen in Unity units.")]
        public float ScreenHeight;

        [Tooltip("Webview's resolution for the Screen in pixels per Unity unit.")]
        public int ScreenResolution = 1300;

        [Tooltip("HTML content to be shown")]
        public string Content = "";

        [Tooltip("Pivot under which the Screen is instantiated.")]
        public Transform ScreenPivot;

        /// <summary>
        /// Content is read once, when the view initializes; later changes to it are not shown.
        /// </summary>
        void Start()
        {
            // We to not require a lot of bells and whistles for this simple webview. Video does
            // not need to be processed.
            var webview = WebViewPrefab.Instantiate(ScreenWidth, ScreenHeight, new WebViewOptions()
            {
                disableVideo = true
            });

            // Setting parent keeps the world scale, then the local position and rotation are reset
            // so the screen sits exactly on the pivot.
            webview.transform.parent = ScreenPivot;
            webview.transform.localPosition = Vector3.zero;
            webview.transform.localRotation = Quaternion.identity;

            // As the Screen has already pre-defined sizes, we only require the resolution to be configurable.
            webview.Initialized += (sender, e) =>
            {
                // The resolution is set only after initialization; an empty Content leaves the
                // page blank.
                webview.Resolution = ScreenResolution;
                
                // Display the HTML content.
                if (!string.IsNullOrEmpty(Content))
                {
                    webview.WebView.LoadHtml(Content);
                }
            };
        }
    }
}
