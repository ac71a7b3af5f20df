using UnityEngine;

namespace Zensatra.Avatars.Gestures.Heuristics
{
    /// <summary>
    /// Global container for transient data passed into the heuristic each time we call "Retarget".
    /// </summary>
    internal static class VRHandshakeHeuristicData
    {
        //A player to target. This should be an "AvatarManager.GetAvatarByClientId"-able ID
        public static uint TargetId;
        
        //The origin around which our truncated cone is placed. For right now, it just casts a ray towards this point
        public static Vector3 Origin;
        
        //The transform of the local right hand corresponding to the following remote hand index
        public static Transform LocalPalm;
    }
}
