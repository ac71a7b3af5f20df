using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Zensatra.Avatars.Gestures.Timeline
{
    /// <summary>
    /// Clip driving playable asset of a trigger audio event gesture behaviour.
    /// </summary>
    [System.Serializable]
    public class TriggerAudioEventClip : PlayableAsset, ITimelineClipAsset
    {
        /// <summary>
        /// Template holding the event names that are cloned into each playable.
        /// </summary>
        public TriggerAudioEventPlayableBehaviour template = new TriggerAudioEventPlayableBehaviour();

        /// <summary>
        /// No caps, because an audio trigger is a discrete event with no blending or looping.
        /// </summary>
        public ClipCaps clipCaps => ClipCaps.None;

        /// <summary>
        /// Creates the playable asset.
        /// </summary>
        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
        {
            ScriptPlayable<TriggerAudioEventPlayableBehaviour> playable = ScriptPlayable<TriggerAudioEventPlayableBehaviour>.Create(graph, template);
            TriggerAudioEventPlayableBehaviour clone = playable.GetBehaviour();

            return playable;
        }
    }
}
