using Zensatra.Protocol.Proto;
using UnityEngine;
using Transform = UnityEngine.Transform;

namespace Zensatra.Avatars
{
    public class AttachToBodyPart : MonoBehaviour
    {
        public Zensatra.Protocol.Proto.Avatar.BodyPart AttachTo;
        
        //Root joint of *this* object, used to align it when attaching it to avatar
        public Transform RootJoint;
    }
}
