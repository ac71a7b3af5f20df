/*
 * Timeline behaviour holding a position and local Euler angles. Rotation builds a quaternion from
 * those angles on every read.
 */
using UnityEngine;
using UnityEngine.Playables;

namespace Zensatra.Avatars.Gestures.Timeline
{
    /// <summary>
    /// Sets position and euler angles.
    /// </summary>
    [System.Serializable]
    public class TransformPlayableBehaviour : PlayableBehaviour
    {
        public Vector3 Position;
        public Vector3 localEulerAngles;
        public Quaternion Rotation => Quaternion.Euler(localEulerAngles);
    }
}
