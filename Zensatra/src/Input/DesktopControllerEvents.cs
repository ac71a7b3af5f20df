/*
 * Maps one mouse button onto the trigger events of ControllerEvents for desktop use. Update fires
 * only while EventType is Button and KBAMPlatform is in Navigation mode.
 */
using Zensatra.Platforms;
using UnityEngine;

namespace Zensatra.Input
{
    /// <summary>
    /// Detects mouse button events and invokes ControllerEvent actions.
    /// </summary>
    public class DesktopControllerEvents : ControllerEvents
    {
        public enum Type
        {
            None,
            Button
        }

        public Type EventType = Type.Button;
        
        /// <summary>
        /// Passed to Unity's mouse button queries, where 0 is left, 1 is right and 2 is middle.
        /// </summary>
        public int ButtonIndex;
        
        void Update()
        {
            if ((EventType == Type.Button) && (KBAMPlatform.CurrentMode == KBAMPlatform.Mode.Navigation))
            {
                if (UnityEngine.Input.GetMouseButtonDown(ButtonIndex))
                {
                    this.TriggerDown?.Invoke();
                }
                else if (UnityEngine.Input.GetMouseButtonUp(ButtonIndex))
                {
                    this.TriggerUp?.Invoke();
                }
            }
        }
    }
}
