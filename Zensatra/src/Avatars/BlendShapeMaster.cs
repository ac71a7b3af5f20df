/*
 * Caches the SkinnedMeshRenderer on this object and answers blend shape queries against it: the
 * current weight at an index, the index of an exact shape name, and the first shape name that
 * contains a given substring. BlendShapeSlave reads from it to mirror weights.
 */
using UnityEngine;

namespace Zensatra.Avatars
{
    [RequireComponent(typeof(SkinnedMeshRenderer))]
    public class BlendShapeMaster : MonoBehaviour
    {
        private SkinnedMeshRenderer skinnedMesh;

        public SkinnedMeshRenderer SkinnedMesh
        {
            get
            {
                return skinnedMesh;
            }
        }
        
        private void Awake()
        {
            skinnedMesh = GetComponent<SkinnedMeshRenderer>();
        }

        public float GetBlendShapeWeight(int index)
        {
            return skinnedMesh.GetBlendShapeWeight(index);
        }

        public int GetShapeIndex(string name)
        {
            return skinnedMesh.sharedMesh.GetBlendShapeIndex(name);
        }

        /// <summary>
        /// Scans shapes in index order and returns the first name containing the substring, so
        /// earlier shapes win over later ones; returns null when no name matches.
        /// </summary>
        public string GetFullShapeName(string substring)
        {
            for(int i = 0; i < skinnedMesh.sharedMesh.blendShapeCount; ++i) {
                string name = skinnedMesh.sharedMesh.GetBlendShapeName(i);
                if(name.Contains(substring)) {
                    return name;
                }
            }
            return null;
        }
    }
}
