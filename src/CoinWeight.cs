/*
 * Harmony postfixes on ItemDrop.ItemData replace the weight of coins with a configured value. Bind
 * creates two config entries and hooks their change events, PerCoin turns them into a per-coin
 * weight or -1 for off, and the Weight and One postfixes apply it to stacks and to single coins,
 * matched by shared item name. Because the inventory keeps a stored total, Changed calls the
 * private UpdateTotalWeight through a delegate whenever either setting changes.
 */
using HarmonyLib;
using UnityEngine;

namespace PriteVel;

/// <summary>Lighter coins.</summary>
/// <remarks>
/// Only items named <c>$item_coins</c> are touched: GetWeight for whole stacks and
/// GetNonStackedWeight for a single coin.
/// </remarks>
[HarmonyPatch(typeof(ItemDrop.ItemData))]
internal static class CoinWeight
{
    /// <summary>
    /// Matched exactly, case included, against m_shared.m_name.
    /// </summary>
    private const string Coins = "$item_coins";

    /// <summary>UpdateTotalWeight is private; a delegate is the cheapest way to call it per change.</summary>
    private static readonly System.Action<Inventory> Recount =
        AccessTools.MethodDelegate<System.Action<Inventory>>(AccessTools.Method(typeof(Inventory), "UpdateTotalWeight"));

    /// <summary>
    /// Null until Bind runs; PerCoin treats that as off.
    /// </summary>
    internal static BepInEx.Configuration.ConfigEntry<bool> On;
    internal static BepInEx.Configuration.ConfigEntry<float> Each;

    /// <summary>The config entries; changing either recounts the player's weight.</summary>
    internal static void Bind(BepInEx.Configuration.ConfigFile c)
    {
        On = c.Bind("Inventory", "LighterCoins", true,
            "Coins weigh what CoinWeight says instead of Valheim's 0.1 each. Only your own carry weight.");
        Each = c.Bind("Inventory", "CoinWeight", 0.01f,
            new BepInEx.Configuration.ConfigDescription("Weight of one coin in kg while LighterCoins is on (0 = weightless; Valheim's is 0.1).",
                new BepInEx.Configuration.AcceptableValueRange<float>(
                    0f, 0.1f)));

        // A change to either setting recounts right away instead of waiting for the next inventory
        // change.
        On.SettingChanged += Changed;
        Each.SettingChanged += Changed;
    }

    /// <summary>The player's total is a running sum; the config's own move has to put it through again.</summary>
    private static void Changed(object _, System.EventArgs __)
    {
        // Without a local player nothing is recounted.
        var p = Player.m_localPlayer;
        if (p != null)
            Recount(p.GetInventory());
    }

    /// <summary>What to weigh a coin at, or -1 to leave the game's count alone.</summary>
    /// <remarks>
    /// CoinWeight per coin while LighterCoins is on, clamped to 0..0.1.
    /// </remarks>
    private static float PerCoin =>
        On != null && On.Value ? Mathf.Clamp(Each.Value, 0f, 0.1f) : -1f;

    [HarmonyPatch(nameof(ItemDrop.ItemData.GetWeight))]
    [HarmonyPostfix]
    private static void Weight(ItemDrop.ItemData __instance, int stackOverride, ref float __result)
    {
        // A negative stackOverride means the item's own stack: 250 coins at 0.01 weigh 2.5, while
        // an override of 10 gives 0.1.
        var w = PerCoin;
        // A -1 from PerCoin, or any item that isn't coins, leaves the game's result untouched.
        if (w < 0 || __instance.m_shared.m_name != Coins)
            return;
        __result = w * (stackOverride >= 0 ? stackOverride : __instance.m_stack);
    }

    // One coin; an override of 1 gives exactly this.
    [HarmonyPatch(nameof(ItemDrop.ItemData.GetNonStackedWeight))]
    [HarmonyPostfix]
    private static void One(ItemDrop.ItemData __instance, ref float __result)
    {
        var w = PerCoin;
        if (w >= 0 && __instance.m_shared.m_name == Coins)
            __result = w;
    }
}
