// Stand-in for the Unity engine's device and platform services (old Input, KeyCode, Screen,
// Display, Cursor, QualitySettings, SystemInfo, GUIUtility, Gizmos, AssetBundle, WWW,
// CrashReportHandler), written from this program's calls only. Devices are plain stand-ins: the
// keyboard and mouse are what a test makes of them through Input's Press, SetAxis and
// mousePosition (a press or release shows from the next frame on); the screen is a 1920x1080 window.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }
    public enum BatteryStatus { Unknown, Charging, Discharging, NotCharging, Full }
    public enum ScreenOrientation { Unknown = 0, Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }
    public enum KeyCode
    {
        None = 0, Tab = 9, Escape = 27, Space = 32, Alpha1 = 49, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, BackQuote = 96,
        A = 97, C = 99, E = 101, F, I = 105, O = 111, P, R = 114, T = 116, U, V, X = 120, Y, Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, F12 = 293, LeftShift = 304, RightControl, LeftControl,
        Mouse0 = 323, Mouse1, Mouse2
    }
    public static class Input
    {
        // The stand-in keyboard and mouse: keys and buttons (KeyCode.Mouse0 + n) go down and up in
        // the order pressed, one change a key each frame, taken at the frame's start; an axis keeps
        // the value it is set to.
        static readonly Queue<(KeyCode key, bool down)> changes = new Queue<(KeyCode, bool)>();
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), went = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        public static void Press(KeyCode key, bool down) { lock (changes) changes.Enqueue((key, down)); }
        public static void SetAxis(string axisName, float value) { lock (axes) axes[axisName] = value; }
        internal static void BeginFrame()
        {
            lock (changes)
            {
                went.Clear();
                while (changes.Count > 0 && !went.Contains(changes.Peek().key))
                {
                    var (key, down) = changes.Dequeue();
                    if (down ? held.Add(key) : held.Remove(key)) went.Add(key);
                }
            }
        }
        public static Vector3 mousePosition { get; set; }
        public static string inputString { get; internal set; } = "";
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => went.Contains(key) && held.Contains(key);
        public static float GetAxis(string axisName) { lock (axes) return axes.TryGetValue(axisName, out var v) ? v : 0f; }
        public static bool GetButtonDown(string buttonName) => false;
        public static bool GetButtonUp(string buttonName) => false;
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => went.Contains(KeyCode.Mouse0 + button) && !GetMouseButton(button);
    }
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }
    public static class Screen
    {
        static Resolution current = new Resolution { width = 1920, height = 1080, refreshRate = 60 };
        public static int width => current.width;
        public static int height => current.height;
        public static bool fullScreen { get; set; }
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static Resolution currentResolution => current;
        public static Resolution[] resolutions => new[] { current };
        public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
        {
            current = new Resolution { width = width, height = height, refreshRate = preferredRefreshRate > 0 ? preferredRefreshRate : current.refreshRate };
            fullScreen = fullscreen;
        }
    }
    public class Display
    {
        // Multi-display mouse mapping is not supported here; zero says so, as on such platforms.
        public static Vector3 RelativeMouseAt(Vector3 inputMouseCoordinates) => Vector3.zero;
    }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
    public static class QualitySettings
    {
        static int level = 2;
        static readonly string[] names = { "Low", "Medium", "High" };
        public static int vSyncCount { get; set; } = 1;
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) { if (index >= 0 && index < names.Length) level = index; }
    }
    public static class SystemInfo
    {
        public static float batteryLevel => -1f;
        public static BatteryStatus batteryStatus => BatteryStatus.Unknown;
        public static string deviceModel => RuntimeInformation.OSDescription;
        public static int maxTextureSize => 16384;
    }
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
    public static class Gizmos
    {
        public static void DrawIcon(Vector3 center, string name) { }
    }

    // Asset bundles hold scenes and prefabs, none of which exist here: a bundle is a named file
    // or byte block and gives no assets, so the callers' own fallbacks run.
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromMemory(byte[] binary) => binary == null || binary.Length == 0 ? null : new AssetBundle { name = "memory" };
        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var r = new AssetBundleCreateRequest { assetBundle = File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path) } : null };
            if (r.assetBundle == null) Debug.LogError($"Unable to open archive file: {path}");
            r.Complete(); return r;
        }
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object { var r = new AssetBundleRequest(); r.Complete(); return r; }
        public void Unload(bool unloadAllLoadedObjects) { }
    }
    public class AssetBundleCreateRequest : AsyncOperation { public AssetBundle assetBundle { get; internal set; } }
    public class AssetBundleRequest : ResourceRequest { }

    // The old download class: local paths and file:// read from disk, http(s) through HttpClient.
    public class WWW : IDisposable
    {
        public WWW(string url)
        {
            try
            {
                if (url.StartsWith("http://") || url.StartsWith("https://")) using (var c = new HttpClient()) bytes = c.GetByteArrayAsync(url).GetAwaiter().GetResult();
                else bytes = File.ReadAllBytes(url.StartsWith("file://") ? new Uri(url).LocalPath : url);
            }
            catch (Exception e) { error = e.Message; bytes = new byte[0]; }
        }
        public bool isDone => true;
        public string error { get; }
        public byte[] bytes { get; }
        public void Dispose() { }
    }
}
namespace UnityEngine.CrashReportHandler
{
    public static class CrashReportHandler
    {
        static readonly Dictionary<string, string> metadata = new Dictionary<string, string>();
        public static void SetUserMetadata(string key, string value) { lock (metadata) metadata[key] = value; }
    }
}
namespace UnityEngine.Rendering
{
    // GPU readback completes at once: the texture's held RGBA pixels are copied into the array.
    public struct AsyncGPUReadbackRequest
    {
        public bool done { get; internal set; }
        public bool hasError { get; internal set; }
    }
    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest RequestIntoNativeArray<T>(ref Unity.Collections.NativeArray<T> output, Texture src) where T : struct
        {
            if (src == null || !output.IsCreated) return new AsyncGPUReadbackRequest { done = true, hasError = true };
            var from = MemoryMarshal.AsBytes(src.px.AsSpan());
            var to = MemoryMarshal.AsBytes(output.buffer.AsSpan(0, output.Length));
            if (to.Length < from.Length) return new AsyncGPUReadbackRequest { done = true, hasError = true };
            from.CopyTo(to);
            return new AsyncGPUReadbackRequest { done = true };
        }
    }
}
