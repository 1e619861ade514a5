// Stands in for Backpacks' Backpacks.CustomContainer: a pack's inventory shown in the inventory window's container panel with no chest behind it, and the pack opened with the inventory.
using HarmonyLib;
using ItemDataManager;

namespace Backpacks
{
    public static class CustomContainer
    {
        public static class OpenFakeItemsContainer
        {
            private static ItemDrop.ItemData _pack;
            private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");

            /// <summary>Shows a pack's inventory in the container panel. Returns false when it did (the window's own opening is then skipped), true when the item is no pack.</summary>
            public static bool Open(InventoryGui __instance, ItemDrop.ItemData item)
            {
                if (__instance == null || !Backpacks.IsPack(item)) return true;
                ItemContainer container = ItemContainer.For(item);
                if (container?.Inventory == null) return true;
                _pack = item;
                Show(__instance);
                return false;
            }

            internal static void Close() => _pack = null;

            private static void Show(InventoryGui gui)
            {
                Inventory inventory = _pack.Data().Get<ItemContainer>()?.Inventory;
                if (inventory == null) { _pack = null; return; }
                gui.m_container.gameObject.SetActive(true);
                gui.m_containerGrid.UpdateInventory(inventory, null, DragItem(gui));
                gui.m_containerName.text = Localization.instance != null ? Localization.instance.Localize(_pack.m_shared.m_name) : _pack.m_shared.m_name;
                gui.m_containerWeight.text = UnityEngine.Mathf.CeilToInt(inventory.GetTotalWeight()).ToString();
            }

            /// <summary>The panel keeps showing the pack while no chest is open and the pack is still carried.</summary>
            [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
            private static class KeepShowing
            {
                private static void Postfix(InventoryGui __instance, Player player)
                {
                    if (_pack == null || __instance.IsContainerOpen()) return;
                    if (player == null || !player.GetInventory().GetAllItems().Contains(_pack)) { Close(); __instance.m_container.gameObject.SetActive(false); return; }
                    Show(__instance);
                }
            }

            /// <summary>Closing the container panel (or the window) closes the pack.</summary>
            [HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
            private static class CloseWithPanel
            {
                private static void Postfix(InventoryGui __instance)
                {
                    if (_pack == null) return;
                    Close();
                    __instance.m_container.gameObject.SetActive(false);
                }
            }

            /// <summary>Opening the inventory on its own also opens the pack worn, when set so.</summary>
            [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
            private static class AutoOpen
            {
                private static void Postfix(InventoryGui __instance, Container container)
                {
                    Player player = Player.m_localPlayer;
                    if (container != null || player == null || Backpacks.autoOpenBackpack.Value != Backpacks.Toggle.On) return;
                    foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                        if (Backpacks.IsPack(item) && player.IsItemEquiped(item)) { Open(__instance, item); return; }
                }
            }
        }
    }
}
