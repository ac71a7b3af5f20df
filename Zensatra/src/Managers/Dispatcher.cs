using System;
using System.Collections.Concurrent;
using UnityEngine;

namespace Zensatra.Managers
{
    /// <summary>
    /// Runs actions queued from any thread on the main thread, once per frame.
    /// </summary>
    [InstantiateOnStart]
    public class Dispatcher : ZensatraManager<Dispatcher>
    {
        private static readonly ConcurrentQueue<Action> actions = new ConcurrentQueue<Action>();

        public static void RunOnMainThread(Action action)
        {
            if (action != null)
            {
                actions.Enqueue(action);
            }
        }

        private void Update()
        {
            // Only what was queued before this frame runs now; actions queued meanwhile wait.
            for (int count = actions.Count; count > 0 && actions.TryDequeue(out Action action); count--)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
