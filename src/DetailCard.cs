/*
 * Replaces the crafting screen's stock detail area with a themed panel. The constructor hides the
 * stock icon, name and description under a transparent group, then adds a scrollable content view,
 * a materials strip with its title, a note line, a count stepper and, if the queue is enabled, a
 * Queue button. It registers what it adds and moves with the ledger so that each change can be
 * undone. Tick runs every frame: it pushes the stepper count into the GUI's multi-craft amount,
 * refreshes the note from the craft queue and calls Reqs. When the name, description or favourite
 * flag changes, it also rebuilds the content through Build, which sorts the tooltip lines into
 * prose and into rows that Table or Pairs lay out. The selected recipe and item are read by
 * reflection from the GUI's private selection field.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    /// <summary>Selected item's details in a ScrollRect above our own requirements strip, plus the craft count stepper and the queue button.</summary>
    internal sealed class DetailCard
    {
        /// <summary>
        /// _root is the scrolled content that Build fills and _view is its masked viewport; both
        /// are created once in the constructor, and Reqs moves the bottom edge of _view as the
        /// materials strip grows.
        /// </summary>
        private readonly RectTransform _root, _view;
        private readonly InventoryGui _g;
        private readonly ThemeData _t;

        /// <summary>
        /// Matches a rich-text tag: "&lt;", an optional "/", then a letter or "#", then anything
        /// except angle brackets or a newline, up to "&gt;". So "&lt;b&gt;Iron&lt;/b&gt;" becomes
        /// "Iron", while "a &lt; 5" is left alone because a space follows the "&lt;".
        /// </summary>
        static readonly Regex Tags = new Regex(@"</?[A-Za-z#][^<>\n]*>", RegexOptions.Compiled);
        // vanilla tooltip keys sorted into the damage/defence table. Localized keys, not English.
        static readonly string[] DamageKeys = { "$inventory_damage", "$inventory_blunt", "$inventory_slash", "$inventory_pierce",
                                                "$inventory_chop", "$inventory_pickaxe", "$inventory_fire", "$inventory_frost",
                                                "$inventory_lightning", "$inventory_poison", "$inventory_spirit" };
        /// <summary>
        /// Build localizes both arrays on every run; a "key: value" row whose key is in either set
        /// goes to the DAMAGE &amp; DEFENCE table, and every other keyed row goes to STATS.
        /// </summary>
        static readonly string[] DefenceKeys = { "$item_blockarmor", "$item_blockforce", "$item_parrybonus", "$item_parryadrenaline",
                                                 "$item_armor", "$item_deflection", "$item_knockback", "$item_backstab" };
        /// <summary>
        /// Key of the last content build (name, description and favourite flag); Tick skips the
        /// teardown and rebuild while it is unchanged.
        /// </summary>
        private string _shown;

        /// <summary>
        /// Read and write access to private GUI fields by name. CraftTimer is treated as "no craft
        /// running" while it is negative, and TouchMulti is set together with the multi-craft
        /// amount.
        /// </summary>
        static readonly AccessTools.FieldRef<InventoryGui, bool> TouchMulti = AccessTools.FieldRefAccess<InventoryGui, bool>("m_touchMultiCrafting");
        static readonly AccessTools.FieldRef<InventoryGui, float> CraftTimer = AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");
        /// <summary>
        /// Holds vanilla's current selection object; Selected and SelectedItem read its Recipe or
        /// ItemData property through Traverse on every call.
        /// </summary>
        static readonly FieldInfo SelField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");

        // craft-count buttons
        private readonly int _baseMulti;
        /// <summary>
        /// Both shown-markers start at -1 so that the first Tick always writes the text: an empty
        /// queue hashes to 0, which differs from -1, so the default note is set at once.
        /// </summary>
        private int _qty = 1, _qtyShown = -1, _queueShown = -1;
        private TMPro.TextMeshProUGUI _qtyText;
        private TMPro.TextMeshProUGUI _note;
        private RectTransform _step, _queue;

        /// <summary>Compact mode and its padding, read from the config each time they are used.</summary>
        static bool M => Cfg.Compact;
        /// <summary>
        /// M and P read the config on every access, so Build, Reqs and the tables follow the
        /// current Compact setting, not the one in force at construction.
        /// </summary>
        static float P => M ? 12f : 14f;   // padding

        /// <summary>
        /// Static buffer shared by all instances; only Reqs uses it, clearing it before building
        /// its stock fingerprint.
        /// </summary>
        static readonly StringBuilder Sb = new StringBuilder();
        private readonly RectTransform _reqs;
        private readonly TMPro.TextMeshProUGUI _reqLabel;
        /// <summary>
        /// _reqSig is the cheap key (recipe, level, batch), _reqKey the same key plus live stock
        /// counts, and _reqNext the unscaled time after which an unchanged _reqSig is rechecked.
        /// </summary>
        private string _reqKey;
        private string _reqSig;
        private float _reqNext;

        /// <summary>The scrolled content the card's lines are built in.</summary>
        internal RectTransform Content => _root;
        /// <summary>The card's own requirements strip.</summary>
        internal RectTransform Requirements => _reqs;
        /// <summary>The masked view that scrolls Content.</summary>
        internal RectTransform View => _view;
        /// <summary>The "REQUIRES" (compact: "MATERIALS") title over the strip.</summary>
        internal TMPro.TMP_Text RequiresLabel => _reqLabel;
        /// <summary>The recipe of vanilla's current selection.</summary>
        internal Recipe SelectedRecipe => Selected();
        /// <summary>The item vanilla has selected (on the upgrade tab, the one to upgrade).</summary>
        internal ItemDrop.ItemData SelectedItemData => SelectedItem();

        /// <summary>
        /// desc is the GUI's description panel that every new element is parented to. l records
        /// owned objects and do/undo pairs so that the whole card can be reverted.
        /// </summary>
        internal DetailCard(RectTransform desc, InventoryGui g, ThemeData t, Ledger l)
        {
            _g = g; _t = t;
            // One hidden group per original parent, so elements that share a parent end up in a
            // single group.
            var reparented = new Dictionary<Transform, RectTransform>();

            RectTransform[] moved = { g.m_recipeIcon?.rectTransform, g.m_recipeName?.rectTransform, g.m_recipeDecription?.rectTransform };
            for (int i = 0; i < moved.Length; i++)
            {
                var r = moved[i];
                if (r == null || r.parent == null) continue;
                // Parent and sibling index are captured before the move so that the undo puts the
                // element back in its exact place in the order.
                var parent = r.parent; var at = r.GetSiblingIndex();
                if (!reparented.TryGetValue(parent, out var into))
                {
                    // hide vanilla elements through an invisible group instead of disabling the components, which vanilla re-enables
                    reparented[parent] = into = l.Own(Kit.Node(parent, "elrivia-vanilla-detail"));
                    into.anchorMin = Vector2.zero; into.anchorMax = Vector2.one; into.offsetMax = into.offsetMin = Vector2.zero;
                    var g0 = into.gameObject.AddComponent<CanvasGroup>(); g0.alpha = 0f; g0.blocksRaycasts = g0.interactable = false;
                }
                // The undo checks both references because either object may have been destroyed by
                // the time the ledger reverts.
                l.Do(() => r.SetParent(into, false),
                     () => { if (r != null && parent != null) { r.SetParent(parent, false); r.SetSiblingIndex(at); } });
            }

            _view = Kit.Node(desc, "elrivia-detail"); l.Own(_view);
            _view.anchorMin = new Vector2(0f, 0f); _view.anchorMax = new Vector2(1f, 1f);
            // A starting value only: Reqs resets offsetMin.y from the strip's real height on its
            // first rebuild.
            _view.offsetMin = new Vector2(0f, 262f); _view.offsetMax = Vector2.zero;   // ends above the requires title
            _view.gameObject.AddComponent<RectMask2D>();
            var bg = _view.gameObject.AddComponent<Image>();   // raycast target for the scroll wheel
            bg.color = new Color(0, 0, 0, 0);                 // invisible

            _root = Kit.Node(_view, "Content");
            // Top-stretched with a top pivot, so the content hangs from the view's top edge; Build
            // sets its height and resets anchoredPosition to zero, which scrolls back to the top.
            _root.anchorMin = new Vector2(0f, 1f); _root.anchorMax = new Vector2(1f, 1f);
            _root.pivot = new Vector2(0.5f, 1f); _root.anchoredPosition = Vector2.zero;
            var sr = _view.gameObject.AddComponent<ScrollRect>();
            sr.content = _root; sr.horizontal = false; sr.scrollSensitivity = Kit.ScrollSpeed;
            // Clamped stops the content at its ends with no elastic overshoot; together with
            // AutoHide on the bar, a card that fits needs no scrolling and shows no bar.
            sr.movementType = ScrollRect.MovementType.Clamped;

            var bar = Kit.Node(_view, "Bar");
            bar.anchorMin = new Vector2(1f, 0f); bar.anchorMax = new Vector2(1f, 1f); bar.pivot = new Vector2(1f, 0.5f);
            bar.sizeDelta = new Vector2(Cfg.Compact ? 4f : 4f, -8f); bar.anchoredPosition = new Vector2(-2f, 0f);
            var handle = Kit.Panel(bar, "Handle", Theme.C(t.line2), 2f);
            Kit.Fill(handle.rectTransform, 0f);
            var sb = bar.gameObject.AddComponent<Scrollbar>();
            sb.direction = Scrollbar.Direction.BottomToTop; sb.handleRect = handle.rectTransform; sb.targetGraphic = handle;
            sr.verticalScrollbar = sb; sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // our own requires title above the materials strip; vanilla's requirements grid is shrunk away
            _reqLabel = Kit.Text(desc, "elrivia-requires", M ? "MATERIALS" : "REQUIRES", Fonts.Mono, M ? 10f : 12.5f, Theme.C(t.mute));
            var rq = _reqLabel; l.Own(rq); rq.characterSpacing = 8f;
            rq.rectTransform.anchorMin = rq.rectTransform.anchorMax = rq.rectTransform.pivot = new Vector2(0f, 0f);
            rq.rectTransform.anchoredPosition = new Vector2(14f, 244f); rq.rectTransform.sizeDelta = new Vector2(200f, 16f);
            // The stock requirements grid is scaled to zero through the ledger instead of being
            // deactivated, so the stock code can keep updating it unseen.
            l.Rect(desc.Find("requirements") as RectTransform, r => r.localScale = Vector3.zero);   // shrink rather than disable

            _reqs = Kit.Node(desc, "elrivia-reqs"); l.Own(_reqs);
            _reqs.anchorMin = _reqs.anchorMax = _reqs.pivot = new Vector2(0f, 0f);
            // The strip starts 136 high; Reqs resizes it to one or two rows and moves the title
            // and view above it.
            _reqs.anchoredPosition = new Vector2(P, M ? 78f : 100f); _reqs.sizeDelta = new Vector2(M ? 280f : 358f, 136f);

            // note under the craft button; hidden on the Salvage tab, replaced by the queue listing when something is queued
            _note = Kit.Text(desc, "elrivia-craftnote", "Crafted items go to your backpack.", Fonts.Medium, M ? 11.5f : 13.5f, Theme.C(t.mute));
            var nt = _note; l.Own(nt); nt.richText = true;   // queue line colors the "Next:" label
            
            nt.rectTransform.anchorMin = nt.rectTransform.anchorMax = nt.rectTransform.pivot = new Vector2(0f, 0f);
            nt.rectTransform.anchoredPosition = new Vector2(P, M ? 6f : 14f);
            nt.rectTransform.sizeDelta = M ? new Vector2(CraftQueue.On.Value ? 210f : 280f, 26f)
                                           : new Vector2(CraftQueue.On.Value ? 272f : 358f, 28f);   // leaves room for the Queue button

            // remember vanilla's craft count and restore it when undone
            _baseMulti = g.m_multiCraftAmount;
            // Local copy so that the undo closure restores the count from construction time.
            int base0 = _baseMulti;
            // The empty do-action only registers an undo: reverting the ledger restores the stock
            // craft count and clears the multi-craft flag.
            l.Do(() => {}, () => { if (g != null) { g.m_multiCraftAmount = base0; TouchMulti(g) = false; } });

            l.Rect(desc.Find("craft_button_panel") as RectTransform, r =>
            {
                r.anchorMin = new Vector2(0f, 0f); r.anchorMax = new Vector2(1f, 0f);
                // The stepper is 192 wide at 14 from the right edge, so a right offset of 214
                // leaves a gap of about 8. In Compact the 102-wide stepper at scale 0.75 takes
                // about 77 plus 12 of padding, hence 97.
                if (M) { r.offsetMin = new Vector2(12f, 40f); r.offsetMax = new Vector2(-97f, 70f); }
                else { r.offsetMin = new Vector2(14f, 50f); r.offsetMax = new Vector2(-214f, 90f); }
            });
            // Queue: adds the selected recipe x the stepper count.
            RectTransform st;

            // The queue setting is read only here; when it is off, _queue stays null and Tick's
            // visibility loop skips it.
            if (CraftQueue.On.Value)
            {
                _queue = st = Kit.Node(desc, "elrivia-queue"); l.Own(st);   // bottom-right
                st.anchorMin = st.anchorMax = st.pivot = new Vector2(1f, 0f);
                st.anchoredPosition = new Vector2(-P, M ? 4f : 6f); st.sizeDelta = new Vector2(76f, 40f);
                if (M) st.localScale = Vector3.one * 0.75f;
                // Only the craft tab queues anything; on other tabs rec is null and the click does
                // nothing.
                Btn(st, "Queue", 0f, 76f, () => {
                    var rec = _g.InCraftTab() ? Selected() : null;
                    if (rec != null) CraftQueue.Add(rec, _qty);
                });
            }

            // count stepper, above the Queue button
            _step = st = Kit.Node(desc, "elrivia-stepper"); l.Own(st);
            st.anchorMin = st.anchorMax = st.pivot = new Vector2(1f, 0f);
            st.anchoredPosition = new Vector2(-P, M ? 40f : 50f); st.sizeDelta = new Vector2(M ? 102f : 192f, 40f);   // Max and Reset drop out in Compact
            if (M) st.localScale = Vector3.one * 0.75f;
            // Buttons sit at x 0, 68, 106 and 158 with widths 34, 34, 48 and 34, ending at 192,
            // the full stepper width; the count text fills the 36–66 gap.
            Btn(st, "−", 0f, 34f, () => SetQty(_qty - 1));
            _qtyText = Kit.Text(st, "N", "1", Fonts.Mono, 15f, Color.white);
            _qtyText.alignment = TMPro.TextAlignmentOptions.Center;
            Kit.At(_qtyText.rectTransform, 36f, 0f, 30f, 40f);
            Btn(st, "+", 68f, 34f, () => SetQty(_qty + 1));
            // Compact stops after "+", so Max and Reset are never created and the 102 width ends
            // just past "+" (68 + 34).
            if (M) return;
            Btn(st, "Max", 106f, 48f, () => SetQty(MaxQty()));
            // Reset is built by hand instead of through Btn because it shows an icon rather than a
            // text label.
            var rs = Kit.Box(st, "Reset", Theme.C(t.raised), Theme.C(t.line2), 8f);
            Kit.At(rs.outline.rectTransform, 158f, 0f, 34f, 40f);
            Kit.At(Kit.IconImg(rs.outline.rectTransform, "undo", Theme.C(t.dim), 16f).rectTransform, 9f, 12f, 16f, 16f);
            rs.outline.raycastTarget = true;
            var rsel = rs.outline.gameObject.AddComponent<Button>(); rsel.targetGraphic = rs.fill; rsel.onClick.AddListener(() => SetQty(1));

        }

        /// <summary>Star button toggling the recipe's favourite mark.</summary>
        private void FavBtn(Recipe r)
        {
            // Colours reflect the favourite state at build time. Tick's key includes IsFav, so
            // toggling the star triggers a rebuild that redraws it.
            bool on = RecipeView.IsFav(r);
            var f = Kit.Box(_root, "Fav", on ? Theme.C(_t.raised) : new Color(0, 0, 0, 0), on ? Theme.C(_t.stamina) : Theme.C(_t.line2), 8f);
            if (M) Kit.At(f.outline.rectTransform, 254f, 8f, 26f, 26f);   // top-right
            else Kit.At(f.outline.rectTransform, 330f, 20f, 34f, 34f);
            var star = Kit.Img(f.outline.rectTransform, "S", Kit.Star(), on ? Theme.C(_t.stamina) : Theme.C(_t.mute), false);
            if (M) Kit.At(star.rectTransform, 6f, 6f, 14f, 14f);
            else Kit.At(star.rectTransform, 9f, 9f, 16f, 16f);
            f.outline.raycastTarget = true;
            var b = f.outline.gameObject.AddComponent<Button>(); b.targetGraphic = f.fill;
            b.onClick.AddListener(() => RecipeView.ToggleFav(r));
        }

        /// <summary>Tiny Text+Button; the button needs a raycast graphic to receive the click.</summary>
        private void Btn(RectTransform parent, string label, float x, float w, Action on)
        {
            // The box takes the label as its object name; every button is 40 high, matching the
            // stepper's height.
            var b = Kit.Box(parent, label, Theme.C(_t.raised), Theme.C(_t.line2), 8f);
            Kit.At(b.outline.rectTransform, x, 0f, w, 40f);
            var txt = Kit.Text(b.outline.rectTransform, "T", label, label == "Max" ? Fonts.Medium : Fonts.Bold,
                label == "Max" ? 13f : 16f, Theme.C(_t.text));
            txt.alignment = TMPro.TextAlignmentOptions.Center;
            Kit.Fill(txt.rectTransform, 0f);
            b.outline.raycastTarget = true;
            var sel = b.outline.gameObject.AddComponent<Button>(); sel.targetGraphic = b.fill;
            sel.onClick.AddListener(() => on());
        }

        /// <summary>Sets the count between one and the craftable maximum; ignored while a craft is in progress.</summary>
        private void SetQty(int q)
        {
            // A non-negative craft timer means a craft is running, so the count stays frozen for
            // its duration.
            if (CraftTimer(_g) >= 0f) return;   // craft in progress; can't change it.
            // Clamped to between 1 and MaxQty: with a max of 3, a request of 5 becomes 3 and a
            // request of 0 becomes 1. The extra Max(1, …) keeps the upper bound from falling below
            // the lower one.
            _qty = Mathf.Clamp(q, 1, Mathf.Max(1, MaxQty()));
        }

        /// <summary>Max craftable of the selected recipe: the stock of each requirement divided by its per-craft amount, lowest wins, capped at 99.</summary>
        private int MaxQty()
        {
            var p = Player.m_localPlayer;
            var r = _g.InCraftTab() ? Selected() : null;
            // Outside the craft tab, or without a player, the count cannot go above 1.
            if (p == null || r == null) return 1;
            int max = 99;
            foreach (var q in r.m_resources)
            {
                // Requirements that Stock.Applies rejects, and those needing nothing per craft, do
                // not limit the count.
                if (!Stock.Applies(p, q)) continue;
                int need = q.GetAmount(1);
                if (need <= 0) continue;
                // Integer division per material, and the lowest result wins. With 7 of one
                // material needing 2 and 10 of another needing 5, the result is min(3, 2) = 2.
                // With no stock the result is 0, which the final Max lifts to 1.
                max = Mathf.Min(max, Stock.Count(p, q.m_resItem.m_itemData.m_shared.m_name) / need);
            }
            return Mathf.Max(1, max);
        }

        /// <summary>Recipe of vanilla's current selection, read through its "Recipe" property.</summary>
        private Recipe Selected()
        {
            var sel = SelField.GetValue(_g);
            return sel == null ? null : Traverse.Create(sel).Property<Recipe>("Recipe").Value;
        }


        /// <summary>Runs each frame: the description changes after binding, nothing to cache.</summary>
        internal void Tick()
        {
            // Any tab other than crafting drops the count back to 1.
            if (!_g.InCraftTab() && _qty != 1) _qty = 1;               // left crafting; back at one for whatever comes next

            // force vanilla's craft count to ours while no craft is running and the queue isn't driving it
            var queued = CraftQueue.Forced;
            // While a craft runs or the queue forces a count, the GUI's amount is left to them.
            if (CraftTimer(_g) < 0f && queued == 0)
            {
                // A count of 1 hands back the amount remembered at construction and clears the
                // multi-craft flag; a larger count forces both.
                _g.m_multiCraftAmount = _qty > 1 ? _qty : _baseMulti;
                TouchMulti(_g) = _qty > 1;
            }
            if (_qty != _qtyShown && _qtyText != null) { _qtyShown = _qty; _qtyText.text = _qty.ToString(); }

            // queue listing; rebuilt only when the queue's contents change
            int qh = 0;
            // Order-sensitive rolling hash of each entry's count and item instance id. One entry
            // with count 3 and id 100 gives 103; adding or reordering entries changes the value,
            // and the note is rebuilt only then.
            foreach (var e in CraftQueue.Items) qh = qh * 31 + e.Item2 + e.Item1.GetInstanceID();
            if (qh != _queueShown && _note != null)
            {
                _queueShown = qh;
                if (CraftQueue.Items.Count == 0) _note.text = "Crafted items go to your backpack.";
                else
                {
                    var parts = new List<string>();
                    foreach (var e in CraftQueue.Items)
                        parts.Add(string.Format("{0} ×{1}", Localization.instance.Localize(e.Item1.m_item.m_itemData.m_shared.m_name), e.Item2));
                    // The accent colour is turned into a hex colour tag for "Next:", and the
                    // entries are joined with a middle dot, as in "Next: A ×2 · B ×5".
                    _note.text = "<color=#" + ColorUtility.ToHtmlStringRGB(Theme.C(_t.accent)) + ">Next:</color> " + string.Join(" · ", parts);
                }
            }

            // Called every frame; Reqs throttles itself through its keys.
            Reqs();
            // A disabled stock text counts as empty, so a hidden name yields a blank card.
            string desc = _g.m_recipeDecription != null && _g.m_recipeDecription.enabled ? _g.m_recipeDecription.text : "";
            string name = _g.m_recipeName != null && _g.m_recipeName.enabled ? _g.m_recipeName.text : "";
            var r = _g.InCraftTab() ? Selected() : null;
            // Appending the favourite bool ("True"/"False") makes a star toggle rebuild the card
            // even when the text is unchanged.
            string key = name + "\n" + desc + RecipeView.IsFav(r);
            bool show = !string.IsNullOrEmpty(name);   // blank at idle for both tabs
            if (CraftingStyle.Salvaging) show = false;    // nothing to craft here
            // An equal activeSelf means the strip's state is wrong for the current tab; SetActive
            // is called only on that mismatch.
            if (_reqs != null && _reqs.gameObject.activeSelf == CraftingStyle.Salvaging)
                _reqs.gameObject.SetActive(!CraftingStyle.Salvaging);
            if (_note != null && _note.gameObject.activeSelf == CraftingStyle.Salvaging)
                _note.gameObject.SetActive(!CraftingStyle.Salvaging);

            // title, stepper and Queue hide whenever the selection is blank or salvaging
            foreach (var o in new[] { _reqLabel?.gameObject, _step?.gameObject, _queue?.gameObject })
                if (o != null && o.activeSelf != show) o.SetActive(show);
            // Unchanged frames stop here, before any child is destroyed or created.
            if (key == _shown) return;
            _shown = key;
            // Unity's Destroy takes effect at the end of the frame, so the old children are gone
            // by the time the new layout renders.
            foreach (Transform c in _root) UnityEngine.Object.Destroy(c.gameObject);
            if (string.IsNullOrEmpty(name)) return;

            // The prefab name picks the scrolls for the enchant chips: the recipe's item on the
            // craft tab, otherwise the selected item's drop prefab.
            string prefab = r != null && r.m_item != null ? r.m_item.gameObject.name : (!_g.InCraftTab() ? SelectedItem()?.m_dropPrefab?.name : null);
            // The tooltip passes through UpgradeStats.ShowChanges before parsing, so any text it
            // adds is sorted like the rest.
            Build(name, _g.m_recipeIcon != null ? _g.m_recipeIcon.sprite : null, UpgradeStats.ShowChanges(this, desc), prefab);
            if (r != null) FavBtn(r);
            // Runs after every content build, once the rows and the star exist.
            CraftingText.AfterBuild(this);
        }

        private void Build(string name, Sprite icon, string tooltip, string prefab)
        {
            var dmg = new HashSet<string>(); foreach (var k in DamageKeys) dmg.Add(Localization.instance.Localize(k));
            var def = new HashSet<string>(); foreach (var k in DefenceKeys) def.Add(Localization.instance.Localize(k));

            // tooltip lines: "key: value" rows go to the damage/defence or stats table, the rest is type and description prose
            string[] lines = Tags.Replace(tooltip ?? "", "").Split('\n');
            var scrolls = Ves.Scrolls(prefab);
            // drop the tooltip's enchant line; chips are only shown when such a line was there
            string phrase = scrolls.Count > 0 ? Ves.Phrase : null;
            int total = lines.Length;
            if (phrase != null) lines = Array.FindAll(lines, x => !x.Contains(phrase));
            // If the filter removed nothing, the item's tooltip had no enchant line, so the chips
            // are dropped too.
            if (lines.Length == total) scrolls.Clear();
            var dmgRows = new List<(string, string)>(); var statRows = new List<(string, string)>();
            var types = new List<string>();                            // unkeyed prose lines (subtype, material, action)
            string blurb = null;                                       // longer unkeyed prose: weapon description
            foreach (string raw in lines)
            {
                string ln = raw.Trim(); if (ln.Length == 0) continue;
                // A match at or before index 0 (missing, or at the very start) makes the line
                // prose.
                int col = ln.IndexOf(": ", StringComparison.Ordinal);
                // Only the first prose line longer than 30 characters becomes the blurb; every
                // other prose line, long or short, joins the type line.
                if (col <= 0) { if (blurb == null && ln.Length > 30) blurb = ln; else types.Add(ln); continue; }
                // Split at the first ": ", so "Weight: 2.0" gives ("Weight", "2.0"), and any later
                // colons stay in the value.
                string k = ln.Substring(0, col).Trim(), v = ln.Substring(col + 2).Trim();
                (dmg.Contains(k) || def.Contains(k) ? dmgRows : statRows).Add((k, v));
            }

            bool salv = CraftingStyle.Salvaging;   // no blurb, tables, or the enchant chips
            // On the Salvage tab, all parsed content is discarded; only the header and the plain
            // refund rows below are drawn.
            if (salv) { types.Clear(); blurb = null; dmgRows.Clear(); statRows.Clear(); scrolls.Clear(); }

            var ic = Kit.Box(_root, "Icon", Theme.C(_t.raised), Theme.C(_t.glassLine), 10f).outline;
            if (M) Kit.At(ic.rectTransform, 12, 8, 40, 40); else Kit.At(ic.rectTransform, 18, 16, 60, 60);
            if (icon != null) { var i = Kit.Img(ic.rectTransform, "I", icon, Color.white, false); if (M) Kit.At(i.rectTransform, 6, 6, 28, 28); else Kit.At(i.rectTransform, 9, 9, 42, 42); i.preserveAspect = true; }
            var nm = Kit.Text(_root, "Name", name, Fonts.Bold, M ? 15f : 20f, Color.white);
            if (M) Kit.At(nm.rectTransform, 60, 8, 190, 20); else Kit.At(nm.rectTransform, 90, 18, 232, 28);
            nm.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            var ty = Kit.Text(_root, "Type", string.Join(" · ", types), Fonts.Lore, M ? 12.5f : 15.5f, Theme.C(_t.mute));
            ty.fontStyle = TMPro.FontStyles.Italic;           // maxVisibleLines bounds it regardless
            ty.textWrappingMode = TMPro.TextWrappingModes.Normal; ty.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            ty.maxVisibleLines = 2; ty.lineSpacing = -6f;
            if (M) Kit.At(ty.rectTransform, 60, 27, 190, 32); else Kit.At(ty.rectTransform, 90, 46, 232, 44);
            // y is the running vertical offset: every block is placed at it and advances it, and
            // its final value sets the content height.
            float y = M ? 60 : 90;
            float iw = M ? 280f : 350f;                                    // text width, Compact smaller to keep padding both sides
            if (Knots.On)
            {
                // Under the header in either mode: at 88 and 350 wide in full, at 58 and 280 in Compact.
                Knots.DividerAt(_root, 18f, y - 2f, iw, false, Theme.C(_t.accent));
                y += 8f;
            }

            // refund breakdown, plain rows, no DAMAGE & DEFENCE / STATS split
            if (salv)
            {
                string head = null;
                foreach (var raw in lines)
                {
                    string ln = raw.Trim();
                    if (ln.Length == 0) continue;
                    // The first non-empty line becomes an upper-case heading with trailing colons
                    // trimmed ("Returns:" gives "RETURNS"); each later line is a wrapped row.
                    if (head == null) { head = ln.TrimEnd(':'); var h = Kit.Text(_root, "Label", head.ToUpperInvariant(), Fonts.Mono, 12.5f, Theme.C(_t.mute)); h.characterSpacing = 8f; Kit.At(h.rectTransform, 18, y, iw, 16); y += 24; continue; }
                    var rr = Kit.Text(_root, "Row", ln, Fonts.Medium, M ? 12.5f : 14.5f, Theme.C(_t.dim));
                    rr.textWrappingMode = TMPro.TextWrappingModes.Normal;
                    // Each row is at least 20 high and grows to its wrapped text height, with 4 of
                    // spacing between rows.
                    float rrh = Mathf.Max(20f, rr.GetPreferredValues(ln, iw, 0f).y);
                    Kit.At(rr.rectTransform, 18, y, iw, rrh); y += rrh + 4f;
                }
            }

            if (blurb != null)
            {
                // blurb wraps and takes the height it needs, up to a cap
                var bl = Kit.Text(_root, "Desc", blurb, Fonts.Lore, M ? 12.5f : 16f, Theme.C(_t.dim));
                bl.fontStyle = TMPro.FontStyles.Italic;
                bl.textWrappingMode = TMPro.TextWrappingModes.Normal;
                Kit.At(bl.rectTransform, P + (M ? 0f : 4f), y, iw, 46f);
                bl.ForceMeshUpdate();
                // Height is the larger of the preferred height and the line count × font size ×
                // 1.3. For example, 3 lines at 16 give 62.4, which is then capped at 68 (54 in
                // Compact) before the gap is added.
                float bh = Mathf.Max(bl.GetPreferredValues(blurb, iw, 0f).y, Mathf.Max(1, bl.textInfo.lineCount) * bl.fontSize * 1.3f);
                y += Mathf.Min(M ? 54f : 68f, bh) + (M ? 8f : 12f);
            }

            // "Enchant with" chips: up to two scrolls usable on this item, with the count owned.
            if (scrolls.Count > 0)
            {
                var sl = Kit.Text(_root, "Label", "ENCHANT WITH", Fonts.Mono, 12.5f, Theme.C(_t.mute));
                sl.characterSpacing = 8f; Kit.At(sl.rectTransform, M ? 12 : 18, y, 300f, 16f);
                if (M) sl.fontSize = 10f;   // like the STATS / DAMAGE & DEFENCE header
                y += M ? 18 : 22;
                // At most two chips, side by side: 142 apart in Compact and 183 apart in full
                // mode.
                for (int si = 0; si < scrolls.Count && si < 2; si++)
                {
                    var scroll = scrolls[si].GetComponent<ItemDrop>().m_itemData;
                    int have = Ves.Count(scrolls[si]);
                    var chip = Kit.Box(_root, "Scroll", Theme.C(_t.raised), Theme.C(_t.glassLine), 9f).outline;
                    if (M)
                    {
                        Kit.At(chip.rectTransform, 12 + si * 142, y, 138f, 28f);
                        var cic = Kit.Img(chip.rectTransform, "I", scroll.GetIcon(), Color.white, false); Kit.At(cic.rectTransform, 5, 4, 20, 20); cic.preserveAspect = true;
                        var ctx = Kit.Text(chip.rectTransform, "N", Localization.instance.Localize(scroll.m_shared.m_name), Fonts.Medium, 11.5f, Theme.C(_t.text));
                        Kit.At(ctx.rectTransform, 29f, 0f, 80f, 28f); ctx.alignment = TMPro.TextAlignmentOptions.MidlineLeft; ctx.overflowMode = TMPro.TextOverflowModes.Ellipsis;
                        ctx.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                        // The owned count is shown in the accent colour when above zero and in the
                        // ember colour at zero.
                        var cho = Kit.Text(chip.rectTransform, "H", have.ToString(), Fonts.Mono, 10.5f, have > 0 ? Theme.C(_t.accent) : Theme.SoftEmber(_t));
                        cho.alignment = TMPro.TextAlignmentOptions.MidlineRight; Kit.At(cho.rectTransform, 108f, 0f, 24f, 28f);
                    }
                    else
                    {
                        Kit.At(chip.rectTransform, 18 + si * 183, y, 175, 45);
                        var cic = Kit.Img(chip.rectTransform, "I", scroll.GetIcon(), Color.white, false); Kit.At(cic.rectTransform, 8, 9.5f, 26, 26); cic.preserveAspect = true;
                        var ctx = Kit.Text(chip.rectTransform, "N", Localization.instance.Localize(scroll.m_shared.m_name), Fonts.Medium, 15f, Theme.C(_t.text));
                        Kit.At(ctx.rectTransform, 42, 4, 127, 20); ctx.overflowMode = TMPro.TextOverflowModes.Ellipsis;
                        Kit.At(Kit.Text(chip.rectTransform, "H", $"have {have}", Fonts.Mono, 13, have > 0 ? Theme.C(_t.mute) : Theme.SoftEmber(_t)).rectTransform, 42, 24, 127, 18);
                    }
                }
                // Advances past the chip row (28 or 45 high) plus a gap of 10 or 16.
                y += (M ? 28 : 45) + (M ? 10 : 16f);
            }

            // empty table shows no bare title
            y = Table("DAMAGE & DEFENCE", dmgRows, y);
            y = Table("STATS", statRows, y + 6f);
            // The content height (final y plus 8) sets the ScrollRect's range.
            _root.sizeDelta = new Vector2(0f, y + 8);
            _root.anchoredPosition = Vector2.zero;
        }

        /// <summary>Own required-materials strip in a 2x2 grid, with stock counts; vanilla's requirements grid stays shrunk.
        /// Rebuilt when the selection, level, count or stock changes, checked at most once a second for an unchanged selection.</summary>
        private void Reqs()
        {
            var p = Player.m_localPlayer;
            var r = Selected();
            int lvl = 1, mult = 1;
            // On a non-craft tab with a recipe selected, the level is the item's quality plus one
            // and the batch stays 1. On the craft tab, the level is 1 and the batch is the stepper
            // count.
            if (r != null && !_g.InCraftTab()) { var it = SelectedItem(); lvl = it != null ? it.m_quality + 1 : 1; }
            else mult = _qty;                                       // batch: cost scales
            // For example, recipe "R" at level 1 with a batch of 3 gives "R1x3". A changed key is
            // rechecked at once, while an unchanged one waits up to a second.
            var key = (r != null ? r.name : "") + lvl + "x" + mult;
            if (key == _reqSig && Time.unscaledTime < _reqNext) return;
            _reqSig = key;
            _reqNext = Time.unscaledTime + 1f;

            Sb.Length = 0;
            // The fingerprint appends each counted stock to the cheap key, as in "R1x3|7|10", so a
            // stock change alone also rebuilds the strip.
            if (p != null && r != null) { Sb.Append(r.name).Append(lvl).Append('x').Append(mult); foreach (var q in r.m_resources) if (Stock.Applies(p, q)) Sb.Append('|').Append(Stock.Count(p, q.m_resItem.m_itemData.m_shared.m_name)); }
            string fp = Sb.ToString();
            if (fp == _reqKey) return;
            _reqKey = fp;

            // The strip is cleared before the null check, so it is left empty when there is no
            // player or no recipe.
            foreach (Transform c in _reqs) UnityEngine.Object.Destroy(c.gameObject);
            if (p == null || r == null) return;

            int i = 0;
            foreach (var q in r.m_resources)
            {
                if (!Stock.Applies(p, q)) continue;
                // Per-level amount times the batch, so a batch of 3 of a recipe needing 2 shows a
                // requirement of 6.
                int need = q.GetAmount(lvl) * mult;
                if (need <= 0) continue;
                var item = q.m_resItem.m_itemData;
                int have = Stock.Count(p, item.m_shared.m_name);   // counted by name
                bool enough = have >= need;

                var cell = Kit.Box(_reqs, "Req", Theme.C(_t.raised), Theme.C(_t.glassLine), 9f).outline;
                if (M)
                {
                    // Two-column grid: column i % 2 and row i / 2, on a 142 × 32 pitch in Compact
                    // and 183 × 51 in full mode.
                    Kit.At(cell.rectTransform, (i % 2) * 142, (i / 2) * 32, 138f, 28f);
                    var ic = Kit.Img(cell.rectTransform, "I", item.GetIcon(), Color.white, false); Kit.At(ic.rectTransform, 5, 4, 20, 20); ic.preserveAspect = true;
                    var nm = Kit.Text(cell.rectTransform, "N", Localization.instance.Localize(item.m_shared.m_name), Fonts.Medium, 11.5f, Theme.C(_t.text));
                    Kit.At(nm.rectTransform, 29, 0, 64, 28); nm.alignment = TMPro.TextAlignmentOptions.MidlineLeft; nm.overflowMode = TMPro.TextOverflowModes.Ellipsis;
                    var ht = Kit.Text(cell.rectTransform, "H", $"{have}/{need}", Fonts.Mono, 10.5f, enough ? Theme.C(_t.accent) : Theme.SoftEmber(_t));
                    ht.alignment = TMPro.TextAlignmentOptions.MidlineRight; Kit.At(ht.rectTransform, 92, 0, 40, 28);
                    // At most four cells; any further requirements are not shown.
                    if (++i == 4) break;                                   // four cells at most
                    continue;
                }
                Kit.At(cell.rectTransform, (i % 2) * 183, (i / 2) * 51, 175f, 45f);
                var ic2 = Kit.Img(cell.rectTransform, "I", item.GetIcon(), Color.white, false); Kit.At(ic2.rectTransform, 8, 9.5f, 26, 26); ic2.preserveAspect = true;

                var nm2 = Kit.Text(cell.rectTransform, "N", Localization.instance.Localize(item.m_shared.m_name), Fonts.Medium, 15f, Theme.C(_t.text));
                Kit.At(nm2.rectTransform, 42, 4, 104f, 20f); nm2.overflowMode = TMPro.TextOverflowModes.Ellipsis;
                var hv = Kit.Text(cell.rectTransform, "H", $"{need} / have {have}", Fonts.Mono, 13f, enough ? Theme.C(_t.mute) : Theme.SoftEmber(_t));
                Kit.At(hv.rectTransform, 42, 24, 110f, 18f);
                if (enough) Kit.At(Kit.IconImg(cell.rectTransform, "check", Theme.C(_t.accent), 18f).rectTransform, 149f, 13.5f, 18f, 18f);   // enough gets a mark; unmet stays quiet
                if (++i == 4) break;
            }

            // strip height by row count; the title and the detail view sit above it
            float ch = M ? (i > 2 ? 60f : 28f) : (i > 2 ? 96f : 45f), rqy = M ? 78f : 100f;
            _reqs.sizeDelta = new Vector2(M ? 280f : 358f, ch);
            _reqLabel.rectTransform.anchoredPosition = new Vector2(P, rqy + ch + (M ? 4f : 6f));
            _view.offsetMin = new Vector2(0f, rqy + ch + (M ? 20f : 26f));
            // Runs after each strip rebuild, once the cells, title and view are in their final
            // places.
            CraftingText.AfterRequirements(this);
        }


        /// <summary>
        /// Same reflective read as Selected, but of the ItemData property; it is null when nothing
        /// is selected.
        /// </summary>
        private ItemDrop.ItemData SelectedItem()
        {
            var sel = SelField.GetValue(_g);
            return sel == null ? null : Traverse.Create(sel).Property<ItemDrop.ItemData>("ItemData").Value;
        }

        private float Table(string title, List<(string key, string val)> rows, float y)
        {
            if (rows.Count == 0) return y;   // leaves no bare title when nothing hit the keyword sets
            // Compact uses a 280 width, 12.5 text and 18-high rows; full mode uses 350, 15 and 22,
            // with the fixed positions below.
            float pad = M ? 12f : 18f, w = M ? 280f : 350f, fs = M ? 12.5f : 15f, rh = M ? 18f : 22f;
            var header = Kit.Text(_root, "Label", title, Fonts.Mono, M ? 10 : 12.5f, Theme.C(_t.mute));
            header.characterSpacing = 8f;
            Kit.At(header.rectTransform, pad, y, 300f, 16f);
            y += M ? 16 : 22;
            // Compact hands the rows to Pairs once the header is placed.
            if (M) return Pairs(rows, pad, y, w, fs, rh);
            foreach (var row in rows)
            {
                string key = row.key, val = row.val;
                var kt = Kit.Text(_root, "K", key, Fonts.Medium, fs, Theme.C(_t.dim));
                Kit.At(kt.rectTransform, pad, y, 200f, rh);
                // A value such as "12 (+3)" splits into "12" and "(+3)", and the bracketed part is
                // drawn smaller in the muted colour.
                int par = val.IndexOf(" (", StringComparison.Ordinal);   // bracketed bit sits apart
                string num = par > 0 ? val.Substring(0, par) : val;
                string bits = par > 0 ? val.Substring(par + 1) : "";
                var vt = Kit.Text(_root, "V", bits.Length > 0 ? num + " <size=13><color=#" + ColorUtility.ToHtmlStringRGB(Theme.C(_t.mute)) + ">" + bits + "</color></size>" : num,
                    Fonts.Mono, 15f, Color.white);
                vt.richText = true;
                vt.alignment = TMPro.TextAlignmentOptions.MidlineRight;
                Kit.At(vt.rectTransform, 168f, y, 200f, 22f);
                // long values wrap to their own line below
                if (vt.GetPreferredValues(vt.text).x > 200f)
                {
                    vt.font = Fonts.Medium; vt.fontSize = 14f; vt.color = Theme.C(_t.text);
                    vt.alignment = TMPro.TextAlignmentOptions.TopLeft;
                    vt.textWrappingMode = TMPro.TextWrappingModes.Normal;
                    float vh = vt.GetPreferredValues(vt.text, 350f, 0f).y;
                    Kit.At(vt.rectTransform, 18f, y + 22f, 350f, vh);
                    y += vh + 2f;
                }
                // faint separator under each row
                var line = Kit.Img(_root, "Line", null, new Color(1f, 1f, 1f, 0.05f), true);
                // Each row takes 26: the separator sits at y + 23, just under the 22-high text.
                Kit.At(line.rectTransform, 18f, y + 23f, 350f, 1f);
                y += 26f;
            }
            return y;
        }

        /// <summary>Compact's table area is just under 280px: two side by side per row when the pair fits, otherwise a row of its own below the last pair.</summary>
        private float Pairs(List<(string, string)> rows, float x, float y, float w, float fs, float rh)
        {
            // For a width of 280 this gives (280 - 12) / 2 = 134 per column, so the right column
            // starts at x + 146.
            float colw = (w - 12f) / 2;
            int col = 0;
            foreach (var (key, val) in rows)
            {
                int par = val.IndexOf(" (", StringComparison.Ordinal);
                string num = par > 0 ? val.Substring(0, par) : val;
                string bits = par > 0 ? val.Substring(par + 1) : "";
                var kt = Kit.Text(_root, "K", key, Fonts.Medium, fs, Theme.C(_t.dim));
                var vt = Kit.Text(_root, "V", bits.Length > 0 ? num + " <size=11><color=#" +
                    ColorUtility.ToHtmlStringRGB(Theme.C(_t.mute)) + ">" + bits + "</color></size>" : num,
                    Fonts.Mono, fs, Color.white);
                vt.richText = true;
                vt.alignment = TMPro.TextAlignmentOptions.MidlineRight;

                // A pair is wide when its key and value, plus 10 of spacing, exceed one column; a
                // wide pair takes the full width.
                bool wide = Kit.W(kt) + Kit.W(vt) + 10f > colw;
                // right column taken on an odd count and a wide pair need its own row now, rather than to spill over the left column
                if (wide && col == 1) { y += rh + 2f; col = 0; }
                float cx = x + col * (colw + 12f), cw = wide ? w : colw;
                Kit.At(kt.rectTransform, cx, y, cw, rh);
                Kit.At(vt.rectTransform, cx, y, cw, rh);
                // Even the full width is too narrow here, so the value wraps on the line below the
                // key and y grows by its height.
                if (wide && Kit.W(kt) + Kit.W(vt) + 10f > w)
                {
                    vt.font = Fonts.Medium; vt.fontSize = fs - 1f; vt.color = Theme.C(_t.text);
                    vt.alignment = TMPro.TextAlignmentOptions.TopLeft;
                    vt.textWrappingMode = TMPro.TextWrappingModes.Normal;
                    float vh = vt.GetPreferredValues(vt.text, w, 0f).y;
                    Kit.At(vt.rectTransform, cx, y + rh, w, vh);
                    y += vh;
                }
                var line = Kit.Img(_root, "Line", null, new Color(1f, 1f, 1f, 0.05f), true);
                Kit.At(line.rectTransform, cx, y + rh + 1f, cw, 1f);
                // A new row starts after a wide pair or after the right column; otherwise the next
                // pair goes into the right column.
                if (wide || col == 1) { y += rh + 2f; col = 0; }
                else col = 1;
            }
            // If the last pair sat alone in the left column, its row height has not been added
            // yet, so it is added here.
            return col == 1 ? y + rh + 2f : y;
        }
    }
}
