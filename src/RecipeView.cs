/*
 * Replaces the game's crafting recipe list with a scrollable panel of its own. The constructor
 * fades the original list out through the ledger, then builds the masked root, a separator line, a
 * content node and a scrollbar. When Tick runs while the inventory is visible, it shifts the
 * layout for the filter sub-row and reads the game's available recipes by reflection. It then
 * rebuilds the content only when a key describing every row changes, drawing compact grouped rows,
 * full rows or grid cells. Clicking an entry calls the game's SetRecipe with that entry's list
 * index. Favourites live in the local player's custom data; fold state and the refresh flag are
 * static and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PriteVel;

// Crafting recipe list: per-recipe availability, level rows, missing-item hints.
// The original recipe list is faded out through the ledger, which restores it.
// Panel built once; content rebuilt only when selection or item states change.

internal sealed class RecipeView
{
    /// <summary>
    /// _root is the clipped viewport that scrolls. _content is its child that holds the rows and is
    /// emptied on each rebuild.
    /// </summary>
    private readonly RectTransform _root, _content;
    private readonly ThemeData _t;
    /// <summary>
    /// Key of the last rebuild. A new rebuild happens only when the freshly built key differs from
    /// it.
    /// </summary>
    private string _key;

    // Recipe names, joined — a plain custom-data string.
    internal const string FavKey = "elrivia.favs";
    /// <summary>
    /// Empty when there is no local player or the key is absent, so callers never see null.
    /// </summary>
    internal static string Favs
        => Player.m_localPlayer != null && Player.m_localPlayer.m_customData.TryGetValue(FavKey, out var v) ? v : "";
    /// <summary>
    /// Both sides are wrapped in commas so only whole names match. With Favs "A,AB", the name "A"
    /// matches ",A," but "B" finds no ",B,".
    /// </summary>
    internal static bool IsFav(Recipe r)
        => r != null && ("," + Favs + ",").Contains("," + r.name + ",");

    /// <summary>
    /// A name that is already present is removed, otherwise it is added. Removing the last name
    /// deletes the key rather than storing an empty string.
    /// </summary>
    internal static void ToggleFav(Recipe r)
    {
        var p = Player.m_localPlayer;
        if (p == null || r == null) return;
        // RemoveEmptyEntries keeps stray commas from producing blank names. An empty Favs gives an
        // empty list.
        var list = new List<string>(Favs.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        if (!list.Remove(r.name)) list.Add(r.name);
        if (list.Count == 0) p.m_customData.Remove(FavKey);
        else p.m_customData[FavKey] = string.Join(",", list);
    }

    // Moved down by one row while the filter sub-row shows.
    private RectTransform _sep, _bar, _ctop, _desc;
    /// <summary>
    /// _top is the filter-row offset last applied (0 or 32). _next is the unscaled time before
    /// which a throttled rebuild is skipped.
    /// </summary>
    private float _top, _next;
    // Set when a filter changes outside this view — the throttle and the
    // filter key only watch selection changes, so the list would go stale.
    private static bool _force;
    /// <summary>
    /// Only sets the flag. The next Tick consumes it and rebuilds past the throttle.
    /// </summary>
    internal static void Refresh() => _force = true;

    /// <summary>
    /// The ledger records every change made to the game's panel, so the panel can be put back as it
    /// was.
    /// </summary>
    internal RecipeView(RectTransform crafting, ThemeData t, Ledger l)
    {
        _t = t;

        var original = crafting.Find("RecipeList");
        if (original != null)
        {
            // A CanvasGroup is added only when the list lacks one, and the addition is registered
            // with the ledger.
            var cg = original.GetComponent<CanvasGroup>() ?? l.Added(original.gameObject.AddComponent<CanvasGroup>());
            // The current values are captured before hiding, so the undo restores exactly what was
            // there. The null check in the undo covers a group that Unity has destroyed in the
            // meantime.
            float alpha = cg.alpha;
            bool blocks = cg.blocksRaycasts;
            l.Do(() => { cg.alpha = 0f; cg.blocksRaycasts = false; },
                () =>
                {
                    if (cg != null) { cg.alpha = alpha; cg.blocksRaycasts = blocks; }
                });
        }

        // The root is owned by the ledger, so undoing removes the whole custom list, its rows
        // included.
        _root = Kit.Node(crafting, "elrivia-recipes");
        l.Own(_root);

        // Compact mode uses a 196 × 416 box. The full layout uses 236 × 590, which Tick may move
        // down by the filter row.
        if (Cfg.Compact)
            Kit.At(_root, 0f, 76f, 196f, 416f);
        else
            Kit.At(_root, 4f, 196f, 236f, 590f);
        // The transparent image gives empty space a raycast target so dragging anywhere scrolls.
        // RectMask2D clips rows outside the box.
        Graphic hit = _root.gameObject.AddComponent<Image>();
        hit.color = new Color(0f, 0f, 0f, 0f);
        _root.gameObject.AddComponent<RectMask2D>();

        var line = Kit.Img(crafting, "elrivia-listline", null, Theme.C(t.glassLine));
        l.Own(line);
        if (Cfg.Compact) Kit.At(line.rectTransform, 204f, 44f, 1f, 448f);
        else Kit.At(line.rectTransform, 244f, 191f, 1f, 599f);
        _sep = line.rectTransform;
        // These neighbours are found by name and may be null, so Tick checks them before moving
        // them.
        _ctop = crafting.Find("elrivia-ctopline") as RectTransform;
        _desc = crafting.Find("Decription") as RectTransform;

        // Own content node, anchored to the top and stretched across.
        _content = Kit.Node(_root, "Content");
        // Anchored top and stretched across, so sizeDelta.y alone is the content height that each
        // rebuild sets, with width following the root.
        _content.anchorMin = new Vector2(0f, 1f);
        _content.anchorMax = new Vector2(1f, 1f);
        _content.pivot = new Vector2(0.5f, 1f);
        _content.anchoredPosition = Vector2.zero;

        // Drag to scroll (touch / mouse-drag).
        var sr = _root.gameObject.AddComponent<ScrollRect>();
        sr.content = _content;
        sr.horizontal = false;
        sr.scrollSensitivity = 1500f;
        sr.movementType = ScrollRect.MovementType.Clamped;

        // Visible scrollbar — without it nothing said the list scrolled at all. It runs down the
        // list's right edge, 5 px in and 2 px short at each end: inside the compact list's 196 × 416
        // too, where the mask would otherwise clip it away.
        var bar = Kit.At(Kit.Node(_root, "Bar"), Cfg.Compact ? 191f : 231f, 2f, 4f, Cfg.Compact ? 412f : 586f);
        // Kept so Tick can shorten the bar when the filter row pushes the list down.
        _bar = bar;
        // The clear track still takes raycasts, so clicks on the empty track reach the Scrollbar.
        Graphic track = bar.gameObject.AddComponent<Image>();
        track.color = Color.clear; track.raycastTarget = true;
        var handle = Kit.Panel(bar, "Handle", Theme.C(t.line2), 2f);
        Kit.Fill(handle.rectTransform, 0f);
        handle.raycastTarget = true;
        var sb = bar.gameObject.AddComponent<Scrollbar>();
        sb.direction = Scrollbar.Direction.BottomToTop;
        sb.handleRect = handle.rectTransform;
        sb.targetGraphic = handle;
        sr.verticalScrollbar = sb;
        // AutoHide hides the bar whenever the content fits inside the viewport.
        sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
    }

    /// <summary>
    /// Reflection handles into InventoryGui's private members, resolved once when the class is
    /// first used.
    /// </summary>
    private static readonly FieldInfo Avail = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
    private static readonly MethodInfo SetRecipe = AccessTools.Method(typeof(InventoryGui), "SetRecipe");
    private static readonly MethodInfo Selected = AccessTools.Method(typeof(InventoryGui), "GetSelectedRecipeIndex");

    /// <summary>
    /// The element type of the available-recipes list. Its Recipe, ItemData and CanCraft properties
    /// are read from each element.
    /// </summary>
    private static readonly Type Pair = Avail.FieldType.GetGenericArguments()[0];
    private static readonly PropertyInfo PRecipe = AccessTools.Property(Pair, "Recipe");
    private static readonly PropertyInfo PItem  = AccessTools.Property(Pair, "ItemData");
    private static readonly PropertyInfo PCan   = AccessTools.Property(Pair, "CanCraft");

    /// <summary>
    /// Reused buffer. Read clears it, so a returned list is only valid until the next Read.
    /// </summary>
    private readonly List<Entry> _entries = new();

    private struct Entry
    {
        public Recipe Recipe;
        public ItemDrop.ItemData Item;
        public bool Can;
        public int Index;
    }

    /// <summary>
    /// Yields an empty list when the field is not an IList. Index keeps each entry's position in
    /// the game's list, which SetRecipe and the selection index refer to.
    /// </summary>
    private List<Entry> Read(InventoryGui g)
    {
        _entries.Clear();
        if (Avail.GetValue(g) is not System.Collections.IList list) return _entries;
        for (int i = 0; i < list.Count; i++)
        {
            var p = list[i];
            _entries.Add(new Entry
            {
                Recipe = (Recipe)PRecipe.GetValue(p),
                Item = (ItemDrop.ItemData)PItem.GetValue(p),
                Can = (bool)PCan.GetValue(p),
                Index = i,
            });
        }
        return _entries;
    }

    private readonly StringBuilder _sb = new();
    /// <summary>
    /// Selection index at the last rebuild. Because _next starts at 0, the first Tick rebuilds
    /// regardless.
    /// </summary>
    private int _selShown = -2;

    /// <summary>
    /// Sets the root height to 416 minus by, writing it only when it differs by more than half a
    /// pixel. For example, by 30 gives a height of 386.
    /// </summary>
    internal void Lift(float by)
    {
        if (_root != null && Mathf.Abs(_root.sizeDelta.y - (416f - by)) > 0.5f)
            _root.sizeDelta = new Vector2(_root.sizeDelta.x, 416f - by);
    }

    internal void Tick(InventoryGui g)
    {
        if (g == null || !InventoryGui.IsVisible()) return;
        // The filter sub-row pushes the list and its neighbours down one row.
        float filterRow = !Cfg.Compact && CraftFilter.SubRow ? 32f : 0f;
        // The layout moves only when the offset changes. A filter row of 32 puts the root at 228
        // and shortens it to 558.
        if (filterRow != _top)
        {
            _top = filterRow;
            Kit.At(_root, 4f, 196f + filterRow, 236f, 590f - filterRow);
            Kit.At(_sep, 244f, 191f + filterRow, 1f, 599f - filterRow);
            Kit.At(_bar, 231f, 2f, 4f, 586f - filterRow);
            if (_ctop != null) Kit.At(_ctop, -14f, 191f + filterRow, 670f, 1f);
            if (_desc != null) { _desc.anchoredPosition = new Vector2(-4f, -196f - filterRow); _desc.sizeDelta = new Vector2(386f, 590f - filterRow); }
        }

        int sel = (int)Selected.Invoke(g, new object[] { false });

        // Throttle: a full content rebuild re-creates every icon, tooltip and
        // button. Unless the selection changed or a refresh was asked for,
        // rebuild at most four times a second.
        if (sel == _selShown && Time.unscaledTime < _next && !_force) return;
        _force = false;
        _selShown = sel;
        // 0.25 s between passes caps rebuilds at four per second.
        _next = Time.unscaledTime + 0.25f;

        var entries = Read(g);

        // The key holds everything the rows depend on: grid mode, split, favourites, selection,
        // salvage mode, folded categories, and each recipe's name, availability, quality and
        // what it still lacks.
        _sb.Clear().Append(CraftFilter.Grid).Append('|').Append(CraftFilter.ByAvail).Append('|')
           .Append(Favs).Append('|')
           .Append(sel).Append('|').Append(CraftingStyle.Salvaging).Append('|');
        // Folded categories are listed so that folding changes the key. Fold also calls Refresh so
        // the change is not held back by the throttle.
        foreach (var c in _shut) _sb.Append(c).Append(',');
        foreach (var e in entries)
            _sb.Append('|').Append(e.Recipe.name).Append(e.Can ? '1' : '0').Append(e.Item?.m_quality ?? 0)
               .Append(e.Can ? "" : Missing(e));
        string key = _sb.ToString();
        // An identical key means every row would come out the same, so nothing is destroyed or
        // rebuilt.
        if (key == _key) return;
        _key = key;

        // Unity destroys objects at the end of the frame, so childCount stays fixed through this
        // loop.
        for (int i = _content.childCount - 1; i >= 0; i--)
            Object.Destroy(_content.GetChild(i).gameObject);

        if (Cfg.Compact)
        {
            // Grouped returns the bottom y of the last row drawn. The empty-list message prefers
            // the search case, then the ready-only case.
            float cy = Grouped(entries, sel, g);
            if (entries.Count == 0)
            {
                var tn = Kit.Text(_content, "None", CraftFilter.Query.Length > 0 ? "No recipes match."
                    : CraftFilter.ReadyOnly ? "Nothing you can make here yet." : "No recipes here.",
                    Fonts.Medium, 12f, Theme.C(_t.mute));
                Kit.At(tn.rectTransform, 8f, 8f, 180f, 40f);
                tn.textWrappingMode = TextWrappingModes.Normal;
                cy = 48f;
            }
            // 6 px of padding under the last row. The height sets how far the ScrollRect can
            // scroll.
            _content.sizeDelta = new Vector2(0f, cy + 6f);
            CraftingText.AfterSections(_content);
            return;
        }

        // Splits by the game's CanCraft flag. In salvage mode the first heading reads as salvage
        // instead.
        var ready = entries.Where(e => e.Can).ToList();
        var lacking = entries.Where(e => !e.Can).ToList();

        float y = 6f;
        // Section returns y unchanged for an empty list, so a missing group takes no space. The
        // second section starts 8 px lower than the first ends.
        if (CraftFilter.ByAvail)
        {
            y = Section($"{(CraftingStyle.Salvaging ? "CAN SALVAGE" : "READY TO CRAFT")} · {ready.Count}",
                Theme.C(_t.accent), ready, sel, g, y);
            y = Section($"MISSING SOMETHING · {lacking.Count}", Theme.SoftEmber(_t), lacking, sel, g, y + 8f);
        }
        else y = Section($"ALL RECIPES · {entries.Count}", Theme.C(_t.mute), entries, sel, g, y);

        _content.sizeDelta = new Vector2(0f, y + 10f);
        CraftingText.AfterSections(_content);
    }

    // ─── Compact list, grouped by category ───────────────────────────────
    private static readonly HashSet<string> _shut = new();

    /// <summary>
    /// Remove returns false when the category is not folded, and in that case it is added instead.
    /// </summary>
    internal static void Fold(string cat)
    {
        if (!_shut.Remove(cat)) _shut.Add(cat);
        Refresh();
    }

    private float Grouped(List<Entry> entries, int sel, InventoryGui g)
    {
        float y = 2f;
        // The first entry of Cats is skipped. Recipes whose category matches no remaining entry
        // are not drawn in compact mode.
        foreach (var cat in CraftFilter.Cats.Skip(1))
        {
            var rows = entries.Where(e => CraftFilter.CatOf(e.Recipe.m_item.m_itemData) == cat).ToList();
            if (rows.Count == 0) continue;

            // Header is a button — tap to fold or unfold the category.
            bool shut = _shut.Contains(cat);
            // A transparent image is the header's raycast target, so its Button receives taps.
            var hd = Kit.Img(_content, "Cat", null, new Color(0, 0, 0, 0));
            Kit.At(hd.rectTransform, 2f, y, 190f, 22f);
            hd.raycastTarget = true;

            var caret = Kit.Img(hd.rectTransform, "Caret", Kit.Caret(), Theme.C(_t.dim), false);
            Kit.At(caret.rectTransform, 4f, 6.5f, 9f, 9f);
            // The pivot moves to the centre so the caret turns about its middle. The 4.5 px shift,
            // half its 9 px size, keeps it in place. It turns 90° when folded.
            caret.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            caret.rectTransform.anchoredPosition += new Vector2(4.5f, -4.5f);
            caret.rectTransform.localEulerAngles = new Vector3(0f, 0f, shut ? 90f : 0f);

            var name = Kit.Text(hd.rectTransform, "T", cat.ToUpperInvariant(), Fonts.Mono, 10f, Theme.C(_t.dim));
            name.characterSpacing = 8f;
            Kit.At(name.rectTransform, 16f, 2f, 140f, 20f);
            name.alignment = TextAlignmentOptions.MidlineLeft;

            var n = Kit.Text(hd.rectTransform, "N", rows.Count.ToString(), Fonts.Mono, 10f, Theme.C(_t.mute));
            n.alignment = TextAlignmentOptions.MidlineRight;
            Kit.At(n.rectTransform, 150f, 2f, 36f, 20f);

            // Each header's listener captures its own cat, because a foreach variable is fresh on
            // every iteration.
            hd.gameObject.AddComponent<Button>().onClick.AddListener(() => Fold(cat));
            y += 24f;

            // A folded category still draws its header and count but no rows.
            if (shut) continue;
            foreach (var e in rows)
                y = MiniRow(e, y, e.Index == sel, g);
        }
        return y;
    }

    // Icon · name · how many can be made. Missing ones go faint rather than
    // out — same rule as the full rows.
    private float MiniRow(Entry e, float y, bool on, InventoryGui g)
    {
        var (bg, fill) = Kit.Box(_content, "Row", on ? Theme.C(_t.accentSoft) : new Color(0, 0, 0, 0),
            new Color(0, 0, 0, 0), 5f);
        Kit.At(bg.rectTransform, 2f, y, 190f, 26f);

        if (on) Kit.At(Kit.Img(bg.rectTransform, "Edge", null, Theme.C(_t.accent)).rectTransform, 0f, 3f, 2f, 20f);

        var icon = Kit.Img(bg.rectTransform, "Icon", e.Recipe.m_item.m_itemData.GetIcon(),
            e.Can ? Color.white : new Color(1f, 1f, 1f, 0.5f), false);
        Kit.At(icon.rectTransform, 7f, 4f, 18f, 18f);
        icon.preserveAspect = true;

        var nm = Kit.Text(bg.rectTransform, "Name", Name(e), Fonts.Medium, 12.5f,
            e.Can ? Theme.C(_t.text) : Theme.C(_t.mute));
        Kit.At(nm.rectTransform, 31f, 0f, 128f, 26f);
        nm.alignment = TextAlignmentOptions.MidlineLeft;
        nm.overflowMode = TextOverflowModes.Ellipsis;

        // The makeable count is shown only for new items, not for upgrades of an existing one.
        if (e.Item == null)
        {
            int have = CanMake(e.Recipe);
            if (have > 0)
            {
                // Capped at "99+" so the 34 px column fits.
                var r = Kit.Text(bg.rectTransform, "N", have > 99 ? "99+" : have.ToString(),
                    Fonts.Mono, 10.5f, Theme.C(_t.accent));
                r.alignment = TextAlignmentOptions.MidlineRight;
                Kit.At(r.rectTransform, 150f, 0f, 34f, 26f);
            }
        }

        Click(bg, fill, e, g, on);
        return y + 26f;
    }

    // How many the player can make right now, from what they have.
    private static int CanMake(Recipe r)
    {
        var p = Player.m_localPlayer;
        if (p == null) return 0;
        int most = int.MaxValue;
        foreach (var req in r.m_resources)
        {
            if (!Stock.Applies(p, req)) continue;
            int need = req.GetAmount(1);
            // Skipping zero needs avoids division by zero. If no requirement applies, the
            // int.MaxValue sentinel turns into 0.
            if (need <= 0) continue;
            most = Mathf.Min(most, Stock.Count(p, req.m_resItem.m_itemData.m_shared.m_name) / need);
        }
        return most == int.MaxValue ? 0 : most;
    }

    private float Section(string title, Color c, List<Entry> list, int sel, InventoryGui g, float y)
    {
        if (list.Count == 0) return y;

        var t = Kit.Text(_content, "Label", title, Fonts.Mono, 12.5f, c);
        t.characterSpacing = 8f;
        Kit.At(t.rectTransform, 10f, y, 220f, 18f);
        y += 22f;

        if (CraftFilter.Grid)
        {
            // Four columns on a 47 px pitch. Entry 5 goes in column 1 at x 57, one row down at y +
            // 47.
            for (int i = 0; i < list.Count; i++)
                Cell(list[i], 10 + (i % 4) * 47, y + (i / 4) * 47, list[i].Index == sel, g);
            // Ceiling, not truncating division — a partly filled row still
            // counts, so the next section always clears these cells.
            return y + ((list.Count + 3) / 4) * 47f;
        }

        foreach (var e in list) y = Row(e, y, e.Index == sel, g);
        return y;
    }

    // Full row, with a "Missing: …" line on the unavailable ones.
    private float Row(Entry e, float y, bool on, InventoryGui g)
    {
        // Rows with a missing line are 52 px tall; rows without one are 44 px.
        string why = e.Can ? "" : Missing(e);
        float h = why.Length > 0 ? 52f : 44f;
        var (bg, fill) = Kit.Box(_content, "Row",
            on ? Theme.C(_t.accentSoft) : new Color(0, 0, 0, 0),
            on ? Theme.C(_t.accent) : new Color(0, 0, 0, 0), 8f);
        Kit.At(bg.rectTransform, 4f, y, 226f, h);

        // Epic frame behind the icon — an item result only.
        if (e.Item != null && Epic.On)
            new RarityBg(Kit.At(Kit.Node(bg.rectTransform, "RarityTile"),
                6f, (h - 32f) / 2f, 32f, 32f), null, null, 7).Set(e.Item);
        var icon = Kit.Img(bg.rectTransform, "Icon", e.Recipe.m_item.m_itemData.GetIcon(), Color.white, false);
        Kit.At(icon.rectTransform, 8f, (h - 28f) / 2f, 28f, 28f);
        icon.preserveAspect = true;

        var n = Kit.Text(bg.rectTransform, "Name", Name(e), Fonts.Medium, 15.5f, Theme.C(_t.text));
        bool fav = IsFav(e.Recipe);
        // The name narrows from 176 to 160 when the row is a favourite, leaving room for the star
        // at x 208.
        Kit.At(n.rectTransform, 46f, why.Length > 0 ? 6 : 0, fav ? 160 : 176, why.Length > 0 ? 22f : h);
        n.alignment = TextAlignmentOptions.MidlineLeft;
        n.overflowMode = TextOverflowModes.Ellipsis;
        if (fav)
            Kit.At(Kit.Img(bg.rectTransform, "Fav", Kit.Star(), Theme.C(_t.stamina), false).rectTransform,
                208f, why.Length > 0 ? 11f : (h - 10) / 2f, 10f, 10f);

        if (why.Length > 0)
        {
            var m = Kit.Text(bg.rectTransform, "Missing", "Missing: " + why, Fonts.Medium, 13f,
                Theme.SoftEmber(_t));
            Kit.At(m.rectTransform, 46f, 28f, 176f, 18f);
            m.overflowMode = TextOverflowModes.Ellipsis;
        }

        Click(bg, fill, e, g, on);
        return y + h + 4f;
    }

    // ─── Grid cell ───────────────────────────────────────────────────────
    private void Cell(Entry e, float x, float y, bool on, InventoryGui g)
    {
        // The glow is 48 px square, 3 px outside the 42 px cell on every side.
        if (on) Kit.At(Kit.Panel(_content, "Glow", Theme.C(_t.accentSoft), 11f).rectTransform, x - 3f, y - 3f, 48f, 48f);

        var (bg, fill) = Kit.Box(_content, "Cell", Theme.C(_t.raised),
            on ? Theme.C(_t.accent) : Theme.C(_t.glassLine), 9f);
        Kit.At(bg.rectTransform, x, y, 42f, 42f);

        var icon = Kit.Img(bg.rectTransform, "Icon",
            e.Recipe.m_item.m_itemData.GetIcon(), e.Can ? Color.white : new Color(0.45f, 0.45f, 0.45f), false);
        Kit.At(icon.rectTransform, 6f, 6f, 30f, 30f);
        icon.preserveAspect = true;

        // Epic aura for item results; a selected cell keeps its accent outline.
        if (e.Item != null && Epic.On)
            new RarityBg(bg.rectTransform, icon, on ? null : bg, 8).Set(e.Item);

        if (e.Recipe.m_amount > 1)
        {
            var ct = Kit.Text(bg.rectTransform, "Count", e.Recipe.m_amount.ToString(),
                Fonts.Mono, 10f, Color.white);
            ct.alignment = TextAlignmentOptions.TopRight;
            Kit.At(ct.rectTransform, 2f, 1f, 37f, 14f);
        }

        if (IsFav(e.Recipe))
            Kit.At(Kit.Img(bg.rectTransform, "Fav", Kit.Star(), Theme.C(_t.stamina), false).rectTransform, 4f, 4f, 9f, 9f);

        if (!e.Can)
            Kit.At(Kit.Img(bg.rectTransform, "Dot", Kit.Circle(), Theme.SoftEmber(_t), false).rectTransform, 32f, 32f, 6f, 6f);
        Click(bg, fill, e, g, on);

        // The tooltip prefab is copied from the player grid's element prefab. When that has no
        // UITooltip, the added tooltip gets neither a prefab nor any text.
        var tip = bg.gameObject.AddComponent<UITooltip>();
        var model = g.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>();
        if (model != null)
        {
            tip.m_tooltipPrefab = model.m_tooltipPrefab;
            tip.Set(Name(e), e.Can ? "" : "Missing: " + Missing(e));
            // Full item tooltip for the recipe's result.
            ItemTip.For(tip, () => e.Recipe.m_item.m_itemData,
                e.Item != null ? e.Item.m_quality + 1 : 1, true, false, e.Can ? null : "Missing: " + Missing(e));
        }
    }

    /// <summary>
    /// The Button tints fill rather than bg. A highlight above 1 brightens, because Unity
    /// multiplies the graphic's colour by it.
    /// </summary>
    private static void Click(Image bg, Image fill, Entry e, InventoryGui g, bool on)
    {
        bg.raycastTarget = true;
        var btn = bg.gameObject.AddComponent<Button>();
        btn.targetGraphic = fill;
        var cb = btn.colors;
        cb.highlightedColor = new Color(1.35f, 1.35f, 1.4f);
        btn.colors = cb;
        int idx = e.Index;
        // The index is copied into a local for the closure. The next Tick sees the new selection
        // and rebuilds past the throttle.
        btn.onClick.AddListener(() => SetRecipe.Invoke(g, new object[] { idx, false }));
    }

    /// <summary>
    /// Upgrades show the next level: quality 2 reads "level 3". Other recipes add "×amount" when
    /// they yield more than one.
    /// </summary>
    private static string Name(Entry e)
    {
        string n = Localization.instance.Localize(e.Recipe.m_item.m_itemData.m_shared.m_name);

        // Upgrades read "Hood · level 3".
        if (e.Item != null)
            n += $" · level {e.Item.m_quality + 1}";
        else if (e.Recipe.m_amount > 1)
            n += " ×" + e.Recipe.m_amount;
        return n;
    }

    /// <summary>
    /// Checks requirements at the level being made and lists only the shortfalls. Need 10 with 4
    /// held gives "×6". The result is empty with no player or nothing short.
    /// </summary>
    private static string Missing(Entry e)
    {
        var p = Player.m_localPlayer;
        if (p == null) return "";
        int quality = e.Item != null ? e.Item.m_quality + 1 : 1;
        var bits = new List<string>();
        foreach (var r in e.Recipe.m_resources)
        {
            if (!Stock.Applies(p, r)) continue;
            int need = r.GetAmount(quality);
            int have = Stock.Count(p, r.m_resItem.m_itemData.m_shared.m_name);
            if (need > have) bits.Add($"{Localization.instance.Localize(r.m_resItem.m_itemData.m_shared.m_name)} ×{need - have}");
        }
        return string.Join(", ", bits);
    }
}
