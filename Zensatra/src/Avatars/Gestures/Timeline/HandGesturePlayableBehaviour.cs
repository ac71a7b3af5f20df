using UnityEngine;
using UnityEngine.Playables;

namespace Zensatra.Avatars.Gestures.Timeline
{
    /// <summary>
    /// Plays a hand gesture. This works with the tracking only.
    /// </summary>
    [System.Serializable]
    public class HandGesturePlayableBehaviour : PlayableBehaviour
    {
        /// <summary>
        /// Hand pose to apply while the clip is active.
        /// </summary>
        public Protocol.Proto.Avatar.HandGestureEvent.Types.HandGesture Gesture;
    }
}
