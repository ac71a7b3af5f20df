using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Zensatra.Avatars.Gestures.Timeline
{
    /// <summary>
    /// Clip driving playable asset of a trigger particle effect gesture behaviour..
    /// </summary>
    [System.Serializable]
    public class TriggerParticleEffectClip : PlayableAsset, ITimelineClipAsset
    {
        /// <summary>
        /// Template holding the effect settings that are cloned into each playable.
        /// </summary>
        public TriggerParticleEffectPlayableBehaviour template = new TriggerParticleEffectPlayableBehaviour();

        /// <summary>
        /// No caps, because a particle trigger is a discrete event with no blending.
        /// </summary>
        public ClipCaps clipCaps => ClipCaps.None;

        /// <summary>
        /// Creates the playable asset.
        /// </summary>
        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
        {
            ScriptPlayable<TriggerParticleEffectPlayableBehaviour> playable = ScriptPlayable<TriggerParticleEffectPlayableBehaviour>.Create(graph, template);
            TriggerParticleEffectPlayableBehaviour clone = playable.GetBehaviour();

            return playable;
        }
    }
}
