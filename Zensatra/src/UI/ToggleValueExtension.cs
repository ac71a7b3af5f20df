/*
 * Keeps its own boolean, and each ToggleValue call flips it and raises events in a fixed order:
 * the new value, then its inverse, then whichever of OnValueTrue or OnValueFalse matches.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Zensatra.UI
{
    public class ToggleValueExtension : MonoBehaviour
    {
        public ToggleEvent ValueChanged;
        public ToggleEvent ValueChangedInverse;

        public UnityEvent OnValueTrue;
        public UnityEvent OnValueFalse;

        [SerializeField]
        private bool isOn;

        /// <summary>
        /// Toggles current <see cref="isOn"/> value and passes current value to <see cref="ValueChanged"/> unity event.
        /// </summary>
        public void ToggleValue()
        {
            isOn = !isOn;
            ValueChanged?.Invoke(isOn);

            ValueChangedInverse?.Invoke(!isOn);

            if (isOn)
            {
                OnValueTrue?.Invoke();
            }
            else
            {
                OnValueFalse?.Invoke();
            }
        }

        /// <summary>
        /// Non-generic subclass so Unity can serialize the bool event and show it in the Inspector.
        /// </summary>
        [System.Serializable]
        public class ToggleEvent : UnityEvent<bool> { }
    }
}
