// Stand-in for the Unity engine's Time, Debug/Logger, Application, PlayerPrefs and Resources, written from this program's calls only.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static double Realtime => clock.Elapsed.TotalSeconds;
        static float savedDelta;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)Realtime;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        internal const float fixedDeltaTime = 0.02f, maximumDeltaTime = 1f / 3f;
        internal static float fixedTime;
        internal static void BeginFrame(float dt)
        {
            frameCount++; unscaledDeltaTime = dt; deltaTime = dt * timeScale; time += deltaTime;
        }
        internal static void BeginFixed() { fixedTime += fixedDeltaTime; savedDelta = deltaTime; deltaTime = fixedDeltaTime; }
        internal static void EndFixed() { deltaTime = savedDelta; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public interface ILogger { bool logEnabled { get; set; } }
    sealed class Logger : ILogger { public bool logEnabled { get; set; } = true; }

    public static class Debug
    {
        public static ILogger unityLogger { get; } = new Logger();
        public static bool isDebugBuild => EngineLoop.DebugBuild;
        static readonly object gate = new object();
        static void Write(LogType type, object message) { if (unityLogger.logEnabled) Write(type, message is null ? "Null" : message.ToString(), null); }
        internal static void Write(LogType type, string message, string stack)
        {
            if (stack == null && type is LogType.Error or LogType.Assert) stack = new StackTrace(3, true).ToString();
            lock (gate) Console.WriteLine(type == LogType.Log ? message : $"[{type}] {message}" + (type == LogType.Exception ? "\n" + stack : ""));
            Application.RaiseLog(message, stack ?? "", type);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context argument is ignored in this stub, while Unity links the console entry to
        /// that object.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception e, Object context) { if (unityLogger.logEnabled && e != null) Write(LogType.Exception, e.GetType().Name + ": " + e.Message, e.ToString()); }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public delegate void LowMemoryCallback();
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event LowMemoryCallback lowMemory;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        internal static bool quitting_;
        internal static int exitCode;
        internal static void RaiseLog(string message, string stack, LogType type)
        {
            try
            {
                logMessageReceivedThreaded?.Invoke(message, stack, type);
                if (System.Threading.Thread.CurrentThread == EngineLoop.mainThread) logMessageReceived?.Invoke(message, stack, type);
            }
            catch (Exception e) { Console.WriteLine("[Exception] in a log callback: " + e); }
        }
        internal static void RaiseQuitting() { try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); } }
        /// <summary>
        /// This stub reports only player platforms and never an Editor value, while Unity returns
        /// the Editor values when running in the Editor.
        /// </summary>
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// Always true in this stub, while Unity gives false in the Editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version => EngineLoop.Version;
        public static string productName => EngineLoop.ProductName;
        public static string companyName => EngineLoop.CompanyName;
        public static string persistentDataPath => Dir(EngineLoop.DataRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", companyName, productName));
        public static string temporaryCachePath => Dir(Path.Combine(Path.GetTempPath(), companyName, productName));
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, productName + "_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        static string Dir(string p) { Directory.CreateDirectory(p); return p; }
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null) foreach (Func<bool> f in wantsToQuit.GetInvocationList()) if (!f()) return;
            Application.exitCode = exitCode; quitting_ = true;
        }
        /// <summary>
        /// This stub only logs the URL, while Unity opens it with the system's handler, such as a
        /// browser.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);
    }

    public static class PlayerPrefs
    {
        // Kept as {"key": {"i": 1} | {"f": 1.5} | {"s": "text"}} so each value keeps its type, as Unity's store does.
        static Dictionary<string, object> prefs;
        static readonly object gate = new object();
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static Dictionary<string, object> P
        {
            get
            {
                if (prefs != null) return prefs;
                prefs = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(FilePath))
                        foreach (var e in JsonDocument.Parse(File.ReadAllText(FilePath)).RootElement.EnumerateObject())
                            foreach (var v in e.Value.EnumerateObject())
                                prefs[e.Name] = v.Name == "i" ? v.Value.GetInt32() : v.Name == "f" ? (float)v.Value.GetDouble() : v.Value.GetString();
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: unreadable file, starting empty: " + e.Message); }
                return prefs;
            }
        }
        /// <summary>
        /// Each set writes the whole file at once in this stub, while Unity keeps changes in memory
        /// until Save is called or the application quits.
        /// </summary>
        static void Set(string key, object v) { lock (gate) { P[key] = v; Save(); } }
        static T Get<T>(string key, T defaultValue) { lock (gate) return P.TryGetValue(key, out var v) && v is T t ? t : defaultValue; }
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static float GetFloat(string key, float defaultValue = 0) => Get(key, defaultValue);
        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        public static bool HasKey(string key) { lock (gate) return P.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (gate) { if (P.Remove(key)) Save(); } }
        public static void Save()
        {
            lock (gate)
            {
                if (prefs == null) return;
                var doc = new Dictionary<string, Dictionary<string, object>>();
                foreach (var kv in prefs) doc[kv.Key] = new Dictionary<string, object> { [kv.Value is int ? "i" : kv.Value is float ? "f" : "s"] = kv.Value };
                try { File.WriteAllText(FilePath, JsonSerializer.Serialize(doc)); } catch (Exception e) { Debug.LogWarning("PlayerPrefs: cannot save: " + e.Message); }
            }
        }
    }

    public class ResourceRequest : AsyncOperation { public Object asset { get; internal set; } }
    public static class Resources
    {
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance) { var o = EngineLoop.LoadResource?.Invoke(path, systemTypeInstance); return systemTypeInstance.IsInstanceOfType(o) ? o : null; }
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        /// <summary>
        /// Completes at once and unloads nothing in this stub, while Unity frees assets that are no
        /// longer referenced.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { var r = new AsyncOperation(); r.Complete(); return r; }
    }
}
