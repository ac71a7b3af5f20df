/*
 * Describes one configurable avatar asset as editor data, with no behaviour of its own. The asset
 * holds a display name, a type string, a base prefab and a root joint name, plus named colour
 * options and named variants that each carry their own prefab. Base materials pair a Unity
 * material with colour and texture property names, and each material may have web URLs. Renderer
 * entries link a body part to a renderer name and a list of submesh material indices. The free
 * text fields (variant overrides, tags, info) and the Valid flag are stored as set in the editor.
 */
using System;
using Zensatra.Protocol.Proto;
using UnityEngine;
using Material = UnityEngine.Material;

namespace Zensatra.Avatars
{
    [CreateAssetMenu(menuName = "Zensatra/Avatars/Avatar Asset")]
    public class AvatarConfiguratorAsset : ScriptableObject
    {
        /// <summary>
        /// Pairs a body part with a renderer name and per-submesh material indices; no lookup by
        /// that name is done in this class.
        /// </summary>
        [Serializable]
        public struct AvatarAssetRendererInfo
        {
            public Protocol.Proto.Avatar.BodyPart BodyPart;
            public string RendererName;
            public int[] SubmeshMaterialIndices;
        }

        [Serializable]
        public struct AvatarAssetBaseMaterial
        {
            /// <summary>
            /// Maps a shader property name to a colour by integer index.
            /// </summary>
            [Serializable]
            public struct AvatarAssetBaseMaterialColor
            {
                public string PropertyName;
                public int ColorIndex;
            }

            [Serializable]
            public struct AvatarAssetBaseMaterialTexture
            {
                public string PropertyName;
                public string WebTextureUrl;
            }

            public Material BaseMaterial;
            public AvatarAssetBaseMaterialColor[] Colors;
            public AvatarAssetBaseMaterialTexture[] Textures;
            public string WebMaterialUrl;
        }

        [Serializable]
        public struct AvatarAssetColorOption
        {
            public string Id;
            public string DisplayName;
        }

        [Serializable]
        public struct AvatarAssetVariant
        {
            public string Name;
            public string Tags;
            public GameObject BasePrefab;
        }

        public string DisplayName;
        public string Type;
        public GameObject BasePrefab;
        public string RootJoint;
        public AvatarAssetColorOption[] ColorOptions;
        public AvatarAssetBaseMaterial[] BaseMaterials;
        public AvatarAssetRendererInfo[] Renderers;
        public AvatarAssetVariant[] Variants;
        [TextArea] public string VariantOverrides;
        [TextArea] public string Tags;
        [TextArea] public string InfoText;
        public string WebThumbnailUrl;
        public string WebModelUrl;
        public bool Valid;
    }
}
