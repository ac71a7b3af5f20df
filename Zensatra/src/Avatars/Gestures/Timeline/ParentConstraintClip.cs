using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Zensatra.Avatars.Gestures.Timeline
{
    /// <summary>
    /// Clip driving playable asset of a parent constraint gesture behaviour.
    /// </summary>
    [System.Serializable]
    public class ParentConstraintClip : PlayableAsset, ITimelineClipAsset
    {
        /// <summary>
        /// Template holding the target and offsets that are cloned into each playable.
        /// </summary>
        public ParentConstraintPlayableBehaviour template = new ParentConstraintPlayableBehaviour();

        /// <summary>
        /// Blending lets constraint weights cross-fade between overlapping clips.
        /// </summary>
        public ClipCaps clipCaps => ClipCaps.Blending;

        /// <summary>
        /// Creates the playable asset.
        /// </summary>
        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
        {
            ScriptPlayable<ParentConstraintPlayableBehaviour> playable = ScriptPlayable<ParentConstraintPlayableBehaviour>.Create(graph, template);
            ParentConstraintPlayableBehaviour clone = playable.GetBehaviour();

            return playable;
        }
    }
}
