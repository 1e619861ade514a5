// Stands in for Epic Loot's shard sockets (EpicLoot.ShardStones.SocketOverlayInput, SocketsUI): the key that opens the sockets of the item under the pointer, and the window that shows them.
using HarmonyLib;
using UnityEngine;

namespace EpicLoot.ShardStones
{
    /// <summary>Watches for the socket key and opens the sockets of the item it was pressed over.</summary>
    public class SocketOverlayInput : MonoBehaviour
    {
        /// <summary>True when the socket key went down this frame; item is then the bag item under the pointer (or selected, on a gamepad), null when there is none.</summary>
        public static bool TryGetPressTarget(out ItemDrop.ItemData item, bool gamepad)
        {
            item = null;
            if (EpicLoot.SocketKey == null || !Input.GetKeyDown(EpicLoot.SocketKey.Value)) return false;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || !InventoryGui.IsVisible() || gui.m_playerGrid == null) return true;
            InventoryGrid grid = gui.m_playerGrid;
            Vector2i at = new Vector2i(-1, -1);
            if (gamepad)
            {
                // The cell the gamepad has selected shows its selection frame.
                foreach (InventoryElement el in Traverse.Create(grid).Field("m_elements").GetValue<System.Collections.Generic.List<InventoryElement>>())
                    if (el != null && el.m_selected != null && el.m_selected.activeSelf) { at = el.m_pos; break; }
            }
            else
            {
                var el = Traverse.Create(grid).Method("GetHoveredElement").GetValue() as InventoryElement;
                if (el != null) at = el.m_pos;
            }
            if (at.x >= 0 && grid.GetInventory() != null) item = grid.GetInventory().GetItemAt(at.x, at.y);
            return true;
        }

        private void Update()
        {
            if (TryGetPressTarget(out ItemDrop.ItemData item, ZInput.IsGamepadActive()) && item != null) SocketsUI.Open(item);
        }
    }

    /// <summary>The sockets window: which worn item's shards it shows.</summary>
    public static class SocketsUI
    {
        /// <summary>The item whose sockets are open, null while closed.</summary>
        public static ItemDrop.ItemData OpenEquipment;

        public static void Open(ItemDrop.ItemData item)
        {
            if (item == null || !API.IsMagicItem(item) || item.GetMagicItem().Sockets.Count == 0) return;
            OpenEquipment = item;
        }

        public static void Close() => OpenEquipment = null;
    }
}
