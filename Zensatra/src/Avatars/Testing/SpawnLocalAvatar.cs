/*
 * Holds an inspector-assigned Avatar prefab reference; the class declares no methods.
 */
using UnityEngine;

namespace Zensatra.Avatars.Testing
{
    public class SpawnLocalAvatar : MonoBehaviour
    {
#pragma warning disable 0649
        [SerializeField, Tooltip("Avatar to spawn.")]
        private Avatar prefab;
#pragma warning restore 0649
    }
}
