/*
 * Shared controller state: subclasses write the button and axis values and invoke the Action
 * fields when a button changes. Trigger and Grip read protected fields that subclasses set
 * directly, while the other properties have protected setters. Listeners subscribe to the Action
 * fields with +=, and each Action stays null until something subscribes, so callers invoke them
 * with ?.
 */
using System;
using UnityEngine;

namespace Zensatra.Input
{
    /// <summary>
    /// Abstract class for a component that detects VR controller input.
    /// </summary>
    public abstract class ControllerEvents : MonoBehaviour
    {
        public bool Trigger => trigger;
        public bool Grip => grip;
        public bool Thumb { get; protected set; }
        public bool Button1 { get; protected set; }
        public bool Button2 { get; protected set; }
        public bool MenuButton { get; protected set; }
        public float Horizontal { get; protected set; }
        public float Vertical { get; protected set; }
        
        /// <summary>
        /// Down/Up pairs fire on a press and on a release.
        /// </summary>
        public Action TriggerDown;
        public Action TriggerUp;
        public Action GripHold;
        public Action GripRelease;
        public Action ThumbDown;
        public Action ThumbUp;
        public Action Button1Down;
        public Action Button1Up;
        public Action Button2Down;
        public Action Button2Up;
        public Action MenuButtonDown;
        public Action MenuButtonUp;

        protected bool trigger;
        protected bool grip;
    }
}
