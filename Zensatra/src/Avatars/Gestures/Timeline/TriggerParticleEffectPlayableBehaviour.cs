/*
 * Timeline behaviour that only stores a particle system, position and rotation offsets, and a
 * parent-to-target flag, defaulting to none, zero and false.
 */
using UnityEngine;
using UnityEngine.Playables;

namespace Zensatra.Avatars.Gestures.Timeline
{
    /// <summary>
    /// Plays a particle effect.
    /// </summary>
    [System.Serializable]
    public class TriggerParticleEffectPlayableBehaviour : PlayableBehaviour
    {
        public ParticleSystem Effect = null;
        public Vector3 PositionOffset = Vector3.zero;
        public Vector3 RotationOffset = Vector3.zero;
        public bool ParentToTarget = false;
    }
}
