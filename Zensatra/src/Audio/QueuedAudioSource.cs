/*
 * Plays decoded remote audio by looping a one-second mono clip of constant ones and, in Unity's
 * audio filter callback, multiplying each output frame by the next sample from a queue of cursored
 * packets. Packets enter through ThreadSafeQueueDecodedPacket. There the queue is trimmed to a
 * small limit, each packet is resampled from 48 kHz to the output rate when the two differ, and
 * arrival is signalled through a reset event. Update, on the main thread, reads that event to keep
 * playback alive and stops the source after packageWaitThreshold seconds without packets. Muting
 * fades the source volume in a coroutine and sets IsMuted only once the fade ends.
 */
using UnityEngine;
using System;
using System.Collections.Concurrent;
using System.Collections;
using Zensatra.Audio.Resampler;
using System.Threading;
using System.Runtime.InteropServices;

namespace Zensatra.Audio
{
    [RequireComponent(typeof(AudioSource))]
    public class QueuedAudioSource : MonoBehaviour
    {
        /// <summary>
        /// Rate that incoming packets are taken to have, and the length in samples of the
        /// one-second carrier clip.
        /// </summary>
        private const int SAMPLE_RATE = 48000;

        private AudioSource audioSource;
        private AudioClip clip;
        /// <summary>
        /// Filled by ThreadSafeQueueCursoredAudioPacket and read by the audio thread, which peeks
        /// and dequeues in DirectFromPacket, so it has to be a concurrent queue.
        /// </summary>
        private ConcurrentQueue<CursoredAudioPacket> cursoredAudioPacketQueue;
        /// <summary>
        /// Stays null until Initialize runs, so before Start the filter callback leaves the buffer
        /// untouched.
        /// </summary>
        private Action<float[], int> FillBuffer;
        private float lastPackageReceiveTime;
        private WdlResampler resampler;
        private bool playing;
        /// <summary>
        /// Advanced by Update and reset by the audio callback, which limits Amplitude updates to
        /// one per PackageTimerStep seconds.
        /// </summary>
        private float CurrentPackageTimer;

        [Tooltip("Wait (in seconds) before deactivating when no audio packages have arrived.")]
        [SerializeField] private float packageWaitThreshold = 0.5f;
        /// <summary>
        /// Set by the queueing path on whatever thread calls it, then read and reset by Update, so
        /// the main-thread receive time gets refreshed.
        /// </summary>
        private ManualResetEventSlim packageReceivedEvent = new ManualResetEventSlim(false);

        public bool IsMuted { get; private set; }

        public float PackageTimerStep = 0.1f;
        public int QueuedAudioPacketLimit = 1;
        public int InputSampleRate { get; private set; }

        public bool ResamplerInterpolate = true;
        public int ResamplerFilterCount = 2;
        public bool ResamplerSinc = false;
        public int ResamplerSincSize = 64;
        public int ResamplerSincInterpolationSize = 32;

        public int outputSampleRate { get; private set; }


        public float Amplitude { get; private set; }

        private void Awake()
        {
            audioSource = GetComponent<AudioSource>();
            cursoredAudioPacketQueue = new ConcurrentQueue<CursoredAudioPacket>();
            // Captured in Awake so that Initialize can decide at Start whether a resampler is
            // needed.
            outputSampleRate = AudioSettings.outputSampleRate;
        }

        void Start()
        {
            Initialize();
        }

        private void Update()
        {
            if (packageReceivedEvent.IsSet)
            {
                lastPackageReceiveTime = Time.time;
                // A source that is not playing at this point, for example after the timeout below
                // stopped it, is restarted by a new packet.
                if (audioSource != null && playing && !audioSource.isPlaying)
                {
                    SetAudioPlayback(true);
                }

                packageReceivedEvent.Reset();
            }

            CurrentPackageTimer += Time.deltaTime;
            // Example: with packageWaitThreshold 0.5 and the last packet seen at 10.0 s, playback
            // stops on the first frame after 10.5 s, and Amplitude drops to zero instead of
            // keeping its last packet value.
            if (audioSource.isPlaying && Time.time > lastPackageReceiveTime + packageWaitThreshold)
            {
                Amplitude = 0;
                SetAudioPlayback(false);
            }
        }

        /// <summary>
        /// Runs on Unity's audio thread through OnAudioFilterRead. data is interleaved with
        /// channels values per frame, and each frame takes one packet sample, so mono packets feed
        /// multichannel output.
        /// </summary>
        private void DirectFromPacket(float[] data, int channels)
        {
            if (!playing || IsMuted)
            {
                Amplitude = 0f;
                return; // don't play anything, so we don't have to check for nulls every time
            }

            // With no packet queued, the buffer is cleared to silence instead of passing the
            // carrier's ones through.
            if (!cursoredAudioPacketQueue.TryPeek(out CursoredAudioPacket packet))
            {
                // fill with 0 (empty audio)
                Array.Clear(data, 0, data.Length);
                return;
            }

            // Steps one interleaved frame at a time; for example, 1024 values with 2 channels
            // consume 512 packet samples.
            for (int i = 0; i < data.Length; i += channels)
            {
                if (packet.SamplesAvailable() <= 0) // we ran out of data in the first packet?
                {
                    // remove first packet. original value with TryPeek will still be in packet so we can use it
                    if (!cursoredAudioPacketQueue.TryDequeue(out _))
                    {
                        break;
                    }

                    if (!cursoredAudioPacketQueue.TryPeek(out packet)) // are we empty now?
                    {
                        // Fill remaining buffer with 0 (empty audio)
                        Array.Clear(data, i, data.Length - i);
                        break;
                    }
                }

                float sample = packet.GetSample();
                for (int j = 0; j < channels; j++)
                {
                    // Multiplies the carrier clip's ones by the packet sample, so every channel of
                    // this frame follows the packet data.
                    data[i + j] *= sample;
                    if (CurrentPackageTimer > PackageTimerStep)
                    {
                        // Amplitude is the absolute value of one sample, taken at most once per
                        // PackageTimerStep, not an average over the buffer.
                        Amplitude = Mathf.Abs(sample);
                        CurrentPackageTimer = 0f;
                    }
                }
            }
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            FillBuffer?.Invoke(data, channels);
        }

        private void Initialize()
        {
            InputSampleRate = SAMPLE_RATE;

            // Set up permanent clip to fill with blanks until we get data.
            clip = AudioClip.Create("mic", SAMPLE_RATE, 1, SAMPLE_RATE, false);

            // Example: an output rate of 44100 Hz creates a resampler from 48000 to 44100, while
            // at 48000 Hz packets are queued unchanged.
            if (InputSampleRate != outputSampleRate)
            {
                resampler = new WdlResampler();

                // The inspector's resampler settings are read only here, so changing them after
                // Start has no effect.
                resampler.SetMode(ResamplerInterpolate, ResamplerFilterCount, ResamplerSinc, ResamplerSincSize, ResamplerSincInterpolationSize);
                resampler.SetFilterParms(0.693f, 0.707f);
                resampler.SetFeedMode(true);
                resampler.SetRates(InputSampleRate, outputSampleRate);
            }
            else
            {
                resampler = null;
            }


            FillBuffer = DirectFromPacket;

            // just fill the initial buffer  with some dummy data so this always plays something.
            float[] data = new float[SAMPLE_RATE];
            // All-ones carrier: DirectFromPacket multiplies it by packet samples, and looping
            // keeps the source producing frames for the filter to shape.
            for (int i = 0; i < SAMPLE_RATE; i++) { data[i] = 1; }
            clip.SetData(data, 0);

            audioSource.clip = clip;
            audioSource.loop = true;
            SetAudioPlayback(true);
            // playing gates DirectFromPacket and lets Update restart the source after a timeout.
            playing = true;
        }

        private void SetAudioPlayback(bool active)
        {
            // Check for spatializer first:
            // we want to stop the source to get rid of leftover information from previous streams
            var dearSource = GetComponent<DearVR.DearVRSource>();
            // When a spatializer source component is on the object, start and stop go through it
            // and the AudioSource is not touched directly.
            if (dearSource)
            {
                if (active) dearSource.DearVRPlay();
                else dearSource.DearVRStop();
                return;
            }
            if (active) audioSource.Play();
            else audioSource.Stop();
        }

        /// <summary>
        /// Robust against race-conditions with peek/enqueue/dequeue of reader/worker thread.
        /// Instead of Enqueue we can also supply a resampled packet.
        /// Please note that this method still has to be called sequentially, to ensure *correct* audio packet order. 
        /// </summary>
        private void ThreadSafeQueueCursoredAudioPacket(CursoredAudioPacket packet)
        {
            // Trims before adding: the loop stops once Count is at most limit + 1, so with limit 1
            // a queue of 4 drops to 2 and holds 3 after the enqueue. The audio thread may dequeue
            // concurrently, so a failed TryDequeue ends the loop.
            while (cursoredAudioPacketQueue.Count - 1 > QueuedAudioPacketLimit) // ensure we at most have our limit
            {
                if (!cursoredAudioPacketQueue.TryDequeue(out _))
                {
                    break;
                }
            }

            if (resampler != null)
            {
                int inbuf_num = packet.Data.Length;

                // Mono request of the packet length; the call returns how many input samples it
                // accepts and where in its own buffer they must be copied.
                int samplesPrepared = resampler.ResamplePrepare(inbuf_num, 1, out float[] inbuf, out int inbuf_offset);
                Array.Copy(packet.Data, 0, inbuf, inbuf_offset, samplesPrepared);

                int outbuf_num = samplesPrepared;

                // Output capacity equals the accepted input count, and only the samplesWritten
                // values reported by ResampleOut are kept in the new packet.
                float[] outbuf = new float[outbuf_num];

                int out_len = outbuf.Length;
                int samplesWritten = resampler.ResampleOut(outbuf, 0, outbuf_num, out_len, 1);

                // Create new trimmed packet
                float[] trimmed = new float[samplesWritten];
                Array.Copy(outbuf, 0, trimmed, 0, samplesWritten);
                CursoredRawAudioPacket cursoredPacket = new CursoredRawAudioPacket(trimmed);
                cursoredAudioPacketQueue.Enqueue(cursoredPacket);
            }
            else
            {
                cursoredAudioPacketQueue.Enqueue(packet);
            }
            packageReceivedEvent.Set();
        }

        public void SetMute(bool mute)
        {
            // IsMuted changes only when a fade-out finishes or an unmute begins, so this check
            // compares against that state.
            if (IsMuted == mute)
                return;

            StartCoroutine(MuteRemoteSource(mute));
        }

        private IEnumerator MuteRemoteSource(bool mute)
        {
            if (mute)
            {
                // Fade-out lowers the volume by 0.2 per step with waits of about 10 ms, so from
                // full volume 1 it takes five steps, about 50 ms, before the source is muted.
                while (audioSource.volume > 0)
                {
                    yield return new WaitForSeconds(0.01f);
                    audioSource.volume -= 0.2f;
                }

                audioSource.mute = mute;
                IsMuted = mute;
            }
            else
            {
                // Unmute clears IsMuted first, so DirectFromPacket resumes output while the volume
                // ramps back up in steps of 0.2.
                IsMuted = mute;
                audioSource.mute = mute;

                while (audioSource.volume < 1)
                {
                    yield return new WaitForSeconds(0.01f);
                    audioSource.volume += 0.2f;
                }
            }
        }

        public void ThreadSafeQueueDecodedPacket(float[] decodedPacket)
        {
            // Public entry for decoded samples: they are wrapped as a raw cursored packet, then
            // trimmed against the limit, resampled if needed, and queued.
            ThreadSafeQueueCursoredAudioPacket(new CursoredRawAudioPacket(decodedPacket));
        }
    }
}
