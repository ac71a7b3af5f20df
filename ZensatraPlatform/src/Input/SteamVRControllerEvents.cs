/*
 * Translates one hand's SteamVR Input actions into the inherited controller state and events every
 * frame. Update reads the thumb button, then the stick or pad vector, then trigger and grip, each
 * of which can be read as an analog axis checked against a threshold or as a button. For axes and
 * the grip button, edges are found by comparing the new pressed flag with a stored one, and in
 * toggle mode a first press latches the input on until a second press and release. Toggle mode
 * comes from the shared flag set by SetToggle unless a per-input override is active, and every
 * setter clears that input's bookkeeping.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;
using Valve.VR;

namespace Zensatra.Input
{
    public class SteamVRControllerEvents : ControllerEvents, IToggleControls
    {
        public enum Type { None, Button, Axis }

        /// <summary>
        /// Global toggle mode, used by trigger and grip only while their own override is inactive.
        /// </summary>
        private bool toggle;

        // Private to track the previous state of the button or axis
        private bool triggerPreviousState; // Used for discriminating toggle state
        private bool triggerToggleState; // True for toggle enabled, false for toggle disabled

        private bool gripPreviousState; // Used for discriminating toggle state
        private bool gripToggleState; // True for toggle enabled, false for toggle disabled

        /// <summary>
        /// When true, OverriddenTriggerToggleMode replaces the global toggle flag for the trigger;
        /// the stored mode survives turning the override off but is then ignored.
        /// </summary>
        private bool OverrideTriggerToggle;
        private bool OverriddenTriggerToggleMode;

        /// <summary>
        /// Same pairing as the trigger override, applied to the grip.
        /// </summary>
        private bool OverrideGripToggle;
        private bool OverriddenGripToggleMode;

        [Tooltip("SteamVR Input source to read state from.")]
        [SerializeField] private SteamVR_Input_Sources inputSource;

        [Tooltip("Grip trigger name defined in the SteamVR Input default action set.")]
        [SerializeField] private string gripName;

        [Tooltip("Grip trigger type.")]
        [SerializeField] private Type gripType;

        /// <summary>
        /// Used only when gripType is Axis, compared as Abs(value) &gt; threshold, so with 0.97 a
        /// reading of 0.97 is not pressed and 0.98 is.
        /// </summary>
        [Tooltip("Threshold for activating Grip when GripType is 'Button'.")]
        [SerializeField] private float gripThreshold = 0.97f;

        [Tooltip("Trigger name defined in the SteamVR Input default action set.")]
        public string TriggerName;

        [FormerlySerializedAs("EventType")]
        public Type TriggerType = Type.Axis;

        /// <summary>
        /// Used only on the Axis path, with the same strict comparison on the absolute value as the
        /// grip threshold.
        /// </summary>
        [FormerlySerializedAs("PressThreshold")]
        public float TriggerThreshold = 0.97f;

        [Tooltip("Thumb trigger name defined in the SteamVR Input default action set.")]
        [SerializeField] private string thumbName;

        [Tooltip("Snap turn left name defined in the SteamVR Input default action set.")]
        [SerializeField] private string SnapTurnLeftName;

        [Tooltip("Snap turn right name defined in the SteamVR Input default action set.")]
        [SerializeField] private string SnapTurnRightName;

        [Tooltip("Stick / pad axes name defined in the SteamVR Input default action set.")]
        [SerializeField] private string StickPadAxesName;

        /// <summary>
        /// Clears toggle bookkeeping on each enable so a latched toggle or stored press does not
        /// carry over from before the component was disabled; the inherited trigger and grip flags
        /// are left as they are.
        /// </summary>
        private void OnEnable()
        {
            SteamVR.Initialize();

            triggerToggleState = false;
            gripToggleState = false;
            triggerPreviousState = false;
            gripPreviousState = false;
        }

        /// <summary>
        /// Every reader passes inputSource, so only this component's hand is polled.
        /// </summary>
        private void Update()
        {
            // Handle thumb axis
            UpdateThumb();

            UpdateStickPadAxes();

            UpdateTrigger();
            UpdateGrip();
        }

        void UpdateThumb()
        {
            // SteamVR reports the edges itself, so a held button fires ThumbDown once; the else-if
            // allows at most one of the two events per frame.
            if (SteamVR_Input.GetStateDown(thumbName, inputSource))
            {
                Thumb = true;
                ThumbDown?.Invoke();
            }
            else if (SteamVR_Input.GetStateUp(thumbName, inputSource))
            {
                Thumb = false;
                ThumbUp?.Invoke();
            }
        }

        void UpdateStickPadAxes()
        {
            // Reads the action for inputSource, so this is restricted to this component's
            // hand.
            SteamVR_Action_Vector2 pad = SteamVR_Input.GetAction<SteamVR_Action_Vector2>(StickPadAxesName);

            // x feeds Horizontal and y feeds Vertical, overwritten every frame with no dead zone
            // applied here.
            Vector2 axis = pad.GetAxis(inputSource);
            Horizontal = axis.x;
            Vertical = axis.y;
        }

        private void UpdateTrigger()
        {
            // With Type.None neither branch matches, so the trigger is not read at all.
            if (TriggerType == Type.Axis)
            {
                // The effective mode is the override mode while the override is active, otherwise
                // the global toggle flag.
                if ((OverrideTriggerToggle && OverriddenTriggerToggleMode) || (!OverrideTriggerToggle && toggle))
                {
                    HandleAxisToggle(inputSource, TriggerName, ref TriggerDown, ref TriggerUp, ref triggerPreviousState, ref triggerToggleState, ref trigger, TriggerThreshold);
                }
                else
                {
                    HandleAxis(inputSource, TriggerName, ref TriggerDown, ref TriggerUp, ref trigger, TriggerThreshold);
                }
            }
            else if (TriggerType == Type.Button)
            {
                // Button triggers rely on SteamVR's own edge detection and neither consult the
                // toggle settings nor update the trigger flag.
                if (SteamVR_Input.GetStateDown(TriggerName, inputSource))
                {
                    TriggerDown?.Invoke();
                }
                else if (SteamVR_Input.GetStateUp(TriggerName, inputSource))
                {
                    TriggerUp?.Invoke();
                }
            }
        }

        private void UpdateGrip()
        {
            // As with the trigger, Type.None leaves the grip unread.
            if (gripType == Type.Axis)
            {
                if ((OverrideGripToggle && OverriddenGripToggleMode) || (!OverrideGripToggle && toggle))
                {
                    HandleAxisToggle(inputSource, gripName, ref GripHold, ref GripRelease, ref gripPreviousState, ref gripToggleState, ref grip, gripThreshold);
                }
                else
                {
                    HandleAxis(inputSource, gripName, ref GripHold, ref GripRelease, ref grip, gripThreshold);
                }
            }
            else if (gripType == Type.Button)
            {
                // Unlike the trigger, the grip button reads the level state and finds edges
                // itself, which lets the same toggle logic used for axes apply.
                var buttonState = SteamVR_Input.GetState(gripName, inputSource);

                if ((OverrideGripToggle && OverriddenGripToggleMode) || (!OverrideGripToggle && toggle))
                {
                    HandleButtonToggle(buttonState, ref GripHold, ref GripRelease, ref gripPreviousState, ref gripToggleState, ref grip);
                }
                else
                {
                    HandleButton(buttonState, ref GripHold, ref GripRelease, ref grip);
                }
            }
        }

        /// <summary>
        /// The toggle argument is stored only when active is true; either way the trigger flag and
        /// toggle bookkeeping are cleared without firing TriggerUp, so a mode change cannot leave
        /// the trigger latched on.
        /// </summary>
        public void SetTriggerToggleOverride(bool active, bool toggle)
        {
            OverrideTriggerToggle = active;
            if (OverrideTriggerToggle)
            {
                OverriddenTriggerToggleMode = toggle;
            }

            trigger = false; // always redefine state when overridden or changed
            triggerPreviousState = false;
            triggerToggleState = false;
        }

        /// <summary>
        /// Grip counterpart of SetTriggerToggleOverride, with the same reset and no GripRelease
        /// fired.
        /// </summary>
        public void SetGripToggleOverride(bool active, bool toggle)
        {
            OverrideGripToggle = active;
            if (OverrideGripToggle)
            {
                OverriddenGripToggleMode = toggle;
            }

            grip = false;
            gripPreviousState = false;
            gripToggleState = false;
        }

        /// <summary>
        /// Clears the trigger flag and toggle bookkeeping without invoking TriggerUp; an axis
        /// trigger still held past the threshold is then seen as a new press on the next read.
        /// </summary>
        public void ResetTrigger()
        {
            trigger = false;
            triggerPreviousState = false;
            triggerToggleState = false;
        }

        /// <summary>
        /// Grip counterpart of ResetTrigger, also firing no GripRelease.
        /// </summary>
        public void ResetGrip()
        {
            grip = false;
            gripPreviousState = false;
            gripToggleState = false;
        }

        // Set the toggle value for all inputs that do not have overrides assigned
        public void SetToggle(bool toggle)
        {
            // Only bookkeeping is reset, not the trigger or grip flags; a held input is seen as a
            // new press on the next frame, and overridden inputs keep their state.
            this.toggle = toggle;

            // Reset states when toggling is not overridden
            if (!OverrideTriggerToggle)
            {
                triggerPreviousState = false;
                triggerToggleState = false;
            }

            if (!OverrideGripToggle)
            {
                gripPreviousState = false;
                gripToggleState = false;
            }
        }

        public bool IsToggle()
        {
            return toggle;
        }

        // Handles no toggle axis input
        private static void HandleAxis(SteamVR_Input_Sources inputSource, string triggerName,
         ref System.Action TriggerDown, ref System.Action TriggerUp, ref bool triggerPressed, float threshold)
        {
            // Events fire only on a change: false to true fires Down, true to false fires Up, and
            // a steady state fires nothing.
            bool triggerState = Mathf.Abs(SteamVR_Input.GetSingle(triggerName, inputSource)) > threshold;
            bool wasTriggerPressed = triggerPressed; // Store the previous state to compare
            triggerPressed = triggerState; // Update the trigger state

            if (!wasTriggerPressed && triggerState)
            {
                TriggerDown?.Invoke();
            }
            else if (wasTriggerPressed && !triggerState)
            {
                TriggerUp?.Invoke();
            }
        }

        // Handles toggle axis input
        private static void HandleAxisToggle(SteamVR_Input_Sources inputSource, string triggerName,
            ref System.Action TriggerDown, ref System.Action TriggerUp,
            ref bool previousState, ref bool toggleState, ref bool currentState, float threshold)
        {
            // Here previousState tracks the physical press while currentState is the latched value
            // reported to the base class.
            bool isTriggerPressed = Mathf.Abs(SteamVR_Input.GetSingle(triggerName, inputSource)) > threshold;
            bool wasTriggerPressed = previousState; // Store the previous state to compare
            previousState = isTriggerPressed; // Update the trigger state

            // Example with toggleState starting false: first press flips it true, sets
            // currentState and fires Down; first release does nothing; second press flips it false
            // silently; second release clears currentState and fires Up.
            if (!wasTriggerPressed && isTriggerPressed)
            {
                // New trigger press detected, toggle state
                toggleState = !toggleState;
                if (toggleState)
                {
                    currentState = true;
                    TriggerDown?.Invoke();
                }
            }
            else if (wasTriggerPressed && !isTriggerPressed)
            {
                if (!toggleState)
                {
                    currentState = false;
                    TriggerUp?.Invoke();
                }
            }
        }

        // Handles no toggle button input
        private static void HandleButton(bool buttonState,
         ref System.Action TriggerDown, ref System.Action TriggerUp, ref bool triggerPressed)
        {
            // Same edge logic as HandleAxis, with the pressed level supplied by the caller instead
            // of a threshold test.
            bool wasTriggerPressed = triggerPressed; // Store the previous state to compare
            triggerPressed = buttonState; // Update the trigger state

            if (!wasTriggerPressed && buttonState)
            {
                TriggerDown?.Invoke();
            }
            else if (wasTriggerPressed && !buttonState)
            {
                TriggerUp?.Invoke();
            }
        }

        // Handles toggle button input
        private static void HandleButtonToggle(bool buttonState,
            ref System.Action TriggerDown, ref System.Action TriggerUp,
            ref bool previousState, ref bool toggleState, ref bool currentState)
        {
            // Same latch sequence as HandleAxisToggle, driven by the caller's button level.
            bool isTriggerPressed = buttonState;
            bool wasTriggerPressed = previousState; // Store the previous state to compare
            previousState = isTriggerPressed; // Update the trigger state

            if (!wasTriggerPressed && isTriggerPressed)
            {
                toggleState = !toggleState;
                if (toggleState)
                {
                    currentState = true;
                    TriggerDown?.Invoke();
                }
            }
            else if (wasTriggerPressed && !isTriggerPressed)
            {
                if (!toggleState)
                {
                    currentState = false;
                    TriggerUp?.Invoke();
                }
            }
        }
    }
}
