/*
 * Decides whether the configured hand is raised for a high five, playing offerGestureName when it
 * is and stopping otherwise. The palm transform is found once per local avatar and kept until
 * Avatars.Local changes. All pose tests live in the static Execute, which reads no instance state,
 * so VRHighFiveOfferHeuristic can run the same tests with limits from its speed curves instead of
 * these fixed fields.
 */
using System.Linq;
using Zensatra.Avatars;
using Zensatra.Avatars.Gestures.Heuristics;
using Zensatra.Managers;
using Zensatra.Protocol.Proto;
using Zensatra.Systems.Avatar;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.XR.Interaction.Toolkit;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Avatars.Gestures.Heuristics
{
    [CreateAssetMenuAttribute(fileName = "VRHighFivePreOfferHeuristic", menuName = "Zensatra/Avatars/Gestures/Heuristics/VR/VRHighFivePreOfferHeuristic")]
    public class VRHighFivePreOfferHeuristic : AvatarGestureHeuristic
    {
        /// <summary>
        /// Compared against 1 minus the sine of the angle between world up and a palm axis, so 0
        /// demands that the axis be exactly level and 1 accepts any angle.
        /// </summary>
        [Range(0, 1)]
        [Tooltip("Maximum deviation in hand tilt from completely upright position.")]
        [SerializeField]
        [FormerlySerializedAs("maxFingersUpDeviation")]
        private float maxTiltDeviation = 0.25f;
        [Range(0, 1)]
        [Tooltip("Maximum deviation in hand roll from completely upright position.")]
        [SerializeField]
        private float maxRollDeviation = 0.25f;
        [SerializeField]
        private Zensatra.Protocol.Proto.Avatar.BodyPart handedness;
        [SerializeField]
        private string offerGestureName;
        private Avatar avatar;
        private Transform palm;

        public override HeuristicResult Execute()
        {
            if (avatar != Avatars.Local)
            {
                avatar = Avatars.Local;
                UpdateHand(avatar, handedness, ref palm);
            }

            bool isLeftHand = handedness == Zensatra.Protocol.Proto.Avatar.BodyPart.LeftHand;
            if (Execute(isLeftHand, palm.forward, palm.up, palm.right, maxTiltDeviation, maxRollDeviation))
            {
                return HeuristicResult.Play(offerGestureName);
            }

            return HeuristicResult.Stop();
        }

        /// <summary>
        /// If the body part or its hand definition is missing, palm keeps its previous value; the
        /// second case also logs an error.
        /// </summary>
        private static void UpdateHand(Avatar avatar, Zensatra.Protocol.Proto.Avatar.BodyPart bodyPart, ref Transform palm)
        {
            var part = avatar.TryGetBodyPart(bodyPart);
            if (part)
            {
                var def = part.GetComponentInChildren<AvatarHandDefinition>();
                if (def == false || !def.TryGetPart(AvatarHandDefinition.HandPart.Palm, out palm))
                {
                    Debug.LogError("FistBumpOfferHeuristic::UpdateHand: Palm not found!");
                }
            }
        }

        /// <summary>
        /// Checks run in order and the first failing one returns false: hand visible, no controller
        /// button pressed, palm forward pointing upward, then tilt and roll within their limits.
        /// </summary>
        public static bool Execute(bool isLeftHand, Vector3 palmForward, Vector3 palmUp, Vector3 palmRight, float maxTiltDeviation, float maxRollDeviation)
        {
            if (HeuristicUtils.IsHandVisible(isLeftHand) == false)
                return false;
            
            if (HeuristicUtils.AnyVRControllerButton(isLeftHand))
                return false;
            
            // The palm forward must point at least partly upward. A horizontal palm, with a dot of
            // 0, is rejected.
            if (Vector3.Dot(Vector3.up, palmForward) <= 0)
                return false;
            
            // For unit vectors, the cross product's size is the sine of the angle to up. With palm
            // up level this gives 1 and a deviation of 0, and with palm up tilted 60 degrees from
            // level the sine is 0.5, giving 0.5, which is over the 0.25 default.
            var slice = Vector3.Cross(Vector3.up, palmUp);
            var deviation = 1 - slice.magnitude;
            // The limit comparisons use >, so a deviation exactly equal to the limit passes.
            if (deviation > maxTiltDeviation)
                return false;
            
            // The same test on palm.right measures roll.
            slice = Vector3.Cross(Vector3.up, palmRight);
            // For example, palm right tilted 30 degrees from level is 60 degrees from up; the sine
            // is about 0.87, giving a deviation of about 0.13, within the 0.25 default.
            deviation = 1 - slice.magnitude;
            if (deviation > maxRollDeviation)
                return false;

            return true;
        }
    }
}
