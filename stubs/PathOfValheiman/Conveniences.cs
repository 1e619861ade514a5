// Stands in for Path of Valheiman's conveniences (PassiveTree.QuickStack, Conveniences, CraftAttributes): quick stack and sort of the bag, and crafting from the chests near the player.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Api = Valheiman.Api;

namespace PassiveTree
{
    public static class QuickStack
    {
        /// <summary>The bag cells quick stack and sort may touch: the bag rows, less the locked cells.</summary>
        static IEnumerable<ItemDrop.ItemData> Loose(Player player) =>
            player.GetInventory().GetAllItems().Where(i => !i.m_equipped && i.m_gridPos.y < Gear.Cells.BagRows && !Api.QuickStack.Locked(player, i.m_gridPos)).ToList();

        /// <summary>Moves each loose bag item into a nearby chest that already holds that item.</summary>
        public static void Run(Player player)
        {
            if (player == null || !Api.QuickStack.Available) return;
            List<Container> chests = Conveniences.Chests(player);
            Inventory bag = player.GetInventory();
            foreach (ItemDrop.ItemData it in Loose(player))
            {
                Container into = chests.FirstOrDefault(c => c.GetInventory().HaveItem(it.m_shared.m_name) && c.GetInventory().CanAddItem(it));
                if (into != null && into.GetInventory().AddItem(it)) bag.RemoveItem(it);
            }
        }

        /// <summary>Lays the loose bag items out again by name, row by row, around the locked cells.</summary>
        public static void Sort(Player player)
        {
            if (player == null || !Api.QuickStack.Available) return;
            Inventory bag = player.GetInventory();
            List<ItemDrop.ItemData> items = Loose(player).OrderBy(i => i.m_shared.m_name).ThenByDescending(i => i.m_stack).ToList();
            var taken = new HashSet<Vector2i>(bag.GetAllItems().Except(items).Select(i => i.m_gridPos));
            int at = 0;
            foreach (ItemDrop.ItemData it in items)
            {
                Vector2i cell;
                do { cell = new Vector2i(at % bag.GetWidth(), at / bag.GetWidth()); at++; }
                while (taken.Contains(cell) || Api.QuickStack.Locked(player, cell));
                it.m_gridPos = cell;
            }
            HarmonyLib.Traverse.Create(bag).Method("Changed", false, false).GetValue();
        }
    }

    public static class Conveniences
    {
        /// <summary>The chests within reach of the player.</summary>
        public static List<Container> Chests(Player player)
        {
            if (player == null) return new List<Container>();
            float r = Plugin.ChestRadius != null ? Plugin.ChestRadius.Value : 0f;
            return Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => c != null && c.GetInventory() != null && Vector3.Distance(c.transform.position, player.transform.position) <= r)
                .ToList();
        }

        /// <summary>How many of an item (by its name) the chests hold together.</summary>
        public static int InBoxes(string name, List<Container> chests) =>
            chests == null ? 0 : chests.Sum(c => c.GetInventory().CountItems(name));
    }

    public static class CraftAttributes
    {
        /// <summary>Whether crafting takes from chests now: the switch is on and the player works at a station (the one given, or the one in use).</summary>
        public static bool ChestsNow(Player player, CraftingStation station) =>
            player != null && Api.Conveniences.CraftFromChests && (station != null || player.GetCurrentCraftingStation() != null);
    }
}
