/*
 * Coordinates the keyboard-and-mouse crosshair, toolbar and tablet. It reacts to KBAMPlatform mode
 * flags, DesktopPlatform mode and tablet visibility events, and to the backquote and Escape keys
 * in Update. The last-awakened instance is kept in a static field so that the static
 * SetCrosshairActive can reach its crosshair.
 */
using Zensatra.JalnoRel.UI;
using Zensatra.Platforms;
using UnityEngine;

namespace Zensatra.UI.KBAM
{
    [RequireComponent(typeof(Canvas))]
    public class KBAMUI : MonoBehaviour
    {
        private static KBAMUI instance;

        [SerializeField]
        private GameObject crosshair;

        public static bool IsCameraOn;
        
        private void Awake()
        {
            instance = this;
        }

        private void OnEnable()
        {
            KBAMPlatform.ModeChange += OnKBAMPlatformModeChange;
            DesktopPlatform.ModeChange += OnDesktopPlatformModeChange;
            JalnoRel.UI.Tablet.VisibilityChange += OnTabletVisibilityChange;
        }

        private void OnDisable()
        {
            KBAMPlatform.ModeChange -= OnKBAMPlatformModeChange;
            DesktopPlatform.ModeChange -= OnDesktopPlatformModeChange;
            JalnoRel.UI.Tablet.VisibilityChange -= OnTabletVisibilityChange;
        }

        private void Update()
        {
            if (UnityEngine.Input.GetKeyDown(KeyCode.BackQuote))
            {
                // The crosshair is only touched when crosshair mode is on. It hides when the
                // toolbar is closed and returns when the toolbar opens.
                if (Toolbar.Visible && crosshair.gameObject.activeInHierarchy &&
                    (KBAMPlatform.CurrentMode & KBAMPlatform.Mode.Crosshair) == KBAMPlatform.Mode.Crosshair)
                {
                    SetCrosshairActive(false);
                }
                else if (!Toolbar.Visible && !crosshair.gameObject.activeInHierarchy &&
                         (KBAMPlatform.CurrentMode & KBAMPlatform.Mode.Crosshair) == KBAMPlatform.Mode.Crosshair)
                {
                    SetCrosshairActive(true);
                }
                // The toolbar flips on every backquote press, whether or not a crosshair branch
                // ran. For example, with crosshair mode on, the toolbar open and the crosshair
                // shown, one press hides both.
                Toolbar.SetVisibility(!Toolbar.Visible);
            }

            if (IsCameraOn && UnityEngine.Input.GetKeyDown(KeyCode.Escape))
            {
                KBAMPlatform.ToggleMouselook();
            }
        }

        private void OnKBAMPlatformModeChange(KBAMPlatform.Mode mode)
        {
            // Mode is a flag set, so crosshair mode is tested by masking, and other flags may be
            // set alongside it.
            bool IsCrosshairActive = (mode & KBAMPlatform.Mode.Crosshair) == KBAMPlatform.Mode.Crosshair;

            SetCrosshairActive(IsCrosshairActive);
            // Switching into crosshair mode closes the tablet unless IsCameraOn is set.
            if (IsCrosshairActive && !IsCameraOn)
            {
                JalnoRel.UI.Tablet.Hide();
            }
        }

        private void OnDesktopPlatformModeChange(DesktopPlatform.Mode mode)
        {
            // In VR the toolbar always shows; outside VR it shows only while the tablet is hidden.
            if (mode == DesktopPlatform.Mode.VR)
            {
                Toolbar.SetVisibility(true);
            }
            else
            {
                Toolbar.SetVisibility(!JalnoRel.UI.Tablet.Visible);
            }
        }
        
        private void OnTabletVisibilityChange(bool visible)
        {
            // Toolbar and tablet are kept exclusive only in KBAM mode. Showing the tablet in
            // crosshair mode hides the crosshair, but hiding the tablet does not bring the
            // crosshair back here.
            if (DesktopPlatform.CurrentMode == DesktopPlatform.Mode.KBAM)
            {
                bool isCrosshairActive = (KBAMPlatform.CurrentMode & KBAMPlatform.Mode.Crosshair) == KBAMPlatform.Mode.Crosshair;
                if (visible && isCrosshairActive)
                {
                    SetCrosshairActive(false);
                }

                Toolbar.SetVisibility(!visible);
            }
        }

        public static void SetCrosshairActive(bool active)
        {
            // Unity's object truth test skips the call when no instance has awoken or the
            // crosshair is unassigned or destroyed.
            if (instance && instance.crosshair)
            {
                instance.crosshair.SetActive(active);
            }
        }
    }
}
