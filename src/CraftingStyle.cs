/*
 * Re-skins the crafting pane of the inventory screen with a frosted panel, themed tabs, a header
 * chip, pill-shaped Repair and Enchant buttons and restyled recipe rows. Apply builds everything
 * once and registers each change with the ledger, and it calls Restore first so a second Apply
 * never stacks overlays. Tick runs while the inventory is visible and keeps the overlays in step
 * with the game's own state: selected tab, craftable state, station level, repair availability and
 * the progress bar width. PovSalvage runs from Tick only when Pov.Drives is set, adopting two
 * extra tabs into the bar. Restore clears every static, puts recipe-row fonts back and replays the
 * ledger's undo actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PriteVel
{
    /// <summary>
    /// The crafting page: frosted recipe panel, the recipe list and the details card.
    /// </summary>
    static partial class CraftingStyle
    {
        /// <summary>
        /// Every change Apply and its helpers make is handed to this Ledger, usually as a change
        /// paired with a lambda that puts the old value back; Restore calls its Undo after
        /// resetting the statics.
        /// </summary>
        private static readonly Ledger _l = new Ledger();
        /// <summary>
        /// Tabs whose overlay label and "On" underline Tick recolours; Apply adds Craft and
        /// Upgrade, PovSalvage adds each adopted tab, and Restore clears the list.
        /// </summary>
        private static readonly List<Button> _tabs = new List<Button>();
        /// <summary>
        /// The InventoryGui the styling is applied to; null means nothing is applied, and Tick,
        /// RepairHome and PovSalvage all return early while it is null.
        /// </summary>
        private static InventoryGui _for;
        /// <summary>
        /// Theme captured by Apply; Pill and Tick read their colours from it, and Tick does nothing
        /// while it is null.
        /// </summary>
        private static ThemeData _t;

        /// <summary>
        /// Repair button's settled anchored position.
        /// </summary>
        private static Vector2 _repairAt;

        internal const float MinTabTop = 62f;

        /// <summary>
        /// Next time to look for the salvage and enchant tabs; re-scanned once a
        /// second until both are found.
        /// </summary>
        private static float _povTabAsked;

        /// <summary>
        /// True when the first adopted tab is active in the hierarchy and not interactable, which
        /// is how Tick also reads a tab as selected; only PovSalvage sets it, so it stays false
        /// while Pov.Drives is off.
        /// </summary>
        internal static bool Salvaging { get; private set; }
        internal static bool Enchanting
        {
            // Computed live from the second adopted slot by the same rule as Salvaging; false
            // until that tab has been found.
            get { return _povTabs[1] != null && _povTabs[1].gameObject.activeInHierarchy && !_povTabs[1].interactable; }
        }
        /// <summary>
        /// Fetched from the craft-type tag, or added to it, the first time PovSalvage sees the tag;
        /// Restore sets its alpha back to 1 before dropping it.
        /// </summary>
        private static CanvasGroup _craftType;

        private static RecipeView _view;
        private static Image _craftFace;
        private static TextMeshProUGUI _craftText;
        private static GuiBar _progress;
        /// <summary>
        /// Last width passed to the progress bar's SetWidth; -1 makes the first Tick assert the
        /// width.
        /// </summary>
        private static float _progressW;
        /// <summary>
        /// Frame, face, icon and label returned by Pill for the Repair button; default after
        /// Restore, so the frame null checks skip all repair work.
        /// </summary>
        private static (Image frame, Image face, Image icon, TextMeshProUGUI label) _repair;
        private static Image _enchant;  // the Enchant pill's frame, top-ordering while visible
        private static TextMeshProUGUI _station;
        private static RectTransform _knotL, _knotR;
        private static Image _stationIcon;
        private static RectTransform _stationChip;
        private static TMP_Text _topic;
        /// <summary>
        /// Header title at the last header layout; a change in the title's text triggers a
        /// re-layout because the icon and level are placed around its width.
        /// </summary>
        private static string _titleShown;
        private static GameObject _upLocked;
        /// <summary>
        /// With _levelShown, _titleShown and _stationInit this caches what the header last showed,
        /// so Tick lays the chip out only when something changes.
        /// </summary>
        private static CraftingStation _stationShown;
        private static bool _stationInit;
        private static DetailCard _card;

        /// <summary>
        /// Scratch buffer for GetWorldCorners, which fills it bottom-left, top-left, top-right,
        /// bottom-right; shared by PovSalvage, so its contents are only valid right after each
        /// call.
        /// </summary>
        private static readonly Vector3[] _pc = new Vector3[4];
        /// <summary>
        /// One entry per restyled recipe-row name label: the label, its font and size before
        /// restyling, and the hidden marker object; Restore uses them to put fonts back and remove
        /// the markers.
        /// </summary>
        private static readonly List<(TMP_Text text, TMP_FontAsset font, float size, GameObject mark)> _rows = new List<(TMP_Text text, TMP_FontAsset font, float size, GameObject mark)>();

        /// <summary>
        /// Puts the repair button back at its settled position and scale.
        /// </summary>
        internal static void RepairHome()
        {
            // Does nothing until Apply has built the repair pill and the gui still has its repair
            // button.
            if (_repair.frame == null || _for == null || _for.m_repairButton == null) { return; }
            RectTransform rt = (RectTransform)_for.m_repairButton.transform;
            // Both values are written only when they differ from the settled ones.
            if (rt.localScale != Vector3.one) { rt.localScale = Vector3.one; }
            if (rt.anchoredPosition != _repairAt) { rt.anchoredPosition = _repairAt; }
        }

        /// <summary>
        /// Bring Salvage and Enchant into the crafting tab bar, fill the one slot
        /// Upgrade leaves empty, and let the header carry live state.
        /// </summary>
        private static readonly Button[] _povTabs = new Button[2];
        /// <summary>
        /// The index of a name here is the slot it fills in _povTabs, _povTabText and _povTabOwn;
        /// slot 0 feeds Salvaging and slot 1 feeds Enchanting.
        /// </summary>
        private static readonly string[] PovTabNames = { "PT_TabSalvage", "PT_TabEnchant" };
        /// <summary>
        /// The adopted tab's own label, read each pass as the source text for the overlay label in
        /// _povTabOwn.
        /// </summary>
        private static readonly TMP_Text[] _povTabText = new TMP_Text[2];
        private static readonly TMP_Text[] _povTabOwn = new TMP_Text[2];
        /// <summary>
        /// Finds the two named tabs, restyles them the way Apply restyles Craft and Upgrade, then
        /// lines them up to the right of the Upgrade tab, sharing out the room left in the pane as
        /// padding.
        /// </summary>
        private static void PovSalvage()
        {
            InventoryGui gui = _for;
            // The Upgrade tab is the anchor every adopted tab is placed from, so nothing runs
            // without it.
            if (gui == null || gui.m_tabUpgrade == null) { return; }
            if (_povTabs[0] == null || _povTabs[1] == null)
            {
                // The search is throttled to once per second of unscaled time, which keeps
                // advancing while the game's time scale is zero, and stops once both slots are
                // filled.
                if (Time.unscaledTime >= _povTabAsked)
                {
                    _povTabAsked = Time.unscaledTime + 1f;
                    // The true argument includes inactive buttons, so a tab that is currently
                    // hidden is still found.
                    foreach (Button b in gui.GetComponentsInChildren<Button>(true))
                    {
                        int pi = Array.IndexOf(PovTabNames, b.name);
                        // A slot already filled is never replaced, so a later button with the same
                        // name is ignored.
                        if (pi < 0 || _povTabs[pi] != null) { continue; }
                        _povTabs[pi] = b;
                        RectTransform bt = (RectTransform)b.transform;
                        ButtonTextColor povBtc = b.GetComponent<ButtonTextColor>();
                        // The game's colour switcher and transition are turned off and the button
                        // image made fully transparent, so only the overlay face built below
                        // shows.
                        if (povBtc != null) { povBtc.enabled = false; }
                        b.transition = Selectable.Transition.None;
                        Image bimg = b.GetComponent<Image>();
                        if (bimg != null)
                        {
                            bimg.material = null;
                            bimg.sprite = Kit.Rounded(8);
                            bimg.color = new Color(0, 0, 0, 0);
                        }
                        _povTabText[pi] = null;
                        foreach (TMP_Text lt in b.GetComponentsInChildren<TMP_Text>(true))
                        {
                            // Labels under a child named "T" belong to an overlay face and are
                            // skipped; the first other active label becomes the text source.
                            if (lt.transform.parent != null && lt.transform.parent.name == "T") { continue; }
                            if (_povTabText[pi] == null && lt.gameObject.activeSelf && lt.name != "T") { _povTabText[pi] = lt; }
                            // Each game label is scaled to zero rather than disabled, so it keeps
                            // its text, which is copied into the overlay each pass.
                            if (lt.name != "T") { lt.rectTransform.localScale = Vector3.zero; }
                        }
                        // A face left from an earlier scan is removed at once; a deferred Destroy
                        // would leave it in place until the end of the frame, and Tick's
                        // Find("elrivia-face") could return the stale one.
                        Transform ofold = bt.Find("elrivia-face");
                        if (ofold != null) { UnityEngine.Object.DestroyImmediate(ofold.gameObject); }
                        Image oface = Kit.Img(bt, "elrivia-face", null, new Color(0, 0, 0, 0), true);
                        Kit.Fill(oface.rectTransform, 0f);
                        oface.raycastTarget = false;
                        // The overlay label starts empty and is filled from _povTabText in the
                        // layout loop below.
                        _povTabOwn[pi] = Kit.Text(oface.rectTransform, "T", "", Fonts.Medium, 13.5f, Theme.C(_t.dim));
                        _povTabOwn[pi].alignment = TextAlignmentOptions.Center;
                        Kit.Fill(_povTabOwn[pi].rectTransform, 0f);
                        // The "On" strip is pinned to the bottom edge, inset 8 units each side and
                        // 2 units tall (offsets -1 to +1); Tick shows it only on the selected tab.
                        RectTransform olit = Kit.Panel(oface.rectTransform, "On", Theme.C(_t.accent), 1f).rectTransform;
                        olit.anchorMin = new Vector2(0f, 0f); olit.anchorMax = new Vector2(1f, 0f); olit.pivot = new Vector2(0.5f, 0f);
                        olit.offsetMin = new Vector2(8f, -1f); olit.offsetMax = new Vector2(-8f, 1f);
                        _tabs.Add(b);
                    }
                }
            }
            // Recomputed every pass, so it follows the game as the first tab is selected or left.
            Salvaging = _povTabs[0] != null && _povTabs[0].gameObject.activeInHierarchy && !_povTabs[0].interactable;

            // The craft-type tag hides while salvaging.
            if (gui.m_itemCraftType != null)
            {
                // The tag is hidden through a CanvasGroup's alpha, which leaves its layout
                // untouched.
                if (_craftType == null) { _craftType = gui.m_itemCraftType.GetComponent<CanvasGroup>() ?? gui.m_itemCraftType.gameObject.AddComponent<CanvasGroup>(); }
                float want = Salvaging ? 0f : 1f;
                if (_craftType.alpha != want) { _craftType.alpha = want; }
            }
            RectTransform crt = (RectTransform)gui.m_tabUpgrade.transform;
            crt.GetWorldCorners(_pc);
            // s is world units per UI unit, from the Upgrade tab's world width over its local
            // width; a tab 76 wide drawn 152 world units wide gives s = 2, and Max(1, …) keeps a
            // zero width from dividing by zero.
            float s = (_pc[2].x - _pc[0].x) / Mathf.Max(1f, crt.rect.width);
            float tabH = _pc[1].y - _pc[0].y;
            // Pills start at the Upgrade tab's right edge, 4 UI units further out in the full
            // layout; they share the tab's bottom edge (_pc[0].y) and world height.
            float x = _pc[3].x + (Cfg.Compact ? 0f : 4f) * s;
            float top = _pc[0].y;
            float pillContent = 0;
            int pillN = 0;
            for (int i = 0; i < 2; i++)
                if (_povTabs[i] != null && _povTabs[i].gameObject.activeInHierarchy)
                {
                    // The overlay copies the game label's text only when it changed, then its
                    // width is added to the total used to share out the padding.
                    if (_povTabText[i] != null && _povTabOwn[i].text != _povTabText[i].text) { _povTabOwn[i].text = _povTabText[i].text; }
                    pillContent += Kit.W(_povTabOwn[i]);
                    pillN++;
                }
            // In the compact layout Craft and Upgrade are narrowed when both pills show; with one
            // they go back to 262/57 and 319/76, the values Apply sets, and in both cases Craft
            // ends where Upgrade starts (244 + 46 = 290, 262 + 57 = 319).
            if (Cfg.Compact && gui.m_tabCraft != null)
            {
                bool both = pillN == 2;
                RectTransform ct = (RectTransform)gui.m_tabCraft.transform;
                float cx = both ? 244f : 262f, cw = both ? 46f : 57f;
                float ux = both ? 290f : 319f, uw = both ? 64f : 76f;
                if (ct.anchoredPosition.x != cx || ct.sizeDelta.x != cw) { ct.anchoredPosition = new Vector2(cx, ct.anchoredPosition.y); ct.sizeDelta = new Vector2(cw, ct.sizeDelta.y); }
                if (crt.anchoredPosition.x != ux || crt.sizeDelta.x != uw) { crt.anchoredPosition = new Vector2(ux, crt.anchoredPosition.y); crt.sizeDelta = new Vector2(uw, crt.sizeDelta.y); }
                // The Upgrade tab may have just moved, so its corners are read again and the start
                // point is its new right edge with no gap.
                crt.GetWorldCorners(_pc);
                x = _pc[3].x; top = _pc[0].y;
            }
            // With no visible pill there is nothing to place; the compact tab widths above have
            // still been updated.
            if (pillN == 0) { return; }
            // Padding per pill: the room left to the pane's right edge, shared out, 8..24 px.
            gui.m_crafting.GetWorldCorners(_pc);
            // Example: pane right edge at 700, x at 500, s = 2 gives 100 units; less 14 is 86;
            // less 60 of label width is 26; over 2 pills is 13 padding each, inside the 8..24
            // clamp.
            float pad = Mathf.Clamp(((_pc[2].x - x) / s - 14f - pillContent) / pillN, 8f, 24f);
            for (int i = 0; i < 2; i++)
            {
                if (_povTabs[i] == null || !_povTabs[i].gameObject.activeInHierarchy) { continue; }
                RectTransform bt = (RectTransform)_povTabs[i].transform;
                // Width is worked out in pane UI units, turned into world units with s, then into
                // the button's own units through its lossy scale; the floor of 0.0001 guards a
                // zero scale.
                float unscaled = Kit.W(_povTabOwn[i]) + pad;
                float bScale = Mathf.Max(0.0001f, bt.lossyScale.x);
                Vector2 want = new Vector2(unscaled * s / bScale, tabH / bScale);
                if ((bt.sizeDelta - want).sqrMagnitude > 0.01f) { bt.sizeDelta = want; }
                bt.GetWorldCorners(_pc);
                // The button is moved by a world-space delta so its bottom-left corner lands on
                // (x, top), whatever its pivot and anchors are.
                Vector3 d = new Vector3(x - _pc[0].x, top - _pc[0].y, 0);
                if (d.sqrMagnitude > 0.01f) { bt.position = bt.position + d; }
                // The next pill starts at this one's right edge, so pills abut with the padding
                // inside each.
                x += unscaled * s;
            }
        }

        /// <summary>
        /// The frosted panel Apply creates is found by name under the pane; null when nothing is
        /// applied.
        /// </summary>
        internal static RectTransform Panel
        {
            get { return _for != null && _for.m_crafting != null ? _for.m_crafting.Find("elrivia-panel") as RectTransform : null; }
        }

        /// <summary>
        /// Order matters: Restore undoes any earlier application first, then the gui and theme are
        /// captured for Tick and the builders.
        /// </summary>
        internal static void Apply(ThemeData t)
        {
            FateWoven.Unhide();
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_crafting == null) { return; }
            Restore();
            _for = gui;
            _t = t;
            RectTransform pane = gui.m_crafting;

            // The game's backdrop graphics are switched off through the ledger so Restore turns
            // them back on.
            foreach (var p in new[] { "Bkg", "Darken", "TabsButtons/TabBorder" }) { _l.Off(Find<Graphic>(pane, p)); }

            (Image panel, Image panelFace) = Kit.Box(pane, "elrivia-panel", Theme.C(t.glass), Theme.C(t.glassLine), 12f);
            _l.Own(panel);
            // As the first sibling the panel draws behind everything else in the pane, and as a
            // raycast target it catches pointer events over the pane's empty areas.
            panel.transform.SetAsFirstSibling();
            Kit.Fill(panel.rectTransform, -14);
            panel.raycastTarget = true;
            Knots.Corners(panel, panelFace, 12, Theme.C(t.accent), null);
            // Read into a local so each ledger lambda below uses the mode in force at Apply time.
            bool compact = Cfg.Compact;
            _l.Rect(pane, rt => { rt.sizeDelta = compact ? new Vector2(512, 492) : new Vector2(642, 790); });

            TMP_Text topic = Find<TMP_Text>(pane, "topic");
            _l.Txt(topic, Fonts.Norse, compact ? 20 : 24, Theme.C(t.text));
            if (topic != null)
            {
                // Compact moves the title to the pane's top-left corner at a fixed 220×34; the
                // full layout only shifts it down 14 units.
                _l.Rect(topic.rectTransform, rt =>
                {
                    if (compact)
                    {
                        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1);
                        rt.anchoredPosition = new Vector2(34, -2);
                        rt.sizeDelta = new Vector2(220, 34);
                        return;
                    }
                    rt.anchoredPosition = new Vector2(0, -14);
                });
            }
            // The title's alignment is captured before the compact change so its undo can put it
            // back.
            TextAlignmentOptions align0 = topic != null ? topic.alignment : TextAlignmentOptions.Center;
            if (compact && topic != null) { _l.Do(() => topic.alignment = TextAlignmentOptions.MidlineLeft, () => { if (topic != null) { topic.alignment = align0; } }); }
            _topic = topic;
            // The header's station chip (icon + level).
            _stationChip = Kit.Node(pane, "elrivia-station");
            _l.Own(_stationChip);
            _stationChip.anchorMin = _stationChip.anchorMax = new Vector2(0.5f, 1f);
            _stationChip.pivot = new Vector2(0.5f, 0.5f);
            _stationChip.anchoredPosition = new Vector2(0f, -14f);
            _stationChip.sizeDelta = new Vector2(400f, 30f);
            if (compact)
            {
                _stationChip.anchorMin = _stationChip.anchorMax = _stationChip.pivot = new Vector2(0, 1);
                _stationChip.anchoredPosition = new Vector2(0f, -4f);
                _stationChip.sizeDelta = new Vector2(250f, 30f);
            }
            _stationIcon = Kit.Img(_stationChip, "Icon", null, Color.white, false);
            _stationIcon.preserveAspect = true;
            _station = Kit.Text(_stationChip, "Level", "", Fonts.Mono, 11.5f, Theme.C(t.mute));
            _station.alignment = TextAlignmentOptions.MidlineLeft;
            _knotL = Kit.Ornament(_stationChip, "elrivia-knot-l", Theme.C(t.accent), 100f, 24f, false, true, true);
            _knotR = Kit.Ornament(_stationChip, "elrivia-knot-r", Theme.C(t.accent), 100f, 24f, true, true, true);
            // The knots stay hidden in compact, and Tick sizes them only in the full layout.
            if (Cfg.Compact) { _knotL.gameObject.SetActive(false); _knotR.gameObject.SetActive(false); }
            // Clearing the cache here makes the first Tick lay the header out even when the
            // station is still null.
            _stationShown = null;
            _levelShown = -1;
            _stationInit = false;

            _l.Rect(Find<RectTransform>(pane, "RecipeList"), rt => { rt.anchoredPosition = compact ? new Vector2(0, -76) : new Vector2(4, -196); rt.sizeDelta = compact ? new Vector2(196, 416) : new Vector2(236, 590); });
            _l.Rect(Find<RectTransform>(pane, "Decription"), rt => { rt.anchoredPosition = compact ? new Vector2(0, -44) : new Vector2(-4, -196); rt.sizeDelta = compact ? new Vector2(304, 448) : new Vector2(386, 590); });

            // A quiet divider just under the tabs where the recipe panel starts.
            Image line = null;
            if (!compact)
            {
                line = Kit.Img(pane, "elrivia-ctopline", null, Theme.C(t.glassLine), true);
                _l.Own(line);
                Kit.At(line.rectTransform, -14f, 191f, 670f, 1f);
                Knots.Divider(line, false, Theme.C(t.accent));
            }

            // The filter bar, recipe view, page controls and detail card share the ledger, so
            // Restore's Undo reverses their changes too.
            CraftFilter.Build(pane, t, _l);
            _view = new RecipeView(pane, t, _l);
            Pages.Build(pane, t, _l);

            _card = new DetailCard(Find<RectTransform>(pane, "Decription"), gui, t, _l);

            // The inner recipe list is set 236 wide in both layouts.
            _l.Rect(Find<RectTransform>(pane, "RecipeList/Recipes"), rt => { rt.sizeDelta = new Vector2(236, rt.sizeDelta.y); });

            Image cline = Kit.Img(pane, "elrivia-line", null, Theme.C(t.glassLine), true);
            _l.Own(cline);
            cline.rectTransform.anchorMin = new Vector2(0, 1); cline.rectTransform.anchorMax = new Vector2(1, 1);
            cline.rectTransform.pivot = new Vector2(0.5f, 1); cline.rectTransform.anchoredPosition = new Vector2(0, -38);
            cline.rectTransform.sizeDelta = new Vector2(22, 1);

            // The game's Craft|Upgrade tabs, moved onto the pane and re-skinned.
            int n = 0;
            Button[] nav = { gui.m_tabCraft, gui.m_tabUpgrade };
            for (int ti = 0; ti < 2; ti++)
            {
                Button b = nav[ti];
                if (b == null) { continue; }
                RectTransform rt = (RectTransform)b.transform;
                Transform parent0 = rt.parent;
                // Width comes from n before the increment in the next line: full layout puts Craft
                // at x 5 width 57 (ending at 62) and Upgrade at x 66 width 95.
                float tw = n == 0 ? 57f : (compact ? 76f : 95f);
                float tx = compact ? (n++ == 0 ? 262f : 319f) : (n++ == 0 ? 5f : 66f);
                // The original parent is captured so the undo re-parents the tab there; the false
                // argument keeps local values rather than world position.
                _l.Do(() => rt.SetParent(pane, false), () => { if (rt != null && parent0 != null) { rt.SetParent(parent0, false); } });
                _l.Rect(rt, r => { r.anchorMin = r.anchorMax = r.pivot = new Vector2(0, 1); r.anchoredPosition = new Vector2(tx, compact ? -1f : -39f); r.sizeDelta = new Vector2(tw, compact ? 34f : 44f); });
                ButtonTextColor btc = b.GetComponent<ButtonTextColor>();
                // Only an enabled colour switcher is turned off, so the undo never enables one
                // that was off before.
                if (btc != null && btc.enabled)
                {
                    _l.Do(() => btc.enabled = false, () => { if (btc != null) { btc.enabled = true; } });
                }
                Selectable.Transition tr0 = b.transition;
                _l.Do(() => b.transition = Selectable.Transition.None, () => { if (b != null) { b.transition = tr0; } });
                Image bimg = b.GetComponent<Image>();
                Material mat0 = bimg != null ? bimg.material : null;
                if (bimg != null)
                {
                    _l.Do(() => bimg.material = null, () => { if (bimg != null) { bimg.material = mat0; } });
                }
                _tabs.Add(b);

                // The lock overlay shown while the Upgrade tab is hidden.
                if (b == gui.m_tabUpgrade)
                {
                    Image upBg = Kit.Img(pane, "elrivia-upgrade-locked", null, new Color(), true);
                    _l.Own(upBg);
                    float ph = compact ? 34f : 44f;
                    Kit.At(upBg.rectTransform, tx, compact ? 1 : 39, compact ? 95 : tw, ph);
                    TMP_Text upL = Kit.Text(upBg.rectTransform, "T", "Upgrade", Fonts.Medium, 13.5f, Theme.C(t.mute));
                    Kit.At(upL.rectTransform, 12, 0, 60, ph);
                    upL.alignment = TextAlignmentOptions.MidlineLeft;
                    Kit.At(Kit.IconImg(upBg.rectTransform, "lock", Theme.C(t.mute), 12f).rectTransform, 72, (ph - 12) / 2, 12, 12);
                    UITooltip upTip = upBg.gameObject.AddComponent<UITooltip>();
                    UITooltip proto = gui.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>();
                    // The tooltip borrows the prefab of the player grid's element tooltip, and the
                    // overlay becomes a raycast target only when that prefab exists.
                    if (proto != null) { upBg.raycastTarget = true;
                        upTip.m_tooltipPrefab = proto.m_tooltipPrefab;
                        upTip.Set("Upgrade", "Needs a crafting station."); }
                    _upLocked = upBg.gameObject;
                }

                // Overlay label in place of the prefab label, which is scaled away.
                Image face = Kit.Img(rt, "elrivia-face", null, new Color(), true);
                _l.Own(face);
                Kit.Fill(face.rectTransform, 0f);
                face.raycastTarget = false;
                TMP_Text pre = b.GetComponentInChildren<TMP_Text>();
                // The overlay shows the localized prefab label in sentence case, so "UPGRADE"
                // becomes "Upgrade"; an empty label stays empty.
                TMPro.TextMeshProUGUI ov = Kit.Text(face.rectTransform, "T", pre != null ? Localization.instance.Localize(pre.text) : "", Fonts.Medium, 13.5f, Theme.C(t.dim));
                ov.alignment = TextAlignmentOptions.Center;
                Kit.Fill(ov.rectTransform, 0f);
                ov.text = ov.text.Length <= 0 ? ov.text : char.ToUpperInvariant(ov.text[0]) + ov.text.Substring(1).ToLowerInvariant();

                RectTransform lit = Kit.Panel(face.rectTransform, "On", Theme.C(t.accent), 1f).rectTransform;
                lit.anchorMin = new Vector2(0, 0); lit.anchorMax = new Vector2(1, 0); lit.pivot = new Vector2(0.5f, 0);
                lit.offsetMin = new Vector2(12, -1); lit.offsetMax = new Vector2(-12, 1);

                // The prefab label is scaled away rather than disabled, through the ledger so
                // Restore brings its scale back.
                if (pre != null) { _l.Rect(pre.rectTransform, r => r.localScale = Vector3.zero); }

                _l.Img(b.GetComponent<Image>(), Kit.Rounded(8), new Color(0, 0, 0, 0), Image.Type.Sliced);
                // ColorBlock is a struct, so editing cb leaves cb0 holding the original colours
                // for the undo.
                ColorBlock cb0 = b.colors;
                ColorBlock cb = cb0;
                cb.disabledColor = new Color(1.6f, 1.6f, 1.6f, 1f);
                _l.Do(() => b.colors = cb, () => { if (b != null) { b.colors = cb0; } });
                _l.Txt(b.GetComponentInChildren<TMP_Text>(), Fonts.Medium, 13f, Theme.C(t.text));
            }

            // Only the recipe list gets a dark tint; the description panel's sliced sprite is
            // fully transparent.
            _l.Img(Find<Image>(pane, "RecipeList/Recipes"), Kit.Rounded(10), new Color(0, 0, 0, 0.28f), Image.Type.Sliced);
            _l.Img(Find<Image>(pane, "Decription"), Kit.Rounded(10), new Color(), Image.Type.Sliced);
            // each requirement gets its own soft dark plate
            foreach (Transform reqT in Find<Transform>(pane, "Decription/requirements"))
            {
                _l.Img(reqT.GetComponent<Image>(), Kit.Rounded(10), new Color(0, 0, 0, 0.30f), Image.Type.Sliced);
                _l.Txt(Find<TMP_Text>(reqT, "res_name"), Fonts.Medium, 11, Theme.C(t.dim));
                _l.Txt(Find<TMP_Text>(reqT, "res_amount"), Fonts.Mono, 12, Theme.C(t.text));
            }
            if (gui.m_craftButton != null)
            {
                RectTransform bt = (RectTransform)gui.m_craftButton.transform;
                _l.Img(bt.GetComponent<Image>(), Kit.Rounded(8), new Color(), Image.Type.Sliced);
                // A themed face with its own label sits over the craft button.
                _craftFace = Kit.Panel(bt, "elrivia-face", Theme.C(t.accent), 8f);
                _l.Own(_craftFace);
                Kit.Fill(_craftFace.rectTransform, 0f);
                _craftFace.raycastTarget = false;
                _craftText = Kit.Text(_craftFace.rectTransform, "T", "Craft", Fonts.Bold, 14f, new Color(0.02f, 0.08f, 0.05f));
                _craftText.alignment = TextAlignmentOptions.Center;
                Kit.Fill(_craftText.rectTransform, 0f);
                _craftText.enableAutoSizing = true; _craftText.fontSizeMin = 11f; _craftText.fontSizeMax = 14f;
                TMP_Text lab = gui.m_craftButton.GetComponentInChildren<TMP_Text>();
                // The game's own label is scaled away, and Tick reads its text while the button is
                // craftable.
                if (lab != null) { _l.Rect(lab.rectTransform, r => r.localScale = Vector3.zero); }
            }

            // Progress and its text stretch to fill their parent with zero offsets.
            _l.Rect(Find<RectTransform>(pane, "Decription/craft_button_panel/Progress"), rt =>
            {
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            });
            TMP_Text prog = Find<TMP_Text>(pane, "Decription/craft_button_panel/Progress/Text");
            _l.Txt(prog, Fonts.Bold, 14, Color.white);
            if (prog != null)
            {
                _l.Rect(prog.rectTransform, rt => { rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero; });
            }
            // The bar's width is re-asserted in Tick; undo restores the prefab width.
            _progress = Find<GuiBar>(pane, "Decription/craft_button_panel/Progress/progressbar");
            // -1 forces Tick to assert the bar's width on its first visible frame.
            _progressW = -1;
            {
                GuiBar progBar = _progress;
                // Only an undo is registered; it uses a local copy because Restore nulls _progress
                // before Undo runs, and it sets the width back to 320.
                _l.Do(() => { }, () => { if (progBar != null) { progBar.SetWidth(320f); } });
            }
            Image cbar = Find<Image>(pane, "Decription/craft_button_panel/Progress/progressbar/bar");
            _l.Img(cbar, Kit.Rounded(8), Theme.C(t.accent), Image.Type.Sliced);
            _l.Img(Find<Image>(pane, "Decription/craft_button_panel/Progress/progressbar/bkg"), Kit.Rounded(8), new Color(0, 0, 0, 0.6f), Image.Type.Sliced);
            // The game's station icon and level are hidden; the header chip shows both instead.
            _l.Off(Find<Graphic>(pane, "station_icon"));
            _l.Off(Find<Graphic>(pane, "Level"));
            _l.Off(Find<Graphic>(pane, "Level/level_text"));
            foreach (var p in new[] { "RepairSimple", "selected_frame/repairpanel" }) { _l.Off(Find<Graphic>(pane, p)); }
            if (gui.m_repairButtonGlow != null) { _l.Off(gui.m_repairButtonGlow); }
            // Repair and Enchant as pills; the game keeps control of their visibility.
            if (gui.m_repairButton != null)
            {
                Button src = gui.m_repairButton;
                Transform sp = src.transform.parent;
                Sprite rIcon = null;
                // The first non-glow sprite found is kept and the search stops at one whose name
                // contains "repair" or "hammer"; otherwise the last non-glow sprite wins, and with
                // none the "hammer" icon is used.
                foreach (Image si in src.GetComponentsInChildren<Image>(true))
                {
                    if (si.sprite != null && si != gui.m_repairButtonGlow)
                    {
                        rIcon = si.sprite;
                        if (si.sprite.name.Contains("repair") || si.sprite.name.Contains("hammer")) { break; }
                    }
                }
                // RepairHome returns the button to this position.
                _repairAt = compact ? new Vector2(-64f, -62f) : new Vector2(-4f, -46f);
                _repair = Pill(pane, src, rIcon ?? Kit.Icon("hammer"), "Repair", _repairAt, compact ? 90f : 100f);
                // Compact turns the button into a 52×60 tile and moves the pill frame under a
                // RectMask2D clip; the frame reaches 12 units past the tile's right edge, so that
                // strip is cut off.
                if (compact)
                {
                    RectTransform srt = (RectTransform)src.transform;
                    _l.Rect(srt, r => { r.anchorMin = r.anchorMax = r.pivot = new Vector2(0, 1); r.anchoredPosition = _repairAt; r.sizeDelta = new Vector2(52f, 60f); });
                    RectTransform cut = Kit.Fill(Kit.Node(srt, "Clip"), 0f);
                    _l.Own(cut);
                    cut.gameObject.AddComponent<RectMask2D>();
                    RectTransform fr = _repair.frame.rectTransform;
                    fr.SetParent(cut, false);
                    fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one;
                    fr.offsetMin = Vector2.zero; fr.offsetMax = new Vector2(12f, 0f);
                    Kit.At(_repair.icon.rectTransform, 14f, 18f, 24f, 24f);
                    // In compact the label is hidden and the pill shows only its icon.
                    _repair.label.gameObject.SetActive(false);
                }
                // The Enchant button is looked up as a sibling of the repair button; without it no
                // Enchant pill is built and _enchant stays null.
                Transform em = sp != null ? sp.Find("enchantment_menu") : null;
                Button ench = em != null ? em.GetComponent<Button>() : null;
                if (ench != null)
                {
                    Sprite vIcon = null;
                    Transform eiT = ench.transform.Find("Image");
                    Image ei = eiT != null ? eiT.GetComponent<Image>() : null;
                    if (ei != null) { vIcon = ei.sprite; }
                    (Image frame, Image face, Image icon, TextMeshProUGUI label) ep = Pill(pane, ench, vIcon, "Enchant", compact ? _repairAt + new Vector2(0, -66f) : new Vector2(-110f, -46f), 108f);
                    _enchant = ep.frame;
                    if (compact)
                    {
                        RectTransform srt = (RectTransform)ench.transform;
                        _l.Rect(srt, r => { r.anchorMin = r.anchorMax = r.pivot = new Vector2(0, 1); r.anchoredPosition = _repairAt + new Vector2(0, -66f); r.sizeDelta = new Vector2(52f, 60f); });
                        RectTransform cut = Kit.Fill(Kit.Node(srt, "Clip"), 0f);
                        _l.Own(cut);
                        cut.gameObject.AddComponent<RectMask2D>();
                        RectTransform fr = ep.frame.rectTransform;
                        fr.SetParent(cut, false);
                        fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one;
                        fr.offsetMin = Vector2.zero; fr.offsetMax = new Vector2(12f, 0f);
                        Kit.At(ep.icon.rectTransform, 14f, 18f, 24f, 24f);
                        ep.label.gameObject.SetActive(false);
                    }
                    // Clones of the repair panel beside it are hidden too.
                    if (gui.m_repairPanel != null)
                    {
                        foreach (Transform cf in gui.m_repairPanel.parent)
                        {
                            if (cf.name != gui.m_repairPanel.name + "(Clone)") { continue; }
                            foreach (Graphic g in cf.GetComponentsInChildren<Graphic>(true)) { _l.Off(g); }
                        }
                    }
                    Ves.ScrollTip(gui.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>()?.m_tooltipPrefab, _l);
                    // The enchantment view's lists scroll at a usable speed.
                    Component enchUi = AccessTools.Field(Types.Find("kg.ValheimEnchantmentSystem.UI.Info_UI"), "_view")?.GetValue(null) as Component;
                    if (enchUi != null)
                    {
                        foreach (ScrollRect sr in enchUi.GetComponentsInChildren<ScrollRect>(true))
                        {
                            // Each rect keeps its own saved speed for undo.
                            float was = sr.scrollSensitivity;
                            _l.Do(() => sr.scrollSensitivity = Kit.ScrollSpeed,
                                () => { if (sr != null) { sr.scrollSensitivity = was; } });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A button re-drawn as a themed pill: outlined rounded tile with the icon
        /// and the word. Click and visibility stay the prefab's own.
        /// </summary>
        private static (Image frame, Image face, Image icon, TextMeshProUGUI label)
            Pill(RectTransform c, Button b, Sprite icon, string label, Vector2 at, float w)
        {
            // Re-parents the button onto c, sizes it w×30 from the top-right corner at the given
            // offset, hides every graphic it had and draws the themed frame, icon and word in
            // their place.
            RectTransform bt = (RectTransform)b.transform;
            Transform parent0 = bt.parent;
            // The undo re-parents the button to where it was, skipping the step when either side
            // no longer exists.
            _l.Do(() => bt.SetParent(c, false), () => { if (bt != null && parent0 != null) { bt.SetParent(parent0, false); } });
            _l.Rect(bt, r => { r.anchorMin = r.anchorMax = r.pivot = new Vector2(1, 1); r.anchoredPosition = at; r.sizeDelta = new Vector2(w, 30f); });
            foreach (Graphic g in b.GetComponentsInChildren<Graphic>(true)) { _l.Off(g); }
            Selectable.Transition tr0 = b.transition;
            _l.Do(() => b.transition = Selectable.Transition.None, () => { if (b != null) { b.transition = tr0; } });
            (Image frame, Image face) = Kit.Box(bt, "elrivia-" + label.ToLowerInvariant(), Theme.C(_t.raised), Theme.C(_t.glassLine), 8f);
            _l.Own(frame);
            Kit.Fill(frame.rectTransform, 0f);
            frame.raycastTarget = true;
            Image img = Kit.Img(frame.rectTransform, "I", icon, Color.white, false);
            // Icon 22 units square at the left; the label starts at 38, so a 100-wide pill leaves
            // it 58 units.
            Kit.At(img.rectTransform, 8, 4, 22, 22);
            img.preserveAspect = true;
            TextMeshProUGUI txt = Kit.Text(frame.rectTransform, "T", label, Fonts.Medium, 12.5f, Theme.C(_t.dim));
            txt.alignment = TextAlignmentOptions.MidlineLeft;
            Kit.At(txt.rectTransform, 38, 0, w - 42, 30);
            // The pill gets its own sorting canvas so it draws above neighbouring tiles.
            b.targetGraphic = face;
            Canvas cv = bt.GetComponent<Canvas>();
            // A nested canvas needs its own GraphicRaycaster for the button to receive clicks;
            // both are added only when missing, and the undo destroys the raycaster before the
            // canvas it depends on.
            if (cv == null)
            {
                cv = bt.gameObject.AddComponent<Canvas>();
                GraphicRaycaster gr = bt.gameObject.AddComponent<GraphicRaycaster>();
                _l.Do(() => { }, () => { if (gr != null) { UnityEngine.Object.Destroy(gr); } if (cv != null) { UnityEngine.Object.Destroy(cv); } });
            }
            OnTop(cv);
            return (frame, face, img, txt);
        }

        /// <summary>
        /// Sorts the canvas one above the root canvas it sits in (600 when it has no parent).
        /// </summary>
        private static void OnTop(Canvas cv)
        {
            // A canvas that already overrides sorting is left untouched, so the Tick calls do
            // nothing once a pill is sorted.
            if (cv == null || cv.overrideSorting) { return; }
            cv.overrideSorting = true;
            int below = 600;
            if (cv.transform.parent != null)
            {
                // The search starts at the parent so the canvas itself is not found; a root canvas
                // at order 5 puts the pill at 6.
                Canvas up = cv.transform.parent.GetComponentInParent<Canvas>();
                if (up != null) { below = up.rootCanvas.sortingOrder; }
            }
            cv.sortingOrder = below + 1;
        }

        /// <summary>
        /// Per-frame pass while the inventory is visible.
        /// </summary>
        private static int _levelShown = -1;
        /// <summary>
        /// Lists and pages tick first, then the header, lock overlay, craft face, progress bar,
        /// pills, adopted tabs, tab highlights and finally the recipe rows.
        /// </summary>
        internal static void Tick()
        {
            if (_for == null || _t == null || !InventoryGui.IsVisible()) { return; }
            Plugin.Timed("crafting.list", () => _view?.Tick(_for));
            Plugin.Timed("crafting.pages", Pages.Tick);
            Player player = Player.m_localPlayer;
            if (_station != null && player != null)
            {
                // With no station the level is 0 and the chip shows no text and no icon.
                CraftingStation st = player.GetCurrentCraftingStation();
                int lv = st != null ? st.GetLevel(true) : 0;
                string title = _topic != null ? _topic.text : "";
                // The header is re-laid out only when the station, its level or the title text
                // changes, or once after Apply.
                if (!_stationInit || st != _stationShown || lv != _levelShown || title != _titleShown)
                {
                    _stationInit = true; _stationShown = st; _levelShown = lv; _titleShown = title;
                    _station.text = st == null ? "" : string.Format("level {0}", lv);
                    _stationIcon.sprite = st != null ? st.m_icon : null;
                    _stationIcon.enabled = _stationIcon.sprite != null;
                    if (Cfg.Compact)
                    {
                        _stationIcon.rectTransform.anchorMin = _stationIcon.rectTransform.anchorMax = _stationIcon.rectTransform.pivot = new Vector2(0, 0.5f);
                        _stationIcon.rectTransform.anchoredPosition = new Vector2(0f, 0f);
                        _stationIcon.rectTransform.sizeDelta = new Vector2(26f, 26f);
                        // Compact: a 26-unit icon at the left, the title 34 units right of it when
                        // the icon shows, and the level 10 units after the title; a 120-wide title
                        // with the icon puts the level at 164.
                        float iw = _stationIcon.enabled ? 34f : 0f;
                        if (_topic != null) { _topic.rectTransform.anchoredPosition = new Vector2(iw, -2f); }
                        _station.rectTransform.anchorMin = _station.rectTransform.anchorMax = _station.rectTransform.pivot = new Vector2(0, 0.5f);
                        _station.rectTransform.anchoredPosition = new Vector2(iw + (_topic != null ? Kit.W(_topic) : 80f) + 10f, -1f);
                        _station.rectTransform.sizeDelta = new Vector2(80f, 30f);
                    }
                    else
                    {
                    // tw is half the title width; the icon goes 18 units left of the title's left
                    // edge and the level starts 10 units right of its right edge.
                    float tw = (_topic != null ? Kit.W(_topic) : 80f) / 2f;
                    _stationIcon.rectTransform.anchorMin = _stationIcon.rectTransform.anchorMax = _stationIcon.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                    _stationIcon.rectTransform.anchoredPosition = new Vector2(-tw - 18f, 0f);
                    _stationIcon.rectTransform.sizeDelta = new Vector2(26f, 26f);
                    _station.rectTransform.anchorMin = _station.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                    _station.rectTransform.pivot = new Vector2(0f, 0.5f);
                    _station.rectTransform.anchoredPosition = new Vector2(tw + 10f, -1f);
                    _station.rectTransform.sizeDelta = new Vector2(120f, 30f);
                    // knots pin to the chip's own ends
                    float clL = tw + (_stationIcon.enabled ? 43f : 12f);
                    float clR = tw + (st != null ? 22f + Kit.W(_station) : 12f);
                    Kit.OrnamentWidth(_knotL, Mathf.Max(40f, 327f - clL));
                    Kit.OrnamentWidth(_knotR, Mathf.Max(40f, 327f - clR));
                    // Each knot's centre is placed half its sizeDelta width beyond its inner end,
                    // so its inner edge meets the chip's contents.
                    _knotL.anchoredPosition = new Vector2(-clL - _knotL.sizeDelta.x / 2f, 0f);
                    _knotR.anchoredPosition = new Vector2(clR + _knotR.sizeDelta.x / 2f, 0f);
                    }
                }
            }
            if (_upLocked != null && _for.m_tabUpgrade != null)
            {
                // The lock overlay follows the Upgrade tab's own active flag, not its hierarchy
                // state.
                bool upLocked = !_for.m_tabUpgrade.gameObject.activeSelf;
                if (_upLocked.activeSelf != upLocked) { _upLocked.SetActive(upLocked); }
            }
            // ctrl-F focuses the search bar
            if (ZInput.GetKey(KeyCode.LeftControl, true) && ZInput.GetKeyDown(KeyCode.F, true)) { CraftFilter.FocusSearch(); }
            if (_craftFace != null && _for.m_craftButton != null)
            {
                // Craftable shows the game's label on the accent face; otherwise the face is faint
                // and reads "Missing materials" while a recipe name is showing, or "Pick a
                // recipe".
                bool craft = _for.m_craftButton.interactable;
                TMP_Text cl = _for.m_craftButton.GetComponentInChildren<TMP_Text>();
                _craftFace.color = craft ? Theme.C(_t.accent) : new Color(1, 1, 1, 0.08f);
                _craftText.color = craft ? new Color(0.02f, 0.08f, 0.05f) : Theme.C(_t.mute);
                bool hasRecipe = _for.m_recipeName != null && _for.m_recipeName.enabled;
                _craftText.text = craft ? (cl != null ? cl.text : "Craft") : hasRecipe ? "Missing materials" : "Pick a recipe";
            }
            // fill width: re-assert only when the bar's own width moves
            if (_progress != null && _progress.isActiveAndEnabled)
            {
                // SetWidth is called only when the bar's rect is wider than 1 and differs from the
                // last asserted width by more than half a unit.
                float w = ((RectTransform)_progress.transform).rect.width;
                if (w > 1f && Mathf.Abs(w - _progressW) > 0.5f) { _progressW = w; _progress.SetWidth(w); }
            }
            // pills track the game's own interactable state
            if (_repair.frame != null && _for.m_repairButton != null)
            {
                // Compact uses line2 and glass for the idle pill where the full layout uses
                // glassLine and raised.
                bool on = _for.m_repairButton.interactable;
                _repair.frame.color = Theme.C(on ? _t.accent : Cfg.Compact ? _t.line2 : _t.glassLine);
                _repair.face.color = Theme.C(on ? _t.accentSoft : Cfg.Compact ? _t.glass : _t.raised);
                _repair.icon.color = new Color(1, 1, 1, on ? 1 : 0.45f);
                _repair.label.color = on ? Color.white : Theme.C(_t.mute);
            }
            // The canvas is found from the frame upwards, which also works when compact has moved
            // the frame under the clip.
            if (_repair.frame != null) { OnTop(_repair.frame.GetComponentInParent<Canvas>()); }
            if (_enchant != null) { OnTop(_enchant.GetComponentInParent<Canvas>()); }
            if (_enchant != null && _for.m_repairButton != null)
            {
                // While the repair button is inactive the Enchant pill moves into its slot: at
                // _repairAt in compact, at x -4 in the full layout.
                bool slot = _for.m_repairButton.gameObject.activeSelf;
                // A parent named "Clip" marks the compact layout, where the button to move is one
                // level further up.
                bool clipped = _enchant.transform.parent.name == "Clip";
                RectTransform pillRt = (RectTransform)(clipped ? _enchant.transform.parent.parent : _enchant.transform.parent);
                Vector2 wantAt = clipped ? _repairAt + new Vector2(0, slot ? -66f : 0) : new Vector2(slot ? -110f : -4f, -46f);
                if (pillRt.anchoredPosition != wantAt) { pillRt.anchoredPosition = wantAt; }
            }
            if (Pov.Drives) { PovSalvage(); }
            Plugin.Timed("crafting.card", () => _card?.Tick());

            foreach (Button tb in _tabs)
            {
                if (tb == null || !tb.gameObject.activeInHierarchy) { continue; }
                // The game marks the selected tab by making it non-interactable; it gets a white
                // label and its underline, the others a dim label.
                bool on = !tb.interactable;
                Transform face = tb.transform.Find("elrivia-face");
                if (face == null) { continue; }
                face.GetComponentInChildren<TMP_Text>().color = on ? Color.white : Theme.C(_t.dim);
                Transform ondash = face.Find("On");
                if (ondash != null && ondash.gameObject.activeSelf != on) { ondash.gameObject.SetActive(on); }
            }

            RectTransform root = _for.m_recipeListRoot;
            if (root == null) { return; }
            for (int i = 0; i < root.childCount; i++)
            {
                Transform rowT = root.GetChild(i);
                // a row is styled once; it is redone only when its name lost its font
                Transform mark = rowT.Find("elrivia");
                TMP_Text nm = Find<TMP_Text>(rowT, "name");
                if (mark != null && (nm == null || nm.font != null)) { continue; }
                if (mark != null)
                {
                    // The old marker goes at once so the Find above sees only the new one on later
                    // frames; its _rows entry is pruned below once Unity reports it destroyed.
                    UnityEngine.Object.DestroyImmediate(mark.gameObject);
                }
                GameObject marker = Kit.Node(rowT, "elrivia").gameObject;
                marker.SetActive(false);
                Image rbg = Find<Image>(rowT, "bkg");
                if (rbg != null) { rbg.color = new Color(1f, 1f, 1f, 0.03f); }
                Image rsel = Find<Image>(rowT, "selected");
                if (rsel != null)
                {
                    rsel.sprite = Kit.Rounded(6);
                    rsel.type = Image.Type.Sliced;
                    rsel.color = Theme.C(_t.accentSoft);
                }
                TMP_Text trn = Find<TMP_Text>(rowT, "name");
                // When the label has no font the prefab label's font is recorded instead, so
                // Restore has a font to put back.
                TMP_FontAsset pro = trn != null && trn.font == null
                    ? _for.m_recipeElementPrefab.GetComponentInChildren<TMP_Text>(true)?.font
                    : (trn != null ? trn.font : null);
                if (trn != null)
                {
                    // Entries whose marker is gone are dropped before adding, so the list does not
                    // grow as rows are rebuilt.
                    _rows.RemoveAll(r => r.mark == null);
                    _rows.Add((trn, pro, trn.fontSize, marker));
                    trn.font = Fonts.Medium;
                    trn.fontSize = 13.5f;
                    trn.enableAutoSizing = false;
                }
                RectTransform iconRt = Find<RectTransform>(rowT, "icon");
                // Grid mode turns the row background into a raised tile and stretches the icon
                // with a 6-unit margin; list mode uses a 26-unit icon 6 units in.
                if (CraftFilter.Grid)
                {
                    if (rbg != null)
                    {
                        rbg.sprite = Kit.Rounded(8);
                        rbg.type = Image.Type.Sliced;
                        rbg.color = Theme.C(_t.raised);
                    }
                    if (iconRt != null)
                    {
                        iconRt.anchorMin = Vector2.zero;
                        iconRt.anchorMax = Vector2.one;
                        iconRt.offsetMin = new Vector2(6, 6);
                        iconRt.offsetMax = new Vector2(-6, -6);
                    }
                }
                else if (iconRt != null)
                {
                    iconRt.sizeDelta = new Vector2(26, 26);
                    iconRt.anchoredPosition = new Vector2(6, 0);
                }
                if (trn != null)
                {
                    trn.rectTransform.anchoredPosition = new Vector2(40, 0);
                }
            }
        }

        /// <summary>
        /// Clears every static before the ledger's Undo, so the undo actions rely only on what they
        /// captured; _levelShown and the other header caches are reset by Apply instead.
        /// </summary>
        internal static void Restore()
        {
            FateWoven.Unhide();
            // Empty slots make the next PovSalvage scan again once its one-second wait has passed;
            // _povTabAsked is not reset here.
            for (int i = 0; i < 2; i++) { _povTabs[i] = null; _povTabText[i] = null; _povTabOwn[i] = null; }
            Salvaging = false;
            if (_craftType != null) { _craftType.alpha = 1f; }
            _craftType = null;
            _tabs.Clear(); _view = null; _card = null;
            CraftingText.Restore();
            _craftFace = null; _craftText = null; _progress = null; _repair = default;
            _enchant = null; _station = null; _stationIcon = null; _stationChip = null; _knotL = _knotR = null;
            _upLocked = null; CraftFilter.Destroy(); Pages.Destroy();
            // Each restyled label gets its recorded font and size back, and its marker is
            // destroyed at the end of the frame.
            foreach ((TMP_Text text, TMP_FontAsset font, float size, GameObject mark) row in _rows)
            {
                if (row.text != null) { row.text.font = row.font; row.text.fontSize = row.size; }
                if (row.mark != null) { UnityEngine.Object.Destroy(row.mark); }
            }
            _rows.Clear();
            // The ledger is replayed after the row fonts are back.
            _l.Undo();
            _for = null;
        }

        /// <summary>
        /// Looks up a slash-separated path under root and returns the component, or null when root,
        /// the path or the component is missing.
        /// </summary>
        private static T Find<T>(Transform root, string path) where T : Component
        {
            Transform t = root != null ? root.Find(path) : null;
            return t != null ? t.GetComponent<T>() : null;
        }
    }
}
