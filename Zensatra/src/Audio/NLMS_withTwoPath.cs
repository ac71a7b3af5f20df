/*
 * Cancels acoustic echo per frequency bin with a multi-frame NLMS filter guided by a two-path
 * double-talk detector. NLMS_withTwoPath.process_frame passes the far-end and near-end spectra to
 * TwoPath_EchoCanceller.process_frame. That method checks for far-end silence, runs and adapts its
 * own background filter, filters with the foreground weights, and compares both residuals with the
 * near signal through two NCC_DT_detect_TimeDomain instances. From the silence and double-talk
 * results, the main class chooses its step size or resets weights, adapts and filters. It then
 * copies its weights into the foreground path, so the detector judges the main filter on the next
 * frame. Step sizes and thresholds are reloaded from Microphone every frame.
 */
using UnityEngine;

namespace Zensatra.Audio {
    /// <summary>
    /// Produces a double-talk statistic from the normalized cross-correlation between a near-end
    /// signal and a residual, with both taken back to the time domain.
    /// </summary>
    class NCC_DT_detect_TimeDomain
    {
        private float forg_factor;
        private int n_bands;
        private int winlen;
        private int nfft;
        private float red;
        private float sigma_d;
        private float sigma_e;
        private float decision_ratio;
        private int count;

        public NCC_DT_detect_TimeDomain(float forg_factor, int n_bands, int winlen, int nfft)
        {
            this.forg_factor = forg_factor;
            this.n_bands = n_bands;
            this.winlen = winlen;
            this.nfft = nfft;
            // red starts at 0 and both energies start at 1, so the first few ratios are pulled
            // toward 1.
            this.red = 0.0f;
            this.sigma_d = 1.0f;
            this.sigma_e = 1.0f;
            this.decision_ratio = 1.0f;
            this.count = 0;
        }

        public float detect(Complex_float[] near_spec, Complex_float[] error_spec)
        {
            Complex_float[] ref_block = new Complex_float[nfft];
            Complex_float[] error_block = new Complex_float[nfft];

            // Unfolding builds new arrays, so the in-place inverse FFT below does not overwrite
            // the caller's spectra.
            Complex_float[] near_spec_unfolded = FFT.unfold_fft(near_spec, n_bands, nfft);
            Complex_float[] error_spec_unfolded = FFT.unfold_fft(error_spec, n_bands, nfft);

            float red_block = 0.0f;
            float sigma_d_block = 0.0f;
            float sigma_e_block = 0.0f;

            ref_block = FFT.Compute(near_spec_unfolded, true);
            error_block = FFT.Compute(error_spec_unfolded, true);

            // Only the first winlen time samples are compared, so winlen must not exceed nfft.
            for (int i = 0; i < winlen; i++)
            {
                red_block += error_block[i].Real * ref_block[i].Real;
                sigma_d_block += ref_block[i].Real * ref_block[i].Real;
                sigma_e_block += error_block[i].Real * error_block[i].Real;
            }

            // Exponential smoothing: with forg_factor 0.8, each statistic keeps 80% of its old
            // value and takes 20% of the new block.
            red = forg_factor * red + (1.0f - forg_factor) * red_block;
            sigma_d = forg_factor * sigma_d + (1.0f - forg_factor) * sigma_d_block;
            sigma_e = forg_factor * sigma_e + (1.0f - forg_factor) * sigma_e_block;

            // One minus the normalized correlation. If the residual equals the near signal the
            // ratio is near 0; if the residual is zero or uncorrelated it drifts toward 1. The
            // small constant keeps the division finite when both energies are 0.
            decision_ratio = 1 - red / (Mathf.Sqrt(sigma_d * sigma_e) + 0.000001f);

            return decision_ratio;

        }

        /// <summary>
        /// Restores the statistics set by the constructor.
        /// </summary>
        public void reset()
        {
            red = 0.0f;
            sigma_d = 1.0f;
            sigma_e = 1.0f;
            decision_ratio = 1.0f;
        }


    }

    /// <summary>
    /// Holds a background filter that adapts on its own and a foreground filter whose weights are
    /// written in from outside. It decides double talk from how closely each filter's residual
    /// still resembles the near signal.
    /// </summary>
    class TwoPath_EchoCanceller
    {
        private int num_bands;
        private int delay_blocks;
        public float mu_max_bg;
        private float mu_bg;
        public float mu_max_fg;
        private float mu_fg;
        /// <summary>
        /// Weights and far-end history are indexed [frame delay, bin], and row 0 of x_mem holds the
        /// newest far-end spectrum.
        /// </summary>
        private Complex_float[,] W_fg;
        private Complex_float[,] W_bg;
        private Complex_float[,] x_mem;
        private Complex_float[] E_fg;
        private Complex_float[] E_bg;
        private NCC_DT_detect_TimeDomain DTD_fg;
        private NCC_DT_detect_TimeDomain DTD_bg;
        private bool DT_detected;
        private int count_DT;
        private int count_silence;

        public float th_bg;
        public float th_fg;
        public float th_bg_dt_off;
        public float th_fg_dt_off;
        public float silence_th;


        public TwoPath_EchoCanceller(int num_bands, int delay_blocks, float mu_max_bg, float mu_max_fg, int winlen, int nfft)
        {
            this.num_bands = num_bands;
            this.delay_blocks = delay_blocks;
            this.mu_max_bg = mu_max_bg;
            this.mu_bg = mu_max_bg;
            this.mu_max_fg = mu_max_fg;
            this.mu_fg = mu_max_fg;

            this.W_fg = new Complex_float[this.delay_blocks, this.num_bands];
            this.W_bg = new Complex_float[this.delay_blocks, this.num_bands];
            this.x_mem = new Complex_float[this.delay_blocks, this.num_bands];
            this.E_fg = new Complex_float[this.num_bands];
            this.E_bg = new Complex_float[this.num_bands];
            this.DTD_fg = new NCC_DT_detect_TimeDomain(0.8f, this.num_bands, winlen, nfft);
            this.DTD_bg = new NCC_DT_detect_TimeDomain(0.8f, this.num_bands, winlen, nfft);
            this.DT_detected = false;
            this.count_DT = 0;
            this.count_silence = 0;

            // These thresholds are also reloaded at the start of every process_frame call.
            this.th_bg = Microphone.ThresholdBackground;
            this.th_fg = Microphone.ThresholdForeground;
            this.th_bg_dt_off = Microphone.ThresholdBackgroundDetectionOff;
            this.th_fg_dt_off = Microphone.ThresholdForegroundDetectionOff;
            this.silence_th = Microphone.ThresholdSilence;
        }

        public void reset_weights_fg()
        {
            for (int i = 0; i < this.delay_blocks; i++)
            {
                for (int j = 0; j < this.num_bands; j++)
                {
                    this.W_fg[i, j] = new Complex_float(0);
                }
            }
        }

        public void reset_weights_bg()
        {
            for (int i = 0; i < this.delay_blocks; i++)
            {
                for (int j = 0; j < this.num_bands; j++)
                {
                    this.W_bg[i, j] = new Complex_float(0.0f);
                }
            }
        }

        /// <summary>
        /// Shifts the history down one row and drops the oldest row. It must run once per frame
        /// before filtering, so that row j holds the spectrum from j frames ago.
        /// </summary>
        public void update_memory(Complex_float[] new_far_spec)
        {
            for (int i = this.delay_blocks - 1; i > 0; i--)
            {
                for (int j = 0; j < this.num_bands; j++)
                {
                    this.x_mem[i, j] = this.x_mem[i - 1, j];
                }
            }
            for (int i = 0; i < this.num_bands; i++)
            {
                this.x_mem[0, i] = new_far_spec[i];
            }
        }

        /// <summary>
        /// Per-bin NLMS step: W += mu * conj(E) * x / (sum over delays of |x|^2 + 1e-6). den is
        /// conj(x)*x, so its imaginary part is 0. The step uses E_bg from the latest filter_bg, so
        /// filter_bg must run first on the current history. With mu_bg at 0 the weights do not
        /// change.
        /// </summary>
        public void update_weigths_bg()
        {
            Complex_float[] den = new Complex_float[this.num_bands];
            Complex_float[,] num = new Complex_float[this.delay_blocks, this.num_bands];

            for (int i = 0; i < this.num_bands; i++)
            {
                den[i] = new Complex_float(0.0f);
                for (int j = 0; j < this.delay_blocks; j++)
                {
                    num[j, i] = this.mu_bg * this.E_bg[i].Conj() * this.x_mem[j, i];
                    den[i] += this.x_mem[j, i].Conj() * this.x_mem[j, i];
                }
                den[i] = den[i] + 0.000001f;
            }

            for (int i = 0; i < this.delay_blocks; i++)
            {
                for (int j = 0; j < this.num_bands; j++)
                {
                    this.W_bg[i, j] += num[i, j] / den[j];
                }
            }
        }

        public void update_weigths_fg()
        {
            Complex_float[] den = new Complex_float[this.num_bands];
            Complex_float[,] num = new Complex_float[this.delay_blocks, this.num_bands];

            for (int i = 0; i < this.num_bands; i++)
            {
                den[i] = new Complex_float(0.0f);
                for (int j = 0; j < this.delay_blocks; j++)
                {
                    num[j, i] = this.mu_fg * this.E_fg[i].Conj() * this.x_mem[j, i];
                    den[i] += this.x_mem[j, i].Conj() * this.x_mem[j, i];
                }
                den[i] = den[i] + 0.000001f;
            }

            for (int i = 0; i < this.delay_blocks; i++)
            {
                for (int j = 0; j < this.num_bands; j++)
                {
                    this.W_fg[i, j] = this.W_fg[i, j] + num[i, j] / den[j];
                }
            }
        }

        public void write_weights_fg(Complex_float[,] new_weights)
        {
            for (int i = 0; i < this.delay_blocks; i++)
            {
                for (int j = 0; j < this.num_bands; j++)
                {
                    this.W_fg[i, j] = new_weights[i, j];
                }
            }
        }

        public void write_weights_bg(Complex_float[,] new_weights)
        {
            for (int i = 0; i < this.delay_blocks; i++)
            {
                for (int j = 0; j < this.num_bands; j++)
                {
                    this.W_bg[i, j] = new_weights[i, j];
                }
            }
        }

        /// <summary>
        /// Computes the residual per bin as E = d - sum over delays of conj(W) * x. The conjugate
        /// here pairs with conj(E) in the weight update.
        /// </summary>
        public void filter_bg(Complex_float[] d)
        {
            for (int i = 0; i < this.num_bands; i++)
            {
                Complex_float num = new Complex_float(0);
                for (int j = 0; j < this.delay_blocks; j++)
                {
                    num += this.W_bg[j, i].Conj() * this.x_mem[j, i];
                }
                this.E_bg[i] = d[i] - num;
            }
        }

        public void filter_fg(Complex_float[] d)
        {
            for (int i = 0; i < this.num_bands; i++)
            {
                Complex_float num = new Complex_float(0.0f);
                for (int j = 0; j < this.delay_blocks; j++)
                {
                    num += this.W_fg[j, i].Conj() * this.x_mem[j, i];
                }
                this.E_fg[i] = d[i] - num;
            }
        }

        /// <summary>
        /// Sums |X|^2 over the first num_bands bins, since X times its conjugate is real. Silence
        /// is reported when the total is strictly below ener_th.
        /// </summary>
        public bool is_echo_silence(Complex_float[] echo_spect, float ener_th)
        {
            float inten = 0.0f;
            for (int i = 0; i < this.num_bands; i++)
            {
                inten += (echo_spect[i] * echo_spect[i].Conj()).Abs();
            }
            if (inten < ener_th)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// far_silence is an output. It becomes true only once far-end silence has lasted
        /// delay_blocks consecutive frames, and on every silent frame after that; each of those
        /// frames also resets both filters and both detectors. Shorter silence only sets both step
        /// sizes to 0, which freezes the background weights.
        /// </summary>
        public bool process_frame(Complex_float[] new_far_frame, Complex_float[] new_near_frame, ref bool far_silence)
        {
            // Read DTD thresholds
            th_bg = Microphone.ThresholdBackground;
            th_fg = Microphone.ThresholdForeground;
            th_bg_dt_off = Microphone.ThresholdBackgroundDetectionOff;
            th_fg_dt_off = Microphone.ThresholdForegroundDetectionOff;
            silence_th = Microphone.ThresholdSilence;

            float dtd_fg_val;
            float dtd_bg_val;
            bool DTD_out = false;

            far_silence = is_echo_silence(new_far_frame, silence_th);

            if (far_silence == true)
            {
                Complex_float.Copy_complex(new_near_frame, ref new_far_frame, new_near_frame.Length);
                far_silence = false;
                this.count_silence += 1;
                mu_fg = 0.0f;
                mu_bg = 0.0f;

                if (this.count_silence >= this.delay_blocks)
                {
                    reset_weights_bg();
                    reset_weights_fg();
                    this.DTD_fg.reset();
                    this.DTD_bg.reset();
                    far_silence = true;
                }
            }
            else
            {
                // normal work
                this.count_silence = 0;
                mu_fg = mu_max_fg;
                mu_bg = mu_max_bg;
            }

            // The order matters: the history is shifted first, then both residuals are computed,
            // then the background weights are updated.
            update_memory(new_far_frame);

            filter_fg(new_near_frame);
            filter_bg(new_near_frame);

            update_weigths_bg();

            // Filtering again after the update means the background detector sees the residual of
            // the updated weights.
            filter_bg(new_near_frame);

            // Both detectors read the near spectrum and a residual over the same n_bands bins.
            // Lower values mean the residual still resembles the near signal.
            dtd_fg_val = DTD_fg.detect(new_near_frame, E_fg);
            dtd_bg_val = DTD_bg.detect(new_near_frame, E_bg);

            // Hysteresis: double talk turns on when both ratios fall below th_bg and th_fg, and
            // turns off when both rise above the off thresholds. Otherwise the previous state is
            // kept.
            if (dtd_bg_val < th_bg && dtd_fg_val < th_fg)
            {
                DT_detected = true;
            }
            else if (dtd_bg_val > th_bg_dt_off && dtd_fg_val > th_fg_dt_off)
            {
                DT_detected = false;
            }

            // DTD_out starts false on each call, so it becomes true only here or through the
            // far-silence override below. count_DT counts frames since double talk ended and is
            // held at 1 from the second of those frames on.
            if (DT_detected)
            {
                this.count_DT = 0;
                DTD_out = true;
            }
            else
            {
                count_DT += 1;
                if (count_DT >= 2)
                {
                    this.count_DT = 1;
                    DTD_out = false;
                }
            }

            // if the far speech is silence the adaptation must not be stopped
            if (far_silence == true)
            {
                DTD_out = true;
            }

            return DTD_out;
        }
    }


    /// <summary>
    /// The main echo canceller, running its own NLMS filter per bin. Its step size ramps up after
    /// silence and drops during double talk. Staged resets follow when double talk persists.
    /// </summary>
    class NLMS_withTwoPath
    {
        private int num_bands;
        private int delay_blocks;
        public float mu_max;
        private float mu;
        private Complex_float[,] W;
        private Complex_float[,] x_mem;
        private Complex_float[] E;
        private TwoPath_EchoCanceller TP_DTD;
        private int count_frames;
        private int count_dt;
        public int reset_speed;
        public int adaptation_time_after_silence;
        public float mu_after_silence;

        public NLMS_withTwoPath(int num_bands, int delay_blocks, float mu, int winlen, int nfft)
        {
            this.num_bands = num_bands;
            this.delay_blocks = delay_blocks;

            // mu_max ends up taken from Microphone.MuMax, and reset_speed below is likewise taken
            // from Microphone.
            mu_max = mu;
            mu_max = Microphone.MuMax;

            this.mu = mu_max;
            this.W = new Complex_float[this.delay_blocks, this.num_bands];
            this.x_mem = new Complex_float[this.delay_blocks, this.num_bands];
            this.E = new Complex_float[this.num_bands];
            // The two-path helper gets a background step of 0.95 and a foreground step of 0. Its
            // foreground weights come from write_weights_fg.
            this.TP_DTD = new TwoPath_EchoCanceller(this.num_bands, this.delay_blocks, 0.95f, 0.0f, winlen, nfft);
            this.count_frames = 0;
            this.count_dt = 0;
            this.reset_speed = 4;
            this.reset_speed = Microphone.ResetSpeed;
            this.adaptation_time_after_silence = Microphone.AdaptationTimeAfterSilence; // The time fater silence where the weigths adaptation is performed normally
            this.mu_after_silence = mu_max;
        }

        public void reset_weights()
        {
            for (int i = 0; i < this.delay_blocks; i++)
            {
                for (int j = 0; j < this.num_bands; j++)
                {
                    this.W[i, j] = new Complex_float(0.0f);
                }
            }
        }

        // Implementation of the NLMS algorithm
        public void update_weights(Complex_float[] x, Complex_float[] d)
        {
            // Pushes x into a history kept separately from the helper's, computes the a-priori
            // residual E, then applies the same NLMS step as the helper using this.mu. Call it
            // once per frame, since each call shifts the history.
            Complex_float[,] num = new Complex_float[this.delay_blocks, this.num_bands];
            Complex_float[] den = new Complex_float[this.num_bands];
            Complex_float g_block = new Complex_float(0.0f);

            // update the input signal memory
            for (int i = this.delay_blocks - 1; i > 0; i--)
            {
                for (int j = 0; j < this.num_bands; j++)
                {
                    this.x_mem[i, j] = this.x_mem[i - 1, j];
                }
            }
            for (int i = 0; i < this.num_bands; i++)
            {
                this.x_mem[0, i] = x[i];
            }

            // filter

            for (int j = 0; j < this.num_bands; j++)
            {
                g_block = new Complex_float(0.0f);
                for (int i = 0; i < this.delay_blocks; i++)
                {
                    g_block += this.W[i, j].Conj() * this.x_mem[i, j];
                }
                this.E[j] = d[j] - g_block;
            }

            // update weights
            for (int j = 0; j < this.num_bands; j++)
            {
                den[j] = new Complex_float(0.0f);
                for (int i = 0; i < this.delay_blocks; i++)
                {
                    num[i, j] = this.mu * this.E[j].Conj() * this.x_mem[i, j];
                    den[j] = den[j] + this.x_mem[i, j].Conj() * this.x_mem[i, j];
                }
                den[j] = den[j] + 0.000001f;
            }

            for (int i = 0; i < this.delay_blocks; i++)
            {
                for (int j = 0; j < this.num_bands; j++)
                {
                    this.W[i, j] = this.W[i, j] + num[i, j] / den[j];
                }
            }

        }

        /// <summary>
        /// process_frame assigns mu on every path before adapting, so a value set here lasts only
        /// until the next process_frame call.
        /// </summary>
        public void Scale_mu(float scale_factor)
        {
            mu = mu_max * scale_factor;
        }

        /// <summary>
        /// Computes the residual with the current weights and returns it as a new num_bands array.
        /// After update_weights, this is the a-posteriori error.
        /// </summary>
        public Complex_float[] filter(Complex_float[] d)
        {
            Complex_float[] y = new Complex_float[this.num_bands];
            Complex_float acum = new Complex_float(0.0f);
            for (int j = 0; j < this.num_bands; j++)
            {
                acum = new Complex_float(0.0f);
                for (int i = 0; i < this.delay_blocks; i++)
                {
                    acum += this.W[i, j].Conj() * this.x_mem[i, j];
                }
                y[j] = d[j] - acum;
            }

            return y;
        }

        public Complex_float[] process_frame(Complex_float[] d, Complex_float[] x)
        {
            bool DT_detected = false;
            bool far_silence = false;

            this.mu_max = Microphone.MuMax;
            this.reset_speed = Microphone.ResetSpeed;
            this.adaptation_time_after_silence = Microphone.AdaptationTimeAfterSilence;
            this.mu_after_silence = Microphone.MuAfterSilence;

            // x is the far-end reference spectrum and d is the near-end spectrum; far_silence is
            // written by the helper.
            DT_detected = TP_DTD.process_frame(x, d, ref far_silence);

            if (far_silence)
            {
                // After sustained far-end silence the filter restarts from zero. Setting
                // count_frames to 0 restarts the ramp below.
                reset_weights();
                this.mu = 0.0f;
                this.count_frames = 0;
            }
            else
            // Step size incremet after silence:
            // Due to the delay between the echo path and the identified path after silence this 
            // may be needed
            if (this.count_frames < this.adaptation_time_after_silence)
            {
                // Ramps mu linearly over adaptation_time_after_silence frames. With mu_max 0.5 and
                // 10 frames, mu goes 0.05, 0.10, up to 0.5. When that setting is 0 the branch is
                // skipped, so no division by zero occurs. The ramp also runs at start-up, because
                // count_frames starts at 0.
                float inc = this.mu_max / this.adaptation_time_after_silence;
                this.count_frames += 1;
                this.mu = inc * this.count_frames;

                // reset the double talk detection in this time
                this.count_dt = 0;
            }
            else
            // NORMAL WORK
            if (DT_detected)
            {
                this.count_dt += 1;

                // Staged response to continued double talk, counted in consecutive frames. With
                // delay_blocks 16 and reset_speed 4, frames 1-16 zero the upper bins and frames
                // 17-64 reset all weights each frame. Frames 65-96 restore mu_max, and frame 97
                // resets the weights and restarts the count. mu stays 0.4 except during the 65-96
                // stage.
                this.mu = 0.4f;

                if (this.count_dt > (this.reset_speed + 2) * this.delay_blocks)
                {
                    // If the transfer functions are very different reset
                    // bad working
                    reset_weights();
                    this.count_dt = 0;
                }
                else if (this.count_dt > this.reset_speed * this.delay_blocks)
                {
                    // recover after a false detection
                    this.mu = this.mu_max;
                }
                else if (this.count_dt > this.delay_blocks)
                {
                    // To accelerate the adaptation
                    reset_weights();
                }
                else
                {
                    // eliminate high frequency components
                    reset_over_4khz();
                }
            }
            else
            {
                this.mu = this.mu_max;
                this.count_dt = 0;
            }

            // Adaptation runs on every path, including mu 0 after silence, so the history still
            // shifts every frame.
            update_weights(x, d);

            this.E = filter(d);

            // reset if error is too big:
            if (power(this.E) > power(d))
            {
                reset_weights();
                Complex_float.Copy_complex(d, ref this.E, num_bands);
            }
            // Copies W element by element into the helper's foreground filter. The next frame's
            // detector judges these weights without sharing the array.
            TP_DTD.write_weights_fg(W);
            return this.E;
        }

        public void reset_over_4khz()
        {
            // Zeroes the weights from bin ceil(num_bands/2) upward at every delay. With 257 bins,
            // that covers bins 129 to 256.
            int un_terci = (int)Mathf.Ceil(this.num_bands / 2f);
            for (int j = 0; j < this.delay_blocks; j++)
            {
                for (int i = un_terci; i < this.num_bands; i++)
                {
                    this.W[j, i] = new Complex_float(0.0f);
                }
            }
        }

        public float power(Complex_float[] x)
        {
            float acum = 0;
            // Sums |x|^2 over every element of the array, not only the first num_bands.
            for (int i = 0; i < x.Length; i++)
            {
                acum += x[i].Abs() * x[i].Abs();
            }

            return acum;
        }


    }
}
