// Stand-in for Vuplex 3D WebView's prefab components (Vuplex.WebView: WebViewPrefab,
// CanvasWebViewPrefab, CanvasKeyboard; Vuplex.WebView.Internal: DefaultPointerInputDetector,
// ViewportMaterialView, CanvasViewportMaterialView), written from this program's calls only. A
// prefab makes its StandaloneWebView in Start and raises Initialized; it draws nothing.
using System;
using UnityEngine;

namespace Vuplex.WebView
{
    /// <summary>
    /// DragMode, ClickingEnabled, HoveringEnabled, LogConsoleMessages and Visible are only stored
    /// here, whereas 3D WebView uses them to route pointer input, log the page console and show or
    /// hide the view.
    /// </summary>
    public abstract class BaseWebViewPrefab : MonoBehaviour
    {
        public event EventHandler Initialized;
        public IWebView WebView { get; private set; }
        public DragMode DragMode { get; set; }
        public bool ClickingEnabled { get; set; } = true;
        public bool HoveringEnabled { get; set; } = true;
        public bool LogConsoleMessages { get; set; }
        public bool Visible { get; set; } = true;
        protected WebViewOptions options;

        public void SetOptionsForInitialization(WebViewOptions options) => this.options = options;

        protected abstract Vector2Int InitialSize();

        protected void Start()
        {
            if (WebView != null) return;
            WebView = StandaloneWebView.Create(gameObject, InitialSize(), options);
            Initialized?.Invoke(this, EventArgs.Empty);
        }

        protected void OnDestroy() => (WebView as StandaloneWebView)?.Dispose();
    }

    public class WebViewPrefab : BaseWebViewPrefab
    {
        public float Resolution { get; set; } = 1000;
        protected Transform _viewResizer;
        Vector2 sizeInUnits = new Vector2(1, 1);

        public static WebViewPrefab Instantiate(float width, float height) => Instantiate(width, height, null);

        public static WebViewPrefab Instantiate(float width, float height, WebViewOptions options)
        {
            var prefab = new GameObject("WebViewPrefab").AddComponent<WebViewPrefab>();
            prefab.sizeInUnits = new Vector2(width, height);
            prefab.options = options;
            return prefab;
        }

        protected override Vector2Int InitialSize()
        {
            if (_viewResizer == null)
            {
                _viewResizer = new GameObject("WebViewPrefabResizer").transform;
                _viewResizer.SetParent(transform, false);
            }
            return new Vector2Int(Mathf.RoundToInt(sizeInUnits.x * Resolution), Mathf.RoundToInt(sizeInUnits.y * Resolution));
        }

        public void Resize(float width, float height)
        {
            sizeInUnits = new Vector2(width, height);
            (WebView as StandaloneWebView)?.Resize(Mathf.RoundToInt(width * Resolution), Mathf.RoundToInt(height * Resolution));
        }
    }

    public class CanvasWebViewPrefab : BaseWebViewPrefab
    {
        // The view follows the size of its RectTransform, one pixel per canvas unit.
        Vector2Int RectSize() => transform is RectTransform r
            ? new Vector2Int(Mathf.RoundToInt(r.rect.width), Mathf.RoundToInt(r.rect.height)) : new Vector2Int(1280, 720);

        protected override Vector2Int InitialSize() => RectSize();

        protected void Update()
        {
            var size = RectSize();
            if (WebView is StandaloneWebView view && size != view.Size) view.Resize(size.x, size.y);
        }
    }

    /// <summary>
    /// Neither event is ever raised in this stub, whereas 3D WebView's CanvasKeyboard raises
    /// InputReceived for each key that is pressed.
    /// </summary>
    public class CanvasKeyboard : MonoBehaviour
    {
        public event EventHandler<EventArgs<string>> InputReceived;
        public event Action Terminated;
    }
}

namespace Vuplex.WebView.Internal
{
    public class DefaultPointerInputDetector : MonoBehaviour { }
    public class ViewportMaterialView : MonoBehaviour { }
    public class CanvasViewportMaterialView : MonoBehaviour { }
}
