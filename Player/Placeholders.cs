// Blank placeholders for the prefabs, scenes and art that are not written: a prefab
// (Resources/Managers/<type>) is an object in no active hierarchy (under one inactive root)
// holding its component; a scene object holds the program's components. Their serialized
// references to engine objects point at blank placeholder objects of their types, as the
// prefab's or scene's data would. Instantiate then copies a prefab into the scene like any other.
using System;
using System.Reflection;
using UnityEngine;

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
            Fill(go.AddComponent(component), 0);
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

        static void Fill(Component component, int depth)
        {
            for (var t = component.GetType(); t != null && t.Assembly != typeof(MonoBehaviour).Assembly; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly)
                    {
                        var value = f.GetValue(component);
                        if (value == null) f.SetValue(component, Blank(f.FieldType, f.Name, depth));
                        // An enum setting holds one of its type's values (the first where unset).
                        else if (f.FieldType.IsEnum && !f.FieldType.IsDefined(typeof(FlagsAttribute), false) && !Enum.IsDefined(f.FieldType, value)) f.SetValue(component, Enum.GetValues(f.FieldType).GetValue(0));
                    }
        }

        static object Blank(Type type, string name, int depth)
        {
            if (!typeof(UnityEngine.Object).IsAssignableFrom(type) || type.IsAbstract || depth > 2) return null;
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                var go = new GameObject(name);
                go.transform.SetParent(Root, false);
                if (type == typeof(GameObject)) return go;
                var c = go.GetComponent(type) ?? go.AddComponent(type);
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
