using UnityEngine;


namespace Zensatra.Audio {
    /// <summary>
    /// Splits a stream into overlapping windowed blocks, cleans each block in the frequency domain
    /// and rebuilds the output by overlap-add. The output of each call lags its input by overlap
    /// samples.
    /// </summary>
    public class Windower_echo
    {
        private int frame_length;
        private int win_length;
        private int overlap;
        private int nfft;
        private int n_freq;
        private float[] window_fn;
        private float[] previous_in_overlap;
        private float[] previous_processed_overlap;
        private float[] previous_echo;
        private NG_freq noiseGate;
        private TwoPath_EchoCanceller tp_echo_canceller;
        private int count_echo_silence;
        private NLMS_withTwoPath AEC;
        public bool noise_gate_flag;
        public bool norm_flag;
        public bool echo_flag;

        public Windower_echo(int frame_length, int win_length, int overlap, int nfft, int holdtime, float ltrhold, float utrhold, int release, int attack,
            int ener_bands, float mu)
        {

            this.frame_length = frame_length;
            this.win_length = win_length;
            this.overlap = overlap;
            this.nfft = nfft;
            // Only bins 0..nfft/2 of a real signal's spectrum are independent. For example, nfft
            // 512 gives 257 bins.
            this.n_freq = this.nfft / 2 + 1;
            this.previous_in_overlap = new float[this.overlap];
            this.previous_processed_overlap = new float[this.overlap];
            this.previous_echo = new float[this.overlap];

            this.Create_window();
            this.noiseGate = new NG_freq(holdtime, ltrhold, utrhold, release, attack, this.frame_length, this.nfft, ener_bands, "UNIFORM");
            // The canceller looks at 16 past spectra per bin. Its step size is later overwritten
            // from the Microphone settings.
            this.AEC = new NLMS_withTwoPath(this.n_freq, 16, mu, this.win_length, this.nfft); 
            this.count_echo_silence = 0;

            this.noise_gate_flag = true;
            this.norm_flag = true;
            this.echo_flag = true;
        }

        /**
        * window_fn is the analysis window (placed at the position of the window) that has to be
        * used at the frame of `frame_lenth` samples that is being processed. It does not mean that all the lenght
        * of the window is filled with data, maybe it is necessary to add some zeros.
        * Is is necessary that `window_fn` has the property that the sum of all the analysis windows for each frame_lenth
        * has to be 1:
        * 
        * for i in range(frame_length):
        *   wsum = 0
        *   for n in range(start=i, end=signal_lenth, step=frame_lenth):
        *       wsum += info.window_fn[n]
        *   assert(wsum == 1.0)
        * 
        */
        private void Create_window()
        {
            // A square-root Hann of 2*overlap points supplies the rising and falling edges.
            // Because it is applied at both analysis and synthesis, the squared edges of adjacent
            // blocks sum to one across the overlap.
            float[] half_win = this.Cosine_window(2 * this.overlap);
            float[] win = new float[this.win_length];
            int i = 0;
            int j = this.win_length;
            for (; i < this.overlap; i++)
            {
                j -= 1;
                win[i] = half_win[i];                   // Rising part of the hanning window
                win[j] = half_win[2*this.overlap - i-1];  // The falling part of the hanning window
            }
            // The span between the two edges stays flat at 1.0. This needs win_length >=
            // 2*overlap.
            for (; i < j; i++)
            {
                win[i] = 1.0f;
            }
            this.window_fn = win;
        }

        private float[] Cosine_window(int winlen)
        {
            // The divisor is winlen-1, so both end points are exactly zero.
            float N = winlen - 1;
            float[] win = new float[winlen];
            for (int i = 0; i < winlen; i++)
            {
                win[i] = Mathf.Sqrt(0.5f * (1 - Mathf.Cos(Mathf.PI * 2 * i / N)));
            }
            return win;
        }

        /// <summary>
        /// The frame must hold frame_length samples and is overwritten in place with output delayed
        /// by overlap. The echo_frame must be the loudspeaker reference for the same span. Both are
        /// read at indices up to win_length-overlap-1, so win_length must not exceed
        /// frame_length+overlap.
        /// </summary>
        public void Process_frame(ref float[] frame, float[] echo_frame)
        {
            Complex_float[] new_frame = new Complex_float[this.nfft];
            Complex_float[] echo_spectrum = new Complex_float[this.nfft];
            Complex_float[] res = new Complex_float[this.nfft];
            
            // Vamos a crear la trama de entrada que es la mezcal de esta señal con la anterior, con los overlaps
            // Create the local signal
            int i = 0;
            // The first overlap samples of the block are the tail kept from the previous call, for
            // both mic and echo.
            for (; i < this.overlap; i++)
            {
                new_frame[i] = new Complex_float(this.previous_in_overlap[i]* this.window_fn[i]);               // window with rising
                echo_spectrum[i] = new Complex_float(this.previous_echo[i] * this.window_fn[i]);                // window with rising
            }
            for (; i < this.frame_length; i++)
            {
                new_frame[i] = new Complex_float(frame[i - this.overlap] * this.window_fn[i]);                  // put the un-windowed local signal
                echo_spectrum[i] = new Complex_float(echo_frame[i - this.overlap] * this.window_fn[i]);         // put the un-windowed local signal
                // Each input sample is cleared once it is copied, because the same array receives
                // the output below.
                frame[i - this.overlap] = 0.0f;
            }
            
            
            for (; i < this.win_length; i++)
            {
                new_frame[i] = new Complex_float(frame[i - this.overlap] * this.window_fn[i]);                  // put the windowed local signal
                echo_spectrum[i] = new Complex_float(echo_frame[i - this.overlap] * this.window_fn[i]);         // put the windowed local signal
                // The last overlap input samples are stored unwindowed so the next call can window
                // them with the rising edge.
                this.previous_in_overlap[i - this.frame_length] = frame[i - this.overlap];                      // put in memory the windowed local signal for the next iteration
                this.previous_echo[i - this.frame_length] = echo_frame[i - this.overlap];                       // put in memory the windowed local signal for the next iteration
                frame[i - this.overlap] = 0.0f;                                                                 
            }

            // put in the output the previous in overlap signal
            for (i = 0; i < this.overlap; i++)
            {
                // The tail saved from the previous block starts the output. The new block is added
                // on top of it below.
                frame[i] = this.previous_processed_overlap[i];
            }

            // Perform the spectrum analysis
            // the spectrum has the first n_freq elements with the fourier coefficients. The last only meaningfull for it is symetric to the first n_fre-2.
            new_frame = FFT.Compute(new_frame, false);
            echo_spectrum = FFT.Compute(echo_spectrum, false);

            // Perform NLMS_TWOPATH work
            if (this.echo_flag)
            {
                // The canceller returns only n_freq bins, so the conjugate-symmetric upper half is
                // rebuilt before the gate and inverse FFT, which expect nfft bins.
                new_frame = AEC.process_frame(new_frame, echo_spectrum);
                // unfold spectrum
                new_frame = FFT.unfold_fft(new_frame, this.n_freq, this.nfft);
            }

            if (this.noise_gate_flag || this.norm_flag)
            {
                // Perform the noise gate
                new_frame = this.noiseGate.Process_frame(new_frame, this.noise_gate_flag, this.norm_flag);
            }

            // spectrum is a vector of complex_float with nfft components, but the echo is only in the nfft/2+1 components, because is is the symetric
            // the next step must perform the spectrum synthesys
            res = FFT.Compute(new_frame, true);

            // comenzamos a construir la salida
            for (i = 0; i < this.frame_length; i++)
            {
                // The synthesis window is applied on top of the analysis window. With the
                // square-root edges this gives unity gain in the overlap region.
                frame[i] += res[i].Real* this.window_fn[i];
            }
            for (; i < this.win_length; i++)
            {
                // The windowed tail is held back and added to the next block's output.
                this.previous_processed_overlap[i - this.frame_length] = res[i].Real * this.window_fn[i];
            }
        }
    }
}
