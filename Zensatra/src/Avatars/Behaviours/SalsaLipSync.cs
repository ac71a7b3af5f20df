/*
 * Feeds voice amplitude into a Salsa3D component each frame as its average value, which is set to
 * zero when the avatar is not speaking.
 */
using UnityEngine;
using CrazyMinnow.SALSA;

namespace Zensatra.Avatars.Behaviours
{
    public class SalsaLipSync : MonoBehaviour
    {
        public VoiceBehaviour Voice;
        public Salsa3D Salsa;

        float boost = 0.65f;
        float salsaAverageCalc = 0f;
        const float SalsaMax = 0.012f;

        void Awake()
        {
        }

        void Update()
        {
            if (Voice)
            {
                var soundInVal = Voice.SpeechAmplitude;

                if (Voice.Speaking)
                {
                    // Amplitude is raised to the power 0.65 and then scaled by 0.012: amplitude 1
                    // gives 0.012, and amplitude 0.1 gives about 0.0027.
                    salsaAverageCalc = Mathf.Pow(soundInVal, boost) * SalsaMax;
                }
                else
                {
                    salsaAverageCalc = 0;
                }
                Salsa.average = salsaAverageCalc;
            }
        }
    }
}
