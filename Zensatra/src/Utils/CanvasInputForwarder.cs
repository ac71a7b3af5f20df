/*
 * Forwards pointer, drag and scroll events received by this UI element to a
 * CustomCanvasPointerInputDetector. While this component is enabled, it also makes that detector
 * use this element's parent Canvas and RectTransform as overrides. SetTarget and OnEnable apply
 * the overrides, and OnDisable clears them.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Zensatra.Utils
{
    public class CanvasInputForwarder : MonoBehaviour, IBeginDragHandler, IDragHandler, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler, IPointerUpHandler, IScrollHandler
    {
        Canvas canvas;
        RectTransform rectTransform;
        CustomCanvasPointerInputDetector target;

        void Awake()
        {
            canvas = GetComponentInParent<Canvas>();
            rectTransform = GetComponent<RectTransform>();
        }

        void OnEnable() { if (target) target.SetOverrides(canvas, rectTransform); }
        void OnDisable() { if (target) target.SetOverrides(null, null); }

        /// <summary>
        /// canvas and rectTransform are filled in Awake, so calling this before Awake passes nulls
        /// as the overrides.
        /// </summary>
        public void SetTarget(CustomCanvasPointerInputDetector target)
        {
            this.target = target;
            target.SetOverrides(canvas, rectTransform);
        }

        /// <summary>
        /// These handlers use target with no null check, so SetTarget must be called before any
        /// event arrives or a NullReferenceException is thrown.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData) => target.OnBeginDrag(eventData);
        public void OnDrag(PointerEventData eventData) => target.OnDrag(eventData);
        public void OnPointerDown(PointerEventData eventData) => target.OnPointerDown(eventData);
        public void OnPointerEnter(PointerEventData eventData) => target.OnPointerEnter(eventData);
        public void OnPointerExit(PointerEventData eventData) => target.OnPointerExit(eventData);
        public void OnPointerUp(PointerEventData eventData) => target.OnPointerUp(eventData);
        public void OnScroll(PointerEventData eventData) => target.OnScroll(eventData);
    }
}
