/*
 * A data-only component describing one zone: the mixer snapshot to enter, the scene fallback
 * snapshot handed to the stack, and the transition time in seconds.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Serialization;

namespace Zensatra.Audio
{
    public class AudioSnapshotZone : MonoBehaviour
    {
        public AudioMixerSnapshot Snapshot;

        [FormerlySerializedAs("Default")]
        [Tooltip("The default snapshot for this scene, given to the stack and used if there are no other snapshots available.")]
        public AudioMixerSnapshot SceneDefault;

        public float TransitionDuration = 0.5f;
    }
}
