/*
 * Timeline track that moves an avatar body part with transform, parent-constraint or
 * aim-constraint clips, bound to an AvatarGestureDirector. It creates an AvatarTransformMixer
 * carrying the track's body part and avatar type.
 */
using System;
using Zensatra.Protocol.Proto;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Zensatra.Avatars.Gestures.Timeline
{
  [Serializable]
  [TrackColor(233 / 255.0f, 85 / 255.0f, 28 / 255.0f)]
  [TrackClipType(typeof(TransformClip))]
  [TrackClipType(typeof(ParentConstraintClip))]
  [TrackClipType(typeof(AimConstraintClip))]
  [TrackBindingType(typeof(AvatarGestureDirector))]
  public class AvatarTransformTrack : TrackAsset
  {
    public GestureAvatarType Type;
    public Zensatra.Protocol.Proto.Avatar.BodyPart BodyPart;

    /// <summary>
    /// The body part as its underlying enum integer, usable as an index.
    /// </summary>
    public int BodyPartIndex => (int) BodyPart;

    public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
    {
      var playable = ScriptPlayable<AvatarTransformMixer>.Create(graph, inputCount);
      var avatarAudioEventMixer = playable.GetBehaviour();
      avatarAudioEventMixer.BodyPart = BodyPart;
      avatarAudioEventMixer.Type = Type;
      return playable;
    }
  }
}
