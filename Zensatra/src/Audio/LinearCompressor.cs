using UnityEngine;

namespace Zensatra.Audio {
    /// <summary>
    /// The compressor drives the mean bin energy, tracked in dB, toward ener_th and returns a
    /// linear amplitude gain.
    /// </summary>
    public class LinearCompressor
    {
                // norm: $FAUSTFOLDER/filters.lib\name	norm -- Dynamic Range Compressor function
                //  norm: linear, amplifies rapidly signal fluctuations when the onset is rapid compared with releaseTC (compression) AND when the offset is
                //  slower than releaseTC (expansion), but the expansion is compensated by the addition of a makeup gain.
        public float ener_th;
        public float gain_one_th;
        public float gain_two_th;
        private float ener_mem;
        private int n_freq;

        public LinearCompressor(float ener_th, float gain_one_th, float gain_two_th, float ini_ener_mem, int n_freq)
        {
            this.ener_th = ener_th;
            this.gain_one_th = gain_one_th;
            this.gain_two_th = gain_two_th;
            this.ener_mem = ini_ener_mem;
            this.n_freq = n_freq;
        }

        public float filter(Complex_float[] frame)
        {
            float ener_db = 0.0f;
            float ener_frame;
            float gain = 0.0f;

            // For example, with -26, 10 and 30 the breakpoints are -36 and -56 dB.
            float th_lie_gainone = ener_th - gain_one_th;
            float th_gaintwo_gainone = ener_th - gain_two_th;

            for (int i = 0; i < n_freq; i++)
            {
                ener_db += frame[i].Real * frame[i].Real + frame[i].Imag* frame[i].Imag;
            }

            ener_db = ener_db / n_freq;
            ener_frame = 10 * Mathf.Log10(Mathf.Max(ener_db, float.Epsilon));

            if (ener_frame > ener_mem)
            {
                // Rising energy is tracked faster (0.2) than falling energy (0.05).
                ener_mem = 0.8f * ener_mem + 0.2f * ener_frame;
            }
            else
            {
                ener_mem = 0.95f * ener_mem + 0.05f * ener_frame;
            }

            // Above -26 dB the gain is cut down to the target. Between -36 and -26 dB the level is
            // raised to the target. Between -56 and -36 dB the gain is fixed at +10 dB. Below -56
            // dB it stays 0 dB, so silence is not boosted.
            if (ener_th < ener_mem)
            {
                gain = ener_th - ener_mem;
            }
            else if (th_lie_gainone < ener_mem)
            {
                gain = Mathf.Min(ener_th - th_lie_gainone, ener_th - ener_mem);
            }
            else if (th_gaintwo_gainone < ener_mem)
            {
                gain = ener_th - th_lie_gainone;
            }

            // Decibels are converted to amplitude. For example, +10 dB gives about 3.16.
            gain = Mathf.Pow(10.0f, gain / 20);   // convert from decibels to afine

            return gain;
        }

    }
}
