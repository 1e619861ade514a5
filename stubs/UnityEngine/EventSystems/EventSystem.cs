// Stands in for Unity's UnityEngine.EventSystems.EventSystem: the current selection, raycasts over the UI, and (stand-in API, not Unity's)
// static pointer helpers PointAt/Press/MoveTo/Release/Click/Drag/Scroll with which a host or test hovers, clicks, drags and scrolls at a
// screen point: each raycasts the active UI there and sends enter/exit/down/up/click/beginDrag/drag/endDrag/drop/scroll to the handlers found.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> m_EventSystems = new List<EventSystem>();
        private static EventSystem s_Current;

        public static EventSystem current
        {
            get
            {
                if (s_Current != null && s_Current.isActiveAndEnabled) return s_Current;
                m_EventSystems.RemoveAll(e => e == null);
                foreach (var e in m_EventSystems) if (e.isActiveAndEnabled) return s_Current = e;
                foreach (var e in FindObjectsByType<EventSystem>(FindObjectsSortMode.InstanceID)) return s_Current = e;
                return null;
            }
            set { s_Current = value; }
        }

        [System.NonSerialized] private GameObject m_CurrentSelected;
        [System.NonSerialized] private bool m_SelectionGuard;
        [System.NonSerialized] private BaseInputModule m_CurrentInputModule;

        public bool sendNavigationEvents { get; set; } = true;
        public int pixelDragThreshold { get; set; } = 10;
        public GameObject firstSelectedGameObject { get; set; }
        public GameObject currentSelectedGameObject => m_CurrentSelected != null ? m_CurrentSelected : null;
        public bool alreadySelecting => m_SelectionGuard;

        public BaseInputModule currentInputModule
        {
            get
            {
                if (m_CurrentInputModule == null || !m_CurrentInputModule.isActiveAndEnabled)
                    foreach (var m in GetComponents<BaseInputModule>())
                        if (m != null && m.isActiveAndEnabled && m.IsModuleSupported()) { m_CurrentInputModule = m; break; }
                return m_CurrentInputModule;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!m_EventSystems.Contains(this)) m_EventSystems.Add(this);
            if (s_Current == null) s_Current = this;
        }

        protected override void OnDisable()
        {
            m_EventSystems.Remove(this);
            if (s_Current == this) s_Current = null;
            base.OnDisable();
        }

        protected override void Start()
        {
            if (firstSelectedGameObject != null && m_CurrentSelected == null) SetSelectedGameObject(firstSelectedGameObject);
        }

        protected virtual void Update()
        {
            if (current != this) return;
            var module = currentInputModule;
            if (module != null) module.Process();
        }

        [System.NonSerialized] private BaseEventData m_DummyData;
        private BaseEventData baseEventDataCache => m_DummyData ??= new BaseEventData(this);

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, baseEventDataCache);

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard) { Debug.LogError("Attempting to select " + selected + " while already selecting an object."); return; }
            m_SelectionGuard = true;
            try
            {
                if (selected == m_CurrentSelected) return;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
                m_CurrentSelected = selected;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            }
            finally { m_SelectionGuard = false; }
        }

        // Every hit at the event's position, topmost first: higher canvas sortingOrder first, then later in the hierarchy first.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var module in FindObjectsByType<BaseRaycaster>(FindObjectsSortMode.InstanceID))
                if (module != null && module.IsActive()) module.Raycast(eventData, raycastResults);
            Sort(raycastResults);
        }

        internal static void Sort(List<RaycastResult> results)
        {
            results.Sort((a, b) =>
            {
                if (a.sortingLayer != b.sortingLayer) return b.sortingLayer.CompareTo(a.sortingLayer);
                if (a.sortingOrder != b.sortingOrder) return b.sortingOrder.CompareTo(a.sortingOrder);
                if (a.gameObject != null && b.gameObject != null && a.gameObject != b.gameObject)
                    return UnityEngine.UI.UIOrder.Compare(b.gameObject.transform, a.gameObject.transform);
                if (a.depth != b.depth) return b.depth.CompareTo(a.depth);
                if (a.distance != b.distance) return a.distance.CompareTo(b.distance);
                return a.index.CompareTo(b.index);
            });
        }

        public bool IsPointerOverGameObject() => IsPointerOverGameObject(PointerInputModule.kMouseLeftId);
        public bool IsPointerOverGameObject(int pointerId)
        {
            var module = currentInputModule;
            return module != null ? module.IsPointerOverGameObject(pointerId) : PointerHits().Count > 0;
        }

        public override string ToString() => $"<b>Selected:</b>{currentSelectedGameObject}\n{(currentInputModule != null ? currentInputModule.ToString() : "No module")}";

        // ------------------------------------------------------------------------------------------------
        // Stand-in API (not Unity's): one mouse pointer that hosts and tests move, press and release.
        // ------------------------------------------------------------------------------------------------

        private static PointerEventData s_Pointer;
        private static bool s_PointerSet;
        private static bool s_Pressed;

        // A fresh engine (Host.Reset) starts with no event system and a pointer that was never moved.
        static EventSystem()
        {
            Host.Resetting += () =>
            {
                s_Current = null;
                m_EventSystems.Clear();
                s_Pointer = null;
                s_PointerSet = false;
                s_Pressed = false;
            };
        }

        // The pointer's event data: where it is, what it hovers, presses and drags.
        public static PointerEventData Pointer => s_Pointer ??= new PointerEventData(current) { pointerId = PointerInputModule.kMouseLeftId };

        // Where the pointer is: the last point given to a helper, else the mouse position.
        public static Vector2 PointerPosition
        {
            get
            {
                if (s_PointerSet) return Pointer.position;
                Vector3 m = Input.mousePosition;
                return new Vector2(m.x, m.y);
            }
        }

        // Every UI hit at a screen point, topmost first.
        public static List<RaycastResult> RaycastAt(Vector2 screenPosition)
        {
            var results = new List<RaycastResult>();
            var data = new PointerEventData(current) { position = screenPosition };
            if (current != null) current.RaycastAll(data, results);
            else
            {
                foreach (var module in FindObjectsByType<BaseRaycaster>(FindObjectsSortMode.InstanceID))
                    if (module != null && module.IsActive()) module.Raycast(data, results);
                Sort(results);
            }
            return results;
        }

        // What is hit where the pointer is now.
        public static List<RaycastResult> PointerHits() => RaycastAt(PointerPosition);

        // Moves the pointer (and Input.mousePosition) to a screen point: pointer exit/enter go to what it left and what it is now over.
        // Returns the topmost object hit, or null.
        public static GameObject PointAt(Vector2 screenPosition)
        {
            var data = Pointer;
            data.Reset();
            data.delta = s_PointerSet ? screenPosition - data.position : Vector2.zero;
            data.position = screenPosition;
            s_PointerSet = true;
            // the mouse is where the pointer is, for code that reads Input.mousePosition
            Input.mousePosition = new Vector3(screenPosition.x, screenPosition.y, 0f);
            var hits = RaycastAt(screenPosition);
            var top = hits.Count > 0 ? hits[0] : new RaycastResult();
            data.pointerCurrentRaycast = top;
            ExitAndEnter(data, top.gameObject);
            if (data.delta.sqrMagnitude > 0f && top.gameObject != null)
                ExecuteEvents.ExecuteHierarchy(top.gameObject, data, ExecuteEvents.pointerMoveHandler);
            return top.gameObject;
        }

        // Presses a button at a screen point: pointer down to the first handler up the hierarchy, selection, and a potential drag.
        // Returns the object that took the press (or would take the click), or null.
        public static GameObject Press(Vector2 screenPosition, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            if (s_Pressed) Release(screenPosition);
            var go = PointAt(screenPosition);
            var data = Pointer;
            data.Reset();
            data.button = button;
            data.eligibleForClick = true;
            data.delta = Vector2.zero;
            data.dragging = false;
            data.useDragThreshold = true;
            data.pressPosition = screenPosition;
            data.pointerPressRaycast = data.pointerCurrentRaycast;

            var es = current;
            if (es != null)
            {
                var selectHandler = ExecuteEvents.GetEventHandler<ISelectHandler>(go);
                if (selectHandler != es.currentSelectedGameObject) es.SetSelectedGameObject(null, data);
            }

            var press = ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerDownHandler);
            var click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
            if (press == null) press = click;

            float time = Time.unscaledTime;
            if (press != null && press == data.lastPress && time - data.clickTime < 0.3f) data.clickCount++;
            else data.clickCount = 1;
            data.clickTime = time;

            data.pointerPress = press;
            data.rawPointerPress = go;
            data.pointerClick = click;
            data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(go);
            if (data.pointerDrag != null) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.initializePotentialDrag);
            s_Pressed = true;
            return press;
        }

        // Moves the pointer while it may be pressed: past the drag threshold a drag begins, then each move sends drag.
        public static GameObject MoveTo(Vector2 screenPosition)
        {
            var go = PointAt(screenPosition);
            var data = Pointer;
            if (!s_Pressed || data.pointerDrag == null) return go;
            var es = current;
            float threshold = es != null ? es.pixelDragThreshold : 10;
            bool moving = data.IsPointerMoving();
            if (moving && !data.dragging && (!data.useDragThreshold || (data.position - data.pressPosition).sqrMagnitude >= threshold * threshold))
            {
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
                data.dragging = true;
            }
            if (data.dragging && moving)
            {
                if (data.pointerPress != data.pointerDrag)
                {
                    ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                    data.eligibleForClick = false;
                    data.pointerPress = null;
                    data.rawPointerPress = null;
                }
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
            }
            return go;
        }

        // Releases the button at a screen point: pointer up, a click when still over what took the press, and drop/endDrag after a drag.
        // Returns the object that got the click, or null.
        public static GameObject Release(Vector2 screenPosition)
        {
            var go = s_Pressed ? MoveTo(screenPosition) : PointAt(screenPosition);
            var data = Pointer;
            GameObject clicked = null;
            if (s_Pressed)
            {
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                var clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
                if (data.pointerClick != null && data.pointerClick == clickHandler && data.eligibleForClick)
                {
                    ExecuteEvents.Execute(data.pointerClick, data, ExecuteEvents.pointerClickHandler);
                    clicked = data.pointerClick;
                }
                if (data.pointerDrag != null && data.dragging) ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.dropHandler);
                if (data.pointerDrag != null && data.dragging) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
            }
            data.eligibleForClick = false;
            data.pointerPress = null;
            data.rawPointerPress = null;
            data.pointerClick = null;
            data.dragging = false;
            data.pointerDrag = null;
            s_Pressed = false;
            return clicked;
        }

        // Presses and releases at one screen point. Returns the object that got the click, or null.
        public static GameObject Click(Vector2 screenPosition, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            Press(screenPosition, button);
            return Release(screenPosition);
        }

        // Presses at one point, moves in steps to another and releases there. Returns the object the drag began on (or null).
        public static GameObject Drag(Vector2 from, Vector2 to, int steps = 4)
        {
            Press(from);
            var dragged = Pointer.pointerDrag;
            if (steps < 1) steps = 1;
            for (int i = 1; i <= steps; i++) MoveTo(from + (to - from) * ((float)i / steps));
            Release(to);
            return dragged;
        }

        // Turns the wheel at a screen point (y > 0 scrolls up). Returns the object that took the scroll, or null.
        public static GameObject Scroll(Vector2 screenPosition, Vector2 scrollDelta)
        {
            var go = PointAt(screenPosition);
            var data = Pointer;
            data.scrollDelta = scrollDelta;
            var handler = ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.scrollHandler);
            data.scrollDelta = Vector2.zero;
            return handler;
        }

        // Forgets the pointer (what it hovers gets pointer exit), as when the mouse leaves the game window.
        public static void ResetPointer()
        {
            if (s_Pointer != null) ExitAndEnter(s_Pointer, null);
            s_Pointer = null;
            s_PointerSet = false;
            s_Pressed = false;
        }

        private static Transform CommonRoot(GameObject a, GameObject b)
        {
            if (a == null || b == null) return null;
            for (Transform t1 = a.transform; t1 != null; t1 = t1.parent)
                for (Transform t2 = b.transform; t2 != null; t2 = t2.parent)
                    if (t1 == t2) return t1;
            return null;
        }

        private static void ExitAndEnter(PointerEventData data, GameObject newEnter)
        {
            if (newEnter == null || data.pointerEnter == null)
            {
                foreach (var h in data.hovered.ToArray()) if (h != null) ExecuteEvents.Execute(h, data, ExecuteEvents.pointerExitHandler);
                data.hovered.Clear();
                if (newEnter == null) { data.pointerEnter = null; return; }
            }
            if (data.pointerEnter == newEnter && newEnter != null) return;

            Transform common = CommonRoot(data.pointerEnter, newEnter);
            if (data.pointerEnter != null)
            {
                for (Transform t = data.pointerEnter.transform; t != null && t != common; t = t.parent)
                {
                    ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerExitHandler);
                    data.hovered.Remove(t.gameObject);
                }
            }
            data.pointerEnter = newEnter;
            if (newEnter != null)
            {
                for (Transform t = newEnter.transform; t != null && t != common; t = t.parent)
                {
                    ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerEnterHandler);
                    data.hovered.Add(t.gameObject);
                }
            }
            data.hovered.RemoveAll(h => h == null);
        }
    }
}
