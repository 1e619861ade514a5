/*
 * Restyles the game's crafting panel and keeps that style in place while the inventory is open.
 * Apply hides stock graphics, re-lays out the panel and adds new pieces: a glass card, a station
 * header with ornaments, reworked tabs, a craft bar, and repair and enchant pills. Nearly every
 * change goes through the shared ledger _l, paired with a lambda that puts the prior value back,
 * so Restore can unwind it. Tick runs per frame and redoes what the game keeps resetting: colours,
 * the progress width, header layout and recipe-row fonts. Apply calls Restore first, and Tick does
 * nothing until Apply has set _for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    /// <summary>
    /// All state is static, so only one styled crafting panel exists at a time; Apply fills these
    /// fields and Restore empties them.
    /// </summary>
    internal static class CraftingStyle
    {
        /// <summary>
        /// Apply and Pill route their changes through this ledger, and Restore ends by calling its
        /// Undo.
        /// </summary>
        private static readonly Ledger _l = new Ledger();
        private static readonly List<Button> _tabs = new List<Button>();
        /// <summary>
        /// The inventory GUI the style was applied to; null means nothing is applied, and Tick
        /// returns at once.
        /// </summary>
        private static InventoryGui _for;
        private static ThemeData _t;
        private static RecipeView _view;
        private static DetailCard _card;

        private static Image _craftFace;
        private static TextMeshProUGUI _craftText;
        private static GuiBar _progress;
        /// <summary>
        /// The last width pushed into the progress bar. Apply sets it to -1 so the first measured
        /// width always differs and gets pushed.
        /// </summary>
        private static float _progressW;

        /// <summary>
        /// The parts of the repair pill that Tick recolours each frame; default (all null) when
        /// there is no repair button.
        /// </summary>
        private static (Image body, Image edge, Image icon, TextMeshProUGUI label) _repair;
        private static Image _enchant;

        private static TextMeshProUGUI _station;
        private static RectTransform _knotL, _knotR;
        private static Image _stationIcon;
        private static RectTransform _stationChip;
        private static TMP_Text _topic;
        /// <summary>
        /// _titleShown, _stationShown and _levelShown cache what the station header was last laid
        /// out for. Tick rebuilds the header only when one of them differs, or when _stationInit is
        /// still false.
        /// </summary>
        private static string _titleShown;
        private static GameObject _upLocked;
        private static CraftingStation _stationShown;
        private static int _levelShown = -1;
        private static bool _stationInit;
        /// <summary>
        /// For each restyled recipe-row label, this keeps the font and size it had before restyling
        /// plus the marker node added to its row, so Restore can put the font back and remove the
        /// marker.
        /// </summary>
        private static readonly List<(TMP_Text text, TMP_FontAsset font, float size, GameObject row)> _rows = new List<(TMP_Text, TMP_FontAsset, float, GameObject)>();

        /// <summary>
        /// Does nothing when the inventory GUI or its crafting panel does not exist yet. Otherwise
        /// it tears down any earlier styling and builds the new one with theme t.
        /// </summary>
        internal static void Apply(ThemeData t)
        {
            var gui = InventoryGui.instance;
            if (gui == null || gui.m_crafting == null) return;
            // Restoring first keeps a second Apply, for example after a theme change, from
            // stacking a second set of overlays on the first.
            Restore();
            _for = gui;
            _t = t;
            var c = gui.m_crafting;

            foreach (var n in new[] { "Bkg", "Darken", "TabsButtons/TabBorder" })
                _l.Off(Find<Graphic>(c, n));

            // The card is moved to the first sibling so it draws behind every stock child. The
            // negative fill margin lets it overhang the panel by 14 on each side.
            var (card, rim) = Kit.Box(c, "elrivia-panel", Theme.C(t.glass), Theme.C(t.glassLine), 12f);
            _l.Own(card);
            card.rectTransform.SetAsFirstSibling();
            Kit.Fill(card.rectTransform, -14f);
            card.raycastTarget = true;
            Knots.Corners(card, rim, 12, Theme.C(t.accent));

            _l.Rect(c, r => r.sizeDelta = new Vector2(642f, 790f));

            var title = Find<TMP_Text>(c, "topic");
            _l.Txt(title, Fonts.Norse, 24f, Theme.C(t.text));
            if (title != null) _l.Rect(title.rectTransform, r => r.anchoredPosition = new Vector2(0f, -14f));
            _topic = title;

            // The station chip sits centred at the top, over the title. Tick positions its icon,
            // level text and the two knots around the title's measured width.
            _stationChip = Kit.Node(c, "elrivia-station");
            _l.Own(_stationChip);
            _stationChip.anchorMin = _stationChip.anchorMax = new Vector2(0.5f, 1f);
            _stationChip.pivot = new Vector2(0.5f, 0.5f);
            _stationChip.anchoredPosition = new Vector2(0f, -14f);
            _stationChip.sizeDelta = new Vector2(400f, 30f);
            _stationIcon = Kit.Img(_stationChip, "Icon", null, Color.white, false);
            _stationIcon.preserveAspect = true;
            _station = Kit.Text(_stationChip, "Level", "", Fonts.Mono, 11.5f, Theme.C(t.mute));
            _station.alignment = TextAlignmentOptions.MidlineLeft;
            _knotL = Kit.Ornament(_stationChip, "elrivia-knot-l", Theme.C(t.accent), 100f, 24f);
            _knotR = Kit.Ornament(_stationChip, "elrivia-knot-r", Theme.C(t.accent), 100f, 24f, flip: true);
            // Clearing these caches forces the next Tick to lay out the header even if the station
            // and level are unchanged.
            _stationShown = null;
            _levelShown = -1;
            _stationInit = false;

            // The recipe list (236 wide) and the description (386 wide) share the 590-tall band
            // starting 196 below the top, with a 4 inset on each side.
            _l.Rect(Find<RectTransform>(c, "RecipeList"), r => { r.anchoredPosition = new Vector2(4f, -196f); r.sizeDelta = new Vector2(236f, 590f); });
            _l.Rect(Find<RectTransform>(c, "Decription"), r => { r.anchoredPosition = new Vector2(-4f, -196f); r.sizeDelta = new Vector2(386f, 590f); });

            var topLine = Kit.Img(c, "elrivia-ctopline", null, Theme.C(t.glassLine), true);
            _l.Own(topLine);
            Kit.At(topLine.rectTransform, -14f, 191f, 670f, 1f);
            Knots.Divider(topLine, false, Theme.C(t.accent));

            CraftFilter.Build(c, t, _l);
            _view = new RecipeView(c, t, _l);
            Pages.Build(c, t, _l);
            _card = new DetailCard(Find<RectTransform>(c, "Decription"), gui, t, _l);

            _l.Rect(Find<RectTransform>(c, "RecipeList/Recipes"), r => r.sizeDelta = new Vector2(236f, r.sizeDelta.y));

            var divider = Kit.Img(c, "elrivia-line", null, Theme.C(t.glassLine), true);
            _l.Own(divider);
            divider.rectTransform.anchorMin = new Vector2(0f, 1f);
            divider.rectTransform.anchorMax = new Vector2(1f, 1f);
            divider.rectTransform.pivot = new Vector2(0.5f, 1f);
            divider.rectTransform.anchoredPosition = new Vector2(0f, -38f);
            divider.rectTransform.sizeDelta = new Vector2(28f, 1f);

            // tabIndex only advances for tabs that exist. If the craft tab is null, the upgrade
            // tab takes the first slot's numbers.
            var tabIndex = 0;
            foreach (var tab in new[] { gui.m_tabCraft, gui.m_tabUpgrade })
            {
                if (tab == null) continue;
                var tr = (RectTransform)tab.transform;
                var tabParent = tr.parent;
                // The craft tab is 57 wide at x 5 and the upgrade tab is 95 wide at x 66, which
                // leaves a gap of 4 after the craft tab ends at 62. tw is read before the
                // post-increment on the tx line.
                var tw = tabIndex == 0 ? 57f : 95f; var tx = tabIndex++ == 0 ? 5f : 66f;
                // Each tab is moved under the crafting panel so the absolute positions below
                // apply. The undo puts it back under its original parent, if both still exist.
                _l.Do(() => tr.SetParent(c, false), () => { if (tr != null && tabParent != null) tr.SetParent(tabParent, false); });
                _l.Rect(tr, r => { r.pivot = r.anchorMin = r.anchorMax = new Vector2(0f, 1f); r.anchoredPosition = new Vector2(tx, -39f); r.sizeDelta = new Vector2(tw, 44f); });
                var btc = tab.GetComponent<ButtonTextColor>();
                if (btc != null && btc.enabled)
                    _l.Do(() => btc.enabled = false, () => { if (btc != null) btc.enabled = true; });
                var tr0 = tab.transition;
                // With no transition, the Selectable no longer tints or swaps the tab image, so
                // only the face overlay and Tick's colouring show state.
                _l.Do(() => tab.transition = Selectable.Transition.None, () => { if (tab != null) tab.transition = tr0; });
                var bimg = tab.GetComponent<Image>();
                var mat0 = bimg != null ? bimg.material : null;
                if (bimg != null)
                    _l.Do(() => bimg.material = null, () => { if (bimg != null) bimg.material = mat0; });
                _tabs.Add(tab);

                // The locked shell is built only for the upgrade tab, at the same x and size, and
                // Tick toggles it against the vanilla tab.
                if (tab == gui.m_tabUpgrade)
                {
                    // the vanilla tab vanishes while there is no station, which collapses this layout — hold its seat open
                    var locked = Kit.Img(c, "elrivia-upgrade-locked", null, new Color(0f, 0f, 0f, 0f), true);
                    _l.Own(locked);
                    Kit.At(locked.rectTransform, tx, 39f, tw, 44f);
                    var ltxt = Kit.Text(locked.rectTransform, "T", "Upgrade", Fonts.Medium, 13.5f, Theme.C(t.mute));
                    Kit.At(ltxt.rectTransform, 12f, 0f, 60f, 44f);
                    ltxt.alignment = TextAlignmentOptions.MidlineLeft;
                    var lk = Kit.IconImg(locked.rectTransform, "lock", Theme.C(t.mute), 12f);
                    Kit.At(lk.rectTransform, 72f, 16f, 12f, 12f);
                    // give the shell the game's tooltip so the reason shows on hover
                    var tip = locked.gameObject.AddComponent<UITooltip>();
                    // The tooltip prefab is borrowed from the player grid's element prefab. The
                    // shell only becomes a raycast target with its text when that prefab carries a
                    // UITooltip.
                    var src = gui.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>();
                    if (src != null)
                    {
                        locked.raycastTarget = true;
                        tip.m_tooltipPrefab = src.m_tooltipPrefab;
                        tip.Set("Upgrade", "Needs a crafting station.");
                    }
                    _upLocked = locked.gameObject;
                }

                // The face covers the whole tab, and raycastTarget false lets clicks pass through
                // to the Button underneath.
                var face = Kit.Img(tr, "elrivia-face", null, new Color(0f, 0f, 0f, 0f), true);
                _l.Own(face);
                Kit.Fill(face.rectTransform, 0f);
                face.raycastTarget = false;
                var vanilla = tab.GetComponentInChildren<TMP_Text>();
                var label = Kit.Text(face.rectTransform, "T", vanilla != null ? Localization.instance.Localize(vanilla.text) : "", Fonts.Medium, 13.5f, Theme.C(t.dim));
                label.alignment = TextAlignmentOptions.Center;
                Kit.Fill(label.rectTransform, 0f);
                // The text becomes sentence case; for example "CRAFT" becomes "Craft". An empty
                // string is left as is, which avoids indexing past its end.
                label.text = label.text.Length <= 0 ? label.text : char.ToUpperInvariant(label.text[0]) + label.text.Substring(1).ToLowerInvariant();
                // "On" is a strip along the bottom edge, inset 12 at each side. Tick shows it only
                // on the selected tab.
                var on = (Graphic)Kit.Panel(face.rectTransform, "On", Theme.C(t.accent), 1f);
                on.rectTransform.anchorMin = new Vector2(0f, 0f);
                on.rectTransform.anchorMax = new Vector2(1f, 0f);
                on.rectTransform.pivot = new Vector2(0.5f, 0f);
                on.rectTransform.offsetMin = new Vector2(12f, -1f);
                on.rectTransform.offsetMax = new Vector2(-12f, 1f);
                if (vanilla != null) _l.Rect(vanilla.rectTransform, r => r.localScale = Vector3.zero);

                _l.Img(tab.GetComponent<Image>(), Kit.Rounded(8), new Color(0f, 0f, 0f, 0f));
                var b = tab;
                var cbt = b.colors;
                var dim0 = cbt;
                dim0.disabledColor = new Color(1.6f, 1.6f, 1.6f, 1f);
                _l.Do(() => b.colors = dim0, () => { if (b != null) b.colors = cbt; });
                _l.Txt(tab.GetComponentInChildren<TMP_Text>(), Fonts.Medium, 13f, Theme.C(t.text));
            }

            // The list gets a translucent dark rounded backing, while the description backing is
            // fully transparent because the card behind already provides one.
            var list = Find<Image>(c, "RecipeList/Recipes");
            _l.Img(list, Kit.Rounded(10), new Color(0f, 0f, 0f, 0.28f));
            var panel = Find<Image>(c, "Decription");
            _l.Img(panel, Kit.Rounded(10), new Color(0f, 0f, 0f, 0f));

            foreach (Transform req in Find<Transform>(c, "Decription/requirements"))
            {
                _l.Img(req.GetComponent<Image>(), Kit.Rounded(10), new Color(0f, 0f, 0f, 0.30f));
                _l.Txt(Find<TMP_Text>(req, "res_name"), Fonts.Medium, 11f, Theme.C(t.dim));
                _l.Txt(Find<TMP_Text>(req, "res_amount"), Fonts.Mono, 12f, Theme.C(t.text));
            }

            // craft: a filled bar that carries the verb itself
            if (gui.m_craftButton != null)
            {
                // The stock button image is made transparent and an accent panel with its own
                // label is laid over it. Tick drives that panel's colour and text.
                var bt = (RectTransform)gui.m_craftButton.transform;
                _l.Img(bt.GetComponent<Image>(), Kit.Rounded(8), new Color(0f, 0f, 0f, 0f));
                _craftFace = Kit.Panel(bt, "elrivia-face", Theme.C(t.accent), 8f);
                _l.Own(_craftFace);
                Kit.Fill(_craftFace.rectTransform, 0f);
                _craftFace.raycastTarget = false;
                _craftText = Kit.Text(_craftFace.rectTransform, "T", "Craft", Fonts.Bold, 14f, new Color(0.02f, 0.08f, 0.05f));
                _craftText.alignment = TextAlignmentOptions.Center;
                Kit.Fill(_craftText.rectTransform, 0f);
                // Auto-sizing between 11 and 14 lets the longer "Missing materials" text from Tick
                // fit the same bar.
                _craftText.enableAutoSizing = true;
                _craftText.fontSizeMin = 11f;
                _craftText.fontSizeMax = 14f;
                var ctx = gui.m_craftButton.GetComponentInChildren<TMP_Text>();
                if (ctx != null) _l.Rect(ctx.rectTransform, r => r.localScale = Vector3.zero);
            }

            // Progress is stretched to fill its parent, so the bar inside it is wider than its
            // default layout; Tick chases the resulting width.
            _l.Rect(Find<RectTransform>(c, "Decription/craft_button_panel/Progress"), r =>
            {
                r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero;
            });
            var prog = Find<TMP_Text>(c, "Decription/craft_button_panel/Progress/Text");
            _l.Txt(prog, Fonts.Bold, 14f, Color.white);
            if (prog != null) _l.Rect(prog.rectTransform, r => { r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero; });
            _progress = Find<GuiBar>(c, "Decription/craft_button_panel/Progress/progressbar");
            _progressW = -1f;
            // There is nothing to apply here; the entry only gives Restore a step that sets the
            // bar width back to 320.
            var pg0 = _progress; _l.Do(() => { }, () => { if (pg0 != null) pg0.SetWidth(320f); });
            var bar = Find<Image>(c, "Decription/craft_button_panel/Progress/progressbar/bar");
            _l.Img(bar, Kit.Rounded(8), Theme.C(t.accent));
            var barBg = Find<Image>(c, "Decription/craft_button_panel/Progress/progressbar/bkg");
            _l.Img(barBg, Kit.Rounded(8), new Color(0f, 0f, 0f, 0.6f));

            // The stock station icon and level are hidden because the station chip shows them
            // instead.
            foreach (var n in new[] { "station_icon", "Level", "Level/level_text" })
                _l.Off(Find<Graphic>(c, n));

            foreach (var n in new[] { "RepairSimple", "selected_frame/repairpanel" })
                _l.Off(Find<Graphic>(c, n));
            if (gui.m_repairButtonGlow != null) _l.Off(gui.m_repairButtonGlow);

            // repair leads the lower row, enchant sits beside it — both float above the craft bar
            if (gui.m_repairButton != null)
            {
                var rb = gui.m_repairButton;
                var rbp = rb.transform.parent;
                // lift a glyph off the vanilla button's own artwork
                Sprite rIcon = null;
                // Each non-glow sprite overwrites rIcon until one whose name contains "repair" or
                // "hammer" stops the loop. Without such a match, the last sprite found wins, and
                // with no sprite at all the built-in "hammer" icon is used.
                foreach (var gi in rb.GetComponentsInChildren<Image>(true))
                    if (gi.sprite != null && gi != gui.m_repairButtonGlow)
                    {
                        rIcon = gi.sprite;
                        if (gi.sprite.name.Contains("repair") || gi.sprite.name.Contains("hammer")) break;
                    }
                // Repair is 100 wide with its right edge 4 from the panel's right edge, so it
                // spans -104 to -4. Enchant is 108 wide ending at -110, which leaves a 6 gap
                // between the two.
                var repairBtn = Pill(c, rb, rIcon ?? Kit.Icon("hammer"), "Repair", new Vector2(-4f, -46f), 100f);
                _repair = (repairBtn.body, repairBtn.edge, repairBtn.icon, repairBtn.label);
                // The enchant button is looked up only as a sibling named "enchantment_menu" next
                // to the repair button's original parent slot.
                var eb = rbp != null ? rbp.Find("enchantment_menu")?.GetComponent<Button>() : null;
                if (eb != null)
                {
                    Sprite eIcon = null;
                    var gi = eb.transform.Find("Image")?.GetComponent<Image>();
                    if (gi != null) eIcon = gi.sprite;
                    _enchant = Pill(c, eb, eIcon, "Enchant", new Vector2(-110f, -46f), 108f).body;
                    // its plate comes from a sibling mod's render loop — take it down like the repair panel does
                    if (gui.m_repairPanel != null)
                        foreach (Transform ch in gui.m_repairPanel.parent)
                            if (ch.name == gui.m_repairPanel.name + "(Clone)")
                                foreach (var gi0 in ch.GetComponentsInChildren<Graphic>(true)) _l.Off(gi0);
                    Ves.ScrollTip(gui.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>()?.m_tooltipPrefab, _l);
                    // its rows answer the wheel on their own taste — widen the run instead
                    var info = HarmonyLib.AccessTools.Field(Types.Find("kg.ValheimEnchantmentSystem.UI.Info_UI"), "_view")?.GetValue(null) as Component;
                    if (info != null)
                        foreach (var sr in info.GetComponentsInChildren<ScrollRect>(true))
                        {
                            var r = sr; var was = r.scrollSensitivity;
                            // Each ScrollRect under that view gets a scroll sensitivity of 1500,
                            // and the undo puts its own earlier value back.
                            _l.Do(() => r.scrollSensitivity = 1500f, () => { if (r != null) r.scrollSensitivity = was; });
                        }
                }
            }
        }

        /// <summary>
        /// Moves button b under the crafting panel, anchors it by its top-right corner at `at`, w
        /// wide and 30 tall, and replaces every graphic it had with a box, icon and label. It
        /// returns the new parts for Tick to recolour.
        /// </summary>
        private static (Image body, Image edge, Image icon, TextMeshProUGUI label) Pill(RectTransform c, Button b, Sprite icon, string label, Vector2 at, float w)
        {
            var bt = (RectTransform)b.transform;
            var pb = bt.parent;
            _l.Do(() => bt.SetParent(c, false), () => { if (bt != null && pb != null) bt.SetParent(pb, false); });
            _l.Rect(bt, r =>
            {
                r.pivot = r.anchorMin = r.anchorMax = new Vector2(1f, 1f);
                r.anchoredPosition = at;
                r.sizeDelta = new Vector2(w, 30f);
            });
            // The search includes inactive children (true), so graphics that turn on later stay
            // hidden as well.
            foreach (var v in b.GetComponentsInChildren<Graphic>(true)) _l.Off(v);

            // every vanilla state — hover, press, disabled-but-active — is an inert colour read, not a feature
            var tr0 = b.transition;
            _l.Do(() => b.transition = Selectable.Transition.None, () => { if (b != null) b.transition = tr0; });

            var (body, edge) = Kit.Box(bt, "elrivia-" + label.ToLowerInvariant(), Theme.C(_t.raised), Theme.C(_t.glassLine), 8f);
            _l.Own(body);
            Kit.Fill(body.rectTransform, 0f);
            body.raycastTarget = true;
            var img = Kit.Img(body.rectTransform, "I", icon, Color.white, false);
            Kit.At(img.rectTransform, 8f, 4f, 22f, 22f);
            img.preserveAspect = true;
            var txt = Kit.Text(body.rectTransform, "T", label, Fonts.Medium, 12.5f, Theme.C(_t.dim));
            txt.alignment = TextAlignmentOptions.MidlineLeft;
            // The label starts at 38, after the 22-wide icon placed at 8. Its width w - 42 leaves
            // a 4 right margin; for repair, 100 gives 58.
            Kit.At(txt.rectTransform, 38f, 0f, w - 42f, 30f);
            b.targetGraphic = edge; // the pointer keeps a face to read

            // a canvas of its own, or a sibling mod's panel lands on top of it
            var pc = bt.GetComponent<Canvas>();
            // A Canvas and GraphicRaycaster are added only when the button has none. The undo
            // destroys just these added components, so an existing canvas is left in place.
            if (pc == null)
            {
                pc = bt.gameObject.AddComponent<Canvas>();
                var gr = bt.gameObject.AddComponent<GraphicRaycaster>();
                var cvv = pc;
                _l.Do(() => { }, () => { if (gr != null) UnityEngine.Object.Destroy(gr); if (cvv != null) UnityEngine.Object.Destroy(cvv); });
            }
            OnTop(pc);
            return (body, edge, img, txt);
        }

        /// <summary>
        /// Passes the sorting order of the root canvas above the button's parent as the base. It
        /// falls back to 600 when there is no parent or no canvas above it.
        /// </summary>
        private static void OnTop(Canvas cv) =>
            CanvasPatch.Raise(cv, cv.transform.parent != null ? cv.transform.parent.GetComponentInParent<Canvas>()?.rootCanvas.sortingOrder ?? 600 : 600);

        /// <summary>
        /// Per-frame upkeep. It returns unless Apply has run, a theme is set and the inventory is
        /// visible.
        /// </summary>
        internal static void Tick()
        {
            if (_for == null || _t == null || !InventoryGui.IsVisible()) return;
            Plugin.Timed("crafting.list", () => _view?.Tick(_for));
            Plugin.Timed("crafting.pages", Pages.Tick);

            if (_station != null && Player.m_localPlayer != null)
            {
                var cur = Player.m_localPlayer.GetCurrentCraftingStation();
                var level = cur != null ? cur.GetLevel() : 0;
                var shown = _topic != null ? _topic.text : "";
                // The header is rebuilt on the first pass or whenever the station, its level or
                // the title text changes; otherwise the layout below is skipped that frame.
                if (!_stationInit || cur != _stationShown || level != _levelShown || shown != _titleShown)
                {
                    _stationInit = true;
                    _stationShown = cur;
                    _levelShown = level;
                    _titleShown = shown;
                    // With no station (cur null), the level is 0, the text is empty and the icon
                    // is hidden.
                    _station.text = cur == null ? "" : $"level {level}";
                    _stationIcon.sprite = cur != null ? cur.m_icon : null;
                    _stationIcon.enabled = _stationIcon.sprite != null;

                    // the row stays centred on the title; the knots close the gap the title leaves on each side
                    var halfW = (_topic != null ? Kit.W(_topic) : 80f) / 2f;
                    // Everything is placed relative to the title's half width (80 when there is no
                    // title). For a 160-wide title, halfW is 80, the icon is centred at -98 and
                    // the level text starts at 90.
                    _stationIcon.rectTransform.pivot = _stationIcon.rectTransform.anchorMin = _stationIcon.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                    _stationIcon.rectTransform.anchoredPosition = new Vector2(-halfW - 18f, 0f);
                    _stationIcon.rectTransform.sizeDelta = new Vector2(26f, 26f);
                    _station.rectTransform.anchorMin = _station.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                    _station.rectTransform.pivot = new Vector2(0f, 0.5f);
                    _station.rectTransform.anchoredPosition = new Vector2(halfW + 10f, -1f);
                    _station.rectTransform.sizeDelta = new Vector2(120f, 30f);
                    // Each knot fills from its gap out to 327 from the centre, but never narrower
                    // than 40. With halfW 80 and the icon shown, gapL is 123 and the left knot
                    // width is 204. With a 50-wide level text, gapR is 152 and the right knot
                    // width is 175.
                    const float half = 327f;
                    var gapL = halfW + (_stationIcon.enabled ? 43f : 12f);
                    var gapR = halfW + (cur != null ? 22f + Kit.W(_station) : 12f);
                    Kit.OrnamentWidth(_knotL, Mathf.Max(40f, half - gapL));
                    Kit.OrnamentWidth(_knotR, Mathf.Max(40f, half - gapR));
                    // Each knot is offset by half its current width beyond the gap, so its inner
                    // end sits at the gap's edge.
                    _knotL.anchoredPosition = new Vector2(-gapL - _knotL.sizeDelta.x / 2f, 0f);
                    _knotR.anchoredPosition = new Vector2(gapR + _knotR.sizeDelta.x / 2f, 0f);
                }
            }

            // the locked shell stands in while the vanilla upgrade tab is hidden
            if (_upLocked != null && _for.m_tabUpgrade != null)
            {
                // The shell is shown exactly when the vanilla upgrade tab is inactive, and
                // SetActive is called only on a change.
                var unlocked = !_for.m_tabUpgrade.gameObject.activeSelf;
                if (_upLocked.activeSelf != unlocked) _upLocked.SetActive(unlocked);
            }

            // ctrl+f drops the caret into the filter field
            if (ZInput.GetKey(KeyCode.LeftControl, true) && ZInput.GetKeyDown(KeyCode.F, true)) CraftFilter.FocusSearch();

            // craft reads as the verb it is — its bare label left a ready panel indistinguishable from an empty one
            if (_craftFace != null && _for.m_craftButton != null)
            {
                // When interactable, the bar uses the accent colour, dark text and the vanilla
                // label text ("Craft" if none). Otherwise it shows a faint face with the
                // mute-coloured "Missing materials".
                var can = _for.m_craftButton.interactable;
                var was = _for.m_craftButton.GetComponentInChildren<TMP_Text>();
                _craftFace.color = can ? Theme.C(_t.accent) : new Color(1f, 1f, 1f, 0.08f);
                _craftText.color = can ? new Color(0.02f, 0.08f, 0.05f) : Theme.C(_t.mute);
                _craftText.text = can ? (was != null ? was.text : "Craft") : "Missing materials";
            }

            // the bar is stretched wider at apply time, but the game re-lays it out every frame and
            // restores its own width — chase it until it holds what we asked for
            if (_progress != null && _progress.isActiveAndEnabled)
            {
                var w = ((RectTransform)_progress.transform).rect.width;
                // Widths of 1 or less, as before layout, are ignored. The 0.5 tolerance keeps
                // SetWidth from being called every frame over float noise.
                if (w > 1f && Mathf.Abs(w - _progressW) > 0.5f)
                {
                    _progressW = w;
                    _progress.SetWidth(w);
                }
            }

            // repair rests quiet while nothing is damaged
            if (_repair.body != null && _for.m_repairButton != null)
            {
                // The repair pill uses accent colours when the button is interactable and muted
                // ones otherwise; the icon drops to 45% alpha when inactive.
                var live = _for.m_repairButton.interactable;
                _repair.body.color = Theme.C(live ? _t.accent : _t.glassLine);
                _repair.edge.color = Theme.C(live ? _t.accentSoft : _t.raised);
                _repair.icon.color = new Color(1f, 1f, 1f, live ? 1f : 0.45f);
                _repair.label.color = live ? Color.white : Theme.C(_t.mute);
            }

            // mod panels (enchant) publish their canvases on their own ticks — hold ours above them
            if (_repair.body != null) OnTop(_repair.body.transform.parent.GetComponent<Canvas>());
            if (_enchant != null) OnTop(_enchant.transform.parent.GetComponent<Canvas>());

            // with no damaged tool repair hides and enchant slides under it — pull enchant right instead
            if (_enchant != null && _for.m_repairButton != null)
            {
                var ert = (RectTransform)_enchant.transform.parent;
                // If the repair button is inactive, enchant moves into repair's -4 slot; otherwise
                // it stays at -110. It is written only when the x differs.
                var target = _for.m_repairButton.gameObject.activeSelf ? -110f : -4f;
                if (ert.anchoredPosition.x != target) ert.anchoredPosition = new Vector2(target, -46f);
            }

            Plugin.Timed("crafting.card", () => _card?.Tick());

            // The selected tab is the non-interactable one. It gets white text and its "On" strip,
            // and the others get dim text and no strip.
            foreach (var tab in _tabs)
            {
                if (tab == null || !tab.gameObject.activeInHierarchy) continue;
                var on = !tab.interactable;
                var face = tab.transform.Find("elrivia-face");
                if (face == null) continue;
                face.GetComponentInChildren<TMP_Text>().color = on ? Color.white : Theme.C(_t.dim);
                var pip = face.Find("On");
                if (pip != null && pip.gameObject.activeSelf != on) pip.gameObject.SetActive(on);
            }

            var root = _for.m_recipeListRoot;
            if (root == null) return;
            for (var i = 0; i < root.childCount; i++)
            {
                var child = root.GetChild(i);
                var plate = child.Find("elrivia");
                var label = Find<TMP_Text>(child, "name");
                // A row is skipped once it has a marker, unless its label has lost its font. Rows
                // with no marker, or whose label font is null, are rebuilt.
                if (plate != null && (label == null || label.font != null)) continue;

                // vanilla repaints these rows every tick — our plate is the only thing that outlives that
                if (plate != null) UnityEngine.Object.DestroyImmediate(plate.gameObject);
                var row = Kit.Node(child, "elrivia").gameObject;
                // The marker is kept inactive; it only flags the row as handled.
                row.SetActive(false);
                var bkg = Find<Image>(child, "bkg");
                if (bkg != null) bkg.color = new Color(1f, 1f, 1f, 0.03f);
                var sel = Find<Image>(child, "selected");
                if (sel != null)
                {
                    sel.sprite = Kit.Rounded(6);
                    sel.type = Image.Type.Sliced;
                    sel.color = Theme.C(_t.accentSoft);
                }
                // The font is captured before it is overridden below, falling back to the recipe
                // prefab's font. Restore puts this font back.
                var vanilla = Find<TMP_Text>(child, "name")?.font ?? _for.m_recipeElementPrefab.GetComponentInChildren<TMP_Text>(true)?.font;
                if (label != null)
                {
                    // Entries whose marker was destroyed are pruned before adding, so _rows does
                    // not grow as rows are rebuilt.
                    _rows.RemoveAll(r => r.row == null);
                    _rows.Add((label, vanilla, label.fontSize, row));
                    label.font = Fonts.Medium;
                    label.fontSize = 13.5f;
                    label.enableAutoSizing = false;
                }

                var icon = Find<RectTransform>(child, "icon");
                // In grid mode the tile gets a raised rounded backing and the icon fills it with a
                // 6 inset. In list mode the icon is a 26 square at x 6.
                if (CraftFilter.Grid)
                {
                    if (bkg != null)
                    {
                        bkg.sprite = Kit.Rounded(8);
                        bkg.type = Image.Type.Sliced;
                        bkg.color = Theme.C(_t.raised);
                    }
                    if (icon != null)
                    {
                        icon.anchorMin = Vector2.zero; icon.anchorMax = Vector2.one;
                        icon.offsetMin = new Vector2(6f, 6f); icon.offsetMax = new Vector2(-6f, -6f);
                    }
                }
                else if (icon != null)
                {
                    icon.sizeDelta = new Vector2(26f, 26f);
                    icon.anchoredPosition = new Vector2(6f, 0f);
                }
                if (label != null) label.rectTransform.anchoredPosition = new Vector2(40f, 0f);
            }
        }

        /// <summary>
        /// It clears the cached references first, so the next Tick returns early. It then tears
        /// down the filter and pages, restores row fonts, destroys row markers, and finally undoes
        /// the ledger. _t is left set, but Tick also requires _for.
        /// </summary>
        internal static void Restore()
        {
            _tabs.Clear();
            _view = null; _card = null;
            _craftFace = null; _craftText = null;
            _progress = null; _repair = default; _enchant = null;
            _station = null; _stationIcon = null; _stationChip = null;
            _knotR = _knotL = null;
            _upLocked = null;
            CraftFilter.Destroy();
            Pages.Destroy();
            foreach (var (text, font, size, row) in _rows)
            {
                // Each label gets back the font and size recorded when its row was restyled. Null
                // checks skip labels and markers that Unity has already destroyed.
                if (text != null) { text.font = font; text.fontSize = size; }
                if (row != null) UnityEngine.Object.Destroy(row);
            }
            _rows.Clear();
            _l.Undo();
            _for = null;
        }

        /// <summary>
        /// Returns null for a null root, a path that does not resolve, or a transform without a T
        /// component.
        /// </summary>
        private static T Find<T>(Transform root, string path) where T : Component
        {
            var t = root != null ? root.Find(path) : null;
            return t != null ? t.GetComponent<T>() : null;
        }
    }
}
