// The start: does the engine's part and no more. It runs the [RuntimeInitializeOnLoadMethod]s,
// opens scene 0 "Initialization" with the program's own components, and runs the engine
// stand-in's frame loop until Application.Quit() (or --frames N). The command line is passed on.
using System;
using System.IO;
using UnityEngine;
using Zensatra.Audio;
using Zensatra.Flow;
using Zensatra.Network.Handlers;
using Zensatra.Platforms;
using Zensatra.UI;

namespace Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int frames = 0;
            int i = Array.IndexOf(args, "--frames");
            if (i >= 0 && i + 1 < args.Length) int.TryParse(args[i + 1], out frames);

            // The Windows profile folder that the program's file paths start from (Windows names
            // are case-insensitive; the program reads "userprofile"): the home folder.
            if (Environment.GetEnvironmentVariable("userprofile") == null)
                Environment.SetEnvironmentVariable("userprofile", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            string resources = Path.Combine(AppContext.BaseDirectory, "Resources");
            EngineLoop.LoadResource = (path, type) => LoadResource(resources, path, type);
            EngineLoop.BuildScenes.Add("Initialization");
            EngineLoop.SceneBuilders["Initialization"] = scene =>
            {
                Placeholders.SceneObject("Initialization", typeof(Initialization));
                // The platform made under it is the program's rig for the whole run.
                UnityEngine.Object.DontDestroyOnLoad(Placeholders.SceneObject("PlatformSetup", typeof(PlatformSetup)));
                // Managers that keep themselves across scenes in their own Awake (the audio event manager
                // holds the UI sounds; the Speech Graphics manager asks for its licence at start).
                AudioPlaceholders.Fill(Placeholders.SceneObject("AudioEventManager", typeof(Zensatra.Audio.Events.AudioEventManager)));
                Placeholders.SceneObject("UIDialogManager", typeof(UIDialogManager));
                Placeholders.SceneObject("SGManager", typeof(Zensatra.Systems.SpeechGraphics.SGManager));
                // The listener whose output the microphone's echo canceller reads.
                Placeholders.SceneObject("Listener", typeof(AudioListener), typeof(EchoAudioListener));
            };
            // The loading scene: LoadingSceneBehaviour lets the space's scene activate once loaded.
            EngineLoop.SceneBuilders["Loading"] = scene => Placeholders.SceneObject("Loading", typeof(LoadingSceneBehaviour));

            EngineLoop.RunInitializeOnLoadMethods(typeof(Initialization).Assembly, typeof(XRPlatform).Assembly);
            EngineLoop.LoadFirstScene();
            // Quitting ends the process, as the engine does, whatever threads the program left running.
            Environment.Exit(EngineLoop.Run(frames));
            return 0;
        }

        // Resources.Load: the text resources shipped in Zensatra/Resources (name.txt), and a
        // blank placeholder for a manager's prefab (Managers/<type>) and for the avatar art.
        static UnityEngine.Object LoadResource(string root, string path, Type type)
        {
            if (path.StartsWith("Managers/") && typeof(Initialization).Assembly.GetType(path.Substring(9)) is Type manager)
            {
                var prefab = Placeholders.Prefab(manager);
                if (prefab.GetComponent<Zensatra.Avatars.AvatarFactory>() is Zensatra.Avatars.AvatarFactory factory)
                    AvatarPlaceholders.Fill(factory);
                if (prefab.GetComponent<Zensatra.Systems.Avatar.AvatarGestureSystem>() is Zensatra.Systems.Avatar.AvatarGestureSystem gestures)
                    AvatarPlaceholders.Fill(gestures);
                if (prefab.GetComponent<Zensatra.Managers.UserVolumeMixerManager>() is Zensatra.Managers.UserVolumeMixerManager volumes)
                    AudioPlaceholders.Fill(volumes);
                if (prefab.GetComponent<Zensatra.Avatars.PersonalSpaceProtection>() is Zensatra.Avatars.PersonalSpaceProtection bubble)
                    AvatarPlaceholders.Fill(bubble);
                // The session client's prefab also holds the session's handlers: the local avatar's
                // sender (AvatarSpawner reads it there) and LocalScene, which loads the space's scene.
                if (manager == typeof(Zensatra.Network.SessionClient))
                {
                    prefab.AddComponent<Zensatra.Network.Avatars.LocalAvatar>();
                    prefab.AddComponent<LocalScene>();
                }
                // The microphone's Opus settings: 48 kHz voice in 20 ms frames, as the decoder expects.
                if (prefab.GetComponent<Zensatra.Audio.Microphone>() is Zensatra.Audio.Microphone microphone)
                {
                    microphone.opusSamplingRate = POpusCodec.Enums.SamplingRate.Sampling48000;
                    microphone.opusEncodingDelay = POpusCodec.Enums.Delay.Delay20ms;
                    microphone.opusApplicationType = POpusCodec.Enums.OpusApplicationType.Voip;
                }
                // The page's handlers: one child per component of Zensatra.JalnoRel.Components.
                if (manager == typeof(Zensatra.JalnoRel.Components.Components))
                    foreach (var t in manager.Assembly.GetTypes())
                        if (t.Namespace == manager.Namespace && t != manager && !t.IsAbstract && !t.IsNested && typeof(MonoBehaviour).IsAssignableFrom(t))
                            Placeholders.Child(prefab, t);
                // The tablet's dialog panel, each button's label on its button.
                if (manager == typeof(Zensatra.JalnoRel.UI.Tablet))
                {
                    // The nickname field, which sends the stored nickname whenever the local avatar is set.
                    Placeholders.Child(prefab, typeof(AvatarIdentityUI));
                    var error = Placeholders.Child(prefab, typeof(Zensatra.JalnoRel.UI.TabletError));
                    foreach (var label in new[] { "confirmButtonText", "cancelButtonText" })
                    {
                        var button = new GameObject(label.Replace("Text", ""));
                        button.transform.SetParent(error.transform, false);
                        ((Component)typeof(Zensatra.JalnoRel.UI.TabletError).GetField(label, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(error)).transform.SetParent(button.transform, false);
                    }
                    // The camera's viewfinder, shown only while the camera is open.
                    ((Component)typeof(Zensatra.JalnoRel.UI.Tablet).GetField("cameraImage", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(prefab.GetComponent<Zensatra.JalnoRel.UI.Tablet>())).gameObject.SetActive(false);
                }
                // The shared objects' data: asset table, spawn list, note/model/image templates, tools.
                ObjectPlaceholders.Fill(prefab);
                return prefab;
            }
            if (path == "ZensatraPlatformSettings")
                return Placeholders.PlatformSettings();
            if (ObjectPlaceholders.Resource(path) is GameObject placeholder)
                return placeholder;
            if (path == "Avatars/Configurator/DefaultAvatars")
                return AvatarPlaceholders.Defaults();
            string file = Path.Combine(root, path + ".txt");
            if (!type.IsAssignableFrom(typeof(TextAsset)) || !File.Exists(file))
                return null;
            return new TextAsset(File.ReadAllText(file).Trim()) { name = Path.GetFileName(path) };
        }
    }
}
