/*
 * At Start, turns this object to the camera's horizontal facing, dropping pitch so it stays
 * upright.
 */
using UnityEngine;

namespace Zensatra.UI
{
    public class RotateToViewOnStart : MonoBehaviour
    {
        public Camera AlignmentCamera;
    
        private void Start()
        {
            Vector3 forward = AlignmentCamera.transform.forward;
            forward.y = 0;
            transform.rotation = Quaternion.LookRotation(forward.normalized, Vector3.up);
        }
    }
}
