using System;

using System.Collections.Generic;

namespace PriteVel;

/// <summary>
/// What a location's minimap pin should be called, and which kind of pin it is.
///
/// Names come from configured "prefix=name" entries matched against the location's prefab,
/// or else against the dungeon generator inside it.
/// </summary>
internal static class DungeonPins
{
    /// <summary>
    /// What a pin says when nothing better is known about the place or the prefab.
    /// </summary>
    internal const string Fallback = "Dungeon";

    // The two pin kinds, for dungeons and for caves.
    private const int DungeonKind = 2;
    private const int CaveKind = 3;

    private const string TranslationToken = "$";

    private const char PairSeparator = ',';
    private const char NameSeparator = '=';

    /// <summary>
    /// What to call a pin, and which kind it is.
    /// </summary>
    internal static (string name, int kind) For(Location location, string name)
    {
        // Without a location there is no prefab, so the pin is always the dungeon kind.
        var prefab = location != null ? Utils.GetPrefabName(location.gameObject) : null;

        // A given name is kept; only a missing or generic one is replaced from the
        // configured entries, first by the location's prefab, then by its generator's.
        if (string.IsNullOrWhiteSpace(name) || name == Fallback)
        {
            // The location's own prefab is tried before its generator's.
            name = NameFor(prefab)
                ?? NameFor(DungeonPrefab(location))
                ?? Fallback;
        }

        return (name, prefab != null && IsCave(prefab) ? CaveKind : DungeonKind);
    }

    /// <summary>
    /// Whether the prefab is one of the configured cave entrances, which want the second
    /// kind. Every term is matched the same way the name entries are: the prefab starts
    /// with it, ignoring case.
    /// </summary>
    private static bool IsCave(string prefab)
    {
        // An empty setting splits into one empty term, which is skipped, so nothing is a cave.
        var terms = (Extras.CaveLocations.Value ?? "").Split(PairSeparator);
        for (var i = 0; i < terms.Length; ++i)
        {
            var term = terms[i].Trim();
            if (term.Length > 0 && prefab.StartsWith(term, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The prefab of the dungeon generator inside a location, if it has one.
    /// </summary>
    private static string DungeonPrefab(Location location)
    {
        var generator = location != null
            ? location.GetComponentInChildren<DungeonGenerator>(true)
            : null;
        return generator != null ? Utils.GetPrefabName(generator.gameObject) : null;
    }

    private static List<KeyValuePair<string, string>> names =
        new List<KeyValuePair<string, string>>();
    private static string parsedFrom;

    /// <summary>
    /// The name of the longest configured prefix the prefab starts with, if any.
    /// </summary>
    private static string NameFor(string prefab)
    {
        if (prefab == null) return null;

        string best = null;
        var bestLength = 0;
        foreach (var pair in Names())
        {
            // Keys are compared by length first, so the longest prefix wins. For example, with
            // "Crypt=A,Crypt4=B", "Crypt4_x" gets B. Among keys of equal length, the first listed
            // is kept.
            if (pair.Key.Length <= bestLength) continue;
            if (!prefab.StartsWith(pair.Key, StringComparison.OrdinalIgnoreCase)) continue;
            bestLength = pair.Key.Length;
            best = pair.Value;
        }

        // A translation token is localized; anything else is printed as itself.
        if (best == null || !best.StartsWith(TranslationToken) || Localization.instance == null)
            return best;
        return Localization.instance.Localize(best);
    }

    private static List<KeyValuePair<string, string>> Names()
    {
        var raw = Extras.DungeonNames.Value ?? "";
        // The entries are parsed again only when the setting's text changes. The first call always
        // parses, because the stored text starts out null.
        if (raw == parsedFrom) return names;

        parsedFrom = raw;
        // A fresh list replaces the old one, so a list handed out earlier is never changed.
        names = new List<KeyValuePair<string, string>>();
        var pairs = raw.Split(PairSeparator);
        for (var i = 0; i < pairs.Length; ++i)
        {
            var pair = pairs[i];
            var separator = pair.IndexOf(NameSeparator);
            // Entries with no "=" or nothing before it are skipped. A name may itself contain "=",
            // but never ",".
            if (separator <= 0) continue;
            var prefab = pair.Substring(0, separator).Trim();
            var name = pair.Substring(separator + 1).Trim();
            if (prefab.Length > 0 && name.Length > 0)
                names.Add(new KeyValuePair<string, string>(prefab, name));
        }
        return names;
    }
}
