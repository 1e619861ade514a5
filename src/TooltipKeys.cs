using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PriteVel;

// Every item tooltip is rebuilt on each pass through the grid, seen at the one choke point every
// grid tooltip passes.
[HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
internal static class TooltipKeys
{
    internal static ConfigEntry<bool> On;
    private static UITooltip _tip;
    private static ItemDrop.ItemData _item;
    private static int _stack, _dur, _q;
    private static bool _eq;
    private static float _at;

    // The same unchanged item on the same tooltip within one second keeps the text already built.
    private static bool Prefix(ItemDrop.ItemData item, UITooltip tooltip)
    {
        // Missing arguments fall through to the game's own handling.
        if (item == null || tooltip == null) return true;
        var dur = Mathf.RoundToInt(item.m_durability);
        // An empty tooltip text is always rebuilt, even for the same item.
        if (tooltip == _tip && item == _item && item.m_stack == _stack && dur == _dur && item.m_quality == _q
            && item.m_equipped == _eq && tooltip.m_text.Length > 0 && Time.unscaledTime - _at < 1f) return false;
        // Only one tooltip and item are remembered, so switching between two items rebuilds each
        // time.
        _tip = tooltip; _item = item;
        _stack = item.m_stack; _dur = dur; _q = item.m_quality; _eq = item.m_equipped;
        // The one-second window starts from the last build, not the last hover, so a held hover
        // still rebuilds once a second.
        _at = Time.unscaledTime;
        return true;
    }
}
