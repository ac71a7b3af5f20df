/*
 * Keeps one shared CurrentIndex into each group's list of material sets and applies the set at
 * that index to every MeshRenderer under that group's root. Start computes maxMaterials, which
 * Forward, Backward and ChangeMaterial use as their wrap point or bound. Until Start has run,
 * ChangeMaterial rejects every index. Each of the three changes CurrentIndex, applies it, then
 * raises MaterialUpdated with the new index. The Manipulator overloads ignore their argument.
 */
using System;
using UnityEngine;


namespace Zensatra.Tools
{
    /// <summary>
    /// One selectable set; the whole array replaces the material list of each renderer in the
    /// group.
    /// </summary>
    [System.Serializable]
    public class MaterialChoises
    {
        public Material[] Materials;
    }
    [System.Serializable]
    public class MaterialGroup
    {
        public GameObject RootGameObject;
        public MaterialChoises[] MaterialChoises;
        public int ReturnLength()
        {
            return MaterialChoises.Length;
        }
    }

    public class MaterialChange : MonoBehaviour
    {
        /// <summary>
        /// Largest choice count over all groups; stays 0 when Groupings is empty.
        /// </summary>
        private int maxMaterials = 0;
        public MaterialGroup[] Groupings;
        public int CurrentIndex;

        /// <summary>
        /// Raised after the materials are applied, with this component and the index now in use.
        /// </summary>
        public Action<MaterialChange, int> MaterialUpdated;

        private void Start()
        {
            // maxMaterials is the largest choice count across groups, so cycling covers the
            // longest group.
            CurrentIndex = 0;
            foreach (MaterialGroup mp in Groupings)
            {
                if (mp.ReturnLength() > maxMaterials)
                {
                    maxMaterials = mp.ReturnLength();
                }
            }
        }

        public void ChangeMaterialLocal()
        {
            foreach (MaterialGroup mp in Groupings)
            {
                // Skips any group too short for CurrentIndex, so that group keeps its
                // materials.
                if (CurrentIndex >= mp.MaterialChoises.Length || CurrentIndex < 0)
                {
                    continue;
                }

                // A choice whose Materials array is null leaves that group's renderers unchanged.
                if (mp.MaterialChoises[CurrentIndex].Materials != null)
                {
                    MeshRenderer[] childrenRenderers = mp.RootGameObject.GetComponentsInChildren<MeshRenderer>();
                    foreach (MeshRenderer child in childrenRenderers)
                    {
                        child.materials = mp.MaterialChoises[CurrentIndex].Materials;
                    }
                }
            }
        }

        public void Forward(Manipulator m)
        {
            Forward();
        }

        public void Backward(Manipulator m)
        {
            Backward();
        }

        public void Forward()
        {
            // Wraps to 0 at maxMaterials; example with 3: 2 -> 3 -> 0.
            if (CurrentIndex < maxMaterials)
            {
                CurrentIndex = CurrentIndex + 1;
            }
            if (CurrentIndex == maxMaterials)
            {
                CurrentIndex = 0;
            }

            ChangeMaterialLocal();
            MaterialUpdated?.Invoke(this, CurrentIndex);
        }

        public void Backward()
        {
            // Wraps below 0 to maxMaterials - 1; example with 3: 0 -> -1 -> 2.
            if (CurrentIndex >= 0)
            {
                CurrentIndex = CurrentIndex - 1;
            }
            if (CurrentIndex < 0)
            {
                CurrentIndex = maxMaterials - 1;
            }

            ChangeMaterialLocal();
            MaterialUpdated?.Invoke(this, CurrentIndex);
        }

        public void ChangeMaterial(int index)
        {
            // The bound is the longest group, so an index too large for shorter groups passes here
            // and those groups are skipped when applying.
            if (index < 0 || index >= maxMaterials)
            {
                Debug.LogWarning($"MaterialChange: MaterialIndex out of bounds {index}, max {maxMaterials - 1}");
                return;
            }
            CurrentIndex = index;
            ChangeMaterialLocal();
            MaterialUpdated?.Invoke(this, CurrentIndex);
        }
    }
}
