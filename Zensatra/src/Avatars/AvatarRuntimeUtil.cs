/*
 * Holds an avatar's live rendering state: one transform and one LODGroup slot for each BodyPart
 * enum value, the instantiated assets keyed by asset type, and the current colors keyed by color
 * Id. AvatarFactory reads and changes this state when assets or colors are updated.
 */
using System;
using System.Collections.Generic;
using Zensatra.Protocol.Proto;
using UnityEngine;
using Material = UnityEngine.Material;
using Transform = UnityEngine.Transform;

namespace Zensatra.Avatars
{
    public class AvatarRuntimeUtil : MonoBehaviour
    {
        [HideInInspector] public Transform RootJoint;
        /// <summary>
        /// Both arrays are sized to the number of BodyPart enum values when the component is
        /// created.
        /// </summary>
        [HideInInspector] public Transform[] BodyParts = new Transform[Enum.GetValues(typeof(Zensatra.Protocol.Proto.Avatar.BodyPart)).Length];
        [HideInInspector] public LODGroup[] LODGroups = new LODGroup[Enum.GetValues(typeof(Zensatra.Protocol.Proto.Avatar.BodyPart)).Length];
        [HideInInspector] public Dictionary<string, AssetInfo> Assets = new Dictionary<string, AssetInfo>();
        [HideInInspector] public Dictionary<string, Color> Colors = new Dictionary<string, Color>();

        #region Data Structures

        [Serializable]
        public struct AssetMaterialInfo
        {
            /// <summary>
            /// The position of an entry in AssetInfo.MaterialInfo is also its material slot index
            /// in each RendererBodyPart.Materials array.
            /// </summary>
            public AssetMaterialColorBinding[] Colors;
        }

        [Serializable]
        public struct AssetMaterialColorBinding
        {
            //Id of color (that's defined in avatar.json)
            //Empty ids mean that the color isn't adjustable.
            public string Id;
            /// <summary>
            /// Shader color property to set. When empty, Material.color is used instead.
            /// </summary>
            public string PropertyName;
        }

        [Serializable]
        public struct RendererBodyPart
        {
            public RendererInfo[] Renderers;
            public Material[] Materials;
        }

        [Serializable]
        public struct RendererInfo
        {
            /// <summary>
            /// One renderer for each LOD level. UpdateAsset destroys all of their GameObjects when
            /// the asset is replaced.
            /// </summary>
            public Renderer[] LODRenderers;
            public int Index;
        }

        [Serializable]
        public struct AssetInfo
        {
            /// <summary>
            /// Compared case-insensitively when deciding whether an asset change can be skipped.
            /// </summary>
            public string AssetName;
            public RendererBodyPart[] BodyParts;
            public AssetMaterialInfo[] MaterialInfo;
        }
        #endregion
    }
}
