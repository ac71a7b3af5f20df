/*
 * Generic singleton base for managers, plus the attribute that lets a manager be created on first
 * access. Each closed type T has its own statics, and Awake stores the most recently awakened
 * component as the instance. Instance creates a manager on demand only for types marked
 * AllowImplicitInstantiation; WeakInstance and HasInstance never create one. CreateInstance is
 * also invoked by reflection for types marked InstantiateOnStart. It loads a prefab from Resources
 * or builds a bare object, then parents it under a persistent Managers root.
 */
using System;
using UnityEngine;

namespace Zensatra.Managers
{
    /// <summary>
    /// Visible only in this package/assembly
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    internal sealed class AllowImplicitInstantiationAttribute : Attribute
    {
    }


    /// <summary>
    /// Generic singleton class that Unity managers subclass
    /// </summary>
    public class ZensatraManager<T> : MonoBehaviour where T : Component
    {
        private static T internalInstance;

        /// <summary>
        /// True if we are permitted to create this manager if it doesn't already exist
        /// </summary>
        static bool allowImplicitInstantiation = typeof(T).GetCustomAttributes(typeof(AllowImplicitInstantiationAttribute), true).Length != 0;

        /// <summary>
        /// Returns the instance of this singleton.
        /// </summary>
        public static T Instance
        {
            get
            {
                return instance;
            }
        }
        protected static T instance
        {
            get
            {
                if (internalInstance == null && allowImplicitInstantiation)
                {
                    CreateInstance();
                }
                return internalInstance;
            }
        }

        protected static void CreateInstance()
        {
            // typeof(T) prints the full type name, so Analytics loads
            // Managers/Zensatra.Managers.Analytics. Without that prefab, a new GameObject named
            // Zensatra.Managers.AnalyticsInstance gets a fresh T.
            GameObject myObject = Resources.Load($"Managers/{typeof(T)}") as GameObject;
            GameObject myNewObject = null;

            if (myObject)
            {
                myNewObject = Instantiate(myObject);
                internalInstance = myNewObject.GetComponent<T>();
            }
            else
            {
                myNewObject = new GameObject($"{typeof(T)}Instance");
                internalInstance = myNewObject.AddComponent<T>();
            }

            // An existing active Managers object is reused. A new one is marked DontDestroyOnLoad,
            // so the managers under it persist across scene loads.
            var rootObject = GameObject.Find("Managers");
            if (!rootObject)
            {
                rootObject = new GameObject("Managers");
                DontDestroyOnLoad(rootObject);
            }
            myNewObject.transform.parent = rootObject.transform;
        }

        public static T WeakInstance
        {
            get
            {
                return internalInstance;
            }
        }

        public static bool HasInstance
        {
            get
            {
                return internalInstance != null;
            }
        }
        protected virtual void Awake()
        {
            // Any T that wakes later replaces the stored instance.
            internalInstance = this as T;
        }
    }
}
