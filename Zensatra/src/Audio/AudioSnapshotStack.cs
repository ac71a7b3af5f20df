/*
 * Keeps a stack of audio snapshot zones with the newest at index 0 and moves the mixer to
 * whichever zone is on top. Adding a zone transitions to it at once. Removing the top zone returns
 * to the next one, and removing the last zone falls back to the stored scene default.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

namespace Zensatra.Audio
{
    public class AudioSnapshotStack : MonoBehaviour
    {
        public float DefaultSnapshotTransitionDuration = 0.5f;

        private AudioMixerSnapshot DefaultSnapshot;
        private List<AudioSnapshotZone> stack = new List<AudioSnapshotZone>();

        private void SetSnapshot(AudioSnapshotZone snapshot)
        {
            snapshot?.Snapshot?.TransitionTo(snapshot.TransitionDuration);
            // This is overwritten on every switch, so the fallback is the SceneDefault of the zone
            // made active most recently, or null if that zone has none.
            DefaultSnapshot = snapshot?.SceneDefault;
        }

        public void AddSnapshot(AudioSnapshotZone snapshot)
        {
            if (snapshot == null)
            {
                Debug.LogError(message: "Trying to add NULL snapshot!");
                return;
            }

            SetSnapshot(snapshot);
            stack.Insert(index: 0,
                item: snapshot);
        }

        public void RemoveSnapshot(AudioSnapshotZone snapshot)
        {
            int index = stack.IndexOf(snapshot);
            stack.RemoveAt(index);

            if (index == 0 && stack.Count > 0)
            {
                SetSnapshot(stack.ElementAtOrDefault(index: 0));
            }
            else if (stack.Count <= 0 && DefaultSnapshot)
            {
                DefaultSnapshot.TransitionTo(DefaultSnapshotTransitionDuration);
            }
        }
    }
}
