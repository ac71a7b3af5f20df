/*
 * Runs a VRIK solver by hand for one avatar and lets the poses of single body parts be written and
 * masked. SetType is called once with Consumer or Producer. It disables the VRIK component so that
 * its solver runs only through UpdateSolver, then registers with AvatarIKSystem, which is also
 * told on destroy and whenever an override changes. GetIKTransforms fills the bodyPartTransforms
 * cache that GetTransformMask and SetBodyPartPositionAndRotation read, so the mask lines up with
 * the transform array only after GetIKTransforms has run.
 */
using System;
using System.Collections.Generic;
using RootMotion.FinalIK;
using Zensatra.Avatars;
using Zensatra.Avatars.Behaviours;
using Zensatra.Protocol.Proto;
using UnityEngine;
using System.Linq;
using Avatar = Zensatra.Avatars.Avatar;
using BodyPart = Zensatra.Protocol.Proto.Avatar.BodyPart;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Systems.IK
{
    [RequireComponent(typeof(Zensatra.Avatars.Avatar))]
    public class AvatarIK : MonoBehaviour
    {
        public bool HasOverride => hasOverride;
        
        public enum AvatarIKType {
            None,
            Consumer,
            Producer
        }

        public uint ClientId { get; private set; }

        public AvatarIKType Type { get; private set; }

        private Zensatra.Avatars.Avatar avatar;
        private VRIK vrik;
        private IKSolver solver;

        /// <summary>
        /// Both arrays have one slot per BodyPart value and are indexed by (int)bodyPart, which
        /// relies on the enum values running from zero without gaps.
        /// </summary>
        private Transform[] bodyPartTransforms = new Transform[Enum.GetValues(typeof(BodyPart)).Length];
        private bool[] consumerOverrides = new bool[Enum.GetValues(typeof(BodyPart)).Length];
        /// <summary>
        /// True while at least one entry of consumerOverrides is set; SetBodyPartOverride keeps it
        /// in step.
        /// </summary>
        private bool hasOverride = false;

        private void Awake() {
            avatar = GetComponent<Zensatra.Avatars.Avatar>();
        }

        private void OnDestroy() {
            AvatarIKSystem.Remove(this);
        }

        public Transform[] GetIKTransforms()
        {
            var transforms = new List<Transform>();
            
            // The result lists body-part transforms first, in enum order, then the non-null VRIK
            // reference transforms; GetTransformMask builds its flags in the same order.
            foreach (BodyPart bodyPart in Enum.GetValues(typeof(BodyPart)))
            {
                var bpt = avatar.TryGetBodyPart(bodyPart);
                if (bpt != null)
                {
                        var behaviour = bpt.GetComponent<TransformBehaviour>();
                        if (behaviour)
                        {
                            // Only parts that carry a TransformBehaviour are cached and returned,
                            // and that behaviour is switched off once the part is collected.
                            bodyPartTransforms[(int)bodyPart] = bpt.transform;
                            transforms.Add(bpt.transform);
                            behaviour.enabled = false;
                        }
                }
                else
                {
                    bodyPartTransforms[(int)bodyPart] = null;
                }
            }

            // This uses vrik, which SetType assigns, so it must not run before SetType has
            // succeeded.
            transforms.AddRange(vrik.references.GetTransforms().Where(t => t != null));
            
            return transforms.ToArray();
        }

        public bool[] GetTransformMask()
        {
            var mask = new List<bool>();
            var hasSetFalse = false;
            // This adds entries only for parts that GetIKTransforms added, so the two arrays
            // line up.
            foreach (BodyPart bodyPart in Enum.GetValues(typeof(BodyPart))) {
                bool mod = consumerOverrides[(int)bodyPart];
                if(mod) {
                    // An override on any part, even one without a cached transform, makes every
                    // VRIK reference entry below false.
                    hasSetFalse = true;
                }
                if (bodyPartTransforms[(int)bodyPart] == null) {
                    continue;
                }
                mask.Add(!mod);
            }

            // Example: with three cached parts, the second overridden, and five non-null
            // references, the mask is true, false, true, then five false.
            var extraTransforms = vrik.references.GetTransforms().Count(t => t != null);
            for(var i = 0; i < extraTransforms; i++) {
                mask.Add(!hasSetFalse);
            }

            return mask.ToArray();
        }

        public void SetType(AvatarIKType type, uint clientId = 0)
        {
            if (type == AvatarIKType.None) {
                Debug.LogError("AvatarIK::SetType: This behaviour does not support AvatarIKType.None!");
                return;
            }

            // Type can be set only once; a second call logs and leaves Type and ClientId as they
            // were.
            if (Type != AvatarIKType.None)
            {
                Debug.LogError("AvatarIK::SetType: This behaviour does not support AvatarIKType redefinition!");
                return;
            }

            Type = type;
            ClientId = clientId;

            vrik = GetComponent<VRIK>();
            // Without a VRIK the component destroys itself; Type and ClientId are already set by
            // then, and it is never registered.
            if (vrik == null)
            {
                Destroy(this);
                return;
            }
            solver = vrik.GetIKSolver();
            // Disabled so that VRIK's solver does not run on its own; UpdateSolver runs it
            // instead.
            vrik.enabled = false;

            AvatarIKSystem.Add(this);
        }

        public void UpdateSolver()
        {
            // FixTransforms returns the solver's bones to their initial state before Update
            // solves, so each solve starts from that pose and not from the last result.
            solver.FixTransforms();
            solver.Update();
        }

        public void SetBodyPartPositionAndRotation(int bodyPartIndex, Vector3 position, Quaternion rotation) {
            // Indices past the end and parts without a cached transform are ignored, and the pose
            // is applied in world space.
            if (bodyPartIndex < bodyPartTransforms.Length) {
                if (bodyPartTransforms[bodyPartIndex]) {
                    bodyPartTransforms[bodyPartIndex].position = position;
                    bodyPartTransforms[bodyPartIndex].rotation = rotation;
                }
            }
        }

        public void SetBodyPartOverride(int bodyPartIndex, bool value)
        {
            consumerOverrides[bodyPartIndex] = value;
            // The system is notified before hasOverride is recomputed below, so reading
            // HasOverride during that call gives the previous value.
            AvatarIKSystem.UpdateMask(this);

            // When no override was set, the new value is simply copied. Setting true while already
            // true changes nothing. Clearing one while hasOverride is true rescans every part:
            // clearing the only set part gives false, while clearing one of two keeps it true.
            if (!hasOverride)
            {
                hasOverride = value;
            }
            else if (!value)
            {
                var noOverrides = true;
                foreach (BodyPart bodyPart in Enum.GetValues(typeof(BodyPart))) {
                    if (consumerOverrides[(int)bodyPart])
                    {
                        noOverrides = false;
                        break;
                    }
                }

                hasOverride = !noOverrides;
            }
        }

        public bool GetBodyPartOverride(int bodyPartIndex)
        {
            return consumerOverrides[bodyPartIndex];
        }
    
        public TwistRelaxer[] GetTwistRelaxers()
        {
            // Includes TwistRelaxers on this object and on its active children.
            return GetComponentsInChildren<TwistRelaxer>();
        }
    }
}
