/*
 * Snaps a grabbed object onto its one matching AttachmentPoint when it is released. While the
 * object is held, entering the trigger of a point whose Attachable field is this object stores
 * that point and lights its highlighter. The GrabbingEnd event then calls Attach, which moves the
 * object onto the point and fires OnAttach on both sides. Leaving the stored point's trigger calls
 * Detach, which clears the highlight, fires OnDetach and forgets the point.
 */
using System;
using UnityEngine;
using UnityEngine.Events;


namespace Zensatra.Tools
{
    /// <summary>
    /// Object that can be attached to an attachments point.
    /// </summary>
    [RequireComponent(typeof(GrabbableObject), typeof(Rigidbody))]
    public class AttachableObject : MonoBehaviour
    {
        private AttachmentPoint attachmentPoint;
        private GrabbableObject grabbable;
        
        public UnityEvent OnAttach;
        public UnityEvent OnDetach;

        private void Awake()
        {
            grabbable = GetComponent<GrabbableObject>();
        }

        private void OnEnable()
        {
            // Subscribing here relies on Awake having already cached grabbable. A release with no
            // stored point does nothing, because Attach checks the field first.
            grabbable.GrabbingEnd += Attach;
        }

        private void OnDisable()
        {
            grabbable.GrabbingEnd -= Attach;
        }

        private void OnTriggerEnter(Collider other)
        {
            var otherAttachmentPoint = other.GetComponent<AttachmentPoint>();
            if (otherAttachmentPoint?.Attachable == this)
            {
                // A point is stored only while the object is held, so brushing past the point with
                // a loose object neither highlights nor attaches.
                if (grabbable?.IsGrabbed ?? false)
                {
                    attachmentPoint = otherAttachmentPoint;
                    attachmentPoint.AttachmentHighlighter?.HandleHighlightRenderer(true);
                }
            }
        }

        private void OnTriggerExit(Collider other)
        {
            if (other.GetComponent<AttachmentPoint>() == attachmentPoint)
            {
                Detach();
            }
        }
        
        public void Attach()
        {
            if (attachmentPoint != null)
            {
                attachmentPoint.AttachmentHighlighter?.HandleHighlightRenderer(false);
                transform.position = attachmentPoint.transform.position;
                transform.rotation = attachmentPoint.transform.rotation;
                attachmentPoint.OnAttach?.Invoke();
                OnAttach?.Invoke();
            }
        }

        public void Detach()
        {
            if (attachmentPoint != null)
            {
                attachmentPoint.AttachmentHighlighter?.HandleHighlightRenderer(false);
                attachmentPoint.OnDetach?.Invoke();
                attachmentPoint = null;
                OnDetach?.Invoke();
            }
        }
    }
}
