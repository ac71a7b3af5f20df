/*
 * Passes trigger entry and exit of any collider whose object carries a StickyNote on to that note,
 * along with this surface, and ignores colliders without a StickyNote.
 */
using UnityEngine;

namespace Zensatra.Tools
{
    public class AnnotationStickSurface : MonoBehaviour
    {
        private void OnTriggerEnter(Collider other)
        {
            StickyNote note = other.GetComponent<StickyNote>();

            if (note == null)
            {
                return;
            }

            note.SurfaceTriggerEnter(this);
        }

        private void OnTriggerExit(Collider other)
        {
            StickyNote note = other.GetComponent<StickyNote>();

            if (note == null)
            {
                return;
            }

            note.SurfaceTriggerExit(this);
        }
    }
}
