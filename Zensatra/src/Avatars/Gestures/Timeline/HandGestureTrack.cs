/*
 * Timeline track for hand-gesture clips bound to an AvatarGestureDirector. It creates a
 * HandGestureMixer with the track's avatar type and chosen hand.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Zensatra.Avatars.Gestures.Timeline
{
  [Serializable]
  [TrackColor(38 / 255.0f, 52 / 255.0f, 111 / 255.0f)]
  [TrackClipType(typeof(HandGestureClip))]
  [TrackBindingType(typeof(AvatarGestureDirector))]
  public class HandGestureTrack : TrackAsset
  {
  	/// <summary>
  	/// Which hand the mixer poses; copied into the mixer when the graph is built.
  	/// </summary>
  	public enum HandIndex { Left, Right }

    public GestureAvatarType Type;
    public HandIndex Hand;

    public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
    {
      var playable = ScriptPlayable<HandGestureMixer>.Create(graph, inputCount);
      var handGestureAssetMixer = playable.GetBehaviour();
      handGestureAssetMixer.Type = Type;
      handGestureAssetMixer.Hand = Hand;
      return playable;
    }
  }
}
