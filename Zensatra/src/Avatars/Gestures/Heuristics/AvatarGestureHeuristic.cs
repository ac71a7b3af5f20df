/*
 * Defines the decision a gesture heuristic returns and the abstract asset that heuristics derive
 * from. Each result comes from a static factory that sets Decision and, for Play, the gesture name
 * and optionally a target id and VR flag, with unset fields left at their defaults. The base class
 * turns its serialized gesture assets into a name-to-response lookup during Reset, which
 * subclasses can read. Reset must run before anything relies on responses, because the lookup is
 * null until then.
 */
using UnityEngine;
using UnityEngine.Serialization;
using System.Collections.Generic;

namespace Zensatra.Avatars.Gestures.Heuristics
{
  public struct HeuristicResult
  {
    public enum Result
    {
      Stop,
      Continue,
      Play,
      RemoveHeuristic
    }

    public Result Decision;
    public string Gesture;
    public uint Target;
    public bool TargetIsVR;

    public static HeuristicResult Stop()
    {
      var result = new HeuristicResult();
      result.Decision = Result.Stop;
      return result;
    }

    public static HeuristicResult Continue()
    {
      var result = new HeuristicResult();
      result.Decision = Result.Continue;
      return result;
    }

    /// <summary>
    /// Target stays 0 and TargetIsVR stays false with this overload.
    /// </summary>
    public static HeuristicResult Play(string gesture)
    {
      var result = new HeuristicResult();
      result.Decision = Result.Play;
      result.Gesture = gesture;
      return result;
    }

    public static HeuristicResult Play(string gesture, uint target, bool targetIsVR)
    {
      var result = new HeuristicResult();
      result.Decision = Result.Play;
      result.Gesture = gesture;
      result.Target = target;
      result.TargetIsVR = targetIsVR;
      return result;
    }

    public static HeuristicResult RemoveHeuristic()
    {
      var result = new HeuristicResult();
      result.Decision = Result.RemoveHeuristic;
      return result;
    }
  }

  public abstract class AvatarGestureHeuristic : ScriptableObject
  {
    [FormerlySerializedAs("responses"), SerializeField]
    private AvatarGestureAsset[] responseAssets;

    protected Dictionary<string, string> responses;
    public abstract HeuristicResult Execute();

    public virtual void Reset()
    {
      // Rebuilds when there is no lookup yet, or when it is empty but assets exist to load it
      // from; a populated lookup is kept across later Reset calls.
      if (responses == null || (responses.Count == 0 && responseAssets != null && responseAssets.Length > 0))
      {
        responses = new Dictionary<string, string>();
        for (int i = 0; i < responseAssets.Length; i++)
        {
          // Unity object truthiness skips empty or destroyed slots.
          if (responseAssets[i])
          {
            var info = responseAssets[i].GetInfo();
            // Keyed by gesture name; two assets with the same Name make Dictionary.Add throw, so
            // later assets are not loaded.
            responses.Add(info.Name, info.ResponseTo);
          }
        }
      }
    }
  }
}
