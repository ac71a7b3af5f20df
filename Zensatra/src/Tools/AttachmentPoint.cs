/*
 * Marks a spot where one specific AttachableObject can be attached and holds the events fired for
 * it. The AttachableObject side invokes OnAttach and OnDetach, while this component fires OnEnter
 * and OnExit itself when that object's collider crosses its trigger.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Zensatra.Tools
{
    /// <summary>
    /// Attachment point for attachable object.
    /// </summary>
    public class AttachmentPoint : MonoBehaviour
    {
        public AttachableObject Attachable;
        public AttachmentHighlighter AttachmentHighlighter;
        
        public UnityEvent OnAttach;
        public UnityEvent OnDetach;
        
        public UnityEvent OnEnter;
        public UnityEvent OnExit;

        private void OnEnable()
        {
            // A highlighter assigned in the inspector takes priority; only an empty field falls
            // back to one found on this object.
            if (AttachmentHighlighter == null)
            {
                AttachmentHighlighter = GetComponent<AttachmentHighlighter>();
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            if (other.GetComponent<AttachableObject>() == Attachable)
            {
                OnEnter?.Invoke();
            }
        }

        private void OnTriggerExit(Collider other)
        {
            if (other.GetComponent<AttachableObject>() == Attachable)
            {
                OnExit?.Invoke();
            }
        }
    }
}
