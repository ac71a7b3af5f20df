/*
 * Checks three engine behaviours the program depends on: a Toggle notifies only when its value
 * really changes, a PlayableDirector drives a timeline's clip and mixer once per EngineLoop frame
 * until the timeline ends, and a scheduled parallel job has filled its output once Complete
 * returns. In the timeline test, Step and Mixer both append to the static Step.Log, so the log
 * records clip and mixer calls in the order they happen. The test clears that log first so entries
 * from an earlier run cannot leak into its assertion.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.UI;
using Xunit;

namespace Zensatra.Tests
{
    // The stand-ins of Unity's packages where the program's logic rests on them.
    public class PackagesTests
    {
        [Fact]
        public void ToggleRaisesOnValueChangedOnlyOnARealChange()
        {
            var toggle = new GameObject("toggle").AddComponent<Toggle>();
            var seen = new List<bool>();
            toggle.onValueChanged.AddListener(seen.Add);
            // The first assignment turns the toggle from off to on and notifies true. The repeated
            // true changes nothing and adds no entry. SetIsOnWithoutNotify then turns it off
            // silently, so seen holds only { true }.
            toggle.isOn = true;
            toggle.isOn = true;
            toggle.SetIsOnWithoutNotify(false);
            Assert.Equal(new[] { true }, seen);
            // The engine's objects are static across tests, so each test destroys what it created.
            Object.DestroyImmediate(toggle.gameObject);
        }

        class Step : PlayableBehaviour
        {
            /// <summary>
            /// Step and Mixer share this static log, so clip and mixer entries interleave in call
            /// order.
            /// </summary>
            public static List<string> Log = new List<string>();
            public override void ProcessFrame(Playable playable, FrameData info, object playerData) => Log.Add($"clip {playable.GetTime():0.0}");
        }
        class Mixer : PlayableBehaviour
        {
            /// <summary>
            /// playerData is the object bound to the track with SetGenericBinding, which is why the
            /// name "director" appears in the log.
            /// </summary>
            public override void ProcessFrame(Playable playable, FrameData info, object playerData) => Step.Log.Add($"mix {playable.GetInputWeight(0)} {(playerData as Object)?.name}");
            public override void OnPlayableDestroy(Playable playable) => Step.Log.Add("destroy");
        }
        class StepClip : PlayableAsset
        {
            /// <summary>
            /// A 0.25 s clip ends the timeline between the third and fourth 0.1 s frames.
            /// </summary>
            public override double duration => 0.25;
            public override Playable CreatePlayable(PlayableGraph graph, GameObject owner) => ScriptPlayable<Step>.Create(graph);
        }
        class StepTrack : TrackAsset
        {
            /// <summary>
            /// The mixer gets one input per clip; the single clip is input 0.
            /// </summary>
            public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount) => ScriptPlayable<Mixer>.Create(graph, inputCount);
        }

        [Fact]
        public void DirectorRunsTheTimelineEachFrameAndStopsAtItsEnd()
        {
            Step.Log.Clear();
            var timeline = ScriptableObject.CreateInstance<TimelineAsset>();
            var track = timeline.CreateTrack<StepTrack>();
            track.CreateClip<StepClip>();
            var director = new GameObject("director").AddComponent<PlayableDirector>();
            director.playableAsset = timeline;
            // The track is bound to the director's own GameObject, and that object reaches
            // Mixer.ProcessFrame as playerData.
            director.SetGenericBinding(track, director.gameObject);
            int stopped = 0;
            director.stopped += d => stopped++;
            director.Play();
            // As the expected log shows, each frame processes at the current time before
            // advancing, so the clip logs 0.0, 0.1 and 0.2, each followed by the mixer. The fourth
            // frame finds 0.3 past the 0.25 s duration, so the graph is destroyed, stopped fires
            // exactly once and the director is left Paused.
            for (int i = 0; i < 4; i++) EngineLoop.Frame(0.1f);
            Assert.Equal(new[] { "clip 0.0", "mix 1 director", "clip 0.1", "mix 1 director", "clip 0.2", "mix 1 director", "destroy" }, Step.Log);
            Assert.Equal(1, stopped);
            Assert.Equal(PlayState.Paused, director.state);
            Object.DestroyImmediate(director.gameObject);
        }

        struct Square : IJobParallelFor
        {
            [ReadOnly] public NativeArray<int> In;
            public NativeArray<int> Out;
            public void Execute(int i) => Out[i] = In[i] * In[i];
        }

        [Fact]
        public void ScheduledParallelJobHasRunWhenCompleted()
        {
            var input = new NativeArray<int>(new[] { 1, 2, 3 }, Allocator.TempJob);
            var output = new NativeArray<int>(3, Allocator.TempJob);
            // With 3 indices and a batch size of 2, the work runs as batches {0,1} and {2}.
            // Complete blocks until both have run, so output reads 1, 4, 9. The TempJob arrays are
            // disposed afterwards.
            new Square { In = input, Out = output }.Schedule(input.Length, 2).Complete();
            Assert.Equal(new[] { 1, 4, 9 }, output.ToArray());
            input.Dispose();
            output.Dispose();
        }
    }
}
