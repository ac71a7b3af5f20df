using Zensatra.Avatars;
using Newtonsoft.Json.Utilities;
using UnityEngine;

namespace Zensatra.Utils
{
    /// <summary>
    /// Lists built through reflection may lose their constructors under ahead-of-time stripping;
    /// these calls keep the listed element types usable for JSON.
    /// </summary>
    public class AotTypeEnforcer : MonoBehaviour
    {
        /// <summary>
        /// Ensure list constructors for these types are kept in AOT builds
        /// </summary>
        public void Awake()
        {
            AotHelper.EnsureList<AvatarConfiguration.AvatarConfigColor>();
            AotHelper.EnsureList<AvatarConfiguration.AvatarConfigAsset>();
            AotHelper.EnsureList<AvatarConfiguration.AvatarConfigShapeJoint>();
            AotHelper.EnsureList<AvatarConfiguration.AvatarConfigBlendShape>();
            AotHelper.EnsureList<float>();
        }
    }
}
