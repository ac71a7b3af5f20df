using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Zensatra.Avatars.Gestures.Timeline
{
    /// <summary>
    /// Clip driving playable asset of an avatar visibility gesture behaviour.
    /// </summary>
    [System.Serializable]
    public class AvatarVisibilityClip : PlayableAsset, ITimelineClipAsset
    {
        /// <summary>
        /// Template holding the visibility value that is cloned into each playable.
        /// </summary>
        public AvatarVisibilityPlayableBehaviour template = new AvatarVisibilityPlayableBehaviour();

        /// <summary>
        /// Blending lets visibility change smoothly across overlapping clips.
        /// </summary>
        public ClipCaps clipCaps => ClipCaps.Blending;

        /// <summary>
        /// Creates the playable asset.
        /// </summary>
        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
        {
            ScriptPlayable<AvatarVisibilityPlayableBehaviour> playable = ScriptPlayable<AvatarVisibilityPlayableBehaviour>.Create(graph, template);
            AvatarVisibilityPlayableBehaviour clone = playable.GetBehaviour();

            return playable;
        }
    }
}
