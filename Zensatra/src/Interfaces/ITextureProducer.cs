/*
 * A producer exposes a texture and a material.
 */
namespace Zensatra.Interfaces
{
    using UnityEngine;

    public interface ITextureProducer
    {
        Texture GetTexture();
        Material GetMaterial();
    }
}
