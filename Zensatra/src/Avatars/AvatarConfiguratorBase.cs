/*
 * A configurator asset used as an avatar base, adding three string fields named for the head and
 * both hands; AvatarAssetList keeps these in its Bases array.
 */
using UnityEngine;

namespace Zensatra.Avatars
{
    [CreateAssetMenu(menuName = "Zensatra/Avatars/Avatar Base")]
    public class AvatarConfiguratorBase : AvatarConfiguratorAsset
    {
        public string Head;
        public string LeftHand;
        public string RightHand;
    }
}
