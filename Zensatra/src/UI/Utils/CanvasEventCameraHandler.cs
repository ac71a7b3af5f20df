/*
 * Keeps a canvas's worldCamera set to the event camera of the active desktop mode:
 * KBAMPlatform.EventCamera in KBAM mode, and VRUI.EventCamera in VR or None. It applies the
 * current mode as soon as it is enabled and then follows every ModeChange until it is disabled. An
 * unassigned canvas only logs a warning.
 */
using UnityEngine;

namespace Zensatra.UI.Utils
{
    public class CanvasEventCameraHandler : MonoBehaviour
    {
        [Tooltip("Canvas which event camera is update according to active platform.")]
        [SerializeField]
        private Canvas canvas;
        
        private void OnEnable()
        {
            Platforms.DesktopPlatform.ModeChange += OnModeChange;
            // This direct call is needed because a mode change raised before this component was
            // enabled would otherwise be missed.
            OnModeChange(Platforms.DesktopPlatform.CurrentMode);
        }

        private void OnDisable()
        {
            Platforms.DesktopPlatform.ModeChange -= OnModeChange;
        }

        private void OnModeChange(Platforms.DesktopPlatform.Mode mode)
        {
            if (!canvas)
            {
                Debug.LogWarning("CanvasEventCameraHandle::UpdateEventCamera: Canvas not found!");
                return;
            }

            switch (mode)
            {
                case Platforms.DesktopPlatform.Mode.KBAM:
                    canvas.worldCamera = Platforms.KBAMPlatform.EventCamera;
                    break;
                case Platforms.DesktopPlatform.Mode.None:
                case Platforms.DesktopPlatform.Mode.VR:
                    canvas.worldCamera = VR.VRUI.EventCamera;
                    break;
                default:
                    Debug.LogError($"CanvasEventCameraHandle::UpdateEventCamera: Unknown DesktopPlatform.Mode {Platforms.DesktopPlatform.CurrentMode}.");
                    break;
            }
        }
    }
}
