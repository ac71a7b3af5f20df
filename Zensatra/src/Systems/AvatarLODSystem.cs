using System;
using System.Collections.Generic;
using Zensatra.Avatars;
using Zensatra.Avatars.Behaviours;
using Zensatra.Avatars.Gestures;
using Zensatra.Managers;
using Zensatra.Network;
using Zensatra.Protocol.Proto;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Avatar = Zensatra.Avatars.Avatar;
using BodyPart = Zensatra.Protocol.Proto.Avatar.BodyPart;
using Debug = UnityEngine.Debug;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Systems {

    /// <summary>
    /// Updates various parameters such as avatar positions and distance from the local client, which are used to drive
    /// LOD
    /// </summary>
    [InstantiateOnStart]
    public class AvatarLODSystem : ZensatraManager<AvatarLODSystem> {
        private static Vector3 localHeadPosition = Vector3.zero;
        private static Vector3 localLeftHandPosition = Vector3.zero;
        private static Vector3 localRightHandPosition = Vector3.zero;
        private static Vector3 localLeftPalmPosition = Vector3.zero;
        private static Vector3 localRightPalmPosition = Vector3.zero;
        private static Vector3 localLeftKnucklePosition = Vector3.zero;
        private static Vector3 localRightKnucklePosition = Vector3.zero;
        private static Quaternion localHeadRotation = Quaternion.identity;
        private static Quaternion localLeftHandRotation = Quaternion.identity;
        private static Quaternion localRightHandRotation = Quaternion.identity;
        private static Quaternion localLeftPalmRotation = Quaternion.identity;
        private static Quaternion localRightPalmRotation = Quaternion.identity;
        private static Quaternion localLeftKnuckleRotation = Quaternion.identity;
        private static Quaternion localRightKnuckleRotation = Quaternion.identity;

        /// <summary>
        /// Gets the cached position of the local head, can be accessed from any thread
        /// </summary>
        public static Vector3 LocalHeadPosition {
            get => localHeadPosition;
        }

        /// <summary>
        /// Gets the cached position of the local left hand, can be accessed from any thread
        /// </summary>
        public static Vector3 LocalLeftHandPosition {
            get => localLeftHandPosition;
        }

        /// <summary>
        /// Gets the cached position of the local right hand, can be accessed from any thread
        /// </summary>
        public static Vector3 LocalRightHandPosition {
            get => localRightHandPosition;
        }

        /// <summary>
        /// Gets the cached position of the local left palm, can be accessed from any thread
        /// </summary>
        public static Vector3 LocalLeftPalmPosition {
            get => localLeftPalmPosition;
        }

        /// <summary>
        /// Gets the cached position of the local right palm, can be accessed from any thread
        /// </summary>
        public static Vector3 LocalRightPalmPosition {
            get => localRightPalmPosition;
        }

        /// <summary>
        /// Gets the cached position of the local left knuckle, can be accessed from any thread
        /// </summary>
        public static Vector3 LocalLeftKnucklePosition {
            get => localLeftKnucklePosition;
        }

        /// <summary>
        /// Gets the cached position of the local right knuckle, can be accessed from any thread
        /// </summary>
        public static Vector3 LocalRightKnucklePosition {
            get => localRightKnucklePosition;
        }

        /// <summary>
        /// Gets the cached rotation of the local head, can be accessed from any thread
        /// </summary>
        public static Quaternion LocalHeadRotation {
            get => localHeadRotation;
        }

        /// <summary>
        /// Gets the cached rotation of the local left hand, can be accessed from any thread
        /// </summary>
        public static Quaternion LocalLeftHandRotation {
            get => localLeftHandRotation;
        }

        /// <summary>
        /// Gets the cached rotation of the local right hand, can be accessed from any thread
        /// </summary>
        public static Quaternion LocalRightHandRotation {
            get => localRightHandRotation;
        }

        /// <summary>
        /// Gets the cached rotation of the local left palm, can be accessed from any thread
        /// </summary>
        public static Quaternion LocalLeftPalmRotation {
            get => localLeftPalmRotation;
        }

        /// <summary>
        /// Gets the cached rotation of the local right palm, can be accessed from any thread
        /// </summary>
        public static Quaternion LocalRightPalmRotation {
            get => localRightPalmRotation;
        }

        /// <summary>
        /// Gets the cached rotation of the local left knuckle, can be accessed from any thread
        /// </summary>
        public static Quaternion LocalLeftKnuckleRotation {
            get => localLeftKnuckleRotation;
        }

        /// <summary>
        /// Gets the cached rotation of the local right knuckle, can be accessed from any thread
        /// </summary>
        public static Quaternion LocalRightKnuckleRotation {
            get => localRightKnuckleRotation;
        }

        /// <summary>
        /// Gets if the local left hand is visible, this is only calculated from the main thread as it relies on Unity API functions such as meshes
        /// </summary>
        public static bool LocalLeftHandVisible {
            get; private set;
        } = false;

        /// <summary>
        /// Gets if the local right hand is visible, , this is only calculated from the main thread as it relies on Unity API functions such as meshes
        /// </summary>
        public static bool LocalRightHandVisible {
            get; private set;
        } = false;

        /// <summary>
        /// The core data type for use with Proximities
        /// </summary>
        public struct AvatarLODData {
            /// <summary>
            /// The client id
            /// </summary>
            public uint clientId;

            /// <summary>
            /// If the client is visible to the local client
            /// </summary>
            public bool isVisible;

            /// <summary>
            /// If the client is speaking
            /// </summary>
            public bool isSpeaking;

            /// <summary>
            /// If the remote client's left hand is visible according to the LOD system
            /// </summary>
            public bool leftHandVisible;

            /// <summary>
            /// If the remote client's right hand is visible according to the LOD system
            /// </summary>
            public bool rightHandVisible;

            /// <summary>
            /// The distance of the user to the local client
            /// </summary>
            public float distanceToLocal;

            /// <remarks>
            /// This can only be calculated after all proximities have been found
            /// </remarks>
            public float normalizedDistanceToLocal;

            /// <summary>
            /// The angle of the user to the local client
            /// </summary>
            public float angleToLocal;

            /// <summary>
            /// The normalized angle of the user from the local client
            /// </summary>
            public float normalizedAngleFromLocal;

            /// <summary>
            /// Head position
            /// </summary>
            public float3 headPosition;

            /// <summary>
            /// Left hand position
            /// </summary>
            public float3 leftHandPosition;

            /// <summary>
            /// Right hand position
            /// </summary>
            public float3 rightHandPosition;

            /// <summary>
            /// Left palm position
            /// </summary>
            public float3 leftPalmPosition;

            /// <summary>
            /// Right palm position
            /// </summary>
            public float3 rightPalmPosition;

            /// <summary>
            /// Left knuckle position
            /// </summary>
            public float3 leftKnucklePosition;

            /// <summary>
            /// Right knuckle position
            /// </summary>
            public float3 rightKnucklePosition;

            /// <summary>
            /// Distance from remote left hand to local left hand
            /// </summary>
            public float llHandDistance;

            /// <summary>
            /// Distance from remote left hand to local right hand
            /// </summary>
            public float lrHandDistance;

            /// <summary>
            /// Distance from remote right hand to local right hand
            /// </summary>
            public float rrHandDistance;

            /// <summary>
            /// Distance from remote right hand to local left hand
            /// </summary>
            public float rlHandDistance;

            /// <summary>
            /// Distance from remote left palm to local left palm
            /// </summary>
            public float llPalmDistance;

            /// <summary>
            /// Distance from remote left palm to local right palm
            /// </summary>
            public float lrPalmDistance;

            /// <summary>
            /// Distance from remote right palm to local right palm
            /// </summary>
            public float rrPalmDistance;

            /// <summary>
            /// Distance from remote right palm to local left palm
            /// </summary>
            public float rlPalmDistance;

            /// <summary>
            /// Distance from remote left knuckle to local left knuckle
            /// </summary>
            public float llKnuckleDistance;

            /// <summary>
            /// Distance from remote left knuckle to local right knuckle
            /// </summary>
            public float lrKnuckleDistance;

            /// <summary>
            /// Distance from remote right knuckle to local right knuckle
            /// </summary>
            public float rrKnuckleDistance;

            /// <summary>
            /// Distance from remote right knuckle to local left knuckle
            /// </summary>
            public float rlKnuckleDistance;

            /// <inheritdoc />
            public override string ToString() {
                return "clientId: " + this.clientId
                                    + "\nisVisible: " + this.isVisible
                                    + "\nleftHandVisible: " + this.leftHandVisible
                                    + "\nrightHandVisible: " + this.rightHandVisible
                                    + "\ndistanceToLocal: " + this.distanceToLocal
                                    + "\nnormalizedDistanceToLocal: " + this.normalizedDistanceToLocal
                                    + "\nangleToLocal: " + this.angleToLocal
                                    + "\nnormalizedAngleFromLocal: " + this.normalizedAngleFromLocal
                                    + "\nheadPosition: " + this.headPosition
                                    + "\nleftHandPosition: " + this.leftHandPosition
                                    + "\nrightHandPosition: " + this.rightHandPosition
                                    + "\nleftPalmPosition: " + this.leftPalmPosition
                                    + "\nrightPalmPosition: " + this.rightPalmPosition
                                    + "\nleftKnucklePosition: " + this.leftKnucklePosition
                                    + "\nrightKnucklePosition: " + this.rightKnucklePosition
                                    + "\nllHandDistance: " + this.llHandDistance
                                    + "\nlrHandDistance: " + this.lrHandDistance
                                    + "\nrrHandDistance: " + this.rrHandDistance
                                    + "\nrlHandDistance: " + this.rlHandDistance
                                    + "\nllPalmDistance: " + this.llPalmDistance
                                    + "\nlrPalmDistance: " + this.lrPalmDistance
                                    + "\nrrPalmDistance: " + this.rrPalmDistance
                                    + "\nrlPalmDistance: " + this.rlPalmDistance
                                    + "\nllKnuckleDistance: " + this.llKnuckleDistance
                                    + "\nlrKnuckleDistance: " + this.lrKnuckleDistance
                                    + "\nrrKnuckleDistance: " + this.rrKnuckleDistance
                                    + "\nrlKnuckleDistance: " + this.rlKnuckleDistance
                       ;
            }
        }

        /// <summary>
        /// Gets a collection of all proximities, gathered and processed from the last similation frame. This can only be accessed from the main thread
        /// to avoid race conditions on proximities returned from the job, which is run on multiple threads
        /// </summary>
        public static AvatarLODData[] Proximities { get; private set; } = new AvatarLODData[0];

        /// <summary>
        /// Gets a <see cref="HashSet{T}"/> of Client IDs. This hashset is added to/removed from every frame
        /// </summary>
        public static readonly HashSet<uint> Speaking = new HashSet<uint>();

        /// <summary>
        /// How many jobs to dish out to the jobs system in parallel
        /// </summary>
        private const int jobBatchCount = 128;

        /// <summary>
        /// Flags the remote data to be reallocated before the next jobs are scheduled
        /// </summary>
        private bool reAllocRemoteData = false;

        /// <summary>
        /// Flags the local data to be reallocated in the next Update
        /// </summary>
        private bool reAllocLocalData = false;

        /// <summary>
        /// Flags memory is to be released after the current job completes
        /// </summary>
        private bool freeMemory = false;

        /// <summary>
        /// The local head
        /// </summary>
        private Transform localHead;

        /// <summary>
        /// The remote heads
        /// </summary>
        private Transform[] remoteHeads = new Transform[0];

        /// <summary>
        /// The local left hand
        /// </summary>
        private Transform localLeftHand;

        /// <summary>
        /// The remote left hands
        /// </summary>
        private Transform[] remoteLeftHands = new Transform[0];

        /// <summary>
        /// The local right hand
        /// </summary>
        private Transform localRightHand;

        /// <summary>
        /// The remote right hands
        /// </summary>
        private Transform[] remoteRightHands = new Transform[0];

        /// <summary>
        /// The local left palm
        /// </summary>
        private Transform localLeftPalm;

        /// <summary>
        /// The remote left palms
        /// </summary>
        private Transform[] remoteLeftPalms = new Transform[0];

        /// <summary>
        /// The local right palm
        /// </summary>
        private Transform localRightPalm;

        /// <summary>
        /// The remote right palms
        /// </summary>
        private Transform[] remoteRightPalms = new Transform[0];

        /// <summary>
        /// The local left knuckle
        /// </summary>
        private Transform localLeftKnuckle;

        /// <summary>
        /// The remote left knuckles
        /// </summary>
        private Transform[] remoteLeftKnuckles = new Transform[0];

        /// <summary>
        /// The local right knuckle
        /// </summary>
        private Transform localRightKnuckle;

        /// <summary>
        /// The remote right knuckles
        /// </summary>
        private Transform[] remoteRightKnuckles = new Transform[0];

        private VisilibityBehaviour localLeftHandVisibility;
        private readonly List<VoiceBehaviour> voices = new List<VoiceBehaviour>();
        private readonly List<VisilibityBehaviour> leftHandVisibilities = new List<VisilibityBehaviour>();

        private VisilibityBehaviour localRightHandVisibility;
        private readonly List<VisilibityBehaviour> rightHandVisibilities = new List<VisilibityBehaviour>();

        /// <summary>
        /// The ids of all remote clients
        /// </summary>
        private NativeArray<uint> clients;

        private NativeArray<float3> headPositions;

        private NativeArray<float3> leftHandPositions;

        private NativeArray<float3> rightHandPositions;

        private NativeArray<float3> leftPalmPositions;

        private NativeArray<float3> rightPalmPositions;

        private NativeArray<float3> leftKnucklePositions;

        private NativeArray<float3> rightKnucklePositions;

        private NativeArray<bool> speaking;

        private NativeArray<bool> leftHandVisible;
        private NativeArray<bool> rightHandVisible;

        /// <summary>
        /// Output of our proximity calculation per avatar / client
        /// </summary>
        private NativeArray<AvatarLODData> proximities;

        /// <summary>
        /// Handle of the currently scheduled proximity job
        /// </summary>
        private JobHandle jobHandle;

        /// <summary>
        /// Register the callbacks that flag data for reallocation or release
        /// </summary>
        private void OnEnable() {
            // These handlers only set flags. The actual work is deferred to Update or LateUpdate
            // on the main thread, at points where no job is using the arrays. Anonymous lambdas
            // cannot be unsubscribed, and each OnEnable adds another set of them.
            Avatars.Avatars.LocalSet += () => { this.reAllocLocalData = true; };
            RemoteClients.ClientAvatarAdd += (uint id, Zensatra.Avatars.Avatar avatar) => { this.reAllocRemoteData = true; };
            RemoteClients.ClientAvatarRemove += (uint id, Zensatra.Avatars.Avatar avatar) => { this.reAllocRemoteData = true; };
            RemoteClients.ClientAvatarChange += (id, avatar) => { this.reAllocRemoteData = true; };
            ZensatraManager<SessionClient>.Instance.Disconnected += (object s, EventArgs e) => { freeMemory = true; };
        }

        /// <summary>
        /// Used to cache some positional data at the last valid instant we can access it, which is just before
        /// LateUpdate, and also queue the next jobs to start
        /// </summary>
        private void Update() {
            // FreeAllocations runs here as well as in LateUpdate, so memory is freed before
            // ScheduleJob could allocate or use it on the frame the flag is set. At this point the
            // previous frame's job has already been completed in LateUpdate.
            if (this.freeMemory) {
                this.FreeAllocations();
            }

            // Cache some positional data we can only access from the main thread
            var localAvatar = Avatars.Avatars.Local;
            if (localAvatar) {
                // A local avatar change re-resolves the head and hand transforms. Until the first
                // LocalSet, these references stay null and UpdateCachedTransform logs an error for
                // each one every frame.
                if (this.reAllocLocalData) {
                    var localHeadBodyPart = localAvatar.TryGetBodyPart(BodyPart.Head);
                    this.localHead = localHeadBodyPart ? localHeadBodyPart.transform : null;
                    AllocateLocalHandData(localAvatar, BodyPart.LeftHand, ref this.localLeftHand, ref this.localLeftPalm,
                        ref this.localLeftKnuckle, ref this.localLeftHandVisibility);
                    AllocateLocalHandData(localAvatar, BodyPart.RightHand, ref this.localRightHand, ref this.localRightPalm,
                        ref this.localRightKnuckle, ref this.localRightHandVisibility);
                    this.reAllocLocalData = false;
                }

                UpdateCachedTransform(this.localHead, ref localHeadPosition, ref localHeadRotation);
                UpdateCachedTransform(this.localLeftHand, ref localLeftHandPosition, ref localLeftHandRotation);
                UpdateCachedTransform(this.localRightHand, ref localRightHandPosition, ref localRightHandRotation);
                UpdateCachedTransform(this.localLeftPalm, ref localLeftPalmPosition, ref localLeftPalmRotation);
                UpdateCachedTransform(this.localRightPalm, ref localRightPalmPosition, ref localRightPalmRotation);
                UpdateCachedTransform(this.localLeftKnuckle, ref localLeftKnucklePosition, ref localLeftKnuckleRotation);
                UpdateCachedTransform(this.localRightKnuckle, ref localRightKnucklePosition, ref localRightKnuckleRotation);
                // A missing visibility behaviour counts as not visible.
                LocalLeftHandVisible = this.localLeftHandVisibility ? this.localLeftHandVisibility.Visible : false;
                LocalRightHandVisible = this.localRightHandVisibility ? this.localRightHandVisibility.Visible : false;
                this.ScheduleJob();
            }
        }

        /// <summary>
        /// On a null transform the last cached value is kept, so readers see stale data rather than
        /// a jump to the origin.
        /// </summary>
        private void UpdateCachedTransform(Transform transform, ref Vector3 position, ref Quaternion rotation) {
            if (transform != null) {
                position = transform.position;
                rotation = transform.rotation;
            } else { 
                Debug.LogError("AvatarLODSystem::UpdateCachedTransform: Tranform is null!");
            }
        }

        /// <summary>
        /// Completes the scheduled jobs and caches their results
        /// </summary>
        private void LateUpdate() {
            this.CompleteJob();
            // This runs after CompleteJob, so the arrays the job used are not disposed while it
            // may still be running.
            if(this.freeMemory) {
                this.FreeAllocations();
            }
        }

        /// <summary>
        /// Frees all the memory
        /// </summary>
        private void OnDestroy() {
            // Any job still in flight reads these arrays, so it must finish before they are
            // disposed.
            this.jobHandle.Complete();
            this.FreeAllocations();
        }

        /// <summary>
        /// Frees all the memory allocated by this system
        /// </summary>
        private void FreeAllocations() {
            this.freeMemory = false;
            this.voices.Clear();
            Speaking.Clear();
            this.leftHandVisibilities.Clear();
            this.rightHandVisibilities.Clear();

            // Only these three transform arrays are reset. The palm and knuckle arrays keep their
            // old references until the next rebuild reassigns them.
            this.remoteHeads = new Transform[0];
            this.remoteLeftHands = new Transform[0];
            this.remoteRightHands = new Transform[0];

            // This empties the public results right away, so readers see no proximities until the
            // next job completes.
            Proximities = new AvatarLODData[0];

            if(this.clients.IsCreated) {
                this.clients.Dispose();
            }

            if(this.headPositions.IsCreated) {
                this.headPositions.Dispose();
            }

            if (this.leftHandPositions.IsCreated) {
                this.leftHandPositions.Dispose();
            }

            if (this.rightHandPositions.IsCreated) {
                this.rightHandPositions.Dispose();
            }

            if (this.leftPalmPositions.IsCreated) {
                this.leftPalmPositions.Dispose();
            }

            if (this.rightPalmPositions.IsCreated) {
                this.rightPalmPositions.Dispose();
            }

            if (this.leftKnucklePositions.IsCreated) {
                this.leftKnucklePositions.Dispose();
            }

            if (this.rightKnucklePositions.IsCreated) {
                this.rightKnucklePositions.Dispose();
            }

            if (this.leftHandVisible.IsCreated) {
                this.leftHandVisible.Dispose();
            }

            if (this.rightHandVisible.IsCreated) {
                this.rightHandVisible.Dispose();
            }

            if (this.speaking.IsCreated) {
                this.speaking.Dispose();
            }

            if (this.proximities.IsCreated) {
                this.proximities.Dispose();
            }
        }

        /// <summary>
        /// We also cache the results of the job for easy access
        /// </summary>
        private void CompleteJob() {
            // This must complete before the native arrays are read or freed. It also blocks until
            // the job scheduled in Update has finished.
            this.jobHandle.Complete();
            if(this.proximities.IsCreated) {
                // A new managed array is created every frame instead of being copied in place.
                // Readers holding the previous array keep a consistent snapshot of it.
                Proximities = new AvatarLODData[this.proximities.Length];
                float minDistance = float.MaxValue;
                float maxDistance = float.MinValue;
                for (int i = 0; i < this.proximities.Length; i++) {
                    Proximities[i] = this.proximities[i];
                    var id = this.proximities[i].clientId;
                    var isSpeaking = this.proximities[i].isSpeaking;
                    // Speaking is kept in step with the job's output for every client present this
                    // frame. An id only leaves the set when that client reports not speaking, or
                    // when FreeAllocations clears it.
                    if (isSpeaking && !Speaking.Contains(id)) {
                        Speaking.Add(id);
                    } else if(!isSpeaking && Speaking.Contains(id)) {
                        Speaking.Remove(id);
                    }
                    var distance = this.proximities[i].distanceToLocal;
                    minDistance = Mathf.Min(distance, minDistance);
                    maxDistance = Mathf.Max(distance, maxDistance);
                }
                // Normalization maps the nearest client to 0 and the farthest to 1. For example,
                // distances 2, 5 and 8 give 0, 0.5 and 1. If all distances are equal, or there is
                // only one client, the range falls to the Epsilon test and every value stays at
                // the job's 0. With zero clients the min and max stay at their sentinels and this
                // loop does nothing.
                var distanceRange = maxDistance - minDistance;
                if(distanceRange > float.Epsilon) {
                    for (int i = 0; i < Proximities.Length; i++) {
                        var distance = Proximities[i].distanceToLocal;
                        Proximities[i].normalizedDistanceToLocal = (distance - minDistance) / distanceRange;
                    }
                }
                // The array is sorted after normalizing and after the speaking set is updated, so
                // indices into Proximities no longer match the native arrays. Callers must match
                // entries by clientId.
                Array.Sort(Proximities, new ProximityComparer());
            }
        }

        /// <summary>
        /// Schedule jobs to calculate some data in parallel
        /// </summary>
        private void ScheduleJob() {
            if (ZensatraManager<SessionClient>.Instance.IsConnected) {
                if (this.reAllocRemoteData) {
                    // This disposes the previous arrays and clears the per-client lists, so all
                    // parallel lists are rebuilt from index 0 together. It is safe here because
                    // LateUpdate has already completed the last job. Clearing the lists also
                    // empties Proximities and Speaking until the next CompleteJob runs.
                    this.FreeAllocations();
                    List<uint> headIds = new List<uint>();
                    List<Transform> remoteHeads = new List<Transform>();
                    List<Transform> remoteLeftHands = new List<Transform>();
                    List<Transform> remoteRightHands = new List<Transform>();
                    List<Transform> remoteLeftPalms = new List<Transform>();
                    List<Transform> remoteRightPalms = new List<Transform>();
                    List<Transform> remoteLeftKnuckles = new List<Transform>();
                    List<Transform> remoteRightKnuckles = new List<Transform>();
                    // Only clients with a head body part are included. Each one appends exactly
                    // one entry, which may be null, to every hand, palm, knuckle, visibility and
                    // voice list. That keeps index i pointing at the same client across every
                    // array and the job.
                    foreach (var client in RemoteClients.Instance.Clients) {
                        var avatar = client.Value;
                        var remoteHeadBodyPart = avatar ? avatar.TryGetBodyPart(BodyPart.Head) : null;
                        if (remoteHeadBodyPart) {
                            headIds.Add(client.Key);
                            remoteHeads.Add(remoteHeadBodyPart.transform);
                            // This can add null when the head has no VoiceBehaviour. That still
                            // keeps the list aligned, and a null entry is read as not speaking.
                            this.voices.Add(remoteHeadBodyPart.transform.GetComponentInChildren<VoiceBehaviour>());
                            AllocateRemoteHandData(avatar, BodyPart.LeftHand, remoteLeftHands, remoteLeftPalms, 
                                remoteLeftKnuckles, this.leftHandVisibilities);
                            AllocateRemoteHandData(avatar, BodyPart.RightHand, remoteRightHands, remoteRightPalms, 
                                remoteRightKnuckles, this.rightHandVisibilities);
                        }
                    }
                    this.remoteHeads = remoteHeads.ToArray();
                    this.remoteLeftHands = remoteLeftHands.ToArray();
                    this.remoteRightHands = remoteRightHands.ToArray();
                    this.remoteLeftPalms = remoteLeftPalms.ToArray();
                    this.remoteRightPalms = remoteRightPalms.ToArray();
                    this.remoteLeftKnuckles = remoteLeftKnuckles.ToArray();
                    this.remoteRightKnuckles = remoteRightKnuckles.ToArray();

                    var length = headIds.Count;
                    // Every native array is sized from headIds, so the job's index range matches
                    // each input and the output one to one. Persistent allocation means the memory
                    // lives until FreeAllocations disposes it.
                    this.clients = new NativeArray<uint>(headIds.ToArray(), Allocator.Persistent);
                    this.headPositions = new NativeArray<float3>(length, Allocator.Persistent);
                    this.leftHandPositions = new NativeArray<float3>(length, Allocator.Persistent);
                    this.leftPalmPositions = new NativeArray<float3>(length, Allocator.Persistent);
                    this.leftKnucklePositions = new NativeArray<float3>(length, Allocator.Persistent);
                    this.leftHandVisible = new NativeArray<bool>(length, Allocator.Persistent);
                    this.rightHandPositions = new NativeArray<float3>(length, Allocator.Persistent);
                    this.rightPalmPositions = new NativeArray<float3>(length, Allocator.Persistent);
                    this.rightKnucklePositions = new NativeArray<float3>(length, Allocator.Persistent);
                    this.rightHandVisible = new NativeArray<bool>(length, Allocator.Persistent);
                    this.speaking = new NativeArray<bool>(length, Allocator.Persistent);
                    this.proximities = new NativeArray<AvatarLODData>(length, Allocator.Persistent);

                    // The flag is cleared only while connected. Changes made while disconnected
                    // are applied on the first connected frame.
                    this.reAllocRemoteData = false;
                }

                // Transforms can only be read on the main thread, so positions are copied into
                // native arrays before scheduling. A destroyed head becomes the origin.
                for (int i = 0; i < this.remoteHeads.Length; i++) {
                    this.headPositions[i] = this.remoteHeads[i]
                        ? (float3)this.remoteHeads[i].position
                        : new float3(0);
                }

                UpdateHandData(ref this.leftHandPositions, ref this.leftPalmPositions, ref this.leftKnucklePositions, 
                    ref this.leftHandVisible, this.remoteLeftHands, this.remoteLeftPalms, this.remoteLeftKnuckles, this.leftHandVisibilities);
                UpdateHandData(ref this.rightHandPositions, ref this.rightPalmPositions, ref this.rightKnucklePositions, 
                    ref this.rightHandVisible, this.remoteRightHands, this.remoteRightPalms, this.remoteRightKnuckles, this.rightHandVisibilities);

                // A count mismatch leaves the previous frame's speaking values in place instead of
                // misaligning clients.
                if (this.voices.Count == this.speaking.Length) {
                    for (int i = 0; i < this.voices.Count; i++) {
                        this.speaking[i] = this.voices[i] ? this.voices[i].Speaking : false;
                    }
                } else {
                    Debug.LogError("AvatarLODSystem::ScheduleJob: Mismatch between speaking and voice behaviours!");
                }

                // The local hand, palm and knuckle positions come from the cached values, which
                // keep their last value when a transform is missing. If there is no head or no allocation, nothing is scheduled,
                // and CompleteJob then republishes the last output.
                if (this.localHead && this.clients.IsCreated) {
                    var calculateProximityJob = new CalculateProximityJob {
                        localHeadPosition = this.localHead.position,
                        localLeftHandPosition = AvatarLODSystem.localLeftHandPosition,
                        localLeftPalmPosition = AvatarLODSystem.localLeftPalmPosition,
                        localLeftKnucklePosition = AvatarLODSystem.localLeftKnucklePosition,
                        localRightHandPosition = AvatarLODSystem.localRightHandPosition,
                        localRightPalmPosition = AvatarLODSystem.localRightPalmPosition,
                        localRightKnucklePosition = AvatarLODSystem.localRightKnucklePosition,
                        localHeadDirection = this.localHead.forward,
                        clients = this.clients,
                        headPositions = this.headPositions,
                        leftHandPositions = this.leftHandPositions,
                        leftPalmPositions = this.leftPalmPositions,
                        leftKnucklePositions = this.leftKnucklePositions,
                        leftHandVisible = this.leftHandVisible,
                        rightHandPositions = this.rightHandPositions,
                        rightPalmPositions = this.rightPalmPositions,
                        rightKnucklePositions = this.rightKnucklePositions,
                        rightHandVisible = this.rightHandVisible,
                        speaking = this.speaking,
                        output = this.proximities,
                    };
                    // Each worker takes batches of up to jobBatchCount indices. For example, 300
                    // clients split into 3 batches: 128, 128 and 44.
                    this.jobHandle = calculateProximityJob.Schedule(this.clients.Length, jobBatchCount);
                    // This flushes the batch so workers start now instead of when Complete is
                    // called in LateUpdate.
                    JobHandle.ScheduleBatchedJobs();
                }
            }
        }

        /// <summary>
        /// If the hand body part is missing, only handTransform is cleared. The palm, knuckle and
        /// visibility references keep their earlier values.
        /// </summary>
        private static void AllocateLocalHandData(Zensatra.Avatars.Avatar avatar, BodyPart targetHand, ref Transform handTransform, ref Transform palmTransform, 
            ref Transform knuckleTransform, ref VisilibityBehaviour visilibity) {
            var localHandBodyPart = avatar.TryGetBodyPart(targetHand);
            handTransform = localHandBodyPart ? localHandBodyPart.transform : null;
            if (localHandBodyPart) {
                visilibity = localHandBodyPart.GetComponent<VisilibityBehaviour>();
                var definition = localHandBodyPart.GetComponentInChildren<AvatarHandDefinition>();
                if (definition) {
                    GetFromDefinition(definition, AvatarHandDefinition.HandPart.Palm, ref palmTransform);
                    GetFromDefinition(definition, AvatarHandDefinition.HandPart.Knuckle, ref knuckleTransform);
                } else {
                    palmTransform = null;
                    knuckleTransform = null;
                }
            }
        }

        /// <summary>
        /// Exactly one entry is appended to each of the four lists whatever the outcome, with null
        /// standing in for a missing part. This keeps the lists aligned by client index.
        /// </summary>
        private static void AllocateRemoteHandData(Zensatra.Avatars.Avatar avatar, BodyPart bodyPart, 
            List<Transform> hands, List<Transform> palms, List<Transform> knuckles, List<VisilibityBehaviour> visibilities) {
            var remoteHandBodyPart = avatar.TryGetBodyPart(bodyPart);
            if (remoteHandBodyPart) {
                hands.Add(remoteHandBodyPart.transform);
                visibilities.Add(remoteHandBodyPart.GetComponentInChildren<VisilibityBehaviour>());
                var definition = remoteHandBodyPart.GetComponentInChildren<AvatarHandDefinition>();
                if (definition) {
                    GetFromDefinition(definition, AvatarHandDefinition.HandPart.Palm, palms);
                    GetFromDefinition(definition, AvatarHandDefinition.HandPart.Knuckle, knuckles);
                } else {
                    palms.Add(null);
                    knuckles.Add(null);
                }
            } else {
                hands.Add(null);
                palms.Add(null);
                knuckles.Add(null);
                visibilities.Add(null);
            }
        }

        private static void GetFromDefinition(AvatarHandDefinition definition, AvatarHandDefinition.HandPart part, ref Transform transform) {
            definition.TryGetPart(part, out transform);
        }

        /// <summary>
        /// Null is added on failure so the list stays the same length as the other per-client
        /// lists.
        /// </summary>
        private static void GetFromDefinition(AvatarHandDefinition definition, AvatarHandDefinition.HandPart part, List<Transform> parts) {
            if (definition.TryGetPart(part, out var transform)) {
                parts.Add(transform);
            } else {
                parts.Add(null);
            }
        }

        private static void UpdateHandData(ref NativeArray<float3> handPositions, ref NativeArray<float3> palmPositions, 
            ref NativeArray<float3> knucklePositions, ref NativeArray<bool> visibilities,
            Transform[] hands, Transform[] palms, Transform[] knuckles, List<VisilibityBehaviour> visibilityBehaviours) {
            // The loop runs over the native array's length, and the transform arrays must be at
            // least that long. Both are rebuilt together in ScheduleJob.
            for (int i = 0; i < handPositions.Length; i++) {
                handPositions[i] = hands[i] ? (float3)hands[i].position : new float3(0);
                palmPositions[i] = palms[i] ? (float3)palms[i].position : new float3(0);
                knucklePositions[i] = knuckles[i] ? (float3)knuckles[i].position : new float3(0);
            }
            // A mismatch keeps the previous visibility values and logs an error instead of writing
            // misaligned ones.
            if (visibilityBehaviours.Count == visibilities.Length) {
                for (int i = 0; i < visibilities.Length; i++) {
                    visibilities[i] = visibilityBehaviours[i] ? visibilityBehaviours[i].Visible : false;
                }
            } else {
                Debug.LogError("AvatarLODSystem::ScheduleJob: Mismatch between hands and visibility behaviours!");
            }
        }

        /// <summary>
        /// Calculate avatar proximity and their angle from the client relative to the client (so the client isn't included
        /// in the results)
        /// </summary>
        [BurstCompile(CompileSynchronously = true)]
        private struct CalculateProximityJob : IJobParallelFor {
            [ReadOnly]
            public float3 localHeadPosition;
            [ReadOnly]
            public float3 localLeftHandPosition;
            [ReadOnly]
            public float3 localRightHandPosition;
            [ReadOnly]
            public float3 localLeftPalmPosition;
            [ReadOnly]
            public float3 localRightPalmPosition;
            [ReadOnly]
            public float3 localLeftKnucklePosition;
            [ReadOnly]
            public float3 localRightKnucklePosition;
            [ReadOnly]
            public float3 localHeadDirection;
            [ReadOnly]
            public NativeArray<uint> clients;
            [ReadOnly]
            public NativeArray<float3> headPositions;
            [ReadOnly]
            public NativeArray<float3> leftHandPositions;
            [ReadOnly]
            public NativeArray<float3> rightHandPositions;
            [ReadOnly]
            public NativeArray<float3> leftPalmPositions;
            [ReadOnly]
            public NativeArray<float3> rightPalmPositions;
            [ReadOnly]
            public NativeArray<float3> leftKnucklePositions;
            [ReadOnly]
            public NativeArray<float3> rightKnucklePositions;
            [ReadOnly]
            public NativeArray<bool> speaking;
            [ReadOnly]
            public NativeArray<bool> leftHandVisible;
            [ReadOnly]
            public NativeArray<bool> rightHandVisible;

            [WriteOnly]
            public NativeArray<AvatarLODData> output;

            public void Execute(int index) {
                var data = new AvatarLODData {
                    clientId = this.clients[index],
                    headPosition = this.headPositions[index],
                    isSpeaking = this.speaking[index],
                    leftHandPosition = this.leftHandPositions[index],
                    rightHandPosition = this.rightHandPositions[index],
                    leftPalmPosition = this.leftPalmPositions[index],
                    rightPalmPosition = this.rightPalmPositions[index],
                    leftKnucklePosition = this.leftKnucklePositions[index],
                    rightKnucklePosition = this.rightKnucklePositions[index],
                    leftHandVisible = this.leftHandVisible[index],
                    rightHandVisible = this.rightHandVisible[index],
                };

                var pos = data.headPosition - this.localHeadPosition;
                data.angleToLocal = Angle(pos, this.localHeadDirection);
                // Divides the unsigned angle by π, so the result lies in [0, 1]. For example, a
                // head 45° off the local forward gives 0.25, and one directly behind gives 1.
                // math.abs has no effect because acos never returns a negative value.
                data.normalizedAngleFromLocal = math.abs(AngleInRadians(this.localHeadDirection, pos) / (float)math.PI);
                // Visible means within 90° of the local head's forward direction, so the check
                // covers the front hemisphere only and ignores occlusion and the camera frustum.
                // The angle runs from the offset to the forward vector, and the order of arguments
                // does not change it.
                data.isVisible = data.angleToLocal < 90 ? true : false;
                var distance = math.distance(this.localHeadPosition, data.headPosition);
                data.distanceToLocal = distance;
                // This is left at zero because normalizing needs the min and max over all clients.
                // CompleteJob fills it in on the main thread.
                data.normalizedDistanceToLocal = 0;

                // Now hands and palms and knuckles
                data.llHandDistance = math.distance(this.localLeftHandPosition, data.leftHandPosition);
                data.lrHandDistance = math.distance(this.localLeftHandPosition, data.rightHandPosition);
                data.rrHandDistance = math.distance(this.localRightHandPosition, data.rightHandPosition);
                data.rlHandDistance = math.distance(this.localRightHandPosition, data.leftHandPosition);
                data.llPalmDistance = math.distance(this.localLeftPalmPosition, data.leftPalmPosition);
                data.lrPalmDistance = math.distance(this.localLeftPalmPosition, data.rightPalmPosition);
                data.rrPalmDistance = math.distance(this.localRightPalmPosition, data.rightPalmPosition);
                data.rlPalmDistance = math.distance(this.localRightPalmPosition, data.leftPalmPosition);
                data.llKnuckleDistance = math.distance(this.localLeftKnucklePosition, data.leftKnucklePosition);
                data.lrKnuckleDistance = math.distance(this.localLeftKnucklePosition, data.rightKnucklePosition);
                data.rrKnuckleDistance = math.distance(this.localRightKnucklePosition, data.rightKnucklePosition);
                data.rlKnuckleDistance = math.distance(this.localRightKnucklePosition, data.leftKnucklePosition);

                // Each index writes only its own slot, which is what lets IJobParallelFor run the
                // indices on separate threads without sharing.
                this.output[index] = data;
            }

            private static float Angle(float3 from, float3 to) {
                return math.degrees(AngleInRadians(from, to));
            }

            /// <summary>
            /// Returns radians in [0, π]. A zero-length vector normalizes to NaN here, so a remote
            /// head at exactly the local head position gives NaN angles. That makes isVisible
            /// false.
            /// </summary>
            private static float AngleInRadians(float3 from, float3 to) {
                return math.acos(math.dot(math.normalize(from), math.normalize(to)));
            }
        }

        /// <summary>
        /// Sorts Proximities from closest to furthest
        /// </summary>
        public class ProximityComparer : IComparer<AvatarLODData> {
            /// <inheritdoc />
            public int Compare(AvatarLODData a, AvatarLODData b) => a.distanceToLocal.CompareTo(b.distanceToLocal);
        }
    }
}
