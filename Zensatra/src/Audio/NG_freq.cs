/*
 * Applies a per-band noise gate and a level normalizer to one spectrum frame. Process_frame first
 * reloads every threshold from Microphone and measures band levels in dB. It then either advances
 * the gate's per-band counters and moving averages, or forces all band gains to 1. Each band gain
 * is multiplied by the single gain from LinearCompressor.filter and stored in mem_gain. The stored
 * gains are spread over all nfft bins with a mirrored upper half and multiplied into a new output
 * frame. g, both counters and mov_avg persist across calls, so frames must arrive in order.
 */
using UnityEngine;

namespace Zensatra.Audio {
    public class NG_freq
    {
        private int holdtime;
        public float ltrhold;
        public float utrhold;
        private int[] lthcnt;
        private int[] uthcnt;
        private int release;
        private int attack;
        private int frame_size;
        private int nfft;
        private int n_freq;
        private int ener_bands;
        private string ener_type;
        private float[] g;
        private float[] mov_avg;
        private float[] mem_gain;
        private LinearCompressor norm;

        public NG_freq(int holdtime, float ltrhold, float utrhold, int release, int attack, int frame_size, int nfft, int ener_bands, string ener_type)
        {
            this.holdtime = holdtime;

            this.ltrhold = ltrhold;
            this.utrhold = utrhold;

            this.release = release;
            this.attack = attack;

            this.frame_size = frame_size;
            this.nfft = nfft;

            this.ener_bands = ener_bands;

            // nfft / 2 is already integer division, so nfft 512 gives 257 bins, from DC to
            // Nyquist.
            this.n_freq = (int)Mathf.Floor((this.nfft / 2) + 1);

            // The type is upper-cased once here, so "uniform" also matches the UNIFORM checks
            // later on.
            this.ener_type = ener_type.ToUpper();

            // All per-band state starts at zero: every gain is closed, the counters are idle and
            // each moving-average reference sits at 0 dB. A band's gain therefore stays 0 until
            // the gate opens it.
            this.g = new float[this.ener_bands];
            this.lthcnt = new int[this.ener_bands];
            this.uthcnt = new int[this.ener_bands];
            this.mov_avg = new float[this.ener_bands];
            this.mem_gain = new float[this.ener_bands];
            // The compressor averages energy over the first n_freq bins. Its thresholds are
            // reachable through the three properties below.
            this.norm = new LinearCompressor(-26, 10, 30, -60, this.n_freq);
        }

        /// <summary>
        /// These properties write straight into the compressor's public fields, so a change takes
        /// effect on the next filter call.
        /// </summary>
        public float NormalizerEnergyThreshold
        {
            get { return norm.ener_th; }
            set { norm.ener_th = value; }
        }

        public float GainOneThreshold
        {
            get { return norm.gain_one_th; }
            set { norm.gain_one_th = value; }
        }

        public float GainTwoThreshold
        {
            get { return norm.gain_two_th; }
            set { norm.gain_two_th = value; }
        }

        public Complex_float[] Process_frame(Complex_float[] freq_frame, bool noise_gate_flag, bool norm_flag)
        {

            // Settings are reloaded from Microphone on every frame. Values passed to the
            // constructor or set through the properties last only until the next call.
            ltrhold = Microphone.LowerThreshold;
            utrhold = Microphone.UpperThreshold;
            holdtime = Microphone.HoldTime;
            attack = Microphone.Attack;
            release = Microphone.Release;
            NormalizerEnergyThreshold = Microphone.EnergyThreshold;
            GainOneThreshold = Microphone.GainOneThreshold;
            GainTwoThreshold = Microphone.GainTwoThreshold;

            float[] xrms = new float[this.ener_bands];
            float[] gexp = new float[this.nfft];
            Complex_float[] freq_frame_out = new Complex_float[this.nfft];
            float gain = 1.0f;

            xrms = Calculate_energy_bands(freq_frame);
            if (noise_gate_flag)
            {
                Update_gate(xrms);
            }
            else
            {
                // With the gate off, only g is changed. The counters and moving averages keep
                // their old values and resume from there when the gate is turned back on.
                for (int i = 0; i < this.ener_bands; i++)
                {
                    this.g[i] = 1;
                }
            }

            if (norm_flag)
            {
                // gain stays at 1 when normalization is off.
                gain = norm.filter(freq_frame);
            }


            // Save the data for the next iteration

            for (int i = 0; i < this.ener_bands; i++)
            {
                // The product is kept in a field because Unfold_gain_bands reads mem_gain rather
                // than taking an argument.
                this.mem_gain[i] = this.g[i] * gain;
            }

            gexp = Unfold_gain_bands();

            for (int i = 0; i < nfft; i++)
            {
                // freq_frame must have at least nfft bins. The input array itself is not modified.
                freq_frame_out[i] = freq_frame[i] * gexp[i];
            }

            return freq_frame_out;
        }



        // -------------------- Private functions ---------------------------

        private float[] Calculate_energy_bands(Complex_float[] frame)
        {
            float[] xrms = new float[this.ener_bands];

            if (ener_type.Equals("UNIFORM"))
            {
                // Bands are equal runs of floor(n_freq/ener_bands) bins starting at bin 0. With
                // 257 bins and 16 bands, each band covers 16 bins and bin 256 belongs to no band.
                int nbands_floor = (int)Mathf.Floor((float)this.n_freq / (float)this.ener_bands);
                int i = 0;

                for (int j = 0; j < this.ener_bands; j++)
                {
                    int limit1 = i + nbands_floor;
                    for (int k = i; k < limit1; k++)
                    {
                        xrms[j] = xrms[j] + (frame[k].Abs() * frame[k].Abs());
                    }
                    // An all-zero band is floored at the smallest positive float, so its level
                    // stays finite before it reaches the moving average.
                    xrms[j] = 10*Mathf.Log10(Mathf.Max(xrms[j], float.Epsilon));
                    i = limit1;
                }
            }
            else
            {
                // For any other type, every band level stays at 0.
                Debug.LogError("Energy band type not supported.");
            }
            return xrms;
        }


        /// <summary>
        /// Per-band gate with hysteresis and hold, using th1 = reference + utrhold and th2 =
        /// reference - ltrhold. A band that drops to th2 starts counting low frames and stays low
        /// until it reaches th1. A band that reaches th1 counts high frames until it falls back to
        /// th2. Between the thresholds, with neither count running, both counters clear and g is
        /// held.
        /// </summary>
        private void Update_gate(float[] xrms)
        {
            float g2;
            float g2_exp;
            float th1;
            float th2;

            for (int i = 0; i < this.ener_bands; i++)
            {
                g2 = this.g[i];
                g2_exp = this.mov_avg[i];
                th1 = g2_exp + this.utrhold;
                th2 = g2_exp - this.ltrhold;

                if (xrms[i] <= th2 || (xrms[i] < th1 && this.lthcnt[i] > 0))
                {
                    this.lthcnt[i] = this.lthcnt[i] + 1;
                    this.uthcnt[i] = 0;
                    if (this.lthcnt[i] > this.holdtime)
                    {
                        if (this.lthcnt[i] > (this.release + this.holdtime))
                        {
                            g2 = 0;
                        }
                        else
                        {
                            // After holdtime low frames, the gain falls linearly over release
                            // frames and never rises. With holdtime 5 and release 10, lthcnt 8
                            // gives 1 - 3/10 = 0.7. Beyond holdtime + release frames the gain is
                            // 0.
                            g2 = Mathf.Min((1 - ((float)(lthcnt[i] - this.holdtime) / this.release)), g2);
                        }
                    }

                    // While a band is low, its reference tracks the level quickly, moving 10%
                    // toward it per frame.
                    this.mov_avg[i] = (float)(0.9 * g2_exp + 0.1 * xrms[i]);
                }
                else if (xrms[i] >= th1 || (xrms[i] > th2 && this.uthcnt[i] > 0))
                {
                    this.uthcnt[i] = this.uthcnt[i] + 1;
                    this.lthcnt[i] = 0;
                    // gain smoothing
                    if (g2 < 1)
                    {
                        // The gain rises as uthcnt/attack and reaches exactly 1 when uthcnt equals
                        // attack. With attack 4, the first high frame gives at least 0.25.
                        g2 = Mathf.Max((float)this.uthcnt[i] / (float)this.attack, g2);
                    }
                    else
                    {
                        g2 = 1;
                    }
                    // While a band is high, its reference moves only 2% per frame, so a loud band
                    // raises its own threshold slowly.
                    this.mov_avg[i] = (float)(0.98 * g2_exp + 0.02 * xrms[i]);
                }
                else
                {
                    this.lthcnt[i] = 0;
                    this.uthcnt[i] = 0;
                    this.mov_avg[i] = (float)(0.9 * g2_exp + 0.1 * xrms[i]);
                }
                this.g[i] = g2;
            }

        }

        /// <summary>
        /// Spreads the band gains over nfft bins, using the same band layout as
        /// Calculate_energy_bands.
        /// </summary>
        private float[] Unfold_gain_bands()
        {
            float[] out_array = new float[this.nfft];
            if (this.ener_type.Equals("UNIFORM"))
            {
                int nbands_floor = (int) Mathf.Floor((float)this.n_freq / (float)this.ener_bands);
                // fill the first values
                int start = 0;
                int end = 0;
                for (int i = 0; i < this.ener_bands; i++)
                {
                    end = start + nbands_floor;
                    if (this.mem_gain[i] > 0)
                    {
                        for (int j = start; j < end; j++)
                        {
                            out_array[j] = this.mem_gain[i];
                        }
                    }
                    else if (this.mem_gain[Mathf.Max(i - 1, 0)] > 0 || this.mem_gain[Mathf.Min(i + 1, ener_bands - 1)] > 0)
                    {
                        // fill with the mean of the nearests bands
                        for (int j = start; j < end; j++)
                        {
                            // A zero-gain band next to an open band takes the mean of its two
                            // neighbours. At the edges the clamp makes the band its own neighbour,
                            // so band 0 gets half of band 1's gain. A zero band whose neighbours
                            // are also zero keeps the array's default of 0.
                            out_array[j] = 0.5f * (this.mem_gain[Mathf.Max(i - 1, 0)] + this.mem_gain[Mathf.Min(i + 1, ener_bands - 1)]);
                        }
                    }
                    start = end;
                }

                // fill with the last value
                for (int i = end; i < this.n_freq; i++)
                {
                    // Bins past the last band, such as bin 256 in the 257-bin example, copy the
                    // last band's gain.
                    out_array[i] = this.mem_gain[this.ener_bands - 1];
                }

                // simetric spectrum from n_freq to the end
                int j1 = this.n_freq - 2;
                // Mirrors the gains to match the conjugate half built by FFT.unfold_fft. With nfft
                // 8 and n_freq 5, out[5], out[6] and out[7] take out[3], out[2] and out[1].
                for (int i = this.n_freq; i < this.nfft; i++)
                {
                    out_array[i] = out_array[j1];
                    j1 -= 1;
                }
            }
            else
            {
                Debug.LogError("Energy band type not supported");
            }
            return out_array;
        }




    }
}
