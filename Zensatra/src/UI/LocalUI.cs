/*
 * Hides or restores the VR menu toggles on request. Once the session client is ready it listens
 * for reliable visibility messages addressed to this client, and entering a UI scene always shows
 * the toggles again.
 */
using Zensatra;
using Zensatra.JalnoRel.UI;
using Zensatra.Managers;
using Zensatra.Network;
using Zensatra.Protocol.Proto;
using Zensatra.Protocol;
using Message = Zensatra.Protocol.Message;
using UnityEngine;

namespace Zensatra.UI
{
    /// <summary>
    /// Applies VR menu visibility requests received from the network to the hand toggles.
    /// </summary>
    public class LocalUI : MonoBehaviour
    {
        private void Start()
        {
            // Registration is deferred until the session client reports ready.
            SessionClient.Instance.OnReady(delegate
            {
                SessionClient.Instance.ListenReliable<VrMenuVisibility>(Message.Ui.SetVRMenuVisibility, SetVRVisibility);
            }, true);
        }

        private static void SetVRVisibility(VrMenuVisibility visibility)
        {
            // A null message counts as client id 0, and messages for other clients are ignored.
            if ((visibility?.ClientId ?? 0u) == SessionClient.Instance.ClientId)
            {
                Debug.Log($"LocalUI:Start: Received request to turn VR menu {(visibility.Visible ? "on" : "off")}");
                Hand.HideBothToggles = !visibility.Visible;
            }
        }

        private void OnEnable()
        {
            SceneManager.StartSceneLoad += OnStartSceneLoad;
        }

        private void OnDisable()
        {
            SceneManager.StartSceneLoad -= OnStartSceneLoad;
        }

        private void OnStartSceneLoad(bool isUiScene)
        {
            // Returning to a UI scene undoes any hide request received earlier.
            if (isUiScene)
                Hand.HideBothToggles = false;
        }
    }
}
