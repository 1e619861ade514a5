using BepInEx.Bootstrap;
using System;
using UnityEngine;

namespace PriteVel.Jewel;

// Everything Jewelcrafting-shaped stays behind this one switch, which is only set when that mod is loaded.
internal static class JewelSupport
{
    internal const string Guid = "org.bepinex.plugins.jewelcrafting";

    internal static bool Ready { get; private set; }

    internal static ThemeData Colours => Plugin.Instance.ThemeData;

    // The game's Upgrade pane is up with Elrivia's Socket tab showing.
    internal static bool SocketTabOpen => Ready && SafeSocketTab();

    private static bool SafeSocketTab()
    {
        // Any exception from the tab check counts as the tab being closed.
        try
        {
            return GemTiers.SocketTabOpen();
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal static void Setup(HarmonyLib.Harmony harmony)
    {
        // Runs once, and only when the plugin with this GUID is loaded.
        if (Ready || !Chainloader.PluginInfos.ContainsKey(Guid))
        {
            return;
        }
        // Set before the slot setup, since JewelSlots.Managing reads Ready; a slot failure below
        // only warns and the patches still go in.
        Ready = true;

        if (!JewelSlots.Setup())
        {
            Log.Warn("Jewelcrafting has changed; the necklace and ring slots won't be added.");
        }
        TabSound.Patch(harmony);
        SocketFilter.Setup(harmony);
    }

    internal static void Tick()
    {
        if (!Ready)
        {
            return;
        }

        // Each window installs itself separately, so a failure in one must not take the rest down.
        try { SocketTab.Tick(); } catch (Exception x) { SocketTab.Fail(x); }
        try { BagWindow.Tick(); } catch (Exception x) { BagWindow.Fail(x); }
        try { GemTiers.Tick(); } catch (Exception x) { GemTiers.Fail(x); }
        try { GemCategory.Tick(); } catch (Exception x) { GemCategory.Fail(x); }
        try { SynergyIcon.Tick(); } catch (Exception x) { SynergyIcon.Fail(x); }
        try { CutChance.Tick(); } catch (Exception x) { CutChance.Fail(x); }
    }

    // Puts Jewelcrafting's own windows back and turns this support off.
    internal static void Release()
    {
        if (!Ready)
        {
            return;
        }

        // A throw partway skips the releases after it, yet Ready still goes false.
        try
        {
            SocketTab.ReleaseAll();
            BagWindow.Release();
            SynergyIcon.Release();
            CutChance.Restore();
        }
        catch (Exception x)
        {
            Log.Warn("putting Jewelcrafting's windows back failed: " + x.GetBaseException().Message);
        }

        // With Ready false, Tick does nothing and a later Setup can run again.
        Ready = false;
    }

    // The shared panel builder with raycasts off on both images, so the panel doesn't catch clicks or drags.
    internal static UnityEngine.UI.Image Box(Transform parent, string name, Color fill, Color line, float radius, out UnityEngine.UI.Image fillImage)
    {
        (UnityEngine.UI.Image box, UnityEngine.UI.Image innerFill) = Kit.Box(parent, name, fill, line, radius);
        box.raycastTarget = false;
        innerFill.raycastTarget = false;
        fillImage = innerFill;
        return box;
    }
}

// The surface colours the Jewelcrafting panels share.
internal static class Palette
{
    internal static readonly Color Tile = new Color(0.173f, 0.173f, 0.196f, 0.85f);

    internal static readonly Color TileLine = new Color(1f, 1f, 1f, 0.1f);

    internal static readonly Color HoverBoost = new Color(1.3f, 1.3f, 1.35f);

    internal static readonly Color SocketBackdrop = new Color(0f, 0f, 0f, 0.22f);

    internal static readonly Color IconTint = new Color(0.91f, 0.91f, 0.925f);
}

// Shared anchor/pivot cuts and small font size the Socket window leans on.
internal static class UiLayout
{
    internal const float TolerancePixels = 0.01f;

    internal static readonly UnityEngine.Vector2 Centre = new UnityEngine.Vector2(0.5f, 0.5f);

    internal static readonly UnityEngine.Vector2 MiddleLeft = new UnityEngine.Vector2(0f, 0.5f);

    internal const float TopAnchor = 0.99f;

    internal const float ScreenMargin = 8f;

    internal const float FaceRadius = 8f;

    internal const float SmallFontSize = 12.5f;
}
