/*
 * Timeline track for UI-interaction clips bound to an AvatarGestureDirector. It creates a
 * UIInteractionMixer and passes it the track's hand, which selects the left or right controller
 * the mixer toggles.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Zensatra.Avatars.Gestures.Timeline
{
  [Serializable]
  [TrackColor(1f, 1f, 1f)]
  [TrackClipType(typeof(UIInteractionClip))]
  [TrackBindingType(typeof(AvatarGestureDirector))]
  public class UIInteractionTrack : TrackAsset
  {
  	public enum HandIndex { Left, Right }

    public HandIndex Hand;

    public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
    {
      var playable = ScriptPlayable<UIInteractionMixer>.Create(graph, inputCount);
      var mixer = playable.GetBehaviour();
      mixer.Hand = Hand;
      return playable;
    }
  }
}
