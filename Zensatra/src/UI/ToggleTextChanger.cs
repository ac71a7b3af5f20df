/*
 * Sets a label's text from a Toggle's value whenever that value changes while this component is
 * enabled.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Zensatra.UI
{
    public class ToggleTextChanger : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI label;
        [SerializeField]
        private Toggle toggle;

        [SerializeField]
        private string onText;
        [SerializeField]
        private string offText;

        [SerializeField]
        private bool useDisabledText = false;
        [SerializeField]
        private string disabledText;

        private void Awake()
        {
        }

        private void OnEnable()
        {
            // The label is not set on enable; it keeps its text until the next value change.
            toggle.onValueChanged.AddListener(OnToggleValueChanged);
        }

        private void OnDisable()
        {
            toggle.onValueChanged.RemoveListener(OnToggleValueChanged);
        }

        private void OnToggleValueChanged(bool value)
        {
            // When the toggle component itself is disabled, the label shows disabledText if
            // useDisabledText is set and is otherwise left unchanged.
            if (toggle.enabled)
            {
                // Sets on or off text based on toggle value.
                label.text = value ? onText : offText;
            }
            else if (useDisabledText)
            {
                label.text = disabledText;
            }
        }
    }
}
