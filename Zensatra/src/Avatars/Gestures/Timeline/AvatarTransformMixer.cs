/*
 * Blends one body part of the leader or follower avatar between its own pose and poses from
 * timeline clips of three kinds: fixed transforms, parent constraints to a body part of the other
 * avatar, and aim constraints toward one. The first ProcessFrame finds both avatars, works out the
 * VR and override flags, and looks up the part's, head's and root's transforms. It then caches the
 * part's local pose and takes control of the part: an IK override for remote avatars, or
 * controller tracking switched off for a local VR hand. Each frame sums clip positions and
 * rotation logs by weight, gives the leftover weight to the cached pose and writes the result as
 * the local position and rotation. OnPlayableDestroy restores the cached pose and gives control
 * back.
 */
using UnityEngine;
using UnityEngine.Playables;
using Proto = Zensatra.Protocol.Proto;
using Zensatra.Managers;
using Zensatra.Utils;
using Zensatra.Input;
using Zensatra.Systems.IK;
using System;

namespace Zensatra.Avatars.Gestures.Timeline
{
    [System.Serializable]
    public class AvatarTransformMixer : PlayableBehaviour
    {
        /// <summary>
        /// Local pose captured at initialization; it takes the weight left over by clips every
        /// frame and is written back on destroy.
        /// </summary>
        private Vector3 cachedLocalPosition = Vector3.zero;
        private Quaternion cachedLocalRotation = Quaternion.identity;

        /// <summary>
        /// Chooses whether the director's leader or follower is driven; the other one becomes
        /// otherAvatar.
        /// </summary>
        public GestureAvatarType Type;
        public Proto.Avatar.BodyPart BodyPart;

        private Transform bodyPartTransform;

        private Avatar targetAvatar;
        /// <summary>
        /// Avatar whose body parts the parent and aim constraint clips refer to.
        /// </summary>
        private Avatar otherAvatar;
        private bool targetIsLocal;
        private bool isVRMode;
        /// <summary>
        /// Set only for a VR leader whose side is excluded by the director's override mode; the
        /// mixer then neither takes control of the part nor moves it.
        /// </summary>
        private bool doNotOverride;
        
        // local VR specific
        private Transform head;
        /// <summary>
        /// Reference frame for head-relative hand clips and for the avatar offset.
        /// </summary>
        private Transform root;
        /// <summary>
        /// Parent of the driven transform; clip results are expressed in its space because they are
        /// written as local values.
        /// </summary>
        private Transform parent;
        /// <summary>
        /// Input rig read in Initialize; GetBodyPartTransform uses it for the local avatar, so it
        /// must be set before those lookups.
        /// </summary>
        private Input.Input input;

        private bool firstFrameProcessed = false;

        /// <summary>
        /// Local avatars resolve through the input rig and remote ones through the avatar; parts
        /// other than the four listed resolve to null for the local avatar.
        /// </summary>
        private Transform GetBodyPartTransform(Proto.Avatar.BodyPart bodyPart)
        {
            Transform value = null;
            if (targetAvatar == null) return null;

            if (targetIsLocal)
            {
                if (input == null) return null;

                switch (bodyPart)
                {
                    case Proto.Avatar.BodyPart.Root:
                        value = input.Root;
                        break;
                    case Proto.Avatar.BodyPart.Head:
                        value = input.Head;
                        break;
                    case Proto.Avatar.BodyPart.LeftHand:
                        value = input.LeftHand;
                        break;
                    case Proto.Avatar.BodyPart.RightHand:
                        value = input.RightHand;
                        break;
                }
            }
            else
            {
                value = targetAvatar.TryGetBodyPart(bodyPart).transform;
            }

            return value;
        }

        private void Initialize(object playerData)
        {
            AvatarGestureDirector director = playerData as AvatarGestureDirector;
            targetAvatar = Type == GestureAvatarType.Leader ? director?.Leader : director?.Follower;
            // The opposite side of the pair, whose body parts the constraint clips target.
            otherAvatar = Type == GestureAvatarType.Leader ? director?.Follower : director?.Leader;

            targetIsLocal = targetAvatar == Avatars.Local;
            // With no director, VR mode is false, so doNotOverride is false as well.
            isVRMode = director != null && (Type == GestureAvatarType.Leader ? director.LeaderIsVRMode : director.FollowerIsVRMode);
            // Only a VR leader can opt out; followers and desktop leaders are always overridden.
            // For example, a local VR leader whose mode contains Remote but not Local opts out,
            // while one whose mode contains both does not; Never opts out either way.
            doNotOverride =
                isVRMode &&
                Type == GestureAvatarType.Leader &&
                (
                    director.VROverrideMode == GestureVROverrideFlags.Never ||
                    (targetIsLocal && (director.VROverrideMode & GestureVROverrideFlags.Local) != GestureVROverrideFlags.Local) ||
                    (!targetIsLocal && (director.VROverrideMode & GestureVROverrideFlags.Remote) != GestureVROverrideFlags.Remote)
                );

            // Assigned before the lookups below because they read it for the local avatar.
            input = InputManager.Instance.Input;

            bodyPartTransform = GetBodyPartTransform(BodyPart);
            head = GetBodyPartTransform(Proto.Avatar.BodyPart.Head);
            root = GetBodyPartTransform(Proto.Avatar.BodyPart.Root);
            // Head and root are used only for hands of remote or VR targets and for the avatar
            // offset.
            parent = bodyPartTransform != null ? bodyPartTransform.parent : null;

            if (bodyPartTransform != null)
            {
                // Cached even when doNotOverride is set, and OnPlayableDestroy writes it back
                // regardless of that flag.
                cachedLocalPosition = bodyPartTransform.localPosition;
                cachedLocalRotation = bodyPartTransform.localRotation;
            }

            if (targetAvatar != null && !doNotOverride)
            {
                if (!targetIsLocal)
                {
                    // Marks this body part as overridden on the remote avatar's IK component;
                    // OnPlayableDestroy clears the same flag.
                    targetAvatar.GetComponent<AvatarIK>().SetBodyPartOverride((int)BodyPart, true);
                }
                else if (!isVRMode)
                {
                    // For desktop input, we don't do anything
                }
                else
                {
                    // For a local VR hand, controller tracking is switched off while the playable
                    // lives; other body parts, and input that is not VRInput, are left alone.
                    VRInput vrInput = input as VRInput;
                    if (BodyPart == Proto.Avatar.BodyPart.LeftHand)
                    {
                        if (vrInput) vrInput.SetLeftControllerTrackingActive(false);
                    }
                    else if (BodyPart == Proto.Avatar.BodyPart.RightHand)
                    {
                        if (vrInput) vrInput.SetRightControllerTrackingActive(false);
                    }
                }
            }

            firstFrameProcessed = true;
        }

        /// <summary>
        /// Reverses Initialize: restores the cached local pose and turns back on whatever control
        /// Initialize switched off, under the same conditions.
        /// </summary>
        public override void OnPlayableDestroy(Playable playable)
        {
            if (bodyPartTransform != null)
            {
                bodyPartTransform.localPosition = cachedLocalPosition;
                bodyPartTransform.localRotation = cachedLocalRotation;
            }

            if (targetAvatar != null && !doNotOverride)
            {
                if (!targetIsLocal)
                {
                    targetAvatar.GetComponent<AvatarIK>().SetBodyPartOverride((int)BodyPart, false);
                }
                else if (!isVRMode)
                {
                    // For desktop input, we don't do anything
                }
                else
                {
                    VRInput vrInput = input as VRInput;
                    if (BodyPart == Proto.Avatar.BodyPart.LeftHand)
                    {
                        if (vrInput) vrInput.SetLeftControllerTrackingActive(true);
                    }
                    else if (BodyPart == Proto.Avatar.BodyPart.RightHand)
                    {
                        if (vrInput) vrInput.SetRightControllerTrackingActive(true);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a rotation into axis times signed angle in degrees so rotations can be weighted
        /// and summed; angles above 180 wrap, so a 270 degree turn about Y becomes (0, -90, 0).
        /// </summary>
        private Vector3 GetQuaternionLog(Quaternion q)
        {
            q.ToAngleAxis(out float angle, out Vector3 axis);
            angle %= 360f;
            angle = angle > 180f ? angle - 360f : angle;
            return axis * angle;
        }

        // Called once per frame for each playable property the PlayableObject is targeting
        public override void ProcessFrame(Playable playable, FrameData info, object playerData)
        {
            if (!firstFrameProcessed)
            {
                Initialize(playerData);
            }

            // Returns before touching the transform, so the part keeps following its own tracking.
            if (doNotOverride)
            {
                return;
            }

            // If no avatars have been assigned, return
            if (targetAvatar == null || bodyPartTransform == null) return;

            var heightOffset = 0.0f;
            var rotationOffset = Quaternion.identity;
            // Hand clips for remote or VR targets are raised by the head's local height and turned
            // by the head's yaw about root.up; if the head faces 30 degrees off the root's
            // forward, every clip pose is turned by that 30 degrees. Head and root must be
            // resolved on this path.
            if ((!targetIsLocal || isVRMode)
                && (BodyPart == Proto.Avatar.BodyPart.LeftHand || BodyPart == Proto.Avatar.BodyPart.RightHand))
            {
                heightOffset = head.localPosition.y;
                Vector3 rotationOffsetOnHeadForward = Vector3.ProjectOnPlane(head.forward, root.up);
                rotationOffset = Quaternion.AngleAxis(Vector3.SignedAngle(root.forward, rotationOffsetOnHeadForward, root.up), root.up);
            }

            var avatarOffset = Vector3.zero;
            var avatarRotationOffset = Quaternion.identity;
            // When the part sits under some transform other than the root, poses are moved into
            // the parent's space using the root's position in that space with its height dropped,
            // and the root's rotation relative to the parent.
            if (parent && parent != root)
            {
                avatarOffset = parent.InverseTransformPoint(root.position);
                avatarOffset.y = 0;
                avatarRotationOffset = Quaternion.Inverse(parent.rotation) * root.rotation;
            }

            var inputCount = playable.GetInputCount();

            var totalWeight = 0.0f;
            var accumulatedPosition = Vector3.zero;
            var accumulatedRotation = Vector3.zero;

            for (var i = 0; i < inputCount; ++i)
            {
                var weight = playable.GetInputWeight(i);
                // The clip type decides how its pose is computed; inputs of any other type add
                // neither pose nor weight.
                var behaviourType = playable.GetInput(i).GetPlayableType();

                // Transform clip
                if (behaviourType == typeof(TransformPlayableBehaviour))
                {
                    var behaviourPlayable = (ScriptPlayable<TransformPlayableBehaviour>)playable.GetInput(i);
                    var behaviour = behaviourPlayable.GetBehaviour();

                    var position = behaviour.Position;
                    position.y += heightOffset;
                    // Order of steps: height lift first, then head yaw, then the root rotation
                    // relative to the parent, then the root offset.
                    position = avatarRotationOffset * rotationOffset * position;
                    position += avatarOffset;

                    var rotation = behaviour.Rotation;
                    rotation = avatarRotationOffset * rotationOffset * rotation;

                    // Rotations are blended as weighted sums of their log vectors, not by slerp.
                    accumulatedPosition += position * weight;
                    accumulatedRotation += GetQuaternionLog(rotation) * weight;
                    totalWeight += weight;
                }
                // Parent constraint clip
                else if (behaviourType == typeof(ParentConstraintPlayableBehaviour))
                {
                    var behaviourPlayable = (ScriptPlayable<ParentConstraintPlayableBehaviour>)playable.GetInput(i);
                    var behaviour = behaviourPlayable.GetBehaviour();

                    // A clip whose target part is not found on the other avatar adds no weight, so
                    // the cached pose takes over its share.
                    if (otherAvatar != null && otherAvatar.TryGetBodyPart(behaviour.TargetBodyPart))
                    {
                        var otherBodyPart = otherAvatar.TryGetBodyPart(behaviour.TargetBodyPart).transform;

                        // Offsets are in the target part's local space; the result is converted
                        // into the parent's space, or left in world space when there is no parent.
                        var worldPosition = otherBodyPart.TransformPoint(behaviour.PositionOffset);
                        var position = parent ? parent.InverseTransformPoint(worldPosition) : worldPosition;

                        var worldRotation = otherBodyPart.rotation * Quaternion.Euler(behaviour.RotationOffset);
                        var rotation = Quaternion.Inverse(parent ? parent.rotation : Quaternion.identity) * worldRotation;

                        accumulatedPosition += position * weight;
                        accumulatedRotation += GetQuaternionLog(rotation) * weight;
                        totalWeight += weight;
                    }
                }
                // Aim constraint clip
                else if (behaviourType == typeof(AimConstraintPlayableBehaviour))
                {
                    var behaviourPlayable = (ScriptPlayable<AimConstraintPlayableBehaviour>)playable.GetInput(i);
                    var behaviour = behaviourPlayable.GetBehaviour();

                    if (otherAvatar != null && otherAvatar.TryGetBodyPart(behaviour.TargetBodyPart))
                    {
                        var otherBodyPart = otherAvatar.TryGetBodyPart(behaviour.TargetBodyPart).transform;

                        var t = behaviourPlayable.GetTime() / behaviourPlayable.GetDuration();
                        // Direction from the part's current local position to the target in parent
                        // space; aim clips keep the current position and supply only a rotation.
                        var position = (parent ? parent.InverseTransformPoint(otherBodyPart.position) : otherBodyPart.position) - bodyPartTransform.localPosition;
                        var rotation = Quaternion.LookRotation(position.normalized);

                        accumulatedPosition += bodyPartTransform.localPosition * weight;
                        accumulatedRotation += GetQuaternionLog(rotation) * weight;
                        totalWeight += weight;
                    }
                }
            }

            // Weight not covered by clips goes to the cached pose: one clip at weight 0.25 leaves
            // 0.75 for it, and clips summing to 1 leave it nothing.
            var cachedWeight = 1.0f - totalWeight;
            accumulatedPosition += cachedLocalPosition * cachedWeight;

            var log = GetQuaternionLog(cachedLocalRotation);
            accumulatedRotation += log * cachedWeight;

            // Reconstruct quaternion from averaged log
            float magnitude = accumulatedRotation.magnitude;
            // Rebuilds the quaternion from the log vector, using its length as the angle in
            // degrees and its direction as the axis; a zero vector gives a zero angle, which is
            // the identity.
            Vector3 axis = accumulatedRotation.normalized;
            Quaternion avgRotation = Quaternion.AngleAxis(magnitude, axis);

            bodyPartTransform.localPosition = accumulatedPosition;
            bodyPartTransform.localRotation = avgRotation;
        }
    }
}
