/*
 * Turns each registered transform about the vertical axis to face the local head position, using a
 * Burst job over a TransformAccessArray that LateUpdate schedules. Add and Remove edit a plain
 * list and mark it dirty, and the next LateUpdate rebuilds the access array from it. A scheduled
 * job is completed at the start of the following LateUpdate or in OnDestroy, before the array is
 * rebuilt or disposed.
 */
using System.Collections.Generic;
using System.Linq;
using Zensatra.Avatars;
using Zensatra.Managers;
using RootMotion.FinalIK;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Jobs;
using Avatar = Zensatra.Avatars.Avatar;
using float3 = Unity.Mathematics.float3;
using quaternion = Unity.Mathematics.quaternion;

namespace Zensatra.Systems.Utils
{
    [InstantiateOnStart]
    public class FaceFirstPersonAvatarSystem : ZensatraManager<FaceFirstPersonAvatarSystem>
    {
        private readonly List<Transform> transforms = new List<Transform>();
        /// <summary>
        /// Set by AddInternal and RemoveInternal, so the access array is rebuilt at most once per
        /// frame however many changes arrive.
        /// </summary>
        private bool dirty;

        private TransformAccessArray jobTransforms;
        private JobHandle faceTargetJobHandle;
        private static readonly float3 up = new float3(0, 1, 0);
        
        private void OnDestroy()
        {
            faceTargetJobHandle.Complete();
            if (jobTransforms.isCreated)
            {
                jobTransforms.Dispose();
            }
        }
        
        [BurstCompile(CompileSynchronously = true)]
        private struct FaceTargetJob : IJobParallelForTransform
        {
            public float3 Target;
            
            public void Execute(int index, TransformAccess transform)
            {
                var pos = transform.position;
                // Moving the position to the target's height gives a horizontal direction, so only
                // yaw changes. LookRotationSafe yields identity when the transform sits directly
                // above or below the target.
                pos.y = Target.y;
                var facingRotation = quaternion.LookRotationSafe(Target - pos, up);
                transform.rotation = facingRotation;
            }
        }
        
        private void LateUpdate()
        {
            // The previous frame's job may still be using jobTransforms, so it must finish before
            // the array is disposed or rebuilt.
            faceTargetJobHandle.Complete();
                
            if (dirty)
            {
                if (jobTransforms.isCreated)
                {
                    jobTransforms.Dispose();
                }
                jobTransforms = new TransformAccessArray(transforms.ToArray());
                dirty = false;
            }

            if (jobTransforms.isCreated && jobTransforms.length > 0)
            {
                var jobData = new FaceTargetJob {
                    Target = AvatarLODSystem.LocalHeadPosition
                };
                faceTargetJobHandle = jobData.Schedule(jobTransforms);
                // Starts the worker threads now instead of waiting for a later sync point.
                JobHandle.ScheduleBatchedJobs();
            }
        }

        private void AddInternal(Transform transform)
        {
            // Duplicates are kept, and RemoveInternal drops only the first matching entry.
            transforms.Add(transform);
            dirty = true;
        }
        
        private void RemoveInternal(Transform transform)
        {
            transforms.Remove(transform);
            dirty = true;
        }

        public static void Add(Transform transform)
        {
            if (Instance)
                Instance.AddInternal(transform);
        }
        
        public static void Remove(Transform transform)
        {
            if (Instance)
                Instance.RemoveInternal(transform);
        }
    }
}
