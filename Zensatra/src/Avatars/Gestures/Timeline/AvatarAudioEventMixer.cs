/*
 * Plays an audio event once at the start of each timeline clip on this track, using a chosen body
 * part of the leader or follower avatar as the sound's object. On the first ProcessFrame it finds
 * the target avatar through the director passed as player data, looks up the body part object and
 * sizes one flag per input. Each later frame compares every input's weight with its flag, so a
 * sound fires only on the frame a clip turns active. Local avatars use the input rig's transforms
 * and remote avatars their own body parts, and remote targets prefer the clip's remote event when
 * one is set.
 */
using Zensatra.Audio.Events;
using Zensatra.Input;
using Zensatra.Managers;
using Zensatra.Protocol.Proto;
using UnityEngine;
using UnityEngine.Playables;

namespace Zensatra.Avatars.Gestures.Timeline
{
    [System.Serializable]
    public class AvatarAudioEventMixer : PlayableBehaviour
    {
        /// <summary>
        /// Chooses whether the director's leader or follower is the target avatar.
        /// </summary>
        public GestureAvatarType Type;
        /// <summary>
        /// Body part whose game object is handed to the audio manager with each triggered event.
        /// </summary>
        public Protocol.Proto.Avatar.BodyPart BodyPart;

        /// <summary>
        /// Looked up once in Initialize and not refreshed; stays null when there is no target, no
        /// local rig or an unmapped part, and is then passed on as null.
        /// </summary>
        private GameObject bodyPart;

        private Avatar targetAvatar;
        /// <summary>
        /// True when the target is the local avatar; it decides both where the body part is looked
        /// up and which event name is used.
        /// </summary>
        private bool targetIsLocal;

        /// <summary>
        /// One flag per timeline input, true while that clip was active on the last processed
        /// frame; sized from the input count at initialization.
        /// </summary>
        private bool[] clipStates;

        /// <summary>
        /// Makes Initialize run on the first ProcessFrame, which is the first point where player
        /// data is available.
        /// </summary>
        private bool firstFrameProcessed = false;

        /// <summary>
        /// Returns the game object of the target avatar's configured body part.
        /// </summary>
        private GameObject GetBodyPart()
        {
            GameObject value = null;
            if (targetAvatar == null) return null;


            // The local avatar is driven by the input rig, so its tracked transforms are used
            // rather than the avatar's own body parts.
            if (targetIsLocal)
            {
                var rig = InputManager.Instance.Input;
                if (rig == null) return null;

                // Body parts other than these four leave value null.
                switch (BodyPart)
                {
                    case Protocol.Proto.Avatar.BodyPart.Root:
                        value = rig.Root.gameObject;
                        break;
                    case Protocol.Proto.Avatar.BodyPart.Head:
                        value = rig.Head.gameObject;
                        break;
                    case Protocol.Proto.Avatar.BodyPart.LeftHand:
                        value = rig.LeftHand.gameObject;
                        break;
                    case Protocol.Proto.Avatar.BodyPart.RightHand:
                        value = rig.RightHand.gameObject;
                        break;
                }
            }
            else
            {
                value = targetAvatar.TryGetBodyPart(BodyPart).gameObject;
            }

            return value;
        }

        private void Initialize(Playable playable, object playerData)
        {
            AvatarGestureDirector director = playerData as AvatarGestureDirector;
            // With no director, or no avatar on the chosen side, targetAvatar stays null and every
            // ProcessFrame returns early.
            targetAvatar = Type == GestureAvatarType.Leader ? director?.Leader : director?.Follower;

            targetIsLocal = targetAvatar == Avatars.Local;

            bodyPart = GetBodyPart();

            var inputCount = playable.GetInputCount();
            clipStates = new bool[inputCount];

            firstFrameProcessed = true;
        }

        public override void ProcessFrame(Playable playable, FrameData info, object playerData)
        {
            if (!firstFrameProcessed)
            {
                Initialize(playable, playerData);
            }

            // Initialize is not retried, so a target missing on the first frame disables this
            // mixer for the rest of the playable.
            if (targetAvatar == null) return;

            // Check every clip's weight on the timeline, and trigger corresponding audio if the clip
            // wasn't active on the previous frame, but are active on the current one.
            for (int i = 0; i < clipStates.Length; ++i)
            {

                var weight = playable.GetInputWeight(i);

                if (weight > 0.0f)
                {
                    if (!clipStates[i])
                    {
                        // Inputs are cast to the trigger behaviour type, so every clip on this
                        // track must use it.
                        var behaviourPlayable = (ScriptPlayable<TriggerAudioEventPlayableBehaviour>)playable.GetInput(i);
                        var behaviour = behaviourPlayable.GetBehaviour();

                        // Local targets always play Event; remote targets play RemoteEvent unless
                        // it is null or empty, in which case they fall back to Event.
                        if (targetIsLocal || string.IsNullOrEmpty(behaviour.RemoteEvent))
                        {
                            AudioEventManager.Instance?.TriggerAudio(behaviour.Event, bodyPart);
                        }
                        else
                        {
                            AudioEventManager.Instance?.TriggerAudio(behaviour.RemoteEvent, bodyPart);
                        }

                        // Marking the clip active blocks repeats: with weights 0, 0.5, 1, 1 over
                        // four frames, the sound fires on the second frame only.
                        clipStates[i] = true;
                    }
                    // If the clip is active, break out of the loop, after all only 1 "TriggerAudioEvent" clip can exist @ a point in time
                    break;
                }
                else
                {
                    // Clearing the flag once the weight is zero lets the clip fire again when the
                    // playhead re-enters it.
                    clipStates[i] = false;
                }
            }
        }
    }
}
