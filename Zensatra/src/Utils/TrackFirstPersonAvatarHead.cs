/*
 * Every LateUpdate, sets this transform's position and rotation to the AvatarIKSystem producer
 * entries at headIndex.
 */
using Zensatra.Systems;
using UnityEngine;

namespace Zensatra.Utils
{
    public class TrackFirstPersonAvatarHead : MonoBehaviour
    {
        const int headIndex = 1;

        void LateUpdate()
        {
            transform.SetPositionAndRotation(
                AvatarIKSystem.ProducerPositions[headIndex],
                AvatarIKSystem.ProducerRotations[headIndex]);
        }
    }
}
