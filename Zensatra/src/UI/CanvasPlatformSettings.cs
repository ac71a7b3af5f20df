/*
 * Switches a canvas between two serialized layouts depending on the desktop platform mode: VR mode
 * uses vrSettings and every other mode uses kbamSettings. Start applies the current mode once, and
 * while the component is enabled each ModeChange event reapplies it.
 */
using System;
using Zensatra.Platforms;
using UnityEngine;
using UnityEngine.Serialization;

namespace Zensatra.UI
{
    public class CanvasPlatformSettings : MonoBehaviour
    {
        [Tooltip("Target canvas will be adjusted depending on the Platform and predefined settings.")]
        [SerializeField]
        private Canvas canvas;

        [SerializeField]
        [FormerlySerializedAs("winKBAMSettings")]
        private CanvasSettings kbamSettings;

        [SerializeField]
        private CanvasSettings vrSettings;

        private void Start()
        {
            OnDesktopPlatformModeChange(DesktopPlatform.CurrentMode);
        }

        private void OnEnable()
        {
            DesktopPlatform.ModeChange += OnDesktopPlatformModeChange;
        }

        private void OnDisable()
        {
            DesktopPlatform.ModeChange -= OnDesktopPlatformModeChange;
        }

        private void OnDesktopPlatformModeChange(DesktopPlatform.Mode mode)
        {
            SetSettings(mode == DesktopPlatform.Mode.VR ? vrSettings : kbamSettings);
        }

        private void SetSettings(CanvasSettings settings)
        {
            canvas.renderMode = settings.RenderMode;
            // planeDistance only takes effect when the render mode is ScreenSpaceCamera.
            canvas.planeDistance = settings.planeDistance;

            var canvasTransform = (RectTransform) canvas.GetComponent<RectTransform>();
            // Position and rotation are reset to the parent's origin each time, so the settings
            // vary only render mode, plane distance and uniform scale; a uniformScale of 0.002
            // gives a scale of (0.002, 0.002, 0.002).
            canvasTransform.localScale = Vector3.one * settings.uniformScale;
            canvasTransform.localPosition = Vector3.zero;
            canvasTransform.localRotation = Quaternion.identity;
        }

        [Serializable]
        private struct CanvasSettings
        {
            public RenderMode RenderMode;
            public float uniformScale;
            public float planeDistance;
        }
    }
}
