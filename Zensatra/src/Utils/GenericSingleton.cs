using UnityEngine;

namespace Zensatra.Utils
{
    /// <summary>
    /// MonoBehaviour singleton created on first use on its own GameObject that survives scene
    /// loads.
    /// </summary>
    public class GenericSingleton<T> : MonoBehaviour where T : Component
    {
        private static T instance;

        public static T Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = FindObjectOfType<T>();
                    if (instance == null)
                    {
                        GameObject go = new GameObject(typeof(T).Name);
                        DontDestroyOnLoad(go);
                        instance = go.AddComponent<T>();
                    }
                }
                return instance;
            }
        }
    }
}
