/*
 * Each enabled camera with this component registers itself as the static first-person camera, and
 * the last one enabled wins. It also hides layer LocalHeadLayerMask from its own view.
 */
using UnityEngine;


namespace Zensatra.Cameras
{
    [RequireComponent(typeof(Camera))]
    public class FirstPersonCamera : MonoBehaviour
    {
        #region Static Variables
        private static Transform s_Instance;
        public static int LocalHeadLayerMask = 24;
        #endregion

        #region Unity Events
        private void OnEnable()
        {
            s_Instance = transform;
            // With LocalHeadLayerMask at 24 the mask is ~(1 << 24), so every layer except 24 is
            // drawn; the value is read again at each OnEnable.
            GetComponent<Camera>().cullingMask = ~(1 << FirstPersonCamera.LocalHeadLayerMask);
        }
        #endregion

        #region Static Methods
        public static Transform GetFirstPersonCameraTransform()
        {
            return s_Instance;
        }

        public static Camera GetFirstPersonCamera()
        {
            // Returns null until some instance has been enabled.
            return s_Instance == null ? null : s_Instance.GetComponent<Camera>();
        }
        #endregion

    }
}
