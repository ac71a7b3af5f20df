/*
 * Polls Unity's legacy Input Manager every frame through configured axis and button names and
 * turns the readings into ControllerEvents state and events. The thumb and the three buttons
 * report press and release. Horizontal and vertical copy the raw axes. Trigger and grip can run as
 * buttons or as thresholded axes. In axis mode they are either momentary (HandleAxis) or latched
 * (HandleAxisToggle), chosen by the shared toggle flag unless a per-control override is active.
 * The setters and Reset methods clear the edge-tracking state, so a mode change does not reuse a
 * stale previous reading.
 */
using System;
using UnityEngine;
using Zensatra.Managers;
using UnityEngine.Serialization;

namespace Zensatra.Input
{
    public class OVRControllerEvents : ControllerEvents, IToggleControls
    {
        /// <summary>
        /// None matches neither branch in UpdateTrigger or UpdateGrip, so that control is not
        /// processed. Button uses GetButtonDown and GetButtonUp. Axis compares the absolute axis
        /// value with a threshold.
        /// </summary>
        public enum Type
        {
            None,
            Button,
            Axis
        }

        [Tooltip("Threshold for activating Grip when GripType is 'Button'.")]
        [SerializeField] private float gripThreshold = 0.97f;
        [FormerlySerializedAs("EventType")] public Type TriggerType = Type.Axis;
        [FormerlySerializedAs("PressThreshold")] public float TriggerThreshold = 0.97f;

        /// <summary>
        /// Shared toggle mode for trigger and grip, used by any control whose override is off.
        /// </summary>
        private bool toggle = false;
        /// <summary>
        /// A previousState field holds last frame's raw pressed reading for edge detection in
        /// toggle mode. A toggleState field flips on each new press.
        /// </summary>
        private bool triggerPreviousState = false;
        private bool triggerToggleState = false;
        private bool gripPreviousState = false;
        private bool gripToggleState = false;
        
        /// <summary>
        /// While an Override flag is true, its OverriddenXToggleMode field alone picks toggle or
        /// momentary, and the shared toggle flag is ignored for that control.
        /// </summary>
        private bool OverrideTriggerToggle = false;
        private bool OverriddenTriggerToggleMode = false;
        private bool OverrideGripToggle = false;
        private bool OverriddenGripToggleMode = false;

        [Tooltip("Grip trigger name defined in the Unity Input configuration.")]
        [SerializeField] private string gripName;
        [Tooltip("Grip trigger type.")]
        [SerializeField] private Type gripType;
        [Tooltip("Grip trigger name defined in the Unity Input configuration.")]
        [SerializeField] private string thumbName;
        public string TriggerName;
        [Tooltip("Horizontal axis name defined in the Unity Input configuration.")]
        [SerializeField] private string HorizontalName;
        [Tooltip("Vertical axis name defined in the Unity Input configuration.")]
        [SerializeField] private string VerticalName;
        [Tooltip("Button 1 name defined in the Unity Input configuration.")]
        [SerializeField] private string button1Name;
        [Tooltip("Button 2 name defined in the Unity Input configuration.")]
        [SerializeField] private string button2Name;
        [Tooltip("Menu button name defined in the Unity Input configuration.")]
        [SerializeField] private string menuButtonName;

        /// <summary>
        /// Starts with the trigger latch and grip latch released, so the first press turns them on.
        /// </summary>
        private void OnEnable()
        {
            triggerToggleState = false;
            gripToggleState = false;
            triggerPreviousState = false;
            triggerToggleState = false;
        }

        // Update is called once per frame
        private void Update()
        {
            // Each control is read independently, once per frame.
            UpdateThumb();
            UpdateHorizontal();
            UpdateVertical();
            UpdateTrigger();
            UpdateGrip();
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            // A button whose name is null or empty is skipped and never raises events.
            if (!string.IsNullOrEmpty(button1Name))
            {
                // Down is checked before Up in an else-if, so one button raises at most one event
                // per frame.
                if (UnityEngine.Input.GetButtonDown(button1Name))
                {
                    Button1 = true;
                    Button1Down?.Invoke();
                }
                else if (UnityEngine.Input.GetButtonUp(button1Name))
                {
                    Button1 = false;
                    Button1Up?.Invoke();
                }
            }

            if (!string.IsNullOrEmpty(button2Name))
            {
                if (UnityEngine.Input.GetButtonDown(button2Name))
                {
                    Button2 = true;
                    Button2Down?.Invoke();
                }
                else if (UnityEngine.Input.GetButtonUp(button2Name))
                {
                    Button2 = false;
                    Button2Up?.Invoke();
                }
            }

            if (!string.IsNullOrEmpty(menuButtonName))
            {
                if (UnityEngine.Input.GetButtonDown(menuButtonName))
                {
                    MenuButton = true;
                    MenuButtonDown?.Invoke();
                }
                else if (UnityEngine.Input.GetButtonUp(menuButtonName))
                {
                    MenuButton = false;
                    MenuButtonUp?.Invoke();
                }
            }
        }

        private void UpdateThumb()
        {
            if (UnityEngine.Input.GetButtonDown(thumbName))
            {
                Thumb = true;
                ThumbDown?.Invoke();
            }
            else if (UnityEngine.Input.GetButtonUp(thumbName))
            {
                Thumb = false;
                ThumbUp?.Invoke();
            }
        }

        private void UpdateHorizontal()
        {
            // GetAxis returns a value in -1..1, stored as-is every frame.
            Horizontal = UnityEngine.Input.GetAxis(HorizontalName);
        }

        private void UpdateVertical()
        {
            Vertical = UnityEngine.Input.GetAxis(VerticalName);
        }

        private void UpdateTrigger()
        {
            // In Button mode only events are raised and the trigger flag is not written. In Axis
            // mode the helpers keep trigger current.
            Type type = TriggerType;

            if (type == Type.Axis)
            {
                // && binds tighter than ||. Toggle mode is used when the override is on and its
                // mode is true, or when the override is off and the shared toggle is on. Example:
                // override off with toggle on gives toggle mode, and override on with mode false
                // gives momentary even if toggle is on.
                if (OverrideTriggerToggle && OverriddenTriggerToggleMode || !OverrideTriggerToggle && toggle)
                {
                    // The inherited events and the trigger flag are passed by ref, so the static
                    // helper can update the flag and invoke the events.
                    HandleAxisToggle(TriggerName, ref TriggerDown, ref TriggerUp, ref triggerPreviousState, ref triggerToggleState, ref trigger, TriggerThreshold);
                }
                else
                {
                    HandleAxis(TriggerName, ref TriggerDown, ref TriggerUp, ref trigger, TriggerThreshold);
                }
            }
            else if (type == Type.Button)
            {
                if (UnityEngine.Input.GetButtonDown(TriggerName))
                {
                    TriggerDown?.Invoke();
                }
                else if (UnityEngine.Input.GetButtonUp(TriggerName))
                {
                    TriggerUp?.Invoke();
                }
            }
        }

        private void UpdateGrip()
        {
            Type type = gripType;

            if (type == Type.Axis)
            {
                // Same mode choice as the trigger, using the grip override fields.
                if (OverrideGripToggle && OverriddenGripToggleMode || !OverrideGripToggle && toggle)
                {
                    HandleAxisToggle(
                        gripName,
                        ref GripHold,
                        ref GripRelease,
                        ref gripPreviousState,
                        ref gripToggleState,
                        ref grip,
                        gripThreshold
                    );
                }
                else
                {
                    HandleAxis(gripName, ref GripHold, ref GripRelease, ref grip, gripThreshold);
                }
            }
            else if (type == Type.Button)
            {
                if (UnityEngine.Input.GetButtonDown(gripName))
                {
                    GripHold?.Invoke();
                }
                else if (UnityEngine.Input.GetButtonUp(gripName))
                {
                    GripRelease?.Invoke();
                }
            }
        }

        /// <summary>
        /// When active is false, the stored override mode is kept but ignored. The trigger is put
        /// back to released without raising TriggerUp.
        /// </summary>
        public void SetTriggerToggleOverride(bool active, bool toggle)
        {
            this.OverrideTriggerToggle = active;
            if (this.OverrideTriggerToggle)
            {
                OverriddenTriggerToggleMode = toggle;
            }
            trigger = false;
            triggerPreviousState = false;
            triggerToggleState = false;
        }
        
        public void SetGripToggleOverride(bool active, bool toggle)
        {
            this.OverrideGripToggle = active;
            if (this.OverrideGripToggle)
            {
                OverriddenGripToggleMode = toggle;
            }

            grip = false;
            gripPreviousState = false;
            gripToggleState = false;
        }

        /// <summary>
        /// Clears the trigger state silently. No TriggerUp is raised, so listeners must reset their
        /// own state.
        /// </summary>
        public void ResetTrigger()
        {
            trigger = false;
            triggerPreviousState = false;
            triggerToggleState = false;
        }
        
        public void ResetGrip()
        {
            grip = false;
            gripPreviousState = false;
            gripToggleState = false;
        }

        /// <summary>
        /// Clears the latch state only for controls without an override, since overridden controls
        /// do not follow this flag. The trigger and grip flags stay as they were. Example: if
        /// trigger is still true after switching to momentary, the next unpressed reading in
        /// HandleAxis sees wasPressed true and raises TriggerUp.
        /// </summary>
        public void SetToggle(bool toggle)
        {
            this.toggle = toggle;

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
        
        /// <summary>
        /// Momentary edge detection: triggerPressed carries last frame's result. Because of
        /// Mathf.Abs, negative axis values also count as pressed. Example with threshold 0.97:
        /// readings 0.5, 0.98, 0.99 and 0.2 raise Down on the second frame and Up on the fourth.
        /// </summary>
        private static void HandleAxis(string triggerName, ref System.Action TriggerDown, ref System.Action TriggerUp,
            ref bool triggerPressed,
            float threshold)
        {
            bool isPressed = Mathf.Abs(UnityEngine.Input.GetAxis(triggerName)) > threshold;
            bool wasPressed = triggerPressed;
            triggerPressed = isPressed;

            if (!wasPressed && isPressed)
            {
                TriggerDown?.Invoke();
            }
            else if (wasPressed && !isPressed)
            {
                TriggerUp?.Invoke();
            }
        }
        
        /// <summary>
        /// Latch: every rising edge flips toggleState. A flip to true sets currentState and raises
        /// Down. A release after a flip to false clears currentState and raises Up. Trace: the
        /// first press raises Down, the first release does nothing, the second press flips to false
        /// silently, and the second release raises Up.
        /// </summary>
        private static void HandleAxisToggle(string triggerName, ref System.Action TriggerDown,
            ref System.Action TriggerUp,
            ref bool previousState,
            ref bool toggleState,
            ref bool currentState,
            float threshold)
        {
            bool isPressed = Mathf.Abs(UnityEngine.Input.GetAxis(triggerName)) > threshold;
            bool wasPressed = previousState;
            previousState = isPressed;

            if (!wasPressed && isPressed)
            {
                toggleState = !toggleState;
                if (toggleState)
                {
                    currentState = true;
                    TriggerDown?.Invoke();
                }
            }
            else if (wasPressed && !isPressed)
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
