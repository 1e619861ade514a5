/*
 * Checks once per session whether any plugin in the Known list is loaded, by looking up its GUID
 * in BepInEx's chainloader. This runs only after the root canvas exists and Epic has started. Each
 * hit is logged as a warning and listed in a modal dialog. The dialog lives under one node kept in
 * _root, which Close destroys. Destroy also clears _checked so the next Tick checks again. DevShow
 * rebuilds the dialog with every known entry, whatever is installed.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    /// <summary>
    /// Warns once per session about installed mods that are known not to work any more.
    /// </summary>
    internal static class DeprecatedMods
    {
        /// <summary>
        /// Set before the scan, so a session with no hits is not rescanned on every tick.
        /// </summary>
        static bool _checked;
        static RectTransform _root;

        internal static void Tick()
        {
            // Returning here leaves _checked false, so later ticks retry until the canvas and Epic
            // are both ready.
            if (_checked || Root.Canvas == null || !Epic.Started) return;
            _checked = true;
            // Matches by GUID key only; the display name plays no part in detection.
            var hits = Known.Where(k => Chainloader.PluginInfos.ContainsKey(k.Guid)).ToList();
            if (hits.Count == 0) return;
            foreach (var hit in hits)
                Log.Warn(hit.Name + " (" + hit.Guid + ") is deprecated and doesn't work on this Valheim: remove it before playing with PriteVel");
            Show(hits);
        }

        static void Show(List<(string Guid, string Name, string Why)> hits)
        {
            ThemeData t = Plugin.Instance.ThemeData;
            // Full-screen node with its own overriding Canvas and raycaster, so its dark backdrop
            // draws above lower sorting orders and takes clicks meant for whatever lies behind.
            _root = Kit.Fill(Kit.Node(Root.Canvas.transform, "elrivia-deprecated"), 0f);
            Canvas layer = _root.gameObject.AddComponent<Canvas>();
            layer.overrideSorting = true;
            layer.sortingOrder = 32003;
            _root.gameObject.AddComponent<GraphicRaycaster>();
            _root.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.7f);

            var (box, fill) = Kit.Box(_root, "Box", Theme.C(t.glass), Theme.C(t.ember), 14f);
            // Keeps the fill's colour but raises alpha to at least 0.97: 0.5 becomes 0.97, while
            // 0.99 stays.
            fill.color = new Color(fill.color.r, fill.color.g, fill.color.b, Mathf.Max(fill.color.a, 0.97f));
            RectTransform rt = box.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            Knots.DialogTop(rt, 16f, Theme.C(t.ember));

            TMP_Text title = Kit.Text(rt, "Title", "Remove before playing", Fonts.Norse, 26f, Theme.C(t.ember));
            title.alignment = TextAlignmentOptions.Center;
            Kit.At(title.rectTransform, 0f, 40f, 600f, 36f);

            // Chooses singular or plural wording for the warning sentence below.
            bool one = hits.Count == 1;
            string text = string.Join("\n\n", hits.Select(h => "<b>" + h.Name + "</b> is deprecated. " + h.Why))
                + "\n\nRemove " + (one ? "it" : "them") + " before playing with PriteVel. If you keep playing with "
                + (one ? "it" : "them") + " installed, you do so at your own risk: problems "
                + (one ? "it causes" : "they cause")
                + " (lost saves, missing items, errors) are not caused by PriteVel, and we can't help with them.";
            TMP_Text body = Kit.Text(rt, "Body", text, Fonts.Medium, 15f, Theme.C(t.text));
            body.richText = true;
            body.textWrappingMode = TextWrappingModes.Normal;
            body.alignment = TextAlignmentOptions.TopLeft;
            body.lineSpacing = 6f;
            // Measured at the same 536 width the body is laid out with, so the box grows with the
            // number and length of entries.
            float height = body.GetPreferredValues(text, 536f, 0f).y;
            Kit.At(body.rectTransform, 32f, 92f, 536f, height);

            // Button top is the body top (92) plus its height plus a 28 gap: a 120-high body puts
            // it at 240.
            float y = 92f + height + 28f;
            Image ok = Kit.Panel(rt, "Ok", Theme.C(t.raised2), 9f);
            // x 200 with width 200 centres the button in the 600-wide box.
            Kit.At(ok.rectTransform, 200f, y, 200f, 42f);
            ok.raycastTarget = true;
            TMP_Text okText = Kit.Text(ok.rectTransform, "T", "I understand", Fonts.Bold, 15f, Color.white);
            okText.alignment = TextAlignmentOptions.Center;
            Kit.Fill(okText.rectTransform, 0f);
            ok.gameObject.AddComponent<Button>().onClick.AddListener(Close);

            // Box height closes with the 42-high button and a 26 margin: y 240 gives 308.
            rt.sizeDelta = new Vector2(600f, y + 42f + 26f);
        }

        internal static void Close()
        {
            // With no dialog shown, only the null assignment below has any effect.
            if (_root != null) Object.Destroy(_root.gameObject);
            _root = null;
        }

        internal static void Destroy()
        {
            Close();
            _checked = false;
        }

        internal static void DevShow()
        {
            Close();
            // Uses the whole Known list, so the dialog can be seen even when none of those mods is
            // installed.
            Show(Known.ToList());
        }

        static readonly (string Guid, string Name, string Why)[] Known =
        {
            ("ExampleAuthor.Sleepover", "Sleepover",
                "It was last updated in November 2024 and no longer works on this version of Valheim: it throws errors every time you sleep.")
        };
    }
}
