/*
 * Replaces the system cursor with a sized Norse sprite, swapping in a hover variant over
 * interactable UI. Tick runs the UI raycast only on every fourth frame, and only while the cursor
 * is visible. It calls SetCursor only when the size, the hover state or the enabled state changes.
 * Restore puts the default cursor back and forces the next Tick to reapply the sprite.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Norse cursor variants, set directly, with a hover variant over clickable UI.
namespace PriteVel
{
    internal static class CursorSkin
    {
        private static bool _on;
        /// <summary>
        /// -1 matches no configured size, forcing SetCursor on the first enabled Tick.
        /// </summary>
        private static int _size = -1;
        private static bool _hover;
        private static int _frame;
        private static PointerEventData _ped;
        private static readonly List<RaycastResult> _hits = new List<RaycastResult>();

        internal static void Tick()
        {
            if (!Cfg.ElriviaCursor.Value)
            {
                if (_on) Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
                _on = false;
                return;
            }
            int size = Cfg.CursorSize.Value;
            // Between samples, and while the cursor is hidden, the last hover result carries over.
            bool over = _hover;
            if (Cursor.visible && ++_frame % 4 == 0) over = OverClickable(); // every 4th frame, not per frame
            if (_on && size == _size && over == _hover) return;
            var sprite = Kit.Icon((over ? "cursor-hover-" : "cursor-") + size);
            // A missing sprite leaves _on false, so the lookup is retried on every Tick.
            if (sprite == null) return;
            Cursor.SetCursor(sprite.texture, Vector2.zero, CursorMode.Auto);
            _on = true;
            _size = size;
            _hover = over;
        }

        // UIInputHandler stands in for a Button on menus that skip Button; Selectable walk upward
        private static bool OverClickable()
        {
            var es = EventSystem.current;
            if (es == null) return false;
            // The pointer data and hit list are reused, so sampling does not allocate.
            _ped ??= new PointerEventData(es);
            _ped.position = ZInput.pointerPosition;
            _hits.Clear();
            es.RaycastAll(_ped, _hits);
            if (_hits.Count == 0) return false;
            // Only the topmost hit counts. The first Selectable found up its parent chain decides,
            // so a disabled button reports false even if a UIInputHandler sits further up.
            for (var t = _hits[0].gameObject.transform; t != null; t = t.parent)
            {
                var sel = t.GetComponent<Selectable>();
                if (sel != null) return sel.IsInteractable();
                if (t.GetComponent<UIInputHandler>() != null) return true;
            }
            return false;
        }

        internal static void Restore()
        {
            if (_on) Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            _on = false;
            // The size is reset so the next enabled Tick reapplies the sprite, even when nothing
            // else changed.
            _size = -1;
        }
    }
}
