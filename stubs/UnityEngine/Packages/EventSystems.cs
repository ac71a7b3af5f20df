// Stand-in for Unity's UGUI event system (UnityEngine.EventSystems), written from this program's calls only.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
    }
    public abstract class BaseRaycaster : UIBehaviour
    {
        internal static readonly List<BaseRaycaster> active = new List<BaseRaycaster>();
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
        protected override void OnEnable() { if (!active.Contains(this)) active.Add(this); }
        protected override void OnDisable() => active.Remove(this);
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public bool alreadySelecting { get; private set; }
        public BaseInputModule currentInputModule
        {
            get { foreach (var m in GetComponents<BaseInputModule>()) if (m.isActiveAndEnabled) return m; return null; }
        }
        /// <summary>
        /// Only the first event system enabled becomes current, and disabling it leaves current
        /// null even while another is enabled; Unity keeps a list of event systems and moves
        /// current to the next one.
        /// </summary>
        protected override void OnEnable() { if (current == null) current = this; }
        protected override void OnDisable() { if (current == this) current = null; }
        /// <summary>Each frame the first enabled input module on this object processes its pointers.</summary>
        protected virtual void Update() { if (current == this) currentInputModule?.Process(); }
        /// <summary>Asks every enabled raycaster; nearest hit first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var r in BaseRaycaster.active.ToArray()) if (r.isActiveAndEnabled) r.Raycast(eventData, raycastResults);
            // Sorts by distance alone; Unity compares sort order, depth and other keys before it
            // looks at distance.
            raycastResults.Sort((a, b) => a.distance.CompareTo(b.distance));
        }
        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, null);
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (alreadySelecting) { Debug.LogError("Attempting to select " + selected + "while already selecting an object."); return; }
            alreadySelecting = true;
            try
            {
                if (selected == currentSelectedGameObject) return;
                var data = pointer ?? new BaseEventData(this);
                if (currentSelectedGameObject != null)
                    foreach (var h in currentSelectedGameObject.GetComponents<IDeselectHandler>()) h.OnDeselect(data);
                currentSelectedGameObject = selected;
                if (selected != null)
                    foreach (var h in selected.GetComponents<ISelectHandler>()) h.OnSelect(data);
            }
            finally { alreadySelecting = false; }
        }
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped; Unity keeps it and exposes currentInputModule and
        /// selectedObject through it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
        public int clickCount { get; set; }
        public InputButton button { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public bool eligibleForClick { get; set; }
        public bool dragging { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
    }
    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public float distance;
        public Vector3 worldPosition;
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        protected List<RaycastResult> m_RaycastResultCache = new List<RaycastResult>();
        protected EventSystem eventSystem => GetComponent<EventSystem>();
        public abstract void Process();
        protected static RaycastResult FindFirstRaycast(List<RaycastResult> candidates)
        {
            foreach (var c in candidates) if (c.gameObject != null) return c;
            return default;
        }
        /// <summary>Sends exit to the old target's ancestors and enter to the new one's, except the ancestors both share.</summary>
        protected void HandlePointerExitAndEnter(PointerEventData currentPointerData, GameObject newEnterTarget)
        {
            var old = currentPointerData.pointerEnter;
            if (old == newEnterTarget) return;
            var shared = new HashSet<Transform>();
            for (var t = newEnterTarget != null ? newEnterTarget.transform : null; t != null; t = t.parent) shared.Add(t);
            for (var t = old != null ? old.transform : null; t != null && !shared.Contains(t); t = t.parent) ExecuteEvents.Execute(t.gameObject, currentPointerData, ExecuteEvents.pointerExitHandler);
            shared.Clear();
            for (var t = old != null ? old.transform : null; t != null; t = t.parent) shared.Add(t);
            currentPointerData.pointerEnter = newEnterTarget;
            for (var t = newEnterTarget != null ? newEnterTarget.transform : null; t != null && !shared.Contains(t); t = t.parent) ExecuteEvents.Execute(t.gameObject, currentPointerData, ExecuteEvents.pointerEnterHandler);
        }
    }
    public abstract class PointerInputModule : BaseInputModule
    {
        public const int kMouseLeftId = -1;
        public const int kMouseRightId = -2;
        readonly Dictionary<int, PointerEventData> pointerData = new Dictionary<int, PointerEventData>();
        protected bool GetPointerData(int id, out PointerEventData data, bool create)
        {
            if (pointerData.TryGetValue(id, out data) || !create) return false;
            data = new PointerEventData(eventSystem) { pointerId = id };
            pointerData.Add(id, data);
            return true;
        }
    }

    /// <summary>Sends an event to the handlers on a GameObject (enabled behaviours only).</summary>
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, e) => h.OnPointerEnter((PointerEventData)e);
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, e) => h.OnPointerExit((PointerEventData)e);
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, e) => h.OnPointerDown((PointerEventData)e);
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, e) => h.OnPointerUp((PointerEventData)e);
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, e) => h.OnPointerClick((PointerEventData)e);
        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, e) => h.OnBeginDrag((PointerEventData)e);
        public static EventFunction<IDragHandler> dragHandler { get; } = (h, e) => h.OnDrag((PointerEventData)e);
        public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, e) => h.OnEndDrag((PointerEventData)e);

        static List<T> Handlers<T>(GameObject go)
        {
            var r = new List<T>();
            if (go == null || !go.activeInHierarchy) return r;
            foreach (var c in go.GetComponents<T>()) if (c is not Behaviour b || b.isActiveAndEnabled) r.Add(c);
            return r;
        }
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var hs = Handlers<T>(target);
            foreach (var h in hs)
                try { functor(h, eventData); } catch (System.Exception e) { Debug.LogException(e); }
            return hs.Count > 0;
        }
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent) if (Handlers<T>(t.gameObject).Count > 0) return t.gameObject;
            return null;
        }
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            var target = GetEventHandler<T>(root);
            if (target != null) Execute(target, eventData, callbackFunction);
            return target;
        }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }
}
