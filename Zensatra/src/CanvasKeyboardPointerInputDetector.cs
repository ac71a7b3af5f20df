/*
 * Converts Unity UI pointer events on a canvas element into the Vuplex WebView pointer events
 * declared by IPointerInputDetector. Positions are reported as fractions of the element's rect,
 * with the origin at its top-left. Awake caches the RectTransform and the parent Canvas, and every
 * position conversion reads them. Pointer enter and exit events fill two pointer-id slots that
 * decide when hovering ends. While hovering, and only when PointerMovedEnabled is set, Update
 * polls the current input module and raises PointerMoved each frame; a press raises PointerDown
 * and PointerUp back to back, while the other handlers do nothing.
 */
using System;
using Vuplex.WebView;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.XR.Interaction.Toolkit.UI;

namespace Zensatra
{
    public class CanvasKeyboardPointerInputDetector : MonoBehaviour, IPointerInputDetector, IBeginDragHandler, IDragHandler, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler, IPointerUpHandler, IScrollHandler
    {
        public bool PointerMovedEnabled { get; set; }

        /// <summary>
        /// The two slots track up to two pointers inside the element at once, and 0 marks an empty
        /// slot; hovering ends only when both slots are 0.
        /// </summary>
        private int previousEnteredPointerId;
        private int lastEnteredPointerId;

        private Canvas canvas;
        private RectTransform rectTransform;
        private bool _isHovering;

        public event EventHandler PointerEntered;
        public event EventHandler<EventArgs<Vector2>> BeganDrag;
        public event EventHandler<EventArgs<Vector2>> Dragged;
        public event EventHandler<PointerEventArgs> PointerDown;
        public event EventHandler<EventArgs<Vector2>> PointerExited;
        public event EventHandler<EventArgs<Vector2>> PointerMoved;
        public event EventHandler<PointerEventArgs> PointerUp;
        public event EventHandler<ScrolledEventArgs> Scrolled;

        public void OnBeginDrag(PointerEventData eventData)
        {
        }

        void Awake()
        {
            rectTransform = this.GetComponent<RectTransform>();
            // Can be null, in which case the conversion passes a null camera, as it does for
            // overlay canvases.
            canvas = this.GetComponentInParent<Canvas>();
        }

        void Update()
        {
            _emitPointerMovedIfNeeded();
        }

        public void OnDrag(PointerEventData eventData)
        {
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            // Both events come from the press, share one args object and fire only when both have
            // subscribers; OnPointerUp is empty, so the release adds nothing.
            if (PointerDown != null && PointerUp != null)
            {
                var pointerEventArgs = _convertToPointerEventArgs(eventData);
                PointerDown(this, pointerEventArgs);
                PointerUp(this, pointerEventArgs);
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // The newest pointer takes lastEnteredPointerId and the older one shifts down, so a
            // third pointer entering drops the oldest from tracking.
            previousEnteredPointerId = lastEnteredPointerId;
            lastEnteredPointerId = eventData.pointerId;
            _isHovering = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            var id = eventData.pointerId;
            // Example: pointers 5 then 7 enter, so previous is 5 and last is 7. When 7 exits, 5
            // moves into last, previous is cleared and hovering continues. When 5 exits it matches
            // last, both slots become 0, hovering stops and PointerExited fires. An id in neither
            // slot leaves both slots unchanged.
            if (previousEnteredPointerId == id)
            {
                previousEnteredPointerId = 0;
            }
            else if (lastEnteredPointerId == id)
            {
                lastEnteredPointerId = previousEnteredPointerId;
                previousEnteredPointerId = 0;
            }

            if (previousEnteredPointerId == 0 && lastEnteredPointerId == 0)
            {
                _isHovering = false;
                if (PointerExited != null)
                {
                    PointerExited(this, _convertToEventArgs(eventData));
                }
            }
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
        }

        public void OnScroll(PointerEventData eventData)
        {
        }

        EventArgs<Vector2> _convertToEventArgs(PointerEventData pointerEventData)
        {
            return new EventArgs<Vector2>(_convertToNormalizedPoint(pointerEventData));
        }

        PointerEventArgs _convertToPointerEventArgs(PointerEventData eventData)
        {
            // ClickCount is at least 1, so a press reported with a click count of 0 still counts
            // as one click.
            return new PointerEventArgs
            {
                Point = _convertToNormalizedPoint(eventData),
                Button = eventData.button,
                ClickCount = Math.Max(eventData.clickCount, 1),
            };
        }

        protected Vector2 _convertToNormalizedPoint(PointerEventData pointerEventData)
        {
            // Screen-space overlay canvases need a null camera for the screen-to-local conversion;
            // other render modes use the canvas's world camera.
            var eventCamera = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            Vector2 localPoint;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, pointerEventData.position, eventCamera, out localPoint);
            var width = rectTransform.rect.width;
            var height = rectTransform.rect.height;

            // The localPoint coordinates range from (-width / 2, height / 2) to (width / 2, -height / 2). To convert
            // them to a normalized point they must be transformed to a range of (0, 0) to (width, height). This can be
            // done using the formula: localPoint + (width / 2, height / 2). Also, the y coordinate must be flipped
            // since the normalized point uses an origin of top-left (0, 0) instead of bottom-left:
            // localPoint.y = (height / 2 - localPoint.y)
            var adjustedPoint = new Vector2(width / 2 + localPoint.x, height / 2 - localPoint.y);
            // Example: a 200 by 100 rect with localPoint (50, 25) gives adjusted (150, 25) and a
            // result of (0.75, 0.25). Nothing is clamped, so points beyond the edges fall outside
            // 0 to 1.
            return new Vector2(adjustedPoint.x / width, adjustedPoint.y / height);
        }

        void _emitPointerMovedIfNeeded()
        {
            if (!PointerMovedEnabled || !_isHovering)
            {
                return;
            }
            if (PointerMoved != null)
            {
                // A null result means no supported module supplied pointer data, and no move is
                // raised.
                var eventData = _getLastPointerEventData();
                if (eventData == null)
                {
                    return;
                }
                PointerMoved(this, _convertToEventArgs(eventData));
            }
        }

        private PointerEventData _getLastPointerEventData()
        {
            if (EventSystem.current == null)
            {
                return null;
            }

            // KBAMInputModule is tried before XRUIInputModule, and any other current module yields
            // null.
            var kbamModule = EventSystem.current.currentInputModule as Input.KBAMInputModule;
            if (kbamModule != null)
            {
                PointerEventData eventData;
                kbamModule.GetPointerData(-1, out eventData, false);
                return eventData;
            }

            var xruiModule = EventSystem.current.currentInputModule as XRUIInputModule;
            if (xruiModule != null)
            {
                // Tracked-device data is looked up by the most recently entered pointer id, so
                // when two pointers are inside, moves follow the newer one.
                return xruiModule.GetOrCreateCachedTrackedDeviceEvent(lastEnteredPointerId);
            }

            return null;
        }

        protected virtual bool _positionIsZero(PointerEventData eventData)
        {
            return eventData.position == Vector2.zero;
        }
    }
}
