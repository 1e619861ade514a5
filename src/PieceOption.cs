using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

/// <summary>What a piece option is: a switch, a whole number, a value on a slide, or one of
/// several choices.</summary>
internal enum OptKind { Switch, Whole, Slide, Choice }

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

/// <summary>
/// The rows for a piece's own options (<see cref="Layout.OptionsOf"/>), drawn below its common
/// settings in the Options window and on the Layout Mode card: a switch as a check box, a whole
/// number as a stepper, a slide as a slider and a choice as a button that cycles through the
/// choices. Each change is stored at once through <see cref="Layout.SetOpt"/>, then
/// <c>changed</c> is called when given.
/// </summary>
internal static class OptionRows
{
    /// <summary>Draws the rows from <paramref name="y"/> down, within <paramref name="width"/>, and
    /// returns the y below the last one (<paramref name="y"/> itself when there are none).</summary>
    internal static float Draw(Transform parent, ThemeData t, string id, float y, float width, System.Action changed)
    {
        // The label column takes a third of the width, up to 200.
        float labelW = Mathf.Min(200f, width * 0.34f), x = 14f + labelW + 6f, right = width - 14f;
        foreach (var opt in Layout.OptionsOf(id))
        {
            float value = Layout.Opt(id, opt.Key);
            void Set(float v) { Layout.SetOpt(id, opt.Key, v); changed?.Invoke(); }
            if (opt.Kind == OptKind.Switch)
            {
                // A switch reads across the row: its box, then its label.
                var (box, fill) = Kit.Box(parent, opt.Key, value != 0f ? Theme.C(t.accent) : Theme.C(t.raised), Theme.C(t.line2), 5f);
                Kit.At(box.rectTransform, 14f, y + 5f, 18f, 18f);
                box.raycastTarget = true;
                Label(parent, t, opt.Label, 42f, y, right - 42f, Theme.C(t.text));
                bool state = value != 0f;
                var b = box.gameObject.AddComponent<Button>();
                b.targetGraphic = fill;
                b.onClick.AddListener(() =>
                {
                    state = !state;
                    fill.color = state ? Theme.C(t.accent) : Theme.C(t.raised);
                    Set(state ? 1f : 0f);
                });
                y += 32f;
                continue;
            }
            Label(parent, t, opt.Label, 14f, y, labelW, Theme.C(t.dim));
            if (opt.Kind == OptKind.Whole)
            {
                // − value +, each press one step, held inside the option's range.
                var shown = Kit.Text(parent, "Value", Mathf.RoundToInt(value).ToString(), Fonts.Mono, 12f, Color.white);
                Kit.At(shown.rectTransform, x + 32f, y, 48f, 30f);
                shown.alignment = TextAlignmentOptions.Center;
                float now = value;
                void Step(int by)
                {
                    now = opt.Fit(now + by);
                    shown.text = Mathf.RoundToInt(now).ToString();
                    Set(now);
                }
                Press(parent, t, "−", x, y + 2f, 26f, () => Step(-1));
                Press(parent, t, "+", x + 86f, y + 2f, 26f, () => Step(+1));
            }
            else if (opt.Kind == OptKind.Slide)
            {
                float w = Mathf.Max(40f, right - x - 56f);
                var shown = Kit.Text(parent, "Value", Show(opt, value), Fonts.Mono, 12f, Color.white);
                Kit.At(shown.rectTransform, x + w + 10f, y, 46f, 30f);
                shown.alignment = TextAlignmentOptions.MidlineLeft;
                var area = Kit.At(Kit.Node(parent, opt.Key + "Slider"), x, y + 9f, w, 12f);
                var track = Kit.Panel(area, "Track", new Color(0f, 0f, 0f, 0.45f), 3f);
                Kit.At(track.rectTransform, 0f, 3f, w, 6f);
                track.raycastTarget = true;
                var fillBar = Kit.Panel(Kit.At(Kit.Node(area, "FillArea"), 0f, 3f, w, 6f), "Fill", Theme.C(t.accent), 3f);
                fillBar.rectTransform.anchorMin = Vector2.zero;
                fillBar.rectTransform.anchorMax = new Vector2(0f, 1f);
                fillBar.rectTransform.offsetMin = fillBar.rectTransform.offsetMax = Vector2.zero;
                // The handle area is inset 6 at both ends, so the 12-wide grip stays over the track.
                var grip = Kit.Img(Kit.At(Kit.Node(area, "HandleArea"), 6f, 0f, w - 12f, 12f), "Handle", Kit.Circle(), Color.white, false);
                grip.rectTransform.anchorMin = grip.rectTransform.anchorMax = new Vector2(0f, 0.5f);
                grip.rectTransform.sizeDelta = new Vector2(12f, 12f);
                var s = area.gameObject.AddComponent<Slider>();
                s.fillRect = fillBar.rectTransform;
                s.handleRect = grip.rectTransform;
                s.targetGraphic = grip;
                s.direction = Slider.Direction.LeftToRight;
                s.minValue = opt.Min;
                s.maxValue = opt.Max;
                // Set without notifying, so drawing the rows stores nothing.
                s.SetValueWithoutNotify(Mathf.Clamp(value, opt.Min, opt.Max));
                s.onValueChanged.AddListener(v => { shown.text = Show(opt, v); Set(v); });
            }
            else
            {
                // A choice shows its current value; each click takes the next one, round again
                // after the last.
                var choices = opt.Choices ?? new string[0];
                int at = Mathf.RoundToInt(value);
                string Name(int i) => i >= 0 && i < choices.Length ? choices[i] : "";
                TMP_Text word = null;
                word = Press(parent, t, Name(at), x, y + 2f, Mathf.Min(200f, right - x), () =>
                {
                    if (choices.Length == 0) return;
                    at = (at + 1) % choices.Length;
                    word.text = Name(at);
                    Set(at);
                });
            }
            y += 34f;
        }
        return y;
    }

    // A whole range of ten or more reads as whole numbers; a smaller one with two places.
    static string Show(PieceOption o, float v) => o.Max - o.Min >= 10f ? Mathf.RoundToInt(v).ToString() : v.ToString("0.##");

    static void Label(Transform parent, ThemeData t, string text, float x, float y, float w, Color c)
    {
        var l = Kit.Text(parent, "Label", text, Fonts.Medium, 13f, c);
        Kit.At(l.rectTransform, x, y, w, 30f);
        l.alignment = TextAlignmentOptions.MidlineLeft;
        l.overflowMode = TextOverflowModes.Ellipsis;
    }

    // A small button; returns its text, so a caller can rename it.
    static TMP_Text Press(Transform parent, ThemeData t, string text, float x, float y, float w, System.Action on)
    {
        var (box, fill) = Kit.Box(parent, "Button", Theme.C(t.raised), Theme.C(t.line2), 6f);
        Kit.At(box.rectTransform, x, y, w, 26f);
        box.raycastTarget = true;
        var l = Kit.Text(box.rectTransform, "T", text, Fonts.Medium, 12.5f, Theme.C(t.text));
        l.alignment = TextAlignmentOptions.Center;
        Kit.Fill(l.rectTransform, 0f);
        Kit.Lit(box.gameObject.AddComponent<Button>(), fill).onClick.AddListener(() => on());
        return l;
    }
}
