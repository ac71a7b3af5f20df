/*
 * Registers a named teleport target with TeleportMarkersManager while the component is enabled.
 * Awake removes null entries from the list of marker transforms and falls back to the object's own
 * transform. GetTransforms cycles through the markers, so any number of slots can be filled from a
 * few points.
 */
using System.Collections.Generic;
using System.Linq;
using Zensatra.Managers;
using UnityEngine;

namespace Zensatra.Objects
{
    public class TeleportMarker : MonoBehaviour
    {
        public enum TeleportOffset
        {
            Root,
            Head
        }

        [SerializeField] private string name;
        public string Name => name;

        [SerializeField] private List<Transform> markers = new List<Transform>();
        public TeleportOffset Offset;
        public bool RotateOnTeleport;

        private void Awake()
        {
            // Null entries are dropped first, so a list with only empty slots also falls back to
            // this transform.
            markers.RemoveAll(i => i == null);

            if (markers.Count == 0)
            {
                markers = new List<Transform> { transform };
            }
        }

        private void OnEnable()
        {
            TeleportMarkersManager.Add(this);
        }

        private void OnDisable()
        {
            TeleportMarkersManager.Remove(this);
        }

        public Transform GetTransform()
        {
            // The first marker, or null when the list is empty.
            return markers?.FirstOrDefault() ?? null;
        }

        public int Count()
        {
            return markers?.Count ?? 0;
        }

        /// <summary>
        /// Wraps around with modulo. Example: count 5 with two markers gives m0, m1, m0, m1, m0. A
        /// count of 0 returns an empty array.
        /// </summary>
        public Transform[] GetTransforms(int count)
        {
            var retVal = new Transform[count];
            for (var i=0; i<count; ++i)
            {
                retVal[i] = markers[i%markers.Count];
            }
            return retVal;
        }
    }
}
