// Blank placeholders for the prefabs, scenes and art that are not written: a prefab
// (Resources/Managers/<type>) is an object in no active hierarchy (under one inactive root)
// holding its component; a scene object holds the program's components. Their serialized
// references to engine objects point at blank placeholder objects of their types, as the
// prefab's or scene's data would: a component the object holds itself, else a part of the
// prefab's own (a child), or, for a reference to another prefab that the code instantiates (a
// field named for a prefab), a template under the inactive root. Instantiate then copies a
// prefab with its parts into the scene like any other.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Zensatra.Input;
using Zensatra.Media.Objects;
using Zensatra.Platforms;

namespace Player
{
    static class Placeholders
    {
        static GameObject root;

        static Transform Root
        {
            get
            {
                if (root == null) { root = new GameObject("Placeholders"); root.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(root); }
                return root.transform;
            }
        }

        public static GameObject Prefab(Type component)
        {
            var go = new GameObject(component.FullName);
            go.transform.SetParent(Root, false);
            Fill(Add(go, component), 0);
            return go;
        }

        public static GameObject SceneObject(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            foreach (var type in components) Fill(go.AddComponent(type), 0);
            go.SetActive(true);
            return go;
        }

        // A part of a prefab of its own: a child holding the component.
        public static Component Child(GameObject parent, Type component, string name = null)
        {
            var go = new GameObject(name ?? component.Name);
            go.transform.SetParent(parent.transform, false);
            var c = Add(go, component);
            Fill(c, 1);
            return c;
        }

        // Resources/ZensatraPlatformSettings: the desktop platform, a template whose KBAM and VR
        // sub-platforms, UI input modules, event system and local input listener are its own parts.
        public static PlatformSettings PlatformSettings()
        {
            var go = new GameObject("DesktopPlatform");
            go.transform.SetParent(Root, false);
            var kbamModule = go.AddComponent<KBAMInputModule>();
            var vrModule = go.AddComponent<UnityEngine.XR.Interaction.Toolkit.UI.XRUIInputModule>();
            go.AddComponent<UnityEngine.EventSystems.EventSystem>();
            var desktop = go.AddComponent<DesktopPlatform>();
            desktop.KBAM = Rig((KBAMPlatform)Child(go, typeof(KBAMPlatform), "KBAM"));
            desktop.VR = (AbstractPlatform)Child(go, typeof(XRPlatform), "VR");
            desktop.KBAMInputModule = kbamModule;
            desktop.VRInputModule = vrModule;
            Child(go, typeof(LocalInput));
            VRPlaceholders.Fill(desktop.VR.gameObject);
            var settings = ScriptableObject.CreateInstance<PlatformSettings>();
            typeof(PlatformSettings).GetField("platformPrefab", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(settings, desktop);
            return settings;
        }

        // The desktop rig: the head inside the flying root inside the root of the input, the view
        // (event) camera and the photo camera (off until the camera opens) in the head; walking at
        // 1.4 m/s (1 m/s sideways, twice as fast with Left Shift), mouse look at 2 degrees a unit,
        // pitch within 80 degrees, F toggles flying.
        static KBAMPlatform Rig(KBAMPlatform kbam)
        {
            var input = (KBAMInput)Get(kbam, "input");
            var photo = (Camera)Get(kbam, "camera");
            Transform Part(string field) => ((Component)Get(input, field)).transform;
            Part("flyingRoot").SetParent(Part("root"), false);
            Part("head").SetParent(Part("flyingRoot"), false);
            Part("eventCamera").SetParent(Part("head"), false);
            photo.transform.SetParent(Part("head"), false);
            photo.gameObject.SetActive(false);
            (input.MaxForwardSpeed, input.MaxSidewaysSpeed, input.SprintSpeedMultiplier, input.SprintKey) = (1.4f, 1f, 2f, KeyCode.LeftShift);
            (input.MouseSensitivity, input.PitchLimit, input.ConstraintTogglerKey) = (2f, 80f, KeyCode.F);
            return kbam;
        }

        // A component's field by name, a private one of a base type too.
        internal static object Get(Component component, string field) => Field(component.GetType(), field).GetValue(component);
        internal static void Set(Component component, string field, object value) => Field(component.GetType(), field).SetValue(component, value);
        static FieldInfo Field(Type type, string name) => type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? Field(type.BaseType, name);

        // What the code looks up on a prefab's object beside its component.
        static readonly Dictionary<Type, Type[]> Beside = new Dictionary<Type, Type[]>
        {
            // The web view's canvas: the blit surface reads its rect and renderer and draws under its canvas.
            [typeof(WebViewCanvasPrefab)] = new[] { typeof(RectTransform), typeof(CanvasRenderer), typeof(Canvas) },
            // The plug-in's canvas web view (the desktop view's part): a canvas UI object.
            [typeof(Vuplex.WebView.CanvasWebViewPrefab)] = new[] { typeof(RectTransform), typeof(CanvasRenderer), typeof(Canvas) },
            // A panel's picture: the texture consumer sets the RawImage it sits on.
            [typeof(RawImageMaterialConsumer)] = new[] { typeof(UnityEngine.UI.RawImage) },
            // The avatars' manager: the personal space switch and bubble.
            [typeof(Zensatra.Avatars.Avatars)] = new[] { typeof(Zensatra.Avatars.PersonalSpaceHandler), typeof(Zensatra.Avatars.PersonalSpaceProtection) },
            // The gizmos' manager: the gizmo plug-in's app, above its focus camera (a part of its own).
            [typeof(Zensatra.Managers.TransformGizmoManager)] = new[] { typeof(RTG.RTGApp) },
            // The web whiteboard: the controller of its web view.
            [typeof(Zensatra.Tools.WebViewWhiteboard)] = new[] { typeof(Zensatra.Tools.CanvasWebViewController) },
        };

        static Component Add(GameObject go, Type component)
        {
            if (Beside.TryGetValue(component, out var beside)) foreach (var type in beside) go.AddComponent(type);
            return go.AddComponent(component);
        }

        static void Fill(Component component, int depth)
        {
            for (var t = component.GetType(); t != null && t.Assembly != typeof(MonoBehaviour).Assembly; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly)
                    {
                        var value = f.GetValue(component);
                        if (value == null) f.SetValue(component, Blank(f.FieldType, f.Name, depth, component.transform));
                        // An enum setting holds one of its type's values (the first where unset).
                        else if (f.FieldType.IsEnum && !f.FieldType.IsDefined(typeof(FlagsAttribute), false) && !Enum.IsDefined(f.FieldType, value)) f.SetValue(component, Enum.GetValues(f.FieldType).GetValue(0));
                    }
        }

        static object Blank(Type type, string name, int depth, Transform owner)
        {
            if (!typeof(UnityEngine.Object).IsAssignableFrom(type) || type.IsAbstract) return null;
            if (type == typeof(Material)) return new Material((Shader)null);
            bool template = name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0 && !name.Equals(type.Name, StringComparison.OrdinalIgnoreCase);
            if (!template && type != typeof(Transform) && typeof(Component).IsAssignableFrom(type) && owner.gameObject.GetComponent(type) is Component own) return own;
            // Deeper down only an object's own components are set (no new parts).
            if (depth > 2) return null;
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                var go = new GameObject(name);
                go.transform.SetParent(template ? Root : owner, false);
                if (type == typeof(GameObject)) return go;
                var c = go.GetComponent(type) ?? Add(go, type);
                if (c is Renderer renderer) renderer.sharedMaterials = new[] { new Material((Shader)null) };
                Fill(c, depth + 1);
                return c;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                // An asset's texts are one blank text each.
                var asset = ScriptableObject.CreateInstance(type);
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
                    if (f.GetValue(asset) is System.Collections.Generic.List<string> texts && texts.Count == 0) texts.Add("");
                return asset;
            }
            return type.GetConstructor(Type.EmptyTypes)?.Invoke(null);
        }
    }
}
