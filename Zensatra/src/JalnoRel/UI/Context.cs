/*
 * Shows a context menu of named actions, drawn by a WebView media object on a canvas. Start asks
 * MediaManager to create the WebView; OnContextInitialized then wires up input, rendering into the
 * consumer and both directions of Messaging, and Init loads the menu page. The static Show, Hide,
 * SetPosition and SetRotation forward to the single instance and do nothing when none exists. Show
 * keeps the parent and the action table and sends the header and action names to the page. The
 * page reports choices, size changes and hide requests back through JalnoRel.Components.Context
 * events, and a choice runs the matching Action and closes the menu.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Vuplex.WebView;
using Zensatra.Managers;
using Zensatra.Media.Objects;
using Zensatra.Cameras;
using Zensatra.Platforms;
using Zensatra.Protocol.Proto;
using Zensatra.Utils;
using Zensatra.JalnoRel.Components;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;
using WebView = Zensatra.Media.Objects.WebView;

namespace Zensatra.JalnoRel.UI
{
    [Zensatra.Managers.AllowImplicitInstantiation]
    public class Context : Zensatra.Managers.ZensatraManager<Zensatra.JalnoRel.UI.Context>
    {
        private static bool visible = false;
        /// <summary>
        /// The setter raises VisibilityChange on every assignment, even when the value does not
        /// change.
        /// </summary>
        public static bool Visible {
            get { return visible; }
            private set { visible = value; VisibilityChange?.Invoke(visible); }
        }
        public static event Action<bool> VisibilityChange;

        /// <summary>
        /// Only the first request to show is delayed, by firstTimeDelay seconds; a hide before that
        /// does not consume the flag.
        /// </summary>
        private bool firstTimeShow = true;
        private float firstTimeDelay = 0.5f;

        [Tooltip("Maximum distance between HMD and the context menu before context menu is hidden.")]
        [SerializeField]
        float maxDistanceToHMD = 1.5f;

        /// <summary>
        /// The object the menu was opened for; Update hides the menu once it is destroyed, since a
        /// destroyed Unity object tests false, and a null parent closes the menu on the next
        /// Update.
        /// </summary>
        GameObject currentParent = null;
        Dictionary<string, Action> currentActions = null;

        /// <summary>
        /// Collected once in Awake from all children and enabled only while the menu is visible.
        /// </summary>
        Collider[] grabColliders;
        Coroutine distanceTracker;

        private WebView context;

        [SerializeField]
        Vector2Int initialSize;
        [SerializeField]
        Canvas canvas;

        [Tooltip("Transform for all world space movement, should be outside the canvas.")]
        [SerializeField]
        Transform grabTransform;
        [SerializeField]
        RectTransform rectTransform;

        [SerializeField]
        RawImageMaterialConsumer consumer;

        [SerializeField]
        Zensatra.Browser.WebViewBlitSettings settings;

        [SerializeField]
        Utils.ModelCanvasScaler frame;

        protected override void Awake()
        {
            base.Awake();
            grabColliders = GetComponentsInChildren<Collider>();
        }

        void Start()
        {
            // Creation completes later through the callback; context stays null until
            // OnContextInitialized runs.
            MediaManager.Create<WebView>("Context", 
                                            OnContextInitialized,
                                            new WebView.InitParameters(initialSize, settings.Settings));
        }

        // Init function messes up SetActive calls (from inspector and script), so SetActive calls have to be done as a separate subscription to event in Start.
        // However, scripts looking to subscribe to the event still should from OnEnable. If OnEnable is not subscribed, scripts may get frame delayed response from event.
        void OnEnable()
        {
            JalnoRel.Components.Context.Hide          += OnHide;
            JalnoRel.Components.Context.SizeChanged   += OnSizeChanged;
            JalnoRel.Components.Context.ActionSelected += OnActionSelected;

            Zensatra.Platforms.KBAMPlatform.ModeChange += OnKBAMPlatformModeChange;
            Zensatra.Platforms.DesktopPlatform.ModeChange += OnDesktopPlatformModeChange;
        }

        void OnDisable()
        {
            JalnoRel.Components.Context.Hide          -= OnHide;
            JalnoRel.Components.Context.SizeChanged   -= OnSizeChanged;
            JalnoRel.Components.Context.ActionSelected -= OnActionSelected;

            Zensatra.Platforms.KBAMPlatform.ModeChange -= OnKBAMPlatformModeChange;
            Zensatra.Platforms.DesktopPlatform.ModeChange -= OnDesktopPlatformModeChange;
        }

        void Update()
        {
            if (Visible)
            {
                if (!currentParent)
                {
                    Hide();
                }
            }
        }

        /// <summary>
        /// Messaging.SendMessage is subscribed here rather than in OnEnable, so outbound messages
        /// reach this WebView only once it exists, and the subscription does not follow the enable
        /// state.
        /// </summary>
        void OnContextInitialized(int mediaObjectId)
        {
            context = MediaManager.GetMediaObject<WebView>(mediaObjectId);
            context.SetDragMode(DragMode.Disabled);
            context.SetCullingCanvas(canvas);
            context.SetInput(canvas, rectTransform);

            context.SetRestoreOnTermination(true);
            context.Terminated += OnWebViewTerminated;

            MediaManager.Subscribe(mediaObjectId, consumer);

            Messaging.RegisterMessageListener(context);
            Messaging.SendMessage += OnMessagingSendMessage;
        }

        void OnWebViewTerminated()
        {
            Debug.Log("Context::OnWebViewTerminated");

            // Close the context window only, do not close JalnoRel. 
            this.SetVisibilityInternal(false);
        }

        void OnMessagingSendMessage(string message)
        {
            context.PostMessage(message);
        }

        void OnHide()
        {
            SetVisibilityInternal(false);
        }

        /// <summary>
        /// Keeps the rect, the frame and the WebView at the page's requested pixel size. On KBAM
        /// the menu is then placed at the mouse again, so a menu that grew still starts from the
        /// cursor, with the edge checks in GetPositionOnScreen applied.
        /// </summary>
        void OnSizeChanged(int width, int height)
        {
            Vector2 size = new Vector2(width, height);
            rectTransform.sizeDelta = size;
            frame.SetSize(size);
            context.SetSize(width, height);

            // If you resize the context, then you want to reset the position so its on the screen
            if (Platforms.DesktopPlatform.CurrentMode == Platforms.DesktopPlatform.Mode.KBAM)
            {
                SetPositionInternal(GetPositionOnScreen());
            }
        }

        /// <summary>
        /// The action name comes from the page and is looked up in the table passed to Show; the
        /// menu closes afterwards whether or not a match was found.
        /// </summary>
        void OnActionSelected(string action)
        {
            if (currentActions == null)
            {
                Debug.LogWarning("Context::OnActionSelected: No actions available!");
            }
            else
            {
                if (currentActions.TryGetValue(action, out Action a))
                {
                    a?.Invoke();
                }
                else
                {
                    Debug.LogWarning($"Context::OnActionSelected: Unsupported action {action}");
                }
            }

            SetVisibilityInternal(false);
        }

        void OnKBAMPlatformModeChange(Zensatra.Platforms.KBAMPlatform.Mode mode)
        {
            if (Visible)
            {
                SetVisibilityInternal(false);
            }
        }

        private void OnDesktopPlatformModeChange(Zensatra.Platforms.DesktopPlatform.Mode mode)
        {
            if (Visible)
            {
                SetVisibilityInternal(false);
            }
        }

        void InitInternal()
        {
            // Tells the page it is the context UI for this WebView's id; the same URL is stored as
            // the restore URL.
            string newPageUrl = Messaging.MakeURLForEmbeddedJalnoRel("/", new string[] { "ui=context", "instance-id=" +  context.Id.ToString() });
            context.LoadUrl(newPageUrl);
            context.SetRestoreUrl(newPageUrl);
        }

        /// <summary>
        /// The first request to show only starts DelayCanvasOpen and returns before setting
        /// Visible, so Visible stays false, and Update ignores the parent, until the delayed call
        /// runs this method again with the flag cleared. Otherwise it toggles the canvas, the frame
        /// and the grab colliders together, resets the position, starts distance tracking on show
        /// and drops the action table on hide.
        /// </summary>
        private void SetVisibilityInternal(bool visible)
        {

            if (visible && firstTimeShow)
            {
                StartCoroutine(DelayCanvasOpen(firstTimeDelay));
                firstTimeShow = false;
                return;
            } else
            {
                canvas.enabled = visible;
                frame.gameObject.SetActive(visible);
                ResetPosition();

                if (visible)
                {
                    SetDistanceTracker();
                }
                else
                {
                    currentActions = null;
                }

                // Null-checked because destroyed colliders remain in the array.
                grabColliders?.ForEach(c =>
                {
                    if (c != null)
                    {
                        c.enabled = visible;
                    }
                });
            }

            Visible = visible;
        }

        /// <summary>
        /// On KBAM, grabTransform returns to the world origin with no rotation and the rect is
        /// anchored at the mouse; elsewhere only the rect's anchor is reset to (0, 0), and
        /// grabTransform stays where it was.
        /// </summary>
        private void ResetPosition()
        {
            // If you're on KBAM, you want to reset set the position of the context menu to the mouse position because if you try to move it somewhere else it is impossible
            if (DesktopPlatform.CurrentMode == DesktopPlatform.Mode.KBAM)
            {
                SetPositionInternal(Vector3.zero);
                SetRotationInternal(Quaternion.identity);
                SetPositionInternal(GetPositionOnScreen());
            }
            else
            {
                SetPositionInternal(new Vector2(0f, 0f));
            }
        }

        /// <summary>
        /// The Vector2 overload moves the rect within the canvas and the Vector3 overload moves
        /// grabTransform in world space, so the argument type decides which transform changes.
        /// </summary>
        void SetPositionInternal(Vector2 position)
        {
            rectTransform.anchoredPosition = position;
        }

        void SetPositionInternal(Vector3 position)
        {
            grabTransform.position = position;
        }

        void SetRotationInternal(Quaternion rotation)
        {
            grabTransform.rotation = rotation;
        }

        /// <summary>
        /// The header and action keys go to the page, while the Action values stay here and run in
        /// OnActionSelected; actions must not be null, since its Keys are read.
        /// </summary>
        void ShowInternal(string header, GameObject parent, Dictionary<string, Action> actions)
        {
            currentParent = parent;
            currentActions = actions;

            Zensatra.JalnoRel.Components.Context.SetContext(header, actions.Keys.ToArray());
            SetVisibilityInternal(true);
        }

        // For KBAM platforms
        Vector2 GetPositionOnScreen()
        {
            // Turns the mouse position into canvas units and offsets it so the menu sits beside
            // the cursor. Example with unit scale, canvas at (480, 270), mouse at (900, 500), a
            // 300 by 200 menu and canvas xMax 480: the offset is (420, 230) and x becomes 570;
            // since 570 + 300 exceeds 480, x flips to 270. y minus half the height is 130, which
            // is not below -280, so the result is (270, 130).
            RectTransform canvasRect = canvas.GetComponent<RectTransform>();
            int ToolbarHeight = -280;

            // Get mouse position and align it to the canvas
            Vector2 targetPos = new Vector2(UnityEngine.Input.mousePosition.x, UnityEngine.Input.mousePosition.y) - new Vector2(canvasRect.position.x, canvasRect.position.y);
            targetPos = new Vector2(targetPos.x / canvasRect.lossyScale.x, targetPos.y / canvasRect.lossyScale.y);

            targetPos.x += rectTransform.rect.width / 2;
            float screenPosY = targetPos.y - rectTransform.rect.height / 2;

            // Set targetPos to be to the left of the cursor if it would normally go past the right side
            if ((targetPos.x + rectTransform.rect.width) > canvasRect.rect.xMax)
            {
                targetPos.x -= rectTransform.rect.width;
            }

            // Sets the position to be above the cursor if it would normally be on the tablet or below the toolbar
            if (((targetPos.y - rectTransform.rect.height / 2) < ToolbarHeight))
            {
                targetPos.y += rectTransform.rect.height / 2;
            }
            else
            {
                targetPos.y = screenPosY;
            }

            return targetPos;
        }

        /// <summary>
        /// Tracking runs only in VR or on Android, and any earlier tracker is stopped first so that
        /// at most one coroutine watches the headset; on other platforms, showing the menu just
        /// stops an existing tracker.
        /// </summary>
        void SetDistanceTracker()
        {
            if (DesktopPlatform.CurrentMode == DesktopPlatform.Mode.VR  || UnityEngine.Application.platform == RuntimePlatform.Android)
            {
                Transform target = FirstPersonCamera.GetFirstPersonCameraTransform();

                if (distanceTracker != null)
                {
                    StopCoroutine(distanceTracker);
                    distanceTracker = null;
                }
                distanceTracker = StartCoroutine(TrackDistanceEnumerator(target));
            }
            else
            {
                if (distanceTracker != null)
                {
                    StopCoroutine(distanceTracker);
                    distanceTracker = null;
                }
            }
        }

        IEnumerator DelayCanvasOpen(float delay)
        {
            yield return new WaitForSeconds(delay);
            SetVisibilityInternal(true);
        }

        /// <summary>
        /// Measures from where the camera was when the menu opened, checking every 0.2 seconds.
        /// Starting at (0, 1.6, 0), a move to (1.2, 1.6, 0.9) is exactly 1.5 away, which is not
        /// below a maxDistanceToHMD of 1.5, so the menu hides.
        /// </summary>
        IEnumerator TrackDistanceEnumerator(Transform target)
        {
            Vector3 startPos = target.position;
            while (Vector3.Distance(startPos, target.position) < maxDistanceToHMD)
            {
                yield return new WaitForSeconds(0.2f);
            }

            distanceTracker = null;
            SetVisibilityInternal(false);
        }

        /// <summary>
        /// Needs the WebView from OnContextInitialized, since InitInternal reads context.
        /// </summary>
        public static void Init()
        {
            if (Context.Instance)
            {
                Context.Instance.InitInternal();
            }
        }

        public static void Show(string header, GameObject parent, Dictionary<string, Action> actions)
        {
            if (Context.Instance)
            {
                Context.Instance.ShowInternal(header, parent, actions);
            }
        }

        public static void Hide()
        {
            if (Context.Instance)
            {
                Context.Instance.SetVisibilityInternal(false);
            }
        }

        public static void SetRotation(Quaternion rotation)
        {
            if (Context.Instance)
            {
                Context.Instance.SetRotationInternal(rotation);
            }
        }

        /// <summary>
        /// Moves grabTransform in world space; the menu's anchored position within the canvas is
        /// left as it is.
        /// </summary>
        public static void SetPosition(Vector3 position)
        {
            if (Context.Instance)
            {
                Context.Instance.SetPositionInternal(position);
            }
        }
    }
}
