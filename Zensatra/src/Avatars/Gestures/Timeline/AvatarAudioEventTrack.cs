/*
 * Timeline track for audio-event clips bound to an AvatarGestureDirector. When the graph is built
 * it creates an AvatarAudioEventMixer and copies the track's avatar type and body part into it, so
 * the mixer knows which avatar part its clips address.
 */
using System;
using Zensatra.Protocol.Proto;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Zensatra.Avatars.Gestures.Timeline
{
  [Serializable]
  [TrackColor(32 / 255.0f, 36 / 255.0f, 40 / 255.0f)]
  [TrackClipType(typeof(TriggerAudioEventClip))]
  [TrackBindingType(typeof(AvatarGestureDirector))]
  public class AvatarAudioEventTrack : TrackAsset
  {
    public GestureAvatarType Type;
    public Zensatra.Protocol.Proto.Avatar.BodyPart BodyPart;

    public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
    {
      var playable = ScriptPlayable<AvatarAudioEventMixer>.Create(graph, inputCount);
      var avatarAudioEventMixer = playable.GetBehaviour();
      // Set once at graph creation; changing the track later only reaches mixers created
      // afterwards.
      avatarAudioEventMixer.Type = Type;
      avatarAudioEventMixer.BodyPart = BodyPart;
      return playable;
    }
  }
}
