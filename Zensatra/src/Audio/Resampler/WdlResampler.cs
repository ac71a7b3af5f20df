using System;

namespace Zensatra.Audio.Resampler
{
    /// <summary>
    /// Sample-rate converter with the call shape of the WDL resampler: linear (or nearest)
    /// interpolation behind cascaded biquad low-pass filters, or windowed sinc. Interleaved
    /// frames of nch channels; in feed mode the caller says how many input frames it provides.
    /// </summary>
    public class WdlResampler
    {
        private bool interp = true, sinc, feedMode;
        private int filterCount = 1, sincSize = 64, channels = 1;
        private float filterPos = 0.693f, filterQ = 0.707f;
        private double inRate = 44100, outRate = 44100;
        private float[] buffer = new float[0];
        private int buffered;     // frames held in buffer
        private double position;  // read position in frames
        private double b0, b1, b2, a1, a2;
        private double[] filterState = new double[0]; // x1, x2, y1, y2 per pass and channel

        public void SetMode(bool interp, int filterCount, bool sinc, int sincSize = 64, int sincInterpSize = 32)
        {
            this.interp = interp;
            this.filterCount = Math.Max(0, filterCount);
            this.sinc = sinc;
            this.sincSize = Math.Max(4, sincSize & ~1);
            Reset();
        }

        public void SetFilterParms(float filterPos = 0.693f, float filterQ = 0.707f)
        {
            this.filterPos = filterPos;
            this.filterQ = filterQ;
            UpdateFilter();
        }

        public void SetFeedMode(bool inputDriven)
        {
            feedMode = inputDriven;
        }

        public void SetRates(double rateIn, double rateOut)
        {
            inRate = rateIn > 1 ? rateIn : 1;
            outRate = rateOut > 1 ? rateOut : 1;
            UpdateFilter();
        }

        public void Reset()
        {
            buffered = sinc ? sincSize / 2 : 0;
            position = buffered;
            Array.Clear(buffer, 0, buffer.Length);
            filterState = new double[filterCount * channels * 4];
        }

        /// <summary>
        /// Hands out room for the next input. In feed mode n is the number of input frames the
        /// caller will write; otherwise n is the number of output frames wanted. Returns the
        /// number of input frames to write at inbuf[inbufOffset].
        /// </summary>
        public int ResamplePrepare(int n, int nch, out float[] inbuf, out int inbufOffset)
        {
            if (nch != channels)
            {
                channels = Math.Max(1, nch);
                Reset();
            }
            int needed = feedMode ? n :
                Math.Max(0, (int)Math.Ceiling(position + n * inRate / outRate) + (sinc ? sincSize / 2 : 1) - buffered);
            if (buffer.Length < (buffered + needed) * channels)
            {
                Array.Resize(ref buffer, (buffered + needed) * channels * 2);
            }
            inbuf = buffer;
            inbufOffset = buffered * channels;
            return needed;
        }

        /// <summary>
        /// Takes nsamplesIn prepared input frames and writes at most nsamplesOut output frames
        /// to outBuffer at outBufferIndex. Returns the number of frames written; input not yet
        /// used stays for the next call.
        /// </summary>
        public int ResampleOut(float[] outBuffer, int outBufferIndex, int nsamplesIn, int nsamplesOut, int nch)
        {
            bool filtered = !sinc && filterCount > 0 && inRate != outRate;
            if (filtered && inRate > outRate)
            {
                Filter(buffer, buffered * channels, nsamplesIn);
            }
            buffered += nsamplesIn;

            double step = inRate / outRate;
            int half = sincSize / 2;
            int written = 0;
            while (written < nsamplesOut)
            {
                int index = (int)position;
                if (index + (sinc ? half : interp ? 1 : 0) >= buffered)
                {
                    break;
                }
                double frac = position - index;
                for (int c = 0; c < channels; c++)
                {
                    outBuffer[outBufferIndex + written * channels + c] = sinc ? Sinc(index, frac, c) :
                        interp ? (float)(buffer[index * channels + c] * (1 - frac) + buffer[(index + 1) * channels + c] * frac) :
                        buffer[index * channels + c];
                }
                written++;
                position += step;
            }
            if (filtered && inRate < outRate)
            {
                Filter(outBuffer, outBufferIndex, written);
            }

            // Drop the frames that are used up, keeping the history a sinc needs.
            int drop = Math.Min(buffered, Math.Max(0, (int)position - (sinc ? half : 0)));
            if (drop > 0)
            {
                Array.Copy(buffer, drop * channels, buffer, 0, (buffered - drop) * channels);
                buffered -= drop;
                position -= drop;
            }
            return written;
        }

        private float Sinc(int index, double frac, int c)
        {
            // Cut off at the lower of the two Nyquist frequencies, Blackman window over sincSize taps.
            double cutoff = Math.Min(1.0, outRate / inRate);
            int half = sincSize / 2;
            double sum = 0;
            for (int k = -half + 1; k <= half; k++)
            {
                double x = k - frac;
                double w = 0.42 + 0.5 * Math.Cos(Math.PI * x / half) + 0.08 * Math.Cos(2 * Math.PI * x / half);
                double s = x == 0 ? 1 : Math.Sin(Math.PI * cutoff * x) / (Math.PI * cutoff * x);
                sum += buffer[(index + k) * channels + c] * cutoff * s * w;
            }
            return (float)sum;
        }

        private void UpdateFilter()
        {
            // RBJ low-pass at filterPos of the lower Nyquist, run at the higher rate.
            double rate = Math.Max(inRate, outRate);
            double w0 = 2 * Math.PI * Math.Min(0.49, filterPos * Math.Min(inRate, outRate) / 2 / rate);
            double alpha = Math.Sin(w0) / (2 * filterQ), cos = Math.Cos(w0), a0 = 1 + alpha;
            b0 = (1 - cos) / 2 / a0;
            b1 = (1 - cos) / a0;
            b2 = b0;
            a1 = -2 * cos / a0;
            a2 = (1 - alpha) / a0;
        }

        private void Filter(float[] data, int offset, int frames)
        {
            if (filterState.Length != filterCount * channels * 4)
            {
                filterState = new double[filterCount * channels * 4];
            }
            for (int pass = 0; pass < filterCount; pass++)
            {
                for (int c = 0; c < channels; c++)
                {
                    int s = (pass * channels + c) * 4;
                    for (int i = 0; i < frames; i++)
                    {
                        int at = offset + i * channels + c;
                        double x = data[at];
                        double y = b0 * x + b1 * filterState[s] + b2 * filterState[s + 1] - a1 * filterState[s + 2] - a2 * filterState[s + 3];
                        filterState[s + 1] = filterState[s];
                        filterState[s] = x;
                        filterState[s + 3] = filterState[s + 2];
                        filterState[s + 2] = y;
                        data[at] = (float)y;
                    }
                }
            }
        }
    }
}
