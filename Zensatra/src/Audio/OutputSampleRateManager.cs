/*
 * When enabled in the inspector, replaces the audio output sample rate at start by resetting the
 * audio configuration with the chosen rate, default 48000.
 */
using UnityEngine;

namespace Zensatra.Audio
{
    public class OutputSampleRateManager : MonoBehaviour
    {
        public bool SetSampleRateOn = false;
        public int SetSampleRate = 48000;

        void Start()
        {
            if (SetSampleRateOn)
            {
                var config = AudioSettings.GetConfiguration();
                config.sampleRate = SetSampleRate;
                AudioSettings.Reset(config);
            }
        }
    }
}
