/*
 * Switches between the VR and KBAM sub-platforms and their matching input modules, and keeps one
 * static current mode and event camera for other code to read. The scene instance registers itself
 * in Awake so the static SetMode and ToggleMode can reach it; before that they do nothing. A
 * change enables the chosen platform and input module, disables the other, records the mode,
 * resolves that mode's event camera and raises ModeChange.
 */
using Zensatra.Input;
using Zensatra.UI.KBAM;
using Zensatra.UI.VR;

using System;

using UnityEngine;
using UnityEngine.EventSystems;

namespace Zensatra.Platforms
{
    public class DesktopPlatform : AbstractPlatform
    {
        /// <summary>
        /// None is the default value of CurrentMode, so the first request for KBAM or VR passes the
        /// change check.
        /// </summary>
        public enum Mode {
            None = 0,
            KBAM = 1,
            VR = 2
        }

        public AbstractPlatform VR;
        public AbstractPlatform KBAM;
        public BaseInputModule VRInputModule;
        public BaseInputModule KBAMInputModule;

        public static Mode CurrentMode { get; private set; }
        public static Camera CurrentEventCamera { get; private set; }

        public static event Action<Mode> ModeChange;

        private static DesktopPlatform instance;

        private void Awake()
        {
            instance = this;
        }

        public void SetModeInternal(Mode mode)
        {
            // A request for the mode already set is ignored, so listeners are not notified twice
            // and the camera is not looked up again.
            if (CurrentMode != mode)
            {
                VR.SetActive(mode == Mode.VR);
                VRInputModule.enabled = mode == Mode.VR;
                KBAM.SetActive(mode == Mode.KBAM);
                KBAMInputModule.enabled = mode == Mode.KBAM;

                // CurrentMode is assigned before GetCurrentEventCamera because that method
                // switches on CurrentMode; swapping the two lines would fetch the camera of the
                // old mode.
                CurrentMode = mode;
                CurrentEventCamera = GetCurrentEventCamera();
                ModeChange?.Invoke(mode);
            }
        }

        private Camera GetCurrentEventCamera()
        {
            switch (CurrentMode)
            {
                case Mode.None:
                    return null;
                case Mode.KBAM:
                    if (KBAM.GetComponentInChildren<KBAMInput>() is var input && input != null)
                    {
                        return input.EventCamera;
                    }
                    else
                    {
                        Debug.LogError($"DesktopPlatform::GetCurrentEventCamera: KBAMInput not found!");
                    }
                    break;
                case Mode.VR:
                    if (VRUI.EventCamera != null)
                    {
                        return VRUI.EventCamera;
                    }
                    else
                    {
                        Debug.LogError($"DesktopPlatform::GetCurrentEventCamera: VRUI.EventCamera not found!");
                    }
                    break;
            }
            return null;
        }

        /// <summary>
        /// The active flag is not read: any call selects KBAM mode.
        /// </summary>
        public override void SetActive(bool active)
        {
            SetModeInternal(Mode.KBAM);
        }

        public static void SetMode(Mode mode)
        {
            instance?.SetModeInternal(mode);
        }

        /// <summary>
        /// Toggling swaps KBAM and VR; from None there is nothing to swap, so it logs an error and
        /// leaves the mode unchanged.
        /// </summary>
        public static void ToggleMode()
        {
            switch(CurrentMode)
            {
                case Mode.KBAM:
                    SetMode(Mode.VR);
                    break;
                case Mode.VR:
                    SetMode(Mode.KBAM);
                    break;
                default:
                    Debug.LogError($"DesktopPlatform::ToggleMode: Can't toggle from {CurrentMode}!");
                    break;
            }
        }
    }
}
