/*
 * Holds serialized references to the components of the web view canvas prefab, so that WebView can
 * reach them after instantiating it. The properties are read-only pass-throughs, and SetSettings
 * writes blit surface settings onto the referenced WebViewBlitSettings component.
 */
using UnityEngine;
using Vuplex.WebView;
using Zensatra.Browser;
using Zensatra.Interfaces;
using Zensatra.Systems.Browser;

namespace Zensatra.Media.Objects
{
    public class WebViewCanvasPrefab : MonoBehaviour
    {
        [SerializeField]
        private RectTransform rectTransform;
        
        [SerializeField]
        private CanvasWebViewPrefab canvasWebViewPrefab;
        
        [SerializeField]
        private CustomCanvasPointerInputDetector detector;
        
        [SerializeField]
        private WebViewBlitSettings settings;

        public RectTransform RectTransform => rectTransform;
        public CanvasWebViewPrefab CanvasWebViewPrefab => canvasWebViewPrefab;
        public CustomCanvasPointerInputDetector Detector => detector;
        public WebViewBlitSettings Settings => settings;
        
        private void Awake()
        {
        }

        public void SetSettings(WebViewBlitSurface.Settings settings)
        {
            this.settings.Settings = settings;
        }
    }
}
