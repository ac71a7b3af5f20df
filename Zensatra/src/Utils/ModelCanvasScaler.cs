using UnityEngine;

namespace Zensatra.Utils
{
    /// <summary>
    /// Scales the 3-D frame model around a canvas with the canvas size: at referenceSize the
    /// frame keeps the scale it was authored with.
    /// </summary>
    public class ModelCanvasScaler : MonoBehaviour
    {
        [SerializeField]
        Vector2 referenceSize = new Vector2(1000, 1000);

        Vector3 authoredScale;
        bool hasAuthoredScale;

        public void SetSize(Vector2 size)
        {
            if (!hasAuthoredScale)
            {
                authoredScale = transform.localScale;
                hasAuthoredScale = true;
            }
            transform.localScale = new Vector3(authoredScale.x * size.x / referenceSize.x, authoredScale.y * size.y / referenceSize.y, authoredScale.z);
        }
    }
}
