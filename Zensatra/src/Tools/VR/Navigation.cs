using System;
using System.Collections;
using Zensatra.Avatars;
using Zensatra.Avatars.Gestures;
using Zensatra.Avatars.Gestures.Heuristics;
using Zensatra.Audio;
using Zensatra.Audio.Events;
using Zensatra.JalnoRel.UI;
using Zensatra.Input;
using Zensatra.Managers;
using Zensatra.Platforms;
using Zensatra.Protocol.Proto.Avatar;
using UnityEngine;
using UnityEngine.XR;
using UnityEngine.XR.Interaction.Toolkit;

namespace Zensatra.Tools.VR
{
    /// <summary>
    /// Controller-to-world navigation tool. Handles teleporting and snap turn.
    /// </summary>
    public class Navigation : MonoBehaviour
    {
        // Tool has two modes depending on where the controller points: tablet navigation (scrolling) and world
        // navigation (teleport and snap turn).
        [HideInInspector] public NavigationMode Mode = NavigationMode.World;

        /// <summary>
        /// Set from the parent ControllerEvents in Awake; OnEnable subscribes to it, so a missing
        /// parent component throws there.
        /// </summary>
        private ControllerEvents events;
        private XRRayInteractor interactor;

        private bool teleportEnabled = true;
        private bool snapTurnEnabled = true;
        private bool tabletNavigationEnabled = true;

        /// <summary>
        /// Chosen once in Awake from the device name: a name containing "vive" gives Thumbpad,
        /// anything else Thumbstick. None is kept only when no XRController is found.
        /// </summary>
        private enum InputMode
        {
            None,
            Thumbstick, // vertical/horizontal axis with thumb button
            Thumbpad, // purely thumb button-based
        }

        // Get left and right controller instance, or null if none are set
        public static Navigation LeftInstance => instances[LEFT_CONTROLLER_ID];
        public static Navigation RightInstance => instances[RIGHT_CONTROLLER_ID];

        /// <summary>
        /// One slot per hand, indexed by the constants below. A later Navigation for the same hand
        /// overwrites the earlier one, and slots are never cleared when an instance is destroyed.
        /// </summary>
        private static Navigation[] instances = new Navigation[2];
        private const int LEFT_CONTROLLER_ID = 0;
        private const int RIGHT_CONTROLLER_ID = 1;

        private InputMode inputMode;

        [SerializeField] private BodyPart bodyPart;

        /// <summary>
        /// Starts false, so the stick has to rest inside the restore threshold once before the
        /// first snap turn can fire.
        /// </summary>
        private bool canSnapTurn;

        /// <summary>
        /// Index controllers also match the thumbstick branch; this flag only swaps in the lower
        /// snap turn trigger threshold.
        /// </summary>
        private bool controllerIsIndex = false;

        [Header("Snap turn")]
        public float TurnAngle = 30f;

        /// <summary>
        /// Keep this below the trigger thresholds, otherwise the stick can re-arm and fire again
        /// without being released.
        /// </summary>
        [Tooltip("Value the absolute horizontal axis must go below before SnapTurn can be triggered again.")]
        public float SnapTurnRestoreThreshold = 0.2f;

        [Tooltip("The value controllers absolute horizontal axis must reach to trigger this action.")]
        public float SnapTurnTriggerThreshold = 0.85f;

        [Tooltip("The value controllers absolute horizontal axis must reach to trigger this action (Valve Index only!).")]
        public float IndexSnapTurnTriggerThreshold = 0.8f;

        private readonly string indexControllerName = "knuckles";
        private readonly string viveControllerName = "vive";


        #region Teleport
        [Header("Teleport")]
        public string AudioEventPressTeleportButton;
        public string AudioEventTeleportMove;
        public string AudioEventTeleportLand;

        /// <summary>
        /// Float so it can be used directly in the step size; values of 1 or less make 1 /
        /// (segments - 1) infinite or negative.
        /// </summary>
        public float TeleportBeamSegments = 20;

        /// <summary>
        /// Total time sampled along the arc. With 20 segments the step is 0.5 / 19, about 0.026 s
        /// per segment.
        /// </summary>
        public float TeleportBeamFlightTime = 1.0f / 2.0f;

        public Vector3 TeleportBeamGravity = new Vector3(0, -9.81f, 0);

        public float TeleportBeamStartVelocity = 2.0f;

        public LayerMask TeleportHitMask;
        public LayerMask TeleportBlockingMask;

        /// <summary>
        /// Time along the arc where the hit happened; it equals the full flight time when nothing
        /// is hit.
        /// </summary>
        public float TeleportBeamHitTime { get; private set; } = 0;

        /// <summary>
        /// Only true while the beam is active and its last hit was not on a blocking layer;
        /// DeactivateTeleportBeam resets it.
        /// </summary>
        [HideInInspector] public bool TeleportHitValid;

        public RaycastHit TeleportBeamHit { get; private set; }

        public Vector3 TeleportBeamStart { get; private set; }

        public Action<bool> TeleportActiveSet;
        /// <summary>
        /// Raised with true when the hit collider has a SeatedPosition and with false for any other
        /// hit.
        /// </summary>
        public Action<bool> TeleportChairModeSet;

        private Transform teleportRayOrigin;

        private bool teleportBeamActive = false;

        private Coroutine teleportRoutine;

        /// <summary>
        /// Non-null means releasing the thumb sits the player in this seat rather than moving the
        /// root.
        /// </summary>
        private SeatedPosition teleportChair;

        public SeatedPosition TeleportChair => teleportChair;
        #endregion

        #region TabletNavigation
        [Header("Tablet Scroll")]
        public float TabletScrollSensitivity = 0.3f;

        /// <summary>
        /// Scroll output is axis * factor * deltaTime, so at full stick and 60 fps one frame
        /// scrolls 1 * 6 / 60 = 0.1.
        /// </summary>
        public float TabletScrollFactor = 6f;
        public static Action<Vector2, bool> OnScroll;
        #endregion

        private void Awake()
        {
            // Store controller instances
            if (bodyPart == BodyPart.LeftHand)
            {
                instances[LEFT_CONTROLLER_ID] = this;
            }
            else
            {
                instances[RIGHT_CONTROLLER_ID] = this;
            }

            // Set state
            events = GetComponentInParent<ControllerEvents>();
            Mode = NavigationMode.World;

            // Indentify controller
            XRController xrController = GetComponentInParent<XRController>();

            if (xrController != null)
            {
                InputDevice xrDevice = InputDevices.GetDeviceAtXRNode(xrController.controllerNode);

                // Lowercase matching makes device names such as "Vive Controller" or "Knuckles"
                // match in any casing.
                if (xrDevice.name.ToLower().Contains(viveControllerName.ToLower()))
                {
                    inputMode = InputMode.Thumbpad;
                }
                else
                {
                    inputMode = InputMode.Thumbstick;
                }

                if (xrDevice.name.ToLower().Contains(indexControllerName.ToLower()))
                {
                    controllerIsIndex = true;
                }
            }

            interactor = GetComponentInParent<XRRayInteractor>();

            // Runs once here and again whenever the local avatar is set, because the fingertip
            // transform only exists on the local avatar.
            TryGetTeleportRayOrigin();
        }

        private void OnEnable()
        {
            SceneManager.SceneLoaded += OnSceneLoaded;
            events.ThumbDown += ThumbDown;
            events.ThumbUp += ThumbUp;
            Avatars.Avatars.LocalSet += TryGetTeleportRayOrigin;
        }

        private void OnDisable()
        {
            SceneManager.SceneLoaded -= OnSceneLoaded;
            events.ThumbDown -= ThumbDown;
            events.ThumbUp -= ThumbUp;
            Avatars.Avatars.LocalSet -= TryGetTeleportRayOrigin;
        }

        private void OnSceneLoaded(bool isUiScene)
        {
            // A UI scene must not keep a live beam running from the previous scene.
            if (isUiScene)
            {
                DeactivateTeleportBeam();
            }
        }

        private void TryGetTeleportRayOrigin()
        {
            AvatarBodyPart localBodypart = Avatars.Avatars.TryGetLocalBodyPart(bodyPart);
            if (localBodypart != null)
            {
                // When the avatar part exists but has no FingerTip, the previous origin is kept
                // unchanged.
                FingerTip fingerTip = localBodypart.GetComponentInChildren<FingerTip>();
                if (fingerTip != null)
                {
                    teleportRayOrigin = fingerTip.transform;
                }
            }
            else
            {
                teleportRayOrigin = null;
                Debug.LogError("Navigation::TryGetTeleportRayOrigin: Cannot find teleport ray origin!");
            }
        }

        /// <summary>
        /// Checks the state of the controller and interactor to set the mode and calls the corresponding functions.
        /// </summary>
        private void Update()
        {
            // Check if we're hovering on UI
            if (interactor.IsOverUI)
            {
                Mode = NavigationMode.Tablet;

                if (teleportBeamActive)
                {
                    DeactivateTeleportBeam();
                }
            }
            else
            {
                Mode = NavigationMode.World;
            }

            if (Mode == NavigationMode.World)
            {
                UpdateWorldNavigation();
            }
            else if (Mode == NavigationMode.Tablet)
            {
                UpdateTabletNavigation();
            }
        }

        /// <summary>
        /// Disables teleporting while hand is in fist.
        /// Enables snap turning while not holding thumb and using left/right axis.
        /// </summary>
        private void UpdateWorldNavigation()
        {
            // Handle snap turning
            UpdateSnapTurn();

            // Cancel teleportation beam if hand is in fist
            if (teleportBeamActive)
            {
                // Making a fist cancels the beam; otherwise the hand is held in the pointing
                // gesture for as long as the beam stays up.
                if (HeuristicUtils.IsVRControllerInFist(bodyPart == BodyPart.LeftHand))
                {
                    DeactivateTeleportBeam();
                }
                else
                {
                    LocalHandGesture.TrySetLocalHandGesture(HandGestureEvent.Types.HandGesture.Pointing, bodyPart,
                        HandGesturePriority.Navigation);
                }
            }
        }

        /// <summary>
        /// Controls snap turning with the thumbstick
        /// </summary>
        private void UpdateSnapTurn()
        {
            // Only in thumbstick mode
            if (inputMode != InputMode.Thumbstick)
            {
                return;
            }

            float horizontalValue = Mathf.Abs(events.Horizontal);
            float triggerThreshold = controllerIsIndex ? IndexSnapTurnTriggerThreshold : SnapTurnTriggerThreshold;

            // Check thumb + horizontal axis
            if (!events.Thumb && canSnapTurn && horizontalValue > triggerThreshold)
            {
                SnapTurn(events.Horizontal > 0);
                // Latches until the stick drops back under the restore threshold, so each push
                // turns only once.
                canSnapTurn = false;
            }
            else if (!canSnapTurn && horizontalValue < SnapTurnRestoreThreshold)
            {
                canSnapTurn = true;
            }
        }

        /// <summary>
        /// Checks that a tablet is present and that the hand is not in fist before emmiting scroll event for tablet if
        /// any direction is valid.
        /// </summary>
        private void UpdateTabletNavigation()
        {
            // Ensure we're hovering a tablet and not a 3D object
            if (!tabletNavigationEnabled || HeuristicUtils.IsVRControllerInFist(bodyPart == BodyPart.LeftHand))
            {
                return;
            }

            // Ensure hand is "pointing" while on tablet
            LocalHandGesture.TrySetLocalHandGesture(HandGestureEvent.Types.HandGesture.Pointing, bodyPart, HandGesturePriority.Navigation);

            // Setup axis
            Vector2 axisMultiplier = new Vector2(1, 1);

            // On thumbpads you scroll only while the pad is pressed, and the vertical direction is
            // inverted relative to thumbsticks.
            if (inputMode == InputMode.Thumbpad)
            {
                if (!events.Thumb)
                {
                    return;
                }

                axisMultiplier.y = -1;
            }

            Vector2 axisValue = Vector2.zero;

            // Control based on controller axis input
            if (Mathf.Abs(events.Vertical) > TabletScrollSensitivity)
            {
                axisValue.y = events.Vertical;
            }

            if (Mathf.Abs(events.Horizontal) > TabletScrollSensitivity)
            {
                axisValue.x = events.Horizontal;
            }

            // Scroll events are sent only when at least one axis has passed the dead zone.
            if (Mathf.Abs(axisValue.x) > Mathf.Epsilon || Mathf.Abs(axisValue.y) > Mathf.Epsilon)
            {
                OnScroll?.Invoke(
                    axisValue * axisMultiplier * TabletScrollFactor * Time.deltaTime,
                    bodyPart == BodyPart.LeftHand
                );
            }
        }

        private void ThumbDown()
        {
            if (Mode == NavigationMode.World)
            {
                // On thumbpads, pressing near the left or right edge snap turns instead of
                // starting a teleport. This always uses the non-Index threshold.
                if (inputMode == InputMode.Thumbpad && Mathf.Abs(events.Horizontal) > SnapTurnTriggerThreshold)
                {
                    SnapTurn(events.Horizontal > 0);
                }
                else if (HeuristicUtils.IsVRControllerInFist(bodyPart == BodyPart.LeftHand) == false)
                {
                    ActivateTeleportBeam();
                }
            }
        }

        private void ThumbUp()
        {
            if (Mode == NavigationMode.World)
            {
                // Teleport must run before deactivation, because deactivation clears
                // TeleportHitValid and teleportChair.
                Teleport();
                DeactivateTeleportBeam();
            }
        }

        private void ActivateTeleportBeam()
        {
            // Starting twice would run two TeleportRoutine coroutines at once.
            if (!teleportEnabled || teleportBeamActive)
            {
                return;
            }

            if (AudioEventManager.Instance != null)
            {
                AudioEventManager.Instance.TriggerAudio(AudioEventPressTeleportButton, gameObject);
            }
            
            teleportBeamActive = true;

            teleportRoutine = StartCoroutine(TeleportRoutine());

            TeleportActiveSet?.Invoke(true);
        }

        /// <summary>
        /// Moves the JalnoRel tablet and the player in the scene. Gets called when thumbstick is released while a
        /// teleport is valid.
        /// </summary>
        private void Teleport()
        {
            // Early out for invalid teleport
            if (!teleportBeamActive || !TeleportHitValid)
            {
                return;
            }

            // Trigger teleport sound
            if (AudioEventManager.Instance != null)
            {
                AudioEventManager.Instance.TriggerAudio(AudioEventTeleportMove, gameObject);
            }

            // If SeatedPosition is not null then we're teleporting to a seated position!
            if (teleportChair != null)
            {
                teleportChair.TrySit();
                // A seat takes care of placing the player itself, so the root is not moved and no
                // footstep sound is played.
                return;
            }

            // Save original tablet offset
            Vector3 offset = JalnoRel.UI.Tablet.GetPosition() - InputManager.Instance.CurrentRoot.position;

            // Set root position & parent based on ray hit for teleport location
            InputManager.Instance.SetPosition(TeleportBeamHit.point, TeleportBeamHit.transform);

            // Now fix-up any tablet placement/movement that happened due to player movement
            JalnoRel.UI.Tablet.SetPosition(InputManager.Instance.CurrentRoot.position + offset);
            AudioGroundMaterial groundMaterial = TeleportBeamHit.transform.GetComponent<AudioGroundMaterial>();

            // trigger footstep audio
            if (groundMaterial != null)
            {
                StartCoroutine(TriggerFootstepSound(groundMaterial));
            }
        }

        /// <summary>
        /// Delays footstep audio as absolute transform position is used. This delay allows avatar to be grounded using
        /// gravity in Unity before footstep audio is triggered; ensuring accurate footstep position
        /// </summary>
        /// <param name="groundMaterial">Reference used to get surface type footstep audio</param>
        /// <returns>Coroutine delay</returns>
        private IEnumerator TriggerFootstepSound(AudioGroundMaterial groundMaterial)
        {
            // Wait until avatar is grounded before triggering audio
            yield return new WaitForEndOfFrame();

            // Check if originally teleport target is still active
            GameObject originalGameObject = InputManager.Instance.CurrentRoot?.gameObject;

            if (originalGameObject != null)
            {
                // Overwrites the inspector field with the surface-specific event name each time
                // the player lands.
                AudioEventTeleportLand = groundMaterial.GetAudioString(groundMaterial.SurfaceType);
                AudioEventManager.Instance.TriggerAudio(AudioEventTeleportLand, originalGameObject);
            }
        }

        private void DeactivateTeleportBeam()
        {
            if (teleportRoutine != null)
            {
                StopCoroutine(teleportRoutine);
                teleportRoutine = null;
            }

            // Reset the mode
            TeleportHitValid = false;
            teleportChair = null;

            teleportBeamActive = false;

            TeleportActiveSet?.Invoke(false);
        }

        // Where's the beam at t (in seconds)?
        public Vector3 SampleTeleportCurve(float t)
        {
            // Work out initial velocity and acceleration & use to calculate beam curve
            Transform target = teleportRayOrigin != null ? teleportRayOrigin : transform;

            // Projectile motion p0 + v*t + 0.5*g*t². With v = 2 and g = -9.81, at t = 0.5 the
            // point is 1 m forward and about 1.23 m below the start.
            return target.transform.position + target.transform.forward * TeleportBeamStartVelocity * t + 0.5f * TeleportBeamGravity * (t * t);
        }

        // Finds where the teleport beam would hit the world if it were active
        private IEnumerator TeleportRoutine()
        {
            // Only active while the beam is active
            while (teleportBeamActive)
            {
                // Retries each frame until the local avatar's fingertip becomes available.
                if (teleportRayOrigin == null)
                {
                    TryGetTeleportRayOrigin();
                }

                Transform target = teleportRayOrigin != null ? teleportRayOrigin : transform;
                // Dividing by segments - 1 makes the last sample land exactly at t = flight time.
                float dt = 1 / (TeleportBeamSegments - 1);
                Vector3 previous = target.transform.position;
                TeleportBeamStart = target.transform.position;
                TeleportHitValid = false;
                TeleportBeamHitTime = TeleportBeamFlightTime;

                // Step along the beam in segments until it hits something
                for (int i = 0; i < TeleportBeamSegments; i++)
                {
                    // Next tiny jump along the beam
                    float t = i * dt * TeleportBeamFlightTime;
                    Vector3 next = SampleTeleportCurve(t);

                    // Have we hit something on the teleport hit layers?
                    if (Physics.Linecast(previous, next, out RaycastHit hit, TeleportHitMask))
                    {
                        TeleportBeamHit = hit;
                        // Moves back from the segment end by the fraction of the segment not yet
                        // travelled. For example, a hit 0.25 of the way along gives t - 0.75 *
                        // step.
                        TeleportBeamHitTime = t - ((1 - TeleportBeamHit.distance / Vector3.Distance(next, previous)) * dt * TeleportBeamFlightTime);

                        if (TeleportBeamHit.collider == false || TeleportBeamHit.collider.gameObject == false)
                        {
                            break;
                        }

                        // Is the hit object on a blocking layer? Don't allow teleport
                        if ((TeleportBlockingMask & (1 << TeleportBeamHit.collider.gameObject.layer)) == 0)
                        {
                            TeleportHitValid = true;
                        }

                        // Is hit object a seated position?
                        teleportChair = TeleportBeamHit.collider.gameObject.GetComponent<SeatedPosition>();

                        TeleportChairModeSet?.Invoke(teleportChair != null);

                        break;
                    }
                    else
                    {
                        previous = next;
                    }
                }

                // Recalculates the arc once per frame while the beam stays active.
                yield return null;
            }
        }

        /// <summary>
        /// Rotation of player when controller thumbstick axis has passed a threshold once it returns inside the
        /// restore threshold again.
        /// </summary>
        /// <param name="clockwise">True = Clockwise, positive axis value on X-axis; false = Counter-clockwise, negative axis value on X-axis.</param>
        private void SnapTurn(bool clockwise)
        {
            // Consider only if snap turn is enabled
            if (!snapTurnEnabled)
            {
                return;
            }

            // Rotate using input manager
            InputManager.Instance.Rotate(clockwise ? TurnAngle : -TurnAngle);
        }

        /// <summary>
        /// Calls localscene logic to enable or disable teleportation.
        /// </summary>
        /// <param name="value">Whether teleportation is enabled.</param>
        /// <param name="isLeftHand">Left or right hand.</param>
        public static void SetTeleportEnabled(bool value, bool isLeftHand)
        {
            // If isLeftHand is true but the left instance is missing, the call falls through and
            // changes the right hand. The same applies to the setters below.
            if (isLeftHand && LeftInstance != null)
            {
                LeftInstance.teleportEnabled = value;

                // If disabling, the player might have an active beam
                if (value == false)
                {
                    LeftInstance.DeactivateTeleportBeam();
                }
            }
            else if (RightInstance != null)
            {
                RightInstance.teleportEnabled = value;

                // If disabling, the player might have an active beam
                if (value == false)
                {
                    RightInstance.DeactivateTeleportBeam();
                }
            }
        }

        /// <summary>
        /// Calls localscene logic to enable or disable snap turn.
        /// </summary>
        /// <param name="value">Whether snap turn is enabled.</param>
        /// <param name="isLeftHand">Left or right hand.</param>
        public static void SetSnapTurnEnabled(bool value, bool isLeftHand)
        {
            if (isLeftHand && LeftInstance != null)
            {
                LeftInstance.snapTurnEnabled = value;
            }
            else if (RightInstance != null)
            {
                RightInstance.snapTurnEnabled = value;
            }
        }

        /// <summary>
        /// Calls localscene logic to enable or disable tablet navigation (UI scroll).
        /// </summary>
        /// <param name="value">Whether tablet navigation is enabled.</param>
        /// <param name="isLeftHand">Left or right hand.</param>
        public static void SetTabletNavigationEnabled(bool value, bool isLeftHand)
        {
            if (isLeftHand && LeftInstance != null)
            {
                LeftInstance.tabletNavigationEnabled = value;
            }
            else if (RightInstance != null)
            {
                RightInstance.tabletNavigationEnabled = value;
            }
        }
    }
}
