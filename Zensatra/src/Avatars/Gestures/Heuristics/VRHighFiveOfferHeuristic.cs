/*
 * Decides whether the local avatar answers a remote high five. Each call measures palm speed from
 * the previous call's position and turns it into allowed tilt and roll deviations through two
 * curves. It passes these, together with the palm axes, to the pre-offer gate. Only when the hand
 * moves faster than triggerVelocityThreshold does it search nearby remotes that are playing a
 * gesture listed in its responses with the matching palm close enough; slower hands simply
 * continue.
 */
using System.Linq;
using Zensatra.Managers;
using Zensatra.Protocol.Proto;
using Zensatra.Systems.Avatar;
using UnityEngine;
using UnityInput = UnityEngine.Input;
using UnityEngine.Serialization;
using UnityEngine.XR.Interaction.Toolkit;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Avatars.Gestures.Heuristics
{
    [CreateAssetMenu(fileName = "VRHighFiveOfferHeuristic", menuName = "Zensatra/Avatars/Gestures/Heuristics/VR/VRHighFiveOfferHeuristic")]
    public class VRHighFiveOfferHeuristic : AvatarGestureHeuristic
    {
        [Tooltip("How far to search for candidates and their gesture.")]
        [SerializeField]
        private float maxCandidateDistance = 2f;
        [Tooltip("Maximum angle from local to candidate.")]
        [SerializeField]
        private float maxCandidateAngle = 30;
        [Tooltip("Minimum velocity needed to be able to trigger the gesture, otherwise the gesture can only respond.")]
        [SerializeField]
        private float triggerVelocityThreshold = 0.005f;
        [Tooltip("Minimum distance between palms in to trigger the gesture.")]
        [SerializeField]
        private float triggerDistanceThreshold = 0.05f;
        /// <summary>
        /// Evaluated at the current palm speed, so the allowed tilt follows the curve as the hand
        /// speeds up or slows down.
        /// </summary>
        [Tooltip("This animation curve plots the current hand velocity (X-axis) to the maximum tilt deviation (Y-axis) from the Vector.up axis for the fingers.")]
        [SerializeField]
        [FormerlySerializedAs("deviationCurve")]
        private AnimationCurve tiltDeviationCurve;
        [Tooltip("This animation curve plots the current hand velocity (X-axis) to the maximum roll deviation (X-axis) from the Vector.up axis for the fingers.")]
        [SerializeField]
        private AnimationCurve rollDeviationCurve;
        
        [SerializeField]
        private Zensatra.Protocol.Proto.Avatar.BodyPart handedness;
        private Avatar avatar;
        private Transform palm;
        private Vector3 prevPalmPosition;
        
        public override HeuristicResult Execute()
        {
            var isLeftHand = handedness == Zensatra.Protocol.Proto.Avatar.BodyPart.LeftHand;
            
            if (avatar != Avatars.Local)
            {
                avatar = Avatars.Local;
                UpdateHand(avatar, handedness, ref palm);
            }

            var currPalmPosition = palm.position;
            var handSpeed = ((prevPalmPosition - currPalmPosition) / Time.deltaTime).magnitude;
            // Stored before the gate, so the speed stays continuous even across calls that stop.
            prevPalmPosition = currPalmPosition;
            
            // For example, a palm moving 0.002 in a 0.02 s frame has a speed of 0.1, and each
            // curve is sampled at x = 0.1.
            var maxTiltDeviation = tiltDeviationCurve.Evaluate(handSpeed);
            var maxRollDeviation = rollDeviationCurve.Evaluate(handSpeed);
            
            if (VRHighFivePreOfferHeuristic.Execute(isLeftHand, palm.forward, palm.up, palm.right, maxTiltDeviation, maxRollDeviation) == false)
                return HeuristicResult.Stop();
            
            if (handSpeed > triggerVelocityThreshold)
            {
                foreach (var proximity in Systems.AvatarLODSystem.Proximities)
                {
                    // The loop breaks at the first entry beyond range, treating the list as sorted
                    // by distance.
                    if (proximity.distanceToLocal > maxCandidateDistance)
                        break;
                    
                    if(proximity.angleToLocal > maxCandidateAngle)
                        continue;
                    
                    // A prefilter that skips remotes whose palms are both far from the local hand
                    // before their gesture is queried.
                    if(!EitherPalmBelowThreshold(proximity, isLeftHand, triggerDistanceThreshold))
                        continue;
                
                    var clientId = proximity.clientId;
                    if(AvatarGestureSystem.TryGetPlayingGesture(clientId, out var remoteGesture, out var isVRMode) == false)
                        continue;

                    // Gesture names ending in L select the remote left palm; any other name
                    // selects the right palm.
                    var isRemoteLeftHand = remoteGesture.EndsWith("L");
                    foreach (var response in responses)
                    {
                        // Re-checks only the palm named by the remote gesture, and the response
                        // Value must equal that gesture exactly.
                        if (response.Value.Equals(remoteGesture) &&
                            PalmBelowThresHold(proximity, isLeftHand, isRemoteLeftHand, triggerDistanceThreshold))
                        {
                            return HeuristicResult.Play(response.Key, clientId, isVRMode);
                        }
                    }
                }
            }
            
            return HeuristicResult.Continue();
        }

        /// <summary>
        /// True when either remote palm, left or right, is within the threshold of the local hand.
        /// </summary>
        private static bool EitherPalmBelowThreshold(Systems.AvatarLODSystem.AvatarLODData proximity, bool leftHand, float threshold)
        {
            return PalmBelowThresHold(proximity, leftHand, true, threshold) ||
                   PalmBelowThresHold(proximity, leftHand, false, threshold);
        }

        /// <summary>
        /// Picks the distance field by the local and remote hand flags: left with left uses
        /// llPalmDistance, local right with remote left uses rlPalmDistance, local left with remote
        /// right uses lrPalmDistance, and right with right uses rrPalmDistance. A remote hand that
        /// is not visible always gives false. For example, with the remote left hand visible, the
        /// local right hand and an rlPalmDistance of 0.03 against a threshold of 0.05, it returns
        /// true.
        /// </summary>
        private static bool PalmBelowThresHold(Systems.AvatarLODSystem.AvatarLODData proximity, bool localLeft, bool remoteLeft, float threshold)
        {
            if (remoteLeft && proximity.leftHandVisible)
            {
                if (localLeft && proximity.llPalmDistance <= threshold)
                    return true;

                if (!localLeft && proximity.rlPalmDistance <= threshold)
                    return true;
            }
            else if (!remoteLeft && proximity.rightHandVisible)
            {
                if (localLeft && proximity.lrPalmDistance <= threshold)
                    return true;

                if (!localLeft && proximity.rrPalmDistance <= threshold)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Finds the palm among the body part's children when the local avatar changes; a missing
        /// body part leaves the field unchanged, without logging.
        /// </summary>
        private static void UpdateHand(Avatar avatar, Zensatra.Protocol.Proto.Avatar.BodyPart bodyPart, ref Transform palm)
        {
            var part = avatar.TryGetBodyPart(bodyPart);
            if (part)
            {
                var def = part.GetComponentInChildren<AvatarHandDefinition>();
                if (def == false || !def.TryGetPart(AvatarHandDefinition.HandPart.Palm, out palm))
                {
                    Debug.LogError("VRHighFiveOfferHeuristic::UpdateHand: Palm not found!");
                }
            }
        }
    }
}
