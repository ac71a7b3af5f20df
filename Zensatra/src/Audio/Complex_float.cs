/*
 * Complex_float is a single-precision complex number with arithmetic operators for complex and
 * real operands. Subtraction is built from negation and addition. Division by a complex value
 * multiplies by the conjugate and scales by the inverse squared magnitude. Copy_complex copies
 * elements one by one, and because the type is a struct, each element is copied as a value.
 */
using UnityEngine;

namespace Zensatra.Audio {
    /// <summary>
    /// A mutable complex value type, so arrays of it hold values rather than references.
    /// </summary>
    public struct Complex_float
    {
        public float Real;
        public float Imag;

        public Complex_float(float re, float im)
        {
            Real = re;
            Imag = im;
        }
        /// <summary>
        /// The imaginary part is set to zero, which turns a real sample into a complex value.
        /// </summary>
        public Complex_float(float re)
        {
            Real = re;
            Imag = 0f;
        }

        /// <summary>
        /// The magnitude is the square root of the sum of squares. For example, (3, 4) gives 5.
        /// </summary>
        public float Abs()
        {
            return Mathf.Sqrt(Real * Real + Imag * Imag);
        }

        public Complex_float Conj()
        {
            return new Complex_float(Real, -Imag);
        }

        public static Complex_float operator +(Complex_float A, Complex_float B)
        {
            return new Complex_float(A.Real + B.Real, A.Imag + B.Imag);
        }
        public static Complex_float operator +(float A, Complex_float B)
        {

            return new Complex_float(A + B.Real, B.Imag);
        }
        public static Complex_float operator +(Complex_float A, float B)
        {

            return new Complex_float(A.Real + B, A.Imag);
        }
        public static Complex_float operator -(Complex_float A)
        {
            return new Complex_float(-A.Real, -A.Imag);
        }
        public static Complex_float operator -(Complex_float A, Complex_float B)
        {
            // Subtraction negates B and then reuses the addition operator, so both follow the same
            // component-wise rule.
            return A + (-B);
        }
        public static Complex_float operator -(float A, Complex_float B)
        {
            return A + (-B);
        }
        public static Complex_float operator -(Complex_float A, float B)
        {
            return A + (-B);
        }
        public static Complex_float operator *(Complex_float A, Complex_float B)
        {
            // (a+bi)(c+di) = (ac-bd) + (ad+bc)i. For example, (1,2)*(3,4) = (3-8, 4+6) = (-5, 10).
            return new Complex_float(A.Real * B.Real - A.Imag * B.Imag, A.Real * B.Imag + A.Imag * B.Real);
        }
        public static Complex_float operator *(Complex_float A, float B)
        {
            return new Complex_float(A.Real * B, A.Imag * B);
        }
        public static Complex_float operator *(float A, Complex_float B)
        {
            return new Complex_float(A * B.Real, A * B.Imag);
        }
        public static Complex_float operator /(Complex_float A, Complex_float B)
        {
            // The result is A*conj(B)/|B|^2. A zero B divides by zero, so the caller adds a bias
            // first.
            double C = 1 / (B.Real * B.Real + B.Imag * B.Imag);
            // For example, A=(1,0) and B=(0,2) give C=0.25, a real part of 0 and an imaginary part
            // of -2*0.25 = -0.5, so 1/(2i) = -0.5i.
            return new Complex_float((float)((A.Real * B.Real + A.Imag * B.Imag) * C),
                                     (float)((-A.Real * B.Imag + A.Imag * B.Real) * C));
        }
        public static Complex_float operator /(Complex_float A, float B)
        {
            return new Complex_float(A.Real / B, A.Imag / B);
        }
        public static Complex_float operator /(float A, Complex_float B)
        {
            double C = 1 / (B.Real * B.Real + B.Imag * B.Imag);
            // A real value divided by B is A*conj(B)/|B|^2. For example, 2/(1,1) gives C=0.5 and
            // the result (1, -1).
            return new Complex_float((float)(A * B.Real * C), (float)(-A * B.Imag * C));
        }

        /// <summary>
        /// Copies the first <paramref name="length"/> elements of one array of complex_float into another.
        /// </summary>
        /// <param name="orig_array">input array</param>
        /// <param name="out_array">output array</param>
        /// <param name="length">length of both arrays</param>
        public static void Copy_complex(Complex_float[] orig_array, ref Complex_float[] out_array, int length)
        {
            // When length is 0, nothing is copied. If either array is shorter than length, earlier
            // elements are written before the index throws.
            for (int j = 0; j < length; j++)
            {
                out_array[j] = orig_array[j];
            }
        }
    }
}
