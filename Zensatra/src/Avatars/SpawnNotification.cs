/*
 * Plays an enter or exit audio event when a remote client's avatar is added or removed, placed so
 * that the sound comes from that avatar's direction. Once the local avatar is set, a notifier
 * object is created under the local head. Each notification moves it one unit from the head toward
 * the other avatar's root and triggers the audio there. Notifications are muted from the first
 * BeforeSceneLoaded until the next AfterSceneLoaded, and they start muted until the first
 * AfterSceneLoaded.
 */
using UnityEngine;

using Zensatra.Network.Handlers;
using Zensatra.Managers;
using Zensatra.Audio.Events;
using Zensatra.Protocol.Proto;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Avatars
{
    public class SpawnNotification : MonoBehaviour
    {
#pragma warning disable 0649
        public GameObject NotifierPrefab;
        public string AudioEventAvatarEnter;
        public string AudioEventAvatarExit;

        private bool allowNotifications;
        private Transform localHead => Avatars.TryGetLocalBodyPart(Protocol.Proto.Avatar.BodyPart.Head) ? Avatars.TryGetLocalBodyPart(Protocol.Proto.Avatar.BodyPart.Head).transform : null;

        /// <summary>
        /// Static, so all SpawnNotification instances share one notifier, and each OnLocalSet call
        /// replaces the reference with a new instance.
        /// </summary>
        private static GameObject notifier;
#pragma warning restore 0649

        private void OnEnable()
        {
            LocalScene.BeforeSceneLoaded += OnBeforeSceneLoaded;
            LocalScene.AfterSceneLoaded += OnAfterSceneLoaded;
            RemoteClients.ClientAvatarAdd += OnClientAvatarAdd;
            RemoteClients.ClientAvatarRemove += OnClientAvatarRemove;
            Avatars.LocalSet += OnLocalSet;
        }

        private void OnDisable()
        {
            LocalScene.BeforeSceneLoaded -= OnBeforeSceneLoaded;
            LocalScene.AfterSceneLoaded -= OnAfterSceneLoaded;
            RemoteClients.ClientAvatarAdd -= OnClientAvatarAdd;
            RemoteClients.ClientAvatarRemove -= OnClientAvatarRemove;
            Avatars.LocalSet -= OnLocalSet;
        }

        private void OnAfterSceneLoaded()
        {
            allowNotifications = true;
        }

        private void OnBeforeSceneLoaded()
        {
            allowNotifications = false;
        }

        private void OnClientAvatarAdd(uint clientId, Avatar avatar)
        {
            Notify(avatar, AudioEventAvatarEnter);
        }

        private void OnClientAvatarRemove(uint clientId, Avatar avatar)
        {
            Notify(avatar, AudioEventAvatarExit);
        }

        private void OnLocalSet()
        {
            if(localHead) {
                // Parented to the head so that it moves with the local avatar between
                // notifications; Notify still sets its world position explicitly.
                notifier = Instantiate(NotifierPrefab, localHead.transform);
            }
        }

        private void Notify(Avatar avatar, string audioEvent)
        {
            // Each failed precondition below logs an error and plays nothing.
            if(!allowNotifications) {
                return;
            }

            if(string.IsNullOrEmpty(audioEvent)) {
                Debug.LogError("SpawnNotification::Notify: Audio event is null or empty!");
                return;
            }

            if(localHead == null) {
                Debug.LogError("SpawnNotification::Notify: Local head is null!");
                return;
            }

            if(notifier == null) {
                Debug.LogError("SpawnNotification::Notify: Notifier is null!");
                return;
            }

            if(avatar == null) {
                Debug.LogError("SpawnNotification::Notify: Trying to notify a null avatar!");
                return;
            }

            AvatarBodyPart target = avatar.TryGetBodyPart(Protocol.Proto.Avatar.BodyPart.Root);

            if(target == null) {
                Debug.LogError("SpawnNotification::Notify: Target avatar does not have a root!");
                return;
            }

            notifier.transform.position = localHead.transform.position;

            // Example: with the head at (0, 1.7, 0) and the target root at (3, 0, 4), the one unit
            // step gives about (0.57, 1.38, 0.76). Restoring y then yields (0.57, 1.7, 0.76), so
            // the notifier stays at head height and ends slightly less than one unit away
            // horizontally.
            notifier.transform.LookAt(target.transform.position);
            Vector3 newNotifierPos = notifier.transform.position + notifier.transform.forward * 1f;
            newNotifierPos.y = notifier.transform.position.y;
            notifier.transform.position = newNotifierPos;

            // Without an AudioEventManager instance, the null-conditional call skips playback
            // without logging.
            ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(audioEvent, notifier);
        }
    }
}
