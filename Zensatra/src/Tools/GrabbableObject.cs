/*
 * Makes an object follow one or two grabbing transforms. TryGrab adds a grabber and records
 * offsets from the current pose, and LateUpdate reapplies them every frame. With one grabber the
 * object is carried and turned with it; with two it follows their midpoint, faces along the line
 * between them and scales by their spread. LetGo removes a grabber and re-bases the offsets on the
 * one left, and subclasses read the same grabbers list. Pointer events hand mouse grabbing to
 * KBAMPlatform, and the audio material picks the grab and release audio events.
 */
using System.Collections.Generic;


using Zensatra.JalnoRel.Components;
using Zensatra.Interfaces;
using Zensatra.Network;
using Zensatra.Network.Managers;
using Zensatra.Platforms;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Serialization;
using Zensatra.Audio.Events;
using Zensatra.Managers;

namespace Zensatra.Tools
{
    /// <summary>
    /// Objects that allows to be grabbed by using grip button in VR and holding left mouse button in keyboard.
    /// This allows to be grabbed by up to two grabbers simultaneously.
    /// </summary>
    public class GrabbableObject : MonoBehaviour, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler, IObjectContextMulti
    {
        /// <summary>
        /// Flags enum: the bits combine to pick scaled axes, and LateUpdate tests each bit
        /// separately.
        /// </summary>
        [System.Flags, System.Serializable]
        public enum AxesSupported
        {
            None = 0,
            X = 1 << 0,
            Y = 1 << 1,
            Z = 1 << 2,
            XY = X | Y,
            XZ = X | Z,
            YZ = Y | Z,
            XYZ = X | Y | Z
        }

        [Tooltip("Determines whether this object supports move operation.")]
        [SerializeField]
        protected bool supportMove = true;
        [Tooltip("Determines whether this object supports rotate operation.")]
        [SerializeField]
        protected bool supportRotate = true;
        [Tooltip("Determines whether this object supports scale operation.")]
        [SerializeField]
        protected bool supportScale = false;
        [Tooltip("Determines whether this object supports manipulation through context menu.")]
        [SerializeField]
        protected bool supportContextMenu = true;
        [Tooltip("Determines which axes on this object support scale operation.")]
        [SerializeField]
        protected AxesSupported supportScaleAxes = AxesSupported.None;
        [Tooltip("Should grabbing disable UI internaction for the grabber.")]
        [SerializeField]
        private bool disableGrabberUIInteraction = true;

        //Audio variables:
        private string audioEventGrab = "Foley/Handling/Generic/Init/Grab";
        private string audioEventRelease = "Foley/Handling/Generic/Init/Release";
        public enum audioMaterial
        {
            Generic,
            Glass,
            Metal,
            Wood,
            Plastic,
            CustomObj
        }

        public audioMaterial material;
        public string audioGrabForCustomObject;
        public string audioReleaseForCustomObject;

        /// <summary>
        /// Determines whether grabbing this object should disable UI interaction for the grabber.
        /// </summary>
        public bool DisableGrabberUIInternaction { get => disableGrabberUIInteraction; set => disableGrabberUIInteraction = value; }

        /// <summary>
        /// With a NetworkIdentity and no local lock, the network transform lock decides; otherwise
        /// only the local lock counts, so a local lock always blocks grabbing.
        /// </summary>
        public bool IsGrabbable => identity && !localLock ? !NetworkTransformManager.IsTransformLocked(identity.InstanceId) : !localLock;
        public bool IsGrabbed => grabbers.Count > 0;

        [FormerlySerializedAs("OnGrabbingStarted")]
        public UnityEvent OnGrabbingStart;
        [FormerlySerializedAs("OnGrabbingEnded")]
        public UnityEvent OnGrabbingEnd;

        private bool localLock = false;
        /// <summary>
        /// Null when the GameObject has no NetworkIdentity, which changes IsGrabbable and the
        /// context menu entries.
        /// </summary>
        private NetworkIdentity identity;

        /// <summary>
        /// With one grabber, this is the object's position in the grabber's local space; with two,
        /// it is the world vector from the object to the grabbers' midpoint at grab time.
        /// </summary>
        protected Vector3 positionOffset;
        /// <summary>
        /// The object's rotation relative to the grabber, or relative to the direction between two
        /// grabbers.
        /// </summary>
        protected Quaternion rotationOffset;
        /// <summary>
        /// Ordered: index 0 is the first grabber, which one-handed following and GrabbableLever
        /// use.
        /// </summary>
        protected readonly List<Transform> grabbers = new List<Transform>();
        /// <summary>
        /// Captured when the second grabber joins; the scale factor is the current spread divided
        /// by this distance.
        /// </summary>
        private float initialGrabbersDistance;
        private Vector3 initialGrabbersDirection;
        private Vector3 initialScale;

        /// <summary>
        /// Triggers when this gameobject get grabbed.
        /// </summary>
        public event System.Action GrabbingStart;
        /// <summary>
        /// Triggers when this gameobject get released.
        /// </summary>
        public event System.Action GrabbingEnd;

        private void Awake()
        {
            identity = GetComponent<NetworkIdentity>();
            SetAudioMaterial();
            // Normalises the axes: none when scaling is off, all three when it is on but no axis
            // was chosen. TryGrab refuses a second grabber when no axis is set, so two-handed
            // grabbing exists only for scalable objects.
            if (!supportScale)
            {
                supportScaleAxes = AxesSupported.None;
            }
            else if (supportScaleAxes == 0)
            {
                supportScaleAxes = AxesSupported.XYZ;
            }
        }

        private void LateUpdate()
        {
            if (grabbers.Count == 1)
            {
                if (supportMove)
                {
                    // TransformPoint keeps the object at the same spot in the grabber's local
                    // space, so it follows the grabber's moves and turns.
                    transform.position = grabbers[0].TransformPoint(positionOffset);
                }
                if (supportRotate)
                {
                    transform.rotation = grabbers[0].rotation * rotationOffset;
                }
            }
            else if (grabbers.Count == 2)
            {
                // The direction runs from grabbers[1] to grabbers[0], the same order TryGrab used,
                // so rotationOffset stays consistent.
                Vector3 pos = CalculateHalfwayPoint(grabbers[0].position, grabbers[1].position, out float length, out Vector3 dir);
                if (supportMove)
                {
                    // positionOffset is a world vector that does not rotate with the grabbers, so
                    // the object keeps a fixed world offset from the midpoint.
                    transform.position = pos - positionOffset;
                }
                if (supportRotate)
                {
                    transform.rotation = Quaternion.LookRotation(dir, Vector3.up) * rotationOffset;
                }
                // Example: hands 0.4 apart at grab time and 0.6 apart now give 1.5; with XZ, the
                // scale becomes the initial scale × (1.5, 1, 1.5).
                float scaleFactor = length / initialGrabbersDistance;
                Vector3 scaleMask = new Vector3(
                    (supportScaleAxes & AxesSupported.X) == 0 ? 1.0f : scaleFactor,
                    (supportScaleAxes & AxesSupported.Y) == 0 ? 1.0f : scaleFactor,
                    (supportScaleAxes & AxesSupported.Z) == 0 ? 1.0f : scaleFactor);
                // Only this branch writes localScale, so when one hand lets go the object keeps
                // its last two-handed scale.
                transform.localScale = Vector3.Scale(initialScale, scaleMask);
            }
        }

        public void SetAudioMaterial()
        {
            // Generic keeps the default event names. Awake applies the choice, so a later change
            // to material takes effect only after another call.
            if (material != audioMaterial.Generic)
            {
                if (material == audioMaterial.Glass)
                {
                    audioEventGrab = "Foley/Handling/Generic/Glass/Grab";
                    audioEventRelease = "Foley/Handling/Generic/Glass/Release";
                }
                else if (material == audioMaterial.Metal)
                {
                    audioEventGrab = "Foley/Handling/Generic/Metal/Grab";
                    audioEventRelease = "Foley/Handling/Generic/Metal/Release";
                }
                else if (material == audioMaterial.Wood)
                {
                    audioEventGrab = "Foley/Handling/Generic/Wood/Grab";
                    audioEventRelease = "Foley/Handling/Generic/Wood/Release";
                }
                else if (material == audioMaterial.Plastic)
                {
                    audioEventGrab = "Foley/Handling/Generic/Plastic/Grab";
                    audioEventRelease = "Foley/Handling/Generic/Plastic/Release";
                }
                else if (material == audioMaterial.CustomObj)
                {
                    // Custom names replace the defaults only when a grab name is set; the release
                    // name is taken along with it.
                    if (audioGrabForCustomObject != null)
                    {
                        audioEventGrab = audioGrabForCustomObject;
                        audioEventRelease = audioReleaseForCustomObject;
                    }
                }
            }
        }

        /// <summary>
        /// Called when grabbing this object.
        /// </summary>
        /// <param name="grabber">Transform that grabbed this object.</param>
        /// <returns>True if grabbing was successful otherwise <see langword="false"/></returns>
        public virtual bool TryGrab(Transform grabber, Manipulator manipulator)
        {
            // Refused when no scale axis is enabled and someone already holds the object, when
            // this grabber already holds it, or when two grabbers already hold it.
            int grabberCount = grabbers.Count;
            if ((supportScaleAxes == 0 && grabberCount >= 1) || grabbers.Contains(grabber) || grabberCount >= 2)
            {
                return false;
            }

            grabbers.Add(grabber);
            if (grabbers.Count == 1)
            {
                // Offsets are taken from the current pose, so the object does not jump when
                // grabbed.
                positionOffset = grabber.InverseTransformPoint(transform.position);
                rotationOffset = Quaternion.Inverse(grabber.rotation) * transform.rotation;
            }
            else if (grabbers.Count == 2)
            {
                // The second grabber replaces the one-hand offsets with midpoint-based ones and
                // records the starting spread, direction and scale for LateUpdate.
                Vector3 pos = CalculateHalfwayPoint(grabbers[0].position, grabbers[1].position, out initialGrabbersDistance, out initialGrabbersDirection);
                positionOffset = pos - transform.position;
                rotationOffset = Quaternion.Inverse(Quaternion.LookRotation(initialGrabbersDirection)) * transform.rotation;
                initialScale = transform.localScale;
            }
            // Audio plays at the grabber's GameObject before the C# event and then the UnityEvent
            // fire.
            ZensatraManager<AudioEventManager>.Instance.TriggerAudio(audioEventGrab, grabber.gameObject);
            GrabbingStart?.Invoke();
            OnGrabbingStart?.Invoke();
            return true;
        }

        /// <summary>
        /// Can be used for moving the object such as a twist an arm etc.
        /// Can be overriden by child objects.
        /// </summary>
        public virtual void Hold()
        {
            // Base objects do nothing here; GrabbableLever overrides this to turn toward its
            // grabber.
            return;
        }

        /// <summary>
        /// Called when trying to release this object.
        /// </summary>
        /// <param name="grabber">Transform that tried to release this object.</param>
        public virtual void LetGo(Transform grabber)
        {
            // Unknown grabbers are ignored, so no audio or end events fire for them.
            if (!grabbers.Remove(grabber)) return;
            ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(audioEventRelease, grabber.gameObject);
            GrabbingEnd?.Invoke();
            OnGrabbingEnd?.Invoke();
            // When two grabbers become one, offsets are re-taken from the current pose so the
            // remaining grabber carries the object without a jump.
            if (grabbers.Count == 1)
            {
                positionOffset = grabbers[0].InverseTransformPoint(transform.position);
                rotationOffset = Quaternion.Inverse(grabbers[0].rotation) * transform.rotation;
            }
        }

        /// <summary>
        /// Enables/disables grabbing in this particular instance on the object.
        /// This has nothing to do with how network objects disable grabbing for the owner.
        /// </summary>
        /// <param name="enable"></param>
        public void SetLocalLock(bool enable) => localLock = enable;
        /// <summary>
        /// Only the left mouse button grabs, and it passes the world hit point from the pointer
        /// raycast.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
                KBAMPlatform.Grab(this, eventData.pointerCurrentRaycast.worldPosition);
        }
        /// <summary>
        /// Hover enter and exit toggle KBAMPlatform's grab permission.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            KBAMPlatform.SetCanGrab(true);
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            KBAMPlatform.SetCanGrab(false);
        }

        public (string, System.Action)[] GetObjectContext()
        {
            // Returns null rather than an empty array when the context menu is disabled.
            if (!supportContextMenu) return null;
            (string, System.Action) manipulateEntry = ("Manipulate object", () => {
                // This check runs when the entry is chosen, not when the menu is built.
                if (identity == null)
                    Debug.LogWarning("GrabbableObject::GetObjectContext: Object without NetworkIdentity. Editing transform may misbehave!");
                ObjectTransform.OpenEditor(identity, transform, supportMove, supportRotate, supportScaleAxes);
            });
            // Without an identity only the manipulate entry is offered, since the lock entry needs
            // an InstanceId.
            if (identity == null)
                return new (string, System.Action)[] { manipulateEntry };
            // The second entry's label carries the instance id and the current lock state; its
            // action does nothing.
            return new (string, System.Action)[]
            {
                manipulateEntry,
                ($"Lock:{identity.InstanceId}:{NetworkTransformManager.IsTransformLocked(identity.InstanceId)}", ()=> { })
            };
        }

        /// <summary>
        /// Returns the midpoint of a and b; dir points from b to a, and lenght is its magnitude.
        /// </summary>
        private static Vector3 CalculateHalfwayPoint(Vector3 a, Vector3 b, out float lenght, out Vector3 dir)
        {
            dir = a - b;
            lenght = dir.magnitude;
            return b + dir * 0.5f;
        }
    }
}
