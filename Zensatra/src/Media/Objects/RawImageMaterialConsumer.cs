/*
 * Texture consumer that copies a producer's texture and material onto a RawImage assigned in the
 * inspector or through SetRawImage.
 */
using Zensatra.Interfaces;
using UnityEngine;
using UnityEngine.UI;

namespace Zensatra.Media.Objects
{
    public class RawImageMaterialConsumer : MonoBehaviour, ITextureConsumer
    {
        [SerializeField] private RawImage target;

        public void SetRawImage(RawImage target)
        {
            this.target = target;
        }

        public void SetTargetEnabled(bool enabled)
        {
            target.enabled = enabled;
        }

        public void RemoveSource()
        {
            // Only the texture is cleared; the material from the last source stays on the
            // RawImage.
            target.texture = null;
        }

        public void SetSource(ITextureProducer source)
        {
            target.texture = source.GetTexture();
            target.material = source.GetMaterial();
        }
    }
}
