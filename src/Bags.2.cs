/*
 * Finds up to three other bag plugins through the BepInEx chainloader and drives them only by
 * reflection, so none of them is needed at compile time. Bind looks up each plugin's assembly
 * once, on first use. KindOf sorts an item against whichever assemblies were found, and Worn,
 * Contents, IsOpen and Open all branch on that kind. Each reflective call is wrapped so that a
 * missing type or a changed signature gives null or false, and Warn logs each kind of failure only
 * once. CloseAll clears whatever container page is open before another bag's gui is opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PriteVel;

/// <summary>Other bag mods, by reflection.</summary>
internal static class Bags
{
    /// <summary>
    /// Each assembly stays null when its plugin isn't loaded, and every branch below checks for
    /// that before touching it.
    /// </summary>
    private static Assembly _bp;
    private static Assembly _ab;
    private static Assembly _rb;
    /// <summary>
    /// Set before the lookups, so the lookups run at most once; a plugin that isn't registered at
    /// that moment is never seen afterwards.
    /// </summary>
    private static bool _bound;

    /// <summary>The assembly of the plugin loaded under this ID, or null.</summary>
    private static Assembly Asm(string guid)
    {
        // Needs both an entry in PluginInfos and a live Instance; the assembly is taken from the
        // instance's runtime type.
        return Chainloader.PluginInfos.TryGetValue(guid, out var i) && i.Instance ? i.Instance.GetType().Assembly : null;
    }

    private static void Bind()
    {
        if (_bound)
            return;
        _bound = true;
        _bp = Asm("org.bepinex.plugins.backpacks");
        _ab = Asm("vapok.mods.adventurebackpacks");
        _rb = Asm("RustyMods.RustyBags");
    }

    /// <summary>Any other bag mod installed at all.</summary>
    internal static bool Any
    {
        // Calls Bind itself, so callers needn't bind first.
        get
        {
            Bind();
            return _bp != null || _ab != null || _rb != null;
        }
    }

    /// <summary>
    /// The order matters: Worn sorts by these values, so Backpacks bags come before Adventure bags
    /// and Adventure bags before Rusty ones.
    /// </summary>
    internal enum Kind
    {
        None,
        Backpacks,
        Adventure,
        Rusty,
    }

    /// <summary>What kind of bag this is; None if not.</summary>
    internal static Kind KindOf(ItemDrop.ItemData it)
    {
        if (it == null)
            return Kind.None;
        Bind();
        var type = it.GetType().FullName;
        // Rusty bags are their own ItemData subclasses, so the item's runtime type name is checked
        // before anything else.
        if (_rb != null && type is "RustyBags.Bag" or "RustyBags.Quiver")
            return Kind.Rusty;
        // A Backpacks item is recognised by a custom-data key with this prefix, or failing that by
        // a drop prefab name that starts with bp_.
        if (_bp is not null && it.m_customData.Keys.Any(k => k.StartsWith("org.bepinex.plugins.backpacks#")))
            return Kind.Backpacks;
        // A missing prefab gives an empty name, which fails the prefix test.
        var name = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
        if (_bp != null && name.StartsWith("bp_"))
            return Kind.Backpacks;
        // Anything but a boxed true from the API counts as not a backpack, including the null
        // returned when the call fails.
        if (_ab != null && AbCall("IsBackpack", it) is bool ab && ab)
            return Kind.Adventure;
        return Kind.None;
    }

    /// <summary>Bags the player is wearing.</summary>
    internal static List<ItemDrop.ItemData> Worn(Player p, List<ItemDrop.ItemData> into)
    {
        // The caller's list is reused: it is cleared, filled and returned, so nothing is allocated
        // per call.
        into.Clear();
        if (p == null || !Any)
            return into;
        ItemDrop.ItemData equipped = null;
        // The Adventure API reports one equipped backpack, and its ItemData field is read by name
        // so it can be compared with inventory items.
        if (_ab != null && AbCall("GetEquippedBackpack", p) is { } eb)
            equipped = AccessTools.Field(eb.GetType(), "ItemData")?.GetValue(eb) as ItemDrop.ItemData;
        foreach (var it in p.GetInventory().GetAllItems())
        {
            if (!p.IsItemEquiped(it))
                continue;
            var k = KindOf(it);
            // An Adventure item counts only if it is the one the API calls equipped; any other
            // equipped Adventure item is skipped.
            if (k == Kind.None || (k == Kind.Adventure && it != equipped))
                continue;
            into.Add(it);
        }

        // Sorts by Kind's numeric order; List.Sort is not stable, so bags of the same kind may
        // come out in either order.
        into.Sort((a, b) => KindOf(a).CompareTo(KindOf(b)));
        return into;
    }

    /// <summary>
    /// Calls a static ABAPI method with one argument. The overload is looked up for Player only
    /// when arg's exact type is Player, and for ItemData otherwise. Callers check _ab is non-null
    /// first.
    /// </summary>
    private static object AbCall(string name, object arg)
    {
        try
        {
            var t = _ab.GetType("AdventureBackpacks.API.ABAPI");
            // A missing API type, or a missing method through the null-conditional, gives null
            // instead of an exception.
            return t != null
                ? AccessTools.Method(t, name, [arg.GetType() == typeof(Player) ? typeof(Player) : typeof(ItemDrop.ItemData)])
                    ?.Invoke(null, [arg])
                : null;
        }
        catch (Exception e)
        {
            Warn(name, e);
            return null;
        }
    }

    /// <summary>
    /// Keys of failures already logged; Warn writes at most one line per key for the life of the
    /// process.
    /// </summary>
    private static readonly HashSet<string> _warned = [];

    /// <summary>Type drift across versions is otherwise silent; one line per kind of failure.</summary>
    private static void Warn(string what, Exception e)
    {
        // HashSet.Add returns false for a key it already holds, which suppresses the repeat.
        if (_warned.Add(what))
            Log.Warn($"bags: {what}: {e.GetBaseException().Message}");
    }

    /// <summary>
    /// Resolved once; if InventoryGui has no such method this is null and CloseAll's call is
    /// skipped.
    /// </summary>
    private static readonly MethodInfo CloseContainer =
        AccessTools.Method(typeof(InventoryGui), "CloseContainer");

    /// <summary>The bag's items, as its own mod keeps them.</summary>
    internal static Inventory Contents(ItemDrop.ItemData it)
    {
        // Each kind reaches its inventory a different way, and any exception ends in a single
        // warning and null.
        try
        {
            switch (KindOf(it))
            {
                case Kind.Rusty:
                    var l = it.GetType();
                    // Load is invoked on the bag item first, then its inventory field is read from
                    // the same object.
                    AccessTools.Method(l, "Load")?.Invoke(it, null);
                    return AccessTools.Field(l, "inventory")?.GetValue(it) as Inventory;
                case Kind.Adventure:
                    var a = _ab.GetType("AdventureBackpacks.API.ABAPI");
                    // The second slot takes the out parameter, which is read back from aargs[1]
                    // after Invoke.
                    var aargs = new object[] { it, null };
                    return a != null && (bool)AccessTools.Method(a, "TryGetBackpackInventory").Invoke(null, aargs)
                        ? aargs[1] as Inventory
                        : null;
                case Kind.Backpacks:
                    var ext = _bp.GetType("ItemDataManager.ItemExtensions");
                    // The Data extension gives the item's data holder; its generic Get is closed
                    // over the Backpacks ItemContainer type and called to fetch the container.
                    var bag = AccessTools.Method(ext, "Data", [typeof(ItemDrop.ItemData)])?.Invoke(null, [it]);
                    var get = bag != null
                        ? AccessTools.Method(bag.GetType(), "Get")?
                            .MakeGenericMethod(_bp.GetType("Backpacks.ItemContainer"))
                        : null;
                    var cont = get?.Invoke(bag, [""]);
                    // What is returned is that container's Inventory field, or null at any missing
                    // step.
                    return cont != null ? AccessTools.Field(cont.GetType(), "Inventory")?.GetValue(cont) as Inventory : null;
            }
        }
        catch (Exception e)
        {
            Warn("contents", e);
        }

        return null;
    }

    /// <summary>Already open as the page behind our inventory.</summary>
    internal static bool IsOpen(ItemDrop.ItemData it)
    {
        // Adventure open state comes from a parameterless API call, so it answers for whichever
        // backpack that API has open, not for this item.
        if (KindOf(it) == Kind.Adventure)
        {
            try
            {
                var t = _ab.GetType("AdventureBackpacks.API.ABAPI");
                return t != null
                       && AccessTools.Method(t, "IsBackpackOpen")?.Invoke(null, null) is bool b
                       && b;
            }
            catch (Exception e)
            {
                Warn("open state", e);
                return false;
            }
        }

        // Other kinds count as open when ChestPanel.Foreign is their inventory.
        var c = Contents(it);
        return c != null && ChestPanel.Foreign == c;
    }

    /// <summary>Opens the bag in its own mod's gui; false if that didn't happen.</summary>
    internal static bool Open(ItemDrop.ItemData it)
    {
        try
        {
            var opened = OpenWith(KindOf(it), it);
            // A refusal is logged at info level every time, unlike exceptions, which Warn reports
            // once per kind.
            if (!opened)
                Log.Info($"bags: {KindOf(it)} didn't open {it.m_shared.m_name}");
            return opened;
        }
        catch (Exception e)
        {
            Warn("open", e);
            return false;
        }
    }

    /// <summary>Another bag mod's own gui, owning its items; false if nothing changed.</summary>
    private static bool OpenWith(Kind k, ItemDrop.ItemData it)
    {
        // Needs the game's gui and a local player; without them nothing is closed and false comes
        // back.
        var g = InventoryGui.instance;
        var p = Player.m_localPlayer;
        if (g == null || p == null || k == Kind.None)
            return false;
        // Whatever page is open is closed before any bag mod opens its own, so the new page
        // doesn't open on top of an old one.
        CloseAll(g);
        switch (k)
        {
            // Their patch answers false once it has opened the container itself.
            case Kind.Backpacks:
                var bp = _bp.GetType("Backpacks.CustomContainer+OpenFakeItemsContainer");
                // True here only when Open returned exactly false; a true result, a null result or
                // a missing method all count as not opened.
                return AccessTools.Method(bp, "Open")?.Invoke(null, [g, it]) is bool bpOpened && !bpOpened;
            case Kind.Adventure:
                var ab = _ab.GetType("AdventureBackpacks.API.ABAPI");
                // OpenBackpack's result isn't inspected. Adventure, like Rusty, reports true as
                // soon as the calls return without throwing.
                AccessTools.Method(ab, "OpenBackpack", [typeof(Player), typeof(InventoryGui)])?.Invoke(null,
                    [p, g]);
                return true;
            case Kind.Rusty:
                var t = it.GetType();
                AccessTools.Method(t, "Load")?.Invoke(it, null);
                AccessTools.Method(t, "Open")?.Invoke(it, null);
                return true;
            default:
                return false;
        }
    }

    /// <summary>Closes the page the game has open, whatever runs it.</summary>
    internal static void CloseAll(InventoryGui g)
    {
        // The game's own container page is closed first, even when the Rusty plugin isn't loaded.
        CloseContainer?.Invoke(g, null);
        if (_rb == null)
            return;
        try
        {
            var bg = _rb.GetType("RustyBags.BagGui");
            // The current Rusty bag is held in a static field; null means no Rusty page is open,
            // so nothing more is done.
            var cur = AccessTools.Field(bg, "m_currentBag")?.GetValue(null);
            if (cur != null)
                AccessTools.Method(cur.GetType(), "Close")?.Invoke(cur, null);
        }
        catch (Exception e)
        {
            Warn("close", e);
        }
    }
}
