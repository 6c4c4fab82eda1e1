// Stand-in for Unity's UnityEngine.EventSystems (EventSystem, pointer event data, handler interfaces, ExecuteEvents),
// written from the plug-in's calls. There is no raycasting: Host.Click, Host.Hover, Host.Drag and Host.Scroll name
// the object the pointer acts on, and the events go to it and up its parents as in Unity.
namespace UnityEngine.EventSystems
{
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
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public abstract class AbstractEventData
    {
        protected bool m_Used;
        public virtual bool used => m_Used;
        public virtual void Use() => m_Used = true;
        public virtual void Reset() => m_Used = false;
    }

    public class BaseEventData : AbstractEventData
    {
        public BaseEventData(EventSystem eventSystem) => this.eventSystem = eventSystem;

        protected EventSystem eventSystem { get; }
        public GameObject selectedObject
        {
            get => eventSystem ? eventSystem.currentSelectedGameObject : null!;
            set { if (eventSystem) eventSystem.SetSelectedGameObject(value, this); }
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; }
        public int pointerId { get; set; } = -1;
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public GameObject pointerEnter { get; set; } = null!;
        public GameObject pointerPress { get; set; } = null!;
        public GameObject rawPointerPress { get; set; } = null!;
        public GameObject pointerDrag { get; set; } = null!;
        public List<GameObject> hovered { get; } = new();
        public bool eligibleForClick { get; set; }
        public bool dragging { get; set; }
        public bool useDragThreshold { get; set; } = true;
        public int clickCount { get; set; }
        public float clickTime { get; set; }
        /// <summary>
        /// Both are always null in this stub; in Unity they give the raycaster's camera, which is
        /// null only for an overlay canvas.
        /// </summary>
        public Camera enterEventCamera => null!;
        public Camera pressEventCamera => null!;
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public abstract class BaseRaycaster : UIBehaviour { }

    public class EventSystem : UIBehaviour
    {
        private static EventSystem? live;
        private GameObject? selected;
        private bool selecting;

        /// <summary>The scene's event system; one is made on first use, as every game scene has one.</summary>
        public static EventSystem current
        {
            get
            {
                // Unity's current is null when no EventSystem is enabled; this stub instead makes
                // one on a new GameObject.
                if (!live) live = new GameObject("EventSystem").AddComponent<EventSystem>();
                return live!;
            }
            set => live = value;
        }

        public GameObject currentSelectedGameObject => selected ? selected! : null!;
        public GameObject firstSelectedGameObject { get; set; } = null!;
        public bool alreadySelecting => selecting;
        public bool sendNavigationEvents { get; set; } = true;
        public int pixelDragThreshold { get; set; } = 10;

        /// <summary>Deselects the old object (IDeselectHandler) and selects the new one (ISelectHandler).</summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A nested call returns silently here, where Unity logs an error before returning.
            if (selecting) return;
            if (selected == this.selected) return;
            selecting = true;
            try
            {
                if (this.selected) ExecuteEvents.Execute<IDeselectHandler>(this.selected!, pointer, (h, d) => h.OnDeselect(d));
                this.selected = selected ? selected : null;
                if (this.selected) ExecuteEvents.Execute<ISelectHandler>(this.selected!, pointer, (h, d) => h.OnSelect(d));
            }
            finally
            {
                selecting = false;
            }
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        /// <summary>True while Host's pointer is over a UI object (Host.Hover names it).</summary>
        public bool IsPointerOverGameObject() => Host.Hovered;
        /// <summary>
        /// The pointer id is ignored; Unity asks about the pointer with that id.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId) => IsPointerOverGameObject();

        private void OnEnable()
        {
            if (!live) live = this;
        }

        private void OnDisable()
        {
            // Unity would fall back to another enabled EventSystem here; this stub clears current,
            // so the next read makes a new one.
            if (live == this) live = null;
        }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        /// <summary>Calls the function on every enabled handler of that kind on the object; false if it has none.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (!target) return false;
            var handlers = target.GetComponents<T>().Where(h => h is not Behaviour b || b.isActiveAndEnabled).ToList();
            foreach (T handler in handlers)
            {
                try { functor(handler, eventData); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return handlers.Count != 0;
        }

        /// <summary>Sends the event to the first object, from the target up its parents, that handles it.</summary>
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            GameObject handler = GetEventHandler<T>(root);
            return handler && Execute(handler, eventData, callbackFunction) ? handler : null!;
        }

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (Transform? t = root ? root.transform : null; t != null; t = t.parent)
                if (t.GetComponents<T>().Any(h => h is not Behaviour b || b.isActiveAndEnabled)) return t.gameObject;
            return null!;
        }
    }
}
