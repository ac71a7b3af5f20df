/*
 * Drives a hand menu for VR: a web view created through MediaManager renders a JalnoRel hand page
 * onto a HandPanel. Each LateUpdate decides whether the panel shows, which hand or the waist pivot
 * it follows, and whether a knuckle has come close enough to activate it. Init must be called to
 * create the view; its callback loads the page, wires input and messaging, and fetches the avatar
 * hand transforms, which are refreshed whenever the local avatar changes. Activation changes raise
 * the static Active event, and the panel scale and blit material color ease toward the active
 * state.
 */
using Zensatra.Auth;
using Zensatra.Avatars;
using Zensatra.Avatars.Gestures;
using Zensatra.Browser;
using Zensatra.Input;
using Zensatra.Managers;
using Zensatra.Media.Objects;
using Zensatra.Platforms;
using Zensatra.Protocol.Proto;
using Zensatra.Protocol.Proto.Avatar;
using Zensatra.Systems.Avatar;
using Zensatra.Systems.Browser;
using Zensatra.Tools;
using Zensatra.UI.VR;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using Vuplex.WebView;
using Material = UnityEngine.Material;
using Transform = UnityEngine.Transform;
using WebView = Zensatra.Media.Objects.WebView;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.JalnoRel.UI
{
    /// <summary>
    /// Hand UI
    /// </summary>
    [AllowImplicitInstantiation]
    public class Hand : ZensatraManager<Hand>
    {
        /// <summary>
        /// Maximum distance between the activator knuckle and the followed transform for the menu
        /// to count as active; with the default of 0, only coinciding positions qualify.
        /// </summary>
        [SerializeField]
        [Tooltip("How close the activtor should be until we activate the menu.")]
        private float activeDistanceThreshold = 0;

        /// <summary>
        /// Rate used in LateUpdate's easing step; larger values reach the target scale and color
        /// faster.
        /// </summary>
        [SerializeField]
        [Tooltip("How fast should the state change occur.")]
        private float interpolationSpeed;

        [SerializeField]
        [Tooltip("Curve for the hand panel scale, x=> 0=deactive, 1=active.")]
        public AnimationCurve scaleCurve;

        [Tooltip("Command line flag when given disabled the whole Hand UI.")]
        [SerializeField]
        private string disableCmdFlag;

        [SerializeField]
        [Tooltip("Initial size in pixels for the UI webview.")]
        private Vector2Int initSize;

        [SerializeField]
        [Tooltip("The angle to determine whether the user is viewing the menu.")]
        public float focusConeAngle = 40.0f;

        [SerializeField]
        [Tooltip("Color for the material when the menu is disabled.")]
        private Color disableColor;
        [SerializeField]
        [Tooltip("Color for the material when the menu is disabled.")]
        private Color enableColor;

        [SerializeField]
        private WebViewBlitSettings settings = null;

        [SerializeField]
        private HandPanel panel = null;

        /// <summary>
        /// Set while a local avatar gesture plays, which hides the menu until the gesture stops or
        /// a scene loads.
        /// </summary>
        private bool localGestureActive = false;
        private bool menuActive = false;
        /// <summary>
        /// Eases between 0 (inactive) and 1 (active) and feeds both scaleCurve and the color lerp.
        /// </summary>
        private float interpolator = 0;

        /// <summary>
        /// follow is where the panel sits, and activator is the knuckle that must approach it; both
        /// keep their last values while the menu is active.
        /// </summary>
        private Transform follow = null;
        private Transform activator = null;

        private Transform leftBackOfHand = null;
        private Transform leftKnuckle = null;
        private Transform rightBackOfHand = null;
        private Transform rightKnuckle = null;
        private Material blitMaterial = null;
        private WebView webView = null;

        /// <summary>
        /// Raised only when the computed activation state changes, carrying the new state.
        /// </summary>
        public static event Action<bool> Active;
        public static bool IsVisible { get; private set; }

        /// <summary>
        /// LateUpdate reads these static switches each frame: HideBothToggles hides the menu
        /// entirely, while each side toggle stops that hand from counting as active.
        /// </summary>
        public static bool HideBothToggles;
        public static bool HideLeftToggle;
        public static bool HideRightToggle;
        #region Public Methods
        /// <summary>
        /// These static entry points forward to the singleton instance and do nothing when none
        /// exists.
        /// </summary>
        public static void SetSize(Vector2Int size)
        {
            if (Instance)
            {
                Instance.SetSizeInternal(size);
            }
        }

        public static void Init()
        {
            if (Instance)
            {
                Instance.InitInternal();
            }
        }
        #endregion

        #region MonoBehaviour Methods
        private void Start()
        {
            // If the configured flag appears exactly among the command-line arguments, the whole
            // UI is hidden through HideBothToggles.
            if (!string.IsNullOrEmpty(disableCmdFlag))
            {
                bool cmdSet = Environment.GetCommandLineArgs().Any(f => f.Equals(disableCmdFlag));

                if (cmdSet)
                {
                    Debug.Log("Hand::Start: Disabling Hand UI");
                    HideBothToggles = true;
                    return;
                }
            }
        }

        /// <summary>
        /// These subscriptions are paired with OnDisable, so a disabled manager receives no scene,
        /// avatar or gesture events.
        /// </summary>
        private void OnEnable()
        {
            SceneManager.SceneLoaded += OnSceneLoaded;
            Avatars.Avatars.LocalSet += OnLocalAvatarSet;
            AvatarGestureSystem.LocalPlay += OnAvatarGestureSystemLocalPlay;
            AvatarGestureSystem.LocalStop += OnAvatarGestureSystemLocalStop;
        }

        private void OnDisable()
        {
            SceneManager.SceneLoaded -= OnSceneLoaded;
            Avatars.Avatars.LocalSet -= OnLocalAvatarSet;
            AvatarGestureSystem.LocalPlay -= OnAvatarGestureSystemLocalPlay;
            AvatarGestureSystem.LocalStop -= OnAvatarGestureSystemLocalStop;
        }

        void LateUpdate()
        {
            // Without the panel or all four hand transforms, which arrive through
            // OnLocalAvatarSet, nothing is positioned and the panel's canvas state is left as it
            // is.
            if (panel == null ||
                leftBackOfHand == null || leftKnuckle == null ||
                rightBackOfHand == null || rightKnuckle == null)
            {
                IsVisible = false;
                return;
            }

            // An active gesture, the disable flag, a user who is not logged in, or the KBAM
            // desktop mode each hide the panel.
            if (localGestureActive ||
                HideBothToggles ||
                ZensatraManager<AuthenticationTools>.Instance.loginStatus != AuthenticationTools.LoginStatus.LoggedIn ||
                DesktopPlatform.CurrentMode == DesktopPlatform.Mode.KBAM)
            {
                // hide menu
                IsVisible = false;
                panel.SetActive(false);
                return;
            }

            // A hand counts only if VRInput reports it active and its own hide toggle is off.
            var LeftActive = VRInput.Instance.LeftHandActive && !HideLeftToggle;
            var RightActive = VRInput.Instance.RightHandActive && !HideRightToggle;

            if (!LeftActive && !RightActive)
            {
                IsVisible = false;
                panel.SetActive(false);
                return;
            }

            IsVisible = true;
            panel.SetActive(true);

            // Target selection runs only while the menu is inactive, so an open menu does not jump
            // between hands.
            if (!menuActive && LeftActive && RightActive)
            {
                var hmdPos = VRUI.HMDPosition;
                var hmdFwd = VRUI.HMDForward;

                // Each back of hand is measured by its angle from the HMD forward direction. For
                // example, left at 20 degrees and right at 50 with a 40 degree cone picks the left
                // hand to follow and the right knuckle as activator. If neither hand is within the
                // cone, the previous follow and activator are kept.
                var fromHmdToLeftDelta = leftBackOfHand.position - hmdPos;
                var leftAngle = Vector3.Angle(hmdFwd, fromHmdToLeftDelta.normalized);

                var fromHmdToRightDelta = rightBackOfHand.position - hmdPos;
                var rightAngle = Vector3.Angle(hmdFwd, fromHmdToRightDelta.normalized);

                if ((leftAngle <= focusConeAngle) && (leftAngle <= rightAngle))
                {
                    // left is closer
                    follow = leftBackOfHand;
                    activator = rightKnuckle;
                }
                else if ((rightAngle <= focusConeAngle) && (rightAngle <= leftAngle))
                {
                    // right is closer
                    follow = rightBackOfHand;
                    activator = leftKnuckle;
                }
            }
            else if (!menuActive)
            {
                // only one hand
                follow = VRUI.WaistPivotTransform;
                // With one tracked hand, the panel follows the waist pivot and that same hand's
                // knuckle activates it.
                activator = LeftActive ? leftKnuckle : rightKnuckle;
            }

            // The panel copies the followed transform's position and rotation each frame.
            if (follow)
            {
                panel.transform.SetPositionAndRotation(follow.position, follow.rotation);
            }

            // activate
            if (activator)
            {
                // interpolate activation
                var distance = Vector3.Distance(activator.position, follow.position);
                // The dot product is positive when the activator lies behind follow's forward
                // direction: with follow at the origin facing +z and the knuckle at z = -0.05,
                // follow minus activator is (0,0,0.05) and the dot is 0.05.
                var dot = Vector3.Dot(follow.forward, follow.position - activator.position);

                var currentActive = (distance <= activeDistanceThreshold) && (dot > 0);
                if (menuActive != currentActive)
                {
                    Active?.Invoke(currentActive);
                }

                menuActive = currentActive;
            }

            // interpolation
            var alpha = menuActive ? 1.0f : 0.0f;
            // Exponential easing toward alpha: with interpolationSpeed 5 and a 0.02 s frame,
            // moving from 0 toward 1 gives 0.1, then 0.19, and so on.
            interpolator += (alpha - interpolator) * interpolationSpeed * Time.deltaTime;

            panel.SetPanelScale(scaleCurve.Evaluate(interpolator));

            // The blit material exists only after the web view is initialized; Color.Lerp clamps
            // interpolator to the range 0 to 1.
            if (blitMaterial != null)
            {
                blitMaterial.color = Color.Lerp(disableColor, enableColor, interpolator);
            }
        }
        #endregion

        #region Event Handling

        /// <summary>
        /// A scene load resets the gesture flag whether or not LocalStop was received.
        /// </summary>
        private void OnSceneLoaded(bool obj)
        {
            localGestureActive = false;
        }

        /// <summary>
        /// Refreshes all four hand transforms from the local avatar; a missing body part or hand
        /// definition leaves the previous references unchanged.
        /// </summary>
        private void OnLocalAvatarSet()
        {
            GetHandTransforms(BodyPart.LeftHand, ref leftBackOfHand, ref leftKnuckle);
            GetHandTransforms(BodyPart.RightHand, ref rightBackOfHand, ref rightKnuckle);
        }

        private void OnAvatarGestureSystemLocalPlay()
        {
            localGestureActive = true;
        }

        private void OnAvatarGestureSystemLocalStop()
        {
            localGestureActive = false;
        }

        #endregion

        #region WebView Lifecycle
        /// <summary>
        /// Callback for the creation started in InitInternal.
        /// </summary>
        private void OnWebViewInitialized(int mediaObjectId)
        {
            webView = MediaManager.GetMediaObject<WebView>(mediaObjectId);
            if (webView == null)
            {
                Debug.LogError($"Hand::OnWebViewInitialized: WebView not found {mediaObjectId}");
                return;
            }

            // The instance-id is this component's Unity instance id, not the media object id.
            var url = Messaging.MakeURLForEmbeddedJalnoRel("/", "ui=hand", $"instance-id={GetInstanceID().ToString()}");
            webView.LoadUrl(url);
            webView.SetAlwaysEnabled(true);
            webView.SetDragMode(DragMode.OnlyMoveCanvas);
            // Restore on termination pairs with OnWebViewTerminated hiding the panel and
            // OnWebViewRestored showing it again.
            webView.SetRestoreOnTermination(true);
            webView.SetInput(panel.Canvas, panel.RectTransform);
            webView.Terminated += OnWebViewTerminated;
            webView.Restored += OnWebViewRestored;
            // The blit material is looked up after the view is configured; LateUpdate tints it
            // each frame.
            GetBlitMaterial();

            // Messages sent through Messaging are posted to this view by OnSendMessage.
            Messaging.RegisterMessageListener(webView);
            Messaging.SendMessage += OnSendMessage;

            MediaManager.Subscribe(mediaObjectId, panel.Consumer);
            // Fetches the hand transforms now, since the local avatar may have been set before
            // this callback ran.
            OnLocalAvatarSet();
        }

        private void OnWebViewRestored()
        {
            // The material is fetched again so that blitMaterial matches the restored view.
            GetBlitMaterial();
            panel.SetActive(true);
        }

        private void OnWebViewTerminated()
        {
            panel.SetActive(false);
        }

        private void OnSendMessage(string message)
        {
            if (webView)
            {
                webView.PostMessage(message);
            }
        }
        #endregion

        #region Private Methods
        private void InitInternal()
        {
            // Only an existing web view blocks creation.
            if (webView != null)
            {
                Debug.LogWarning($"Hand::InitInternal: Already initialized, ingoring!");
                return;
            }

            MediaManager.Create<WebView>("HandUI", OnWebViewInitialized,
                                         new WebView.InitParameters(initSize, settings.Settings));
        }

        private void GetBlitMaterial()
        {
            blitMaterial = WebViewBlitSystem.GetBlitMaterial(webView.GetIWebView());
        }

        private void GetHandTransforms(BodyPart bodyPart, ref Transform backOfHand, ref Transform knuckle)
        {
            // The hand definition is searched in the body part's children, and the out references
            // are written only when both the body part and the definition are found.
            var bodyPartComponent = Avatars.Avatars.Local.TryGetBodyPart(bodyPart);
            if (bodyPartComponent != null)
            {
                var definition = bodyPartComponent.GetComponentInChildren<AvatarHandDefinition>();
                if (definition != null)
                {
                    definition.TryGetPart(AvatarHandDefinition.HandPart.BackOfHand, out backOfHand);
                    definition.TryGetPart(AvatarHandDefinition.HandPart.Knuckle, out knuckle);
                }
            }
        }

        private void SetSizeInternal(Vector2Int size)
        {
            // Before the view exists nothing is resized; afterwards the view and the panel's
            // RectTransform take the same pixel size.
            if (webView)
            {
                webView.SetSize(size);
                panel.SetCanvasSize(size);
            }
        }

        #endregion
    }
}
