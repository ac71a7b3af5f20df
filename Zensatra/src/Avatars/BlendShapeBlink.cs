/*
 * While Random is on, eases blend shape 0 on every deforming mesh to fully closed and back open,
 * starting a blink at random 2 to 5 second intervals.
 */
using UnityEngine;

namespace Zensatra.Avatars
{
    public class BlendShapeBlink : MonoBehaviour
    {
        public bool Random = true;
        public SkinnedMeshRenderer[] deformingMeshes;

        private float currentBlinkInterval = 0.5f;
        private float currentScale;
        private float wantedScale;
        private float timeSinceLastBlink;

        // Update is called once per frame
        void Update()
        {
            if (Random)
            {
                timeSinceLastBlink += Time.deltaTime;

                // Moves 20·dt of the way to the goal each frame: about a third at 60 fps, so from
                // 0 the scale passes 0.9 after six frames and the goal drops back to 0. The clamp
                // keeps it in 0–1 when a long frame overshoots.
                currentScale += 20f * Time.deltaTime * (wantedScale - currentScale);
                currentScale = Mathf.Max(Mathf.Min(currentScale, 1f), 0f);

                foreach (var mesh in deformingMeshes)
                {
                    mesh.SetBlendShapeWeight(0, currentScale * 100f);
                }

                if (currentScale > 0.9f)
                {
                    wantedScale = 0f;
                }

                if (timeSinceLastBlink > currentBlinkInterval)
                {
                    timeSinceLastBlink = 0f;
                    currentBlinkInterval = UnityEngine.Random.Range(2f, 5f);
                    wantedScale = 1f;
                }
            }
        }
    }
}
