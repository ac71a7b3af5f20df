using System;
using System.Collections.Generic;
using Zensatra.Managers;
using Zensatra.Protocol.Proto;
using UnityEngine;

namespace Zensatra.Avatars
{
    /// <summary>
    /// Singleton manager that keeps the one local avatar and the set of remote avatars and exposes
    /// them through static members.
    /// </summary>
    [AllowImplicitInstantiation]
    public class Avatars : ZensatraManager<Avatars>
    {
        #region Public

        /// <summary>
        /// Null until SetLocalAvatar first runs; replaced, never cleared, on each later call.
        /// </summary>
        public static Avatar Local { get; private set; }
        /// <summary>
        /// Static, so the set outlives any single manager instance.
        /// </summary>
        public static HashSet<Avatar> Remotes { get; private set; } = new HashSet<Avatar>();

        public static event Action LocalSet;
        public static event Action<AvatarFactory.ColorMutation> LocalColorChanged;
        public static event Action<AvatarFactory.AssetMutation> LocalAssetChanged;
        public static event Action<Protocol.Proto.Avatar.EventType, Protocol.Proto.Avatar.BodyPart, Protocol.Proto.Avatar.Event, bool /* buffered */> LocalEvent;
        /// <summary>
        /// SetLocalAvatar keeps exactly one subscription here from the current local avatar, so
        /// TryGetLocalBodyPart always queries whichever avatar is current.
        /// </summary>
        public static event Func<Protocol.Proto.Avatar.BodyPart, AvatarBodyPart> LocalBodyPartRequest;

        public static event Action<Avatar> RemoteAdd;
        public static event Action<Avatar> RemoteRemove;

        #endregion
        
        #region Private
        
        /// <summary>
        /// Relays the current local avatar's Event, so LocalEvent listeners stay subscribed across
        /// avatar swaps.
        /// </summary>
        private void OnLocalEvent(Protocol.Proto.Avatar.EventType type, Protocol.Proto.Avatar.BodyPart bodyPart, Protocol.Proto.Avatar.Event @event, bool buffered)
        {
            LocalEvent?.Invoke(type, bodyPart, @event, buffered);
        }

        private void SetLocalAvatar(Avatar avatar)
        {
            // Kept so its events can be copied and its object destroyed after Local points at the
            // new avatar.
            Avatar previous = Local;
            // Unhooks the old avatar so it no longer raises LocalEvent or answers body part
            // requests.
            if (Local != null)
            {
                Local.Event -= OnLocalEvent;
                LocalBodyPartRequest -= Local.TryGetBodyPart;
            }

            Local = avatar;

            // add the AvatarTools component. This prevents tools from not being present
            // in the avatar, if loaded from a message, without a valid tools configuration
            // present.
            Local.gameObject.AddComponent<Tools.AvatarTools>();

            Local.GetComponent<AvatarType>()?.SetType(AvatarType.AvatarTypeEnum.Local);

            // Unity's bool conversion is false for a null or destroyed object, so the first local
            // avatar skips copying and destroying.
            if (previous)
            {
                // The copy must run before Destroy, because it reads state from the previous
                // avatar. It also runs before Event is subscribed at the next step, and with
                // @internal true, so the copied events are not relayed as new local events.
                transferEvents.ForEach((kvp) => CopyEvent(previous, Local, kvp.Item1, kvp.Item2));
                Destroy(previous.gameObject);
            }

            // Subscribed only after setup and copying finish; LocalSet then announces an avatar
            // that is fully wired.
            Local.Event += OnLocalEvent;
            LocalBodyPartRequest     += Local.TryGetBodyPart;
            LocalSet?.Invoke();
        }
        
        private void SetLocalInternal(Protocol.Proto.Avatar.ModelType type, IList<string> data)
        {
            // Creation finishes through callbacks, and SetLocalAvatar runs only on success; on
            // failure the current local avatar is kept and the error is logged.
            AvatarFactory.Instantiate(type, data, transform, SetLocalAvatar,
                (error) =>
                {
                    Debug.LogError("Avatars::SetLocalInternal: Failed to set local avatar, error: " + error);
                });
        }

        private void SetLocalColorInternal(AvatarFactory.ColorMutation data)
        {
            if (Local)
            {
                // The mutation is applied before listeners are told, so LocalColorChanged handlers
                // see the updated avatar.
                AvatarFactory.UpdateColor(Local, data);
                LocalColorChanged?.Invoke(data);
            }
            else Debug.LogError("Avatars::SetLocalColorInternal: Avatar not found!");
        }

        private void SetLocalAssetInternal(AvatarFactory.AssetMutation data)
        {
            if (Local)
            {
                AvatarFactory.UpdateAsset(Local, data);
                LocalAssetChanged?.Invoke(data);
            }
            else Debug.LogError("Avatars::SetLocalAssetInternal: Avatar not found!");
        }

        private void AddRemoteInternal(Protocol.Proto.Avatar.ModelType type, IList<string> data, Action<Avatar> onSuccess)
        {
            AvatarFactory.Instantiate(type, data, transform,
                (avatar) =>
                {
                    // The avatar is marked remote before RemoteAdd and onSuccess run, so those
                    // handlers see the remote object set already active.
                    avatar.GetComponent<AvatarType>()?.SetType(AvatarType.AvatarTypeEnum.Remote);

                    Remotes.Add(avatar);
                    RemoteAdd?.Invoke(avatar);

                    onSuccess?.Invoke(avatar);
                },
                (error) =>
                {
                    Debug.LogError("Avatars::AddRemoteInternal: Failed to set local avatar, error: " + error);
                });
        }

        private void RemoveRemoteInternal(Avatar remote)
        {
            // Remove returns false for an unknown or already removed avatar, so RemoteRemove and
            // Destroy run at most once per avatar.
            if (Remotes.Remove(remote))
            {
                RemoteRemove?.Invoke(remote);
                Destroy(remote.gameObject);
            }
        }

        private bool TryGetLocalEventInternal(Protocol.Proto.Avatar.EventType type, Protocol.Proto.Avatar.BodyPart bodyPart, out Protocol.Proto.Avatar.Event @event)
        {
            @event = null;
            // Gives false and a null event when there is no local avatar.
            return Local?.TryGetEvent(type, bodyPart, out @event) ?? false;
        }

        // Since events are effectively state when iterating over get/setevent, when transferring
        // to a new avatar we iterate over a (currently small) fixed activeset of events that we
        // intend to preserve (e.g. emojis and flashlights).
        //
        // A more future-proof way would have events declare whether the are persistent or not.
        private static List<(Protocol.Proto.Avatar.EventType, Protocol.Proto.Avatar.BodyPart)> transferEvents = new List<(Protocol.Proto.Avatar.EventType, Protocol.Proto.Avatar.BodyPart)>
        {
            (Protocol.Proto.Avatar.EventType.ControllerEmoji, Protocol.Proto.Avatar.BodyPart.LeftHand),
            (Protocol.Proto.Avatar.EventType.ControllerEmoji, Protocol.Proto.Avatar.BodyPart.RightHand),
            (Protocol.Proto.Avatar.EventType.FaceEmoji, Protocol.Proto.Avatar.BodyPart.Head),
            (Protocol.Proto.Avatar.EventType.ControllerFlashlight, Protocol.Proto.Avatar.BodyPart.LeftHand),
            (Protocol.Proto.Avatar.EventType.ControllerFlashlight, Protocol.Proto.Avatar.BodyPart.RightHand)
        };

        static void CopyEvent(Avatar from, Avatar to, Protocol.Proto.Avatar.EventType eventType, Protocol.Proto.Avatar.BodyPart bodyPart)
        {
            if (from.TryGetEvent(eventType, bodyPart, out Protocol.Proto.Avatar.Event e))
            {
                to.SetEvent(eventType, bodyPart, e, true);
            }
        }

        #endregion
        
        #region Public Static

        public static void SetLocal(Avatar avatar)
        {
            // Does nothing when no manager instance exists, as do SetLocal by model, AddRemote and
            // RemoveRemote.
            Instance?.SetLocalAvatar(avatar);
        }

        public static void SetLocalColor(AvatarFactory.ColorMutation data)
        {
            if (Instance)
                Instance.SetLocalColorInternal(data);
            else Debug.LogError("Avatars::SetLocalColor: Instance not found!");
        }

        public static void SetLocalAsset(AvatarFactory.AssetMutation data)
        {
            if (Instance)
                Instance.SetLocalAssetInternal(data);
            else Debug.LogError("Avatars::SetLocalAsset: Instance not found!");
        }

        public static void SetLocal(Protocol.Proto.Avatar.ModelType type, IList<string> data)
        {
            Instance?.SetLocalInternal(type, data);
        }

        public static void AddRemote(Protocol.Proto.Avatar.ModelType type, IList<string> data, Action<Avatar> onSuccess)
        {
            Instance?.AddRemoteInternal(type, data, onSuccess);
        }

        public static void RemoveRemote(Avatar avatar)
        {
            Instance?.RemoveRemoteInternal(avatar);
        }

        public static AvatarBodyPart TryGetLocalBodyPart(Protocol.Proto.Avatar.BodyPart bodyPart)
        {
            // Null when no local avatar is subscribed or when the avatar lacks that part.
            return LocalBodyPartRequest?.Invoke(bodyPart);
        }

        public static bool TryGetLocalEvent(Protocol.Proto.Avatar.EventType type, Protocol.Proto.Avatar.BodyPart bodyPart, out Protocol.Proto.Avatar.Event @event)
        {
            // Gives false with a null event when the instance has no local avatar.
            return Instance.TryGetLocalEventInternal(type, bodyPart, out @event);
        }

        public static void SetLocalEvent(Protocol.Proto.Avatar.EventType type, Protocol.Proto.Avatar.BodyPart bodyPart, Protocol.Proto.Avatar.Event @event, bool @internal = false, bool buffered = true)
        {
            // Goes to the static Local directly without the instance. By default @internal is
            // false, so a subscriber that calls Forward sends the event out through LocalEvent.
            Local?.SetEvent(type, bodyPart, @event, @internal, buffered);
        }

        #endregion
    }
}
