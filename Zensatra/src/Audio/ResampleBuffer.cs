/*
 * Converts fixed-length frames to another sample rate by linear interpolation and writes them into
 * a ring buffer. Init must run first; Resample writes samples and advances the head that
 * GetPosition reports, and readers copy frames out with GetData, wrapping at the buffer end.
 */
using UnityEngine;

namespace Zensatra.Audio
{
    public class ResampleBuffer
    {
        float[] resampleBufferData;
        int currentWritePosition = 0;
        int currentReadPosition = 0;

        int[] startSampleIndices;
        float[] interpolationFactors;

        int outputLength;

        public void Init(int inputSampleRate, int outputSampleRate, int inputLength, int bufferSizeSeconds)
        {
            resampleBufferData = new float[outputSampleRate * bufferSizeSeconds];

            float sampleFactor = (float)outputSampleRate / (float)inputSampleRate;
            outputLength = Mathf.FloorToInt((float)inputLength * sampleFactor);
            startSampleIndices = new int[outputLength];
            interpolationFactors = new float[outputLength];
            for (int i = 0; i < outputLength; ++i)
            {
                // Example: 48000 in, 16000 out and 2400-sample frames give a factor of 1/3 and 800
                // outputs, so output 1 reads input 3 with fraction 0. From 44100 to 48000, output
                // 1 blends inputs 0 and 1 at fraction 0.91875.
                float i_out = i / sampleFactor; // (inverse) resample factor
                int iSampleIndex = Mathf.FloorToInt(i_out);
                startSampleIndices[i] = iSampleIndex;
                interpolationFactors[i] = i_out - iSampleIndex;
            }
        }

        public void Resample(float[] inputData)
        {
            for (int i = 0; i < outputLength; ++i)
            {
                // The neighbour index wraps to the start of the frame, so the last output may
                // blend in the frame's first sample.
                resampleBufferData[currentWritePosition] = (1 - interpolationFactors[i]) * inputData[startSampleIndices[i]] +
                    interpolationFactors[i] * inputData[(startSampleIndices[i] + 1) % inputData.Length];
                currentWritePosition = (currentWritePosition + 1) % resampleBufferData.Length;
            }
        }

        public int GetPosition()
        {
            return currentWritePosition;
        }

        public void GetData(ref float[] encoderFrameData, int lastBufferEndPosition)
        {
            for (int i = 0; i < encoderFrameData.Length; ++i)
            {
                currentReadPosition = (lastBufferEndPosition + i) % resampleBufferData.Length;
                encoderFrameData[i] = resampleBufferData[currentReadPosition];
            }
        }
    }

}
