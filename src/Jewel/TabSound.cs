using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using ItemDataManager;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PriteVel.Jewel;

/// <summary>
/// Button sounds inside the gemcutter panel: a click or change sound plays at most once a frame and not again within Quiet seconds, and the select
/// sound is left out while the mouse button is involved. Everywhere else ButtonSfx is untouched.
/// </summary>
internal static class TabSound
{
    // The shortest time between two click sounds in the panel.
    private const float Quiet = 0.15f;

    /// <summary>
    /// Time.unscaledTime starts at 0, and 0 - (-10) = 10 is at least Quiet, so the first click
    /// always sounds.
    /// </summary>
    private const float NeverPlayed = -10f;

    private static float lastPlayed = NeverPlayed;

    // The frame a sound last played on, so a second one in the same frame stays silent.
    private const int NoFrame = -1;
    private static int lastFrame = NoFrame;

    /// <summary>
    /// A ButtonSfx method that is not found is skipped rather than failing the patch.
    /// </summary>
    internal static void Patch(Harmony harmony)
    {
        var click = new HarmonyMethod(typeof(TabSound), nameof(ClickPrefix));
        var select = new HarmonyMethod(typeof(TabSound), nameof(SelectPrefix));
        foreach (var name in new[] { "OnClick", "OnChange" })
        {
            var method = AccessTools.Method(typeof(ButtonSfx), name);
            if (method != null)
            {
                harmony.Patch(method, prefix: click);
            }
        }

        var over = AccessTools.Method(typeof(ButtonSfx), "OnSelect");
        if (over != null)
        {
            harmony.Patch(over, prefix: select);
        }
    }

    private static bool InCrafting(ButtonSfx sfx)
    {
        var inv = InventoryGui.instance;
        return inv != null && inv.m_crafting != null && sfx != null
            && sfx.transform.IsChildOf(inv.m_crafting)
            && inv.m_crafting.Find("elrivia-panel") != null;
    }

    /// <summary>
    /// Returning false makes Harmony skip ButtonSfx's own method, so no sound plays. On an
    /// exception the sound plays as usual.
    /// </summary>
    internal static bool ClickPrefix(ButtonSfx __instance)
    {
        try
        {
            // Outside the gemcutter: untouched.
            if (!InCrafting(__instance))
            {
                return true;
            }

            var now = Time.unscaledTime;
            // With clicks at 1.00, 1.10 and 1.20, the first plays. The second is silent (0.10 <
            // 0.15). The third plays (0.20).
            if (Time.frameCount == lastFrame || now - lastPlayed < Quiet)
            {
                return false;
            }

            // Only a sound that plays moves the window, so a burst of silenced clicks does not
            // keep the panel quiet.
            lastPlayed = now;
            lastFrame = Time.frameCount;
        }
        catch (Exception)
        {
        }

        return true;
    }

    internal static bool SelectPrefix(ButtonSfx __instance)
    {
        try
        {
            if (!InCrafting(__instance))
            {
                return true;
            }

            // A selection made with the mouse: the click sound covers it.
            if (Input.GetMouseButton(0) || Input.GetMouseButtonDown(0) || Input.GetMouseButtonUp(0))
            {
                return false;
            }
        }
        catch (Exception)
        {
        }

        return true;
    }
}
