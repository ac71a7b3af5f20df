/*
 * Keeps a list of XR devices that report a menu button feature and ORs their pressed states each
 * frame. On each rising edge it toggles the Tablet's visibility. Devices are seeded from those
 * already connected when the component is enabled, then added and removed through the connection
 * events.
 */
using UnityEngine;
using UnityEngine.XR;
using System.Collections.Generic;

namespace Zensatra.Input
{
    public class OVRMenuButton : MonoBehaviour
    {
        private bool lastButtonState = false;
        private List<InputDevice> devicesWithMenuButton;

        void Awake()
        {
            devicesWithMenuButton = new List<InputDevice>();
        }

        private void OnEnable()
        {
            // Seeds the list from devices already connected, because the connection event fires
            // only for later connections.
            List<InputDevice> allDevices = new List<InputDevice>();
            InputDevices.GetDevices(allDevices);
            foreach (InputDevice device in allDevices)
                OnInputDeviceConnected(device);

            InputDevices.deviceConnected += OnInputDeviceConnected;
            InputDevices.deviceDisconnected += OnInputDeviceDisconnected;
        }

        private void OnDisable()
        {
            InputDevices.deviceConnected -= OnInputDeviceConnected;
            InputDevices.deviceDisconnected -= OnInputDeviceDisconnected;
            // Clearing here stops a re-enable from adding the same devices twice, since OnEnable
            // adds them again.
            devicesWithMenuButton.Clear();
        }

        // Update is called once per frame
        private void Update()
        {
            bool tempState = false;
            foreach (var device in devicesWithMenuButton)
            {
                bool isPressed = false;
                // Once any device reports pressed, the || keeps tempState true. A failed read
                // counts as not pressed.
                tempState = device.TryGetFeatureValue(CommonUsages.menuButton, out isPressed) && isPressed || tempState;
            }

            // Only the rising edge toggles the Tablet, so holding the button does not repeat the
            // toggle.
            if (tempState != lastButtonState) // Button state changed since last frame
            {
                lastButtonState = tempState;
                if (lastButtonState)
                {
                    JalnoRel.UI.Tablet.ToggleVisibility();
                }
            }
        }
        void OnInputDeviceConnected(InputDevice device)
        {
            bool discardedValue;
            // A device is kept only if the menu button can be read when it connects.
            if (device.TryGetFeatureValue(CommonUsages.menuButton, out discardedValue))
            {
                devicesWithMenuButton.Add(device); // Add any devices that have a menu button.
            }
        }

        void OnInputDeviceDisconnected(InputDevice device)
        {
            if (devicesWithMenuButton.Contains(device))
                devicesWithMenuButton.Remove(device);
        }
    }
}
