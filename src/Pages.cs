/*
 * Manages a full-panel overlay inside the crafting panel that shows one of six pages at a time,
 * plus small shared UI builders (button, search box, pill, scroll area, clock text). Build creates
 * the overlay and the pages, then Show switches pages by name and hides the crafting panel's own
 * children behind per-CanvasGroup saved state. Tick must run every frame: it shrinks the craft and
 * upgrade tabs, keeps the overlay last among its siblings and forwards to the open page's Tick.
 * Destroy undoes the hiding and drops the page references, while Open keeps the last page name for
 * the next Build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    internal static class Pages
    {
        /// <summary>
        /// Name of the shown page ("recipes", "index", "ach", "trophies", "texts", "auto") or null
        /// when closed; it can be set before Build, which then opens that page.
        /// </summary>
        internal static string Open;
        private static RectTransform _root;
        /// <summary>The page overlay ("elrivia-page") that holds every page; null before Build.
        /// In Compact style the inventory places it as a window of its own.</summary>
        internal static RectTransform Host => _root != null ? _root.parent as RectTransform : null;
        private static UnlocksPage _unlocks;
        private static CompendiumPage _index;
        private static AchievementsPage _ach;
        private static TrophiesPage _trophies;
        private static TextsPage _texts;
        private static AutomationPage _auto;
        /// <summary>
        /// Theme read by the shared control builders below, so those builders need Build to have
        /// run first.
        /// </summary>
        internal static ThemeData T;
        /// <summary>
        /// Original alpha, raycast and interactable values of each CanvasGroup hidden by
        /// HideCrafting, kept until the crafting children are shown again.
        /// </summary>
        private static readonly Dictionary<CanvasGroup, (float a, bool r, bool i)> _hid = new Dictionary<CanvasGroup, (float, bool, bool)>();
        /// <summary>
        /// CanvasGroups that HideCrafting added itself; Destroy removes them so the crafting
        /// children end up as they were.
        /// </summary>
        private static readonly List<CanvasGroup> _added = new List<CanvasGroup>();
        internal static void Build(RectTransform crafting, ThemeData t, Ledger l)
        {
            T = t;
            // The transparent image catches pointer input over the overlay, so clicks do not pass
            // through to the crafting panel underneath.
            var page = Kit.Img(crafting, "elrivia-page", null, new Color(0, 0, 0, 0), true);
            l.Own(page);
            Kit.Fill(page.rectTransform, -14); page.raycastTarget = true;
            _root = Kit.Fill(Kit.Node(page.rectTransform, "Content"), 14);
            _unlocks = new UnlocksPage(_root, t);
            _index = new CompendiumPage(_root, t);
            _ach = new AchievementsPage(_root, t);
            _trophies = new TrophiesPage(_root, t);
            _texts = new TextsPage(_root, t);
            _auto = new AutomationPage(_root, t);
            // Re-applies any page already chosen in Open, which covers a rebuild after Destroy.
            Show(Open);
        }
        private static void HideCrafting(bool hide)
        {
            // The page's content sits two levels below the crafting panel, so its grandparent is
            // the crafting panel whose children get hidden; before Build it is null and nothing
            // happens.
            var crafting = _root != null ? _root.parent.parent : null;
            if (crafting == null) return;
            if (hide)
            {
                var ig = InventoryGui.instance;
                var extra = new List<Transform>();
                if (ig != null)
                {
                    // The craft and upgrade tabs are hidden as well; they are included even when
                    // they do not sit directly under the crafting panel.
                    if (ig.m_tabCraft) extra.Add(ig.m_tabCraft.transform);
                    if (ig.m_tabUpgrade) extra.Add(ig.m_tabUpgrade.transform);
                }
                foreach (var tr in crafting.GetComponentsInChildren<Transform>(true))
                    if (tr.name == "elrivia-upgrade-locked") extra.Add(tr);
                foreach (var c in crafting.Cast<Transform>().Concat(extra).ToList())
                {
                    if (c.name == "elrivia-panel" || c.name == "elrivia-page" || c.name == "AzuEPI_CharacterPage") continue;
                    var cg = c.GetComponent<CanvasGroup>();
                    if (cg == null) { cg = c.gameObject.AddComponent<CanvasGroup>(); _added.Add(cg); }
                    // Only the first saved state is kept, so hiding twice in a row does not
                    // overwrite the real values with the zeros set below.
                    if (!_hid.ContainsKey(cg)) _hid[cg] = (cg.alpha, cg.blocksRaycasts, cg.interactable);
                    cg.alpha = 0f; cg.blocksRaycasts = false; cg.interactable = false;
                }
            }
            else
            {
                foreach (var kv in _hid)
                    if (kv.Key != null) { kv.Key.alpha = kv.Value.a; kv.Key.blocksRaycasts = kv.Value.r; kv.Key.interactable = kv.Value.i; }
                _hid.Clear();
            }
        }
        internal static void CloseEmbedded() => _texts?.Unembed(true);
        internal static void Show(string page)
        {
            // Leaving the texts page first drops its embedded view; staying on "texts" keeps it.
            if (page != "texts") _texts?.Unembed(true);
            // Open is stored before the null check so a Show before Build still takes effect when
            // Build calls Show(Open).
            Open = page;
            if (_root == null) return;
            // A null page restores the crafting children and hides the overlay; any other name
            // hides them, even one matching no page, which leaves an empty overlay.
            HideCrafting(page != null);
            _root.parent.gameObject.SetActive(page != null);
            _root.parent.SetAsLastSibling();
            _unlocks.Root.gameObject.SetActive(page == "recipes");
            _index.Root.gameObject.SetActive(page == "index");
            _ach.Root.gameObject.SetActive(page == "ach");
            _trophies.Root.gameObject.SetActive(page == "trophies");
            _texts.Root.gameObject.SetActive(page == "texts");
            _auto.Root.gameObject.SetActive(page == "auto");
        }
        private static readonly List<Transform> _craftTabs = new List<Transform>();
        /// <summary>
        /// Hides the craft and upgrade tabs by scaling them to zero. The list is gathered once per
        /// hide and cleared on show, so the next hide collects them again.
        /// </summary>
        private static void CraftTabs(bool hide)
        {
            if (hide && _craftTabs.Count == 0)
            {
                var ig = InventoryGui.instance;
                // Without an inventory nothing is collected or scaled.
                if (ig == null) return;
                if (ig.m_tabCraft) _craftTabs.Add(ig.m_tabCraft.transform);
                if (ig.m_tabUpgrade) _craftTabs.Add(ig.m_tabUpgrade.transform);
                foreach (var tr in ig.GetComponentsInChildren<Transform>(true))
                    if (tr.name == "elrivia-upgrade-locked") _craftTabs.Add(tr);
            }
            foreach (var tr in _craftTabs)
                if (tr != null) tr.localScale = hide ? Vector3.zero : Vector3.one;
            if (!hide) _craftTabs.Clear();
        }
        internal static void Tick()
        {
            Vnei.HideTab();
            if (_root == null || Open == null)
            {
                // Restores the tabs once after a page closes; the count check keeps this from
                // running on every closed frame.
                if (_craftTabs.Count > 0) CraftTabs(false);
                return;
            }
            CraftTabs(true);
            // keep the page on top of its siblings
            var panelT = _root.parent;
            if (panelT.GetSiblingIndex() != panelT.parent.childCount - 1) panelT.SetAsLastSibling();
            // Any name not matched here, "index" included, ticks the compendium page.
            if (Open == "recipes") _unlocks.Tick();
            else if (Open == "ach") _ach.Tick();
            else if (Open == "trophies") _trophies.Tick();
            else if (Open == "texts") _texts.Tick();
            else if (Open == "auto") _auto.Tick();
            else _index.Tick();
        }
        internal static void TestAch(string cat) => _ach?.ShowCategory(cat);
        internal static void TestIndex(string q, string go)
        {
            if (_index == null) return;
            if (go != null) _index.TestGo(go);
            else _index.Test(q);
        }
        internal static void Destroy()
        {
            // The tabs and hidden groups are restored before the added CanvasGroups are destroyed,
            // so restoring has all its targets.
            CraftTabs(false);
            HideCrafting(false);
            foreach (var cg in _added) if (cg != null) UnityEngine.Object.Destroy(cg);
            _added.Clear();
            _root = null; _unlocks = null; _index = null; _ach = null;
            _trophies = null; _texts = null; _auto = null;
        }

        // ---- shared controls ----
        internal static (Image box, Image fill, TextMeshProUGUI t) Button(Transform parent, string label, float x, float y, float w, float h, Action on, float size = 12.5f)
        {
            // Corner radius is capped at half the height, so a 20-high button gets radius 10 and
            // fully round ends.
            var bt = Kit.Box(parent, "Btn", Theme.C(T.raised), Theme.C(T.glassLine), Mathf.Min(14, h / 2));
            var box = bt.outline; var fill = bt.fill;
            Kit.At(box.rectTransform, x, y, w, h);
            var txt = Kit.Text(box.rectTransform, "T", label, Fonts.Medium, size, Theme.C(T.dim));
            txt.alignment = TextAlignmentOptions.Center; Kit.Fill(txt.rectTransform); txt.richText = true;
            box.raycastTarget = true;
            var btn = box.gameObject.AddComponent<Button>();
            // Tinting acts on the fill image, so hover and press colours change the fill that
            // Paint also sets.
            btn.targetGraphic = fill;
            // A highlight colour above 1 multiplies the fill tint, brightening the button slightly
            // on hover.
            var cb = btn.colors; cb.highlightedColor = new Color(1.3f, 1.3f, 1.35f); btn.colors = cb;
            btn.onClick.AddListener(() => on());
            // The returned tuple is what Paint takes to mark the button as selected or not.
            return (box, fill, txt);
        }
        internal static void Paint((Image box, Image fill, TextMeshProUGUI t) b, bool on)
        {
            // Selected buttons get a white fill with near-black text; unselected ones return to
            // the theme's raised colour and dim text.
            b.fill.color = on ? Color.white : Theme.C(T.raised);
            b.t.color = on ? new Color(0.07f, 0.07f, 0.08f) : Theme.C(T.dim);
        }
        internal static TMP_InputField Search(Transform parent, string placeholder, float x, float y, float w, Action<string> changed)
        {
            var box = Kit.Box(parent, "Search", Theme.C(T.raised), Theme.C(T.line2), 8).outline;
            // The box is 34 high and the 17-pixel icon sits at y 8.5, which centres it vertically
            // (8.5 + 17 + 8.5 = 34).
            Kit.At(box.rectTransform, x, y, w, 34);
            Kit.At(Kit.IconImg(box.rectTransform, "search", Theme.C(T.mute), 17).rectTransform, 10, 8.5f, 17, 17);
            var ar = Kit.Fill(Kit.Node(box.rectTransform, "Area"));
            // The text area starts 34 in from the left to clear the icon, and the RectMask2D clips
            // long input to that area.
            ar.offsetMin = new Vector2(34, 4); ar.offsetMax = new Vector2(-12, -4);
            ar.gameObject.AddComponent<RectMask2D>();
            var txt = Kit.Text(ar, "Text", "", Fonts.Medium, 14, Color.white);
            Kit.Fill(txt.rectTransform); txt.alignment = TextAlignmentOptions.Left;
            var ph = Kit.Text(ar, "Placeholder", placeholder, Fonts.Medium, 14, Theme.C(T.mute));
            Kit.Fill(ph.rectTransform); ph.alignment = TextAlignmentOptions.Left;
            box.raycastTarget = true;
            var field = box.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = ar; field.textComponent = txt; field.placeholder = ph;
            field.fontAsset = Fonts.Medium; field.pointSize = 14;
            Kit.Caret(field);
            // A null value reaches the callback as an empty string.
            field.onValueChanged.AddListener(s => changed(s ?? ""));
            return field;
        }
        /// <summary>
        /// Draws a rounded label chip and returns its width so the caller can place the next pill.
        /// </summary>
        internal static float Pill(Transform parent, Sprite icon, string text, float x, float y, float maxW, Color color, bool dashed = false)
        {
            var txt = Kit.Text(parent, "PillT", text, Fonts.Medium, 12, color);
            txt.alignment = TextAlignmentOptions.Left; txt.overflowMode = TextOverflowModes.Ellipsis;
            // With an icon, 26 pixels are reserved (4 margin, 18 icon, 4 gap), else 9. For
            // example, text 50 wide with an icon gives 50 + 26 + 9 = 85, unless maxW is smaller.
            float iw = icon != null ? 26 : 9;
            float w = Mathf.Min(maxW, Kit.W(txt) + iw + 9);
            var box = Kit.Box(parent, "Pill", new Color(0, 0, 0, dashed ? 0 : 0.2f), Theme.C(dashed ? T.line2 : T.glassLine), 7).outline;
            Kit.At(box.rectTransform, x, y, w, 26);
            // The box is created after the text, so moving it to the text's sibling index draws it
            // behind the text.
            box.transform.SetSiblingIndex(txt.transform.GetSiblingIndex());
            if (icon != null)
            {
                var i = Kit.Img(box.rectTransform, "I", icon, Color.white); Kit.At(i.rectTransform, 4, 4, 18, 18); i.preserveAspect = true;
            }
            Kit.At(txt.rectTransform, x + iw, y, w - iw - 6, 26);
            return w;
        }
        /// <summary>
        /// Builds a vertical-only, clamped scroll area and returns its content node. The content is
        /// anchored across the top with a top pivot, so callers must set its height themselves.
        /// </summary>
        internal static RectTransform Scroll(Transform parent, float x, float y, float w, float h)
        {
            var holder = Kit.At(Kit.Node(parent, "Scroll"), x, y, w, h);
            // The transparent image gives the holder a raycast target so drags over empty space
            // reach the ScrollRect.
            holder.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);
            holder.gameObject.AddComponent<RectMask2D>();
            var content = Kit.Node(holder, "Content");
            content.anchorMin = new Vector2(0, 1); content.anchorMax = new Vector2(1, 1); content.pivot = new Vector2(0.5f, 1);
            content.anchoredPosition = Vector2.zero;
            var sr = holder.gameObject.AddComponent<ScrollRect>();
            sr.content = content; sr.horizontal = false; sr.scrollSensitivity = Kit.ScrollSpeed; sr.movementType = ScrollRect.MovementType.Clamped;
            return content;
        }
        /// <summary>
        /// Formats minutes as hours and minutes, for example 605 gives "10:05".
        /// </summary>
        internal static string Clock(int minute) => $"{minute / 60:00}:{minute % 60:00}";
    }
}
