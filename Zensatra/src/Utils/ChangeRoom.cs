/*
 * Delays a request to join the space for a server key, so the request can be canceled before it
 * happens. InitiateRoomChange waits DelayTimeInSeconds on a cancellation token and returns null if
 * the wait is canceled or another delayed change is already pending. Initiate then joins locally,
 * while InitiateForAll first sends a reliable Scene.Change message carrying the key and then
 * joins.
 */
using System.Threading;
using System.Threading.Tasks;
using Zensatra.JalnoRel.Components;
using Zensatra.Managers;
using UnityEngine;
using Space = Zensatra.JalnoRel.Components.Space;

namespace Zensatra.Utils
{
    public class ChangeRoom : MonoBehaviour
    {
        [Tooltip("Time in seconds before initiated room change takes place and is no longer cancelable")]
        public float DelayTimeInSeconds;

        CancellationTokenSource cancellation;

        async Task<RoomManager.Room> InitiateRoomChange(string serverKey)
        {
            // A pending delay keeps only one change going at a time, and any second call returns
            // null. With a delay of zero the field is never set, so there is no such guard.
            if (cancellation != null) return null;

            Debug.Log("ChangeRoom::InitiateRoomChange: Initiating room change...");

            if (DelayTimeInSeconds > 0)
            {
                var source = new CancellationTokenSource();
                cancellation = source;

                try
                {
                    // Seconds become whole milliseconds, so 1.5 s waits 1500 ms. When canceled,
                    // the delay throws TaskCanceledException, which is swallowed so the check
                    // below can handle it.
                    await Task.Delay(Mathf.RoundToInt(DelayTimeInSeconds * 1000), source.Token);
                }
                catch (TaskCanceledException)
                {
                }

                if (source.IsCancellationRequested)
                {
                    Debug.Log("ChangeRoom::InitiateRoomChange: Room change was canceled!");

                    // The field is cleared only if it still holds this source, so a source created
                    // by a newer call is left in place.
                    if (cancellation == source)
                        cancellation = null;
                    return null;
                }
            }

            var newRoom = new RoomManager.Room
            {
                serverKey = serverKey,
            };

            cancellation = null;
            return newRoom;
        }

        /// <summary>
        /// Initiates Room Change
        /// </summary>
        public async void Initiate(string serverKey)
        {
            RoomManager.Room newRoom = await InitiateRoomChange(serverKey);

            if (newRoom != null)
                Space.RequestJoinSpace(newRoom.serverKey);
        }

        public async void InitiateForAll(string serverKey)
        {
            RoomManager.Room newRoom = await InitiateRoomChange(serverKey);

            if (newRoom != null)
            {
                ZensatraManager<Network.SessionClient>.Instance.SendReliable(Protocol.Message.Scene.Change,
                    new Protocol.Proto.SceneChange()
                    {
                        Ip = string.Empty,
                        Port = 0,
                        ServerKey = newRoom.serverKey
                    });

                Space.RequestJoinSpace(newRoom.serverKey);
            }
        }

        /// <summary>
        /// Cancels room change, if initiated
        /// </summary>
        public void Cancel()
        {
            if (cancellation != null)
            {
                // The awaiting InitiateRoomChange keeps its own reference to this source, and
                // IsCancellationRequested still reports true after Dispose.
                cancellation.Cancel();
                cancellation.Dispose();
                cancellation = null;
            }
        }
    }
}
