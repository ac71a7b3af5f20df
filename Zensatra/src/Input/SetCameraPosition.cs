/*
 * Moves the desktop camera head to target over duration, shaped by curve, but only when the active
 * input is a KBAMInput. For any other input it logs a warning and returns.
 */
using Zensatra.Managers;
using Zensatra.Platforms;
using UnityEngine;

namespace Zensatra.Input
{
    public class SetCameraPosition : MonoBehaviour
    {
        [Tooltip("Target transform for currently active camera.")]
        [SerializeField] private Transform target;
        [Tooltip("Lerp to target duration.")]
        [SerializeField] private float duration = 0.5f;
        [Tooltip("Animation curve for the animation.")]
        [SerializeField] private AnimationCurve curve;

        public void MoveCamera()
        {
            if (InputManager.Instance.Input is not KBAMInput kbInput)
            {
                Debug.LogWarning($"{nameof(SetCameraPosition)}::{nameof(MoveCamera)}: Current implmentation doesn't support {DesktopPlatform.CurrentMode}");
                return;
            }

            // Switches KBAMPlatform to Select mode with a null argument before the head lerp
            // starts.
            KBAMPlatform.SetMode(KBAMPlatform.Mode.Select, null);
            kbInput.LerpHeadTo(target.position, target.rotation, duration, curve);
        }
    }
}
