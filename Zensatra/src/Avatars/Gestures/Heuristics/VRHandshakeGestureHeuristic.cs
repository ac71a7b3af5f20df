/*
 * Keeps a playing handshake alive while the local palm stays near the point where the pre-offer
 * heuristic started it, and stops once the palm drifts too far horizontally or vertically.
 */
using Zensatra.Avatars.Gestures.Heuristics;
using Zensatra.Systems;
using Zensatra.Managers;
using Zensatra.Protocol.Proto;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.Serialization;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Avatars.Gestures.Heuristics
{
    [CreateAssetMenu(fileName = "VRHandshakeGestureHeuristic", menuName = "Zensatra/Avatars/Gestures/Heuristics/VR/VRHandshakeGestureHeuristic")]
    public class VRHandshakeGestureHeuristic : AvatarGestureHeuristic
    {
        [SerializeField]
        private Zensatra.Protocol.Proto.Avatar.BodyPart handedness;
        [SerializeField]
        private float horizontalStopDistance;
        [FormerlySerializedAs("stopDistance")]
        [SerializeField]
        private float verticalStopDistance;
        private Avatar avatar;

        public override HeuristicResult Execute()
        {
            if (avatar != Avatars.Local)
            {
                avatar = Avatars.Local;
            }
            
            var localPalm = handedness == Zensatra.Protocol.Proto.Avatar.BodyPart.LeftHand
                ? AvatarLODSystem.LocalLeftPalmPosition
                : AvatarLODSystem.LocalRightPalmPosition;

            // Origin is the palm position stored when the handshake was triggered.
            var offsetPoint = VRHandshakeHeuristicData.Origin - localPalm;
            
            // Splits the offset into horizontal and vertical parts; for an offset of (0.3, 0.1,
            // 0.4), the horizontal magnitude is 0.5 and the vertical magnitude is 0.1.
            var horizontalSlicePalm = Vector3.ProjectOnPlane(offsetPoint, Vector3.up);
            var horizontalMagnitudePalm = horizontalSlicePalm.magnitude;
            var verticalMagnitudePalm = (offsetPoint - horizontalSlicePalm).magnitude;
            
            // Both limits are strict upper bounds, so if either is left at zero, every call stops.
            if(horizontalMagnitudePalm >= horizontalStopDistance || verticalMagnitudePalm >= verticalStopDistance)
            {
                return HeuristicResult.Stop();
            }
            return HeuristicResult.Continue();
        }
    }
}
