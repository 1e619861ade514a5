using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace PriteVel;

// How long until it's ready, where a player can act on the answer: a crop's
// harvest stage, a fermenter casking, a hive's next honey, a smelter's output,
// a spit or an oven's items.
[HarmonyPatch]
internal static class Timers
{
    /// <summary>
    /// The private methods are bound once as delegates, so hover text pays no per-call reflection
    /// lookup.
    /// </summary>
    private static readonly Func<Plant, double> Since = AccessTools.MethodDelegate<Func<Plant, double>>(AccessTools.Method(typeof(Plant), "TimeSincePlanted"));
    private static readonly Func<Plant, float> GrowTime = AccessTools.MethodDelegate<Func<Plant, float>>(AccessTools.Method(typeof(Plant), "GetGrowTime"));
    private static readonly Func<Fermenter, double> Fermented = AccessTools.MethodDelegate<Func<Fermenter, double>>(AccessTools.Method(typeof(Fermenter), "GetFermentationTime"));
    private static readonly AccessTools.FieldRef<Plant, ZNetView> PView = AccessTools.FieldRefAccess<Plant, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Beehive, ZNetView> BView = AccessTools.FieldRefAccess<Beehive, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Smelter, ZNetView> SView = AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Fermenter, ZNetView> FView = AccessTools.FieldRefAccess<Fermenter, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<CookingStation, ZNetView> CView = AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");
    private static readonly MethodInfo Conversion = AccessTools.Method(typeof(CookingStation), "GetItemConversion");

    internal static ConfigEntry<bool> On;

    internal static void Bind(ConfigFile c)
        => On = c.Bind("HUD", "Timers", true,
            "Time left for plants, fermenters, beehives, smelters, cooking stations and ovens, in their hover card.");

    // the game's own moment
    private static string Span(double s)
    {
        // A negative or zero remainder reads "a moment". 3725 s gives "1h 02m" and 75 s gives "1m
        // 15s".
        if (s <= 0) return "a moment";
        var t = TimeSpan.FromSeconds(s);
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes:00}m"
             : t.TotalMinutes >= 1 ? $"{t.Minutes}m {t.Seconds:00}s"
             : $"{t.Seconds}s";
    }

    /// <summary>
    /// Every timer needs the option on and a live network view, since all the times come from the
    /// object's ZDO.
    /// </summary>
    private static bool Ok(ZNetView nv) => On.Value && nv != null && nv.IsValid() && ZNet.instance != null;

    // the card carries the game's own health and storm lines; the clock goes on
    // as its own line below them
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText))]
    private static void PlantHover(Plant __instance, ref string __result)
    {
        // An empty result means the game shows no card, so no line is added to one.
        if (!Ok(PView(__instance)) || string.IsNullOrEmpty(__result)) return;
        var left = GrowTime(__instance) - Since(__instance);
        __result += "\nGrown in " + Span(left);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetHoverText))]
    private static void FermenterHover(Fermenter __instance, ref string __result)
    {
        if (!Ok(FView(__instance)) || string.IsNullOrEmpty(__result)) return;
        var at = Fermented(__instance);
        // A negative time is treated as already reported Ready by the game's own text.
        if (at < 0) return; // the real hover already said Ready
        var left = __instance.m_fermentationDuration - at;
        if (left <= 0) return; // aged way past, still thinks it's Fermenting
        __result += "\nReady in " + Span(left);
    }

    // the next honey is the hive's product timer against its time per unit; a
    // full hive has nothing left to wait for
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Beehive), nameof(Beehive.GetHoverText))]
    private static void HiveHover(Beehive __instance, ref string __result)
    {
        var nv = BView(__instance);
        if (!Ok(nv) || string.IsNullOrEmpty(__result)) return;
        var d = nv.GetZDO();
        var level = d.GetInt(ZDOVars.s_level, 0);
        // A full hive makes no more honey, so no countdown is shown.
        if (level >= __instance.m_maxHoney) return;
        var left = __instance.m_secPerUnit - d.GetFloat(ZDOVars.s_product, 0f);
        __result += "\nNext honey in " + Span(left);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.GetHoverText))]
    private static void CookHover(CookingStation __instance, ref string __result)
    {
        if (string.IsNullOrEmpty(__result)) return;
        __result += CookLines(__instance);
    }

    // an oven's door button passes through its own text rather than the station's
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Switch), nameof(Switch.GetHoverText))]
    private static void OvenSwitchHover(Switch __instance, ref string __result)
    {
        if (string.IsNullOrEmpty(__result)) return;
        var cs = __instance.GetComponentInParent<CookingStation>();
        // Only the station's add-food switch gets the lines; its other switches are left as they
        // are.
        if (cs == null || cs.m_addFoodSwitch != __instance) return;
        // The whole line is localized here, switch text and the station's auto line alike, because
        // this result holds raw tokens.
        __result = Localization.instance.Localize(__result) + CookLines(cs)
            + Localization.instance.Localize(Smelters.AutoLine(cs));
    }

    private static string CookLines(CookingStation __instance)
    {
        var nv = CView(__instance);
        if (!Ok(nv)) return "";
        // the next item done is the soonest uncooked slot; once the station
        // allows overcooking, the soonest cooked slot is the next to burn
        string lines = "";
        var d = nv.GetZDO();
        double next = double.MaxValue, burn = double.MaxValue;
        for (int i = 0; i < __instance.m_slots.Length; i++)
        {
            var name = d.GetString("slot" + i, "");
            if (string.IsNullOrEmpty(name)) continue;
            // A slot whose item has no conversion can't be timed and is skipped.
            if (!(Conversion.Invoke(__instance, new object[] { name }) is CookingStation.ItemConversion c)) continue;
            var at = d.GetFloat("slot" + i, 0f);
            switch (d.GetInt("slotstatus" + i, 0))
            {
                // Status 0 is still cooking and is ready at its cook time. Status 1 is cooked, and
                // burns at twice the cook time only on stations that overcook. Cook time 25 with
                // 30 s on the slot burns in 20 s.
                case 0: next = Math.Min(next, c.m_cookTime - at); break;
                case 1 when __instance.m_canOvercookItems: burn = Math.Min(burn, c.m_cookTime * 2f - at); break;
            }
        }
        // MaxValue means no slot qualified, so that line is left out.
        if (next < double.MaxValue) lines += "\nReady in " + Span(next);
        if (burn < double.MaxValue) lines += "\nBurns in " + Span(burn);
        return lines;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Smelter), "OnHoverAddOre")]
    private static void SmelterHover(Smelter __instance, ref string __result)
    {
        var nv = SView(__instance);
        if (!Ok(nv) || string.IsNullOrEmpty(__result)) return;
        var d = nv.GetZDO();
        var queued = d.GetInt(ZDOVars.s_queued, 0);
        // With nothing queued the smelter isn't working, so there is nothing to time.
        if (queued <= 0) return;
        var bake = d.GetFloat(ZDOVars.s_bakeTimer, 0f);
        double next = __instance.m_secPerProduct - bake;
        // At 30 s per product, 10 s baked and 3 queued, this reads "Next in 20s · all in 1m 20s".
        __result += "\nNext in " + Span(next) + (queued > 1 ? " · all in " + Span(next + (queued - 1) * __instance.m_secPerProduct) : "");
    }
}
