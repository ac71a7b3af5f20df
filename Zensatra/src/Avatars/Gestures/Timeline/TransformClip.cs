using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Zensatra.Avatars.Gestures.Timeline
{
    /// <summary>
    /// Clip driving playable asset of a transform gesture behaviour.
    /// </summary>
    [System.Serializable]
    public class TransformClip : PlayableAsset, ITimelineClipAsset
    {
        /// <summary>
        /// Template holding the position and angles that are cloned into each playable.
        /// </summary>
        public TransformPlayableBehaviour template = new TransformPlayableBehaviour();

        /// <summary>
        /// All caps are enabled so that transform clips can blend and be time-scaled.
        /// </summary>
        public ClipCaps clipCaps => ~ClipCaps.None;

        /// <summary>
        /// Creates the playable asset.
        /// </summary>
        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
        {
            return ScriptPlayable<TransformPlayableBehaviour>.Create(graph, template);
        }
    }
}
