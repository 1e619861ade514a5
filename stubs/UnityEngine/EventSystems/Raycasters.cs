// Stands in for Unity's UnityEngine.EventSystems.BaseRaycaster and the input modules (BaseInputModule, StandaloneInputModule): what finds objects under the pointer and what feeds the event system.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
        public abstract Camera eventCamera { get; }
        public virtual int sortOrderPriority => int.MinValue;
        public override string ToString() => $"Name: {gameObject}\neventCamera: {eventCamera}\nsortOrderPriority: {sortOrderPriority}";
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        protected EventSystem eventSystem => GetComponent<EventSystem>();

        public virtual bool IsModuleSupported() => true;
        public virtual bool IsPointerOverGameObject(int pointerId) => EventSystem.PointerHits().Count > 0;
        public abstract void Process();

    }

    public abstract class PointerInputModule : BaseInputModule
    {
        public const int kMouseLeftId = -1;
    }

    // Reads the mouse and keys from Input each frame and feeds them to the UI through EventSystem's pointer helpers: a moved mouse
    // hovers (and drags while pressed), buttons press and release (a click when released over what was pressed), the wheel scrolls;
    // the selected object gets update-selected each frame and submit / cancel on Enter / Escape.
    public class StandaloneInputModule : PointerInputModule
    {
        private Vector2 m_LastMouse;
        private bool m_Seen;

        public override void Process()
        {
            Vector3 m = Input.mousePosition;
            var pos = new Vector2(m.x, m.y);
            bool moved = m_Seen && (pos - m_LastMouse).sqrMagnitude > 0f;
            m_Seen = true;
            m_LastMouse = pos;

            bool pressed = false;
            for (int b = 0; b < 3; b++)
                if (Input.GetMouseButtonDown(b)) { EventSystem.Press(pos, (PointerEventData.InputButton)b); pressed = true; }
            if (moved && !pressed) EventSystem.MoveTo(pos);
            for (int b = 0; b < 3; b++)
                if (Input.GetMouseButtonUp(b)) EventSystem.Release(pos);
            if (Input.mouseScrollDelta.sqrMagnitude > 0f) EventSystem.Scroll(pos, Input.mouseScrollDelta);

            var es = eventSystem;
            var selected = es != null ? es.currentSelectedGameObject : null;
            if (selected == null) return;
            var data = new BaseEventData(es);
            ExecuteEvents.Execute(selected, data, ExecuteEvents.updateSelectedHandler);
            if (!es.sendNavigationEvents) return;
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) ExecuteEvents.Execute(es.currentSelectedGameObject, new BaseEventData(es), ExecuteEvents.submitHandler);
            if (Input.GetKeyDown(KeyCode.Escape)) ExecuteEvents.Execute(es.currentSelectedGameObject, new BaseEventData(es), ExecuteEvents.cancelHandler);
        }

    }
}
