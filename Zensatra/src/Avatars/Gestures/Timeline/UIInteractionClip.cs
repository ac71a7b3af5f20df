using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Zensatra.Avatars.Gestures.Timeline
{
    /// <summary>
    /// Clip driving playable asset of an UI interaction gesture behaviour.
    /// </summary>
    [System.Serializable]
    public class UIInteractionClip : PlayableAsset, ITimelineClipAsset
    {
        /// <summary>
        /// Template holding the interactable weight that is cloned into each playable.
        /// </summary>
        public UIInterctionPlayableBehaviour template = new UIInterctionPlayableBehaviour();

        /// <summary>
        /// All caps are enabled so the interactable weight can blend between clips.
        /// </summary>
        public ClipCaps clipCaps => ~ClipCaps.None;

        /// <summary>
        /// Creates the playable asset.
        /// </summary>
        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
        {
            ScriptPlayable<UIInterctionPlayableBehaviour> playable = ScriptPlayable<UIInterctionPlayableBehaviour>.Create(graph, template);
            UIInterctionPlayableBehaviour clone = playable.GetBehaviour();

            return playable;
        }
    }
}
