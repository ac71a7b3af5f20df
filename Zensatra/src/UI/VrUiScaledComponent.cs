/*
 * Caches the RectTransform's local scale in Awake and returns that stored value, so later scale
 * changes are not reflected.
 */
using UnityEngine;

namespace Zensatra.UI
{
    public class VrUiScaledComponent : MonoBehaviour
    {
        private Vector3 scale;

        private void Awake()
        {
            scale = GetComponent<RectTransform>().localScale;
        }

        public Vector3 GetScale() { return scale; }
    }
}
