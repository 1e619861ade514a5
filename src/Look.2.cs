using System.Reflection;
using UnityEngine;
using TMPro;

namespace PriteVel;

/// The mod's API: the typed look kit other mods build against. No UI,
/// no state; reads the active theme and the Fonts holder.
public static class Look
{
    /// <summary>
    /// Dependent mods can check this before using the members below.
    /// </summary>
    public const int Version = 1;

    /// A theme token by name, from the `0xRRGGBB[AA]` strings of the
    /// active theme (`Theme.C`). Unknown names are fully transparent,
    /// so a dependent mod can tell it has nothing.
    public static Color Color(string token)
    {
        var data = Plugin.Instance?.ThemeData;
        // Only public fields of ThemeData are found by name, and the match is case-sensitive.
        var field = data != null ? typeof(ThemeData).GetField(token) : null;
        // A field that is not a string is treated like an unknown name.
        if (field == null || field.FieldType != typeof(string))
            return new Color(0, 0, 0, 0);
        return Theme.C((string)field.GetValue(data));
    }

    /// A live font asset: "bold", "mono", "title", "lore"; any other
    /// name is the medium font.
    public static TMP_FontAsset Font(string kind)
    {
        // Any unknown or null kind falls back to the medium font.
        return kind switch
        {
            "bold" => Fonts.Bold,
            "mono" => Fonts.Mono,
            "title" => Fonts.Norse,
            "lore" => Fonts.Lore,
            _ => Fonts.Medium
        };
    }

    /// Circular-corner sprite by radius.
    public static Sprite Rounded(int radius) => Kit.Rounded(radius);
    /// Ring sprite by radius.
    public static Sprite Ring(int radius) => Kit.Ring(radius);

    /// Motif sprite by name, such as "shield-knot", "knot-up" or "eternity".
    public static Sprite Icon(string name) => Kit.Icon(name);
}
