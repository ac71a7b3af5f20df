/*
 * Exposes a QueuedAudioSource's amplitude and input sample rate, and turns amplitude into a
 * per-frame Speaking flag that the lip sync components read.
 */
using UnityEngine;
using Zensatra.Audio;

namespace Zensatra.Avatars.Behaviours
{
    public class VoiceBehaviour : MonoBehaviour
    {
        [Tooltip("Threshold the voice amplitude must cross before the avatar is considered speaking.")]
        public float SpeechAmplitudeThreshold = 0.01f;
        public bool Speaking { get; private set; }
        public int SampleRate { get { return AudioSource.InputSampleRate; } }
        public float SpeechAmplitude { get { return AudioSource.Amplitude; } }
        public QueuedAudioSource AudioSource;

        void Awake()
        {
        }

        void Update()
        {
            // Recomputed once per frame, so a component reading Speaking in its own Update may see
            // this frame's value or the last one, depending on script order. With threshold 0.01,
            // amplitude -0.02 counts as speaking.
            Speaking = Mathf.Abs(AudioSource.Amplitude) > SpeechAmplitudeThreshold;
        }
    }
}
