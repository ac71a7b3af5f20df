/*
 * Spawns a particle effect for each timeline clip on this track at a body part of the leader or
 * follower avatar. The first ProcessFrame finds the target avatar, looks up its body part object
 * (from the input rig for the local avatar, from the avatar otherwise) and creates one empty
 * effect slot per input. Each later frame instantiates the clip's effect for every input that has
 * weight and an empty slot. The effect is either parented under the body part with local offsets
 * or placed once in world space from those offsets, and it is set to destroy itself when it stops.
 */
using Zensatra.Input;
using Zensatra.Managers;
using Zensatra.Protocol.Proto;
using UnityEngine;
using UnityEngine.Playables;

namespace Zensatra.Avatars.Gestures.Timeline
{
    [System.Serializable]
    public class AvatarParticleMixer : PlayableBehaviour
    {
        /// <summary>
        /// Chooses whether the director's leader or follower is the target avatar.
        /// </summary>
        public GestureAvatarType Type;
        public Protocol.Proto.Avatar.BodyPart BodyPart;

        /// <summary>
        /// Looked up once in Initialize; both spawn branches read its transform, so effects need it
        /// resolved.
        /// </summary>
        private GameObject bodyPart;

        private Avatar targetAvatar;
        private bool targetIsLocal;

        /// <summary>
        /// One spawned instance per timeline input; a non-null slot blocks respawning for that
        /// input. When the instance destroys itself on stop, Unity's null comparison reports the
        /// slot as empty again, so a clip that still has weight spawns a new one.
        /// </summary>
        private ParticleSystem[] effects;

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
            effects = new ParticleSystem[inputCount];

            firstFrameProcessed = true;
        }

        // Called once per frame for each playable property the PlayableObject is targeting
        public override void ProcessFrame(Playable playable, FrameData info, object playerData)
        {
            if (!firstFrameProcessed)
            {
                Initialize(playable, playerData);
            }

            if (targetAvatar == null) return;

            // Check every effect's weight on the timeline, and spawn the corresponding particle effect if it isn't alive yet.
            // This also prevents particles from spawning more than once if the mixer gets queried again on the same frame.
            for (int i = 0; i < effects.Length; ++i)
            {
                var weight = playable.GetInputWeight(i);

                if (weight > 0.0f && effects[i] == null)
                {
                    // Inputs are cast to the particle trigger behaviour type, so every clip on
                    // this track must use it.
                    var behaviourPlayable = (ScriptPlayable<TriggerParticleEffectPlayableBehaviour>)playable.GetInput(i);
                    var behaviour = behaviourPlayable.GetBehaviour();

                    // Parented effects follow the body part as it moves, with the offsets applied
                    // in its local space.
                    if (behaviour.ParentToTarget)
                    {
                        effects[i] = Object.Instantiate(behaviour.Effect, bodyPart.transform);
                        effects[i].transform.localPosition = behaviour.PositionOffset;
                        effects[i].transform.localRotation = Quaternion.Euler(behaviour.RotationOffset);
                    }
                    else
                    {
                        // Unparented effects take the body part's pose only at spawn time and do
                        // not follow it; the offset is converted through the body part's
                        // transform, so an offset of (0, 0, 0.1) lands 0.1 units along its forward
                        // axis, scaled by the transform.
                        var position = bodyPart.transform.TransformPoint(behaviour.PositionOffset);
                        // The offset rotation is multiplied on the right, so it is applied in the
                        // body part's own frame.
                        var rotation = bodyPart.transform.rotation * Quaternion.Euler(behaviour.RotationOffset);
                        effects[i] = Object.Instantiate(behaviour.Effect, position, rotation);
                    }

                    var main = effects[i].main;
                    // The spawned object removes itself when the system finishes, so the mixer
                    // never has to destroy it.
                    main.stopAction = ParticleSystemStopAction.Destroy;
                    effects[i].Play();
                }
            }
        }
    }
}
