namespace Zensatra.Managers
{
    using System.Collections.Generic;
    using System.Linq;
    using Zensatra.Avatars;
    using JalnoRel.UI;
    using Objects;
    using Platforms;
    using Tools;
    using Protocol.Proto.Avatar;
    using UnityEngine;
    using Avatar = Zensatra.Avatars.Avatar;

    /// <summary>
    /// Helper functions for teleport markers
    /// </summary>
    [InstantiateOnStart]
    public class TeleportMarkersManager : ZensatraManager<TeleportMarkersManager>
    {
        #region Serialized
        // Smallest radius of the regroup formation
        private const float regroupDistanceMin = 2f;

        // Largest radius of the regroup formation
        private const float regroupDistanceMax = 4.5f;

        // We want 0.5m spacing between team mates in a circle formation
        private const float regroupSpacing = 0.5f;

        // Mathf.PI * 2 alias
        private const float twoPi = 6.2831855f;

        // Mask of what counts as 'Ground'
        private static readonly LayerMask groundMask = 1 << 12;
        #endregion

        #region Non-Serialized
        // Avatar markers
        public List<TeleportMarker> Markers
        {
            get;
            private set;
        } = new List<TeleportMarker>();
        #endregion

        #region Callbacks
        /// <summary>
        /// Place all present team members around the local avatar, facing it.
        /// </summary>
        private void PlaceInCircle()
        {
            // Try get nessesary instances
            AvatarBodyPart localRoot = Avatars.TryGetLocalBodyPart(BodyPart.Root);
            if (!localRoot)
            {
                Debug.LogError("Regroup::RegroupImmediate: Unable to find local avatar root!");
                return;
            }

            // Get remote clients at the time of packet receival
            uint[] remoteUserIds = ZensatraManager<RemoteClients>.Instance.Clients.Keys.ToArray();

            // Get our own position
            Vector3 origin = localRoot.transform.position;

            // Calculate optimized radius...
            float radius = (regroupSpacing * remoteUserIds.Count() * 2f) / twoPi;
            // .. capped outwards ..
            bool tooSteep = radius > regroupDistanceMax;
            // .. nor too close to us
            radius = Mathf.Clamp(radius, regroupDistanceMin, regroupDistanceMax);

            // Get a position to our right
            Vector3 target = origin + localRoot.transform.right * radius;

            // Get a rotation towards the center
            Quaternion rotation = Quaternion.LookRotation(origin - target);

            // Calculate positions in a circle out from us, facing the our position
            for (int i = 0; i < remoteUserIds.Count(); i++)
            {
                // Calculate radians by angle units
                float angleRadians;
                // Full circle: 4 users get angles 0, π/2, π and 3π/2.
                if (tooSteep)
                {
                    angleRadians = (twoPi / remoteUserIds.Count()) * i;
                }
                else
                {
                    // Spawn in an arc while the radius isn't capped
                    angleRadians = Mathf.PI * (i + 1) / (remoteUserIds.Count() + 1);
                }

                // Calculate avatar position in polar cooridinates
                float x = Mathf.Sin(angleRadians) * radius;
                // Sin gives x and Cos gives z, so angle 0 points along the rotation's forward
                // axis.
                float z = Mathf.Cos(angleRadians) * radius;

                // Calculate a vector from the world position to this point 
                Vector3 positionPolarCoordinates = new Vector3(x, 0, z);

                // Find a world position by rotating the avatar position
                // around a corresponding camera position, angled towards us.
                Vector3 avatarPos = origin + (rotation * positionPolarCoordinates);

                // Make the avatar look at us
                Vector3 avatarRotation = Quaternion.LookRotation(origin - avatarPos).eulerAngles;
                // Only yaw is kept so avatars stay upright on slopes.
                avatarRotation.x = avatarRotation.z = 0f;

                // Correction for terrains
                avatarPos.y = GetGroundLevel(avatarPos);

                // Indices match because ids come from the same Keys snapshot used for the count.
                ZensatraManager<RemoteClients>.Instance.SetPosition(remoteUserIds[i], avatarPos);
                ZensatraManager<RemoteClients>.Instance.SetRotation(remoteUserIds[i], avatarRotation);
            }
        }

        private void AddInternal(TeleportMarker marker)
        {
            Markers.Add(marker);
        }

        private void RemoveInternal(TeleportMarker marker)
        {
            Markers.Remove(marker);
        }

        private void RegroupImmediateInternal()
        {
            PlaceInCircle();
        }

        /// <summary>
        /// Returns quietly when no markers exist; an unknown markerName gives a null marker and the
        /// first GetTransform call throws.
        /// </summary>
        private void GoToÍnternal(string markerName, bool group)
        {
            // No markers
            if (Markers.Count == 0)
            {
                return;
            }

            // Find tablet in scene
            Vector3 prevTabletOffset = Vector3.zero;
            // The tablet offset is taken before the move and restored after it, so in VR and on
            // Android the tablet follows the user.
            bool moveTablet = Platforms.DesktopPlatform.CurrentMode == DesktopPlatform.Mode.VR ||
                              Application.platform == RuntimePlatform.Android;
            if (moveTablet)
            {
                prevTabletOffset = JalnoRel.UI.Tablet.GetPosition() - ZensatraManager<InputManager>.Instance.CurrentRoot.position;
            }

            // Choose marker by name
            TeleportMarker marker = Markers.FirstOrDefault(x => x.Name == markerName);
            if (!group)
            {
                // Regular single-pointer teleportation
                Transform markerTransform = marker.GetTransform();

                Vector3 pos = marker.Offset == TeleportMarker.TeleportOffset.Root
                    ? markerTransform.position
                    : GetHeadOffset(markerTransform.position, Avatars.Local);
                ZensatraManager<InputManager>.Instance.SetPosition(pos, markerTransform);

                Vector3 rotation = marker.RotateOnTeleport
                    ? markerTransform.rotation.eulerAngles
                    : ZensatraManager<InputManager>.Instance.CurrentRoot.rotation.eulerAngles;
                ZensatraManager<InputManager>.Instance.SetRotation(rotation);
            }
            else
            {
                //avatars
                uint[] remoteUserIds = ZensatraManager<RemoteClients>.Instance.Clients.Keys.ToArray();
                // Keys and Values of the same dictionary are enumerated in matching order, so
                // avatars[i] belongs to remoteUserIds[i].
                Avatar[] avatars = ZensatraManager<RemoteClients>.Instance.Clients.Values.ToArray();

                // There's one additional marker transform - for the local avatar.
                Transform[] markerTransforms = marker.GetTransforms(remoteUserIds.Length + 1);

                // Position local avatar
                Vector3 pos = marker.Offset == TeleportMarker.TeleportOffset.Root
                    ? markerTransforms[0].position
                    : GetHeadOffset(markerTransforms[0].position, Avatars.Local);
                Vector3 rotation = marker.RotateOnTeleport
                    ? markerTransforms[0].rotation.eulerAngles
                    : ZensatraManager<InputManager>.Instance.CurrentRoot.rotation.eulerAngles;
                // The local user is placed first because PlaceInCircle below reads the local root
                // position.
                ZensatraManager<InputManager>.Instance.SetPosition(pos, markerTransforms[0]);
                ZensatraManager<InputManager>.Instance.SetRotation(rotation);

                // Position remote avatars
                if (marker.Count() > 1)
                {
                    for (int i = 0; i < remoteUserIds.Length; i++)
                    {
                        pos = marker.Offset == TeleportMarker.TeleportOffset.Root
                            ? markerTransforms[i + 1].position
                            : GetHeadOffset(markerTransforms[i + 1].position, avatars[i]);
                        rotation = marker.RotateOnTeleport
                            ? markerTransforms[i + 1].rotation.eulerAngles
                            : avatars[i].transform.rotation.eulerAngles;
                        ZensatraManager<RemoteClients>.Instance.SetPosition(remoteUserIds[i], pos);
                        ZensatraManager<RemoteClients>.Instance.SetRotation(remoteUserIds[i], rotation);
                    }
                }
                else
                {
                    // Only one marker, spread out avatars in a circle
                    // Relies on correct local avatar position
                    PlaceInCircle();
                }
            }

            if (moveTablet)
            {
                // Restore relative position of the tablet
                JalnoRel.UI.Tablet.SetPosition(ZensatraManager<InputManager>.Instance.CurrentRoot.position + prevTabletOffset);
            }
        }

        /// <summary>
        /// Probes up to 10 units upward, then casts down from the hit (or 5 units up) onto layer
        /// 12; with no ground hit, point.y is kept.
        /// </summary>
        private static float GetGroundLevel(Vector3 point)
        {
            // Fallback value
            float groundLevel = point.y;

            // If there's something above, start raycast from there so that point.y can only extend upwards
            Vector3 startPoint = point + Vector3.up * 5f;
            if (Physics.Raycast(point, Vector3.up, out RaycastHit hit, 10f))
            {
                startPoint = hit.point;
            }

            // Cast down to find downwards/upwards deviation
            if (Physics.Raycast(startPoint, Vector3.down, out RaycastHit groundHit, 10f, groundMask.value) && (point.y != groundHit.point.y))
            {
                groundLevel = groundHit.point.y;
            }
            return groundLevel;
        }

        private static Vector3 GetHeadOffset(Vector3 target, Avatar avatar)
        {
            if (avatar)
            {
                AvatarBodyPart simpleRoot = avatar.TryGetBodyPart(BodyPart.Root);
                AvatarBodyPart headSphere = avatar.TryGetBodyPart(BodyPart.Head);
                // Lowers the target by the head-to-root height, so a marker placed at head height
                // puts the root where the feet go; this assumes both body parts exist.
                return new Vector3(target.x, target.y - (headSphere.transform.position.y - simpleRoot.transform.position.y), target.z);
            }
            return target;
        }
        #endregion

        #region API

        /// <summary>
        /// Adds a marker
        /// </summary>
        /// <param name="marker">Marker object to add</param>
        public static void Add(TeleportMarker marker)
        {
            if (ZensatraManager<TeleportMarkersManager>.HasInstance)
            {
                ZensatraManager<TeleportMarkersManager>.Instance.AddInternal(marker);
            }
        }

        /// <summary>
        /// Removes a marker
        /// </summary>
        /// <param name="marker">Marker object to remove</param>
        public static void Remove(TeleportMarker marker)
        {
            if (ZensatraManager<TeleportMarkersManager>.HasInstance)
            {
                ZensatraManager<TeleportMarkersManager>.Instance.RemoveInternal(marker);
            }
        }

        /// <summary>
        /// Immediately place all remote avatars in a circle around the local presence
        /// </summary>
        public static void RegroupImmediate()
        {
            if (ZensatraManager<TeleportMarkersManager>.HasInstance)
            {
                ZensatraManager<TeleportMarkersManager>.Instance.RegroupImmediateInternal();
            }
        }

        /// <summary>
        /// Possibly move the local client to the location of a teleport marker
        /// </summary>
        /// <param name="markerName">Name of the teleport marker to go to</param>
        /// <param name="group">Set to true to move all or the local avatar as well.</param>
        public static void GoTo(string markerName, bool group)
        {
            if (ZensatraManager<TeleportMarkersManager>.HasInstance)
            {
                ZensatraManager<TeleportMarkersManager>.Instance.GoToÍnternal(markerName, group);
            }
        }
        #endregion
    }
}
