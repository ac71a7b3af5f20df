/*
 * Audio consumers are attached to or detached from a producer, which can expose an AVPro
 * MediaPlayer through a try-get.
 */
namespace Zensatra.Interfaces
{
    using RenderHeads.Media.AVProVideo;
    using UnityEngine;

    public interface IAudioConsumer
    {
        void SetSource(IAudioProducer producer);
        void RemoveSource();
    }
    
    public interface IAudioProducer
    {
        public bool TryGetSource(out MediaPlayer mediaPlayer);
    }
}
