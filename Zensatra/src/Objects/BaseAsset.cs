/*
 * Base component for assets that receive a path and raw bytes through SetData and notify listeners
 * via AssetUpdated. Subclasses override the virtual hooks; the base versions ignore the data and
 * report that no indicator is used.
 */
using System;
using UnityEngine;

namespace Zensatra.Objects
{
    public class BaseAsset : MonoBehaviour
    {
        protected GameObject indicator = null;
        public event Action<BaseAsset> AssetUpdated;

        public string Path { get; protected set; }

        protected virtual void InvokeAssetUpdate()
        {
            AssetUpdated?.Invoke(this);
        }

        public virtual void SetData(string path, byte[] data) { }

        public virtual bool UseIndicator() { return false; }

        public virtual void SetIndicator(GameObject indicator)
        {
            this.indicator = indicator;
        }

        public virtual void DestroyIndicator()
        {
            Destroy(indicator);
        }
    }
}
