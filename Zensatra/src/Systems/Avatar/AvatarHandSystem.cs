/*
 * Declares the hand-query API for avatars: an enum of hand parts, a per-client record of left and
 * right hand visibility, and a Burst-compiled parallel job over local hand positions, client ids
 * and visibility flags. Static methods take a client id or the local player, a hand given as a
 * BodyPart, and a hand part.
 */
using Zensatra.Avatars;
using Zensatra.Managers;
using Zensatra.Network;
using Zensatra.Protocol;
using Zensatra.Protocol.Proto.Avatar;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Zensatra.Systems.Avatar
{
    [InstantiateOnStart]
    public class AvatarHandSystem : ZensatraManager<AvatarHandSystem>
    {
        //==========
        // Internal types
        //==========

        public enum HandPart
        {
            Wrist, Palm, Knuckle
        }

        public struct AvatarHandData
        {
            public uint ClientId;
            public bool LeftHandVisible;
            public bool RightHandVisible;
        }

        /// <summary>
        /// Burst compiles this job synchronously, so the compiled version is ready on first use
        /// instead of the job running non-compiled meanwhile.
        /// </summary>
        [BurstCompile(CompileSynchronously = true)]
        public struct SystemJob : IJobParallelFor
        {
            /// <summary>
            /// Every input array is marked read-only, so parallel Execute calls may share them
            /// safely under the job safety checks.
            /// </summary>
            [ReadOnly]
            public NativeArray<float3> localLeftHandPositions;
            [ReadOnly]
            public NativeArray<float3> localRightHandPositions;
            [ReadOnly]
            public NativeArray<uint> clients;
            [ReadOnly]
            public NativeArray<bool> visible;

            public void Execute(int index)
            {

            }
        }


        //==========
        // Public static functions
        //==========
        public static float DistanceToLocal(uint remoteId, BodyPart hand, HandPart handPart)
        {
            return 0;
        }

        public static float LocalVelocity(BodyPart hand, HandPart handPart)
        {
            return 0;
        }

        public static bool IsVisible(uint clientId, BodyPart hand, HandPart handPart)
        {
            return false;
        }

        public static Vector3 Angle(uint clientId, BodyPart hand, HandPart handPart)
        {
            return Vector3.zero;
        }
    }
}
