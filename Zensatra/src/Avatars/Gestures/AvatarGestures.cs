using UnityEngine;

namespace Zensatra.Avatars.Gestures
{
    // Mirrors flag bit values in protobuf
    [System.Flags]
    public enum AvatarGestureFlags
    {
        /// <summary>
        /// Values must match the protobuf bits. Renumbering changes what is sent over the wire.
        /// </summary>
        None                  = 0,
        Cancelable            = 1 << 0,
        AllowKBAMNavigation   = 1 << 1,
        AllowSnapTurn         = 1 << 2,
        AllowTeleport         = 1 << 3,
        /// <summary>
        /// Bits combine, for example Cancelable | AllowTeleport = 9.
        /// </summary>
        AllowTabletNavigation = 1 << 4, // Only applicable while in world
    }

    // Mirrors values in protobuf
    public enum GestureAvatarType
    {
        /// <summary>
        /// Order must match the protobuf values: Leader = 0, Follower = 1.
        /// </summary>
        Leader,
        Follower
    }

    // Mirrors indices in protobuf
    public enum GestureHandIndex
    {
        Left,
        Right
    }
    
    [System.Flags]
    public enum GestureVROverrideFlags
    {
        /// <summary>
        /// Never is the empty set. Remote and Local may both be set (3).
        /// </summary>
        Never = 0,
        Remote = 1 << 0,
        Local = 1 << 1,
    }
}
