/*
 * Opens a jaw bone in proportion to voice amplitude each frame.
 */
using UnityEngine;

namespace Zensatra.Avatars.Behaviours
{
    public class BoneLipSync : MonoBehaviour
    {
        public VoiceBehaviour Voice;
        public float minJawAngle = 33f;
        public float maxJawAngle = 53f;
        public float volumeMultiplier = 10f;

        public AudioSource VoiceSource;

        public Transform jawBone;

        void Awake()
        {
        }

        void Update()
        {
            if (Voice)
            {
                var soundInVal = Voice.SpeechAmplitude;

                Vector3 finalJawRotation = jawBone.localEulerAngles;
                // Only z changes, while x and y keep the bone's current angles. The lerp is
                // unclamped, so amplitude 0.05 × 10 gives 43 degrees and anything above 0.1
                // rotates past maxJawAngle.
                finalJawRotation.z = Mathf.LerpUnclamped(minJawAngle, maxJawAngle, soundInVal * volumeMultiplier);
                jawBone.localRotation = Quaternion.Euler(finalJawRotation);
            }
        }
    }
}
