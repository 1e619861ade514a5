using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

/// <summary>Applies the Elrivia frame to one window: its panel, button and field art is
/// recoloured, Valheim's braid lines and separators are hidden, and its fonts are swapped
/// for Elrivia's. Every change is logged in the <see cref="Ledger"/>, so restoring the window
/// returns it to its original look.</summary>
internal static class Skin
{
    /// <summary>Recolours the graphics and swaps the fonts under <paramref name="root"/> by their sprite and font names.</summary>
    internal static void Apply(Transform root, Ledger l, ThemeData t)
    {
        // A missing window counts as nothing to skin, so callers may pass the result of Find
        // straight in.
        if (root == null) return;

        // The true includes inactive children, so tabs and dialogs that are hidden right now are
        // skinned too.
        foreach (Image img in root.GetComponentsInChildren<Image>(true))
        {
            Sprite s = img.sprite;
            // Images without a sprite are plain colour fills and are left as they are.
            if (s == null) continue;
            string n = s.name;
            if (n.StartsWith("woodpanel"))
            {
                // Every "woodpanel" variant takes the same glass panel, whatever suffix follows
                // the prefix.
                l.Img(img, Kit.Rounded(14), Theme.C(t.glass), Image.Type.Sliced);
            }
            else if (n == "button" || n == "button_tab" || n == "button_small" || n == "UISprite")
            {
                l.Img(img, Kit.Rounded(8), Theme.C(t.raised), Image.Type.Sliced);
            }
            else if (n == "item_background" || n == "InputFieldBackground" || n == "text_field" || n == "sunken" || n == "Background")
            {
                // Sunken fields and boxes: a dark fill, kept at least faintly visible.
                l.Img(img, Kit.Rounded(8), new Color(0f, 0f, 0f, Mathf.Max(0.25f, img.color.a * 0.6f)), Image.Type.Sliced);
            }
            else if (n.StartsWith("BraidLine") || n.StartsWith("BraidKnot") || n == "panel_separator")
            {
                // Braid lines and separators are switched off through the ledger, so Restore turns
                // them back on.
                l.Off(img);
            }
            else if (n == "key_base")
            {
                // Valheim's key cap art, recoloured into a flat key button.
                l.Img(img, Kit.Rounded(5), Theme.C(t.raised), Image.Type.Sliced);
            }
            else if (n == "selection_frame")
            {
                // A selected cell in the theme's soft accent.
                l.Img(img, Kit.Rounded(10), Theme.C(t.accentSoft), Image.Type.Sliced);
            }
            else if (n == "button_tab_selected")
            {
                // The selected tab in the theme's soft accent.
                l.Img(img, Kit.Rounded(8), Theme.C(t.accentSoft), Image.Type.Sliced);
            }
            else if (n == "checkbox_marker" || n == "Knob")
            {
                // The checkbox tick and a toggle's knob take the accent colour.
                Tint(img, Theme.C(t.accent), l);
            }
            else if (n == "rudder_arrow")
            {
                // The rudder arrow is dimmed; Tint keeps its own alpha.
                Tint(img, Theme.C(t.dim), l);
            }
        }

        // Valheim's fonts take Elrivia's faces: Mono for Prstartk, bold for bold and large Norse
        // texts, Medium for the rest. Texts still in Valheim's orange are recoloured: white when
        // bold, the theme's text colour otherwise.
        foreach (TMP_Text x in root.GetComponentsInChildren<TMP_Text>(true))
        {
            // A text with no font reads as "", which fails the Valheim test below and stays
            // untouched.
            string f = x.font != null ? x.font.name : "";
            if (!f.StartsWith("Valheim")) continue;
            // A Norse face counts as bold only from size 24 up, so small Norse labels fall to
            // Medium.
            bool bold = f.Contains("bold") || (f.Contains("Norse") && x.fontSize >= 24);
            l.Font(x, f.Contains("Prstartk") ? Fonts.Mono : bold ? Fonts.Bold : Fonts.Medium);

            Color c = x.color;
            // Matches orange: red above 0.85, green between 0.35 and 0.85, blue under 0.5. For
            // example (1, 0.6, 0.2) is recoloured, while white (1, 1, 1) is left alone.
            if (c.r > 0.85f && c.g is > 0.35f and < 0.85f && c.b < 0.5f)
            {
                Color orig = c;
                Color to = bold ? Color.white : Theme.C(t.text);
                // The text keeps its alpha, so a faded label stays just as faded.
                to.a = c.a;
                // The undo checks x for null because the text may have been destroyed before
                // Restore runs.
                l.Do(() => x.color = to, () => { if (x != null) x.color = orig; });
            }
        }
    }

    /// <summary>
    /// Replaces only the colour and keeps the image's alpha, so a hidden or faded graphic stays
    /// that way.
    /// </summary>
    private static void Tint(Image img, Color c, Ledger l)
    {
        Color orig = img.color;
        c.a = orig.a;
        l.Do(() => img.color = c, () => { if (img != null) img.color = orig; });
    }
}
