/*
 * Marked obsolete. It keeps an inspector ground layer mask and search distance, and ResetRoot has
 * an empty body, so calling it does nothing.
 */
using UnityEngine;

namespace Zensatra.Tools
{
    [System.Obsolete]
    public class ResetRootPosition : MonoBehaviour
    {
        [Tooltip("LayerMask for ground layer.")]
        [SerializeField]
        private LayerMask groundLayerMask = 4096;
        [Tooltip("Maximum distance to search for ground.")]
        [SerializeField]
        private int maxResetDistance = 1000;

        [System.Obsolete]
        public void ResetRoot()
        {
        }
    }
}
