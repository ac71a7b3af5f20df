/*
 * Tags a child object with the body part type that Avatar.Awake uses as its key.
 */
using Zensatra.Protocol.Proto;
using UnityEngine;

namespace Zensatra.Avatars
{
    public class AvatarBodyPart : MonoBehaviour
    {
        public Protocol.Proto.Avatar.BodyPart Type;
    }
}
