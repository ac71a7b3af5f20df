/*
 * Timeline track for particle-effect clips bound to an AvatarGestureDirector. On graph creation it
 * builds an AvatarParticleMixer and hands it the track's avatar type and body part, so the effects
 * are tied to that part of that avatar.
 */
using System;
using Zensatra.Protocol.Proto;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Zensatra.Avatars.Gestures.Timeline
{
  [Serializable]
  [TrackColor(194 / 255.0f, 224 / 255.0f, 210 / 255.0f)]
  [TrackClipType(typeof(TriggerParticleEffectClip))]
  [TrackBindingType(typeof(AvatarGestureDirector))]
  public class AvatarParticleTrack : TrackAsset
  {
    public GestureAvatarType Type;
    public Zensatra.Protocol.Proto.Avatar.BodyPart BodyPart;

    public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
    {
      var playable = ScriptPlayable<AvatarParticleMixer>.Create(graph, inputCount);
      var avatarAudioEventMixer = playable.GetBehaviour();
      avatarAudioEventMixer.Type = Type;
      avatarAudioEventMixer.BodyPart = BodyPart;
      return playable;
    }
  }
}
