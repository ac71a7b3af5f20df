/*
 * Converts Unity UI pointer events on a canvas element into Vuplex WebView pointer events, with
 * positions clamped to 0 to 1 and the origin at the rect's top-left. Awake caches the element's
 * own RectTransform and parent Canvas. SetOverrides can swap in another canvas and rect for every
 * conversion after it. Pointer enter and exit events fill two pointer-id slots that control
 * hovering, and hovering gates PointerMoved, which Update polls when PointerMovedEnabled is set,
 * as well as Scrolled. Begin-drag, drag, press and release are passed on one-to-one when they have
 * subscribers; drags at screen position zero are dropped.
 */
using System;
using Vuplex.WebView;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.XR.Interaction.Toolkit.UI;

namespace Zensatra
{
    public class CustomCanvasPointerInputDetector : MonoBehaviour, IPointerInputDetector, IBeginDragHandler, IDragHandler, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler, IPointerUpHandler, IScrollHandler
    {
        public bool PointerMovedEnabled { get; set; }

        /// <summary>
        /// The two slots track up to two pointers inside the element, and 0 marks an empty slot;
        /// hovering ends only when both slots are 0.
        /// </summary>
        private int previousEnteredPointerId;
        private int lastEnteredPointerId;

        private Canvas canvas;
        private Canvas overrideCanvas;
        private RectTransform rectTransform;
        private RectTransform overrideRectTransform;
        private bool _isHovering;
        public bool IsHovering => _isHovering;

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
            if (BeganDrag != null)
            {
                BeganDrag(this, _convertToEventArgs(eventData));
            }
        }

        void Awake()
        {
            rectTransform = this.GetComponent<RectTransform>();
            canvas = this.GetComponentInParent<Canvas>();
        }

        void Update()
        {
            _emitPointerMovedIfNeeded();
        }

        public void OnDrag(PointerEventData eventData)
        {
            // A drag at screen position (0, 0) is dropped; subclasses can redefine that test by
            // overriding _positionIsZero.
            if (_positionIsZero(eventData))
            {
                return;
            }
            if (Dragged != null)
            {
                Dragged(this, _convertToEventArgs(eventData));
            }
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (PointerDown != null)
            {
                PointerDown(this, _convertToPointerEventArgs(eventData));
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
            // moves into last and hovering continues. When 5 exits, both slots become 0, hovering
            // stops and PointerExited fires. An id in neither slot changes nothing.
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

        /// <summary>
        /// A null argument makes conversions fall back to the element's own canvas or rect for that
        /// part, and the overrides apply to every event raised afterwards.
        /// </summary>
        public void SetOverrides(Canvas canvas, RectTransform rectTransform)
        {
            overrideCanvas = canvas;
            overrideRectTransform = rectTransform;
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (PointerUp == null)
            {
                return;
            }

            PointerUp(this, _convertToPointerEventArgs(eventData));
        }

        public void OnScroll(PointerEventData eventData)
        {
            // Scrolls pass only while hovering and only for a pointer held in one of the two
            // slots, so wheel input from any other pointer is ignored.
            if (!_isHovering || (lastEnteredPointerId != eventData.pointerId && previousEnteredPointerId != eventData.pointerId))
            {
                return;
            }
            if (Scrolled != null)
            {
                // Both scroll axes are negated before they are passed on, and the position uses
                // the same conversion as every other event.
                var scrolledEventArgs = new ScrolledEventArgs(new Vector2(-eventData.scrollDelta.x, -eventData.scrollDelta.y), _convertToNormalizedPoint(eventData));
                Scrolled(this, scrolledEventArgs);
            }
        }

        EventArgs<Vector2> _convertToEventArgs(PointerEventData pointerEventData)
        {
            return new EventArgs<Vector2>(_convertToNormalizedPoint(pointerEventData));
        }

        PointerEventArgs _convertToPointerEventArgs(PointerEventData eventData)
        {
            return new PointerEventArgs
            {
                Point = _convertToNormalizedPoint(eventData),
                Button = eventData.button,
                ClickCount = Math.Max(eventData.clickCount, 1),
            };
        }

        protected Vector2 _convertToNormalizedPoint(PointerEventData pointerEventData)
        {
            // Unity's null comparison also treats destroyed override objects as null, so those
            // fall back to the cached ones too.
            var canvas = overrideCanvas != null ? overrideCanvas : this.canvas;
            var rectTransform = overrideRectTransform != null ? overrideRectTransform : this.rectTransform;
            // Screen-space overlay canvases need a null camera for the conversion; other render
            // modes use the canvas's world camera.
            var eventCamera = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            Vector2 localPoint;

            var cursorScreenPosition = pointerEventData.position;
            // Display.RelativeMouseAt maps the position onto the display it falls on. A zero
            // result is treated as no mapping, and the event's own position is kept.
            var screenMousePos = Display.RelativeMouseAt(new Vector3(cursorScreenPosition.x, cursorScreenPosition.y));

            if (screenMousePos != Vector3.zero) cursorScreenPosition = new Vector2(screenMousePos.x, screenMousePos.y);

            RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, cursorScreenPosition, eventCamera, out localPoint);
            return _convertVector2ToNormalizedPoint(rectTransform, localPoint);
        }

        private Vector2 _convertVector2ToNormalizedPoint(RectTransform rectTransform, Vector2 localPoint)
        {
            // Example: a rect spanning x from -100 to 100 and y from -50 to 50, with localPoint
            // (50, 25), gives (0.75, 0.75), which the flip turns into (0.75, 0.25). Points beyond
            // the edges are clamped to the nearest edge.
            var point = Rect.PointToNormalized(rectTransform.rect, localPoint);
            point.x = Mathf.Clamp01(point.x);
            // Rect normalized points have (0, 0) at the bottom-left whereas the SDK
            // normalized has (0, 0) at the top-left, so flip the y value.
            point.y = Mathf.Clamp01(1 - point.y);
            return point;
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
