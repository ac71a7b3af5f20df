/*
 * Chooses where one hand's pointing ray starts: the FingerTip under the local avatar's body part
 * for HandIndex, or defaultRayOrigin when none is found. RayOrigin is re-resolved on enable and
 * whenever the local avatar is set.
 */
using Zensatra.Avatars;
using Zensatra.Input;
using Zensatra.Managers;
using Zensatra.Tools.VR;

using UnityEngine;
using TMPro;
using UnityEngine.EventSystems;

namespace Zensatra.Tools
{
    /// <summary>
    /// MonoBehaviour used to setup right manipulators for different HMDs.
    /// </summary>
    public class Manipulator : MonoBehaviour
    {
        [Tooltip("Controller Id, must be set manually in the editor.")]
        [SerializeField]
        private int id;
        [Tooltip("Ray origin which is used when no avatar model is present.")]
        [SerializeField]
        private Transform defaultRayOrigin;

        public Transform RayOrigin { get; private set; }
        public int HandIndex => id;

        private Vector3 defaultRayOriginPosition;
        private Quaternion defaultRayOriginRotation;

        private void Awake()
        {
            // Cached so defaultRayOrigin can return to its authored local pose after following a
            // fingertip.
            defaultRayOriginPosition = defaultRayOrigin.localPosition;
            defaultRayOriginRotation = defaultRayOrigin.localRotation;
        }

        private void OnEnable()
        {
            Avatars.Avatars.LocalSet += OnFirstPersonAvatarSet;
            // Resolves immediately instead of waiting for the next LocalSet event.
            OnFirstPersonAvatarSet();
        }

        private void OnDisable()
        {
            Avatars.Avatars.LocalSet -= OnFirstPersonAvatarSet;
        }

        private void LateUpdate()
        {
            // Each frame, defaultRayOrigin either restores its saved local pose or copies the
            // fingertip's world pose, so anything using it tracks the finger.
            if (RayOrigin == defaultRayOrigin)
            {
                defaultRayOrigin.localPosition = defaultRayOriginPosition;
                defaultRayOrigin.localRotation = defaultRayOriginRotation;
            }
            else
            {
                defaultRayOrigin.position = RayOrigin.position;
                defaultRayOrigin.rotation = RayOrigin.rotation;
            }
        }

        private void OnFirstPersonAvatarSet()
        {
            Transform rayOrigin = Avatars.Avatars.TryGetLocalBodyPart(VRTools.IdToBodyPart(HandIndex))?.GetComponentInChildren<FingerTip>()?.transform;
            RayOrigin = rayOrigin != null ? rayOrigin : defaultRayOrigin;
        }
    }
}
