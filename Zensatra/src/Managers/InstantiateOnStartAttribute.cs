using System;
using UnityEngine;

namespace Zensatra.Managers
{
    /// <summary>
    /// Visible only in this package/assembly
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    internal sealed class InstantiateOnStartAttribute : Attribute
    {
        /// <summary>
        /// Guards against running twice, so each marked manager is created only once per play
        /// session.
        /// </summary>
        static bool initialized;
        [RuntimeInitializeOnLoadMethod]
        static void InstantiateManagers()
        {
            if (!Application.isPlaying || initialized)
            {
                return;
            }
            initialized = true;


            // Only closed, non-generic types that are marked InstantiateOnStart and directly
            // derive from a generic base are considered.
            foreach (Type type in typeof(ZensatraManager<>).Assembly.GetTypes())
            {
                // We don't want to handle open generics (such as ZensatraManager<>)
                // or things which don't subclass ZensatraManager<> at all.
                if (type.IsGenericType)
                {
                    continue;
                }
                // If there's no generic, check whether we derive from ZensatraManager
                // by getting the generic type from our superclass and checking
                // that it's ZensatraManager<>.
                if (type.BaseType?.IsGenericType != true)
                {
                    continue;
                }

                if (type.GetCustomAttributes(typeof(InstantiateOnStartAttribute), false).Length == 0)
                {
                    continue;
                }


                Type baseType = type;
                // Walks up the base types to reach ZensatraManager<T> and calls its non-public static
                // CreateInstance.
                while ((baseType = baseType.BaseType) != null)
                {
                    if (baseType.GetGenericTypeDefinition() == typeof(ZensatraManager<>))
                    {
                        baseType.GetMethod("CreateInstance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                                .Invoke(null, new object[0]);
                        break;
                    }
                }
            }
        }
    }
}
