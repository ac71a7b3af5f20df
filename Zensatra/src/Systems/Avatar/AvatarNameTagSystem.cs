/*
 * Tracks the name tag of each remote avatar and drives two indicators on it every frame: a
 * speaking color and a lag tag. Speaking status is read from AvatarLODSystem.Speaking. A tag turns
 * to color 0 when its client starts speaking and fades back to 1 over two seconds after the client
 * stops. Lag events show the lag tag for a timeout that Update counts down, and starting to speak
 * hides it at once. The tag map follows avatar add, change and remove events, and a disconnect
 * clears all of this state.
 */
using Zensatra.Avatars;
using Zensatra.Managers;
using Zensatra.Network;
using Zensatra.Protocol.Proto;
using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.Systems.Avatar
{
    [InstantiateOnStart]
    public class AvatarNameTagSystem : ZensatraManager<AvatarNameTagSystem>
    {
        /// <summary>
        /// Seconds taken for a tag's color to fade from 0 back to 1.
        /// </summary>
        private const float tagColorFalloffDuration = 2.0f;
        /// <summary>
        /// Ids that were speaking in the previous frame, used to detect when speaking starts or
        /// stops.
        /// </summary>
        private readonly HashSet<uint> speaking = new HashSet<uint>();
        /// <summary>
        /// Seconds left before each client's lag tag is hidden.
        /// </summary>
        private readonly Dictionary<uint, float> lagTimeouts = new Dictionary<uint, float>();
        /// <summary>
        /// Seconds elapsed since each client stopped speaking, while its color is fading.
        /// </summary>
        private readonly Dictionary<uint, float> speakingFalloff = new Dictionary<uint, float>();
        private readonly Dictionary<uint, NameTagBehaviour> nameTags = new Dictionary<uint, NameTagBehaviour>();

        private float nextUpdate;

        //==========
        // Systems
        //==========

        private void OnEnable()
        {
            RemoteClients.ClientAvatarAdd += OnUpdateRemoteAvatar;
            RemoteClients.ClientAvatarChange += OnUpdateRemoteAvatar;
            RemoteClients.ClientAvatarRemove += OnRemoteAvatarRemove;
            RemoteClients.Instance.ClientLagChanged += OnRemoteClientLagChange;
            SessionClient.Instance.Disconnected += OnSessionClientDisonnected;
        }

        private void OnDisable()
        {
            RemoteClients.ClientAvatarAdd -= OnUpdateRemoteAvatar;
            RemoteClients.ClientAvatarChange -= OnUpdateRemoteAvatar;
            RemoteClients.ClientAvatarRemove -= OnRemoteAvatarRemove;
            // These singletons may already be gone during teardown, so each unsubscribe is guarded
            // by HasInstance.
            if (RemoteClients.HasInstance)
            {
                RemoteClients.Instance.ClientLagChanged -= OnRemoteClientLagChange;
            }
            if (SessionClient.HasInstance)
            {
                SessionClient.Instance.Disconnected -= OnSessionClientDisonnected;
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // Only clients with a mapped name tag are updated; the loop modifies the other
            // collections but never nameTags itself.
            foreach (KeyValuePair<uint, NameTagBehaviour> pair in nameTags)
            {
                // Update speaking and lag indicators
                uint id = pair.Key;
                NameTagBehaviour nameTag = pair.Value;
                bool isSpeaking = AvatarLODSystem.Speaking.Contains(id);
                bool wasSpeaking = speaking.Contains(id);
                // A client that starts speaking clears its lag timeout, the lag tag is hidden and
                // the tag takes the speaking color (0), ending any fade in progress.
                if (isSpeaking && !wasSpeaking) // Only update color if speaking state changes
                {
                    speaking.Add(id);
                    lagTimeouts.Remove(id);
                    nameTag.SetLagTagActive(false);
                    nameTag.SetTagColor(0.0f);
                    speakingFalloff.Remove(id);
                }
                else if (!isSpeaking & wasSpeaking) // Only update color if speaking state changes
                {
                    speaking.Remove(id);
                    if (!speakingFalloff.ContainsKey(id))
                    {
                        // The fade starts from 0 elapsed; an entry already present is not reset.
                        speakingFalloff.Add(id, 0.0f);
                    }
                }
                if (lagTimeouts.TryGetValue(id, out float lagTimeout))
                {
                    // Example: with 0.1 s left and a frame of 0.15 s, the value drops to -0.05, so
                    // the entry is removed and the lag tag is hidden.
                    lagTimeout -= dt;
                    if (lagTimeout > 0.0f)
                    {
                        lagTimeouts[id] = lagTimeout;
                    }
                    else
                    {
                        lagTimeouts.Remove(id);
                        nameTag.SetLagTagActive(false);
                    }
                }

                // Update tag color falloff
                if (speakingFalloff.TryGetValue(id, out float falloff))
                {
                    falloff += dt;
                    if (falloff < tagColorFalloffDuration)
                    {
                        // Example: 1 s into the fade gives color 1 / 2 = 0.5; once 2 s have passed
                        // the color is set to exactly 1 and the entry is dropped.
                        nameTag.SetTagColor(Mathf.Clamp01(falloff / tagColorFalloffDuration));
                        speakingFalloff[id] = falloff;
                    }
                    else
                    {
                        nameTag.SetTagColor(1.0f);
                        speakingFalloff.Remove(id);
                    }
                }
            }
        }

        /// <summary>
        /// Handles both avatar add and avatar change; a new avatar replaces the stored tag, and its
        /// lag tag starts hidden.
        /// </summary>
        private void OnUpdateRemoteAvatar(uint clientId, Zensatra.Avatars.Avatar avatar)
        {
            // Attempt to map avatar using NameTagBehaviour
            NameTagBehaviour nameTag = avatar.GetComponentInChildren<NameTagBehaviour>();
            if (nameTag)
            {
                if (nameTags.ContainsKey(clientId))
                {
                    nameTags[clientId] = nameTag;
                }
                else
                {
                    nameTags.Add(clientId, nameTag);
                }
                nameTag.SetLagTagActive(false);
                return; // Found the client authored name tag behavior
            }
            // An avatar without a NameTagBehaviour loses all tracking, exactly as if it had been
            // removed.
            OnRemoteAvatarRemove(clientId, avatar);
        }

        private void OnRemoteAvatarRemove(uint clientId, Zensatra.Avatars.Avatar avatar)
        {
            speakingFalloff.Remove(clientId);
            lagTimeouts.Remove(clientId);
            nameTags.Remove(clientId);
            speaking.Remove(clientId);
        }

        private void OnRemoteClientLagChange(ClientLag clientLag)
        {
            uint clientId = clientLag.ClientId;
            if (nameTags.TryGetValue(clientId, out NameTagBehaviour nameTag))
            {
                // 500 ms beyond low watermark
                nameTag.SetLagTagActive(true);
                // A repeated lag event restarts the countdown at the full timeout rather than
                // adding to it; events for clients without a mapped tag are ignored.
                float timeout = SessionClient.Instance.PingReceiveLowWatermark + 0.5f;
                if (lagTimeouts.ContainsKey(clientId))
                {
                    lagTimeouts[clientId] = timeout;
                }
                else
                {
                    lagTimeouts.Add(clientId, timeout);
                }
            }
        }

        /// <summary>
        /// A disconnect forgets every tag and indicator state; the tag objects themselves are left
        /// unchanged.
        /// </summary>
        private void OnSessionClientDisonnected(object sender, System.EventArgs e)
        {
            speakingFalloff.Clear();
            lagTimeouts.Clear();
            nameTags.Clear();
            speaking.Clear();
        }
    }
}
