// Blank placeholders for the prefabs that are not written (Resources/Managers/<type>): a prefab is an
// object in no active hierarchy (under one inactive root), holding its component; the component's
// serialized references to engine objects point at blank placeholder objects of their types, as the
// prefab's data would. Instantiate then copies it into the scene like any prefab.
using System;
using System.Reflection;
using UnityEngine;

namespace Player
{
    static class Placeholders
    {
        static GameObject root;

        public static GameObject Prefab(Type component)
        {
            if (root == null) { root = new GameObject("Placeholders"); root.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(root); }
            var go = new GameObject(component.FullName);
            go.transform.SetParent(root.transform, false);
            Fill(go.AddComponent(component), 0);
            return go;
        }

        static void Fill(Component component, int depth)
        {
            for (var t = component.GetType(); t != null && t.Assembly != typeof(MonoBehaviour).Assembly; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && f.GetValue(component) == null)
                        f.SetValue(component, Blank(f.FieldType, f.Name, depth));
        }

        static object Blank(Type type, string name, int depth)
        {
            if (!typeof(UnityEngine.Object).IsAssignableFrom(type) || type.IsAbstract || depth > 2) return null;
            if (type == typeof(GameObject) || type == typeof(Transform))
            {
                var go = new GameObject(name);
                go.transform.SetParent(root.transform, false);
                return type == typeof(GameObject) ? go : go.transform;
            }
            if (typeof(Component).IsAssignableFrom(type))
            {
                var go = new GameObject(name);
                go.transform.SetParent(root.transform, false);
                var c = go.GetComponent(type) ?? go.AddComponent(type);
                Fill(c, depth + 1);
                return c;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return ScriptableObject.CreateInstance(type);
            return type.GetConstructor(Type.EmptyTypes)?.Invoke(null);
        }
    }
}
