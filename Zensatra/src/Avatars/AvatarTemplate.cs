/*
 * Defines the base for avatar templates, which build an avatar from blueprint JSON and add
 * configurator assets to an existing one. It also provides helpers for fitting a skinned mesh onto
 * an avatar. FindRecursive searches a hierarchy by name, RemapBones rebinds a mesh's bones to
 * transforms looked up by name, and FindRenderer collects a renderer's LOD meshes using the
 * subclass's LODCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensatra.Protocol.Proto;
using UnityEngine;
using Transform = UnityEngine.Transform;

namespace Zensatra.Avatars
{
    public abstract class AvatarTemplate : ScriptableObject
    {
        public AvatarAssetList AssetList;

        /// <summary>
        /// Sets the length of the array FindRenderer returns and the LOD suffixes it searches for.
        /// </summary>
        public abstract int LODCount { get; }

        //Makes sure all LODs are correct, as they're set during color updates
        public abstract void UpdateLODs(AvatarRuntimeUtil runtimeData);

        /// <summary>
        /// AvatarFactory calls UpdateLODs only when this returns true. Failures are expected to be
        /// reported through onError.
        /// </summary>
        public abstract bool InstantiateAvatarAsset(AvatarConfiguratorAsset asset, AvatarRuntimeUtil runtimeData,
            string variantName, Action<string> onError);

        /// <summary>
        /// AvatarFactory treats a null or destroyed result as failure and then skips SetModel.
        /// </summary>
        public abstract Avatar Instantiate(string blueprint, Transform parent, Action<string> onError);

        public static Transform FindRecursive(Transform parent, string name) {
            // Transform.Find checks the direct children first, and only after that does the search
            // go depth-first into each child. It returns null when nothing matches.
            Transform t = parent.Find(name);
            if (t != null) {
                return t;
            }

            foreach (Transform c in parent) {
                t = FindRecursive(c, name);

                if (t != null) {
                    return t;
                }
            }

            return null;
        }

        protected static void RemapBones(SkinnedMeshRenderer sourceMesh, Dictionary<string, Transform> transforms) {
            Transform[] remappedBones = new Transform[sourceMesh.bones.Length];
            for (int i = 0; i < remappedBones.Length; i++) {
                string boneName = sourceMesh.bones[i].name;
                // For each bone, a target transform with the same name replaces it, and the
                // remapped array keeps the original bone order.
                if (transforms.TryGetValue(boneName, out var found)) {
                    //Bone found, remap the bone
                    remappedBones[i] = found;
                }
                else {
                    //Bone not found, try reparenting the bone.
                    // This is a workaround for some meshes not being exported with proper hierarchy.
                    string parentName = sourceMesh.bones[i].parent.name;
                    // If the bone's parent name matches a target transform, the source bone is
                    // moved under it and kept. Otherwise that slot stays null.
                    transforms.TryGetValue(parentName, out var parent);

                    if (parent != null) {
                        sourceMesh.bones[i].SetParent(parent);
                        remappedBones[i] = sourceMesh.bones[i];
                    }
                }
            }

            // The bones property takes an array, so the remapped set is assigned in a single step
            // after the loop.
            sourceMesh.bones = remappedBones;

            //Remap root bone
            transforms.TryGetValue(sourceMesh.rootBone.name, out var newRootBone);
            // The root bone is also matched by name and becomes null if no target has that name.
            sourceMesh.rootBone = newRootBone;
        }

        protected SkinnedMeshRenderer[] FindRenderer(GameObject prefab, string rendererName) {
            SkinnedMeshRenderer[] skinRenderers = new SkinnedMeshRenderer[LODCount];
            SkinnedMeshRenderer[] renderers = prefab.GetComponentsInChildren<SkinnedMeshRenderer>();
            for (int i = 0; i < LODCount; i++) {
                // Slot i gets the first child SkinnedMeshRenderer named "{rendererName}_LOD{i}",
                // or null if none has that name. For example, "Hair" with LODCount 3 looks for
                // Hair_LOD0, Hair_LOD1 and Hair_LOD2.
                skinRenderers[i] = renderers.FirstOrDefault(t => {
                    return t.gameObject.name.Equals($"{rendererName}_LOD{i}");
                });
            }

            return skinRenderers;
        }
    }
}
