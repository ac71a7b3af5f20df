/*
 * Drives a hand controller's default interaction: a pointing ray that focuses, drags and triggers
 * the objects under it, grip grabbing of nearby objects, hand gesture animation and an applause
 * toggle. Activate wires the controller events and finds the avatar's grab volume, and Deactivate
 * unwires them and drops any held object. Each LateUpdate runs grab, selection, animation and ray
 * state in that order, so selection reads the ray flag that UpdateRay computed on the previous
 * frame. Focus and interaction go to the IManipulatableObject components of the hit object, or of
 * its forwarder's root when it has one.
 */
using System;
using System.Linq;
using Zensatra.Avatars;
using Zensatra.Input;
using Zensatra.Interfaces;
using Zensatra.Managers;
using Zensatra.Network;
using Zensatra.Protocol.Proto.Avatar;
using Zensatra.Systems.Avatar;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using UnityEngine.XR.Interaction.Toolkit;

namespace Zensatra.Tools
{
    [RequireComponent(typeof(LineRenderer))]
    public class DefaultTool : VRTool
    {
        private ControllerEvents events;
        private const int kLayerGrabbable = 13;
        private const int kLayerSelectable = 16;
        /// <summary>
        /// Combines both layers: 1 &lt;&lt; 13 is 8192 and 1 &lt;&lt; 16 is 65536, giving 73728.
        /// Shift binds tighter than |, so no brackets are needed. Only the grab overlap test uses
        /// this mask.
        /// </summary>
        private const int kLayerMask = 1 << kLayerGrabbable | 1 << kLayerSelectable;

        // properties
        private float LineDistance = 10f;

        [Tooltip("Hitmask for layers that block selection.")] [SerializeField]
        private LayerMask BlockMask;
        [Tooltip("Hitmask for selection.")] [SerializeField]
        private LayerMask HitMask = 32;

        [Tooltip("Ray color when hit is invalid interactable or nothing at all.")] [SerializeField]
        private Color invalidInteractableColor;

        [Tooltip("Ray color when hit is valid interactable.")] [SerializeField]
        private Color validInteractableColor;

        [Tooltip("Ray color when interaction is activated (i.e. trigger press).")] [SerializeField]
        public Color interactionRayColor;

        [Tooltip("Recticle tranform, previously named 'hitBall'.")] [SerializeField]
        private Transform reticle;

        private GrabVolume grabVolume;
        private Transform grabHelper;

        // instance
        private LineRenderer lineRenderer;

        /// <summary>
        /// The drawn line never exceeds this length, even when the linecast hits something farther
        /// away.
        /// </summary>
        private const float MaxLineRenderDist = 1f;
        /// <summary>
        /// Set by OnTriggerDown when an object accepts interaction and cleared on trigger release;
        /// while it is set the ray stays off and highlight changes are frozen.
        /// </summary>
        private bool interacting;
        private XRRayInteractor interactor;

        // interactables
        private GameObject highlightedGameObject;
        /// <summary>
        /// Object currently under the ray; highlightedGameObject trails it while interacting and
        /// catches up when the interaction ends.
        /// </summary>
        private GameObject raycastGameObject;
        private Vector3 raycastHitPoint;
        private Vector3 hitToCanvas;
        public GrabbableObject GrabbedObject { get; private set; }
        public bool IsGrabbing => GrabbedObject != null;
        public Transform RayOrigin => Manipulator.RayOrigin;
        /// <summary>
        /// Prefers the components on the forwarder's root, so a child collider can stand for a
        /// larger object, and falls back to the highlighted object's own components, or null when
        /// nothing is highlighted.
        /// </summary>
        private IManipulatableObject[] highlightedObjects => highlightedGameObject?.GetComponent<ManipulatorForwarder>()?.Root?.GetComponents<IManipulatableObject>() ?? highlightedGameObject?.GetComponents<IManipulatableObject>();

        private Vector3 hitPoint => raycastHitPoint;

        public override string Name => "Default";

        private void Start()
        {
            VRTools.SetDefaultTool(Id);
        }

        // quick flag enabling/disabling ray
        private bool rayEnabled;

        public override void Activate(int id, BodyPart bodyPart, Manipulator manipulator)
        {
            base.Activate(id, bodyPart, manipulator);

            // The first call only runs the base activation and returns; event wiring, ray setup
            // and the grab helper happen from the second call on.
            if (!_firstTimeActivate)
            {
                _firstTimeActivate = true;
                return;
            }

            enabled = true;

            events = Manipulator.GetComponent<ControllerEvents>();
            interactor = GetComponentInParent<XRRayInteractor>();
            interactor.enableUIInteraction = true;

            UpdateRaycastObject(null);
            if (lineRenderer == null)
            {
                lineRenderer = GetComponent<LineRenderer>();
            }

            // Computes rayEnabled once here so the first LateUpdate's selection pass has a flag to
            // read.
            UpdateRay();

            events.TriggerDown += OnTriggerDown;
            events.TriggerUp += OnTriggerUp;

            events.GripHold += OnGripHold;
            events.GripRelease += OnGripRelease;

            events.Button2Down += PlayOrCancelApplause;

            // Re-fetches the grab volume whenever the local avatar changes, and once now for the
            // current avatar.
            Avatars.Avatars.LocalSet += OnFirstPersonAvatarSet;
            OnFirstPersonAvatarSet();

            SetAvatarHandVisibility(true);

            // The helper is made once per tool and kept across scene loads; grabbed objects are
            // attached to it, and UpdateGrab moves it onto the grab volume every frame.
            if (grabHelper == null)
            {
                var obj = new GameObject($"GrabHelper - {gameObject.name} - {bodyPart}");
                DontDestroyOnLoad(obj);
                grabHelper = obj.transform;
            }
        }

        private bool _firstTimeActivate;
        private bool _firstTimeDeactivate;
        public override void Deactivate()
        {
            enabled = false;
            // As with Activate, the first call only disables the component and runs the base
            // deactivation, skipping the unsubscribe steps that Activate also skipped on its first
            // call.
            if (!_firstTimeDeactivate)
            {
                _firstTimeDeactivate = true;
                base.Deactivate();
                return;
            }

            events.TriggerDown -= OnTriggerDown;
            events.TriggerUp -= OnTriggerUp;

            events.GripHold -= OnGripHold;
            events.GripRelease -= OnGripRelease;

            events.Button2Down -= PlayOrCancelApplause;

            Avatars.Avatars.LocalSet -= OnFirstPersonAvatarSet;

            lineRenderer.enabled = false;
            reticle.gameObject.SetActive(false);

            // Releases any held object and shows the hand again; LetGo also turns UI interaction
            // back on, just before the next step turns it off.
            LetGo();

            interactor.enableUIInteraction = false;

            base.Deactivate();
        }

        private void LateUpdate()
        {
            // Nothing runs while Id is -1.
            if (Id == -1)
            {
                return;
            }

            // Grab runs first so a held object follows the helper before selection and ray state
            // are evaluated; UpdateSelect uses the rayEnabled value set by UpdateRay on the
            // previous frame.
            UpdateGrab();
            UpdateSelect();
            UpdateAnimation();
            UpdateRay();
        }

        private void OnFirstPersonAvatarSet()
        {
            // If the body part is found but has no GrabVolume, grabVolume becomes null; if the
            // body part itself is missing, the previous grabVolume is kept.
            var bodyPart = Avatars.Avatars.TryGetLocalBodyPart(BodyPart);
            if (bodyPart)
            {
                grabVolume = bodyPart.GetComponentInChildren<GrabVolume>();
                if (grabVolume)
                {
                    grabVolume.SetManipulator(Manipulator);
                }
                else
                {
                    Debug.LogError("DefaultTool::OnFirstPersonAvatarSet: GrabVolume not found!");
                }
            }
            else
            {
                Debug.LogError($"DefaultTool::OnFirstPersonAvatarSet: BodyPart {BodyPart} not found!");
            }
        }

        private void UpdateAnimation()
        {
            // Checks run in priority order: Button1 gives a thumbs up, trigger plus grip gives a
            // hold pose only when the ray has no target, trigger alone points, and grip alone
            // grabs. No gesture is set when no branch matches.
            if (events.Button1)
            {
                LocalHandGesture.TrySetLocalHandGesture(HandGestureEvent.Types.HandGesture.Thumbsup, BodyPart, HandGesturePriority.Gesture);
            }
            else if (events.Trigger && events.Grip && !raycastGameObject)
            {
                LocalHandGesture.TrySetLocalHandGesture(HandGestureEvent.Types.HandGesture.Hold, BodyPart, HandGesturePriority.Gesture);
            }
            else if (events.Trigger && !events.Grip)
            {
                LocalHandGesture.TrySetLocalHandGesture(HandGestureEvent.Types.HandGesture.Point, BodyPart, HandGesturePriority.Tool);
            }
            else if (!events.Trigger && events.Grip)
            {
                LocalHandGesture.TrySetLocalHandGesture(HandGestureEvent.Types.HandGesture.Grab, BodyPart, HandGesturePriority.Tool);
            }
        }

        private void UpdateGrab()
        {
            // Copies the grab volume's pose onto the helper every frame, so an object grabbed
            // through the helper moves with the hand; Hold is then called each frame while
            // something is held.
            if (grabHelper && grabVolume)
            {
                grabHelper.position = grabVolume.transform.position;
                grabHelper.rotation = grabVolume.transform.rotation;
            }

            if (GrabbedObject != null)
            {
                GrabbedObject.Hold();
            }
        }

        private void OnGripHold()
        {
            // Grip grabs only while the trigger is up, so trigger plus grip is left to the hold
            // gesture.
            if (!events.Trigger)
            {
                Grab();
            }
        }

        private void OnGripRelease()
        {
            LetGo();
        }

        private GrabbableObject GetValidGrabbableObject(float colliderScale = 1f)
        {
            // The overlap box is the grab volume's local bounds placed in world space and scaled
            // by colliderScale, tested against grabbable and selectable layers only, with trigger
            // colliders ignored.
            var hitColliders = Physics.OverlapBox(grabVolume.transform.TransformPoint(grabVolume.Bounds.center),
                grabVolume.Bounds.extents * colliderScale,
                grabVolume.transform.rotation, kLayerMask, QueryTriggerInteraction.Ignore);

            GrabbableObject result = null;
            float resultSize = float.MaxValue;

            // find the smallest valid grabbable object in the bounds volume of this tool's grab volume
            foreach (var hitCollider in hitColliders)
            {
                var grabbable = hitCollider.GetComponentInParent<GrabbableObject>();
                if (grabbable == null || !grabbable.IsGrabbable)
                {
                    continue;
                }

                // Size is the squared diagonal of the collider's world bounds: a 1 m cube gives 3
                // and a 0.5 m cube gives 0.75, so the smaller cube wins, and equal sizes keep the
                // first hit. A grabbable with several colliders is compared collider by collider.
                var size = hitCollider.bounds.size.sqrMagnitude;
                if (result == null || size < resultSize)
                {
                    result = grabbable;
                    resultSize = size;
                }
            }

            return result;
        }

        public void Grab()
        {
            var grabbedObject = GetValidGrabbableObject();
            // If TryGrab refuses, nothing changes.
            if (grabbedObject != null && grabbedObject.TryGrab(grabHelper, Manipulator))
            {
                GrabbedObject = grabbedObject;
                // UI rays stay usable while holding unless the object asks to disable them; LetGo
                // always turns them back on.
                interactor.enableUIInteraction = !grabbedObject.DisableGrabberUIInternaction;

                var id = GrabbedObject.GetComponent<NetworkIdentity>();
                if (id != null)
                {
                    // Requests network authority over the held object when it has a
                    // NetworkIdentity.
                    id.GetAuthority();
                }

                // The avatar hand is hidden only while the tool is active; LetGo shows it again.
                if (Active)
                {
                    SetAvatarHandVisibility(false);
                }
            }
        }

        public void LetGo()
        {
            // With nothing held, this still shows the hand, re-enables UI interaction and clears
            // GrabbedObject.
            SetAvatarHandVisibility(true);
            interactor.enableUIInteraction = true;
            if (GrabbedObject != null)
            {
                GrabbedObject.LetGo(grabHelper);
            }

            GrabbedObject = null;
        }

        public bool GrabbableObjectNearby()
        {
            // Doubles the overlap box's extents, so an object can count as nearby while still out
            // of Grab's reach.
            return GetValidGrabbableObject(2f) != null;
        }

        //some state toggling so tools can coordinate
        public static void SetSelectionRayMode(bool auto)
        {
            // The flag is static and applies to every DefaultTool; the log is written only when
            // the value changes.
            if (auto != isAutoselecting)
            {
                Debug.Log("Setting selection ray auto mode " + (auto ? "on" : "off") + " for DefaultTool");
                isAutoselecting = auto;
            }
        }

        private static bool isAutoselecting = false;

        private void UpdateSelect()
        {
            // rayEnabled comes from UpdateRay on the previous frame.
            if (!rayEnabled) return;

            lineRenderer.SetPosition(0, RayOrigin.position);

            RaycastHit hit;
            // The linecast spans LineDistance and includes trigger colliders, unlike the grab
            // overlap.
            if (Physics.Linecast(RayOrigin.position, RayOrigin.position + RayOrigin.forward * LineDistance, out hit,
                (int)(HitMask | BlockMask), QueryTriggerInteraction.Collide))
            {
                // A hit on a ManipulatorRayBlock collider falls through to the miss path below:
                // the short line is drawn and the target is cleared.
                if (hit.collider.GetComponent<ManipulatorRayBlock>() == null)
                {
                    // The line ends at the hit when it is nearer than MaxLineRenderDist and stops
                    // at that distance otherwise, so a hit at 0.4 m draws to the hit and one at 4
                    // m draws 1 m. The reticle still goes to the actual hit point.
                    lineRenderer.SetPosition(1,
                        hit.distance < MaxLineRenderDist
                            ? hit.point
                            : RayOrigin.position + RayOrigin.forward * MaxLineRenderDist);
                    raycastHitPoint = hit.point;
                    reticle.position = raycastHitPoint;

                    reticle.rotation = Quaternion.LookRotation(hit.normal, Vector3.up);

                    // default to parent or self if no forwarder component (that will not have a root)
                    var root = hit.collider.GetComponent<ManipulatorForwarder>()?.Root ?? hit.collider.gameObject;

                    // Tests the root's layer bit against BlockMask: a root on layer 3 gives mask
                    // 8, and if BlockMask has that bit the target is cleared.
                    var mask = 1 << root.layer;
                    if ((mask & BlockMask.value) == mask)
                    {
                        UpdateRaycastObject(null);
                    }
                    else if (hit.collider.GetComponentInParent<Mask>() is { } m)
                    {
                        HandleMaskedRaycast(hit.point, m.rectTransform, root);
                    }
                    else if (raycastGameObject != root)
                    {
                        UpdateRaycastObject(root);
                    }
                    else
                    {
                        // For the same target as last frame, a drag is forwarded to the
                        // highlighted object's draggable components with the new hit point.
                        if (raycastGameObject.GetComponent<IDraggableObject>() != null)
                        {
                            var draggables = highlightedGameObject?.GetComponents<IDraggableObject>();
                            for (var i = 0; draggables != null && i < draggables.Length; i++)
                                draggables[i].ManipulatorDragged(Manipulator, raycastHitPoint);
                        }
                    }

                    // Every hit returns here, so the code below runs only for no hit or a blocker
                    // hit.
                    return;
                }
            }

            lineRenderer.SetPosition(1, RayOrigin.position + RayOrigin.forward * MaxLineRenderDist);
            UpdateRaycastObject(null);
        }

        private void OnTriggerDown()
        {
            if (highlightedGameObject)
            {
                var hitPoint = this.hitPoint;
                // Any stops at the first component whose StartInteraction returns true, so later
                // components are not asked; interacting is true only if one of them accepted.
                interacting = highlightedObjects.Any(o => (o as IInteractiveObject)?.StartInteraction(Manipulator, hitPoint) == true);
            }
        }

        private void OnTriggerUp()
        {
            // Cleared first so that UpdateRaycastObject below is no longer frozen and can move the
            // highlight to whatever the ray now hits.
            interacting = false;

            if (highlightedGameObject)
            {
                var hitPoint = this.hitPoint;
                // Every component gets StopInteraction, unlike StartInteraction, which stops at
                // the first one that accepts.
                Array.ForEach(highlightedObjects, o => (o as IInteractiveObject)?.StopInteraction(Manipulator, hitPoint));
                if (raycastGameObject != highlightedGameObject)
                    UpdateRaycastObject(raycastGameObject);
            }
        }

        private void UpdateRay()
        {
            // Button1 holds the thumbs up gesture, so it suppresses the ray just as the trigger
            // and applause do.
            var triggerHold = events.Button1;
            var applauding = AvatarGestureSystem.IsClientPlayingGesture(ZensatraManager<SessionClient>.Instance.ClientId, "Applause");
            var trigger = events.Trigger && !events.Grip;
            var both = events.Trigger && events.Grip;
            var grip = !events.Trigger && events.Grip;

            // The ray is on only with the trigger and Button1 up, no applause, no interaction and
            // nothing held, and then only if grip is held or auto selection is on. For example,
            // grip alone gives true and grip with trigger gives false.
            rayEnabled = !triggerHold && !applauding && !trigger && !both && !interacting && !IsGrabbing &&
                         (grip || isAutoselecting);

            if (lineRenderer != null) lineRenderer.enabled = rayEnabled;

            // Turning the ray off also removes focus from the current target.
            if (raycastGameObject != null && !rayEnabled)
            {
                UpdateRaycastObject(null);
            }

            reticle.gameObject.SetActive(raycastGameObject != null);

            // Color priority: trigger with a target, then a target alone, then the invalid color.
            var rayColor = events.Trigger && raycastGameObject != null
                ? interactionRayColor
                : raycastGameObject != null
                    ? validInteractableColor
                    : invalidInteractableColor;

            reticle.GetComponent<Renderer>().material.SetColor("_Color", rayColor);
            lineRenderer.material.SetColor("_Color", rayColor);
        }

        private void UpdateRaycastObject(GameObject obj)
        {
            // The raw target is always recorded, even while interacting, so OnTriggerUp can
            // compare it with the frozen highlight.
            raycastGameObject = obj;

            // Don't refresh highlight state while interacting with selected objects
            if (interacting) return;

            if (raycastGameObject != null)
            {
                if (raycastGameObject != highlightedGameObject)
                {
                    // switching to a new object
                    if (highlightedGameObject != null)
                        Array.ForEach(highlightedObjects, o => (o as IFocusableObject)?.ManipulatorFocusLost(Manipulator));
                    highlightedGameObject = raycastGameObject;
                    Array.ForEach(highlightedObjects, o => (o as IFocusableObject)?.ManipulatorFocusAcquired(Manipulator, raycastHitPoint));
                }
            }
            else if (highlightedGameObject != null)
            {
                Array.ForEach(highlightedObjects, o => (o as IFocusableObject)?.ManipulatorFocusLost(Manipulator));
                highlightedGameObject = null;
            }
        }

        private void HandleMaskedRaycast(Vector3 hitPoint, RectTransform rt, GameObject hitObj)
        {
            // Moves the hit into the mask's local space and tests it against its rect; a hit past
            // any edge clears the target, so parts hidden by the mask cannot be selected.
            hitToCanvas = rt.InverseTransformPoint(hitPoint);
            if (hitToCanvas.x < rt.rect.xMin || hitToCanvas.x > rt.rect.xMax ||
                hitToCanvas.y < rt.rect.yMin || hitToCanvas.y > rt.rect.yMax)
            {
                UpdateRaycastObject(null);
            }
            else if (raycastGameObject != hitObj)
            {
                UpdateRaycastObject(hitObj);
            }
        }

        private void PlayOrCancelApplause()
        {
            // Button2 toggles applause: it stops the gesture if the local client is playing it and
            // starts it otherwise.
            if (AvatarGestureSystem.IsClientPlayingGesture(ZensatraManager<SessionClient>.Instance.ClientId, "Applause"))
            {
                AvatarGestureSystem.StopLocal(true);
            }
            else
            {
                AvatarGestureSystem.PlayLocal("Applause", 0.5f);
            }
        }
    }
}
