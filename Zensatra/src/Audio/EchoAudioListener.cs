using System;
using System.Collections.Concurrent;
using UnityEngine;


namespace Zensatra.Audio
{
    /// <summary>
    /// Taps the audio reaching this object's listener chain, resamples each channel to a
    /// caller-chosen rate and queues interleaved stereo frames for an echo reference consumer.
    /// </summary>
    public class EchoAudioListener : MonoBehaviour
    {
        public int num_channels { private set; get; }

        // audio data from this listener
        public ConcurrentQueue<float[]> farend_frame;
        public ConcurrentQueue<int> aux_queue;

        private AudioSource audioSource;
        private ResampleBuffer resampler_l;
        private ResampleBuffer resampler_r;
        private int lastResampleBufferPosition;

        private float[] listened_data;

        private float[] chan_l_upsample;
        private float[] chan_r_upsample;
        private float[] chan_l_dnsample;
        private float[] chan_r_dnsample;
        private float[] interleaved_dnsample;

        private int sampleRate;
        private int outputSampleRate;

        private bool running;

        private int written_samples;
        private int output_frame_samples;

        private void Start()
        {
            sampleRate = AudioSettings.outputSampleRate;
            num_channels = 0;

            farend_frame = new ConcurrentQueue<float[]>();
            aux_queue = new ConcurrentQueue<int>();
            resampler_l = new ResampleBuffer();
            resampler_r = new ResampleBuffer();

            written_samples = 0;
            running = false;
            Debug.Log("Echo Listener created.");
        }

        private void Update()
        {
        }

        /// <summary>
        /// Runs on the audio thread, so frames are handed over through concurrent queues. Buffer
        /// sizes are taken from the first callbacks, which is why initialization waits until
        /// written_samples is non-zero.
        /// </summary>
        private void OnAudioFilterRead(float[] data, int channels)
        {
            num_channels = channels;
            written_samples = data.Length;
            if (running)
            {
                // Copy before processing because the data buffer belongs to the audio engine and
                // is passed on to the output after this returns.
                Array.Copy(data, listened_data, written_samples);

                // write into circular resample buffers
                stereo_de_interleave(listened_data, ref chan_l_upsample, ref chan_r_upsample);
                // The resample buffers are circular with outputSampleRate slots, so one second of
                // resampled audio fits before wrapping.
                resampler_l.Resample(chan_l_upsample);
                resampler_r.Resample(chan_r_upsample);

                // read resampled buffers, downsample and send them to the caller
                while (ResampledDataAvailable(lastResampleBufferPosition, resampler_l, outputSampleRate,
                               output_frame_samples / 2))
                {
                    // read the resampled signal
                    resampler_l.GetData(ref chan_l_dnsample, lastResampleBufferPosition);
                    resampler_r.GetData(ref chan_r_dnsample, lastResampleBufferPosition);
                    // Advance by one mono frame and wrap at the buffer size. For example, at 16000
                    // Hz with 320-sample interleaved frames the read position steps by 160 and
                    // returns to 0 after 100 frames.
                    lastResampleBufferPosition =
                        (lastResampleBufferPosition + output_frame_samples / 2) % outputSampleRate;

                    // interleave it and store it for the plugin
                    stereo_interleave(chan_l_dnsample, chan_r_dnsample, ref interleaved_dnsample);
                    // Each queued entry is its own copy, so a later frame does not overwrite
                    // earlier ones still in the queue.
                    farend_frame.Enqueue((float[])interleaved_dnsample.Clone());

                    // make sure the quueue isn't building up
                    while (farend_frame.Count > 3)
                    {
                        float[] dummy;
                        // Drop the oldest frames so the reference stays within about three frames
                        // of live output instead of drifting behind.
                        farend_frame.TryDequeue(out dummy);
                    }
                }
            }
        }

        /// <summary>
        /// output_frame_size counts interleaved stereo samples, so each channel frame is half of
        /// it. Nothing happens until at least one audio callback has set written_samples, and
        /// running stays false until then.
        /// </summary>
        public void initialize_and_turn_on(int new_sampling_rate, int output_frame_size)
        {
            // if streaming is available, create resampler, resampling buffer and grab buffer here
            outputSampleRate = new_sampling_rate;
            output_frame_samples = output_frame_size;
            if (written_samples > 0)
            {
                listened_data = new float[written_samples]; // the name is not correct when channels > 2, but initialization to 0 is fine.
                chan_l_upsample = new float[written_samples / 2];
                chan_r_upsample = new float[written_samples / 2];
                chan_l_dnsample = new float[output_frame_size / 2];
                chan_r_dnsample = new float[output_frame_size / 2];
                interleaved_dnsample = new float[output_frame_size];
                // Both resamplers share the device rate and the per-channel block size so the left
                // and right positions stay in step.
                resampler_l.Init(sampleRate, new_sampling_rate, written_samples / 2, 1);
                resampler_r.Init(sampleRate, new_sampling_rate, written_samples / 2, 1);
                lastResampleBufferPosition = 0; // position of the last resampled signal that was retrieved.
                Debug.Log("Resamplers initialized in echo listener.");
                running = true;
            }
        }

        /// <summary>
        /// The queue is drained after clearing running so no new frames are added during the drain.
        /// </summary>
        public void turn_off_and_empty_queue()
        {
            // turn access to ongoing streaming off and empty the queue
            running = false;
            float[] dummy;
            while (farend_frame.TryDequeue(out dummy)) ;
        }

        /// <summary>
        /// samples is the number of mono output samples; only the left channel of each stereo pair
        /// is copied out.
        /// </summary>
        public void copy_resampled_buffer(ref float[] out_samples, int samples, int out_sampling_rate)
        {
            float maxValue = 0f;
            float[] frame = new float[2 * samples];

            // if there's no data, fill with zeros (this is typical for several calls at the beginning)
            if (!running)
            {
                // The first call arms capture. The queue is still empty on that call, so zeros are
                // returned.
                initialize_and_turn_on(out_sampling_rate, 2 * samples);
            }

            float[] queued;
            if (!farend_frame.TryDequeue(out queued))
            {
                // Only the first half of frame is zeroed here, but a freshly allocated array is
                // already all zero.
                for (int i = 0; i < samples; i++)
                {
                    frame[i] = 0;
                }
            }
            else
            {
                // Assumes queued frames hold exactly 2 * samples values, which matches the size
                // requested in initialize_and_turn_on.
                Array.Copy(queued, frame, 2 * samples);
            }

            // deinterleave and find the maximum value
            int ctr_in_frame = 0;
            int ctr_deinter = 0;
            for (int i = 0; i < samples; i++)
            {
                out_samples[ctr_deinter++] = frame[ctr_in_frame++];
                ctr_in_frame++; // skip one sample, because it's two channels
                // for debugging
                if (out_samples[i] > maxValue)
                {
                    maxValue = out_samples[i];
                }
            }
        }

        public void stereo_de_interleave(float[] interleaved, ref float[] chan_l, ref float[] chan_r)
        {
            // Assumes exactly two interleaved channels; with more channels the samples would be
            // split incorrectly.
            int length = interleaved.Length / 2; // single channel data length
            int interleaved_ctr = 0;

            for (int i = 0; i < length; i++)
            {
                chan_l[i] = interleaved[interleaved_ctr++];
                chan_r[i] = interleaved[interleaved_ctr++];
            }
        }

        public void stereo_interleave(float[] chan_l, float[] chan_r, ref float[] interleaved)
        {
            int length = interleaved.Length / 2; // single channel data length
            int interleaved_ctr = 0;

            for (int i = 0; i < length; i++)
            {
                interleaved[interleaved_ctr++] = chan_l[i];
                interleaved[interleaved_ctr++] = chan_r[i];
            }
        }

        /// <summary>
        /// Check if there's enough resampled audio.
        /// </summary>
        /// <returns><c>true</c>, if data available was resampledted, <c>false</c> otherwise.</returns>
        /// <param name="lastResampleBufferPosition">Last resample buffer position.</param>
        /// <param name="resampler">Resampler.</param>
        /// <param name="resampleBufferSize">Resample buffer size.</param>
        /// <param name="resampleFrameSize">Resample frame size.</param>
        private bool ResampledDataAvailable(int lastResampleBufferPosition, ResampleBuffer resampler,
            int resampleBufferSize, int resampleFrameSize)
        {
            // Only the left resampler's position is checked; the right one is assumed to advance
            // identically.
            return DistanceSamples(lastResampleBufferPosition, resampler.GetPosition(), resampleBufferSize) >=
                   resampleFrameSize;
        }

        /// <summary>
        /// Returns the distance between samples x1 and x2 
        /// It takes the buffer wrap into account
        /// </summary>
        /// <returns>The distance samples.</returns>
        /// <param name="x1">The x coordinate.</param>
        /// <param name="x2">The y coordinate.</param>
        /// <param name="bufferSize">Buffer size.</param>
        private int DistanceSamples(int x1, int x2, int bufferSize)
        {
            // The write position has wrapped past the buffer end, so count the tail plus the head.
            // For example, with x1 = 15900, x2 = 60 and size 16000 the distance is 160.
            if (x2 < x1)
                return (bufferSize - x1) + x2;
            return x2 - x1;
        }
    }
}
