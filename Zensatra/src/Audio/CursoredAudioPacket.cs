/*
 * Base for a sample buffer read through a forward-only cursor. Subclasses set Data, and reads
 * advance offset either in bulk or one sample at a time.
 */
using UnityEngine;

namespace Zensatra.Audio
{
    public abstract class CursoredAudioPacket
    {
        public float[] Data { get; protected set; }
        private int offset;

        public int SamplesAvailable()
        {
            return Mathf.Max(Data.Length - offset, 0);
        }

        public int GetSamples(float[] dest, int destIndex, int nSamples)
        {
            int nToCopy = Mathf.Min(SamplesAvailable(), nSamples);
            System.Array.Copy(Data, offset, dest, destIndex, nToCopy);
            offset += nToCopy;
            return nToCopy;
        }

        public float GetSample()
        {
            // Past the end this returns 0 but still advances offset, which SamplesAvailable clamps
            // to zero.
            float v = offset < Data.Length ? Data[offset] : 0.0f;
            offset++;
            return v;
        }
    }
}
