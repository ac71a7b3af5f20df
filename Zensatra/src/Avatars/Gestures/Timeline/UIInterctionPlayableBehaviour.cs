using UnityEngine;
using UnityEngine.Playables;

namespace Zensatra.Avatars.Gestures.Timeline
{
    /// <summary>
    /// Modulates whether or not UI that's balled to the avatar's wrist can be interacted with.
    /// </summary>
    [System.Serializable]
    public class UIInterctionPlayableBehaviour : PlayableBehaviour
    {
        /// <summary>
        /// A float weight that sets whether the wrist UI can be interacted with.
        /// </summary>
        public float Interactable = 0;
    }
}
