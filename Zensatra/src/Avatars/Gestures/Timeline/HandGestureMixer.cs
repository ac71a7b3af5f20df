/*
 * Sets the hand gesture of one hand of the leader or follower avatar from timeline clips. On the
 * first frame it maps the track's hand to a body part, finds the target avatar and records its
 * current gesture, replacing None with Open. Each frame applies the gesture of the first input
 * that has weight, and OnPlayableDestroy applies the recorded gesture again. Remote avatars
 * receive a hand gesture event, while the local avatar goes through the local hand gesture manager
 * with gesture priority.
 */
using Zensatra.Managers;
using Proto = Zensatra.Protocol.Proto;
using UnityEngine;
using UnityEngine.Playables;

namespace Zensatra.Avatars.Gestures.Timeline
{
    [System.Serializable]
    public class HandGestureMixer : PlayableBehaviour
    {
        public GestureAvatarType Type;
        public HandGestureTrack.HandIndex Hand;

        /// <summary>
        /// Gesture to restore on destroy; it is never None after Initialize.
        /// </summary>
        private Proto.Avatar.HandGestureEvent.Types.HandGesture cachedGesture;
        private Proto.Avatar.BodyPart bodyPart;

        private Avatar targetAvatar;
        private bool targetIsLocal;

        private bool firstFrameProcessed = false;

        /// <summary>
        /// Any hand value other than Left maps to the right hand.
        /// </summary>
        private Proto.Avatar.BodyPart GetBodyPart()
        {
            if (Hand == HandGestureTrack.HandIndex.Left)
            {
                return Proto.Avatar.BodyPart.LeftHand;
            }

            return Proto.Avatar.BodyPart.RightHand;
        }

        private void Initialize(object playerData)
        {
            AvatarGestureDirector director = playerData as AvatarGestureDirector;
            targetAvatar = Type == GestureAvatarType.Leader ? director?.Leader : director?.Follower;

            targetIsLocal = targetAvatar == Avatars.Local;
            bodyPart = GetBodyPart();

            if (targetAvatar != null)
            {
                cachedGesture = targetAvatar.TryGetBodyPart(bodyPart).GetComponent<Behaviours.HandGestureBehaviour>().Gesture;
            }

            // Never cache `None` as the gesture of a hand to avoid the hand enter "un-existence" after playing back a timeline
            if (cachedGesture == Proto.Avatar.HandGestureEvent.Types.HandGesture.None)
            {
                cachedGesture = Proto.Avatar.HandGestureEvent.Types.HandGesture.Open;
            }

            firstFrameProcessed = true;
        }

        public override void OnPlayableDestroy(Playable playable)
        {
            SetHandGesture(cachedGesture, bodyPart);
        }

        /// <summary>
        /// Remote targets get an event through SetEvent, which does nothing when no target was
        /// found; the local avatar goes through the local hand gesture manager.
        /// </summary>
        private void SetHandGesture(Proto.Avatar.HandGestureEvent.Types.HandGesture gesture, Proto.Avatar.BodyPart bodyPart)
        {
            if (!targetIsLocal)
            {
                targetAvatar?.SetEvent(
                    Protocol.Proto.Avatar.EventType.Handgesture,
                    bodyPart,
                    new Protocol.Proto.Avatar.Event
                    {
                        HandGesture = new Protocol.Proto.Avatar.HandGestureEvent()
                        {
                            Gesture = gesture
                        }
                    },
                    true,
                    true
                );
            }
            else
            {
                // Local Avatar: Set avatar's animator override flags via singleton system
                Managers.LocalHandGesture.TrySetLocalHandGesture(gesture, bodyPart, HandGesturePriority.Gesture);
            }
        }

        // Called once per frame for each playable property the PlayableObject is targeting
        public override void ProcessFrame(Playable playable, FrameData info, object playerData)
        {
            if (!firstFrameProcessed)
            {
                Initialize(playerData);
            }

            // Initialize is not retried, so a target missing on the first frame disables this
            // mixer for the rest of the playable.
            if (targetAvatar == null)
            {
                return;
            }

            var inputCount = playable.GetInputCount();

            // Only the first input with weight counts and overlapping clips are not blended; with
            // no active clip nothing is sent, so the last gesture stays in place.
            for (var i = 0; i < inputCount; ++i)
            {
                var weight = playable.GetInputWeight(i);
                if (weight > 0.0f)
                {
                    // Inputs are cast to the hand gesture behaviour type, so every clip on this
                    // track must use it.
                    var behaviourPlayable = (ScriptPlayable<HandGesturePlayableBehaviour>)playable.GetInput(i);
                    var behaviour = behaviourPlayable.GetBehaviour();

                    // Sent on every frame the clip has weight, not only when it starts.
                    SetHandGesture(behaviour.Gesture, bodyPart);

                    break;
                }
            }
        }
    }
}
