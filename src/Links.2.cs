/*
 * Builds two tiles that open the Discord and Buy Me a Coffee pages. Row places them side by side.
 * One builds each tile: a bordered box with an icon, a title and a subtitle. Each tile gets a
 * Button that brightens on hover and calls Application.OpenURL with that tile's address.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    /// <summary>
    /// Community links: Discord and Buy Me a Coffee.
    /// </summary>
    internal static class Links
    {
        internal const string Discord = "https://discord.gg/example";
        internal const string Coffee = "https://buymeacoffee.com/example";

        /// <summary>Two link tiles on a parent, each 236 wide, 12 apart.</summary>
        internal static void Row(RectTransform parent, float x, float y, ThemeData t)
        {
            One(parent, x, y, "discord-logo", "Discord", "Community and help", Discord, t);
            // Offset by one width plus the gap: x 20 puts this tile at 268.
            One(parent, x + 236f + 12f, y, "coffee", "Buy me a coffee", "Support Elrivia", Coffee, t);
        }

        static void One(RectTransform parent, float x, float y, string icon, string title, string sub,
            string url, ThemeData t)
        {
            // The object name takes the icon key, so the two tiles get distinct names.
            var (box, face) = Kit.Box(parent, $"elrivia-link-{icon}", Theme.C(t.raised), Theme.C(t.line2), 9f);
            RectTransform btn = box.rectTransform;
            Kit.At(btn, x, y, 236f, 44f);
            box.raycastTarget = true;
            // A logo, not a font glyph
            Image img = Kit.IconImg(btn, icon, Theme.C(t.accent), 22f);
            Kit.At(img.rectTransform, 12f, 11f, 22f, 22f);

            TMP_Text head = Kit.Text(btn, "T", title, Fonts.Bold, 14f, Color.white);
            Kit.At(head.rectTransform, 44f, 5f, 186f, 18f);
            head.alignment = TextAlignmentOptions.MidlineLeft;
            TMP_Text line = Kit.Text(btn, "S", sub, Fonts.Medium, 11.5f, Theme.C(t.dim));
            Kit.At(line.rectTransform, 44f, 23f, 186f, 16f);
            line.alignment = TextAlignmentOptions.MidlineLeft;

            Button b = box.gameObject.AddComponent<Button>();
            // Hover tint goes to face, the second graphic Kit.Box returns, not to box.
            b.targetGraphic = face;
            ColorBlock cb = b.colors;
            // Button tints multiply the graphic's colour, so values above 1 brighten the face on
            // hover.
            cb.highlightedColor = new Color(1.3f, 1.3f, 1.35f);
            b.colors = cb;
            // Each lambda captures its own url parameter, so each tile opens its own page.
            b.onClick.AddListener(() => Application.OpenURL(url));
        }
    }
}
