/*
 * Routes Unity EventSystem pointer events on one object to callbacks set by On, and separates a
 * plain click from a drag. When a drag ends while the game's GUI carries an item, the item goes to
 * another Press under the pointer, or to the hovered player or container cell through the GUI's
 * private selection method. EquipDropPatch finishes a lift recorded in Equipment.Lifted once the
 * hand no longer holds that item: it unequips the item and seats it on the empty player cell that
 * was chosen. EquipDragTrace and the prefix only log in Dev.Build.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using HarmonyLib;

namespace PriteVel
{
    // Pointer handling for one element: press, drag start, click and right click.
    internal sealed class Press : MonoBehaviour, IPointerDownHandler, IPointerUpHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private Action _on; private Action _drag; private Action _click; internal Action Right;
        /// <summary>
        /// Set on drag start and cleared on each left press, so releasing after a drag does not
        /// also count as a click.
        /// </summary>
        private bool _dragging;

        /// <summary>
        /// Each call adds a new component, so two calls on one object give two handlers that both
        /// receive events.
        /// </summary>
        internal static Press On(GameObject go, Action on, Action drag = null, Action click = null)
        {
            var p = go.AddComponent<Press>();
            p._on = on; p._drag = drag; p._click = click;
            return p;
        }

        /// <summary>
        /// Lets other code trigger the press callback directly; OnEndDrag uses it to hand the drop
        /// to the target.
        /// </summary>
        internal void Fire() { _on?.Invoke(); }
        internal void Click() { _click?.Invoke(); }
        internal void DragStart() { _drag?.Invoke(); }

        private static bool Left(PointerEventData e) { return e.button == PointerEventData.InputButton.Left; }

        public void OnPointerDown(PointerEventData e)
        {
            if (Left(e)) { _dragging = false; _on?.Invoke(); }
            else if (e.button == PointerEventData.InputButton.Right) Right?.Invoke();
        }

        public void OnPointerUp(PointerEventData e) { if (Left(e) && !_dragging) _click?.Invoke(); }

        public void OnBeginDrag(PointerEventData e)
        {
            if (!Left(e)) return;
            _dragging = true;
            _drag?.Invoke();
        }

        /// <summary>
        /// Left empty on purpose: Unity sends begin and end drag only to objects that implement
        /// IDragHandler.
        /// </summary>
        public void OnDrag(PointerEventData e) { }

        // The grab belongs to whatever it was dropped on: another press target, or the hovered grid cell.
        public void OnEndDrag(PointerEventData e)
        {
            if (!Left(e)) return;
            var gui = InventoryGui.instance;
            if (gui == null || Carried(gui) == null) return;
            var over = e.pointerCurrentRaycast.gameObject;
            // Walks up from the hit object. The nearest Press takes the drop, and a drop back on
            // this same Press does nothing. An InventoryElement stops the walk so the grid loop
            // handles the cell.
            for (var t = over != null ? over.transform : null; t != null; t = t.parent)
            {
                var pr = t.GetComponent<Press>();
                if (pr != null) { if (pr != this) pr.Fire(); return; }
                if (t.GetComponent<InventoryElement>() != null) break;
            }
            // The player grid is tried before the container grid. Inactive or missing grids are
            // skipped, and only the first grid with a hovered cell is used.
            foreach (var g in new[] { gui.m_playerGrid, ChestGrid(gui) })
            {
                if (g == null || !g.isActiveAndEnabled) continue;
                if (!(Hovered.Invoke(g, null) is InventoryElement el)) continue;
                var held = g.GetInventory()?.GetItemAt(el.Position.x, el.Position.y);
                // The item already in that cell, or null, is passed along, as a Select click on
                // the cell would pass it.
                Select.Invoke(gui, new object[] { g, held, el.Position, InventoryGrid.Modifier.Select });
                return;
            }
        }

        private static readonly MethodInfo Hovered = AccessTools.Method(typeof(InventoryGrid), "GetHoveredElement");
        private static readonly MethodInfo Select = AccessTools.Method(typeof(InventoryGui), "OnSelectedItem");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> Carried
            = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> ChestGrid
            = AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");
    }

    // An equipped item lifted off the doll is unequipped and lands on the empty player grid cell it was dropped on.
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class EquipDropPatch
    {
        private static void Postfix(InventoryGui __instance, InventoryGrid grid, Vector2i pos)
        {
            var it = Equipment.Lifted;
            // Waits until the hand no longer holds the lifted item. Clearing Lifted next makes
            // this run once per lift.
            if (it == null || Drag(__instance) == it) return;
            Equipment.Lifted = null;
            // Valheim may have swapped the reference when it closed the grid.
            var p = Player.m_localPlayer;
            var inv = p != null ? p.GetInventory() : null;
            // Looks for an equipped item with the same shared data, and keeps the old reference if
            // none is found.
            if (inv != null && !inv.ContainsItem(it))
                it = inv.GetAllItems().FirstOrDefault(i => i.m_shared == it.m_shared && p.IsItemEquiped(i)) ?? it;
            if (p != null && p.IsItemEquiped(it)) p.UnequipItem(it);
            // The item is moved only onto the local player's own grid, only once it is unequipped
            // and still in the inventory, and only into an empty cell. Otherwise it stays where
            // the unequip left it.
            if (inv != null && grid != null && grid.GetInventory() == inv && inv.ContainsItem(it) && !p.IsItemEquiped(it)
                && inv.GetItemAt(pos.x, pos.y) == null)
            {
                it.m_gridPos = pos;
                Changed(inv);
            }
            if (Dev.Build) Log.Info($"eqdrag: landed {it.m_shared.m_name} at {it.m_gridPos} equipped {p?.IsItemEquiped(it)}; drop {pos} on {grid?.name} mine {grid?.GetInventory() == inv} has {inv?.ContainsItem(it)} there {inv?.GetItemAt(pos.x, pos.y)?.m_shared.m_name ?? "nothing"}");
        }

        private static void Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
        {
            if (Dev.Build && Equipment.Lifted != null)
                Log.Info($"eqdrag: select {grid?.name} {pos} item {item?.m_shared.m_name ?? null} hand {Drag(__instance)?.m_shared.m_name}");
        }

        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> Drag
            = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        // Inventory.Changed is private.
        private static readonly Action<Inventory> Changed = inv =>
            AccessTools.Method(typeof(Inventory), "Changed").Invoke(inv, new object[] { false, false });
    }

    [HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
    internal static class EquipDragTrace
    {
        private static void Prefix(ItemDrop.ItemData item)
        {
            if (Dev.Build && Equipment.Lifted != null && item != Equipment.Lifted)
                Log.Info("eqdrag: hand -> " + (item?.m_shared.m_name ?? "empty") + "\n" + Environment.StackTrace);
        }
    }
}
