/*
 * Replaces the inventory window's recipe detail area with a custom scrolled card, a requirements
 * grid, a queue note and a craft-quantity stepper. The constructor moves the game's icon, name and
 * description into an invisible holder and registers each change with the ledger l, with an undo
 * that restores it. It then builds the new widgets. Tick does all the later work: it syncs the
 * stepper to the game's multi-craft amount, refreshes the queue note, redraws the requirements
 * through Reqs, and rebuilds the card through Build when the shown name, description or favourite
 * changes. Build parses the game's tooltip text into a description, tags and stat tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    // Hides the vanilla recipe icon, name and description in an invisible holder and
    // builds our own scrolled detail card, requirements grid and craft stepper instead.
    internal sealed class DetailCard
    {
        /// <summary>
        /// _view is the masked scroll viewport, _root is its scrolling content, and _reqs is the
        /// requirements grid below it.
        /// </summary>
        private readonly RectTransform _root, _view, _reqs;
        private readonly InventoryGui _g;
        private readonly ThemeData _t;
        /// <summary>
        /// _shown is the stamp of the last built card. _reqSig and _reqNext form Reqs' cheap
        /// one-second gate. _reqKey is the full key, including stock counts, that Reqs last drew.
        /// </summary>
        private string _shown, _reqKey, _reqSig;
        private float _reqNext;
        /// <summary>
        /// The game's multi-craft amount, captured once. Tick writes it back whenever the stepper
        /// is at 1.
        /// </summary>
        private readonly int _baseMulti;
        private TextMeshProUGUI _qtyText, _note, _reqLabel;
        /// <summary>
        /// _qty is the stepper value and stays at least 1. The -1 starting value of _qtyShown makes
        /// the first Tick write the quantity label.
        /// </summary>
        private int _qty = 1, _qtyShown = -1, _queueShown = -1;

        internal DetailCard(RectTransform desc, InventoryGui g, ThemeData t, Ledger l)
        {
            _g = g; _t = t;
            // Maps each vanilla parent to one holder, so elements that share a parent end up in
            // the same hidden holder.
            var vanilla = new Dictionary<Transform, RectTransform>();
            foreach (var r in new[] { g.m_recipeIcon?.rectTransform, g.m_recipeName?.rectTransform, g.m_recipeDecription?.rectTransform })
            {
                // Skips elements the GUI lacks or that are detached.
                if (r == null || r.parent == null) continue;
                var parent = r.parent;
                // The sibling index is captured before the move so the undo can put the element
                // back in its original order.
                var at = r.GetSiblingIndex();
                if (!vanilla.TryGetValue(parent, out var holder))
                {
                    holder = vanilla[parent] = l.Own(Kit.Node(parent, "elrivia-vanilla-detail"));
                    holder.anchorMin = Vector2.zero; holder.anchorMax = Vector2.one;
                    holder.offsetMin = holder.offsetMax = Vector2.zero;
                    var cg = holder.gameObject.AddComponent<CanvasGroup>();
                    // The holder has alpha 0 and takes no input, so the vanilla elements stay
                    // alive but are unseen and unclickable. Tick still reads their text, sprite
                    // and enabled state.
                    cg.alpha = 0; cg.blocksRaycasts = false; cg.interactable = false;
                }
                var into = holder;
                // The undo re-parents the element to where it came from, and is guarded in case
                // either object has been destroyed.
                l.Do(() => r.SetParent(into, false),
                    () => { if (r != null && parent != null) { r.SetParent(parent, false); r.SetSiblingIndex(at); } });
            }

            // Scrolled view above the requirements. RectMask2D needs no Graphic.
            // Reqs() moves its bottom edge to make room for the grid.
            _view = Kit.Node(desc, "elrivia-detail"); l.Own(_view);
            _view.anchorMin = new Vector2(0, 0); _view.anchorMax = new Vector2(1, 1);
            // A starting bottom edge only. Reqs later sets it to 100 + grid height + 26, for
            // example 222 when the grid has two rows.
            _view.offsetMin = new Vector2(0, 262); _view.offsetMax = Vector2.zero;
            _view.gameObject.AddComponent<RectMask2D>();
            // A fully transparent Image gives the viewport a raycast target, so drag and wheel
            // events land anywhere inside it.
            _view.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);

            // The content is anchored and pivoted at the top. Build sets its height, so the
            // ScrollRect only scrolls when the content is taller than the viewport.
            _root = Kit.Node(_view, "Content"); // fills from TOP, grows down, scrolls
            _root.anchorMin = new Vector2(0, 1); _root.anchorMax = new Vector2(1, 1);
            _root.pivot = new Vector2(0.5f, 1f);
            _root.anchoredPosition = Vector2.zero;
            var scroll = _view.gameObject.AddComponent<ScrollRect>();
            scroll.content = _root; scroll.horizontal = false;
            // Clamped movement stops the content at its ends without any elastic overshoot.
            scroll.scrollSensitivity = 1500f; scroll.movementType = ScrollRect.MovementType.Clamped;
            var track = Kit.Node(_view, "Bar");
            track.anchorMin = new Vector2(1, 0); track.anchorMax = Vector2.one;
            track.pivot = new Vector2(1f, 0.5f);
            // The track is 4 px wide, 8 px shorter than the viewport (4 px inset at each end), and
            // sits 2 px in from the right edge.
            track.sizeDelta = new Vector2(4, -8); track.anchoredPosition = new Vector2(-2, 0);
            var hBar = Kit.Panel(track, "Handle", Theme.C(t.line2), 2f);
            Kit.Fill(hBar.rectTransform);
            var bar = track.gameObject.AddComponent<Scrollbar>();
            bar.direction = Scrollbar.Direction.BottomToTop;
            bar.handleRect = hBar.rectTransform; bar.targetGraphic = hBar;
            scroll.verticalScrollbar = bar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // Our own requirements label and grid; the vanilla block is scaled to zero.
            _reqLabel = Kit.Text(desc, "elrivia-requires", "REQUIRES", Fonts.Mono, 12.5f, Theme.C(t.mute));
            // Anchored bottom-left. Reqs moves it to 6 px above the grid's top edge.
            _reqLabel.rectTransform.anchorMin = _reqLabel.rectTransform.anchorMax = _reqLabel.rectTransform.pivot = new Vector2(0, 0);
            _reqLabel.rectTransform.anchoredPosition = new Vector2(14, 244);
            _reqLabel.rectTransform.sizeDelta = new Vector2(200, 16);
            l.Rect(desc.Find("requirements") as RectTransform, r => r.localScale = Vector3.zero);
            _reqs = Kit.Node(desc, "elrivia-reqs"); l.Own(_reqs);
            _reqs.anchorMin = _reqs.anchorMax = _reqs.pivot = new Vector2(0, 0);
            // The grid's bottom sits 100 px up. Its 136 px height is replaced by 45 or 96 once
            // Reqs runs.
            _reqs.anchoredPosition = new Vector2(14, 100);
            _reqs.sizeDelta = new Vector2(358, 136);

            _note = Kit.Text(desc, "elrivia-craftnote", "Crafted items go to your backpack.", Fonts.Medium, 13.5f, Theme.C(t.mute));
            l.Own(_note);
            _note.richText = true;
            _note.rectTransform.anchorMin = _note.rectTransform.anchorMax = _note.rectTransform.pivot = new Vector2(0, 0);
            _note.rectTransform.anchoredPosition = new Vector2(14, 14);
            // The note is narrower when the queue is enabled, so it stays clear of the 76 px Queue
            // button in the bottom-right corner.
            _note.rectTransform.sizeDelta = new Vector2(CraftQueue.On.Value ? 272 : 358, 28);
            _baseMulti = g.m_multiCraftAmount;
            {
                var base0 = _baseMulti;
                // The do-action is empty. Only the undo matters: it puts the multi-craft amount
                // back to the captured value and clears the touch flag that Tick may have set.
                l.Do(() => { }, () => { if (g != null) { g.m_multiCraftAmount = base0; TouchMulti(g) = false; } });
            }
            // Squeeze it clear of Queue + the stepper.
            l.Rect(desc.Find("craft_button_panel") as RectTransform, r =>
            {
                r.anchorMin = new Vector2(0, 0); r.anchorMax = new Vector2(1, 0);
                // This keeps the craft button in the band from 50 to 90 px above the bottom. It
                // also leaves 214 px free on the right, which holds the 192 px stepper, its 14 px
                // margin and an 8 px gap.
                r.offsetMin = new Vector2(14, 50); r.offsetMax = new Vector2(-214, 90);
            });
            if (CraftQueue.On.Value)
            {
                var q = l.Own(Kit.Node(desc, "elrivia-queue"));
                q.anchorMin = q.anchorMax = q.pivot = new Vector2(1, 0);
                q.anchoredPosition = new Vector2(-14, 6); q.sizeDelta = new Vector2(76, 40);
                // Queues the selected recipe at the current stepper quantity. Outside the craft
                // tab, nothing is queued.
                Btn(q, "Queue", 0, 76, () =>
                {
                    var r = _g.InCraftTab() ? Selected() : null;
                    if (r != null) CraftQueue.Add(r, _qty);
                });
            }

            // −/N/+, Max and Reset sit beside the craft button, in its 40px band.
            var step = l.Own(Kit.Node(desc, "elrivia-stepper"));
            step.anchorMin = step.anchorMax = step.pivot = new Vector2(1, 0);
            // The layout fills exactly 192 px: − at 0 (34 wide), N at 36 (30), + at 68 (34), Max
            // at 106 (48) and Reset at 158 (34).
            step.anchoredPosition = new Vector2(-14, 50); step.sizeDelta = new Vector2(192, 40);
            Btn(step, "−", 0, 34, () => SetQty(_qty - 1));
            _qtyText = Kit.Text(step, "N", "1", Fonts.Mono, 15f);
            _qtyText.alignment = TextAlignmentOptions.Center;
            Kit.At(_qtyText.rectTransform, 36, 0, 30, 40);
            Btn(step, "+", 68, 34, () => SetQty(_qty + 1));
            Btn(step, "Max", 106, 48, () => SetQty(MaxQty()));

            // Reset is built by hand rather than through Btn because it shows an icon instead of a
            // text label.
            var (reset, rst) = Kit.Box(step, "Reset", Theme.C(t.raised), Theme.C(t.line2), 8f);
            Kit.At(reset.rectTransform, 158, 0, 34, 40);
            Kit.At(Kit.IconImg(reset.rectTransform, "undo", Theme.C(t.dim), 16f).rectTransform, 9, 12, 16, 16);
            // Without a raycast target, the Button would never receive clicks.
            reset.raycastTarget = true;
            var rb = reset.gameObject.AddComponent<Button>();
            rb.targetGraphic = rst;
            rb.onClick.AddListener(() => SetQty(1));
        }

        /// <summary>
        /// Draws the star toggle at the card's top right, filled and highlighted when the recipe is
        /// a favourite. The click only toggles the state. Tick's stamp includes the favourite flag,
        /// so the next Tick rebuilds the card with the new look.
        /// </summary>
        private void FavBtn(Recipe r)
        {
            var fav = RecipeView.IsFav(r);
            var (b, f) = Kit.Box(_root, "Fav", fav ? Theme.C(_t.raised) : new Color(0, 0, 0, 0), fav ? Theme.C(_t.stamina) : Theme.C(_t.line2), 8f);
            Kit.At(b.rectTransform, 330, 20, 34, 34);
            Kit.At(Kit.Img(b.rectTransform, "S", Kit.Star(), fav ? Theme.C(_t.stamina) : Theme.C(_t.mute)).rectTransform, 9, 9, 16, 16);
            b.raycastTarget = true;
            var btn = b.gameObject.AddComponent<Button>();
            btn.targetGraphic = f;
            btn.onClick.AddListener(() => RecipeView.ToggleFav(r));
        }

        /// <summary>
        /// Makes a 40 px tall text button at x within parent. Max gets a smaller medium font, and
        /// every other label gets bold 16.
        /// </summary>
        private void Btn(RectTransform parent, string label, float x, float w, Action on)
        {
            var (b, f) = Kit.Box(parent, label, Theme.C(_t.raised), Theme.C(_t.line2), 8f);
            Kit.At(b.rectTransform, x, 0, w, 40);
            var t = Kit.Text(b.rectTransform, "T", label, label == "Max" ? Fonts.Medium : Fonts.Bold, label == "Max" ? 13f : 16f, Theme.C(_t.text));
            t.alignment = TextAlignmentOptions.Center; Kit.Fill(t.rectTransform);
            b.raycastTarget = true;
            var btn = b.gameObject.AddComponent<Button>();
            btn.targetGraphic = f;
            btn.onClick.AddListener(() => on());
        }

        // Clamped to what the stock allows; locked while a craft is running.
        private void SetQty(int q)
        {
            // A non-negative craft timer means a craft is running (Tick treats a negative value as
            // idle), so clicks are ignored until it ends.
            if (CraftTimer(_g) >= 0f) return;
            // The outer Max(1, …) keeps the upper bound at or above the lower one. With a MaxQty
            // of 3, a request of 5 gives 3 and a request of 0 gives 1.
            _qty = Mathf.Clamp(q, 1, Mathf.Max(1, MaxQty()));
        }

        /// <summary>
        /// Computes how many crafts the stock allows as the smallest stock ÷ per-craft amount over
        /// the applicable resources. It is capped at 99 and floored at 1. For example, 2 wood per
        /// craft with 7 held gives 3, and 5 stone with 40 held gives 8, so the result is 3.
        /// </summary>
        private int MaxQty()
        {
            var p = Player.m_localPlayer;
            var r = _g.InCraftTab() ? Selected() : null;
            if (p == null || r == null) return 1;
            var most = 99;
            foreach (var req in r.m_resources)
                if (Stock.Applies(p, req))
                {
                    // Quality-1 amounts are used here. Zero-amount entries are skipped, which
                    // avoids dividing by zero.
                    int each = req.GetAmount(1);
                    if (each > 0) most = Mathf.Min(most, Stock.Count(p, req.m_resItem.m_itemData.m_shared.m_name) / each);
                }
            return Mathf.Max(1, most);
        }

        private Recipe Selected()
        {
            // Reads the GUI's private selected-row field by reflection, then that row's Recipe
            // property. Returns null when no row is selected.
            var row = SelField.GetValue(_g);
            return row == null ? null : Traverse.Create(row).Property("Recipe").GetValue<Recipe>();
        }

        internal void Tick()
        {
            // Leaving the craft tab resets the stepper to 1.
            if (!_g.InCraftTab() && _qty != 1) _qty = 1;
            // While idle and no queued craft forces it, the stepper drives the
            // game's multi-craft amount.
            if (CraftTimer(_g) < 0 && CraftQueue.Forced == 0)
            { _g.m_multiCraftAmount = _qty > 1 ? _qty : _baseMulti; TouchMulti(_g) = _qty > 1; }
            // The label is only rewritten when the quantity has changed.
            if (_qty != _qtyShown && _qtyText != null) { _qtyShown = _qty; _qtyText.text = _qty.ToString(); }

            // Signature, not Count: swapping A(×2,×1) for C(×1,×2) changes the
            // order without changing the length.
            var sig = 0;
            // A rolling hash of order, counts and identities. With A (id 10, ×2) and then C (id
            // 20, ×1), the result is (2+10)·31+1+20 = 393. Swapped, it is (1+20)·31+2+10 = 663.
            foreach (var (queued, count) in CraftQueue.Items) sig = sig * 31 + count + queued.GetInstanceID();
            if (sig != _queueShown && _note != null)
            {
                _queueShown = sig;
                // With an empty queue, the default line is shown. Otherwise the note lists each
                // queued item's localized name and count after an accent-coloured "Next:".
                _note.text = CraftQueue.Items.Count == 0
                    ? "Crafted items go to your backpack."
                    : "<color=#" + ColorUtility.ToHtmlStringRGB(Theme.C(_t.accent)) + ">Next:</color> " +
                      string.Join(" · ", CraftQueue.Items.Select(p => $"{Localization.instance.Localize(p.Item1.m_item.m_itemData.m_shared.m_name)} ×{p.Item2}"));
            }
            // Reqs runs on every Tick but throttles itself.
            Reqs();

            // Rebuild only when the shown name, description or favourite state changes.
            var d = _g.m_recipeDecription != null && _g.m_recipeDecription.enabled ? _g.m_recipeDecription.text : "";
            var n = _g.m_recipeName != null && _g.m_recipeName.enabled ? _g.m_recipeName.text : "";
            var recipe = _g.InCraftTab() ? Selected() : null;
            // The favourite flag is part of the stamp, so toggling the star alone forces a
            // rebuild.
            var stamp = n + "\n" + d + RecipeView.IsFav(recipe);
            if (stamp == _shown) return;
            _shown = stamp;
            // Old children are destroyed before the new ones are built.
            foreach (Transform c in _root) UnityEngine.Object.Destroy(c.gameObject);
            // With no name shown, the card stays empty.
            if (string.IsNullOrEmpty(n)) return;
            // The prefab name comes from the recipe, or outside the craft tab
            // from the selected item.
            var prefab = recipe != null && recipe.m_item != null ? recipe.m_item.gameObject.name
                        : (_g.InCraftTab() ? null : SelectedItem()?.m_dropPrefab?.name);
            Build(n, _g.m_recipeIcon != null ? _g.m_recipeIcon.sprite : null, d, prefab);
            // The star only appears when a recipe is selected.
            if (recipe != null) FavBtn(recipe);
        }

        // ── Our own panel — rebuilt when shown recipe or locale changes ──

        private readonly static Regex Tags = new Regex(@"</?[A-Za-z#][^<>\n]*>", RegexOptions.Compiled);
        /// <summary>
        /// Game localization keys. Build localizes them each time, so matching tooltip keys works
        /// in whatever language is active.
        /// </summary>
        private static readonly string[] DamageKeys = {
            "$inventory_damage", "$inventory_blunt", "$inventory_slash", "$inventory_pierce", "$inventory_chop",
            "$inventory_pickaxe", "$inventory_fire", "$inventory_frost", "$inventory_lightning", "$inventory_poison", "$inventory_spirit" };
        /// <summary>
        /// Keys in this list are sent to the same DAMAGE &amp; DEFENCE table as the damage keys.
        /// </summary>
        private static readonly string[] DefenceKeys = {
            "$item_blockarmor", "$item_blockforce", "$item_parrybonus", "$item_parryadrenaline",
            "$item_armor", "$item_deflection", "$item_knockback", "$item_backstab" };

        /// <summary>
        /// Lays out the card from the top down, with top as the running y offset. It finishes by
        /// setting the content height to the total. tooltip is the vanilla description text, and
        /// prefab selects the scrolls.
        /// </summary>
        private void Build(string name, Sprite icon, string tooltip, string prefab)
        {
            var dmgWords = new HashSet<string>();
            foreach (var k in DamageKeys) dmgWords.Add(Localization.instance.Localize(k));
            var defWords = new HashSet<string>();
            foreach (var k in DefenceKeys) defWords.Add(Localization.instance.Localize(k));

            // Strips rich-text tags before parsing, so "<color=orange>+70</color>" becomes "+70".
            // Then splits into lines.
            var lines = Tags.Replace(tooltip ?? "", "").Split('\n');
            // Lines carrying the scrolls' phrase are dropped from the tooltip; if
            // none were there, no ENCHANT WITH section is shown.
            var scrolls = Ves.Scrolls(prefab);
            var phrase = scrolls.Count > 0 ? Ves.Phrase : null;
            var everyLine = lines.Length;
            if (phrase != null) lines = lines.Where(x => !x.Contains(phrase)).ToArray();
            // If filtering removed nothing, for example 8 lines before and 8 after, the scroll
            // list is emptied and that section is not drawn.
            if (lines.Length == everyLine) scrolls.Clear();
            var damage = new List<(string, string)>();
            var stats = new List<(string, string)>();
            var tags = new List<string>();
            var desc = (string)null;
            foreach (var ln in lines)
            {
                var x = ln.Trim();
                if (x.Length == 0) continue;

                // i ≤ 0 covers both a missing separator (−1) and a line that starts with ": ".
                var i = x.IndexOf(": ", StringComparison.Ordinal);
                if (i <= 0)
                {
                    // No colon means no stat: the first long line is the
                    // description, the rest are tags.
                    if (desc == null && x.Length > 30) desc = x;
                    else tags.Add(x);
                    continue;
                }
                // "Blunt: 20" gives the key "Blunt" and the value "20". The row goes to the damage
                // table only if the key matches a localized damage or defence word.
                var k = x.Substring(0, i).Trim();
                var v = x.Substring(i + 2).Trim();
                (dmgWords.Contains(k) || defWords.Contains(k) ? damage : stats).Add((k, v));
            }

            // A 60 px icon box. The sprite is inset 9 px on each side, leaving 42 px.
            var (px, _) = Kit.Box(_root, "Icon", Theme.C(_t.raised), Theme.C(_t.glassLine), 10);
            Kit.At(px.rectTransform, 18, 16, 60, 60);
            if (icon != null) { var i = Kit.Img(px.rectTransform, "I", icon, Color.white); Kit.At(i.rectTransform, 9, 9, 42, 42); i.preserveAspect = true; }

            var title = Kit.Text(_root, "Name", name, Fonts.Bold, 20f);
            // The title ends at x 322, before the star button at 330.
            Kit.At(title.rectTransform, 90, 18, 232, 28);
            title.overflowMode = TextOverflowModes.Ellipsis;
            var sub = Kit.Text(_root, "Type", string.Join(" · ", tags), Fonts.Lore, 15.5f, Theme.C(_t.mute));
            sub.fontStyle = FontStyles.Italic; sub.textWrappingMode = TextWrappingModes.Normal; sub.overflowMode = TextOverflowModes.Ellipsis;
            sub.maxVisibleLines = 2; sub.lineSpacing = -6;
            Kit.At(sub.rectTransform, 90, 46, 232, 44);

            // The first section starts 90 px down, below the icon and title block, or at 98 when a
            // divider is drawn.
            var top = 90f;
            if (Knots.On)
            {
                Knots.DividerAt(_root, 18, 88, 350, false, Theme.C(_t.accent));
                top = 98;
            }

            if (desc != null)
            {
                var txt = Kit.Text(_root, "Desc", desc, Fonts.Lore, 16f, Theme.C(_t.dim));
                txt.fontStyle = FontStyles.Italic; txt.textWrappingMode = TextWrappingModes.Normal;
                Kit.At(txt.rectTransform, 18, top, 350, 46);
                // The next section moves down by the description's preferred height at 350 px
                // width, capped at 68, plus a 12 px gap.
                top += Mathf.Min(68, txt.GetPreferredValues(desc, 350, 0).y) + 12;
            }

            // Up to two scrolls, each with how many the player has.
            if (scrolls.Count > 0)
            {
                var h = Kit.Text(_root, "Label", "ENCHANT WITH", Fonts.Mono, 12.5f, Theme.C(_t.mute));
                h.characterSpacing = 8;
                Kit.At(h.rectTransform, 18, top, 300, 16);
                top += 22;
                for (int i = 0; i < scrolls.Count && i < 2; i++)
                {
                    var s = scrolls[i].GetComponent<ItemDrop>().m_itemData;
                    var have = Ves.Count(scrolls[i]);
                    var (b2, _) = Kit.Box(_root, "Scroll", Theme.C(_t.raised), Theme.C(_t.glassLine), 9);
                    // Chips are 175 px wide at x 18 and 201, with an 8 px gap.
                    Kit.At(b2.rectTransform, 18 + i * 183, top, 175, 45);
                    var ic = Kit.Img(b2.rectTransform, "I", s.GetIcon(), Color.white);
                    Kit.At(ic.rectTransform, 8, 9.5f, 26, 26); ic.preserveAspect = true;
                    var nm = Kit.Text(b2.rectTransform, "N", Localization.instance.Localize(s.m_shared.m_name), Fonts.Medium, 15f, Theme.C(_t.text));
                    Kit.At(nm.rectTransform, 42, 4, 127, 20);
                    nm.overflowMode = TextOverflowModes.Ellipsis;
                    // The count is drawn in the soft ember colour when the player has none.
                    Kit.At(Kit.Text(b2.rectTransform, "H", $"have {have}", Fonts.Mono, 13f, have > 0 ? Theme.C(_t.mute) : Theme.SoftEmber(_t)).rectTransform, 42, 24, 127, 18);
                }
                // 61 covers the 45 px chip plus a 16 px gap.
                top += 61;
            }

            top = Table("DAMAGE & DEFENCE", damage, top);
            // The 6 px gap is added even when the damage table is empty. Table returns y unchanged
            // for an empty list, so it draws no header.
            top = Table("STATS", stats, top + 6);

            // The content height is the running offset plus 8. Resetting the position scrolls the
            // rebuilt card back to the top.
            _root.sizeDelta = new Vector2(0, top + 8);
            _root.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Draws up to four requirement chips for the selected recipe. It passes two gates: a cheap
        /// signature of recipe, quality and amount that skips work for a second, then a full key
        /// with stock counts that skips the rebuild when nothing changed. It also resizes the grid
        /// and moves the label and viewport to fit.
        /// </summary>
        private void Reqs()
        {
            var p = Player.m_localPlayer;
            var r = Selected();
            var qual = 1; var amt = 1;
            if (r != null && !_g.InCraftTab())
            {
                var item = SelectedItem();
                // Outside the craft tab, the requirements are for the level above the selected
                // item's quality, at amount 1. In the craft tab they use quality 1 times the
                // stepper quantity.
                qual = item != null ? item.m_quality + 1 : 1;
            }
            else amt = _qty;
            // Cheap signature first; the stock counts are re-read at most once
            // a second while it stays the same.
            var sig = (r != null ? r.name : "") + qual + "x" + amt;
            // With an unchanged signature, stock counts are re-read at most once a second, so a
            // stock change shows within about a second.
            if (sig == _reqSig && Time.unscaledTime < _reqNext) return;
            _reqSig = sig; _reqNext = Time.unscaledTime + 1f;
            // The shared builder is cleared before each use.
            Sb.Clear();
            if (p != null && r != null)
            {
                Sb.Append(r.name).Append(qual).Append('x').Append(amt);
                foreach (var q in r.m_resources)
                    if (Stock.Applies(p, q)) Sb.Append('|').Append(Stock.Count(p, q.m_resItem.m_itemData.m_shared.m_name));
            }
            var key = Sb.ToString();
            if (key == _reqKey) return;
            _reqKey = key;
            foreach (Transform c in _reqs) UnityEngine.Object.Destroy(c.gameObject);
            // Old chips are cleared first, so a lost selection leaves the grid empty.
            if (p == null || r == null) return;
            var row = 0;
            foreach (var q in r.m_resources)
            {
                if (!Stock.Applies(p, q)) continue;
                // For example, 3 per craft with a stepper of 4 gives 12.
                var need = q.GetAmount(qual) * amt;
                if (need <= 0) continue;
                var it = q.m_resItem.m_itemData;
                var have = Stock.Count(p, it.m_shared.m_name);
                var ok = have >= need;
                var (b, _) = Kit.Box(_reqs, "Req", Theme.C(_t.raised), Theme.C(_t.glassLine), 9);
                // Two columns: row 0 at (0,0), row 1 at (183,0), row 2 at (0,51) and row 3 at
                // (183,51).
                Kit.At(b.rectTransform, row % 2 * 183, row / 2 * 51, 175, 45);
                var ic = Kit.Img(b.rectTransform, "I", it.GetIcon(), Color.white);
                Kit.At(ic.rectTransform, 8, 9.5f, 26, 26); ic.preserveAspect = true;
                var nm = Kit.Text(b.rectTransform, "N", Localization.instance.Localize(it.m_shared.m_name), Fonts.Medium, 15f, Theme.C(_t.text));
                Kit.At(nm.rectTransform, 42, 4, 104, 20);
                nm.overflowMode = TextOverflowModes.Ellipsis;
                Kit.At(Kit.Text(b.rectTransform, "H", $"{need} / have {have}", Fonts.Mono, 13f, ok ? Theme.C(_t.mute) : Theme.SoftEmber(_t)).rectTransform, 42, 24, 110, 18);
                if (ok) Kit.At(Kit.IconImg(b.rectTransform, "check", Theme.C(_t.accent), 18f).rectTransform, 149, 13.5f, 18, 18);
                // Only the first four applicable resources are shown.
                if (++row == 4) break;
            }
            // One row of chips is 45 px tall and two rows are 96 (45 + 51). For 96, the label
            // moves to 202 and the viewport bottom to 222.
            var reqH = row > 2 ? 96f : 45f;
            _reqs.sizeDelta = new Vector2(358, reqH);
            _reqLabel.rectTransform.anchoredPosition = new Vector2(14, 100 + reqH + 6);
            _view.offsetMin = new Vector2(0, 100 + reqH + 26);
        }

        /// <summary>
        /// Same reflection path as Selected, but reads the row's ItemData property.
        /// </summary>
        private ItemDrop.ItemData SelectedItem()
        {
            var row = SelField.GetValue(_g);
            return row == null ? null : Traverse.Create(row).Property("ItemData").GetValue<ItemDrop.ItemData>();
        }

        /// <summary>
        /// Draws a titled key/value table at y and returns the y below it. Each row takes 26 px,
        /// plus the wrap height when the value moves below the key.
        /// </summary>
        private float Table(string title, List<(string, string)> rows, float y)
        {
            if (rows.Count == 0) return y;
            var h = Kit.Text(_root, "Label", title, Fonts.Mono, 12.5f, Theme.C(_t.mute));
            h.characterSpacing = 8;
            Kit.At(h.rectTransform, 18, y, 300, 16);
            y += 22;
            foreach (var (k0, v) in rows)
            {
                // Type noun after value: "+70 (Frost)", "120.0 (Wood)".
                // Only if parenthesised, cut so OUR style sizes it.
                Kit.At(Kit.Text(_root, "K", k0, Fonts.Medium, 15f, Theme.C(_t.dim)).rectTransform, 18, y, 200, 22);
                // "+70 (Frost)" splits into "+70" and "(Frost)". The parenthesis is kept and drawn
                // smaller and muted.
                var p = v.IndexOf(" (", StringComparison.Ordinal);
                var num = p > 0 ? v.Substring(0, p) : v;
                var typ = p > 0 ? v.Substring(p + 1) : "";
                var val = Kit.Text(_root, "V",
                    typ.Length > 0 ? $"{num} <size=13><color=#{ColorUtility.ToHtmlStringRGB(Theme.C(_t.mute))}>{typ}</color></size>" : num,
                    Fonts.Mono, 15f);
                val.richText = true; val.alignment = TextAlignmentOptions.Right;
                Kit.At(val.rectTransform, 168, y, 200, 22);
                // Too wide for the value column: wrap it full-width below the key.
                if (val.GetPreferredValues(val.text).x > 200)
                {
                    // The value is restyled, then placed full-width under the key, and the row
                    // grows by its wrapped height plus 2.
                    val.font = Fonts.Medium; val.fontSize = 14; val.color = Theme.C(_t.text);
                    val.alignment = TextAlignmentOptions.TopLeft;
                    val.textWrappingMode = TextWrappingModes.Normal;
                    var hh = val.GetPreferredValues(val.text, 350, 0).y;
                    Kit.At(val.rectTransform, 18, y + 22, 350, hh);
                    y += hh + 2;
                }
                // A 1 px line at 5% white under each row.
                Kit.At(Kit.Img(_root, "Line", null, new Color(1, 1, 1, 0.05f), true).rectTransform, 18, y + 23, 350, 1);
                y += 26;
            }
            return y;
        }

        /// <summary>
        /// By-reference accessors to private InventoryGui fields, so assigning through TouchMulti
        /// writes the field itself.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, bool> TouchMulti = AccessTools.FieldRefAccess<InventoryGui, bool>("m_touchMultiCrafting");
        private static readonly AccessTools.FieldRef<InventoryGui, float> CraftTimer = AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");
        private static readonly FieldInfo SelField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        /// <summary>
        /// Shared by every instance. Only Reqs uses it, and it clears it first.
        /// </summary>
        private readonly static StringBuilder Sb = new StringBuilder();
    }
}
