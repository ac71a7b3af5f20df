/*
 * Raises KeyPress with the index of a bound key on the frame it goes down. It reads keys in
 * LateUpdate, after every Update has run, so other scripts can call ClearHotkeyEvent earlier in
 * the same frame to suppress a key. SetHotkeysActive defers its change to the end of the frame
 * through a coroutine, and IndexToString gives a display label for an index.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.Input
{
    public class KBAMHotkeys : MonoBehaviour
    {
        /// <summary>
        /// Filled by ClearHotkeyEvent and emptied at the end of every LateUpdate, even while
        /// inactive, so each suppression lasts one frame.
        /// </summary>
        private List<int> indexesToClearThisFrame = new List<int>();

        /// <summary>
        /// A key's array position is the index sent to KeyPress and accepted by IndexToString, so
        /// reordering the keys changes what listeners receive.
        /// </summary>
        private KeyCode[] bindings = new KeyCode[]
        {
            KeyCode.Escape,  // Cancel workflow
            KeyCode.Alpha1,  // Fullscreen
            KeyCode.Alpha2,  // Teleport
            KeyCode.Alpha3,  // Document
            KeyCode.Alpha4,  // Video
            KeyCode.Alpha5,  // Link
            KeyCode.Tab,     // Navigation toggle
            KeyCode.Alpha6   // Select tool
        };

        private bool active;

        private Coroutine latentUpdate;

        public event System.Action<int> KeyPress;

        private void LateUpdate()
        {
            if (active == true)
            {
                for (int i = 0; i < bindings.Length; i++)
                {
                    if (UnityEngine.Input.GetKeyDown(bindings[i]))
                    {
                        // We aren't handling the press this frame
                        if (!indexesToClearThisFrame.Contains(i))
                        {
                            // Actually handle the event
                            KeyPress?.Invoke(i);
                        }
                    }
                }
            }

            // Clear out indexes for next frame
            indexesToClearThisFrame.Clear();
        }

        private IEnumerator LatentUpdate(bool active)
        {
            yield return new WaitForEndOfFrame();

            this.active = active;
            this.latentUpdate = null;
        }

        public void SetHotkeysActive(bool active)
        {
            // Asking for the current value while nothing is pending does nothing, and a repeat
            // request for a pending change starts no second coroutine.
            if (this.active != active && latentUpdate == null)
            {
                latentUpdate = StartCoroutine(LatentUpdate(active));
            }
            else if (this.active == active && latentUpdate != null)
            {
                StopCoroutine(latentUpdate);
                latentUpdate = null;
            }
        }

        public string IndexToString(int index)
        {
            // Indexes past the end return an empty label.
            if (index >= bindings.Length)
            {
                return "";
            }

            KeyCode code = bindings[index];

            // Special displays
            switch (code)
            {
                case KeyCode.Escape:
                    return "ESC";
                case KeyCode.Space:
                    return "Space";
                case KeyCode.Tab:
                    return "Tab";
            }
            // Number keys drop their prefix, so Alpha1 shows as "1".
            return code.ToString().Replace("Alpha", "");
        }

        public void ClearHotkeyEvent(int index)
        {
            // This index marked to not to be handled this frame
            indexesToClearThisFrame.Add(index);
        }
    }
}
