/*
 * Decides whether the local avatar should start a handshake with a nearby remote client. Each call
 * publishes the local palm through VRHandshakeHeuristicData, passes the static Execute gate, and
 * then walks the proximity list for a remote whose same-side palm is within trigger distance. On a
 * hit it records the client and the palm origin in VRHandshakeHeuristicData, which
 * VRHandshakeGestureHeuristic later reads, and plays the first response. If there is no hit, it
 * stops.
 */
using System.Linq;
using UnityEngine;
using Zensatra.Managers;
using Zensatra.Protocol.Proto;
using Zensatra.Systems;
using Zensatra.Systems.Avatar;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Avatars.Gestures.Heuristics
{
    [CreateAssetMenuAttribute(fileName = "VRHandshakePreOfferHeuristic", menuName = "Zensatra/Avatars/Gestures/Heuristics/VRHandshakePreOfferHeuristic")]
    public class VRHandshakePreOfferHeuristic : AvatarGestureHeuristic
    {
        [Tooltip("How far we search for suitable avatars.")]
        [SerializeField]
        private float maxAvatarSearchDistance = 3.0f;
        [Tooltip("Maximum distance for a hand to be from our hand.")]
        [SerializeField]
        private float maxHandSearchDistance = 0.2f;
        [Tooltip("Maximum distance for a palms to be from a offering palm to trigger the gesture.")]
        [SerializeField]
        private float triggerDistance = 0.1f;
        [Tooltip("Lower lÃ­mit of the palm.forward angle. This is based on dot product between palm and Vector3.up.")]
        [SerializeField]
        private float lowerPalmThreshold = -0.8f;
        [Tooltip("Upper lÃ­mit of the palm.forward angle. This is based on dot product between palm and Vector3.up.")]
        [SerializeField]
        private float upperPalmThreshold = 0.6f;
        /// <summary>
        /// A per-client cooldown in seconds, measured against Time.time.
        /// </summary>
        [Tooltip("Delay between triggering a handshake for the same remote user.")]
        [SerializeField]
        private float reTriggerDelay = 0.6f;
        [SerializeField]
        private Zensatra.Protocol.Proto.Avatar.BodyPart handedness;

        private Avatar avatar;
        private Transform palm;
        /// <summary>
        /// The client and time of the last trigger, cleared to zero once its cooldown has passed.
        /// </summary>
        private uint prevTriggerId;
        private float prevTriggerTime;

        public override HeuristicResult Execute()
        {
            if (avatar != Avatars.Local)
            {
                avatar = Avatars.Local;
                UpdateHand(avatar, handedness, ref palm);
            }

            // Written on every call, so the shared data follows the current palm even when this
            // call stops.
            VRHandshakeHeuristicData.LocalPalm = palm;

            bool isUsingLeftHand = handedness == Zensatra.Protocol.Proto.Avatar.BodyPart.LeftHand;
            if (Execute(isUsingLeftHand, VRHandshakeHeuristicData.LocalPalm.forward, lowerPalmThreshold, upperPalmThreshold) == false)
            {
                return HeuristicResult.Stop();
            }
            
            foreach (var data in Systems.AvatarLODSystem.Proximities)
            {
                // If this one is too far away skip the rest as the list is already sorted
                if (data.distanceToLocal > maxAvatarSearchDistance)
                    break;
                
                // if this avatar doesn't have the hand visible, skip it
                var handVisible = isUsingLeftHand ? data.leftHandVisible : data.rightHandVisible;

                if (handVisible == false)
                    continue;
                
                // Uses the same-side palm distance: llPalmDistance for the left hand and
                // rrPalmDistance for the right.
                var distance = isUsingLeftHand ? data.llPalmDistance : data.rrPalmDistance;
                var clientId = data.clientId;

                if (distance > maxHandSearchDistance)
                    continue;
                
                // If this is the same avatar the gesture was triggered for, check so we don't retrigger it too soon
                if (clientId == prevTriggerId)
                {
                    // For example, a trigger at 10.0 s with the 0.6 s delay skips this client up
                    // to and including 10.6 s.
                    if (Time.time <= prevTriggerTime + reTriggerDelay)
                    {
                        continue;
                    }
                        
                    // After the cooldown the record is cleared, so later checks treat the client
                    // as fresh.
                    prevTriggerId = 0;
                    prevTriggerTime = 0;
                }

                // If the distance isn't within trigger distance, skip the rest as the list is already sorted
                if (distance >= triggerDistance)
                    break;

                // Only trigger for a remote that plays no gesture or one we respond to
                if (AvatarGestureSystem.TryGetPlayingGesture(clientId, out var remoteGesture, out var isVRMode) &&
                    responses.Values.Any(r => r.Equals(remoteGesture)) == false)
                    continue;
                
                // Starts the cooldown for this client before playing.
                prevTriggerId = clientId;
                prevTriggerTime = Time.time;

                VRHandshakeHeuristicData.TargetId = clientId;
                VRHandshakeHeuristicData.Origin = isUsingLeftHand ? AvatarLODSystem.LocalLeftPalmPosition : AvatarLODSystem.LocalRightPalmPosition;

                // Always plays the first response key, whichever remote gesture was matched.
                return HeuristicResult.Play(responses.Keys.FirstOrDefault(), clientId, isVRMode);
            }

            // Finding no target ends the heuristic with Stop rather than Continue.
            return HeuristicResult.Stop();
        }

        /// <summary>
        /// Finds the hand definition among the body part's children and writes its palm into the
        /// ref field; a missing body part leaves the field unchanged, without logging.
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
        /// Public and static, so it can be called without an instance. It fails if HeuristicUtils
        /// reports the hand as hidden, a controller button on that hand as pressed, or a grabbable
        /// object as nearby.
        /// </summary>
        public static bool Execute(bool isLeftHand, Vector3 palmForward, float lowerThreshold, float upperThreshold)
        {
            if (HeuristicUtils.IsHandVisible(isLeftHand) == false)
                return false;
            
            if (HeuristicUtils.AnyVRControllerButton(isLeftHand))
                return false;

            if (HeuristicUtils.GrabbableObjectNearby(isLeftHand))
                return false;
            
            // The palm must point neither too far down nor too far up. With the defaults of -0.8
            // and 0.6, a horizontal palm (dot 0) passes, while a palm facing straight up (dot 1)
            // or straight down (dot -1) fails. The lower bound is exclusive and the upper bound
            // inclusive.
            var dot = Vector3.Dot(Vector3.up, palmForward);
            if (dot <= lowerThreshold || dot > upperThreshold)
                return false;

            return true;
        }
    }
}
