/*
 * Switches every assigned Selectable on or off together. Awake applies OnByDefault, and
 * PaintingCanvas.SetLoading turns the toolbar off and on around loading.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Zensatra.Objects
{
    public class WhiteboardToolbar : MonoBehaviour
    {
        public Selectable[] SelectableElements;
        public bool OnByDefault;
        
        private void Awake()
        {
            SetState(OnByDefault);
        }

        public void SetState(bool state)
        {
            foreach(Selectable selectable in SelectableElements)
            {
                // Unassigned entries in the array are skipped.
                if(selectable != null)
                {
                    selectable.interactable = state;
                }
            }
        }
    }
}
