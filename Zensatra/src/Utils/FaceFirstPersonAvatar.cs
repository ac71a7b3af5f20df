/*
 * Registers this object's transform with FaceFirstPersonAvatarSystem while enabled and removes it
 * when disabled.
 */
using Zensatra.Systems.Utils;
using UnityEngine;

namespace Zensatra.Utils
{
    public class FaceFirstPersonAvatar : MonoBehaviour
    {
        void OnEnable() => FaceFirstPersonAvatarSystem.Add(transform);
        void OnDisable() => FaceFirstPersonAvatarSystem.Remove(transform);
    }
}
