/*
 * Drives avatar inverse kinematics (IK) over the network. The local producer avatar's IK
 * transforms are quantized into an IK packet and sent unreliably on a timer. Packets received for
 * remote consumer avatars are unpacked in a parallel job in LateUpdate and copied into per-client
 * target arrays in the next Update. Those targets are then flattened into persistent native arrays
 * that a Burst transform job blends toward, and that job is completed in the following LateUpdate.
 * LateUpdate also runs the IK solvers and twist relaxers and publishes world-space body-part poses
 * in static arrays.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Jobs;
using Unity.Burst;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Collections;
using Zensatra.Managers;
using Zensatra.Network;
using Zensatra.Systems.IK;
using Zensatra.MessageQueue;
using Zensatra.Protocol;
using Zensatra.Protocol.Proto.Avatar;
using RootMotion.FinalIK;
using Message = Zensatra.MessageQueue.Message;

namespace Zensatra.Systems
{
    [InstantiateOnStart]
    public class AvatarIKSystem : ZensatraManager<AvatarIKSystem>
    {
        /// <summary>
        /// Number of BodyPart enum values; it sizes the static per-client pose arrays and the
        /// per-body-part copy loop in LateUpdate.
        /// </summary>
        private readonly int bodyPartCount = System.Enum.GetValues(typeof(BodyPart)).Length;
        /// <summary>
        /// Fixed-point scale for position and rotation components: 1.2345 becomes (int)1234.5 =
        /// 1234 on the wire, which decodes back to 1.234.
        /// </summary>
        private readonly float qFactor = 1000;
        /// <summary>
        /// Indices per batch when the parse job is split across worker threads.
        /// </summary>
        private readonly int parseMessageJobBatchSize = 64;

        private readonly float sendInterval = .1f; // 10fps
        /// <summary>
        /// Twist relaxers only run for visible avatars whose distanceToLocal is below this value.
        /// </summary>
        private readonly float maxRelaxerDistance = 10;

        /// <summary>
        /// Registered consumer avatars keyed by client id. The same key indexes every per-consumer
        /// dictionary below, and AddInternal and RemoveInternal keep them in step.
        /// </summary>
        private readonly Dictionary<uint, AvatarIK> consumers = new Dictionary<uint, AvatarIK>();

        /// <summary>
        /// Quantized targets per consumer, laid out with three ints per transform for position,
        /// four per transform for rotation, and one mask flag per transform.
        /// </summary>
        private readonly Dictionary<uint, int[]> positionTargets = new Dictionary<uint, int[]>();
        private readonly Dictionary<uint, int[]> rotationTargets = new Dictionary<uint, int[]>();
        private readonly Dictionary<uint, bool[]> transformMasks = new Dictionary<uint, bool[]>();

        /// <summary>
        /// IK transforms and twist relaxers captured from each consumer when it registers.
        /// </summary>
        private readonly Dictionary<uint, Transform[]> consumerTransforms = new Dictionary<uint, Transform[]>();
        private readonly Dictionary<uint, TwistRelaxer[]> consumerRelaxers = new Dictionary<uint, TwistRelaxer[]>();

        /// <summary>
        /// Raw packets filled by the network listener and drained once per frame by
        /// ScheduleParseMessagesJob.
        /// </summary>
        private readonly List<Message> inboundRawMessages = new List<Message>();
        /// <summary>
        /// One reusable outbound packet whose lists are sized to the producer's transform count in
        /// AddInternal.
        /// </summary>
        private readonly IKPacket outboundMessage = new IKPacket();

        /// <summary>
        /// World-space pose of the local producer, indexed by (int)BodyPart and written only for
        /// Root, Head, LeftHand and RightHand when an Input is set.
        /// </summary>
        public static readonly Vector3[] ProducerPositions = new Vector3[System.Enum.GetValues(typeof(BodyPart)).Length];
        public static readonly Quaternion[] ProducerRotations = new Quaternion[System.Enum.GetValues(typeof(BodyPart)).Length];

        /// <summary>
        /// World-space pose of each consumer per body part, refreshed in LateUpdate after the
        /// transform job has completed.
        /// </summary>
        public static readonly Dictionary<uint, Vector3[]> ConsumerPositions = new Dictionary<uint, Vector3[]>();
        public static readonly Dictionary<uint, Quaternion[]> ConsumerRotations = new Dictionary<uint, Quaternion[]>();
        /// <summary>
        /// Ints per transform for a quantized position (x, y, z) and a quantized rotation (x, y, z,
        /// w).
        /// </summary>
        private const int pCount = 3;
        private const int rCount = 4;

        /// <summary>
        /// Countdown to the next send. It starts at zero, so the first LateUpdate with a producer
        /// sends at once.
        /// </summary>
        private float sendThreshold;

        /// <summary>
        /// The single local producer, its IK transforms in the order they are packed into packets,
        /// and an optional Input that overrides four body parts.
        /// </summary>
        private AvatarIK producer;
        private Transform[] producerTransforms;
        private Input.Input producerInput;

        /// <summary>
        /// reAllocTransforms forces the TransformAccessArray to be rebuilt on the next schedule
        /// after any consumer is added, replaced or removed. freeMemory defers teardown after a
        /// disconnect to the next Update or LateUpdate.
        /// </summary>
        private bool reAllocTransforms = false;
        private bool freeMemory = false;

        /// <summary>
        /// Flattened copies of every consumer's transforms, targets and mask, concatenated in
        /// consumerTransforms enumeration order so that index i in each array refers to the same
        /// transform.
        /// </summary>
        private TransformAccessArray transforms;
        private NativeArray<int> positions;
        private NativeArray<int> rotations;
        private NativeArray<bool> mask;

        /// <summary>
        /// GCHandles let managed message objects be passed through NativeArrays to the parse job.
        /// Each allocated handle must be freed exactly once.
        /// </summary>
        private NativeArray<System.Runtime.InteropServices.GCHandle> rawMessages;
        private NativeArray<System.Runtime.InteropServices.GCHandle> parsedMessages;

        /// <summary>
        /// Handles of the jobs in flight. Parsing runs from LateUpdate to the next Update, and the
        /// transform setter runs from Update to LateUpdate.
        /// </summary>
        private JobHandle parseMessageJob;
        private JobHandle setTransformsJob;

        private void Start()
        {
            // The listener is registered once the session is ready, and each incoming IK packet is
            // only queued here; parsing waits for LateUpdate.
            SessionClient.Instance.OnReady(() =>
            {
                SessionClient.Instance.ListenUnreliable(Protocol.Message.Avatar.IKPacket, message => inboundRawMessages.Add(message));
            }, true);
        }

        /// <summary>
        /// The subscription is paired with OnDisable. There, WeakInstance is checked first so that
        /// unsubscribing does not go through Instance when no session client exists.
        /// </summary>
        private void OnEnable()
        {
            SessionClient.Instance.Disconnected += OnDisconnected;
        }

        private void OnDisable()
        {
            if (SessionClient.WeakInstance)
            {
                SessionClient.Instance.Disconnected -= OnDisconnected;
            }
        }

        private void Update()
        {
            // Completes the parse job scheduled in the previous LateUpdate and frees the
            // raw-message handles, so parsedMessages is ready for UpdateTransformTargets below.
            CompleteParseMessagesJob();

            // If we disconnected, free this late so we don't free memory that update jobs haven't accessed.
            if (freeMemory)
            {
                ClearConsumers();
                FreeAllocations();
                freeMemory = false;
            }

            // Targets must be updated before the job is scheduled, because scheduling copies them
            // into the native arrays the job reads.
            UpdateTransformTargets();
            ScheduleSetTranformsJob();

            // Need to be sure this so that SetTransformsJob updates even if there arent any message received.
            //  Also forcing this guarantees parseMessageJob update before View.CalculateComponentPositions().
            JobHandle.ScheduleBatchedJobs();

        }

        private void LateUpdate()
        {
            // Consumer transforms must be final before their poses are read and their solvers run
            // below, so the setter job is completed first.
            CompleteSetTransformsJob();

            // If we disconnected, free this late so we don't free memory that update jobs haven't accessed.
            if (freeMemory)
            {
                ClearConsumers();
                FreeAllocations();
                freeMemory = false;
            }

            // Messages queued since the last frame are parsed on worker threads while the rest of
            // LateUpdate runs, and the result is collected in the next Update.
            ScheduleParseMessagesJob();

            if (producer)
            {
                // Override root,head,left hand, right hand on producer  if we have an Input defined...
                if (producerInput)
                {
                    Transform root = producerInput.Root;
                    Transform head = producerInput.Head;
                    Transform leftHand = producerInput.LeftHand;
                    Transform rightHand = producerInput.RightHand;

                    // Each overridden part is pushed into the producer's IK and also mirrored into
                    // the static producer pose arrays.
                    producer.SetBodyPartPositionAndRotation(((int)BodyPart.Root), root.position, root.rotation);
                    ProducerPositions[((int)BodyPart.Root)] = root.position;
                    ProducerRotations[((int)BodyPart.Root)] = root.rotation;

                    producer.SetBodyPartPositionAndRotation(((int)BodyPart.Head), head.position, head.rotation);
                    ProducerPositions[((int)BodyPart.Head)] = head.position;
                    ProducerRotations[((int)BodyPart.Head)] = head.rotation;

                    producer.SetBodyPartPositionAndRotation(((int)BodyPart.LeftHand), leftHand.position, leftHand.rotation);
                    ProducerPositions[((int)BodyPart.LeftHand)] = leftHand.position;
                    ProducerRotations[((int)BodyPart.LeftHand)] = leftHand.rotation;

                    producer.SetBodyPartPositionAndRotation(((int)BodyPart.RightHand), rightHand.position, rightHand.rotation);
                    ProducerPositions[((int)BodyPart.RightHand)] = rightHand.position;
                    ProducerRotations[((int)BodyPart.RightHand)] = rightHand.rotation;
                }
                // The producer solver runs every frame, with or without an Input override.
                producer.UpdateSolver();
            }

            // This loop indexes each consumer's transform array by body part, so each consumer
            // must have at least bodyPartCount IK transforms.
            foreach (KeyValuePair<uint, Transform[]> consumerKVP in consumerTransforms)
            {
                Vector3[] consumerPositions;
                Quaternion[] consumerRotations;
                // Keep track of all Consumer positions
                if (ConsumerPositions.TryGetValue(consumerKVP.Key, out consumerPositions) &&
                    ConsumerRotations.TryGetValue(consumerKVP.Key, out consumerRotations))
                {
                    for (int bodyPartIndex = 0; bodyPartIndex < bodyPartCount; bodyPartIndex++)
                    {
                        Transform transform = consumerKVP.Value[bodyPartIndex];
                        consumerPositions[bodyPartIndex] = transform.position;
                        consumerRotations[bodyPartIndex] = transform.rotation;
                    }
                }
                else
                {
                    Debug.LogError($"AvatarIKSystem::LateUpdate: ConsumerPosition/Rotation not found for {consumerKVP.Key}");
                }

                // Consumer IK
                AvatarIK consumerIK = consumers[consumerKVP.Key];
                // A consumer's solver only runs when HasOverride is set; otherwise its pose comes
                // solely from the transform job.
                if (consumerIK.HasOverride)
                {
                    consumerIK.UpdateSolver();
                }
            }

            // Entries that are not visible are skipped without ending the loop; only a visible
            // entry at or beyond the distance limit stops it.
            foreach (AvatarLODSystem.AvatarLODData data in AvatarLODSystem.Proximities)
            {
                if (data.isVisible)
                {
                    // Proximities are ordered by distance, so once one client avatar is out of relax range the rest are too.
                    if (data.distanceToLocal >= maxRelaxerDistance)
                    {
                        break;
                    }

                    // Relaxer arrays are looked up by client id and may hold empty slots for bones
                    // without a relaxer.
                    if (consumerRelaxers.TryGetValue(data.clientId, out TwistRelaxer[] relaxers))
                    {
                        for (int i = 0; i < relaxers.Length; i++)
                        {
                            // Not every element of the consumer array has a relaxer for every bone, that's okay!
                            if (relaxers[i])
                            {
                                relaxers[i].Relax();
                            }
                        }
                    }
                }
            }

            // The send frame does not subtract deltaTime, so the real period is sendInterval plus
            // up to one frame. At 50 fps the countdown runs 0.1, 0.08, 0.06, 0.04, 0.02 and
            // reaches about zero on the sixth frame after a send.
            if (sendThreshold <= 0)
            {
                SendIKTransforms();
                sendThreshold = sendInterval;
            }
            else
            {
                sendThreshold -= Time.deltaTime;
            }

            // Want to kick off all our Setter jobs write away!
            JobHandle.ScheduleBatchedJobs();
        }


        /// <summary>
        /// Releases the native arrays and any outstanding message handles when the system is
        /// destroyed.
        /// </summary>
        private void OnDestroy()
        {
            FreeAllocations();
        }

        /// <summary>
        /// Only raises the flag; the actual teardown happens at the next Update or LateUpdate,
        /// after the running jobs have been completed.
        /// </summary>
        private void OnDisconnected(object sender, System.EventArgs e)
        {
            freeMemory = true;
        }

        private void FreeAllocations()
        {
            // Both jobs are completed before anything they read or write is disposed.
            parseMessageJob.Complete();
            setTransformsJob.Complete();

            if (transforms.isCreated)
            {
                transforms.Dispose();
            }

            if (positions.IsCreated)
            {
                positions.Dispose();
                positions = default(NativeArray<int>);
            }

            if (rotations.IsCreated)
            {
                rotations.Dispose();
                rotations = default(NativeArray<int>);
            }

            if (mask.IsCreated)
            {
                mask.Dispose();
                mask = default(NativeArray<bool>);
            }

            // Handles still held by undisposed message arrays are freed here so that the messages
            // can be collected.
            if (rawMessages.IsCreated)
            {
                foreach (GCHandle messageHandle in rawMessages)
                {
                    messageHandle.Free();
                }
                rawMessages.Dispose();
            }

            if (parsedMessages.IsCreated)
            {
                foreach (GCHandle handle in parsedMessages)
                {
                    handle.Free();
                }
                parsedMessages.Dispose();
            }
        }


        /// <summary>
        /// Drops all consumer bookkeeping, any queued packets and the public consumer pose
        /// dictionaries. Producer state is kept.
        /// </summary>
        private void ClearConsumers()
        {
            consumers.Clear();
            positionTargets.Clear();
            rotationTargets.Clear();
            transformMasks.Clear();
            consumerTransforms.Clear();
            consumerRelaxers.Clear();
            inboundRawMessages.Clear();
            ConsumerPositions.Clear();
            ConsumerRotations.Clear();
        }

        // Copy Transform data into outbound message and Send to other session clients.
        private void SendIKTransforms()
        {
            // ONLY send if I'm the producer
            if (producer && SessionClient.Instance.IsConnected)
            {
                // Receivers find the consumer by the packet's client id.
                outboundMessage.ClientId = SessionClient.Instance.ClientId;
                // Copy transforms to outbound message
                for (int i = 0; i < producerTransforms.Length; i++)
                {
                    // Local position and rotation are packed into the same layout that
                    // SetTransformsJob decodes, for example transform 2 uses Positions[6..8] and
                    // Rotations[8..11].
                    Vector3 pos = producerTransforms[i].localPosition;
                    // The cast truncates toward zero, so any detail finer than 1/qFactor is lost:
                    // -0.0007 becomes 0.
                    int x = (int)(pos.x * qFactor);
                    int y = (int)(pos.y * qFactor);
                    int z = (int)(pos.z * qFactor);
                    outboundMessage.Positions[i * pCount] = x;
                    outboundMessage.Positions[i * pCount + 1] = y;
                    outboundMessage.Positions[i * pCount + 2] = z;

                    Quaternion rot = producerTransforms[i].localRotation;
                    int a = (int)(rot.x * qFactor);
                    int b = (int)(rot.y * qFactor);
                    int c = (int)(rot.z * qFactor);
                    int d = (int)(rot.w * qFactor);
                    outboundMessage.Rotations[i * rCount] = a;
                    outboundMessage.Rotations[i * rCount + 1] = b;
                    outboundMessage.Rotations[i * rCount + 2] = c;
                    outboundMessage.Rotations[i * rCount + 3] = d;
                }

                // Off to the races...!
                SessionClient.Instance.SendUnreliable(Protocol.Message.Avatar.IKPacket, outboundMessage);
            }
        }

        /// <summary>
        /// Nothing is scheduled when no packets arrived, so parseMessageJob keeps its previous,
        /// already completed handle.
        /// </summary>
        private void ScheduleParseMessagesJob()
        {
            if (inboundRawMessages.Count > 0)
            {
                // Create Native Arrays defining how many AvatarIK messages we are processing this frame
                rawMessages = new NativeArray<GCHandle>(inboundRawMessages.Count, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
                parsedMessages = new NativeArray<GCHandle>(inboundRawMessages.Count, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);

                // Copy the raw message data to the NativeArray
                for (int i = 0; i < inboundRawMessages.Count; i++)
                {
                    // A handle keeps each message alive while the job reads it;
                    // CompleteParseMessagesJob frees these handles.
                    rawMessages[i] = GCHandle.Alloc(inboundRawMessages[i]);
                }
                inboundRawMessages.Clear();

                // Instantiate job and assign NativeArrays
                MessageParseJob messageParseJob = new MessageParseJob()
                {
                    rawMessages = rawMessages,
                    processedMessages = parsedMessages
                };

                // Schedule this job
                parseMessageJob = messageParseJob.Schedule(rawMessages.Length, parseMessageJobBatchSize);
            }
        }

        /// <summary>
        /// Completing a handle that has already finished is harmless, so this runs every frame even
        /// when no parse job was scheduled.
        /// </summary>
        private void CompleteParseMessagesJob()
        {
            parseMessageJob.Complete();

            // Deconstruct Raw Message NativeArray
            if (rawMessages.IsCreated)
            {
                for (int i = 0; i < rawMessages.Length; i++)
                {
                    rawMessages[i].Free();
                }
                rawMessages.Dispose();
            }

            // Don't Deconstruct the parsedMessages just yay--we're just assuring the handles are all cool before SetTransformsJob,
            //      We'll deconstruct messages after that job has completed in LateUpdate.
        }

        // Derived from parsedMessages, we'll update our positionTarget and rotationTarget NativeArrays.
        private void UpdateTransformTargets()
        {
            // parsedMessages only exists on frames after a parse job was scheduled; otherwise the
            // targets keep their last values.
            if (parsedMessages.IsCreated)
            {
                for (int i = 0; i < parsedMessages.Length; i++)
                {
                    // Packets are applied in arrival order, so when one client has several packets
                    // in a frame, the last one wins.
                    IKPacket packet = (IKPacket)parsedMessages[i].Target;

                    AvatarIK ik;
                    // Packets from client ids with no registered consumer are dropped, but their
                    // handles are still freed below.
                    if (consumers.TryGetValue(packet.ClientId, out ik))
                    {
                        uint clientId = ik.ClientId;

                        // Copy message data to our NativeArrays, so Schedule Transform Jobs can use their values.
                        int[] posTargets = positionTargets[clientId];
                        int[] rotTargets = rotationTargets[clientId];
                        // A packet longer than the local target arrays is ignored. A shorter one
                        // overwrites only its leading entries, and the rest keep their previous
                        // values.
                        if (packet.Positions.Count <= posTargets.Length && packet.Rotations.Count <= rotTargets.Length)
                        {
                            packet.Positions.CopyTo(posTargets, 0);
                            packet.Rotations.CopyTo(rotTargets, 0);
                        }
                    }

                    // Deconstruct Parsed Message GCHandle
                    parsedMessages[i].Free();
                }

                // Deconstruct Parsed Message NativeArray
                parsedMessages.Dispose();
            }
        }

        // Allocate all our NativeArrays and TransformAccessArrays in prep for SetTransormsJob...
        //      ...reallocating whenever the number of consumer transforms has changed.
        private void ScheduleSetTranformsJob()
        {
            // With no consumers, no setter job is scheduled and the native arrays keep their last
            // size.
            if (consumers.Count > 0)
            {
                int posCount = 0;
                int rotCount = 0;
                int transformCount = 0;

                // Totals are recomputed every frame from the registered transform arrays. For
                // example, two consumers with 20 transforms each give 40 transforms, 120 position
                // ints and 160 rotation ints.
                foreach (KeyValuePair<uint, Transform[]> kvp in consumerTransforms)
                {
                    int len = kvp.Value.Length;
                    transformCount += len;
                    posCount += (len * pCount);
                    rotCount += (len * rCount);
                }

                Transform[] transformAssignments = null;
                // The transform list is only rebuilt when consumers changed, which keeps it in the
                // same enumeration order as the per-frame copies below.
                if (reAllocTransforms)
                {
                    transformAssignments = new Transform[transformCount];
                }

                // If we have more or less transforms than before, dealloc and realloc for appropriately sized array
                if (posCount != positions.Length)
                {
                    if (positions.IsCreated)
                    {
                        positions.Dispose();
                        positions = default(NativeArray<int>);
                    }
                    // The arrays are persistent and reused across frames, and they are reallocated
                    // only when their size changes. Uninitialized memory is acceptable because the
                    // copy loop below writes every element.
                    positions = new NativeArray<int>(posCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                }
                if (rotCount != rotations.Length)
                {
                    if (rotations.IsCreated)
                    {
                        rotations.Dispose();
                        rotations = default(NativeArray<int>);
                    }
                    rotations = new NativeArray<int>(rotCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                }
                if (transformCount != mask.Length)
                {
                    if (mask.IsCreated)
                    {
                        mask.Dispose();
                        mask = default(NativeArray<bool>);
                    }
                    mask = new NativeArray<bool>(transformCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                }


                // Running offsets that advance through the flattened arrays in the same consumer
                // order as transformAssignments.
                int countTm = 0;
                int countP = 0;
                int countR = 0;
                int countMask = 0;
                // Enumeration order here must match the order used when transformAssignments was
                // built. Every add, replace or remove sets reAllocTransforms, so the two are
                // rebuilt together.
                foreach (KeyValuePair<uint, Transform[]> consumerTransform in consumerTransforms)
                {
                    // Populate transform array
                    if (reAllocTransforms)
                    {
                        Transform[] transformArr = consumerTransform.Value;
                        for (int i = 0; i < transformArr.Length; i++)
                        {
                            transformAssignments[countTm] = transformArr[i];
                            countTm++;
                        }
                    }

                    // Populate target arrays
                    int[] posArr = positionTargets[consumerTransform.Key];
                    int[] rotArr = rotationTargets[consumerTransform.Key];
                    bool[] tMask = transformMasks[consumerTransform.Key];

                    // The copy runs every frame even without new packets, so the job keeps
                    // blending toward the last targets received.
                    for (int i = 0; i < posArr.Length; i++)
                    {
                        positions[countP] = posArr[i];
                        countP++;
                    }

                    for (int i = 0; i < rotArr.Length; i++)
                    {
                        rotations[countR] = rotArr[i];
                        countR++;
                    }

                    // Defines whether this particular transform gets updated via master IK
                    for (int i = 0; i < tMask.Length; i++)
                    {
                        mask[countMask] = tMask[i];
                        countMask++;
                    }
                }

                // Instantiate job and assign NativeArrays
                SetTransformsJob setTransformsJob = new SetTransformsJob()
                {
                    PCount = pCount,
                    RCount = rCount,
                    QFactor = qFactor,
                    Lerp = Time.deltaTime * 15,
                    PositionTargets = positions,
                    RotationTargets = rotations,
                    Mask = mask
                };

                // If we need to reallocate our Transforms assignments, do that now.
                //      Then Schedule the job
                if (reAllocTransforms)
                {
                    // The old TransformAccessArray is disposed only after the setter job from the
                    // previous frame was completed in LateUpdate.
                    if (transforms.isCreated)
                    {
                        transforms.Dispose();
                    }
                    transforms = new TransformAccessArray(transformAssignments);
                    reAllocTransforms = false;
                }
                // Scheduled jobs are only queued here; the ScheduleBatchedJobs call in Update
                // starts them.
                this.setTransformsJob = setTransformsJob.Schedule(transforms);
            }
        }

        private void CompleteSetTransformsJob()
        {
            setTransformsJob.Complete();
        }


        private void AddInternal(AvatarIK avatarIK)
        {
            // A consumer registers its transforms and target buffers by client id, while a
            // producer becomes the single local source of outbound packets.
            if (avatarIK.Type == AvatarIK.AvatarIKType.Consumer)
            {
                uint clientId = avatarIK.ClientId;

                // Each consumer's targets are sized from its own transform count: three and four
                // ints per transform.
                Transform[] ikTransforms = avatarIK.GetIKTransforms();
                int posCount = (ikTransforms.Length * pCount);
                int rotCount = (ikTransforms.Length * rCount);

                // Add or replace references to consumer-related entities
                if (!consumers.ContainsKey(clientId))
                {
                    // Registering the same client id again replaces every entry with fresh arrays,
                    // dropping any targets that were already received.
                    consumers.Add(clientId, avatarIK);
                    consumerTransforms.Add(clientId, ikTransforms);
                    positionTargets.Add(clientId, new int[posCount]);
                    rotationTargets.Add(clientId, new int[rotCount]);
                    transformMasks.Add(clientId, new bool[ikTransforms.Length]);
                }
                else
                {
                    consumers[clientId] = avatarIK;
                    consumerTransforms[clientId] = ikTransforms;
                    positionTargets[clientId] = new int[posCount];
                    rotationTargets[clientId] = new int[rotCount];
                    transformMasks[clientId] = new bool[ikTransforms.Length];
                }

                // Initialize position/rotation/masks
                int[] posTargets = positionTargets[clientId];
                int[] rotTargets = rotationTargets[clientId];
                bool[] masks = transformMasks[clientId];
                // Targets are seeded from the current local pose, so the job holds the avatar in
                // place until the first packet arrives. Every transform starts unmasked, meaning
                // it is driven.
                for (int i = 0; i < ikTransforms.Length; i++)
                {
                    Transform ikTransform = ikTransforms[i];
                    Vector3 pos = ikTransform.localPosition;
                    Quaternion rot = ikTransform.localRotation;

                    posTargets[i * pCount] = (int)(pos.x * qFactor);
                    posTargets[i * pCount + 1] = (int)(pos.y * qFactor);
                    posTargets[i * pCount + 2] = (int)(pos.z * qFactor);

                    rotTargets[i * rCount] = (int)(rot.x * qFactor);
                    rotTargets[i * rCount + 1] = (int)(rot.y * qFactor);
                    rotTargets[i * rCount + 2] = (int)(rot.z * qFactor);
                    rotTargets[i * rCount + 3] = (int)(rot.w * qFactor);

                    masks[i] = true;
                }

                // Existing public pose arrays are kept on re-registration; they are overwritten
                // each LateUpdate anyway.
                if (!ConsumerPositions.ContainsKey(clientId))
                {
                    ConsumerPositions.Add(clientId, new Vector3[bodyPartCount]);
                }
                if (!ConsumerRotations.ContainsKey(clientId))
                {
                    ConsumerRotations.Add(clientId, new Quaternion[bodyPartCount]);
                }

                // Grab array of twistrelaxers>
                if(!consumerRelaxers.ContainsKey(clientId))
                {
                    // Relaxers are stored per client and looked up by the proximity loop in
                    // LateUpdate.
                    consumerRelaxers.Add(clientId, avatarIK.GetTwistRelaxers());
                }
                else
                {
                    consumerRelaxers[clientId] = avatarIK.GetTwistRelaxers();
                }

                // This forces ScheduleSetTranformsJob to rebuild the flattened transform list that
                // includes this consumer.
                reAllocTransforms = true;
            }
            else if (avatarIK.Type == AvatarIK.AvatarIKType.Producer)
            {
                // A later producer replaces an earlier one without any check.
                producer = avatarIK;
                producerTransforms = avatarIK.GetIKTransforms();

                int posCount = (producerTransforms.Length * pCount);
                // The outbound lists are resized to match the transform count, because
                // SendIKTransforms writes into them by index.
                if (outboundMessage.Positions.Count != posCount)
                {
                    outboundMessage.Positions.Clear();
                    outboundMessage.Positions.AddRange(new int[posCount]);
                }

                int rotCount = (producerTransforms.Length * rCount);
                if (outboundMessage.Rotations.Count != rotCount)
                {
                    outboundMessage.Rotations.Clear();
                    outboundMessage.Rotations.AddRange(new int[rotCount]);
                }
            }
        }

        // Inputs created after the AvatarIK seems to be an issue. This should be handled above, but it doesnt.
        //  This happens for non network instances. Who knows whats goin on.
        private void AddInternal(Input.Input input)
        {
            // The latest registered Input overrides root, head and hands in LateUpdate.
            producerInput = input;
        }

        private void RemoveInternal(AvatarIK avatarIK)
        {
            // Removal is keyed by client id but only takes effect for the instance that is
            // currently registered, so an old component being removed does not evict its
            // replacement.
            if (avatarIK.Type == AvatarIK.AvatarIKType.Consumer)
            {
                uint clientId = avatarIK.ClientId;

                // check that the ids match to confirm we can remove them
                if (consumers.TryGetValue(clientId, out AvatarIK ik))
                {
                    if (avatarIK == ik)
                    {
                        consumers.Remove(clientId);
                        consumerTransforms.Remove(clientId);
                        positionTargets.Remove(clientId);
                        rotationTargets.Remove(clientId);
                        transformMasks.Remove(clientId);

                        ConsumerPositions.Remove(clientId);
                        ConsumerRotations.Remove(clientId);

                        reAllocTransforms = true;
                    }
                }
            }
            else if (avatarIK.Type == AvatarIK.AvatarIKType.Producer)
            {
                // The producer is cleared only when the registered instance is the one being
                // removed; SendIKTransforms then stops sending.
                if (producer == avatarIK)
                {
                    producer = null;
                    producerTransforms = null;
                }
            }
        }

        private void RemoveInternal(Input.Input input)
        {
            // Only the currently registered Input is cleared.
            if (producerInput == input)
            {
                producerInput = null;
            }
        }

        // If we have a new mask (because we're hijacking out of our AvatarIKDriver gameobj) we want to update our array accordingly.
        private void UpdateMaskInternal(AvatarIK avatarIK)
        {
            // Only the instance currently registered for the client id can change its mask.
            if (avatarIK.Type == AvatarIK.AvatarIKType.Consumer)
            {
                uint clientId = avatarIK.ClientId;

                // check that the ids match to confirm we can update them
                if (consumers.TryGetValue(clientId, out AvatarIK ik))
                {
                    if (avatarIK == ik)
                    {
                        bool[] mask = avatarIK.GetTransformMask();
                        // The copy length is the stored mask length, so the source array must be
                        // at least that long or Array.Copy throws. The new mask reaches the job
                        // the next time ScheduleSetTranformsJob copies it.
                        System.Array.Copy(mask, transformMasks[clientId], transformMasks[clientId].Length);
                    }
                }
            }
        }


        #region Static Methods
        /// <summary>
        /// Each static entry point forwards to the singleton and logs an error, doing nothing else,
        /// when no instance exists.
        /// </summary>
        public static void Add(AvatarIK avatarIK)
        {
            if (Instance)
            {
                Instance.AddInternal(avatarIK);
            }
            else
            {
                Debug.LogError("AvatarIKSystem::Add: No Instance found!");
            }
        }

        public static void Add(Input.Input input)
        {
            if (Instance)
            {
                Instance.AddInternal(input);
            }
            else
            {
                Debug.LogError("AvatarIKSystem::Add: No Instance found!");
            }
        }

        /// <summary>
        /// Removing an avatar or Input through the singleton follows the same instance check and
        /// error logging as Add.
        /// </summary>
        public static void Remove(AvatarIK avatarIK)
        {
            if (Instance)
            {
                Instance.RemoveInternal(avatarIK);
            }
            else
            {
                Debug.LogError("AvatarIKSystem::Remove: No Instance found!");
            }
        }

        public static void Remove(Input.Input input)
        {
            if (Instance)
            {
                Instance.RemoveInternal(input);
            }
            else
            {
                Debug.LogError("AvatarIKSystem::Remove: No Instance found!");
            }
        }

        /// <summary>
        /// Mask changes are routed through the singleton the same way.
        /// </summary>
        public static void UpdateMask(AvatarIK avatarIK)
        {
            if (Instance)
            {
                Instance.UpdateMaskInternal(avatarIK);
            }
            else
            {
                Debug.LogError("AvatarIKSystem::UpdateMask: No Instance found!");
            }
        }
        #endregion


        #region Custom Types

        // Job that deserializes network messages into the NativeArray
        private struct MessageParseJob : IJobParallelFor
        {
            // Input array from which to read data.
            [ReadOnly]
            public NativeArray<System.Runtime.InteropServices.GCHandle> rawMessages;

            // Output array to which to write data.
            [WriteOnly]
            public NativeArray<System.Runtime.InteropServices.GCHandle> processedMessages;

            // Required method.
            public void Execute(int index)
            {
                // This job is not Burst-compiled, since it dereferences managed objects through
                // GCHandle.Target.
                Message message = (Message)rawMessages[index].Target;
                IKPacket packet = message.Unwrap<IKPacket>();
                // A new handle keeps the unwrapped packet alive until UpdateTransformTargets frees
                // it.
                processedMessages[index] = GCHandle.Alloc(packet);
            }
        }

        // Burst job applying values defined to appropriate Transform[]
        [BurstCompile(CompileSynchronously = true)]
        private struct SetTransformsJob : IJobParallelForTransform
        {
            /// <summary>
            /// The scalar settings are copied into the job struct when it is created; the three
            /// native arrays are shared and are not rewritten until the job completes.
            /// </summary>
            [ReadOnly]
            public int PCount;
            [ReadOnly]
            public int RCount;
            [ReadOnly]
            public float QFactor;
            [ReadOnly]
            public float Lerp;

            [ReadOnly]
            public NativeArray<int> PositionTargets;
            [ReadOnly]
            public NativeArray<int> RotationTargets;
            [ReadOnly]
            public NativeArray<bool> Mask;

            // Required method.
            // This is what burst will do asynchronously.
            public void Execute(int index, TransformAccess transform)
            {
                // Masked-out transforms are left untouched for other code to drive.
                if (!Mask[index])
                {
                    return;
                }

                // Each component is decoded by dividing by QFactor, then blended by Lerp. Lerp is
                // deltaTime × 15, so at 60 fps each frame moves about a quarter of the remaining
                // distance.
                transform.localPosition = math.lerp(transform.localPosition, new float3(
                    PositionTargets[index * PCount] / QFactor,
                    PositionTargets[index * PCount + 1] / QFactor,
                    PositionTargets[index * PCount + 2] / QFactor
                ), Lerp);

                // nlerp normalizes the blended rotation, which also absorbs the small length error
                // introduced by quantizing the quaternion.
                transform.localRotation = math.nlerp(transform.localRotation, new quaternion(
                    RotationTargets[index * RCount] / QFactor,
                    RotationTargets[index * RCount + 1] / QFactor,
                    RotationTargets[index * RCount + 2] / QFactor,
                    RotationTargets[index * RCount + 3] / QFactor
                ), Lerp);
            }
        }

        #endregion
    }


}
