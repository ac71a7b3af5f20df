using System;
using UnityEngine;
using Vuplex.WebView;
using Vuplex.WebView.Internal;

namespace Zensatra.Browser.Vuplex
{
    /// <summary>
    /// Custom web view prefab that offers the possibility to control the resolution of the web view.
    /// </summary>
    public class CustomWebViewPrefab : WebViewPrefab
    {
        private float origResizerDepth;
        private Vector3 origLocalScale;

        public event EventHandler PageLoadFailed;

        [Tooltip("Target WebView resolution, based on Unity units and the preconfigured PixelsPerUnityUnit (defined in Vuplex::Config.cs)")]
        [SerializeField]
        private Vector2 resolutionScale; 

        /// <summary>
        /// Initialized is subscribed here, before Unity runs Start, so the handler is in place
        /// before the web view can be set up.
        /// </summary>
        private void Awake()
        {
            // Setup initialisation handler.
            Initialized += OnWebViewInitialized;
            
            // Attach the pointer input detector for processing click events.
            gameObject.AddComponent<DefaultPointerInputDetector>();

            // Add missing material classes to the renderers.
            AddIfMissingViewportMaterial("WebViewPrefabResizer/WebViewPrefabView");
            // A missing child only logs an error, and Awake carries on without the material.
            AddIfMissingViewportMaterial("WebViewPrefabResizer/VideoRectPositioner/VideoLayer");
        }

        /// <summary>
        /// The WebView is loaded and we can setup the default configuration.
        /// </summary>
        private void OnWebViewInitialized(object sender, EventArgs eventArgs)
        {
            // Register for failed loading callbacks.
            WebView.PageLoadFailed += (s, e) => PageLoadFailed?.Invoke(s, e);
            
            // Take note of the original depth and local scale.
            origResizerDepth = _viewResizer.localScale.y;
            // Both originals are recorded before SetViewSize changes them; SetViewSize always
            // derives from these values, so repeated calls do not compound.
            origLocalScale = transform.localScale;

            // Respect the resolution scaling configured in the editor and apply it.
            SetViewSize(resolutionScale.x, resolutionScale.y);
            // SetViewSize must run before Resize, because Resize reads the resizer scale that
            // SetViewSize just set.
            Resize(resolutionScale.x, resolutionScale.y);
        }

        private void AddIfMissingViewportMaterial(string path)
        {
            var c = transform.Find(path);
            if (c != null)
            {
                if (c.GetComponent<ViewportMaterialView>() == null)
                {
                    Debug.Log($"CustomViewPrefab::AddIfMissingViewportMaterial: Created Viewport material for {c.name}");
                    c.gameObject.AddComponent<ViewportMaterialView>();
                }
            }
            else
            {
                Debug.LogError($"CustomViewPrefab::AddIfMissingViewportMaterial: Failed to find {path}");
            }
        }
        
        /// <summary>
        /// The WebView has two properties that control its resolution.
        ///
        /// The uiQuad will be the with the height and width set in the `Resize()` method (called from Vuplex in the background).
        /// The viewResizer will have an unchanged depth, and a width/height based on the set size in the `Resize()` method.
        /// 
        /// We need to fix this by also adjusting the `viewResizer`. Naturally, this scaling will be affected by the scaling of
        /// the parent object, therefore we also need to adjust the parent's object scaling. This will be recalled in future `Resize()`
        /// calls as all further resizing calls `Resize()`.
        /// </summary>
        private void SetViewSize(float width, float height)
        {
            // The depth stays at the value recorded at init, so only width and height follow the
            // requested size.
            var depth = origResizerDepth;
            _viewResizer.localScale = new Vector3(width, height, depth);

            var resize = origLocalScale;

            resize.x = resize.x / width;
            // Y is divided and negated, so the parent keeps a vertical flip and cancels the
            // resizer's scale. For example, an original scale of (1, 1, 1) and a size of 2 x 1.5
            // give a parent scale of (0.5, -0.667, 1/depth). A zero width or height gives an
            // infinite scale.
            resize.y = -(resize.y / height);
            resize.z = resize.z / depth;

            transform.localScale = resize;
        }
        
        /// <summary>
        /// This only stores the value; it takes effect at initialization or the next Resize.
        /// </summary>
        public void SetResolutionX(float x)
        {
            this.resolutionScale.x = x;
        }
        
        public void SetResolutionY(float y)
        {
            this.resolutionScale.y = y;
        }
        
        /// <summary>
        /// Width and height are in pixels and are divided by Resolution (pixels per Unity unit);
        /// 1920 pixels at 1300 per unit gives about 1.48 units. Calling this before Initialized
        /// uses zero for the original depth and scale.
        /// </summary>
        public void SetResolution(int width, int height)
        {
            // Based on the used resolution (described as pixels per Unity unit), compute the current dimensions.
            float texSizedWidth = width / Resolution;
            float texSizedHeight = height / Resolution;
            
            // Resize both the quad and the camera viewport.
            SetViewSize(texSizedWidth, texSizedHeight);
            Resize(texSizedWidth, texSizedHeight);
        }
    }
}
