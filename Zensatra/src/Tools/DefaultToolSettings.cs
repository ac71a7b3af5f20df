/*
 * Drives the default tool's selection ray mode from server triggers. Each room change first turns
 * the mode off. For a non-null room it then waits for the session client to report disconnected
 * and, once the client is ready, registers a reliable listener for trigger invocations. Only Bool
 * triggers with the expected name that are aimed at every client (TargetId 0) or at this client's
 * id set the mode.
 */
using System.Threading.Tasks;
using Zensatra.Managers;
using Zensatra.Network;
using Zensatra.Protocol;
using Zensatra.Protocol.Message;
using Zensatra.Protocol.Proto;
using UnityEngine;

using Trigger = Zensatra.Protocol.Proto.Trigger;

namespace Zensatra.Tools
{
    /// <summary>
    /// Handles client side toggles for the default tool.
    /// </summary>
    public class DefaultToolSettings : MonoBehaviour
    {
        private const string SelectionRayModeMessageName = "Client.System.SetSelectionRayAutoMode.Set";

        private void OnEnable()
        {
            RoomManager.OnRoomChanged += OnRoomChanged;
        }

        private void OnDisable()
        {
            RoomManager.OnRoomChanged -= OnRoomChanged;
        }

        /// <summary>
        /// As async void, the handler returns to the event's caller at its first await and finishes
        /// later on its own, polling every 100 ms.
        /// </summary>
        private async void OnRoomChanged(RoomManager.Room newRoom)
        {
            DefaultTool.SetSelectionRayMode(false);

            if (newRoom != null)
            {
                // Wait until the session client is no longer connected.
                while (SessionClient.Instance.IsConnected)
                {
                    await Task.Delay(100);
                }

                SessionClient.Instance?.OnReady(() =>
                {
                    SessionClient.Instance.ListenReliable<Trigger>(Zensatra.Protocol.Message.Trigger.Invoke, OnSelectionModeTriggerReceived);
                }, false);
            }
        }

        private void OnSelectionModeTriggerReceived(Trigger trigger)
        {
            if (trigger?.Name == SelectionRayModeMessageName)
            {
                if (trigger == null || (trigger.TargetId == 0 || trigger?.TargetId == SessionClient.Instance?.ClientId))
                {
                    if (trigger != null && trigger.Type == TriggerType.Bool)
                    {
                        DefaultTool.SetSelectionRayMode(trigger.Bool);
                    }
                }
            }
        }
    }
}
