/*
 * Builds an in-memory codex of items, build pieces and recipes, then tracks which entries the
 * local player knows. Make fills a new Lore from Vnei.Load when that succeeds, otherwise from
 * FromValheim. FromValheim runs in a fixed order: it adds items first, then the pieces reachable
 * through item piece tables, then crafting and build recipes. That order matters because every
 * recipe part is looked up in ById, and parts with no matching entry are silently dropped.
 * UpdateKnown and HintOf only read the Made and Used lists that Link fills.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace PriteVel;

// The Codex: every item in the game and every mod you have, in a book. Vanilla comes out of
// ObjectDB (pieces are found by walking the build tables, since vanilla never registers them as items).
// If VNEI is loaded its imported db is used instead — same shape, more of it. Knowledge is the player's own.
internal sealed class Lore
{
    /// <summary>
    /// Each constant is the index of its title in Chapters, so the two must keep the same order.
    /// </summary>
    internal const int Bestiary = 0, Materials = 1, Provisions = 2, Arms = 3, Building = 4, Other = 5, Marked = 6;
    internal static readonly string[] Chapters = { "Bestiary", "Materials", "Provisions", "Arms & armour", "Building", "Other", "Marked" };

    // Valheim keeps what you have seen on Player.m_knownMaterial / m_knownRecipes / m_knownStations — the same
    // sets its own known-ingredient markers read. Only re-derived when their combined size changes.
    private static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownMats = AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownMaterial");
    private static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownRecs = AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");
    private static readonly AccessTools.FieldRef<Player, Dictionary<string, int>> KnownStations = AccessTools.FieldRefAccess<Player, Dictionary<string, int>>("m_knownStations");
    /// <summary>
    /// Starts at -1 because a real stamp is a sum of counts and never negative, so the first
    /// UpdateKnown always recomputes.
    /// </summary>
    private int _knownStamp = -1;

    internal sealed class Entry
    {
        internal string Id;
        internal string Token;                       // shared.m_name — what Player and chests know things by
        internal string Name;                        // localised display name (may carry rich-text)
        internal string Plain;                       // Name with the markup stripped — what gets searched and sorted
        internal string Mod;
        internal string Kind;                        // Weapon / Armour / Food / Trophy … / Piece / word from a mod
        internal string Desc;
        internal int Chapter;
        internal Sprite Icon;
        internal GameObject Prefab;
        internal object Raw;                         // the ItemDefinition, when this entry came from VNEI
        internal bool Fav;
        internal bool Known;
        internal readonly List<Recipe> Made = new();
        internal readonly List<Recipe> Used = new();
    }
    internal sealed class Recipe
    {
        internal readonly List<Part> Stations = new();
        internal readonly List<Part> Ins = new();
        internal readonly List<Part> Outs = new();
    }
    /// <summary>
    /// Min and Max are amounts, and Level is the station level. FromValheim always sets Min equal
    /// to Max and Chance to 1.
    /// </summary>
    internal struct Part { internal Entry E; internal int Min, Max, Level; internal float Chance; }

    internal readonly List<Entry> All = new();
    internal readonly Dictionary<string, Entry> ById = new();
    internal bool FromVnei;
    private readonly List<Recipe> _recipes = new();
    internal int KnownCount;

    /// <summary>
    /// The first entry with a given Id wins and later duplicates are ignored. A name that strips to
    /// nothing, such as "&lt;b&gt;&lt;/b&gt;", leaves the entry out of both All and ById, so
    /// recipes cannot find it either.
    /// </summary>
    internal void Add(Entry e)
    {
        if (ById.ContainsKey(e.Id)) return;
        e.Plain = Regex.Replace(e.Name, @"<[^>]*>", "").Trim();
        if (e.Plain.Length == 0) return;
        ById[e.Id] = e; All.Add(e);
    }
    /// <summary>
    /// The Contains checks keep one recipe from being listed twice on an entry that appears twice
    /// among its inputs or outputs.
    /// </summary>
    internal void Link(Recipe r)
    {
        if (r.Outs.Count == 0) return;                       // nothing it makes — a database artefact
        _recipes.Add(r);
        foreach (Part p in r.Outs) if (!p.E.Made.Contains(r)) p.E.Made.Add(r);
        foreach (Part p in r.Ins) if (!p.E.Used.Contains(r)) p.E.Used.Add(r);
    }

    /// <summary>
    /// Returns null when neither source is ready. Sorting happens after loading, so All is
    /// alphabetical by Plain, ignoring case; ById is unaffected.
    /// </summary>
    internal static Lore Make()
    {
        Lore l = new();
        if (Vnei.Load(l)) l.FromVnei = true;
        else if (!l.FromValheim()) return null;
        l.All.Sort((x, y) => string.Compare(x.Plain, y.Plain, System.StringComparison.OrdinalIgnoreCase));
        Log.Info($"compendium: {l.All.Count} entries, {l._recipes.Count} recipes from {(l.FromVnei ? "VNEI" : "Valheim")}");
        return l;
    }

    private bool FromValheim()
    {
        if (ObjectDB.instance == null || ZNetScene.instance == null) return false;
        foreach (GameObject go in ObjectDB.instance.m_items)
        {
            var idrop = go ? go.GetComponent<ItemDrop>() : null;
            // Items without an icon are skipped and never become entries.
            if (idrop == null || idrop.m_itemData.m_shared.m_icons == null || idrop.m_itemData.m_shared.m_icons.Length == 0) continue;
            ItemDrop.ItemData.SharedData sh = idrop.m_itemData.m_shared;
            string name = Localization.instance.Localize(sh.m_name);
            // Localised names that still begin with "$" or "[" are skipped.
            if (name.StartsWith("$") || name.StartsWith("[")) continue;
            Add(new Entry { Id = go.name, Token = sh.m_name, Name = name, Mod = "Valheim",
                Kind = KindOf(sh.m_itemType), Chapter = ChapterOf(sh.m_itemType), Icon = idrop.m_itemData.GetIcon(),
                Desc = Localization.instance.Localize(sh.m_description), Prefab = go });
        }

        // This second pass needs each owning tool to be an entry already, so it must follow the
        // item pass. A piece already in ById is skipped, so a piece listed by two tools gets a
        // build recipe only from the first.
        var builds = new List<(GameObject go, Piece pce, Entry owner)>();
        foreach (GameObject go in ObjectDB.instance.m_items)
        {
            var idrop = go ? go.GetComponent<ItemDrop>() : null;
            PieceTable pt = idrop != null ? idrop.m_itemData.m_shared.m_buildPieces : null;
            if (pt == null || !ById.TryGetValue(go.name, out Entry owner)) continue;
            foreach (GameObject pgo in pt.m_pieces)
            {
                var pce = pgo ? pgo.GetComponent<Piece>() : null;
                if (pce == null || pce.m_icon == null || ById.ContainsKey(pgo.name)) continue;
                string name = Localization.instance.Localize(pce.m_name);
                if (name.StartsWith("$")) continue;
                Add(new Entry { Id = pgo.name, Token = pce.m_name, Name = name, Mod = "Valheim", Kind = "Piece", Chapter = Building,
                    Icon = pce.m_icon, Desc = Localization.instance.Localize(pce.m_description), Prefab = pgo });
                // Re-checked because Add may have rejected the piece for an empty plain name.
                if (ById.ContainsKey(pgo.name)) builds.Add((pgo, pce, owner));
            }
        }

        foreach (global::Recipe g in ObjectDB.instance.m_recipes)
        {
            // Only enabled recipes whose product is a codex entry are kept.
            if (g == null || g.m_item == null || !g.m_enabled || !ById.TryGetValue(g.m_item.gameObject.name, out Entry made)) continue;
            Recipe r = new();
            if (g.m_craftingStation != null && ById.TryGetValue(g.m_craftingStation.gameObject.name, out Entry sta))
                r.Stations.Add(new Part { E = sta, Min = 1, Max = 1, Chance = 1f, Level = Mathf.Max(1, g.m_minStationLevel) });
            Ins(g.m_resources, r);
            r.Outs.Add(new Part { E = made, Min = g.m_amount, Max = g.m_amount, Chance = 1f, Level = 1 });
            Link(r);
        }
        foreach ((GameObject go, Piece pce, Entry owner) in builds)
        {
            Recipe r = new();
            // The owning tool is always the first station, which is why HintOf reads Stations[0]
            // as "Built with the" for pieces.
            r.Stations.Add(new Part { E = owner, Min = 1, Max = 1, Chance = 1f, Level = 1 });
            if (pce.m_craftingStation != null && ById.TryGetValue(pce.m_craftingStation.gameObject.name, out Entry sta))
                r.Stations.Add(new Part { E = sta, Min = 1, Max = 1, Chance = 1f, Level = 1 });
            Ins(pce.m_resources, r);
            r.Outs.Add(new Part { E = ById[go.name], Min = 1, Max = 1, Chance = 1f, Level = 1 });
            Link(r);
        }
        return true;
    }

    // The requirement list of a recipe or piece, as ingredients of the codex recipe.
    private void Ins(Piece.Requirement[] res, Recipe rec)
    {
        if (res == null) return;
        foreach (Piece.Requirement rr in res)
            if (rr.m_resItem != null && rr.m_amount > 0 && ById.TryGetValue(rr.m_resItem.gameObject.name, out Entry e))
                rec.Ins.Add(new Part { E = e, Min = rr.m_amount, Max = rr.m_amount, Chance = 1f, Level = 1 });
    }

    /// <summary>
    /// Any item type not listed here falls to "Item".
    /// </summary>
    internal static string KindOf(ItemDrop.ItemData.ItemType k) => k switch
    {
        ItemDrop.ItemData.ItemType.Material => "Material",
        ItemDrop.ItemData.ItemType.Consumable => "Food",
        ItemDrop.ItemData.ItemType.Trophy => "Trophy",
        ItemDrop.ItemData.ItemType.Fish => "Fish",
        ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable =>
            "Ammunition",
        ItemDrop.ItemData.ItemType.Shield => "Shield",
        ItemDrop.ItemData.ItemType.Torch or ItemDrop.ItemData.ItemType.Tool => "Tool",
        ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs
                                    or ItemDrop.ItemData.ItemType.Hands or ItemDrop.ItemData.ItemType.Shoulder =>
            "Armour",
        ItemDrop.ItemData.ItemType.Utility or ItemDrop.ItemData.ItemType.Trinket => "Trinket",
        ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeapon
                                    or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft => "Weapon",
        _ => "Item"
    };
    /// <summary>
    /// Works from KindOf's word, so chapters follow KindOf. Shield and Ammunition join Arms, while
    /// Trophy, Fish, Tool, Trinket and Item all go to Other.
    /// </summary>
    private static int ChapterOf(ItemDrop.ItemData.ItemType k)
    {
        switch (KindOf(k))
        {
            case "Material": return Materials;
            case "Food": return Provisions;
            case "Armour":
            case "Weapon":
            case "Shield":
            case "Ammunition": return Arms;
            default: return Other;
        }
    }

    /// <summary>
    /// Returns true only when the flags were recomputed, so callers can refresh their views on that
    /// result alone.
    /// </summary>
    internal bool UpdateKnown()
    {
        Player pl = Player.m_localPlayer; if (pl == null) return false;
        HashSet<string> mats = KnownMats(pl), recs = KnownRecs(pl);
        Dictionary<string, int> sta = KnownStations(pl);
        // For example, 40 materials, 12 recipes and 3 stations give 55. A later call that still
        // sums to 55 returns false without touching any entry.
        int stamp = mats.Count + recs.Count + sta.Count;
        if (stamp == _knownStamp) return false;
        _knownStamp = stamp;
        // An entry with no token is never known directly, only through a recipe below.
        foreach (Entry e in All) e.Known = !string.IsNullOrEmpty(e.Token) && (mats.Contains(e.Token) || sta.ContainsKey(e.Token) || recs.Contains(e.Token));
        // a recipe whose stations are known and whose ingredients or results are all known reveals both sides
        HashSet<Entry> s = new(All.Where(e => e.Known));
        foreach (Recipe r in _recipes)
        {
            // Every station must already be known; a recipe with no stations passes this check.
            if (r.Stations.Any(st => !s.Contains(st.E))) continue;
            // && binds tighter than ||, so this reads as (a non-empty ingredient list that is all
            // known) or (all outputs known). Outs is never empty here because Link rejects such
            // recipes, so All cannot be vacuously true.
            if (r.Ins.Count > 0 && r.Ins.All(x => s.Contains(x.E)) || r.Outs.All(x => s.Contains(x.E)))
            {
                foreach (Part p in r.Ins) p.E.Known = true;
                foreach (Part p in r.Outs) p.E.Known = true;
            }
        }
        KnownCount = All.Count(e => e.Known);
        return true;
    }

    // What the codex tells you about a thing. With hiding on an unknown ingredient reads as such.
    internal static string HintOf(Entry e, bool hide)
    {
        // make is the first recipe with a station; craft is the first station-less recipe that has
        // ingredients.
        string Name(Entry x) => hide && !x.Known ? "something unknown" : x.Name;
        Recipe make = e.Made.FirstOrDefault(r => r.Stations.Count > 0), craft = e.Made.FirstOrDefault(r => r.Stations.Count == 0 && r.Ins.Count > 0);
        if (e.Chapter == Bestiary)
        {
            // For a creature, the station-less recipes it feeds are treated as its drops, and at
            // most two distinct names are shown. With hide on, several unknown drops collapse into
            // one "something unknown".
            var drops = e.Used.Where(r => r.Stations.Count == 0).SelectMany(r => r.Outs).Select(p => Name(p.E)).Distinct().Take(2).ToList();
            return drops.Count > 0 ? "Drops " + string.Join(", ", drops) : "Creature";
        }
        // For pieces, Stations[0] is the owning tool; for items it is the crafting station.
        if (make != null) return (e.Chapter == Building ? "Built with the " : "Made at the ") + Name(make.Stations[0].E);
        if (craft != null) return (craft.Ins[0].E.Chapter == Bestiary ? "Dropped by " : "From ") + Name(craft.Ins[0].E);
        // For example, 1 gives "Used in 1 recipe" and 3 gives "Used in 3 recipes".
        if (e.Used.Count > 0) return $"Used in {e.Used.Count} recipe{(e.Used.Count == 1 ? "" : "s")}";
        // Falls back to the Kind word when no recipe says anything.
        return e.Kind;
    }
}
