/*
 * Component holding a world Y value, ConstrainedHeight, serialized under its former name.
 */
using Zensatra.Managers;
using UnityEngine;
using UnityEngine.Serialization;

namespace Zensatra.Input
{
    public class WorldYConstraint : MonoBehaviour
    {
        [Tooltip("World Y coordinate to constrain to")]
        [FormerlySerializedAs("constrainedHeight")] public float ConstrainedHeight;
    }
}
