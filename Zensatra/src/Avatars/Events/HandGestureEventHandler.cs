/*
 * Reads and applies a body part's hand gesture through its HandGestureBehaviour, falling back to
 * Relaxed whenever the part, the behaviour or the event field is absent.
 */
using Zensatra.Avatars.Behaviours;
using Zensatra.Protocol.Proto;
using UnityEngine;

namespace Zensatra.Avatars.Events
{
    public class HandGestureEventHandler : EventHandler
    {
        public override bool GetEvent(AvatarBodyPart bodyPart, out Zensatra.Protocol.Proto.Avatar.Event @event)
        {
            @event = new Zensatra.Protocol.Proto.Avatar.Event
            {
                HandGesture = new Zensatra.Protocol.Proto.Avatar.HandGestureEvent
                {
                    Gesture = bodyPart?.GetComponent<HandGestureBehaviour>()?.Gesture ?? Zensatra.Protocol.Proto.Avatar.HandGestureEvent.Types.HandGesture.Relaxed
                }
            };
            // Always succeeds, so a part without a gesture behaviour still produces a Relaxed
            // event rather than no event.
            return true;
        }

        public override void SetEvent(AvatarBodyPart bodyPart, Zensatra.Protocol.Proto.Avatar.Event @event)
        {
            if (bodyPart == null) return;
            var handGestureBehaviour = bodyPart.GetComponent<HandGestureBehaviour>();
            // An event without a HandGesture field resets the behaviour to Relaxed instead of
            // leaving it unchanged.
            handGestureBehaviour?.SetGesture(@event?.HandGesture?.Gesture ?? Zensatra.Protocol.Proto.Avatar.HandGestureEvent.Types.HandGesture.Relaxed);
        }
    }
}
