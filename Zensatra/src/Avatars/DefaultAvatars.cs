/*
 * Menu-creatable ScriptableObject asset holding an array of avatar configurator presets.
 */
using UnityEngine;

namespace Zensatra.Avatars
{
    [CreateAssetMenu(menuName = "Zensatra/Avatars/Default Avatar List")] 
    public class DefaultAvatars : ScriptableObject
    {
        public AvatarConfiguratorPreset[] DefaultPresets;
    }
}
