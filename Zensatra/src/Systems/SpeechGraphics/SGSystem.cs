using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AOT;
using Zensatra.Avatars;
using Zensatra.Audio;
using Zensatra.Managers;
using Zensatra.MessageQueue;
using Zensatra.Network;
using Zensatra.Protocol.Proto.Avatar;
using Google.Protobuf;
using SpeechGraphics;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Jobs;
using static SpeechGraphics.SG;
using static SpeechGraphics.SG_COM;
using Quaternion = UnityEngine.Quaternion;
using Microphone = Zensatra.Audio.Microphone;

namespace Zensatra.Systems.SpeechGraphics
{
    /// <summary>
    /// The central manager that controls audio/packet interactions with the SG engine's player and runs its animation
    /// nodes for users. It can create and solve animations for up to a static limit of concurrent users, though it can
    /// be configured to handle dynamic amounts of unique users for their avatars. The engine(s) and player(s) managed by
    /// this system are powered by the SpeechGraphics framework that supplies content-driven lipsync for avatars.
    /// </summary>
    [InstantiateOnStart]
    public class SGSystem : ZensatraManager<SGSystem>
    {
        /** BEGIN Animation system tuning variables **/

        // Set when the set of active animators changes, requiring the native buffers to be reallocated
        private bool dirty = true;
        // Internal pool of SGPlayers that can be activated w/ an SGAnimator attached to an avatar
        private readonly Stack<SGPlayer> availablePlayers = new Stack<SGPlayer>();
        // Maps the user id of an active animator to its remaining lifetime after a deactivation call before cleanup
        private readonly Dictionary<uint, float> delayedDeactivations = new Dictionary<uint, float>();
        // How many SGPlayers are allocated by this system
        public int PlayerMaxCount = 5;
        /// <summary>
        /// How many seconds an animator stays active after its avatar stops qualifying for lipsync before it is
        /// deactivated.
        /// </summary>
        public float deactivationDelay = 2f;

        // Current animator to user map for animators returning non-null pointers to their SGPlayers
        private readonly Dictionary<uint, SGAnimator> activeAnimators = new Dictionary<uint, SGAnimator>();
        // Animators then move to the 'available animators' pool while their client player id is not in an active avatar
        private readonly Dictionary<uint, SGAnimator> availableAnimators = new Dictionary<uint, SGAnimator>();
        // Number of currently active SGAnimators
        private int activeCount;
        // Lipsync messages from foreign clients added to a list and moved in Job.
        private readonly List<Message> inboundLipsync = new List<Message>();
        // Client ids of the listener channels that received each entry of inboundLipsync
        private readonly List<uint> inboundLipsyncSenders = new List<uint>();

        // Magnitude alterations of translations applied to most expressions before applying the node's root position
        private static readonly Vector3 translationFactor = new Vector3(-0.01f, 0.01f, 0.01f);
        // Magnitude alterations of eulerAngles applied to all expressions before mixing with the node's root rotation
        private static readonly Vector3 rotationFactor = new Vector3(1f, -1f, -1f);
        
        /** END Animation system tuning variables **/
        
        // Id under which the local user's animator is registered
        private const uint localUserId = 0;
        // The number of bones registered to each SGAnimator from its avatar
        private const int boneCount = 45;
        // The maximum number of remote client messages solved by one job
        private const int parseMessageJobBatchSize = 16;
        // Upper bound of engine ticks processed by one tick job
        private const int maxProcessedTickPerJob = 4;
        
        // Max distance allowed before an animator begins deactivation
        private const float maxDistanceToUser = 20;
        
        // Sets itself to true when the session client is disconnected, trimming all animators to only the local one
        private bool disconnected;
        // Determines if resampling is required on microphone change
        private uint sampleRateHz;
        
        // SG engine engine handle for local lipsync production
        private IntPtr engineHandle;
        // SG engine player handle for local EP production
        private SGPlayer localPlayer;

        // Job usage member state
        private bool initialized;
        private event Action onInitialized;
        // Player handles of the active animators per client id
        private NativeHashMap<uint, IntPtr> activePlayers;
        // All remote client messages for this frame, stored in a native array for spooling into lipsync message packets
        private NativeArray<GCHandle> rawLipsyncMessages;
        // Client ids of the channels the remote client messages of this frame were received on
        private NativeArray<uint> rawLipsyncSenders;
        // Player handles of the active animators for this frame
        private NativeArray<IntPtr> playerHandles;
        // Cached managed pointers for acquiring locally cached animation node pointers in AnimationJob 
        private NativeArray<IntPtr> animNodeManagerHandles;
        // accumulated bone list for declaring NativeArray for BoneInfo
        private NativeArray<SGAnimator.BoneInfo> bones;
        // Parallel transforms for operating on local pos/rot from animation nodes in the AnimationJob
        private TransformAccessArray transforms;
        private JobHandle tickJobHandle;
        private JobHandle inputAudioJobHandle;
        // handle of the player stepping job
        private JobHandle animationJobHandle;
        // handle of the job that updates each active avatar's animator bone transforms
        private JobHandle playerStepJobHandle;
        
        protected override void Awake()
        {
            base.Awake();
            SGManager.SGInitialized += Initialize;
        }
        
        private void OnEnable()
        {
            Zensatra.Avatars.Avatars.LocalSet += OnLocalAvatarSet;
            Microphone.DeviceChange += SetupMicrophone;
            Microphone.LipsyncAudioPacketAvailable += InputLocalAudio;
            // Polls for remote avatars
            RemoteClients.ClientAdd += OnRemoteClientAdd;
            RemoteClients.ClientAvatarAdd += OnRemoteAvatarAdd;
            RemoteClients.ClientAvatarChange += OnRemoteAvatarChange;
            RemoteClients.ClientAvatarRemove += OnRemoteAvatarRemove;
            // Removes all remote avatars to free players
            SessionClient.Instance.Disconnected += (_, _) => disconnected = true;
        }

        private void OnDisable()
        {
            Zensatra.Avatars.Avatars.LocalSet -= OnLocalAvatarSet;
            Microphone.DeviceChange -= SetupMicrophone;
            Microphone.LipsyncAudioPacketAvailable -= InputLocalAudio;
            RemoteClients.ClientAdd -= OnRemoteClientAdd;
            RemoteClients.ClientAvatarAdd -= OnRemoteAvatarAdd;
            RemoteClients.ClientAvatarChange -= OnRemoteAvatarChange;
            RemoteClients.ClientAvatarRemove -= OnRemoteAvatarRemove;
        }

        private void ScheduleInputAudio(float[] data)
        {
            // A null array passes this pattern check and reaches data.Length below, so callers
            // must not pass null.
            if (data is { Length: 0 })
            {
                return;
            }
            if (engineHandle == IntPtr.Zero)
            {
                return;
            }
            
            // Double buffered packets: Complete a previous job in-flight first
            if (!inputAudioJobHandle.IsCompleted) 
                inputAudioJobHandle.Complete();
            // The unmanaged copy outlives this call. InputAudioJob frees it after the engine
            // consumes it, so the managed array can be reused at once.
            var numBytes = sizeof(float) * data.Length;
            var audioPtr = Marshal.AllocHGlobal(numBytes);
            Marshal.Copy(data, 0, audioPtr, data.Length);

            inputAudioJobHandle = new InputAudioJob
            {
                EngineHandle = engineHandle,
                AudioDataHandle = audioPtr,
                NumBytes = (uint)numBytes,
            }.Schedule();
        }

        private void Update()
        {
            if (engineHandle == IntPtr.Zero)
            {
                return;
            }
            
            // The previous tick must finish before the next one is scheduled, because the engine
            // handle is used by one tick job at a time.
            tickJobHandle.Complete();

            tickJobHandle = new TickJob
            {
                EngineHandle = engineHandle
            }.Schedule();
            
            JobHandle.ScheduleBatchedJobs();
        }

        private void LateUpdate()
        {
        
            // complete animation jobs from prior frame to consume animation node data
            animationJobHandle.Complete();
            playerStepJobHandle.Complete();

            if (disconnected)
            {
                // The keys are copied to an array first because DeactivateAnimatorImmediate
                // removes entries from activeAnimators during the loop.
                var remoteActive = activeAnimators.Where(kvp => kvp.Key != localUserId).ToArray() ;
                foreach (var kvp in remoteActive)
                {
                    DeactivateAnimatorImmediate(kvp.Key);
                }
                
                // This is cleared after the loop because DeactivateAnimatorImmediate returns each
                // remote animator to availableAnimators by default. Only the local animator
                // survives a disconnect.
                availableAnimators.Clear();
                delayedDeactivations.Clear();
                dirty = true;
                disconnected = false;
            }

            // The previous frame's message arrays were allocated with TempJob. They are released
            // here once the jobs that read them have completed.
            if (rawLipsyncMessages.IsCreated)
            {
                rawLipsyncMessages.Dispose();
            }

            if (rawLipsyncSenders.IsCreated)
            {
                rawLipsyncSenders.Dispose();
            }

            var proximities = AvatarLODSystem.Proximities;
            var deltaT = Time.deltaTime;

            // loops until method stop for disabling unnecessary avatars
            for (var i = 0; i < proximities.Length; i++)
            {
                var proximity = proximities[i];
                var clientId = proximity.clientId;
                if (!activeAnimators.ContainsKey(clientId))
                {
                    continue;
                }
                
                var far = proximity.distanceToLocal > maxDistanceToUser;
                // Any failed condition starts or advances the countdown; a speaking, visible, near
                // avatar cancels it. Distance equal to maxDistanceToUser counts as neither far nor
                // near, so it neither deactivates nor activates.
                if (!proximity.isSpeaking || !proximity.isVisible || far)
                {
                    // wait to make avatar available to avoid popping
                    DeactivateAnimatorDelayed(clientId, deltaT);
                }
                else 
                {
                    // proactively cancel previous delayed deactivation
                    if (delayedDeactivations.ContainsKey(clientId))
                    {
                        delayedDeactivations.Remove(clientId);
                    }
                }
            }

            // loops until queue empty for enabling available avatars
            for (var i = 0; i < proximities.Length; i++)
            {
                if (availablePlayers.Count == 0)
                {
                    break;
                }
                    
                var proximity = proximities[i];

                var clientId = proximity.clientId;

                if (activeAnimators.ContainsKey(clientId)) // these avatars manage themselves
                {
                    continue;
                }
                
                var near = proximity.distanceToLocal < maxDistanceToUser;
                
                if (proximity.isSpeaking
                    && proximity.isVisible
                    && near
                    )
                {
                    ActivateAnimator(proximity.clientId);
                }
            }

            // dirty is cleared even when no animator is active. A later activation sets it again,
            // so the rebuild still happens then.
            activeCount = activeAnimators.Count;

            if (activeCount > 0)
            {
                // FreeAllocations completes the step and animation jobs before disposing. Buffers
                // are rebuilt only when membership changed.
                if (dirty)
                {
                    // Only free allocations if there is an avatar management state change
                    FreeAllocations();
                    
                    var boneCountTotal = boneCount * activeCount;
                    var initialTransforms = new Transform[boneCountTotal];
                    bones = new NativeArray<SGAnimator.BoneInfo>(boneCountTotal, Allocator.Persistent);
                    playerHandles = new NativeArray<IntPtr>(activeCount, Allocator.Persistent);
                    animNodeManagerHandles = new NativeArray<IntPtr>(activeCount, Allocator.Persistent);
                    activePlayers = new NativeHashMap<uint, IntPtr>(activeCount, Allocator.Persistent);
                    var playerIndex = 0;
                    
                    // In-place update for static system limit for muiltithreaded bone solving
                    foreach (var kvp in activeAnimators)
                    {
                        var animator = kvp.Value;
                        var player = animator.Player;
                        activePlayers.Add(kvp.Key, player.PlayerHandle);
                        playerHandles[playerIndex] = player.PlayerHandle;
                        animNodeManagerHandles[playerIndex] = player.AnimNodesManagedPtr;
                        var boneInfos = animator.Infos;
                        var boneTransforms = animator.Transforms;

                        // This reads exactly boneCount entries from each animator. Infos and
                        // Transforms must each hold at least 45 bones, otherwise the index is out
                        // of range.
                        for (var i = 0; i < boneCount; i++)
                        {
                            // The flat layout is player-major: bone i of the player at playerIndex
                            // sits at playerIndex * boneCount + i. AnimationJob depends on this
                            // order to recover the player from a transform index.
                            bones[playerIndex * boneCount + i] = boneInfos[i];
                            initialTransforms[playerIndex * boneCount + i] = boneTransforms[i];
                        }
                        // per player buffer index
                        playerIndex++;
                    }
                    transforms = new TransformAccessArray(initialTransforms.ToArray());
                }
                var parseMessagesHandle = new JobHandle();
                // Packets are only worth parsing when some remote animator is active. Either two
                // or more animators are active, so at least one is remote, or the single active
                // animator is not the local one.
                if (inboundLipsync.Count > 0 && 
                    (activeCount >= 2 || !activeAnimators.ContainsKey(localUserId)))
                {
                    var messageCount = inboundLipsync.Count;
                    rawLipsyncMessages = new NativeArray<GCHandle>(messageCount, Allocator.TempJob);
                    rawLipsyncSenders = new NativeArray<uint>(messageCount, Allocator.TempJob);
                    for (var i = 0; i < messageCount; i++)
                    {
                        // The handle pins the managed Message so the job can reach it through a
                        // blittable array. ConsumeMessagesJob frees every handle, including those
                        // for packets it discards, so nothing leaks.
                        rawLipsyncMessages[i] = GCHandle.Alloc(inboundLipsync[i]);
                        rawLipsyncSenders[i] = inboundLipsyncSenders[i];
                    }
                    // feed the received packets to the players of their users
                    parseMessagesHandle = new ConsumeMessagesJob()
                    {
                        playerHandles = activePlayers,
                        rawMessages = rawLipsyncMessages,
                        senderIds = rawLipsyncSenders
                    }.Schedule(rawLipsyncMessages.Length, parseMessageJobBatchSize);
                }
                // Messages are dropped here even when no parse job ran, for example when only the
                // local animator is active. This keeps the lists from growing while nobody plays
                // them.
                inboundLipsync.Clear();
                inboundLipsyncSenders.Clear();

                // step animation once the received packets are consumed
                animationJobHandle = new PlayerStepJob
                {
                    handles = playerHandles
                }.Schedule(activeCount, 1, parseMessagesHandle);
            
                // update local transforms based on animations reflecting a single frame's worth of animation
                playerStepJobHandle = new AnimationJob
                {
                    nodes = animNodeManagerHandles,
                    boneInfos = bones
                }.Schedule(transforms, animationJobHandle);
            
                JobHandle.ScheduleBatchedJobs();
            }
            dirty = false;
        }

        private void OnDestroy()
        {
            // Every job that touches native buffers or the engine is completed before those are
            // released.
            tickJobHandle.Complete();
            inputAudioJobHandle.Complete();
            animationJobHandle.Complete();
            playerStepJobHandle.Complete();
            FreeAllocations();
            // The engine is destroyed only after the tick and audio jobs that use its handle have
            // completed.
            if (engineHandle != IntPtr.Zero)
            {
                tickJobHandle.Complete();
                inputAudioJobHandle.Complete();
                SG_COM_DestroyEngine(engineHandle);
                engineHandle = IntPtr.Zero;
            }
        }

        private void OnLocalAvatarSetInternal()
        {
            // This event is triggered on successful avatar load for our own avatar
            var localAnimator = Zensatra.Avatars.Avatars.Local.GetComponent<SGAnimator>();
            // This uses Unity's object truth test, so a destroyed component counts as missing, not
            // just a null reference.
            if ((bool)localAnimator)
            {
                if (activeAnimators.ContainsKey(localUserId))
                {
                    ResetActiveAnimator(localUserId, localAnimator);
                }
                else if(localPlayer != null) // Means SGManager may not be initialized
                {
                    localAnimator.SetPlayer(localPlayer);
                    activeAnimators.Add(localUserId, localAnimator); 
                }
            }
            else if (activeAnimators.ContainsKey(localUserId))
            {
                // Skip availablePlayers: the player technically is not deleted and its local audio is still valid
                activeAnimators.Remove(localUserId);
            }

            dirty = true;
        }

        private void OnLocalAvatarSet()
        {
            // Calls made before SG initialisation are queued and replayed once from Initialize.
            if (!initialized)
            {
                onInitialized += OnLocalAvatarSetInternal;
                return;
            }
            OnLocalAvatarSetInternal();
        }

        private void OnRemoteAvatarAdd(uint clientId, Zensatra.Avatars.Avatar avatar)
        {
            var animator = avatar.GetComponent<SGAnimator>();
            if ((bool)animator)
            {
                // Dictionary.Add throws if the client already has an entry, so each client id may
                // be added only once before a remove or change.
                availableAnimators.Add(clientId, animator);
            }
        }

        private void OnRemoteAvatarChange(uint clientId, Zensatra.Avatars.Avatar avatar)
        {
            var animator = avatar.GetComponent<SGAnimator>();
            var valid = (bool)animator;
            if (valid)
            {
                if (activeAnimators.ContainsKey(clientId))
                {
                    ResetActiveAnimator(clientId, animator);
                }
                else if (availableAnimators.ContainsKey(clientId))
                {
                    availableAnimators[clientId] = animator;
                }
                else
                {
                    availableAnimators.Add(clientId, animator);
                }
            }
            else
            {
                if (activeAnimators.ContainsKey(clientId))
                {
                    // The changed avatar has no animator, so the player is freed without returning
                    // anything to the available pool.
                    DeactivateAnimatorImmediate(clientId, false);
                }
                else if (availableAnimators.ContainsKey(clientId))
                {
                    availableAnimators.Remove(clientId);
                }
            }
        }

        private void OnRemoteAvatarRemove(uint clientId, Zensatra.Avatars.Avatar avatar)
        {
            if (avatar.GetComponent<SGAnimator>())
            {
                if (activeAnimators.ContainsKey(clientId))
                {
                    DeactivateAnimatorImmediate(clientId, false);
                }
                else if (availableAnimators.ContainsKey(clientId))
                {
                    availableAnimators.Remove(clientId);
                }
            }
        }

        private void OnRemoteClientAdd(uint clientId)
        {
            StartCoroutine(RegisterRemoteClientListener(clientId));
        }
        
        private void InputLocalAudio(float[] audioData)
        {
            ScheduleInputAudio(audioData);
        }

        private void Initialize()
        {
            var localConfig = ZensatraManager<SGManager>.Instance.PlayerConfigTemplate;
            var localConfigSize = Marshal.SizeOf(localConfig);
            var localConfigPtr = Marshal.AllocHGlobal(localConfigSize);
            // This buffer is shared by the local player and by every pool player that
            // InitializePlayers creates. It is freed only after the last of them is built.
            Marshal.StructureToPtr(localConfig, localConfigPtr, true);
            // create the local player to inputting audio and solving bones of local animator
            localPlayer = new SGPlayer(localConfigPtr);
            // create local engine to create audio packets sent by users to produce animations
            InitializeLocalEngine();
            // remote players are created one per frame
            StartCoroutine(InitializePlayers(localConfigPtr, PlayerMaxCount));
            // initialized is set before the queued callbacks run. A callback that re-enters
            // OnLocalAvatarSet or SetupMicrophone then executes directly instead of queueing
            // again.
            initialized = true;
            onInitialized?.Invoke();
            onInitialized = null;
        }

        private void InitializeLocalEngine()
        {
            SG_AudioSampleRate sampleRate;
            // Any rate outside the listed ones, including the initial 0, falls back to 48 kHz.
            switch (sampleRateHz)
            {
                case 8000:
                    sampleRate = SG_AudioSampleRate.SG_AUDIO_8_KHZ;
                    break;
                case 12000:
                    sampleRate = SG_AudioSampleRate.SG_AUDIO_12_KHZ;
                    break;
                case 16000:
                    sampleRate = SG_AudioSampleRate.SG_AUDIO_16_KHZ;
                    break;
                case 24000:
                    sampleRate = SG_AudioSampleRate.SG_AUDIO_24_KHZ;
                    break;
                case 32000:
                    sampleRate = SG_AudioSampleRate.SG_AUDIO_32_KHZ;
                    break;
                case 44100:
                    sampleRate = SG_AudioSampleRate.SG_AUDIO_44_1_KHZ;
                    break;
                default:
                    sampleRate = SG_AudioSampleRate.SG_AUDIO_48_KHZ;
                    break;
            }
            var engineConfig = ZensatraManager<SGManager>.Instance.EngineConfigTemplate;
            engineConfig.audio_sample_rate = sampleRate;
            engineConfig.local_player = localPlayer.PlayerHandle;
            engineConfig.engine_broadcast_callback = EngineBroadcastCallback;
            engineConfig.engine_status_callback = EngineStatusCallback;
            var engineConfigSize = Marshal.SizeOf(engineConfig);
            var engineConfigPtr = Marshal.AllocHGlobal(engineConfigSize);
            Marshal.StructureToPtr(engineConfig, engineConfigPtr, true);
            
            // On failure engineHandle is left as the out value. Audio input and ticking are
            // skipped only while it remains IntPtr.Zero.
            SG_COM_Error error = SG_COM_CreateEngine(engineConfigPtr, out engineHandle);
            
            if (error != SG_COM_Error.SG_COM_ERROR_OK)
            {
                Debug.Log($"SGSystem::InitializeLocalEngine: Failed to create engine: {error}");
            }
            else
            {
                SG_COM_SetRole(engineHandle, SG_COM_EngineRole.SG_COM_ROLE_SPEAK);
                SG_COM_SetMood(engineHandle, "positive");
            }
            
            // The config buffer is freed right after creation, so the engine must copy what it
            // needs during SG_COM_CreateEngine.
            Marshal.FreeHGlobal(engineConfigPtr);
        }

        private IEnumerator InitializePlayers(IntPtr playerConfigPtr, int count)
        {
            for(var i = 0; i < count; i++)
            {
                // One player is created per frame, so the pool fills over PlayerMaxCount frames.
                // Until then, activation takes only the players that exist.
                availablePlayers.Push(new SGPlayer(playerConfigPtr));
                yield return null;
            }
            Marshal.FreeHGlobal(playerConfigPtr);
        }

        private IEnumerator RegisterRemoteClientListener(uint clientId)
        {
            // Registration is postponed to the end of the frame, then deferred again until the
            // session client is ready.
            yield return new WaitForEndOfFrame();
            SessionClient.Instance.OnReady(() =>
            {
                SessionClient.Instance.ListenUnreliable(GetLipSyncMessageName(clientId), (msg) =>
                {
                    EnqueueLipSyncMesssage(clientId, msg);
                });
            }, false);
        }

        private void EnqueueLipSyncMesssage(uint clientId, Message message)
        {
            // Messages for clients without an active animator are dropped on arrival, so only
            // players in use receive packets.
            if (activeAnimators.ContainsKey(clientId))
            {
                inboundLipsync.Add(message);
                inboundLipsyncSenders.Add(clientId);
            }
        }
        
        private void FreeAllocations()
        {
            // jobs must finish before the buffers they use are disposed
            animationJobHandle.Complete();
            playerStepJobHandle.Complete();
            if (playerHandles.IsCreated)
            {
                playerHandles.Dispose();
            }

            if (animNodeManagerHandles.IsCreated)
            {
                animNodeManagerHandles.Dispose();
            }
            if (bones.IsCreated)
            {
                bones.Dispose();
            }

            if (transforms.isCreated)
            {
                transforms.Dispose();
            }

            if (rawLipsyncMessages.IsCreated)
            {
                rawLipsyncMessages.Dispose();
            }

            if (rawLipsyncSenders.IsCreated)
            {
                rawLipsyncSenders.Dispose();
            }

            if (activePlayers.IsCreated)
            {
                activePlayers.Dispose();
            }
        }

        private void SetupMicrophoneInternal(string micName)
        {
            var sampleRateHzNew = (uint)Microphone.MicSampleRate;
            // The engine is rebuilt only when the rate actually changes. Its in-flight jobs are
            // completed first, because they hold the old handle.
            if (sampleRateHz != sampleRateHzNew)
            {
                sampleRateHz = sampleRateHzNew;
                tickJobHandle.Complete();
                inputAudioJobHandle.Complete();
                if (engineHandle != IntPtr.Zero)
                {
                    SG_COM_DestroyEngine(engineHandle);
                    engineHandle = IntPtr.Zero;
                }
                InitializeLocalEngine();
            }
        }

        private void SetupMicrophone(string micName)
        {
            if (!initialized)
            {
                onInitialized += () => SetupMicrophoneInternal(micName);
                return;
            }
            SetupMicrophoneInternal(micName);
        }
        
        private void ActivateAnimator(uint clientId)
        {
            // This does nothing when the pool is empty or the client has no registered animator,
            // such as an avatar without SGAnimator.
            if (availablePlayers.Count <=0 || !availableAnimators.TryGetValue(clientId, out var animator))
            {
                return;
            }
            // control availability contention by popping dirty state
            var player = availablePlayers.Pop();
            animator.SetPlayer(player);
            availableAnimators.Remove(clientId);
            activeAnimators.Add(clientId, animator);
            dirty = true;
        }
        
        private void DeactivateAnimatorImmediate(uint clientId, bool returnToAvailablePool = true)
        {
            // This looks up the active animator by client id and logs an error if none is found.
            if (!activeAnimators.TryGetValue(clientId, out var animator))
            {
                Debug.LogError($"SGSystem::DeactivateAnimatorImmediate: No active animator with id {clientId}");
                return;
            }
            // The player goes back to the pool. dirty forces buffers to be rebuilt next LateUpdate
            // before any job uses a stale handle.
            availablePlayers.Push(animator.Player);
            activeAnimators.Remove(clientId);
            if (returnToAvailablePool)
            {
                // Add throws if the client already has an available entry. Callers replacing the
                // avatar pass false.
                availableAnimators.Add(clientId, animator);
            }

            if (delayedDeactivations.ContainsKey(clientId))
            {
                delayedDeactivations.Remove(clientId);
            }
            
            dirty = true;
        }
        
        private void DeactivateAnimatorDelayed(uint clientId, float deltaTime)
        {
            if (activeAnimators.ContainsKey(clientId))
            {
                if (delayedDeactivations.ContainsKey(clientId))
                {
                    // The countdown advances only on frames where the animator still fails to
                    // qualify. The first failing frame just arms it with deactivationDelay.
                    delayedDeactivations[clientId] -= deltaTime;
                    if (delayedDeactivations[clientId] <= 0)
                    {
                        DeactivateAnimatorImmediate(clientId);
                    }
                }
                else
                {
                    delayedDeactivations.Add(clientId, deactivationDelay);
                }
            }
            else
            {
                Debug.LogError($"SGSystem::DeactivateAnimatorDelayed: No active animator with id {clientId}");
            }
        }

        private void ResetActiveAnimator(uint clientId, SGAnimator animator)
        {
            // poll exactly and use the previous allocated player without changing availability bias
            var player = activeAnimators[clientId].Player;
            animator.SetPlayer(player);
            activeAnimators[clientId] = animator;
            dirty = true;
        }
        
        public struct ConsumeMessagesJob : IJobParallelFor
        {
            // Packets may arrive out of order over the unreliable transport
            // Consume Lipsync message packet and give data to native SG engine player to solve animation
            [ReadOnly] public NativeArray<GCHandle> rawMessages;
            [ReadOnly] public NativeHashMap<uint, IntPtr> playerHandles;
            // Client id of the channel each message was received on
            [ReadOnly] public NativeArray<uint> senderIds;

            public void Execute(int index)
            {
                var packet = ((Message)rawMessages[index].Target).Unwrap<LipSyncPacket>();
                var senderId = senderIds[index];
                // A packet is accepted only when its embedded id matches the channel it arrived on
                // and that client has an active player. Other packets are skipped but still
                // release their handle.
                if (packet.ClientId == senderId && playerHandles.TryGetValue(senderId, out var playerHandle))
                {
                    var data = packet.Packet.ToByteArray();
                    var dataPtr = Marshal.AllocHGlobal(data.Length);
                    Marshal.Copy(data, 0, dataPtr, data.Length);
                    
                    var error = SG_COM_ReceivePacket(playerHandle, dataPtr, (uint)data.Length);
                    switch (error)
                    {
                        case SG_COM_Error.SG_COM_ERROR_OK: 
                            break;
                        // Late packets are discarded by the player, which is expected on the
                        // unreliable channel and is not logged as an error.
                        case SG_COM_Error.SG_COM_ERROR_OUT_OF_ORDER_PACKET_DISCARDED:
                            break;
                        default:
                            Debug.LogError($"SGSystem::ConsumeMessagesJob: Failed to receive packet: {error}");
                            break;
                    }
                    Marshal.FreeHGlobal(dataPtr);
                }
                rawMessages[index].Free();
            }
        }
        
        private struct PlayerStepJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<IntPtr> handles;
            public void Execute(int index)
            {
                var playerHandle = handles[index];
                // update animations upon received messages
                SG_COM_GetPlayableRange(playerHandle, out var minTimeCode, out var maxTimeCode);
                
                // An empty or inverted playable range skips the update. Otherwise the player
                // advances to the newest available time code.
                if (maxTimeCode - minTimeCode <= 0)
                {
                    // Don't try recalculating empty time code
                    return;
                }
                SG_COM_UpdateAnimation(playerHandle, maxTimeCode, out var consumedTimecode);
            }
        }
        
        [BurstCompile(CompileSynchronously = true)]
        private struct AnimationJob : IJobParallelForTransform
        {
            [ReadOnly] public NativeArray<SGAnimator.BoneInfo> boneInfos;
            [ReadOnly] public NativeArray<IntPtr> nodes;

            public unsafe void Execute(int index, TransformAccess transform)
            {
                var boneInfo = boneInfos[index];

                // Each active player owns boneCount consecutive transforms, so index / boneCount
                // picks the player. With 45 bones, index 97 maps to player 2 and its bone slot 7.
                // This holds only while bones, transforms and animNodeManagerHandles are filled in
                // the same player order.
                var sgNodes = (SG_AnimationNode*)nodes[index / boneCount].ToPointer();
                // Assumes node channel setting, letting dynamically channel-driven bones render as neutral
                var node = sgNodes[boneInfo.AnimNodeIndex];
                // Channels 0-2 are read as translation and 3-5 as Euler angles in degrees. Every
                // node referenced by a BoneInfo must therefore expose at least six channel values.
                var channels = (float*)node.channel_values.ToPointer();
                // second transform w/ translated avatar position + acquired animation positions
                transform.localPosition = boneInfo.InitialPosition + new Vector3(
                    channels[0] * translationFactor.x,
                    channels[1] * translationFactor.y,
                    channels[2] * translationFactor.z);
                var rotation = boneInfo.InitialRotation;
                
                var animNodesRotation = Quaternion.Euler(
                    channels[3] * rotationFactor.x,
                    channels[4] * rotationFactor.y,
                    channels[5] * rotationFactor.z);
                transform.localRotation = rotation * animNodesRotation;
            }
        }
        
        private struct TickJob : IJob
        {
            [NativeDisableUnsafePtrRestriction] public IntPtr EngineHandle;

            public void Execute()
            {
                int ticks = 0;
                int timeCodesToProcess;
                // pulling unprocessed packets instead of just upping max tick duration 
                do
                {
                    // Up to maxProcessedTickPerJob ticks run per frame, stopping early once no
                    // time codes remain. A backlog larger than that carries over to later frames.
                    var error = SG_COM_ProcessTick(EngineHandle, out int _, out timeCodesToProcess);
                    if (error != SG_COM_Error.SG_COM_ERROR_OK)
                    {
                        Debug.LogError($"SGSystem::TickJob: Failed to process tick: {error}");
                    }
                    ticks++;
                } while (ticks < maxProcessedTickPerJob && timeCodesToProcess > 0);
            }
        }
        
        private struct InputAudioJob : IJob
        {
            [NativeDisableUnsafePtrRestriction] public IntPtr EngineHandle;
            [NativeDisableUnsafePtrRestriction] public IntPtr AudioDataHandle;
            public uint NumBytes;

            public void Execute()
            {
                var error = SG_COM_InputAudio(EngineHandle, AudioDataHandle, NumBytes);
                if (error != SG_COM_Error.SG_COM_ERROR_OK)
                {
                    Debug.LogError($"SGSystem::InputAudioJob: Failed to ingest audio packet: {error}");
                }
                Marshal.FreeHGlobal(AudioDataHandle);
            }
        }

        [MonoPInvokeCallback(typeof(SG_COM_EngineStatusCallback))]
        public static void EngineStatusCallback(
            IntPtr engineHandle,
            SG_COM_Status status,
            [MarshalAs(UnmanagedType.LPStr)] string message,
            IntPtr customEngineData)
        {
        }
        
        [MonoPInvokeCallback(typeof(SG_COM_EngineBroadcastCallback))]
        public static void EngineBroadcastCallback(
            IntPtr engineHandle,
            IntPtr packet,
            uint packetSize,
            IntPtr customEngineData)
        {
            // The native packet buffer is valid only during this callback, so it is copied into
            // managed memory before sending.
            var payload = new byte[packetSize];
            Marshal.Copy(packet, payload, 0, (int)packetSize);
            var sessionClient = SessionClient.Instance;
            // Packets produced while disconnected are dropped rather than queued.
            if (sessionClient.IsConnected)
            {
                var clientId = sessionClient.ClientId;
                var message = new LipSyncPacket()
                {
                    ClientId = clientId,
                    Packet = ByteString.CopyFrom(payload)
                };
                sessionClient.SendUnreliable(GetLipSyncMessageName(clientId), message);
            }
        }
        
        private static MessageName<LipSyncPacket> GetLipSyncMessageName(uint clientId)
        {
            // Each client sends on a channel name suffixed with its own id, which is the same name
            // listeners register per remote client.
            return new MessageName<LipSyncPacket>($"{"Avatar.LipsyncPacket"}_{clientId}");
        }
    }
}
