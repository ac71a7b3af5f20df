/*
 * Makes this object track a body part of the local avatar in LateUpdate, copying its position and
 * either its full rotation or only its yaw. The body part is looked up lazily and the lookup is
 * retried every frame until it succeeds.
 */
using UnityEngine;
using Zensatra.Cameras;
using Zensatra.Protocol.Proto;
using Transform = UnityEngine.Transform;

namespace Zensatra.Avatars.Utils
{
    public class FollowAvatarTransform : MonoBehaviour
    {
        public Protocol.Proto.Avatar.BodyPart bodyPart;

        [Tooltip("Follow BodyPart position?")]
        [SerializeField]
        private bool position = true;

        [Tooltip("Follow BodyPart rotation?")]
        [SerializeField]
        private bool rotation = true;

        [Tooltip("Copy BodyPart rotation in Start")]
        [SerializeField]
        private bool copyFirstPersonRotationAtStart = false;

        [Tooltip("Follow only BodyPart's Y-axis rotation?")]
        [SerializeField]
        private bool onlyYRotation = false;

        private Transform bodyPartTransform;

        private void Start()
        {
            if(!bodyPartTransform) {
                bodyPartTransform = Avatars.TryGetLocalBodyPart(bodyPart)?.transform;
            }

            // The yaw comes from the first person camera, not from the body part, and it is copied
            // only if the body part was already found in Start.
            if(bodyPartTransform && copyFirstPersonRotationAtStart) {
                transform.rotation = Quaternion.Euler(transform.rotation.eulerAngles.x, FirstPersonCamera.GetFirstPersonCameraTransform().rotation.eulerAngles.y, transform.rotation.eulerAngles.z);
            }
        }

        private void LateUpdate()
        {
            if(!bodyPartTransform) {
                bodyPartTransform = Avatars.TryGetLocalBodyPart(bodyPart)?.transform;
            }

            if(bodyPartTransform) {
                transform.position = position ? bodyPartTransform.position : transform.position;
                // onlyYRotation matters only when rotation is false; in that case pitch and roll
                // stay this object's own and only yaw follows the body part.
                transform.rotation = rotation ? bodyPartTransform.rotation : onlyYRotation ? Quaternion.Euler(transform.rotation.eulerAngles.x, bodyPartTransform.rotation.eulerAngles.y, transform.rotation.eulerAngles.z) : transform.rotation;
            }
        }
    }
}
