/*
 * Draws the RandomEyesGizmo icon at the object's position in the Scene view while showGizmo is
 * true.
 */
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    public class RandomEyes3DGizmo : MonoBehaviour
    {
        public static RandomEyes3DGizmo instance;
        public bool showGizmo = true;

        void OnDrawGizmos()
        {
            if (showGizmo)
                Gizmos.DrawIcon(transform.position, "RandomEyesGizmo");
        }
    }
}
