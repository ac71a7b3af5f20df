/*
 * Lists the avatar base configurations and groups avatar assets into named categories, with
 * lookups that find an asset's category or find an asset by category and name. Names are compared
 * with case-sensitive string equality.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Zensatra.Avatars
{
    [CreateAssetMenu(menuName = "Zensatra/Avatars/Avatar Asset List")]
    public class AvatarAssetList : ScriptableObject
    {
        [Serializable]
        public struct AvatarAssetListCategory
        {
            public string Name;
            public AvatarConfiguratorAsset[] Assets;
        }

        public AvatarConfiguratorBase[] Bases;
        public AvatarAssetListCategory[] Categories;

        public string TryGetAssetType(string name)
        {
            // If no category holds the name, FirstOrDefault returns a default struct whose Name is
            // null, so the result is null; when several categories hold the name, the first in
            // array order wins.
            return Categories.FirstOrDefault(c => c.Assets.FirstOrDefault(a => a.name.Equals(name)) != null).Name;
        }

        public AvatarConfiguratorAsset TryGetAsset(string category, string name)
        {
            AvatarConfiguratorAsset assetOut = null;
            AvatarAssetListCategory cat = Categories.FirstOrDefault(t => t.Name.Equals(category));
            // A default struct, which has null Assets, marks a category that was not found; in
            // that case null is returned after the log.
            if (cat.Assets == null)
                Debug.LogError($"AvatarConfiguratorAsset::TryGetAsset: Category {category} not found in asset list!");
            else
                assetOut = cat.Assets.FirstOrDefault(t => t.name.Equals(name));
            return assetOut;
        }
    }
}
