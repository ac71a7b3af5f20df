using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Zensatra.Avatars.Gestures.Timeline
{
    /// <summary>
    /// Clip driving playable asset of an haptic feedback gesture behaviour.
    /// </summary>
    [System.Serializable]
    public class HapticsClip : PlayableAsset, ITimelineClipAsset
    {
        /// <summary>
        /// Template holding the amplitude that is cloned into each playable.
        /// </summary>
        public HapticsPlayableBehaviour template = new HapticsPlayableBehaviour();

        /// <summary>
        /// All clip caps are enabled, including blending, looping, speed and extrapolation.
        /// </summary>
        public ClipCaps clipCaps => ~ClipCaps.None;

        /// <summary>
        /// Creates the playable asset.
        /// </summary>
        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
        {
            ScriptPlayable<HapticsPlayableBehaviour> playable = ScriptPlayable<HapticsPlayableBehaviour>.Create(graph, template);
            HapticsPlayableBehaviour clone = playable.GetBehaviour();

            return playable;
        }
    }
}
