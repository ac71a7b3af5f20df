/*
 * Each F12 press flips this object's CanvasGroup between fully visible and fully transparent; any
 * alpha other than 1 becomes 1 on the next press.
 */
using UnityEngine;

namespace Zensatra.UI
{
    public class DesktopUIVisibility : MonoBehaviour
    {
        private CanvasGroup canvasGroup;
        
        private void Awake()
        {
            canvasGroup = GetComponent<CanvasGroup>();
        }

        private void Update()
        {
            if (UnityEngine.Input.GetKeyDown(KeyCode.F12))
            {
                canvasGroup.alpha = canvasGroup.alpha == 1 ? 0 : 1;
            }
        }
    }
}
