using UnityEngine;

namespace PriteVel;

/// <summary>One setting a piece offers beyond its size, opacity, order, position and visibility:
/// a switch, a whole number, a value on a slide, or one of several choices.</summary>
internal sealed class PieceOption
{
    internal string Key;
    internal string Label;
    internal OptKind Kind;
    /// <summary>The default value, and what a value that is not a number falls back to.</summary>
    internal float Def;
    /// <summary>The lowest value.</summary>
    internal float Min;
    /// <summary>1 for a switch; the last index for a choice; the top of the range otherwise.</summary>
    internal float Max;
    /// <summary>
    /// Only a choice has these.  An empty list still gives Max 0, so Fit holds the index at 0.
    /// </summary>
    internal string[] Choices;

    /// <summary>
    /// A switch is stored as 0 or 1.
    /// </summary>
    internal static PieceOption Switch(string key, string label, bool def) =>
        new PieceOption { Key = key, Label = label, Kind = OptKind.Switch, Def = def ? 1f : 0f, Min = 0f, Max = 1f };

    /// <summary>One whole number between <paramref name="min"/> and <paramref name="max"/>.</summary>
    internal static PieceOption Whole(string key, string label, int def, int min, int max) =>
        new PieceOption { Key = key, Label = label, Kind = OptKind.Whole, Def = def, Min = min, Max = max };

    /// <summary>A value anywhere in a continuous range.</summary>
    internal static PieceOption Slide(string key, string label, float def, float min, float max) =>
        new PieceOption { Key = key, Label = label, Kind = OptKind.Slide, Def = def, Min = min, Max = max };

    /// <summary>One of several given values, in the order the owner gave them.</summary>
    internal static PieceOption Choice(string key, string label, int def, params string[] choices) =>
        new PieceOption { Key = key, Label = label, Kind = OptKind.Choice, Def = def,
                          Min = 0f, Max = Mathf.Max(0, choices.Length - 1), Choices = choices };

    /// <summary>Brings a value into range, rounded to a whole number for all but a slide; a value
    /// that is not a number becomes the default.</summary>
    internal float Fit(float v)
    {
        // Checked first, because clamping would leave NaN as NaN.
        if (float.IsNaN(v) || float.IsInfinity(v)) return Def;
        v = Mathf.Clamp(v, Min, Max);
        // Mathf.Round sends halves to the even number: 3.6 becomes 4, 2.5 becomes 2 and 3.5
        // becomes 4.
        if (Kind != OptKind.Slide) return Mathf.Round(v);
        return v;
    }
}
