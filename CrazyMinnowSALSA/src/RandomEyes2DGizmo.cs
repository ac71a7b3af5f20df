/*
 * Component with no behavior, only a static field of type RandomEyes3DGizmo.
 */
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    public class RandomEyes2DGizmo : MonoBehaviour
    {
        public static RandomEyes3DGizmo instance;
    }
}
