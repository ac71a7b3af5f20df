/*
 * Keeps a VR rig's two hands in step with XR tracking and mirrors their visibility to the local
 * avatar. On enable it hides both hands at their default offsets and sends them as hidden. It then
 * polls the current node states and subscribes to the InputTracking events. Every tracking change
 * goes through SetControllerActive, which toggles the hand object, raises the hand-specific static
 * event and then ControllerStateChanged, and sends a visibility event. A static Instance set in
 * Awake backs the static accessors and the ControllerToggle setter. The position and rotation
 * overrides pivot on the root rather than the rig origin.
 */
using Zensatra.Avatars;
using Zensatra.Managers;
using Zensatra.Protocol.Proto;
using Zensatra.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;
using UnityEngine.XR.Interaction.Toolkit;
using Avatar = Zensatra.Protocol.Proto.Avatar;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Input
{
    /// <summary>
    /// VR rig input; tracks which hand controllers are present and mirrors their visibility to the
    /// local avatar.
    /// </summary>
    public class VRInput : Input
    {
        /// <summary>
        /// Each VRInput's Awake overwrites this and nothing here clears it, so it refers to the
        /// most recently awakened rig, even one that has since been disabled.
        /// </summary>
        private static VRInput instance;
        public static VRInput Instance => instance;

        /// <summary>
        /// Static, so the mode is shared by all rigs. The getter only returns this flag; it does
        /// not read state back from the hands.
        /// </summary>
        private static bool controllerToggle = false;
        /// <summary>
        /// The setter pushes the mode to both hands' toggle controls before storing it and raising
        /// OnControllerToggle.
        /// </summary>
        public static bool ControllerToggle
        {
            set
            {
                // With no instance, both lookups are null and the setter only stores the value and
                // raises the event. A hand without an IToggleControls component is likewise
                // skipped.
                var leftHandToggleControls = instance?.leftHand.GetComponent<IToggleControls>();
                leftHandToggleControls?.SetToggle(value);
                var rightHandToggleControls = instance?.rightHand.GetComponent<IToggleControls>();
                rightHandToggleControls?.SetToggle(value);

                // Stored after the hands are updated and before the event, so OnControllerToggle
                // handlers already read the new value. There is no equality check, so assigning
                // the current value again re-applies it and raises the event again.
                controllerToggle = value;
                OnControllerToggle?.Invoke(value);
            }
            get { return controllerToggle; }
        }

        /// <summary>
        /// Raised after the hand-specific event on every SetControllerActive call, including the
        /// ones CheckNodeStates makes during OnEnable.
        /// </summary>
        public static event Action ControllerStateChanged;
        /// <summary>
        /// The Aquired and Lost events come from tracking callbacks and from the startup poll. The
        /// Added and Removed events come only from node add and remove callbacks.
        /// </summary>
        public static event Action LeftControllerAquired;
        public static event Action RightControllerAquired;
        public static event Action LeftControllerLost;
        public static event Action RightControllerLost;
        public static event Action LeftControllerAdded;
        public static event Action RightControllerAdded;
        public static event Action LeftControllerRemoved;
        public static event Action RightControllerRemoved;
        public static event Action<bool> OnControllerToggle;

        
        [Header("VR Input")]
        public XRController LeftController;
        [SerializeField] private XRRayInteractor leftControllerInteractor;
        [SerializeField] private ControllerEvents leftControllerEvents;
        /// <summary>
        /// Applied as the left hand's local position and Euler local rotation whenever the hand is
        /// reset.
        /// </summary>
        public Vector3 LeftHandDefaultPositionOffset;
        public Vector3 LeftHandDefaultRotationOffset;

        public XRController RightController;
        [SerializeField] private XRRayInteractor rightControllerInteractor;
        [SerializeField] private ControllerEvents rightControllerEvents;
        public Vector3 RightHandDefaultPositionOffset;
        public Vector3 RightHandDefaultRotationOffset;

        /// <summary>
        /// These throw if no VRInput has run Awake yet, since Instance is then null.
        /// </summary>
        public static ControllerEvents LeftControllerEvents => Instance.leftControllerEvents;

        public static ControllerEvents RightControllerEvents => Instance.rightControllerEvents;

        protected override void Awake()
        {
            base.Awake();
            instance = this;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Hands start inactive and reset to their default offsets; the current tracking state
            // then turns them back on.
            LeftHandActive = false;
            ResetLeftHand();
            RightHandActive = false;
            ResetRightHand();

            // Sends the now-inactive hands as hidden before node states may show them again.
            InitializeAvatarVisibility();

            // Node states are polled before the handlers are attached, so the initial hand state
            // comes from this poll rather than from events.
            CheckNodeStates();

            // These are static events, so OnDisable must detach them; otherwise a disabled rig
            // would keep toggling hands and sending visibility.
            InputTracking.trackingAcquired += OnTrackingAquired;
            InputTracking.trackingLost += OnTrackingLost;
            InputTracking.nodeAdded += OnNodeAdded;
            InputTracking.nodeRemoved += OnNodeRemoved;
        }

        protected override void OnDisable()
        {
            // Detached before base.OnDisable removes the rig from the IK system, so no tracking
            // callback reaches a half-removed rig.
            InputTracking.trackingAcquired -= OnTrackingAquired;
            InputTracking.trackingLost -= OnTrackingLost;
            InputTracking.nodeAdded -= OnNodeAdded;
            InputTracking.nodeRemoved -= OnNodeRemoved;

            base.OnDisable();
        }

        /// <summary>
        /// Sets the hand's active state, raises the given event and the general state event, then
        /// tells the local avatar whether the hand is visible.
        /// </summary>
        private void SetControllerActive(Avatar.BodyPart bodyPart, bool active, Action @event)
        {
            // For any other body part no hand object changes, but the events and the visibility
            // send still happen.
            if (bodyPart == Avatar.BodyPart.LeftHand)
            {
                LeftHandActive = active;
            }
            else if (bodyPart == Avatar.BodyPart.RightHand)
            {
                RightHandActive = active;
            }

            // Raised after the active flag is set, so handlers that read LeftHandActive or
            // RightHandActive see the new state.
            @event?.Invoke();
            ControllerStateChanged?.Invoke();
            // Sent even when the state did not change, e.g. the startup poll reporting an
            // untracked hand that OnEnable already hid.
            SetAvatarVisibility(Avatars.Avatars.Local, bodyPart, active);
        }

        private void OnTrackingAquired(XRNodeState state)
        {
            // Other node types, such as the head, are ignored by all four tracking handlers.
            if (state.nodeType == XRNode.LeftHand)
            {
                SetControllerActive(Avatar.BodyPart.LeftHand, true, LeftControllerAquired);
            }
            else if (state.nodeType == XRNode.RightHand)
            {
                SetControllerActive(Avatar.BodyPart.RightHand, true, RightControllerAquired);
            }
        }

        private void OnTrackingLost(XRNodeState state)
        {
            if (state.nodeType == XRNode.LeftHand)
            {
                SetControllerActive(Avatar.BodyPart.LeftHand, false, LeftControllerLost);
            }
            else if (state.nodeType == XRNode.RightHand)
            {
                SetControllerActive(Avatar.BodyPart.RightHand, false, RightControllerLost);
            }
        }

        private void OnNodeAdded(XRNodeState state)
        {
            if (state.nodeType == XRNode.LeftHand)
            {
                SetControllerActive(Avatar.BodyPart.LeftHand, true, LeftControllerAdded);
            }
            else if (state.nodeType == XRNode.RightHand)
            {
                SetControllerActive(Avatar.BodyPart.RightHand, true, RightControllerAdded);
            }
        }

        private void OnNodeRemoved(XRNodeState state)
        {
            if (state.nodeType == XRNode.LeftHand)
            {
                SetControllerActive(Avatar.BodyPart.LeftHand, false, LeftControllerRemoved);
            }
            else if (state.nodeType == XRNode.RightHand)
            {
                SetControllerActive(Avatar.BodyPart.RightHand, false, RightControllerRemoved);
            }
        }

        private void SetAvatarVisibility(Avatars.Avatar avatar, Avatar.BodyPart bodyPart, bool visible)
        {
            // Visibility goes through the avatar; with no local avatar nothing is sent.
            avatar?.SetEvent(Avatar.EventType.Visibility, bodyPart,
            new()
            {
                Visibility = new()
                {
                    Visible = visible
                }
            }, false, true);
        }

        /// <summary>
        /// Catches up on nodes whose tracking changed before the event handlers were attached.
        /// </summary>
        private void CheckNodeStates()
        {
            // A hand missing from the returned list keeps the state OnEnable gave it: inactive and
            // hidden.
            List<XRNodeState> states = new();
            InputTracking.GetNodeStates(states);

            foreach (var state in states)
            {
                if (state.nodeType == XRNode.LeftHand)
                {
                    // Tracked selects Aquired, otherwise Lost. A controller that is present but
                    // untracked at startup therefore raises Lost, not Removed.
                    Action @event = state.tracked ? LeftControllerAquired : LeftControllerLost;
                    SetControllerActive(Avatar.BodyPart.LeftHand, state.tracked, @event);
                }
                else if (state.nodeType == XRNode.RightHand)
                {
                    Action @event = state.tracked ? RightControllerAquired : RightControllerLost;
                    SetControllerActive(Avatar.BodyPart.RightHand, state.tracked, @event);
                }
            }
        }

        private void ResetLeftHand()
        {
            leftHand.localPosition = LeftHandDefaultPositionOffset;
            leftHand.localRotation = Quaternion.Euler(LeftHandDefaultRotationOffset);
        }

        /// <summary>
        /// Zeroes the controller's own transform, not the hand's, placing it at its parent's origin
        /// with identity rotation.
        /// </summary>
        private void ResetLeftController()
        {
            LeftController.transform.localPosition = Vector3.zero;
            LeftController.transform.localRotation = Quaternion.identity;
        }

        private void ResetRightHand()
        {
            rightHand.localPosition = RightHandDefaultPositionOffset;
            rightHand.localRotation = Quaternion.Euler(RightHandDefaultRotationOffset);
        }

        private void ResetRightController()
        {
            RightController.transform.localPosition = Vector3.zero;
            RightController.transform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Re-enabling snaps the hand to its default offset; disabling zeroes the controller's
        /// local pose so it stops at the rig origin.
        /// </summary>
        public void SetLeftControllerTrackingActive(bool active)
        {
            // The enabled flag of the XRController component gates whether it applies the tracked
            // pose. Only the active branch resets the hand object; the inactive branch resets the
            // controller object.
            LeftController.enabled = active;
            if(active)
            {
                ResetLeftHand();
            }
            else
            {
                ResetLeftController();
            }
        }

        public void SetRightControllerTrackingActive(bool active)
        {
            RightController.enabled = active;
            if(active)
            {
                ResetRightHand();
            }
            else
            {
                ResetRightController();
            }
        }

        /// <summary>
        /// Returns false when no interactor is assigned, since Unity's bool conversion treats a
        /// missing or destroyed interactor as false.
        /// </summary>
        public bool GetLeftControllerUIInteractionActive()
        {
            return leftControllerInteractor && leftControllerInteractor.enableUIInteraction;
        }

        /// <summary>
        /// Does nothing without an interactor, so a later Get still reports false.
        /// </summary>
        public void SetLeftControllerUIInteractionActive(bool active)
        {
            if (leftControllerInteractor)
            {
                leftControllerInteractor.enableUIInteraction = active;
            }
        }

        public bool GetRightControllerUIInteractionActive()
        {
            return rightControllerInteractor && rightControllerInteractor.enableUIInteraction;
        }

        public void SetRightControllerUIInteractionActive(bool active)
        {
            if (rightControllerInteractor)
            {
                rightControllerInteractor.enableUIInteraction = active;
            }
        }

        /// <summary>
        /// Places the root, not the rig, at the given point by adding the rig-to-root offset, e.g.
        /// rig (0,0,0), root (1,0,0), target (5,0,0) moves the rig to (4,0,0).
        /// </summary>
        public override void SetPosition(Vector3 position, Transform parent = null)
        {
            // The offset is taken in world space before the move. The base method then converts
            // the adjusted point into the parent's space when a parent is given.
            Vector3 localOffset = Position - RootPosition;
            base.SetPosition(position + localOffset, parent);
        }

        private void InitializeAvatarVisibility()
        {
            // Uses the hands' current active flags. In OnEnable both have just been set false, so
            // both hands are sent as hidden.
            SetAvatarVisibility(Avatars.Avatars.Local, Avatar.BodyPart.LeftHand, LeftHandActive);
            SetAvatarVisibility(Avatars.Avatars.Local, Avatar.BodyPart.RightHand, RightHandActive);
        }

        /// <summary>
        /// No per-frame work: hand poses come from the XR controller components and state changes
        /// come from the tracking events.
        /// </summary>
        public override void UpdateInput()
        {

        }

        /// <summary>
        /// Turns around the root so the player stays in place, then refreshes localPosition so
        /// LateUpdate does not undo the move.
        /// </summary>
        public override void Rotate(float angle)
        {
            // Turns about the world up axis through the root. Unlike the base Rotate, this keeps
            // any existing pitch or roll.
            transform.RotateAround(root.position, Vector3.up, angle);
            // Stored relative to the parent when there is one, matching SetPosition, so LateUpdate
            // re-derives the same world position.
            localPosition = Parent != null ? Parent.InverseTransformPoint(transform.position) : transform.position;
        }
    }
}
