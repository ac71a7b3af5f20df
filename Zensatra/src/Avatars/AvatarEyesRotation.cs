/*
 * Rotates both eye transforms to face a world point, and tests whether a point lies inside a cone
 * of EyeRotationLimit degrees around this transform's forward.
 */
using UnityEngine;

namespace Zensatra.Avatars
{
    public class AvatarEyesRotation : MonoBehaviour
    {
        public Transform LeftEye;
        public Transform RightEye;
        [Tooltip("Eye rotation limit in degrees")]
        public float EyeRotationLimit = 30.0f;

        public bool IsWithinAngleLimit(Vector3 target)
        {
            var directionToTarget = (target - transform.position).normalized;
            var angle = Vector3.Angle(directionToTarget, transform.forward);
            var dot = Vector3.Dot(directionToTarget, transform.forward);
            // The dot check also rejects a target at this transform's own position, whose zero
            // direction gives a dot of zero.
            if (!(angle < EyeRotationLimit) || !(dot > 0.0f))
            {
                return false;
            }

            return true;
        }

        void Awake() { }

        public void LookAt(Vector3 target)
        {
            LeftEye.LookAt(target);
            RightEye.LookAt(target);
        }
    }
}
