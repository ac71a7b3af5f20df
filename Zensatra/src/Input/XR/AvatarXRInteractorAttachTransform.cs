/*
 * Tags a transform inside the avatar as an attach point for one body part;
 * XRInteractorAttachController searches these by BodyPart and Type and prefers a Tool point over
 * an Avatar point.
 */
using UnityEngine;
using Zensatra.Protocol.Proto.Avatar;

namespace Zensatra.Input.XR
{
    public class AvatarXRInteractorAttachTransform : MonoBehaviour
    {
        // The body part this transform belongs to
        [SerializeField]
        private BodyPart bodyPart;
        public BodyPart BodyPart { get { return bodyPart; } }

        public enum AttachType { None, Avatar, Tool }
        // What type of asset is this?
        [Tooltip("What type of AttachTranform this is? This affect whether it can be overriden, see XRInteractorATtachController for more information.")]
        [SerializeField]
        private AttachType type = AttachType.Avatar;
        public AttachType Type { get { return type; } }
    }
}
