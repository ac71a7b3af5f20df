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
    public class BaseRaycaster : UIBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public bool alreadySelecting { get; private set; }
        public BaseInputModule currentInputModule
        {
            get { foreach (var m in GetComponents<BaseInputModule>()) if (m.isActiveAndEnabled) return m; return null; }
        }
        protected override void OnEnable() { if (current == null) current = this; }
        protected override void OnDisable() { if (current == this) current = null; }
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
        protected readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
        public GameObject selectedObject
        {
            get => m_EventSystem?.currentSelectedGameObject;
            set => m_EventSystem?.SetSelectedGameObject(value, this);
        }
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
        public RaycastResult pointerCurrentRaycast { get; set; }
    }
    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public float distance;
        public Vector3 worldPosition;
        public Vector3 worldNormal;
        public Vector2 screenPosition;
    }

    public abstract class BaseInputModule : UIBehaviour { }
    public abstract class PointerInputModule : BaseInputModule
    {
        readonly Dictionary<int, PointerEventData> pointerData = new Dictionary<int, PointerEventData>();
        public bool GetPointerData(int id, out PointerEventData data, bool create)
        {
            if (pointerData.TryGetValue(id, out data) || !create) return false;
            data = new PointerEventData(EventSystem.current) { pointerId = id };
            pointerData.Add(id, data);
            return true;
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
