// Stands in for RustyBags' RustyBags.BagGui: the bag shown in the inventory window's container panel, with no chest behind it.
using HarmonyLib;

namespace RustyBags
{
    public static class BagGui
    {
        /// <summary>The bag open now, or null.</summary>
        public static Bag m_currentBag;

        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");

        internal static void Show(InventoryGui gui)
        {
            Bag bag = m_currentBag;
            gui.m_container.gameObject.SetActive(true);
            gui.m_containerGrid.UpdateInventory(bag.inventory, null, DragItem(gui));
            gui.m_containerName.text = Localization.instance != null ? Localization.instance.Localize(bag.m_shared.m_name) : bag.m_shared.m_name;
            gui.m_containerWeight.text = UnityEngine.Mathf.CeilToInt(bag.inventory.GetTotalWeight()).ToString();
        }

        /// <summary>The panel keeps showing the bag while no chest is open and the bag is still carried.</summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        private static class KeepShowing
        {
            private static void Postfix(InventoryGui __instance, Player player)
            {
                if (m_currentBag == null || __instance.IsContainerOpen()) return;
                if (player == null || !player.GetInventory().GetAllItems().Contains(m_currentBag)) { m_currentBag.Close(); return; }
                Show(__instance);
            }
        }

        /// <summary>Closing the container panel (or the window) closes the bag.</summary>
        [HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
        private static class CloseWithPanel
        {
            private static void Postfix() => m_currentBag?.Close();
        }
    }
}
