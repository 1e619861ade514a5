/*
 * Shows a one-time notice when another mod has taken over PriteVel's chest features. Tick checks
 * once, after the canvas exists and Epic has started, and binds a config entry that holds the
 * GUIDs already shown as a comma-separated list. If the other mod's GUID is not in that list, Show
 * builds a full-screen overlay with a dimmed backdrop, a card holding a title and a rich-text
 * body, and a "Got it" button. The button records the GUID and closes the overlay. Destroy clears
 * the check flag, so the next Tick checks again once the canvas is back.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PriteVel
{
    // ─────────────────────────────────────────────────────────────────────
    // The one place PriteVel owns a notice: tells you what it stopped on
    // purpose, once, for the other mod's sake and not because anything is
    // wrong.
    internal static class TakenOver
    {
        private static bool _checked;
        private static RectTransform _root;
        private static ConfigEntry<string> _seen;

        internal static void Tick()
        {
            // The flag is set before any other test, so later ticks stop here even when there is
            // no other mod or its notice was already seen.
            if (_checked || Root.Canvas == null || !Epic.Started) return;
            _checked = true;
            string other = Stock.OtherGuid;
            if (other == null) return;
            _seen = Plugin.Instance.Config.Bind("Notices", "TakenOverSeen", "",
                "Mods PriteVel has already told you take over its chest features (the notice shows once for each).");
            // For a stored value of "a.b,c.d", Split gives two entries, and only an exact GUID
            // match counts. An empty value gives one empty entry, which matches no GUID.
            if (_seen.Value.Split(',').Contains(other)) return;
            Show(other);
        }

        private static void Show(string guid)
        {
            ThemeData t = Plugin.Instance.ThemeData;
            string name;
            // Uses the raw GUID when the plugin is not loaded or has no display name.
            name = Chainloader.PluginInfos.TryGetValue(guid, out var info) && !string.IsNullOrEmpty(info.Metadata.Name)
                ? info.Metadata.Name : guid;
            RectTransform root = _root = Kit.Fill(Kit.Node(Root.Canvas.transform, "elrivia-takenover"));
            // Above both the main menu and Accessibility's own window.
            Canvas cv = root.gameObject.AddComponent<Canvas>();
            cv.overrideSorting = true; cv.sortingOrder = 32001;
            root.gameObject.AddComponent<GraphicRaycaster>();
            root.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.6f);

            var (edge, bg) = Kit.Box(root, "Box", Theme.C(t.glass), Theme.C(t.accent), 14f);
            // Keeps the accent edge at an alpha of at least 0.97 while leaving its colour
            // unchanged.
            edge.color = new Color(edge.color.r, edge.color.g, edge.color.b, Mathf.Max(edge.color.a, 0.97f));
            RectTransform c = edge.rectTransform;
            c.pivot = c.anchorMin = c.anchorMax = new Vector2(0.5f, 0.5f);
            Knots.DialogTop(c, 16, Theme.C(t.accent));      // the valheim title menu's bracket

            var title = Kit.Text(c, "Title", "Handled by another mod", Fonts.Norse, 26f, Theme.C(t.text));
            title.alignment = TextAlignmentOptions.Center;
            Kit.At(title.rectTransform, 0, 40, 600, 36);

            string dim = ColorUtility.ToHtmlStringRGB(Theme.C(t.dim));
            string text =
                  $"<b>{name}</b> is installed and works with chests, so PriteVel leaves these to it and switches its own off:\n\n"
                + $"<color=#{dim}>•  Crafting and building from nearby chests\n"
                + "•  Stations that top themselves up (Automation, and its tile in the inventory)\n"
                + "•  The \"Used for crafting\" switch on chests</color>\n\n"
                + $"PriteVel only fits its look around them. It does not decide how they work, so if one of them misbehaves, please report it to the author of <b>{name}</b>, not to PriteVel.\n\n"
                + $"<color=#{dim}>Your PriteVel settings are kept and come back if {name} is removed. "
                + "This is shown once.</color>";
            var body = Kit.Text(c, "Body", text, Fonts.Medium, 15f, Theme.C(t.text));
            body.richText = true; body.textWrappingMode = TextWrappingModes.Normal;
            body.alignment = TextAlignmentOptions.TopLeft; body.lineSpacing = 6f;
            // The body is measured at the 536 width it is placed at, which leaves 32 on each side
            // of the 600-wide card; that height then drives the rest of the layout.
            float bh = body.GetPreferredValues(text, 536, 0).y;
            Kit.At(body.rectTransform, 32, 92, 536, bh);

            // The button sits 28 below the body, and an x of 200 centres its 200 width in the
            // card. With bh = 200, y2 = 320 and the card is 320 + 42 + 26 = 388 tall.
            float y2 = 92 + bh + 28;
            Image ok = Kit.Panel(c, "Ok", Theme.C(t.raised2), 9f);
            Kit.At(ok.rectTransform, 200, y2, 200, 42); ok.raycastTarget = true;
            var tt = Kit.Text(ok.rectTransform, "T", "Got it", Fonts.Bold, 15f, Color.white);
            tt.alignment = TextAlignmentOptions.Center; Kit.Fill(tt.rectTransform);
            Kit.Lit(ok.gameObject.AddComponent<Button>()).onClick.AddListener(() =>
            {
                // A comma is added only after an existing entry, so the value grows "x", then
                // "x,y".
                if (_seen != null && !_seen.Value.Split(',').Contains(guid))
                    _seen.Value = _seen.Value.Length > 0 ? _seen.Value + "," + guid : guid;
                Close();
            });
            c.sizeDelta = new Vector2(600, y2 + 42 + 26);
        }

        internal static void Close()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            _root = null;
        }

        internal static void Destroy()
        {
            Close();
            _checked = false;     // gone with the canvas, checked again once it is back
        }

        /// <summary>
        /// Closes any open notice first so that two overlays are never stacked, and uses a fixed
        /// GUID when no other mod is present.
        /// </summary>
        internal static void DevShow() { Close(); Show(Stock.OtherGuid ?? "otherauthor.pathofvalheiman"); }
    }
}
