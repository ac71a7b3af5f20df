/*
 * Converts a body part's transform to and from the protocol TransformEvent: reading takes the
 * world position and rotation, and applying hands them to the part's TransformBehaviour, which may
 * set them at once or ease toward them.
 */
using Zensatra.Protocol.Proto.Avatar;
using Zensatra.Utils;
using Zensatra.Avatars.Behaviours;

namespace Zensatra.Avatars.Events
{
    public class TransformEventHandler : EventHandler
    {
        public override bool GetEvent(AvatarBodyPart bodyPart, out Event @event)
        {
            // Uses world-space values and always succeeds.
            @event = new Event()
            {
                Transform = new TransformEvent()
                {
                    Position = Conversions.ToVector3(bodyPart.transform.position),
                    Rotation = Conversions.ToVector4(bodyPart.transform.rotation),
                }
            };
            return true;
        }

        public override void SetEvent(AvatarBodyPart bodyPart, Event @event)
        {
            var behaviour = bodyPart.GetComponent<TransformBehaviour>();
            // Position and rotation are applied independently, so an event carrying only one
            // leaves the other target unchanged; a part without a TransformBehaviour ignores the
            // event.
            if(@event?.Transform?.Position != null) { behaviour?.SetPosition(Conversions.ToVector3(@event.Transform?.Position)); }
            if(@event?.Transform?.Rotation != null) { behaviour?.SetRotation(Conversions.ToQuaternion(@event.Transform.Rotation)); }
        }
    }
}
