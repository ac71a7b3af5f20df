using Zensatra.Interfaces;
using UnityEngine;

namespace Zensatra.Media.Objects
{
    /// <summary>
    /// Consumes textures and sets a corresponding Material on the attached Renderer component
    /// </summary>
    public class RendererMaterialConsumer : MonoBehaviour, IMaterialConsumer
    {
        [SerializeField] private Renderer renderer;
        
        public void SetSource(Texture texture, Material material)
        {
            // The texture is applied after assigning the material, because reading
            // renderer.material returns the renderer's own instance.
            renderer.material = material;
            renderer.material.mainTexture = texture;
        }
        
        public void RemoveSource()
        {
            // With no source the renderer has no material at all rather than a fallback.
            renderer.material = null;
        }
    }
}
