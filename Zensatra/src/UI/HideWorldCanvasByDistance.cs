using System.Collections;
using Zensatra.Avatars;
using Zensatra.Protocol.Proto.Avatar;
using UnityEngine;

namespace Zensatra.UI
{
    /// <summary>
    /// Hides a world canvas when the local avatar is too far away or outside a vertical band around
    /// it.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class HideWorldCanvasByDistance : MonoBehaviour
    {
        /// <summary>
        /// World canvas will be hidden from this distance towards the avatar (max of ~0.7)
        /// </summary>
        public float HideDistance;

        /// <summary>
        /// World canvas won't be visible if the avatar is under the given distance (in m)
        /// </summary>
        public float HideBellowDistance = 1.0f;

        /// <summary>
        /// World canvas won't be visible if avatar is above the given distance (in m)
        /// </summary>
        public float HideAboveDistance = 5.0f;

        private float hideDistSqrd;

        private Transform user;
        private Canvas canvas;

        private IEnumerator Start()
        {
            canvas = GetComponent<Canvas>();
            // Squared once so Update can compare sqrMagnitude without a square root; changing
            // HideDistance later has no effect.
            hideDistSqrd = HideDistance * HideDistance;

            // Waits one frame before looking up the local avatar root; until it is found, Update
            // leaves the canvas as it is.
            yield return new WaitForEndOfFrame();
            user = Avatars.Avatars.TryGetLocalBodyPart(BodyPart.Root)?.transform;
        }

        void Update()
        {
            if (user && canvas)
            {
                // Hidden when farther than HideDistance, more than HideBellowDistance above the
                // canvas, or more than HideAboveDistance below it.
                if ((transform.position - user.position).sqrMagnitude > hideDistSqrd || user.position.y > transform.position.y + HideBellowDistance || user.position.y < transform.position.y - HideAboveDistance)
                    canvas.enabled = false;
                else
                    canvas.enabled = true;
            }
        }
    }
}
