/*
 * Abstract base for a user rig's input: subclasses implement UpdateInput, while this class holds
 * the root, head and hand transforms and keeps the rig's position. The position is stored relative
 * to an optional Parent and reapplied every LateUpdate, so the rig moves with that parent.
 * Enabling registers the rig with InputManager and AvatarIKSystem, and disabling removes it from
 * AvatarIKSystem only. The Update*Transform methods read each rig part's world pose and send it as
 * a local avatar Transform event.
 */
using System.Collections.Generic;
using Zensatra.Avatars;
using Zensatra.Managers;
using Zensatra.Protocol.Proto;
using Zensatra.Systems;
using Zensatra.Utils;
using UnityEngine;
using Avatar = Zensatra.Protocol.Proto.Avatar;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Input
{
    public abstract class Input : MonoBehaviour
    {
        [Header("Rig definition")]
        [SerializeField] protected Transform root;
        [SerializeField] protected Transform head;
        [SerializeField] protected Transform leftHand;
        [SerializeField] protected Transform rightHand;
        
        /// <summary>
        /// Holds the position in Parent's space when a parent is set, and the world position
        /// otherwise. SetPosition and Reset write it, and LateUpdate reads it.
        /// </summary>
        protected Vector3 localPosition;

        public abstract void UpdateInput();

        public Transform Root => root;
        public Transform Head => head;

        public Transform LeftHand => leftHand;
        /// <summary>
        /// The getter uses activeInHierarchy, so a hand reads as inactive under a disabled ancestor
        /// even if its own flag is on. The setter changes only the hand's own flag.
        /// </summary>
        public bool LeftHandActive
        {
            get => leftHand.gameObject.activeInHierarchy;
            protected set => leftHand.gameObject.SetActive(value);
        }

        public Transform RightHand => rightHand;

        public bool RightHandActive
        {
            get => rightHand.gameObject.activeInHierarchy;
            protected set => rightHand.gameObject.SetActive(value);
        }

        public Transform Parent { get; private set; }
        public Vector3 Position => transform.position;
        public Vector3 RootPosition => root.position;

        /// <summary>
        /// Rebuilds the world position from localPosition every frame. Any direct change to
        /// transform.position made elsewhere is overwritten here unless it went through
        /// SetPosition.
        /// </summary>
        private void LateUpdate()
        {
            // Unity's object-to-bool test treats a missing or destroyed parent as false, and
            // localPosition is then used as a world position. Example: a parent at (10,0,0) with
            // no rotation or scale and a localPosition of (1,0,0) gives (11,0,0).
            transform.position = Parent ? Parent.TransformPoint(localPosition) : localPosition;
        }

        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
            // Registers the rig as InputManager's input first, then adds it to the IK system.
            InputManager.Instance.SetInput(this);   
            AvatarIKSystem.Add(this);
        }

        protected virtual void OnDisable()
        {
            // Removes the rig only when AvatarIKSystem has an instance. InputManager is not told
            // about the disable.
            if(AvatarIKSystem.HasInstance)
            {
                AvatarIKSystem.Remove(this);
            }
        }
        
        /// <summary>
        /// Converts the world position into the parent's space, so later LateUpdates keep the rig
        /// fixed relative to that parent. The position is also applied at once, so it is correct
        /// before the next LateUpdate.
        /// </summary>
        public virtual void SetPosition(Vector3 position, Transform parent = null)
        {
            localPosition = parent != null ? parent.InverseTransformPoint(position) : position;
            Parent = parent;
            transform.position = Parent ? Parent.TransformPoint(localPosition) : localPosition;
        }

        /// <summary>
        /// The Euler angles are in degrees and are applied to both this object and root in world
        /// space.
        /// </summary>
        public virtual void SetRotation(Vector3 target)
        {
            transform.rotation = Quaternion.Euler(target);
            root.rotation = Quaternion.Euler(target);
        }

        /// <summary>
        /// Keeps only the yaw, so x and z rotation are dropped. Example: a yaw of 350 and an angle
        /// of 20 give Euler(0, 370, 0), which is the same as 10.
        /// </summary>
        public virtual void Rotate(float angle)
        {
            float newAngle = transform.rotation.eulerAngles.y;
            transform.rotation = Quaternion.Euler(0, newAngle + angle, 0);
        }

        /// <summary>
        /// Clears the parent and moves the stored position to the origin. The transform itself
        /// moves at the next LateUpdate.
        /// </summary>
        public virtual void Reset()
        {
            localPosition = Vector3.zero;
            Parent = null;
        }

        /// <summary>
        /// Root and head are always sent. A hand is skipped while inactive unless ignoreInactive is
        /// false.
        /// </summary>
        public void UpdateAllTransforms(bool ignoreInactive = true)
        {
            UpdateRootTransform();
            UpdateHeadTransform();

            if (!ignoreInactive || LeftHandActive)
            {
                UpdateLeftHandTransform();
            }
            
            if(!ignoreInactive || RightHandActive)
            {
                UpdateRightHandTransform();
            }
        }

        /// <summary>
        /// This method and the three below it read the part's world position and rotation, convert
        /// them with ToVector3 and ToVector4, and call SetLocalEvent with the same two true flags.
        /// </summary>
        public void UpdateRootTransform()
        {
            Avatars.Avatars.SetLocalEvent(Avatar.EventType.Transform, Avatar.BodyPart.Root, new() 
            { 
                Transform = new() 
                { 
                    Position = root.position.ToVector3(), 
                    Rotation = root.rotation.ToVector4()
                } 
            }, true, true);
        }

        public void UpdateHeadTransform()
        {
            Avatars.Avatars.SetLocalEvent(Avatar.EventType.Transform, Avatar.BodyPart.Head, new() 
            { 
                Transform = new() 
                { 
                    Position = head.position.ToVector3(), 
                    Rotation = head.rotation.ToVector4()
                } 
            }, true, true);
        }

        public void UpdateLeftHandTransform()
        {
            Avatars.Avatars.SetLocalEvent(Avatar.EventType.Transform, Avatar.BodyPart.LeftHand, new()
            {
                Transform = new()
                {
                    Position = leftHand.position.ToVector3(), 
                    Rotation = leftHand.rotation.ToVector4()
                } 
            }, true, true);
        }

        public void UpdateRightHandTransform()
        {
            Avatars.Avatars.SetLocalEvent(Avatar.EventType.Transform, Avatar.BodyPart.RightHand, new()
            {
                Transform = new()
                {
                    Position = rightHand.position.ToVector3(), 
                    Rotation = rightHand.rotation.ToVector4()
                } 
            }, true, true);
        }
    }
}
