/*
 * Drives mouth blend shapes from the VoiceBehaviour amplitude each frame: while speaking below the
 * switch threshold it picks a random blend shape and weights it by amplitude times 10000, and when
 * not speaking it zeroes blend shape 1.
 */
using UnityEngine;

namespace Zensatra.Avatars.Behaviours
{
    public class BlendShapeLipSync : MonoBehaviour
    {
        public VoiceBehaviour Voice;

        int currentBlendShape = 0;
        int numBlendShapes = 0;
        private const float BlendShapeSwitchAmplitudeThreshold = 0.1f;
        private const float BlendShapeAmplitudeScaler = 10000f;

        public AudioSource VoiceSource;
        public SkinnedMeshRenderer LipRenderer;

        void Awake()
        {
            // The count is read only once, so LipRenderer must be assigned before Awake.
            numBlendShapes = LipRenderer.sharedMesh.blendShapeCount;
        }

        void Update()
        {
            if (Voice)
            {
                float amplitude = Voice.SpeechAmplitude;

                if (Voice.Speaking && amplitude < BlendShapeSwitchAmplitudeThreshold)
                {
                    currentBlendShape = Random.Range(0, numBlendShapes);
                    // For example, amplitude 0.005 gives a weight of 50.
                    LipRenderer.SetBlendShapeWeight(currentBlendShape, amplitude * BlendShapeAmplitudeScaler);
                }

                if (!Voice.Speaking)
                {
                    currentBlendShape = 1;
                    LipRenderer.SetBlendShapeWeight(currentBlendShape, 0);
                }
            }
        }
    }
}
