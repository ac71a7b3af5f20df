/*
 * A packet that stores the given array itself, not a copy, and reads it from the start.
 */
namespace Zensatra.Audio
{
    public class CursoredRawAudioPacket : CursoredAudioPacket
    {
        public CursoredRawAudioPacket(float[] data)
        {
            Data = data;
        }
    }
}
