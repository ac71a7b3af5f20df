/*
 * Timeline track for visibility clips bound to an AvatarGestureDirector. It creates an
 * AvatarVisibilityMixer and passes on the track's body part and avatar type, so the clips control
 * whether that part of that avatar is shown.
 */
using System;
using Zensatra.Protocol.Proto;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Zensatra.Avatars.Gestures.Timeline
{
  [Serializable]
  [TrackColor(249 / 255.0f, 184 / 255.0f, 29 / 255.0f)]
  [TrackClipType(typeof(AvatarVisibilityClip))]
  [TrackBindingType(typeof(AvatarGestureDirector))]
  public class AvatarVisibilityTrack : TrackAsset
  {
    public GestureAvatarType Type;
    public Zensatra.Protocol.Proto.Avatar.BodyPart BodyPart;

    public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
    {
      var playable = ScriptPlayable<AvatarVisibilityMixer>.Create(graph, inputCount);
      var avatarVisibilityMixer = playable.GetBehaviour();
      avatarVisibilityMixer.BodyPart = BodyPart;
      avatarVisibilityMixer.Type = Type;
      return playable;
    }
  }
}
