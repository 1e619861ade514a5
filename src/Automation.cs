using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace PriteVel;

/// <summary>
/// Auto-add: the stations whose slots are filled automatically.
///
/// Tracked stations live in one custom data entry on the local player — a small list, not one
/// entry per station — alongside the paused tokens and, per station type, the items it may take.
/// </summary>
internal static class Automation
{
    const string Key     = "elrivia.autos";
    /// <summary>
    /// Max is kept as a string and parsed each time Save runs.
    /// </summary>
    const string Max     = "40";
    const string PauseKey = "elrivia.autopause";   // the paused posture's tokens: "type:<Name>" | "id:<user>:<id>"
    const string ItemsKey = "elrivia.autoitems";   // "on:<Name>|<prefab>"

    internal struct Entry { public ZDOID Id; public string Prefab; public Vector3 Pos; }

    internal static List<Entry> List(Player? p)
    {
        var list = new List<Entry>();
        // With no player or no stored entry, the result is an empty list and never null.
        if (p == null || !p.m_customData.TryGetValue(Key, out var raw) || string.IsNullOrEmpty(raw)) return list;

        foreach (string part in raw.Split(';'))
        {
            var f = part.Split('|');
            // Each record is "user:id|prefab|x|z". A malformed record is skipped alone and the
            // rest still load.
            if (f.Length != 4) continue;
            var uid = f[0].Split(':');
            if (uid.Length != 2 || !long.TryParse(uid[0], out long user) || !uint.TryParse(uid[1], out uint id)) continue;
            if (!float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                !float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) continue;
            // Height is not stored, so loaded positions always have y = 0.
            list.Add(new Entry { Id = new ZDOID(user, id), Prefab = f[1], Pos = new Vector3(x, 0f, z) });
        }

        return list;
    }

    static void Save(Player p, List<Entry> list)
    {
        // Above 40 entries the oldest ones, at the front, are dropped. For example, 43 entries
        // become the last 40.
        if (list.Count > int.Parse(Max)) list.RemoveRange(0, list.Count - int.Parse(Max));
        p.m_customData[Key] = string.Join(";", list.Select(e =>
            string.Format("{0}:{1}|{2}|{3}|{4}",
                e.Id.UserID, e.Id.ID, e.Prefab, e.Pos.x.ToString("0", CultureInfo.InvariantCulture), e.Pos.z.ToString("0", CultureInfo.InvariantCulture))));
        // An empty list removes the key instead of leaving an empty string behind.
        if (list.Count == 0) p.m_customData.Remove(Key);
    }

    internal static void Track(Component station, bool on)
    {
        var p = Player.m_localPlayer;
        var view = Smelters.ViewOf(station);
        if (p == null || view == null || !view.IsValid()) return;

        var id = view.GetZDO().m_uid;
        var list = List(p);
        int i = list.FindIndex(e => e.Id == id);

        // When the call would change nothing, it returns without rewriting the player data.
        if (on && i < 0) list.Add(new Entry { Id = id, Prefab = Utils.GetPrefabName(station.gameObject), Pos = station.transform.position });
        else if (!on && i >= 0) list.RemoveAt(i);
        else return;

        Save(p, list);
    }

    // ────── The paused posture

    /// <summary>The tokens stored in the local player's data.</summary>
    static HashSet<string> Pauses(Player? p)
    {
        // A new set is built on every call, so callers can change it freely. Only SetPause writes
        // it back.
        if (p != null && p.m_customData.TryGetValue(PauseKey, out var s) && s.Length > 0) return new HashSet<string>(s.Split(';'));
        return new HashSet<string>();
    }

    static void SetPause(string token, bool paused)
    {
        var p = Player.m_localPlayer; if (p == null) return;
        var set = Pauses(p);
        if (paused) set.Add(token); else set.Remove(token);
        // An empty set removes the key, so "nothing stored" is the only empty state.
        if (set.Count == 0) p.m_customData.Remove(PauseKey);
        else p.m_customData[PauseKey] = string.Join(";", set);
    }

    /// <summary>The Compendium's type of a station prefab — its piece's localised name.</summary>
    internal static string Cat(string prefab)
    {
        var src = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        // Without a scene, a prefab or a Piece, the prefab name itself is the type. A type name
        // therefore depends on the current localisation.
        return src == null ? prefab : src.TryGetComponent(out Piece sp) ? Localization.instance.Localize(sp.m_name) : prefab;
    }
    static string IdToken(ZDOID id) => $"id:{id.UserID}:{id.ID}";

    /// <summary>A type's posture: its token present means it plays, absent means paused.</summary>
    internal static bool CatPaused(string cat) => !Pauses(Player.m_localPlayer).Contains("type:" + cat);
    internal static bool IdPaused(ZDOID id) => Pauses(Player.m_localPlayer).Contains(IdToken(id));
    /// <summary>
    /// The flag is inverted to match CatPaused: pausing removes the token and unpausing adds it.
    /// </summary>
    internal static void PauseCat(string cat, bool paused) => SetPause("type:" + cat, !paused);
    /// <summary>
    /// The id tokens keep the direct meaning: a token present means this station is paused.
    /// </summary>
    internal static void PauseId(ZDOID id, bool paused) => SetPause(IdToken(id), paused);

    /// <summary>Whether the station has a valid view and its type is paused.</summary>
    internal static bool Paused(Component st)
    {
        var view = Smelters.ViewOf(st);
        return view != null && view.IsValid() && CatPaused(Cat(Utils.GetPrefabName(st.gameObject)));
    }

    /// <summary>Track or untrack a station by id, prefab and position, without its object.</summary>
    internal static void TrackFar(ZDOID id, string prefab, Vector3 pos, bool on)
    {
        var p = Player.m_localPlayer; if (p == null) return;
        var list = List(p);
        int i = list.FindIndex(e => e.Id == id);
        if (on && i < 0) list.Add(new Entry { Id = id, Prefab = prefab, Pos = pos });
        else if (!on && i >= 0) list.RemoveAt(i);
        else return;
        Save(p, list);
    }

    static HashSet<string> Items(Player? p)
    {
        if (p != null && p.m_customData.TryGetValue(ItemsKey, out var s) && s.Length > 0) return new HashSet<string>(s.Split(';'));
        return new HashSet<string>();
    }
    /// <summary>Whether auto-input may take this item into a station of this type.</summary>
    internal static bool TypeTakes(string cat, string prefab) => Items(Player.m_localPlayer).Contains("on:" + cat + "|" + prefab);
    internal static void SetTypeTakes(string cat, string prefab, bool takes)
    {
        var p = Player.m_localPlayer; if (p == null) return;
        var set = Items(p);
        var tok = "on:" + cat + "|" + prefab;
        if (takes) set.Add(tok); else set.Remove(tok);
        if (set.Count == 0) p.m_customData.Remove(ItemsKey);
        else p.m_customData[ItemsKey] = string.Join(";", set);
    }

    /// <summary>What automation can carry, from the station's own production lists — smelting first,
    /// then cooking fuels, shield fuels, turret ammo, and fermenter conversions:
    /// name, icon, localised name, and — when the item converts into something — the
    /// product's icon.</summary>
    internal static List<(string Name, Sprite Icon, string Display, Sprite? Made, bool Fuel)> Inputs(string stationPrefab)
    {
        var list = new List<(string Name, Sprite Icon, string Display, Sprite? Made, bool Fuel)>();
        var src = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(stationPrefab) : null;
        if (src == null) return list;

        void add(ItemDrop? d, ItemDrop? to, bool fuel)
        {
            // Duplicates are matched by prefab name. The first source to add an item fixes its
            // fuel flag and product, and the order of the checks below follows that rule.
            if (d == null || list.Any(x => x.Name == d.gameObject.name)) return;
            list.Add((d.gameObject.name, d.m_itemData.GetIcon(), Localization.instance.Localize(d.m_itemData.m_shared.m_name), to != null ? to.m_itemData.GetIcon() : null, fuel));
        }

        if (src.TryGetComponent(out Smelter smelter))
        {
            add(smelter.m_fuelItem, null, fuel: true);
            foreach (var c in smelter.m_conversion) add(c.m_from, c.m_to, false);
        }
        if (src.TryGetComponent(out Fireplace fireplace)) add(fireplace.m_fuelItem, null, true);
        // The cooking station's fuel is listed only when it actually burns fuel.
        if (src.TryGetComponent(out CookingStation cooker) && cooker.m_useFuel) add(cooker.m_fuelItem, null, fuel: true);
        if (src.TryGetComponent(out ShieldGenerator gen))
            foreach (var f in gen.m_fuelItems) add(f, null, fuel: true);
        if (src.TryGetComponent(out Turret turret))
            foreach (var a in turret.m_allowedAmmo) add(a.m_ammo, null, false);
        if (src.TryGetComponent(out Fermenter fermenter))
            foreach (var c in fermenter.m_conversion) add(c.m_from, c.m_to, false);

        return list;
    }

    /// <summary>Forget everything automation tracks for one ZDO id.</summary>
    internal static void Forget(ZDOID id)
    {
        var p = Player.m_localPlayer; if (p == null) return;
        var list = List(p);
        // The data is saved only when an entry was removed, so an unknown id leaves the player
        // data unchanged.
        if (list.RemoveAll(e => e.Id == id) > 0) Save(p, list);
    }

}
