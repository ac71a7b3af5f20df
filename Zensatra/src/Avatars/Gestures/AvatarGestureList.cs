/*
 * Asset holding an inspector-filled array of gesture assets, with no behaviour of its own.
 */
using UnityEngine;

namespace Zensatra.Avatars.Gestures
{
    /// <summary>
    /// Collects gesture assets.
    /// </summary>
    [CreateAssetMenu(menuName = "Zensatra/Avatars/Gestures/Gesture List")]
    public class AvatarGestureList : ScriptableObject
    {
        public AvatarGestureAsset[] GestureAssets;
    }
}
