using UnityEngine;
using UnityEngine.Playables;

namespace Zensatra.Avatars.Gestures.Timeline
{
    /// <summary>
    /// Adds parent constraint to: necklace, pocket, earning, nose ring, gem on forehead.
    /// </summary>
    [System.Serializable]
    public class ParentConstraintPlayableBehaviour : PlayableBehaviour
    {
        /// <summary>
        /// Body part the prop is attached to, offset by the position and rotation offsets.
        /// </summary>
        public Protocol.Proto.Avatar.BodyPart TargetBodyPart;
        public Vector3 PositionOffset = Vector3.zero;
        public Vector3 RotationOffset = Vector3.zero;
    }
}
