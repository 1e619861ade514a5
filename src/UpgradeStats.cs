using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PriteVel;

internal static class UpgradeStats
{
    /// <summary>
    /// Rich-text tags are stripped first, so a coloured label still matches the same label in the
    /// item's own tooltip.
    /// </summary>
    private static readonly Regex Tags = new Regex(@"<[^>]+>");

    /// <summary>
    /// Matches an optional minus sign, digits and one optional decimal part with either '.' or ',';
    /// "-1,5" is one number.
    /// </summary>
    private static readonly Regex Numbers = new Regex(@"-?\d+(?:[.,]\d+)?");

    private const string LabelSeparator = ": ";

    private const string Arrow = " → ";

    private const char LineBreak = '\n';

    // -1 is how the game says "use the stack the item already has" when building a tooltip.
    private const int NoStackOverride = -1;

    // Marks each stat line of the tooltip whose value differs from what the selected item's own
    // tooltip says, writing the item's value with an arrow to the tooltip's. Lines without a
    // label, or whose value reads the same, are left untouched.
    internal static string ShowChanges(DetailCard card, string tooltip)
    {
        InventoryGui instance = InventoryGui.instance;
        // Outside the upgrade tab, or with the setting off, the tooltip comes back unchanged.
        if (!Extras.UpgradeChanges.Value || instance == null || !instance.InUpradeTab()
            || string.IsNullOrEmpty(tooltip) || card.SelectedItemData?.m_shared == null)
        {
            return tooltip;
        }

        // The selected item's own tooltip at its current quality, localized so its labels are in
        // the same language as the lines passed in.
        Dictionary<string, string> after = Values(Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(
            card.SelectedItemData, card.SelectedItemData.m_quality, true, Game.m_worldLevel, NoStackOverride, false)));
        // With no labelled lines to compare against, nothing can be marked.
        if (after.Count == 0)
        {
            return tooltip;
        }

        string[] lines = tooltip.Split(LineBreak);
        for (int i = 0; i < lines.Length; i++)
        {
            if (Split(lines[i], out string label, out string before) && after.TryGetValue(label, out string now)
                && !Same(now, before))
            {
                // Built from the tag-stripped text, so a rewritten line loses any colour tags it
                // had; lines left alone keep theirs.
                lines[i] = label + LabelSeparator + now + Arrow + before;
            }
        }

        return string.Join(LineBreak.ToString(), lines);
    }

    private static bool Split(string line, out string label, out string value)
    {
        string clean = Tags.Replace(line, "").Trim();
        // Only the first ": " splits; a line that starts with it or lacks it is not a stat line.
        int separator = clean.IndexOf(LabelSeparator, System.StringComparison.Ordinal);
        label = separator > 0 ? clean.Substring(0, separator).Trim() : null;
        value = separator > 0 ? clean.Substring(separator + LabelSeparator.Length).Trim() : null;
        return separator > 0;
    }

    private static bool Same(string before, string after)
    {
        if (string.Equals(before, after, System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Comparing the numbers rather than the text: numbers that match are the same stat with the
        // wording varying.
        string[] a = NumbersIn(before);
        // Text with no numbers that differs is never treated as the same.
        return a.Length != 0 && a.SequenceEqual(NumbersIn(after));
    }

    private static string[] NumbersIn(string value)
    {
        return Numbers.Matches(value).Cast<System.Text.RegularExpressions.Match>().Select(match =>
        {
            // A comma is read as a decimal point, so "1,5" and "1.5" give the same number.
            string number = match.Value.Replace(',', '.');
            // Round-tripping through float makes "2.50" and "2.5" both "2.5"; a match that won't
            // parse is kept as written.
            return float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
                ? parsed.ToString(CultureInfo.InvariantCulture)
                : match.Value;
        }).ToArray();
    }

    private static Dictionary<string, string> Values(string tooltip)
    {
        Dictionary<string, string> values = new Dictionary<string, string>();
        if (string.IsNullOrEmpty(tooltip))
        {
            return values;
        }

        foreach (string line in tooltip.Split(LineBreak))
        {
            // A repeated label keeps its first value.
            if (Split(line, out string label, out string value) && !values.ContainsKey(label))
            {
                values[label] = value;
            }
        }

        return values;
    }
}
