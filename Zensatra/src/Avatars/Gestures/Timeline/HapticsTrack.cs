/*
 * Timeline track for haptics clips bound to an AvatarGestureDirector. It creates a HapticsMixer
 * that knows only which hand it drives, because this track carries no avatar type or body part.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Zensatra.Avatars.Gestures.Timeline
{
  [Serializable]
  [TrackColor(125 / 255.0f, 176 / 255.0f, 165 / 255.0f)]
  [TrackClipType(typeof(HapticsClip))]
  [TrackBindingType(typeof(AvatarGestureDirector))]
  public class HapticsTrack : TrackAsset
  {
  	public enum HandIndex { Left, Right }

    public HandIndex Hand;

    public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
    {
      var playable = ScriptPlayable<HapticsMixer>.Create(graph, inputCount);
      var hapticsMixer = playable.GetBehaviour();
      hapticsMixer.Hand = Hand;
      return playable;
    }
  }
}
