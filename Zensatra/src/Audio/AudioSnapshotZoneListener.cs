/*
 * Connects trigger events to the snapshot stack on the same GameObject. Entering a collider that
 * carries an AudioSnapshotZone pushes that zone and exiting pops it. Colliders without a zone are
 * ignored.
 */
using UnityEngine;

namespace Zensatra.Audio
{
    [RequireComponent(requiredComponent: typeof(AudioSnapshotStack))]
    public class AudioSnapshotZoneListener : MonoBehaviour
    {
        private AudioSnapshotStack stack;

        private void Awake()
        {
            // RequireComponent guarantees that this lookup finds a stack.
            stack = GetComponent<AudioSnapshotStack>();
        }

        private void OnTriggerEnter(Collider other)
        {
            var other2 = other.gameObject.GetComponent<AudioSnapshotZone>();
            if (other2)
            {
                stack.AddSnapshot(other2);
            }
        }

        private void OnTriggerExit(Collider other)
        {
            var other2 = other.gameObject.GetComponent<AudioSnapshotZone>();
            if (other2)
            {
                stack.RemoveSnapshot(other2);
            }
        }
    }
}
