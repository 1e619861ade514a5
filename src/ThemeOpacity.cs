using UnityEngine;

namespace PriteVel;

//  The opacity knobs, applied to a copy of the theme at load. Only
//  the body fill, the panels, and the two outline tones the window
//  frame takes their alpha from, so every widget border keeps its
//  theme color.
internal static class ThemeOpacity
{
    private const float Percent = 100f;
    private const string HexStart = "#";

    internal static ThemeData Scaled(ThemeData raw)
    {
        // The JSON round trip makes a deep copy, so reloading never scales an already scaled
        // theme.
        var theme = JsonUtility.FromJson<ThemeData>(JsonUtility.ToJson(raw));  //  Never the original.
        // Warming comes before scaling, so the wood tones also follow the opacity knobs.
        if (Art.Wood) Warm(theme);
        // Before the knobs are bound, only the warming applies.
        if (Extras.WindowOpacity == null) return theme;

        // Knobs are percentages. Example: 80 gives a factor of 0.8.
        var main = Extras.WindowOpacity.Value / Percent;
        var panels = Extras.PanelOpacity.Value / Percent;
        var lines = Extras.BorderOpacity.Value / Percent;

        theme.glass = Scale(theme.glass, main);
        theme.raised = Scale(theme.raised, panels);
        theme.raised2 = Scale(theme.raised2, panels);
        theme.glassLine = Scale(theme.glassLine, lines);
        theme.line2 = Scale(theme.line2, lines);
        return theme;
    }

    //  Wood rather than a second theme file: the same hues, turned
    //  warm. Wherever a theme file still holds its own default
    //  verbatim, the wood one is filled in on top. So editing any
    //  other color in a theme file stays in charge.
    private static readonly (string field, string hex)[] WoodPalette =
    {
        ("glass", "#2A211BF2"), ("glassLine", "#8A6A4280"), ("line2", "#A07C4C99"),
        ("raised", "#3A2E25F0"), ("raised2", "#46382CE6"), ("text", "#F1E6D2"),
        ("dim", "#C9B79A"), ("mute", "#8E7D66"), ("accent", "#D8A54A"), ("accentSoft", "#D8A54A29"),
    };

    private static void Warm(ThemeData theme)
    {
        var fresh = new ThemeData();  //  Untouched field defaults.
        foreach (var (field, hex) in WoodPalette)
        {
            var source = typeof(ThemeData).GetField(field);
            // Replaced only when the theme still holds the class default, compared without regard
            // to case.
            if (string.Equals((string)source.GetValue(theme), (string)source.GetValue(fresh),
                System.StringComparison.OrdinalIgnoreCase)) source.SetValue(theme, hex);
        }
    }

    //  One whole-fill tone at another opacity. Unparseable values
    //  pass through untouched.
    private static string Scale(string hex, float factor)
    {
        // Hex is accepted with or without a leading '#', and the result always has one.
        if (string.IsNullOrEmpty(hex) || !ColorUtility.TryParseHtmlString(hex.StartsWith(HexStart) ? hex : HexStart + hex, out var color))
            return hex;

        // Example: alpha F2 (about 0.95) at 50% gives about 0.47. The clamp keeps factors above 1
        // from pushing alpha past full.
        color.a = Mathf.Clamp01(color.a * factor);
        return HexStart + ColorUtility.ToHtmlStringRGBA(color);
    }
}
