/*
 * Editor-created asset that holds one gesture's settings. GetInfo copies them into a new
 * AvatarGestureInfo value. It takes the gesture name from the asset's own name and reduces the
 * ResponseTo and TargetGestureOverride asset references to their names, or to null when unset.
 */
using Zensatra.Avatars.Gestures.Heuristics;
using UnityEngine;

namespace Zensatra.Avatars.Gestures
{
    /// <summary>
    /// Describes a gesture.
    /// </summary>
    [CreateAssetMenu(menuName = "Zensatra/Avatars/Gestures/Gesture Asset")]
    public class AvatarGestureAsset : ScriptableObject
    {
        [SerializeField]
        private AvatarGestureDirector directorPrefab;
        [SerializeField]
        private AvatarGestureFlags flags;
        [SerializeField]
        private AvatarGestureAsset responseTo;
        [SerializeField]
        private AvatarGestureAsset targetGestureOverride;
        [SerializeField]
        private float initialTimeInVRMode;
        [SerializeField]
        private AvatarGestureHeuristic vrHeuristic;
        [SerializeField]
        private AvatarGestureHeuristic kbamHeuristic;

        /// <summary>
        /// Unlike GetInfo, which passes on only the name, this returns the referenced asset itself.
        /// </summary>
        public AvatarGestureAsset ResponseTo => responseTo;

        public AvatarGestureInfo GetInfo()
        {
            return new AvatarGestureInfo()
            {
                Name = name,
                DirectorPrefab = directorPrefab,
                Flags = flags,
                ResponseTo = responseTo?.name,
                TargetGestureOverride = targetGestureOverride?.name,
                InitialTimeInVRMode = initialTimeInVRMode,
                VRHeuristic = vrHeuristic,
                KBAMHeuristic = kbamHeuristic
            };
        }
    }
}
