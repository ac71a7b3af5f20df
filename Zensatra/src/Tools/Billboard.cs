using Zensatra.Cameras;
using UnityEngine;

namespace Zensatra.Tools
{
    /// <summary>
    /// Makes object face the camera at all times.
    /// </summary>
    public class Billboard : MonoBehaviour
    {
        /// <summary>
        /// When set, the parent's up is used instead of world up; this needs a parent.
        /// </summary>
        public bool LocalYAxis = false;

        private void Update()
        {
            // Looks from the camera toward the object, so the forward axis points away from the
            // viewer.
            transform.rotation = Quaternion.LookRotation(transform.position - FirstPersonCamera.GetFirstPersonCameraTransform().position,
                LocalYAxis ? transform.parent.up : Vector3.up);
        }
    }
}
