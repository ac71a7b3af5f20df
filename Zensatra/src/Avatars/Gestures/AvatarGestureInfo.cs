using Zensatra.Avatars.Gestures.Heuristics;

namespace Zensatra.Avatars.Gestures
{
    /// <summary>
    /// Describes characteristics of a specific avatar gesture.
    /// </summary>
    public struct AvatarGestureInfo
    {
        /// <summary>
        /// Name of this gesture.
        /// </summary>
        public string Name;

        /// <summary>
        /// The director object used to play out this gesture.
        /// </summary>
        public AvatarGestureDirector DirectorPrefab;

        /// <summary>
        /// Describes specific behavior of this gesture.
        /// </summary>
        public AvatarGestureFlags Flags;

        /// <summary>
        /// Gesture descibes a response to another gesture. For example, agree in response to proposal. Both gestures should
        /// be mutual.
        /// </summary>
        public string ResponseTo;

        /// <summary>
        /// Override the gesture that was initially played by the initiator. For example, shake hands always completes with
        /// handshake.
        /// </summary>
        public string TargetGestureOverride;

        /// <summary>
        /// Initial playback time of this gesture for VR users.
        /// </summary>
        public float InitialTimeInVRMode;

        /// <summary>
        /// Heuristic predisposing AI transitions into this gesture (types of parameters available depend on the type of the
        /// concrete script implementation).
        /// </summary>
        public AvatarGestureHeuristic VRHeuristic;

        /// <summary>
        /// Heuristic predisposing AI transitions into this gesture (types of parameters available depend on the type of the
        /// concrete script implementation).
        /// </summary>
        public AvatarGestureHeuristic KBAMHeuristic;
        /// <summary>
        /// Each flag test requires every bit of the flag value to be set, so it also holds for
        /// combined flag values.
        /// </summary>
        public bool IsCancelable => (Flags & AvatarGestureFlags.Cancelable) == AvatarGestureFlags.Cancelable;
        public bool AllowsKBAMNavigation => (Flags & AvatarGestureFlags.AllowKBAMNavigation) == AvatarGestureFlags.AllowKBAMNavigation;
        public bool AllowsSnapTurn => (Flags & AvatarGestureFlags.AllowSnapTurn) == AvatarGestureFlags.AllowSnapTurn;
        public bool AllowsTeleport => (Flags & AvatarGestureFlags.AllowTeleport) == AvatarGestureFlags.AllowTeleport;
        public bool AllowsTabletNavigation => (Flags & AvatarGestureFlags.AllowTabletNavigation) == AvatarGestureFlags.AllowTabletNavigation;
    }
}
