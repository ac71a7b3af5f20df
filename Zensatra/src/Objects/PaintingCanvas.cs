/*
 * Lets users draw on a resizable board by stamping brush strokes into a pair of 4096×4096 render
 * textures and showing the newest one on the board's surface materials. Start must run first: it
 * creates the marker and eraser tools, the render targets, the per-piece materials and the blit
 * material that every stroke, clear and loading call uses. Each LateUpdate asks every registered
 * draw tool for a finished segment, then blits it and raises StrokeAdded. ExecuteBrushStroke can
 * also apply strokes from outside. A nested loading counter blocks drawing and clearing.
 * Screenshots render a dedicated camera into a PNG and pass it to TeamFilesManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zensatra.Interfaces;
using Zensatra.Network;
using Zensatra.Network.Managers;
using Zensatra.Platforms;
using Zensatra.Tools;
using System.Linq;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using UnityEngine.Rendering;
using Zensatra.Managers;
using System.Collections;
using Zensatra.JalnoRel.Components;
using Camera = UnityEngine.Camera;

namespace Zensatra.Objects
{
    [DisallowMultipleComponent, RequireComponent(typeof(Collider))]
    public class PaintingCanvas : MonoBehaviour, INetworkComponent
    {
        //////////////////////////////////////////////////////////////////////////////
        /// Types
        /// 

        public struct BrushStroke
        {
            /// <summary>
            /// Brush radius in canvas UV units; strokes built in LateUpdate already carry the tool
            /// radius multiplied by UVScale.
            /// </summary>
            public float              Radius;
            /// <summary>
            /// Segment start in canvas UV space, packed into the brush matrix for the untextured
            /// pass.
            /// </summary>
            public float2             StartPosition;
            /// <summary>
            /// Segment end; for textured strokes this is the only position sent to the shader.
            /// </summary>
            public float2             EndPosition;
            /// <summary>
            /// Converted to linear space before upload; an alpha of about 0 is sent as 1.
            /// </summary>
            public Color              Color;
            /// <summary>
            /// Used only by the textured pass, as the mask's rotation.
            /// </summary>
            public float              Rotation;
            /// <summary>
            /// Stroke strength at the start point; with EndStrength it gives the shader a value at
            /// each end of the segment.
            /// </summary>
            public float              StartStrength;
            public float              EndStrength;
            /// <summary>
            /// Byte flag: 0 selects shader pass 0 (line segment), any other value selects pass 1
            /// (eraser-mask stamp).
            /// </summary>
            public byte               IsTextured;
            /// <summary>
            /// Sequence key used by StrokeComparer; a non-zero value also becomes LatestStroke,
            /// while 0 leaves LatestStroke unchanged.
            /// </summary>
            public uint               Order;
        }

        /// <summary>
        /// Shader property IDs are resolved once here, so the per-stroke material calls skip string
        /// lookups.
        /// </summary>
        private static class ShaderIDs
        {
            // Generic strokes 
            public static readonly int _Strokes               = Shader.PropertyToID("_Strokes");
            public static readonly int _StrokesLength         = Shader.PropertyToID("_StrokesLength");
            public static readonly int _Image                 = Shader.PropertyToID("_Image");
            public static readonly int _ImageSize             = Shader.PropertyToID("_ImageSize");
            public static readonly int _CanvasSize            = Shader.PropertyToID("_CanvasSize");            

            // Texture stroke
            public static readonly int _EraserPositionSizeRotation = Shader.PropertyToID("_EraserPositionSizeRotation");
            public static readonly int _EraserMask            = Shader.PropertyToID("_EraserMask");

            public static readonly int _BaseMap               = Shader.PropertyToID("_BaseMap");
            public static readonly int _BrushParameters       = Shader.PropertyToID("_BrushParameters");
            
            public static readonly int _DrawingTex            = Shader.PropertyToID("_DrawingTex");
            public static readonly int _DrawingTransform      = Shader.PropertyToID("_DrawingTransform");

        };

        /// <summary>
        /// Sorts strokes by ascending Order. Two strokes with the same Order compare equal, so
        /// their relative order is left to the sort used.
        /// </summary>
        public class StrokeComparer : IComparer<BrushStroke>
        {
            public int Compare(BrushStroke a, BrushStroke b)
            {
                return a.Order.CompareTo(b.Order);
            }
         }

        //////////////////////////////////////////////////////////////////////////////
        /// Inspector Properties
        /// 

        [SerializeField] private Tools.Drawing2D            toolPrefab;

        /// <summary>
        /// The eraser is a separate instance of toolPrefab. It is created in Start and OnEnable and
        /// destroyed in OnDisable.
        /// </summary>
        private Drawing2D                                   eraser;
        private Drawing2D                                   marker;
        /// <summary>
        /// Tools that currently feed strokes into this canvas. A HashSet, so adding the same tool
        /// twice has no effect.
        /// </summary>
        private HashSet<Tools.Drawing2D>                    activeDrawTools = new HashSet<Tools.Drawing2D>();

        /// <summary>
        /// True while the tool is parented to its pivot. The tool's Activated event clears it and
        /// RestoreEraserLocation sets it again.
        /// </summary>
        private bool                                        eraserAttached;
        private bool                                        markerAttached;

        [SerializeField] private Transform                  eraserPivot;
        [SerializeField] private Transform                  markerPivot;

        /// <summary>
        /// Shader for blitMaterial. It must have pass 0 for line strokes and pass 1 for mask
        /// stamps.
        /// </summary>
        public Shader                                       DrawShader;
        public Tools.AnnotationStickSurface                 StickSurface;

        public Color                                        eraserColor = Color.white;

        /// <summary>
        /// Pixels per canvas unit for screenshots; a 2 × 1 board gives a 2400 × 1200 capture.
        /// </summary>
        private const int                                   screenshotScale = 1200;

        [SerializeField] private float                      modalWaitTime = 3.0f;

        private const int                                   kCanvasResolution = 4096;
        /// <summary>
        /// One texel in UV units (1/4096), passed to the shader in the brush matrix.
        /// </summary>
        private const float                                 kCanvasPixel = 1.0f / kCanvasResolution;
        private const FilterMode                            filterMode = FilterMode.Trilinear;
        private const int                                   anisoLevel = 8;

        /// <summary>
        /// Nine-piece layout: only the top and middle rows get drawing materials, while the bottom
        /// row is only scaled and positioned.
        /// </summary>
        [SerializeField] private Renderer                   topLeftCorner;
        [SerializeField] private Renderer                   topBar;
        [SerializeField] private Renderer                   topRightCorner;
        [SerializeField] private Renderer                   leftBar;
        [SerializeField] private Renderer                   middlePlane;
        [SerializeField] private Renderer                   rightBar;
        [SerializeField] private Renderer                   bottomLeftCorner;
        [SerializeField] private Renderer                   bottomBar;
        [SerializeField] private Renderer                   bottomRightCorner;
        [SerializeField, Tooltip("Set only if the whiteboard is a single Mesh (requires Single Mesh to be on).")]
        private Renderer                                    unifiedMesh;
        [SerializeField] private Material                   surfaceMaterial;
        [SerializeField] private Texture2D                  eraserMask;
        [SerializeField] private GameObject                 screenshotModal;
        [SerializeField, Tooltip("Tools visible only when DesktopMode is active.")] 
        private GameObject                                  desktopTools;
        [SerializeField, Tooltip("Camera which is used to take an image from the whiteboard and store it into Team Files.")] 
        private Camera                                      whiteboardCamera;
        /// <summary>
        /// Chooses between the single-mesh path (one material, UVScale 1) and the nine-piece
        /// layout.
        /// </summary>
        [SerializeField, Tooltip("Does the whitebaord consist of a single mesh?")] 
        private bool                                        useUnifiedMesh;
        [SerializeField, Tooltip("Desktop input raycaster. Used to enable/disabled desktop drawing.")]
        private GraphicRaycaster                            desktopInput;

        public Transform                                    PlaneTransform;
        public Transform                                    ToolbarTransform;
        public WhiteboardToolbar                            Toolbar;
        public GameObject                                   LoadingSpinner;
        /// <summary>
        /// Set in Start from the middle plane's scale after layout. Example: Width 2 gives a middle
        /// scale of 38, so 38 × 0.16 + 0.04 = 6.12 and UVScale ≈ 0.163.
        /// </summary>
        public float                                        UVScale { get; private set; }

        public event Action<PaintingCanvas>                 Cleared;
        public event Action<PaintingCanvas, BrushStroke>    StrokeAdded;

        //////////////////////////////////////////////////////////////////////////////
        /// Private Properties
        /// 
        private uint                            loading = 0;
        /// <summary>
        /// Ping-pong pair: each blit reads one texture and writes the other, because a pass cannot
        /// read and write the same render texture. After every stroke the references are swapped.
        /// </summary>
        private RenderTexture                   drawingImage;
        private RenderTexture                   swapDrawImage;
        private Material                        blitMaterial;
        /// <summary>
        /// Width and Height captured once in Start and sent to the shader with every stroke; later
        /// scale changes are not picked up.
        /// </summary>
        private float                           cachedWidth;
        private float                           cachedHeight;
        /// <summary>
        /// Canvas position from the last LateUpdate, used to detect movement and re-snap tools that
        /// are still attached.
        /// </summary>
        private Vector3                         previousPosition;
        /// <summary>
        /// Corner piece size and the unit size of the stretched pieces, both 0.05 units, shared by
        /// every canvas.
        /// </summary>
        private static float                    lengthCorner = 0.05f;
        private static float                    lengthCenter = 0.05f;
        /// <summary>
        /// Starts empty, so loops over materials do nothing before Start fills it.
        /// </summary>
        private Material[]                      materials = new Material[0];
        /// <summary>
        /// One matrix reused for every untextured stroke to pack all brush values into one shader
        /// property.
        /// </summary>
        private Matrix4x4                       _cachedBrushParameters;
        /// <summary>
        /// Handle to the running confirmation modal, so a new screenshot can stop it early.
        /// </summary>
        private Coroutine                       modalRoutine;

        //////////////////////////////////////////////////////////////////////////////
        /// Public Properties
        /// 

        public int                              Resolution => kCanvasResolution;
        public bool                             IsLoading => loading != 0;
        public uint                             LatestStroke { get; private set; }

        //////////////////////////////////////////////////////////////////////////////
        /// Markers API
        /// 
        public int                              CurrentMarkerSize { get; private set; }
        public Color                            CurrentMarkerColor { get; private set; }
        public bool                             IsEraserActive { get; private set; }
        public float                            Width  => PlaneTransform.localScale.x;
        public float                            Height => PlaneTransform.localScale.y;
        public float                            LengthCorner => lengthCorner;
        

        //////////////////////////////////////////////////////////////////////////////
        /// Functions
        /// 
        private void Awake()
        {
        }

        /// <summary>
        /// The order matters: textures must exist before materials are created (they bind
        /// drawingImage), materials must exist before UpdateUVs indexes them, and UpdateTransforms
        /// must run before UVScale reads the middle plane's new scale.
        /// </summary>
        private void Start()
        {
            eraser = Instantiate(toolPrefab, eraserPivot.position, eraserPivot.rotation);
            eraser.SetColor(eraserColor);
            // The eraser uses drawing size 3 and the marker size 0; sizes are passed through to
            // the tool.
            eraser.SetDrawingSize(3);
            eraser.Activated += OnEraserActivated;
            eraser.Deactivated += OnEraserDeactivated;

            marker = Instantiate(toolPrefab, markerPivot.position, markerPivot.rotation);
            marker.SetDrawingSize(0);
            marker.Activated += OnMarkerActivated;
            marker.Deactivated += OnMakerDeactivated;

            RestoreEraserLocation();
            RestoreMarkerLocation();

            drawingImage = new RenderTexture(kCanvasResolution, kCanvasResolution, 0)
            {
                useMipMap       = true,
                filterMode      = filterMode,
                anisoLevel      = anisoLevel
            };
            drawingImage.Create();

            swapDrawImage = new RenderTexture(kCanvasResolution, kCanvasResolution, 0)
            {
                useMipMap       = true,
                filterMode      = filterMode,
                anisoLevel      = anisoLevel
            };
            swapDrawImage.Create();

            // Both targets are filled from the same filler texture, so the ping-pong pair starts
            // identical.
            Texture2D   fillerTexture   = Texture2D.whiteTexture;
            Color       fillerColor     = new Color(0, 0, 0, 0);

            for (int y = 0; y < fillerTexture.height; y++)
            {
                for (int x = 0; x < fillerTexture.width; x++)
                {
                    fillerTexture.SetPixel(x, y, fillerColor);
                }
            }

            Graphics.Blit(fillerTexture, drawingImage);
            Graphics.Blit(fillerTexture, swapDrawImage);
            
            if(useUnifiedMesh == false)
            {
                // Six materials, one per piece in the top and middle rows, in the order that
                // UpdateUVs indexes them.
                materials = new Material[6];

                materials[0] = InstantiateSurfaceMaterial(topLeftCorner);
                materials[1] = InstantiateSurfaceMaterial(topBar);
                materials[2] = InstantiateSurfaceMaterial(topRightCorner);

                materials[3] = InstantiateSurfaceMaterial(leftBar);
                materials[4] = InstantiateSurfaceMaterial(middlePlane);
                materials[5] = InstantiateSurfaceMaterial(rightBar);
            }
            else
            {
                materials = new Material[1];
                materials[0] = InstantiateSurfaceMaterial(unifiedMesh);
            }

            UpdateUVs();
            UpdateTransforms();
            UpdateColliderBounds();

            blitMaterial = new Material(DrawShader);
            blitMaterial.SetTexture(ShaderIDs._EraserMask, eraserMask);

            // The unified mesh draws in plain UV space; the nine-piece layout scales radii by the
            // middle plane's width.
            UVScale = useUnifiedMesh ? 1.0f : 1.0f / (middlePlane.transform.localScale.x * 0.16f + 0.04f);

            cachedHeight = Height;
            cachedWidth = Width;

            // Toolbar width tracks the canvas width in its RectTransform units.
            Toolbar.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Width );

            // GetComponentsInChildren includes the modal's own RectTransform first, so index 1 is
            // the first descendant; that one is sized to the board.
            RectTransform[] modalRectTransform = screenshotModal.GetComponentsInChildren<RectTransform>();
            if (modalRectTransform.Length >= 2)
            {
                RectTransform rectTransform = modalRectTransform[1];
                if (rectTransform)
                {
                    rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Width);
                    rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Height);
                }
            }

            DesktopPlatform.ModeChange += OnDesktopModeChanged;
            // Called once by hand so the tools start in the right visibility for the current mode.
            OnDesktopModeChanged(DesktopPlatform.CurrentMode);
        }

        /// <summary>
        /// Recreates the tools that OnDisable destroyed. blitMaterial is only set in Start, so it
        /// tells apart the first enable.
        /// </summary>
        private void OnEnable()
        {
            // On the first enable Start has not run yet and creates the tools itself.
            if (blitMaterial == null)
            {
                return;
            }

            eraser = Instantiate(toolPrefab, eraserPivot.position, eraserPivot.rotation);
            eraser.SetColor(eraserColor);
            eraser.SetDrawingSize(3);
            eraser.Activated += OnEraserActivated;
            eraser.Deactivated += OnEraserDeactivated;

            marker = Instantiate(toolPrefab, markerPivot.position, markerPivot.rotation);
            marker.SetDrawingSize(0);
            marker.Activated += OnMarkerActivated;
            marker.Deactivated += OnMakerDeactivated;

            RestoreEraserLocation();
            RestoreMarkerLocation();

            DesktopPlatform.ModeChange += OnDesktopModeChanged;
            OnDesktopModeChanged(DesktopPlatform.CurrentMode);
        }

        private void OnDisable()
        {
            // Handlers are removed before the tools are destroyed, so no event reaches a destroyed
            // instance.
            DesktopPlatform.ModeChange -= OnDesktopModeChanged;
            eraser.Deactivated -= OnEraserDeactivated;
            marker.Deactivated -= OnMakerDeactivated;
            // For each tool with a non-negative Id, the Id is passed to VRTools.SetDefaultTool
            // before the tool goes away.
            if (marker.Id >= 0)
            {
                VRTools.SetDefaultTool(marker.Id);
            }
            if (eraser.Id >= 0)
            {
                VRTools.SetDefaultTool(eraser.Id);
            }
            if (eraser != null && eraser.gameObject != null)
            {
                GameObject.Destroy(eraser.gameObject);
            }
            if (marker != null && marker.gameObject != null)
            {
                GameObject.Destroy(marker.gameObject);
            }
        }

        /// <summary>
        /// Render textures are not freed by the garbage collector, so they are released explicitly.
        /// </summary>
        private void OnDestroy()
        {
            // Both render targets are released.
            if (drawingImage?.IsCreated() ?? false)
            {
                drawingImage.Release();
            }
            if (swapDrawImage?.IsCreated() ?? false)
            {
                swapDrawImage.Release();
            }
        }

        private void OnApplicationQuit()
        {
            OnDestroy();
        }

        private void LateUpdate()
        {
            // No strokes are taken while loading, and tool re-snapping is skipped too.
            if(loading > 0)
            {
                return;
            }

            foreach (var pen in activeDrawTools)
            {
                // ProcessBrush returns true only when the tool has a segment ready this frame; its
                // out values fill the stroke.
                if (pen.ProcessBrush(
                    out float2 start,
                    out float2 end,
                    out float radius,
                    out float startStrength,
                    out float endStrength,
                    out bool isTextured,
                    out float rotation))
                {
                    // Local strokes keep Order 0, so they do not change LatestStroke.
                    BrushStroke    stroke = new BrushStroke()
                    {
                        Radius          = radius * UVScale,
                        StartPosition   = start,
                        EndPosition     = end,
                        Color           = pen.MarkerProperties.Color,
                        Rotation        = rotation,
                        StartStrength   = startStrength,
                        EndStrength     = endStrength,
                        IsTextured      = (byte)(isTextured ? 1 : 0)
                    };

                    ExecuteBrushStroke(stroke);
                    // Raised here rather than through sendEvent, so each local stroke fires the
                    // event once.
                    StrokeAdded?.Invoke(this, stroke);
                }
            }

            Vector3 position = transform.position;
            // Tools that are still attached are re-placed at their pivots whenever the canvas
            // moves by more than Epsilon squared.
            if ((position - previousPosition).sqrMagnitude > Mathf.Epsilon)
            {
                if (eraserAttached)
                    RestoreEraserLocation();
                if (markerAttached)
                    RestoreMarkerLocation();
            }

            previousPosition = position;
        }

        private void OnDesktopModeChanged(DesktopPlatform.Mode mode)
        {
            // In VR mode the physical marker and eraser are shown and the desktop tools hidden;
            // any other mode does the reverse.
            bool vrMode = mode == DesktopPlatform.Mode.VR;
            eraser.gameObject.SetActive(vrMode);
            marker.gameObject.SetActive(vrMode);
            desktopTools.SetActive(vrMode == false);
        }

        private void OnEraserActivated()
        {
            eraserAttached = false;
        }
        private void OnMarkerActivated()
        {
            markerAttached = false;
        }

        /// <summary>
        /// Each piece gets a Vector4 whose xy is its size and zw its offset, both as fractions of
        /// the canvas. Example for Width 2, Height 1: the middle piece is (0.95, 0.95, 0.025, 0)
        /// and the top-right corner is (0.025, 0.05, 0.975, 0.95). The widths add up to 1, and the
        /// heights add up to 1 across the middle and top rows.
        /// </summary>
        private void UpdateUVs()
        {
            if (useUnifiedMesh == false)
            {
                // Middle width is Width minus two corners, but middle height is Height minus only
                // one corner, because the drawable area spans the middle and top rows.
                float2 middleScale  = new float2((Width - 2 * lengthCorner) / lengthCenter, (Height - lengthCorner) / lengthCenter);
                float middleWidth   = middleScale.x * lengthCenter;
                float middleHeight  = middleScale.y * lengthCenter;

                materials[0].SetVector(ShaderIDs._DrawingTransform, new Vector4(lengthCorner / Width,  lengthCorner / Height, 0,                              middleHeight / Height));
                materials[1].SetVector(ShaderIDs._DrawingTransform, new Vector4(middleWidth / Width,   lengthCorner / Height, lengthCorner / Width,           middleHeight / Height));
                materials[2].SetVector(ShaderIDs._DrawingTransform, new Vector4(lengthCorner / Width,  lengthCorner / Height, (lengthCorner + middleWidth) / Width, middleHeight / Height));
                materials[3].SetVector(ShaderIDs._DrawingTransform, new Vector4(lengthCorner / Width,  middleHeight / Height, 0,                              0));
                materials[4].SetVector(ShaderIDs._DrawingTransform, new Vector4(middleWidth / Width,   middleHeight / Height, lengthCorner / Width,           0));
                materials[5].SetVector(ShaderIDs._DrawingTransform, new Vector4(lengthCorner / Width,  middleHeight / Height, (lengthCorner + middleWidth) / Width, 0));
            }
        }

        /// <summary>
        /// Stretches the middle pieces to fill Width × Height and places edges and corners at half
        /// the middle size. Width must exceed 0.1 and Height 0.05, or the middle scale turns
        /// negative.
        /// </summary>
        private void UpdateTransforms()
        {
            if (useUnifiedMesh == false)
            {
                float2 middleScale = new float2((Width - 2 * lengthCorner) / lengthCenter, (Height - lengthCorner) / lengthCenter);

                middlePlane.transform.localScale    = new Vector3(middleScale.x, middleScale.y, 1);
                leftBar.transform.localScale        = new Vector3(1, middleScale.y, 1);
                topBar.transform.localScale         = new Vector3(middleScale.x, 1, 1);
                rightBar.transform.localScale       = new Vector3(1, middleScale.y, 1);
                bottomBar.transform.localScale      = new Vector3(middleScale.x, 1, 1);

                float middleWidth = middleScale.x * lengthCenter;
                float middleHeight = middleScale.y * lengthCenter;

                // Left pieces sit at +x and right pieces at −x in this local space.
                leftBar.transform.localPosition = new Vector3(middleWidth * 0.5f, 0, 0);

                topLeftCorner.transform.localPosition = new Vector3(middleWidth * 0.5f, middleHeight * 0.5f, 0);
                topBar.transform.localPosition = new Vector3(0, middleHeight * 0.5f, 0);
                topRightCorner.transform.localPosition = new Vector3(-middleWidth * 0.5f, middleHeight * 0.5f, 0);

                rightBar.transform.localPosition = new Vector3(-middleWidth * 0.5f, 0, 0);

                bottomLeftCorner.transform.localPosition = new Vector3(middleWidth * 0.5f, -middleHeight * 0.5f, 0);
                bottomRightCorner.transform.localPosition = new Vector3(-middleWidth * 0.5f, -middleHeight * 0.5f, 0);
                bottomBar.transform.localPosition = new Vector3(0, -middleHeight * 0.5f, 0);

                // The toolbar sits at the lower edge of the middle plane.
                ToolbarTransform.localPosition = new Vector3(0, -middleHeight * 0.5f, 0); 
            }
        }

        /// <summary>
        /// Both colliders are resized to the board in x and y and keep their depth. A BoxCollider
        /// is required on this object and on StickSurface.
        /// </summary>
        private void UpdateColliderBounds()
        {

            Vector3 canvasSize = GetComponent<BoxCollider>().size;
            Vector3 surfaceSize = StickSurface.GetComponent<BoxCollider>().size;
            canvasSize.x = Width;
            canvasSize.y = Height;
            surfaceSize.x = Width;
            surfaceSize.y = Height;
            GetComponent<BoxCollider>().size = canvasSize;
            StickSurface.GetComponent<BoxCollider>().size = surfaceSize;

        }

        /// <summary>
        /// Replaces the first material whose name starts with "whiteboardSurface" by a copy of
        /// surfaceMaterial bound to drawingImage. It returns null when no slot matches.
        /// </summary>
        private Material InstantiateSurfaceMaterial(Renderer renderer)
        {
            Material surfaceMaterial = null;
            Material[] instantiatedMaterials = renderer.sharedMaterials;
            for(int i=0; i<instantiatedMaterials.Length; ++i)
            {
                if(renderer.sharedMaterials[i].name.StartsWith("whiteboardSurface"))
                {
                    instantiatedMaterials[i] = Material.Instantiate(this.surfaceMaterial);
                    surfaceMaterial = instantiatedMaterials[i];

                    surfaceMaterial.SetTexture(ShaderIDs._DrawingTex, drawingImage);

                    break;
                }
            }

            // The modified copy of the array is assigned back; changing the array from
            // sharedMaterials alone would not update the renderer.
            renderer.materials = instantiatedMaterials;

            return surfaceMaterial;
        }

        private void OnUploadSuccess(string statusItemId)
        {
            modalRoutine = StartCoroutine(ShowModal());
        }

        /// <summary>
        /// The modal is hidden again after modalWaitTime seconds unless a new screenshot stops the
        /// coroutine first.
        /// </summary>
        private IEnumerator ShowModal()
        {
            screenshotModal.SetActive(true);
            yield return new WaitForSeconds(modalWaitTime);
            screenshotModal.SetActive(false);
        }

        /// <summary>
        /// Reference-counted. Only the first true and the matching last false switch the spinner,
        /// the toolbar and the shader's _Loading flag. Example: true, true, false, false gives
        /// counts 1, 2, 1, 0, so the UI locks at the first call and unlocks at the last. A false at
        /// count 0 is ignored.
        /// </summary>
        public void SetLoading(bool loading)
        {
            if(loading)
            {
                uint previousLoading = this.loading++;
                if(previousLoading == 0)
                {
                    LoadingSpinner.SetActive(true);
                    Toolbar.SetState(false);
                    foreach(Material material in materials)
                    {
                        material.SetFloat("_Loading", 1.0f);
                    }
                }
            }
            else if(this.loading > 0)
            {
                // Holds the count after the decrement, so the UI unlocks when that count reaches
                // 0.
                uint previousLoading = --this.loading;
                if(previousLoading == 0)
                {
                    LoadingSpinner.SetActive(false);
                    Toolbar.SetState(true);

                    foreach(Material material in materials)
                    {
                        material.SetFloat("_Loading", 0.0f);
                    }
                }
            }
        }
        
        public void AddActiveDrawTool(Drawing2D pen)
        {
            activeDrawTools.Add(pen);
        }
        
        public void RemoveActiveDrawTool(Drawing2D pen)
        {
            activeDrawTools.Remove(pen);
        }

        /// <summary>
        /// sendEvent defaults to false, so callers that apply strokes without re-announcing them
        /// stay silent. Must be called after Start.
        /// </summary>
        public void ExecuteBrushStroke(BrushStroke stroke, bool sendEvent = false)
        {
            if(stroke.IsTextured == 0)
            {
                // Row 0 holds the start and end positions; row 1 the strengths, radius and texel
                // size; row 2 the linear color; row 3 the cached canvas size.
                _cachedBrushParameters.m00 = stroke.StartPosition.x;
                _cachedBrushParameters.m01 = stroke.StartPosition.y;
                _cachedBrushParameters.m02 = stroke.EndPosition.x;
                _cachedBrushParameters.m03 = stroke.EndPosition.y;

                _cachedBrushParameters.m10 = stroke.StartStrength;
                _cachedBrushParameters.m11 = stroke.EndStrength;
                _cachedBrushParameters.m12 = stroke.Radius;
                _cachedBrushParameters.m13 = kCanvasPixel;

                _cachedBrushParameters.m20 = stroke.Color.linear.r;
                _cachedBrushParameters.m21 = stroke.Color.linear.g;
                _cachedBrushParameters.m22 = stroke.Color.linear.b;
                // A fully transparent color is drawn with alpha 1; for example, (1, 0, 0, 0)
                // uploads alpha 1.
                _cachedBrushParameters.m23 = Mathf.Approximately(stroke.Color.linear.a, 0.0f) ? 1.0f : stroke.Color.linear.a;

                _cachedBrushParameters.m30 = cachedWidth;
                _cachedBrushParameters.m31 = cachedHeight;

                blitMaterial.SetMatrix(ShaderIDs._BrushParameters, _cachedBrushParameters);

                // Reads the latest result from swapDrawImage and writes the segment on top of it
                // into drawingImage.
                Graphics.Blit(
                    swapDrawImage, 
                    drawingImage, 
                    blitMaterial, 0);
            }
            else
            {
                // Mask stamp at the end position with a fixed size of 0.06; Radius, StartPosition
                // and strengths are ignored for this pass.
                blitMaterial.SetVector(ShaderIDs._EraserPositionSizeRotation, 
                    math.float4(stroke.EndPosition, 0.06f, stroke.Rotation));

                Graphics.Blit(
                    swapDrawImage, 
                    drawingImage, 
                    blitMaterial, 1);
            }

            // After the swap, swapDrawImage holds the newest result, and the surface materials
            // are pointed at it.
            RenderTexture result = swapDrawImage;
            swapDrawImage        = drawingImage;
            drawingImage         = result;
            foreach (Material material in materials)
            {
                material.SetTexture(ShaderIDs._DrawingTex, swapDrawImage);
            }
            if(stroke.Order != 0)
            {
                LatestStroke = stroke.Order;
            }

            if(sendEvent)
            {
                StrokeAdded?.Invoke(this, stroke);
            }
        }

        /// <summary>
        /// Putting a tool away re-parents it to its pivot and marks it attached.
        /// </summary>
        private void OnEraserDeactivated()
        {
            RestoreEraserLocation();
        }

        private void OnMakerDeactivated()
        {
            RestoreMarkerLocation();
        }

        /// <summary>
        /// Moves, rotates and re-parents the tool to its pivot. The attached flag lets LateUpdate
        /// keep it there when the canvas moves.
        /// </summary>
        private void RestoreMarkerLocation()
        {
            marker.transform.position = markerPivot.position;
            marker.transform.rotation = markerPivot.rotation;
            marker.transform.SetParent(markerPivot);
            markerAttached = true;
        }

        private void RestoreEraserLocation()
        {
            eraser.transform.position = eraserPivot.position;
            eraser.transform.rotation = eraserPivot.rotation;
            eraser.transform.SetParent(eraserPivot);
            eraserAttached = true;
        }

        private void WhiteBoardScreenshotInternal( string teamId )
        {
            // A pending modal from an earlier upload is stopped and hidden before the camera
            // renders the board.
            if (modalRoutine != null)
            {
                StopCoroutine(modalRoutine);
                modalRoutine = null;
            }

            if(screenshotModal != null)
            {
                screenshotModal.SetActive(false);
            }

            if (whiteboardCamera != null)
            {
                whiteboardCamera.enabled = true;
                // Half the board height, so the orthographic view spans the board vertically.
                whiteboardCamera.orthographicSize = Height * 0.5f;
                // Example for a 2 × 1 board: a 2400 × 1200 ARGB32 target with a 16-bit depth
                // buffer and 8× MSAA.
                RenderTexture rt = RenderTexture.GetTemporary(
                    (int)(screenshotScale * Width), (int)(screenshotScale * Height),
                    16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default, 8);

                // Made active so that ReadPixels below copies from this target.
                RenderTexture.active = rt;
                whiteboardCamera.targetTexture = RenderTexture.active;
                whiteboardCamera.Render();
                
                int resWidth = whiteboardCamera.targetTexture.width;
                int resHeight = whiteboardCamera.targetTexture.height;
                Texture2D image = new Texture2D(resWidth, resHeight);
                image.ReadPixels(new Rect(0, 0, resWidth, resHeight), 0, 0);
                image.Apply();
                // The temporary target is returned to Unity's pool once its pixels are in the
                // Texture2D.
                RenderTexture.ReleaseTemporary( rt );

                try
                {
                    DateTime now = DateTime.Now;
                    string date = $"{now:yyMMdd}";
                    // The local name only carries the day, so several captures on the same day
                    // write the same file; the uploaded copy gets a postfix.
                    string fileName = $"Whiteboard_{date}.png";
                    string filePath = UnityEngine.Application.persistentDataPath + "/" + fileName;

                    File.WriteAllBytes(filePath, image.EncodeToPNG());
                    
                    // The upload gets a file postfix, and on success the confirmation modal is
                    // shown.
                    TeamFilesManager.StoreObject(teamId, filePath, generateFilePostfix:true, successCallback:OnUploadSuccess);
                }

                catch (Exception e)
                {
                    Debug.LogError($"PaintingCanvas::WhiteboardScreenshot: Failed to store picture, error {e.Message}");
                }

                // Runs after either the try or the catch, so the camera is switched off again even
                // when storing fails.
                whiteboardCamera.enabled = false;
            }

            else
            {
                Debug.LogError($"PaintingCanvas::WhiteboardScreenshot: Camera not found!");
            }
        }

        public void WhiteboardScreenshot()
        {
            // The capture waits until the team ID arrives in the callback.
            JalnoRel.Components.Team.RequestTeamId((string teamId) =>
            {
                WhiteBoardScreenshotInternal(teamId);
            });
        }

        /// <summary>
        /// Registers the canvas with Drawing2DManager.
        /// </summary>
        public void NetworkAwake()
        {
            Drawing2DManager.AddCanvas(this);
        }

        /// <summary>
        /// Ignored while loading. It releases and recreates both targets and fills them again. The
        /// materials keep pointing at swapDrawImage, which is the same object after recreation.
        /// </summary>
        public void Clear(bool sendMessage)
        {
            if(loading > 0)
            {
                return;
            }

            drawingImage.Release();
            drawingImage.Create();

            swapDrawImage.Release();
            swapDrawImage.Create();

            Texture2D   fillerTexture   = Texture2D.whiteTexture;
            Color       fillerColor     = new Color(0, 0, 0, 0);

            for (int y = 0; y < fillerTexture.height; y++)
            {
                for (int x = 0; x < fillerTexture.width; x++)
                {
                    fillerTexture.SetPixel(x, y, fillerColor);
                }
            }

            Graphics.Blit(fillerTexture, drawingImage);
            Graphics.Blit(fillerTexture, swapDrawImage);

            if(sendMessage)
            {
                // Cleared fires only when sendMessage is true.
                Cleared?.Invoke(this);
            }
        }

        public void Save() 
        {
            
        }

        /// <summary>
        /// Stores the size and passes it to the marker tool, so it needs Start to have created the
        /// marker.
        /// </summary>
        public void SetMarkerSize(int size)
        {
            CurrentMarkerSize = size;
            marker.SetDrawingSize(size);
        }

        public void SetMarkerColor(Color color)
        {
            CurrentMarkerColor = color;
            marker.SetColor(color);
        }

        /// <summary>
        /// Returns the stored value, 0 until SetMarkerSize is called.
        /// </summary>
        public int GetCurrentSize()
        {
            return CurrentMarkerSize;
        }

        public Color GetCurrentColor()
        {
            return CurrentMarkerColor;
        }

        public void SetEraserActive(bool active)
        {
            IsEraserActive = active;
        }

        /// <summary>
        /// The marker and eraser share one flag, so activating the marker turns the eraser off and
        /// the reverse.
        /// </summary>
        public void SetMarkerActive(bool active)
        {
            IsEraserActive = !active;
        }

        public void SetDesktopInputActive(bool active) 
        {
            // Does nothing when no raycaster is assigned.
            if (desktopInput)
            {
                desktopInput.enabled = active;
            }
        }
    }
}
