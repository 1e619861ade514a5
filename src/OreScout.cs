/*
 * Harmony postfixes on rock, deposit and location startup collect candidates into shared sets.
 * Tick, called from elsewhere, uses those sets for a scan at most every 1.5 s that pins nearby
 * ores and interior locations not already near a saved pin. Ore pins also have their rounded
 * positions saved in the local player's custom data. CrossOffMined later uses that list to check
 * off saved pins near the player that no tracked rock still stands at. Bind must run before any
 * hook or Tick, because both read its config entries, and Clear empties the shared sets and cache.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PriteVel;

/// <summary>
/// Pins ore deposits and dungeon entrances the player passes. Ore pins are
/// remembered per character and crossed off once no rock is left at them.
/// </summary>
[HarmonyPatch]
internal static class OreScout
{
    internal static ConfigEntry<bool> On;
    internal static ConfigEntry<bool> Dungeons;
    internal static ConfigEntry<float> Radius;

    /// <summary>
    /// Custom-data key holding the ore pin positions as "x:z" entries joined by ';'.
    /// </summary>
    private const string Key = "elrivia.ores";
    /// <summary>
    /// Time.time before which Tick does not scan again.
    /// </summary>
    private static float _next;
    /// <summary>
    /// CrossOffMined runs only after this time, so rocks near a new position can load first; until
    /// then a pin with no tracked rock yet would look mined away.
    /// </summary>
    private static float _settleUntil;
    private static Player _seenPlayer;
    /// <summary>
    /// Position at the previous Tick, used to spot jumps of more than 100 m.
    /// </summary>
    private static Vector3 _lastPos;
    /// <summary>
    /// OreDetect as it was at the last tick, so rocks already loaded are picked up when it is
    /// switched on.
    /// </summary>
    private static bool _wasOn;

    /// <summary>
    /// Candidate rocks; destroyed Unity objects stay in the set until Tick prunes them.
    /// </summary>
    private static readonly HashSet<Component> _rocks = new HashSet<Component>();
    private static readonly HashSet<Location> _places = new HashSet<Location>();
    /// <summary>
    /// Cached OreName result per rock, nulls included, so rocks that are not ore are not looked up
    /// again on every scan.
    /// </summary>
    private static readonly Dictionary<Component, string> _names = new Dictionary<Component, string>();
    /// <summary>
    /// Reads Minimap's private pin list; pins in it are changed in place, such as setting
    /// m_checked.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins
        = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

    internal static void Bind(ConfigFile config)
    {
        On = config.Bind("Map", "OreDetect", false, "Ore deposits you pass get a map pin named after the ore; crossed off when mined away.");
        Dungeons = config.Bind("Map", "DungeonDetect", false, "Dungeon entrances you pass get a Dungeon pin.");
        // The range keeps the radius between 10 and 60.
        Radius = config.Bind("Map", "OreRadius", 25f, new ConfigDescription("How close a deposit must be to be found, in metres.", new AcceptableValueRange<float>(10f, 60f), Array.Empty<object>()));
    }

    /// <summary>
    /// Rocks are added without a name check, because Tick works out and caches the name when the
    /// player first comes near.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MineRock5), "Awake")]
    private static void Rock5(MineRock5 __instance)
    {
        if (On.Value)
        {
            _rocks.Add(__instance);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(MineRock), "Start")]
    private static void Rock(MineRock __instance)
    {
        if (On.Value)
        {
            _rocks.Add(__instance);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Destructible), "Awake")]
    private static void Deposit(Destructible __instance)
    {
        // Destructibles are many, so only those that already give an ore name are kept.
        if (On.Value && OreName(__instance) != null)
        {
            _rocks.Add(__instance);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Location), "Awake")]
    private static void Place(Location __instance)
    {
        // Only locations with an interior are tracked.
        if (Dungeons.Value && __instance.m_hasInterior)
        {
            _places.Add(__instance);
        }
    }

    private static bool IsOre(string sharedName)
    {
        // The match ignores case, so "$item_TinOre" lowercases to "$item_tinore", which ends in
        // "ore" and counts.
        string lower = sharedName.ToLowerInvariant();
        return lower.EndsWith("ore") || lower.Contains("ore_") || lower.EndsWith("scrap");
    }

    private static string FromTable(DropTable table)
    {
        // Returns the localized name of the first drop whose item counts as ore, or null when the
        // table, its drops or any such item is missing.
        if (table?.m_drops == null)
        {
            return null;
        }
        foreach (DropTable.DropData drop in table.m_drops)
        {
            ItemDrop item = drop.m_item != null ? drop.m_item.GetComponent<ItemDrop>() : null;
            if (item != null && IsOre(item.m_itemData.m_shared.m_name))
            {
                return Localization.instance.Localize(item.m_itemData.m_shared.m_name);
            }
        }
        return null;
    }

    /// <summary>
    /// Destructibles are named by their hover text when it mentions "deposit" but not obsidian or
    /// flint, and otherwise by their drop table. Mine rocks use their own drop items, and anything
    /// else gives null.
    /// </summary>
    private static string OreName(Component component)
    {
        if (component is Destructible destructible)
        {
            HoverText hover = destructible.GetComponent<HoverText>();
            // A missing hover component or a null text becomes "", which matches nothing and falls
            // through to the drop table.
            string text = hover != null ? hover.m_text : "";
            string lower = (text ?? "").ToLowerInvariant();
            if (lower.Contains("deposit") && !lower.Contains("obsidian") && !lower.Contains("flint"))
            {
                return Localization.instance.Localize(text);
            }
            DropOnDestroyed drops = destructible.GetComponent<DropOnDestroyed>();
            return drops != null ? FromTable(drops.m_dropWhenDestroyed) : null;
        }
        if (component is MineRock5 rock5)
        {
            return FromTable(rock5.m_dropItems);
        }
        if (component is MineRock rock)
        {
            return FromTable(rock.m_dropItems);
        }
        return null;
    }

    /// <summary>Scans every 1.5 s; crossing off waits a few seconds after a spawn or a long jump.</summary>
    internal static void Tick()
    {
        Player player = Player.m_localPlayer;
        Minimap map = Minimap.instance;
        // A change of player, including to or from null, or a move of more than 100 m since the
        // last tick (10000 is 100 squared), restarts a 6 s settle window.
        if (player != _seenPlayer || player != null && (player.transform.position - _lastPos).sqrMagnitude > 10000f)
        {
            _seenPlayer = player;
            _settleUntil = Time.time + 6f;
        }
        if (player != null)
        {
            // Updated on every tick, even throttled ones, so the jump test compares consecutive
            // ticks.
            _lastPos = player.transform.position;
        }
        // Rocks loaded before OreDetect was switched on were passed over by the hooks, so the hooks
        // are run on them here once.
        if (On.Value && !_wasOn)
        {
            // The hooks are run here while On is true, so each one adds its object under the same
            // rules as at startup.
            foreach (MineRock5 rock5 in UnityEngine.Object.FindObjectsOfType<MineRock5>())
            {
                Rock5(rock5);
            }
            foreach (MineRock mineRock in UnityEngine.Object.FindObjectsOfType<MineRock>())
            {
                Rock(mineRock);
            }
            foreach (Destructible destructible in UnityEngine.Object.FindObjectsOfType<Destructible>())
            {
                Deposit(destructible);
            }
        }
        // Remembered so the catch-up scan runs again after OreDetect is switched off and back on.
        _wasOn = On.Value;
        // With both options off, all tracked state is dropped.
        if (!On.Value && !Dungeons.Value)
        {
            _rocks.Clear();
            _places.Clear();
            _names.Clear();
        }
        // Returns before _next is set, so a skipped tick does not push back the next scan.
        if (player == null || map == null || !On.Value && !Dungeons.Value || Time.time < _next)
        {
            return;
        }
        _next = Time.time + 1.5f;
        // Destroyed Unity objects compare equal to null and are dropped here.
        _rocks.RemoveWhere(r => r == null);
        _places.RemoveWhere(l => l == null);
        Vector3 me = player.transform.position;
        float radius = Radius.Value;
        List<Minimap.PinData> pins = Pins(map);
        if (On.Value)
        {
            foreach (Component rock in _rocks)
            {
                // Compares squared distances, so with a radius of 25 a rock more than 625 squared
                // metres away, that is past 25 m, is skipped.
                if ((rock.transform.position - me).sqrMagnitude > radius * radius)
                {
                    continue;
                }
                // A null name is cached too, so the rock is skipped on later scans.
                if (!_names.TryGetValue(rock, out string name))
                {
                    _names[rock] = name = OreName(rock);
                }
                // A saved pin within 12 m across the ground means the deposit is already marked.
                if (name != null && !PinNear(pins, rock.transform.position, 12f))
                {
                    Add(player, map, rock.transform.position, name, 1);
                }
            }
            // CrossOffMined waits for the settle window to pass.
            if (Time.time > _settleUntil)
            {
                CrossOffMined(player, pins, me);
            }
        }
        if (Dungeons.Value)
        {
            foreach (Location place in _places)
            {
                Vector3 at = place.transform.position;
                // Locations above 3000 on the y axis are skipped. With a radius of 25 and an
                // exterior radius of 20, an entrance is found within 45 m, and a saved pin within
                // 28 m blocks it.
                if (at.y > 3000f || Utils.DistanceXZ(at, me) > radius + place.m_exteriorRadius || PinNear(pins, at, place.m_exteriorRadius + 8f))
                {
                    continue;
                }
                // Uses the entrance's enter text for the name; DungeonPins names it from the
                // [Map] DungeonNames entries when there is none, and says whether it is a cave.
                var pin = DungeonPins.For(place, Localization.instance.Localize(place.GetComponentInChildren<Teleport>()?.m_enterText ?? DungeonPins.Fallback));
                // The kind comes from DungeonPins, so only kind 1 entries reach the ore list in
                // Add.
                Add(player, map, at, pin.name, pin.kind);
            }
        }
        // Keys are copied first, because removing from the dictionary while enumerating it would
        // throw.
        foreach (Component gone in _names.Keys.Where(k => k == null).ToList())
        {
            _names.Remove(gone);
        }
    }

    /// <summary>
    /// Only saved pins count, and distance is measured across the ground, ignoring height.
    /// </summary>
    private static bool PinNear(List<Minimap.PinData> pins, Vector3 at, float distance)
    {
        foreach (Minimap.PinData pin in pins)
        {
            if (pin.m_save && Utils.DistanceXZ(pin.m_pos, at) < distance)
            {
                return true;
            }
        }
        return false;
    }

    private static void Add(Player player, Minimap map, Vector3 at, string name, int kind)
    {
        // Pins are added as saved Icon3 pins, and a null result from AddPin stops the whole step.
        Minimap.PinData pin = map.AddPin(at, Minimap.PinType.Icon3, name, true, false, 0L, default(PlatformUserID));
        if (pin == null)
        {
            return;
        }
        PinKinds.Set(pin, kind);
        // Kind 1 is "Ore" in PinKinds.Names, and only those pins go into the cross-off list.
        if (kind == 1)
        {
            List<string> placed = Placed(player);
            placed.Add(Rounded(at));
            player.m_customData[Key] = string.Join(";", placed);
        }
        ActionToast.Show("Found " + name, true);
    }

    /// <summary>
    /// For example, (12.6, 40, -3.4) gives "13:-3", with height left out.
    /// </summary>
    private static string Rounded(Vector3 v) => Mathf.RoundToInt(v.x) + ":" + Mathf.RoundToInt(v.z);

    private static List<string> Placed(Player player)
    {
        // A missing or empty value gives an empty list rather than one holding a single "" entry.
        if (!player.m_customData.TryGetValue(Key, out string data) || data.Length <= 0)
        {
            return new List<string>();
        }
        return data.Split(';').ToList();
    }

    private static void CrossOffMined(Player player, List<Minimap.PinData> pins, Vector3 me)
    {
        // Only saved, unchecked pins within 40 m whose rounded position is in the saved list are
        // tested. A pin with no tracked rock within 3 m is checked off and dropped from the list.
        List<string> placed = Placed(player);
        if (placed.Count == 0)
        {
            return;
        }
        bool changed = false;
        foreach (Minimap.PinData pin in pins)
        {
            if (!pin.m_save || pin.m_checked || Utils.DistanceXZ(pin.m_pos, me) > 40f || !placed.Contains(Rounded(pin.m_pos)))
            {
                continue;
            }
            bool standing = false;
            foreach (Component rock in _rocks)
            {
                if (Utils.DistanceXZ(rock.transform.position, pin.m_pos) < 3f)
                {
                    standing = true;
                    break;
                }
            }
            if (!standing)
            {
                pin.m_checked = true;
                placed.Remove(Rounded(pin.m_pos));
                changed = true;
            }
        }
        if (changed)
        {
            // The list is written back only when something changed.
            player.m_customData[Key] = string.Join(";", placed);
        }
    }

    internal static void Clear()
    {
        _rocks.Clear();
        _places.Clear();
        _names.Clear();
    }
}
