// Stands in for Quick Stack Store's QuickStackStore.QuickStackModule, RestockModule and SortModule: stacking into nearby chests, filling partial stacks from them, and sorting an inventory.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace QuickStackStore
{
    internal static class Nearby
    {
        private static readonly AccessTools.FieldRef<InventoryGui, Container> Current = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        private static readonly Action<Inventory, bool, bool> Changed = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed"));

        internal static Container Open => InventoryGui.instance != null ? Current(InventoryGui.instance) : null;

        /// <summary>The open chest only, or every public chest in range that no player carries.</summary>
        internal static List<Container> Chests(Player player, bool onlyCurrent)
        {
            var list = new List<Container>();
            if (onlyCurrent)
            {
                if (Open != null) list.Add(Open);
                return list;
            }
            float range = QSSConfig.GeneralConfig.NearbyRange.Value;
            foreach (Container c in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                if (c.GetInventory() != null && c.GetComponentInParent<Player>() == null && c.m_privacy == Container.PrivacySetting.Public
                    && Vector3.Distance(c.transform.position, player.transform.position) <= range)
                    list.Add(c);
            return list;
        }

        internal static void Touch(Inventory inventory) => Changed(inventory, false, false);

        internal static void Say(string text)
        {
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
        }
    }

    public static class QuickStackModule
    {
        /// <summary>Moves each of the player's items, outside kept slots, into chests that already hold that item. Returns how many stacks moved.</summary>
        public static int DoQuickStack(Player player, bool onlyQuickStackToCurrentContainer = false)
        {
            if (player == null) return 0;
            Inventory from = player.GetInventory();
            int moved = 0;
            foreach (Container chest in Nearby.Chests(player, onlyQuickStackToCurrentContainer))
            {
                Inventory to = chest.GetInventory();
                foreach (ItemDrop.ItemData item in from.GetAllItems().ToList())
                {
                    if (UserConfig.Kept(from, item) || !to.HaveItem(item.m_shared.m_name)) continue;
                    int before = item.m_stack;
                    to.MoveItemToThis(from, item);
                    if (!from.GetAllItems().Contains(item) || item.m_stack < before) moved++;
                }
                chest.Save();
            }
            Nearby.Say("$msg_quickstacked " + moved);
            return moved;
        }
    }

    public static class RestockModule
    {
        /// <summary>Fills each partial stack the player carries from the chests. Returns how many stacks were topped up.</summary>
        public static int DoRestock(Player player, bool restockOnlyFromCurrentContainer = false)
        {
            if (player == null) return 0;
            Inventory inventory = player.GetInventory();
            int filled = 0;
            List<Container> chests = Nearby.Chests(player, restockOnlyFromCurrentContainer);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
            {
                int room = item.m_shared.m_maxStackSize - item.m_stack;
                if (item.m_shared.m_maxStackSize <= 1 || room <= 0) continue;
                int before = item.m_stack;
                foreach (Container chest in chests)
                {
                    Inventory box = chest.GetInventory();
                    int take = Mathf.Min(room, box.CountItems(item.m_shared.m_name, item.m_quality));
                    if (take <= 0) continue;
                    box.RemoveItem(item.m_shared.m_name, take, item.m_quality);
                    item.m_stack += take;
                    room -= take;
                    chest.Save();
                    if (room <= 0) break;
                }
                if (item.m_stack > before) filled++;
            }
            Nearby.Touch(inventory);
            Nearby.Say("$msg_restocked " + filled);
            return filled;
        }
    }

    public static class SortModule
    {
        /// <summary>Sorts the player's inventory, leaving kept slots where they are.</summary>
        public static void DoSort(Player player)
        {
            if (player == null) return;
            Inventory inventory = player.GetInventory();
            SortInventory(inventory, item => UserConfig.Kept(inventory, item), QSSConfig.GeneralConfig.IncludeHotbar.Value ? 0 : 1);
        }

        /// <summary>Merges stacks of the same item and lays them out by kind, then name, from the start row on, around the kept items.</summary>
        public static void SortInventory(Inventory inventory, Func<ItemDrop.ItemData, bool> kept, int startRow)
        {
            List<ItemDrop.ItemData> loose = inventory.GetAllItems().Where(i => i.m_gridPos.y >= startRow && !kept(i)).ToList();
            foreach (ItemDrop.ItemData item in loose) inventory.RemoveItem(item);

            var merged = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in loose)
            {
                foreach (ItemDrop.ItemData into in merged)
                {
                    if (item.m_stack <= 0) break;
                    if (into.m_shared.m_name != item.m_shared.m_name || into.m_quality != item.m_quality || into.m_stack >= into.m_shared.m_maxStackSize) continue;
                    int n = Mathf.Min(item.m_stack, into.m_shared.m_maxStackSize - into.m_stack);
                    into.m_stack += n;
                    item.m_stack -= n;
                }
                if (item.m_stack > 0) merged.Add(item);
            }
            // The order is fixed here as item kind, then name, then larger stacks first, whereas
            // the mod takes its sort criteria and direction from its settings.
            merged.Sort((a, b) =>
            {
                int byKind = a.m_shared.m_itemType.CompareTo(b.m_shared.m_itemType);
                if (byKind != 0) return byKind;
                int byName = string.Compare(a.m_shared.m_name, b.m_shared.m_name, StringComparison.Ordinal);
                return byName != 0 ? byName : b.m_stack.CompareTo(a.m_stack);
            });

            int next = 0;
            int width = inventory.GetWidth();
            foreach (ItemDrop.ItemData item in merged)
            {
                while (true)
                {
                    int x = next % width, y = startRow + next / width;
                    if (y >= inventory.GetHeight()) { inventory.AddItem(item); break; }
                    next++;
                    if (inventory.GetItemAt(x, y) != null) continue;
                    inventory.AddItem(item, new Vector2i(x, y));
                    break;
                }
            }
            Nearby.Touch(inventory);
        }
    }
}
