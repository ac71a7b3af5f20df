using UnityEngine;
using UnityEngine.EventSystems;
using Zensatra.Platforms;

namespace Zensatra.Browser.Vuplex
{
    public class WebViewInteraction : MonoBehaviour, ISelectHandler, IDeselectHandler, IPointerDownHandler, IEventSystemHandler, ICancelHandler
    {
        public void OnPointerDown(PointerEventData eventData)
        {
            // Only left clicks (for now).
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                // Selection goes through the EventSystem, so OnSelect switches to cursor mode and
                // selecting another object later calls OnDeselect.
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            }
        }

        public void OnCancel(BaseEventData eventData)
        {
            // This object is selected currently? Then remove the selection. Otherwise, leave it.
            if (EventSystem.current.currentSelectedGameObject == gameObject)
            {
                // Clearing the selection calls OnDeselect, which asks the platform to restore the
                // previous input mode.
                EventSystem.current.SetSelectedGameObject(null, eventData);
            }
        }
    
        /// <summary>
        /// This component is passed as the owner so that TryRestoreInputMode can match the same
        /// caller.
        /// </summary>
        public void OnSelect(BaseEventData eventData)
        {
            // Ideally, we need to pass in the graphics raycaster for the canvas that contains the Web View under the reticle
            // pointing at it as well as the position of the Reticle. 
            KBAMPlatform.SetMode(KBAMPlatform.Mode.Cursor, this);
        }
    
        public void OnDeselect(BaseEventData eventData)
        {
            // Ideally, we need to pass in the graphics raycaster as well as the position of the Reticle. 
            KBAMPlatform.TryRestoreInputMode(this);
        }
    }
}
