/*
 * Builds two clickable tiles side by side, one for the community server and one for support, each
 * opening its URL with Application.OpenURL. Row places them 248 px apart, so the 236 px tiles
 * leave a 12 px gap.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace PriteVel;

// The community and support link tiles.
internal static class Links
{
    internal const string Discord = "https://discord.gg/EXAMPLE-INVITE";

    internal const string Coffee = "https://buymeacoffee.com/example-maker";

    internal static void Row(RectTransform parent, float x, float y, ThemeData t)
    {
        One(parent, x, y, "discord-logo", "Discord", "Community and help", Discord, t);
        One(parent, x + 248f, y, "coffee", "Buy me a coffee", "Support Elrivia", Coffee, t);
    }

    private static void One(RectTransform parent, float x, float y, string icon, string title, string sub, string url, ThemeData t)
    {
        (Image box, Image fill) = Kit.Box(parent, "elrivia-link-" + icon, Theme.C(t.raised), Theme.C(t.line2), 9f);
        Kit.At(box.rectTransform, x, y, 236f, 44f);
        box.raycastTarget = true;
        // The 22 px icon sits 12 px in and 11 px down, which centres it in the 44 px tile (11 + 22
        // + 11).
        Kit.At(Kit.IconImg(box.rectTransform, icon, Theme.C(t.accent), 22f).rectTransform, 12f, 11f, 22f, 22f);
        TMP_Text titleText = Kit.Text(box.rectTransform, "T", title, Fonts.Bold, 14f, Color.white);
        // The title and subtitle both start at 44 px, to the right of the icon, and their 186 px
        // width ends 6 px short of the tile's 236 px edge.
        Kit.At(titleText.rectTransform, 44f, 5f, 186f, 18f);
        titleText.alignment = TextAlignmentOptions.MidlineLeft;
        TMP_Text subText = Kit.Text(box.rectTransform, "S", sub, Fonts.Medium, 11.5f, Theme.C(t.dim));
        Kit.At(subText.rectTransform, 44f, 23f, 186f, 16f);
        subText.alignment = TextAlignmentOptions.MidlineLeft;
        Button button = box.gameObject.AddComponent<Button>();
        // The fill image, not the box Kit.Box returns first, is the target graphic, so the hover
        // tint applies to the fill.
        button.targetGraphic = fill;
        ColorBlock colors = button.colors;
        // Only the highlighted colour changes; the other states keep the ColorBlock values the
        // button already had.
        colors.highlightedColor = new Color(1.3f, 1.3f, 1.35f);
        button.colors = colors;
        button.onClick.AddListener(() => Application.OpenURL(url));
    }
}
