/*
 * Each LateUpdate copies the HMD's local x and z onto this object with local y forced to zero, so
 * it follows the headset only horizontally.
 */
using Zensatra.Utils;
using UnityEngine;
using UnityEngine.XR;

namespace Zensatra.Input
{
    public class VRRoot : MonoBehaviour
    {
        public Transform HMD;

        private void Awake()
        {
        }

        private void LateUpdate()
        {
            if (HMD)
            {
                Vector3 pos = HMD.localPosition;
                pos.y = 0;
                transform.localPosition = pos;
            }
        }
    }
}
