/*
 * Runs a search for nearby avatars that are playing a gesture listed in responses, and asks to
 * play the matching response toward that avatar. The checkForResponse flag gates each search. A
 * failed search clears the flag unless checkContinuously is set, and Reset sets it again.
 */
using UnityEngine;

namespace Zensatra.Avatars.Gestures.Heuristics
{
  [CreateAssetMenu(fileName = "SimpleProximityHeuristic", 
    menuName = "Zensatra/Avatars/Gestures/Heuristics/SimpleProximityHeuristic")]
  public class SimpleProximityHeuristic : AvatarGestureHeuristic
  {
    [Tooltip("How far to search for candidates and their gesture.")]
    [SerializeField]
    private float maxCandidateDistance = 2.0f;
    [Tooltip("Maximum angle from local to candidate.")]
    [SerializeField]
    private float maxCandidateAngle = 30.0f;
    [Tooltip("Should the heuristic do continuous check or just when it is activated.")]
    [SerializeField]
    private bool checkContinuously;

    /// <summary>
    /// Starts true, so the first Execute always searches.
    /// </summary>
    private bool checkForResponse = true;

    /// <summary>
    /// Re-enables the one-shot check after a reset.
    /// </summary>
    public override void Reset()
    {
      base.Reset();
      checkForResponse = true;
    }

    public override HeuristicResult Execute()
    {
      if (checkForResponse)
      {
        Debug.Log("SimpleProximityHeuristic: Proximity count " + Systems.AvatarLODSystem.Proximities.Length);
        if(HeuristicUtils.TryGetCandidate(responses, maxCandidateDistance, maxCandidateAngle,
          out var candidateId, out var gesture, out bool isVRMode))
        {
          // A match leaves checkForResponse unchanged, so the next Execute searches again.
          return HeuristicResult.Play(gesture, candidateId, isVRMode);
        }
        Debug.Log("SimpleProximityHeuristic: No cadidates for " + name);
        // Without continuous checking, a failed search disables further checks until the next
        // Reset.
        checkForResponse = checkContinuously;
      }

      // Also returned while searching is switched off.
      return HeuristicResult.Continue();
    }
  }
}
