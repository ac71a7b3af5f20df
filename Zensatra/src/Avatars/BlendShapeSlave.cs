/*
 * Mirrors blend shape weights from a BlendShapeMaster's renderer onto this object's renderer.
 * Start resolves each TrackedBlendshapes entry to a shape index on both meshes, matching by
 * substring. Update then copies the master's weight to the paired slave index every frame. The two
 * index arrays line up position for position with TrackedBlendshapes.
 */
using UnityEngine;

namespace Zensatra.Avatars
{
    [RequireComponent(typeof(SkinnedMeshRenderer))]
    public class BlendShapeSlave : MonoBehaviour
    {
#pragma warning disable 0649

        /// <summary>
        /// These are substrings, not full names; each one resolves to the first shape on each mesh
        /// whose name contains it.
        /// </summary>
        public string[] TrackedBlendshapes = new string[0];

        public BlendShapeMaster Master;

#pragma warning restore 0649

        private int[] masterIndices;
        private int[] slaveIndices;
        private int shapeCount;

        private SkinnedMeshRenderer slave;

        private void Awake()
        {
            slave = GetComponent<SkinnedMeshRenderer>();
        }

        public string GetFullShapeName(string substring)
        {
            for(int i = 0; i < slave.sharedMesh.blendShapeCount; ++i) {
                string name = slave.sharedMesh.GetBlendShapeName(i);
                if(name.Contains(substring)) {
                    return name;
                }
            }
            return null;
        }

        /// <summary>
        /// Indices are resolved only once, so renamed shapes or swapped meshes are not picked up
        /// afterwards. Resolution happens in Start, after Awake has run, so Master has cached its
        /// renderer. An empty TrackedBlendshapes leaves shapeCount at 0, and Update then copies
        /// nothing.
        /// </summary>
        private void Start()
        {
            shapeCount = TrackedBlendshapes.Length;

            masterIndices = new int[shapeCount];
            slaveIndices = new int[shapeCount];

            for(int i = 0; i < shapeCount; i++) {
                string blendShape = TrackedBlendshapes[i];
                string masterBlendShape = Master.GetFullShapeName(blendShape);
                string slaveBlendShape = GetFullShapeName(blendShape);

                masterIndices[i] = Master.GetShapeIndex(masterBlendShape);
                slaveIndices[i] = slave.sharedMesh.GetBlendShapeIndex(slaveBlendShape);
            }
        }

        private void Update()
        {
            for(int i = 0; i < shapeCount; i++) {
                var value = Master.GetBlendShapeWeight(masterIndices[i]);

                slave.SetBlendShapeWeight(slaveIndices[i], value);
            }
        }
    }
}
