/*
 * Forwards keyboard input to the one web view currently opened, from both the physical keyboard
 * and an on-screen canvas keyboard. Open and Close set and clear that single target, and Update
 * polls hardware keys each frame only while a target exists, turning typed characters into key
 * names for SendKey. The canvas keyboard is created lazily in VR mode or on Android, shown or
 * hidden as the desktop mode switches, and rebuilt from the prefab when it reports termination.
 * While a pivot is set, the manager's own transform copies the pivot's pose every frame.
 */
using Zensatra.Browser.Vuplex.Keyboard;
using Zensatra.Media.Objects;
using Zensatra.Platforms;
using UnityEngine;
using Vuplex.WebView;

namespace Zensatra.Managers
{
    [InstantiateOnStart]
    public class WebViewKeyboardManager : ZensatraManager<WebViewKeyboardManager>
    {
        /// <summary>
        /// Gates both Update and mode changes, so no input is forwarded and the keyboard is not
        /// toggled while no web view is open.
        /// </summary>
        private bool hasTarget => target != null;

        private const string TabString = "\t";
        /// <summary>
        /// The DEL control character, which HandleHardwareInput maps back to the key name "Delete".
        /// </summary>
        private const string DeleteString = "\u007f";

        private const KeyCode SelectAllKey = KeyCode.A;
        private const KeyCode PasteKey = KeyCode.V;
        private const KeyCode CopyKey = KeyCode.C;
        private const KeyCode CutKey = KeyCode.X;

        /// <summary>
        /// Replaced by each Open call; Close clears it only when called with the same web view.
        /// </summary>
        private Media.Objects.WebView target;
        private Transform pivot;
        private CanvasKeyboard keyboardInstance;
        
        [SerializeField] private Canvas canvas;
        [SerializeField] private CanvasKeyboard keyboardPrefab;

        private void OnEnable()
        {
            DesktopPlatform.ModeChange += OnDesktopPlatformModeChange;
        }
        
        private void OnDisable()
        {
            DesktopPlatform.ModeChange -= OnDesktopPlatformModeChange;
        }

        private void Update()
        {
            if (!hasTarget)
            {
                return;
            }

            if (pivot != null)
            {
                transform.SetPositionAndRotation(pivot.position, pivot.rotation);
            }

            if (UnityEngine.Input.GetKeyDown(KeyCode.UpArrow))
            {
                target.SendKey("ArrowUp");
            }

            if (UnityEngine.Input.GetKeyDown(KeyCode.DownArrow))
            {
                target.SendKey("ArrowDown");
            }

            if (UnityEngine.Input.GetKeyDown(KeyCode.RightArrow))
            {
                target.SendKey("ArrowRight");
            }

            if (UnityEngine.Input.GetKeyDown(KeyCode.LeftArrow))
            {
                target.SendKey("ArrowLeft");
            }

            // The four checks catch the chord whichever key goes down last, so Ctrl then V and V
            // then Ctrl both fire once, on the frame the second key goes down; left and right
            // Control both count.
            if ((UnityEngine.Input.GetKeyDown(KeyCode.LeftControl) && UnityEngine.Input.GetKey(PasteKey)) ||
                (UnityEngine.Input.GetKey(KeyCode.LeftControl) && UnityEngine.Input.GetKeyDown(PasteKey)) ||
                (UnityEngine.Input.GetKeyDown(KeyCode.RightControl) && UnityEngine.Input.GetKey(PasteKey)) ||
                (UnityEngine.Input.GetKey(KeyCode.RightControl) && UnityEngine.Input.GetKeyDown(PasteKey)))
            {
                // The letter itself also shows up in UnityEngine.Input.inputString on this frame and is
                // forwarded below as well.
                HandleHardwareInput(GUIUtility.systemCopyBuffer);
            }

            // Same chord check as paste, applied to copy, cut and select-all below.
            if ((UnityEngine.Input.GetKeyDown(KeyCode.LeftControl) && UnityEngine.Input.GetKey(CopyKey)) ||
                (UnityEngine.Input.GetKey(KeyCode.LeftControl) && UnityEngine.Input.GetKeyDown(CopyKey)) ||
                (UnityEngine.Input.GetKeyDown(KeyCode.RightControl) && UnityEngine.Input.GetKey(CopyKey)) ||
                (UnityEngine.Input.GetKey(KeyCode.RightControl) && UnityEngine.Input.GetKeyDown(CopyKey)))
            {
                target.Copy();
            }

            if ((UnityEngine.Input.GetKeyDown(KeyCode.LeftControl) && UnityEngine.Input.GetKey(CutKey)) ||
                (UnityEngine.Input.GetKey(KeyCode.LeftControl) && UnityEngine.Input.GetKeyDown(CutKey)) ||
                (UnityEngine.Input.GetKeyDown(KeyCode.RightControl) && UnityEngine.Input.GetKey(CutKey)) ||
                (UnityEngine.Input.GetKey(KeyCode.RightControl) && UnityEngine.Input.GetKeyDown(CutKey)))
            {
                target.Cut();
            }

            if ((UnityEngine.Input.GetKeyDown(KeyCode.LeftControl) && UnityEngine.Input.GetKey(SelectAllKey)) ||
                (UnityEngine.Input.GetKey(KeyCode.LeftControl) && UnityEngine.Input.GetKeyDown(SelectAllKey)) ||
                (UnityEngine.Input.GetKeyDown(KeyCode.RightControl) && UnityEngine.Input.GetKey(SelectAllKey)) ||
                (UnityEngine.Input.GetKey(KeyCode.RightControl) && UnityEngine.Input.GetKeyDown(SelectAllKey)))
            {
                target.SelectAll();
            }

            // Tab and Delete are checked first because they may not appear in UnityEngine.Input.inputString.
            // Only one branch runs per frame.
            if (UnityEngine.Input.GetKeyDown(KeyCode.Tab))
            {
                HandleHardwareInput(TabString);
            }
            else if (UnityEngine.Input.GetKeyDown(KeyCode.Delete))
            {
                HandleHardwareInput(DeleteString);
            }
            else
            {
                // inputString holds the characters typed since the previous frame, which may be
                // several or none.
                HandleHardwareInput(UnityEngine.Input.inputString);
            }
        }

        /// <summary>
        /// Canvas keyboard values go to the web view as they are, without the character-to-key-name
        /// mapping used for hardware input.
        /// </summary>
        private void OnCanvasKeyboardInputReceived(object sender, EventArgs<string> e)
        {
            target.SendKey(e.Value);
        }

        private void OnDesktopPlatformModeChange(DesktopPlatform.Mode mode)
        {
            if (!hasTarget)
            {
                return;
            }

            if (keyboardInstance != null)
            {
                // Shown only in VR mode and hidden in any other mode; nothing changes when no web
                // view is open.
                keyboardInstance.gameObject.SetActive(mode == DesktopPlatform.Mode.VR);
            }
        }
        
        private void OnKeyboardTerminated()
        {
            Debug.Log("WebViewKeyboardManager::OnKeyboardTerminated");
            // Replaces keyboardInstance with a fresh instance from the prefab, subscribed to the
            // same handlers.
            CreateKeyboard();
        }

        /// <summary>
        /// Sends one key per character; for example "a\r" sends "a" and then "Enter". An empty
        /// string returns early, and a null string skips the loop because the lifted comparison
        /// against a null length is false.
        /// </summary>
        private void HandleHardwareInput(string input)
        {
            if (input == "")
            {
                return;
            }
            for (var i = 0; i < input?.Length; i++)
            {
                var output = input[i] switch
                {
                    '\b' => "Backspace",
                    '\n' or '\r' => "Enter",
                    '\t' => "Tab",
                    '\u007f' => "Delete",
                    _ => input[i].ToString(),
                };

                target.SendKey(output);
            }
        }
        
        private void OpenInternal(Media.Objects.WebView target, Transform pivot)
        {
            // Target and pivot are stored on every call, so hardware keys are forwarded even when
            // no canvas keyboard is shown.
            this.target = target;
            this.pivot = pivot;
                
            if (DesktopPlatform.CurrentMode == DesktopPlatform.Mode.VR || Application.platform == RuntimePlatform.Android)
            {
                if (keyboardInstance == null)
                {
                    // The first call that needs a keyboard builds it; later calls reuse the same
                    // instance.
                    CreateKeyboard();
                }
                keyboardInstance.gameObject.SetActive(true);
            }
        }

        private void CreateKeyboard()
        {
            keyboardInstance = Instantiate(keyboardPrefab, canvas.transform);
            keyboardInstance.Terminated += OnKeyboardTerminated;
            keyboardInstance.InputReceived += OnCanvasKeyboardInputReceived;
        }

        private void CloseInternal(Media.Objects.WebView target)
        {
            // A Close for a web view that is not the current target is ignored, so it cannot clear
            // a target set by a later Open.
            if (this.target != target)
            {
                return;
            }
            this.target = null;
            if (keyboardInstance != null)
            {
                // The keyboard is hidden rather than destroyed, so the next Open can show it
                // again.
                keyboardInstance.gameObject.SetActive(false);
            }
        }

        public static void Open(Media.Objects.WebView target, Transform pivot)
        {
            // Both static entry points do nothing while no manager instance exists.
            if (Instance)
            {
                Instance.OpenInternal(target, pivot);
            }
        }

        public static void Close(Media.Objects.WebView target)
        {
            if (Instance)
            {
                Instance.CloseInternal(target);
            }
        }

    }
}
