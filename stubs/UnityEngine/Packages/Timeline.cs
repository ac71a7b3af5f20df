// Stand-in for Unity's Playables module and Timeline package (UnityEngine.Playables, UnityEngine.Timeline), from this program's calls only.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum DirectorWrapMode { Hold, Loop, None }
    public enum PlayState { Paused, Playing }
    public interface IPlayableBehaviour { }
    public struct FrameData { }
    public struct PlayableGraph { }
    public struct Playable { }
    public struct ScriptPlayable<T> where T : class, IPlayableBehaviour, new() { }
    public abstract class PlayableBehaviour : IPlayableBehaviour { }
    public abstract class PlayableAsset : ScriptableObject { }
    public class PlayableDirector : Behaviour { }
}

namespace UnityEngine.Timeline
{
    using UnityEngine.Playables;
    [Flags] public enum ClipCaps { None = 0, Looping = 1, Extrapolation = 2, ClipIn = 4, SpeedMultiplier = 8, Blending = 16, All = 31 }
    public interface ITimelineClipAsset { ClipCaps clipCaps { get; } }
    [AttributeUsage(AttributeTargets.Class)] public class TrackColorAttribute : Attribute { public TrackColorAttribute(float r, float g, float b) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public class TrackClipTypeAttribute : Attribute { public TrackClipTypeAttribute(Type clipClass) { } }
    [AttributeUsage(AttributeTargets.Class)] public class TrackBindingTypeAttribute : Attribute { public TrackBindingTypeAttribute(Type type) { } }
    public class TimelineClip { }
    public abstract class TrackAsset : PlayableAsset { }
    public class TimelineAsset : PlayableAsset { }
}
