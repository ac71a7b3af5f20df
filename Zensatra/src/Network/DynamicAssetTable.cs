/*
 * Maps asset id strings to DynamicObject assets: Initialize copies the serialized Entries array
 * into a dictionary, and GetDynamicObject then returns the matching asset, or null when the id is
 * unknown.
 */
using Zensatra.Network.Handlers;
using Zensatra.Utils;
using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.Network {
    public class DynamicAssetTable : ScriptableObject  {

        public Entry[] Entries;

        private Dictionary<string, DynamicObject> lookupTable;

        public void Initialize() {
            // re-create dictionary
            lookupTable = new Dictionary<string, DynamicObject>();
            foreach (Entry entry in Entries) {
                // Dictionary.Add throws on a repeated AssetId, so every id in Entries must be
                // distinct.
                lookupTable.Add(entry.AssetId, entry.Asset);
            }
        }

        public DynamicObject GetDynamicObject(string assetId) {
            if (lookupTable.ContainsKey(assetId)) {
                return lookupTable[assetId];
            }
            return null;
        }

        [System.Serializable]
        public struct Entry {
            public string AssetId;
            public DynamicObject Asset;
        }

    }

}
