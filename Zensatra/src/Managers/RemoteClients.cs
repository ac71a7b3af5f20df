/*
 * Tracks the other clients in the session. Clients maps each remote client id to its avatar, which
 * stays null until the model is built, and Modes maps each id to its client mode. Ids are added
 * from add responses and identity lists, skipping this client's own id and zero, and each new id
 * triggers a reliable GetModel request. A received model builds an avatar that replaces the
 * previous one. Unreliable avatar SetEvent messages are batched: Update hands them to a parallel
 * job that unwraps them, and LateUpdate completes that job and applies each event. A disconnect
 * discards pending messages and removes every client on the next Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Zensatra.Audio;
using Zensatra.Auth;
using Zensatra.Avatars;
using Zensatra.Network;
using Zensatra.Network.Handlers;
using Zensatra.Protocol;
using Zensatra.Protocol.Message;
using Zensatra.Protocol.Proto;
using Zensatra.Systems.IK;
using Zensatra.Utils;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using Avatar = Zensatra.Avatars.Avatar;
using ProtoAvatar = Zensatra.Protocol.Proto.Avatar;
using AvatarMessage = Zensatra.Protocol.Message.Avatar;
using InputMessage = Zensatra.Protocol.Message.Input;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Managers
{
    [AllowImplicitInstantiation]
    public partial class RemoteClients : ZensatraManager<RemoteClients>
    {
        /// <summary>
        /// Values are null between Add and the first InitializeAvatar, so readers must check for
        /// null, as HandleAvatarEvent and AvatarAudioIsolation do.
        /// </summary>
        public Dictionary<uint, Avatar> Clients = new Dictionary<uint, Avatar>();
        public Dictionary<uint, ClientMode> Modes = new Dictionary<uint, ClientMode>();

        /// <summary>
        /// The number of message indices each job worker takes at a time in ParseSetEventJob.
        /// </summary>
        private readonly int parseMessageJobBatchSize = 64;

        /// <summary>
        /// Pending unreliable messages. Update moves them into a parse job, and a disconnect
        /// discards them.
        /// </summary>
        private List<Zensatra.MessageQueue.Message> inboundUnreliableMessages = new List<Zensatra.MessageQueue.Message>();

        /// <summary>
        /// GCHandles let managed message objects be referenced from NativeArrays, which can hold
        /// only unmanaged values. Every handle must be freed exactly once.
        /// </summary>
        private NativeArray<GCHandle> rawSetEventMessages;
        private NativeArray<GCHandle> processedSetEventMessages;
        private JobHandle parseSetEventMessages;

        /// <summary>
        /// Set by the disconnect callback and handled at the next Update, which also resets it.
        /// </summary>
        private bool disconnected;
        private bool allowAudio;

        public event Action<ClientLag> ClientLagChanged;

        public static event Action<uint> ClientAdd;
        public static event Action<uint> ClientRemove;
        public static event Action<uint, Avatar> ClientAvatarAdd;
        public static event Action<uint, Avatar> ClientAvatarChange;
        public static event Action<uint, Avatar> ClientAvatarRemove;

        /// <summary>
        /// Unwraps each raw message into a SetEvent on worker threads and stores a new handle to
        /// the result at the same index, so output order matches input order.
        /// </summary>
        private struct ParseSetEventJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<GCHandle> rawMessages;
            [WriteOnly] public NativeArray<GCHandle> processedMessages;

            public void Execute(int index)
            {
                var typedMsg = ((Zensatra.MessageQueue.Message) rawMessages[index].Target).Unwrap<ProtoAvatar.SetEvent>();
                processedMessages[index] = GCHandle.Alloc(value: typedMsg,
                    type: GCHandleType.Normal);
            }
        }

        protected override void Awake()
        {
            base.Awake();
            // The object is kept across scene loads, so the client tables survive scene changes.
            DontDestroyOnLoad(gameObject);
        }

        private void Start()
        {
            SessionClient.Instance.OnReady(Initialize, persist: true);
            SessionClient.Instance.SessionDisconnect += OnDisconnected;
            LocalScene.AfterSceneLoaded += OnAfterSceneLoaded;
        }

        private void Update()
        {
            if (disconnected)
            {
                inboundUnreliableMessages.Clear();
                // The keys are copied first because Remove edits Clients, which would break direct
                // enumeration.
                Clients.Keys.ToArray().ForEach(Remove);

                disconnected = false;
                allowAudio = false;
            } else if (inboundUnreliableMessages.Count > 0)
            {
                // This only schedules the job; it runs during the frame and LateUpdate completes
                // it.
                ScheduleUnwrapSetEventJob();
            }
        }

        private void LateUpdate()
        {
            // Completing first guarantees processedSetEventMessages is fully written before it is
            // read. If no job was scheduled this frame, the default handle completes at once and
            // neither array exists, so both calls do nothing.
            CompleteParseSetEventJob();
            ProcesUnreliableMessages();
        }

        private void OnDestroy()
        {
            if ((bool) SessionClient.WeakInstance)
            {
                SessionClient.WeakInstance.SessionDisconnect -= OnDisconnected;
            }

            LocalScene.AfterSceneLoaded -= OnAfterSceneLoaded;

            FreeAllocations();
        }

        private void FreeAllocations()
        {
            // The job may still be writing processed handles, so it is completed before they are
            // freed.
            CompleteParseSetEventJob();

            if (processedSetEventMessages.IsCreated)
            {
                foreach (GCHandle msg in processedSetEventMessages)
                {
                    msg.Free();
                }

                processedSetEventMessages.Dispose();
            }
        }

        /// <summary>
        /// Example: 3 pending messages give two 3-element TempJob arrays and 3 handles that keep
        /// the raw messages alive. With a batch size of 64, all three indices run in one batch.
        /// </summary>
        private void ScheduleUnwrapSetEventJob()
        {
            if (inboundUnreliableMessages.Count > 0)
            {
                int count = inboundUnreliableMessages.Count;
                rawSetEventMessages = new NativeArray<GCHandle>(length: count,
                    allocator: Allocator.TempJob,
                    options: NativeArrayOptions.ClearMemory);

                processedSetEventMessages = new NativeArray<GCHandle>(length: count,
                    allocator: Allocator.TempJob,
                    options: NativeArrayOptions.ClearMemory);

                for (int i = 0; i < count; i++)
                {
                    rawSetEventMessages[i] = GCHandle.Alloc(value: inboundUnreliableMessages[i],
                        type: GCHandleType.Normal);
                }

                // The handles now reference the messages, so the list can take new messages while
                // the job runs.
                inboundUnreliableMessages.Clear();

                var parseJob = new ParseSetEventJob
                {
                    rawMessages = rawSetEventMessages,
                    processedMessages = processedSetEventMessages
                };

                parseSetEventMessages = parseJob.Schedule(arrayLength: rawSetEventMessages.Length,
                    innerloopBatchCount: parseMessageJobBatchSize);
            }
        }

        private void CompleteParseSetEventJob()
        {
            parseSetEventMessages.Complete();

            // Only the job needs the raw handles, so they are freed as soon as it completes.
            if (rawSetEventMessages.IsCreated)
            {
                for (int i = 0; i < rawSetEventMessages.Length; i++)
                {
                    rawSetEventMessages[i].Free();
                }

                rawSetEventMessages.Dispose();
            }
        }

        private void ProcesUnreliableMessages()
        {
            // This runs only on frames where a job was scheduled. Disposing afterwards marks the
            // array as not created, so later frames skip it.
            if (processedSetEventMessages.IsCreated)
            {
                for (int i = 0; i < processedSetEventMessages.Length; i++)
                {
                    GCHandle avatarSetEventHandle = processedSetEventMessages[i];
                    HandleAvatarEvent((ProtoAvatar.SetEvent) avatarSetEventHandle.Target);
                    avatarSetEventHandle.Free();
                }

                processedSetEventMessages.Dispose();
            }
        }

        private void OnDisconnected()
        {
            disconnected = true;
        }

        private void OnAfterSceneLoaded()
        {
            allowAudio = true;
        }

        private void MutateModel(ProtoAvatar.ModelMutation mutation)
        {
            // The mutation is applied only when the client is known and already has a live avatar.
            // Data holds JSON for a ColorMutation or an AssetMutation depending on Type, and other
            // types are ignored.
            if (Clients.ContainsKey(mutation?.ClientId ?? 0)
                && Clients.TryGetValue(mutation.ClientId, out Avatar avatar)
                && avatar)
            {
                switch (mutation.Type)
                {
                    case ProtoAvatar.ModelMutationType.Color:
                        var color = JsonUtility.FromJson<AvatarFactory.ColorMutation>(mutation.Data);
                        AvatarFactory.UpdateColor(avatar, color);
                        break;

                    case ProtoAvatar.ModelMutationType.Asset:
                        var asset = JsonUtility.FromJson<AvatarFactory.AssetMutation>(mutation.Data);
                        AvatarFactory.UpdateAsset(avatar, asset);
                        break;
                }
            }
        }

        private void SetModel(ProtoAvatar.Model model)
        {
            // A null model yields id 0, which is never a key because Add rejects it.
            if (Clients.ContainsKey(model?.ClientId ?? 0))
            {
                /* Replace existing model, if changed */
                if (Clients.TryGetValue(model.ClientId, out Avatar oldAvatar)
                    && oldAvatar
                    && model.Data.SequenceEqual(oldAvatar.ModelData))
                {
                    return;
                }

                // Builds the new avatar asynchronously. InitializeAvatar checks again that the
                // client still exists once building completes.
                Avatars.Avatars.AddRemote(type: model.Type,
                    data: model.Data,
                    onSuccess: avatar => InitializeAvatar(avatar: avatar, clientId: model.ClientId, events: model.Events));
            }
        }

        private void Add(ClientAddResponse response)
        {
            Add(clientId: response?.ClientId ?? 0,
                mode: response?.Mode ?? default(ClientMode));
        }

        private void Add(ClientIdentity identity)
        {
            Add(clientId: identity?.ClientId ?? 0,
                mode: identity?.Mode ?? default(ClientMode));
        }

        private void Add(ClientIdentities identities)
        {
            identities?.ClientIdentities_?.ForEach(Add);
        }

        private void Add(uint clientId, ClientMode mode)
        {
            // Example: with our own id 7, ids 0 and 7 are dropped, and id 12 is dropped if it is
            // already present, so a repeated identity list adds nothing twice.
            if (!IsRemoteClient(clientId) || !IsUnique(clientId))
            {
                return;
            }

            Debug.Log($"RemoteClientList: New remote client {clientId}, mode {mode}.");

            // The entry starts with a null avatar until InitializeAvatar stores one.
            Clients.Add(key: clientId,
                value: null);
            Modes.Add(key: clientId,
                value: mode);

            SessionClient.Instance.SendReliable(messageName: AvatarMessage.GetModel,
                message: new ClientIdentity
                {
                    ClientId = clientId
                });
            ClientAdd?.Invoke(clientId);
        }

        private void Remove(ClientIdentity identity)
        {
            Remove(identity?.ClientId ?? 0);
        }

        private void Remove(uint clientId)
        {
            Debug.Log("RemoteClients::Remove: " + clientId);

            // Avatar-removal listeners run before RemoveRemote is called. ClientRemove fires after
            // both tables are cleared, even for an unknown id.
            if (Clients.TryGetValue(clientId, out Avatar avatar)
                && avatar != null)
            {
                ClientAvatarRemove?.Invoke(clientId, avatar);
                Avatars.Avatars.RemoveRemote(avatar);
            }

            Clients.Remove(clientId);
            Modes.Remove(clientId);

            ClientRemove?.Invoke(clientId);
        }

        private void Lag(ClientLag lag)
        {
            ClientLagChanged?.Invoke(lag);
        }

        private void UpdateMode(ClientModeUpdate update)
        {
            // A null update resolves to id 0, which is never in Modes, so it is only logged.
            uint id = update?.ClientId ?? 0;
            ClientMode mode = update?.Mode ?? default(ClientMode);

            if (Modes.ContainsKey(id))
            {
                Debug.Log($"RemoteClients::UpdateMode: {id}, mode {mode}");
                Modes[id] = mode;
            }
            else
            {
                Debug.LogError($"RemoteClients::UpdateMode: Unknown id {id}!");
            }
        }

        /// <summary>
        /// The server echoes messages back to us, so weed out our own ID
        /// and the implicit zero ID.
        /// </summary>
        private bool IsRemoteClient(uint clientId)
        {
            return clientId != SessionClient.Instance.ClientId
                   && clientId != 0;
        }

        /// <summary>
        /// Clients should not be added more than once: Instead, update
        /// their existing entries.
        /// </summary>
        private bool IsUnique(uint clientId)
        {
            return !Clients.Any(kvp => kvp.Key == clientId);
        }

        private void HandleAvatarEvent(ProtoAvatar.SetEvent @event)
        {
            // TryGetValue leaves avatar null for unknown ids, and a null entry means the model is
            // not built yet. Either way the event is dropped.
            Clients.TryGetValue(@event?.ClientId ?? 0, out Avatar avatar);
            avatar?.SetEvent(type: @event.Type,
                bodyPart: @event.BodyPart,
                @event: @event.Event,
                @internal: true);
        }

        private void InitializeAvatar(Avatar avatar, uint clientId, IEnumerable<ProtoAvatar.SetEvent> events)
        {
            // If the client was removed while this avatar was being built, the new avatar is
            // discarded.
            if (!Clients.TryGetValue(clientId, out Avatar previousAvatar))
            {
                Avatars.Avatars.RemoveRemote(avatar);
                return;
            }
            // A null previous avatar means this is the first model, so ClientAvatarAdd fires;
            // otherwise ClientAvatarChange fires.
            bool firstInitialization = previousAvatar == null;

            Avatars.Avatars.RemoveRemote(previousAvatar);

            Clients[clientId] = avatar;

            avatar.GetComponentInChildren<InfoPanelBehaviour>()?.SetClientId(clientId);

            // The events sent with the model are applied to the new avatar before any listener is
            // told about it.
            events.ForEach(@event =>
                avatar.SetEvent(type: @event.Type,
                    bodyPart: @event.BodyPart,
                    @event: @event.Event,
                    @internal: true));

            // Each new avatar gets its own AvatarIK, set up as a consumer for this client id.
            avatar.gameObject.AddComponent<AvatarIK>()
                .SetType(type: AvatarIK.AvatarIKType.Consumer,
                    clientId: clientId);

            var inv = firstInitialization ? ClientAvatarAdd : ClientAvatarChange;
            inv?.Invoke(clientId, avatar);
        }

        public void SetPosition(uint clientId, Vector3 position)
        {
            // Sends a reliable input message naming the target client, with the position converted
            // to the protocol's vector type.
            SessionClient.Instance.SendReliable(messageName: InputMessage.SetPosition,
                message: new InputSetPosition
                {
                    ClientId = clientId,
                    Position = position.ToVector3()
                });
        }

        public void SetRotation(uint clientId, Vector3 targetRotation)
        {
            SessionClient.Instance.SendReliable(messageName: InputMessage.SetRotation,
                message: new InputSetRotation
                {
                    ClientId = clientId,
                    Rotation = targetRotation.ToVector3()
                });
        }

        /// <summary>
        /// Reads the nickname from the avatar's head Identity event. Returns "?" when the client,
        /// avatar, event or nickname is missing.
        /// </summary>
        public string GetNickname(uint clientId)
        {
            if (Clients.TryGetValue(clientId, out Avatar avatar)
                && avatar != null
                && avatar.TryGetEvent(type: ProtoAvatar.EventType.Identity,
                    bodyPart: ProtoAvatar.BodyPart.Head,
                    @event: out ProtoAvatar.Event @event))
            {
                return @event?.Identity?.Nickname ?? "?";
            }

            return "?";
        }

        public Avatar GetAvatar(uint clientId)
        {
            return Clients.TryGetValue(clientId, out Avatar avatar) ? avatar : null;
        }

        /// <summary>
        /// For an unknown id, TryGetValue sets mode to default(ClientMode), so the result is true
        /// only if that default is Vr; a warning is logged.
        /// </summary>
        public bool IsVRMode(uint clientId)
        {
            if (!Modes.TryGetValue(clientId, out ClientMode mode))
            {
                Debug.LogWarning($"RemoteClients::IsDesktopMode: Mode for {clientId} not found!");
            }

            return mode == ClientMode.Vr;
        }
    }
}
