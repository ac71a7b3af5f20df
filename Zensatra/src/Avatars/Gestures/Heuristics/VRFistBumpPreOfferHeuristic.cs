/*
 * Decides whether the configured hand should start offering a fist bump, playing offerGestureName
 * when the static check passes and stopping otherwise. The static check reads no instance state,
 * which lets VRFistBumpOfferHeuristic call it on every run as its gate.
 */
using Zensatra.Managers;
using Zensatra.Protocol.Proto;
using Zensatra.Systems.Avatar;
using UnityEngine;

namespace Zensatra.Avatars.Gestures.Heuristics
{
    [CreateAssetMenuAttribute(fileName = "VRFistBumpPreOfferHeuristic", menuName = "Zensatra/Avatars/Gestures/Heuristics/VR/VRFistBumpPreOfferHeuristic")]
    public class VRFistBumpPreOfferHeuristic : AvatarGestureHeuristic
    {
        [SerializeField]
        private Zensatra.Protocol.Proto.Avatar.BodyPart handedness;
        [SerializeField]
        private string offerGestureName;

        public override HeuristicResult Execute()
        {
            // Any handedness other than LeftHand is tested as the right hand.
            if (Execute(handedness == Zensatra.Protocol.Proto.Avatar.BodyPart.LeftHand))
            {
                return HeuristicResult.Play(offerGestureName);
            }

            return HeuristicResult.Stop();
        }

        /// <summary>
        /// Shared with the offer heuristic: true only when the hand is visible and its controller
        /// is held in a fist.
        /// </summary>
        public static bool Execute(bool isLeftHand)
        {
            if (HeuristicUtils.IsHandVisible(isLeftHand) == false)
                return false;

            if (HeuristicUtils.IsVRControllerInFist(isLeftHand) == false)
                return false;

            return true;
        }
    }
}
