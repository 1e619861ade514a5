/*
 * Keeps the local player's worn gear on the equipment row (SpecialRows.EqRow) and keeps the
 * special rows out of the game's free-space logic. Park runs after a successful equip, after any
 * unequip, and from Tick every half second. It sets each worn item at its own column of that row
 * and moves anything else there into the pack. AddingPatch hands the item AddItem is placing to
 * FindEmptySlotPatch, which sends tools to the tool row and keeps other answers out of the special
 * rows. The remaining patches shrink the empty-slot counts and refuse drops or moves into slots
 * whose row won't take the item.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PriteVel
{
    internal static class EqRow
    {
        /// <summary>
        /// Entry x is the equipment-row column Park puts that worn item in, so the helmet goes to
        /// column 0 and ammo to column 6.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>[] Worn =
        {
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem"),
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem"),
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem"),
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem"),
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem"),
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem"),
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_ammoItem"),
        };

        /// <summary>
        /// Park and Tick need this mod's rows in charge and an inventory tall enough for all Rows
        /// rows from Start, equipment row included.
        /// </summary>
        private static bool Ready(Player p)
        {
            return SpecialRows.On && p != null && p.GetInventory().GetHeight() >= SpecialRows.Start + SpecialRows.Rows;
        }

        internal static void Park(Player p)
        {
            if (!Ready(p)) return;
            Inventory inv = p.GetInventory(); int y = SpecialRows.EqRow; bool moved = false;
            for (int x = 0; x < Worn.Length; x++)
            {
                ItemDrop.ItemData w = Worn[x](p);
                if (w == null || !inv.ContainsItem(w)) continue;
                if (w.m_gridPos.x == x && w.m_gridPos.y == y) continue;
                ItemDrop.ItemData swap = inv.GetItemAt(x, y);
                // The displaced item takes the worn item's old cell, so two items never share one.
                // For example, a helmet at (2,0) and a stone at (0,EqRow) end with the helmet at
                // (0,EqRow) and the stone at (2,0).
                if (swap != null) swap.m_gridPos = w.m_gridPos;
                w.m_gridPos = new Vector2i(x, y);
                moved = true;
            }
            // Anything on this row that isn't worn goes back to the pack.
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                // Worn items, and whatever sits at ModSlots.Stage's column, stay on the row.
                if (it.m_gridPos.y != y || p.IsItemEquiped(it) || it.m_gridPos.x == ModSlots.Stage.x) continue;
                Vector2i free = FreeCell(inv);
                // With no free pack cell the item stays on the row rather than being lost.
                if (free.x < 0) continue;
                it.m_gridPos = free; moved = true;
            }
            if (moved) Changed(inv);
        }

        /// <summary>
        /// Returns the first empty, unlocked pack cell, scanning left to right and trying rows 1 to
        /// Start-1 before row 0. With Start 4 the order is rows 1, 2, 3, 0. Returns (-1,-1) when
        /// every cell is taken or locked.
        /// </summary>
        private static Vector2i FreeCell(Inventory inv)
        {
            for (int r = 0; r < SpecialRows.Start; r++)
            {
                int y = r + 1 < SpecialRows.Start ? r + 1 : 0;
                for (int x = 0; x < inv.GetWidth(); x++)
                {
                    if (inv.GetItemAt(x, y) != null || InvActions.Locked(x, y)) continue;
                    return new Vector2i(x, y);
                }
            }
            return new Vector2i(-1, -1);
        }

        private static float _next;
        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            // Unscaled time keeps the half-second throttle running while game time is paused or
            // slowed; _next starting at zero lets the first call through.
            if (p == null || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;
            Park(p);
            // Items in slot cells the current look hides go back to the pack, except while
            // UpdateWizard.Pending is set.
            if (Ready(p) && !UpdateWizard.Pending) SpecialRows.EvictClosed(p);
            if (Ready(p) && ExtraRows.Rescue(p.GetInventory()) > 0) Changed(p.GetInventory());
        }

        /// <summary>
        /// Writing m_gridPos directly raises nothing, so moves are announced by calling the game's
        /// Changed method through reflection, with both bool arguments false.
        /// </summary>
        private static readonly System.Action<Inventory> Changed =
            inv => AccessTools.Method(typeof(Inventory), "Changed").Invoke(inv, new object[] { false, false });
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class EqRowEquipPatch
    {
        private static void Postfix(Humanoid __instance, bool __result)
        {
            if (__result && __instance == Player.m_localPlayer) EqRow.Park((Player)__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    internal static class EqRowUnequipPatch
    {
        private static void Postfix(Humanoid __instance)
        {
            // Unequip has no result to check, so the row is tidied on every unequip of the local
            // player.
            if (__instance == Player.m_localPlayer) EqRow.Park((Player)__instance);
        }
    }

    [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
    internal static class FindEmptySlotPatch
    {
        internal enum Order { Vanilla, UnderHotbar }
        internal static ConfigEntry<Order> Pickup;

        // The item AddItem is placing, so a tool can be sent to the tool row.
        [System.ThreadStatic] internal static ItemDrop.ItemData Adding;

        private static void Postfix(Inventory __instance, bool topFirst, ref Vector2i __result)
        {
            Player p = Player.m_localPlayer;
            // A tool being added goes to the first empty, unlocked, shown cell of the tool row
            // (Start + 1). If none is free, the rules below still apply.
            if (Adding != null && SpecialRows.IsPlayer(__instance) && SpecialRows.On && SpecialRows.IsTool(Adding))
            {
                int y = SpecialRows.Start + 1;
                for (int x = 0; x < SpecialRows.Shown(1); x++)
                {
                    if (__instance.GetItemAt(x, y) != null || InvActions.Locked(x, y)) continue;
                    __result = new Vector2i(x, y); return;
                }
            }
            if (Pickup != null && Pickup.Value == Order.UnderHotbar && p != null && __instance == p.GetInventory())
            {
                if (!SpecialRows.On && __result.y >= SpecialRows.Start) return;
                int h = SpecialRows.Start; __result = new Vector2i(-1, -1);
                // Rows are visited as step % h, so with h = 4 the order is 1, 2, 3, 0. The result
                // stays (-1,-1) when all pack cells are full or locked.
                for (int step = 1; step <= h; step++)
                {
                    int y = step % h;
                    for (int x = 0; x < __instance.GetWidth(); x++)
                    {
                        if (__instance.GetItemAt(x, y) != null || InvActions.Locked(x, y)) continue;
                        __result = new Vector2i(x, y); break;
                    }
                    if (__result.x >= 0) break;
                }
                return;
            }
            if (__result.x < 0 || !SpecialRows.Is(__instance, __result.y)) return;
            // Never a special row: the first free pack cell, or none.
            int specials = SpecialRows.Start;
            __result = new Vector2i(-1, -1);
            for (int step = 0; step < specials; step++)
            {
                // topFirst walks from row 0 up to Start-1, otherwise from Start-1 down to 0. Here
                // only occupancy is checked, not locks.
                int y = topFirst ? step : specials - 1 - step;
                for (int x = 0; x < __instance.GetWidth(); x++)
                {
                    if (__instance.GetItemAt(x, y) != null) continue;
                    __result = new Vector2i(x, y);
                    return;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", new System.Type[] { typeof(ItemDrop.ItemData) })]
    internal static class AddingPatch
    {
        private static void Prefix(ItemDrop.ItemData item) { FindEmptySlotPatch.Adding = item; }
        // Clears Adding even when AddItem throws. Returning the exception hands it back to Harmony
        // unchanged, and ThreadStatic keeps one thread's item from leaking into another's search.
        private static System.Exception Finalizer(System.Exception __exception) { FindEmptySlotPatch.Adding = null; return __exception; }
    }

    // Special rows and locked cells are not free pack space.
    [HarmonyPatch(typeof(Inventory), "GetEmptySlots")]
    internal static class EmptySlotsPatch
    {
        private static void Postfix(Inventory __instance, ref int __result)
        {
            if (!SpecialRows.IsPlayer(__instance)) return;
            int removed = 0;
            for (int y = 0; y < __instance.GetHeight(); y++)
                for (int x = 0; x < __instance.GetWidth(); x++)
                {
                    if (__instance.GetItemAt(x, y) != null) continue;
                    // With this mod's rows on, every empty cell at row Start or later, plus every
                    // locked empty cell, is removed. With them off, only locked empty cells above
                    // Start are removed.
                    if (SpecialRows.On ? y >= SpecialRows.Start || InvActions.Locked(x, y)
                        : y < SpecialRows.Start && InvActions.Locked(x, y)) removed++;
                }
            __result = Mathf.Max(0, __result - removed);
        }
    }

    // Room is free stack space plus empty pack cells; the special rows don't count.
    [HarmonyPatch(typeof(Inventory), "CanAddItem", new System.Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
    internal static class CanAddItemPatch
    {
        private static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            if (!__result || item == null || !SpecialRows.IsPlayer(__instance)) return;
            if (stack <= 0) stack = item.m_stack;
            // Only a true answer is rechecked. Room is the free space in matching stacks plus
            // empty cells (already net of special rows through EmptySlotsPatch) times the max
            // stack. For example, 30 stack space plus 1 empty cell at max 50 gives 80, enough for
            // 60.
            __result = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel)
                     + __instance.GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
        }
    }

    // Like CanAddItemPatch: the special rows don't count as empty.
    [HarmonyPatch(typeof(Inventory), "HaveEmptySlot")]
    internal static class HaveEmptySlotPatch
    {
        private static void Postfix(Inventory __instance, ref bool __result)
        {
            if (__result && SpecialRows.IsPlayer(__instance)) __result = __instance.GetEmptySlots() > 0;
        }
    }

    // A drop or swap that would put an item into a special slot it doesn't fit is refused.
    [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
    internal static class SwapIntoSpecialPatch
    {
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            Inventory inv = __instance.GetInventory();
            if (inv == null || item == null) return true;
            ItemDrop.ItemData onTarget = inv.GetItemAt(pos.x, pos.y);
            // The dragged item must fit the target cell. Any other item already there must fit the
            // dragged item's old cell in the source inventory, since a swap sends it there.
            if (Fits(inv, pos.x, pos.y, item)
                && (onTarget == null || onTarget == item || Fits(fromInventory, item.m_gridPos.x, item.m_gridPos.y, onTarget))) return true;
            __result = false;
            return false;
        }
        private static bool Fits(Inventory inv, int x, int y, ItemDrop.ItemData it)
        {
            // Rows outside the special band always fit. The equipment row gives row index 3, which
            // Open never allows, so nothing can be dropped onto it.
            return !SpecialRows.Is(inv, y) || SpecialRows.Open(y - SpecialRows.Start, x) && SpecialRows.Accepts(y - SpecialRows.Start, it);
        }
    }

    [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new System.Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
    internal static class MoveIntoSpecialPatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int x, int y, ref bool __result)
        {
            // Only moves aimed at a special row are judged. The target must be a shown slot whose
            // row accepts the item, or the game's move is skipped and reports false.
            if (!SpecialRows.Is(__instance, y)) return true;
            if (SpecialRows.Open(y - SpecialRows.Start, x) && SpecialRows.Accepts(y - SpecialRows.Start, item)) return true;
            __result = false;
            return false;
        }
    }
}
