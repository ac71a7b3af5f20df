using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;
using UnityEngine.XR.Interaction.Toolkit;

namespace Zensatra.Input.XR
{
    /// <summary>
    /// Toggles this GameObject depending on whether the controller name contains one of the searchedNames strings.
    /// </summary>
    public class SetActiveByControllerName : MonoBehaviour
    {
        private XRController controller;

        [Tooltip("The controller name doesn't need to exactly match this string, just contain it. If this name isnt' found in the name, this behaviour does nothing.")]
        [SerializeField]
        List<string> searchedNames;

        /// <summary>
        /// Resolving the controller in Awake lets Start query the device for that controller's
        /// node.
        /// </summary>
        private void Awake()
        {
            // Must be done on awake, see https://forum.unity.com/threads/in-start-getdeviceatxrnode-always-returns-invalid-left-and-right-controllers.853934/
            controller = GetComponentInParent<XRController>();
        }

        private void Start()
        {
            InputDevice device = InputDevices.GetDeviceAtXRNode(controller.controllerNode);
            // The device name is lowercased before matching, so searchedNames entries must be
            // lowercase to match. An empty list always deactivates the object.
            gameObject.SetActive(searchedNames.Any(n => device.name.ToLower().Contains(n)));
        }
    }
}
