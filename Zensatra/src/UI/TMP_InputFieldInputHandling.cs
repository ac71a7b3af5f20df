/*
 * Switches the KBAM platform into cursor mode while its TMP input field is in use, whether entered
 * through UI event system selection or through a manipulator interaction. It asks the platform to
 * restore the previous mode on deselect or when the interaction stops, passing itself as the
 * requester each time. When editing ends it also clears the event system selection so the field
 * deselects.
 */
using Zensatra.Platforms;
using Zensatra.Tools;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

namespace Zensatra.UI
{
    [RequireComponent(typeof(TMP_InputField))]
    public class TMP_InputFieldInputHandling : MonoBehaviour, ISelectHandler, IDeselectHandler, IInteractiveObject, IManipulatableObject
    {
        private TMP_InputField inputField;

        private void Awake()
        {
            inputField = GetComponent<TMP_InputField>();
        }

        private void OnEnable()
        {
            inputField.onEndEdit.AddListener(OnEndEdit);
        }
        
        private void OnDisable()
        {
            inputField.onEndEdit.RemoveListener(OnEndEdit);
        }

        public bool StartInteraction(Manipulator manipulator, Vector3 hitPoint)
        {
            KBAMPlatform.SetMode(KBAMPlatform.Mode.Cursor, this);
            return true;
        }

        public void StopInteraction(Manipulator manipulator, Vector3 hitPoint)
        {
            KBAMPlatform.TryRestoreInputMode(this);
        }

        public bool GetBlocksGrab()
        {
            return false;
        }

        public void OnSelect(BaseEventData eventData)
        {
            KBAMPlatform.SetMode(KBAMPlatform.Mode.Cursor, this);
        }

        public void OnDeselect(BaseEventData eventData)
        {
            KBAMPlatform.TryRestoreInputMode(this);
        }

        /// <summary>
        /// Is called when editing the input field has ended.
        /// </summary>
        /// <param name="value">The string value in the input field.</param>
        public void OnEndEdit(string value)
        {
            // Ensure is not in the process of selecting to prevent infinite loop.
            if (!EventSystem.current.alreadySelecting && EventSystem.current.currentSelectedGameObject == gameObject)
            {
                // Clearing the selection sends OnDeselect to this field, which restores the input
                // mode after editing ends.
                EventSystem.current.SetSelectedGameObject(null);
            }
        }
    }
}
