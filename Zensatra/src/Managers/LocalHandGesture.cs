/*
 * Collects per-frame gesture requests for the left and right hands, resolves competing requests by
 * priority, and publishes the winner once per frame. Callers use TrySetLocalHandGesture to write
 * into the static pending arrays, which all callers share. LateUpdate then compares the pending
 * gesture with the published one. On a change it sends an avatar local event and invokes that
 * hand's Action. It then resets the pending slot to Open at None priority, so a gesture must be
 * requested again every frame to stay in place.
 */
using System;
using Zensatra.Avatars;
using Zensatra.Protocol.Proto.Avatar;

namespace Zensatra.Managers
{
    [InstantiateOnStart]
    public class LocalHandGesture : ZensatraManager<LocalHandGesture>
    {
        private const int LEFT_CONTROLLER_ID = 0;
        private const int RIGHT_CONTROLLER_ID = 1;
        /// <summary>
        /// Gesture last published for each hand, with index 0 for the left and 1 for the right;
        /// GetHandGesture reads from here.
        /// </summary>
        private static HandGestureEvent.Types.HandGesture[] handGesture = {
            HandGestureEvent.Types.HandGesture.Open,
            HandGestureEvent.Types.HandGesture.Open
        };
        /// <summary>
        /// Pending gesture for the current frame; TrySetLocalHandGestureInternal writes it and
        /// LateUpdate consumes and resets it.
        /// </summary>
        private static HandGestureEvent.Types.HandGesture[] handGestureNext = {
            HandGestureEvent.Types.HandGesture.Open,
            HandGestureEvent.Types.HandGesture.Open
        };
        /// <summary>
        /// Priority of each pending request; because it is reset every frame, priorities only
        /// compete within one frame.
        /// </summary>
        private static HandGesturePriority[] priority = {
            HandGesturePriority.None,
            HandGesturePriority.None
        };
        private const HandGestureEvent.Types.HandGesture DEFAULT_GESTURE = HandGestureEvent.Types.HandGesture.Open;

        public static Action<HandGestureEvent.Types.HandGesture> LeftHandGestureSet, RightHandGestureSet;
        
        /// <summary>
        /// Unity runs LateUpdate after every Update, so requests made during Update in the same
        /// frame are already pending here.
        /// </summary>
        private void LateUpdate()
        {
            if (handGesture[LEFT_CONTROLLER_ID] != handGestureNext[LEFT_CONTROLLER_ID])
            {
                handGesture[LEFT_CONTROLLER_ID] = handGestureNext[LEFT_CONTROLLER_ID];
                SetHandGestureEventInternal(handGesture[LEFT_CONTROLLER_ID], BodyPart.LeftHand);
                LeftHandGestureSet?.Invoke(handGesture[LEFT_CONTROLLER_ID]);
            }
            
            if (handGesture[RIGHT_CONTROLLER_ID] != handGestureNext[RIGHT_CONTROLLER_ID])
            {
                handGesture[RIGHT_CONTROLLER_ID] = handGestureNext[RIGHT_CONTROLLER_ID];
                SetHandGestureEventInternal(handGesture[RIGHT_CONTROLLER_ID], BodyPart.RightHand);
                RightHandGestureSet?.Invoke(handGesture[RIGHT_CONTROLLER_ID]);
            }

            // With this reset, a gesture that is not re-requested becomes a change back to Open on
            // the next frame. For example, if Fist is requested on frames 1 and 2 but not on frame
            // 3, Fist is published on frame 1, nothing on frame 2 and Open on frame 3.
            handGestureNext[LEFT_CONTROLLER_ID] = DEFAULT_GESTURE;
            priority[LEFT_CONTROLLER_ID] = HandGesturePriority.None;
            handGestureNext[RIGHT_CONTROLLER_ID] = DEFAULT_GESTURE;
            priority[RIGHT_CONTROLLER_ID] = HandGesturePriority.None;
        }

        private static void SetHandGestureEventInternal(HandGestureEvent.Types.HandGesture gesture, BodyPart bodyPart)
        {
            // Wraps the gesture in a HandGestureEvent inside an Event message and hands it to the
            // avatar system as a Handgesture event for that body part.
            Avatars.Avatars.SetLocalEvent(
                EventType.Handgesture, 
                bodyPart, 
                new Protocol.Proto.Avatar.Event{
                    HandGesture = new HandGestureEvent
                    {
                        Gesture = gesture
                    }
                });
        }
        
        /// <summary>
        /// Passes the gesture event to the provided hand's next cycle gesture value only if the event has
        /// a higher priority than the current priority for that hand. This allows us to have overlapping
        /// systems that are affecting the same hands without canceling each other out.
        /// </summary>
        private static bool TrySetLocalHandGestureInternal(HandGestureEvent.Types.HandGesture gesture, int index, HandGesturePriority prio)
        {
            // A request equal to the pending gesture succeeds and keeps the higher of the two priorities.
            if (handGestureNext[index] == gesture)
            {
                if (priority[index] < prio)
                    priority[index] = prio;
                return true;
            }
            
            // Only a strictly higher pending priority rejects the request, so an equal priority
            // overwrites. For example, if Fist is pending, a Point request at a lower level
            // returns false, while one at the same or a higher level replaces Fist; at None versus
            // None the last caller in the frame wins.
            if (priority[index] > prio)
                return false;
                    
            handGestureNext[index] = gesture;
            priority[index] = prio;
            return true;
            
        }
        
        /// <summary>
        /// true maps to the left slot and false to the right slot.
        /// </summary>
        public static bool TrySetLocalHandGesture(HandGestureEvent.Types.HandGesture gesture, bool isLeftHand, HandGesturePriority prio = HandGesturePriority.None)
        {
            return TrySetLocalHandGestureInternal(gesture, isLeftHand ? LEFT_CONTROLLER_ID : RIGHT_CONTROLLER_ID, prio);
        }

        public static bool TrySetLocalHandGesture(HandGestureEvent.Types.HandGesture gesture, BodyPart bodyPart, HandGesturePriority prio = HandGesturePriority.None)
        {
            // Any body part other than the two hands is rejected with false and nothing is
            // recorded.
            if (bodyPart is not (BodyPart.LeftHand or BodyPart.RightHand))
                return false;
            
            return TrySetLocalHandGestureInternal(gesture, bodyPart == BodyPart.LeftHand ? LEFT_CONTROLLER_ID : RIGHT_CONTROLLER_ID, prio);
        }

        /// <summary>
        /// Returns the published gesture, not the pending one, so it lags a request made this frame
        /// until LateUpdate runs.
        /// </summary>
        public static HandGestureEvent.Types.HandGesture GetHandGesture(bool leftHand)
        {
            return handGesture[leftHand ? LEFT_CONTROLLER_ID : RIGHT_CONTROLLER_ID];
        }
        
        public static HandGestureEvent.Types.HandGesture GetHandGesture(BodyPart bodyPart)
        {
            // Non-hand body parts report Open rather than failing.
            if (bodyPart is not (BodyPart.LeftHand or BodyPart.RightHand))
                return DEFAULT_GESTURE;
            
            return handGesture[bodyPart == BodyPart.LeftHand ? LEFT_CONTROLLER_ID : RIGHT_CONTROLLER_ID];
        }
    }
}
