/*
 * Base contract for per-type avatar event handlers: GetEvent builds an event from a body part, and
 * SetEvent applies one.
 */
using Zensatra.Protocol.Proto;
using UnityEngine;

namespace Zensatra.Avatars.Events
{
    public abstract class EventHandler
    {
        public abstract bool GetEvent(AvatarBodyPart bodyPart, out Zensatra.Protocol.Proto.Avatar.Event @event);
        public abstract void SetEvent(AvatarBodyPart bodyPart, Zensatra.Protocol.Proto.Avatar.Event @event);
    }
}
