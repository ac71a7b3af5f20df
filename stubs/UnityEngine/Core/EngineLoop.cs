// Stand-in for the Unity engine's player loop: the component lifecycle, coroutines, Invoke, deferred Destroy,
// [RuntimeInitializeOnLoadMethod] and the frame loop that the start program runs. Written from this program's calls only.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;
namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        internal static readonly List<AsyncOperation> operations = new List<AsyncOperation>();
        static readonly List<(Object obj, float at)> destroyQueue = new List<(Object, float)>();
        static readonly Dictionary<(Type, string, int), MethodInfo> methodCache = new Dictionary<(Type, string, int), MethodInfo>();
        static Assembly[] initAssemblies = Array.Empty<Assembly>();
        static readonly Stopwatch frameClock = new Stopwatch();
        internal static event Action Systems;
        internal static Thread mainThread;
        internal static readonly MainThreadContext context = new MainThreadContext();

        /// <summary>Scene names by build index (index 0 is the first scene).</summary>
        public static List<string> BuildScenes { get; } = new List<string>();
        /// <summary>Per scene name: creates the scene's objects when the scene loads.</summary>
        public static Dictionary<string, Action<Scene>> SceneBuilders { get; } = new Dictionary<string, Action<Scene>>();
        public static int FrameRateWhenUnset { get; set; } = 60;
        /// <summary>Application.version, productName, companyName; persistentDataPath (default from UNITY_PLAYER_DATA_DIR, else ~/.config/unity3d/company/product).</summary>
        public static string Version { get; set; } = "0.0.0";
        public static string ProductName { get; set; } = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "Player";
        public static string CompanyName { get; set; } = "DefaultCompany";
        public static string DataRoot { get; set; } = Environment.GetEnvironmentVariable("UNITY_PLAYER_DATA_DIR");
        /// <summary>UnityWebRequest accepts any TLS certificate from 127.0.0.1/localhost (for the local stand-in servers); default off.</summary>
        public static bool TrustLoopbackCertificates { get; set; } = Environment.GetEnvironmentVariable("UNITY_TRUST_LOOPBACK_TLS") == "1";
        /// <summary>Debug.isDebugBuild: runs as a development build when UNITY_DEBUG_BUILD is 1; default off.</summary>
        public static bool DebugBuild { get; set; } = Environment.GetEnvironmentVariable("UNITY_DEBUG_BUILD") == "1";
        /// <summary>Resources.Load's source (path, type); unset: nothing is shipped and Load returns null.</summary>
        public static Func<string, Type, Object> LoadResource { get; set; }

        /// <summary>Runs the SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen and BeforeSceneLoad methods.</summary>
        public static void RunInitializeOnLoadMethods(params Assembly[] assemblies)
        {
            Attach(); initAssemblies = ScriptAssemblies(assemblies ?? Array.Empty<Assembly>());
            foreach (var t in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded, RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad }) RunInit(t);
        }
        /// <summary>Loads BuildScenes[0] (its Awake/OnEnable run), raises sceneLoaded, then runs the AfterSceneLoad methods.</summary>
        public static void LoadFirstScene()
        {
            Attach(); SceneManager.LoadNow(BuildScenes.Count > 0 ? BuildScenes[0] : "", LoadSceneMode.Single);
            RunInit(RuntimeInitializeLoadType.AfterSceneLoad);
        }
        // The given assemblies and those they reference that are built against the engine: the engine runs the
        // methods of every script and plug-in assembly of the build.
        static Assembly[] ScriptAssemblies(Assembly[] roots)
        {
            var found = new List<Assembly>(); var queue = new Queue<Assembly>(roots);
            string engine = typeof(Object).Assembly.GetName().Name;
            while (queue.Count > 0)
            {
                var a = queue.Dequeue();
                if (found.Contains(a)) continue;
                found.Add(a);
                foreach (var name in a.GetReferencedAssemblies())
                    if (name.Name != engine && Assembly.Load(name) is var r && r.GetReferencedAssemblies().Any(n => n.Name == engine)) queue.Enqueue(r);
            }
            return found.ToArray();
        }
        static void RunInit(RuntimeInitializeLoadType type)
        {
            foreach (var a in initAssemblies)
            {
                Type[] types; try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!m.ContainsGenericParameters && m.GetParameters().Length == 0 && m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } at && at.loadType == type)
                            try { m.Invoke(null, null); } catch (Exception e) { Debug.LogException(e is TargetInvocationException ti ? ti.InnerException : e); }
            }
        }
        static void Attach()
        {
            if (mainThread == null) mainThread = Thread.CurrentThread;
            if (Thread.CurrentThread == mainThread && SynchronizationContext.Current != context) SynchronizationContext.SetSynchronizationContext(context);
        }

        /// <summary>Runs frames until Application.Quit() (or maxFrames when > 0), paced to Application.targetFrameRate; returns the exit code.</summary>
        public static int Run(int maxFrames = 0)
        {
            Attach();
            for (int n = 0; !Application.quitting_ && (maxFrames <= 0 || n < maxFrames); n++)
            {
                var start = Time.Realtime; Frame();
                // A targetFrameRate of 0 or below paces frames to FrameRateWhenUnset here, whereas
                // in Unity the default of -1 means the platform's default frame rate.
                var fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : FrameRateWhenUnset;
                var wait = 1.0 / fps - (Time.Realtime - start);
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            Shutdown();
            return Application.exitCode;
        }

        /// <summary>One frame with the real time elapsed since the previous one.</summary>
        public static void Frame()
        {
            var dt = frameClock.IsRunning ? (float)frameClock.Elapsed.TotalSeconds : 0.02f; frameClock.Restart();
            Frame(dt);
        }
        /// <summary>One frame of the given length in seconds.</summary>
        public static void Frame(float deltaTime)
        {
            if (mainThread == null) mainThread = Thread.CurrentThread;
            Time.BeginFrame(MathF.Min(deltaTime, Time.maximumDeltaTime));
            Input.BeginFrame();
            XR.XRHeadset.BeginFrame();
            SceneManager.ProcessPending();
            foreach (var b in behaviours.ToArray())
                if (!b.started && b.awoken && !b.destroyed && b.isActiveAndEnabled) { b.started = true; Message(b, "Start"); }
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.BeginFixed();
                Each("FixedUpdate");
                Resume(c => c.wait is WaitForFixedUpdate);
                Time.EndFixed();
            }
            context.Pump();
            Each("Update");
            RunInvokes();
            Resume(c => c.wait is WaitForSeconds w ? Time.time >= c.waitUntil && Time.frameCount > c.waitFrame
                : c.wait is AsyncOperation op ? op.isDone
                : c.wait is not (WaitForEndOfFrame or WaitForFixedUpdate or Coroutine) && Time.frameCount > c.waitFrame);
            AsyncOperation[] ops; lock (operations) ops = operations.ToArray();
            foreach (var op in ops) op.Poll();
            Each("LateUpdate");
            if (Systems != null) foreach (Action a in Systems.GetInvocationList()) Safe(a);
            Resume(c => c.wait is WaitForEndOfFrame);
            ProcessDestroyQueue();
        }

        internal static void Safe(Action a) { try { a(); } catch (Exception e) { Debug.LogException(e); } }
        static void Each(string message)
        {
            foreach (var b in behaviours.ToArray()) if (b.started && !b.destroyed && b.isActiveAndEnabled) Message(b, message);
        }

        /// <summary>Application.Quit's end: OnApplicationQuit, Application.quitting, then every object destroyed and PlayerPrefs saved.</summary>
        public static void Shutdown()
        {
            foreach (var b in behaviours.ToArray()) if (!b.destroyed && b.awoken) Message(b, "OnApplicationQuit");
            Application.RaiseQuitting();
            foreach (var g in objects.Where(g => g.transform.parentTr == null).ToArray()) if (!g.destroyed) DestroyNow(g);
            PlayerPrefs.Save();
        }

        // ---- lifecycle ----
        internal static MethodInfo FindMethod(Type type, string name, int argc)
        {
            lock (methodCache)
            {
                if (methodCache.TryGetValue((type, name, argc), out var m)) return m;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && m == null; t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && !x.ContainsGenericParameters && x.GetParameters().Length == argc);
                return methodCache[(type, name, argc)] = m;
            }
        }
        internal static void Message(Object target, string name)
        {
            if (target is not (MonoBehaviour or ScriptableObject)) return;
            var m = FindMethod(target.GetType(), name, 0);
            if (m == null) return;
            try
            {
                var r = m.Invoke(target, null);
                if (r is IEnumerator e && target is MonoBehaviour mb) StartCoroutine(mb, e, null);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException, target); }
        }
        internal static bool CallMessage(MonoBehaviour target, string name, object value)
        {
            var m = FindMethod(target.GetType(), name, 1);
            bool one = m != null && (value == null ? !m.GetParameters()[0].ParameterType.IsValueType : m.GetParameters()[0].ParameterType.IsInstanceOfType(value));
            if (!one) m = FindMethod(target.GetType(), name, 0);
            if (m == null) return false;
            try { var r = m.Invoke(target, one ? new[] { value } : null); if (r is IEnumerator e) StartCoroutine(target, e, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException, target); }
            return true;
        }

        internal static Component AddComponent(GameObject go, Type type, bool lifecycle)
        {
            if (type == null || go.destroyed) return null;
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && go.transform is not RectTransform) { go.ReplaceTransform(new RectTransform()); return go.transform; }
                return null;
            }
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract) { Debug.LogError($"AddComponent asking for invalid type '{type.Name}'"); return null; }
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && go.GetComponent(type) != null) { Debug.LogWarning($"The component {type.Name} can't be added because {go.name} already contains the same component."); return null; }
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 }) if (t != null && go.GetComponent(t) == null) AddComponent(go, t, lifecycle);
            var c = (Component)Activator.CreateInstance(type, true);
            Cloner.InitSerialized(c, 0);
            c.go = go; go.components.Add(c);
            if (c is MonoBehaviour mb) behaviours.Add(mb);
            if (lifecycle && go.activeInHierarchy) Awaken(c);
            return c;
        }
        static void Awaken(Component c)
        {
            if (c.awoken || c.destroyed) return;
            c.awoken = true; Message(c, "Awake");
            if (c is Behaviour b && b.enabled && !c.destroyed && c.go.activeInHierarchy) Message(c, "OnEnable");
        }
        internal static List<GameObject> ActiveSet(GameObject go)
        {
            var r = new List<GameObject>(); if (go != null && go.activeInHierarchy) Collect(go, r); return r;
            static void Collect(GameObject g, List<GameObject> r) { r.Add(g); foreach (var c in g.transform.children) if (c.go.activeSelfFlag) Collect(c.go, r); }
        }
        internal static void ActivationChanged(List<GameObject> before, List<GameObject> after)
        {
            foreach (var g in before) if (!after.Contains(g))
                    foreach (var c in g.components.ToArray())
                    {
                        if (c is Behaviour b && b.enabled && c.awoken && !c.destroyed) Message(c, "OnDisable");
                        if (c is MonoBehaviour mb) StopCoroutines(mb, _ => true);
                    }
            foreach (var g in after) if (!before.Contains(g))
                    foreach (var c in g.components.ToArray())
                        if (!c.awoken) Awaken(c); else if (c is Behaviour b && b.enabled && !c.destroyed) Message(c, "OnEnable");
        }
        internal static void ParentChanged(Transform t)
        {
            foreach (var c in t.go.components.ToArray()) if (c.awoken && !c.destroyed) Message(c, "OnTransformParentChanged");
            foreach (var ch in t.children.ToArray()) ParentChanged(ch);
        }

        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            foreach (var g in objects.ToArray())
            {
                if (g.destroyed || (!includeInactive && !g.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(g)) yield return g;
                else foreach (var c in g.components) if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        // ---- destruction ----
        internal static void ScheduleDestroy(Object o, float t) { o.destroyPending = true; destroyQueue.Add((o, t > 0 ? Time.time + t : -1)); }
        static void ProcessDestroyQueue()
        {
            static bool Due((Object obj, float at) d) => d.at < 0 || d.at <= Time.time;
            for (int pass = 0; pass < 16 && destroyQueue.Any(Due); pass++)
            {
                var due = destroyQueue.Where(Due).ToList(); destroyQueue.RemoveAll(Due);
                foreach (var d in due) if (Object.Alive(d.obj)) DestroyNow(d.obj);
            }
        }
        internal static void DestroyNow(Object o)
        {
            switch (o)
            {
                case GameObject g:
                    foreach (var x in ActiveSet(g)) foreach (var c in x.components.ToArray()) if (c is Behaviour cb && cb.enabled && c.awoken && !c.destroyed) Message(c, "OnDisable");
                    if (g.transform.parentTr != null) RemoveRef(g.transform.parentTr.children, g.transform);
                    Release(g);
                    break;
                case Component c:
                    if (c is Behaviour b && b.enabled && c.awoken && c.go.activeInHierarchy) Message(c, "OnDisable");
                    if (c.awoken) Message(c, "OnDestroy");
                    Drop(c); RemoveRef(c.go.components, c);
                    break;
                case ScriptableObject so:
                    Message(so, "OnDisable"); Message(so, "OnDestroy"); so.destroyed = true;
                    break;
                default: o.destroyed = true; break;
            }
        }
        static void Release(GameObject g)
        {
            // Each OnDestroy still finds its siblings: they are dropped once all have run.
            var components = g.components.ToArray();
            foreach (var c in components) if (c.awoken) Message(c, "OnDestroy");
            foreach (var c in components) Drop(c);
            foreach (var ch in g.transform.children.ToArray()) Release(ch.go);
            g.destroyed = true; RemoveRef(objects, g);
        }
        static void RemoveRef<T>(List<T> l, T x) where T : class { var i = l.FindIndex(e => ReferenceEquals(e, x)); if (i >= 0) l.RemoveAt(i); }
        static void Drop(Component c)
        {
            c.destroyed = true;
            if (c is MonoBehaviour mb) { RemoveRef(behaviours, mb); StopCoroutines(mb, _ => true); invokes.RemoveAll(i => ReferenceEquals(i.target, mb)); }
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.destroyed || owner.go == null || !owner.go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.go?.name}' is inactive!"); return null;
            }
            var co = new Coroutine { owner = owner, root = routine, methodName = methodName };
            co.stack.Push(routine); coroutines.Add(co); Step(co);
            return co;
        }
        static void Step(Coroutine co)
        {
            while (!co.done)
            {
                if (co.stack.Count == 0) { Finish(co); return; }
                var e = co.stack.Peek(); bool moved;
                try { moved = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex, co.owner); Finish(co); return; }
                if (co.done) return;
                if (!moved) { co.stack.Pop(); continue; }
                var y = e.Current;
                if (y is IEnumerator ie) { co.stack.Push(ie); continue; }
                if (y is Coroutine c) { if (c.done) continue; c.waiters.Add(co); }
                co.wait = y; co.waitFrame = Time.frameCount;
                if (y is WaitForSeconds w) co.waitUntil = Time.time + w.seconds;
                return;
            }
        }
        static void Finish(Coroutine co)
        {
            co.done = true; coroutines.Remove(co);
            foreach (var w in co.waiters) if (!w.done && w.wait == co) { w.wait = null; Step(w); }
        }
        static void Resume(Func<Coroutine, bool> ready)
        {
            foreach (var co in coroutines.ToArray()) if (!co.done && ready(co)) Step(co);
        }
        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> which)
        {
            foreach (var co in coroutines.Where(c => ReferenceEquals(c.owner, owner) && which(c)).ToArray())
            {
                co.done = true; coroutines.Remove(co);
                foreach (var w in co.waiters) if (!w.done && w.wait == co) { w.wait = null; w.waitFrame = Time.frameCount; }
            }
        }

        // ---- Invoke ----
        internal sealed class InvokeEntry { public MonoBehaviour target; public string method; public float at, repeat; }
        internal static void AddInvoke(MonoBehaviour target, string method, float time, float repeat)
        {
            if (FindMethod(target.GetType(), method, 0) == null) { Debug.LogError($"Trying to Invoke method: {target.GetType().Name}.{method} couldn't be called."); return; }
            invokes.Add(new InvokeEntry { target = target, method = method, at = Time.time + time, repeat = repeat });
        }
        static void RunInvokes()
        {
            foreach (var i in invokes.Where(i => i.at <= Time.time).ToArray())
            {
                if (i.repeat > 0) i.at += i.repeat; else invokes.Remove(i);
                if (!i.target.destroyed) Message(i.target, i.method);
            }
        }

        internal sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == mainThread) { d(state); return; }
                using var done = new ManualResetEventSlim(); Post(s => { try { d(s); } finally { done.Set(); } }, state); done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
            internal void Pump()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var w); n--)
                    try { w.Item1(w.Item2); } catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
