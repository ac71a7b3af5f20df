using UnityEngine;

namespace Zensatra.UI
{
    /// <summary>
    /// Instantiates the menus prefab under the child canvas for the desktop version.
    /// </summary>
    public class DesktopUIHandler : MonoBehaviour
    {
        public GameObject MenusPrefab;

        private Canvas canvas;
    
        /// <summary>
        /// Needs a Canvas among the children; without one canvas is null and Awake throws.
        /// </summary>
        private void Awake()
        {
            canvas = GetComponentInChildren<Canvas>();

            Instantiate(MenusPrefab, canvas.transform);
        }
    }
}
