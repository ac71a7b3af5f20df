using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Zensatra.Avatars.Gestures.Timeline
{
    /// <summary>
    /// Clip driving playable asset of an avatar hand gesture gesture behaviour.
    /// </summary>
    [System.Serializable]
    public class HandGestureClip : PlayableAsset, ITimelineClipAsset
    {
        /// <summary>
        /// Template holding the hand gesture that is cloned into each playable.
        /// </summary>
        public HandGesturePlayableBehaviour template = new HandGesturePlayableBehaviour();

        /// <summary>
        /// No caps, so hand gesture clips cannot blend, loop or be time-scaled.
        /// </summary>
        public ClipCaps clipCaps => ClipCaps.None;

        /// <summary>
        /// Creates the playable asset.
        /// </summary>
        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
        {
            ScriptPlayable<HandGesturePlayableBehaviour> playable = ScriptPlayable<HandGesturePlayableBehaviour>.Create(graph, template);
            HandGesturePlayableBehaviour clone = playable.GetBehaviour();

            return playable;
        }
    }
}
