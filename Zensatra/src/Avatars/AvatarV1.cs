/*
 * Provides a MonoBehaviour exposing an avatar's renderers and fixed body part references, and a
 * version 1 template for the v1 blueprint type. Every request that reaches the v1 template fails
 * through onError, so AvatarFactory never finishes a v1 avatar and never calls SetModel for one.
 */
using System;
using Zensatra.Managers;
using Zensatra.Protocol.Proto;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Serialization;
using Transform = UnityEngine.Transform;

namespace Zensatra.Avatars
{
    public class AvatarBase : MonoBehaviour
    {
        /// <summary>
        /// Defaults to empty arrays rather than null, so iterating over them needs no null check.
        /// </summary>
        [FormerlySerializedAs("skinRenderers")] public Renderer[] SkinRenderers = Array.Empty<Renderer>();
        [FormerlySerializedAs("eyeRenderers")] public Renderer[] EyeRenderers = Array.Empty<Renderer>();

        public AvatarBodyPart Head;
        public AvatarBodyPart LeftHand;
        public AvatarBodyPart RightHand;

        public Transform RootJoint;

        public BlendShapeMaster BlendShapeMaster;
        
        void Awake()
        {
        }

        /// <summary>
        /// Root maps to this object's own transform and Head, LeftHand and RightHand to their
        /// referenced parts. Any other BodyPart value returns null.
        /// </summary>
        public Transform GetBodyPart(Zensatra.Protocol.Proto.Avatar.BodyPart bodyPart)
        {
            switch (bodyPart)
            {
                case Zensatra.Protocol.Proto.Avatar.BodyPart.Root:
                    return transform;
                case Zensatra.Protocol.Proto.Avatar.BodyPart.Head:
                    return Head.transform;
                case Zensatra.Protocol.Proto.Avatar.BodyPart.LeftHand:
                    return LeftHand.transform;
                case Zensatra.Protocol.Proto.Avatar.BodyPart.RightHand:
                    return RightHand.transform;
            }

            return null;
        }
    }

    [Obsolete]
    [CreateAssetMenu(menuName = "Zensatra/Avatar Template V1")]
    public class AvatarTemplateV1 : AvatarTemplate
    {
        /// <summary>
        /// A single LOD level, so FindRenderer would look only for the "_LOD0" suffix.
        /// </summary>
        public override int LODCount => 1;
        
        
        /// <summary>
        /// Intentionally empty: v1 avatars are never built, so there are no LODs to update.
        /// </summary>
        public override void UpdateLODs(AvatarRuntimeUtil runtimeData)
        {
            
        }

        public override bool InstantiateAvatarAsset(AvatarConfiguratorAsset asset, AvatarRuntimeUtil runtimeData, string variantName,
            Action<string> onError)
        {
            onError?.Invoke("AvatarTemplateV1 is deprecated and cannot be used!");
            return false;
        }

        /// <summary>
        /// Reports the error and returns null, which makes AvatarFactory skip SetModel and
        /// onSuccess.
        /// </summary>
        public override Avatar Instantiate(string blueprint, Transform t, Action<string> onError)
        {
            onError?.Invoke("AvatarTemplateV1 is deprecated and cannot be used!");
            return null;
        }
    }
}
