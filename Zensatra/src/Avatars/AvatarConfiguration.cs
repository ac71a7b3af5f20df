/*
 * A serializable avatar preset. It names a base asset, further typed assets, colors, joint offsets
 * and blend shape weights, and stores variant overrides and tags as free text.
 */
using System;
using Zensatra;
using UnityEngine;

namespace Zensatra.Avatars
{
    [Serializable]
    public struct AvatarConfiguration
    {
        public string PresetName;
        public int ConfigVersion;
        public AvatarConfigAsset Base;
        public AvatarConfigAsset[] Assets;
        public AvatarConfigColor[] Colors;
        /// <summary>
        /// TextArea shows these strings as multi-line fields in the Inspector.
        /// </summary>
        [TextArea]
        public string VariantOverrides;
        [TextArea]
        public string Tags;
        public AvatarConfigShapeJoint[] ShapeJoints;
        public AvatarConfigBlendShape[] BlendShapes;
        
        //UI Only
        public bool AssetTypesChecked;
        
        [Serializable]
        public struct AvatarConfigAsset
        {
            public string Type;
            public string AssetName;
        }
        
        [Serializable]
        public struct AvatarConfigBlendShape
        {
            public string BlendShapeName;
            public float Weight;
        }
        
        [Serializable]
        public struct AvatarConfigColor
        {
            public int Priority;
            public string Id;
            public string DisplayName;
            /// <summary>
            /// The color, the preset mode and the names are held as strings, so whatever reads them
            /// has to parse them.
            /// </summary>
            public string ColorValue;
            public string PresetMode;
            public int CurrentSelection;
            
            /// <summary>
            /// The Obsolete attribute makes the compiler warn wherever these fields are used, but
            /// they are still serialized.
            /// </summary>
            [Obsolete]
            public string AssetName;
            [Obsolete]
            public int AssetColorIndex;
        }
        
        [Serializable]
        public struct AvatarConfigShapeJoint
        {
            public string JointName;
            /// <summary>
            /// Position, rotation and scale are each held as separate delta values per named joint.
            /// </summary>
            public Vector3 DeltaPosition;
            public Quaternion DeltaRotation;
            public Vector3 DeltaScale;
        }
    }
}
