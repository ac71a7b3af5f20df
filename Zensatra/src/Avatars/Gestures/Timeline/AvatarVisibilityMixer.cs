/*
 * Controls whether a body part of the leader or follower avatar is shown, driven by timeline clips
 * on this track. The first ProcessFrame finds the target avatar, records its current visibility as
 * 1 or 0 and works out whether a VR target opts out of overrides. Each later frame blends clip
 * visibility values by weight, gives the leftover weight to the recorded value and sends a
 * visibility event to the avatar. OnPlayableDestroy sends the recorded value back.
 */
using Zensatra.Managers;
using UnityEngine;
using UnityEngine.Playables;
using Proto = Zensatra.Protocol.Proto;

namespace Zensatra.Avatars.Gestures.Timeline
{
    [System.Serializable]
    public class AvatarVisibilityMixer : PlayableBehaviour
    {
        public GestureAvatarType Type;
        public Proto.Avatar.BodyPart BodyPart;

        /// <summary>
        /// 1 or 0, read from the body part's visibility component at initialization; it fills the
        /// weight not taken by clips and is restored on destroy.
        /// </summary>
        private float cachedVisibility;

        private Avatar targetAvatar;
        private bool targetIsLocal;
        private bool isVRMode;
        /// <summary>
        /// Set for any VR target, leader or follower, whose side is excluded by the director's
        /// override mode; ProcessFrame then sends nothing.
        /// </summary>
        private bool doNotOverride;

        private bool firstFrameProcessed = false;

        private void Initialize(object playerData)
        {
            AvatarGestureDirector director = playerData as AvatarGestureDirector;
            targetAvatar = Type == GestureAvatarType.Leader ? director?.Leader : director?.Follower;

            targetIsLocal = targetAvatar == Avatars.Local;
            isVRMode = Type == GestureAvatarType.Leader ? director.LeaderIsVRMode : director.FollowerIsVRMode;

            if (targetAvatar != null)
            {
                cachedVisibility = targetAvatar.TryGetBodyPart(BodyPart).GetComponent<Behaviours.VisilibityBehaviour>().Visible ? 1.0f : 0.0f;

                if (isVRMode)
                {
                    if (director.VROverrideMode == GestureVROverrideFlags.Never ||
                        (targetIsLocal && (director.VROverrideMode & GestureVROverrideFlags.Local) != GestureVROverrideFlags.Local) ||
                        (!targetIsLocal && (director.VROverrideMode & GestureVROverrideFlags.Remote) != GestureVROverrideFlags.Remote)
                    )
                    {
                        doNotOverride = true;
                    }
                }
            }

            firstFrameProcessed = true;
        }

        public override void OnPlayableDestroy(Playable playable)
        {
            // Sent even when doNotOverride is set; with no target the null-conditional call does
            // nothing.
            SetVisibility(cachedVisibility);
        }

        private void SetVisibility(float visibility)
        {
            // The blended value becomes a flag at 0.5: a visible clip at weight 0.4 over a hidden
            // recorded state gives 0.4 and stays hidden, while at weight 0.6 it shows.
            targetAvatar?.SetEvent(
                Proto.Avatar.EventType.Visibility,
                BodyPart,
                new Proto.Avatar.Event
                {
                    Visibility = new Proto.Avatar.VisibilityEvent
                    {
                        Visible = visibility > 0.5f
                    }
                },
                !targetIsLocal,
                true
            );
        }

        // Called once per frame for each playable property the PlayableObject is targeting
        public override void ProcessFrame(Playable playable, FrameData info, object playerData)
        {
            if (!firstFrameProcessed)
            {
                Initialize(playerData);
            }

            if (targetAvatar == null)
            {
                return;
            }

            if (doNotOverride)
            {
                return;
            }

            var inputCount = playable.GetInputCount();
            var totalWeight = 0.0f;
            var accumulatedVisibility = 0.0f;

            for (var i = 0; i < inputCount; ++i)
            {
                var weight = playable.GetInputWeight(i);
                totalWeight += weight;

                // Every input is cast to the visibility behaviour type, so each clip on this track
                // must use it.
                var behaviourPlayable = (ScriptPlayable<AvatarVisibilityPlayableBehaviour>)playable.GetInput(i);
                var behaviour = behaviourPlayable.GetBehaviour();

                var t = behaviourPlayable.GetTime() / behaviourPlayable.GetDuration();

                accumulatedVisibility += weight * behaviour.Visibility;
            }

            // With no active clip, the recorded visibility gets the full weight and is sent again
            // on every frame.
            var cachedWeight = 1.0f - totalWeight;
            accumulatedVisibility += cachedWeight * cachedVisibility;

            SetVisibility(accumulatedVisibility);
        }
    }
}
