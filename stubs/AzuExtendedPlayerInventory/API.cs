// Stands in for AzuExtendedPlayerInventory's public API (AzuEPI.API, AzuEPI.SlotDescriptor): where its slots lie in the player's inventory, and what each one is.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace AzuEPI
{
    /// <summary>One of its slots: its shown name, the name key it was made with, and whether it is a quick slot.</summary>
    public class SlotDescriptor
    {
        public string Name { get; }
        public string OriginalName { get; }
        public bool IsQuickSlot { get; }

        public SlotDescriptor(string name, string originalName, bool isQuickSlot)
        {
            Name = name;
            OriginalName = originalName;
            IsQuickSlot = isQuickSlot;
        }
    }

    public static class API
    {
        /// <summary>Rows the slots take below the bag, at a given inventory width.</summary>
        public static int GetAddedRows(int width) => width <= 0 ? 0 : (Layout.Slots.Count + width - 1) / width;

        /// <summary>The slot at a cell of a player's inventory: true with its index when the cell is one of its slots.</summary>
        public static bool TryGetSlotIndexAtGridPos(Inventory inventory, Vector2i pos, out int index)
        {
            index = -1;
            if (inventory == null || !Layout.OwnedByPlayer(inventory) || AzuExtendedPlayerInventoryPlugin.EquipmentRow?.Value != Toggle.On) return false;
            int first = Layout.FirstSlotRow();
            int width = inventory.GetWidth();
            if (pos.y < first || pos.x < 0 || pos.x >= width) return false;
            int i = (pos.y - first) * width + pos.x;
            if (i >= Layout.Slots.Count) return false;
            index = i;
            return true;
        }

        public static bool TryGetSlotDescriptor(int index, out SlotDescriptor descriptor)
        {
            descriptor = index >= 0 && index < Layout.Slots.Count ? Layout.Slots[index] : null;
            return descriptor != null;
        }
    }

    /// <summary>Its slot layout: the gear slots then the quick slots, in the rows below the bag.</summary>
    public static class Layout
    {
        public const string SaveKey = "AzuEPI.SlotLayout";

        public static readonly List<SlotDescriptor> Slots = new List<SlotDescriptor>
        {
            new SlotDescriptor("$azu_epi_helmet", "$azu_epi_helmet", false),
            new SlotDescriptor("$azu_epi_chest", "$azu_epi_chest", false),
            new SlotDescriptor("$azu_epi_legs", "$azu_epi_legs", false),
            new SlotDescriptor("$azu_epi_shoulder", "$azu_epi_shoulder", false),
            new SlotDescriptor("$azu_epi_utility", "$azu_epi_utility", false),
            new SlotDescriptor("$azu_epi_trinket", "$azu_epi_trinket", false),
            new SlotDescriptor("$azu_epi_quick_slot_1", "$azu_epi_quick_slot_1", true),
            new SlotDescriptor("$azu_epi_quick_slot_2", "$azu_epi_quick_slot_2", true),
            new SlotDescriptor("$azu_epi_quick_slot_3", "$azu_epi_quick_slot_3", true),
        };

        /// <summary>The first row below the bag: the game's four plus the extra rows.</summary>
        public static int FirstSlotRow() => 4 + (AzuExtendedPlayerInventoryPlugin.ExtraRows?.Value ?? 0);

        public static bool OwnedByPlayer(Inventory inventory) => Player.GetAllPlayers().Any(p => p.GetInventory() == inventory);

        /// <summary>Sizes a player's inventory to the bag rows plus the slot rows; once the character's save is loaded, records the layout in it.</summary>
        public static void Apply(Player player, bool record = false)
        {
            if (player == null) return;
            Inventory inv = player.GetInventory();
            bool slots = AzuExtendedPlayerInventoryPlugin.EquipmentRow?.Value == Toggle.On;
            int height = FirstSlotRow() + (slots ? API.GetAddedRows(inv.GetWidth()) : 0);
            if (inv.GetHeight() != height) inv.SetHeight(height);
            if (record) player.m_customData[SaveKey] = slots ? string.Join(",", Slots.Select(s => s.OriginalName)) : "";
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    static class LayoutOnAwake
    {
        static void Postfix(Player __instance) => Layout.Apply(__instance);
    }

    [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
    static class LayoutOnLoad
    {
        static void Prefix(Player __instance) => Layout.Apply(__instance, true);
    }
}
