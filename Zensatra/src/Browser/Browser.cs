/*
 * Wraps a Vuplex WebViewPrefab as a child of this object. Awake creates the prefab at canvasSize
 * and parents it here. The inspector resolution and start URL are applied only after the prefab's
 * Initialized event fires. The load and reload methods forward to the prefab's underlying webview.
 */
using TriLibCore.Utils;
using Unity.Mathematics;
using UnityEngine;
using Vuplex.WebView;
using WebRequest = UnityEngine.Networking.UnityWebRequest;

namespace Zensatra.Browser
{
    public class Browser : MonoBehaviour
    {

        #region Variables
        // Vuplex WebViewPrefab
        WebViewPrefab webview;
        #endregion

        #region Editor_Variables
        [SerializeField]
        private string url;
        [SerializeField]
        private float2 canvasSize;
        [Tooltip("Sets the browser's resolution in pixels per Unity unit.")]
        [SerializeField]
        private int canvasResolution;

        #endregion

        public int CanvasResolution
        {
            get { return canvasResolution; }
            // Writes straight to the prefab, so setting this before Awake has created webview
            // fails on a null reference; the field copy keeps the getter in step.
            set { webview.Resolution = value;  canvasResolution = value; }
        }

        #region Unity_Events

        // Client initialization
        private void Awake()
        {

            // Initialiize a WebViewPrefab with a single line of code
            webview = WebViewPrefab.Instantiate(canvasSize.x, canvasSize.y);

            // Set the WebViewPrefab's parent to an existing GameObject and reset its local transform values
            webview.transform.SetParent(transform);
            webview.transform.localPosition = Vector3.zero;
            webview.transform.localRotation = Quaternion.identity;

            // Resolution and the first page both wait for Initialized; a null or empty url leaves
            // the view unloaded until LoadUrl or LoadHTML is called.
            webview.Initialized += (sender, e) =>
            {
                webview.Resolution = canvasResolution;

                if (!string.IsNullOrEmpty(url))
                {
                    LoadUrl(url);
                }
            };
        }
        #endregion

        #region Instance_Methods
        public void LoadUrl(string url)
        {
            webview.WebView.LoadUrl(url);
        }

        public void LoadHTML(string html)
        {
            webview.WebView.LoadHtml(html);
        }

        public void Reload()
        {
            webview.WebView.Reload();
        }
        #endregion
    }
}
