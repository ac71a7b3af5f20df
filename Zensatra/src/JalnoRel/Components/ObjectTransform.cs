/*
 * Connects an object-transform editor, driven through Messaging, to one selected networked object.
 * The static OpenEditor forwards to the instance stored in Awake. That instance records the
 * target, caches its position, Euler rotation and local scale, sends those together with the
 * world-space and lock state, asks for network authority, refreshes the gizmo and announces which
 * axes can be edited. While a target is selected, LateUpdate polls it at most every 0.1 s and
 * sends only the values that changed. Incoming set messages write straight to the transform. When
 * authority is not yet held, the value is also saved as latent and rewritten when the identity's
 * authority changes. CloseEditor undoes the subscription, the selection and the gizmo.
 */
using Zensatra.Managers;
using Zensatra.Network;
using Zensatra.Network.Managers;
using Zensatra.Tools;
using RTG;
using System;
using UnityEngine;

namespace Zensatra.JalnoRel.Components
{
    public class ObjectTransform : MonoBehaviour
    {
        private const string OpenEditTopic = "Open Object transform edit";
        private const string CloseEditTopic = "Close Object transform edit";
        private const string GetPositionTopic = "Get Object position";
        private const string SetPositionTopic = "Set Object position";
        private const string GetRotationTopic = "Get Object rotation";
        private const string SetRotationTopic = "Set Object rotation";
        private const string GetScaleTopic = "Get Object scale";
        private const string SetScaleTopic = "Set Object scale";
        private const string GetTransformLockTopic = "Get Object transform lock";
        private const string SetTransformLockTopic = "Set Object transform lock";
        private const string GetWorldSpaceTopic = "Get Object world space";
        private const string SetWorldSpaceTopic = "Set Object world space";

        /// <summary>
        /// Payload of the open-edit announcement; scale carries the AxesSupported enum as its
        /// integer value.
        /// </summary>
        [Serializable]
        private struct UseTransformMessage
        {
            public bool move;
            public bool rotate;
            public int scale;
        }

        /// <summary>
        /// A non-zero instanceId locks or unlocks that specific object. Zero, which is also what an
        /// absent field parses to, means "use the current selection".
        /// </summary>
        [Serializable]
        private struct TransformLockMessage
        {
            public uint instanceId;
            public bool locked;
        }

        /// <summary>
        /// Wraps a vector so JsonUtility reads and writes it as {"value":{"x":..,"y":..,"z":..}}.
        /// </summary>
        [Serializable]
        private struct Vector3Message
        {
            public Vector3 value;
        }

        /// <summary>
        /// Set by Awake, so with several components the last one awakened receives all static
        /// calls.
        /// </summary>
        private static ObjectTransform instance;

        private NetworkIdentity currentIdentity;
        private Transform currentTransform;

        private bool worldSpace;
        private bool transformLock;
        private bool supportMove;
        private bool supportRotate;
        private GrabbableObject.AxesSupported supportScaleAxes;

        /// <summary>
        /// Last values sent to the editor. LateUpdate compares the live transform against these to
        /// decide what to resend, and the Get handlers reply with them instead of reading the
        /// transform.
        /// </summary>
        private Vector3 position;
        private Vector3 rotation;
        private Vector3 scale;

        // Transform updater
        private float lastUpdate;
        /// <summary>
        /// Polling period in seconds for LateUpdate's change check.
        /// </summary>
        private float transformUpdateInterval = 0.1f;

        // Latent transform
        bool useLatentPosition;
        bool useLatentRotation;
        bool useLatentScale;
        /// <summary>
        /// Each latent value only counts while its flag is set. OnCurrentIdentityAuthorityChanged
        /// clears the flags as it applies them, and closing the editor clears them without
        /// applying.
        /// </summary>
        Vector3 latentPosition;
        Vector3 latentRotation;
        Vector3 latentScale;

        private void Awake()
        {
            instance = this;
            // Starting the timer here makes the first poll wait a full interval after Awake.
            lastUpdate = Time.time;
        }

        private void OnEnable()
        {
            // The open-edit topic is only sent, never listened for here; opening happens through
            // the static OpenEditor.
            Messaging.AddListener(CloseEditTopic, CloseEditorExternal);
            Messaging.AddListener(GetPositionTopic, GetPosition);
            Messaging.AddListener(SetPositionTopic, SetPosition);
            Messaging.AddListener(GetRotationTopic, GetRotation);
            Messaging.AddListener(SetRotationTopic, SetRotation);
            Messaging.AddListener(GetScaleTopic, GetScale);
            Messaging.AddListener(SetScaleTopic, SetScale);
            Messaging.AddListener(GetTransformLockTopic, GetTransformLock);
            Messaging.AddListener(SetTransformLockTopic, SetTransformLock);
            Messaging.AddListener(GetWorldSpaceTopic, GetWorldSpace);
            Messaging.AddListener(SetWorldSpaceTopic, SetWorldSpace);
            // Lock and unlock share one handler, because it re-reads the lock state rather than
            // trusting which event fired.
            NetworkTransformManager.TransformLocked += OnTransformLockChanged;
            NetworkTransformManager.TransformUnlocked += OnTransformLockChanged;
        }

        private void OnDisable()
        {
            Messaging.RemoveListener(CloseEditTopic, CloseEditorExternal);
            Messaging.RemoveListener(GetPositionTopic, GetPosition);
            Messaging.RemoveListener(SetPositionTopic, SetPosition);
            Messaging.RemoveListener(GetRotationTopic, GetRotation);
            Messaging.RemoveListener(SetRotationTopic, SetRotation);
            Messaging.RemoveListener(GetScaleTopic, GetScale);
            Messaging.RemoveListener(SetScaleTopic, SetScale);
            Messaging.RemoveListener(GetTransformLockTopic, GetTransformLock);
            Messaging.RemoveListener(SetTransformLockTopic, SetTransformLock);
            Messaging.RemoveListener(GetWorldSpaceTopic, GetWorldSpace);
            Messaging.RemoveListener(SetWorldSpaceTopic, SetWorldSpace);
            NetworkTransformManager.TransformLocked -= OnTransformLockChanged;
            NetworkTransformManager.TransformUnlocked -= OnTransformLockChanged;
        }

        /// <summary>
        /// Polling is throttled. With lastUpdate = 2.00 and a 0.1 s interval, a frame at 2.05 is
        /// skipped and one at 2.11 checks. Unity's Vector3 inequality ignores differences within
        /// its small tolerance, so tiny jitter is not resent.
        /// </summary>
        private void LateUpdate()
        {
            // Notify the editor of any transform changes
            if (lastUpdate + transformUpdateInterval < Time.time && currentTransform != null)
            {
                if (currentTransform.position != position)
                {
                    position = currentTransform.position;
                    GetPosition();
                }
                if (currentTransform.rotation.eulerAngles != rotation)
                {
                    rotation = currentTransform.rotation.eulerAngles;
                    GetRotation();
                }
                if (currentTransform.localScale != scale)
                {
                    scale = currentTransform.localScale;
                    GetScale();
                }
                // The timer is only reset while a target exists. After a period with no selection,
                // the first frame after opening polls at once.
                lastUpdate = Time.time;
            }
        }

        private void CloseEditorExternal(string message)
        {
            CloseEditorInternal();
        }

        /// <summary>
        /// The optional parameter lets these handlers serve both as message listeners and as
        /// internal "push current value" calls.
        /// </summary>
        private void GetPosition(string message = null)
        {
            SendVectorMessage(SetPositionTopic, position);
        }

        private void GetRotation(string message = null)
        {
            SendVectorMessage(SetRotationTopic, rotation);
        }

        private void GetScale(string message = null)
        {
            SendVectorMessage(SetScaleTopic, scale);
        }

        private void GetTransformLock(string message = null)
        {
            Messaging.Send(SetTransformLockTopic, transformLock);
        }

        private void GetWorldSpace(string message = null)
        {
            Messaging.Send(SetWorldSpaceTopic, worldSpace);
        }

        private void SetPosition(string message)
        {
            if(currentTransform != null)
            {
                // Authority is requested before writing, and the value is written right away. If
                // authority is already held at the check, the cache is updated so LateUpdate does
                // not echo the editor's own value back. Otherwise the value is kept as latent and
                // rewritten once authority changes.
                IdentityManager.GetAuthority(currentIdentity);
                Vector3Message msg = JsonUtility.FromJson<Vector3Message>(message);
                currentTransform.position = msg.value;
                if (currentIdentity.HasAuthority)
                {
                    position = currentTransform.position;
                }
                else
                {
                    useLatentPosition = true;
                    latentPosition = currentTransform.position;
                }
            }
        }

        private void SetRotation(string message)
        {
            if (currentTransform != null)
            {
                IdentityManager.GetAuthority(currentIdentity);
                Vector3Message msg = JsonUtility.FromJson<Vector3Message>(message);
                // Rotation arrives as Euler degrees, while the cache holds Unity's normalised
                // eulerAngles. For example, input (0, -90, 0) is cached as (0, 270, 0).
                currentTransform.rotation = Quaternion.Euler(msg.value);
                if (currentIdentity.HasAuthority)
                {
                    rotation = currentTransform.rotation.eulerAngles;
                }
                else
                {
                    useLatentRotation = true;
                    latentRotation = currentTransform.rotation.eulerAngles;
                }
            }
        }

        private void SetScale(string message)
        {
            if (currentTransform != null)
            {
                IdentityManager.GetAuthority(currentIdentity);
                Vector3Message msg = JsonUtility.FromJson<Vector3Message>(message);
                // Scale is applied as local scale, not world (lossy) scale.
                currentTransform.localScale =  msg.value;
                if (currentIdentity.HasAuthority)
                {
                    scale = currentTransform.localScale;
                }
                else
                {
                    useLatentScale = true;
                    latentScale = currentTransform.localScale;
                }
            }
        }

        private void SetTransformLock(string message)
        {
            // The same payload is parsed twice. {"instanceId":5,"locked":true} takes the first
            // branch. A payload without an id, such as {"value":true}, is read again as a
            // BooleanMessage and applied to the current selection.
            TransformLockMessage transformLockMessage = JsonUtility.FromJson<TransformLockMessage>(message);
            if (transformLockMessage.instanceId != 0)
            {
                NetworkTransformManager.LockTransform(transformLockMessage.instanceId, transformLockMessage.locked);
            }
            else if (currentTransform != null)
            {
                BooleanMessage transformLockMsg = JsonUtility.FromJson<BooleanMessage>(message);
                Debug.Log("ZensatraTransform::SetTransformLock: " + transformLockMsg.value);
                // With a selected transform but no identity, the lock or unlock call is made with
                // instance id 0.
                uint instanceId = currentIdentity != null ? currentIdentity.InstanceId : (uint)0;
                if (transformLockMsg.value)
                {
                    // The lock flag is not updated here; it changes only when
                    // NetworkTransformManager raises its lock or unlock event and
                    // OnTransformLockChanged runs.
                    NetworkTransformManager.LockTransform(instanceId);
                }
                else
                {
                    NetworkTransformManager.UnlockTransform(instanceId);
                }
            }
        }

        private void SetWorldSpace(string message)
        {
            // The world-space flag and the gizmo space only change while a target is selected;
            // otherwise the message is ignored.
            if (currentTransform != null)
            {
                BooleanMessage worldSpaceMsg = JsonUtility.FromJson<BooleanMessage>(message);
                Debug.Log("ZensatraTransform::SetWorldSpace: " + worldSpaceMsg.value);
                worldSpace = worldSpaceMsg.value;
                if (worldSpace)
                {
                    TransformGizmoManager.SetTransformSpace(GizmoSpace.Global);
                }
                else
                {
                    TransformGizmoManager.SetTransformSpace(GizmoSpace.Local);
                }
            }
        }

        private void OnTransformLockChanged(uint instanceId)
        {
            // Events for other objects are ignored. For the selected one, the cached lock is
            // refreshed, reported to the editor, and the gizmo is shown or hidden to match.
            if(currentIdentity != null && currentIdentity.InstanceId == instanceId)
            {
                transformLock = NetworkTransformManager.IsTransformLocked(instanceId);
                GetTransformLock();
                UpdateGizmo();
            }
        }

        /// <summary>
        /// The order matters. The caches are filled before the Get calls so the editor receives
        /// current values, and the lock flag is set before UpdateGizmo so a locked object gets no
        /// gizmo. identity must be non-null, because its InstanceId is read without a check.
        /// </summary>
        private void OpenInternal(NetworkIdentity identity, Transform transform, bool supportMove, bool supportRotate, GrabbableObject.AxesSupported supportScaleAxes)
        {
            currentIdentity = identity;
            if (currentIdentity != null)
            {
                currentIdentity.AuthorityChanged += OnCurrentIdentityAuthorityChanged;
            }
            currentTransform = transform;
            this.supportMove = supportMove;
            this.supportRotate = supportRotate;
            this.supportScaleAxes = supportScaleAxes;
            position = currentTransform.position;
            rotation = currentTransform.rotation.eulerAngles;
            scale = currentTransform.localScale;
            transformLock = NetworkTransformManager.IsTransformLocked(identity.InstanceId);
            GetPosition();
            GetRotation();
            GetScale();
            GetWorldSpace();
            GetTransformLock();
            GetAuthorityIfNotAuthor(identity);
            UpdateGizmo();
            Message<UseTransformMessage> useTransformMessage = new Message<UseTransformMessage>();
            useTransformMessage.topic = OpenEditTopic;
            useTransformMessage.args = new UseTransformMessage();
            useTransformMessage.args.move = supportMove;
            useTransformMessage.args.rotate = supportRotate;
            // The enum is sent as an int so it serialises as a plain number in the JSON payload.
            useTransformMessage.args.scale = (int)supportScaleAxes;
            Messaging.Send(useTransformMessage);
        }

        private void CloseEditorInternal()
        {
            // The handler must be removed before currentIdentity is cleared, because afterwards
            // nothing references the identity it was added to.
            if (currentIdentity != null)
            {
                currentIdentity.AuthorityChanged -= OnCurrentIdentityAuthorityChanged;
            }
            currentTransform = null;
            currentIdentity = null;
            // Pending latent values are discarded, not applied, when the editor closes.
            useLatentPosition = useLatentRotation = useLatentScale = false;
            TransformGizmoManager.HideGizmos();
            Messaging.Send(CloseEditTopic, true);
        }

        /// <summary>
        /// Runs on any authority change, gained or lost, since the authority argument is not
        /// checked. It rewrites each pending latent value onto the transform. The cache is left as
        /// is, so LateUpdate reports the values on its next poll.
        /// </summary>
        private void OnCurrentIdentityAuthorityChanged(NetworkIdentity identity, bool authority)
        {
            if (currentTransform == null)
            {
                Debug.LogError("ObjectTransform::OnCurrentIdentityAuthorityChanged: CurrentTransform not found!");
                return;
            }
            if (useLatentPosition)
            {
                currentTransform.position = latentPosition;
                useLatentPosition = false;
            }
            if (useLatentRotation)
            {
                currentTransform.rotation = Quaternion.Euler(latentRotation);
                useLatentRotation = false;
            }
            if (useLatentScale)
            {
                currentTransform.localScale = latentScale;
                useLatentScale = false;
            }
        }

        private void UpdateGizmo()
        {
            // A locked object gets no gizmo. An unlocked one gets a gizmo limited to the supported
            // move, rotate and scale axes, in the current world or local space.
            if (transformLock)
            {
                TransformGizmoManager.HideGizmos();
            }
            else
            {
                TransformGizmoManager.ShowGizmo(currentIdentity, supportMove, supportRotate, supportScaleAxes);
                TransformGizmoManager.SetTransformSpace(worldSpace ? GizmoSpace.Global : GizmoSpace.Local);
            }
        }

        private void UpdateCurrentTransformInternal(NetworkIdentity identity, Transform transform)
        {
            // Changes the target without touching subscriptions, caches or the gizmo. If the new
            // transform differs from the cached values, LateUpdate reports it on its next poll.
            currentIdentity = identity;
            currentTransform = transform;
        }

        private static void GetAuthorityIfNotAuthor(NetworkIdentity identity)
        {
            // A null identity, or one that already holds authority, is left alone.
            if (identity != null && !identity.HasAuthority)
            {
                identity.GetAuthority();
            }
        }

        private static void SendVectorMessage(string topic, Vector3 vector)
        {
            Message<Vector3Message> message = new Message<Vector3Message>();
            message.topic = topic;
            message.args = new Vector3Message();
            message.args.value = vector;
            Messaging.Send(message);
            // Logs the topic and vector to two decimals after sending.
            Debug.Log("ZensatraTransform::SendVectorMessage"+ topic +" " + message.args.value.ToString("0.00"));
        }

        /// <summary>
        /// Public entry point for opening the editor. It does nothing but log an error when no
        /// instance has awakened.
        /// </summary>
        public static void OpenEditor(NetworkIdentity identity, Transform transform, bool supportMove, bool supportRotate, GrabbableObject.AxesSupported supportScaleAxes)
        {
            if (instance != null)
            {
                instance.OpenInternal(identity, transform, supportMove, supportRotate, supportScaleAxes);
            }
            else
            {
                Debug.LogError("ObjectTransform::OpenEditor: Instance not found!");
            }
        }

        public static void CloseEditor()
        {
            if (instance != null)
            {
                instance.CloseEditorInternal();
            }
            else 
            {
                Debug.LogError("ObjectTransform::CloseEditor: Instance not found!");
            }
        }

        /// <summary>
        /// Unlike OpenEditor and CloseEditor, this does nothing, and logs nothing, when no instance
        /// exists.
        /// </summary>
        public static void UpdateCurrentTransform(NetworkIdentity identity, Transform transform)
        {
            if (instance != null)
            {
                instance.UpdateCurrentTransformInternal(identity, transform);
            }
        }
    }
}
