/*
 * Decides on each call whether the local avatar should answer a remote fist bump with one of its
 * configured responses. It refreshes the tracked knuckle when the local avatar changes, then
 * requires the pre-offer gate to pass, or else it stops. For each response it looks for a nearby
 * remote client already playing the matching gesture and finds that client's knuckle. It plays the
 * response only when both knuckles are close, roughly face each other and the local hand is
 * moving. Otherwise it stores the knuckle position for the next speed measurement and continues.
 */
using Zensatra.Avatars.Gestures.Heuristics;
using Zensatra.Managers;
using Zensatra.Protocol.Proto;
using Zensatra.Systems.Avatar;
using UnityEngine;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Avatars.Gestures.Heuristics
{
    [CreateAssetMenu(fileName = "VRFistBumpOfferHeuristic", menuName = "Zensatra/Avatars/Gestures/Heuristics/VR/VRFistBumpOfferHeuristic")]
    public class VRFistBumpOfferHeuristic : AvatarGestureHeuristic
    {
        [SerializeField]
        private Zensatra.Protocol.Proto.Avatar.BodyPart handedness;
        [Tooltip("Maximum angle from local to candidate.")]
        [SerializeField]
        private float maxCandidateAngle = 30;
        /// <summary>
        /// Used as an upper bound: the distance between the two knuckles must be at or below it.
        /// </summary>
        [Tooltip("Minimum distance between knuckles in to trigger (VR only).")]
        [SerializeField]
        private float maxKnucklesDistance = 0.05f;
        [Tooltip("How far to search for candidates and their gesture.")]
        [SerializeField]
        private float maxCandidateDistance = 2;
        /// <summary>
        /// Compared against the sum of both knuckle angles, not against each angle alone.
        /// </summary>
        [Tooltip("Maximum combined angle between knucles (VR only).")]
        [SerializeField]
        private float maxCombineKnucklesdAngle = 50;
        [Tooltip("Maximum amount of candidates for gesture.")]
        [SerializeField]
        private int maxCandidateCount = 5;
        private Avatar avatar;
        [Tooltip("Minimum local knuckles velocity in to trigger (VR only).")]
        [SerializeField]
        private float minKnuckleVelocity = 0.005f;
        private Vector3 prevKnucklePosition;
        private Transform knuckle;

        /// <summary>
        /// Scans only the first maxCandidateCount proximity entries, skipping those too far away or
        /// at too wide an angle, and returns the first client whose playing gesture equals
        /// responseTo. A null responseTo never matches. When it returns false, the outputs keep
        /// their defaults of 0, null and false.
        /// </summary>
        private bool FindResponseTargetInternal(string responseTo, out uint clientId, out string remoteGesture, out bool isVRMode)
        {
            clientId = 0;
            remoteGesture = null;
            isVRMode = false;

            var proximities = Systems.AvatarLODSystem.Proximities;

            for (int i = 0, length = Mathf.Min(maxCandidateCount, proximities.Length); i < length; i++)
            {
                var proximity = proximities[i];

                if (proximity.distanceToLocal > maxCandidateDistance ||
                    proximity.angleToLocal > maxCandidateAngle)
                    continue;

                if (AvatarGestureSystem.TryGetPlayingGesture(proximity.clientId, out var gesture, out var vrMode) &&
                    responseTo?.Equals(gesture) == true)
                {
                    clientId = proximity.clientId;
                    remoteGesture = gesture;
                    isVRMode = vrMode;
                    return true;
                }
            }

            return false;
        }

        public override HeuristicResult Execute()
        {
            if (avatar != Avatars.Local)
            {
                avatar = Avatars.Local;
                // The knuckle is looked up only when the local avatar changes, not on every call.
                UpdateHand(avatar, handedness, ref knuckle);
            }

            if (VRFistBumpPreOfferHeuristic.Execute(handedness == Zensatra.Protocol.Proto.Avatar.BodyPart.LeftHand) == false)
                return HeuristicResult.Stop();

            if (responses != null)
                foreach (var response in responses)
                {
                    if (FindResponseTargetInternal(response.Value, out var clientId, out var remoteGesture, out var isVRMode))
                    {
                        // Gesture names ending in R map to the remote right hand; any other name
                        // maps to the left.
                        var remoteBodyPart =
                            remoteGesture.EndsWith("R") ? Zensatra.Protocol.Proto.Avatar.BodyPart.RightHand : Zensatra.Protocol.Proto.Avatar.BodyPart.LeftHand;

                        if (ZensatraManager<RemoteClients>.Instance.Clients.TryGetValue(clientId, out var target))
                        {
                            var candidatePart = target.TryGetBodyPart(remoteBodyPart);
                            var candidate = candidatePart ? candidatePart.transform : null;

                            if (candidate)
                            {
                                var handDef = candidate.GetComponent<AvatarHandDefinition>();

                                if (handDef &&
                                    handDef.TryGetPart(AvatarHandDefinition.HandPart.Knuckle, out var knuckles))
                                {
                                    var distance = Vector3.Distance(knuckle.position, knuckles.position);
                                    // Each angle measures how far one knuckle's forward direction
                                    // points away from the other knuckle; for example, 20 and 25
                                    // degrees sum to 45, which is within the default 50.
                                    var knuckleAngle = Vector3.Angle(knuckles.position - knuckle.position, knuckle.forward);
                                    var candidateAngle = Vector3.Angle(knuckle.position - knuckles.position, knuckles.forward);
                                    // Speed in units per second from the position stored at the
                                    // end of the last call that continued; moving 0.001 in a 0.016
                                    // s frame gives 0.0625, above the default 0.005.
                                    var velocity = ((prevKnucklePosition - knuckle.position) / Time.deltaTime).magnitude;
                                    
                                    if (distance <= maxKnucklesDistance 
                                        && knuckleAngle + candidateAngle <= maxCombineKnucklesdAngle
                                        && velocity >= minKnuckleVelocity)
                                    {
                                        return HeuristicResult.Play(response.Key, clientId, isVRMode);
                                    }
                                }
                            }
                        }
                    }
                }

            // Reached only when nothing played, because Stop and Play return earlier and so leave
            // the stored position unrefreshed.
            if (knuckle)
                prevKnucklePosition = knuckle.position;

            return HeuristicResult.Continue();
        }

        /// <summary>
        /// Searches the body part's children for a hand definition and writes its knuckle into the
        /// ref field; a missing body part leaves the field as it was, without logging.
        /// </summary>
        private static void UpdateHand(Avatar avatar, Zensatra.Protocol.Proto.Avatar.BodyPart bodyPart, ref Transform knuckles)
        {
            var part = avatar.TryGetBodyPart(bodyPart);
            if (part)
            {
                var def = part.GetComponentInChildren<AvatarHandDefinition>();
                if (def == false || !def.TryGetPart(AvatarHandDefinition.HandPart.Knuckle, out knuckles))
                {
                    Debug.LogError("FistBumpOfferHeuristic::UpdateHand: Knuckles not found!");
                }
            }
        }
    }
}
