using UnityEngine;

namespace Zensatra.Avatars.Gestures
{
    /// <summary>
    /// Component attached to prefab gameobjects to restrict to a given avatar type.
    /// </summary>
    public class AvatarGestureProp : MonoBehaviour
    {
        /// <summary>
        /// Restricts this prop to one avatar type, along with the director it belongs to.
        /// </summary>
        public GestureAvatarType ConstrainToAvatarType;
        public AvatarGestureDirector Director;
    }
}
