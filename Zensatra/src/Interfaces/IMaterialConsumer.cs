/*
 * A consumer is given a texture and material pair, or has it removed.
 */
namespace Zensatra.Interfaces
{
    using UnityEngine;

    public interface IMaterialConsumer
    {
        void SetSource(Texture texture, Material material);
        void RemoveSource();
    }
}
