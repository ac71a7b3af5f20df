// Stand-in for the Unity engine's scene management: a scene is a name (any name loads, blank unless EngineLoop.SceneBuilders
// creates its objects; EngineLoop.BuildScenes gives build indices). Written from this program's calls only.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public struct Scene : IEquatable<Scene>
    {
        readonly int h;
        internal Scene(int handle) => h = handle;
        SceneManager.Info I => SceneManager.scenes.TryGetValue(h, out var i) ? i : null;
        public string name => I?.name;
        public int buildIndex => I?.buildIndex ?? -1;
        public bool isLoaded => I?.loaded ?? false;
        IEnumerable<GameObject> Roots() { var me = h; return EngineLoop.objects.Where(g => !g.destroyed && g.transform.parentTr == null && g.sceneHandle == me); }
        public GameObject[] GetRootGameObjects() => Roots().ToArray();
        public static bool operator ==(Scene a, Scene b) => a.h == b.h;
        public static bool operator !=(Scene a, Scene b) => a.h != b.h;
        public bool Equals(Scene o) => h == o.h;
        public override bool Equals(object o) => o is Scene s && s.h == h;
        public override int GetHashCode() => h;
    }

    public static class SceneManager
    {
        internal sealed class Info { public string name; public int buildIndex; public bool loaded; }
        internal static readonly Dictionary<int, Info> scenes = new Dictionary<int, Info> { [DontDestroyHandle] = new Info { name = "DontDestroyOnLoad", buildIndex = -1, loaded = true } };
        internal const int DontDestroyHandle = -1;
        static int nextHandle = 1, activeHandle, loadingHandle;
        internal static int ActiveHandle => loadingHandle != 0 ? loadingHandle : activeHandle;
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> pending = new List<(string, LoadSceneMode, AsyncOperation)>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => new Scene(activeHandle);

        static string Resolve(string name)
        {
            if (name == null) return null;
            var n = name.Contains('/') ? name.Substring(name.LastIndexOf('/') + 1) : name;
            if (n.EndsWith(".unity")) n = n.Substring(0, n.Length - 6);
            return n.Length > 0 ? n : null;
        }
        static string ByIndex(int i) => i >= 0 && i < EngineLoop.BuildScenes.Count ? EngineLoop.BuildScenes[i] : null;
        static AsyncOperation Queue(string name, string asked, LoadSceneMode mode)
        {
            if (name == null) { Debug.LogError($"Scene '{asked}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded."); return null; }
            var op = new AsyncOperation(); pending.Add((name, mode, op)); return op;
        }
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// Any non-blank name is queued here, even one missing from EngineLoop.BuildScenes. Unity
        /// loads only scenes in the build settings or a loaded AssetBundle; for any other name it
        /// logs this error and returns null.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Queue(Resolve(sceneName), sceneName, mode);

        static void Unload(int h)
        {
            foreach (var g in EngineLoop.objects.Where(g => g.transform.parentTr == null && g.sceneHandle == h).ToArray()) if (!g.destroyed) EngineLoop.DestroyNow(g);
            scenes[h].loaded = false; var s = new Scene(h);
            EngineLoop.Safe(() => sceneUnloaded?.Invoke(s)); scenes.Remove(h);
            if (activeHandle == h) { activeHandle = scenes.Keys.FirstOrDefault(k => k != DontDestroyHandle); }
        }
        internal static void ProcessPending()
        {
            foreach (var p in pending.ToArray())
            {
                if (p.op.progressValue < 0.9f) { p.op.progressValue = 0.9f; continue; }
                if (!p.op.allowSceneActivation) continue;
                pending.Remove(p); LoadNow(p.name, p.mode); p.op.Complete();
            }
        }
        internal static Scene LoadNow(string name, LoadSceneMode mode)
        {
            var old = GetActiveScene();
            if (mode == LoadSceneMode.Single) foreach (var h in scenes.Keys.Where(k => k != DontDestroyHandle).ToArray()) Unload(h);
            var nh = nextHandle++; scenes[nh] = new Info { name = name, buildIndex = EngineLoop.BuildScenes.IndexOf(name), loaded = true };
            var scene = new Scene(nh);
            if (mode == LoadSceneMode.Single || activeHandle == 0) activeHandle = nh;
            loadingHandle = nh;
            try { if (EngineLoop.SceneBuilders.TryGetValue(name, out var build)) build(scene); }
            catch (Exception e) { Debug.LogException(e); }
            finally { loadingHandle = 0; }
            if (activeHandle == nh && old != scene) EngineLoop.Safe(() => activeSceneChanged?.Invoke(old, scene));
            EngineLoop.Safe(() => sceneLoaded?.Invoke(scene, mode));
            return scene;
        }
    }
}
