// Stand-in for Cysharp UniTask (Cysharp.Threading.Tasks: UniTask.WaitUntil, ToUniTask), written
// from this program's calls only, over Task. Conditions and engine operations are checked once a
// frame on the main thread.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;
using Plugins;

namespace Cysharp.Threading.Tasks
{
    public readonly struct UniTask
    {
        readonly Task task;
        UniTask(Task task) { this.task = task; }
        public TaskAwaiter GetAwaiter() => (task ?? Task.CompletedTask).GetAwaiter();

        public static UniTask WaitUntil(Func<bool> predicate)
        {
            var done = new TaskCompletionSource<bool>();
            FrameHook.Every(() =>
            {
                bool ready;
                try { ready = predicate(); }
                catch (Exception e) { done.TrySetException(e); return true; }
                if (ready) done.TrySetResult(true);
                return ready;
            });
            return new UniTask(done.Task);
        }

    }

    public static class UnityAsyncExtensions
    {
        public static UniTask ToUniTask(this AsyncOperation operation) => UniTask.WaitUntil(() => operation.isDone);
    }
}
