// Stand-in for the Unity engine's coroutine and async-operation types, written from this program's calls only.
using System;
using System.Collections;
using System.Collections.Generic;
namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner; internal IEnumerator root; internal string methodName;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly List<Coroutine> waiters = new List<Coroutine>();
        internal object wait; internal int waitFrame; internal float waitUntil; internal bool done;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) => this.seconds = seconds; }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    /// <summary>
    /// There is no constructor that takes the wait time, unlike Unity's
    /// WaitForSecondsRealtime(float), so set waitTime instead.
    /// </summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;
        public float waitTime { get; set; }
        public override bool keepWaiting
        {
            get { if (until < 0) until = Time.Realtime + waitTime; if (Time.Realtime < until) return true; until = -1; return false; }
        }
        public override void Reset() => until = -1;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        /// <summary>
        /// This stub declares no constructor, so predicate stays null, whereas Unity's WaitWhile
        /// takes the predicate in its constructor.
        /// </summary>
        readonly Func<bool> predicate;
        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        bool done; internal float progressValue; Action<AsyncOperation> onCompleted;
        internal Func<bool> poll;
        public bool isDone => done;
        public float progress => done ? 1f : progressValue;
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed
        {
            add { if (done) value(this); else onCompleted += value; }
            remove => onCompleted -= value;
        }
        internal void Track() { lock (EngineLoop.operations) EngineLoop.operations.Add(this); }
        internal virtual void Poll() { if (!done && poll != null && poll()) Complete(); }
        internal void Complete()
        {
            if (done) return;
            done = true; lock (EngineLoop.operations) EngineLoop.operations.Remove(this);
            try { onCompleted?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
