/*
 * Restyles the game's inventory screen into a themed page and keeps that page in step with the
 * game. Apply records the original grid spacing and panel positions, then builds the frame, header
 * actions, tabs and edge tabs. It registers most changes with the ledger _l so Restore can reverse
 * them, and Apply calls Restore first when it runs again on the same InventoryGui. Tick refreshes
 * locks, counts, weight, tab highlights and the cells owned by the Es and Azu helpers, then calls
 * LayNarrow and LayBelts, which relay only when their cached keys change. Layout converts design
 * coordinates into canvas space for the grid, the frame and the side panels, and StyleGrid styles
 * each cell of the player's or open container's grid once.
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
    /// The inventory screen, restyled: the grid, its header, the belt rows,
    /// the tabs and the side columns. Coordinates are the design's, measured
    /// from the panel's top-left.
    /// </summary>
    internal static class InventoryStyle
    {
        /// <summary>
        /// Harmony field references to private members, so the code can read and write the grid's
        /// stored width, the gui's container grid and a GuiBar's base colour directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGrid, int> GridW = AccessTools.FieldRefAccess<InventoryGrid, int>("m_width");
        private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> ContainerGrid = AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");
        private static readonly AccessTools.FieldRef<GuiBar, Color> BarColor = AccessTools.FieldRefAccess<GuiBar, Color>("m_originalColor");
        /// <summary>
        /// Holds paired do and undo actions for changes to vanilla objects; Restore calls _l.Undo
        /// to reverse what was recorded in it.
        /// </summary>
        private static readonly Ledger _l = new Ledger();
        /// <summary>
        /// Vanilla graphics turned off by Apply; Restore turns each back on. Only graphics that
        /// were enabled are added, so Restore never enables something that started disabled.
        /// </summary>
        private static readonly List<Graphic> _off = new List<Graphic>();
        /// <summary>
        /// Objects created here that Restore destroys: the page frame, which parents the header,
        /// section labels, belt line and edge tabs.
        /// </summary>
        private static readonly List<GameObject> _ours = new List<GameObject>();
        private static int _rowsShown = -1;
        private static int _armorShown = -1;
        /// <summary>
        /// Last weight and maximum written to the readout; -1 forces the next Tick to rewrite both
        /// the text and the fill bar.
        /// </summary>
        private static int _wShown = -1, _wMaxShown = -1;
        /// <summary>
        /// Unseen count last shown on the recipes badge; -1 forces PaintTabs to update it.
        /// </summary>
        private static int _badgeShown = -1;
        /// <summary>
        /// One entry per info tab tile: the tab node's name, its outline image and its fill image,
        /// which PaintTabs recolours when the open tab changes.
        /// </summary>
        private static readonly List<(string Tab, Image Outline, Image Fill)> _tabs = new List<(string, Image, Image)>();
        private static readonly List<RectTransform> _beltLabels = new List<RectTransform>();
        /// <summary>
        /// Key of the last full LayBelts relayout; -1 forces the next call to relay.
        /// </summary>
        private static int _beltsLaid = -1;
        /// <summary>
        /// Narrow state (1 or 0) last applied by LayNarrow; -1 forces the next call to apply it.
        /// </summary>
        private static int _narrowLaid = -1;
        /// <summary>
        /// Header action buttons with their label and full width, so LayNarrow can repack them at
        /// 32px or at their own width.
        /// </summary>
        private static readonly List<(RectTransform Node, TextMeshProUGUI Text, float W)> _acts
            = new List<(RectTransform, TextMeshProUGUI, float)>();
        /// <summary>
        /// Which column tab is lit: 0 when folded or without equipment, 1 for the character page, 2
        /// for the mod slots.
        /// </summary>
        private static int _colLit = -1;
        /// <summary>
        /// The bag edge tabs grow on demand and are never removed. _bagFor holds the item each tab
        /// opens and _bagLit its last tint (1 open, 0 closed, -1 unknown); the three lists stay the
        /// same length.
        /// </summary>
        private static readonly List<RectTransform> _bagTabs = new List<RectTransform>();
        private static readonly List<ItemDrop.ItemData> _bagFor = new List<ItemDrop.ItemData>();
        private static readonly List<ItemDrop.ItemData> _worn = new List<ItemDrop.ItemData>();
        private static readonly List<int> _bagLit = new List<int>();
        /// <summary>
        /// Fixed (row, column) places in the equipment block for named Es slots, rebuilt by
        /// EsPanels on each Tick that uses it.
        /// </summary>
        private static readonly Dictionary<string, (int Row, int Col)> _esPlace
            = new Dictionary<string, (int, int)>();
        /// <summary>
        /// Es slot id to its index in the mod column, numbered in the order EsPanels meets the
        /// slots.
        /// </summary>
        private static readonly Dictionary<string, int> _esMods = new Dictionary<string, int>();
        internal static Trash TrashSlot => _trash;
        /// <summary>
        /// Names of Azu backdrop objects that AzuPanels hides with a zero-alpha CanvasGroup.
        /// </summary>
        private static readonly string[] AzuPanelNames =
        {
            "AzuEPI_PlayerBkg", "AzuEPI_PlayerPreview", "AzuEPI_CharacterName",
            "AzuEPI_CharacterPageBkg", "AzuEPI_ToggleButtonsGlg", "AzuEPI_DropAllButton",
        };
        /// <summary>
        /// Azu screens: while any of these is active under the crafting pane, the pane's other
        /// children are hidden.
        /// </summary>
        private static readonly string[] AzuScreens =
        {
            "AzuEPI_VanityPanel", "AzuEPI_StatsPanel", "AzuEPI_LoadoutPanel",
            "AzuEPI_LoadoutsRootPanel",
        };
        /// <summary>
        /// _azuSlots holds every Azu slot element found by the rescan; _azuExtras and _azuQuick are
        /// its named non-doll slots and its quick slots, each sorted by row then column.
        /// </summary>
        private static readonly List<InventoryElement> _azuSlots = new List<InventoryElement>();
        private static readonly List<InventoryElement> _azuExtras = new List<InventoryElement>();
        private static readonly List<InventoryElement> _azuQuick = new List<InventoryElement>();
        /// <summary>
        /// CanvasGroups added to objects only to hide them; AzuRestore destroys them rather than
        /// resetting their alpha.
        /// </summary>
        private static readonly List<CanvasGroup> _azuHidden = new List<CanvasGroup>();
        /// <summary>
        /// What an Azu screen changed on each hidden child of the crafting pane: the group, whether
        /// it was added, and its previous alpha and raycast flag, so the change can be put back.
        /// </summary>
        private static readonly List<(CanvasGroup Group, bool Added, float Alpha, bool Raycast)> _underScreen
            = new List<(CanvasGroup, bool, float, bool)>();
        /// <summary>
        /// Text count seen by the last legibility pass; -1 forces a pass.
        /// </summary>
        private static int _legibleCount = -1;
        /// <summary>
        /// Time of the last sort press. Starting at -9 makes the first press at least 9 seconds
        /// later, so it never counts as a second press within 2 seconds.
        /// </summary>
        private static float _lastSort = -9f;

        private struct Lane { public int col; public int row; }

        /// <summary>
        /// Reused buffer for GetWorldCorners; index 1 is the top-left corner, which Place and
        /// PlaceGrid align.
        /// </summary>
        private static readonly Vector3[] _c = new Vector3[4];
        private const float Slot = 60f;   // the grid is 60px cells on a 67px pitch
        private const float Gap = 7f;
        /// <summary>
        /// Header height, also the width of the right-edge tabs and the y of the header's divider
        /// line.
        /// </summary>
        private const float Header = 52f;
        private const float Pitch = 67f;
        /// <summary>
        /// Sizes used while the two belt rows sit under the grid beside the character column
        /// (UnderBag); RowPitch, RowLabel and BeltSlot choose between these and Pitch, BeltLabel
        /// and Slot.
        /// </summary>
        private const float UbSlot = 60f;
        private const float UbPitch = 67f;
        private const float UbLabel = 30f;
        /// <summary>
        /// Strip spacing: 64px per cell along the single belt line, and the gap between the belt
        /// line and the belt's top.
        /// </summary>
        private const float StripPitch = 64f;
        private const float StripGap = 15f;
        private const float BeltLabel = 30f;
        /// <summary>
        /// Horizontal step between the three sections when the belt falls back to blocks.
        /// </summary>
        private const float BlockStep = 157f;
        /// <summary>
        /// Used only as the x where the three Azu icon buttons start in the header.
        /// </summary>
        private const float StatsTop = 505f;
        /// <summary>
        /// Top of the stats card in the left column; LeftBottom adds the card's height to it.
        /// </summary>
        private const float StatsTabTop = 143f;
        /// <summary>
        /// Container grid's original spacing; it stays 0 when no container grid was seen, and
        /// Restore then leaves the container grid alone.
        /// </summary>
        private static float _chestSpaceWas;
        /// <summary>
        /// CanvasGroup added to the crafting pane; Layout fades it out and blocks its input while a
        /// container is open.
        /// </summary>
        private static CanvasGroup _craftFade;
        /// <summary>
        /// Theme from the last Apply; StyleGrid does nothing until it is set.
        /// </summary>
        private static ThemeData _t;
        /// <summary>
        /// The InventoryGui currently styled; null after Restore, which makes Tick, Layout and
        /// StyleGrid return early.
        /// </summary>
        private static InventoryGui _for;
        private static float _spaceWas;
        /// <summary>
        /// Original anchored positions of the player, crafting and info panels, written back by
        /// Restore.
        /// </summary>
        private static Vector2 _posWas;
        private static Vector2 _craftWas;
        private static Vector2 _infoWas;
        private static TextMeshProUGUI _armor;
        private static TextMeshProUGUI _weight;
        private static Equipment _eq;
        private static Trash _trash;
        private static Image _weightFill;
        private static TextMeshProUGUI _badge;
        private static RectTransform _beltLine;
        private static RectTransform _panel;
        private static RectTransform _head;
        private static RectTransform _headLine;
        private static RectTransform _fold;
        private static RectTransform _keyTab;
        private static RectTransform _gearTab;
        private static RectTransform _modsTab;
        /// <summary>
        /// Next unscaled time at which TickBagTabs may run.
        /// </summary>
        private static float _bagsAt;
        private static TextMeshProUGUI _foldText;
        private static StatsCard _stats;
        /// <summary>
        /// Extra design height that Es rows add under the equipment block; it feeds CharBottom,
        /// LeftBottom and the LayBelts key.
        /// </summary>
        private static float EsBelow;
        private static CanvasGroup _azuBar;
        /// <summary>
        /// Next unscaled time for the Azu slot rescan; setting it to 0 makes the next AzuPanels
        /// call rescan.
        /// </summary>
        private static float _azuScan;
        private static bool _azuScreenShown;
        /// <summary>
        /// Next unscaled time at which Legible may run.
        /// </summary>
        private static float _legibleNext;
        private static RectTransform _frame;
        private static TextMeshProUGUI _invLabel;
        /// <summary>
        /// Last counts string written, so the label text is set only when it changes.
        /// </summary>
        private static string _countsShown;
        /// <summary>
        /// The sort button's label, captured by Action so that the press handler can show the new
        /// sort mode.
        /// </summary>
        private static TextMeshProUGUI _sortText;

        /// <summary>
        /// Builds the restyled page on the current InventoryGui with theme t, and does nothing when
        /// there is no gui. Original values are read before they are overwritten, so styling the
        /// same gui twice first restores them. Everything built here either sits under _frame, is
        /// recorded with _l, or is held in a list or field that Restore clears.
        /// </summary>
        internal static void Apply(ThemeData t)
        {
            _t = t;
            var g = InventoryGui.instance;
            if (g == null) return;
            Log.Info($"inventory restyle: player {g.m_player != null}, grid {g.m_playerGrid != null}, " + $"crafting {g.m_crafting != null}, info {g.m_info != null}, container {g.m_container != null}");
            if (_for == g) Restore();   // already styled: put the originals back before re-reading them
            _for = g;

            var grid = g.m_playerGrid;
            // Kept so Restore can put the grid's spacing back.
            _spaceWas = grid.m_elementSpace;
            grid.m_elementSpace = Pitch;         // 67px step, 60px cell: 7px gap
            GridW(grid) = 0;            // stops ReSize widening back to 1500px

            var player = g.m_player;
            _posWas = player.anchoredPosition;
            if (g.m_crafting != null) _craftWas = g.m_crafting.anchoredPosition;
            if (g.m_info != null) _infoWas = g.m_info.anchoredPosition;

            // The vanilla plate, its armour and weight readouts go; the page replaces them.
            foreach (var c in new[] { "Bkg", "Darken", "Armor/bkg", "Armor/armor_icon", "Armor/ac_text", "Weight/bkg", "Weight/weight_icon", "Weight/weight_text" })
            {
                // Paths missing under the player panel fall out through the null checks.
                var gr = player.Find(c)?.GetComponent<Graphic>();
                if (gr != null && gr.enabled)
                {
                    gr.enabled = false;
                    _off.Add(gr);
                }
            }

            // The page. Sibling 0, under the grid.
            _frame = Kit.Node(player, "elrivia-frame");
            _frame.SetAsFirstSibling();
            // Restore destroys the frame, and with it everything parented to it.
            _ours.Add(_frame.gameObject);

            var (panelBg, panelFill) = Kit.Box(_frame, "elrivia-panel", UI.Theme.C(t.glass), UI.Theme.C(t.line2), 14f);
            Kit.Fill(panelBg.rectTransform, 0);
            // The page takes raycasts, so clicks on its empty area stop at it.
            panelBg.raycastTarget = true;
            _panel = panelBg.rectTransform;
            // Cleared here because each Action call below appends its button.
            _acts.Clear();
            Knots.Corners(panelBg, panelFill, 14, UI.Theme.C(t.accent), null);

            // Header and divider span the full 850px here; LayNarrow later narrows both to start
            // at Lx.
            var head = _head = Kit.At(Kit.Node(_frame, "elrivia-header"), 0, 0, 850, Header);
            var headLine = _headLine = ((Graphic)Kit.Img(_frame, "HeadLine", null, UI.Theme.C(t.glassLine), true)).rectTransform;
            Kit.At(headLine, 0, Header, 850, 1);
            var title = (TMP_Text)Kit.Text(head, "Title", "Inventory", UI.Fonts.Norse, 22, UI.Theme.C(t.text));
            title.alignment = TextAlignmentOptions.MidlineLeft;
            Kit.At(title.rectTransform, 18, 0, 90, Header);

            // The weight readout, with its fill bar.
            var weightChip = Chip(head, 13, 202, "Weight", t, out _weight);
            var bar = Kit.Panel(weightChip, "Bar", new Color(1, 1, 1, 0.10f), 2);
            ((Graphic)bar).rectTransform.anchorMin = ((Graphic)bar).rectTransform.anchorMax = new Vector2(0, 0.5f);
            ((Graphic)bar).rectTransform.pivot = new Vector2(0, 0.5f);
            ((Graphic)bar).rectTransform.anchoredPosition = new Vector2(82, 0);
            ((Graphic)bar).rectTransform.sizeDelta = new Vector2(46, 4);
            // The fill's width is its anchorMax.x, which Tick sets to the weight ratio; 0.5 is
            // only the starting value.
            _weightFill = Kit.Panel(((Graphic)bar).rectTransform, "Value", UI.Theme.C(t.stamina), 2);
            var wf = ((Graphic)_weightFill).rectTransform;
            wf.anchorMin = Vector2.zero;
            wf.anchorMax = new Vector2(0.5f, 1);
            wf.offsetMin = wf.offsetMax = Vector2.zero;
            // Reset so the first Tick writes the readout even when the weight has not changed.
            _wShown = _wMaxShown = -1;

            // Action returns the next free x (its own x plus width plus 6), so the buttons pack
            // left to right from 105.
            var ax = 105f;
            ax = Action(head, ax, "To chests", "to-chest", t,
            () =>
            {
                var p = Player.m_localPlayer;
                // When Qss.QuickStack handles it, nothing is reported here; otherwise the local
                // fallback runs and the number of stacks moved is shown.
                if (p && !Qss.QuickStack(p)) InvActions.Say(
                $"Put {InvActions.ToChests(p)} stack(s) into nearby chests");
            });
            ax = Action(head, ax, "Restock", "from-chest", t,
            () =>
            {
                var p = Player.m_localPlayer;
                if (p && !Qss.Restock(p)) InvActions.Say(
                $"Took {InvActions.Restock(p)} stack(s) from nearby chests");
            });
            ax = Action(head, ax, "Merge", "merge", t,
            () => { var p = Player.m_localPlayer; if (p) InvActions.Say(
                InvActions.Merge(p) ? "Merged stacks" : "Nothing to merge"); });
            _sortText = null;   // found by its own text when painted; it changes
            // Sorting runs through QSS when it is loaded. Twice within two
            // seconds cycles the sort mode.
            ax = Action(head, ax, $"Sort · {InvActions.SortModes[InvActions.SortMode]}", "sort", t,
            () =>
            {
                var p = Player.m_localPlayer;
                if (!p) return;
                // When Qss sorts, the local mode and the label are left unchanged.
                if (Qss.Sort(p)) return;
                // Example: presses at 10.0s and 11.5s are 1.5s apart, so the mode index moves one
                // step, wrapping at SortModes.Length, before the second sort runs.
                if (Time.unscaledTime - _lastSort < 2f)
                    InvActions.SortMode = (InvActions.SortMode + 1) % InvActions.SortModes.Length;
                _lastSort = Time.unscaledTime;
                InvActions.Sort(p);
                if (_sortText != null) _sortText.text = $"Sort · {InvActions.SortModes[InvActions.SortMode]}";
            });

            // AzuEPI's tools, carried over into the header. Their panels are
            // not reparented.
            if (Azu.Drives)
            {
                // The grid cell's tooltip prefab is reused so these tooltips match the grid's;
                // when it is null, IconAction adds no tooltip.
                var tip = grid.m_elementPrefab.GetComponent<UITooltip>()?.m_tooltipPrefab;
                var rx = StatsTop;
                // Each IconAction returns x plus 36, so the three buttons sit at 505, 541 and 577.
                rx = IconAction(head, rx, "tab-eye", "Vanity", "Change how your gear looks without changing its stats (AzuEPI)", "AzuEPI_VanityToggleButton", tip, t);
                rx = IconAction(head, rx, "shield-knot", "Loadouts", "Save sets of gear and put one on at once (AzuEPI)", "AzuEPI_LoadoutsToggleButton", tip, t);
                IconAction(head, rx, "tab-book", "Stats", "Your full character sheet (AzuEPI)", "AzuEPI_StatsToggleButton", tip, t);
            }

            _wMaxShown = _wShown = _armorShown = -1;

            // Equipment builds the character column under the frame. It is created before the edge
            // tabs, the key pouch move and StyleInfo's PvP move, which all call into it.
            _eq = new Equipment(_frame, t, grid.m_elementPrefab.GetComponent<UITooltip>()?.m_tooltipPrefab);

            // Some rows are moved by hand, so the grid's own mask would cut
            // them; the page frame is the thing that bounds it.
            var mask = grid.GetComponent<RectMask2D>();
            if (mask != null && mask.enabled)
            {
                // Paired with an undo that turns the mask back on if it still exists.
                _l.Do(() => mask.enabled = false, () => { if (mask != null) mask.enabled = true; });
            }

            // Both labels start at x 285, where cell (0,0) lands inside the frame, and are 529px
            // wide; the INVENTORY note is kept so Tick can write the slot counts into it.
            SectionLabel(_frame, "ACTION BAR", "KEYS 1–8", 285, 67, 529, t);
            _invLabel = SectionLabel(_frame, "INVENTORY", "", 285, 154, 529, t);
            // Null so the first Tick writes the counts.
            _countsShown = null;

            var beltLine = _beltLine = ((Graphic)Kit.Img(_frame, "BeltLine", null, UI.Theme.C(t.glassLine), true)).rectTransform;
            Knots.Divider((Graphic)beltLine.GetComponent<Image>(), true, UI.Theme.C(t.accent));

            // One label per belt band, in SpecialRows.Names order; LayBelts positions each by its
            // index.
            _beltLabels.Clear();
            for (var i = 0; i < 3; i++)
            {
                var lab = (TMP_Text)Kit.Text(_frame, "elrivia-beltlabel", SpecialRows.Names[i],
                Fonts.Mono, 11, UI.Theme.C(t.mute));
                lab.characterSpacing = 8;
                _beltLabels.Add(lab.rectTransform);
            }

            // Forces the LayBelts call below to do a full layout.
            _beltsLaid = -1;

            // Each fold tab names its action; its state is the highlight.
            _fold = EdgeTab("elrivia-bars-tab", false,
            "Icon_Radial_WeaponsTools", "Tools, food and meads",
            "Shows or hides the Tools, Food and Meads rows. They keep working from the HUD.",
            () => { if (Cfg.BarsCollapsed != null) Cfg.BarsCollapsed.Value = !Cfg.BarsCollapsed.Value; },
            t, g, down: true);
            // The fold tab is a down tab that PlaceFrame hangs below the frame at x 754. Both
            // column tabs call Column: the mod tab with true, the character tab with false.
            _modsTab = EdgeTab("elrivia-mods-tab", true, "box", "Mod slots",
            "Shows other mods' slots: backpacks, jewellery, tomes, lanterns...",
            () => Column(true), t, g);
            _gearTab = EdgeTab("elrivia-gear-tab", true, "host_helmet_icon", "Character",
            "Shows or hides the character, gear, skills and stats column.", () => Column(false), t, g);
            StyleInfo(g.m_info, t);
            _trash = new Trash(_frame, t);
            // Placed at x 849 of the 850px frame, so it overlaps the page by one pixel; LayBelts
            // moves it to its row.
            _keyTab = Kit.At(Kit.Node(_frame, "elrivia-keys-tab"), 849, 0, Header, 60);
            var keyClip = Kit.Fill(Kit.Node(_keyTab, "Clip"), 0);
            keyClip.gameObject.AddComponent<RectMask2D>();
            // A nested canvas with overridden sorting, one above the root canvas's order (601 when
            // no canvas is found), draws over the page; the GraphicRaycaster lets that nested
            // canvas take clicks.
            var keyCanvas = _keyTab.gameObject.AddComponent<Canvas>();
            keyCanvas.overrideSorting = true;
            keyCanvas.sortingOrder = (_frame.GetComponentInParent<Canvas>()?.rootCanvas.sortingOrder ?? 600) + 1;
            _keyTab.gameObject.AddComponent<GraphicRaycaster>();
            // The plate is shifted 12px left inside the clip, so the RectMask2D cuts off its left
            // edge where it would overlap the page.
            Kit.At(Kit.Box(keyClip, "Tab", UI.Theme.C(t.glass), UI.Theme.C(t.line2), 10).Item1.rectTransform, -12, 0, 64, 60);
            // The key pouch moves onto this tab; LayBelts later sizes a KeyPouch found directly
            // under the frame.
            _eq?.MovePouch(_keyTab, _frame, 632, 0);
            _stats = new StatsCard(_frame, t);

            // First layout pass; Tick repeats the call, and it relays only when its key changes.
            LayBelts();

            // Chests use the same pitch as the inventory.
            var cg = ContainerGrid(g);
            if (cg != null)
            {
                // Recorded before being overwritten; Restore restores it only when this is above
                // 0.
                _chestSpaceWas = cg.m_elementSpace;
                cg.m_elementSpace = Pitch;
                GridW(cg) = 0;
            }
            ChestPanel.Build(g, t, _l);

            // The crafting pane fades while a container is open.
            if (g.m_crafting != null && g.m_crafting.GetComponent<CanvasGroup>() == null)
                _craftFade = _l.Added(g.m_crafting.gameObject.AddComponent<CanvasGroup>());
        }

        /// <summary>
        /// Restyles the info panel: hides its vanilla backdrop and braid lines, adds a themed
        /// plate, recentres the character name, hides the Skills and PVP children, adds four tabs
        /// and sends three vanilla tabs to pages, lays the tabs out in one shared span, and adds
        /// the settings button. Changes to vanilla objects go through _l so Restore can reverse
        /// them. Returns at once when info is null.
        /// </summary>
        private static void StyleInfo(RectTransform info, ThemeData t)
        {
            if (info == null) return;
            foreach (var c in new[] { "Bkg", "Darken",
                "TitlePanel/BraidLineHorisontalMedium (1)",
                "TitlePanel/BraidLineHorisontalMedium (2)" })
                _l.Off(info.Find(c)?.GetComponent<Graphic>());
            var (bg, _) = Kit.Box(info, "elrivia-panel", UI.Theme.C(t.glass), UI.Theme.C(t.glassLine), 12f);
            _l.Own(bg);
            ((Graphic)bg).rectTransform.SetAsFirstSibling();
            ((Graphic)bg).raycastTarget = true;
            ((Graphic)bg).rectTransform.anchorMin = ((Graphic)bg).rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            ((Graphic)bg).rectTransform.sizeDelta = new Vector2(670, 140);
            ((Graphic)bg).rectTransform.anchoredPosition = new Vector2(0, 2);
            var charName = info.Find("TitlePanel/charactername")?.GetComponent<TMP_Text>();
            _l.Txt(charName, Fonts.Norse, 24, UI.Theme.C(t.text), FontStyles.Normal);
            if (charName != null) _l.Rect(charName.rectTransform, r => r.sizeDelta = new Vector2(480, r.sizeDelta.y));
            if (charName != null) _l.Rect(charName.rectTransform, r => r.anchoredPosition = new Vector2(0f, -12f));
            _l.Align(charName, TextAlignmentOptions.Center);
            _l.Hide(info.Find("Skills")?.gameObject);
            _l.Hide(info.Find("PVP")?.gameObject);
            var vIcon = info.Find("Trophies/Image") as RectTransform;
            var trBtn = info.Find("Trophies")?.GetComponent<Button>();
            // Borrowed icons take the trophy button's normal tint; the literal gold is used only
            // when that button is missing.
            var gold = trBtn != null ? trBtn.colors.normalColor : new Color(1f, 0.718f, 0.360f);
            // Makes the tab's Icon image: a copy of the vanilla trophy icon with a new sprite, or
            // a plain 26px Kit icon when the vanilla icon is missing.
            Image TabIcon(Transform parent, string sprite)
            {
                // Borrow the vanilla trophy icon's own Image so its material
                // comes with it.
                if (vIcon == null)
                {
                    var f = Kit.IconImg(parent, sprite, Color.white, 26f);
                    f.name = "Icon";
                    return f;
                }
                // Instantiated with worldPositionStays false, so the copy takes the parent's local
                // space.
                var go = UnityEngine.Object.Instantiate(vIcon.gameObject, parent, false);
                go.name = "Icon";
                var img = go.GetComponent<Image>();
                img.sprite = Kit.Icon(sprite);
                img.preserveAspect = true;
                img.raycastTarget = false;
                img.color = gold;
                return img;
            }
            // Hides the inventory first, then shows the config page on the root canvas.
            void OpenSettings()
            {
                InventoryGui.instance?.Hide();
                ConfigPage.Show(Root.Canvas.transform, t, false);
            }

            // The crafting tab.
            var crafting = Kit.Node(info, "Crafting-tab");
            _l.Own(crafting);
            TabIcon(crafting, "tab-hammer").rectTransform.sizeDelta = new Vector2(26, 26);
            // The crafting tab opens no page of its own: it closes the vanilla windows and calls
            // Pages.Show(null), and PaintTabs lights it whenever no other tab reads as open.
            crafting.gameObject.AddComponent<Button>().onClick.AddListener((UnityEngine.Events.UnityAction)(() => { CloseWindows(); UI.Pages.Show(null); }));
            // The three added tabs: recipes, compendium and automation.
            foreach (var (x, icon, page) in new[] {
                ("Recipes-tab", "tab-book", "recipes"),
                ("Index-tab", "tab-eye", "index"),
                ("Auto-tab", "tab-hammer", "auto") })
            {
                var node = Kit.Node(info, x);
                _l.Own(node);
                var icn = TabIcon(node, icon);
                icn.rectTransform.sizeDelta = new Vector2(26, 26);
                // The automation tab shows the smelter's icon.
                if (page == "auto")
                {
                    // Without a ZNetScene, or without the prefab or its icon, the tab keeps the
                    // tab-hammer sprite set above.
                    var finished = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab("smelter")?.GetComponent<Piece>()?.m_icon : null;
                    if (finished != null) icn.sprite = finished;
                }
                node.gameObject.AddComponent<Button>().onClick.AddListener(
                (UnityEngine.Events.UnityAction)(() => { CloseWindows(); UI.Pages.Show(page); }));
            }

            // The vanilla tabs open our pages instead; the ledger puts their
            // original click handlers back.
            foreach (var (name, page) in new[] { ("Achievements", "ach"), ("Trophies", "trophies"), ("Texts", "texts") })
            {
                // Tabs missing from this gui are skipped.
                if (info.Find(name)?.GetComponent<Button>() is not Button b) continue;
                // The whole original event object is kept, so the undo brings back every listener
                // it had.
                var was = b.onClick;
                var pg = page;
                _l.Do(() =>
                {
                    // Replacing the event drops both runtime and persistent listeners;
                    // RemoveAllListeners would leave the persistent ones.
                    b.onClick = new Button.ButtonClickedEvent();
                    b.onClick.AddListener((UnityEngine.Events.UnityAction)(() => { CloseWindows(); UI.Pages.Show(pg); }));
                }, () => { if (b != null) b.onClick = was; });

            }

            // Display order and labels; names not found under info are skipped, so the span is
            // shared only among tabs that exist.
            var tabs = new[] {
                ("Crafting-tab","Crafting"), ("Achievements","Achievements"),
                ("Trophies","Trophies"), ("Texts","Texts"),
                ("Recipes-tab","New Recipes"),
                ("Index-tab","Compendium"), ("Auto-tab","Automation") };
            // Each tab gets a tile and a label under its icon.
            _tabs.Clear();
            var widths = new List<(RectTransform N, TextMeshProUGUI T, float W)>();
            foreach (var (n, label) in tabs)
            {
                var node = info.Find(n) as RectTransform;
                if (node == null) continue;
                var (tab, fill) = Kit.Box(node, "elrivia-tile", UI.Theme.C(t.raised), UI.Theme.C(t.glassLine), 10);
                _l.Own(tab);
                tab.rectTransform.SetAsFirstSibling();
                Kit.Fill(tab.rectTransform, 0);
                tab.raycastTarget = true;
                var b = node.GetComponent<Button>();
                // Only buttons without a target graphic get one, so vanilla tabs keep their own;
                // new tabs tint their icon like the trophy tab, or their fill when there is no
                // trophy button.
                if (b != null && b.targetGraphic == null)
                {
                    // The icon tints with the button, like the trophy tab's.
                    var icon = node.Find("Icon")?.GetComponent<Graphic>();
                    if (icon != null && trBtn != null)
                    {
                        b.targetGraphic = icon; b.transition = trBtn.transition; b.colors = trBtn.colors;
                        icon.color = Color.white;
                    }
                    else b.targetGraphic = fill;
                }
                // The label names the tab, so the vanilla tooltip is switched off.
                var vtip = node.GetComponent<UITooltip>();
                if (vtip != null && vtip.enabled)
                {
                    _l.Do(() => vtip.enabled = false, () => { if (vtip != null) vtip.enabled = true; });
                }
                // Recorded so PaintTabs can recolour the tile and find the label through the
                // tile's parent.
                _tabs.Add((n, tab, fill));
                _l.Off(node.Find("Background")?.GetComponent<Graphic>());
                // Each of the three children, when present, is pinned 7px down from the tile's top
                // centre at 30x30.
                foreach (var cn in new[] { "Icon", "Checked", "Image" })
                {
                    var ic = node.Find(cn) as RectTransform;
                    // Pinned to the top centre of the tile.
                    _l.Rect(ic, r => { r.anchorMin = r.anchorMax = new Vector2(0.5f, 1); r.pivot = new Vector2(0.5f, 1); r.anchoredPosition = new Vector2(0, -7f); r.sizeDelta = new Vector2(30, 30); });
                }

                var tl = Kit.Text(node, "elrivia-label", label, UI.Fonts.Medium, 12, UI.Theme.C(t.dim));
                _l.Own(tl);
                tl.alignment = TextAlignmentOptions.Center;
                // Each tab is at least 64px wide, or its label width plus 20: an 80px label gives
                // a 100px tab.
                widths.Add((node, tl, Mathf.Max(64f, Kit.W(tl) + 20)));
                if (n == "Recipes-tab")
                {
                    // Accent pip with the unseen count, anchored to the corner.
                    var badgeBg = Kit.Box(node, "elrivia-badge", UI.Theme.C(t.accent),
                    UI.Theme.C(t.accent), 5).Item1;
                    _l.Own(badgeBg);
                    var b2 = ((Graphic)badgeBg).rectTransform;
                    b2.pivot = Vector2.one; b2.anchorMax = b2.anchorMin = Vector2.one;
                    b2.anchoredPosition = new Vector2(-5, -5); b2.sizeDelta = new Vector2(24, 16);
                    _badge = Kit.Text(b2, "T", "", UI.Fonts.Mono, 10, new Color(0.02f, 0.08f, 0.05f));
                    _badge.alignment = TextAlignmentOptions.Center;
                    Kit.Fill(_badge.rectTransform, 0);
                }
            }
            // The tabs share a centred span of 626px; any slack is shared out
            // between them.
            var used = 8f * (widths.Count - 1); foreach (var w in widths) used += w.W;
            // Example: seven tabs each 64 wide use 7*64 + 6*8 = 496px, leaving 130px, so each gets
            // about 18.6 more and the row starts at -313, half of 626. When the tabs need more
            // than 626, the slack is 0 and the row is centred on its own width.
            var at = widths.Count > 0 ? Mathf.Max(0f, 626f - used) / widths.Count : 0f;
            var x0 = -Mathf.Min(626f, used + at * widths.Count) / 2;
            foreach (var (node, tl, w0) in widths)
            {
                // A tab's centre is its left edge plus half its width; the next tab starts 8px
                // after its right edge.
                var w = w0 + at;
                var cx = x0 + w / 2;
                x0 += w + 8;
                // Tiles are 62px tall and centred 22px below the info panel's centre; the label
                // sits 40px down inside each one.
                _l.Rect(node, r => { r.pivot = r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f); r.anchoredPosition = new Vector2(cx, -22); r.sizeDelta = new Vector2(w, 62); });
                Kit.At(tl.rectTransform, 0, 40, w, 16);

            }

            // The settings button.
            var (gear, gearFill) = Kit.Box(info, "elrivia-gear", UI.Theme.C(t.raised), UI.Theme.C(t.glassLine), 8);
            _l.Own(gear);
            var gr = ((Graphic)gear).rectTransform;
            // Centred anchors: 303 right of and 37 above the panel's centre, 32px square, with an
            // 18px icon 7px in.
            gr.pivot = gr.anchorMax = gr.anchorMin = new Vector2(0.5f, 0.5f);
            ((Graphic)gear).rectTransform.anchoredPosition = new Vector2(303, 37);
            ((Graphic)gear).rectTransform.sizeDelta = new Vector2(28f + 4, 28f + 4);
            Kit.At(Kit.IconImg(((Graphic)gear).rectTransform, "repair32", UI.Theme.C(t.dim), 18f).rectTransform, 7, 7, 18, 18);
            ((Graphic)gear).raycastTarget = true;
            var gbtn = gear.gameObject.AddComponent<Button>();
            gbtn.targetGraphic = gearFill;
            gbtn.onClick.AddListener(OpenSettings);

            // The PvP toggle moves next to the settings button.
            if (_eq != null) _l.Own(_eq.MovePvp(info, new Vector2(252, 37)));
        }

        /// <summary>
        /// Closes the vanilla windows the tabs can open, so switching tabs
        /// never leaves one behind.
        /// </summary>
        private static void CloseWindows()
        {
            var g = InventoryGui.instance;
            if (g == null) return;
            g.OnCloseTrophies();
            g.OnCloseAchievements();
            if (g.m_textsDialog) g.m_textsDialog.gameObject.SetActive(false);
        }

        /// <summary>
        /// Highlights the tab for what is actually open, not the last button
        /// pressed: Esc and the game's own shortcuts close these too.
        /// </summary>
        private static void PaintTabs(InventoryGui g, ThemeData t)
        {
            // The first match wins in this order, so an open vanilla panel lights its tab before
            // any page state of a later tab; when nothing reads as open, the crafting tab is lit.
            var open =
        (g.m_achievementsPanel && g.m_achievementsPanel.gameObject.activeSelf) || Pages.Open == "ach" ? "Achievements" :
        (g.m_trophiesPanel && g.m_trophiesPanel.activeSelf) || Pages.Open == "trophies" ? "Trophies" :
        (g.m_textsDialog && g.m_textsDialog.gameObject.activeInHierarchy) || Pages.Open == "texts" ? "Texts" :
        Pages.Open == "recipes" ? "Recipes-tab" :
        Pages.Open == "index" ? "Index-tab" :
        Pages.Open == "auto" ? "Auto-tab" : "Crafting-tab";
            // The badge tracks the unseen count whatever the tab is doing.
            Unlocks.Ensure();
            // Example: 150 unseen shows 99+, and 0 hides the badge's parent plate.
            if (_badge != null && Unlocks.Unseen != _badgeShown)
            {
                _badgeShown = Unlocks.Unseen;
                _badge.text = _badgeShown > 99 ? "99+" : _badgeShown.ToString();
                _badge.transform.parent.gameObject.SetActive(_badgeShown > 0);
            }
            // Tiles are recoloured only when the open tab changes; Restore sets _tabOn to null, so
            // a new page repaints all of them.
            if (open == _tabOn) return;
            _tabOn = open;
            foreach (var (n, tab, fill) in _tabs)
            {
                // Unity's null check skips tiles destroyed since they were recorded.
                if (!tab) continue;
                var on = n == open;
                // The lit tab gets the accent outline, the soft accent fill and a white label; the
                // others return to the theme's plain colours.
                tab.color = UI.Theme.C(on ? t.accent : t.glassLine);
                fill.color = UI.Theme.C(on ? t.accentSoft : t.raised);
                var lb = tab.transform.parent.Find("elrivia-label")?.GetComponent<TMP_Text>();
                if (lb) lb.color = on ? Color.white : UI.Theme.C(t.dim);
            }
        }
        private static string _tabOn;

        /// <summary>
        /// Maps a grid cell to its design offset from cell (0,0), in pixels with y downward. Row 0
        /// is the action bar. Rows 1 to Start-1 are the inventory, 20px lower than a uniform pitch
        /// (row 1 at 87, not 67). Rows from Start on are belt bands, placed by whichever belt
        /// layout applies. Example: with Start 5, cell (2,3) gives (134, 87 + 2*67 = 221). BeltTop
        /// and BlockTop are in canvas design space, where cell (0,0) sits at y 123, so they are
        /// shifted by 123 here.
        /// </summary>
        internal static Vector2 CellDesign(int x, int y)
        {
            if (y == 0) return new Vector2(x * Pitch, 0);
            if (y < SpecialRows.Start) return new Vector2(x * Pitch, 87 + (y - 1) * Pitch);
            var band = y - SpecialRows.Start;
            // With no belt source, the band rows simply continue under the grid at the plain
            // pitch.
            if (!SpecialRows.On && !Es.Drives)
                return new Vector2(x * Pitch, BeltTop - 123 + band * Pitch);
            // Strip: all three bands on one line, from StripX; the -266 takes x back from the
            // grid's 285 to the page's 19, and the cells sit 30px below the belt top, under their
            // labels.
            if (BeltRows && Strip)   // one strip
                return new Vector2(-266 + StripX(band, x), BeltTop - 123 + 30);
            // Two rows: band 1 goes on the upper row under its label; bands 0 and 2 go on the
            // lower row under a second label, with band 2 shifted right by MeadsX.
            if (BeltRows)            // two rows: Food above, Tools and Meads below
                return new Vector2(band switch { 2 => MeadsX, _ => 0 } + x * RowPitch,
                BeltTop - 123 + band switch { 1 => RowLabel, _ => 2 * RowLabel + RowPitch });
            // Blocks: each band is two cells wide and 157px from the next, filling rows of two;
            // band 1, cell x 5 lands at (157 + 67, BlockTop - 123 + 134).
            if (BeltBlocks)
                return new Vector2(band * BlockStep + x % 2 * Pitch, BlockTop - 123 + x / 2 * Pitch);
            // Last fallback: each band is one column, 90px apart from the page's x 19, its cells
            // stacked at the grid pitch.
            return new Vector2(-266 + band * 90, 425 + x * Pitch);
        }

        /// <summary>
        /// Inventory rows between the action bar (row 0) and the first belt row. BeltTop follows
        /// from it: with four rows and neither Strip nor UnderBag, GridBottom is 210 + 268 - 7 =
        /// 471 and the belt starts 30 below, at 501.
        /// </summary>
        private static int InvRows => SpecialRows.Start - 1;

        /// <summary>The belt's top edge: under the grid, and under the
        /// character column too while the belt is a strip.</summary>
        private static float BeltTop => Mathf.Max(210 + InvRows * Pitch - 7, Strip ? CharBottom : 0f) + (UnderBag ? 14 : 30);

        /// <summary>The belt is one strip unless the character column is
        /// folded or the belt fits under the grid beside it.</summary>
        private static bool Strip => !Narrow && !UnderBag;

        /// <summary>
        /// Whether the belt's two rows fit under the grid before the character
        /// column ends.
        /// </summary>
        private static bool UnderBag => !Narrow && GridBottom + 14 + 194 - 7 < CharBottom + 30 + 30 + 67 - 7;
        /// <summary>
        /// UnderBag compares the bottom of two belt rows started 14px under the grid (GridBottom +
        /// 201) with the column bottom plus 120. With CharBottom at 519, three inventory rows (404
        /// + 201 = 605) fit under 639, and four rows (471 + 201 = 672) do not. These properties
        /// choose between the UnderBag sizes and the normal ones.
        /// </summary>
        private static float RowPitch => UnderBag ? UbPitch : Pitch;
        private static float RowLabel => UnderBag ? UbLabel : BeltLabel;
        internal static float BeltSlot => UnderBag ? UbSlot : Slot;
        /// <summary>
        /// Band 1 starts at 0, band 0 at 399 and band 2 at 606, each cell 64px further; band 0's
        /// third cell is at 399 + 128 = 527.
        /// </summary>
        private static float StripX(int band, int x) => (band == 1 ? 0 : band == 0 ? 399 : 606) + x * StripPitch;

        /// <summary>
        /// The character column's own content bottom, in design space.
        /// </summary>
        private static float CharBottom => 519 + Equipment.ExtraRowsBelow(_azuExtras.Count) + EsBelow;

        /// <summary>Whether the belt's rows fit in the panel.</summary>
        internal static bool BeltRows => BeltTop + BeltH - 7 <= 842;

        /// <summary>The belt's own height: one strip, or two rows with their labels.</summary>
        private static float BeltH => Strip ? 97f : 2 * (RowLabel + RowPitch) - (RowPitch - BeltSlot) + Gap;
        /// <summary>
        /// MeadsX is three row pitches, 201px. BeltH above is 2*(30 + 67) - (67 - 60) + 7 = 194 for
        /// two rows, against 97 for the strip.
        /// </summary>
        private static float MeadsX => 3 * RowPitch;
        /// <summary>
        /// Blocks start 52px under the grid, which leaves room for the block labels LayBelts puts
        /// 20px above them.
        /// </summary>
        private static float BlockTop => GridBottom + 30 + 22;
        /// <summary>
        /// Three rows of 67 less the last 7px gap.
        /// </summary>
        private static float BlocksBottom => BlockTop + 201 - 7;

        /// <summary>
        /// The fallback when the rows do not fit: the three sections as blocks
        /// under the grid, two slots wide.
        /// </summary>
        internal static bool BeltBlocks => !BeltRows && BlocksBottom + 18 <= 1062;
        /// <summary>
        /// Folding only counts while some belt source is active.
        /// </summary>
        private static bool Folded => (SpecialRows.On || Es.Drives) && Cfg.BarsCollapsed != null && Cfg.BarsCollapsed.Value;

        /// <summary>
        /// The character column is collapsed; the plate's left edge moves in
        /// by <see cref="Lx"/> while the grid keeps its place.
        /// </summary>
        private static bool Narrow => Cfg.GearCollapsed != null && Cfg.GearCollapsed.Value;

        /// <summary>Design x of the plate's left edge.</summary>
        private static float Lx => Narrow ? 266f : 0f;

        /// <summary>The char column collapses to nothing and back.</summary>
        private static void LayNarrow()
        {
            // Applies the narrow flag once per change: hides or shows the equipment and stats
            // nodes, moves the panel's left edge and the header to Lx, repacks the header actions,
            // and forces a belt relayout.
            var s = Narrow ? 1 : 0;
            if (_frame == null || s == _narrowLaid)
            {
                return;
            }

            // Cached first, so the work below runs once per change of the flag.
            _narrowLaid = s;
            var nw = Narrow;
            foreach (var n in new[] { "elrivia-equipment", "elrivia-stats" })
            {
                var t = _frame.Find(n);
                if (t != null) t.gameObject.SetActive(!nw);
            }
            if (_panel != null)
            {
                // Inside the frame the panel's left edge moves in by Lx, cutting off the column's
                // space; PlaceFrame and PlaceGrid both shift left by Lx, so the page slides left
                // as a whole.
                _panel.offsetMin = new Vector2(Lx, 0);
                _panel.offsetMax = Vector2.zero;
            }
            if (_head != null) Kit.At(_head, Lx, 0, 850 - Lx, Header);
            if (_headLine != null) Kit.At(_headLine, Lx, Header, 850 - Lx, 1);

            // The header actions pack to their own width, and drop their
            // labels while the column is narrow.
            var left = 105f;
            // Example: buttons 90, 80 and 70 wide start at 105, 201 and 287; narrow, each is 32
            // wide and they start at 105, 143 and 181.
            foreach (var (n, txt, w) in _acts)
            {
                if (n == null) continue;
                var nw2 = nw ? 32 : w;
                n.anchoredPosition = new Vector2(left, 0);
                n.sizeDelta = new Vector2(nw2, 30);
                if (txt != null) txt.gameObject.SetActive(!nw);
                left += nw2 + 6;
            }
            // Forces LayBelts to relay, since Strip, UnderBag and Lx all follow Narrow.
            _beltsLaid = -1;
        }

        /// <summary>
        /// Runs at most every 0.25s, and only when Bags reports any bags. Tabs stack upward on the
        /// right edge: with bottom = 178 + (InvRows-1)*67, the trash sits at bottom, the key tab at
        /// bottom - 66 and bag tab i at bottom - 66*(i+2).
        /// </summary>
        private static void TickBagTabs()
        {
            // One tab per worn bag, stacked on the right edge.
            if (_frame == null || !Bags.Any || Time.unscaledTime < _bagsAt) return;
            _bagsAt = Time.unscaledTime + 0.25f;
            Bags.Worn(Player.m_localPlayer, _worn);
            var bagY = 178f + (InvRows - 1) * 67f;
            // Loops to the larger of the two counts, so tabs beyond the worn list are hidden.
            for (var i = 0; i < Mathf.Max(_worn.Count, _bagTabs.Count); i++)
            {
                if (i >= _bagTabs.Count)
                {
                    // Index copied for the click handler, which looks up the tab's bag in _bagFor
                    // at click time and opens it only if it is not already open.
                    var n = i;
                    _bagTabs.Add(EdgeTab("elrivia-bag-tab", false, "box", "Bag", "",
                        () => { if (n < _bagFor.Count && _bagFor[n] != null && !Bags.IsOpen(_bagFor[n])) Bags.Open(_bagFor[n]); },
                        Plugin.Instance.ThemeData, InventoryGui.instance));
                    _bagFor.Add(null);
                    _bagLit.Add(-1);
                }
                var tab = _bagTabs[i];
                var on = i < _worn.Count;
                if (tab.gameObject.activeSelf != on) tab.gameObject.SetActive(on);
                // A hidden tab forgets its bag, so a bag worn there later gets its icon and
                // tooltip set again.
                if (!on) { _bagFor[i] = null; continue; }
                var cv = tab.GetComponent<Canvas>();
                // Same sorting rule as EdgeTab, applied when the tab's canvas does not already
                // override sorting.
                if (cv != null && !cv.overrideSorting)
                {
                    cv.overrideSorting = true;
                    cv.sortingOrder = (_frame.GetComponentInParent<Canvas>()?.rootCanvas.sortingOrder ?? 600) + 1;
                }
                Kit.At(tab, 849, bagY - 66 * (i + 2), Header, 60);
                // Icon and tooltip are refreshed only when a different item occupies the tab, and
                // the tint is then forced to re-evaluate.
                if (_bagFor[i] != _worn[i])
                {
                    _bagFor[i] = _worn[i];
                    _bagLit[i] = -1;
                    var icon = tab.GetComponentsInChildren<Image>(true).FirstOrDefault(x => x.name == "Icon");
                    if (icon != null) icon.sprite = _worn[i].GetIcon();
                    var tip = tab.GetComponentInChildren<UITooltip>(true);
                    if (tip != null) tip.Set(Localization.instance.Localize(_worn[i].m_shared.m_name), "Opens it.", null, default);
                }
                // The tint changes only when the bag's open state flips.
                var lit = Bags.IsOpen(_worn[i]) ? 1 : 0;
                if (lit != _bagLit[i])
                {
                    _bagLit[i] = lit;
                    Tint(tab, lit == 1);
                }
            }
        }

        /// <summary>
        /// Toggles the character column between its two pages. Pressing the tab of the page already
        /// showing, with the column open, folds it; otherwise OnMods is set to the requested page
        /// and the column unfolds. Does nothing without equipment or the config entry.
        /// </summary>
        private static void Column(bool mods)
        {
            if (_eq == null || Cfg.GearCollapsed == null) return;
            if (!Narrow && _eq.OnMods == mods) { Cfg.GearCollapsed.Value = true; return; }
            _eq.OnMods = mods;
            Cfg.GearCollapsed.Value = false;
        }

        /// <summary>A fold-out tab on the page's edge.</summary>
        private static RectTransform EdgeTab(string name, bool left, string icon,
            string topic, string text, System.Action click, ThemeData t, InventoryGui g, bool down = false)
        {
            // A tab with its own sorted canvas and raycaster, a clipped plate, an icon, a button
            // and a tooltip. Down tabs swap the size: 60 wide by 52 tall instead of 52 by 60.
            var tab = Kit.At(Kit.Node(_frame, name), 0, 0, down ? 60 : 52, down ? 52 : 60);
            var c = tab.gameObject.AddComponent<Canvas>();
            c.overrideSorting = true;
            c.sortingOrder = (_frame.GetComponentInParent<Canvas>()?.rootCanvas.sortingOrder ?? 600) + 1;
            tab.gameObject.AddComponent<GraphicRaycaster>();
            var clip = Kit.Fill(Kit.Node(tab, "Clip"), 0);
            clip.gameObject.AddComponent<RectMask2D>();   // plate half sits behind the page art

            var (p, pFill) = Kit.Box(clip, "Tab", UI.Theme.C(t.glass), UI.Theme.C(t.line2), 10);
            p.raycastTarget = true;
            // A down tab's plate moves 12px up, so its top is clipped; a side tab's plate moves
            // left for right-edge tabs and stays at 0 for left ones, and the clip cuts the 12px
            // that overhang in either case.
            if (down) Kit.At(p.rectTransform, 0, -12, 60, 64);
            else Kit.At(p.rectTransform, left ? 0 : -12, 0, 64, 60);

            // The icon recedes (.75) until the tab is lit.
            var i = Kit.Img(p.rectTransform, "Icon", Kit.Icon(icon), new Color(1, 1, 1, 0.75f), false);
            i.preserveAspect = true;
            if (down) Kit.At(i.rectTransform, 18, 26, 24, 24);
            else Kit.At(i.rectTransform, left ? 14 : 26, 18, 24, 24);

            var btn = p.gameObject.AddComponent<Button>();
            btn.targetGraphic = pFill;
            var cb = btn.colors;
            // Components above 1 brighten the fill on hover, since the button multiplies its
            // target's colour by the tint.
            cb.highlightedColor = new Color(1.3f, 1.3f, 1.35f);
            btn.colors = cb;
            btn.onClick.AddListener(() => click());

            // The slot tooltip's prefab, so it matches the grid's.
            var tip = p.gameObject.AddComponent<UITooltip>();
            // Without the grid prefab's tooltip, the UITooltip stays on the tab but is never given
            // text.
            var prefab = g.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>();
            if (prefab != null)
            {
                tip.m_tooltipPrefab = prefab.m_tooltipPrefab;
                tip.Set(topic, text, null, default);
            }

            return tab;
        }

        /// <summary>
        /// A tab's state reads by highlight: lit icon and accent plate when on.
        /// </summary>
        private static void Tint(RectTransform tab, bool folded)
        {
            // Here folded means lit. The Icon and Tab images are found by name among all child
            // images, inactive ones included; a tab without an Icon is left untouched.
            var i = tab != null ? tab.GetComponentsInChildren<Image>(true).FirstOrDefault(x => x.name == "Icon") : null;
            if (i == null) return;
            i.color = folded ? Color.white : new Color(1, 1, 1, 0.75f);
            var p = tab.GetComponentsInChildren<Image>(true).FirstOrDefault(x => x.name == "Tab");
            if (p != null) p.color = folded ? UI.Theme.C(Plugin.Instance.ThemeData.accent) : UI.Theme.C(Plugin.Instance.ThemeData.line2);
        }

        /// <summary>
        /// The grid's bottom edge: it moves down by each inventory row.
        /// </summary>
        private static float GridBottom => 210 + InvRows * 67 - 7;
        /// <summary>
        /// GridBottom is in canvas design space: with four inventory rows it is 471, and the trash
        /// top is 501.
        /// </summary>
        private static float TrashTop => GridBottom + 30;
        /// <summary>
        /// True only in the last fallback, when neither rows nor blocks fit; Tick does not place
        /// the stats card then.
        /// </summary>
        private static bool BeltColumns => !BeltRows && !BeltBlocks;
        /// <summary>
        /// 210 until the stats card exists.
        /// </summary>
        private static float StatsH => _stats == null ? 210f : _stats.Height;

        /// <summary>
        /// The left column's content bottom: the equipment block, or the stats
        /// card while it is shown; nothing while the column is folded.
        /// </summary>
        private static float LeftBottom => Narrow ? 0f
            : _eq == null || !_eq.OnStats ? 519 + Equipment.ExtraRowsBelow(_azuExtras.Count) + EsBelow
            : StatsTabTop + StatsH;

        /// <summary>
        /// Bottom of the page's content, in canvas design space. LeftBottom above is 143 plus the
        /// card's height while the stats card shows (353 with the default 210). Folded belts use
        /// the grid and column; rows and blocks use their own bottoms; the column fallback uses
        /// 943, or 60 below the trash top when that is lower.
        /// </summary>
        private static float PanelBottom => Folded ? Mathf.Max(GridBottom, LeftBottom)
            : BeltRows ? Mathf.Max(BeltTop + BeltH - 7, LeftBottom)
            : BeltBlocks ? Mathf.Max(BlocksBottom, LeftBottom)
            : Mathf.Max(943f, TrashTop + 60);

        /// <summary>
        /// The frame's top is at 32 in canvas design space, so its height is the content bottom
        /// plus an 18px margin less 32; a PanelBottom of 695 gives 681.
        /// </summary>
        internal static float FrameH => PanelBottom + 18 - 32;

        /// <summary>
        /// One of AzuEPI's extra rows: placed on the design's grid, shown only
        /// for items in slots AzuEPI does not name, and labelled with the
        /// slot's name while it is empty.
        /// </summary>
        private static void AzuCell(Transform c, InventoryElement el, Inventory inv, Vector2 origin)
        {
            // Places an Azu grid cell at its CellDesign spot relative to cell (0,0), y negated,
            // and shows it only when its slot is not one Azu names and it holds an item. The
            // caption child is created on first use and reused after that.
            var at = CellDesign(el.Position.x, el.Position.y);
            var rt = (RectTransform)c;
            var want = origin + new Vector2(at.x, -at.y);
            // Position and active state are written only when they differ.
            if (rt.anchoredPosition != want) rt.anchoredPosition = want;
            var s = Azu.SlotAt(inv, el.Position.x, el.Position.y);
            var item = inv.GetItemAt(el.Position.x, el.Position.y);
            var show = !s.Known && item != null;
            if (c.gameObject.activeSelf != show) c.gameObject.SetActive(show);
            var nameNode = c.Find("elrivia-azuname") as RectTransform;
            if (nameNode == null)
            {
                var txt = Kit.Text(c, "elrivia-azuname", "", UI.Fonts.Mono, 8.5f, new Color(1, 1, 1, 0.35f));
                txt.alignment = TextAlignmentOptions.Center;
                txt.textWrappingMode = TextWrappingModes.Normal;
                Kit.Fill(txt.rectTransform, 4);
                txt.raycastTarget = false;
                nameNode = txt.rectTransform;
            }
            var label = nameNode.GetComponent<TextMeshProUGUI>();
            var text = item == null && s.Known ? s.Name : "";
            if (label.text != text) label.text = text;
            AzuBind(c);
        }

        /// <summary>
        /// ExtraSlots' own equipment panel is hidden; its slots are assigned
        /// places in the equipment block or the mod column instead.
        /// </summary>
        private static void EsPanels(InventoryGui g)
        {
            // Hides the Es equipment panel with a zero-alpha CanvasGroup (recorded in _azuHidden
            // when added here, so AzuRestore removes it), then rebuilds the fixed places and the
            // mod column numbering from Es.Slots.
            var panel = g.m_player != null ? g.m_player.Find("ExtraSlotsEquipmentPanel") : null;
            if (panel != null)
            {
                var cg = panel.GetComponent<CanvasGroup>();
                if (cg == null)
                {
                    cg = panel.gameObject.AddComponent<CanvasGroup>();
                    _azuHidden.Add(cg);
                }
                if (cg.alpha != 0f)
                {
                    cg.alpha = 0f;
                    cg.blocksRaycasts = false;
                    cg.interactable = false;
                }
            }
            _esPlace.Clear();
            _esMods.Clear();
            Lane lane;
            lane.row = 1;
            lane.col = 0;
            var inv = Player.m_localPlayer?.GetInventory();
            var slots = Es.Slots;
            foreach (var s in slots)
            {
                if (!s.Active) continue;
                // The two extra utility slots take cells 0 and 3 of row 0 and the first two ammo
                // slots cells 1 and 2; the third ammo slot goes to row -1.
                if (s.Id == "ExtraUtility3") _esPlace[s.Id] = (0, 0);
                else if (s.Id == "ExtraUtility4") _esPlace[s.Id] = (0, 3);
                else if (s.Id == "Ammo1") _esPlace[s.Id] = (0, 1);
                else if (s.Id == "Ammo2") _esPlace[s.Id] = (0, 2);
            }
            foreach (var s in slots)
            {
                if (s.Active && s.Id == "Ammo3") _esPlace[s.Id] = (-1, 0);
            }
            foreach (var s in slots)
            {
                // Slots already placed, and doll, quick, food or ammo slots, never enter the mod
                // column. A Misc slot is numbered only while it holds an item, so an empty one
                // does not use up an index.
                if (!s.Active || _esPlace.ContainsKey(s.Id) || Es.DollCell(s.Id) != null
                    || Es.Quick(s.Id) >= 0 || Es.Food(s.Id) >= 0 || Es.Ammo(s.Id) >= 0) continue;
                // Misc slots only take a place while they hold something.
                if (!s.Id.StartsWith("Misc") || (inv != null && inv.GetItemAt(s.Cell.x, s.Cell.y) != null))
                    _esMods[s.Id] = _esMods.Count;
            }
            // The mod edge tab appears only when this is above 0 (see LayBelts).
            Equipment.ModsCount = _esMods.Count;
            var rows = lane.col > 0 ? lane.row : lane.row - 1;
            EsBelow = rows >= 1 ? rows * 61f + 12f : 0f;
        }

        /// <summary>
        /// One ExtraSlots cell: the quick and food slots sit in the belt rows,
        /// the rest over their cell in the equipment block or the mod column.
        /// </summary>
        private static void EsCell(Transform c, InventoryElement el, Inventory inv, Vector2 origin)
        {
            // Positions one Es cell. Doll slots go over their doll cell; quick slots 0 to 5 and
            // food slots 0 to 2 go into the belt unless it is folded; fixed and mod slots go over
            // their equipment cells. Anything without a host, and any inactive or unknown slot, is
            // hidden.
            var rt = (RectTransform)c;
            if (!Es.At(el.Position.x, el.Position.y, out var s) || !s.Active)
            {
                if (c.gameObject.activeSelf) c.gameObject.SetActive(false);
                return;
            }
            var doll = Es.DollCell(s.Id);
            var quick = Es.Quick(s.Id);
            var food = Es.Food(s.Id);
            RectTransform host = null;
            var belt = false;
            if (doll != null) host = _eq?.DollCell(doll);
            else if (quick >= 0 || food >= 0) belt = !Folded && (quick >= 0 ? quick < 6 : food < 3);
            else if (_esPlace.TryGetValue(s.Id, out var place)) host = _eq?.EsCell(place.Row, place.Col);
            else if (_esMods.TryGetValue(s.Id, out var mod)) host = _eq?.ModCell(mod);
            var show = host != null | belt;
            if (c.gameObject.activeSelf != show) c.gameObject.SetActive(show);
            if (!show) return;
            if (belt)
            {
                // Quick slots use band 1 (row Start+1) and food slots band 0 (row Start), with the
                // slot's own index as the column: quick 4 goes to CellDesign(4, Start+1).
                var at = CellDesign(quick >= 0 ? quick : food, SpecialRows.Start + (quick >= 0 ? 1 : 0));
                var want = origin + new Vector2(at.x, -at.y);
                if (rt.localScale != Vector3.one) rt.localScale = Vector3.one;
                if (rt.anchoredPosition != want) rt.anchoredPosition = want;
                var size = new Vector2(BeltSlot, BeltSlot);
                if (rt.sizeDelta != size) rt.sizeDelta = size;
            }
            else
            {
                // The host's world scale over the parent's, so the cell matches the host's
                // on-screen size whatever scale the grid draws at; the 0.0001 floor avoids a
                // division by zero.
                var scale = host.lossyScale.x / Mathf.Max(0.0001f, rt.parent.lossyScale.x);
                if (Mathf.Abs(rt.localScale.x - scale) > 0.0001f) rt.localScale = new Vector3(scale, scale, 1);
                var mid = new Vector2(0.5f, 0.5f);
                if (rt.pivot != mid) rt.pivot = mid;
                if (rt.sizeDelta != host.rect.size) rt.sizeDelta = host.rect.size;
                // Centred on the host by world point, with a small tolerance so float drift does
                // not rewrite the position on every tick.
                var p = host.TransformPoint(host.rect.center);
                if ((rt.position - p).sqrMagnitude > 0.01f) rt.position = p;
            }
            EsBind(c, s);
        }

        /// <summary>
        /// The ExtraSlots cell's caption: its key for quick, food and ammo
        /// slots, its name otherwise. The vanilla binding label is hidden.
        /// </summary>
        private static void EsBind(Transform cell, Es.Slot slot)
        {
            // The caption is created once and brought to the last sibling on each call, so it
            // draws over the slot's icon and amount.
            var bind = cell.Find("binding")?.GetComponent<TMP_Text>();
            if (bind != null && bind.gameObject.activeSelf) bind.gameObject.SetActive(false);
            var caption = cell.Find("elrivia-esname")?.GetComponent<TMP_Text>();
            if (caption == null)
            {
                caption = Kit.Text(cell, "elrivia-esname", "", UI.Fonts.Mono, 8.5f, new Color(1, 1, 1, 0.5f));
                caption.raycastTarget = false;
                Label(caption, UI.Fonts.Mono, 8.5f, new Color(1, 1, 1, 0.5f), TextAlignmentOptions.Top,
                new Vector2(0.5f, 1), new Vector2(0, -4), new Vector2(52, 12));
                caption.textWrappingMode = TextWrappingModes.NoWrap;
                caption.overflowMode = TextOverflowModes.Ellipsis;
            }
            var text = Es.Quick(slot.Id) >= 0 || Es.Food(slot.Id) >= 0 || Es.Ammo(slot.Id) >= 0 ? slot.Key : slot.Name;
            if (caption.text != text) caption.text = text;
            caption.transform.SetAsLastSibling();
        }

        /// <summary>AzuEPI's slot label, restyled once as a small caption.</summary>
        private static void AzuBind(Transform cell)
        {
            // enableAutoSizing serves as the done flag: Label turns it off, so each binding label
            // is restyled only once.
            var bind = cell.Find("binding")?.GetComponent<TMP_Text>();
            if (bind == null || !bind.enableAutoSizing) return;
            Label(bind, UI.Fonts.Mono, 8.5f, new Color(1, 1, 1, 0.45f), TextAlignmentOptions.Top,
            new Vector2(0.5f, 1), new Vector2(0, -4), new Vector2(52, 12));
            bind.textWrappingMode = TextWrappingModes.NoWrap;
            bind.overflowMode = TextOverflowModes.Ellipsis;
        }

        /// <summary>
        /// AzuEPI's quick-access bar on the HUD is hidden while this layout
        /// runs; AzuRestore puts it back.
        /// </summary>
        private static void AzuQuickBar()
        {
            // The bar is looked up once and cached; a CanvasGroup added here is recorded so
            // AzuRestore destroys it.
            if (_azuBar == null)
            {
                var bar = Hud.instance != null ? Hud.instance.m_rootObject.transform.Find("AzuEPI_QuickAccessBar") : null;
                if (bar == null) return;
                _azuBar = bar.GetComponent<CanvasGroup>();
                if (_azuBar == null)
                {
                    _azuBar = bar.gameObject.AddComponent<CanvasGroup>();
                    _azuHidden.Add(_azuBar);
                }
            }
            if (_azuBar.alpha != 0f)
            {
                _azuBar.alpha = 0f;
                _azuBar.blocksRaycasts = false;
            }
        }

        /// <summary>
        /// Places one of AzuEPI's slots: equipment slots over their cell in the
        /// doll, the other named slots in the extra cells, quick slots in the
        /// rows under the grid, and the rest at their own grid position.
        /// </summary>
        private static void AzuSlotCell(InventoryElement e, Inventory inv, RectTransform cell00, RectTransform root)
        {
            // Places one Azu slot, either over a cell of the equipment column or at a design spot
            // relative to cell (0,0), and keeps its scale, pivot and size matched to whichever it
            // follows.
            var el = (RectTransform)e.transform;
            var s = Azu.SlotAt(inv, e.Position.x, e.Position.y);
            var item = inv.GetItemAt(e.Position.x, e.Position.y);
            var doll = Azu.DollSlot(s);
            // Known slots show when they have a doll cell, are not armour, or hold an unequipped
            // item; unknown slots show only while holding something.
            var want = s.Known
            ? (doll != null || !s.Armour || (item != null && !item.m_equipped))
            : item != null;
            if (e.gameObject.activeSelf != want) e.gameObject.SetActive(want);
            if (!want) return;
            // Named slots that are neither doll nor quick take an extra cell by their index in the
            // sorted _azuExtras list.
            var extraI = doll == null && !s.Quick ? _azuExtras.IndexOf(e) : -1;
            var wear = doll != null ? _eq?.DollCell(doll) : extraI >= 0 ? _eq?.ExtraCell(extraI) : null;
            // A slot meant for the column with no cell there is hidden.
            if ((doll != null || extraI >= 0) && wear == null) { e.gameObject.SetActive(false); return; }
            var ti = s.Quick ? _azuQuick.IndexOf(e) : -1;
            if (s.Quick && ti < 0) _azuScan = 0;   // newly seen; take it on without waiting for the scan
            // Quick slots wrap eight to a row below Azu.NormalRows: quick index 9 goes to column 1
            // of row NormalRows + 1.
            var g = ti >= 0 ? CellDesign(ti % 8, Azu.NormalRows + ti / 8) : CellDesign(e.Position.x, e.Position.y);
            var size = wear != null ? wear.rect.size : cell00.sizeDelta;
            // Scale follows the wear cell when there is one, otherwise the grid root, relative to
            // the slot's parent.
            var s1 = ((Transform)(wear != null ? (RectTransform)wear : root)).lossyScale.x / Mathf.Max(0.0001f, el.parent.lossyScale.x);
            if (Mathf.Abs(el.localScale.x - s1) > 0.0001f) el.localScale = new Vector3(s1, s1, 1);
            var piv = wear != null ? new Vector2(0.5f, 0.5f) : cell00.pivot;
            if (el.pivot != piv) el.pivot = piv;
            if (el.sizeDelta != size) el.sizeDelta = size;
            // Free slots sit at cell (0,0)'s world position plus the design offset turned into
            // world space by the grid root; y is negated because design y runs downward.
            var want3 = wear != null ? (Vector3)wear.TransformPoint(wear.rect.center) : cell00.position + root.TransformVector(new Vector3(g.x, -g.y, 0));
            if ((el.position - want3).sqrMagnitude > 0.01f) el.position = want3;
            AzuBind(el);
        }

        /// <summary>
        /// AzuEPI's character page moves out from under the crafting pane;
        /// while one of its screens is open everything else in the pane is
        /// hidden. Its own backdrop panels are hidden, and its slots are
        /// rescanned once a second.
        /// </summary>
        private static void AzuPanels(InventoryGui g)
        {
            // Moves the Azu character page beside the crafting pane, one sibling above it and
            // keeping its world position; the undo moves it back under the pane.
            var page = g.m_crafting.Find("AzuEPI_CharacterPage");
            if (page != null)
            {
                var from = g.m_crafting;
                var index = from.GetSiblingIndex();
                _l.Do(() => page.SetParent(from.parent, true),
                () => { if (page != null && from != null) page.SetParent(from, true); });
                page.SetSiblingIndex(index + 1);
            }
            var screen = false;
            foreach (var n in AzuScreens)
            {
                var sc = g.m_crafting.transform.Find(n);
                if (sc != null && sc.gameObject.activeSelf) { screen = true; break; }
            }
            // Work happens only when the screen state changes: entering records and hides each
            // non-Azu child, and leaving restores each one or destroys the group it added.
            if (screen != _azuScreenShown)
            {
                _azuScreenShown = screen;
                if (screen)
                {
                    foreach (Transform child in g.m_crafting.transform)
                    {
                        // Azu's own objects and the page panel stay visible.
                        if (child.name.StartsWith("AzuEPI_") || child.name == "elrivia-panel") continue;
                        var cg = child.GetComponent<CanvasGroup>();
                        var added = cg == null;
                        if (added) cg = child.gameObject.AddComponent<CanvasGroup>();
                        _underScreen.Add((cg, added, cg.alpha, cg.blocksRaycasts));
                        cg.alpha = 0f;
                        cg.blocksRaycasts = false;
                    }
                }
                else
                {
                    foreach (var (cg, added, alpha, ray) in _underScreen)
                    {
                        if (cg == null) continue;
                        if (added) UnityEngine.Object.Destroy(cg); else (cg.alpha, cg.blocksRaycasts) = (alpha, ray);
                    }
                    _underScreen.Clear();
                }
            }
            // Rescans at most once a second; pressing an icon action or seeing a new quick slot
            // sets _azuScan to 0, which forces the next call to rescan.
            if (Time.unscaledTime < _azuScan) return;
            _azuScan = Time.unscaledTime + 1f;
            _azuSlots.Clear();
            foreach (var e in g.GetComponentsInChildren<InventoryElement>(true))
            {
                if (e.name.StartsWith("AzuEPI_Slot")) _azuSlots.Add(e);
            }
            var inv = Player.m_localPlayer?.GetInventory();
            _azuExtras.Clear();
            _azuQuick.Clear();
            if (inv != null)
            {
                foreach (var e in _azuSlots)
                {
                    var s = Azu.SlotAt(inv, e.Position.x, e.Position.y);
                    if (s.Known && s.Quick) _azuQuick.Add(e);
                    else if (s.Known && Azu.DollSlot(s) == null) _azuExtras.Add(e);
                }
            }
            // Row-major order: (3,1) comes before (0,2).
            Comparison<InventoryElement> byCell = (a, b) => a.Position.y == b.Position.y
                ? a.Position.x.CompareTo(b.Position.x)
                : a.Position.y.CompareTo(b.Position.y);
            _azuExtras.Sort(byCell);
            _azuQuick.Sort(byCell);
            foreach (var tr in g.GetComponentsInChildren<Transform>(true))
            {
                if (Array.IndexOf(AzuScreens, tr.name) >= 0 && tr.gameObject.activeInHierarchy)
                {
                    // Active screens directly under the crafting pane are kept as the last
                    // sibling, so they draw over its other children, and their own background
                    // image is cleared.
                    if (tr.parent == g.m_crafting.transform && tr.GetSiblingIndex() != tr.parent.childCount - 1) tr.SetAsLastSibling();
                    EpicSkin.Skin(tr);
                    var img = tr.parent == g.m_crafting.transform ? tr.GetComponent<Image>() : null;
                    if (img != null && img.color.a > 0f) img.color = Color.clear;
                }
                else if (Array.IndexOf(AzuPanelNames, tr.name) >= 0)
                {
                    var cg = tr.GetComponent<CanvasGroup>();
                    if (cg == null)
                    {
                        cg = tr.gameObject.AddComponent<CanvasGroup>();
                        _azuHidden.Add(cg);
                    }
                    if (cg.alpha != 0f)
                    {
                        cg.alpha = 0f;
                        cg.blocksRaycasts = false;
                        cg.interactable = false;
                    }
                }
            }
        }

        /// <summary>
        /// Puts back what the AzuEPI handling hid: the pane under its screens
        /// and the panels and bar that were given a CanvasGroup.
        /// </summary>
        internal static void AzuRestore()
        {
            // Undoes the screen hiding the same way AzuPanels does, then destroys every
            // CanvasGroup that was added only to hide something.
            if (_azuScreenShown)
            {
                _azuScreenShown = false;
                foreach (var (cg, added, alpha, ray) in _underScreen)
                {
                    if (cg == null) continue;
                    if (added) UnityEngine.Object.Destroy(cg); else (cg.alpha, cg.blocksRaycasts) = (alpha, ray);
                }
                _underScreen.Clear();
            }
            foreach (var cg in _azuHidden)
            {
                if (cg != null) UnityEngine.Object.Destroy(cg);
            }
            _azuHidden.Clear();
        }

        /// <summary>
        /// The legibility pass: text that is not already light is redrawn
        /// through its font's edged twin, and the darkest of it takes the
        /// theme's dim tone. Run on a slow clock and keyed by the text count.
        /// </summary>
        private static void Legible()
        {
            // Runs at most twice a second, over every TMP text under the styled gui, or under the
            // frame's parent when no gui is set.
            if (_frame == null || Time.unscaledTime < _legibleNext) return;
            _legibleNext = Time.unscaledTime + 0.5f;
            var all = _for != null
            ? _for.GetComponentsInChildren<TMP_Text>(true)
            : _frame.parent.GetComponentsInChildren<TMP_Text>(true);
            // A full pass runs only when the text count changes, up or down.
            if (all.Length == _legibleCount) return;
            _legibleCount = all.Length;
            var dim = UI.Theme.C(Plugin.Instance.ThemeData.dim);
            foreach (var tx in all)
            {
                if (tx == null || tx.font == null) continue;
                Color c = ((Graphic)tx).color;
                // Rec. 601 luminance. Example: grey (0.5, 0.5, 0.5) gives 0.5, not above 0.8, so
                // it takes the edged material, and it is also under 0.6, so it is recoloured to
                // dim with its own alpha. Text with alpha under 0.2 is skipped.
                var lum = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
                if (lum > 0.8f || c.a < 0.2f) continue;
                var edged = Fonts.Edged(tx.font);
                // Texts already on the edged material are skipped, so later passes do not record a
                // second undo for them.
                if (edged == null || tx.fontSharedMaterial == edged) continue;
                // The original material and colour are captured for the undo.
                var m0 = tx.fontSharedMaterial;
                var c0 = ((Graphic)tx).color;
                _l.Do(() =>
                {
                    tx.fontSharedMaterial = edged;
                    if (lum < 0.6f) ((Graphic)tx).color = new Color(dim.r, dim.g, dim.b, c0.a);
                }, () =>
                {
                    if (tx != null) { tx.fontSharedMaterial = m0; ((Graphic)tx).color = c0; }
                });
            }
        }

        /// <summary>
        /// Moves the belt cells to their design place and size.
        /// </summary>
        private static void ReplaceBelt()
        {
            // Runs only with the built-in belt rows. Cells from row Start up to, but not
            // including, EqRow move to cell (0,0)'s anchored position plus their CellDesign
            // offset, y negated, and take BeltSlot size; without cell (0,0) nothing moves.
            if (_for == null || !SpecialRows.On) return;
            RectTransform root = null;
            var band = new List<InventoryElement>();
            foreach (Transform slotTransform in _for.m_playerGrid.m_gridRoot)
            {
                var el = slotTransform.GetComponent<InventoryElement>(); if (el == null) continue;
                if (el.Position.x == 0 && el.Position.y == 0) root = (RectTransform)slotTransform;
                else if (el.Position.y >= SpecialRows.Start && el.Position.y < SpecialRows.EqRow) band.Add(el);
            }
            if (root == null) return;
            foreach (var el in band)
            {
                var at = CellDesign(el.Position.x, el.Position.y);
                var node = (RectTransform)el.transform;
                node.anchoredPosition = root.anchoredPosition + new Vector2(at.x, -at.y);
                node.sizeDelta = new Vector2(BeltSlot, BeltSlot);
            }
        }

        /// <summary>
        /// Shows the belt cells inside each row's width and hides the rest, and
        /// all of them while the rows are folded.
        /// </summary>
        private static void HideRowCells()
        {
            // Example: if RowWidth(1) is 4, band 1's cells x 0 to 3 show and x 4 onward hide.
            if (_for == null || !SpecialRows.On) return;
            foreach (Transform tr in _for.m_playerGrid.m_gridRoot)
            {
                var el = tr.GetComponent<InventoryElement>();
                if (el == null || el.Position.y < SpecialRows.Start || el.Position.y >= SpecialRows.EqRow) continue;
                var on = !Folded && el.Position.x < SpecialRows.RowWidth(el.Position.y - SpecialRows.Start);
                if (el.gameObject.activeSelf != on) el.gameObject.SetActive(on);
            }
        }

        /// <summary>
        /// Lays out the edge tabs, the belt's rail and its section labels,
        /// relaying only when the state that shapes them changes.
        /// </summary>
        private static void LayBelts()
        {
            // The legibility pass and the bag tabs are driven from here; each throttles itself.
            Legible();
            TickBagTabs();
            if (_modsTab != null)
            {
                // Only when there is something to show.
                var any = Equipment.ModsCount > 0;
                if (_modsTab.gameObject.activeSelf != any) _modsTab.gameObject.SetActive(any);
                // The mod tab hangs off the plate's left edge, overlapping it by 1px, and follows
                // Lx.
                Kit.At(_modsTab, Lx - Header + 1f, 157, Header, 60f);
                var col = Narrow || _eq == null ? 0 : _eq.OnMods ? 2 : 1;
                if (col != _colLit) { _colLit = col; Tint(_gearTab, col == 1); Tint(_modsTab, col == 2); }
            }
            // Packs the layout's inputs into one int: Start*4 leaves values 1 and 2 for Folded and
            // Narrow, EsBelow is scaled by 1000, and UnderBag adds 1 << 24. A full relayout
            // happens only when this differs from the last key.
            var key = SpecialRows.Start * 4 + (Folded ? 1 : 0) + (Narrow ? 2 : 0) + Mathf.RoundToInt(EsBelow) * 1000 + (UnderBag ? 1 << 24 : 0);
            HideRowCells();   // on every tick, not only on a relayout
            if (_beltLine == null || _beltsLaid == key) return;
            _beltsLaid = key;
            for (var i = 0; i < _beltLabels.Count; i++)
            {
                RectTransform label = _beltLabels[i];
                bool on = (SpecialRows.On || Es.Drives) && !Folded;
                if (label != null && label.gameObject.activeSelf != on) label.gameObject.SetActive(on);
            }
            if (_fold != null)
            {
                _fold.gameObject.SetActive(SpecialRows.On || Es.Drives);
                Tint(_fold, Folded);
            }
            // Anchor for the right-edge stack: with four inventory rows, bottom is 178 + 201 =
            // 379, so the trash sits at 379 and the key tab at 313.
            var bottom = 178f + (InvRows - 1) * 67f;
            _trash?.MoveTo(849, bottom);
            if (_keyTab != null) Kit.At(_keyTab, 849, bottom - 66, Header, 60f);
            if (_gearTab != null) Kit.At(_gearTab, Lx - Header + 1f, 91, Header, 60f);
            // The pouch sits at x 632, 140 above the key tab, but never above y 60.
            if (_frame.Find("KeyPouch") is RectTransform pouch) Kit.At(pouch, 632, Mathf.Max(60f, bottom - 66 - 140), 208, 200);
            // The line is hidden while folded, and while the rows sit under the grid beside the
            // column.
            var show = !Folded && (!BeltRows || !UnderBag);
            if (_beltLine.gameObject.activeSelf != show) _beltLine.gameObject.SetActive(show);
            if (BeltRows)
            {
                if (Strip)
                {
                    // These are frame coordinates, so BeltTop (canvas design space) is shifted up
                    // 32, and the line sits StripGap above the belt.
                    Kit.At(_beltLine, 19, BeltTop - 32 - StripGap, 795, 1);
                }
                else
                {
                    Kit.At(_beltLine, 285, BeltTop - 32 - StripGap, 529, 1);
                }

                ReplaceBelt();
                for (var i = 0; i < _beltLabels.Count; i++)
                {
                    if (_beltLabels[i] == null) continue;
                    if (Strip)
                    {
                        // Each label sits at its band's first cell: 19 plus StripX, matching
                        // CellDesign's -266 from the grid's 285.
                        Kit.At(_beltLabels[i], 19 + StripX(i, 0), BeltTop - 32 + 2, 120, 14);
                    }
                    else
                    {
                        // Band 1's label sits at the belt top over the upper row; bands 0 and 2
                        // sit one label and one row lower, band 2 shifted by MeadsX; all move 4px
                        // down when under the grid.
                        Kit.At(_beltLabels[i], 285 + (i == 2 ? MeadsX : 0), BeltTop - 32 + (i == 1 ? 0 : RowLabel + RowPitch) + 2 + (UnderBag ? 4 : 0), 120, 14);
                    }
                }
            }
            else if (BeltBlocks)
            {
                Kit.At(_beltLine, 285, GridBottom + 16 - 32, 529, 1);
                for (var i = 0; i < _beltLabels.Count; i++)
                {
                    // Labels sit 20px above each block, 157px apart.
                    if (_beltLabels[i] != null) Kit.At(_beltLabels[i], 285 + i * BlockStep, BlockTop - 20 - 32, 127, 14);
                }

            }
            else
            {
                // The column fallback uses fixed spots: a 240px line and labels 90px apart.
                Kit.At(_beltLine, 19, 479, 240, 1);
                for (var i = 0; i < _beltLabels.Count; i++)
                {
                    if (_beltLabels[i] != null) Kit.At(_beltLabels[i], 19 + i * 90, 494, 60, 14);
                }
            }
        }

        /// <summary>
        /// Two labels in the same box: the title aligned left and a note aligned right. The note is
        /// returned so callers can change its text.
        /// </summary>
        private static TextMeshProUGUI SectionLabel(RectTransform frame, string text, string note, float x, float y, float w, ThemeData t)
        {
            var l = (TMP_Text)Kit.Text(frame, "elrivia-label", text, UI.Fonts.Mono, 11, UI.Theme.C(t.mute));
            l.characterSpacing = 8;
            Kit.At(l.rectTransform, x, y, w, 14);
            var n = Kit.Text(frame, "elrivia-label-note", note, UI.Fonts.Mono, 11, UI.Theme.C(t.mute));
            n.characterSpacing = 8; n.alignment = TextAlignmentOptions.TopRight;
            Kit.At(n.rectTransform, x, y, w, 14);
            return n;
        }

        /// <summary>
        /// Width is the label's measured width plus 35 (14 padding, 21 for the icon and gap).
        /// Example: a 50px label gives an 85px button, and the next button starts 91px later. The
        /// icon sits 8px in, and the label at 28 with width w - 28.
        /// </summary>
        private static float Action(RectTransform head, float x, string label, string icon, ThemeData t, System.Action on)
        {
            var (node, fill) = Kit.Box(head, "elrivia-act", UI.Theme.C(t.raised), UI.Theme.C(t.glassLine), 8);
            var text = Kit.Text(node.rectTransform, "T", label, UI.Fonts.Medium, 12.5f, UI.Theme.C(t.dim));
            text.alignment = TextAlignmentOptions.MidlineLeft;
            var w = Kit.W(text) + 14 + 21;     // padding plus the icon block and its gap
            ((Graphic)node).rectTransform.anchorMin = ((Graphic)node).rectTransform.anchorMax = new Vector2(0, 0.5f);
            ((Graphic)node).rectTransform.pivot = new Vector2(0, 0.5f);
            ((Graphic)node).rectTransform.anchoredPosition = new Vector2(x, 0);
            ((Graphic)node).rectTransform.sizeDelta = new Vector2(w, 30);

            var ic = Kit.IconImg(((Graphic)node).rectTransform, icon, UI.Theme.C(t.dim), 16);
            Kit.At(ic.rectTransform, 13 - 5, 7, 16, 16);
            Kit.At(text.rectTransform, 13 - 5 + 16 + 4, 0, w - 13 + 5 - 16 - 4, 30);
            ((Graphic)node).raycastTarget = true;
            var btn = node.gameObject.AddComponent<Button>();
            btn.targetGraphic = fill;
            var cb = btn.colors;
            cb.highlightedColor = new Color(1.3f, 1.3f, 1.35f);
            btn.colors = cb;
            btn.onClick.AddListener(() => on());
            // The Sort button is recognised by its label's start, so its text can be rewritten
            // when the mode cycles.
            if (label.StartsWith("Sort")) _sortText = text;
            _acts.Add((node.rectTransform, text, w));
            return x + w + 6;
        }

        /// <summary>
        /// A 30px square icon button that, at click time, searches all of the gui's buttons
        /// (inactive included) for the one named azuButton and invokes it; a missing button is
        /// logged. Returns x plus 36.
        /// </summary>
        private static float IconAction(RectTransform head, float x, string icon, string title, string text, string azuButton, GameObject tipPrefab, ThemeData t)
        {
            var (node, fill) = Kit.Box(head, "elrivia-azu-" + title, UI.Theme.C(t.raised), UI.Theme.C(t.glassLine), 8);
            var cur = Kit.IconImg(((Graphic)node).rectTransform, icon, UI.Theme.C(t.dim), 16);
            Kit.At(cur.rectTransform, 4 + 2f + 1f, 7, 16, 16);
            ((Graphic)node).rectTransform.anchorMin = ((Graphic)node).rectTransform.anchorMax = new Vector2(0, 0.5f);
            ((Graphic)node).rectTransform.pivot = new Vector2(0, 0.5f);
            ((Graphic)node).rectTransform.anchoredPosition = new Vector2(x, 0);
            ((Graphic)node).rectTransform.sizeDelta = new Vector2(30, 30);
            ((Graphic)node).raycastTarget = true;
            var btn = node.gameObject.AddComponent<Button>();
            btn.targetGraphic = fill;
            var cb = btn.colors;
            cb.highlightedColor = new Color(1.3f, 1.3f, 1.35f);
            btn.colors = cb;
            btn.onClick.AddListener(() =>
            {
                var g = InventoryGui.instance;
                if (g == null) return;
                // Pressing AzuEPI's own button runs its own handler.
                foreach (var b in g.GetComponentsInChildren<Button>(true))
                {
                    if (b.name == azuButton)
                    {
                        // Forces the next AzuPanels call to rescan, so a screen that was just
                        // opened is picked up at once.
                        b.onClick.Invoke(); _azuScan = 0;
                        return;
                    }
                }
                Log.Warn("AzuEPI: no " + azuButton + " (its option may be off)");
            });
            if (tipPrefab != null)
            {
                var tip = node.gameObject.AddComponent<UITooltip>();
                tip.m_tooltipPrefab = tipPrefab;
                tip.Set(title, text, null, default);
            }
            return x + 30 + 6;
        }

        /// <summary>A header readout: icon, label and a right-aligned value.</summary>
        private static RectTransform Chip(Transform head, float right, float w, string label, ThemeData t,
            out TextMeshProUGUI value)
        {
            // Anchored by its right edge, right + 4 in from the header's right. The Armour label
            // gets the game's item icon when ObjectDB has it; any other label, or a missing item,
            // uses the weight icon. value is the right-aligned text that Tick writes into.
            var (node, fill) = Kit.Box(head, label, UI.Theme.C(t.raised), UI.Theme.C(t.glassLine), 8);
            var box = ((Graphic)node).rectTransform;

            box.pivot = new Vector2(1, 0.5f);
            box.anchorMin = box.anchorMax = new Vector2(1, 0.5f);
            box.anchoredPosition = new Vector2(-right - 4, 0);
            box.sizeDelta = new Vector2(w, 30);
            // The armour readout uses the game's own black metal shield icon.
            var kite = label == "Armour"
            ? ObjectDB.instance?.GetItemPrefab("ShieldBlackmetal")?.GetComponent<ItemDrop>()?.m_itemData.GetIcon() : null;
            var icon = kite != null ? Kit.Img(box, "Icon", kite, Color.white, false)
            : Kit.IconImg(box, "weight_icon_32", UI.Theme.C(t.dim), 18f);
            icon.preserveAspect = true;
            Kit.At(icon.rectTransform, 8, 6, 18, 18);

            var l = (TMP_Text)Kit.Text(box, "Label", label, UI.Fonts.Medium, 12.5f, UI.Theme.C(t.dim));
            l.alignment = TextAlignmentOptions.MidlineLeft;
            Kit.Fill(l.rectTransform, 0);
            l.rectTransform.offsetMin = new Vector2(31, 0);

            value = Kit.Text(box, "Value", "", UI.Fonts.Mono, 12.5f, UI.Theme.C(t.text));
            value.alignment = TextAlignmentOptions.MidlineRight;
            Kit.Fill(value.rectTransform, 0);
            value.rectTransform.offsetMax = new Vector2(-10, 0);
            return box;
        }

        /// <summary>Styles the player's or the open container's grid, each cell once.</summary>
        internal static void StyleGrid(InventoryGrid grid)
        {
            // A cell counts as styled once it has the elrivia-fill child that StyleSlot adds;
            // other grids, and calls made before Apply, are ignored.
            if (_t == null || _for == null || (grid != _for.m_playerGrid && grid != ContainerGrid(_for)))
                return;
            var root = grid.m_gridRoot;
            for (var i = 0; i < root.childCount; i++)
            {
                var e = root.GetChild(i).GetComponent<InventoryElement>();
                if (e == null || e.transform.Find("elrivia-fill") != null) continue;
                StyleSlot(e, grid == _for.m_playerGrid);
            }
        }

        /// <summary>
        /// One slot: a rounded well in the theme's colours, a 1px ring, the
        /// corner labels restyled and the durability bar along its floor.
        /// </summary>
        private static void StyleSlot(InventoryElement e, bool player)
        {
            // Adds the dim, lock, fill and star overlays, rounds the vanilla state images,
            // restyles the corner labels and durability bar and, for player cells, moves each cell
            // to its design place. Tick later toggles the lock, dim and star per cell.
            var t = _t;
            var el = (RectTransform)e.transform;

            var dim = Kit.Panel(el, "elrivia-dim", new Color(0, 0, 0, 0.38f), 10);
            Kit.Fill(dim.rectTransform, 0); dim.enabled = false; dim.raycastTarget = false;   // shown over locked slots

            // The lock mark, top-right corner; shown by Tick.
            var stroke = Kit.Img(el, "elrivia-lock", Kit.Icon("lock"), UI.Theme.C(t.dim), false);
            stroke.rectTransform.pivot = new Vector2(1, 1);
            stroke.rectTransform.anchorMin = stroke.rectTransform.anchorMax = new Vector2(1, 1);
            stroke.rectTransform.anchoredPosition = new Vector2(-4, -4);
            stroke.rectTransform.sizeDelta = new Vector2(12, 12);
            stroke.enabled = false; stroke.raycastTarget = false;
            if (player)
            {
                var p = CellDesign(e.Position.x, e.Position.y);
                // Shifts the cell from the uniform-pitch spot the grid gave it to its CellDesign
                // spot: row 2 sits at 134 in the grid's layout and at 154 in the design, so it
                // moves 20px down.
                el.anchoredPosition += new Vector2(p.x - e.Position.x * Pitch, -(p.y - e.Position.y * Pitch));
                // Hidden from the start: the EqRow, and belt cells that are folded or beyond their
                // row's width.
                if (SpecialRows.On && (e.Position.y == SpecialRows.EqRow || e.Position.y >= SpecialRows.Start && e.Position.y < SpecialRows.EqRow && (Folded || e.Position.x >= SpecialRows.RowWidth(e.Position.y - SpecialRows.Start)))) { e.gameObject.SetActive(false); }
            }
            var special = player && SpecialRows.On && e.Position.y >= SpecialRows.Start && e.Position.y < SpecialRows.EqRow;
            // Belt cells take BeltSlot; every other cell, container cells included, is 60px.
            el.sizeDelta = special ? new Vector2(BeltSlot, BeltSlot) : new Vector2(60, 60);

            var outline = e.GetComponent<Image>();
            outline.sprite = Kit.Rounded(10); outline.type = Image.Type.Sliced;
            outline.color = UI.Theme.C(t.glassLine);    // the ring; the fill sits 1px inside it

            var fill = Kit.Panel(el, "elrivia-fill", UI.Theme.C(t.raised), 9);
            Kit.Fill(fill.rectTransform, 1);
            // The fill goes first in sibling order, so the icon, labels and state images draw over
            // it; its 1px inset lets the outline show as a ring.
            fill.transform.SetSiblingIndex(0);
            // The design's slot has no focus ring.
            if (e.m_dropFocus != null) e.m_dropFocus.enabled = false;

            // Vanilla's state images, kept and only corner-rounded.
            Round(e.m_equiped, new Color(0.13f, 0.84f, 0.49f, 0.12f));
            Round(e.m_queued, new Color(0.95f, 0.44f, 0.23f, 0.45f));
            if (e.m_selected != null)
            {
                Round(e.m_selected.GetComponent<Image>(), UI.Theme.C(t.accent));
                // The selection frame reaches 3px beyond the cell.
                Kit.Fill((RectTransform)e.m_selected.transform, -3);
            }

            // The icon is inset 12px on each side, leaving 36px in a 60px cell.
            Kit.Fill((RectTransform)e.m_icon.transform, 12);
            e.m_icon.preserveAspect = true;  // tall art is not squashed to the cell
            Label(e.m_amount, UI.Fonts.Mono, 11, UI.Theme.C(t.text), TextAlignmentOptions.BottomRight,
            new Vector2(1, 0), new Vector2(-7, 6), new Vector2(50, 16));
            var bind = el.Find("binding")?.GetComponent<TMP_Text>();
            if (bind != null) Label(bind, UI.Fonts.Mono, 10, UI.Theme.C(t.mute), TextAlignmentOptions.TopLeft,
            new Vector2(0, 1), new Vector2(7, -5), new Vector2(16, 14));
            Label(e.m_quality, UI.Fonts.Mono, 10, UI.Theme.C(t.stamina), TextAlignmentOptions.TopRight,
            new Vector2(1, 1), new Vector2(-7, -5), new Vector2(16, 14));

            var star = Kit.Img(el, "elrivia-star", Kit.Star(), UI.Theme.C(t.stamina), false);
            ((Graphic)star).rectTransform.pivot = new Vector2(1, 1);
            ((Graphic)star).rectTransform.anchorMin = ((Graphic)star).rectTransform.anchorMax = new Vector2(1, 1);
            ((Graphic)star).rectTransform.anchoredPosition = new Vector2(-18, -7);
            ((Graphic)star).rectTransform.sizeDelta = new Vector2(9, 9);
            star.enabled = false;

            // The food marker is hidden.
            if (e.m_food != null) ((Transform)((Graphic)e.m_food).rectTransform).localScale = Vector3.zero;

            // The durability gauge sits along the cell's floor.
            var bar = (RectTransform)e.m_durability.transform;
            bar.anchorMin = new Vector2(0, 0);
            bar.anchorMax = new Vector2(1, 0);
            bar.pivot = new Vector2(0.5f, 0);
            bar.offsetMin = new Vector2(6, 4);
            // The gauge runs 6px in from each side and from y 4 to 7, a 3px bar.
            bar.offsetMax = new Vector2(-6, 7);
            var back = bar.GetComponent<Image>();
            back.sprite = Kit.Rounded(2); back.type = Image.Type.Sliced;
            back.color = new Color(1, 1, 1, 0.10f);
            var bfill = e.m_durability.m_bar.GetComponent<Image>();
            bfill.sprite = Kit.Rounded(2); bfill.type = Image.Type.Sliced;
            bfill.color = UI.Theme.C(t.accent);
            // GuiBar keeps the colour it was given as its base and multiplies
            // by it on every fill change, which is how the bar shows worn.
            BarColor(e.m_durability) = UI.Theme.C(t.accent);
            // 48 is the 60px cell less the 6px inset on each side.
            e.m_durability.SetWidth(48);
        }

        /// <summary>Swaps a vanilla state image's square art for rounded art, keeping its
        /// colours; Type.Sliced so it stretches with a resizable slot.</summary>
        private static void Round(Image i, Color c)
        {
            if (i == null) return;
            i.sprite = Kit.Rounded(10);
            i.type = Image.Type.Sliced;
            i.color = c;
        }

        /// <summary>One of vanilla's corner labels, restyled and pinned to a corner.</summary>
        private static void Label(TMP_Text x, TMP_FontAsset font, float size, Color c,
        TextAlignmentOptions align, Vector2 corner, Vector2 offset, Vector2 box)
        {
            // Also turns off auto sizing, which AzuBind reads to tell a label that is already
            // styled.
            if (x == null) return;
            if (font != null) x.font = font;
            x.fontSize = size;
            x.color = c;
            x.alignment = align;
            x.enableAutoSizing = false;
            var rt = x.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = corner;
            rt.anchoredPosition = offset;
            rt.sizeDelta = box;
        }


        /// <summary>
        /// Refreshes the page: cells, locks, counts, tabs, layouts, weight and stats. Most of it
        /// runs only while the inventory is visible and a local player exists.
        /// </summary>
        internal static void Tick()
        {
            // While the inventory is hidden, the equipment idles and the trash is still placed
            // against the grid.
            if (_for != null && _eq != null && !InventoryGui.IsVisible())
            {
                _eq.Idle();
                _trash?.Place(_for.m_playerGrid);
            }
            // Azu's quick bar is hidden only while the built-in belt rows are off.
            if (!SpecialRows.On) AzuQuickBar();
            if (_for == null || _frame == null || !InventoryGui.IsVisible()) return;
            var player = Player.m_localPlayer; if (player == null) return;
            ChestPanel.Tick();
            _eq?.Tick(player);
            if (_for != null && _t != null) PaintTabs(_for, _t);
            _trash?.Place(_for.m_playerGrid);
            _trash?.TickDelete();
            var inv = player.GetInventory();

            // u counts used slots, locked the locked ones and sl every inventory-row slot; origin
            // becomes cell (0,0)'s anchored position for the mod cells.
            int u = 0, locked = 0, sl = 0; Vector2 origin = default;
            var strip = !SpecialRows.On;     // the other mods' rows only apply without the built-in ones
            RectTransform palette = null;
            // With Es active, its panels and places are rebuilt first, and cell (0,0) gives the
            // origin for its belt cells.
            if (strip && Es.Drives)
            {
                EsPanels(_for);
                foreach (Transform slotTransform in _for.m_playerGrid.m_gridRoot)
                {
                    var el = slotTransform.GetComponent<InventoryElement>();
                    if (el != null && el.Position.x == 0 && el.Position.y == 0)
                    {
                        palette = (RectTransform)slotTransform;
                        origin = palette.anchoredPosition;
                        break;
                    }
                }
            }
            if (Es.Drives)
            {
                // Meads are placed relative to cell (0,0), and only shown while the belt is not
                // folded.
                _eq?.TickMeads(player, palette, origin, BeltSlot, !Folded);
            }
            else if (strip)
            {
                AzuPanels(_for);
                foreach (Transform slotTransform in _for.m_playerGrid.m_gridRoot)
                {
                    var el = slotTransform.GetComponent<InventoryElement>();
                    if (el != null && el.Position.x == 0 && el.Position.y == 0)
                    {
                        origin = ((RectTransform)slotTransform).anchoredPosition;
                        break;
                    }
                }
            }
            foreach (Transform slotTransform in _for.m_playerGrid.m_gridRoot)
            {
                var el = slotTransform.GetComponent<InventoryElement>();
                var lock_ = slotTransform.Find("elrivia-lock")?.GetComponent<Image>();
                // Cells without a lock mark were not styled by StyleSlot; in strip mode those at
                // or past row Start are Es or Azu cells, so they are placed and then skipped.
                if (el != null && strip && el.Position.y >= SpecialRows.Start && lock_ == null)
                {
                    if (Es.Drives) EsCell(slotTransform, el, inv, origin);
                    else AzuCell(slotTransform, el, inv, origin);
                    continue;
                }

                if (el == null || lock_ == null) continue;
                var wantLock = InvActions.Locked(el.Position.x, el.Position.y);
                // Locks are keyed by y*128 + x, so cell (3,2) is 259; with the built-in rows on,
                // this check is bypassed.
                var isLocked = !strip || InvActions.Locks.Contains(el.Position.y * 128 + el.Position.x);
                if (strip)
                {
                    // AzuEPI's favourite border gets the rounded ring.
                    var fav0 = el.m_queued != null && el.m_queued.transform.childCount > 0
                    ? el.m_queued.transform.Find("AzuEPIFavoritingBorder")?.GetComponent<Image>() : null;
                    if (fav0 != null && fav0.sprite != Kit.Ring(10)) { fav0.sprite = Kit.Ring(10); fav0.type = Image.Type.Sliced; }
                }

                // The lock mark and the dim overlay toggle together, and only when the state
                // changes.
                wantLock = wantLock && isLocked;
                if (lock_.enabled != wantLock)
                {
                    lock_.enabled = wantLock;
                    if (slotTransform.Find("elrivia-dim")?.GetComponent<Image>() is Image d) d.enabled = wantLock;
                }

                var star = slotTransform.Find("elrivia-star")?.GetComponent<Image>();
                if (star != null)
                {
                    // The star shows when the quality text is not empty and not 1.
                    var want = el.m_quality != null && el.m_quality.isActiveAndEnabled
                    && el.m_quality.text.Length > 0 && el.m_quality.text != "1";
                    if (star.enabled != want) star.enabled = want;
                }

                if (strip && el.Position.y >= SpecialRows.Start)
                {
                    if (Es.Drives) EsCell(slotTransform, el, inv, origin);
                    else AzuCell(slotTransform, el, inv, origin);
                }

                // The counts cover the inventory rows only.
                if (el.Position.y >= 1 && el.Position.y < SpecialRows.Start)
                {
                    // Only rows 1 to Start-1 are counted.
                    sl++;
                    if (wantLock) locked++;
                    if (inv.GetItemAt(el.Position.x, el.Position.y) != null) u++;
                }
            }

            // AzuEPI's slots are not in the grid, so they are placed here.
            if (strip)
            {
                RectTransform root = null;
                foreach (Transform c in _for.m_playerGrid.m_gridRoot)
                {
                    var e = c.GetComponent<InventoryElement>();
                    if (e != null && e.Position.x == 0 && e.Position.y == 0) { root = (RectTransform)c; break; }
                }

                if (root != null) foreach (var e in _azuSlots)
                    {
                        if (e != null) AzuSlotCell(e, inv, root, _for.m_playerGrid.m_gridRoot);
                    }
            }

            // Example: 32 SLOTS · USED 20 · LOCKED 3.
            var counts = $"{sl} SLOTS · USED {u} · LOCKED {locked}";
            if (_invLabel != null && counts != _countsShown) { _countsShown = counts; _invLabel.text = counts; }

            // The narrow and belt layouts run after the cells, so both see this tick's state.
            LayNarrow();
            LayBelts();
            var w = Mathf.RoundToInt(player.GetInventory().GetTotalWeight());
            var max = Mathf.RoundToInt(player.GetMaxCarryWeight());
            if (_weight != null && (w != _wShown || max != _wMaxShown))
            {
                _wShown = w; _wMaxShown = max;
                _weight.text = $"{w}/{max}";
                // Example: 270 of 300 gives 0.9, a 90% fill in ember; 300 of 300 gives 1 and
                // health red; a maximum of 0 leaves the bar empty.
                var r = max > 0 ? Mathf.Clamp01(w / (float)max) : 0f;
                _weightFill.rectTransform.anchorMax = new Vector2(r, 1f);
                // Full: health red; nearly full: ember.
                _weightFill.color = UI.Theme.C(r > 0.999f ? _t.health : r > 0.85f ? _t.ember : _t.stamina);
            }

            // The stats card shows only while the column is open on its stats page and the belt is
            // not in its column fallback.
            _stats?.Place(!BeltColumns && !Narrow && _eq != null && _eq.OnStats, 111);
            _stats?.Tick(player, _eq != null ? _eq.Block : 0f);
        }

        /// <summary>
        /// The design's x anchors sit against a 1030px left edge; on wider
        /// canvases the right-hand panels move right with it.
        /// </summary>
        internal static float RightLeft
        {
            // Example: a 1920px wide canvas gives 1920 - 830 = 1090, so Layout shifts the right
            // panels 60px right; any canvas up to 1860 wide gives 1030 and no shift.
            get
            {
                var c = Root.Canvas; if (c == null) return 1030f;
                var rt = (RectTransform)c.transform;
                return Mathf.Max(1030f, rt.rect.width - 160 - 670);
            }
        }

        /// <summary>
        /// Runs only while the inventory shows and a root canvas exists. The grid is placed before
        /// the frame; the crafting pane goes to (1044, 204) and the info panel to (1080, 39), each
        /// plus the RightLeft offset.
        /// </summary>
        internal static void Layout()
        {
            if (_for == null || !InventoryGui.IsVisible() || Root.Canvas == null) return;
            PlaceGrid();
            PlaceFrame();
            var over = _for.m_container != null && _for.m_container.gameObject.activeInHierarchy;
            var o = RightLeft - 1030;
            Place(_for.m_crafting, 1044 + o, 204);
            ChestPanel.Layout();
            // While a container is open the crafting pane is hidden and takes no input.
            if (_craftFade != null) { _craftFade.alpha = over ? 0f : 1f; _craftFade.blocksRaycasts = !over; _craftFade.interactable = !over; }

            Place(_for.m_info, 1080 + o, 39);
        }

        private static void PlaceGrid()
        {
            foreach (Transform t in _for.m_playerGrid.m_gridRoot)
            {
                var e = t.GetComponent<InventoryElement>();
                if (e == null || e.Position.x != 0 || e.Position.y != 0) continue;
                var canvas = (RectTransform)Root.Canvas.transform;
                // Canvas-local point for design (445 - Lx, 123) measured from the canvas's
                // top-left. With the frame at (160 - Lx, 32), this puts cell (0,0) at (285, 91)
                // inside the frame, where the section labels and belt x values start.
                var want = canvas.TransformPoint(new Vector3(445 - Lx - canvas.rect.width / 2, canvas.rect.height / 2 - 123, 0));
                ((RectTransform)t).GetWorldCorners(_c);
                // Moves the whole player panel by the gap between that point and the cell's
                // top-left world corner.
                _for.m_player.position += want - _c[1];   // moves the panel so its first cell lands there
                return;
            }
        }

        /// <summary>
        /// Sizes, scales and places the page frame in canvas space.
        /// </summary>
        private static void PlaceFrame()
        {
            if (_frame == null) return;
            var canvasPos = (RectTransform)Root.Canvas.transform; var rt = _frame;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f); _frame.pivot = new Vector2(0, 1);
            _frame.sizeDelta = new Vector2(850, FrameH);
            if (_fold != null) Kit.At(_fold, 754, FrameH - 1, 60, Header);
            // Matches the canvas's world scale whatever the parent's scale is.
            var s = canvasPos.lossyScale.x / _frame.parent.lossyScale.x;
            if (Mathf.Abs(_frame.localScale.x - s) > 0.0001f) _frame.localScale = new Vector3(s, s, 1);

            // The top-left pivot goes to design (160 - Lx, 32), measured from the canvas's
            // top-left.
            _frame.position = canvasPos.TransformPoint(new Vector3(160 - Lx - canvasPos.rect.width / 2, canvasPos.rect.height / 2 - 32, 0));
        }

        private static void Place(RectTransform rt, float x, float y)
        {
            if (rt == null) return;
            var canvasPos = (RectTransform)Root.Canvas.transform;
            // Design (x, y) from the canvas's top-left, converted to the canvas's centred local
            // space.
            var want = canvasPos.TransformPoint(new Vector3(x - canvasPos.rect.width / 2, canvasPos.rect.height / 2 - y, 0));
            rt.GetWorldCorners(_c);
            rt.position += want - _c[1];  // by its top-left corner, whatever the pivot
        }



        /// <summary>Puts the screen back the way it was.</summary>
        internal static void Restore()
        {
            // Puts back the grid spacing and panel positions, re-enables the hidden vanilla
            // graphics, runs the ledger's undo, destroys what was built, and clears every cache
            // and reference.
            var g = _for;
            if (g != null)
            {
                var grid = g.m_playerGrid;
                if (grid != null)
                {
                    grid.m_elementSpace = _spaceWas;
                    GridW(grid) = 0;
                }
                var cgrid = ContainerGrid(g);
                // _chestSpaceWas stays 0 when no container grid was seen, and then the container
                // grid is left as it is.
                if (cgrid != null && _chestSpaceWas > 0)
                {
                    cgrid.m_elementSpace = _chestSpaceWas;
                    GridW(cgrid) = 0;
                }
                if (g.m_player != null) g.m_player.anchoredPosition = _posWas;
                if (g.m_crafting != null) g.m_crafting.anchoredPosition = _craftWas;
                if (g.m_info != null) g.m_info.anchoredPosition = _infoWas;
            }
            // Vanilla graphics come back first, then the ledger reverses its recorded changes,
            // then the created objects are destroyed.
            foreach (var gx in _off) if (gx != null) gx.enabled = true;
            _l.Undo();
            foreach (var o in _ours) if (o != null) UnityEngine.Object.Destroy(o);
            // Tab and badge state are cleared, so a later Apply repaints all of them.
            ChestPanel.Restore(); _eq?.Destroy(); _eq = null; _tabs.Clear(); _tabOn = null;
            _badge = null; _badgeShown = -1;
            _trash?.Destroy(); _trash = null;
            _stats?.Destroy(); _stats = null;
            _off.Clear(); _ours.Clear();
            _frame = null; _beltLine = null; _fold = null;
            // Cache keys return to -1, so the first Tick after a new Apply relays everything.
            _keyTab = null; _gearTab = null; _modsTab = null; _colLit = -1; _bagTabs.Clear(); _bagFor.Clear(); _bagLit.Clear(); _bagsAt = 0; _foldText = null; _legibleCount = -1; _headLine = null; _head = null; _panel = null; _narrowLaid = -1; _acts.Clear();
            _beltLabels.Clear();
            // _for is cleared last; Tick, Layout and StyleGrid check it before doing anything.
            _for = null; _weight = null; _armor = null; _weightFill = null;
        }
    }
}
