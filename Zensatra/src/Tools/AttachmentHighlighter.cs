/*
 * Shows or hides the attached Renderer as an attachment highlight. Each enable re-caches the
 * renderer and hides it, so the highlight starts off until it is switched on.
 */
using UnityEngine;

namespace Zensatra.Tools
{
    [RequireComponent(typeof(Renderer))]
    public class AttachmentHighlighter : MonoBehaviour
    {
        public Renderer HighlightRenderer { get; private set; }

        private void OnEnable()
        {
            HighlightRenderer = GetComponent<Renderer>();
            HandleHighlightRenderer(false);
        }

        public void HandleHighlightRenderer(bool isOn)
        {
            if (HighlightRenderer == null)
            {
                return;
            }
            
            HighlightRenderer.enabled = isOn;
        }
    }
}
