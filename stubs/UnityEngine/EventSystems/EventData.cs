// Stands in for Unity's UI event data (UnityEngine.EventSystems.BaseEventData, PointerEventData, AxisEventData, RaycastResult): what a handler is told.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Data handed to UI handlers: BaseEventData reaches an event system; PointerEventData holds
    /// one pointer's press, drag and click state and moves the previous press into lastPress when
    /// pointerPress changes; and RaycastResult describes one hit.
    /// </summary>
    public enum MoveDirection { Left, Up, Right, Down, None }

    public abstract class AbstractEventData
    {
        protected bool m_Used;
        public virtual bool used => m_Used;
        public virtual void Use() { m_Used = true; }
        public virtual void Reset() { m_Used = false; }
    }

    public class BaseEventData : AbstractEventData
    {
        private readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }

        // The event system the data was made for, else the current one.
        private EventSystem system => m_EventSystem != null ? m_EventSystem : EventSystem.current;
        /// <summary>
        /// Unity reads only the system passed to the constructor and throws when it is null. Here
        /// the property falls back to EventSystem.current and gives null when there is neither.
        /// </summary>
        public BaseInputModule currentInputModule => system != null ? system.currentInputModule : null;
        public GameObject selectedObject
        {
            get => system != null ? system.currentSelectedGameObject : null;
            set { if (system != null) system.SetSelectedGameObject(value, this); }
        }
    }

    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 moveVector { get; set; }
        public MoveDirection moveDir { get; set; } = MoveDirection.None;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public GameObject pointerEnter { get; set; }
        public GameObject lastPress { get; private set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerClick { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public List<GameObject> hovered = new List<GameObject>();
        public bool eligibleForClick { get; set; }
        public int pointerId { get; set; } = -1;
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public float clickTime { get; set; }
        public int clickCount { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool useDragThreshold { get; set; } = true;
        public bool dragging { get; set; }
        public InputButton button { get; set; }
        public Camera enterEventCamera => pointerCurrentRaycast.module != null ? pointerCurrentRaycast.module.eventCamera : null;
        public Camera pressEventCamera => pointerPressRaycast.module != null ? pointerPressRaycast.module.eventCamera : null;

        private GameObject m_PointerPress;
        public GameObject pointerPress
        {
            get => m_PointerPress;
            set
            {
                if (m_PointerPress == value) return;
                lastPress = m_PointerPress;
                m_PointerPress = value;
            }
        }

        public bool IsPointerMoving() => delta.sqrMagnitude > 0f;
        public bool IsScrolling() => scrollDelta.sqrMagnitude > 0f;

        public override string ToString() =>
            $"<b>Position</b>: {position}\n<b>delta</b>: {delta}\n<b>button</b>: {button}\n<b>pointerEnter</b>: {pointerEnter}\n<b>pointerPress</b>: {pointerPress}\n<b>pointerDrag</b>: {pointerDrag}\n<b>clickCount</b>: {clickCount}\n<b>used</b>: {used}";
    }

    public struct RaycastResult
    {
        private GameObject m_GameObject;
        public GameObject gameObject { get => m_GameObject; set => m_GameObject = value; }
        public BaseRaycaster module;
        public float distance;
        public float index;
        public int depth;
        public int sortingLayer;
        public int sortingOrder;
        public Vector3 worldPosition;
        public Vector2 screenPosition;

        public bool isValid => module != null && gameObject != null;
        public void Clear() { this = default; }

        public override string ToString() => isValid ? $"Name: {gameObject}\nmodule: {module}\ndepth: {depth}\nsortingOrder: {sortingOrder}\nscreenPosition: {screenPosition}" : "";
    }
}
