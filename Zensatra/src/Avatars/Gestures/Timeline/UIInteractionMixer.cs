/*
 * Timeline mixer that turns a VR controller's UI interaction on or off while a gesture plays,
 * acting only when the director's leader is the local avatar. On the first frame with a bound
 * director it records the hand's current interaction as 0 or 1 and whether the leader is local.
 * Each frame it blends clip values by weight with that recorded state and switches interaction on
 * when the result is above zero. Destroying the playable writes the recorded state back.
 */
using Zensatra.Input;
using System;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Zensatra.Avatars.Gestures.Timeline
{
  [Serializable]
  public class UIInteractionMixer : PlayableBehaviour
  {
    public UIInteractionTrack.HandIndex Hand;

    private AvatarGestureDirector director;

    private float cachedState;
    private bool firstFrameProcessed;
    /// <summary>
    /// Captured once, so later leader changes are not seen by this mixer.
    /// </summary>
    private bool leaderIsLocal;

    public override void OnPlayableDestroy(Playable playable)
    {
      if (!leaderIsLocal)
      {
        return;
      }

      SetInteraction(cachedState);
    }

    private float GetInteraction()
    {
      // Without a VRInput instance the hand reads as not interacting.
      if (!VRInput.Instance)
      {
        return 0.0f;
      }

			bool interaction =
				Hand == UIInteractionTrack.HandIndex.Left
				? VRInput.Instance.GetLeftControllerUIInteractionActive()
				: VRInput.Instance.GetRightControllerUIInteractionActive();
			if (!interaction)
			{
				return 0.0f;
			}

			return 1.0f;
		}

    private void SetInteraction(float state)
    {
      if (!VRInput.Instance)
      {
        return;
      }

      // Any positive blend counts as on: a clip with Interactable 0 at weight 0.6 over a cached 1
      // gives 0.4, which keeps interaction enabled.
      var uiInteractable = state > 0.0f;
      if (Hand == UIInteractionTrack.HandIndex.Left)
      {
        VRInput.Instance.SetLeftControllerUIInteractionActive(uiInteractable);
      }
      else
      {
        VRInput.Instance.SetRightControllerUIInteractionActive(uiInteractable);
      }
    }

    public override void ProcessFrame(Playable playable, FrameData info, object playerData)
    {
      if (director == null)
      {
        // The binding is looked up each frame until one appears; first-frame setup waits for it.
        director = playerData as AvatarGestureDirector;
      }

      if (director == null)
      {
        return;
      }

      if (!firstFrameProcessed)
      {
        cachedState = GetInteraction();
        leaderIsLocal = director.Leader == Avatars.Local;
        firstFrameProcessed = true;
      }

      // For a remote leader the controller is left alone, and destroy restores nothing.
      if (!leaderIsLocal)
      {
        return;
      }

      var inputCount = playable.GetInputCount();
      var summedWeight = 0.0f;
      var mixedValue = 0.0f;

      for (var i = 0; i < inputCount; i++)
      {
        var inputWeight = playable.GetInputWeight(i);
        summedWeight += inputWeight;
        // Every input is cast to this behaviour type, so the track must hold only clips that
        // produce it.
        var inputPlayable = (ScriptPlayable<UIInterctionPlayableBehaviour>) playable.GetInput(i);
        var input = inputPlayable.GetBehaviour();
        mixedValue += input.Interactable * inputWeight;
      }

      var restWeight = 1.0f - summedWeight;
      mixedValue += restWeight * cachedState;
      SetInteraction(mixedValue);
    }
  }
}
