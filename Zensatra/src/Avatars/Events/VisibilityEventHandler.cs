/*
 * Converts a body part's visibility to and from the protocol VisibilityEvent, treating a missing
 * component or field as visible.
 */
using Zensatra.Protocol.Proto.Avatar;
using Zensatra.Avatars.Behaviours;

namespace Zensatra.Avatars.Events
{
    public class VisibilityEventHandler : EventHandler
    {
        public override bool GetEvent(AvatarBodyPart bodyPart, out Event @event)
        {
            @event = new Event()
            {
                Visibility = new VisibilityEvent()
                {
                    Visible = bodyPart.GetComponent<VisilibityBehaviour>()?.Visible ?? true,
                }
            };
            return true;
        }

        public override void SetEvent(AvatarBodyPart bodyPart, Event @event)
        {
            var behaviour = bodyPart.GetComponent<VisilibityBehaviour>();
            // A null event or a missing Visibility field shows the part rather than leaving it as
            // it was.
            behaviour?.SetVisibility(@event?.Visibility?.Visible ?? true);
        }
    }
}
