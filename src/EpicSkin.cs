using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    /// <summary>
    /// Themed look on EpicLoot's enchanting table and the trader panels: dim the screen behind the
    /// table, re-colour its panels, buttons and tabs, and swap its fonts. Re-applied on a short
    /// interval while the table is open; Restore puts everything back.
    /// </summary>
    internal static class EpicSkin
    {
        // The table's UI type is looked up once by name.
        private static bool _tableLooked;

        private static Type _tableUi;

        private static Type _stcType;

        private static bool _stcLooked;

        private static float _next;

        private static GameObject _dim;

        private static GameObject _panel;

        // The small map is hidden while the table is open and put back by the player's map mode after.
        private static bool _mapOff;

        private static void SmallMap(bool tableOpen)
        {
            Minimap map = Minimap.instance;
            // With no map there is nothing to restore, so the flag is dropped.
            if (map == null || map.m_smallRoot == null) { _mapOff = false; return; }
            // _mapOff is set only when this code actually hid the map. A small map the player had
            // already closed therefore stays closed afterwards.
            if (tableOpen && map.m_smallRoot.activeSelf) { map.m_smallRoot.SetActive(false); _mapOff = true; }
            else if (!tableOpen && _mapOff)
            {
                _mapOff = false;
                // Reshown only if the player's current map mode is Small, not simply switched back
                // on.
                map.m_smallRoot.SetActive(map.m_mode == Minimap.MapMode.Small);
            }
        }

        internal static void Tick()
        {
            if (!Epic.On) return;
            // The open state follows the panel recorded when the dim was created. Until the table
            // has been skinned once, _panel is null, so the dim stays off and the map is never
            // hidden.
            bool open = _panel != null && _panel.activeInHierarchy;
            if (_dim != null && _dim.activeSelf != open) _dim.SetActive(open);
            SmallMap(open);
            Dock();
            TextsDialogLook();
            PaintTabs();

            // Only the cheap per-frame work (dim, small map, docking, text dialog, tab colours)
            // runs above this line. The table lookup and full restyle run at most every 0.4
            // seconds of unscaled time, so they keep running while the game is paused.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.4f;

            // The type lookup runs only once, even when it fails. A null type then skips all table
            // work, which leaves only the per-frame parts active.
            if (!_tableLooked) { _tableLooked = true; _tableUi = Types.Find("EpicLoot_UnityLib.EnchantingTableUI"); }
            Component ui = _tableUi != null ? Traverse.Create(_tableUi).Property("instance").GetValue() as Component : null;
            Transform panel = ui != null ? ui.transform.Find("Panel") : null;
            if (panel == null || !panel.gameObject.activeInHierarchy) return;

            Skin(ui.transform);
            Center(panel.Find("Tabs"));

            if (_dim == null)
            {
                Image dim = Kit.Img(panel.parent, "elrivia-dim", null, new Color(0f, 0f, 0f, 0.55f));
                dim.raycastTarget = false;
                // fill the canvas, or the anchored corner draws it as a box
                dim.rectTransform.anchorMin = Vector2.zero;
                dim.rectTransform.anchorMax = Vector2.one;
                dim.rectTransform.offsetMin = dim.rectTransform.offsetMax = Vector2.zero;
                dim.transform.SetSiblingIndex(panel.GetSiblingIndex()); // dims without taking the panel down
                dim.gameObject.AddComponent<SkinMark>().Own = true;
                _dim = dim.gameObject;
                _panel = panel.gameObject;
            }
        }

        private static void TextsDialogLook()
        {
            TextsDialog dialog = InventoryGui.instance != null ? InventoryGui.instance.m_textsDialog : null;
            // Re-checked every 0.3 seconds while the dialog is open, to catch rows added since the
            // last pass.
            if (dialog == null || !dialog.gameObject.activeInHierarchy || Time.unscaledTime < _nextTexts) return;
            _nextTexts = Time.unscaledTime + 0.3f;
            // Images already marked are skipped.
            ThemeData t = Plugin.Instance.ThemeData;
            foreach (Image i in dialog.GetComponentsInChildren<Image>(true))
            {
                if (i.GetComponent<SkinMark>() != null) continue;
                // Only the images named here are themed. Everything else in the dialog is left
                // untouched and unmarked.
                Color? c = i.name == "selected" ? new Color(Theme.C(t.accent).r, Theme.C(t.accent).g, Theme.C(t.accent).b, 0.22f)
                    : i.name == "darken" ? new Color(0f, 0f, 0f, 0.6f)
                    : i.name == "bkg" && i.transform.parent != null && i.transform.parent.name == "Texts_frame"
                        ? new Color(Theme.C(t.glass).r, Theme.C(t.glass).g, Theme.C(t.glass).b, 0.97f)
                        : (Color?)null;
                if (c == null) continue;
                SkinMark m = i.gameObject.AddComponent<SkinMark>();
                m.Sprite = i.sprite;
                // The default material is recorded as null, so Restore assigns null and the image
                // falls back to its default.
                m.Mat = i.material == i.defaultMaterial ? null : i.material;
                m.Type = i.type;
                m.Color = i.color;
                // Only "selected" gets a new sprite; the others are recoloured, so Restore gives
                // back just their colour.
                m.Scrim = i.name != "selected";
                if (i.name == "selected") { i.sprite = Kit.Rounded(8); i.type = Image.Type.Sliced; }
                i.color = c.Value;
            }
            foreach (TMP_Text t2 in dialog.GetComponentsInChildren<TMP_Text>(true))
            {
                // Only skill-name labels larger than 15 are resized. After this pass they are 14,
                // so they are not matched again.
                if (t2.name != "name" || t2.fontSize <= 15f || t2.transform.parent == null || !t2.transform.parent.name.StartsWith("SkillElement")) continue;
                SkinMark m = t2.GetComponent<SkinMark>() ?? t2.gameObject.AddComponent<SkinMark>();
                // The first recorded size is kept, so the 14 set below is never saved as the
                // original.
                if (m.Size == 0f) { m.Size = t2.fontSize; m.Font = t2.font; m.TextColor = t2.color; }
                t2.enableAutoSizing = false;
                t2.fontSize = 14f;
            }
        }

        /// <summary>The open merchant or temper panel, or null.</summary>
        internal static Transform TraderPanel()
        {
            StoreGui store = StoreGui.instance;
            if (!Epic.On || store == null || !StoreGui.IsVisible()) return null;
            foreach (string name in new[] { "MerchantPanel", "TemperPanel" })
            {
                Transform panel = store.transform.Find(name);
                if (panel != null && panel.gameObject.activeInHierarchy) return panel;
            }
            return null;
        }

        // The trader panel's left edge is the window's right edge + 12.
        private static readonly Vector3[] _wc = new Vector3[4];

        private static readonly Vector3[] _pc = new Vector3[4];

        private static float _nextTrader;

        private static void Dock()
        {
            RectTransform panel = TraderPanel() as RectTransform;
            RectTransform win = StoreWindow.Win;
            if (panel == null || win == null) { return; }
            win.GetWorldCorners(_wc);
            panel.GetWorldCorners(_pc);
            // Screens too narrow for the pair shrink the panel to fit.
            float gap = 12f * win.lossyScale.x;
            float left = _wc[2].x + gap;
            float room = Screen.width - 8f - left;
            float pw = _pc[2].x - _pc[0].x;
            // Shrinks only when the panel overflows by more than a pixel and there is positive
            // room. Example: room 400, width 500 gives a scale of 0.8. The 1-pixel slack keeps
            // rounding from shrinking it again every frame. Corners are re-read because the
            // offsets below use the new size.
            if (pw > room + 1f && room > 0f) { panel.localScale *= room / pw; panel.GetWorldCorners(_pc); }
            float dx = left - _pc[0].x;
            float dy = _wc[1].y - _pc[1].y; // wrapper top == window top
            // The half-pixel threshold avoids writing the position every frame once docked.
            if (Mathf.Abs(dx) > 0.5f || Mathf.Abs(dy) > 0.5f) panel.position += new Vector3(dx, dy, 0f);
            if (Time.unscaledTime >= _nextTrader)
            {
                _nextTrader = Time.unscaledTime + 0.4f;
                Skin(panel);
            }
        }

        // Paint every claimed button each frame: an interactable one keeps its recorded colour, a
        // non-interactable tab gets the raised tone tinted toward the accent, any other disabled
        // one is dimmed.
        private static readonly System.Collections.Generic.List<(Selectable b, Image g, Color recorded)> _tabs = new System.Collections.Generic.List<(Selectable, Image, Color)>();

        private static void PaintTabs()
        {
            if (_tabs.Count == 0) return;
            Color act = Color.Lerp(Theme.C(Plugin.Instance.ThemeData.raised), Theme.C(Plugin.Instance.ThemeData.accent), 0.22f);
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = _tabs.Count - 1; i >= 0; i--)
            {
                var (b, g, recorded) = _tabs[i];
                // Destroyed Unity objects compare equal to null, so entries for destroyed buttons
                // are dropped here.
                if (b == null || g == null) { _tabs.RemoveAt(i); continue; }
                if (!b.isActiveAndEnabled) continue;
                // "recorded" is the graphic's colour captured at claim time, which is after the
                // theme colour was applied.
                Color want = b.IsInteractable() ? recorded : Tab(b.transform) ? act : new Color(recorded.r, recorded.g, recorded.b, recorded.a * 0.4f);
                if (g.color != want) g.color = want;
                if (g.overrideSprite != g.sprite) g.overrideSprite = null; // no override sprite over our fill
            }
        }

        // Centre the table's tabs with a tighter spacing, recording the original layout once.
        private static void Center(Transform tabs)
        {
            VerticalLayoutGroup g = tabs != null ? tabs.GetComponent<VerticalLayoutGroup>() : null;
            SkinMark m = tabs != null ? tabs.GetComponent<SkinMark>() : null;
            // Needs the Tabs object to carry a mark already, and runs once, so the original layout
            // is recorded only once.
            if (g == null || m == null || m.Lay) return;
            m.Lay = true;
            m.Pad = new RectOffset(g.padding.left, g.padding.right, g.padding.top, g.padding.bottom);
            m.Align = g.childAlignment;
            m.Spacing = g.spacing;
            g.padding = new RectOffset(0, 0, 0, 0);
            g.childAlignment = TextAnchor.MiddleCenter;
            g.spacing = 10f;
        }

        private static readonly System.Collections.Generic.List<Image> _imgs = new System.Collections.Generic.List<Image>();

        private static readonly System.Collections.Generic.List<TMP_Text> _txts = new System.Collections.Generic.List<TMP_Text>();

        private static readonly System.Collections.Generic.List<Selectable> _btns = new System.Collections.Generic.List<Selectable>();

        internal static void Skin(Transform root)
        {
            ThemeData t = Plugin.Instance.ThemeData;
            // The shared lists are reused to avoid allocations on each pass. Unity empties a list
            // before filling it, and they are cleared afterwards so no references outlive the
            // pass.
            root.GetComponentsInChildren(true, _imgs);
            foreach (Image i in _imgs) Style(i, t);
            root.GetComponentsInChildren(true, _txts);
            foreach (TMP_Text x in _txts)
            {
                Style(x, t);
                // The stack total lies on the icon itself; it rides a chip behind so it
                // stays legible on any icon.
                if (x.name == "TotalQuantity") Chip(x);
            }
            // Buttons are styled after images, because a button is only claimed when its graphic
            // already carries a mark.
            root.GetComponentsInChildren(true, _btns);
            foreach (Selectable b in _btns) Style(b, t);
            _imgs.Clear();
            _txts.Clear();
            _btns.Clear();
        }

        private static readonly HarmonyLib.AccessTools.FieldRef<ButtonImageColor, Color> BicDefault
            = HarmonyLib.AccessTools.FieldRefAccess<ButtonImageColor, Color>("m_defaultColor");

        // What an image should look like, decided by its sprite name; null leaves it alone.
        private static (Sprite, Color)? Look(Image i, ThemeData t)
        {
            string sp = i.sprite != null ? i.sprite.name : null;
            // A scrollbar's handle becomes a rounded bar in the line colour.
            if (i.name == "Handle" && i.transform.parent != null && i.GetComponentInParent<Scrollbar>() != null)
                return (Kit.Rounded(6), Theme.C(t.line2));
            if (i.name == "Selected" && (sp == "item_background" || sp == "GenericItemBg"))
            {
                Color a = Theme.C(t.accent);
                return (Kit.Rounded(8), new Color(a.r, a.g, a.b, 0.12f));
            }

            switch (sp)
            {
                // The check mark keeps its own sprite, tinted with the accent.
                case "CheckMark": return (i.sprite, Theme.C(t.accent));
                case "woodpanel_large": case "woodpanel_512x512": case "crafting_panel_bkg":
                case "woodpanel_crafting_240":
                {
                    Color g = Theme.C(t.glass);
                    return (Kit.Rounded(14), new Color(g.r, g.g, g.b, 0.97f));
                }
                // Only a "Background" sprite that sits on a scrollbar is matched. Other
                // backgrounds fall through to default.
                case "Background" when i.GetComponent<Scrollbar>() != null:
                    return (Kit.Rounded(8), new Color(0f, 0f, 0f, 0.35f));
                case "TabBackground":
                    return (Kit.Rounded(10), new Color(0f, 0f, 0f, 0f)); // PaintTabs paints the selected tab
                case "button":
                    return (Kit.Rounded(8), Theme.C(t.raised));
                case "item_background": case "GenericItemBg":
                {
                    Color c = i.color;
                    // A near-white slot becomes the raised tone. A dark one (no channel at 0.4 or
                    // above) becomes 35% black. Any other keeps its hue at 0.35 alpha, so (0.5,
                    // 0.2, 0.1) becomes (0.5, 0.2, 0.1, 0.35).
                    bool b = c.r > 0.95f && c.g > 0.95f && c.b > 0.95f;
                    bool dark = Mathf.Max(c.r, Mathf.Max(c.g, c.b)) < 0.4f;
                    return (Kit.Rounded(8), b ? Theme.C(t.raised) : dark ? new Color(0f, 0f, 0f, 0.35f) : new Color(c.r, c.g, c.b, 0.35f));
                }
                default: return null;
            }
        }

        // First pass records how to restore; a marked image is never recorded again, or our own
        // tint would be saved as the original.
        private static void Style(Image i, ThemeData t)
        {
            SkinMark m = i.GetComponent<SkinMark>();
            // A marked image whose sprite equals the recorded original had its sprite put back by
            // the game. Look it up again and re-theme it. Otherwise our sprite is still in place
            // and nothing is redone.
            if (m != null) { if (i.sprite == m.Sprite) Redo(i, m, t); return; }
            (Sprite, Color)? want = Look(i, t);
            if (want == null) return;
            m = i.gameObject.AddComponent<SkinMark>();
            m.Sprite = i.sprite;
            m.Mat = i.material == i.defaultMaterial ? null : i.material;
            m.Type = i.type;
            m.Color = i.color;
            ButtonImageColor bic = i.GetComponent<ButtonImageColor>();
            if (bic != null && bic.m_image == i)
            {
                m.Bic = true; m.BicDefault = BicDefault(bic); m.BicDisabled = bic.m_disabledColor;
            }
            Apply(i, want.Value, bic != null && bic.m_image == i ? bic : null, t);
        }

        // The original sprite came back: look again as the original and reapply.
        private static void Redo(Image i, SkinMark m, ThemeData t)
        {
            Sprite orig = i.sprite;
            // Look keys on the sprite name, so the probe has to see the recorded sprite.
            i.sprite = m.Sprite; // probe as the original, without touching the mark
            (Sprite, Color)? want = Look(i, t);
            i.sprite = orig;
            if (want != null) Apply(i, want.Value, m.Bic ? i.GetComponent<ButtonImageColor>() : null, t);
        }

        private static void Apply(Image i, (Sprite s, Color c) look, ButtonImageColor bic, ThemeData t)
        {
            bool same = i.sprite == look.s;
            i.sprite = look.s;
            i.material = null;
            // The image type changes only when the sprite does, so a sprite kept as is (the check
            // mark) keeps its own type.
            if (!same) i.type = Image.Type.Sliced;
            i.color = look.c;
            if (bic != null)
            {
                // Written through the field reference so the component's own colour logic uses the
                // themed colour rather than the vanilla one.
                BicDefault(bic) = look.c;
                Color r = Theme.C(t.raised);
                bic.m_disabledColor = Tab(i.transform) ? Theme.C(t.accentSoft) : new Color(r.r, r.g, r.b, 0.45f);
            }
        }

        private static bool Orange(Color c)
        {
            // Example: (1.0, 0.6, 0.2) counts as orange. (1.0, 0.9, 0.2) does not, because green
            // must stay below 0.8.
            return c.r > 0.85f && c.g > 0.45f && c.g < 0.8f && c.b < 0.4f;
        }

        // A tab is a direct child of the "Tabs" list.
        private static bool Tab(Transform tr) { return tr.parent != null && tr.parent.name == "Tabs"; }

        private static void Style(Selectable b, ThemeData t)
        {
            // Only Image graphics are handled, and all the other styling keys on that image's
            // mark.
            if (!(b.targetGraphic is Image gfx)) return;
            SkinMark m = gfx.GetComponent<SkinMark>();
            // Only buttons whose graphic we already restyled are claimed, and only once.
            if (m == null || m.Btn) return;
            m.Btn = true;
            // The tab list holds every claimed button, not only tabs, and PaintTabs repaints them
            // all each frame.
            _tabs.Add((b, gfx, gfx.color));
            m.Trans = b.transition;
            m.Colors = b.colors;
            m.Sprites = b.spriteState;
            // Switched to a colour tint so the game's sprite swaps do not replace the themed fill.
            b.transition = Selectable.Transition.ColorTint;
            gfx.overrideSprite = null;
            ColorBlock cb = ColorBlock.defaultColorBlock;
            cb.normalColor = new Color(0.82f, 0.82f, 0.82f);
            cb.highlightedColor = Color.white;
            cb.selectedColor = new Color(0.82f, 0.82f, 0.82f);
            cb.pressedColor = new Color(0.7f, 0.7f, 0.7f);
            cb.disabledColor = Color.white; // multiplies the tab's recoloured disabled art
            cb.fadeDuration = 0.08f;
            b.colors = cb;
            bool tab = Tab(b.transform);
            ButtonTextColor btc = b.GetComponent<ButtonTextColor>();
            if (btc != null)
            {
                m.BtcDisabled = btc.m_disabledColor;
                // Orange in the default or mesh colour becomes the accent; the rest keep their palette.
                m.BtcDefaultWas = BtcDefault(btc);
                btc.m_disabledColor = tab ? Theme.C(t.accent) : Theme.C(t.mute);
                m.BtcMeshWas = BtcMesh(btc);
                if (Orange(m.BtcDefaultWas)) BtcDefault(btc) = Theme.C(t.accent);
                if (Orange(m.BtcMeshWas)) BtcMesh(btc) = Theme.C(t.accent);
            }
            // An icon beside the label gets the same disabled colour as the text.
            foreach (ButtonImageColor ic in b.GetComponents<ButtonImageColor>())
                if (ic.m_image != null && ic.m_image != gfx)
                {
                    m.IconBic = ic; m.IconDisabled = ic.m_disabledColor;
                    ic.m_disabledColor = tab ? Theme.C(t.accent) : Theme.C(t.mute);
                }
            // EpicLoot's own text colour component, found by name once.
            if (!_stcLooked) { _stcLooked = true; _stcType = Types.Find("EpicLoot_UnityLib.SelectableTextColor"); }
            Component stc = _stcType != null ? b.GetComponent(_stcType) : null;
            // The component's private fields are read and written by name through Traverse,
            // because its type is only known at runtime.
            if (stc != null)
            {
                HarmonyLib.Traverse tr = HarmonyLib.Traverse.Create(stc);
                m.Stc = stc;
                m.StcDefault = tr.Field("_defaultColor").GetValue<Color>();
                m.StcDisabled = tr.Field("DisabledColor").GetValue<Color>();
                if (Orange(m.StcDefault)) tr.Field("_defaultColor").SetValue(Theme.C(t.accent));
                tr.Field("DisabledColor").SetValue(Theme.C(t.mute));
            }
            // Tab labels get a fixed size without auto-sizing.
            if (tab) foreach (TMP_Text lt in b.GetComponentsInChildren<TMP_Text>(true))
            {
                // The label may already carry a mark from the text pass. Its font and colour are
                // filled in only if still empty, so the vanilla values are kept.
                SkinMark lm = lt.GetComponent<SkinMark>() ?? lt.gameObject.AddComponent<SkinMark>();
                // A size of 0 means no size has been recorded yet. Only the first, original size
                // is kept.
                if (lm.Size == 0f)
                {
                    lm.Size = lt.fontSize;
                    if (lm.Font == null) { lm.Font = lt.font; lm.TextColor = lt.color; }
                }
                lt.enableAutoSizing = false;
                lt.fontSize = 11f;
            }
        }

        private static void Style(TMP_Text x, ThemeData t)
        {
            string f = x.font != null ? x.font.name : "";
            bool norse = f.StartsWith("Valheim-Norsebold");
            TMP_FontAsset want = norse ? Fonts.Norse : (x.font == null || f.Contains("Averia") || f.StartsWith("LiberationSans")) ? Fonts.Medium : null;
            bool orange = Orange(x.color);
            // Fully reconciled already: no mark, nothing to claim.
            if ((want == null || (x.font == want && (!norse || x.color == Theme.C(t.text)))) && !orange) return;
            if (x.GetComponent<SkinMark>() == null) // first restyle: save the vanilla font and colour
            {
                SkinMark m = x.gameObject.AddComponent<SkinMark>();
                // A missing font is recorded as Medium so the mark is non-null and Restore still
                // puts the colour back.
                m.Font = x.font ?? Fonts.Medium;
                m.TextColor = x.color;
            }
            if (want != null) x.font = want;
            // Norse text and orange text off a claimed button take the text colour.
            if (norse || (orange && !OnButton(x))) x.color = Theme.C(t.text);
            // An orange label on a claimed button takes the accent.
            else if (orange) x.color = Theme.C(t.accent);
        }

        private static bool OnButton(TMP_Text x)
        {
            Selectable s = x.GetComponentInParent<Selectable>();
            // A label counts as on a button only if its parent Selectable's graphic carries a
            // mark, meaning it was restyled.
            return s != null && s.targetGraphic is Image g && g.GetComponent<SkinMark>() != null;
        }

        // A dark chip behind the stack count, sized to the text.
        private static void Chip(TMP_Text x)
        {
            Transform p = x.transform.parent;
            if (p == null) return;
            RectTransform bg = p.Find("elrivia-qty") as RectTransform;
            if (bg == null)
            {
                Image img = Kit.Img(p, "elrivia-qty", Kit.Rounded(6), new Color(0f, 0f, 0f, 0.9f));
                bg = img.rectTransform;
                img.type = Image.Type.Sliced;
                bg.gameObject.AddComponent<SkinMark>().Own = true; // no colour job - destroyed on restore
                bg.SetSiblingIndex(x.transform.GetSiblingIndex()); // behind the (translucent) digits
                bg.pivot = bg.anchorMin = bg.anchorMax = new Vector2(.5f, .5f);
            }
            // Hidden while the count is empty.
            Bounds b = x.textBounds;
            // The text bounds have zero width when nothing is rendered, which hides the chip.
            bool show = x.isActiveAndEnabled && !string.IsNullOrEmpty(x.text) && b.size.x > 0f;
            if (bg.gameObject.activeSelf != show) bg.gameObject.SetActive(show);
            if (!show) return;
            bg.position = x.rectTransform.TransformPoint(b.center);
            // The chip is the text plus 14 by 8 of padding, at least 22 by 20. A 10-wide, 12-high
            // count gets a 24 by 20 chip.
            bg.sizeDelta = new Vector2(Mathf.Max(22f, b.size.x + 14f), Mathf.Max(20f, b.size.y + 8f));
        }

        /// <summary>Put the element back exactly as we found it.</summary>
        internal static void Restore()
        {
            // Inactive objects are included so hidden panels are put back too.
            foreach (SkinMark m in UnityEngine.Object.FindObjectsByType<SkinMark>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (m == null) continue;
                // Objects created by the skin are destroyed outright. Destroy is deferred to the
                // end of the frame.
                if (m.Own) { UnityEngine.Object.Destroy(m.gameObject); continue; }
                Image i = m.GetComponent<Image>();
                // A scrim image only had its colour changed, so only the colour goes back.
                if (i != null && m.Scrim) i.color = m.Color;
                if (i != null && m.Sprite != null && !m.Scrim)
                {
                    i.sprite = m.Sprite;
                    i.material = m.Mat;
                    i.type = m.Type;
                    i.color = m.Color;
                    ButtonImageColor bic = i.GetComponent<ButtonImageColor>();
                    if (m.Bic && bic != null) { BicDefault(bic) = m.BicDefault; bic.m_disabledColor = m.BicDisabled; }
                }
                VerticalLayoutGroup g = m.GetComponent<VerticalLayoutGroup>();
                if (g != null && m.Lay) { g.padding = m.Pad; g.childAlignment = m.Align; g.spacing = m.Spacing; }
                Selectable b = m.GetComponent<Selectable>();
                if (m.Stc != null)
                {
                    HarmonyLib.Traverse tr = HarmonyLib.Traverse.Create(m.Stc);
                    tr.Field("_defaultColor").SetValue(m.StcDefault);
                    tr.Field("DisabledColor").SetValue(m.StcDisabled);
                }
                if (b != null && m.Btn)
                {
                    b.transition = m.Trans;
                    b.colors = m.Colors;
                    b.spriteState = m.Sprites;
                    ButtonTextColor btc = b.GetComponent<ButtonTextColor>();
                    if (btc != null) { btc.m_disabledColor = m.BtcDisabled; BtcDefault(btc) = m.BtcDefaultWas; BtcMesh(btc) = m.BtcMeshWas; }
                    if (m.IconBic != null) m.IconBic.m_disabledColor = m.IconDisabled;
                }
                TMP_Text x = m.GetComponent<TMP_Text>();
                if (x != null && m.Font != null) { x.font = m.Font; x.color = m.TextColor; }
                if (x != null && m.Size > 0f) x.fontSize = m.Size;
                // Removing the mark lets a later skin pass record the originals afresh.
                UnityEngine.Object.Destroy(m);
            }
            StoreGui store = StoreGui.instance;
            if (store != null) foreach (string n in new[] { "MerchantPanel", "TemperPanel" })
            {
                Transform p = store.transform.Find(n);
                // Docking only scales these panels down, so their scale returns to one.
                if (p != null) p.localScale = Vector3.one; // undo the docking shrink
            }
            // Puts the small map back before the state is cleared.
            SmallMap(false);
            // Looked up again on the next Tick.
            _tableUi = null;
            _tableLooked = false;
            _tabs.Clear();
            _dim = null;
            _panel = null;
        }

        private static readonly HarmonyLib.AccessTools.FieldRef<ButtonTextColor, Color> BtcDefault
            = HarmonyLib.AccessTools.FieldRefAccess<ButtonTextColor, Color>("m_defaultColor");
        private static readonly HarmonyLib.AccessTools.FieldRef<ButtonTextColor, Color> BtcMesh
            = HarmonyLib.AccessTools.FieldRefAccess<ButtonTextColor, Color>("m_defaultMeshColor");

        private static float _nextTexts;

        /// <summary>What was there before the restyle, so Restore can put it back.</summary>
        internal sealed class SkinMark : MonoBehaviour
        {
            internal Sprite Sprite;
            internal Material Mat;
            internal Image.Type Type;
            internal Color Color;
            internal Color BicDefault;
            internal Color BicDisabled;
            internal bool Bic;
            internal TMP_FontAsset Font;
            internal Color TextColor;
            internal bool Scrim;
            internal float Size;
            internal bool Btn;
            internal Selectable.Transition Trans;
            internal ColorBlock Colors;
            internal SpriteState Sprites;
            internal Color BtcDisabled;
            internal Color BtcDefaultWas;
            internal Color BtcMeshWas;
            internal Color IconDisabled;
            internal ButtonImageColor IconBic;
            internal bool Own;
            internal bool Lay;
            internal Component Stc;
            internal Color StcDefault;
            internal Color StcDisabled;
            internal RectOffset Pad;
            internal TextAnchor Align;
            internal float Spacing;
        }
    }
}
