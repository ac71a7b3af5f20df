using System;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Zensatra.Avatars.Gestures.Timeline
{
  /// <summary>
  /// Prop transform track. Unlike the avatar tracks, it binds to an AvatarGestureProp, which the
  /// mixer reads on its first frame.
  /// </summary>
  [Serializable]
  [TrackColor(123 / 255.0f, 179 / 255.0f, 35 / 255.0f)]
  [TrackClipType(typeof(TransformClip))]
  [TrackClipType(typeof(ParentConstraintClip))]
  [TrackClipType(typeof(AimConstraintClip))]
  [TrackBindingType(typeof(AvatarGestureProp))]
  public class PropTransformTrack : TrackAsset
  {
    /// <summary>
    /// The mixer needs no settings, since it gets everything from the bound prop.
    /// </summary>
    public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
    {
      var playable = ScriptPlayable<PropTransformMixer>.Create(graph, inputCount);
      var transformMixer = playable.GetBehaviour();
      return playable;
    }
  }
}
