/*
 * Carries voice chat both ways. Packets from the local microphone are sent unreliably under a
 * per-client message name. Packets received from each remote client are queued, decoded with that
 * client's Opus decoder on a worker thread, and handed to the QueuedAudioSource found on the
 * client's avatar. Avatar events add or remove a client's decoder and audio source and mark the
 * remote set dirty. Update then completes the previous decode jobs, rebuilds the native maps of
 * GCHandles that jobs use to reach those managed objects, and schedules one job that drains every
 * inbound queue. A disconnect is only flagged by its event and is cleaned up at the next Update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Zensatra.Audio;
using Zensatra.Avatars;
using Zensatra.Managers;
using Zensatra.MessageQueue;
using Zensatra.MessageQueue.Proto;
using Zensatra.Network;
using Zensatra.Network.Handlers;
using Zensatra.Protocol.Proto;
using Google.Protobuf;
using POpusCodec;
using POpusCodec.Enums;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using ZensatraAudio = Zensatra.Audio;
using Avatar = Zensatra.Avatars.Avatar;

namespace Zensatra.Systems
{
    [InstantiateOnStart]
    public class VOIPSystem : ZensatraManager<VOIPSystem>
    {
        /// <summary>
        /// Upper bound on undecoded packets held per remote client; when a packet arrives at a full
        /// queue the oldest are dropped first, so a stalled decoder adds at most this many packets
        /// of delay.
        /// </summary>
        private const int maxPackagedInQueue = 5;
        /// <summary>
        /// Scales a normalized angle so that the sine in the priority score runs from 0 at angle 0
        /// to 1 at angle 1.
        /// </summary>
        private const float angleFactor = Mathf.PI / 2;
        /// <summary>
        /// Added to both priority factors so neither can reach zero; without it a client at zero
        /// distance would score 0 whatever its angle.
        /// </summary>
        private const float priorityBaseValue = 0.1f;
        
        /// <summary>
        /// Message names cached per client id, used both for sending under the local id and for
        /// listening under remote ids, so both sides build the same name.
        /// </summary>
        private static readonly Dictionary<uint, MessageName<EncodedVoipPacket>> clientVoipPacketMessages = new Dictionary<uint, MessageName<EncodedVoipPacket>>();
        
        private static Channels opusChannels = Channels.Mono;
        private static SamplingRate decoderSampleRate = SamplingRate.Sampling48000;
        
        /// <summary>
        /// Static so SetMute and IsMuted work without going through the instance; entries are
        /// cleared when all memory is cleared or when the client's voice is removed.
        /// </summary>
        private static readonly HashSet<uint> muteIds = new HashSet<uint>();

        /// <summary>
        /// Snapshot of the audioSources keys, rebuilt only when the remote set is dirty; the
        /// rotating fallback in ScheduleSingleDecodeJob walks it.
        /// </summary>
        private readonly List<uint> remoteIds = new List<uint>();
        /// <summary>
        /// Per-client FIFO of undecoded packet messages, filled by network callbacks and drained by
        /// the decode scheduling methods.
        /// </summary>
        private readonly Dictionary<uint, Queue<Message>> inboundVOIPMessages = new Dictionary<uint, Queue<Message>>();
        /// <summary>
        /// One decoder per remote client so Opus decoding state is never shared between speakers;
        /// created when an avatar with an audio source appears and disposed when the client's voice
        /// is removed.
        /// </summary>
        private readonly Dictionary<uint, OpusDecoder> decoders = new Dictionary<uint, OpusDecoder>();
        private readonly Dictionary<uint, QueuedAudioSource> audioSources = new Dictionary<uint, QueuedAudioSource>();

        /// <summary>
        /// Set by the Disconnected event; the cleanup itself waits for Update so it runs after the
        /// pending jobs have been completed.
        /// </summary>
        private bool disconnected;
        /// <summary>
        /// Raised whenever audioSources or decoders change; Update then rebuilds remoteIds and the
        /// native handle maps before it schedules a job.
        /// </summary>
        private bool remoteAudioDirty;

        private uint localClientId = 0;

        /// <summary>
        /// Ever-increasing cursor for the rotating fallback, taken modulo the remoteIds count at
        /// each use.
        /// </summary>
        private int processingRemoteIdIndex;
        
        #region JobSystem 
        /// <summary>
        /// Persistent GCHandle maps mirroring decoders and audioSources for the multi-message job,
        /// which cannot hold managed references directly; they are rebuilt as a whole whenever the
        /// remote set is dirty.
        /// </summary>
        private NativeHashMap<uint, GCHandle> consumeJobDecoders;
        private NativeHashMap<uint, GCHandle> consumeJobAudioSources;
        
        private JobHandle consumeVOIPMessagesJobHandle;
        private JobHandle consumeVOIPMessageUpdateJobHandle;
        private JobHandle consumeVOIPMessageLateUpdateJobHandle;

        /// <summary>
        /// Decodes all given packets of one client in order on a worker thread. It owns every
        /// handle it receives and frees them all, including the decoder and audio source handles,
        /// once the loop ends.
        /// </summary>
        private struct ConsumeVOIPSingleRemoteMessagesJob : IJob
        {
            [ReadOnly] public NativeArray<GCHandle> RawMessageHandles;
            [ReadOnly] public GCHandle DecoderHandle;
            [ReadOnly] public GCHandle AudioSourceHandle;
            
            public void Execute()
            {
                for(int i = 0; i < RawMessageHandles.Length; i++)
                {
                    GCHandle rawMessageHandle = RawMessageHandles[i];
                    EncodedVoipPacket netMsg = ((Message) rawMessageHandle.Target).Unwrap<EncodedVoipPacket>();

                    // If the decoder or audio source handle does not point to the expected object,
                    // the packet is skipped but its handle is still freed.
                    if (DecoderHandle.Target is OpusDecoder decoder)
                    {
                        if (AudioSourceHandle.Target is QueuedAudioSource queuedAudioSource && queuedAudioSource != null)
                        {
                            float[] decodedPacket = decoder.DecodePacketFloat(netMsg.Packet.ToByteArray());
                            queuedAudioSource.ThreadSafeQueueDecodedPacket(decodedPacket);
                        }
                    }
                    
                    // Freed per message so the message can be collected; the handle list itself is
                    // disposed by the scheduler once this job completes.
                    rawMessageHandle.Free();
                }
                
                AudioSourceHandle.Free();
                DecoderHandle.Free();
            }
        }
        
        /// <summary>
        /// Decodes packets from many clients, finding each packet's decoder and audio source by the
        /// ClientId inside the packet. Decoder and audio source handles are borrowed from the
        /// persistent maps and not freed here; only the per-message handle is.
        /// </summary>
        private struct ConsumeVOIPMultiMessagesJob : IJobParallelFor 
        {
            [ReadOnly] public NativeArray<GCHandle> rawMessages;
            [ReadOnly] public NativeHashMap<uint, GCHandle> Decoders;
            [ReadOnly] public NativeHashMap<uint, GCHandle> AudioSources;

            public void Execute(int index)
            {
                GCHandle rawMessage = rawMessages[index];
                EncodedVoipPacket netMsg = ((Message) rawMessage.Target).Unwrap<EncodedVoipPacket>();
                uint clientId = netMsg.ClientId;

                // Packets for a client with no decoder or audio source are dropped, but their
                // message handle is still freed below.
                if (Decoders.TryGetValue(clientId, out GCHandle decoderHandle) && 
                    AudioSources.TryGetValue(clientId, out GCHandle audioSourceHandle))
                {
                    if(audioSourceHandle.Target is QueuedAudioSource queuedAudioSource && queuedAudioSource != null)
                    {
                        if (decoderHandle.Target is OpusDecoder decoder)
                        {
                            float[] decodedPacket = decoder.DecodePacketFloat(netMsg.Packet.ToByteArray());
                            queuedAudioSource.ThreadSafeQueueDecodedPacket(decodedPacket);
                        }
                    }
                }
                
                rawMessage = rawMessages[index];
                rawMessage.Free();
            }
        }
        #endregion
        
        #region MonoBehaviour
        /// <summary>
        /// The local client id names the outgoing message and fills the packet's ClientId; until it
        /// is set both use 0.
        /// </summary>
        private void Start()
        {
            SessionClient.Instance.OnReady(SetLocalData, true);
        }

        /// <summary>
        /// Each subscription here is undone in OnDisable; the three RemoteClients avatar events all
        /// lead to adding or removing a client's voice.
        /// </summary>
        private void OnEnable()
        {
            LocalScene.AfterSceneLoaded += OnAfterSceneLoaded;
            SessionClient.Instance.Disconnected += OnDisconnected;
            ZensatraAudio.Microphone.AudioPacketAvailable += OnAudioPacketAvailable;
            RemoteClients.ClientAdd += OnRemoteClientAdd;
            RemoteClients.ClientAvatarAdd += OnRemoteAvatarSet;
            RemoteClients.ClientAvatarChange += OnRemoteAvatarSet;
            RemoteClients.ClientAvatarRemove += OnRemoteAvatarRemove;
        }

        private void OnDisable()
        {
            LocalScene.AfterSceneLoaded -= OnAfterSceneLoaded;
            
            // Only unsubscribes while a SessionClient instance still exists.
            if(SessionClient.HasInstance)
            {
                SessionClient.Instance.Disconnected -= OnDisconnected;
            }
            
            ZensatraAudio.Microphone.AudioPacketAvailable -= OnAudioPacketAvailable;
            RemoteClients.ClientAdd -= OnRemoteClientAdd;
            RemoteClients.ClientAvatarAdd -= OnRemoteAvatarSet;
            RemoteClients.ClientAvatarChange -= OnRemoteAvatarSet;
            RemoteClients.ClientAvatarRemove -= OnRemoteAvatarRemove;
        }

        /// <summary>
        /// All jobs must finish before ClearSystemMemory disposes the decoders and frees the
        /// handles they are using.
        /// </summary>
        private void OnDestroy()
        {
            consumeVOIPMessagesJobHandle.Complete();
            consumeVOIPMessageUpdateJobHandle.Complete();
            consumeVOIPMessageLateUpdateJobHandle.Complete();
            
            ClearSystemMemory();
        }
        #endregion
        
        #region Unity Methods
        /// <summary>
        /// Completing the previous jobs first is required because RefreshVOIPSystem may dispose
        /// decoders and native maps that a running job still reads; ScheduleBatchedJobs then starts
        /// the new job at once.
        /// </summary>
        private void Update()
        {
            consumeVOIPMessagesJobHandle.Complete();
            consumeVOIPMessageUpdateJobHandle.Complete();
            
            RefreshVOIPSystem();
            ScheduleMultiDecodeJob();
            JobHandle.ScheduleBatchedJobs();
        }
        #endregion
        
        #region Private Methods
        private void SetLocalData()
        {
            localClientId = SessionClient.Instance.ClientId;
        }

        /// <summary>
        /// Order matters: a pending disconnect clears everything first, then a dirty remote set
        /// rebuilds remoteIds and the handle maps from the current dictionaries, so the job
        /// scheduled afterwards sees matching data.
        /// </summary>
        private void RefreshVOIPSystem()
        {
            if (disconnected)
            {
                ClearSystemMemory();     
                ZensatraAudio.Microphone.SetProcessFramesActive(false);
                disconnected = false;
            }

            if (remoteAudioDirty)
            {
                // Assign Remote IDs
                remoteIds.Clear();
                // Taken from audioSources, so only clients with an audio source join the rotation.
                remoteIds.AddRange(audioSources.Keys);
                
                RefreshAudioJobPersistentMemory();

                remoteAudioDirty = false;
            }
        }

        /// <summary>
        /// Moves every queued message into one TempJob list of GCHandles and schedules a single
        /// parallel-for job over it. It returns without touching the queues while the handle maps
        /// do not exist, so packets keep waiting, capped by maxPackagedInQueue, until the first
        /// rebuild.
        /// </summary>
        private void ScheduleMultiDecodeJob()
        {
            if(!consumeVOIPMessagesJobHandle.IsCompleted)
            {
                consumeVOIPMessagesJobHandle.Complete();
            }
            
            if (!consumeJobAudioSources.IsCreated || !consumeJobDecoders.IsCreated)
            {
                return;
            }
            
            NativeList<GCHandle> consumeMessageHandleList =
                new NativeList<GCHandle>(Allocator.TempJob);

            foreach (KeyValuePair<uint, Queue<Message>> iMsgQ in inboundVOIPMessages)
            {
                Queue<Message> inboundQueue = iMsgQ.Value;
                if(inboundQueue.Count == 0)
                {
                    continue;
                }
                
                while (inboundQueue.Count > 0)
                {
                    Message rawMessage = inboundQueue.Dequeue();
                    // A normal handle keeps the managed message alive and reachable from the job,
                    // which frees it after decoding.
                    GCHandle rawMessageHandle = GCHandle.Alloc(rawMessage);
                    consumeMessageHandleList.Add(rawMessageHandle);  
                }
            }

            // When every queue was empty the list is disposed at once, since no job takes
            // ownership of it.
            int voipMsgCount = consumeMessageHandleList.Length;
            if (voipMsgCount <= 0)
            {
                consumeMessageHandleList.Dispose();
                return;
            }
            
            ConsumeVOIPMultiMessagesJob consumeVOIPMultiMessagesJob = new ConsumeVOIPMultiMessagesJob()
            {
                rawMessages = consumeMessageHandleList.AsArray(),
                Decoders = consumeJobDecoders,
                AudioSources = consumeJobAudioSources,
            };
            
            // One batch for all packets: a single worker decodes them in queue order, so no
            // decoder is used by two workers at once.
            consumeVOIPMessagesJobHandle = consumeVOIPMultiMessagesJob.Schedule(voipMsgCount, voipMsgCount);
            // Disposal is chained to the job so the list lives exactly as long as the job needs
            // its array.
            consumeMessageHandleList.Dispose(consumeVOIPMessagesJobHandle);
        }
        
        /// <summary>
        /// Decodes the queue of one remote client per call in a single job whose handle is written
        /// back through jobHandle. With usePriority the lowest-scoring client in
        /// AvatarLODSystem.Proximities that has queued packets is chosen; otherwise, or when none
        /// qualifies, the next client in remoteIds with packets is taken in rotation.
        /// </summary>
        private void ScheduleSingleDecodeJob(ref JobHandle jobHandle, bool usePriority = false)
        {
            // making sure we are not modifying any of our collections
            if(!jobHandle.IsCompleted)
            {
                consumeVOIPMessageUpdateJobHandle.Complete();
            }
            
            uint remoteClientId = 0;
            Queue<Message> remoteClientQueue = null;

            // we need a default because we are doing rotational. we do this at beginning and then use rotately afterwards
            if (usePriority)
            {
                // calculate highest priority which is determined by how close. proximities should be sorted by closest clientIds
                float minimumZeroValue = float.MaxValue;
                foreach (AvatarLODSystem.AvatarLODData idProximity in AvatarLODSystem.Proximities)
                {
                    uint clientId = idProximity.clientId;
                    //skip anyone without a message
                    if(!inboundVOIPMessages.TryGetValue(clientId, out Queue<Message> voipQueue))
                    {
                        continue;
                    }
                    
                    if(voipQueue.Count <= 0)
                    {
                        continue;
                    }
                    
                    // Lower score wins. Example: angle 0 at distance 0.5 gives (0 + 0.1) * (0.5 +
                    // 0.1) = 0.06, while angle 1 at distance 0 gives (1 + 0.1) * (0 + 0.1) = 0.11,
                    // so the client straight ahead but farther away is served first.
                    float angle = idProximity.normalizedAngleFromLocal;
                    float f1 = Mathf.Sin(angle * angleFactor) + priorityBaseValue;
                    float f2 = idProximity.normalizedDistanceToLocal;
                    f2 += priorityBaseValue;

                    float zeroPriorityValue = f1 * f2;

                    if (zeroPriorityValue < minimumZeroValue)
                    {
                        remoteClientId = clientId;
                        remoteClientQueue = voipQueue;
                        minimumZeroValue = zeroPriorityValue;
                    }
                }
            }
                
            if (remoteClientQueue == null)
            {
                // we need to process through voip whether it has a voice or not.
                // since we do it by polling, everyone should be processed

                int remoteIdCount = remoteIds.Count;
                for (int count = 0; count < remoteIdCount; count++)
                {
                    // Pre-increment resumes after the client tried last time; e.g. with three ids
                    // and the cursor at 4, the tries are indices 2, 0, 1. At most one pass is
                    // made, so the loop can end on an empty or missing queue.
                    remoteClientId = remoteIds[++processingRemoteIdIndex % remoteIds.Count];

                    if (!inboundVOIPMessages.TryGetValue(remoteClientId, out remoteClientQueue))
                    {
                        continue;
                    }
                    
                    if (remoteClientQueue.Count <= 0)
                    {
                        continue;
                    }
                    
                    break;
                }
            }
            
            // Re-checks the count because the rotation can end on an empty queue, and needs both a
            // decoder and an audio source for the chosen client; otherwise nothing is scheduled
            // and jobHandle keeps its old value.
            if (remoteClientQueue?.Count > 0 && 
                audioSources.TryGetValue(remoteClientId, out QueuedAudioSource queuedAudioSource) && 
                decoders.TryGetValue(remoteClientId, out OpusDecoder opusDecoder))
            {
                NativeList<GCHandle> consumeMessageHandleList =
                    new NativeList<GCHandle>(Allocator.TempJob);
                
                // The count is read once so only the packets queued now are moved, and the job
                // receives them in arrival order.
                int qCount = remoteClientQueue.Count;
                for (int i = 0; i < qCount; i++)
                {
                    Message rawMessage = remoteClientQueue.Dequeue();
                    GCHandle rawMessageHandle = GCHandle.Alloc(rawMessage);
                    consumeMessageHandleList.Add(rawMessageHandle);
                }

                // These handles are separate from the persistent maps; the job frees them when it
                // is done.
                GCHandle decoderHandle = GCHandle.Alloc(opusDecoder);
                GCHandle audioSourceHandle = GCHandle.Alloc(queuedAudioSource);
                
                jobHandle = new ConsumeVOIPSingleRemoteMessagesJob()
                {
                    RawMessageHandles = consumeMessageHandleList.AsArray(),
                    DecoderHandle = decoderHandle,
                    AudioSourceHandle = audioSourceHandle
                    
                }.Schedule();
                
                consumeMessageHandleList.Dispose(jobHandle);
            }
        }

        /// <summary>
        /// Disposes every decoder and frees all persistent handles, so callers complete the decode
        /// jobs first. It also resets the local id and unmutes everyone.
        /// </summary>
        private void ClearSystemMemory()
        {
            localClientId = 0;
            audioSources.Clear();
            foreach (KeyValuePair<uint, OpusDecoder> decoderID in decoders)
            {
                decoderID.Value?.Dispose();
            }
            muteIds.Clear();
            decoders.Clear();
            inboundVOIPMessages.Clear();
            DisposeRemoteDecoderHandles();
            DisposeRemoteAudioSourceHandles();
        }

        /// <summary>
        /// The order is required: the allocators refuse to run while the old maps still exist.
        /// </summary>
        private void RefreshAudioJobPersistentMemory()
        {
            // doing this extra work since we cant predict which audio sources will go away
            
            DisposeRemoteDecoderHandles();
            DisposeRemoteAudioSourceHandles();
            AllocateRemoteDecoderHandles();
            AllocateRemoteAudioSourceHandles();
        }

        /// <summary>
        /// Capacity starts at the current count; each value is a new GCHandle that
        /// DisposeRemoteAudioSourceHandles must free.
        /// </summary>
        private void AllocateRemoteAudioSourceHandles()
        {
            if (consumeJobAudioSources.IsCreated)
            {
                Debug.LogError("VOIPSystem::AllocateAudioSources: Trying to allocate audio sources without disposing current memory first.");
                return;
            }
            
            // no guarantee the size doesn't suddenly change to be bigger than the set capacity so we gotta use auto grow
            consumeJobAudioSources = 
                new NativeHashMap<uint, GCHandle>(audioSources.Count, Allocator.Persistent);
            
            foreach (KeyValuePair<uint, QueuedAudioSource> audioSourceIDPair in audioSources)
            {
                consumeJobAudioSources.Add(audioSourceIDPair.Key, GCHandle.Alloc(audioSourceIDPair.Value));
            }
        }
        
        private void AllocateRemoteDecoderHandles()
        {
            if (consumeJobDecoders.IsCreated)
            {
                Debug.LogError("VOIPSystem::AllocateDecoders: Trying to allocate audio sources without disposing current memory first.");
                return;
            }
            
            // no guarantee the size doesn't suddenly change to be bigger than the set capacity so we gotta use auto grow
            consumeJobDecoders = 
                new NativeHashMap<uint, GCHandle>(decoders.Count, Allocator.Persistent);
            foreach (KeyValuePair<uint, OpusDecoder> opusDecoder in decoders)
            {
                consumeJobDecoders.Add(opusDecoder.Key, GCHandle.Alloc(opusDecoder.Value));
            }
        }

        /// <summary>
        /// Frees every handle before disposing the map; disposing the map alone would leave the
        /// handles allocated and keep the decoders from being collected.
        /// </summary>
        private void DisposeRemoteDecoderHandles()
        {
            if (!consumeJobDecoders.IsCreated)
            {
                return;
            }
            
            NativeArray<GCHandle> decoderHandles = consumeJobDecoders.GetValueArray(Allocator.Temp);
            for (int i = 0; i < decoderHandles.Length; i++)
            {
                decoderHandles[i].Free();
            }
            
            decoderHandles.Dispose();
            consumeJobDecoders.Dispose();
        }
        
        private void DisposeRemoteAudioSourceHandles()
        {
            if (!consumeJobAudioSources.IsCreated)
            {
                return;
            }
            
            NativeArray<GCHandle> audioSourceHandles = consumeJobAudioSources.GetValueArray(Allocator.Temp);
            for (int i = 0; i < audioSourceHandles.Length; i++)
            {
                audioSourceHandles[i].Free();
            }
            
            audioSourceHandles.Dispose();
            consumeJobAudioSources.Dispose();
        }
        #endregion

        #region Coroutines
        /// <summary>
        /// Waits until the end of the frame, then registers an unreliable listener on the remote
        /// client's per-id message name that forwards each packet, with the captured clientId, to
        /// OnVOIPMessageReceived.
        /// </summary>
        private IEnumerator RegisterRemoteClientListener(uint clientId)
        {
            yield return new WaitForEndOfFrame(); 
            SessionClient.Instance.OnReady(() =>
            {
                SessionClient.Instance.ListenUnreliable<EncodedVoipPacket>(
                    GetVOIPMessageName(clientId),
                    msg => OnVOIPMessageReceived(clientId, msg));
            }, false);
        }
        #endregion
        
        #region Event Listeners
        private void OnRemoteClientAdd(uint clientId)
        {
            StartCoroutine(RegisterRemoteClientListener(clientId));
        }
        
        /// <summary>
        /// Outgoing packets carry the local id in both the message name and ClientId, and receivers
        /// look up the decoder by that ClientId in the multi-message job.
        /// </summary>
        private void OnAudioPacketAvailable(byte[] packet)
        {
            // no point in sending it if not connected
            if (!SessionClient.Instance.IsConnected)
            {
                return;
            }

            // UnsafeWrap shares the packet array instead of copying it, so the array must not
            // change while the message still uses it.
            SessionClient.Instance.SendUnreliable(
                GetVOIPMessageName(localClientId),
                new EncodedVoipPacket
                {
                    ClientId = localClientId,
                    Packet = UnsafeByteOperations.UnsafeWrap(packet)
                });
        }

        /// <summary>
        /// Microphone frames are processed only from a scene load until the next disconnect, which
        /// RefreshVOIPSystem turns them off for.
        /// </summary>
        private void OnAfterSceneLoaded()
        {
            ZensatraAudio.Microphone.SetProcessFramesActive(true);
        }

        private void OnDisconnected(object sender, EventArgs e)
        {
            disconnected = true;
        }

        /// <summary>
        /// Handles both new and changed avatars: if the avatar has a QueuedAudioSource anywhere
        /// below it, the client's voice is added or retargeted; otherwise any voice held for the
        /// client is removed.
        /// </summary>
        private void OnRemoteAvatarSet(uint clientId, Zensatra.Avatars.Avatar avatar)
        {
            QueuedAudioSource audioSource = avatar.GetComponentInChildren<QueuedAudioSource>();
            if (audioSource)
            {
                AddRemoteVOIP(clientId, audioSource);
                return;
            }

            RemoveRemoteVOIP(clientId);
        }

        /// <summary>
        /// Replaces the audio source on an avatar change but keeps an existing decoder, so the
        /// client's Opus decoder state survives the change.
        /// </summary>
        private void AddRemoteVOIP(uint clientId, QueuedAudioSource audioSource)
        {
            if (audioSources.ContainsKey(clientId))
            {
                audioSources[clientId] = audioSource;
            }
            else
            {
                audioSources.Add(clientId, audioSource);
            }
            
            if(!decoders.ContainsKey(clientId))
            {
                decoders.Add(clientId, new OpusDecoder(decoderSampleRate, opusChannels));
            }
            
            remoteAudioDirty = true;
        }

        /// <summary>
        /// Forgets everything held for the client, including a mute and any undecoded packets; for
        /// an unknown client it only marks the remote set dirty.
        /// </summary>
        private void RemoveRemoteVOIP(uint clientId)
        {
            muteIds.Remove(clientId);
            
            audioSources.Remove(clientId);

            inboundVOIPMessages.Remove(clientId);
            
            if (decoders.TryGetValue(clientId, out OpusDecoder opusDecoder))
            {
                // Jobs may still be decoding with this decoder, so they must finish first.
                consumeVOIPMessagesJobHandle.Complete();
                consumeVOIPMessageUpdateJobHandle.Complete();
                consumeVOIPMessageLateUpdateJobHandle.Complete();
                opusDecoder.Dispose();
            }
            decoders.Remove(clientId);

            remoteAudioDirty = true;
        }
        
        private void OnRemoteAvatarRemove(uint clientId, Zensatra.Avatars.Avatar avatar)
        {
            RemoveRemoteVOIP(clientId);
        }

        /// <summary>
        /// Drops packets outside a scene or from muted clients. A client gets its queue with its
        /// first packet, and a full queue loses its oldest packets: at the cap of 5 one is dequeued
        /// to 4, and the new one makes it 5 again.
        /// </summary>
        private void OnVOIPMessageReceived(uint clientId, Message message)
        {
            // no need to process any messages if we aren't in a scene
            if (!LocalScene.InScene || muteIds.Contains(clientId))
            {
                return;
            }
            
            if (inboundVOIPMessages.TryGetValue(clientId, out Queue<Message> inboundQueue))
            {
                if (inboundQueue.Count >= maxPackagedInQueue)
                {
                    while (inboundQueue.Count >= maxPackagedInQueue)
                    {
                        inboundQueue.Dequeue();
                    }
                }
            }
            else
            {
                inboundQueue = new Queue<Message>();
                inboundVOIPMessages.Add(clientId, inboundQueue);
            }

            inboundQueue?.Enqueue(message);
        }
        #endregion

        #region ClientDataHandleTranslation
        /// <summary>
        /// Example: client id 7 maps to the name Voip.EncodedPacket_7, built once and then reused
        /// from the cache.
        /// </summary>
        private static MessageName<EncodedVoipPacket> GetVOIPMessageName(uint clientId)
        {
            if (!clientVoipPacketMessages.TryGetValue(clientId, out MessageName<EncodedVoipPacket> messageName))
            {
                messageName = new MessageName<EncodedVoipPacket>($"{"Voip.EncodedPacket"}_{clientId}");
                clientVoipPacketMessages.Add(clientId, messageName);
            }

            return messageName;
        }
        #endregion

        /// <summary>
        /// Muting only affects packets received afterwards; packets already queued for the client
        /// are still decoded.
        /// </summary>
        public static void SetMute(uint clientId, bool mute)
        {
            if (mute)
            {
                muteIds.Add(clientId);
                return;
            }

            muteIds.Remove(clientId);
        }

        public static bool IsMuted(uint clientId)
        {
            return muteIds.Contains(clientId);
        }
    }
}
