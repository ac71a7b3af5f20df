// The tests' host for Players: starts the program as Player/ starts it, in its own process against
// the stand-in servers, and plays the tablet page's part. The page's part runs inside the Player
// through the runtime's startup hook (DOTNET_STARTUP_HOOKS names this assembly): each line
// "emit <json>" on the Player's standard input is posted on the web view that the Tablet registered
// (StandaloneWebView.EmitMessage), and each message the program posts to that view
// (PostedMessages) is written out as "page< <json>". A line "do <command>" plays what is not the
// page's part: "scene <Type>[+<Type>]... <name> [field=value|position=x,y,z]..." puts a scene's object holding the program's
// components under the active scene; "call <Type> [<member>.]<method> [argument]..." does the
// user's input on the first live object of the type (a Transform argument is its own, another component
// the named object's); "show <Type> <member>[.<member>]..." writes each live
// object's value as "show <Type> <object name> <value>"; "urls" writes the URLs of all the Player's
// web views as "urls< <url> <url> ..."; "dump" writes "dump< <json>", the avatars' and sounds'
// state as the program's own lookups find it (PageHost.Dump); "input <KeyCode> down|up", "input <axis> <value>"
// and "input mousePosition x,y,0" press or release a key or mouse button (Mouse0, Mouse1) of the
// stand-in keyboard and mouse, set an axis ("Vertical", "Mouse X") or move the pointer; "xr <node> pose x,y,z" and "xr <node>
// <control> x[,y]" move the stand-in headset's node or set its controller's control (XRHeadset).
// Each change of the microphone's Speaking is written as "mic speaking True|False".
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using UnityEngine;
using Vuplex.WebView;
using Zensatra.Managers;

public static class StartupHook
{
    public static void Initialize()
    {
        new Thread(() => { for (string line; (line = Console.In.ReadLine()) != null;) if (line.StartsWith("emit ")) Zensatra.Tests.PageHost.Inbox.Enqueue(line.Substring(5)); else if (line.StartsWith("do ")) Zensatra.Tests.PageHost.Commands.Enqueue(line.Substring(3).Split(' ')); }) { IsBackground = true }.Start();
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += (_, _) =>
        {
            if (GameObject.Find("PageHost") != null) return;
            var go = new GameObject("PageHost");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Zensatra.Tests.PageHost>();
        };
    }
}

namespace Zensatra.Tests
{
    public class PageHost : MonoBehaviour
    {
        internal static readonly ConcurrentQueue<string> Inbox = new ConcurrentQueue<string>();
        internal static readonly ConcurrentQueue<string[]> Commands = new ConcurrentQueue<string[]>();
        StandaloneWebView view;
        int posted;
        static bool micSpeaking;

        static object Vector(string xyz) => xyz.Split(',').Select(float.Parse).ToArray() is var v ? new Vector3(v[0], v[1], v[2]) : null;

        void Update()
        {
            if (Audio.Microphone.Speaking != micSpeaking) Console.WriteLine("mic speaking " + (micSpeaking = Audio.Microphone.Speaking));
            while (Commands.TryDequeue(out var c))
            {
                if (c[0] == "urls") { Console.WriteLine("urls< " + string.Join(" ", StandaloneWebView.Instances.Select(v => v.Url))); continue; }
                if (c[0] == "dump") { Console.WriteLine("dump< " + Dump().ToJsonString()); continue; }
                if (c[0] == "input" && string.Join(" ", c[1..^1]) is var control)
                {
                    if (c[^1] is "down" or "up") UnityEngine.Input.Press(Enum.Parse<KeyCode>(control), c[^1] == "down");
                    else if (control == "mousePosition") UnityEngine.Input.mousePosition = (Vector3)Vector(c[^1]);
                    else UnityEngine.Input.SetAxis(control, float.Parse(c[^1]));
                    continue;
                }
                if (c[0] == "xr")
                {
                    var node = Enum.Parse<UnityEngine.XR.XRNode>(c[1]);
                    var v = (Vector3)Vector(c[3] + ",0,0");
                    if (c[2] == "pose") UnityEngine.XR.XRHeadset.SetPose(node, v, Quaternion.identity);
                    else UnityEngine.XR.XRHeadset.SetControl(node, c[2], new Vector2(v.x, v.y));
                    continue;
                }
                var types = c[1].Split('+').Select(n => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(n, false)).FirstOrDefault(t => t != null)).ToArray();
                var type = types[0];
                if (c[0] == "scene")
                {
                    const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    var go = new GameObject(c[2]);
                    go.SetActive(false);
                    foreach (var t in types) if (!go.GetComponent(t)) go.AddComponent(t);
                    var components = go.GetComponents<Component>();
                    // Its renderer draws with a material; its references to components point at its
                    // own; an event set to SetActive shows or hides it.
                    if (go.GetComponent<Renderer>() is Renderer drawn) drawn.sharedMaterials = new[] { new Material((Shader)null) };
                    foreach (var component in components.Where(x => x.GetType().Assembly != typeof(GameObject).Assembly))
                        foreach (var f in component.GetType().GetFields(all))
                            if (typeof(Component).IsAssignableFrom(f.FieldType) && f.GetValue(component) == null && go.GetComponent(f.FieldType) is Component own) f.SetValue(component, own);
                    foreach (var pair in c.Skip(3).Select(p => p.Split('=')))
                    {
                        if (pair[0] == "position") { go.transform.position = (Vector3)Vector(pair[1]); continue; }
                        var component = components.First(x => x.GetType().GetField(pair[0], all) != null);
                        var f = component.GetType().GetField(pair[0], all);
                        if (pair[1] == "SetActive" && (f.GetValue(component) ?? Activator.CreateInstance(f.FieldType)) is UnityEngine.Events.UnityEvent<bool> e) { e.AddListener(go.SetActive); f.SetValue(component, e); }
                        else f.SetValue(component, Convert.ChangeType(pair[1], f.FieldType));
                    }
                    go.SetActive(true);
                }
                var found = (UnityEngine.Object[])typeof(UnityEngine.Object).GetMethod("FindObjectsOfType", Type.EmptyTypes).MakeGenericMethod(type).Invoke(null, null);
                if (c[0] == "call" && found.Length > 0)
                {
                    var path = c[2].Split('.');
                    object target = path.SkipLast(1).Aggregate((object)found[0], (v, m) => v.GetType().GetProperty(m).GetValue(v));
                    var method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).First(m => m.Name == path[^1] && m.GetParameters().Length == c.Length - 3);
                    method.Invoke(target, method.GetParameters().Select((p, i) => p.ParameterType == typeof(Transform) ? ((Component)found[0]).transform : typeof(Component).IsAssignableFrom(p.ParameterType) ? GameObject.Find(c[i + 3]).GetComponent(p.ParameterType) : p.ParameterType == typeof(Vector3) ? Vector(c[i + 3]) : p.ParameterType == typeof(Color) && Vector(c[i + 3]) is Vector3 rgb ? new Color(rgb.x, rgb.y, rgb.z) : p.ParameterType == typeof(Unity.Mathematics.float2) && Vector(c[i + 3] + ",0") is Vector3 f ? new Unity.Mathematics.float2(f.x, f.y) : Convert.ChangeType(c[i + 3], p.ParameterType)).ToArray());
                }
                if (c[0] == "show")
                    foreach (Component o in found)
                        Console.WriteLine($"show {c[1]} {o.name} {c[2].Split('.').Aggregate((object)o, (v, m) => v?.GetType().GetProperty(m)?.GetValue(v) ?? v?.GetType().GetField(m, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(v))}");
            }
            var tablet = ZensatraManager<JalnoRel.UI.Tablet>.WeakInstance;
            var media = tablet == null ? null : (Media.Objects.WebView)typeof(JalnoRel.UI.Tablet).GetField("tablet", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(tablet);
            if (media == null || media.GetIWebView() is not StandaloneWebView current) return;
            if (current != view) { view = current; posted = 0; }
            while (posted < view.PostedMessages.Count) Console.WriteLine("page< " + view.PostedMessages[posted++]);
            while (Inbox.TryDequeue(out var message)) view.EmitMessage(message);
        }

        // A body part's place and its pitch and yaw in degrees (x, y, z, pitch, yaw).
        static JsonArray Pose(Transform t) => new JsonArray(t.position.x, t.position.y, t.position.z, t.eulerAngles.x, t.eulerAngles.y);

        // "dump": the avatars' and sounds' state as the program's own lookups find it.
        static JsonObject Dump()
        {
            var remotes = new JsonObject();
            foreach (var (id, avatar) in RemoteClients.Instance.Clients)
            {
                var head = avatar?.TryGetBodyPart(Protocol.Proto.Avatar.BodyPart.Head);
                if (head == null) continue;
                var hand = avatar.TryGetBodyPart(Protocol.Proto.Avatar.BodyPart.RightHand);
                var root = avatar.TryGetBodyPart(Protocol.Proto.Avatar.BodyPart.Root);
                remotes[$"{id}"] = new JsonObject
                {
                    ["nick"] = head.GetComponent<Avatars.Behaviours.IdentityBehaviour>().NicknameLabel.text,
                    ["tag"] = head.GetComponentInChildren<Avatars.NameTagBehaviour>().NormalNametag.activeSelf,
                    ["tagSpeaking"] = head.GetComponentInChildren<Avatars.NameTagBehaviour>().NormalNametag.GetComponent<UnityEngine.UI.Image>().color == Color.green,
                    ["speaking"] = Systems.AvatarLODSystem.Speaking.Contains(id),
                    ["mouth"] = head.GetComponent<Avatars.Behaviours.SalsaLipSync>().Salsa.average,
                    ["visible"] = root.GetComponent<Avatars.Behaviours.VisilibityBehaviour>().Visible,
                    ["gesture"] = Systems.Avatar.AvatarGestureSystem.TryGetPlayingGesture(id, out var g, out _) ? g : null,
                    ["model"] = string.Join(" ", avatar.ModelData),
                    ["root"] = Pose(root.transform),
                    ["head"] = Pose(head.transform),
                    ["hand"] = Pose(hand.transform),
                    ["laser"] = hand.GetComponentInChildren<Avatars.Tools.LaserPointing>() is { LaserRenderer.enabled: true } laser ? laser.LaserBaseTransform.localScale.z : 0,
                };
            }
            var output = new float[4800];
            AudioListener.GetOutputData(output, 0);
            var voiced = output.Where(x => x != 0).ToArray();
            return new JsonObject
            {
                ["remotes"] = remotes,
                ["gesture"] = Systems.Avatar.AvatarGestureSystem.TryGetPlayingGesture(Network.SessionClient.Instance.ClientId, out var local, out _) ? local : null,
                ["animator"] = Platforms.KBAMPlatform.Animator?.enabled,
                ["pitch"] = voiced.Skip(1).Where((x, i) => (x >= 0) != (voiced[i] >= 0)).Count() * 24000f / Math.Max(1, voiced.Length),
                ["sounds"] = new JsonArray(UnityEngine.Object.FindObjectsOfType<Audio.Events.AudioEvents>().Where(e => e.GetComponent<AudioSource>().isPlaying).Select(e => (JsonNode)e.name).ToArray()),
            };
        }
    }

    // A Player process with its log, what the program posted to the page, and the page's input.
    sealed class Player : IDisposable
    {
        readonly Process process;
        readonly StringBuilder log = new StringBuilder();
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        public readonly ManualResetEventSlim Joined = new ManualResetEventSlim(), Met = new ManualResetEventSlim();

        public Player(int http, int https, string dir, string name, string space = "room1", params string[] extra)
        {
            using var client = new HttpClient();
            string token = (string)JsonNode.Parse(client.GetStringAsync($"http://127.0.0.1:{http}/sign-in?name={name}").GetAwaiter().GetResult())["id_token"];
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, WorkingDirectory = Dir };
            foreach (var a in new[] { Path.Combine(Dir, "Player.dll"), "--frames", "12000", "-ZensatraBaseUrl", $"http://127.0.0.1:{http}",
                "-AUTH0_Namespace", $"127.0.0.1:{https}", "-AUTH0_AppClientId", "zensatra-local", "--url", $"zensatra://session:{space}/?token={token}" })
                start.ArgumentList.Add(a);
            // An extra "UNITY_NAME=VALUE" is a setting in the Player's environment, the rest are arguments.
            foreach (var a in extra) if (a.StartsWith("UNITY_")) start.Environment[a.Split('=')[0]] = a.Split('=', 2)[1]; else start.ArgumentList.Add(a);
            start.Environment["UNITY_PLAYER_DATA_DIR"] = DataDir = Path.Combine(dir, name);
            start.Environment["UNITY_TRUST_LOOPBACK_TLS"] = "1";
            start.Environment["DOTNET_STARTUP_HOOKS"] = typeof(PageHost).Assembly.Location;
            process = Process.Start(start);
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                lock (log) log.AppendLine(e.Data);
                lines.Add(e.Data);
                if (e.Data.StartsWith("SessionClient::SetClientId: New clientId")) Joined.Set();
                if (e.Data.StartsWith("RemoteClientList: New remote client")) Met.Set();
            };
            process.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string DataDir { get; }
        public string Log { get { lock (log) return log.ToString(); } }
        public Process Process => process;

        // The page's part: a message posted on the tablet's web view.
        public void Emit(string json) { process.StandardInput.WriteLine("emit " + json); process.StandardInput.Flush(); }
        public void Do(string command) { process.StandardInput.WriteLine("do " + command); process.StandardInput.Flush(); }
        public void Send(string topic, string args = "{}") => Emit(new JsonObject { ["topic"] = topic, ["args"] = args }.ToJsonString());

        // The URLs of all the Player's web views, space-separated.
        public string Urls() { process.StandardInput.WriteLine("do urls"); process.StandardInput.Flush(); return Next(l => l.StartsWith("urls< "))?.Substring(6); }

        // The next output line (from now on) that matches, or null when none comes in time.
        public string Next(Func<string, bool> match, int seconds = 60)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (lines.TryTake(out var line, until - DateTime.UtcNow is var left && left > TimeSpan.Zero ? left : TimeSpan.Zero))
                if (match(line)) return line;
            return null;
        }

        // The program's state as PageHost.Dump finds it.
        public JsonNode Dump() { process.StandardInput.WriteLine("do dump"); process.StandardInput.Flush(); return JsonNode.Parse(Next(l => l.StartsWith("dump< "), 30)?.Substring(6) ?? "null"); }

        // The args of the next message the program posts to the page under the topic.
        public JsonNode Posted(string topic, int seconds = 60)
        {
            var line = Next(l => l.StartsWith("page< ") && (string)JsonNode.Parse(l.Substring(6))?["topic"] == topic, seconds);
            return line == null ? null : JsonNode.Parse(line.Substring(6))["args"] ?? new JsonObject();
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
        }

        // Player/bin/<configuration>/net10.0, beside this test's own output folder.
        public static string Dir => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "Player", "bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0"));
    }
}
