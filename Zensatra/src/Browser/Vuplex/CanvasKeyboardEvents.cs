using Zensatra.Browser.Vuplex.Keyboard;
using UnityEngine;
using UnityEngine.Events;
using Vuplex.WebView;

namespace Zensatra.Browser.Vuplex
{
    /// <summary>
    /// This components makes CanvasKeyboard key press events accessible.
    ///
    /// Note that this component can be connected to a Keypadle, but thereafter the reference should be removed to
    /// support the keypad operation.
    /// </summary>
    [RequireComponent(typeof(CanvasKeyboard))]
    public class CanvasKeyboardEvents : MonoBehaviour
    {
        private CanvasKeyboard keyboard;

        // Catch-all event for any other key.
        public UnityEvent OnKeyPressed;

        // Most often used, therefore named and shameless.
        public UnityEvent OnSpacePressed;
        
        // More often used than shift.
        public UnityEvent OnBackspacePressed;
        
        // Eh, backspace.
        public UnityEvent OnDeletePressed;

        private void Awake()
        {
            keyboard = GetComponent<CanvasKeyboard>();
        }

        private void OnEnable()
        {
            // Subscribing in OnEnable and removing in OnDisable keeps a disabled component from
            // raising events and stops handlers from piling up on re-enable.
            keyboard.InputReceived += OnInputReceived;
        }

        private void OnDisable()
        {
            keyboard.InputReceived -= OnInputReceived;
        }

        /// <summary>
        /// The value matches exactly and is case-sensitive. Any string that is not "Backspace",
        /// "Delete" or a single space, including Enter or Shift, raises only OnKeyPressed; the
        /// named keys do not also raise it.
        /// </summary>
        private void OnInputReceived(object sender, EventArgs<string> value)
        {
            switch (value.Value)
            {
                case "Backspace":
                    OnBackspacePressed?.Invoke();
                    break;
                
                case "Delete":
                    OnDeletePressed?.Invoke();
                    break;
                
                case " ":
                    OnSpacePressed?.Invoke();
                    break;
                
                default:
                    OnKeyPressed?.Invoke();
                    break;
            }
        }
    }
}
