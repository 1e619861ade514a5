// Stands in for Quick Stack Store's QuickStackStore.TrashModule: its trash can on the inventory window, trashing or flagging the dragged item, and quick trash of every flagged item.
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace QuickStackStore
{
    public static class TrashModule
    {
        /// <summary>The trash can on the inventory window.</summary>
        public static Transform trashRoot;

        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
        private static readonly System.Reflection.MethodInfo SetupDragItem = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");

        /// <summary>In favouriting mode the dragged item's kind is flagged (or unflagged) as trash; otherwise the dragged item is destroyed.</summary>
        public static void TrashOrTrashFlagItem(bool usedFromHotkey = false)
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (gui == null || player == null) return;
            ItemDrop.ItemData item = DragItem(gui);
            Inventory from = DragInventory(gui);
            if (item == null || from == null) return;
            if (FavoritingMode.IsInFavoritingMode())
            {
                UserConfig.GetPlayerConfig(player.GetPlayerID()).ToggleItemNameTrashFlagging(item.m_shared.m_name);
                return;
            }
            if (player.IsItemEquiped(item)) player.UnequipItem(item, false);
            from.RemoveItem(item);
            SetupDragItem?.Invoke(gui, new object[] { null, null, 1 });
        }

        /// <summary>Quick trash when any flagged item is carried.</summary>
        public static bool AttemptQuickTrash()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            UserConfig config = UserConfig.GetPlayerConfig(player.GetPlayerID());
            if (!player.GetInventory().GetAllItems().Any(i => config.IsItemNameConsideredTrashFlagged(i.m_shared.m_name))) return false;
            QuickTrash();
            return true;
        }

        /// <summary>Destroys every flagged item the player carries outside favourited slots, worn gear and quick slots.</summary>
        public static int QuickTrash()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return 0;
            Inventory inventory = player.GetInventory();
            UserConfig config = UserConfig.GetPlayerConfig(player.GetPlayerID());
            int trashed = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
            {
                if (!config.IsItemNameConsideredTrashFlagged(item.m_shared.m_name)) continue;
                if (config.IsSlotFavorited(item.m_gridPos) || CompatibilitySupport.IsEquipOrQuickSlot(inventory.GetHeight(), item.m_gridPos)) continue;
                inventory.RemoveItem(item);
                trashed++;
            }
            Nearby.Say("$msg_trashed " + trashed);
            return trashed;
        }

        public static class TrashItemsPatches
        {
            /// <summary>Puts the trash can on the player's side of the window, made the first time.</summary>
            public static void UpdateTrashCanUI(InventoryGui __instance)
            {
                if (__instance == null || __instance.m_player == null) return;
                if (trashRoot == null)
                {
                    var go = new GameObject("QSS_TrashCan", typeof(RectTransform));
                    go.transform.SetParent(__instance.m_player, false);
                    Button button = go.AddComponent<Button>();
                    button.targetGraphic = go.AddComponent<Image>();
                    button.onClick.AddListener(() => TrashOrTrashFlagItem());
                    trashRoot = go.transform;
                }
            }
        }

        internal static void Remove()
        {
            if (trashRoot != null) Object.Destroy(trashRoot.gameObject);
            trashRoot = null;
        }
    }
}
