/*
 * Stores an avatar configuration together with extra tag text. AsBlueprint turns the configuration
 * into an AvatarFactory blueprint, choosing the blueprint type from ConfigVersion and serialising
 * the whole configuration to JSON with Newtonsoft.
 */
using System;
using Zensatra.Managers;
using Zensatra.Protocol.Proto;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Serialization;

namespace Zensatra.Avatars
{
    [CreateAssetMenu(menuName = "Zensatra/Avatars/Avatar Preset")]
    public class AvatarConfiguratorPreset : ScriptableObject
    {
        /// <summary>
        /// Lets assets saved under the old field name "configuration" still load into this field.
        /// </summary>
        [FormerlySerializedAs("configuration")]
        public AvatarConfiguration Configuration;

        [TextArea] public string AdditionalTags;

        public AvatarFactory.Blueprint AsBlueprint()
        {
            // Versions 1 and 2 produce the same JSON data and differ only in the blueprint type.
            switch (Configuration.ConfigVersion)
            {
                case 1:
                    return new AvatarFactory.Blueprint
                    {
                        Type = AvatarFactory.BlueprintType.v1,
                        Data = JsonConvert.SerializeObject(Configuration)
                    };
                case 2:
                    return new AvatarFactory.Blueprint
                    {
                        Type = AvatarFactory.BlueprintType.v2,
                        Data = JsonConvert.SerializeObject(Configuration)
                    };
                // Any other version, such as 0 or 3, yields type None with null Data, and no error
                // is logged.
                default:
                    return new AvatarFactory.Blueprint {Type = AvatarFactory.BlueprintType.None, Data = null};
            }
        }
    }
}
