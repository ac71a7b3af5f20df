using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Zensatra.Avatars.Gestures.Timeline
{
    /// <summary>
    /// Clip driving playable asset of an aim constraint gesture behaviour.
    /// </summary>
    [System.Serializable]
    public class AimConstraintClip : PlayableAsset, ITimelineClipAsset
    {
        /// <summary>
        /// Serialised template whose field values are copied into each playable created from this
        /// clip.
        /// </summary>
        public AimConstraintPlayableBehaviour template = new AimConstraintPlayableBehaviour();

        /// <summary>
        /// Blending lets overlapping aim clips cross-fade.
        /// </summary>
        public ClipCaps clipCaps => ClipCaps.Blending;

        /// <summary>
        /// Creates the playable asset.
        /// </summary>
        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
        {
            ScriptPlayable<AimConstraintPlayableBehaviour> playable = ScriptPlayable<AimConstraintPlayableBehaviour>.Create(graph, template);
            AimConstraintPlayableBehaviour clone = playable.GetBehaviour();

            return playable;
        }
    }
}
