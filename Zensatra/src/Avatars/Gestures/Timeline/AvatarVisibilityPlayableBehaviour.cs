using UnityEngine;
using UnityEngine.Playables;

namespace Zensatra.Avatars.Gestures.Timeline
{
    /// <summary>
    /// Changes the visibility of an avatar by modulating the numberof body parts which are visible.
    /// </summary>
    [System.Serializable]
    public class AvatarVisibilityPlayableBehaviour : PlayableBehaviour
    {
        /// <summary>
        /// How much of the avatar is visible, expressed as a float weight.
        /// </summary>
        public float Visibility = 0;
    }
}
