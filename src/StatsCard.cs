using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace PriteVel
{
    // The inventory lens's own stats. Meta makes you flip into the Menu tab to see resistances; this
    // sits under the bag instead, so survivability is one glance away while you stay on the pack.
    internal sealed class StatsCard
    {
        private readonly RectTransform _root;
        private readonly TextMeshProUGUI _left, _right, _resist;
        private readonly ThemeData _t;
        private string _key;
        private float _next;

        internal const float Needed = 210f;

        private RectTransform _povRows, _povView, _povContent;
        private const float PovMax = 190f;
        /// <summary>
        /// Card height follows whichever layout is live. Effect rows add a 34 header plus 36 per
        /// row of seven, rounded up. Example: povH 100 and 8 effects gives 36+100+14 = 150, plus 34
        /// + (8+6)/7*36 = 106, for 256 in all. With no effects nothing is added.
        /// </summary>
        internal float Height => (_povH > 0 ? 36f + _povH + 14f : Needed) + (_fxCount > 0 ? 34f + (_fxCount + 6) / 7 * 36f : 0f);

        private float _povH;
        private string _povKey;
        private RectTransform _povTabs;

        internal Transform Root => _root;

        internal void Place(bool show, float top)
        {
            // Toggling only on change avoids re-activating the card every call.
            if (_root.gameObject.activeSelf != show) _root.gameObject.SetActive(show);
            if (show) Kit.At(_root, 19f, top, 240f, Height);
        }

        private bool PovTick()
        {
            List<Pov.StatRow> all = Pov.StatRows();
            if (all == null || all.Count == 0)
            {
                _povH = 0f;
                return false;
            }
            // Built on first use: a clipped view for the rows past the break, with a thin bar at its
            // right edge, plus the column above it and the tab strip.
            if (_povRows == null)
            {
                _povView = Kit.Node(_root, "PovView");
                // A see-through Image gives the view a raycast target, so wheel and drag reach the
                // ScrollRect.
                _povView.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
                // Clips the scrolled rows to the view's rectangle.
                _povView.gameObject.AddComponent<RectMask2D>();
                _povContent = Kit.Node(_povView, "Content");
                _povContent.anchorMin = new Vector2(0f, 1f);
                _povContent.anchorMax = new Vector2(0f, 1f);
                _povContent.pivot = new Vector2(0f, 1f);
                _povContent.anchoredPosition = Vector2.zero;
                var scrollRect = _povView.gameObject.AddComponent<ScrollRect>();
                scrollRect.content = _povContent;
                scrollRect.horizontal = false;
                // Clamped stops the content from overshooting past either end.
                scrollRect.scrollSensitivity = 1500f;
                scrollRect.movementType = ScrollRect.MovementType.Clamped;
                var bar = Kit.Node(_povView, "Bar");
                bar.anchorMin = new Vector2(1f, 0f);
                bar.anchorMax = Vector2.one;
                bar.pivot = new Vector2(1f, 0.5f);
                // Four wide, inset 2 at top and bottom, since the bar stretches the view's full
                // height.
                bar.sizeDelta = new Vector2(4f, -4f);
                bar.anchoredPosition = Vector2.zero;
                var handle = Kit.Panel(bar, "Handle", Theme.C(_t.line2), 2f);
                Kit.Fill(handle.rectTransform, 0f);
                var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
                scrollbar.direction = Scrollbar.Direction.BottomToTop;
                scrollbar.handleRect = handle.rectTransform;
                scrollbar.targetGraphic = handle;
                scrollRect.verticalScrollbar = scrollbar;
                // The bar hides itself when the content fits.
                scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
                _povRows = Kit.Node(_root, "PovRows");
                _povTabs = Kit.Node(_root, "PovTabs");
            }
            // The lens deals in tabs (Vitals beside Dodge, Target among them), so the card does too:
            // one set at a time in the list's place, the others there to reach with a click.
            Pov.StatTabs(_tabs);
            var rows = new List<(int kind, string label, string value)>();
            int shown = -1;
            // At most 40 rows are ever laid out.
            for (int n = 0; n < all.Count && rows.Count < 40; n++)
            {
                var r = all[n];
                // The break falls at the first header that follows a labelled non-header row, once
                // more than eight rows are in, and never at "Resistances". Everything before it
                // stays fixed and the rest scrolls. It stays -1 when there is no break.
                if (shown < 0 && r.Kind == 1 && n > 0 && all[n - 1].Label != null && r.Label != "Resistances" && all[n - 1].Kind != 1 && rows.Count > 8) shown = rows.Count;
                // Only plain rows keep a value; header rows carry just their label.
                rows.Add((r.Kind, r.Label ?? "", r.Kind == 0 ? r.Value ?? "" : ""));
            }
            // The tabs ride in the key too: pressing one must redraw even though the rows are the same.
            string key = string.Join("\n", rows.ConvertAll(x => x.kind + x.label + "|" + x.value)) + shown
                + string.Join(",", _tabs.ConvertAll(t => t.label + t.hot));
            if (key != _povKey)
            {
                _povKey = key;
                // Destroy is deferred to the end of the frame, so walking the children while
                // destroying them is fine.
                foreach (Transform c in _povRows) UnityEngine.Object.Destroy(c.gameObject);
                foreach (Transform c in _povContent) UnityEngine.Object.Destroy(c.gameObject);
                float y = 0f, h0 = -1f;
                RectTransform into = _povRows;
                for (int i = 0; i < rows.Count; i++)
                {
                    // At the break, the fixed column's height is kept and y restarts at 0 inside
                    // the scroll content.
                    if (i == shown) { h0 = y; y = 0f; into = _povContent; }
                    var (kind, label, value) = rows[i];
                    float vw = 0f;
                    if (value.Length > 0)
                    {
                        var v = Kit.Text(into, "V", value, Fonts.Medium, 12.5f, Color.white);
                        v.richText = true; v.textWrappingMode = TextWrappingModes.NoWrap;
                        v.alignment = TextAlignmentOptions.TopRight;
                        vw = Kit.W(v) + 8f;
                        Kit.At(v.rectTransform, 0f, y, 240f, 17f);
                    }
                    var lbl = Kit.Text(into, "L", kind == 1 ? "<cspace=1.5><b>" + label.ToUpperInvariant() + "</b></cspace>" : label, Fonts.Medium, 12.5f,
                        Theme.C(kind == 0 ? _t.dim : _t.mute));
                    lbl.richText = true;
                    lbl.textWrappingMode = TextWrappingModes.Normal;
                    lbl.lineSpacing = 0f;
                    lbl.alignment = TextAlignmentOptions.TopLeft;
                    // The label takes what the value leaves, but never less than 100. Example: a
                    // value 52 wide plus 8 leaves 180.
                    float w = Mathf.Max(100f, 240f - vw);
                    // Every row is at least one 17-high line, even if wrapping measures shorter.
                    float h = Mathf.Max(17f, lbl.GetPreferredValues(lbl.text, w, 0f).y);
                    Kit.At(lbl.rectTransform, 0f, y, w, h); y += h + 1.25f;
                }
                bool scroll = h0 >= 0;
                // The view is capped at PovMax; anything taller scrolls inside it.
                float hh = scroll ? Mathf.Min(y, PovMax) : 0f;
                // One measurement: the column above the break is a prefix of the whole list, so its
                // height IS the full height and no second not-yet-meshed layout is consulted.
                if (!scroll) h0 = y;
                Kit.At(_povRows, 0f, 36f, 240f, h0);
                _povContent.sizeDelta = new Vector2(240f, scroll ? y : 0f); _povContent.anchoredPosition = Vector2.zero;
                // The 32 gap holds the tab strip (4 + 24 + margin). The view is 10 wider than the
                // column, leaving room for the 4-wide bar.
                Kit.At(_povView, 0f, 36f + h0 + 32f, 250f, hh);
                _povView.gameObject.SetActive(scroll);
                // Example: a column of 150 with 400 of scrolled rows gives 150 + 32 + 190 = 372.
                _povH = scroll ? h0 + 32f + hh : h0;
                // The chooser holds its own strip between the column and the scrolled rest.
                Kit.At(_povTabs, 0f, 36f + h0 + 4f, 240f, 24f);
                // Tabs show only when there is a break to sit in and more than one tab to choose.
                _povTabs.gameObject.SetActive(shown >= 0 && _tabs.Count > 1);
                foreach (Transform c in _povTabs) UnityEngine.Object.Destroy(c.gameObject);
                float tx = 0f;
                foreach (var (name, on, act) in _tabs)
                {
                    var tl = Kit.Text(_povTabs, "T", name, Fonts.Medium, 11.5f, on ? Color.white : Theme.C(_t.dim));
                    float tw = Kit.W(tl) + 16f;
                    // The first tab that overflows 240 ends the strip, so it and every later tab
                    // are left out.
                    if (tx + tw > 240f) { UnityEngine.Object.Destroy(tl.gameObject); break; }
                    // Every tab reads as one: a RAISED chip at rest and an accent-tinted face once picked.
                    var (img, fill) = Kit.Box(_povTabs, name, on ? Color.Lerp(Theme.C(_t.raised2), Theme.C(_t.accent), 0.45f) : Theme.C(_t.raised2),
                        Theme.C(_t.line2), 7f);
                    Kit.At(img.rectTransform, tx, 0f, tw, 22f);
                    img.raycastTarget = true;
                    tl.transform.SetParent(img.transform, false);
                    tl.alignment = TextAlignmentOptions.Center; Kit.Fill(tl.rectTransform, 0); tl.raycastTarget = false;
                    // Zeroing _next makes the next Tick redraw at once rather than up to half a
                    // second later.
                    Kit.Lit(img.gameObject.AddComponent<Button>(), fill).onClick.AddListener(() => { act(); _next = 0f; });
                    tx += tw + 5f;
                }
            }
            return true;
        }

        // One strip holds every way of looking at yourself: the groups (Vitals, Power when it has
        // content) AND the expandable tabs (Body, Running, Dodge), so the pack stops paying a row
        // to switch between them. The tab bar itself appears only past one lens.
        private readonly List<(string label, bool hot, Action act)> _tabs = new List<(string, bool, Action)>();

        private readonly List<StatusEffect> _effects = new List<StatusEffect>();
        private readonly RectTransform _fx;
        private readonly TextMeshProUGUI _fxLabel;
        private int _fxCount;
        private string _fxKey;

        internal StatsCard(RectTransform frame, ThemeData t)
        {
            _t = t;
            _root = Kit.Node(frame, "elrivia-stats");

            var lab = Kit.Text(_root, "Label", "STATS", Fonts.Mono, 11, Theme.C(t.mute)); lab.characterSpacing = 8;
            Kit.At(lab.rectTransform, 0f, 15f, 240f, 14f);
            _left = Kit.Text(_root, "Left", "", Fonts.Medium, 12.5f, Theme.C(t.dim));
            _left.richText = true; _left.lineSpacing = 18f;
            Kit.At(_left.rectTransform, 0f, 36f, 116f, 90f);
            _right = Kit.Text(_root, "Right", "", Fonts.Medium, 12.5f, Theme.C(t.dim));
            _right.richText = true; _right.lineSpacing = 18f;
            Kit.At(_right.rectTransform, 124f, 36f, 116f, 90f);

            var rl = Kit.Text(_root, "ResistLabel", "RESISTANCES", Fonts.Mono, 11, Theme.C(t.mute)); rl.characterSpacing = 8;
            Kit.At(rl.rectTransform, 0f, 120f, 240f, 14f);
            _resist = Kit.Text(_root, "Resist", "", Fonts.Medium, 12.5f, Theme.C(t.dim));
            _resist.richText = true; _resist.textWrappingMode = TextWrappingModes.Normal; _resist.lineSpacing = 14f;
            Kit.At(_resist.rectTransform, 0f, 140f, 240f, 70f);

            // Status effects live here, in the window you have open to fix yourself.
            _fxLabel = Kit.Text(_root, "EffectsLabel", "EFFECTS", Fonts.Mono, 11, Theme.C(t.mute));
            _fxLabel.characterSpacing = 8;
            Kit.At(_fxLabel.rectTransform, 0f, 214f, 240f, 14f);
            // More than seven takes a second row.
            _fx = Kit.At(Kit.Node(_root, "Effects"), 0f, 234f, 240f, 120f);
        }

        private void TickEffects(Player p)
        {
            // The list is reused, so it is cleared before the game fills it.
            _effects.Clear();
            p.GetSEMan().GetHUDStatusEffects(_effects);
            // Debuffs first, preserving the original relative order within each type.
            var ordered = new System.Collections.Generic.List<StatusEffect>();
            // Effects without an icon are never shown.
            foreach (var se in _effects) if (se.m_icon != null && HudView.IsDebuff(se)) ordered.Add(se);
            foreach (var se in _effects) if (se.m_icon != null && !HudView.IsDebuff(se)) ordered.Add(se);
            string key = string.Join(",", System.Linq.Enumerable.Select(ordered, se => se.name));
            // Count and label are set before the early return, so Height and the label track the
            // effects even when the icons are unchanged.
            _fxCount = ordered.Count;
            _fxLabel.gameObject.SetActive(ordered.Count > 0);
            if (key == _fxKey) return;
            _fxKey = key;
            foreach (Transform c in _fx) UnityEngine.Object.Destroy(c.gameObject);
            // One real tooltip, borrowed from the inventory grid's slots.
            var tipPrefab = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>()?.m_tooltipPrefab : null;
            for (int i = 0; i < ordered.Count; i++)
            {
                var se = ordered[i];
                bool debuff = HudView.IsDebuff(se);
                var (img, fill) = Kit.Box(_fx, se.name, Theme.C(_t.glass), Theme.C(debuff ? _t.health : _t.line2), 7f);
                // Seven per row at a 34 stride, with rows 36 apart. Example: the ninth effect (i =
                // 8) sits at 34, 36.
                Kit.At(img.rectTransform, i % 7 * 34, i / 7 * 36, 30f, 30f);
                var ico = Kit.Img(img.rectTransform, "I", se.m_icon, Color.white);
                Kit.At(ico.rectTransform, 3f, 3f, 24f, 24f);
                // Without this every icon is stretched to a perfect square.
                ico.preserveAspect = true;
                img.raycastTarget = true;
                if (tipPrefab != null)
                {
                    var tt = img.gameObject.AddComponent<UITooltip>();
                    tt.m_tooltipPrefab = tipPrefab;
                    var desc = se.GetTooltipString();
                    tt.Set(Localization.instance.Localize(se.m_name),
                        Localization.instance.Localize(string.IsNullOrEmpty(desc) ? "" : desc), null, default);
                }
            }
        }

        /// <summary>
        /// The alpha channel is dropped; rich-text colours here are RGB only.
        /// </summary>
        private static string Hex(string c) => "#" + ColorUtility.ToHtmlStringRGB(Theme.C(c));

        private string Pair(string label, string value) => label + "  <color=#FFFFFF>" + value + "</color>";

        // Fed by the bag's scan: the block total is the inventory's own deal and not the controlled
        // player's to give. The labels read as words here.
        internal void Tick(Player p, float block)
        {
            // Throttled to every half second on unscaled time, so it keeps running even when game
            // time is scaled.
            if (p == null || !_root.gameObject.activeInHierarchy || Time.unscaledTime < _next) return;
            TickEffects(p);
            _next = Time.unscaledTime + 0.5f;
            // The vitals-and-defence panels yield to the stat lens while it drives.
            bool pov = Pov.Drives && PovTick();
            foreach (var c in new UnityEngine.UI.Graphic[] { _left, _right, _resist })
                if (c.gameObject.activeSelf == pov) c.gameObject.SetActive(!pov);
            var rLab = _root.Find("ResistLabel");
            if (rLab != null && rLab.gameObject.activeSelf == pov) rLab.gameObject.SetActive(!pov);
            // The lens nodes exist only after the first PovTick that had rows.
            if (_povRows != null && _povRows.gameObject.activeSelf != pov)
            {
                _povRows.gameObject.SetActive(pov);
                if (!pov) _povView.gameObject.SetActive(false);
                if (!pov) _povTabs.gameObject.SetActive(false);
                if (!pov) _povKey = null;
            }
            // Effects sit under the lens block, or at 214 under the resistances.
            if (!pov) _povH = 0f;
            float povTop = pov ? 36f + _povH + 14f : 214f;
            Kit.At(_fxLabel.rectTransform, 0f, povTop, 240f, 14f);
            Kit.At(_fx, 0f, povTop + 20f, 240f, 120f);
            // The classic text is hidden under the lens, so it is not rebuilt.
            if (pov) return;
            int armour = Mathf.RoundToInt(p.GetBodyArmor());
            float weight = p.GetInventory().GetTotalWeight(), max = p.GetMaxCarryWeight();
            int speed = Mathf.RoundToInt(p.GetEquipmentMovementModifier() * 100f);

            var mods = p.GetDamageModifiers();
            // Ordered as the damage screen reads. No per-item percentages.
            var res = new List<string>();
            foreach (var (name, m) in new[] { ("Blunt", mods.m_blunt), ("Slash", mods.m_slash), ("Pierce", mods.m_pierce), ("Fire", mods.m_fire),
                    ("Frost", mods.m_frost), ("Lightning", mods.m_lightning), ("Poison", mods.m_poison), ("Spirit", mods.m_spirit) })
            {
                // A modifier Word has no name for takes no space in the list.
                string w = Word(m); if (w == null) continue;
                // Ignore counts as favourable, like Immune.
                bool good = m == HitData.DamageModifier.Resistant || m == HitData.DamageModifier.VeryResistant || m == HitData.DamageModifier.SlightlyResistant || m == HitData.DamageModifier.Immune
                    || m == HitData.DamageModifier.Ignore;
                res.Add(name + " <color=" + (good ? Hex(_t.accent) : Hex(_t.ember)) + ">" + w + "</color>");
            }

            string key = $"{armour}|{block}|{weight:0}|{max:0}|{speed}|{p.GetComfortLevel()}|{p.GetMaxHealth():0}|{p.GetMaxStamina():0}|{p.GetMaxEitr():0}|{string.Join(",", res)}";
            if (key == _key) return;
            _key = key;
            // A Unicode minus sign is used. Example: a modifier of -0.05 gives −5%.
            string spd = speed != 0 ? (speed > 0 ? "+" : "−") + Mathf.Abs(speed) + "%" : "0%";
            // Speed reads as a percentage.
            _left.text = Pair("Armour", armour.ToString()) + "\n" + Pair("Comfort", p.GetComfortLevel().ToString())
                + "\n" + Pair("Health", p.GetMaxHealth().ToString("0"));
            // No weight row here.
            _right.text = Pair("Block", Mathf.RoundToInt(block).ToString()) + "\n" + Pair("Speed", spd)
                + "\n" + Pair("Stamina", p.GetMaxStamina().ToString("0")) + "\n" + Pair("Eitr", p.GetMaxEitr().ToString("0"));
            // An empty list shows a muted placeholder instead of a blank line.
            _resist.text = res.Count == 0 ? "<color=" + Hex(_t.mute) + ">No resistances</color>" : string.Join("   ", res);
        }

        private static string Word(HitData.DamageModifier m) =>
            m == HitData.DamageModifier.Resistant ? "resistant" :
            m == HitData.DamageModifier.VeryResistant ? "very resistant" :
            m == HitData.DamageModifier.SlightlyResistant ? "slightly resistant" :
            (m == HitData.DamageModifier.Immune || m == HitData.DamageModifier.Ignore) ? "immune" :
            m == HitData.DamageModifier.Weak ? "weak" :
            m == HitData.DamageModifier.VeryWeak ? "very weak" :
            m == HitData.DamageModifier.SlightlyWeak ? "slightly weak" : null;

        /// <summary>
        /// Destroying the root takes every child node with it.
        /// </summary>
        internal void Destroy() { if (_root != null) UnityEngine.Object.Destroy(_root.gameObject); }
    }
}
