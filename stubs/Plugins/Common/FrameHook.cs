// Shared helper of the plug-in stand-ins (no vendor code): runs callbacks on the engine stand-in's
// frame loop, so that plug-ins that answer later (web view loads, model imports, awaited waits)
// answer on a later frame on the main thread, as the real ones do.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Plugins
{
    internal sealed class FrameHook : MonoBehaviour
    {
        static FrameHook instance;
        readonly List<Func<bool>> pending = new List<Func<bool>>();

        // Runs step once per frame, from the next frame on, until it returns true.
        internal static void Every(Func<bool> step)
        {
            if (instance == null)
            {
                var go = new GameObject("PluginsFrameHook");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<FrameHook>();
            }
            instance.pending.Add(step);
        }

        internal static void NextFrame(Action action) => Every(() => { action(); return true; });

        void Update()
        {
            var steps = pending.ToArray();
            pending.Clear();
            foreach (var step in steps)
            {
                bool done = true;
                try { done = step(); }
                catch (Exception e) { Debug.LogException(e); }
                if (!done) pending.Add(step);
            }
        }
    }
}
