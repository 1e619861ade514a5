using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    // Reskinning Valheim's own windows in Elrivia's dialect. Vanilla sprite names carve into roles (the woodpanel*
    // frame, the buttons, the slot backs), orange text takes the theme's text colour, and every changed graphic
    // is recorded on a ledger so the window reverts when the mod is switched off.
    internal static class Skin
    {
        /// <summary>
        /// Inactive children are included, so hidden parts of a window are reskinned too. For each
        /// image, the first matching rule wins.
        /// </summary>
        internal static void Apply(Transform root, Ledger l, ThemeData t)
        {
            if (root == null) return;
            // Sprites: roles by name; the braided seams and separators go.
            foreach (Image img in root.GetComponentsInChildren<Image>(true))
            {
                var s = img.sprite; if (s == null) continue;
                string n = s.name;
                if (n.StartsWith("woodpanel")) { l.Img(img, Kit.Rounded(14), Theme.C(t.glass), Image.Type.Sliced); continue; }
                if (n == "button" || n == "button_tab" || n == "button_small" || n == "UISprite") { l.Img(img, Kit.Rounded(8), Theme.C(t.raised), Image.Type.Sliced); continue; }
                if (n == "item_background" || n == "InputFieldBackground" || n == "text_field" || n == "sunken" || n == "Background")
                { l.Img(img, Kit.Rounded(8), new Color(0f, 0f, 0f, Mathf.Max(0.25f, img.color.a * 0.6f)), Image.Type.Sliced); continue; }
                if (n.StartsWith("BraidLine") || n.StartsWith("BraidKnot") || n == "panel_separator") { l.Off(img); continue; }
                if (n == "key_base") { l.Img(img, Kit.Rounded(5), Theme.C(t.raised), Image.Type.Sliced); continue; }
                if (n == "selection_frame") { l.Img(img, Kit.Rounded(10), Theme.C(t.accentSoft), Image.Type.Sliced); continue; }
                if (n == "button_tab_selected") { l.Img(img, Kit.Rounded(8), Theme.C(t.accentSoft), Image.Type.Sliced); continue; }
                if (n == "checkbox_marker" || n == "Knob") { Tint(img, Theme.C(t.accent), l); continue; }
                if (n == "rudder_arrow") { Tint(img, Theme.C(t.dim), l); continue; }
            }
            // Text: Valheim's fonts take Elrivia's; orange text takes white (bold) or the theme's text colour.
            foreach (TMP_Text tx in root.GetComponentsInChildren<TMP_Text>(true))
            {
                string f = tx.font != null ? tx.font.name : "";
                // Texts whose font name doesn't start with "Valheim" are left untouched, colour
                // included.
                if (!f.StartsWith("Valheim")) continue;
                // The match is case-sensitive: "bold" in the font name, or a Norse font at 24 pt
                // and up.
                bool bold = f.Contains("bold") || (f.Contains("Norse") && tx.fontSize >= 24f);
                l.Font(tx, f.Contains("Prstartk") ? Fonts.Mono : bold ? Fonts.Bold : Fonts.Medium);
                Color c = tx.color;
                // This is the orange test: (1, 0.6, 0.1) passes, while a yellow whose green is
                // above 0.85 fails.
                if (c.r > 0.85f && c.g > 0.35f && c.g < 0.85f && c.b < 0.5f)
                {
                    // The original alpha is kept.
                    Color c0 = c, to = bold ? Color.white : Theme.C(t.text); to.a = c.a;
                    l.Do(() => tx.color = to, () => { if (tx != null) tx.color = c0; });
                }
            }
        }

        private static void Tint(Image img, Color c, Ledger l)
        {
            // Only the hue changes; the image keeps its alpha.
            Color c0 = img.color; c.a = c0.a;
            l.Do(() => img.color = c, () => { if (img != null) img.color = c0; });
        }
    }
}
