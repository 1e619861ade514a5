/*
 * Restyles and repositions three windows that another BepInEx plugin adds to the game's inventory
 * screen: a box-radius toggle beside the crafting panel, an enchant window inside it, and a
 * loot-filter window. Tick is the single entry point and runs only while Pov.Drives is set. It
 * calls Radius and Enchant on every call, then styles the loot-filter window at most 20 times a
 * second. The other plugin's types are reached by reflection, so lookups are cached in static
 * fields and retried on timers. Nearly every write is guarded by a compare, so repeated frames
 * change nothing once the UI has settled.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PriteVel
{
    internal static class PovWindows
    {
        /// <summary>
        /// Static Instance field of the other plugin's loot-filter window type, or null when that
        /// type is not found; resolved once in Tick.
        /// </summary>
        static FieldInfo _inst;
        /// <summary>
        /// Set after the first lookup attempt, so a failed lookup is not retried.
        /// </summary>
        static bool _asked;
        /// <summary>
        /// Unscaled time before which the loot-filter styling pass is skipped.
        /// </summary>
        static float _next;
        static Image _radiusIcon;
        /// <summary>
        /// Compact setting the current radius face was built for; a mismatch forces a rebuild.
        /// </summary>
        static bool _radiusForMin;
        static RectTransform _radius;
        static Image _radiusLine;
        static Image _radiusFill;
        static TextMeshProUGUI _radiusText;
        /// <summary>
        /// The radius button's own caption text, found outside the face; it supplies the caption
        /// and the on/off state.
        /// </summary>
        static TMP_Text _radiusOwn;
        /// <summary>
        /// When set, Radius activates the radius button even if the other plugin left it hidden.
        /// </summary>
        internal static bool ForceRadius;
        /// <summary>
        /// Unscaled time of the next poll of the CraftFromChests property; polls are at least 0.5 s
        /// apart.
        /// </summary>
        static float _radiusAsked;
        static PropertyInfo _radiusOn;
        static RectTransform _enchant;
        static float _enchantAsked;
        /// <summary>
        /// True while the enchant window was open on the last pass, so the hidden siblings are
        /// restored exactly once after it closes.
        /// </summary>
        static bool _enchantUp;
        /// <summary>
        /// Per-image flag for Two: true means the image should show its lit colour.
        /// </summary>
        static readonly Dictionary<Image, bool> _hot = new Dictionary<Image, bool>();
        /// <summary>
        /// Scratch list shared by Radius, Enchant and Tick; each GetComponentsInChildren call
        /// refills it before use.
        /// </summary>
        static readonly List<Graphic> _g = new List<Graphic>();
        /// <summary>
        /// Corner buffer for GetWorldCorners, filled in the order bottom-left, top-left, top-right,
        /// bottom-right.
        /// </summary>
        static readonly Vector3[] _rc = new Vector3[4];
        /// <summary>
        /// Direct children of the crafting panel that are faded out while the enchant window is
        /// open.
        /// </summary>
        static readonly string[] EnchantHides = { "elrivia-search", "elrivia-chipbg", "elrivia-chip", "elrivia-subchips", "elrivia-recipes", "elrivia-viewseg", "elrivia-listline", "elrivia-ctopline" };

        internal static bool RadiusShown => _radius != null && _radius.gameObject.activeInHierarchy;

        /// <summary>
        /// Finds the box-radius button next to the craft button and covers it with a themed face.
        /// It hides the button's own graphics and mirrors its caption. It then sizes the button and
        /// places it against the crafting panel in world space.
        /// </summary>
        static void Radius()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_craftButton == null || gui.m_crafting == null || !InventoryGui.IsVisible()) return;
            if (_radius == null)
            {
                _radius = gui.m_craftButton.transform.parent.Find("Btn_Box radius") as RectTransform;
                if (_radius == null) return;
            }
            // ForceRadius wins over polling; otherwise a hidden button is shown only when the
            // other plugin's CraftFromChests property reads true.
            if (ForceRadius && !_radius.gameObject.activeSelf) _radius.gameObject.SetActive(true);
            if (!_radius.gameObject.activeSelf && Time.unscaledTime > _radiusAsked)
            {
                _radiusAsked = Time.unscaledTime + 0.5f;
                if (_radiusOn == null)
                    _radiusOn = AccessTools.Property(Chainloader.PluginInfos["treextr.pathofvalheiman"].Instance.GetType().Assembly
                        .GetType("Valheiman.Api.Conveniences"), "CraftFromChests");
                if (_radiusOn != null && (bool)_radiusOn.GetValue(null)) _radius.gameObject.SetActive(true);
            }
            if (!_radius.gameObject.activeSelf) return;
            ThemeData th = Plugin.Instance.ThemeData;
            RectTransform face = _radius.Find("elrivia-face") as RectTransform;
            // The face is rebuilt when its text reference is gone or when the compact setting
            // changed since it was built.
            if (face != null && (_radiusText == null || _radiusForMin != Cfg.Compact))
            {
                // DestroyImmediate is used so the lookups and the rebuild below no longer see the
                // old face or mask.
                UnityEngine.Object.DestroyImmediate(face.gameObject);
                face = null;
                RectMask2D mask = _radius.GetComponent<RectMask2D>();
                // The RectMask2D is added only in compact mode, so it goes with the old face.
                if (mask != null) UnityEngine.Object.DestroyImmediate(mask);
            }
            if (face == null)
            {
                var (box, boxFill) = Kit.Box(_radius, "elrivia-face", Theme.C(th.raised), Theme.C(th.glassLine), Cfg.Compact ? 10 : 8);
                face = box.rectTransform;
                Kit.Fill(face, 0f);
                box.raycastTarget = true;
                TextMeshProUGUI text = Kit.Text(face, "T", "", Fonts.Medium, 13f, Theme.C(th.dim));
                text.alignment = TextAlignmentOptions.Center;
                Kit.Fill(text.rectTransform, 0f);
                text.raycastTarget = false;
                _radiusLine = box;
                _radiusFill = boxFill;
                _radiusText = text;
                _radiusOwn = null;
                _radiusIcon = null;
                _radiusForMin = Cfg.Compact;
                if (Cfg.Compact)
                {
                    // In compact mode the face extends 12 units past the right edge, and the
                    // RectMask2D added next clips that overhang.
                    face.offsetMax = new Vector2(12f, 0f);
                    if (_radius.GetComponent<RectMask2D>() == null) _radius.gameObject.AddComponent<RectMask2D>();
                    text.gameObject.SetActive(false);
                    _radiusIcon = Kit.Img(face, "I", Kit.Icon("box"), Theme.C(th.dim), false);
                    _radiusIcon.preserveAspect = true;
                    Kit.At(_radiusIcon.rectTransform, 14f, 18f, 24f, 24f);
                    // Borrows the tooltip prefab from the player grid's element prefab; when none
                    // is found, the compact button gets no tooltip.
                    GameObject tip = gui.m_playerGrid != null ? gui.m_playerGrid.m_elementPrefab?.GetComponent<UITooltip>()?.m_tooltipPrefab : null;
                    if (tip != null)
                    {
                        UITooltip tooltip = box.gameObject.GetComponent<UITooltip>() ?? box.gameObject.AddComponent<UITooltip>();
                        tooltip.m_tooltipPrefab = tip;
                        tooltip.Set("Box radius", "Shows how far this station reaches for chests (Path of Valheiman).", null, default(Vector2));
                    }
                }
            }
            // Includes inactive children, so every graphic outside the face is disabled, even one
            // activated later.
            _radius.GetComponentsInChildren<Graphic>(true, _g);
            foreach (Graphic q in _g)
            {
                if (q.transform.IsChildOf(face)) continue;
                // The first TMP_Text outside the face is taken as the button's own caption and
                // kept until the face is rebuilt.
                if (_radiusOwn == null && q is TMP_Text own) _radiusOwn = own;
                if (q.enabled) q.enabled = false;
            }
            string caption = _radiusOwn != null ? _radiusOwn.text : "Box radius";
            // A leading "✓" in the caption marks the option as on; the mark is removed before
            // display, so "✓ Box radius" shows as "Box radius".
            bool on = caption.StartsWith("✓");
            if (on) caption = caption.Substring(1).Trim();
            if (_radiusText.text != caption) _radiusText.text = caption;
            Color rim = Theme.C(on ? th.accent : Cfg.Compact ? th.line2 : th.glassLine);
            if (_radiusLine.color != rim) _radiusLine.color = rim;
            Color bg = Theme.C(on ? th.accentSoft : Cfg.Compact ? th.glass : th.raised);
            if (_radiusFill.color != bg) _radiusFill.color = bg;
            if (_radiusIcon != null)
            {
                Color icon = on ? Color.white : Theme.C(th.dim);
                if (_radiusIcon.color != icon) _radiusIcon.color = icon;
            }
            Color ink = on ? Color.white : Theme.C(th.dim);
            if (_radiusText.color != ink) _radiusText.color = ink;

            RectTransform craft = gui.m_crafting;
            craft.GetWorldCorners(_rc);
            // k is world units per local unit of the crafting panel; for a 500-unit-wide panel
            // spanning 1000 world units, k is 2, so the default 4-unit inset becomes 8 world
            // units.
            float k = (_rc[2].x - _rc[0].x) / Mathf.Max(1f, craft.rect.width);
            // x is the target for the button's right edge, and y is the target for its vertical
            // centre.
            float x = _rc[2].x - (Cfg.Compact ? 12f : 4f) * k;
            float y = _rc[1].y - (Cfg.Compact ? 20f : 61f) * k;
            RectTransform repair = gui.m_repairButton != null && gui.m_repairButton.gameObject.activeInHierarchy ? (RectTransform)gui.m_repairButton.transform : null;
            // Lossy scale converts world sizes back into the button's own local units; the floor
            // keeps the division finite.
            float scale = Mathf.Max(0.0001f, _radius.lossyScale.x);
            float width = Mathf.Max(Cfg.Compact ? 90f : 96f, Kit.W(_radiusText) + 26f);
            if (Cfg.Compact)
            {
                width = 52f;
                craft.GetWorldCorners(_rc);
                x = _rc[1].x + -12f * k;
                // Compact mode puts the right edge 12 units left of the panel's top-left corner.
                // It moves down 92 units, plus 66 more while the repair button is visible.
                y = _rc[1].y - (62f + (repair != null ? 66f : 0f)) * k - 30f * k;
            }
            else if (repair != null && repair.localScale.x > 0.9f)
            {
                // With a full-size repair button visible, the radius button sits 6 units to its
                // left and is centred on it vertically.
                repair.GetWorldCorners(_rc);
                x = _rc[0].x - 6f * k;
                y = (_rc[0].y + _rc[1].y) * 0.5f;
            }
            Vector2 size = new Vector2(width * k / scale, (Cfg.Compact ? 60f : 30f) * k / scale);
            if ((_radius.sizeDelta - size).sqrMagnitude > 0.01f) _radius.sizeDelta = size;
            _radius.GetWorldCorners(_rc);
            // Measures the button's current right edge and centre, then moves it by the
            // difference, so its pivot and anchors do not matter.
            Vector3 shift = new Vector3(x - _rc[2].x, y - (_rc[0].y + _rc[1].y) * 0.5f, 0f);
            if (shift.sqrMagnitude > 0.01f) _radius.position += shift;
        }

        /// <summary>
        /// Restyles the enchant window inside the crafting panel. While it is open, it fades the
        /// panel's own controls and stretches the window over the panel. It then lays out its
        /// children and themes its buttons and texts.
        /// </summary>
        static void Enchant()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_crafting == null || !InventoryGui.IsVisible()) return;
            if (_enchant == null)
            {
                // While the enchant window is missing, the search is repeated at most once a
                // second.
                if (Time.unscaledTime < _enchantAsked) return;
                _enchantAsked = Time.unscaledTime + 1f;
                _enchant = gui.m_crafting.Find("PT_EnchantWindow") as RectTransform;
                if (_enchant == null) return;
            }
            bool open = _enchant.gameObject.activeInHierarchy;
            // Runs while open and once more on the first pass after closing, which puts alpha back
            // to 1 and re-enables raycasts.
            if (open || _enchantUp)
            {
                _enchantUp = open;
                float alpha = open ? 0f : 1f;
                foreach (Transform child in gui.m_crafting)
                {
                    if (Array.IndexOf(EnchantHides, child.name) < 0) continue;
                    CanvasGroup cg = child.GetComponent<CanvasGroup>();
                    if (cg == null)
                    {
                        // A child without a CanvasGroup was never hidden, so nothing is added when
                        // restoring.
                        if (!open) continue;
                        cg = child.gameObject.AddComponent<CanvasGroup>();
                    }
                    if (cg.alpha != alpha)
                    {
                        cg.alpha = alpha;
                        cg.blocksRaycasts = !open;
                    }
                }
            }
            if (!open) return;
            ThemeData th = Plugin.Instance.ThemeData;
            // The top inset leaves the panel header visible: 38 units in compact mode, 92
            // otherwise.
            float top = Cfg.Compact ? 38f : 92f;
            if (_enchant.anchorMin != Vector2.zero || _enchant.anchorMax != Vector2.one || _enchant.offsetMax != new Vector2(-2f, -top) || _enchant.offsetMin != new Vector2(2f, 2f))
            {
                _enchant.anchorMin = Vector2.zero;
                _enchant.anchorMax = Vector2.one;
                _enchant.offsetMin = new Vector2(2f, 2f);
                _enchant.offsetMax = new Vector2(-2f, -top);
            }
            // Keeping the window last among its siblings draws it above the faded controls.
            if (_enchant.GetSiblingIndex() != _enchant.parent.childCount - 1) _enchant.SetAsLastSibling();
            Image bg = _enchant.Find("Bg")?.GetComponent<Image>();
            if (bg != null && bg.color.a != 0f) bg.color = new Color(0f, 0f, 0f, 0f);
            EnchantLayout(th);
            _enchant.GetComponentsInChildren<Graphic>(false, _g);
            foreach (Graphic q in _g)
            {
                if (!(q is TMP_Text tx)) continue;
                Transform face = tx.transform.parent;
                // Texts inside an "elrivia-face" belong to themed buttons; their colours follow
                // the button's interactable state.
                if (face != null && face.name == "elrivia-face")
                {
                    Button btn = face.parent != null ? face.parent.GetComponent<Button>() : null;
                    if (btn == null) continue;
                    TMP_Text source = null;
                    foreach (Transform child in btn.transform)
                        if (child.name == "Text") { source = child.GetComponent<TMP_Text>(); break; }
                    // Buttons directly under the enchant window are main buttons and are lit when
                    // interactable; nested buttons are lit when not interactable.
                    bool main = btn.transform.parent == _enchant;
                    bool lit = main ? btn.interactable : !btn.interactable;
                    // The face text copies the button's "Text" child, so the label stays in step
                    // with the game's caption.
                    if (source != null && tx.text != source.text) tx.text = source.text;
                    Color fill = lit ? Theme.C(main ? th.accent : th.accentSoft) : Theme.C(th.raised2);
                    Image img = face.GetComponent<Image>();
                    if (img != null && img.color != fill) img.color = fill;
                    if (img != null && img.sprite == null) { img.sprite = Kit.Rounded(8); img.type = Image.Type.Sliced; }
                    TMP_FontAsset font = main ? Fonts.Bold : Fonts.Medium;
                    if (font != null && tx.font != font) tx.font = font;
                    Color ink = lit ? (main ? new Color(0.02f, 0.08f, 0.05f) : Color.white) : Theme.C(th.dim);
                    if (tx.color != ink) tx.color = ink;
                    if (!main && tx.fontSize > 12f) tx.fontSize = 12f;
                    if (main)
                    {
                        if (tx.enableAutoSizing) tx.enableAutoSizing = false;
                        if (tx.fontSize != 15f) tx.fontSize = 15f;
                    }
                    else
                    {
                        if (tx.fontSize != 12f) tx.fontSize = 12f;
                        if (tx.alignment != TextAlignmentOptions.Center)
                        {
                            tx.alignment = TextAlignmentOptions.Center;
                            Kit.Fill(tx.rectTransform, 0f);
                        }
                        if (tx.textWrappingMode != TextWrappingModes.NoWrap) tx.textWrappingMode = TextWrappingModes.NoWrap;
                    }
                }
                else
                {
                    // Other texts get the bold font from size 15 up and the medium font below;
                    // texts already in the mono font keep it.
                    TMP_FontAsset font = tx.fontSize >= 15f ? Fonts.Bold : Fonts.Medium;
                    if (font != null && tx.font != font && tx.font != Fonts.Mono) tx.font = font;
                }
            }
        }

        /// <summary>
        /// Places r from the parent's top-left corner, with y measured downward, at the given size
        /// and uniform scale. Writes happen only when a value is off by more than a small
        /// tolerance, so unchanged frames do not dirty the layout.
        /// </summary>
        static void Put(RectTransform r, float x, float y, float w, float h, float scale = 1f)
        {
            if (r == null) return;
            Vector2 topLeft = new Vector2(0f, 1f);
            if (r.anchorMin != topLeft || r.anchorMax != topLeft || r.pivot != topLeft)
                r.anchorMin = r.anchorMax = r.pivot = topLeft;
            Vector2 pos = new Vector2(x, -y);
            if ((r.anchoredPosition - pos).sqrMagnitude > 0.01f) r.anchoredPosition = pos;
            Vector2 size = new Vector2(w, h);
            if ((r.sizeDelta - size).sqrMagnitude > 0.01f) r.sizeDelta = size;
            if (Mathf.Abs(r.localScale.x - scale) > 0.001f) r.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>
        /// Lays out the enchant window's contents in fixed positions from its top-left. From left
        /// to right come the item cell, the two cost slots and the "Why" text, with the anvil
        /// button on the right. Below them are the wrapped type chips, and the list fills the rest.
        /// </summary>
        static void EnchantLayout(ThemeData th)
        {
            float width = _enchant.rect.width;
            float height = _enchant.rect.height;
            RectTransform frame = _enchant.Find("Frame") as RectTransform;
            if (frame == null) return;
            Image frameImage = frame.GetComponent<Image>();
            if (frameImage != null && frameImage.enabled) frameImage.enabled = false;
            Put(frame, 0f, 0f, width, height);
            foreach (string old in new[] { "elrivia-ench-kinds", "elrivia-ench-line" })
            {
                Transform stale = _enchant.Find(old);
                // Destroy is deferred to the end of the frame, so these nodes can still be found
                // during this pass.
                if (stale != null) UnityEngine.Object.Destroy(stale.gameObject);
            }
            Put(_enchant.Find("PT_EnchantCell") as RectTransform, 12f, 10f, 64f, 64f, 0.9f);
            Put(_enchant.Find("PT_EnchantCost0") as RectTransform, 80f, 16f, 64f, 64f, 0.72f);
            Put(_enchant.Find("PT_EnchantCost1") as RectTransform, 132f, 16f, 64f, 64f, 0.72f);
            foreach (Transform child in _enchant)
            {
                if (child.name == "PT_AnvilButton")
                {
                    Put((RectTransform)child, width - 12f - 150f, 22f, 150f, 34f);
                    break;
                }
            }
            RectTransform why = _enchant.Find("Why") as RectTransform;
            if (why != null)
            {
                // The "Why" text spans from x 188 to 12 units short of the anvil button: for a
                // width of 600 it is 238 wide and ends at 426, and the button starts at 438.
                Put(why, 188f, 18f, width - 188f - 150f - 24f, 44f);
                TMP_Text whyText = why.GetComponent<TMP_Text>();
                if (whyText != null)
                {
                    if (whyText.alignment != TextAlignmentOptions.MidlineLeft) whyText.alignment = TextAlignmentOptions.MidlineLeft;
                    if (whyText.textWrappingMode != TextWrappingModes.Normal) whyText.textWrappingMode = TextWrappingModes.Normal;
                }
            }
            float top = 78f;
            RectTransform types = frame.Find("Types") as RectTransform;
            if (types != null)
            {
                float x = 0f;
                float y = 0f;
                float room = width - 24f;
                // Flows visible chips left to right and wraps to a new 26-unit row when a chip
                // would pass the room. With a room of 300 and widths 120, 120 and 80, the third
                // chip would end at 328, so it starts a second row at y 26.
                for (int n = 0; n < types.childCount; n++)
                {
                    RectTransform chip = types.GetChild(n) as RectTransform;
                    if (chip == null || !chip.gameObject.activeSelf) continue;
                    TMP_Text label = chip.Find("elrivia-face/T")?.GetComponent<TMP_Text>();
                    // Chip width is the label width plus 16, at least 40; a chip without a label
                    // counts its label as 50.
                    float w = Mathf.Max(40f, (label != null ? Kit.W(label) : 50f) + 16f);
                    // The x > 0 check keeps a chip wider than the room on its own row instead of
                    // producing an empty row.
                    if (x > 0f && x + w > room)
                    {
                        x = 0f;
                        y += 26f;
                    }
                    Put(chip, x, y, w, 22f);
                    x += w + 4f;
                }
                Put(types, 12f, top, room, y + 22f);
                // Moves the list below the chips: two rows give a types height of 48, so the list
                // starts at 78 + 48 + 10 = 136.
                top += y + 22f + 10f;
            }
            RectTransform list = frame.Find("List") as RectTransform;
            Put(list, 8f, top, width - 16f, height - top - 6f);
            if (list == null) return;
            ScrollRect sr = list.GetComponent<ScrollRect>();
            if (sr != null && sr.scrollSensitivity != Kit.ScrollSpeed) sr.scrollSensitivity = Kit.ScrollSpeed;
            // The scrollbar is created once, and only when the list has a ScrollRect.
            if (sr != null && list.Find("elrivia-bar") == null)
            {
                RectTransform bar = Kit.Node(list, "elrivia-bar");
                bar.anchorMin = new Vector2(1f, 0f);
                bar.anchorMax = Vector2.one;
                bar.pivot = new Vector2(1f, 0.5f);
                bar.sizeDelta = new Vector2(4f, -8f);
                bar.anchoredPosition = new Vector2(-1f, 0f);
                Image handle = Kit.Panel(bar, "Handle", Theme.C(th.line2), 2f);
                Kit.Fill(handle.rectTransform, 0f);
                Scrollbar sb = bar.gameObject.AddComponent<Scrollbar>();
                sb.direction = Scrollbar.Direction.BottomToTop;
                sb.handleRect = handle.rectTransform;
                sb.targetGraphic = handle;
                sr.verticalScrollbar = sb;
                sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            }
            RectTransform viewport = list.Find("Viewport") as RectTransform;
            // Narrows the viewport by 10 units on the right, so rows do not run under the 4-unit
            // scrollbar.
            if (viewport != null && viewport.offsetMax.x != -10f) viewport.offsetMax = new Vector2(-10f, viewport.offsetMax.y);
            foreach (TMP_Text row in list.GetComponentsInChildren<TMP_Text>(false))
            {
                if (row.name != "name") continue;
                // Row styling is applied only when size or wrapping differ, so the font and other
                // settings are written once per row rather than every frame.
                if (row.fontSize != 13.5f || row.textWrappingMode != TextWrappingModes.NoWrap)
                {
                    row.fontSize = 13.5f;
                    if (Fonts.Medium != null) row.font = Fonts.Medium;
                    row.textWrappingMode = TextWrappingModes.NoWrap;
                    row.overflowMode = TextOverflowModes.Ellipsis;
                    row.lineSpacing = 0f;
                    row.alignment = TextAlignmentOptions.MidlineLeft;
                }
            }
        }

        /// <summary>
        /// Per-frame entry point that does nothing unless Pov.Drives is set. It resolves the
        /// loot-filter window once and updates the radius button and enchant window on every call.
        /// It restyles the loot-filter window at most every 0.05 s while that window is active.
        /// </summary>
        internal static void Tick()
        {
            if (!Pov.Drives) return;
            if (!_asked)
            {
                _asked = true;
                Type t = Chainloader.PluginInfos["treextr.pathofvalheiman"].Instance.GetType().Assembly
                    .GetType("PassiveTree.UI.LootFilterWindow");
                _inst = t == null ? null : AccessTools.Field(t, "Instance");
            }
            Radius();
            Enchant();
            Component w = _inst?.GetValue(null) as Component;
            if (w == null || !w.gameObject.activeInHierarchy)
            {
                // Lit flags are dropped while the window is closed, so Two decides afresh when it
                // reopens.
                if (_hot.Count > 0) _hot.Clear();
                return;
            }
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.05f;
            ThemeData th = Plugin.Instance.ThemeData;
            Color paper = Theme.C(th.glass);
            // Forces the panel colour to at least 0.97 alpha, so the window stays nearly opaque
            // whatever the theme's glass alpha is.
            paper.a = Mathf.Max(paper.a, 0.97f);
            foreach (ScrollRect sr in w.GetComponentsInChildren<ScrollRect>(true))
                if (sr.scrollSensitivity != Kit.ScrollSpeed) sr.scrollSensitivity = Kit.ScrollSpeed;
            foreach (ScrollRect sr in w.GetComponentsInChildren<ScrollRect>(false))
            {
                // An EventTrigger takes scroll events that would otherwise reach the enclosing
                // ScrollRect. A Scroll entry is added to each one that lacks it and forwards the
                // event to that ScrollRect. The Exists check stops a second entry on later passes.
                foreach (EventTrigger et in sr.GetComponentsInChildren<EventTrigger>(false))
                {
                    if (et.triggers.Exists(e => e.eventID == EventTriggerType.Scroll)) continue;
                    EventTrigger.Entry hook = new EventTrigger.Entry { eventID = EventTriggerType.Scroll };
                    hook.callback.AddListener((BaseEventData d) =>
                    {
                        // The null check covers a ScrollRect destroyed after the listener was
                        // added.
                        if (sr != null && d is PointerEventData pe) sr.OnScroll(pe);
                    });
                    et.triggers.Add(hook);
                }
            }
            w.GetComponentsInChildren<Graphic>(false, _g);
            foreach (Graphic q in _g)
            {
                string n = q.name;
                if (q is TMP_Text tx)
                {
                    bool big = n == "Title";
                    bool dim = n == "Note" || n == "Status";
                    TMP_FontAsset f = big ? Fonts.Bold : Fonts.Medium;
                    if (f != null && tx.font != f) tx.font = f;
                    // "Note" and "Status" texts use the mute colour, "Glyph", "None" and "Plus"
                    // use the dim colour, and all other texts are white.
                    Color want = dim ? Theme.C(th.mute) : (n == "Glyph" || n == "None" || n == "Plus") ? Theme.C(th.dim) : Color.white;
                    if (tx.color != want) tx.color = want;
                    continue;
                }
                if (!(q is Image i)) continue;
                switch (n)
                {
                    // Decorative header and shadow images are disabled and left unstyled.
                    case "SurfaceShadow": case "HeaderMiddle": case "HeaderLeft": case "HeaderRight": case "Clasp":
                        if (i.enabled) i.enabled = false;
                        continue;
                    case "Window": Set(i, Kit.Rounded(14), paper); continue;
                    case "Body": if (i.enabled) i.enabled = false; continue;
                    case "Picker": Set(i, Kit.Rounded(12), paper); continue;
                    case "Close": Set(i, Kit.Icon("x"), Theme.C(th.dim), Image.Type.Simple); continue;
                    case "Volume": case "Search": Set(i, Kit.Rounded(5), Theme.C(th.raised2)); continue;
                    case "Fill": Set(i, Kit.Rounded(5), Theme.C(th.accent)); continue;
                    case "Knob": Set(i, Kit.Circle(), Color.white, Image.Type.Simple); continue;
                    case "NoDrop": case "FilterOn": Set(i, Kit.Rounded(5), Theme.C(th.raised2)); continue;
                    case "Tick": Set(i, Kit.Icon("check"), Theme.C(th.accent), Image.Type.Simple); continue;
                    case "Mark": case "Play": case "Cell": Two(i, Kit.Rounded(8), Theme.C(th.raised2), Theme.C(th.line2)); continue;
                }
                // Images whose names start with "Group" and that no case above matched get the
                // raised panel style.
                if (n.StartsWith("Group"))
                    Set(i, Kit.Rounded(10), Theme.C(th.raised));
            }
        }
        /// <summary>
        /// Applies a sprite with its image type and a colour; the type changes only together with a
        /// new sprite.
        /// </summary>
        static void Set(Image i, Sprite s, Color c, Image.Type type = Image.Type.Sliced)
        { if (i.sprite != s) { i.sprite = s; i.type = type; } if (i.color != c) i.color = c; }
        /// <summary>
        /// For two-state images: any colour that is neither idle nor lit counts as lit when its
        /// grayscale is above 0.27. A stored flag then keeps the image at idle or lit, so a
        /// grayscale of 0.5 switches the image to its lit colour. Once the image shows idle or lit,
        /// its flag stays the same until the window closes.
        /// </summary>
        static void Two(Image i, Sprite s, Color idle, Color lit)
        { if (i.sprite != s) { i.sprite = s; i.type = Image.Type.Sliced; } if (i.color != idle && i.color != lit) _hot[i] = i.color.grayscale > 0.27f; Color want = _hot.TryGetValue(i, out bool b) && b ? lit : idle; if (i.color != want) i.color = want; }
    }
}
