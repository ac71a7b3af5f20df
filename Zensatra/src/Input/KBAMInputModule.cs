/*
 * Turns the mouse into UI pointer events once per event-system update. Process fills the left
 * button's pointer data from the free mouse position or the screen centre, as chosen by SetMode,
 * raycasts once and sends enter and exit events. It then copies that position and hit onto the
 * right button's own pointer data. ProcessButton runs press, drag, release and click for one
 * button, so the two buttons never share press or drag state.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Zensatra.Input
{
    /// <summary>
    /// Keyboard-and-mouse UI input. In Cursor mode the free mouse points; in Pointer mode (mouse
    /// look) the screen-centre crosshair does. The left and right buttons press, click and drag,
    /// each on its own pointer data.
    /// </summary>
    public class KBAMInputModule : PointerInputModule
    {
        public enum Mode { Cursor, Pointer }

        private Mode mode = Mode.Cursor;

        public void SetMode(Mode mode)
        {
            this.mode = mode;
        }

        /// <summary>
        /// Public for the web view pointer detectors, which read the mouse's last event data.
        /// </summary>
        public new bool GetPointerData(int id, out PointerEventData data, bool create)
        {
            return base.GetPointerData(id, out data, create);
        }

        public override void Process()
        {
            GetPointerData(kMouseLeftId, out PointerEventData data, true);
            // In Pointer mode a 1920x1080 screen gives (960, 540) whatever the mouse does.
            Vector2 position = mode == Mode.Cursor ? (Vector2)UnityEngine.Input.mousePosition : new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            // The delta must be taken before position is overwritten, because the pointer data is
            // kept between frames and still holds last frame's position.
            data.delta = position - data.position;
            data.position = position;
            data.button = PointerEventData.InputButton.Left;

            eventSystem.RaycastAll(data, m_RaycastResultCache);
            data.pointerCurrentRaycast = FindFirstRaycast(m_RaycastResultCache);
            // Clearing the shared cache keeps this frame's hits out of the next raycast.
            m_RaycastResultCache.Clear();
            GameObject target = data.pointerCurrentRaycast.gameObject;
            HandlePointerExitAndEnter(data, target);
            ProcessButton(data, 0, target);

            GetPointerData(kMouseRightId, out PointerEventData right, true);
            right.delta = data.delta;
            right.position = position;
            right.button = PointerEventData.InputButton.Right;
            // The right button reuses the left raycast instead of casting again, and enter and
            // exit events are tracked only through the left button's data.
            right.pointerCurrentRaycast = data.pointerCurrentRaycast;
            ProcessButton(right, 1, target);
        }

        private void ProcessButton(PointerEventData data, int button, GameObject target)
        {
            if (UnityEngine.Input.GetMouseButtonDown(button))
            {
                data.pressPosition = data.position;
                data.pointerPressRaycast = data.pointerCurrentRaycast;
                data.eligibleForClick = true;
                data.rawPointerPress = target;
                // If nothing in the hierarchy handles pointer-down, the press falls back to the
                // click handler, so objects that only handle clicks can still be clicked.
                data.pointerPress = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler) ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
                data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(target);
            }
            // Dragging starts only on a frame where the button is held and the pointer moved, and
            // begin-drag is sent once per press.
            if (data.pointerDrag != null && UnityEngine.Input.GetMouseButton(button) && data.delta != Vector2.zero)
            {
                if (!data.dragging)
                {
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
                    data.dragging = true;
                }
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
            }
            if (UnityEngine.Input.GetMouseButtonUp(button))
            {
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                // A click fires only when the object under the release resolves to the same click
                // handler that took the press.
                if (data.eligibleForClick && data.pointerPress != null && data.pointerPress == ExecuteEvents.GetEventHandler<IPointerClickHandler>(target))
                {
                    ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerClickHandler);
                }
                if (data.dragging)
                {
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
                }
                // The press and drag state is cleared on every release, even one whose press this
                // module never saw.
                data.eligibleForClick = false;
                data.dragging = false;
                data.pointerPress = null;
                data.rawPointerPress = null;
                data.pointerDrag = null;
            }
        }
    }
}
