using System;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    /// <summary>
    /// The settings entries in the pre-game menu: we clone the Settings entry, drop its
    /// localisation and give the copy our own label and click.
    /// </summary>
    internal static class MenuEntries
    {
        /// <summary>Recolours whatever graphics it gets while its object is pointed at, and
        /// puts them back to white afterwards.</summary>
        private sealed class HoverTint : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
        {
            internal Graphic[] Parts;
            internal Color Lit;

            public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e)
            {
                foreach (Graphic g in Parts)
                    if (g != null) g.color = Lit;
            }

            public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e)
            {
                foreach (Graphic g in Parts)
                    if (g != null) g.color = Color.white;
            }

            /// <summary>
            /// Puts the colours back if the object is hidden while pointed at, since no exit event
            /// comes then.
            /// </summary>
            void OnDisable()
            {
                if (Parts != null)
                    foreach (Graphic g in Parts)
                        if (g != null) g.color = Color.white;
            }
        }

        /// <summary>The breathing that tells you there is something new.</summary>
        private sealed class Pulse : MonoBehaviour
        {
            void Update()
            {
                // Unscaled, so it keeps breathing while the game is paused.
                float a = 1f + 0.08f * Mathf.Sin(Time.unscaledTime * 3.2f);
                transform.localScale = new Vector3(a, a, 1f);
            }
        }

        internal static void Add(Menu m, Ledger l, ThemeData t)
        {
            Transform right = m.m_root.Find("Menu/MenuEntries");
            AddTo(right, l, t);
        }

        /// <summary>Header-looking doors: a logo and the name, nothing boxed.</summary>
        internal static void AddLinks(Transform links, Ledger l)
        {
            // No link row is added when the title cell isn't found.
            if (links == null) return;
            ThemeData t = Plugin.Instance.ThemeData;
            RectTransform iconCell = (RectTransform)links;
            // Owned by the ledger, which tracks it for later removal.
            RectTransform block = l.Own(Kit.Node(links.parent, "elrivia-title-links"));
            block.anchorMin = iconCell.anchorMin;
            block.anchorMax = iconCell.anchorMax;
            // Bottom-left pivot so the block grows up and right from the corner worked out below.
            block.pivot = new Vector2(0f, 0f);
            block.sizeDelta = new Vector2(300f, 48f);
            // Just above the title's top-left corner.
            block.anchoredPosition = iconCell.anchoredPosition
                + new Vector2(-iconCell.sizeDelta.x * iconCell.pivot.x,
                              iconCell.sizeDelta.y * (1f - iconCell.pivot.y) + 14f);

            var (box, face) = Kit.Box(block, "Discord", Theme.C(t.glass), Theme.C(t.line2), 22f);
            RectTransform btn = box.rectTransform;
            Kit.At(btn, 0f, 2f, 44f, 44f);
            box.raycastTarget = true;
            // White is the icon's own colour
            Image ic = Kit.IconImg(btn, "discord-logo", Color.white, 24f);
            Kit.At(ic.rectTransform, 10f, 10f, 24f, 24f);

            Button b = box.gameObject.AddComponent<Button>();
            b.targetGraphic = face;
            ColorBlock cb = b.colors;
            cb.highlightedColor = new Color(1.3f, 1.3f, 1.35f);
            b.colors = cb;
            b.onClick.AddListener(() => Application.OpenURL(Links.Discord));

            TextMeshProUGUI name = Kit.Text(block, "Name", "PriteVel", Fonts.Norse, 20f, Color.white);
            name.alignment = TextAlignmentOptions.MidlineLeft;
            name.raycastTarget = true;
            // The title's shadowed material, when there is one
            name.fontSharedMaterial = Fonts.Shadowed(Fonts.Norse) ?? name.fontSharedMaterial;
            Kit.At(name.rectTransform, 44f + 10f, 2f, 120f, 44f);
            GameObject nameBtn = name.gameObject;
            Button nb = nameBtn.AddComponent<Button>();
            nb.onClick.AddListener(() => Application.OpenURL(Links.Discord));

            Color lit = Theme.C(t.accent);
            // Both the logo and the name carry the same tint on the same two graphics, so pointing
            // at either lights both.
            foreach (GameObject g in new[] { btn.gameObject, nameBtn })
            {
                HoverTint h = g.AddComponent<HoverTint>();
                h.Lit = lit;
                h.Parts = new Graphic[] { ic, name };
            }

            // The tag sits up and right of the links, and at 0° tilt it leans left (8°).
            Splash(block, new Vector2(0f, 0f), new Vector2(70f, 58f), false);
        }

        /// <summary>The 'What's new!' tag: white, Norse, tilted and breathing; it turns the
        /// theme accent on hover, and a click opens the changelog.</summary>
        internal static TMP_Text Splash(Transform parent, Vector2 anchor, Vector2 at, bool right)
        {
            TMP_Text label = Kit.Text(parent, "WhatsNew", "What's new!", Fonts.Norse, 26f, Color.white);
            label.alignment = right
                ? TextAlignmentOptions.MidlineRight
                : TextAlignmentOptions.MidlineLeft;
            label.raycastTarget = true;
            label.fontSharedMaterial = Fonts.Shadowed(Fonts.Norse) ?? label.fontSharedMaterial;
            RectTransform rt = label.rectTransform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(170f, 40f);
            rt.anchoredPosition = at;
            // The tag always tilts towards the nearer edge: clockwise when right-aligned.
            rt.localEulerAngles = new Vector3(0f, 0f, right ? -8f : 8f);
            GameObject g = label.gameObject;
            g.AddComponent<Pulse>();
            HoverTint h = g.AddComponent<HoverTint>();
            h.Lit = Theme.C(Plugin.Instance.ThemeData.accent);
            h.Parts = new Graphic[] { label };
            Button b = g.AddComponent<Button>();
            b.onClick.AddListener(() =>
            {
                // A second click while the changelog is open does nothing.
                if (!WhatsNew.Open) WhatsNew.Show(false);
            });
            return label;
        }

        /// <summary>Puts our two entries right after the Settings entry of a menu list.</summary>
        internal static void AddTo(Transform entries, Ledger l, ThemeData t)
        {
            Transform sample = entries?.Find("Settings");
            if (sample == null) return;
            // Both are inserted at slot + 1, so the one added second ends up first: "Mods" sits
            // right after Settings and "PriteVel" after it.
            int slot = sample.GetSiblingIndex();

            Clone(sample, "PriteVel", slot + 1, l,
                () => ConfigPage.Show(Root.Canvas.transform, t, false));
            Clone(sample, "Mods", slot + 1, l,
                () => ConfigPage.Show(Root.Canvas.transform, t, true));
        }

        /// <summary>A copy of a menu entry with its own label and click, owned by the ledger.</summary>
        internal static void Clone(Transform from, string label, int index, Ledger l, Action open)
        {
            GameObject copy = UnityEngine.Object.Instantiate(from.gameObject, from.parent);
            copy.name = "elrivia-" + label;
            copy.transform.SetSiblingIndex(index);
            l.Own(copy.transform);

            Button button = copy.GetComponent<Button>();
            // A fresh event drops the click copied from Settings, which would otherwise open the
            // game's settings too.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => open());

            TMP_Text text = copy.GetComponentInChildren<TMP_Text>(true);
            if (text != null) text.text = label;
            // Localize would overwrite our label with the translated "Settings", so it is removed
            // from the copy.
            foreach (Localize loc in copy.GetComponentsInChildren<Localize>(true))
                UnityEngine.Object.Destroy(loc);
        }
    }
}
