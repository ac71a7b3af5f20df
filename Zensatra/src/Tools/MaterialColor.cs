/*
 * Sets the _BaseColor shader property on ObjectMesh, records the value in Color and, unless told
 * not to, raises OnColorChange with this component. When ObjectMesh is unset nothing happens, and
 * Color is not changed either.
 */
using UnityEngine;
using System;

namespace Zensatra.Tools
{
    public class MaterialColor : MonoBehaviour
    {
        [Tooltip("Should the color change use MaterialPropertyBlocks.")]
        [SerializeField]
        private bool useMaterialPropertyBlock = false;


        public Action<MaterialColor> OnColorChange;
        public MeshRenderer ObjectMesh;

        public Color Color { get; private set; }

        private const string colorString = "_BaseColor";
        private Material material;
        private MaterialPropertyBlock propertyBlock;

        void Start()
        {
        }

        public void SetColor(Color color, bool invokeCallback = true)
        {
            if (ObjectMesh == null) return;

            Color = color;
            if (useMaterialPropertyBlock)
            {
                propertyBlock ??= new MaterialPropertyBlock();
                // Reads the renderer's current block first so other overrides in it are kept.
                ObjectMesh.GetPropertyBlock(propertyBlock);
                propertyBlock.SetColor(colorString, color);
                ObjectMesh.SetPropertyBlock(propertyBlock);
            }
            else
            {
                if (material == null)
                {
                    // Fetched once and reused; Renderer.material gives this renderer its own
                    // material instance.
                    material = ObjectMesh.material;
                }
                material.SetColor(colorString, color);
            }
            if (invokeCallback)
                OnColorChange?.Invoke(this);
        }
    }
}
