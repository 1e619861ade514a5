using HarmonyLib;
using UnityEngine;

namespace PriteVel;

/// <summary>
/// Alt+click on a grid slot toggles its lock: in the open chest panel, and in the player's
/// own inventory (locks recorded on the player). Clicks on the special rows are swallowed
/// without locking; any other inventory is left to the game.
/// </summary>
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.OnLeftDown))]
internal static class LockClickPatch
{
    private static bool Prefix(InventoryGrid __instance, UIInputHandler clickHandler)
    {
        if (!ZInput.GetKey(KeyCode.LeftAlt, true) && !ZInput.GetKey(KeyCode.RightAlt, true)) return true;

        var el = clickHandler.GetComponentInParent<InventoryElement>();
        if (el == null) return true;

        var open = ChestPanel.Open;
        if (open && __instance.GetInventory() == open.GetInventory())
        {
            // Inside the chest panel, alt+click locks the chest slot, not a player slot.
            ChestPanel.ToggleLock(el.Position.x, el.Position.y);
            return false; // slot stays visible — the lock is the effect
        }
        if (!SpecialRows.IsPlayer(__instance.GetInventory())) return true;

        // While favourites are being marked, only existing locks can be cleared here.
        if (Azu.Favouriting && !InvActions.Locks.Contains(el.Position.y * 128 + el.Position.x)) return true;

        // Special rows never lock.
        if (SpecialRows.Is(__instance.GetInventory(), el.Position.y)) return false;
        InvActions.ToggleLock(el.Position.x, el.Position.y);
        return false; // swallow the slot's own alt+click
    }
}

/// <summary>
/// Pickups skip locked slots. When FindEmptySlot lands on a locked slot of the player's
/// inventory, the search is redone over the rows above the special rows, leaving out
/// locked slots; if none is free the result is (-1, -1).
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
internal static class LockedEmptySlotPatch
{
    /// <summary>
    /// Low priority lets other mods' postfixes set the result first, so this sees the final slot.
    /// </summary>
    [HarmonyPriority(Priority.Low)]
    private static void Postfix(Inventory __instance, bool topFirst, ref Vector2i __result)
    {
        // Nothing is done when no slot was found, the inventory is not the player's, or the slot
        // is unlocked.
        if (__result.x < 0 || !SpecialRows.IsPlayer(__instance) || !InvActions.Locked(__result.x, __result.y)) return;
        var height = SpecialRows.Start;
        __result = new Vector2i(-1, -1);
        for (var pass = 0; pass < height; pass++)
        {
            // topFirst scans row 0 down; otherwise from the last row above the special rows
            // upward.
            var y = topFirst ? pass : height - 1 - pass;
            for (var x = 0; x < __instance.GetWidth(); x++)
                if (__instance.GetItemAt(x, y) == null && !InvActions.Locked(x, y))
                { __result = new Vector2i(x, y); return; }
        }
        // the special rows are excluded from `height` (SpecialRows.Start), so pickups never land there.
    }
}
