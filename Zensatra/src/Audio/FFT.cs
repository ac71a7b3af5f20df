/*
 * Computes an in-place radix-2 FFT and rebuilds a full conjugate-symmetric spectrum from its lower
 * half. Compute reorders samples by bit reversal, then runs log2(N) butterfly stages whose twiddle
 * root is halved at each stage. It scales by 1/sqrt(N) in both directions, so a forward call
 * followed by a reverse call returns the input up to rounding.
 */
using UnityEngine;

namespace Zensatra.Audio {
    public class FFT
    {
        /** Calculates the Fourier Transform of a Complex_float vector
        @param frame the array of function to evaluate, must be power of 2 in length!
        @param reverse true for do the manipulation in reverse mode, false otherwise
        @return the Fourier Transform of frame
        */
        public static Complex_float[] Compute(Complex_float[] frame, bool reverse)
        {
            // The frame is overwritten in place and the same array is returned. For a length of 8,
            // num_bits is 3, num_points is 8 and n2 is 4.
            int num_bits = (int)Mathf.Log(frame.Length, 2);
            int num_points = 1;
            for (int i = 0; i < num_bits; i++)
            {
                num_points <<= 1;
            }
            int n2 = num_points >> 1;

            int butterfly_seg_length = 0;
            Complex_float wAngle = new Complex_float(-1.0f, 0.0f);
            // inv_index holds the bit-reversed value of index and is advanced by a carry that runs
            // from the top bit down. For 8 points, 1 swaps with 4 and 3 swaps with 6. The index <
            // inv_index test makes each pair swap only once.
            for (int index = 0, inv_index = 0; index < num_points - 1; index++)
            {
                if (index < inv_index)
                {
                    Complex_float odd_sample = frame[index];
                    frame[index] = frame[inv_index];
                    frame[inv_index] = odd_sample;
                }
                butterfly_seg_length = n2;
                while (butterfly_seg_length <= inv_index)
                {
                    inv_index -= butterfly_seg_length;
                    butterfly_seg_length >>= 1;
                }
                inv_index += butterfly_seg_length;
            }
            butterfly_seg_length = 1;

            for (int level = 0; level < num_bits; level++)
            {
                int half_segment = butterfly_seg_length;
                butterfly_seg_length <<= 1;
                Complex_float wStep = new Complex_float(1.0f, 0.0f);
                for (int trig_vals = 0; trig_vals < half_segment; trig_vals++)
                {
                    int inv_index = trig_vals;
                    while (inv_index < num_points)
                    {
                        int outer_ix = inv_index + half_segment;
                        Complex_float tempValue = wStep * frame[outer_ix];
                        frame[outer_ix] = frame[inv_index] - tempValue;
                        frame[inv_index] = frame[inv_index] + tempValue;
                        inv_index += butterfly_seg_length;
                    }
                    wStep *= wAngle;
                }
                // The new sine is computed from the old cosine, so it must be set before Real is
                // overwritten. Starting from -1, the next root is -i in forward mode and +i in
                // reverse mode.
                wAngle.Imag = Mathf.Sqrt((1.0f - wAngle.Real) / 2.0f);
                if (!reverse) wAngle.Imag = -wAngle.Imag;
                wAngle.Real = Mathf.Sqrt((1.0f + wAngle.Real) / 2.0f);
            }

            float Num_points_norm = 1.0f / Mathf.Sqrt(num_points);
            for (int i = 0; i < num_points; i++)
            {
                frame[i] = frame[i] * Num_points_norm;
            }

            return frame;

        }

        public static Complex_float[] unfold_fft(Complex_float[] x, int nbands, int nfft)
        {
            // x holds nbands = nfft/2+1 bins. For nfft 8, out[7], out[6] and out[5] receive
            // conj(x[1]), conj(x[2]) and conj(x[3]). Bins 0 and 4 have no mirror. The result is a
            // new array, so x is left unchanged.
            Complex_float[] out_array = new Complex_float[nfft];

            int j = nfft - 1;
            out_array[0] = x[0];
            out_array[nbands - 1] = x[nbands - 1];

            for (int i = 1; i < (nbands - 1); i++)
            {
                out_array[i] = x[i];
                out_array[j] = x[i].Conj();
                j--;
            }

            return out_array;
        }
    }
}
