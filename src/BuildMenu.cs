/*
 * Replaces the game's piece-selection window with one custom page while the build HUD shows it.
 * Tick opens the page when needed, hides it behind modal screens, follows the game's selected
 * category and repaints tile states in slices. Open builds the fixed layout once and has Collect
 * gather each available piece into _all, tagged with a type from name patterns and a region tier
 * from its station and materials. Refresh then filters the current tab, rebuilds the region chips,
 * lets Grid rebuild tiles only when its key changes, and has ShowDetail draw the picked or hovered
 * piece. Close destroys the page and clears the per-open caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Object = UnityEngine.Object;

namespace PriteVel;

// The piece screen as one page: search, every category a tab in one column, the pieces in a grid
// and a detail strip with what the shown piece costs.
// It owns the whole build screen while it's up, so the vanilla window hides while it's showing.
internal static class BuildMenu
{
    /// <summary>
    /// Page size, then where the page sits inside the window box.
    /// </summary>
    private const float W = 1100f, H = 640f;             // ... page
    private const float X0 = 410f, Y0 = 190f;
    /// <summary>
    /// The left column holds title, picked piece, search and tabs. ColX doubles as the category
    /// icon size and the empty-grid message height.
    /// </summary>
    private const float ColX = 24f, ColW = 220f;
    /// <summary>
    /// The right area starts 20 past the column (24 + 220 + 20 = 264), and 264 + 812 leaves the
    /// same 24 margin on the right of the 1100 page.
    /// </summary>
    private const float RX = 264f, RW = 812f;            // ... regions and pieces
    /// <summary>
    /// Twelve tiles make a row 12 * 60 + 11 * 6 = 786 wide, inside RW. The footer starts at 576,
    /// and 576 + 64 ends exactly at H.
    /// </summary>
    private const float Tile = 60f, Gap = 6f, Foot = 64f;

    /// <summary>
    /// Maps a Key-normalised material name to its MatTier index; built lazily on the first RegionOf
    /// call.
    /// </summary>
    private static Dictionary<string, int> _matTier;
    /// <summary>
    /// One row per available piece: Region indexes Regions, Type is one of the TypeOrder labels,
    /// and Cat is the category int after Feasts pieces are folded.
    /// </summary>
    private sealed class P { internal Piece Piece; internal string Name, Type; internal int Region, Cat; }
    private static RectTransform _root, _grid, _cats, _regionChips, _detail, _picked_tile;
    private static TextMeshProUGUI _regionL;
    private static TMP_InputField _search;
    private static ThemeData _t;
    /// <summary>
    /// _shown is the last key Grid drew; setting it to null forces the next Grid call to rebuild
    /// the tiles.
    /// </summary>
    private static string _type, _shown;
    /// <summary>
    /// State of the "Can build now" filter; Open resets it to off.
    /// </summary>
    private static bool _avail;
    private static Piece _picked;
    /// <summary>
    /// Unscaled time when the next full repaint pass may start.
    /// </summary>
    private static float _nextCheck;
    /// <summary>
    /// Ids for the Favourites and Everything tabs, kept in the same tab dictionary as the game's
    /// category ints.
    /// </summary>
    private const int FavCat = -2, AllCat = -3;
    /// <summary>
    /// The player's custom data holds favourites under this key as comma-joined prefab names.
    /// </summary>
    internal const string FavKey = "elrivia.piecefavs";
    private static readonly List<P> _all = new();
    private static int _cat = -1;
    private static int _region = -1; // ... no region to start on
    private static string _q = "";   // ... none until it's searched
    private static readonly HashSet<string> _favs = new(); // ... loaded with each build menu
    private static TextMeshProUGUI _favCount;
    /// <summary>
    /// int.MinValue means no category has been read since Open or Close, so Tick does not treat the
    /// first read as a change.
    /// </summary>
    private static int _lastVc = int.MinValue;
    private static bool _flat;                // ... by Valheim's order rather than grouped by type
    /// <summary>
    /// Index into _tiles where the next sliced paint starts; 0 means the next pass starts from the
    /// top.
    /// </summary>
    private static int _paintFrom;                        // ... cursor for the sliced tile repaint
    /// <summary>
    /// Per-tile handles Paint needs: fill, outline, the group whose alpha dims the tile, and the
    /// optional lock icon.
    /// </summary>
    private static readonly Dictionary<Piece, (Image plate, Image border, CanvasGroup grp, RectTransform lk)> _tiles = new();
    private static Transform _vanillaWindow, _vanillaInfo; // ... the vanilla HUD windows, hidden while ours is up
    /// <summary>
    /// Fade stores the alphas here before hiding the windows, and Close fades back to them.
    /// </summary>
    private static float _vanillaWindowA = 1f, _vanillaInfoA = 1f; // ... what to give them back
    private static readonly Dictionary<int, (Image tab, TextMeshProUGUI label)> _catTabs = new(); // ... one tab per category
    private static Piece _hover;                 // ... the piece the pointer's on
    /// <summary>
    /// Material counts keyed by shared item name; cached within one Refresh or paint pass, so
    /// Stock.Count runs once per material.
    /// </summary>
    private static readonly Dictionary<string, int> _have = new();
    private static GameObject _tipPrefab;  // ... the hover box, the same one the inventory uses

    /// <summary>
    /// Lowercases and strips spaces and underscores, so "Artisan Table" and "artisan_table" both
    /// become "artisantable".
    /// </summary>
    private static string Key(string s) => s.ToLowerInvariant().Replace(" ", "").Replace("_", "");

    /// <summary>
    /// The region is the highest tier among the piece's station and all its materials, with 0
    /// (Meadows) when nothing matches. For example, a stonecutter piece (2) that needs Iron (2) and
    /// Silver (3) lands in 3, Mountain.
    /// </summary>
    private static int RegionOf(Piece p)
    {
        // Tier 0's entry is empty, so the loop starts at 1. A name listed in two tiers keeps the
        // later one.
        if (_matTier == null)
        {
            _matTier = new Dictionary<string, int>();
            for (var tier = 1; tier < BuildMenu.MatTier.Length; tier++)
                foreach (var n in BuildMenu.MatTier[tier].Split(',')) _matTier[Key(n)] = tier;
        }
        var t = 0;
        // The station is matched by its localised, normalised display name, so StationTier keys
        // only hit when that text normalises to them.
        if (p.m_craftingStation && StationTier.TryGetValue(Key(Localization.instance.Localize(p.m_craftingStation.m_name)), out var s)) t = s;
        foreach (var r in p.m_resources)
            if (r.m_resItem && _matTier.TryGetValue(Key(r.m_resItem.name), out var m)) t = Mathf.Max(t, m);
        return t;
    }

    /// <summary>
    /// Component checks come first, then the prefab-name override, then the first Types pattern
    /// that matches the localised name. Anything left over is "Other".
    /// </summary>
    private static string TypeOf(Piece p, string name)
    {
        if (p.GetComponent<StationExtension>()) return "Station upgrades";
        var plant = p.GetComponent<Plant>();
        // A plant counts as a crop when any grown prefab can be picked; otherwise it is a sapling.
        if (plant != null) return plant.m_grownPrefabs != null && plant.m_grownPrefabs.Any(g => g != null && g.GetComponent<Pickable>())
            ? "Crops" : "Saplings";
        if (p.GetComponent<TerrainOp>()) return "Terrain";
        // Overrides beat the name patterns but not the component checks above.
        if (BuildMenu.TypeOverride.TryGetValue(Utils.GetPrefabName(p.gameObject), out var over)) return over;
        // Because the first match wins, "Workbench" lands in Stations even though "bench" would
        // also match Seating & beds.
        foreach (var (t, rx) in Types) if (rx.IsMatch(name)) return t;
        return "Other";
    }

    /// <summary>
    /// Only Collect calls this, and only for Feasts-category pieces. It moves them to the category
    /// their type suggests. Structural types go to the stonecutter category when their station
    /// normalises to "stonecutter", and to the workbench category otherwise.
    /// </summary>
    private static Piece.PieceCategory Fold(Piece p, string type)
    {
        switch (type)
        {
            case "Stations" or "Station upgrades": return Piece.PieceCategory.Crafting;
            case "Walls" or "Roofs" or "Beams" or "Floors" or "Arches" or "Stairs" or "Blocks" or "Doors & gates":
                return p.m_craftingStation && Key(Localization.instance.Localize(p.m_craftingStation.m_name)) == "stonecutter"
                    ? Piece.PieceCategory.BuildingStonecutter : Piece.PieceCategory.BuildingWorkbench;
            case "Decor" or "Tables" or "Storage" or "Seating & beds" or "Lights & fires": return Piece.PieceCategory.Furniture;
            default: return Piece.PieceCategory.Misc;
        }
    }

    private static Color Hex(string h) { ColorUtility.TryParseHtmlString("#" + h, out var c); return c; }

    /// <summary>
    /// Region chips show only when the current table's name contains neither "Hoe" nor
    /// "Cultivator". A missing table reads as "" and counts as regional.
    /// </summary>
    private static bool Regional(Player me)
    {
        var n = Table(me)?.name ?? "";
        return n.IndexOf("Hoe", StringComparison.OrdinalIgnoreCase) < 0
            && n.IndexOf("Cultivator", StringComparison.OrdinalIgnoreCase) < 0;
    }

    private static string FavId(Piece p) => Utils.GetPrefabName(p.gameObject);
    /// <summary>
    /// Returns false for a null or destroyed piece, so the count lambdas can pass any row.
    /// </summary>
    internal static bool IsFav(Piece p) => p && _favs.Contains(FavId(p));

    /// <summary>
    /// Empty ids are skipped, so an empty entry between commas adds nothing.
    /// </summary>
    private static void LoadFavs(Player me)
    {
        _favs.Clear();
        if (me != null && me.m_customData.TryGetValue(FavKey, out var s))
            foreach (var id in s.Split(',')) if (id.Length > 0) _favs.Add(id);
    }

    internal static void ToggleFav(Piece p)
    {
        var me = Player.m_localPlayer;
        if (!me || !p) return;
        var id = FavId(p);
        // Remove returns false when the id was absent, so this single line toggles the favourite.
        if (!_favs.Remove(id)) _favs.Add(id);
        // An empty set drops the key instead of storing an empty string.
        if (_favs.Count == 0) me.m_customData.Remove(FavKey);
        else me.m_customData[FavKey] = string.Join(",", _favs);
        if (_favCount != null) _favCount.text = _all.Count(x => IsFav(x.Piece)).ToString();
        // Clearing the key makes Grid rebuild, so the tile stars redraw with the new state.
        _shown = null;
        Refresh();
    }
    /// <summary>
    /// Closes the page as soon as the selection is hidden, the canvas is gone or the player has no
    /// build table, and only builds it while all of these hold.
    /// </summary>
    internal static void Tick()
    {
        var h = Hud.instance;
        var me = Player.m_localPlayer;
        if (!h || !me || !Hud.IsPieceSelectionVisible() || !Root.Canvas || !Table(me))
        { if (_root) Close(); return; }
        if (_root == null) Plugin.Timed("bm.open", () => Open(h, me));
        // Modal screens hide the page without closing it. SetActive is called only when the state
        // actually differs.
        var modal = Menu.IsVisible() || Minimap.IsOpen() || ConfigPage.Open != null || Settings.instance;
        if (_root.gameObject.activeSelf == modal) _root.gameObject.SetActive(!modal);
        if (modal) return;

        // Follows the game's own category changes, such as keyboard tab switching. It skips the
        // first read, any time a search is active, and categories that have no tab here, and it
        // resets the region filter.
        var vc = (int)Table(me).GetSelectedCategory();
        if (vc != _lastVc)
        {
            var first = _lastVc != int.MinValue;
            _lastVc = vc;
            if (first && _q.Length == 0 && vc != _cat && _catTabs.ContainsKey(vc))
            {
                _cat = vc; _type = null; _region = -1;
                Plugin.Timed("bm.qe", Refresh);
            }
        }
        // While a sliced pass is unfinished it continues every tick; after that it waits 0.5s.
        // With 40 tiles, slices cover 0-15, 16-31 and 32-39 over three ticks, and then the cursor
        // returns to 0.
        if (_paintFrom > 0 || Time.unscaledTime >= _nextCheck)
        { _nextCheck = Time.unscaledTime + 0.5f; Plugin.Timed("bm.paint", () => Paint(me, 16)); }
    }

    /// <summary>
    /// Order matters here. Collect must run before anything counts pieces or looks for the repair
    /// piece, LoadFavs before the Favourites count, and the starting tab must be chosen before the
    /// final Refresh.
    /// </summary>
    private static void Open(Hud h, Player me)
    {
        _t = Plugin.Instance.ThemeData;
        var t = _t;
        _vanillaWindow = h.m_buildUi ? h.m_buildUi.transform.Find("bar/SelectionWindow") : null;
        // Fading to 0 first saves the window's current alpha, so Close can restore it.
        Fade(_vanillaWindow, 0f, ref _vanillaWindowA);
        _vanillaInfo = h.m_buildHud ? h.m_buildHud.transform.Find("SelectedInfo") : null;
        Fade(_vanillaInfo, 0f, ref _vanillaInfoA);
        _root = Kit.Fill(Kit.Node(Root.Canvas.transform, "elrivia-build"));
        Notices.OnTop(_root);
        _root.gameObject.AddComponent<GraphicRaycaster>();
        var (win, winFill) = Kit.Box(_root, "Window", Theme.C(t.glass), Theme.C(t.line2), 14);
        win.raycastTarget = true;
        Knots.Corners(win, winFill, 14, Theme.C(t.accent));
        var x0 = Kit.At(win.rectTransform, X0, Y0, W, H);
        Layout.Apply("build", x0, 1f);
        Collect(me);
        var title = Kit.Text(x0, "Title", "Build", Fonts.Norse, 22, Color.white);
        Kit.At(title.rectTransform, ColX, 16, 300, 30);
        title.alignment = TextAlignmentOptions.Left;

        var (btn, _) = Kit.Box(x0, "CanBuild", Theme.C(t.raised), Theme.C(t.line2), 8);
        Kit.At(btn.rectTransform, 946, 14, 130, 32);
        btn.raycastTarget = true;
        var lbl = Kit.Text(btn.rectTransform, "T", "Can build now", Fonts.Medium, 12.5f, Color.white);
        lbl.alignment = TextAlignmentOptions.Center;
        Kit.Fill(lbl.rectTransform);
        // Toggles the filter and shows its state in the outline and label colours.
        btn.gameObject.AddComponent<Button>().onClick.AddListener(() =>
        {
            _avail = !_avail;
            btn.color = _avail ? Theme.C(t.accent) : Theme.C(t.line2);
            lbl.color = _avail ? Theme.C(t.accent) : Color.white;
            Refresh();
        });
        var (orderBtn, _) = Kit.Box(x0, "Order", Theme.C(t.raised), Theme.C(t.line2));
        Kit.At(orderBtn.rectTransform, 788, 14, 150, 32);
        orderBtn.raycastTarget = true;
        var orderLbl = Kit.Text(orderBtn.rectTransform, "T", _flat ? "Order: Valheim's" : "Order: by type", Fonts.Medium, 12.5f, Color.white);
        orderLbl.alignment = TextAlignmentOptions.Center;
        Kit.Fill(orderLbl.rectTransform);
        orderBtn.gameObject.AddComponent<Button>().onClick.AddListener(() =>
        { _flat = !_flat; orderLbl.text = _flat ? "Order: Valheim's" : "Order: by type"; _shown = null; Refresh(); });
        // The first piece in the All category gets its own header button, which picks it straight
        // away.
        var repair = _all.Find(p => p.Piece.m_category == Piece.PieceCategory.All);
        if (repair != null)
        {
            var (rb, _) = Kit.Box(x0, "Repair", Theme.C(t.raised), Theme.C(t.line2));
            Kit.At(rb.rectTransform, 670, 14, 110, 32);
            rb.raycastTarget = true;
            var icon = Kit.Img(rb.rectTransform, "I", repair.Piece.m_icon, Color.white);
            Kit.At(icon.rectTransform, 10, 6, 20, 20);
            icon.preserveAspect = true;
            var l = Kit.Text(rb.rectTransform, "T", repair.Name, Fonts.Medium, 12.5f, Color.white);
            l.alignment = TextAlignmentOptions.Left;
            Kit.At(l.rectTransform, 36, 0, 70, 32);
            var rp = repair.Piece;
            rb.gameObject.AddComponent<Button>().onClick.AddListener(() => Pick(rp));
            rb.gameObject.AddComponent<TileHover>().Piece = rp;
        }
        // ShowDetail redraws this area with the hovered or picked piece.
        _picked_tile = Kit.At(Kit.Node(x0, "Picked"), ColX, 58, ColW, Tile);

        Pages.T ??= t;
        // The query is trimmed and lowercased once here, so InTab can do a plain Contains on
        // lowercased text.
        _search = Pages.Search(Kit.At(Kit.Node(x0, "elrivia-search"), 0, 0, W, H),
            "Search pieces, stations", ColX, 128, ColW, q => { _q = (q ?? "").Trim().ToLowerInvariant(); Refresh(); });

        // The tab column scrolls vertically and is clipped by the mask. Its content height is set
        // once all rows are added.
        var tabs = Kit.At(Kit.Node(x0, "CategoryView"), ColX, 174, ColW, 394);
        tabs.gameObject.AddComponent<RectMask2D>();
        Graphic catView = tabs.gameObject.AddComponent<Image>();
        catView.color = Color.clear;
        catView.raycastTarget = true;
        _cats = Kit.At(Kit.Node(tabs, "Categories"), 0, 0, ColW, 0);
        var sr = tabs.gameObject.AddComponent<ScrollRect>();
        sr.content = _cats;
        sr.horizontal = false;
        sr.scrollSensitivity = Kit.ScrollSpeed;
        sr.movementType = ScrollRect.MovementType.Clamped;
        var table = Table(me);
        var y = 0f;
        // Favourites must be loaded before the Favourites count is computed just below.
        LoadFavs(me);
        {
            var fv = Kit.Box(_cats, "Cat", Color.clear, Color.clear);
            var fw = fv.Item1;
            Kit.At(fw.rectTransform, 0, y, ColW, 36);
            fw.raycastTarget = true;
            Kit.At(Kit.Img(fw.rectTransform, "I", Kit.Star(), Theme.C(t.stamina)).rectTransform, 12, 10, 16, 16);
            var nm = Kit.Text(fw.rectTransform, "T", "Favourites", Fonts.Medium, 13.5f, Color.white);
            nm.alignment = TextAlignmentOptions.Left;
            Kit.At(nm.rectTransform, 42, 0, 130, 36);
            _favCount = Kit.Text(fw.rectTransform, "N", _all.Count(x => IsFav(x.Piece)).ToString(), Fonts.Mono, 11, Theme.C(t.mute));
            _favCount.alignment = TextAlignmentOptions.Right;
            Kit.At(_favCount.rectTransform, 170, 0, 40, 36);
            // Selecting a fixed tab resets the region filter and empties the search box, so the
            // tab, not search results, is shown.
            fw.gameObject.AddComponent<Button>().onClick.AddListener(() => { _cat = FavCat; _type = null; _region = -1; if (_search) _search.text = ""; Refresh(); });
            _catTabs[FavCat] = (fw, nm);
            y += 40;
        }
        {
            var av = Kit.Box(_cats, "Cat", Color.clear, Color.clear);
            var aw = av.Item1;
            Kit.At(aw.rectTransform, 0, y, ColW, 36);
            aw.raycastTarget = true;
            Kit.At(Kit.IconImg(aw.rectTransform, "view-grid", Theme.C(t.dim), 16).rectTransform, 12, 10, 16, 16);
            var nm = Kit.Text(aw.rectTransform, "T", "Everything", Fonts.Medium, 13.5f, Color.white);
            nm.alignment = TextAlignmentOptions.Left;
            Kit.At(nm.rectTransform, 42, 0, 130, 36);
            var n = Kit.Text(aw.rectTransform, "N", _all.Count.ToString(), Fonts.Mono, 11, Theme.C(t.mute));
            n.alignment = TextAlignmentOptions.Right;
            Kit.At(n.rectTransform, 170, 0, 40, 36);
            aw.gameObject.AddComponent<Button>().onClick.AddListener(() => { _cat = AllCat; _type = null; _region = -1; if (_search) _search.text = ""; Refresh(); });
            _catTabs[AllCat] = (aw, nm);
            y += 40;
        }
        // Adds one tab per table category that has at least one collected piece, in table order.
        // The label comes from the label list at the same index, or the enum name when that list
        // is shorter.
        for (var ci = 0; ci < table.m_categories.Count; ci++)
        {
            var cat = (int)table.m_categories[ci];
            var pieces = _all.FindAll(p => p.Cat == cat);
            if (pieces.Count == 0) continue;
            var name = Localization.instance.Localize(ci < table.m_categoryLabels.Count ? table.m_categoryLabels[ci] : table.m_categories[ci].ToString());

            var ct = Kit.Box(_cats, "Cat", Color.clear, Color.clear);
            var row = ct.Item1;
            Kit.At(row.rectTransform, 0, y, ColW, 36);
            row.raycastTarget = true;
            var icon = Kit.Img(row.rectTransform, "I", pieces[0].Piece.m_icon, Color.white);
            Kit.At(icon.rectTransform, 8, 6, ColX, ColX);
            icon.preserveAspect = true;
            var l = Kit.Text(row.rectTransform, "T", name, Fonts.Medium, 13.5f, Color.white);
            l.alignment = TextAlignmentOptions.Left;
            Kit.At(l.rectTransform, 42, 0, 130, 36);
            l.overflowMode = TextOverflowModes.Ellipsis;
            var n = Kit.Text(row.rectTransform, "N", pieces.Count.ToString(), Fonts.Mono, 11, Theme.C(t.mute));
            n.alignment = TextAlignmentOptions.Right;
            Kit.At(n.rectTransform, 170, 0, 40, 36);
            // Also sets the game's category. Tick then sees that change, but skips it because it
            // already equals _cat.
            row.gameObject.AddComponent<Button>().onClick.AddListener(() => { _cat = cat; table.SetCategory((Piece.PieceCategory)cat); _type = null; _region = -1; if (_search) _search.text = ""; Refresh(); });
            _catTabs[cat] = (row, l);
            y += 40;
        }
        // Each row takes 40, so the two fixed tabs plus five categories give a content height of
        // 280.
        _cats.sizeDelta = new Vector2(ColW, y);

        var reg = Kit.Text(x0, "RegionL", "REGION", Fonts.Mono, 10, Theme.C(t.mute));
        _regionL = reg;
        reg.characterSpacing = 8;
        Kit.At(reg.rectTransform, RX, 62, 70, 28);
        reg.alignment = TextAlignmentOptions.Left;
        _regionChips = Kit.At(Kit.Node(x0, "Regions"), RX + 70, 62, RW - 70, 28);
        var ln = Kit.Img(x0, "Line", null, Theme.C(t.line2), true);
        Kit.At(ln.rectTransform, RX, 102, RW, 1);
        Knots.Divider(ln, false, Theme.C(t.accent));

        // The grid's viewport runs from 112 to 568, ending just above the footer line at 576.
        var list = Kit.At(Kit.Node(x0, "Grid"), RX, 112, RW + 10, 456);
        list.gameObject.AddComponent<RectMask2D>();
        (list.gameObject.AddComponent<Image>()).color = Color.clear;
        _grid = Kit.Node(list, "Content");
        // Anchored across the top with a top pivot, so the content grows downward; Grid sets its
        // height.
        _grid.anchorMin = new Vector2(0, 1);
        _grid.anchorMax = Vector2.one;
        _grid.pivot = new Vector2(0.5f, 1);
        _grid.anchoredPosition = Vector2.zero;
        var sr2 = list.gameObject.AddComponent<ScrollRect>();
        sr2.content = _grid;
        sr2.horizontal = false;
        sr2.scrollSensitivity = Kit.ScrollSpeed;
        sr2.movementType = ScrollRect.MovementType.Clamped;

        Kit.At(Kit.Img(x0, "FootLine", null, Theme.C(t.line2), true).rectTransform, 0, 576, W, 1);
        _detail = Kit.At(Kit.Node(x0, "Detail"), ColX, 576, W - 48, Foot);
        // Starts on whatever category the game had selected.
        _cat = (int)table.GetSelectedCategory();
        // If the vanilla category has no tab here, or [Building] RememberLastView is off, the first
        // tab added (Favourites) is used.
        if ((!_catTabs.ContainsKey(_cat) || !Extras.RememberBuildView.Value) && _catTabs.Count > 0) foreach (var k in _catTabs.Keys) { _cat = k; break; }
        // Takes the game's current selection as the picked piece, so that tile starts highlighted.
        _picked = table.GetSelectedPiece();
        // Records the opening category so Tick does not treat it as a change.
        _lastVc = (int)table.GetSelectedCategory();
        _avail = false;
        _type = null;
        _region = -1;
        _q = "";
        _shown = null;
        Refresh();
    }

    /// <summary>
    /// Restores the saved alphas. Fading to 0.5 or more leaves the saved values untouched.
    /// </summary>
    private static void Close()
    {
        Fade(_vanillaWindow, _vanillaWindowA, ref _vanillaWindowA);
        Fade(_vanillaInfo, _vanillaInfoA, ref _vanillaInfoA);
        if (_root) Object.Destroy(_root.gameObject);
        _root = null;
        _hover = null;
        _tiles.Clear();
        _catTabs.Clear();
        _all.Clear();
        _favCount = null;
        _lastVc = int.MinValue;
    }
    internal static void Destroy() => Close();

    /// <summary>
    /// Adds a CanvasGroup if the window has none. Alpha is saved only when fading below half, and
    /// clicks and focus follow visibility.
    /// </summary>
    private static void Fade(Transform tr, float to, ref float was)
    {
        if (!tr) return;
        var g = tr.GetComponent<CanvasGroup>() ?? tr.gameObject.AddComponent<CanvasGroup>();
        if (to < 0.5f) was = g.alpha;
        g.alpha = to;
        g.blocksRaycasts = to > 0.5f;
        g.interactable = to > 0.5f;
    }

    /// <summary>
    /// Feasts pieces are refiled by Fold. Rows are then sorted by their first index in the table's
    /// piece list, and pieces missing from it get -1 and sort first.
    /// </summary>
    private static void Collect(Player me)
    {
        _all.Clear();
        foreach (var p in Table(me).m_availablePieces)
        {
            if (p == null) continue;
            var name = Localization.instance.Localize(p.m_name);
            var type = TypeOf(p, name);
            _all.Add(new P
            {
                Piece = p,
                Name = name,
                Type = type,
                Region = RegionOf(p),
                Cat = (int)(p.m_category == Piece.PieceCategory.Feasts ? Fold(p, type) : p.m_category)
            });
        }
        var order = new Dictionary<GameObject, int>();
        var pieces = Table(me).m_pieces;
        for (var i = 0; i < pieces.Count; i++)
            if (pieces[i] != null && !order.ContainsKey(pieces[i]))
                order[pieces[i]] = i;
        _all.Sort((a, b) =>
        {
            int oa(P x) => order.TryGetValue(x.Piece.gameObject, out var v) ? v : -1;
            return oa(a).CompareTo(oa(b));
        });
    }

    /// <summary>
    /// A non-empty search ignores the current tab. It matches against name, station and region name
    /// together, so "swamp" finds every tier-2 piece and "forge" finds pieces that need a forge.
    /// </summary>
    private static List<P> InTab()
    {
        if (_q.Length == 0)
        {
            if (_cat == FavCat) return _all.FindAll(p => IsFav(p.Piece));
            return _cat == AllCat ? new List<P>(_all) : _all.FindAll(p => p.Cat == _cat);
        }
        return _all.FindAll(p => (p.Name + " " + (p.Piece.m_craftingStation ? Localization.instance.Localize(p.Piece.m_craftingStation.m_name) : "") + " " + BuildMenu.Regions[p.Region].Item1).ToLowerInvariant().Contains(_q));
    }

    /// <summary>
    /// Always true when placement cost is off for the player or globally. Otherwise the required
    /// station must be in range and each costed material must be in stock, counted with
    /// Stock.Building set.
    /// </summary>
    private static bool CanPlace(Player me, Piece p)
    {
        if (me.PlacementCostDisabled || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost)) return true;
        if (!StationOk(p)) return false;
        foreach (var r in p.m_resources)
        {
            if (r.m_resItem == null || r.m_amount <= 0) continue;
            var key = r.m_resItem.m_itemData.m_shared.m_name;
            if (!_have.TryGetValue(key, out var n))
            {
                // The flag is restored in finally, so a failing Count cannot leave it set.
                var sb = Stock.Building; Stock.Building = true;
                try { n = Stock.Count(me, key); }
                finally { Stock.Building = sb; }
                _have[key] = n;
            }
            if (n < r.m_amount) return false;
        }
        return true;
    }
    /// <summary>
    /// Pieces with no station always pass.
    /// </summary>
    private static bool StationOk(Piece p) =>
        !p.m_craftingStation || CraftingStation.HaveBuildStationInRange(p.m_craftingStation.m_name, Player.m_localPlayer.transform.position);

    /// <summary>
    /// Highlights tabs, then collects the types and regions present in the tab and drops any filter
    /// that no longer applies. It then rebuilds the region chips, filters rows, redraws the grid
    /// and ensures something is picked.
    /// </summary>
    private static void Refresh()
    {
        if (!_root) return;
        var t = _t;
        var me = Player.m_localPlayer;

        // No tab lights up during a search, because search results belong to no tab. Child 0 of a
        // tab's outline is its fill.
        foreach (var tb in _catTabs) { var on = _q.Length == 0 && tb.Key == _cat; tb.Value.tab.color = on ? Theme.C(t.accent) : Color.clear; tb.Value.tab.transform.GetChild(0).GetComponent<Image>().color = on ? Theme.C(t.accentSoft) : Color.clear; }
        // Clearing the cache makes counts reflect the inventory as it is now.
        _have.Clear();
        var inTab = InTab();
        var types = new List<string>();
        var regions = new List<int>();
        foreach (var p in inTab)
        {
            if (!types.Contains(p.Type)) types.Add(p.Type);
            if (!regions.Contains(p.Region)) regions.Add(p.Region);
        }
        types.Sort((a, b) => Array.IndexOf(TypeOrder, a).CompareTo(Array.IndexOf(TypeOrder, b)));
        regions.Sort();
        if (_type != null && !types.Contains(_type)) _type = null;
        var rg = Regional(me);
        // For hoe or cultivator tables the chips empty out, which also clears any region filter on
        // the next line.
        if (!rg) regions.Clear();
        if (_regionL) _regionL.gameObject.SetActive(rg);
        if (_region >= 0 && !regions.Contains(_region)) _region = -1;
        // One chip per present region, with its count in this tab. Clicking the active chip clears
        // the filter.
        Chips(_regionChips, regions.ConvertAll(r => (Regions[r].Item1, inTab.FindAll(p => p.Region == r).Count, r == _region, (Color?)Regions[r].Item2)),
            i => { _region = _region == regions[i] ? -1 : regions[i]; Refresh(); });

        var rows = inTab.FindAll(p => (!_avail || CanPlace(me, p.Piece)) && (_region < 0 || p.Region == _region));
        // OrderBy is stable, so pieces keep Collect's table order within each type group.
        if (!_flat) rows = rows.OrderBy(p => Array.IndexOf(TypeOrder, p.Type)).ToList();
        Grid(rows, t);
        // When nothing is picked yet, the first shown row becomes the picked piece; an existing
        // pick is kept.
        if (_picked == null || rows.Find(p => p.Piece == _picked) == null)
            if (rows.Count > 0 && _picked == null) _picked = rows[0].Piece;
        ShowDetail();
    }

    /// <summary>
    /// Lays chips left to right with 6 between them. If they overflow, it retries without counts,
    /// and if still too wide it scales the whole row. For example, 900 of chips in the 742-wide
    /// host scale by about 0.82.
    /// </summary>
    private static void Chips(RectTransform host, List<(string, int, bool, Color?)> chips, Action<int> click, bool counts = true)
    {
        foreach (Transform c in host) Object.Destroy(c.gameObject);
        // Resets scale before measuring, so a shrink from an earlier call doesn't carry over.
        host.localScale = Vector3.one;
        var t = _t;
        var x = 0f;
        for (var i = 0; i < chips.Count; i++)
        {
            var (name, n, on, dot) = chips[i];
            var ci = i;
            var (b, _) = Kit.Box(host, "Chip", on ? Theme.C(t.accentSoft) : Color.clear, on ? Theme.C(t.accent) : Theme.C(t.line2), 15);
            b.raycastTarget = true;
            var pad = dot.HasValue ? 26f : 12f;
            var l = Kit.Text(b.rectTransform, "T", counts ? $"{name} <size=85%><color=#{ColorUtility.ToHtmlStringRGB(Theme.C(t.mute))}>{n}</color></size>" : name,
                Fonts.Medium, 12.5f, on ? Color.white : Theme.C(t.text));
            l.alignment = TextAlignmentOptions.Left;
            var w = pad + Kit.W(l) + 12;
            Kit.At(b.rectTransform, x, 0, w, 28);
            Kit.At(l.rectTransform, pad, 0, w - pad, 28);
            if (dot.HasValue) Kit.At(Kit.Img(b.rectTransform, "Dot", Kit.Circle(), dot.Value).rectTransform, 11, 10, 8, 8);
            b.gameObject.AddComponent<Button>().onClick.AddListener(() => click(ci));
            x += w + 6;
        }
        var cwidth = host.rect.width;
        // Removes the trailing gap added after the last chip.
        x -= 6;
        if (x <= cwidth) return;
        if (counts) { Chips(host, chips, click, false); return; }
        var f = cwidth / x;
        host.localScale = new Vector3(f, f, 1);
    }

    /// <summary>
    /// Rebuilds only when the filter state, row count or favourite count differs from the last
    /// drawn key. Otherwise the existing tiles stay and Tick's repaint keeps them current.
    /// </summary>
    private static void Grid(List<P> list, ThemeData t)
    {
        var key = $"{_cat}|{_q}|{_region}|{_avail}|{_flat}|{list.Count}|{_favs.Count}";
        if (key == _shown) return;
        _shown = key;

        foreach (Transform c in _grid) Object.Destroy(c.gameObject);
        _tiles.Clear();
        _paintFrom = 0;
        // Borrows the inventory slot's tooltip prefab, so tile tooltips match the inventory's
        // look.
        _tipPrefab = InventoryGui.instance ? InventoryGui.instance.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>()?.m_tooltipPrefab : null;
        var cols = Mathf.Max(1, 12);
        var y = 0f;
        var col = 0;
        string lastType = null;
        foreach (var p in list)
        {
            // In grouped order, a header starts whenever the type changes, after first closing any
            // partly filled row.
            if (!_flat && p.Type != lastType)
            {
                if (col > 0) { y += Tile + 6; col = 0; }
                lastType = p.Type;
                var count = list.Count(q => q.Type == lastType);
                var head = Kit.Text(_grid, "Group", $"{lastType.ToUpperInvariant()}  <color=#{ColorUtility.ToHtmlStringRGB(Theme.C(t.mute))}>{count}</color>", Fonts.Mono, 10, Theme.C(t.dim));
                head.characterSpacing = 6;
                Kit.At(head.rectTransform, 0, y + (y > 0 ? 6 : 0), RW, 18);
                // The first header takes 24 of height. Later ones take 30, plus the 6 offset
                // applied above.
                y += y > 0 ? 18 + 12 : 18 + 6;
            }
            var inset = col * (Tile + Gap);
            var (outline, plate) = Kit.Box(_grid, "Tile", Theme.C(t.raised), Theme.C(t.line2), 9);
            Kit.At(outline.rectTransform, inset, y, Tile, Tile);
            outline.raycastTarget = true;
            var grp = outline.gameObject.AddComponent<CanvasGroup>();

            var icon = Kit.Img(outline.rectTransform, "I", p.Piece.m_icon, Color.white);
            Kit.At(icon.rectTransform, 9, 9, Tile - 18, Tile - 18);
            icon.preserveAspect = true;
            Kit.At(Kit.Img(outline.rectTransform, "Region", Kit.Circle(), Regions[p.Region].Item2).rectTransform, Tile - 12, Tile - 12, 6, 6);
            if (p.Piece.m_comfort > 0)
            {
                var cf = Kit.Text(outline.rectTransform, "Comfort", p.Piece.m_comfort.ToString(), Fonts.Mono, 9.5f, Theme.C(t.dim));
                Kit.At(cf.rectTransform, 5, 3, 20, 13);
            }
            RectTransform lk = null;
            if (p.Piece.m_craftingStation)
            {
                lk = Kit.IconImg(outline.rectTransform, "lock", Theme.C(t.ember), 12).rectTransform;
                Kit.At(lk, Tile - 16, 4, 12, 12);
            }
            var piece = p.Piece;
            var fav = IsFav(piece);
            // The star is hidden unless the piece is a favourite. For non-favourites TileHover
            // gets the star object, so pointing at the tile can show it.
            var star = Kit.Img(outline.rectTransform, "Fav", Kit.Star(), fav ? Theme.C(t.stamina) : new Color(1, 1, 1, 0.55f));
            Kit.At(star.rectTransform, 4, Tile - 18, 14, 14);
            star.raycastTarget = true;
            star.gameObject.AddComponent<Button>().onClick.AddListener(() => ToggleFav(piece));
            star.gameObject.SetActive(fav);
            var hov = outline.gameObject.AddComponent<TileHover>();
            hov.Piece = piece;
            hov.Star = fav ? null : star.gameObject;
            outline.gameObject.AddComponent<RightPick>().Piece = piece;
            outline.gameObject.AddComponent<Button>().onClick.AddListener(() => Pick(piece));
            if (_tipPrefab)
            {
                var tip = outline.gameObject.AddComponent<UITooltip>();
                tip.m_tooltipPrefab = _tipPrefab;
                tip.Set(p.Name, "");
            }
            // Stored in the order Paint unpacks it: the plate (the fill), then its border (the
            // outline).
            _tiles[p.Piece] = (plate, outline, grp, lk);

            // Wraps to a new row after twelve tiles.
            if (++col == cols) { col = 0; y += Tile + Gap; }
        }
        if (col > 0) y += Tile + Gap;
        // The content height is the rows plus 10 of padding, which the scroll view uses to clamp.
        _grid.sizeDelta = new Vector2(0, y + 10);
        if (list.Count == 0)
        {
            var nothing = Kit.Text(_grid, "None", _cat == FavCat && _q.Length == 0 && !_avail ? "No favourites yet: click the star on a piece (it shows when you point at it) to add it here." : _avail ? "No piece matches that you can build right now." : "No piece matches.", Fonts.Medium, 14, Theme.C(t.mute));
            Kit.At(nothing.rectTransform, 4, 10, 700, ColX);
        }
        // A fresh grid gets one full, unsliced paint right away.
        Paint(Player.m_localPlayer);
    }

    /// <summary>
    /// Pick highlighting is applied to every tile on each call. Affordability and locks are checked
    /// only for tiles inside the slice window [_paintFrom, _paintFrom + slice), or for all tiles
    /// when slice is 0.
    /// </summary>
    private static void Paint(Player me, int slice = 0)
    {
        if (me == null) return;
        var t = _t;
        // The cache is cleared only at the start of a pass, so all slices of one pass share the
        // same counts.
        if (slice == 0 || _paintFrom == 0) _have.Clear();
        var n = 0;
        var to = slice > 0 ? _paintFrom + slice : int.MaxValue;
        var accent = Theme.C(t.accent);
        var line2 = Theme.C(t.line2);
        var soft = Theme.C(t.accentSoft);
        var raised = Theme.C(t.raised);
        foreach (var kv in _tiles)
        {
            var (plate, border, grp, lk) = kv.Value;
            // A destroyed tile still advances the index, so slice windows keep their positions.
            if (plate == null) { n++; continue; }
            var is_picked = kv.Key == _picked;
            var c = is_picked ? accent : line2;
            if (border.color != c) border.color = c;
            var pc = is_picked ? soft : raised;
            if (plate.color != pc) plate.color = pc;
            if (n >= (slice > 0 ? _paintFrom : 0) && n < to)
            {
                var enough = CanPlace(me, kv.Key);
                // Tiles the player can't build now are dimmed to 45%.
                if (grp.alpha != (enough ? 1f : 0.45f)) grp.alpha = enough ? 1f : 0.45f;
                if (lk)
                {
                    var on = !StationOk(kv.Key);
                    // The lock shows only when the piece's station is out of range.
                    if (lk.gameObject.activeSelf != on) lk.gameObject.SetActive(on);
                }
            }
            n++;
        }
        // The cursor advances only while a sliced pass has tiles left; otherwise it returns to 0.
        _paintFrom = slice > 0 && to < _tiles.Count ? to : 0;
    }

    internal static void PickPiece(Piece p) => Pick(p);
    /// <summary>
    /// Selects the piece for the player and hides the game's selection. Tick then sees the
    /// selection hidden and closes the page.
    /// </summary>
    private static void Pick(Piece p)
    {
        _picked = p;
        var me = Player.m_localPlayer;
        if (me) me.SetSelectedPiece(p);
        Hud.HidePieceSelection();
    }

    /// <summary>
    /// Leaving a tile clears the hover only if that tile is the hovered one, so entering B before
    /// leaving A keeps B.
    /// </summary>
    internal static void Hover(Piece p, bool on)
    {
        if (on) _hover = p; else if (_hover == p) _hover = null;
        if (_root != null) ShowDetail();
    }

    /// <summary>
    /// Both areas are emptied and rebuilt on each call. A hovered piece is shown in place of the
    /// picked one.
    /// </summary>
    private static void ShowDetail()
    {
        foreach (Transform c in _detail) Object.Destroy(c.gameObject);
        foreach (Transform c in _picked_tile) Object.Destroy(c.gameObject);
        var show = _hover ?? _picked;
        var pair = _all.Find(x => x.Piece == show);
        // A piece not in _all leaves both areas empty.
        if (pair == null) return;
        var t = _t;
        var me = Player.m_localPlayer;
        var p = pair.Piece;

        var (plate, _) = Kit.Box(_picked_tile, "Tile", Theme.C(t.raised), Theme.C(t.line2), 9);
        Kit.At(plate.rectTransform, 0, 0, Tile - 4, Tile - 4);
        var icon = Kit.Img(plate.rectTransform, "I", p.m_icon, Color.white);
        Kit.At(icon.rectTransform, 8, 8, Tile - 20, Tile - 20);
        icon.preserveAspect = true;
        var nm = Kit.Text(_picked_tile, "N", pair.Name, Fonts.Bold, 14, Color.white);
        Kit.At(nm.rectTransform, Tile + 8, 4, 126, 20);
        nm.overflowMode = TextOverflowModes.Ellipsis;
        var fav = IsFav(p);
        var star = Kit.Img(_picked_tile, "Fav", Kit.Star(), fav ? Theme.C(t.stamina) : new Color(1, 1, 1, 0.3f));
        Kit.At(star.rectTransform, 200, 6, 16, 16);
        star.raycastTarget = true;
        // Redraws after the toggle, so this star shows the new state.
        star.gameObject.AddComponent<Button>().onClick.AddListener(() => { ToggleFav(p); ShowDetail(); });
        var dot = Kit.Img(_picked_tile, "Dot", Kit.Circle(), Regions[pair.Region].Item2);
        Kit.At(dot.rectTransform, Tile + 8, Tile - 28, 7, 7);
        var m = Kit.Text(_picked_tile, "S", $"{Regions[pair.Region].Item1} · {pair.Type}" + (p.m_comfort > 0 ? $" · comfort {p.m_comfort}" : ""),
            Fonts.Medium, 11, Theme.C(t.mute));
        Kit.At(m.rectTransform, Tile + 20, Tile - 34, 140, 18);
        m.overflowMode = TextOverflowModes.Ellipsis;
        var fx = 0f;
        var mute = ColorUtility.ToHtmlStringRGB(Theme.C(t.mute));
        // One chip per costed material, showing have/need with the have count coloured by
        // sufficiency. Counts are read directly here rather than from the cache.
        foreach (var r in p.m_resources)
        {
            if (r.m_resItem == null || r.m_amount <= 0) continue;
            var key = r.m_resItem.m_itemData.m_shared.m_name;
            var sb = Stock.Building;
            Stock.Building = true;
            var have = Stock.Count(me, key);
            Stock.Building = sb;
            var ok = have >= r.m_amount;
            var col = ColorUtility.ToHtmlStringRGB(ok ? Theme.C(t.text) : Theme.C(t.ember));
            // Each chip moves the next one right by its width plus 6.
            fx += FootChip(r.m_resItem.m_itemData.GetIcon(), $"{Localization.instance.Localize(key)}  <color=#{col}>{have}</color><color=#{mute}>/{r.m_amount}</color>", ok, Color.white, fx) + 6;
        }
        if (p.m_craftingStation)
        {
            var can = StationOk(p);
            fx += FootChip(p.m_craftingStation.m_icon, Localization.instance.Localize(p.m_craftingStation.m_name), can,
                can ? Theme.C(t.accent) : Theme.C(t.ember), fx) + 6;
        }
        // No chips were drawn, so the piece costs nothing and needs no station.
        if (fx == 0)
        {
            var free = Kit.Text(_detail, "Free", "No cost", Fonts.Medium, 12.5f, Theme.C(t.mute));
            Kit.At(free.rectTransform, 0, 0, 120, Foot);
        }

        var keys = Kit.At(Kit.Node(_detail, "Keys"), 712, 0, 340, Foot);
        var kx = 0f;
        HintRows.Register(keys.gameObject);
        var ky = 22f;
        kx += HoverCard.Row(keys, "Click", "place", kx, ky, t) + 16;
        Kit.At(Kit.Img(keys, "Star", Kit.Star(), Theme.C(t.stamina)).rectTransform, kx + 2, ky + 3, 15, 15);
        var st = Kit.Text(keys, "What", "favourite", Fonts.Medium, 12.5f, Theme.C(t.dim));
        st.alignment = TextAlignmentOptions.Left;
        var st_w = Kit.W(st);
        Kit.At(st.rectTransform, kx + 25, ky, st_w + 4, 21);
        kx += 25 + st_w + 16;
        kx += HoverCard.Row(keys, "Esc", "close", kx, ky, t) + 16;
    }

    /// <summary>
    /// The chip is as wide as its text plus 44 for icon and padding, capped at ColW (220). The
    /// label is made first so it can be measured, then moved into the box.
    /// </summary>
    private static float FootChip(Sprite icon, string text, bool ok, Color color, float x)
    {
        var t = _t;
        var l = Kit.Text(_detail, "T", text, Fonts.Medium, 12, color);
        l.richText = true;
        l.alignment = TextAlignmentOptions.Left;
        var cw = Mathf.Min(ColW, Kit.W(l) + 44);
        var (b, _) = Kit.Box(_detail, "Chip", new Color(0, 0, 0, 0.25f), ok ? Theme.C(t.line2) : Theme.C(t.ember), 8);
        Kit.At(b.rectTransform, x, 15, cw, 34);
        l.transform.SetParent(b.transform, false);
        Kit.At(l.rectTransform, 34, 0, cw - 40, 34);
        l.overflowMode = TextOverflowModes.Ellipsis;
        var i = Kit.Img(b.rectTransform, "I", icon, Color.white);
        Kit.At(i.rectTransform, 7, 6, 22, 22);
        i.preserveAspect = true;
        return cw;
    }
    /// <summary>
    /// Reads the player's private build-table field through Harmony; it is null when the player has
    /// no table.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, PieceTable> Table = AccessTools.FieldRefAccess<Player, PieceTable>("m_buildPieces");
    // the order below is first match wins
    private static readonly (string Type, Regex Pattern)[] Types =
    {
        ("Stations", new Regex("workbench|forge|stonecutter|artisan|galdr|cartography|cooking station|anvil|bellows|cauldron|smoker|oven|press|vice|cutter|grinding|cooler|chopping block|adze|tool shelf|ketill|fermenter|windmill|spinning|foundry|pots and pans|pestle|rolling pin|apron|kiln|smelter|furnace|refinery|spice|incinerator|eitr|wreath|obliterator|beehive|scarecrow|barber|extractor|fountain", RegexOptions.IgnoreCase)),
        ("Portals", new Regex("portal", RegexOptions.IgnoreCase)),
        ("Stairs", new Regex("stair|ladder", RegexOptions.IgnoreCase)),
        ("Doors & gates", new Regex("door|gate|drawbridge|shutter", RegexOptions.IgnoreCase)),
        ("Defense", new Regex("stake|fence|\\bward\\b|trap|ballista|catapult|ram\\b|shield generator", RegexOptions.IgnoreCase)),
        ("Roofs", new Regex("roof", RegexOptions.IgnoreCase)),
        ("Floors", new Regex("floor", RegexOptions.IgnoreCase)),
        ("Walls", new Regex("wall|window|curtain|divider", RegexOptions.IgnoreCase)),
        ("Blocks", new Regex("\\d+x\\d+x\\d+|block", RegexOptions.IgnoreCase)),
        ("Beams", new Regex("beam|pole|pillar|column|post", RegexOptions.IgnoreCase)),
        ("Arches", new Regex("\\barch(?!ery)|cornice|plinth|spire", RegexOptions.IgnoreCase)),
        ("Lights & fires", new Regex("torch|lantern|brazier|candle|sconce|fire|hearth|bonfire|lamp|pyre|fey lights", RegexOptions.IgnoreCase)),
        ("Storage", new Regex("chest|barrel|wardrobe|stack|pile|rack", RegexOptions.IgnoreCase)),
        ("Seating & beds", new Regex("bed|chair|bench|throne|stool|log|seat", RegexOptions.IgnoreCase)),
        ("Tables", new Regex("table", RegexOptions.IgnoreCase)),
        ("Ships & carts", new Regex("raft|karve|longship|drakkar|cart\\b", RegexOptions.IgnoreCase)),
        ("Decor", new Regex("rug|carpet|banner|adornment|pot\\b|stand|sign|trophy|tapestry|statue|bones|skull|skeleton|straw|drapes|garland|nest|rock|tub|t\\.w\\.i\\.g", RegexOptions.IgnoreCase)),
    };

    /// <summary>
    /// Keys are prefab names, compared against Utils.GetPrefabName.
    /// </summary>
    private static readonly Dictionary<string, string> TypeOverride = new()
    {
        ["wood_fence"] = "Decor", ["wood_fence_gate"] = "Decor", ["stone_fence"] = "Decor", ["darkwood_decowall"] = "Decor",
        ["crystal_wall_1x1"] = "Decor", ["ashwood_decowall_tree"] = "Decor",
        ["piece_preptable"] = "Stations", ["piece_chest_warderobe"] = "Storage", ["piece_cloth_hanging_door"] = "Decor",
        ["piece_cloth_hanging_door_blue2"] = "Decor", ["piece_FairylightGarland"] = "Decor", ["piece_TrainingDummy"] = "Defense",
        ["piece_ArcheryTarget"] = "Defense",
    };
    /// <summary>
    /// Sets the order of groups and type sorting; every type TypeOf can return is listed here.
    /// </summary>
    private static readonly string[] TypeOrder = { "Stations", "Station upgrades", "Portals", "Stairs", "Doors & gates",
        "Defense", "Roofs", "Floors", "Walls", "Blocks", "Beams", "Arches", "Lights & fires", "Storage",
        "Seating & beds", "Tables", "Ships & carts", "Decor", "Crops", "Saplings", "Terrain", "Other" };
    /// <summary>
    /// Indexed by the tier RegionOf returns; the colour tints region dots and chips.
    /// </summary>
    internal static readonly (string, Color)[] Regions = {
        ("Meadows", Hex("7cc35d")), ("Black Forest", Hex("3f9a5a")), ("Swamp", Hex("a08b52")), ("Mountain", Hex("cfd8e3")),
        ("Plains", Hex("d9c25a")), ("Mistlands", Hex("9a86e0")), ("Ashlands", Hex("e0573a")), ("Deep North", Hex("8fd0f2"))
    };
    /// <summary>
    /// Entry n lists material names for tier n, normalised by Key before use; entry 0 is empty and
    /// skipped.
    /// </summary>
    private static readonly string[] MatTier = { "", "Bronze,Bronze Nails,Copper,Tin,Corewood,Finewood,Greydwarf Eye,Surtling Core,Troll Hide,Blueberries,Thistle,Coal,Coins,Carrot,Ruby,Bone Fragments,Skeleton Trophy", "Ancient Bark,Iron,Iron Nails,Chain,Guck,Ectoplasm,Bloodbag,Turnip,Thunder Stone,Iron Pit,Candle Wick,Pot Shard", "Silver,Obsidian,Crystal,Wolf Pelt,Wolf Trophy,Fenris Claw,Dragon Tear,Silver Necklace,Red Jute", "Black Metal,Tar,Barley,Flax,Lox Pelt,Cloudberries,Barrel Hoops", "Yggdrasil Wood,Black Marble,Black Core,Refined Eitr,Sap,Dvergr Extractor,Dvergr Lantern,Majestic Carapace,Mechanical Spring,Luminous Larva,Wisp,Scale Hide,Blue Jute,Sharpening Stone", "Ashwood,Grausten,Flametal,Charcoal Resin,Charred Bone,Charred Cogwheel,Charred Skull,Asksvin Hide,Asksvin Neck,Asksvin Pelvis,Asksvin Ribcage,Asksvin Skull,Asksvin Trophy,Molten Core,Proustite Powder,Sulfur,Celestial Feather,Morgen Sinew,Kindled Ribs,Bloodstone,Ceramic Plate,Torn Spirit,Shield Core", "Timberwood,Moose Hide,Moose Sinew,Moose Trophy,Seal Pelt,Ice,Snowball,Frostcore,Nornathread,Bloodgold,Writhan Roots" };
    /// <summary>
    /// Station tiers are keyed by the Key-normalised localised station name; stations not listed
    /// add no tier.
    /// </summary>
    private static readonly Dictionary<string, int> StationTier = new() { ["forge"] = 1, ["stonecutter"] = 2, ["artisantable"] = 3, ["blackforge"] = 5, ["galdrtable"] = 5 };
}
