// Stand-in for Unity's Playables module and Timeline package (UnityEngine.Playables, UnityEngine.Timeline),
// written from this program's calls only. A playing director advances each frame and, per track, runs the
// clips' behaviours and then the track mixer's ProcessFrame with the clip weights (1 inside a clip, 0 outside).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Playables
{
    public enum DirectorWrapMode { Hold, Loop, None }
    public enum PlayState { Paused, Playing }
    public interface IPlayableBehaviour { }
    /// <summary>
    /// FrameData has no members in this stub, and the director always passes its default. Unity's
    /// FrameData carries the frame's delta time, weight, effective speed and evaluation type.
    /// </summary>
    public struct FrameData { }

    internal sealed class PlayableNode
    {
        public object behaviour;
        public Type type;
        public PlayableNode[] inputs;
        public float[] weights;
        public double time, duration = double.PositiveInfinity;
    }
    public struct PlayableGraph
    {
        internal List<PlayableNode> nodes;
        internal PlayableNode Add(object behaviour, Type type, int inputCount)
        {
            var n = new PlayableNode { behaviour = behaviour, type = type, inputs = new PlayableNode[inputCount], weights = new float[inputCount] };
            nodes?.Add(n);
            return n;
        }
    }
    public struct Playable
    {
        internal PlayableNode node;
        public int GetInputCount() => node?.inputs.Length ?? 0;
        public Playable GetInput(int inputIndex) => new Playable { node = node.inputs[inputIndex] };
        public float GetInputWeight(int inputIndex) => node.weights[inputIndex];
        public Type GetPlayableType() => node?.type;
        public double GetTime() => node?.time ?? 0;
        public double GetDuration() => node?.duration ?? 0;
    }
    public struct ScriptPlayable<T> where T : class, IPlayableBehaviour, new()
    {
        PlayableNode node;
        public static ScriptPlayable<T> Create(PlayableGraph graph, int inputCount = 0) => Create(graph, null, inputCount);
        public static ScriptPlayable<T> Create(PlayableGraph graph, T template, int inputCount = 0)
        {
            var b = template is PlayableBehaviour pb ? (T)(object)pb.CloneBehaviour() : new T();
            return new ScriptPlayable<T> { node = graph.Add(b, typeof(T), inputCount) };
        }
        public T GetBehaviour() => node?.behaviour as T;
        public double GetTime() => node?.time ?? 0;
        public double GetDuration() => node?.duration ?? 0;
        public static implicit operator Playable(ScriptPlayable<T> p) => new Playable { node = p.node };
        public static explicit operator ScriptPlayable<T>(Playable p)
        {
            if (p.node != null && !typeof(T).IsAssignableFrom(p.node.type)) throw new InvalidCastException($"Incompatible playable cast: {p.node.type?.Name} to ScriptPlayable<{typeof(T).Name}>");
            return new ScriptPlayable<T> { node = p.node };
        }
    }
    public abstract class PlayableBehaviour : IPlayableBehaviour
    {
        public virtual void ProcessFrame(Playable playable, FrameData info, object playerData) { }
        public virtual void OnPlayableDestroy(Playable playable) { }
        internal PlayableBehaviour CloneBehaviour() => (PlayableBehaviour)MemberwiseClone();
    }
    public abstract class PlayableAsset : ScriptableObject
    {
        public abstract Playable CreatePlayable(PlayableGraph graph, GameObject owner);
        public virtual double duration => double.PositiveInfinity;
    }

    public class PlayableDirector : Behaviour
    {
        static readonly List<PlayableDirector> playing = new List<PlayableDirector>();
        static bool hooked;
        readonly Dictionary<Object, Object> bindings = new Dictionary<Object, Object>();
        PlayableGraph graph;
        List<(Timeline.TrackAsset track, PlayableNode mixer, Timeline.TimelineClip[] clips)> outputs;

        public PlayableAsset playableAsset { get; set; }
        public PlayState state => outputs != null ? PlayState.Playing : PlayState.Paused;
        public double time { get; set; }
        public double initialTime { get; set; }
        public double duration => playableAsset == null || double.IsInfinity(playableAsset.duration) ? 0 : playableAsset.duration;
        public DirectorWrapMode extrapolationMode { get; set; } = DirectorWrapMode.None;
        public event Action<PlayableDirector> stopped;

        public void SetGenericBinding(Object key, Object value) { if (key != null) bindings[key] = value; }
        public Object GetGenericBinding(Object key) => key != null && bindings.TryGetValue(key, out var v) ? v : null;

        public void Play()
        {
            if (outputs != null || playableAsset == null) return;
            graph = new PlayableGraph { nodes = new List<PlayableNode>() };
            outputs = new List<(Timeline.TrackAsset, PlayableNode, Timeline.TimelineClip[])>();
            // Only a TimelineAsset yields tracks here. For any other PlayableAsset the stub never
            // calls its CreatePlayable and plays an empty graph, whereas Unity builds and runs the
            // playable that the asset creates.
            var tracks = playableAsset is Timeline.TimelineAsset tl ? tl.GetOutputTracks() : Enumerable.Empty<Timeline.TrackAsset>();
            foreach (var track in tracks)
            {
                var clips = track.GetClips().ToArray();
                var mixer = track.CreateTrackMixer(graph, gameObject, clips.Length).node;
                for (int i = 0; i < clips.Length && i < mixer.inputs.Length; i++)
                {
                    var input = (clips[i].asset as PlayableAsset)?.CreatePlayable(graph, gameObject).node;
                    if (input != null) input.duration = clips[i].duration;
                    mixer.inputs[i] = input;
                }
                outputs.Add((track, mixer, clips));
            }
            time = initialTime;
            playing.Add(this);
            if (!hooked) { hooked = true; EngineLoop.Systems += Tick; }
        }

        public void Stop()
        {
            if (outputs == null) return;
            DestroyGraph();
            stopped?.Invoke(this);
        }

        /// <summary>Runs the tracks at the current time.</summary>
        public void Evaluate()
        {
            if (outputs == null) return;
            foreach (var (track, mixer, clips) in outputs.ToArray())
            {
                if (outputs == null) return; // a behaviour stopped the director
                var binding = GetGenericBinding(track);
                for (int i = 0; i < mixer.inputs.Length; i++)
                {
                    var input = mixer.inputs[i];
                    // A clip's local time is the director time minus the clip start. For a clip
                    // starting at 2 s, a director time of 3.5 s gives 1.5 s. This stub has no
                    // clip-in offset or speed multiplier, which Unity applies.
                    var local = time - (i < clips.Length ? clips[i].start : 0);
                    // Weights here are only 1 or 0, with both clip edges counted as inside, and
                    // inactive clips get no ProcessFrame call. Unity's timeline can give
                    // fractional weights while clips ease in, ease out or blend.
                    bool active = input != null && local >= 0 && local <= input.duration;
                    mixer.weights[i] = active ? 1f : 0f;
                    if (!active) continue;
                    input.time = local;
                    (input.behaviour as PlayableBehaviour)?.ProcessFrame(new Playable { node = input }, default, binding);
                }
                (mixer.behaviour as PlayableBehaviour)?.ProcessFrame(new Playable { node = mixer }, default, binding);
            }
        }

        void DestroyGraph()
        {
            var nodes = graph.nodes;
            outputs = null; graph = default; playing.Remove(this);
            foreach (var n in nodes) (n.behaviour as PlayableBehaviour)?.OnPlayableDestroy(new Playable { node = n });
        }

        static void Tick()
        {
            foreach (var d in playing.ToArray())
            {
                if (d.destroyed) { d.DestroyGraph(); continue; }
                if (!d.isActiveAndEnabled) continue;
                d.Evaluate();
                if (d.outputs == null) continue;
                d.time += Time.deltaTime;
                var end = d.duration;
                if (d.time < end) continue;
                switch (d.extrapolationMode)
                {
                    case DirectorWrapMode.Hold: d.time = end; break;
                    case DirectorWrapMode.Loop: d.time = end > 0 ? d.time % end : 0; break;
                    default: d.Stop(); break;
                }
            }
        }
    }
}

namespace UnityEngine.Timeline
{
    using UnityEngine.Playables;
    [Flags] public enum ClipCaps { None = 0, Looping = 1, Extrapolation = 2, ClipIn = 4, SpeedMultiplier = 8, Blending = 16, All = 31 }
    public interface ITimelineClipAsset { ClipCaps clipCaps { get; } }
    [AttributeUsage(AttributeTargets.Class)] public class TrackColorAttribute : Attribute { public TrackColorAttribute(float r, float g, float b) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public class TrackClipTypeAttribute : Attribute { public TrackClipTypeAttribute(Type clipClass) { } }
    [AttributeUsage(AttributeTargets.Class)] public class TrackBindingTypeAttribute : Attribute { public TrackBindingTypeAttribute(Type type) { } }

    public class TimelineClip
    {
        public double start { get; set; }
        public double duration { get; set; }
        public double end => start + duration;
        public Object asset { get; set; }
    }
    public abstract class TrackAsset : PlayableAsset
    {
        readonly List<TimelineClip> clips = new List<TimelineClip>();
        public IEnumerable<TimelineClip> GetClips() => clips;
        /// <summary>Adds a clip of a new T after the last clip; it lasts the asset's duration, else 5 s.</summary>
        public TimelineClip CreateClip<T>() where T : PlayableAsset
        {
            var a = CreateInstance<T>();
            var c = new TimelineClip { asset = a, start = clips.Count > 0 ? clips.Max(x => x.end) : 0, duration = double.IsInfinity(a.duration) ? 5 : a.duration };
            clips.Add(c);
            return c;
        }
        public virtual Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount) => new Playable { node = graph.Add(null, null, inputCount) };
        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner) => CreateTrackMixer(graph, owner, clips.Count);
        public override double duration => clips.Count > 0 ? clips.Max(c => c.end) : 0;
    }
    public class TimelineAsset : PlayableAsset
    {
        readonly List<TrackAsset> tracks = new List<TrackAsset>();
        public IEnumerable<TrackAsset> GetOutputTracks() => tracks;
        public T CreateTrack<T>(string name = null) where T : TrackAsset
        {
            var t = CreateInstance<T>();
            t.name = name ?? typeof(T).Name;
            tracks.Add(t);
            return t;
        }
        /// <summary>
        /// The whole timeline becomes one empty node in this stub, while Unity's TimelineAsset
        /// builds a graph of its tracks and clips. Here the director walks the tracks itself
        /// instead.
        /// </summary>
        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner) => new Playable { node = graph.Add(null, null, 0) };
        public override double duration => tracks.Count > 0 ? tracks.Max(t => t.duration) : 0;
    }
}
