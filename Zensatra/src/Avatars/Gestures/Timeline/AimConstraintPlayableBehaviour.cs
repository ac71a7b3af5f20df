using UnityEngine;
using UnityEngine.Playables;

namespace Zensatra.Avatars.Gestures.Timeline
{
    /// <summary>
    /// Sets gaze target. Make sure to connect the target instance first by means of gesture converter.
    /// </summary>
    [System.Serializable]
    public class AimConstraintPlayableBehaviour : PlayableBehaviour
    {
        /// <summary>
        /// Body part the gaze or aim should point at.
        /// </summary>
        public Protocol.Proto.Avatar.BodyPart TargetBodyPart;
    }
}
