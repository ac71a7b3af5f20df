/*
 * Static helpers for gesture heuristics. TryGetCandidate walks the AvatarLODSystem proximity list
 * and returns the first avatar that is within distance and angle and is playing a gesture listed
 * as a trigger in the response table. The remaining methods answer per-hand questions for the
 * local player: whether the hand is visible, which VR controller inputs are held, and whether the
 * hand's tool reports a grabbable object. Each per-hand method picks left or right from its bool
 * argument.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.Avatars.Gestures.Heuristics
{
  public static class HeuristicUtils
  {
    /// <summary>
    /// In gestureResponses, each key is the response gesture to play and its value is the gesture
    /// that triggers it.
    /// </summary>
    public static bool TryGetCandidate(IDictionary<string, string> gestureResponses, float maxDistance, float maxAngle,
      out uint clientId, out string responseGesture, out bool isVRMode)
    {
      // The outputs are reset first, so they hold 0, null and false whenever the method returns
      // false.
      clientId = 0;
      responseGesture = null;
      isVRMode = false;

      // Stops at the first entry beyond maxDistance, which relies on Proximities being sorted
      // nearest first.
      foreach (var lodData in Systems.AvatarLODSystem.Proximities)
      {
        var candidateId = lodData.clientId;
        // The test is strictly greater, so a candidate exactly at maxDistance is still considered.
        if (lodData.distanceToLocal > maxDistance)
        {
          Debug.Log($"HeuristicUtils::TryGetCandidate: Early out due to exceeded " +
                    $"proximity {lodData.distanceToLocal}, max distance {maxDistance}");
          return false;
        }

        // An angle that is too wide skips only this candidate; candidates farther down the list
        // are still checked.
        if (lodData.angleToLocal > maxAngle)
        {
          Debug.Log($"HeuristicUtils::TryGetCandidate: CandidateId {candidateId}, " +
                    $"exeeded angle {lodData.angleToLocal} > {maxAngle}");
          continue;
        }

        // isVr comes from the candidate's playing gesture and is only passed out when a response
        // matches.
        if (!Systems.Avatar.AvatarGestureSystem.TryGetPlayingGesture(candidateId, out var playingGesture, out bool isVr))
        {
          Debug.Log($"HeuristicUtils::TryGetCandidate: CandidateId {candidateId} not playing gesture");
          continue;
        }

        // Returns the first response whose trigger matches the playing gesture. Dictionary order
        // decides which one wins if several match.
        foreach (var checkResponse in gestureResponses)
        {
          // A match needs the trigger to equal the playing gesture; the key, not the value, is
          // returned as the response.
          if (checkResponse.Value.Equals(playingGesture))
          {
            clientId = candidateId;
            responseGesture = checkResponse.Key;
            isVRMode = isVr;
            return true;
          }
        }
      }

      // Reached when the list is empty or every candidate within range was skipped.
      return false;
    }

    public static bool IsHandVisible(bool isLeftHand)
    {
      return isLeftHand ?
        Systems.AvatarLODSystem.LocalLeftHandVisible :
        Systems.AvatarLODSystem.LocalRightHandVisible;
    }

    public static bool AnyVRControllerButton(bool isLeftHand)
    {
      var controllerInput = isLeftHand ? Input.VRInput.LeftControllerEvents : Input.VRInput.RightControllerEvents;

      // True as soon as any one of the six inputs is held.
      return controllerInput.Trigger
      || controllerInput.Grip
      || controllerInput.Thumb
      || controllerInput.Button1
      || controllerInput.Button2
      || controllerInput.MenuButton;
    }

    public static bool IsVRControllerInFist(bool isLeftHand)
    {
      var controllerInput = isLeftHand ? Input.VRInput.LeftControllerEvents : Input.VRInput.RightControllerEvents;

      // A fist requires both the trigger and the grip to be held.
      return controllerInput.Trigger && controllerInput.Grip;
    }

    public static bool GrabbableObjectNearby(bool isLeftHand)
    {
      // With no VRTools instance there are no tools to ask, so nothing counts as grabbable.
      if (Zensatra.Tools.VRTools.Instance == null)
      {
        return false;
      }

      // Tools that are not DefaultTool count as having nothing grabbable.
      var tool = (isLeftHand ? Zensatra.Tools.VRTools.Instance.LeftTool : Zensatra.Tools.VRTools.Instance.RightTool) as Zensatra.Tools.DefaultTool;
      if (tool == null)
      {
        return false;
      }

      return tool.GrabbableObjectNearby();
    }
  }
}
