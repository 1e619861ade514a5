// Stands in for AdventureBackpacks' AdventureBackpacks.API.ABAPI: what other mods ask of it (is an item a backpack, which one is worn, its inventory, is it open) and opening the worn one.
using UnityEngine;

namespace AdventureBackpacks.API
{
    public static class ABAPI
    {
        public static bool IsBackpack(ItemDrop.ItemData item) => Backpack.IsBackpack(item);

        /// <summary>The backpack the player wears, or null.</summary>
        public static Backpack GetEquippedBackpack(Player player)
        {
            if (player == null) return null;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (Backpack.IsBackpack(item) && player.IsItemEquiped(item)) return Backpack.Of(item);
            return null;
        }

        public static bool TryGetBackpackInventory(ItemDrop.ItemData item, out Inventory inventory)
        {
            Backpack pack = Backpack.Of(item);
            inventory = pack?.Inventory;
            return inventory != null;
        }

        /// <summary>Whether a backpack is shown in the container panel.</summary>
        public static bool IsBackpackOpen() => Backpack.Opened != null && InventoryGui.IsVisible();

        /// <summary>Shows the worn backpack in the container panel of the inventory window.</summary>
        public static void OpenBackpack(Player player, InventoryGui gui)
        {
            Backpack pack = GetEquippedBackpack(player);
            if (pack == null || gui == null) return;
            pack.Open(gui);
        }
    }
}
