/*
 * Asset holding one AvatarColors value, which can be created from the Create menu under the
 * avatars path.
 */
using UnityEngine;

namespace Zensatra.Avatars
{
    [CreateAssetMenu(menuName = "Zensatra/Avatars/Default Color Config")]
    public class AvatarConfiguratorDefaultColors : ScriptableObject
    {
        public AvatarColors DefaultColors;
    }
}
