/*
 * Reads an optional plugin's item catalogue and recipes through reflection and copies them into a
 * Lore set. Bind resolves the plugin's types and members once, and Ready also needs the plugin to
 * report its indexing done. Load builds entries from the active items, keyed by each raw plugin
 * object. It then walks every recipe, using that map through ToPart and Groups to turn stations,
 * ingredients and results into parts. SetFavourite writes back through the same raw object,
 * HideTab hides the plugin's crafting tab, and Forget clears the cached state so the next bind and
 * tab search start over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace PriteVel;

/// <summary>
/// The Compendium's provider over VNEI — the catalogue and every recipe, with VNEI's own
/// favourite and blacklist state. Strictly optional: absent VNEI the Compendium is the game's own.
///
/// Reflection, never a link — its types bind once and degrade whole to nothing.
/// </summary>
internal static class Vnei
{
    internal const string Guid = "com.maxsch.valheim.vnei";

    /// <summary>
    /// _bound records that a bind was attempted, whatever its outcome, and _ok records whether it
    /// succeeded, so a failed bind is not retried until Forget resets both.
    /// </summary>
    static bool _bound, _ok;
    static MethodInfo HasIndexed, GetActive, GetIcon, GetName, GetMod, UpdateFav, SaveFav;
    static FieldInfo FInternal, FToken, FType, FDropType, FLocDesc, FPrefab, FFav;
    static FieldInfo PItem, PAmount, PQuality, AMin, AMax, AChance;
    static PropertyInfo RAll, RIngredients, RResults, RStations, RBlack;

    internal static bool Installed => Chainloader.PluginInfos.ContainsKey(Guid);

    /// <summary>Bound and indexed — the game's recipes are in VNEI's catalogue.</summary>
    internal static bool Ready
    {
        get
        {
            if (!Installed || !Bind()) return false;
            // Any exception thrown by the indexing check counts as not ready instead of
            // propagating to the caller.
            try { return (bool)HasIndexed.Invoke(null, null); }
            catch { return false; }
        }
    }

    static bool Bind()
    {
        if (_bound) return _ok;
        // Set before the attempt, so a bind that throws partway still counts as tried and is not
        // repeated on every Ready check.
        _bound = true;

        try
        {
            var indexing  = Types.Find("VNEI.Logic.Indexing");
            var itemT     = Types.Find("VNEI.Logic.Item");
            var partT     = Types.Find("VNEI.Logic.Part");
            var amountT   = Types.Find("VNEI.Logic.Amount");
            var recipeT   = Types.Find("VNEI.Logic.RecipeInfo");
            var savesT    = Types.Find("VNEI.Logic.FavouritesSave");

            HasIndexed   = AccessTools.Method(indexing, "HasIndexed");
            GetActive    = AccessTools.Method(indexing, "GetActiveItems");

            GetIcon   = AccessTools.Method(itemT, "GetIcon");
            GetName   = AccessTools.Method(itemT, "GetPrimaryName");
            GetMod    = AccessTools.Method(itemT, "GetModName");
            UpdateFav = AccessTools.Method(itemT, "UpdateFavorite", new[] { typeof(bool) });
            FInternal = AccessTools.Field(itemT, "internalName");
            FToken    = AccessTools.Field(itemT, "preLocalizeName");
            FType     = AccessTools.Field(itemT, "itemType");
            FDropType = AccessTools.Field(itemT, "itemDropType");
            FLocDesc  = AccessTools.Field(itemT, "localizedDescription");
            FPrefab   = AccessTools.Field(itemT, "prefab");
            FFav      = AccessTools.Field(itemT, "isFavorite");

            PItem     = AccessTools.Field(partT, "item");
            PAmount   = AccessTools.Field(partT, "amount");
            PQuality  = AccessTools.Field(partT, "quality");

            AMin    = AccessTools.Field(amountT, "min");
            AMax    = AccessTools.Field(amountT, "max");
            AChance = AccessTools.Field(amountT, "chance");

            RAll         = AccessTools.Property(recipeT, "Recipes");
            RIngredients = AccessTools.Property(recipeT, "Ingredients");
            RResults     = AccessTools.Property(recipeT, "Results");
            RStations    = AccessTools.Property(recipeT, "Stations");
            RBlack       = AccessTools.Property(recipeT, "IsOnBlacklist");

            // The save type is optional; without it a favourite change is made in memory but never
            // written out.
            SaveFav = savesT is not null ? AccessTools.Method(savesT, "Save") : null;

            // Only these members are required. The remaining ones are optional, and each of their
            // uses checks for null or falls back to a default: empty text, "Valheim" as the mod,
            // level 1, not favourite, not blacklisted.
            _ok = HasIndexed is not null && GetActive is not null && GetIcon is not null && GetName is not null
                  && FInternal is not null && FType is not null && RAll is not null && PItem is not null
                  && PAmount is not null && AMin is not null && AMax is not null && AChance is not null
                  && RIngredients is not null && RResults is not null && RStations is not null;

            if (!_ok) Log.Warn("VNEI is installed but its catalogue doesn't look as expected (a newer VNEI?): the Compendium reads Valheim's own recipes");
        }
        catch (Exception e) { _ok = false; Log.Warn($"VNEI: {e.GetBaseException().Message}"); }

        return _ok;
    }

    /// <summary>Index and link the whole game into a lore set — entries and every recipe, with
    /// VNEI's own favourite / blacklist state. Returns false when unavailable.</summary>
    internal static bool Load(Lore set)
    {
        if (!Ready) return false;

        // Maps each raw plugin item to the entry built from it, so recipe parts can find their
        // entries; an item skipped below has no key, and any part naming it is dropped.
        var byRaw = new Dictionary<object, Lore.Entry>();

        // Active items arrive as key–value pairs of an unbound generic type, so each pair's Value
        // is read through reflection.
        foreach (var kv in (IEnumerable)GetActive.Invoke(null, null)!)
        {
            object raw = kv.GetType().GetProperty("Value")?.GetValue(kv)!;
            if (raw is null) continue;

            var e = new Lore.Entry
            {
                Raw   = raw,
                Id    = FInternal.GetValue(raw) as string,
                Token = FToken?.GetValue(raw) as string ?? "",
                Name  = GetName.Invoke(raw, null) as string,
                Mod   = GetMod?.Invoke(raw, null) as string ?? "Valheim",
                Icon  = GetIcon.Invoke(raw, null) as Sprite,
                Desc  = FLocDesc?.GetValue(raw) as string ?? "",
                Prefab = FPrefab?.GetValue(raw) as GameObject,
                Fav   = FFav is not null && (bool)FFav.GetValue(raw)
            };

            // The plugin's item kind is read as an integer. With no drop-type field the drop type
            // is 0, so a kind-3 item lands in chapter 5 unless its drop type is Material, which
            // gives chapter 1.
            int type = Convert.ToInt32(FType.GetValue(raw));
            var drop = (ItemType)(FDropType is not null ? Convert.ToInt32(FDropType.GetValue(raw)) : 0);

            // VNEI's own kinds, mapped onto the Compendium's chapters.
            e.Chapter = type switch
            {
                1 => 0,
                2 => 4,
                4 => 2,
                5 => 3,
                6 => 3,
                3 => drop == ItemType.Material ? 1 : 5,
                _ => 5
            };

            // Kind 3 takes its name from the drop type through Lore.KindOf; an unlisted kind
            // becomes "Other".
            e.Kind = type switch
            {
                6 => "Weapon", 5 => "Armour", 4 => "Food", 2 => "Piece", 1 => "Creature",
                3 => Lore.KindOf(drop),
                _ => "Other"
            };

            // Nameless or id-less entries are left out.
            if (!string.IsNullOrEmpty(e.Name ?? "") && e.Id is not null)
            {
                // Only entries kept here can be matched by recipe parts later.
                byRaw[raw] = e;
                set.Add(e);
            }
        }

        foreach (var r in (IEnumerable)RAll.GetValue(null)!)
        {
            // A blacklisted recipe is skipped whole, but only when the blacklist property was
            // bound.
            if (RBlack is not null && (bool)RBlack.GetValue(r)) continue;

            var ls = new Lore.Recipe();

            foreach (var p in (IEnumerable)RStations.GetValue(r)!)
            {
                var part = ToPart(p, byRaw);
                // A station whose item was not kept as an entry is left out, the same as with
                // ingredients and results.
                if (part.E is not null) ls.Stations.Add(part);
            }

            Groups(RIngredients.GetValue(r), ls.Ins, byRaw);
            Groups(RResults.GetValue(r), ls.Outs, byRaw);

            // Each remaining recipe is linked even when its station, ingredient or result list
            // ended up empty.
            set.Link(ls);
        }

        return true;
    }

    /// <summary>One of VNEI's grouped cost maps — an amount and its alternatives per entry; a group
    /// with a maximum of zero is skipped.</summary>
    static void Groups(object dict, List<Lore.Part> into, Dictionary<object, Lore.Entry> byRaw)
    {
        // A null or non-dictionary value adds nothing.
        if (dict is not IDictionary m) return;

        foreach (DictionaryEntry kv in m)
        {
            // Each group's key is an amount object; a group whose maximum is 0 contributes none of
            // its alternatives.
            if (Convert.ToInt32(AMax!.GetValue(kv.Key)) == 0) continue;
            if (kv.Value is not IEnumerable list) continue;

            foreach (var p in list)
            {
                var part = ToPart(p, byRaw);
                if (part.E is not null) into.Add(part);
            }
        }
    }

    static Lore.Part ToPart(object p, Dictionary<object, Lore.Entry> byRaw)
    {
        object raw = PItem.GetValue(p)!;
        object amt = PAmount.GetValue(p)!;

        Lore.Entry? e = null;
        // A null or unknown item leaves E null, and every caller then discards the part.
        if (raw is not null) byRaw.TryGetValue(raw, out e);

        // Min, Max and Chance come from the part's amount object; without a quality field the
        // level is 1.
        return new Lore.Part
        {
            E      = e,
            Min    = (int)AMin.GetValue(amt)!,
            Max    = (int)AMax.GetValue(amt)!,
            Chance = (float)AChance.GetValue(amt)!,
            Level  = PQuality is not null ? (int)PQuality.GetValue(p)! : 1
        };
    }

    /// <summary>Pin or unpin in VNEI's own file — the star the Compendium shows is VNEI's.</summary>
    internal static void SetFavourite(object? raw, bool on)
    {
        if (raw is null || UpdateFav is null) return;
        try
        {
            // The in-memory flag is updated before saving, so the saved file reflects the new
            // state; any failure is logged, not thrown.
            UpdateFav.Invoke(raw, new object[] { on });
            SaveFav?.Invoke(null, null);
        }
        catch (Exception e) { Log.Warn($"VNEI favourite: {e.GetBaseException().Message}"); }
    }

    static GameObject? _tab;

    /// <summary>Hide VNEI's own tab on the Crafting panel. Nothing of VNEI's is removed.</summary>
    internal static void HideTab()
    {
        if (!Installed) return;

        // The tab is searched for once and cached. The search includes inactive children by name,
        // and when the tab is not found nothing is cached, so the next call searches again.
        if (_tab == null)
        {
            var cr = InventoryGui.instance;
            if (cr == null || cr.m_crafting == null) return;

            _tab = cr.m_crafting.GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(t => t.name == "VNEI")?.gameObject;

            if (_tab == null) return;
        }

        // Deactivating only when active makes repeated calls harmless.
        if (_tab.activeSelf) _tab.SetActive(false);
    }

    /// <summary>Forget the bound logic: after a data reload the next Compendium re-reads the
    /// catalogue.</summary>
    internal static void Forget()
    {
        // With both flags cleared, the next Ready or Load call binds again, and clearing _tab
        // makes the next HideTab search afresh.
        _bound = false;
        _ok = false;
        _tab = null;
    }
}
