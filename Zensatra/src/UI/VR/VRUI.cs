/*
 * Exposes the last-awakened instance's HMD, spawn, tablet and waist transforms and its event
 * camera through static properties. Only EventCamera tolerates a missing instance, by returning
 * null. Each frame the spawn transform takes on the HMD's yaw and local position.
 */
using UnityEngine;

namespace Zensatra.UI.VR
{
    /// <summary>
    /// Provides a few handy static properties for quick use inside of VR UIs.
    /// </summary>
    public class VRUI : MonoBehaviour
    {
        private static VRUI instance;

        [Tooltip("Event camera, used for configuring sending event correctly.")]
        [SerializeField]
        private Camera eventCamera;

        [SerializeField]
        private Transform hmd;

        [SerializeField]
        private Transform spawn;

        [SerializeField]
        private Transform tabletPivot;

        [SerializeField]
        private Transform waistPivot;

        public static Camera EventCamera => instance == null ? null : instance.eventCamera;
        public static Vector3 TabletPivotPosition => instance.tabletPivot.position;
        public static Quaternion TabletPivotRotation => instance.tabletPivot.rotation;
        public static Vector3 HMDForward => instance.hmd.forward;
        public static Vector3 HMDPosition => instance.hmd.position;
        public static Transform SpawnTransform => instance.spawn;
        public static Transform WaistPivotTransform => instance.waistPivot;

        private void Awake()
        {
            instance = this;
        }

        private void Update()
        {
            // Pitch and roll are dropped so that spawn stays upright: HMD angles of (30, 90, 10)
            // give a spawn rotation of (0, 90, 0).
            Vector3 spawnEulerAngles = hmd.rotation.eulerAngles;
            spawnEulerAngles.x = 0.0f;
            spawnEulerAngles.z = 0.0f;
            spawn.rotation = Quaternion.Euler(spawnEulerAngles);
            // Copying localPosition makes the world positions match only when spawn and hmd share
            // a parent frame.
            spawn.localPosition = hmd.localPosition;
        }
    }
}
