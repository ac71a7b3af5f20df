/*
 * Turns XR on or off together with the platform's GameObject through the XR Management loader.
 * SetActive switches the GameObject, then either runs StartXR as a coroutine, which waits for the
 * loader to initialize and starts subsystems only if a loader became active, or calls StopXR,
 * which stops subsystems and deinitializes the loader immediately.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Management;

namespace Zensatra.Platforms
{
    public class XRPlatform : AbstractPlatform
    {
        /// <summary>
        /// Stops XR.
        /// </summary>
        private void StopXR()
        {
            Debug.Log("XRPlatform::StopXR: Stopping XR...");

            XRGeneralSettings.Instance.Manager.StopSubsystems();
            XRGeneralSettings.Instance.Manager.DeinitializeLoader();

            Debug.Log("XRPlatform::StopXR: XR stopped completely.");
        }

        /// <summary>
        /// Starts XR.
        /// </summary>
        /// <returns></returns>
        private IEnumerator StartXR()
        {
            Debug.Log("XRPlatform::StopXR: Starting XR...");

            // Yielding lets initialization complete across frames; activeLoader stays null when no
            // loader could be initialized.
            yield return XRGeneralSettings.Instance.Manager.InitializeLoader(); //#ref https://stackoverflow.com/questions/36473725/what-does-the-yield-keyword-do

            if (XRGeneralSettings.Instance.Manager.activeLoader == null)
            {
                Debug.LogError("Initializing XR Failed. Check Editor or Player log for details.");
            }
            else
            {
                XRGeneralSettings.Instance.Manager.StartSubsystems();
            }
        }

        public override void SetActive(bool active)
        {
            if (!active)
            {
                // Before deactivating, UI interaction is enabled on every ray interactor, inactive
                // ones included through the true argument.
                foreach (XRRayInteractor rayinteractor in gameObject.GetComponentsInChildren<XRRayInteractor>(true))
                {
                    rayinteractor.enableUIInteraction = true; //#ref https://forum.unity.com/threads/how-enable-ui-interaction-with-xr-ray-interactor.1200732/#post-8798621
                }
            }

            gameObject.SetActive(active);

            if (active)
            {
                // The coroutine is started after the GameObject is activated, because Unity cannot
                // start a coroutine on an inactive object.
                StartCoroutine(StartXR());
            }
            else
            {
                StopXR();
            }
        }
    }
}
