/*
 * Hosts a shared drawing web page inside a Vuplex web view and drives it from Unity. Start
 * switches on the desktop (KBAM) or VR tools, then loads the entrypoint either when there is no
 * session or when this client created the networked object. OnInternalUrlChange later loads the
 * generated editor URL under the same creator rule. Tool, colour, brush and clear commands are
 * sent as JavaScript built from the format templates. Pointer events are converted from world
 * space into surface-local coordinates and posted as JSON messages. currentInput tracks the
 * pointer state so that Update can send hover moves from the mouse in KBAM mode.
 */
using Zensatra.Managers;
using Zensatra.Network;
using Zensatra.Platforms;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Vuplex.WebView;

namespace Zensatra.Tools
{
    /// <summary>
    /// A webview whiteboard using a simple website for shared drawing and input.
    /// </summary>
    [RequireComponent(typeof(WebViewControllerBase), typeof(NetworkIdentity))]
    public class WebViewWhiteboard : MonoBehaviour
    {
        /// <summary>
        /// Only the creating client loads this. The page then moves to a URL containing
        /// whiteboardEditorIdentifier, which OnInternalUrlChange catches.
        /// </summary>
        [Tooltip("Entrypoint for whiteboard, accessing this page will generate and forward the webview to a unique URL.")]
        [SerializeField]
        private string whiteboardEntrypoint = "https://whiteboard.internal.example";
        /// <summary>
        /// Matched with a plain substring Contains test against each reported internal URL.
        /// </summary>
        [Tooltip("A part of loaded URL which signals that a unique whiteboard editor is generated.")]
        [SerializeField]
        private string whiteboardEditorIdentifier = "editorId=";

        private WebViewControllerBase webView;
        private NetworkIdentity identity;

        /// <summary>
        /// Doubled braces become literal braces in string.Format. {0} is the message name and {1}
        /// is a JSON fragment inserted inside "detail". For example, changeColorMessage with
        /// "color":"FF0000" yields vuplex._emit('onColorChanged',
        /// {data:'{"detail":{"color":"FF0000"}}'}).
        /// </summary>
        [Tooltip("Javascript command template, used to instruct the whiteboard. First parameter is the message name, second is the payload.")]
        [SerializeField]
        private string javascriptInstructionTemplate = @"vuplex._emit('{0}', {{data:'{{""detail"":{{{1}}}}}'}})" /* instruction template for Vuplex */;
        /// <summary>
        /// Used for clear and tool-select commands, which carry no payload.
        /// </summary>
        [Tooltip("Javascript command template, used to instruct the whiteboard. Only parameter is the message name.")]
        [SerializeField]
        private string emptyJavascriptInstructionTemplate = @"vuplex._emit('{0}')" /* instruction template for Vuplex */;
        /// <summary>
        /// Yields a bare key/value fragment with no braces, because the enclosing braces come from
        /// javascriptInstructionTemplate.
        /// </summary>
        [Tooltip("JSON payload when changing color. Only parameter is the color value as hexadecimal.")]
        [SerializeField]
        private string changeColorPayload = "\"color\":\"{0}\"";
        /// <summary>
        /// Formatted with the invariant culture in SetBrushSize, so 2.5 becomes "brushSize":2.5
        /// regardless of system locale.
        /// </summary>
        [Tooltip("JSON payload when changing color. Only parameter is the color value as hexadecimal.")]
        [SerializeField]
        private string brushSizePayload = "\"brushSize\":{0}";
        [Tooltip("Vuplex message when clearing the whiteboard, no parameters.")]
        [SerializeField]
        private string clearMessage = "onClearView";
        [Tooltip("Vuplex message when selecting the pen, no parameters.")]
        [SerializeField]
        private string selectPenMessage = "onPenSelected";
        [Tooltip("Vuplex message when selecting the eraser, no parameters.")]
        [SerializeField]
        private string selectEraserMessage = "onEraserSelected";
        [Tooltip("Vuplex message when selecting a color. Single parameter: color value as hexadecimal.")]
        [SerializeField]
        private string changeColorMessage = "onColorChanged";
        [Tooltip("Vuplex message when selecting a brush size. Single parameter: brush width in pixels.")]
        [SerializeField]
        private string brushSizeMessage = "onBrushSizeChanged";

        [Tooltip("Javascript command template, used to instruct the whiteboard in input commands. Only is the payload.")]
        private string inputJavascriptInstructionTemplate = @"vuplex._emit('message', {{data:'{{""detail"":{{{0}}}}}'}})";
        /// <summary>
        /// The pointer message names below become the "type" field of inputPayload, not separate
        /// JavaScript calls.
        /// </summary>
        [Tooltip("Vuplex message when pressing the whiteboard with pointer or tool. Two parameters: pointer coordinates [x, y].")]
        [SerializeField]
        private string pointerDownMessage = "onVuplexMouseDown";
        [Tooltip("Vuplex message when lifting the pointer or tool from whiteboard. Two parameters: pointer coordinates [x, y].")]
        [SerializeField]
        private string pointerUpMessage = "onVuplexMouseUp";
        [Tooltip("Vuplex when moving the pointer over the whiteboard. Two parameters: pointer coordinates [x, y].")]
        [SerializeField]
        private string pointerMoveMessage = "onVuplexMouseMove";
        [Tooltip("Vuplex when moving the pointer enters the whiteboard. Two parameters: pointer coordinates [x, y].")]
        [SerializeField]
        private string pointerEnterMessage = "onVuplexMouseOver";
        [Tooltip("Vuplex when moving the pointer over the whiteboard. Two parameters: pointer coordinates [x, y].")]
        [SerializeField]
        private string pointerExitMessage = "onVuplexMouseOut";
        /// <summary>
        /// With type onVuplexMouseMove, x 100.5 and y 20 this produces
        /// {"type":"onVuplexMouseMove","detail":{"clientX":100.5,"clientY":20}}.
        /// </summary>
        [Tooltip("JSON payload for input events. Three parameters: first pointer event type and second and third coordinates [x, y].")]
        private string inputPayload = "{{\"type\":\"{0}\",\"detail\":{{\"clientX\":{1},\"clientY\":{2}}}}}";
        /// <summary>
        /// ExecuteInputEvent drops positions outside 0..x or 0..y (both ends inclusive), so nothing
        /// is posted for them.
        /// </summary>
        [Tooltip("Threshold values for input. If the input values exceed either values, it is ignored.")]
        [SerializeField]
        private Vector2 inputTreshold = new Vector2() { x = 1920, y = 1080 };

        [SerializeField]
        private Toggle desktopPenToggle;
        [SerializeField]
        private Toggle desktopEraserToggle;

        /// <summary>
        /// Update raycasts against this at the mouse position while hovering, in KBAM mode only.
        /// </summary>
        [Tooltip("Graphic Raycaster for the Whiteboard canvas. Used to support hover on KBAM platform.")]
        [SerializeField]
        private GraphicRaycaster graphicRaycaster;
        /// <summary>
        /// Local coordinates of this transform are sent unscaled as clientX and clientY after
        /// flipping Y. Its origin therefore acts as the page's top-left corner, and one local unit
        /// counts as one page unit.
        /// </summary>
        [Tooltip("Input surface, used to convert input position from world to web.")]
        [SerializeField]
        private Transform inputSurface;

        [Tooltip("Pen and eraser tool prefab.")]
        [SerializeField]
        private Drawing2D toolPrefab;
        [Tooltip("Spawn position for pen tool.")]
        [SerializeField]
        private Transform penPivot;
        [Tooltip("Spawn position for eraser tool.")]
        [SerializeField]
        private Transform eraserPivot;

        /// <summary>
        /// SetBrushSize indexes this array, and the same index is passed to the pen's
        /// SetDrawingSize.
        /// </summary>
        [Tooltip("Brush sizes.")]
        [SerializeField]
        private float[] brushSizes;
        [Tooltip("Tools which should only be enabled when desktop mode is active.")]
        private List<GameObject> vrTools = new List<GameObject>();

        private enum WhiteboardTools
        {
            Pen,
            Eraser
        }

        /// <summary>
        /// Hovering means the pointer is over the board and not pressed, and Drawing means pressed
        /// or dragging. Update polls the mouse only while in Hovering.
        /// </summary>
        private enum InputState
        {
            None,
            Hovering,
            Drawing
        }

        /// <summary>
        /// Both stay null until ActivateVRTools first runs, and each is then reused rather than
        /// spawned again.
        /// </summary>
        private Drawing2D pen;
        private Drawing2D eraser;

        private WhiteboardTools currentTool;
        private InputState currentInput;

        /// <summary>
        /// Required components.
        /// </summary>
        private void Awake()
        {
            webView = GetComponent<WebViewControllerBase>();
            identity = GetComponent<NetworkIdentity>();
        }

        /// <summary>
        /// Initialization.
        /// </summary>
        private void Start()
        {
            if (DesktopPlatform.CurrentMode == DesktopPlatform.Mode.KBAM)
            {
                ActivateDesktopTools();
            }
            else if (DesktopPlatform.CurrentMode == DesktopPlatform.Mode.VR)
            {
                ActivateVRTools();
            }

            // During a session, the load waits until the network identity is ready and happens
            // only on the client that created the object. Without a session, the entrypoint is
            // always loaded.
            if (ZensatraManager<SessionClient>.Instance.IsConnected)
            {
                identity.WhenReady(() =>
                {
                    if (identity.CreationMethod == ObjectCreationMethod.CreatedLocally)
                    {
                        webView.LoadUrl(whiteboardEntrypoint, true);
                    }
                });
            }
            else
            {
                webView.LoadUrl(whiteboardEntrypoint, true);
            }
        }

        /// <summary>
        /// Subscribe to internal URL change.
        /// </summary>
        private void OnEnable()
        {
            webView.InternalUrlChange += OnInternalUrlChange;
            DesktopPlatform.ModeChange += OnDesktopPlatformModeChange;
        }

        /// <summary>
        /// Unsubscribe to internal URL change.
        /// </summary>
        private void OnDisable()
        {
            webView.InternalUrlChange -= OnInternalUrlChange;
            DesktopPlatform.ModeChange -= OnDesktopPlatformModeChange;
        }

        /// <summary>
        /// Fetch input position in keyboard and mouse mode.
        /// </summary>
        private void Update()
        {
            // While drawing, Drag events supply the moves, so this poll only adds hover movement.
            // The first raycast hit is taken as the pointer position.
            if (currentInput == InputState.Hovering && DesktopPlatform.CurrentMode == DesktopPlatform.Mode.KBAM)
            {
                List<RaycastResult> hits = new List<RaycastResult>();
                graphicRaycaster.Raycast(new PointerEventData(EventSystem.current){ position = UnityEngine.Input.mousePosition }, hits);

                if (hits.Count >= 1)
                {
                    Move(hits[0].worldPosition);
                }
            }
        }

        /// <summary>
        /// Switch between desktop and VR tools depending on the active mode.
        /// </summary>
        /// <param name="mode">Active mode.</param>
        private void OnDesktopPlatformModeChange(DesktopPlatform.Mode mode)
        {
            if (mode == DesktopPlatform.Mode.KBAM)
            {
                ActivateDesktopTools();
            }
            else if (mode == DesktopPlatform.Mode.VR)
            {
                ActivateVRTools();
            }
        }

        /// <summary>
        /// Intercept random whiteboard web URLs in favor of entrypoint.
        /// </summary>
        private void OnInternalUrlChange(string url)
        {
            // The check is deferred until the identity is ready. Only the creating client reacts,
            // and only to URLs containing the editor identifier.
            identity.WhenReady(() =>
            {
                if (identity.CreationMethod == ObjectCreationMethod.CreatedLocally && url.Contains(whiteboardEditorIdentifier))
                {
                    webView.LoadUrl(url, true);
                }
            });
        }

        /// <summary>
        /// Shows the desktop toggles and selects the pen both in the page and on the toggles. Any
        /// spawned VR tools are hidden but kept for reuse.
        /// </summary>
        private void ActivateDesktopTools()
        {
            desktopPenToggle.gameObject.SetActive(true);
            desktopEraserToggle.gameObject.SetActive(true);

            SetPenActive(true);

            if (pen != null)
            {
                pen.gameObject.SetActive(false);
            }
            if (eraser != null)
            {
                eraser.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Spawn (if needed) and show VR tools.
        /// </summary>
        public void ActivateVRTools()
        {
            desktopPenToggle.gameObject.SetActive(false);
            desktopEraserToggle.gameObject.SetActive(false);

            if (pen == null)
            {
                pen = Instantiate(toolPrefab, penPivot.position, penPivot.rotation, penPivot);
                pen.SetDrawingSize(0);
                pen.Activated += () => SelectPen();

                vrTools.Add(pen.gameObject);
            } else
            {
                SetColor(pen.MarkerProperties.Color);
                SetBrushSize(pen.MarkerProperties.Size);
            }

            if (eraser == null)
            {
                eraser = Instantiate(toolPrefab, eraserPivot.position, eraserPivot.rotation, eraserPivot);
                eraser.SetDrawingSize(3);
                eraser.Activated += () => SelectEraser();

                vrTools.Add(eraser.gameObject);
            }

            pen.gameObject.SetActive(true);
            eraser.gameObject.SetActive(true);
        }

        /// <summary>
        /// Interpret an input event.
        /// </summary>
        /// <param name="worldPosition">Event world position.</param>
        /// <param name="eventMessage">Event message.</param>
        private void ExecuteInputEvent(Vector3 worldPosition, string eventMessage)
        {
            // convert input position to be local and absolute (Y up -> Y down)
            Vector3 surfacePosition = inputSurface.transform.InverseTransformPoint(worldPosition);
            // For example, a point 200 to the right of and 50 below the surface origin has local
            // coordinates (200, -50) and is sent as (200, 50).
            surfacePosition.y *= -1;

            // only pass valid input
            if (surfacePosition.x >= 0 && surfacePosition.y >= 0 && surfacePosition.x <= inputTreshold.x && surfacePosition.y <= inputTreshold.y)
            {
                // notify web
                webView.PostMessage(string.Format(
                    CultureInfo.InvariantCulture /* decimal separator for float conversion */,
                    inputPayload,
                    eventMessage,
                    surfacePosition.x, surfacePosition.y));
            }
        }

        /// <summary>
        /// Parse an input event to coordinates to get Vector3 world position and interpret it.
        /// </summary>
        /// <param name="baseEvent">Input event.</param>
        /// <param name="eventMessage">Event message.</param>
        private void ExecuteInputEvent(BaseEventData baseEvent, string eventMessage)
        {
            // Events that are not pointer events are ignored. The position comes from the
            // pointer's current raycast hit.
            if (baseEvent is PointerEventData pointerEvent)
            {
                ExecuteInputEvent(pointerEvent.pointerCurrentRaycast.worldPosition, eventMessage);
            }
        }

        /// <summary>
        /// Emit a movement event towards webpage.
        /// </summary>
        /// <param name="worldPosition">Event world position.</param>
        private void Move(Vector3 worldPosition)
        {
            ExecuteInputEvent(worldPosition, pointerMoveMessage);
        }

        /// <summary>
        /// Change painting color in canvas.
        /// </summary>
        /// <param name="hexColor">Color as hexadecimal code.</param>
        private void SetColor(string hexColor)
        {
            // The payload is formatted first and then wrapped in the instruction template.
            webView.ExecuteJavaScript(string.Format(
                javascriptInstructionTemplate,
                changeColorMessage,
                string.Format(changeColorPayload, hexColor)));
        }

        /// <summary>
        /// Clear canvas history.
        /// </summary>
        public void Clear()
        {
            webView.ExecuteJavaScript(string.Format(
                emptyJavascriptInstructionTemplate,
                clearMessage));
        }

        /// <summary>
        /// Select pen in canvas (needed when using VR as whiteboard UI does not have them).
        /// </summary>
        public void SelectPen()
        {
            webView.ExecuteJavaScript(string.Format(
                emptyJavascriptInstructionTemplate,
                selectPenMessage));
        }

        /// <summary>
        /// Select eraser in canvas (needed when using VR as whiteboard UI does not have them).
        /// </summary>
        public void SelectEraser()
        {
            webView.ExecuteJavaScript(string.Format(
                emptyJavascriptInstructionTemplate,
                selectEraserMessage));
        }

        /// <summary>
        /// (De)select pen tool in desktop mode.
        /// </summary>
        /// <param name="active">Pen is active.</param>
        public void SetPenActive(bool active)
        {
            // Only active = true sends a selection to the page. The two toggles are always set to
            // opposite states without invoking their onValueChanged handlers, so setting them does
            // not call back into these methods.
            if (active)
            {
                SelectPen();
            }

            desktopPenToggle.SetIsOnWithoutNotify(active);
            desktopEraserToggle.SetIsOnWithoutNotify(!active);
        }

        /// <summary>
        /// (De)select eraser tool in desktop mode.
        /// </summary>
        /// <param name="active">Eraser is active.</param>
        public void SetEraserActive(bool active)
        {
            if (active)
            {
                SelectEraser();
            }

            desktopPenToggle.SetIsOnWithoutNotify(!active);
            desktopEraserToggle.SetIsOnWithoutNotify(active);
        }

        /// <summary>
        /// Change painting color in canvas.
        /// </summary>
        /// <param name="color">New color for current tool.</param>
        public void SetColor(Color color)
        {
            // The spawned pen is updated first and then the page. ToHtmlStringRGB drops alpha and
            // has no leading '#', so pure red is sent as "FF0000".
            if (pen != null)
            {
                pen.SetColor(color);
            }

            // change color in webpage
            SetColor(ColorUtility.ToHtmlStringRGB(color));
        }

        /// <summary>
        /// Set brush size in canvas.
        /// </summary>
        /// <param name="brushSizeIndex">Index of the new size for current tool.</param>
        public void SetBrushSize(int brushSizeIndex)
        {
            // Indexes at or beyond the array length are ignored, so neither the pen nor the page
            // changes.
            if (brushSizeIndex < brushSizes.Length)
            {
                if (pen != null)
                {
                    pen.SetDrawingSize(brushSizeIndex);
                }

                float brushSize = brushSizes[brushSizeIndex];
                webView.ExecuteJavaScript(string.Format(
                        javascriptInstructionTemplate,
                        brushSizeMessage,
                        string.Format(CultureInfo.InvariantCulture, brushSizePayload, brushSize)));
            }
        }

        /// <summary>
        /// Pointer or tool lifted from the whiteboard.
        /// </summary>
        /// <param name="baseEvent">Corresponding event.</param>
        public void PointerUp(BaseEventData baseEvent)
        {
            // Lifting returns to Hovering, so Update resumes sending mouse moves in KBAM mode.
            currentInput = InputState.Hovering;
            ExecuteInputEvent(baseEvent, pointerUpMessage);
        }

        /// <summary>
        /// Pointer or tool pressed to the whiteboard.
        /// </summary>
        /// <param name="baseEvent">Corresponding event.</param>
        public void PointerDown(BaseEventData baseEvent)
        {
            // Drawing stops Update's hover polling until PointerUp or PointerExit.
            currentInput = InputState.Drawing;
            ExecuteInputEvent(baseEvent, pointerDownMessage);
        }

        /// <summary>
        /// Pointer or tool dragged in the whiteboard.
        /// </summary>
        /// <param name="baseEvent">Corresponding event.</param>
        public void Drag(BaseEventData baseEvent)
        {
            currentInput = InputState.Drawing;
            ExecuteInputEvent(baseEvent, pointerMoveMessage);
        }

        /// <summary>
        /// Pointer or tool leaves whiteboard.
        /// </summary>
        /// <param name="baseEvent">Corresponding event.</param>
        public void PointerExit(BaseEventData baseEvent)
        {
            // Leaving sets None, which stops all polling until the pointer re-enters.
            currentInput = InputState.None;
            ExecuteInputEvent(baseEvent, pointerExitMessage);
        }

        /// <summary>
        /// Pointer or tool enters whiteboard.
        /// </summary>
        /// <param name="baseEvent">Corresponding event.</param>
        public void PointerEnter(BaseEventData baseEvent)
        {
            // Entering starts hover tracking that Update acts on in KBAM mode.
            currentInput = InputState.Hovering;
            ExecuteInputEvent(baseEvent, pointerEnterMessage);
        }
    }
}
