/*
 * Composite heuristic that asks its child heuristics in list order and returns the first Play
 * result, otherwise Continue. Reset rebuilds the base lookup, resets every child and may schedule
 * an activation time, and Execute does nothing before that time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zensatra.Avatars.Gestures.Heuristics
{
  [CreateAssetMenu(fileName = "HeuristicList", menuName = "Zensatra/Avatars/Gestures/Heuristics/HeuristicList")]
  public class HeuristicList : AvatarGestureHeuristic
  {
    [SerializeField]
    private List<AvatarGestureHeuristic> heuristics = new List<AvatarGestureHeuristic>();

    [SerializeField, Tooltip("Delay between reset and activating any heuristics.")]
    private float delayAfterReset;

    /// <summary>
    /// Time.time after which children run; stays 0, meaning no delay, until a Reset with a positive
    /// delay sets it.
    /// </summary>
    private float activationTime;

    public override void Reset()
    {
      base.Reset();
      heuristics.ForEach(h => h.Reset());
      if (delayAfterReset > 0.0f)
      {
        // Example: Reset at Time.time 10 with delay 2 gives 12, so Execute at 11.5 returns
        // Continue and Execute at 12.1 asks the children.
        activationTime = Time.time + delayAfterReset;
      }
    }

    public override HeuristicResult Execute()
    {
      if (activationTime <= 0.0f || Time.time > activationTime)
      {
        for (var i = 0; i < heuristics.Count; i++)
        {
          var result = heuristics[i].Execute();
          // Stop, Continue and RemoveHeuristic all move on to the next child; only Play ends the
          // loop.
          switch (result.Decision)
          {
            case HeuristicResult.Result.Play:
              return result;
            case HeuristicResult.Result.Stop:
            case HeuristicResult.Result.Continue:
            case HeuristicResult.Result.RemoveHeuristic:
            default:
              break;
          }
        }
      }

      // Reached while still in the delay or when no child chose Play.
      return HeuristicResult.Continue();
    }
  }
}
