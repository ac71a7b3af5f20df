/*
 * Builds a configurable avatar from a JSON blueprint. Instantiate creates the base prefab and
 * records body parts, LOD groups and colours on its AvatarRuntimeUtil, then prepares the base,
 * applies shape deltas and head blend shapes. For each configured asset it picks a variant,
 * instantiates a temporary copy and lets PrepareAsset colour its materials and move its renderers
 * onto the avatar before the copy is destroyed. PrepareAsset reads the colours, root joint and
 * body parts, so those must be set first. UpdateLODs must run after the last asset is added to
 * Assets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensatra.Avatars.Behaviours;
using Zensatra.Protocol.Proto;
using Newtonsoft.Json;
using UnityEngine;
using Transform = UnityEngine.Transform;
using Material = UnityEngine.Material;

namespace Zensatra.Avatars
{
    [CreateAssetMenu(menuName = "Zensatra/Avatar Template V2")]
    public class AvatarTemplateV2 : AvatarTemplate
    {
        /// <summary>
        /// Screen-relative transition heights, one per LOD level: LOD0 is used above 20% of screen
        /// height, LOD1 above 10%, and LOD2 down to zero, so the last level is never culled by
        /// size.
        /// </summary>
        private static readonly float[] lodScreenSizes = {0.2f, 0.1f, 0.0f};

        public override int LODCount => 3;

        /// <summary>
        /// Returns null when there are no overrides or no tag matches, and "__Disabled" when the
        /// overrides contain "disable_" plus the asset's Type. Otherwise it returns the variant
        /// sharing the most tags. For overrides {"winter","long"}, a variant tagged "winter" scores
        /// 1 and one tagged "winter,long" scores 2 and is chosen. On a tie the earlier variant
        /// stays because the comparison is strict.
        /// </summary>
        private string FindMostSuitableVariant(AvatarConfiguratorAsset asset, string[] variantOverrides)
        {
            if (variantOverrides == null || variantOverrides.Length == 0)
                return null;

            var disableTag = "disable_" + asset.Type;
            if (variantOverrides.Contains(disableTag))
                return "__Disabled";

            if (asset.Variants == null || asset.Variants.Length == 0)
                return null;

            var variantIndex = -1;
            var matchingTags = 0;
            for (var i = 0; i < asset.Variants.Length; i++)
            {
                var tagCount = 0;
                // Tags are split on commas with no trimming, so each must equal an override
                // exactly, spaces included.
                var tags = asset.Variants[i].Tags.Split(',');
                foreach (var tag in tags)
                {
                    if (variantOverrides.Contains(tag)) tagCount++;
                }

                if (tagCount > matchingTags)
                {
                    variantIndex = i;
                    matchingTags = tagCount;
                }
            }

            if (variantIndex == -1)
                return null;

            return asset.Variants[variantIndex].Name;
        }

        /// <summary>
        /// Turns an instantiated asset into an AssetInfo entry in runtimeData.Assets, keyed by the
        /// asset's Type. Each body part gets its own coloured copies of every base material. Every
        /// renderer assigned to that part has its LOD renderers' materials replaced. Unless the
        /// asset is exactly an AvatarConfiguratorBase, each renderer also has its bones remapped
        /// onto the avatar skeleton and is moved under the body part.
        /// </summary>
        protected void PrepareAsset(AvatarConfiguratorAsset asset, AvatarRuntimeUtil runtimeData,
            GameObject instantiatedAsset)
        {
            var colorOptions = asset.ColorOptions;
            var baseMaterials = asset.BaseMaterials;

            var numBodyParts = Enum.GetValues(typeof(Zensatra.Protocol.Proto.Avatar.BodyPart)).Length;
            var numRenderers = asset.Renderers.Length;
            var numRenderersPerPart = new int[numBodyParts];
            for (var i = 0; i < numRenderers; i++)
            {
                numRenderersPerPart[(int) asset.Renderers[i].BodyPart]++;
            }

            var assetData = new AvatarRuntimeUtil.AssetInfo
            {
                AssetName = asset.name,
                BodyParts = new AvatarRuntimeUtil.RendererBodyPart[numBodyParts]
            };

            var numMaterials = baseMaterials.Length;
            // Records, for each base material, which colour option id feeds which shader property.
            assetData.MaterialInfo = new AvatarRuntimeUtil.AssetMaterialInfo[numMaterials];
            for (var i = 0; i < numMaterials; i++)
            {
                var numColors = baseMaterials[i].Colors.Length;
                assetData.MaterialInfo[i].Colors = new AvatarRuntimeUtil.AssetMaterialColorBinding[numColors];
                for (var j = 0; j < numColors; j++)
                {
                    var colorIndex = baseMaterials[i].Colors[j].ColorIndex;
                    assetData.MaterialInfo[i].Colors[j].Id = colorOptions[colorIndex].Id;
                    assetData.MaterialInfo[i].Colors[j].PropertyName = baseMaterials[i].Colors[j].PropertyName;
                }
            }

            for (var i = 0; i < numBodyParts; i++)
            {
                assetData.BodyParts[i].Materials = new Material[numMaterials];
                for (var j = 0; j < numMaterials; j++)
                {
                    assetData.BodyParts[i].Materials[j] = new Material(baseMaterials[j].BaseMaterial);
                    for (var k = 0; k < baseMaterials[j].Colors.Length; k++)
                    {
                        var colorIndex = baseMaterials[j].Colors[k].ColorIndex;
                        var propertyName = baseMaterials[j].Colors[k].PropertyName;
                        var colorId = colorOptions[colorIndex].Id;
                        // A colour id missing from runtimeData.Colors yields the default
                        // KeyValuePair, whose Value is the zero Color, transparent black.
                        var color = runtimeData.Colors.FirstOrDefault(kvp => kvp.Key.Equals(colorId)).Value;
                        if (string.IsNullOrEmpty(propertyName))
                            assetData.BodyParts[i].Materials[j].color = color;
                        else
                            assetData.BodyParts[i].Materials[j].SetColor(propertyName, color);
                    }
                }

                var numPartRenderers = numRenderersPerPart[i];
                assetData.BodyParts[i].Renderers = new AvatarRuntimeUtil.RendererInfo[numPartRenderers];
                var partRendererIndex = 0;
                for (var j = 0; j < numRenderers; j++)
                {
                    if ((int) asset.Renderers[j].BodyPart == i)
                    {
                        var renderer = asset.Renderers[j];
                        // The returned array is indexed per LOD level below, so it must hold at
                        // least LODCount entries; null entries are skipped.
                        var renderers = FindRenderer(instantiatedAsset, renderer.RendererName);
                        assetData.BodyParts[i].Renderers[partRendererIndex].LODRenderers = renderers;
                        assetData.BodyParts[i].Renderers[partRendererIndex].Index = j;

                        for (var lodIdx = 0; lodIdx < LODCount; lodIdx++)
                        {
                            if (assetData.BodyParts[i].Renderers[partRendererIndex].LODRenderers[lodIdx] != null)
                            {
                                var numSubmeshes = renderer.SubmeshMaterialIndices.Length;
                                var numRendererMaterials = assetData.BodyParts[i].Renderers[partRendererIndex]
                                    .LODRenderers[lodIdx].sharedMaterials.Length;

                                // Only as many submeshes as both the index list and the renderer's
                                // material slots allow: 3 indices on a renderer with 2 slots give
                                // 2 materials.
                                numSubmeshes = Mathf.Min(numSubmeshes, numRendererMaterials);

                                var materials = new Material[numSubmeshes];
                                for (var k = 0; k < numSubmeshes; k++)
                                {
                                    var matIdx = renderer.SubmeshMaterialIndices[k];
                                    // A negative index keeps a copy of the renderer's own material for
                                    // that submesh instead of a coloured copy.
                                    if (matIdx >= 0)
                                        materials[k] = assetData.BodyParts[i].Materials[matIdx];
                                    else
                                        materials[k] = new Material(assetData.BodyParts[i].Renderers[partRendererIndex]
                                            .LODRenderers[lodIdx].sharedMaterials[k]);
                                }

                                // The coloured copies are shared by every renderer of this body
                                // part that uses the same material index.
                                assetData.BodyParts[i].Renderers[partRendererIndex].LODRenderers[lodIdx]
                                    .sharedMaterials = materials;

                                //Avatar bases don't need bone remapping
                                if (asset.GetType() != typeof(AvatarConfiguratorBase))
                                {
                                    var rootBone = runtimeData.RootJoint;
                                    
                                    // Joint names under the root must be unique, since
                                    // Dictionary.Add throws on a repeated key. The map is rebuilt
                                    // for every LOD renderer.
                                    var skeletonTransforms = new Dictionary<string, Transform>();
                                    rootBone.GetComponentsInChildren<Transform>().ForEach(t =>
                                    {
                                        skeletonTransforms.Add(t.name, t);
                                    });

                                    RemapBones(assetData.BodyParts[i].Renderers[partRendererIndex]
                                            .LODRenderers[lodIdx] as SkinnedMeshRenderer,
                                        skeletonTransforms);
                                    // Reparenting under the avatar's body part keeps the renderer
                                    // alive when InstantiateAvatarAsset destroys the temporary
                                    // copy it came from.
                                    var parent = runtimeData.BodyParts[i];
                                    assetData.BodyParts[i].Renderers[partRendererIndex].LODRenderers[lodIdx].transform
                                        .SetParent(parent);
                                }
                            }
                        }

                        partRendererIndex++;
                    }
                }
            }

            // A later asset of the same Type replaces the earlier entry, so only the last one is
            // seen by UpdateLODs.
            if (runtimeData.Assets.ContainsKey(asset.Type)) //in case two assets of the same type are instantiated by accident
            {
                runtimeData.Assets.Remove(asset.Type);
            }

            runtimeData.Assets.Add(asset.Type, assetData);
        }

        /// <summary>
        /// Reports success whenever the asset is valid, even when the variant is "__Disabled" or
        /// nothing is instantiated. An invalid asset returns false without further work.
        /// </summary>
        public override bool InstantiateAvatarAsset(AvatarConfiguratorAsset asset, AvatarRuntimeUtil runtimeData,
            string variantName, Action<string> onError)
        {
            var success = false;

            if (asset.Valid)
            {
                if (variantName == null || !variantName.Equals("__Disabled"))
                {
                    var variant = asset.Variants == null
                        ? default
                        : asset.Variants.FirstOrDefault(v => v.Name.Equals(variantName));

                    GameObject instantiatedAsset = null;
                    // An empty variant Name uses the asset's own base prefab, while a named
                    // variant without a BasePrefab instantiates nothing.
                    if (string.IsNullOrEmpty(variant.Name))
                         instantiatedAsset = Instantiate(asset.BasePrefab);
                    else if (variant.BasePrefab != null)
                         instantiatedAsset = Instantiate(variant.BasePrefab);

                    if (instantiatedAsset != null)
                    {
                        PrepareAsset(asset, runtimeData, instantiatedAsset);
                        // Only the temporary copy is destroyed; renderers PrepareAsset reparented
                        // onto the avatar are no longer its children.
                        Destroy(instantiatedAsset);
                    }
                }

                success = true;
            }

            return success;
        }

        /// <summary>
        /// Rebuilds each body part's LOD group from scratch: level n holds the level-n renderer of
        /// every renderer of every asset in runtimeData.Assets, using the heights in
        /// lodScreenSizes. It indexes runtimeData.LODGroups for every BodyPart value, so each entry
        /// must be set.
        /// </summary>
        public override void UpdateLODs(AvatarRuntimeUtil runtimeData)
        {
            var numBodyParts = Enum.GetValues(typeof(Zensatra.Protocol.Proto.Avatar.BodyPart)).Length;
            //Update LOD lists with what's available
            for (var i = 0; i < numBodyParts; i++)
            {
                var lodGroup = runtimeData.LODGroups[i];
                var lods = new LOD[LODCount];

                for (var lodIdx = 0; lodIdx < LODCount; lodIdx++)
                {
                    var lodRenderers = new List<Renderer>();
                    //Go through all assets
                    foreach (var a in runtimeData.Assets)
                    {
                        //Go through all renderers in the bodypart
                        foreach (var renderer in a.Value.BodyParts[i].Renderers)
                        {
                            {
                                lodRenderers.Add(renderer.LODRenderers[lodIdx]);
                            }
                        }
                    }

                    lods[lodIdx] = new LOD(lodScreenSizes[lodIdx], lodRenderers.ToArray());
                }

                lodGroup.SetLODs(lods);
                lodGroup.RecalculateBounds();
            }
        }

        /// <summary>
        /// Applies joint deltas on top of the current local pose. Positions and scales are added,
        /// and the rotation delta is multiplied on the left. A scale of (1,1,1) with delta
        /// (0.1,0,0) becomes (1.1,1,1), and running it twice applies the deltas twice. Joints not
        /// found under the root are skipped.
        /// </summary>
        public void LoadShape(AvatarConfiguration.AvatarConfigShapeJoint[] shapeConfig, Transform rootJoint)
        {
            foreach (var joint in shapeConfig)
            {
                var jointTransform = FindRecursive(rootJoint, joint.JointName);
                if (jointTransform != null)
                {
                    jointTransform.localPosition += joint.DeltaPosition;
                    jointTransform.localRotation = joint.DeltaRotation * jointTransform.localRotation;
                    jointTransform.localScale += joint.DeltaScale;
                }
            }
        }

        /// <summary>
        /// For each mesh blend shape, drops the first five characters of its name and sets the
        /// weight from the first config entry with that exact name. Unmatched shapes and null
        /// renderers are left alone. A mesh shape name shorter than five characters makes Substring
        /// throw.
        /// </summary>
        public void SetBlendShapes(AvatarConfiguration.AvatarConfigBlendShape[] blendShapes, SkinnedMeshRenderer[] headRenderers)
        {
            for(int i=0;i<headRenderers.Length;i++)
            {
                SkinnedMeshRenderer meshRenderer = headRenderers[i];
                if (meshRenderer == null)
                    continue;

                var blendShapeCount = meshRenderer.sharedMesh.blendShapeCount;
                for (var j = 0; j < blendShapeCount; j++)
                {
                    var blendShapeName = meshRenderer.sharedMesh.GetBlendShapeName(j).Substring(5);
                    foreach (var blendShape in blendShapes)
                    {
                        if (blendShape.BlendShapeName.Equals(blendShapeName))
                        {
                            meshRenderer.SetBlendShapeWeight(j, blendShape.Weight);
                            break;
                        }
                    }
                }
            }
        }

        public override Avatar Instantiate(string blueprint, Transform t, Action<string> onError)
        {
            var config = JsonConvert.DeserializeObject<AvatarConfiguration>(blueprint);

            // The base is found by asset name. A missing base is reported through onError and
            // returns null before anything is instantiated.
            var baseAsset = AssetList.Bases.FirstOrDefault(a => a.name.Equals(config.Base.AssetName));
            if (baseAsset == null)
            {
                onError?.Invoke("Avatar base " + config.Base.AssetName + " not found in asset list!");
                return null;
            }
            
            var avatar = Instantiate(baseAsset.BasePrefab, t).GetComponent<Avatar>();
            var avatarData = avatar.GetComponent<AvatarRuntimeUtil>();
            if (avatarData == null)
            {
                avatarData = avatar.gameObject.AddComponent<AvatarRuntimeUtil>();
            }

            // Body-part transforms are found by path relative to the avatar root, using the names
            // stored on the base asset.
            avatarData.RootJoint = avatar.transform.Find(baseAsset.RootJoint);
            var body = avatar.transform;
            avatarData.BodyParts[(int) Zensatra.Protocol.Proto.Avatar.BodyPart.Root] = body;
            var head = avatar.transform.Find(baseAsset.Head);
            avatarData.BodyParts[(int) Zensatra.Protocol.Proto.Avatar.BodyPart.Head] = head;
            var leftHand = avatar.transform.Find(baseAsset.LeftHand);
            avatarData.BodyParts[(int) Zensatra.Protocol.Proto.Avatar.BodyPart.LeftHand] = leftHand;
            var rightHand = avatar.transform.Find(baseAsset.RightHand);
            avatarData.BodyParts[(int) Zensatra.Protocol.Proto.Avatar.BodyPart.RightHand] = rightHand;
            
            avatarData.LODGroups[(int) Zensatra.Protocol.Proto.Avatar.BodyPart.Root] = body.GetComponentInChildren<LODGroup>();
            avatarData.LODGroups[(int) Zensatra.Protocol.Proto.Avatar.BodyPart.Head] = head.GetComponentInChildren<LODGroup>();
            avatarData.LODGroups[(int) Zensatra.Protocol.Proto.Avatar.BodyPart.LeftHand] = leftHand.GetComponentInChildren<LODGroup>();
            avatarData.LODGroups[(int) Zensatra.Protocol.Proto.Avatar.BodyPart.RightHand] = rightHand.GetComponentInChildren<LODGroup>();

            foreach (var colorConfig in config.Colors)
            {
                // Later colour entries with the same id overwrite earlier ones.
                ColorUtility.TryParseHtmlString(colorConfig.ColorValue, out var color);
                if (!avatarData.Colors.ContainsKey(colorConfig.Id))
                {
                    avatarData.Colors.Add(colorConfig.Id, color);
                }
                else
                {
                    avatarData.Colors[colorConfig.Id] = color;
                }
            }

            // A comma-separated override string becomes the tag list FindMostSuitableVariant
            // matches against. Empty means null, which makes it return null for every asset.
            var variantOverrides = string.IsNullOrEmpty(config.VariantOverrides)
                ? null
                : config.VariantOverrides.Split(',');

            // Preparing the base on the avatar itself fills Assets, which the blend-shape step
            // reads under the key "Base". The base asset's Type must therefore be "Base", or the
            // indexer throws KeyNotFoundException.
            PrepareAsset(baseAsset, avatarData, avatar.gameObject);
            LoadShape(config.ShapeJoints, avatarData.RootJoint);
            foreach (var renderer in avatarData.Assets["Base"].BodyParts[(int) Zensatra.Protocol.Proto.Avatar.BodyPart.Head].Renderers)
            {
                SetBlendShapes(config.BlendShapes, renderer.LODRenderers as SkinnedMeshRenderer[]);
            }
            
            var instantiatedTypes = new List<string>();
            foreach (var assetInfo in config.Assets)
            {
                // An asset without a Type gets one looked up from its name. An entry with a
                // missing name, or one absent from the asset list, is logged and skipped.
                var type = assetInfo.Type;
                if (string.IsNullOrEmpty(type))
                    type = AssetList.TryGetAssetType(assetInfo.AssetName);
                
                if (string.IsNullOrEmpty(assetInfo.AssetName))
                {
                    Debug.LogWarning("AvatarTemplateV2::Instantiate: AssetName null for type " + assetInfo.Type + "!");
                    continue;
                }
                
                var asset = AssetList.TryGetAsset(type, assetInfo.AssetName);
                if (asset == null)
                {
                    Debug.LogWarning("AvatarTemplateV2::Instantiate: Asset " + assetInfo.AssetName + " not found in asset list!");
                    continue;
                }

                // Only the first asset of each type is built. The type is recorded only after the
                // name and lookup checks pass, so a skipped entry doesn't block a later one of the
                // same type.
                if (instantiatedTypes.Contains(type))
                {
                    Debug.LogWarning("AvatarTemplateV2::Instantiate: Avatar config contains multiple assets of type " + type + ". Ignoring all but the first!");
                    continue;
                }
                
                instantiatedTypes.Add(type);

                var variant = FindMostSuitableVariant(asset, variantOverrides);
                
                InstantiateAvatarAsset(asset, avatarData, variant, error =>
                {
                    Debug.LogError("AvatarTemplateV2::Instantiate: Failed to instantiate asset " + assetInfo.AssetName +
                                       ", error: " + error + "!");
                });
            }
            UpdateLODs(avatarData);

            //as we are instantiating and destroying assets, the meshes are left in memory as well as the avatar bases (incl. animations).  
            Resources.UnloadUnusedAssets();

            return avatar;
        }
        
        
    }
}
