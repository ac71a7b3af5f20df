/*
 * Copies a nickname between an IdentityBehaviour and identity events, using an empty string
 * wherever the part, the behaviour or the field is missing.
 */
using Zensatra.Avatars.Behaviours;
using Zensatra.Protocol.Proto;

namespace Zensatra.Avatars.Events
{
    public class IdentityEventHandler : EventHandler
    {
        public override bool GetEvent(AvatarBodyPart bodyPart, out Zensatra.Protocol.Proto.Avatar.Event @event)
        {
            var identityEvent = new Zensatra.Protocol.Proto.Avatar.IdentityEvent
            {
                Nickname = bodyPart?.GetComponent<IdentityBehaviour>()?.Nickname ?? ""
            };
            @event = new Zensatra.Protocol.Proto.Avatar.Event() { Identity = identityEvent };
            // Returns true even when no behaviour exists.
            return true;
        }

        public override void SetEvent(AvatarBodyPart bodyPart, Zensatra.Protocol.Proto.Avatar.Event @event)
        {
            var identityBehaviour = bodyPart?.GetComponent<IdentityBehaviour>();
            // An event lacking Identity clears the nickname to empty rather than keeping the old
            // one.
            identityBehaviour?.SetNickname(@event?.Identity?.Nickname ?? "");
        }
    }
}
