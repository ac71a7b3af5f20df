/*
 * Marks a prototype whose webview surface copies customMaterial instead of the shared webview
 * material.
 */
using UnityEngine;
using Vuplex.WebView;

namespace Zensatra.Browser
{
    public class WebViewUseCustomMaterial : MonoBehaviour
    {
        #region Variables
        [Tooltip("Custom material to use on webview.")]
        public Material customMaterial;
        #endregion

    }
}
