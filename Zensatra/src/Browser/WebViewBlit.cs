/*
 * Draws a Vuplex webview's image through a RenderTexture placed over an existing UI element or
 * mesh, called the prototype. Initialize reads the webview size, builds the texture and gives the
 * surface its own copy of a lazily built shared material. It then either adds a RawImage that
 * copies the prototype's RectTransform (Canvas) or clones the prototype's mesh renderer and hides
 * the original (World). Resize rebuilds the texture at a new size and rebinds it, and
 * CheckIfEnabled reports whether the surface should currently be drawn. WebViewBlitSettings and
 * WebViewUseCustomMaterial placed on the prototype override the look.
 */
using UnityEngine;
using UnityEngine.UI;
using Vuplex.WebView.Internal;
using Vuplex.WebView;
using Zensatra.Interfaces;
using Zensatra.Systems.Browser;


namespace Zensatra.Browser
{
    /// <summary>
    /// Put on a prototype or one of its children, even an inactive one, to give its surface
    /// settings other than DefaultSettings; Initialize copies the struct.
    /// </summary>
    public class WebViewBlitSettings : MonoBehaviour
    {
        public WebViewBlitSurface.Settings Settings = WebViewBlitSurface.DefaultSettings;
    }
    public class WebViewBlitSurface : MonoBehaviour, ITextureProducer
    {
        #region Structs
        /// <summary>
        /// Per-surface shader options applied by SetupMaterialSettings; AlphaCutoff is only written
        /// to the material when CornerRadius is non-zero.
        /// </summary>
        [System.Serializable]
        public struct Settings
        {
            public float MipBias;
            public bool GammaCorrect;
            public float CornerRadius;
            public float AlphaCutoff;
        }

        /// <summary>
        /// None is what the type field holds until Initialize sets it; Canvas and World choose the
        /// branch taken by Initialize, Resize, CheckIfEnabled and the getters.
        /// </summary>
        public enum SurfaceType
        {
            None,
            Canvas,
            World
        }
        #endregion

        #region Static_Variables

        #region Settings
        /// <summary>
        /// With CornerRadius 0 the rounded-corner keyword stays off, so AlphaCutoff is not applied
        /// under these defaults.
        /// </summary>
        public static readonly Settings DefaultSettings = new Settings()
        {
            MipBias = -2,
            GammaCorrect = true,
            CornerRadius = 0,
            AlphaCutoff = 0.5f
        };

        #endregion

        #region Shader_Params
        public static readonly int MainTexID = Shader.PropertyToID("_MainTex");
        public static readonly int MipBiasID = Shader.PropertyToID("_MipBias");
        public static readonly int DimensionsID = Shader.PropertyToID("_Dimensions");
        public static readonly int CornerRadiusID = Shader.PropertyToID("_CornerRadius");
        public static readonly int CornerTexID = Shader.PropertyToID("_CornerTex");
        public static readonly int CutoffID = Shader.PropertyToID("_Cutoff");
        #endregion
        #endregion

        #region Variables
        Settings settings = DefaultSettings;
        bool alwaysEnabled = false;
        #endregion

        #region Properties
        public SurfaceType Type
        {
            get { return type; }
        }

        public Vector2Int SizeInPixels
        {
            get { return sizeInPixels; }
        }

        public RenderTexture Texture
        {
            get { return texture; }
        }

        public Material Material
        {
            get { return material; }
        }

        public Canvas ParentCanvas
        {
            get { return parentCanvas; }
        }

        #endregion

        #region Private_Variables
        SurfaceType type;
        Vector2Int sizeInPixels;
        RenderTexture texture;
        /// <summary>
        /// Static, so one base material and its corner texture are built by the first Initialize
        /// and serve as the template for every surface; each surface still copies it into its own
        /// material.
        /// </summary>
        static Material sharedMaterial;
        Material material;
        IWebView webView;
        /// <summary>
        /// The prototype's renderer in World mode; CheckIfEnabled mirrors its enabled flag onto
        /// Renderer.
        /// </summary>
        Renderer protoRenderer;
        #endregion

        #region Public_Variables
        public Renderer Renderer;

        RectTransform protoRectTransform;
        RectTransform rectTransform;
        public RawImage RawImage;
        Canvas parentCanvas;
        public Canvas overrideCanvas;
        #endregion

        #region Overrides
        private void OnDestroy()
        {
            // Hands the webview given to Initialize to WebViewBlitSystem.RemoveWebView; before
            // Initialize the field is still null.
            WebViewBlitSystem.RemoveWebView(webView);
        }
        #endregion

        #region Instance_Methods

        #region Private_Methods
        void CreateTexture()
        {
            // No depth buffer is needed because the texture only receives the webview image; the
            // size comes from sizeInPixels, which must be set first.
            texture = new RenderTexture(sizeInPixels.x, sizeInPixels.y, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            texture.anisoLevel = 8;
            texture.filterMode = FilterMode.Trilinear;
            // Mipmaps with trilinear and anisotropic filtering keep the page readable when the
            // surface is seen small or at an angle.
            texture.useMipMap = true;
            texture.Create();
        }

        public bool CheckIfEnabled()
        {
            // alwaysEnabled short-circuits both checks, so a surface marked through
            // SetAlwaysEnabled reports enabled even when its canvas or renderer is hidden.
            if (alwaysEnabled) return true;
            if (Type == SurfaceType.Canvas)
            {
                // A canvas given through SetOverrideCanvas takes the place of the parent canvas
                // found in Initialize.
                return (overrideCanvas != null ? overrideCanvas : parentCanvas).isActiveAndEnabled;
            }
            else
            {
                // Copying the prototype's enabled state shows and hides the duplicate renderer
                // together with the original, whose own drawing is forced off.
                Renderer.enabled = protoRenderer.enabled;
                return Renderer.enabled;
            }
        }

        void ResizeRect()
        {
            // Only Canvas surfaces have a RectTransform to match; World surfaces and calls made
            // before Initialize return here.
            if (Type == SurfaceType.World || rectTransform == null || protoRectTransform == null) return;
            rectTransform.anchoredPosition = protoRectTransform.anchoredPosition;
            rectTransform.anchoredPosition3D = protoRectTransform.anchoredPosition3D;
            rectTransform.anchorMax = protoRectTransform.anchorMax;
            rectTransform.anchorMin = protoRectTransform.anchorMin;
            rectTransform.offsetMax = protoRectTransform.offsetMax;
            rectTransform.offsetMin = protoRectTransform.offsetMin;
            rectTransform.pivot = protoRectTransform.pivot;
            rectTransform.sizeDelta = protoRectTransform.sizeDelta;
            // After the layout values are copied, the local pose is reset so the overlay, a child
            // of the prototype, sits exactly on it.
            rectTransform.localPosition = Vector3.zero;
            rectTransform.localRotation = Quaternion.identity;
            rectTransform.localScale = Vector3.one;
        }

        public void SetupMaterialSettings(Material material, Settings settings)
        {
            material.SetFloat(MipBiasID, settings.MipBias);

            if (settings.GammaCorrect)
            {
                material.EnableKeyword("CONVERT_GAMMA_ON");
            }
            else
            {
                material.DisableKeyword("CONVERT_GAMMA_ON");
            }

            // A radius of exactly 0 turns rounded corners off; any other value, negative included,
            // enables them and also writes the cutoff.
            if (settings.CornerRadius != 0)
            {
                material.EnableKeyword("ROUNDED_CORNERS_ON");
                material.SetFloat(CornerRadiusID, settings.CornerRadius);
                material.SetFloat(CutoffID, settings.AlphaCutoff);
            }
            else material.DisableKeyword("ROUNDED_CORNERS_ON");

        }
        #endregion

        #region Public_Methods
        public void Initialize(IWebView webView, SurfaceType type, GameObject prototype)
        {
            // The first call loads the shader and corner texture from Resources and applies
            // DefaultSettings to the shared template.
            if (sharedMaterial == null)
            {
                sharedMaterial = new Material(Resources.Load("Shaders/WebViewShader") as Shader);
                SetupMaterialSettings(sharedMaterial, DefaultSettings);
                Texture2D texture = Resources.Load("Textures/CornerRounded") as Texture2D;
                sharedMaterial.SetTexture(CornerTexID, texture);
            }
            this.webView = webView;
            sizeInPixels = webView.Size;
            CreateTexture();
            // Lookups include inactive children, so settings placed on a disabled child still
            // apply.
            var settingsBlit = prototype.GetComponentInChildren<WebViewBlitSettings>(true);
            if (settingsBlit != null) settings = settingsBlit.Settings;
            var customMat = prototype.GetComponentInChildren<WebViewUseCustomMaterial>(true);
            if (customMat != null && customMat.customMaterial != null)
            {
                // Copying the custom material keeps this surface's texture and dimensions from
                // being written into the asset that other objects share.
                material = new Material(customMat.customMaterial);
            }
            else
            {
                material = new Material(sharedMaterial);
            }
            SetupMaterialSettings(material, settings);
            material.SetTexture(MainTexID, texture);
            // _Dimensions carries the pixel size; for example, a 1280x720 webview gives (1280,
            // 720, 0, 0).
            material.SetVector(DimensionsID, new Vector4(sizeInPixels.x, sizeInPixels.y, 0, 0));
            this.type = type;

            //hardcoded quad VS skinnedmesh handling
            if (type == SurfaceType.Canvas)
            {
                // worldPositionStays false keeps the local transform, which ResizeRect then
                // overwrites from the prototype.
                transform.SetParent(prototype.transform, false);
                protoRectTransform = prototype.GetComponent<RectTransform>();
                rectTransform = gameObject.AddComponent<RectTransform>();
                ResizeRect();
                RawImage = gameObject.AddComponent<RawImage>();
                RawImage.material = material;
                RawImage.texture = texture;
                parentCanvas = prototype.GetComponentInParent<Canvas>(true);
                // Culling the prototype's own CanvasRenderer, and that of an active
                // CanvasViewportMaterialView if one is found, leaves only this RawImage drawing
                // the page.
                prototype.GetComponent<CanvasRenderer>().cull = true;
                var viewport = prototype.GetComponentInChildren<CanvasViewportMaterialView>();
                if (viewport != null)
                {
                    viewport.GetComponent<CanvasRenderer>().cull = true;
                }
            }
            else if (type == SurfaceType.World)
            {
                protoRenderer = prototype.GetComponentInChildren<Renderer>(true);
                if (protoRenderer != null)
                {
                    transform.SetParent(protoRenderer.transform, false);
                    var skinnedMesh = protoRenderer as SkinnedMeshRenderer;
                    if (skinnedMesh != null)
                    {
                        // The duplicate shares the original's mesh and bones so it deforms with it
                        // while rendering this surface's material.
                        var duplicate = gameObject.AddComponent<SkinnedMeshRenderer>();
                        duplicate.bones = skinnedMesh.bones;
                        duplicate.forceMatrixRecalculationPerRender = skinnedMesh.forceMatrixRecalculationPerRender;
                        duplicate.localBounds = skinnedMesh.localBounds;
                        duplicate.quality = skinnedMesh.quality;
                        duplicate.sharedMesh = skinnedMesh.sharedMesh;
                        duplicate.skinnedMotionVectors = skinnedMesh.skinnedMotionVectors;
                        duplicate.updateWhenOffscreen = skinnedMesh.updateWhenOffscreen;
                        Renderer = duplicate;
                    }
                    else if (protoRenderer is MeshRenderer)
                    {
                        var temp = protoRenderer.GetComponent<MeshFilter>();
                        gameObject.AddComponent<MeshFilter>().sharedMesh = temp.sharedMesh;
                        Renderer = gameObject.AddComponent<MeshRenderer>();
                    }
                    Renderer.material = material;
                    // The original renderer stays enabled but draws nothing, so its enabled flag
                    // can still drive CheckIfEnabled.
                    protoRenderer.forceRenderingOff = true;
                }
            }
        }

        public void Resize(Vector2Int size)
        {
            sizeInPixels = size;
            // The old texture is destroyed before one of the new size is built, so anyone still
            // holding the previous Texture reference is left with a destroyed object.
            if (texture != null) Destroy(texture);
            CreateTexture();

            if (Type == SurfaceType.Canvas)
            {
                RawImage.texture = texture;
            }
            else
            {
                material.SetTexture(MainTexID, texture);
            }
            ResizeRect();
            material.SetVector(DimensionsID, new Vector4(sizeInPixels.x, sizeInPixels.y, 0, 0));
        }

        public void SetOverrideCanvas(Canvas canvas)
        {
            overrideCanvas = canvas;
        }

        public void SetAlwaysEnabled(bool enabled)
        {
            alwaysEnabled = enabled;
        }

        public bool IsAlwaysEnabled()
        {
            return alwaysEnabled;
        }

        public Texture GetTexture()
        {
            return Type == SurfaceType.Canvas ? RawImage.texture : material.GetTexture(MainTexID);
        }

        public Material GetMaterial()
        {
            return Type == SurfaceType.Canvas ? RawImage.material : material;
        }
        #endregion
        #endregion
    }
}
