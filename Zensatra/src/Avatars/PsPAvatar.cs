/*
 * Bundles an avatar with its transform and a visibility behaviour root.
 */
using UnityEngine;

namespace Zensatra.Avatars
{
    public struct PsPAvatar
    {
        public Avatar Avatar;
        public Transform Transform;
        public Behaviours.VisilibityBehaviour Root;
    }
}
