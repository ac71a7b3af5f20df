/*
 * A consumer is attached to or detached from a texture producer.
 */
namespace Zensatra.Interfaces
{
    public interface ITextureConsumer
    {
        void SetSource(ITextureProducer source);
        void RemoveSource();
    }
}
