// Stands in for AdventureBackpacks' backpack: one backpack item with its inventory (saved into the item), shown in the inventory window's container panel with no chest behind it.
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace AdventureBackpacks
{
    public class Backpack
    {
        private const string SaveKey = AdventureBackpacks.PluginGuid + "#Inventory";
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, Backpack> Packs = new ConditionalWeakTable<ItemDrop.ItemData, Backpack>();
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");

        /// <summary>The backpack shown in the container panel, if any.</summary>
        internal static Backpack Opened { get; private set; }

        public readonly ItemDrop.ItemData ItemData;
        private Inventory _inventory;

        private Backpack(ItemDrop.ItemData item) => ItemData = item;

        internal static bool IsBackpack(ItemDrop.ItemData item) => item?.m_dropPrefab != null && AdventureBackpacks.IsBackpackPrefab(item.m_dropPrefab.name);

        internal static Backpack Of(ItemDrop.ItemData item) => IsBackpack(item) ? Packs.GetValue(item, i => new Backpack(i)) : null;

        /// <summary>Its inventory, read from the item the first time.</summary>
        public Inventory Inventory
        {
            get
            {
                if (_inventory != null) return _inventory;
                _inventory = new Inventory(ItemData.m_shared.m_name, null, AdventureBackpacks.backpackColumns?.Value ?? 6, AdventureBackpacks.backpackRows?.Value ?? 3);
                if (ItemData.m_customData.TryGetValue(SaveKey, out string saved) && saved != "") _inventory.Load(new ZPackage(saved));
                _inventory.m_onChanged += Save;
                return _inventory;
            }
        }

        private void Save()
        {
            var pkg = new ZPackage();
            _inventory.Save(pkg);
            ItemData.m_customData[SaveKey] = pkg.GetBase64();
        }

        internal void Open(InventoryGui gui)
        {
            Opened = this;
            Show(gui);
        }

        internal static void CloseOpen() => Opened = null;

        private void Show(InventoryGui gui)
        {
            gui.m_container.gameObject.SetActive(true);
            gui.m_containerGrid.UpdateInventory(Inventory, null, DragItem(gui));
            gui.m_containerName.text = Localization.instance != null ? Localization.instance.Localize(ItemData.m_shared.m_name) : ItemData.m_shared.m_name;
            gui.m_containerWeight.text = UnityEngine.Mathf.CeilToInt(Inventory.GetTotalWeight()).ToString();
        }

        /// <summary>The panel keeps showing the backpack while no chest is open and it is still worn.</summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        private static class KeepShowing
        {
            private static void Postfix(InventoryGui __instance, Player player)
            {
                if (Opened == null || __instance.IsContainerOpen()) return;
                if (player == null || !player.IsItemEquiped(Opened.ItemData)) { CloseOpen(); __instance.m_container.gameObject.SetActive(false); return; }
                Opened.Show(__instance);
            }
        }

        /// <summary>Closing the container panel (or the window) closes the backpack.</summary>
        [HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
        private static class CloseWithPanel
        {
            private static void Postfix(InventoryGui __instance)
            {
                if (Opened == null) return;
                CloseOpen();
                __instance.m_container.gameObject.SetActive(false);
            }
        }
    }
}
