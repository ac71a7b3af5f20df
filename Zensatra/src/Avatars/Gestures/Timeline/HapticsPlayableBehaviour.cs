/*
 * Timeline behaviour holding only an Amplitude value, zero by default, with no playable callbacks
 * overridden.
 */
using UnityEngine;
using UnityEngine.Playables;

namespace Zensatra.Avatars.Gestures.Timeline
{
    /// <summary>
    /// Plays haptic feedback.
    /// </summary>
    [System.Serializable]
    public class HapticsPlayableBehaviour : PlayableBehaviour
    {
        public float Amplitude = 0;
    }
}
