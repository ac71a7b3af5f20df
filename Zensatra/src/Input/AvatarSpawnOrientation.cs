/*
 * Holds inspector settings for where a spawned avatar faces: an optional target transform, and
 * whether to face its position or follow its z-axis.
 */
using UnityEngine;

namespace Zensatra.Input
{
    // Class for setting up avatar spawn orientation
    public class AvatarSpawnOrientation : MonoBehaviour
    {
        [Tooltip("Optional transform to use for avatar spawn orientation")]
        public Transform targetTransform;

        [Tooltip("Set true to orient towards transform position, false to orient using transform z-axis")]
        public bool orientTowardsPosition = false;

    }
}
