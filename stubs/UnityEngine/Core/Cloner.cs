// Stand-in for the Unity engine's Object.Instantiate: copies a GameObject with its children and components
// (serialized fields, references inside the copy remapped), or another object. Written from this program's calls only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
namespace UnityEngine
{
    static class Cloner
    {
        static readonly MethodInfo mwc = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? pos, Quaternion? rot)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is not (GameObject or Component))
            {
                // MemberwiseClone is shallow, so the copy shares lists, arrays and nested objects
                // with the original; Unity instead copies the object's serialized data, so the
                // copy gets its own.
                var copy = (Object)mwc.Invoke(original, null);
                copy.NewIdentity(); copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject) { EngineLoop.Message(copy, "Awake"); EngineLoop.Message(copy, "OnEnable"); }
                return copy;
            }
            var srcGo = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = Shell(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            foreach (var kv in map) if (kv.Key is Component sc && sc is not Transform) CopyFields(sc, (Component)kv.Value, map);
            var t = root.transform; var st = srcGo.transform;
            if (pos.HasValue) { t.SetParent(parent, false); t.position = pos.Value; t.rotation = rot.Value; }
            else if (parent == null || worldSpace) { t.SetParent(parent, false); t.position = st.position; t.rotation = st.rotation; }
            else t.SetParent(parent, false);
            EngineLoop.ActivationChanged(new List<GameObject>(), EngineLoop.ActiveSet(root));
            return original is GameObject ? root : map[original];
        }
        static GameObject Shell(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(true) { name = src.name, tag = src.tag, layer = src.layer };
            g.activeSelfFlag = false; g.sceneHandle = SceneManagement.SceneManager.ActiveHandle;
            if (src.transform is RectTransform) g.ReplaceTransform(new RectTransform());
            var st = src.transform; var t = g.transform;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            if (st is RectTransform sr && t is RectTransform r) { r.anchorMin = sr.anchorMin; r.anchorMax = sr.anchorMax; r.pivot = sr.pivot; r.sizeDelta = sr.sizeDelta; }
            map[src] = g; map[st] = t;
            foreach (var c in src.components)
                if (c is not Transform && !c.destroyed)
                {
                    var n = (Component)Activator.CreateInstance(c.GetType(), true);
                    n.go = g; g.components.Add(n); if (n is MonoBehaviour mb) EngineLoop.behaviours.Add(mb);
                    map[c] = n;
                }
            foreach (var ch in st.children) { var cg = Shell(ch.go, map); cg.transform.parentTr = t; t.children.Add(cg.transform); }
            g.activeSelfFlag = src.activeSelf;
            return g;
        }
        static bool EngineType(Type t) => t.Assembly == typeof(Object).Assembly;
        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (var t = src.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (t == typeof(MonoBehaviour)) continue;
                    if (EngineType(t)) f.SetValue(dst, TryCopy(f.GetValue(src), f.FieldType, map, 0, out var e) ? e : f.GetValue(src));
                    else if (Serialized(f) && TryCopy(f.GetValue(src), f.FieldType, map, 0, out var v)) f.SetValue(dst, v);
                }
        }
        /// <summary>The serializer's defaults: a serialized field left null holds an empty array or list, an empty string or a new serializable object.</summary>
        internal static void InitSerialized(object o, int depth)
        {
            for (var t = o.GetType(); t != null && !EngineType(t) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Serialized(f) || f.GetValue(o) != null) continue;
                    var ft = f.FieldType;
                    if (ft == typeof(string)) f.SetValue(o, "");
                    else if (ft.IsArray && ft.GetArrayRank() == 1) f.SetValue(o, Array.CreateInstance(ft.GetElementType(), 0));
                    else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(o, Activator.CreateInstance(ft));
                    else if (depth < 7 && ft.IsClass && !ft.IsAbstract && ft.IsDefined(typeof(SerializableAttribute), false) && !typeof(Object).IsAssignableFrom(ft) && !typeof(Delegate).IsAssignableFrom(ft) && ft.GetConstructor(Type.EmptyTypes) is { } ctor)
                    { var v = ctor.Invoke(null); InitSerialized(v, depth + 1); f.SetValue(o, v); }
                }
        }
        internal static bool Serialized(FieldInfo f) => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsLiteral && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));
        static bool TryCopy(object v, Type type, Dictionary<Object, Object> map, int depth, out object r)
        {
            r = v;
            if (depth > 10) return false;
            if (v == null) return !type.IsValueType;
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(type)) { if (map.TryGetValue((Object)v, out var m)) r = m; return true; }
            if (type.IsArray && type.GetArrayRank() == 1)
            {
                var a = (Array)v; var et = type.GetElementType(); var n = Array.CreateInstance(et, a.Length);
                for (int i = 0; i < a.Length; i++) if (TryCopy(a.GetValue(i), et, map, depth + 1, out var e)) n.SetValue(e, i); else return false;
                r = n; return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = type.GetGenericArguments()[0]; var n = (IList)Activator.CreateInstance(type);
                foreach (var x in (IList)v) if (TryCopy(x, et, map, depth + 1, out var e)) n.Add(e); else return false;
                r = n; return true;
            }
            if (!type.IsDefined(typeof(SerializableAttribute), false) || type.IsInterface || typeof(Delegate).IsAssignableFrom(type)) return false;
            if (type.IsValueType && EngineType(type)) return true;
            // The copy keeps the value's runtime type, whereas Unity, for a field without
            // SerializeReference, serializes by the declared field type, so a derived instance
            // comes back as the base type.
            var c = RuntimeHelpers.GetUninitializedObject(v.GetType());
            v.GetType().GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(c, null);
            for (var t = v.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(f) || EngineType(t)) { if (TryCopy(f.GetValue(v), f.FieldType, map, depth + 1, out var e)) f.SetValue(c, e); }
            r = c; return true;
        }
    }
}
