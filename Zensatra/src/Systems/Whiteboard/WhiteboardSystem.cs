/*
 * Shows each registered whiteboard's toolbar canvas only while the local head position is within
 * toolbarUsableRange of that whiteboard. Whiteboards register and unregister through the static
 * Add and Remove, which mark the set dirty. Update then rebuilds index-aligned arrays of canvases,
 * transforms and results, and schedules a Burst job that measures each distance. LateUpdate
 * completes that job and copies each result onto the enabled flag of the matching canvas.
 */
using System.Collections.Generic;
using Zensatra.Managers;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Jobs;

namespace Zensatra.Systems.Whiteboard
{
    [InstantiateOnStart]
    public class WhiteboardSystem : ZensatraManager<WhiteboardSystem>
    {
        /// <summary>
        /// Keyed by Unity instance id, so registering the same component twice adds it once.
        /// </summary>
        private readonly Dictionary<int, Whiteboard> whiteboards = new Dictionary<int, Whiteboard>();
        
        [Tooltip("Maximum range where the whiteboard toolbar stays visible.")]
        private readonly float toolbarUsableRange = 4f;

        private bool whiteboardsDirty = false;
        private Canvas[] toolbarCanvases;

        /// <summary>
        /// inRange, transforms and toolbarCanvases share indices, all filled in one pass over
        /// whiteboards.
        /// </summary>
        private NativeArray<bool> inRange;
        private TransformAccessArray transforms;
        private JobHandle inRangeCheckJobHandle;

        private void OnDestroy()
        {
            DisposeWhiteboardMemory();
        }

        /// <summary>
        /// The previous frame's job was completed in LateUpdate, so its arrays can be disposed and
        /// rebuilt here before a new job is scheduled.
        /// </summary>
        private void Update()
        {
            int whiteboardCount = whiteboards.Count;
            if (whiteboardsDirty)
            {
                DisposeWhiteboardMemory();

                int[] whiteboardIds = new int[whiteboardCount];
                toolbarCanvases = new Canvas[whiteboardCount];
                Transform[] whiteboardTransforms = new Transform[whiteboardCount];

                int i = 0;
                foreach (KeyValuePair<int, Whiteboard> iWhiteboardId in whiteboards)
                {
                    whiteboardIds[i] = iWhiteboardId.Key;
                    toolbarCanvases[i] = iWhiteboardId.Value.ToolbarCanvas;
                    whiteboardTransforms[i] = iWhiteboardId.Value.transform;
                    i++;
                }

                // ClearMemory starts every result at false until the first job writes it.
                inRange = new NativeArray<bool>(whiteboardCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
                transforms = new TransformAccessArray(whiteboardTransforms);

                whiteboardsDirty = false;
            }

            if (whiteboardCount > 0)
            {
                InRangeCheckJob inRangeCheckJob = new InRangeCheckJob
                {
                    Target = AvatarLODSystem.LocalHeadPosition,
                    Range = toolbarUsableRange,
                    InRange = inRange,
                };

                inRangeCheckJobHandle = inRangeCheckJob.Schedule(transforms);
                JobHandle.ScheduleBatchedJobs();
            }
        }

        /// <summary>
        /// Completing here gives the job the rest of the frame to run and makes inRange safe to
        /// read.
        /// </summary>
        private void LateUpdate()
        {
            inRangeCheckJobHandle.Complete();

            if (inRange.IsCreated)
            {
                int inRangeCount = inRange.Length;
                for (int i = 0; i < inRangeCount; i++)
                {
                    toolbarCanvases[i].enabled = inRange[i];
                }
            }
        }

        private void DisposeWhiteboardMemory()
        {
            if (inRange.IsCreated)
            {
                inRange.Dispose();
            }

            if (transforms.isCreated)
            {
                transforms.Dispose();
            }
        }

        private void AddInternal(Whiteboard whiteboard)
        {
            int id = whiteboard.GetInstanceID();
            if (!whiteboards.ContainsKey(id))
            {
                whiteboards.Add(id, whiteboard);
                whiteboardsDirty = true;
            }
        }

        private void RemoveInternal(Whiteboard whiteboard)
        {
            // Unity's implicit bool is false for a null or destroyed whiteboard; then nothing is
            // removed and the set is not marked dirty.
            if (whiteboard)
            {
                whiteboards.Remove(whiteboard.GetInstanceID());
                whiteboardsDirty = true;
            }
        }

        /// <summary>
        /// Runs once per whiteboard transform, and each invocation writes only its own index of
        /// InRange.
        /// </summary>
        [BurstCompile(CompileSynchronously = true)]
        private struct InRangeCheckJob : IJobParallelForTransform
        {
            public float3 Target;
            public float Range;

            [WriteOnly] public NativeArray<bool> InRange;
            
            public void Execute(int index, TransformAccess transform)
            {
                InRange[index] = math.distance(Target, transform.position) < Range;
            }
        }

        /// <summary>
        /// Registrations made while no instance exists are ignored, so such a whiteboard is not
        /// tracked until it is enabled again.
        /// </summary>
        public static void Add(Whiteboard whiteboard)
        {
            if (WhiteboardSystem.HasInstance)
            {
                WhiteboardSystem.instance.AddInternal(whiteboard);
            }
        }

        public static void Remove(Whiteboard whiteboard)
        {
            if (WhiteboardSystem.HasInstance)
            {
                WhiteboardSystem.instance.RemoveInternal(whiteboard);
            }
        }
    }
}
