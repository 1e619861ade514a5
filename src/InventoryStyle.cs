/*
 * Turns the game's inventory screen into a themed layout: a character window, a bag panel with a
 * header of action buttons, side tabs along the bag's right edge, a single row of tabs over the
 * info panel, and restyled grid cells. Apply builds everything once for an InventoryGui and
 * records how to undo it: most changes go through the ledger `_l`, and the `_off` and `_ours`
 * lists hold the rest, so Restore can put the game's UI back and reset the static state. Once
 * built, Layout runs each frame to fade the screen and move the game's panels and the frame into
 * place on the root canvas. Tick refreshes lock icons, slot counts, weight, the lit tab and the
 * cells other mods add, then calls LayBelts to place the side tabs and belt labels. StyleGrid
 * restyles cells as grids produce them, and most sizes follow from Slot, Gap and Pitch, which
 * change with Cfg.Compact.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using PriteVel;

namespace PriteVel
{
    internal static class InventoryStyle
    {
        /// <summary>
        /// Reference to the grid's private width field. Apply writes 0 to it right after changing
        /// the element spacing, and Restore does the same after putting the spacing back.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGrid, int> GridW =
            AccessTools.FieldRefAccess<InventoryGrid, int>("m_width");

        /// <summary>
        /// Reference to the private container grid of InventoryGui. It is used to respace the chest
        /// grid and to decide which grids StyleGrid restyles.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> ContainerGrid =
            AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");

        /// <summary>
        /// Reference to a GuiBar's private original colour. StyleSlot swaps it for the accent
        /// colour through the ledger, and the undo puts the saved colour back.
        /// </summary>
        private static readonly AccessTools.FieldRef<GuiBar, Color> BarColor =
            AccessTools.FieldRefAccess<GuiBar, Color>("m_originalColor");

        /// <summary>
        /// Records each reversible change as an apply/undo pair (Do), or through helpers such as
        /// Own, Off, Hide, Rect and Img. Restore calls Undo on it, so changes made anywhere else
        /// need their own bookkeeping.
        /// </summary>
        private static readonly Ledger _l = new Ledger();
        /// <summary>
        /// Graphics that Apply turned off under the player panel. Restore turns each one back on
        /// and clears the list. Only graphics that were enabled at the time are added, so Restore
        /// never enables one the game had off.
        /// </summary>
        private static readonly List<Graphic> _off = new List<Graphic>();
        /// <summary>
        /// Objects Apply creates for Restore to destroy. The frame is added here, so everything
        /// built under it goes with it.
        /// </summary>
        private static readonly List<GameObject> _ours = new List<GameObject>();

        /// <summary>
        /// Sizes in frame units. Positions passed to Kit.At grow downward: the header sits at y 0
        /// and its rule at y Header. UbSlot is the full slot size, and UbPitch is that slot plus
        /// the 7-unit gap.
        /// </summary>
        private const float Header = 52;
        private const float BagLift = 30;
        private const float UbSlot = 60;
        private const float UbPitch = 67;
        private const float UbLabel = 30;
        private const float StripPitch = 64;
        private const float StripGap = 15;
        private const float BeltLabel = 30;
        private const float BlockStep = 157;
        private const bool Folded = false;
        private const bool Narrow = false;
        private const float PovLabel = 24;
        private const float StatsTop = 505;
        private const float StatsTabTop = 143;
        private const float MinDx = -16;
        private const float MinDy = 56;
        private const float MinGridDx = 30;
        /// <summary>
        /// CharW is the character panel's width. BagX is where the bag panel starts to its right,
        /// leaving a 16-unit gutter, and it is also how far BagSlide shifts everything left when
        /// the character window is hidden.
        /// </summary>
        private const float CharW = 280;
        private const float BagX = 296;

        /// <summary>
        /// Saved spacing of the chest grid. Restore only writes it back when it is above 0, which
        /// means Apply found a chest grid and saved it.
        /// </summary>
        private static float _chestSpaceWas;
        /// <summary>
        /// Group on the game's crafting panel. Layout drives its alpha and its raycast blocking so
        /// it can hide the panel while something covers it.
        /// </summary>
        private static CanvasGroup _craftFade;
        /// <summary>
        /// Group on the inventory root. Layout moves its alpha toward 1 while the inventory is open
        /// and toward 0 once it closes, so the screen fades both ways.
        /// </summary>
        private static CanvasGroup _fade;
        private static ThemeData _t;
        /// <summary>
        /// The InventoryGui currently styled. Apply calls Restore first when it is given the same
        /// instance again, so styling never stacks.
        /// </summary>
        private static InventoryGui _for;
        /// <summary>
        /// Values the game had before Apply changed them. Restore writes them back.
        /// </summary>
        private static float _spaceWas;
        private static Vector2 _posWas;
        private static Vector2 _craftWas;
        private static Vector2 _infoWas;

        /// <summary>
        /// Values last written to the UI. -1 means nothing has been shown yet, so the first Tick or
        /// PaintTabs always writes.
        /// </summary>
        private static int _rowsShown = -1;
        private static int _armorShown = -1;
        private static int _wShown = -1;
        private static int _wMaxShown = -1;
        /// <summary>
        /// Name and caption of each info tab, in the order MinimalTabs lays them out. The list is
        /// rebuilt on every Apply.
        /// </summary>
        internal static readonly List<(string Name, string Title)> TabNames = new List<(string, string)>();
        private static int _badgeShown = -1;
        /// <summary>
        /// When set, Layout fades out the crafting panel and stops it from taking input.
        /// </summary>
        internal static bool HideCrafting;
        /// <summary>
        /// _charShown is whether the character window is showing now. _wasOpen lets Layout catch
        /// the frame on which the inventory opens. _viaKey marks an inventory that the Character
        /// key opened, so a second press closes it.
        /// </summary>
        private static bool _charShown;
        private static bool _wasOpen;
        private static bool _viaKey;
        private static Image _charBtn;
        /// <summary>The header's Character button, which shows or hides the character window
        /// (GearRow hides it while the gear sits in the row below the inventory).</summary>
        internal static RectTransform GearTab => _charBtn != null ? _charBtn.rectTransform : null;
        /// <summary>
        /// Read by KeepOpen to decide whether Tab reveals the hidden bag instead of closing the
        /// inventory.
        /// </summary>
        internal static bool TabDown;
        private static TextMeshProUGUI _armor;
        private static TextMeshProUGUI _weight;
        private static Equipment _eq;
        private static Trash _trash;
        private static UnityEngine.UI.Image _weightFill;
        /// <summary>
        /// Info tabs by name, with their underline tile and fill, for PaintTabs to colour the lit
        /// one.
        /// </summary>
        private static readonly List<(string Name, UnityEngine.UI.Image Tab, UnityEngine.UI.Image Fill)> _tabs = new List<(string, UnityEngine.UI.Image, UnityEngine.UI.Image)>();
        /// <summary>
        /// X position just past the last info tab plus its gap. StyleInfo places the Settings word
        /// from here.
        /// </summary>
        private static float _minTabsEnd;
        private static TextMeshProUGUI _badge;
        /// <summary>
        /// Name of the tab PaintTabs last lit. Setting it to null forces a repaint on the next
        /// call.
        /// </summary>
        private static string _tabOn;
        private static readonly List<RectTransform> _beltLabels = new List<RectTransform>();
        /// <summary>
        /// Key of the last layout LayBelts applied. -1 forces a full layout on the next call.
        /// </summary>
        private static int _beltsLaid = -1;
        /// <summary>
        /// Header action buttons: cell, text and width. Apply reads the last entry to find the
        /// Character button it just added.
        /// </summary>
        private static readonly List<(RectTransform Cell, TextMeshProUGUI Text, float Width)> _acts = new List<(RectTransform, TextMeshProUGUI, float)>();
        private static TextMeshProUGUI _sortText;
        private static UITooltip _sortTip;
        private static GameObject _tipPrefab;
        /// <summary>
        /// Earliest time TickModButtons may run again, which limits it to five passes a second.
        /// </summary>
        private static float _litAt;
        /// <summary>
        /// Parallel lists with one entry per bag side tab: the tab, the worn item it stands for,
        /// and its last tint (-1 unknown, 0 closed, 1 open). Tabs are added but never removed, and
        /// spare tabs are hidden.
        /// </summary>
        private static readonly List<RectTransform> _bagTabs = new List<RectTransform>();
        private static readonly List<ItemDrop.ItemData> _bagFor = new List<ItemDrop.ItemData>();
        private static readonly List<ItemDrop.ItemData> _worn = new List<ItemDrop.ItemData>();
        private static readonly List<int> _bagLit = new List<int>();
        private static UnityEngine.RectTransform _beltLine;
        private static UnityEngine.RectTransform _panel;
        private static UnityEngine.RectTransform _head;
        private static UnityEngine.RectTransform _headLine;
        private static RectTransform _keyTab;
        private static RectTransform _fwTab;
        private static RectTransform _modsTab;
        private static RectTransform _rowsTab;
        private static bool _fwLit;
        private static bool _modsLit;
        private static bool _rowsLit;
        /// <summary>
        /// Earliest time TickBagTabs may run again, which limits it to four passes a second.
        /// </summary>
        private static float _bagsAt;
        /// <summary>
        /// The line and diamond drawn from an open bag's tab to the chest panel. It is rebuilt
        /// whenever a different tab becomes the open one.
        /// </summary>
        private static RectTransform _link;
        private static RectTransform _linkLine;
        private static RectTransform _linkDot;
        private static RectTransform _povPurse;
        private static readonly Dictionary<string, RectTransform> _povSpots = new Dictionary<string, RectTransform>();
        private static RectTransform _povPurseSpot;
        private static readonly RectTransform[] _povTabs = new RectTransform[2];
        private static readonly RectTransform[] _povPops = new RectTransform[2];
        /// <summary>
        /// Two popups with four cells each, for the quiver and utility tabs.
        /// </summary>
        private static readonly RectTransform[][] _povPopCells = new RectTransform[2][];
        /// <summary>
        /// Cells PovCell hands out, keyed by row × 8 + column, with the time each one was last
        /// asked for. PovCellsTidy hides any that go unused for too long.
        /// </summary>
        private static readonly Dictionary<int, RectTransform> _povCells = new Dictionary<int, RectTransform>();
        private static readonly Dictionary<int, float> _povCellAt = new Dictionary<int, float>();
        /// <summary>
        /// Scratch buffer for the four world corners BagLink reads.
        /// </summary>
        private static readonly UnityEngine.Vector3[] _lc = new UnityEngine.Vector3[4];
        private static StatsCard _stats;
        /// <summary>
        /// Extra height below the character window, set by EsPanels. It feeds CharBottom,
        /// LeftBottom and the layout key in LayBelts.
        /// </summary>
        private static float EsBelow;
        private static CanvasGroup _azuBar;
        private static float _azuScan;
        /// <summary>
        /// CanvasGroups this code added only to hide something. AzuRestore destroys them, which
        /// brings the hidden objects back.
        /// </summary>
        private static readonly List<CanvasGroup> _azuHidden = new List<CanvasGroup>();
        /// <summary>
        /// Crafting children hidden while an Azu screen is up, with their group, whether the group
        /// was added here, and their old alpha and raycast setting, so each can be put back
        /// exactly.
        /// </summary>
        private static readonly List<(CanvasGroup G, bool Added, float Alpha, bool Blocks)> _underScreen = new List<(CanvasGroup, bool, float, bool)>();
        private static bool _azuScreenShown;
        /// <summary>
        /// Earliest time Legible may rescan the text, which limits it to two scans a second.
        /// </summary>
        private static float _legibleNext;
        private static RectTransform _frame;
        private static TextMeshProUGUI _invLabel;
        private static string _countsShown;
        private static int _legibleCount = -1;
        /// <summary>
        /// Starts well in the past so the first Sort click can never count as a second click inside
        /// the 2-second window.
        /// </summary>
        private static float _lastSort = -9;
        private static readonly List<UnityEngine.RectTransform> _icons = new List<UnityEngine.RectTransform>();
        private static readonly List<(UnityEngine.RectTransform Cell, UnityEngine.UI.Image Bkg, UnityEngine.UI.Image Icon, Look.HeadButton Def)> _modBtns = new List<(UnityEngine.RectTransform, UnityEngine.UI.Image, UnityEngine.UI.Image, Look.HeadButton)>();
        /// <summary>Where the mods' header buttons start: after the last action or AzuEPI icon.</summary>
        private static float _modX;
        /// <summary>
        /// Scratch buffer for the world corners read by the placement methods.
        /// </summary>
        private static readonly UnityEngine.Vector3[] _c = new UnityEngine.Vector3[4];
        /// <summary>
        /// _bagShown is the bag visibility Layout wants. _bagApplied is what ShowBag last applied.
        /// Both start true, so the first ShowBag(true) does nothing.
        /// </summary>
        private static bool _bagShown = true;
        /// <summary>
        /// CanvasGroups ShowBag added to siblings. Restore destroys them.
        /// </summary>
        private static readonly List<CanvasGroup> _bagGroups = new List<CanvasGroup>();
        private static bool _bagApplied = true;
        private static RectTransform _charPanel;
        private static RectTransform _bagPanel;
        private static RectTransform _bounds;
        private static RectTransform _charGroup, _charBounds;
        private static TextMeshProUGUI _charTitle;
        private static GameObject _charLine;
        /// <summary>
        /// For EsCell: _esPlace maps a slot id to a fixed (row, column) on the equipment panel, and
        /// _esMods maps the id of each other slot to its order among them.
        /// </summary>
        private static readonly Dictionary<string, (int R, int C)> _esPlace = new Dictionary<string, (int, int)>();
        private static readonly Dictionary<string, int> _esMods = new Dictionary<string, int>();
        /// <summary>
        /// Objects found by these names are faded out by AzuPanels. The screen names mark panels
        /// that, while active, cause the rest of the crafting panel to be hidden.
        /// </summary>
        private static readonly string[] AzuPanelNames = { "AzuEPI_PlayerBkg", "AzuEPI_PlayerPreview", "AzuEPI_CharacterName", "AzuEPI_CharacterPageBkg", "AzuEPI_ToggleButtonsGlg", "AzuEPI_DropAllButton" };
        private static readonly string[] AzuScreens = { "AzuEPI_VanityPanel", "AzuEPI_StatsPanel", "AzuEPI_LoadoutPanel", "AzuEPI_LoadoutsRootPanel" };
        /// <summary>
        /// Azu-named slot elements from the last scan. The extra and quick lists are sorted by row,
        /// then by column.
        /// </summary>
        private static readonly List<InventoryElement> _azuSlots = new List<InventoryElement>();
        private static readonly List<InventoryElement> _azuExtras = new List<InventoryElement>();
        private static readonly List<InventoryElement> _azuQuick = new List<InventoryElement>();

        /// <summary>
        /// Row and column cursor. EsPanels starts it at row 1, column 0 and derives EsBelow from
        /// it, and NextEsPlace advances it.
        /// </summary>
        private struct EsCursor
        {
            public int col;
            public int row;
        }

        /// <summary>
        /// Compact mode uses 50-unit slots with a 6-unit gap, so Pitch is 56. Otherwise slots are
        /// 60 with a 7-unit gap, so Pitch is 67.
        /// </summary>
        private static float Slot { get { return Cfg.Compact ? 50 : UbSlot; } }
        private static float Gap { get { return Cfg.Compact ? 6f : 7f; } }
        internal static Trash TrashSlot { get { return _trash; } }
        internal static RectTransform Frame { get { return _frame; } }
        /// <summary>
        /// The panel StyleInfo built inside the game's info area, or null before Apply or after
        /// Restore.
        /// </summary>
        internal static RectTransform InfoPanel { get { return _for != null && _for.m_info != null ? _for.m_info.Find("elrivia-panel") as RectTransform : null; } }

        /// <summary>
        /// Builds the whole restyle for the current InventoryGui and records how to undo it. It
        /// does nothing when no instance exists yet. Later Layout and Tick calls depend on the
        /// fields it fills.
        /// </summary>
        internal static void Apply(ThemeData t)
        {
            // Returns an empty string for every label, so each Action call below takes the
            // icon-only path: a 30-unit square with a tooltip.
            string L(string label) { return ""; }
            _t = t;
            var g = InventoryGui.instance;
            if (g == null) { return; }
            Log.Info(string.Format("inventory restyle: player {0}, grid {1}, crafting {2}, info {3}, container {4}", g.m_player != null, g.m_playerGrid != null, g.m_crafting != null, g.m_info != null, g.m_container != null));
            // Applying the same GUI twice first undoes the earlier styling, so frames, ledger
            // entries and saved values do not pile up.
            if (_for == g) { Restore(); }
            _for = g;
            var grid = g.m_playerGrid;
            // The saved spacing goes back in Restore. The new spacing is Slot + Gap, so 67 at
            // normal size or 56 when compact.
            _spaceWas = grid.m_elementSpace;
            grid.m_elementSpace = Slot + Gap;
            GridW(grid) = 0;
            var player = g.m_player;
            _posWas = player.anchoredPosition;
            if (g.m_crafting != null) { _craftWas = g.m_crafting.anchoredPosition; }
            if (g.m_info != null) { _infoWas = g.m_info.anchoredPosition; }
            // Hides the game's own backgrounds and armour and weight readouts on the player panel.
            // Paths that are missing are skipped.
            foreach (var path in new[] { "Bkg", "Darken", "Armor/bkg", "Armor/armor_icon", "Armor/ac_text", "Weight/bkg", "Weight/weight_icon", "Weight/weight_text" })
            {
                var tr = player.Find(path);
                var gr = tr != null ? tr.GetComponent<Graphic>() : null;
                if (gr != null && gr.enabled) { gr.enabled = false; _off.Add(gr); }
            }
            // The frame goes first among the player panel's children, so it draws beneath the
            // game's grid.
            _frame = Kit.Node(player, "elrivia-frame");
            _frame.SetAsFirstSibling();
            _ours.Add(_frame.gameObject);
            // The panel is built with its corner knots and then left hidden. Only the reference is
            // kept.
            var (panel, panelFill) = Kit.Box(_frame, "elrivia-panel", Theme.C(t.glass), Theme.C(t.line2), 14);
            Kit.Fill(panel.rectTransform, 0);
            panel.raycastTarget = true;
            _panel = panel.rectTransform;
            _acts.Clear();
            Knots.Corners(panel, panelFill, 14, Theme.C(t.accent), null);
            panel.gameObject.SetActive(false);
            // Board puts each new board first, so the character board, made second, ends up ahead
            // of the bag board.
            _bagPanel = Board("elrivia-bag", t);
            _charPanel = Board("elrivia-character-window", t);
            // _bounds and _charBounds are empty rects that PlaceFrame sizes to the bag and
            // character areas. Layout.Apply uses them as the pieces to move.
            _bounds = Kit.Node(_frame, "elrivia-bounds");
            // Everything in the character window is reparented under this group later, so it moves
            // as one piece. The ledger owns it.
            _charGroup = Kit.Fill(Kit.Node(_frame, "elrivia-char-group"), 0);
            _l.Own(_charGroup);
            _charBounds = Kit.Node(_charGroup, "elrivia-char-bounds");
            var title = Kit.Text(_frame, "CharTitle", "", Fonts.Norse, 22, Theme.C(t.text));
            _charTitle = title;
            title.alignment = TextAlignmentOptions.Center;
            // The character name is centred in a 140-wide box at x 70 and cut off with an ellipsis
            // when it is too long.
            Kit.At(title.rectTransform, 70, 0, 140, Header);
            title.overflowMode = TextOverflowModes.Ellipsis;
            _charLine = Kit.Img(_frame, "CharHeadLine", null, Theme.C(t.glassLine), true).gameObject;
            Kit.At((RectTransform)_charLine.transform, 3, Header, 274, 1);
            // The header spans the bag's width (BagW, 567 at normal size) at BagX. Its rule is
            // inset 3 units on each side.
            var head = _head = Kit.At(Kit.Node(_frame, "elrivia-header"), BagX, 0, BagW, Header);
            var headLine = Kit.Img(_frame, "HeadLine", null, Theme.C(t.glassLine), true);
            Kit.At(headLine.rectTransform, 299, Header, BagW - 6, 1);
            _headLine = headLine.rectTransform;
            var bagTitle = Kit.Text(head, "Title", "Bag", Fonts.Norse, 22, Theme.C(t.text));
            bagTitle.alignment = TextAlignmentOptions.MidlineLeft;
            Kit.At(bagTitle.rectTransform, 18, 0, 90, Header);
            // The weight chip is anchored 13 units from the header's right edge. It is 202 wide,
            // or 100 when Azu.Drives is set, in which case the label and bar are also hidden.
            var chip = Chip(head, 13, Azu.Drives ? 100 : 202, "Weight", t, out _weight);
            if (Azu.Drives)
            {
                var chipLabel = chip.Find("Label");
                if (chipLabel != null) { chipLabel.gameObject.SetActive(false); }
            }
            var bar = Kit.Panel(chip, "Bar", new Color(1, 1, 1, 0.1f), 2);
            var barR = bar.rectTransform;
            // The bar sits 82 units into the chip, 46 by 4, vertically centred.
            barR.anchorMin = barR.anchorMax = new Vector2(0, 0.5f);
            barR.pivot = new Vector2(0, 0.5f);
            barR.anchoredPosition = new Vector2(82, 0);
            barR.sizeDelta = new Vector2(46, 4);
            if (Azu.Drives) { bar.gameObject.SetActive(false); }
            _weightFill = Kit.Panel(barR, "Value", Theme.C(t.stamina), 2);
            var fill = _weightFill.rectTransform;
            fill.anchorMin = Vector2.zero;
            // The fill starts at half width. Tick sets the right anchor to the carried fraction.
            fill.anchorMax = new Vector2(0.5f, 1);
            fill.offsetMin = fill.offsetMax = Vector2.zero;
            // Resets the weight cache so the first Tick writes the value.
            _wShown = _wMaxShown = -1;
            // Header buttons start 62 units in. Each Action returns the x at which the next one
            // starts.
            float x = 62;
            // The button only toggles the character window, even in an inventory the key opened.
            x = Action(head, x, "", "host_helmet_icon", t, "Character\nShows the Character window with the inventory, or not. Your choice is kept.", () => { _viaKey = false; ToggleCharacter(); });
            // The Character button is the last entry Action added to _acts. Layout tints it to
            // show whether the window is on.
            _charBtn = _acts[_acts.Count - 1].Cell.GetComponent<Image>();
            // [Chests] ToChestsButton off leaves To chests out; Dverger Automation's storage taking
            // over leaves all three out.
            if (Extras.ToChestsButton.Value && !DvergrAutomation.HidesStorageButtons)
                x = Action(head, x, L("To chests"), "to-chest", t, "To chests\nPuts what nearby chests already hold into them.", () =>
                {
                    // Other quick-stack handlers (Pov, then Qss) get the first chance. The
                    // built-in ToChests runs only when both return false, and then the number of
                    // stacks moved is announced.
                    var p = Player.m_localPlayer;
                    if (p && !Pov.QuickStack(p) && !Qss.QuickStack(p)) { InvActions.Say(string.Format("Put {0} stack(s) into nearby chests", InvActions.ToChests(p))); }
                });
            // These storage buttons drop out when DvergrAutomation hides storage buttons. To
            // chests is also gated on its own option.
            if (!DvergrAutomation.HidesStorageButtons)
                x = Action(head, x, L("Restock"), "from-chest", t, "Restock\nTops up your stacks from nearby chests.", () =>
                {
                    // Qss.Restock gets the first chance. Only when it returns false does
                    // InvActions.Restock run and report how many stacks it took.
                    var p = Player.m_localPlayer;
                    if (p && !Qss.Restock(p)) { InvActions.Say(string.Format("Took {0} stack(s) from nearby chests", InvActions.Restock(p))); }
                });
            if (!DvergrAutomation.HidesStorageButtons)
                x = Action(head, x, L("Merge"), "merge", t, "Merge\nJoins split stacks of the same item.", () =>
                {
                    // Merge reports either result, so a click always gives feedback.
                    var p = Player.m_localPlayer;
                    if (p) { InvActions.Say(InvActions.Merge(p) ? "Merged stacks" : "Nothing to merge"); }
                });
            // Cleared so that a stale text or tooltip from an earlier Apply is never updated.
            _sortText = null;
            _sortTip = null;
            // A click first offers the sort to Qss, then Pov. Otherwise a click within 2 seconds
            // of the last moves to the next order, wrapping around: with three orders, a second
            // click at mode 2 goes back to 0. The text and tooltip are then refreshed.
            x = Action(head, x, L("Sort · " + InvActions.SortModes[InvActions.SortMode]), "sort", t, SortTip(), () =>
            {
                var p = Player.m_localPlayer;
                if (!p) { return; }
                if (Qss.Sort(p)) { return; }
                if (Pov.Sort(p)) { return; }
                // Unscaled time, so the 2-second window also works while the game is paused.
                if (Time.unscaledTime - _lastSort < 2) { InvActions.SortMode = (InvActions.SortMode + 1) % InvActions.SortModes.Length; }
                _lastSort = Time.unscaledTime;
                InvActions.Sort(p);
                if (_sortText != null) { _sortText.text = "Sort · " + InvActions.SortModes[InvActions.SortMode]; }
                // SortTip always holds one newline, so splitting gives the title and the body.
                if (_sortTip != null) { var parts = SortTip().Split('\n'); _sortTip.Set(parts[0], parts[1]); }
            });
            // Mod header buttons start after the last action, or after the Azu icons when those
            // are added below.
            _modX = x;
            if (Azu.Drives)
            {
                // The three Azu icons start 8 units past the actions and are 36 apart. _modX ends
                // just past the last one.
                var tip = grid.m_elementPrefab.GetComponent<UITooltip>()?.m_tooltipPrefab;
                float ix = x + 8;
                ix = IconAction(head, ix, "tab-eye", "Vanity", "Change how your gear looks without changing its stats (AzuEPI)", "AzuEPI_VanityToggleButton", tip, t);
                ix = IconAction(head, ix, "shield-knot", "Loadouts", "Save sets of gear and put one on at once (AzuEPI)", "AzuEPI_LoadoutsToggleButton", tip, t);
                _modX = IconAction(head, ix, "tab-book", "Stats", "Your full character sheet (AzuEPI)", "AzuEPI_StatsToggleButton", tip, t);
            }
            // The game's tooltip prefab is kept for mod buttons built later in BuildModButtons.
            _tipPrefab = grid.m_elementPrefab.GetComponent<UITooltip>()?.m_tooltipPrefab;
            BuildModButtons();
            _wMaxShown = _wShown = _armorShown = -1;
            _eq = new Equipment(_frame, t, grid.m_elementPrefab.GetComponent<UITooltip>()?.m_tooltipPrefab);
            // Cells are moved outside the grid's own rect by CellDesign, so the grid's clipping
            // mask is turned off through the ledger. Undo turns it back on.
            var mask = grid.GetComponent<RectMask2D>();
            if (mask != null && mask.enabled)
            {
                _l.Do(() => { mask.enabled = false; }, () => { if (mask != null) { mask.enabled = true; } });
            }
            // The INVENTORY caption spans 8 × Pitch − Gap (529 at normal size) from x 315. Its
            // right-aligned note is what Tick fills with the slot counts.
            _invLabel = SectionLabel(_frame, "INVENTORY", "", 315, UbPitch, 8 * Pitch - Gap, t);
            _countsShown = null;
            var beltLine = Kit.Img(_frame, "BeltLine", null, Theme.C(t.glassLine), true);
            _beltLine = beltLine.rectTransform;
            Knots.Divider(beltLine, true, Theme.C(t.accent));
            _beltLabels.Clear();
            // One spaced-out caption per special row. They stay hidden until LayBelts places them.
            for (int i = 0; i < SpecialRows.Count; i++)
            {
                var beltLabel = Kit.Text(_frame, "elrivia-beltlabel", SpecialRows.Names[i], Fonts.Mono, 11, Theme.C(t.mute));
                beltLabel.characterSpacing = 8;
                _beltLabels.Add(beltLabel.rectTransform);
            }
            _beltsLaid = -1;
            // The Fate Woven tab is built with its icon turned off.
            if (FateWoven.On)
            {
                _fwTab = EdgeTab("elrivia-fatewoven-tab", false, "box", "Fate Woven", "Opens or closes Fate Woven: abilities, runes, mastery and blessings.", FateWoven.Toggle, t, g);
                var fwIcon = _fwTab.Find("Clip/Tab/Icon")?.GetComponent<Image>();
                if (fwIcon != null) { fwIcon.enabled = false; }
            }
            // The rows tab flips the SlotRows setting. LayBelts tints the tab to match it.
            _rowsTab = EdgeTab("elrivia-rows-tab", false, "belt", "Slots", "Shows or hides your Food, Tools and Meads slots at the foot of the Bag.", () => { Cfg.SlotRows.Value = !Cfg.SlotRows.Value; }, t, g);
            _rowsLit = false;
            _modsTab = EdgeTab("elrivia-mods-tab", false, "box", "More slots", "Slots other mods add. They show in the Character window.", () => { if (_eq != null) { _eq.OnMods = !_eq.OnMods; } }, t, g);
            _modsLit = false;
            StyleInfo(g.m_info, t);
            _trash = new Trash(_frame, t);
            // The key tab has its own canvas one sorting step above the root canvas (or 601
            // without one), so it draws over neighbouring UI. Its box starts 12 units left of the
            // clipping rect, so the left edge is cut and the tab looks attached to the bag.
            _keyTab = Kit.At(Kit.Node(_frame, "elrivia-keys-tab"), 849, 0, Header, UbSlot);
            var keyClip = Kit.Fill(Kit.Node(_keyTab, "Clip"), 0);
            keyClip.gameObject.AddComponent<RectMask2D>();
            var keyCanvas = _keyTab.gameObject.AddComponent<Canvas>();
            keyCanvas.overrideSorting = true;
            keyCanvas.sortingOrder = (_frame.GetComponentInParent<Canvas>()?.rootCanvas.sortingOrder ?? 600) + 1;
            _keyTab.gameObject.AddComponent<GraphicRaycaster>();
            Kit.At(Kit.Box(keyClip, "Tab", Theme.C(t.glass), Theme.C(t.line2), 10).Item1.rectTransform, -12, 0, StripPitch, UbSlot);
            // The key pouch opens to the right of the key tab, 6 units past the tab column.
            _eq?.MovePouch(_keyTab, _frame, BagX + BagW + Header + 6, 0);
            if (Pov.Drives)
            {
                // The purse tab is built like the key tab, with a 48×44 spot inside that
                // PovPurseSpot hands out.
                _povPurse = Kit.At(Kit.Node(_frame, "elrivia-pov-purse-tab"), 849, 0, Header, UbSlot);
                var purseClip = Kit.Fill(Kit.Node(_povPurse, "Clip"), 0);
                purseClip.gameObject.AddComponent<RectMask2D>();
                var purseCanvas = _povPurse.gameObject.AddComponent<Canvas>();
                purseCanvas.overrideSorting = true;
                purseCanvas.sortingOrder = (_frame.GetComponentInParent<Canvas>()?.rootCanvas.sortingOrder ?? 600) + 1;
                Kit.At(Kit.Box(purseClip, "Tab", Theme.C(t.glass), Theme.C(t.line2), 10).Item1.rectTransform, -12, 0, StripPitch, UbSlot);
                _povPurseSpot = Kit.At(Kit.Node(_povPurse, "Spot"), 2, 8, 48, 44);
            }
            if (Pov.Drives)
            {
                // Quiver (0) and utility (1) tabs, each with a popup sorted 50 steps above the
                // root canvas so it covers the side tabs at +1. The four cells are 42 wide and 47
                // apart from x 12, so the last ends at 195 inside the 208-wide popup.
                for (int i = 0; i < 2; i++)
                {
                    int k = i;
                    _povTabs[i] = EdgeTab(i == 0 ? "elrivia-pov-ammo-tab" : "elrivia-pov-utility-tab", false, "key", i == 0 ? "Quiver" : "Utility", i == 0 ? "Path of Valheiman's quiver and arrows." : "Path of Valheiman's wisp, wishbone and utility seats.", () => PovPopToggle(k), t, g);
                    var tabIcon = _povTabs[i].Find("Clip/Tab/Icon")?.GetComponent<Image>();
                    // Tab icons come from item prefabs when ObjectDB is loaded. Otherwise the tab
                    // keeps its stock icon.
                    var drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(i == 0 ? "ArrowWood" : "Wishbone")?.GetComponent<ItemDrop>() : null;
                    if (tabIcon != null && drop != null)
                    {
                        tabIcon.sprite = drop.m_itemData.GetIcon();
                        tabIcon.color = Color.white;
                        Kit.At(tabIcon.rectTransform, 22, 14, 32, 32);
                    }
                    var pop = Kit.Box(_frame, "PovPop" + i, new Color(Theme.C(t.glass).r, Theme.C(t.glass).g, Theme.C(t.glass).b, 0.96f), Theme.C(t.line2), 12).Item1;
                    var popR = _povPops[i] = Kit.At(pop.rectTransform, 908, 0, 208, UbSlot);
                    pop.raycastTarget = true;
                    var popCanvas = popR.gameObject.AddComponent<Canvas>();
                    popCanvas.overrideSorting = true;
                    popCanvas.sortingOrder = (_frame.GetComponentInParent<Canvas>()?.rootCanvas.sortingOrder ?? 600) + 50;
                    popR.gameObject.AddComponent<GraphicRaycaster>();
                    _povPopCells[i] = new RectTransform[4];
                    for (int j = 0; j < 4; j++) { _povPopCells[i][j] = Kit.At(Kit.Node(popR, "Cell"), 12 + j * 47, 9, 42, 42); }
                    popR.gameObject.SetActive(false);
                }
            }
            // The stats card is built last among the character parts so it can be reparented with
            // them.
            _stats = new StatsCard(_frame, t);
            if (_charGroup != null)
            {
                // The group takes the character board's place in the sibling order, then the
                // board, title, rule, equipment and stats move into it keeping their local layout.
                // The bounds rect goes first so it stays behind them.
                _charGroup.SetSiblingIndex(_charPanel.GetSiblingIndex());
                foreach (var tr in new Transform[] { _charPanel, _charTitle != null ? _charTitle.transform : null, _charLine != null ? _charLine.transform : null, _eq?.Root, _stats.Root })
                {
                    if (tr != null) { tr.SetParent(_charGroup, false); }
                }
                _charBounds.SetAsFirstSibling();
            }
            // Places the side tabs and labels once now, before the first Tick.
            LayBelts();
            // The chest grid gets the same spacing as the bag. Its old spacing is saved for
            // Restore.
            var chest = ContainerGrid(g);
            if (chest != null)
            {
                _chestSpaceWas = chest.m_elementSpace;
                chest.m_elementSpace = Slot + Gap;
                GridW(chest) = 0;
            }
            // The chest panel records its changes in the same ledger, so one Undo reverses both.
            ChestPanel.Build(g, t, _l);
            if (g.m_crafting != null)
            {
                // The panel's own group, when the game gave it one, is reused and set back to shown
                // on undo; one that is added goes into the ledger to be removed.
                var own = g.m_crafting.GetComponent<CanvasGroup>();
                // A group added here goes into the ledger, which removes it on undo.
                _craftFade = own ?? _l.Added(g.m_crafting.gameObject.AddComponent<CanvasGroup>());
                if (own != null) _l.Do(() => { }, () => { if (own) { own.alpha = 1; own.blocksRaycasts = true; own.interactable = true; } });
            }
            var root = g.m_inventoryRoot;
            // The inventory root's existing group is reused when there is one. An added group goes
            // into the ledger.
            if (root != null) { _fade = root.GetComponent<CanvasGroup>() ?? _l.Added(root.gameObject.AddComponent<CanvasGroup>()); }
            if (_fade != null)
            {
                var fade = _fade;
                // Undo sets the fade back to fully shown, so a reused group is not left invisible.
                _l.Do(() => { }, () => { if (fade != null) { fade.alpha = 1; } });
            }
        }

        /// <summary>
        /// Builds a glass panel with corner knots under the frame, takes raycasts so clicks stop on
        /// it, and puts it first so it draws beneath everything else in the frame.
        /// </summary>
        private static RectTransform Board(string name, ThemeData t)
        {
            var (box, fill) = Kit.Box(_frame, name, Theme.C(t.glass), Theme.C(t.line2), 14);
            box.raycastTarget = true;
            Knots.Corners(box, fill, 14, Theme.C(t.accent), null);
            box.rectTransform.SetAsFirstSibling();
            return box.rectTransform;
        }

        /// <summary>
        /// Replaces the info panel's header with the mod's tab row and Settings button. Every
        /// change to the game's objects goes through the ledger. It does nothing when there is no
        /// info panel.
        /// </summary>
        private static void StyleInfo(RectTransform info, ThemeData t)
        {
            if (info == null) { return; }
            // Hides the game's backgrounds and title braids. Off is handed null for any path that
            // is missing.
            foreach (var n in new[] { "Bkg", "Darken", "TitlePanel/BraidLineHorisontalMedium (1)", "TitlePanel/BraidLineHorisontalMedium (2)" })
            {
                _l.Off(info.Find(n)?.GetComponent<Graphic>());
            }
            // A 670×140 panel centred in the info area. MinimalTabs later shrinks it and hides it.
            var panel = Kit.Box(info, "elrivia-panel", Theme.C(t.glass), Theme.C(t.glassLine), 12).Item1;
            _l.Own(panel);
            panel.rectTransform.SetAsFirstSibling();
            panel.raycastTarget = true;
            panel.rectTransform.anchorMin = panel.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            panel.rectTransform.sizeDelta = new Vector2(670, 140);
            panel.rectTransform.anchoredPosition = new Vector2(0, 2);
            var charName = info.Find("TitlePanel/charactername")?.GetComponent<TMP_Text>();
            _l.Txt(charName, Fonts.Norse, 24, Theme.C(t.text), FontStyles.Normal);
            // Both rect changes go through the ledger, so the name's size and position come back
            // on undo.
            if (charName != null) { _l.Rect(charName.rectTransform, r => { r.sizeDelta = new Vector2(480, r.sizeDelta.y); }); }
            if (charName != null) { _l.Rect(charName.rectTransform, r => { r.anchoredPosition = new Vector2(0, -12); }); }
            _l.Align(charName, TextAlignmentOptions.Center);
            _l.Hide(info.Find("Skills")?.gameObject);
            _l.Hide(info.Find("PVP")?.gameObject);
            // The trophies icon serves as a template, and its button's normal colour gives the
            // gold tint. Without a trophies button a fixed gold is used.
            var vIcon = info.Find("Trophies/Image") as RectTransform;
            var trophies = info.Find("Trophies")?.GetComponent<Button>();
            var gold = trophies != null ? trophies.colors.normalColor : new Color(1, 0.718f, 0.36f);

            // New tab icons copy the trophies image so they match the game's look, with the sprite
            // swapped and raycasts off. Without the template, a plain icon is made instead.
            Image TabIcon(Transform parent, string sprite)
            {
                if (vIcon == null)
                {
                    var made = Kit.IconImg(parent, sprite, Color.white, 26);
                    made.name = "Icon";
                    return made;
                }
                var copy = Object.Instantiate(vIcon.gameObject, parent, false);
                copy.name = "Icon";
                var img = copy.GetComponent<Image>();
                img.sprite = Kit.Icon(sprite);
                img.preserveAspect = true;
                img.raycastTarget = false;
                img.color = gold;
                return img;
            }

            // The Crafting tab closes the other windows and shows no page, which leaves the
            // crafting view.
            var crafting = Kit.Node(info, "Crafting-tab");
            _l.Own(crafting);
            TabIcon(crafting, "tab-hammer").rectTransform.sizeDelta = new Vector2(26, 26);
            crafting.gameObject.AddComponent<Button>().onClick.AddListener(() => { CloseWindows(); Pages.Show(null); });
            // Page tabs are added in this order. The Auto tab is left out when Stock.Other is set.
            foreach (var (tabName, sprite, page) in new[] { ("Recipes-tab", "tab-book", "recipes"), ("Index-tab", "tab-eye", "index"), ("Auto-tab", "tab-hammer", "auto") })
            {
                if (tabName == "Auto-tab" && Stock.Other) { continue; }
                var pageTab = Kit.Node(info, tabName);
                _l.Own(pageTab);
                var pageIcon = TabIcon(pageTab, sprite);
                pageIcon.rectTransform.sizeDelta = new Vector2(26, 26);
                if (page == "auto")
                {
                    // The Auto tab uses the smelter piece's icon when the scene has that prefab.
                    var smelter = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("smelter")?.GetComponent<Piece>()?.m_icon : null;
                    if (smelter != null) { pageIcon.sprite = smelter; }
                }
                pageTab.gameObject.AddComponent<Button>().onClick.AddListener(() => { CloseWindows(); Pages.Show(page); });
            }
            // The Look tab only exists when Pov.Drives is set. It opens the crafting view and asks
            // for the appearance page.
            if (Pov.Drives)
            {
                var look = Kit.Node(info, "Look-tab");
                _l.Own(look);
                var lookIcon = TabIcon(look, "tab-eye");
                lookIcon.rectTransform.sizeDelta = new Vector2(26, 26);
                var cape = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("CapeDeerHide")?.GetComponent<ItemDrop>() : null;
                if (cape != null) { lookIcon.sprite = cape.m_itemData.GetIcon(); }
                look.gameObject.AddComponent<Button>().onClick.AddListener(() => { CloseWindows(); Pages.Show(null); Pov.WantAppearance = true; });
            }
            // The game's own Achievements, Trophies and Texts buttons get a fresh click event that
            // opens this mod's pages instead. Undo puts the original event object back.
            foreach (var (child, pg) in new[] { ("Achievements", "ach"), ("Trophies", "trophies"), ("Texts", "texts") })
            {
                var btn = info.Find(child)?.GetComponent<Button>();
                if (btn == null) { continue; }
                var was = btn.onClick;
                _l.Do(() =>
                {
                    btn.onClick = new Button.ButtonClickedEvent();
                    btn.onClick.AddListener(() => { CloseWindows(); Pages.Show(pg); });
                }, () => { if (btn != null) { btn.onClick = was; } });
            }
            // Captions for every tab that may exist. Tabs that are missing are skipped below.
            var captions = new[] { ("Crafting-tab", "Crafting"), ("Look-tab", "Appearance"), ("Achievements", "Achievements"), ("Trophies", "Trophies"), ("Texts", "Texts"), ("Recipes-tab", "New Recipes"), ("Index-tab", "Compendium"), ("Auto-tab", "Automation") };
            // With both optional tabs present the row is tighter: a 40-wide caption gets 50 units
            // (minimum 46) instead of 60 (minimum 64).
            bool tight = info.Find("Look-tab") != null && info.Find("Auto-tab") != null;
            _tabs.Clear();
            var laid = new List<(RectTransform Tab, TextMeshProUGUI Label, float Width)>();
            foreach (var (tabName, caption) in captions)
            {
                var tab = info.Find(tabName) as RectTransform;
                if (tab == null) { continue; }
                // An underline tile per tab. MinimalTabs reshapes it and PaintTabs colours it.
                var (tile, fill) = Kit.Box(tab, "elrivia-tile", Theme.C(t.raised), Theme.C(t.glassLine), 10);
                _l.Own(tile);
                tile.rectTransform.SetAsFirstSibling();
                Kit.Fill(tile.rectTransform, 0);
                tile.raycastTarget = true;
                var button = tab.GetComponent<Button>();
                // Tabs made here have no target graphic. They take the icon with the trophies
                // button's colours, or the tile's fill when there is no icon or no template.
                if (button != null && button.targetGraphic == null)
                {
                    var iconG = tab.Find("Icon")?.GetComponent<Graphic>();
                    if (iconG != null && trophies != null)
                    {
                        button.targetGraphic = iconG;
                        button.transition = trophies.transition;
                        button.colors = trophies.colors;
                        iconG.color = Color.white;
                    }
                    else { button.targetGraphic = fill; }
                }
                // The game's tooltips on these tabs are turned off while styled.
                var tip = tab.GetComponent<UITooltip>();
                if (tip != null && tip.enabled)
                {
                    _l.Do(() => { tip.enabled = false; }, () => { if (tip != null) { tip.enabled = true; } });
                }
                _tabs.Add((tabName, tile, fill));
                _l.Off(tab.Find("Background")?.GetComponent<Graphic>());
                // Centres the icon parts at the top of the tab. MinimalTabs then repositions or
                // hides them.
                foreach (var part in new[] { "Icon", "Checked", "Image" })
                {
                    _l.Rect(tab.Find(part) as RectTransform, r =>
                    {
                        r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 1);
                        r.anchoredPosition = new Vector2(0, -7);
                        r.sizeDelta = new Vector2(30, 30);
                    });
                }
                var label = Kit.Text(tab, "elrivia-label", caption, Fonts.Medium, 12, Theme.C(t.dim));
                _l.Own(label);
                label.alignment = TextAlignmentOptions.Center;
                laid.Add((tab, label, tight ? Mathf.Max(46, Kit.W(label) + 10) : Mathf.Max(64, Kit.W(label) + 20)));
                // Only the Recipes tab gets the count badge, a 24×16 tag in its top-right corner.
                // PaintTabs sets its text and visibility.
                if (tabName == "Recipes-tab")
                {
                    var badge = Kit.Box(tab, "elrivia-badge", Theme.C(t.accent), Theme.C(t.accent), 5).Item1;
                    _l.Own(badge);
                    var br = badge.rectTransform;
                    br.pivot = br.anchorMin = br.anchorMax = Vector2.one;
                    br.anchoredPosition = new Vector2(-5, -5);
                    br.sizeDelta = new Vector2(24, 16);
                    _badge = Kit.Text(br, "T", "", Fonts.Mono, 10, new Color(0.02f, 0.08f, 0.05f));
                    _badge.alignment = TextAlignmentOptions.Center;
                    Kit.Fill(_badge.rectTransform, 0);
                }
            }
            MinimalTabs(info, panel.rectTransform, laid, t);
            // The Settings control starts as a 32-unit boxed cog, then all three graphics are
            // turned off. It ends up as the word "Settings" placed just after the tabs.
            var (gear, gearFill) = Kit.Box(info, "elrivia-gear", Theme.C(t.raised), Theme.C(t.glassLine), 8);
            _l.Own(gear);
            var gr = gear.rectTransform;
            gr.pivot = gr.anchorMin = gr.anchorMax = new Vector2(0.5f, 0.5f);
            gr.anchoredPosition = new Vector2(303, 37);
            gr.sizeDelta = new Vector2(32, 32);
            var cog = Kit.IconImg(gr, "repair32", Theme.C(t.dim), 18);
            Kit.At(cog.rectTransform, 7, 7, 18, 18);
            gear.raycastTarget = true;
            var settings = gear.gameObject.AddComponent<Button>();
            settings.targetGraphic = gearFill;
            // Closes the inventory before opening the config page.
            settings.onClick.AddListener(() =>
            {
                InventoryGui.instance?.Hide();
                ConfigPage.Show(Root.Canvas.transform, t, false);
            });
            gear.enabled = false;
            gearFill.enabled = false;
            cog.enabled = false;
            var word = Kit.Text(gr, "T", "Settings", Fonts.Medium, 13, Color.white);
            word.alignment = TextAlignmentOptions.Center;
            float w = Kit.W(word) + 2;
            // Centred so its left edge sits at _minTabsEnd. Its height matches the tab row (MinDy,
            // 56).
            gr.anchoredPosition = new Vector2(_minTabsEnd + w / 2, 2);
            gr.sizeDelta = new Vector2(w, MinDy);
            Kit.Fill(word.rectTransform, 0);
            // A clear image fills the rect, so the whole word area takes clicks.
            var hit = Kit.Img(gr, "elrivia-hit", null, Color.clear, true);
            Kit.Fill(hit.rectTransform, 0);
            hit.raycastTarget = true;
            settings.targetGraphic = word;
            var dim = Theme.C(t.dim);
            var colors = settings.colors;
            colors.normalColor = dim;
            colors.highlightedColor = Color.white;
            colors.pressedColor = dim;
            colors.selectedColor = dim;
            colors.colorMultiplier = 1;
            settings.colors = colors;
        }

        /// <summary>
        /// Lays the info tabs out as one row of text and/or icons in the order the player saved. It
        /// shrinks and hides the panel, adds a dark backdrop, and turns each tile into an
        /// underline.
        /// </summary>
        private static void MinimalTabs(RectTransform info, RectTransform panel, List<(RectTransform Tab, TextMeshProUGUI Label, float Width)> laid, ThemeData t)
        {
            // The panel shrinks to the 56-unit row and its image and children are hidden. It stays
            // as the rect the tabs are laid against.
            panel.sizeDelta = new Vector2(670, MinDy);
            panel.GetComponent<Image>().enabled = false;
            foreach (Transform child in panel) { child.gameObject.SetActive(false); }
            // A 3840-wide gradient behind the row, so it spans the screen's width. It sits just
            // after the panel in the sibling order.
            var backdrop = Kit.Img(info, "elrivia-tabs-backdrop", Kit.VGradient(new Color(0, 0, 0, 0.7f), new Color(0, 0, 0, 0.35f), new Color(0, 0, 0, 0)), Color.white, false);
            _l.Own(backdrop);
            var br = backdrop.rectTransform;
            br.pivot = br.anchorMin = br.anchorMax = new Vector2(0.5f, 0.5f);
            br.anchoredPosition = panel.anchoredPosition + new Vector2(0, -14);
            br.sizeDelta = new Vector2(3840, 128);
            backdrop.transform.SetSiblingIndex(panel.GetSiblingIndex() + 1);
            _l.Hide(info.Find("TitlePanel")?.gameObject);
            // Registers the tab row's options. Opt reads back the current values, with the
            // defaults given here.
            PriteVel.Layout.Options("tabs", new PieceOption[]
            {
                PieceOption.Choice("show", "Shows", 0, new[] { "Text", "Icons", "Text and icons" }),
                PieceOption.Slide("text", "Text size", 13, 10, 20),
                PieceOption.Slide("icon", "Icon size", 18, 12, 32),
                PieceOption.Slide("gap", "Space between", 14, 4, 40)
            });
            int show = Mathf.RoundToInt(PriteVel.Layout.Opt("tabs", "show"));
            float textSize = PriteVel.Layout.Opt("tabs", "text");
            float iconSize = PriteVel.Layout.Opt("tabs", "icon");
            float gap = PriteVel.Layout.Opt("tabs", "gap");
            var order = LayoutStore.Data.tabOrder;
            // A tab's rank is its index in the saved order. Tabs missing from that list rank 1000
            // plus their build index, so they follow every saved tab in build order.
            int Rank((RectTransform Tab, TextMeshProUGUI Label, float Width) e)
            {
                int at = order.IndexOf(e.Tab.name);
                return at < 0 ? 1000 + laid.IndexOf(e) : at;
            }
            var sorted = new List<(RectTransform Tab, TextMeshProUGUI Label, float Width)>(laid);
            sorted.Sort((p, q) => Rank(p).CompareTo(Rank(q)));
            TabNames.Clear();
            foreach (var e in sorted) { TabNames.Add((e.Tab.name, e.Label.text)); }
            // Tabs are laid left to right from x −303 around the panel's centre. A 60-wide caption
            // in text mode gets width 62, centre −272, and moves next to −227 with the 14-unit
            // gap.
            float next = -303;
            foreach (var (tab, label, _) in sorted)
            {
                var icon = tab.Find("Icon")?.GetComponent<Graphic>();
                // Show 0 is text, 1 is icons, 2 is both. Icons appear only when the tab has one,
                // and a tab with no icon always shows its text.
                bool icons = show != 0 && icon != null;
                bool words = show != 1 || icon == null;
                foreach (var part in new[] { "Icon", "Checked", "Image" })
                {
                    // Every part except a shown Icon is turned off through the ledger.
                    if (!icons || part != "Icon") { _l.Off(tab.Find(part)?.GetComponent<Graphic>()); }
                }
                label.fontSize = textSize;
                float tw = words ? Kit.W(label) + 2 : 0;
                float iw = icons ? iconSize + (words ? 6 : 0) : 0;
                float w = tw + iw;
                float cx = next + w / 2;
                next += w + gap;
                _minTabsEnd = next;
                if (icons)
                {
                    _l.Rect((RectTransform)icon.transform, r =>
                    {
                        r.anchorMin = r.anchorMax = new Vector2(0, 0.5f);
                        r.pivot = new Vector2(0, 0.5f);
                        r.anchoredPosition = new Vector2(0, 0);
                        r.sizeDelta = new Vector2(iconSize, iconSize);
                    });
                }
                if (!words) { _l.Off(label); }
                _l.Rect(tab, r =>
                {
                    r.pivot = r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                    r.anchoredPosition = new Vector2(cx, 2);
                    r.sizeDelta = new Vector2(w, MinDy);
                });
                // The caption starts after the icon (iw includes a 6-unit gap when both show). Its
                // width is at least 1.
                Kit.At(label.rectTransform, iw, 0, Mathf.Max(tw, 1), MinDy);
                label.alignment = TextAlignmentOptions.Center;
                var hit = Kit.Img(tab, "elrivia-hit", null, Color.clear, true);
                _l.Own(hit);
                Kit.Fill(hit.rectTransform, 0);
                hit.raycastTarget = true;
                var button = tab.GetComponent<Button>();
                if (button != null)
                {
                    var graphicWas = button.targetGraphic;
                    var transitionWas = button.transition;
                    var colorsWas = button.colors;
                    // The caption becomes the button's tint target: 1.6 when highlighted or
                    // selected, 0.8 when pressed. The old target, transition and colours are saved
                    // for undo.
                    var cb = ColorBlock.defaultColorBlock;
                    cb.normalColor = Color.white;
                    cb.highlightedColor = cb.selectedColor = new Color(1.6f, 1.6f, 1.6f, 1);
                    cb.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1);
                    cb.colorMultiplier = 1;
                    _l.Do(() =>
                    {
                        button.targetGraphic = label;
                        button.transition = Selectable.Transition.ColorTint;
                        button.colors = cb;
                    }, () =>
                    {
                        if (button != null)
                        {
                            button.targetGraphic = graphicWas;
                            button.transition = transitionWas;
                            button.colors = colorsWas;
                        }
                    });
                }
                // Uses the shadowed material for the caption's font when one exists.
                var shadowed = Fonts.Shadowed(label.font);
                if (shadowed != null) { label.fontSharedMaterial = shadowed; }
                // The tile becomes a 2-unit line across the tab's bottom, 10 units up, with its
                // inner fill hidden. PaintTabs colours it accent for the lit tab and clear
                // otherwise.
                var tile = tab.Find("elrivia-tile") as RectTransform;
                if (tile != null)
                {
                    var img = tile.GetComponent<Image>();
                    img.sprite = null;
                    img.type = Image.Type.Simple;
                    tile.anchorMin = new Vector2(0, 0);
                    tile.anchorMax = new Vector2(1, 0);
                    tile.pivot = new Vector2(0.5f, 0);
                    tile.anchoredPosition = new Vector2(0, 10);
                    tile.sizeDelta = new Vector2(0, 2);
                    var inner = tile.Find("Fill")?.GetComponent<Image>();
                    if (inner != null) { inner.enabled = false; }
                }
            }
            // Forces PaintTabs to repaint on its next call.
            _tabOn = null;
        }

        /// <summary>
        /// Clears the appearance request and closes the game's trophies, achievements and texts
        /// windows, so only the page a tab asks for stays open.
        /// </summary>
        private static void CloseWindows()
        {
            Pov.WantAppearance = false;
            var g = InventoryGui.instance;
            if (g == null) { return; }
            g.OnCloseTrophies();
            g.OnCloseAchievements();
            if (g.m_textsDialog) { g.m_textsDialog.gameObject.SetActive(false); }
        }

        /// <summary>
        /// Finds the active tab by priority: appearance first, then the game's windows or the
        /// matching page, and Crafting when nothing else is open. It keeps the badge count current
        /// and recolours tiles and captions only when the active tab changes.
        /// </summary>
        private static void PaintTabs(InventoryGui g, ThemeData t)
        {
            string on;
            if (Pov.WantAppearance) { on = "Look-tab"; }
            else if ((g.m_achievementsPanel && g.m_achievementsPanel.gameObject.activeSelf) || Pages.Open == "ach") { on = "Achievements"; }
            else if ((g.m_trophiesPanel && g.m_trophiesPanel.activeSelf) || Pages.Open == "trophies") { on = "Trophies"; }
            else if ((g.m_textsDialog && g.m_textsDialog.gameObject.activeInHierarchy) || Pages.Open == "texts") { on = "Texts"; }
            else if (Pages.Open == "recipes") { on = "Recipes-tab"; }
            else if (Pages.Open == "index") { on = "Index-tab"; }
            else if (Pages.Open == "auto") { on = "Auto-tab"; }
            else { on = "Crafting-tab"; }
            Unlocks.Ensure();
            // The badge shows the unseen count, "99+" above 99, and is hidden at 0.
            if (_badge != null && Unlocks.Unseen != _badgeShown) { _badgeShown = Unlocks.Unseen; _badge.text = _badgeShown > 99 ? "99+" : _badgeShown.ToString(); _badge.transform.parent.gameObject.SetActive(_badgeShown > 0); }
            if (on == _tabOn) { return; }
            _tabOn = on;
            foreach (var (name, tile, _) in _tabs)
            {
                if (!tile) { continue; }
                bool lit = name == on;
                tile.color = lit ? Theme.C(t.accent) : Color.clear;
                var label = tile.transform.parent.Find("elrivia-label")?.GetComponent<TMP_Text>();
                if (label) { label.color = lit ? Theme.C(t.accent) : Theme.C(t.dim); }
            }
        }

        /// <summary>
        /// Maps a grid position to its design offset from cell (0,0), with y growing down. Row 0 is
        /// the hotbar. The next rows start HotH below it, at normal size (2,1) maps to (134, 81)
        /// and (2,3) to (134, 215). Later rows are special bands.
        /// </summary>
        internal static Vector2 CellDesign(int x, int y)
        {
            if (y == 0) { return new Vector2(x * Pitch, 0); }
            if (y < SpecialRows.Start) { return new Vector2(x * Pitch, HotH + (y - 1) * Pitch); }
            int band = y - SpecialRows.Start;
            if (SpecialRows.On || Es.Drives)
            {
                // With special rows on, band 0 and band 2 share a line (band 2 shifted 5 columns
                // right) and band 1 drops one band lower, 84 units at normal size. Subtracting 123
                // removes BagTop's offset, since GridBottom includes it.
                return new Vector2((band == 2 ? 5 + x : x) * Pitch, GridBottom + 12 + PovLabel + (band == 1 ? 1 : 0) * (PovLabel + Slot) - 123);
            }
            // Otherwise each band stacks one label plus slot (PovLabel + Slot) below the previous
            // one.
            return new Vector2(x * Pitch, GridBottom + 12 + PovLabel + band * (PovLabel + Slot) - 123);
        }

        /// <summary>
        /// Rows between the hotbar and the special rows.
        /// </summary>
        private static int InvRows { get { return SpecialRows.Start - 1; } }
        /// <summary>
        /// The hotbar row plus a 14-unit gap before the bag rows.
        /// </summary>
        private static float HotH { get { return Pitch + 14; } }
        private static float BagTop { get { return 123 + HotH; } }
        /// <summary>
        /// Belts start below the bag grid, or below the character window when laid as a strip and
        /// that is lower, plus 14 or 30 units of space.
        /// </summary>
        private static float BeltTop { get { return Mathf.Max(210 + InvRows * Pitch - 7, Strip ? CharBottom : 0) + (UnderBag ? 14 : 30); } }
        private static bool Strip { get { return !UnderBag; } }
        /// <summary>
        /// UnderBag holds when the bag's lower edge plus the belt area still ends above the
        /// character window's bottom. Strip is simply its opposite.
        /// </summary>
        private static bool UnderBag { get { return GridBottom + 14 + 194 - 7 < CharBottom + 30 + 30 + Pitch - 7; } }
        private static float RowPitch { get { return UnderBag ? UbPitch : Pitch; } }
        private static float RowLabel { get { return 30; } }
        internal static float BeltSlot { get { return Slot; } }
        /// <summary>
        /// Strip x for a band: band 1 at 0, band 0 at 399, band 2 at 606, plus 64 per column.
        /// </summary>
        private static float StripX(int band, int x) { return (band == 1 ? 0 : band == 0 ? 399 : 606) + x * StripPitch; }
        private static float CharBottom { get { return 519 - Equipment.Lift + Equipment.ExtraRowsBelow(ExtraCount) + EsBelow; } }
        /// <summary>
        /// BeltRows when the belt area ends by 842. Otherwise BeltBlocks when blocks of three rows
        /// end by 1062. BeltColumns is the fallback when neither fits.
        /// </summary>
        internal static bool BeltRows { get { return BeltTop + BeltH - 7 <= 842; } }
        private static float BeltH { get { return Strip ? 30 + Pitch : 2 * (RowLabel + RowPitch) - (RowPitch - BeltSlot) + 7; } }
        private static float MeadsX { get { return 3 * RowPitch; } }
        private static float BlockTop { get { return GridBottom + 30 + 22; } }
        private static float BlocksBottom { get { return BlockTop + 3 * Pitch - 7; } }
        internal static bool BeltBlocks { get { return !BeltRows && BlocksBottom + 18 <= 1062; } }
        /// <summary>
        /// Special rows are drawn by this code only when the mod exists and the SlotRows setting is
        /// on.
        /// </summary>
        private static bool OwnRows { get { return SpecialRows.On && Cfg.SlotRows.Value; } }

        /// <summary>
        /// Keeps one side tab per worn bag below the trash tab. Tabs are added as needed and spare
        /// ones hidden, and each tab's icon, tooltip and tint follow its bag. It runs at most four
        /// times a second.
        /// </summary>
        private static void TickBagTabs()
        {
            if (_frame == null || !Bags.Any || Time.unscaledTime < _bagsAt) { return; }
            _bagsAt = Time.unscaledTime + 0.25f;
            Bags.Worn(Player.m_localPlayer, _worn);
            for (int i = 0; i < Mathf.Max(_worn.Count, _bagTabs.Count); i++)
            {
                if (i >= _bagTabs.Count)
                {
                    int n = i;
                    // The tab's index is captured in n, so each click refers to its own entry in
                    // _bagFor. A click closes Fate Woven, then closes every bag if this one is
                    // open, or else opens it.
                    _bagTabs.Add(EdgeTab("elrivia-bag-tab", false, "box", "Bag", "", () =>
                    {
                        FateWoven.Close();
                        if (n < _bagFor.Count && _bagFor[n] != null)
                        {
                            if (Bags.IsOpen(_bagFor[n])) { Bags.CloseAll(InventoryGui.instance); return; }
                            Bags.Open(_bagFor[n]);
                        }
                    }, Plugin.Instance.ThemeData, InventoryGui.instance));
                    _bagFor.Add(null);
                    _bagLit.Add(-1);
                }
                var tab = _bagTabs[i];
                bool worn = i < _worn.Count;
                if (tab.gameObject.activeSelf != worn) { tab.gameObject.SetActive(worn); }
                if (!worn) { _bagFor[i] = null; continue; }
                // EdgeTab sets the sorting override when it builds the tab, and this sets it again
                // if something has cleared it.
                var canvas = tab.GetComponent<Canvas>();
                if (canvas != null && !canvas.overrideSorting)
                {
                    canvas.overrideSorting = true;
                    canvas.sortingOrder = (_frame.GetComponentInParent<Canvas>()?.rootCanvas.sortingOrder ?? 600) + 1;
                }
                // Bag tabs stack 66 units apart, starting two slots below the key tab, right after
                // the trash at EdgeFirst + 1.
                Kit.At(tab, BagX + BagW - 1, 46 + 66 * (EdgeFirst + 2 + i), Header, UbSlot);
                var item = _worn[i];
                // Icon and tooltip are only rewritten when the worn item at this index changes.
                // Resetting the tint cache to −1 forces a new tint below.
                if (_bagFor[i] != item)
                {
                    _bagFor[i] = item;
                    _bagLit[i] = -1;
                    var icon = tab.GetComponentsInChildren<Image>(true).FirstOrDefault(x => x.name == "Icon");
                    if (icon != null) { icon.sprite = item.GetIcon(); }
                    var tip = tab.GetComponentInChildren<UITooltip>(true);
                    if (tip != null) { tip.Set(Localization.instance.Localize(item.m_shared.m_name), "Opens or closes it."); }
                }
                int lit = Bags.IsOpen(item) ? 1 : 0;
                if (lit != _bagLit[i]) { _bagLit[i] = lit; Tint(tab, lit == 1); }
            }
        }

        /// <summary>
        /// When a bag is open and the chest panel is showing (and Fate Woven does not cover it),
        /// draws a line with a diamond from that bag's tab to the chest panel's left edge.
        /// Otherwise it hides the link.
        /// </summary>
        private static void BagLink()
        {
            RectTransform open = null;
            for (int i = 0; i < _bagTabs.Count && i < _bagLit.Count; i++)
            {
                if (_bagLit[i] == 1 && _bagTabs[i] != null && _bagTabs[i].gameObject.activeInHierarchy) { open = _bagTabs[i]; break; }
            }
            var chest = ChestPanel.Frame;
            if (open == null || chest == null || !chest.gameObject.activeInHierarchy || FateWoven.Covers)
            {
                if (_link != null && _link.gameObject.activeSelf) { _link.gameObject.SetActive(false); }
                return;
            }
            // The link is parented to the open tab, so it is rebuilt when a different tab becomes
            // the open one.
            if (_link == null || _link.parent != open)
            {
                if (_link != null) { Object.Destroy(_link.gameObject); }
                _link = Kit.Node(open, "elrivia-bag-link");
                _link.pivot = _link.anchorMin = _link.anchorMax = new Vector2(0.5f, 0.5f);
                _link.sizeDelta = Vector2.zero;
                var color = Theme.C(_t.accent);
                var lineImg = Kit.Img(_link, "Line", null, color, false);
                lineImg.raycastTarget = false;
                _linkLine = lineImg.rectTransform;
                _linkLine.anchorMin = _linkLine.anchorMax = new Vector2(0.5f, 0.5f);
                _linkLine.pivot = new Vector2(0, 0.5f);
                var dot = Kit.Img(_link, "Dot", null, color, false);
                dot.raycastTarget = false;
                _linkDot = dot.rectTransform;
                _linkDot.anchorMin = _linkDot.anchorMax = new Vector2(0.5f, 0.5f);
                _linkDot.sizeDelta = new Vector2(8, 8);
                _linkDot.localEulerAngles = new Vector3(0, 0, 45);
            }
            if (!_link.gameObject.activeSelf) { _link.gameObject.SetActive(true); }
            _link.localPosition = Vector3.zero;
            // GetWorldCorners gives bottom-left, top-left, top-right, bottom-right, so the start
            // is the middle of the tab's right edge.
            open.GetWorldCorners(_lc);
            var from = (_lc[2] + _lc[3]) / 2;
            chest.GetWorldCorners(_lc);
            float inset = 24 * Root.Canvas.transform.lossyScale.y;
            // The end sits on the chest's left edge at the start's height, clamped 24 canvas units
            // inside the chest's top and bottom.
            var to = new Vector3(_lc[0].x, Mathf.Clamp(from.y, _lc[0].y + inset, _lc[1].y - inset), from.z);
            Vector2 a = open.InverseTransformPoint(from);
            Vector2 b = open.InverseTransformPoint(to);
            var d = b - a;
            // The line's pivot is its left end, so it is placed at the start, sized to the
            // distance and turned by atan2 of the offset.
            _linkLine.localPosition = a;
            _linkLine.sizeDelta = new Vector2(d.magnitude, 2);
            _linkLine.localEulerAngles = new Vector3(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            _linkDot.localPosition = b;
        }

        /// <summary>
        /// Builds a side tab under the frame: its own canvas one sorting step above the root, a
        /// clipping rect, and a boxed button with an icon and tooltip. With down set, width and
        /// height swap and the box is pushed 12 units up instead of left.
        /// </summary>
        private static RectTransform EdgeTab(string name, bool left, string icon, string topic, string text, System.Action click, ThemeData t, InventoryGui g, bool down = false)
        {
            var tabRoot = Kit.At(Kit.Node(_frame, name), 0, 0, down ? 60 : 52, down ? 52 : 60);
            var canvas = tabRoot.gameObject.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = (_frame.GetComponentInParent<Canvas>()?.rootCanvas.sortingOrder ?? 600) + 1;
            tabRoot.gameObject.AddComponent<GraphicRaycaster>();
            var clip = Kit.Fill(Kit.Node(tabRoot, "Clip"), 0);
            clip.gameObject.AddComponent<RectMask2D>();
            var (tab, fill) = Kit.Box(clip, "Tab", Theme.C(t.glass), Theme.C(t.line2), 10);
            tab.raycastTarget = true;
            if (down) { Kit.At(tab.rectTransform, 0, -12, UbSlot, StripPitch); }
            else { Kit.At(tab.rectTransform, left ? 0 : -12, 0, StripPitch, UbSlot); }
            var img = Kit.Img(tab.rectTransform, "Icon", Kit.Icon(icon), new Color(1, 1, 1, 0.75f), false);
            img.preserveAspect = true;
            if (down) { Kit.At(img.rectTransform, 18, 26, 24, 24); }
            else { Kit.At(img.rectTransform, left ? 14 : 26, 18, 24, 24); }
            var button = tab.gameObject.AddComponent<Button>();
            button.targetGraphic = fill;
            var colors = button.colors;
            colors.highlightedColor = new Color(1.3f, 1.3f, 1.35f);
            button.colors = colors;
            // The action runs through a lambda, so the given delegate is called on each click.
            button.onClick.AddListener(() => click());
            var tip = tab.gameObject.AddComponent<UITooltip>();
            var proto = g.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>();
            // The tooltip only gets a prefab and text when the game's grid cell has a tooltip to
            // copy.
            if (proto != null)
            {
                tip.m_tooltipPrefab = proto.m_tooltipPrefab;
                tip.Set(topic, text);
            }
            return tabRoot;
        }

        /// <summary>
        /// Tints a tab as on (white icon, accent box) or off (75 % icon, plain line colour). It
        /// does nothing without an Icon child.
        /// </summary>
        private static void Tint(RectTransform tab, bool folded)
        {
            var icon = tab != null ? tab.GetComponentsInChildren<Image>(true).FirstOrDefault(i => i.name == "Icon") : null;
            if (icon == null) { return; }
            icon.color = folded ? Color.white : new Color(1, 1, 1, 0.75f);
            var box = tab.GetComponentsInChildren<Image>(true).FirstOrDefault(i => i.name == "Tab");
            if (box != null) { box.color = folded ? Theme.C(Plugin.Instance.ThemeData.accent) : Theme.C(Plugin.Instance.ThemeData.line2); }
        }

        /// <summary>
        /// Frame y of the bag grid's bottom: BagTop plus the inventory rows, less the last gap.
        /// </summary>
        private static float GridBottom { get { return BagTop + InvRows * Pitch - 7; } }
        private static int ExtraCount { get { return Pov.Drives ? Pov.SmallCount : _azuExtras.Count; } }
        /// <summary>
        /// Bottom of two bands of special rows below the grid, plus 14.
        /// </summary>
        private static float PovButtonsTop { get { return GridBottom + 12 + 2 * (PovLabel + Slot) + 14; } }
        private static float PovBottom { get { return PovButtonsTop + 4; } }

        /// <summary>
        /// Shows or hides the purse tab to match open, and returns its spot only while open.
        /// </summary>
        private static RectTransform PovPurseSpot(bool open)
        {
            if (_povPurse == null) { return null; }
            if (_povPurse.gameObject.activeSelf != open) { _povPurse.gameObject.SetActive(open); }
            return open ? _povPurseSpot : null;
        }

        /// <summary>
        /// Flips popup i. When it opens it moves to the front and its canvas sorts 50 above the
        /// root, if nothing has set that yet.
        /// </summary>
        internal static void PovPopToggle(int i)
        {
            var pop = _povPops[i];
            if (pop == null) { return; }
            bool show = !pop.gameObject.activeSelf;
            pop.gameObject.SetActive(show);
            if (show) { pop.SetAsLastSibling(); }
            var canvas = pop.GetComponent<Canvas>();
            if (show && canvas != null && !canvas.overrideSorting)
            {
                canvas.overrideSorting = true;
                canvas.sortingOrder = canvas.rootCanvas.sortingOrder + 50;
            }
        }

        /// <summary>
        /// Cell i of a popup, or null while the popup is hidden or for i of 4 and above.
        /// </summary>
        private static RectTransform PovPopCell(int group, int i)
        {
            if (_povPops[group] == null || !_povPops[group].gameObject.activeInHierarchy || i >= 4) { return null; }
            return _povPopCells[group][i];
        }

        private static RectTransform PovSpot(string name) { return null; }

        /// <summary>
        /// Hides any Pov cell that has not been asked for in the last 1.5 seconds. LayBelts calls
        /// this each pass while Pov.Drives is set.
        /// </summary>
        internal static void PovCellsTidy()
        {
            foreach (var kv in _povCells)
            {
                if (kv.Value == null || !kv.Value.gameObject.activeSelf) { continue; }
                if (!_povCellAt.TryGetValue(kv.Key, out var seen) || Time.unscaledTime - seen > 1.5f) { kv.Value.gameObject.SetActive(false); }
            }
        }

        /// <summary>
        /// Returns a rounded backing cell for a special-row spot, creating it on first use. The
        /// cell is stamped with the time so PovCellsTidy keeps it. Returns null while the bag is
        /// hidden.
        /// </summary>
        private static RectTransform PovCell(int row, int col)
        {
            if (_frame == null) { return null; }
            if (!_bagShown) { return null; }
            // The key assumes fewer than 8 columns, so row 1 column 2 becomes 10.
            int key = row * 8 + col;
            if (!_povCells.TryGetValue(key, out var cell) || cell == null)
            {
                _povCells[key] = cell = Kit.Node(_frame, "pov-cell");
                var box = Kit.Panel(cell, "Box", Theme.C(Plugin.Instance.ThemeData.raised), 9);
                Kit.Fill(box.rectTransform, 0);
                box.raycastTarget = false;
            }
            _povCellAt[key] = Time.unscaledTime;
            if (!cell.gameObject.activeSelf) { cell.gameObject.SetActive(true); }
            // Placed from x 315 like the bag grid, one band (PovLabel + Slot, 84 at normal size)
            // per row. Row 1 column 2 at normal size lands at x 449, y GridBottom + 88.
            return Kit.At(cell, 315 + col * Pitch, GridBottom - 32 + 12 + PovLabel + row * (PovLabel + Slot), Slot, Slot);
        }

        internal static bool MinTabs { get { return true; } }
        /// <summary>
        /// Side-tab slots used before the key tab: 3 for Pov (purse, quiver, utility), then one
        /// each for Fate Woven, mods and rows. With Pov and rows on it is 4, so the key tab sits at
        /// y 310, the trash at 376 and the first bag tab at 442.
        /// </summary>
        private static int EdgeFirst => (Pov.Drives ? 3 : 0) + (FateWoven.On ? 1 : 0) + (Equipment.ModsCount > 0 ? 1 : 0) + (SpecialRows.On ? 1 : 0);

        /// <summary>
        /// Rows of extra slots below the grid: 2 with Pov, Es or own rows, 0 when special rows are
        /// on otherwise, and for Azu one row per 8 quick slots, at least 1. For example, 9 quick
        /// slots give 2.
        /// </summary>
        private static int ModRowCount
        {
            get
            {
                if (Pov.Drives || Es.Drives || OwnRows) { return 2; }
                if (SpecialRows.On) { return 0; }
                if (!Azu.Drives || SpecialRows.On) { return 0; }
                return Mathf.Max(1, (_azuQuick.Count + 7) / 8);
            }
        }

        /// <summary>
        /// Height below the grid taken by those rows, less 72. At normal size 2 rows give 106 and 0
        /// rows give −72.
        /// </summary>
        private static float MinPov { get { return (ModRowCount > 0 ? ModRowCount * (PovLabel + Slot) + 10 : 0) - 72; } }
        /// <summary>
        /// The trash row starts 30 below the grid plus MinPov. The bag panel's height ends one slot
        /// below it.
        /// </summary>
        private static float TrashTop => GridBottom + 30 + MinPov;
        private static bool BeltColumns { get { return !BeltRows && !BeltBlocks; } }
        private static float StatsH { get { return _stats == null ? 210 : _stats.Height; } }

        /// <summary>
        /// Bottom of the left column: the stats card when stats are shown, the equipment area in
        /// most cases, and a fixed height for the skills view under Pov.
        /// </summary>
        private static float LeftBottom
        {
            get
            {
                if (_eq != null && _eq.OnStats) { return StatsTabTop + StatsH; }
                if (_eq == null || !_eq.OnSkills || !Pov.Drives) { return 519 - Equipment.Lift + Equipment.ExtraRowsBelow(ExtraCount) + EsBelow; }
                return Pov.SkillsFrozen ? 573 : 907;
            }
        }

        private static float PanelBottom { get { return PanelBottomOwn; } }
        private static float PanelBottomOwn => TrashTop + UbSlot;
        /// <summary>
        /// FrameH comes from the bag panel's bottom. PlaceFrame uses it for the frame's height.
        /// </summary>
        internal static float FrameH { get { return PanelBottom + 18 - 32; } }

        /// <summary>
        /// Places an Azu-added cell at its design spot relative to cell (0,0). The cell is shown
        /// only when its slot is unknown and holds an item. It keeps a small name caption that
        /// carries the slot name only for a known, empty slot.
        /// </summary>
        private static void AzuCell(Transform c, InventoryElement el, Inventory inv, Vector2 origin)
        {
            Vector2 a = CellDesign(el.Position.x, el.Position.y);
            var rt = (RectTransform)c;
            Vector2 d = origin + new Vector2(a.x, -a.y);
            if (rt.anchoredPosition != d) { rt.anchoredPosition = d; }
            var s = Azu.SlotAt(inv, el.Position.x, el.Position.y);
            var item = inv.GetItemAt(el.Position.x, el.Position.y);
            bool show = !s.Known && item != null;
            if (c.gameObject.activeSelf != show) { c.gameObject.SetActive(show); }
            var lab = c.Find("elrivia-azuname") as RectTransform;
            if (lab == null)
            {
                var text = Kit.Text(c, "elrivia-azuname", "", Fonts.Mono, 8.5f, new Color(1f, 1f, 1f, 0.35f));
                text.alignment = TextAlignmentOptions.Center;
                text.textWrappingMode = TextWrappingModes.Normal;
                Kit.Fill(text.rectTransform, 4);
                text.raycastTarget = false;
                lab = text.rectTransform;
            }
            var txt = lab.GetComponent<TextMeshProUGUI>();
            string word = item == null && s.Known ? s.Name : "";
            if (txt.text != word) { txt.text = word; }
            // AzuBind only restyles a binding caption that still auto-sizes; otherwise it just
            // moves it.
            AzuBind(c, false);
        }

        /// <summary>
        /// Hides the extra-slots equipment panel and sorts active Es slots. Four ids get fixed
        /// spots in row 0, Ammo3 gets row −1, and every other slot that the doll, quick, food and
        /// ammo lists do not claim becomes a mod slot numbered in order.
        /// </summary>
        private static void EsPanels(InventoryGui g)
        {
            var panel = g.m_player != null ? g.m_player.Find("ExtraSlotsEquipmentPanel") : null;
            if (panel != null)
            {
                var group = panel.GetComponent<CanvasGroup>();
                // A group added only to hide the panel goes into _azuHidden, so AzuRestore removes
                // it.
                if (group == null) { group = panel.gameObject.AddComponent<CanvasGroup>(); _azuHidden.Add(group); }
                if (group.alpha != 0) { group.alpha = 0; group.blocksRaycasts = false; group.interactable = false; }
            }
            _esPlace.Clear();
            _esMods.Clear();
            var cursor = new EsCursor { row = 1, col = 0 };
            var inv = Player.m_localPlayer?.GetInventory();
            var slots = Es.Slots;
            foreach (var sl in slots)
            {
                if (!sl.Active) { continue; }
                if (sl.Id == "ExtraUtility3") { _esPlace[sl.Id] = (0, 0); }
                else if (sl.Id == "ExtraUtility4") { _esPlace[sl.Id] = (0, 3); }
                else if (sl.Id == "Ammo1") { _esPlace[sl.Id] = (0, 1); }
                else if (sl.Id == "Ammo2") { _esPlace[sl.Id] = (0, 2); }
            }
            foreach (var sl in slots)
            {
                if (sl.Active && sl.Id == "Ammo3") { _esPlace[sl.Id] = (-1, 0); }
            }
            foreach (var sl in slots)
            {
                if (sl.Active && !_esPlace.ContainsKey(sl.Id) && Es.DollCell(sl.Id) == null && Es.Quick(sl.Id) < 0 && Es.Food(sl.Id) < 0 && Es.Ammo(sl.Id) < 0)
                {
                    // Misc slots only count while they hold an item, so empty ones take no space.
                    if (!sl.Id.StartsWith("Misc") || inv != null && inv.GetItemAt(sl.Cell.x, sl.Cell.y) != null) { _esMods[sl.Id] = _esMods.Count; }
                }
            }
            // The mod count drives the mods tab and EdgeFirst. EsBelow is derived from the cursor:
            // rows past the first add 61 each plus 12, so a last row of 2 gives 134. With the
            // cursor left at row 1, column 0 it is 0.
            Equipment.ModsCount = _esMods.Count;
            { var last = cursor.col > 0 ? cursor.row : cursor.row - 1; EsBelow = last >= 1 ? last * 61 + 12 : 0; }
        }

        /// <summary>
        /// Places one Es cell each tick. Doll, fixed and mod slots copy the size and world position
        /// of the matching equipment cell. Quick slots below 6 and food slots below 3 go into the
        /// special rows. Inactive or unplaced slots are hidden.
        /// </summary>
        private static void EsCell(Transform c, InventoryElement el, Inventory inv, Vector2 origin)
        {
            var rt = (RectTransform)c;
            if (!Es.At(el.Position.x, el.Position.y, out Es.Slot slot) || !slot.Active)
            {
                if (c.gameObject.activeSelf) { c.gameObject.SetActive(false); }
                return;
            }
            string doll = Es.DollCell(slot.Id);
            int quick = Es.Quick(slot.Id);
            int food = Es.Food(slot.Id);
            RectTransform target = null;
            bool inRow = false;
            if (doll != null) { target = _eq?.DollCell(doll); }
            else if (quick >= 0 || food >= 0) { inRow = quick >= 0 ? quick < 6 : food < 3; }
            else if (_esPlace.TryGetValue(slot.Id, out var place)) { target = _eq?.EsCell(place.R, place.C); }
            else if (_esMods.TryGetValue(slot.Id, out var mod)) { target = _eq?.ModCell(mod); }
            bool show = target != null || inRow;
            if (c.gameObject.activeSelf != show) { c.gameObject.SetActive(show); }
            if (!show) { return; }
            if (inRow)
            {
                // Food goes on band 0 and quick slots on band 1, each at its own index as the
                // column.
                var a = CellDesign(quick >= 0 ? quick : food, SpecialRows.Start + (quick >= 0 ? 1 : 0));
                var d = origin + new Vector2(a.x, -a.y);
                if (rt.localScale != Vector3.one) { rt.localScale = Vector3.one; }
                if (rt.anchoredPosition != d) { rt.anchoredPosition = d; }
                if (rt.sizeDelta != new Vector2(Slot, Slot)) { rt.sizeDelta = new Vector2(Slot, Slot); }
            }
            else
            {
                // The scale is the ratio of lossy scales, so the cell looks the same size as its
                // target whatever the parents' scale. Each value is only written when it differs,
                // so stable frames touch nothing.
                float scale = target.lossyScale.x / Mathf.Max(0.0001f, rt.parent.lossyScale.x);
                if (Mathf.Abs(rt.localScale.x - scale) > 0.0001f) { rt.localScale = new Vector3(scale, scale, 1); }
                if (rt.pivot != new Vector2(0.5f, 0.5f)) { rt.pivot = new Vector2(0.5f, 0.5f); }
                if (rt.sizeDelta != target.rect.size) { rt.sizeDelta = target.rect.size; }
                var pos = target.TransformPoint(target.rect.center);
                if ((rt.position - pos).sqrMagnitude > 0.01f) { rt.position = pos; }
            }
            EsBind(c, slot, inRow);
        }

        /// <summary>
        /// Hides the game's binding number and shows a small caption: the key for quick, food and
        /// ammo slots, or the slot's name otherwise. With above set, it sits 15 units above the
        /// cell's top edge instead of 4 inside.
        /// </summary>
        private static void EsBind(Transform cell, Es.Slot sl, bool above = false)
        {
            var binding = cell.Find("binding")?.GetComponent<TMP_Text>();
            if (binding != null && binding.gameObject.activeSelf) { binding.gameObject.SetActive(false); }
            var lab = cell.Find("elrivia-esname")?.GetComponent<TMP_Text>();
            if (lab == null)
            {
                lab = Kit.Text(cell, "elrivia-esname", "", Fonts.Mono, 8.5f, new Color(1, 1, 1, 0.5f));
                lab.raycastTarget = false;
                Label(lab, Fonts.Mono, 8.5f, new Color(1, 1, 1, 0.5f), TextAlignmentOptions.Top, new Vector2(0.5f, 1), new Vector2(0, -4), new Vector2(Slot - 8, 12));
                lab.textWrappingMode = TextWrappingModes.NoWrap;
                lab.overflowMode = TextOverflowModes.Ellipsis;
            }
            string word = Es.Quick(sl.Id) >= 0 || Es.Food(sl.Id) >= 0 || Es.Ammo(sl.Id) >= 0 ? sl.Key : sl.Name;
            if (lab.text != word) { lab.text = word; }
            lab.transform.SetAsLastSibling();
            var want = above ? new Vector2(0, StripGap) : new Vector2(0, -4);
            if (lab.rectTransform.anchoredPosition != want) { lab.rectTransform.anchoredPosition = want; }
        }

        /// <summary>
        /// Moves the binding caption above or inside the cell. The first call on a caption that
        /// still auto-sizes restyles it, which turns auto-sizing off, so later calls only move it.
        /// </summary>
        private static void AzuBind(Transform cell, bool above = false)
        {
            var lab = cell.Find("binding")?.GetComponent<TMP_Text>();
            if (lab == null) { return; }
            var want = above ? new Vector2(0, StripGap) : new Vector2(0, -4);
            if (!lab.enableAutoSizing) { if (lab.rectTransform.anchoredPosition != want) { lab.rectTransform.anchoredPosition = want; } return; }
            Label(lab, Fonts.Mono, 8.5f, new Color(1, 1, 1, 0.45f), TextAlignmentOptions.Top, new Vector2(0.5f, 1), want, new Vector2(Slot - 8, 12));
            lab.textWrappingMode = TextWrappingModes.NoWrap; lab.overflowMode = TextOverflowModes.Ellipsis;
        }

        /// <summary>
        /// Finds the quick-access bar under the HUD once and keeps it invisible and unclickable. An
        /// added group goes into _azuHidden.
        /// </summary>
        private static void AzuQuickBar()
        {
            if (_azuBar == null)
            {
                var bar = Hud.instance != null ? Hud.instance.m_rootObject.transform.Find("AzuEPI_QuickAccessBar") : null;
                if (bar == null) { return; }
                _azuBar = bar.GetComponent<CanvasGroup>();
                if (_azuBar == null) { _azuBar = bar.gameObject.AddComponent<CanvasGroup>(); _azuHidden.Add(_azuBar); }
            }
            if (_azuBar.alpha != 0) { _azuBar.alpha = 0; _azuBar.blocksRaycasts = false; }
        }

        /// <summary>
        /// Places one Azu slot element. Known slots show if they are doll slots, non-armour, or
        /// armour holding an unequipped item. Unknown slots show only when they hold an item. The
        /// element then copies its equipment target or goes to its design spot.
        /// </summary>
        private static void AzuSlotCell(InventoryElement e, Inventory inv, RectTransform cell00, RectTransform root)
        {
            var rt = (RectTransform)e.transform;
            var slot = Azu.SlotAt(inv, e.Position.x, e.Position.y);
            var item = inv.GetItemAt(e.Position.x, e.Position.y);
            string doll = Azu.DollSlot(slot);
            bool show = slot.Known ? doll != null || (!slot.Armour || item != null && !item.m_equipped) : item != null;
            if (e.gameObject.activeSelf != show) { e.gameObject.SetActive(show); }
            if (!show) { return; }
            // Extra slots map by their index in the sorted list. A doll or extra slot whose target
            // does not exist yet is hidden.
            int extra = doll == null && !slot.Quick ? _azuExtras.IndexOf(e) : -1;
            RectTransform target = doll != null ? _eq?.DollCell(doll) : extra >= 0 ? _eq?.ExtraCell(extra) : null;
            if ((doll != null || extra >= 0) && target == null) { e.gameObject.SetActive(false); return; }
            int quick = slot.Quick ? _azuQuick.IndexOf(e) : -1;
            // A quick slot missing from the list means the scan is stale, so the next AzuPanels
            // call rescans at once.
            if (slot.Quick && quick < 0) { _azuScan = 0; }
            // Quick slots fill the rows below the normal rows, 8 per row: index 9 goes to column 1
            // of the second row.
            var at = quick >= 0 ? CellDesign(quick % 8, Azu.NormalRows + quick / 8) : CellDesign(e.Position.x, e.Position.y);
            var size = target != null ? target.rect.size : cell00.sizeDelta;
            float scale = (target != null ? target : root).lossyScale.x / Mathf.Max(0.0001f, rt.parent.lossyScale.x);
            if (Mathf.Abs(rt.localScale.x - scale) > 0.0001f) { rt.localScale = new Vector3(scale, scale, 1); }
            var pivot = target != null ? new Vector2(0.5f, 0.5f) : cell00.pivot;
            if (rt.pivot != pivot) { rt.pivot = pivot; }
            if (rt.sizeDelta != size) { rt.sizeDelta = size; }
            // Without a target the element is placed at cell (0,0)'s world position plus the
            // design offset turned into world units by the grid root.
            var pos = target != null ? target.TransformPoint(target.rect.center) : cell00.position + root.TransformVector(new Vector3(at.x, -at.y, 0));
            if ((rt.position - pos).sqrMagnitude > 0.01f) { rt.position = pos; }
            AzuBind(rt, quick >= 0);
        }

        /// <summary>
        /// Moves the character page out of the crafting panel (through the ledger) and hides the
        /// rest of crafting while an Azu screen is up. About once a second it rescans and sorts the
        /// Azu slots, skins active screens and fades out the panels in AzuPanelNames.
        /// </summary>
        private static void AzuPanels(InventoryGui g)
        {
            var page = g.m_crafting.Find("AzuEPI_CharacterPage");
            if (page != null)
            {
                var from = g.m_crafting;
                int index = from.GetSiblingIndex();
                _l.Do(() => { page.SetParent(from.parent, true); }, () => { if (page != null && from != null) { page.SetParent(from, true); } });
                // The page goes right after the crafting panel in the parent's order.
                page.SetSiblingIndex(index + 1);
            }
            bool screen = false;
            foreach (var n in AzuScreens)
            {
                var s = g.m_crafting.transform.Find(n);
                if (s != null && s.gameObject.activeSelf) { screen = true; break; }
            }
            if (screen != _azuScreenShown)
            {
                _azuScreenShown = screen;
                if (screen)
                {
                    // Every crafting child except the Azu objects and this mod's panel is faded
                    // out and stops taking clicks. The old values are stored so they can be
                    // restored exactly.
                    foreach (Transform child in g.m_crafting.transform)
                    {
                        if (child.name.StartsWith("AzuEPI_") || child.name == "elrivia-panel") { continue; }
                        var group = child.GetComponent<CanvasGroup>();
                        bool added = group == null;
                        if (added) { group = child.gameObject.AddComponent<CanvasGroup>(); }
                        _underScreen.Add((group, added, group.alpha, group.blocksRaycasts));
                        group.alpha = 0;
                        group.blocksRaycasts = false;
                    }
                }
                else
                {
                    // When no screen is up, saved values go back and groups added here are
                    // destroyed.
                    foreach (var s in _underScreen)
                    {
                        if (s.G == null) { continue; }
                        if (s.Added) { Object.Destroy(s.G); } else { s.G.alpha = s.Alpha; s.G.blocksRaycasts = s.Blocks; }
                    }
                    _underScreen.Clear();
                }
            }
            // The rescan below runs at most once a second, unless something resets _azuScan to 0.
            if (Time.unscaledTime < _azuScan) { return; }
            _azuScan = Time.unscaledTime + 1;
            _azuSlots.Clear();
            foreach (var el in g.GetComponentsInChildren<InventoryElement>(true))
            {
                if (el.name.StartsWith("AzuEPI_Slot")) { _azuSlots.Add(el); }
            }
            var inv = Player.m_localPlayer?.GetInventory();
            _azuExtras.Clear();
            _azuQuick.Clear();
            if (inv != null)
            {
                foreach (var el in _azuSlots)
                {
                    var slot = Azu.SlotAt(inv, el.Position.x, el.Position.y);
                    if (slot.Known && slot.Quick) { _azuQuick.Add(el); }
                    else if (slot.Known && Azu.DollSlot(slot) == null) { _azuExtras.Add(el); }
                }
            }
            // Orders by row, then column, so index order matches reading order.
            System.Comparison<InventoryElement> byPlace = (p, q) => p.Position.y == q.Position.y ? p.Position.x.CompareTo(q.Position.x) : p.Position.y.CompareTo(q.Position.y);
            _azuExtras.Sort(byPlace);
            _azuQuick.Sort(byPlace);
            foreach (var tr in g.GetComponentsInChildren<Transform>(true))
            {
                if (System.Array.IndexOf(AzuScreens, tr.name) >= 0 && tr.gameObject.activeInHierarchy)
                {
                    // An active screen inside crafting moves to the front, and its own background
                    // is cleared so the skin shows.
                    if (tr.parent == g.m_crafting.transform && tr.GetSiblingIndex() != tr.parent.childCount - 1) { tr.SetAsLastSibling(); }
                    EpicSkin.Skin(tr);
                    var bkg = tr.parent == g.m_crafting.transform ? tr.GetComponent<Image>() : null;
                    if (bkg != null && bkg.color.a > 0) { bkg.color = Color.clear; }
                }
                else if (System.Array.IndexOf(AzuPanelNames, tr.name) >= 0)
                {
                    var group = tr.GetComponent<CanvasGroup>();
                    if (group == null) { group = tr.gameObject.AddComponent<CanvasGroup>(); _azuHidden.Add(group); }
                    if (group.alpha != 0) { group.alpha = 0; group.blocksRaycasts = false; group.interactable = false; }
                }
            }
        }

        /// <summary>
        /// Puts back anything hidden for an Azu screen and destroys every group added only to hide
        /// Azu objects.
        /// </summary>
        internal static void AzuRestore() { if (_azuScreenShown) { _azuScreenShown = false; foreach (var s in _underScreen) { if (s.G == null) { continue; } if (s.Added) { Object.Destroy(s.G); } else { s.G.alpha = s.Alpha; s.G.blocksRaycasts = s.Blocks; } } _underScreen.Clear(); } foreach (var g in _azuHidden) { if (g != null) { Object.Destroy(g); } } _azuHidden.Clear(); }
        /// <summary>
        /// Every 0.5 seconds, when the number of texts has changed, gives dark text the edged font
        /// material so it reads against the glass. Text with luma below 0.6 also takes the theme's
        /// dim colour with its own alpha. Each swap goes through the ledger.
        /// </summary>
        private static void Legible()
        {
            if (_frame == null || Time.unscaledTime < _legibleNext) { return; }
            _legibleNext = Time.unscaledTime + 0.5f;
            var texts = _for != null ? _for.GetComponentsInChildren<TMP_Text>(true) : _frame.parent.GetComponentsInChildren<TMP_Text>(true);
            if (texts.Length == _legibleCount) { return; }
            _legibleCount = texts.Length;
            var dim = Theme.C(Plugin.Instance.ThemeData.dim);
            foreach (var x in texts)
            {
                if (x == null || x.font == null) { continue; }
                var c = x.color;
                // Luma from the 0.299/0.587/0.114 weights: grey 0.5 gives 0.5, so it is both edged
                // and recoloured. Text above 0.8 or nearly transparent is skipped.
                var lum = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
                if (lum > 0.8f || c.a < 0.2f) { continue; }
                var edged = Fonts.Edged(x.font);
                if (edged == null || x.fontSharedMaterial == edged) { continue; }
                var m0 = x.fontSharedMaterial; var c0 = x.color;
                _l.Do(() => { x.fontSharedMaterial = edged; if (lum < 0.6f) { x.color = new Color(dim.r, dim.g, dim.b, c0.a); } },
                      () => { if (x != null) { x.fontSharedMaterial = m0; x.color = c0; } });
            }
        }

        /// <summary>
        /// Moves each special-row cell (from Start up to, but not including, EqRow) to its
        /// CellDesign spot relative to cell (0,0) and sizes it to BeltSlot. It does nothing without
        /// special rows or a (0,0) cell.
        /// </summary>
        private static void ReplaceBelt()
        {
            if (_for == null || !SpecialRows.On) { return; }
            RectTransform cell00 = null;
            var belt = new List<InventoryElement>();
            foreach (Transform c in _for.m_playerGrid.m_gridRoot)
            {
                var el = c.GetComponent<InventoryElement>();
                if (el == null) { continue; }
                if (el.Position.x == 0 && el.Position.y == 0) { cell00 = (RectTransform)c; }
                else if (el.Position.y >= SpecialRows.Start && el.Position.y < SpecialRows.EqRow) { belt.Add(el); }
            }
            if (cell00 == null) { return; }
            foreach (var el in belt)
            {
                var at = CellDesign(el.Position.x, el.Position.y);
                var rt = (RectTransform)el.transform;
                rt.anchoredPosition = cell00.anchoredPosition + new Vector2(at.x, -at.y);
                rt.sizeDelta = new Vector2(BeltSlot, BeltSlot);
            }
        }

        /// <summary>
        /// Runs on each Tick. It refreshes text legibility, bag tabs, and the rows, mods and Fate
        /// Woven tabs every time, then places the key, trash, Pov tabs, popups, pouch, belt line
        /// and captions only when the layout key changes.
        /// </summary>
        private static void LayBelts()
        {
            Legible();
            TickBagTabs();
            if (_rowsTab != null)
            {
                bool on = SpecialRows.On;
                if (_rowsTab.gameObject.activeSelf != on) { _rowsTab.gameObject.SetActive(on); }
                if (on)
                {
                    // The rows tab sits in the last slot before the key tab.
                    Kit.At(_rowsTab, BagX + BagW - 1, 46 + 66 * (EdgeFirst - 1), Header, UbSlot);
                    bool lit = Cfg.SlotRows.Value;
                    if (lit != _rowsLit) { _rowsLit = lit; Tint(_rowsTab, lit); }
                }
            }
            if (_modsTab != null)
            {
                bool on = Equipment.ModsCount > 0;
                if (_modsTab.gameObject.activeSelf != on) { _modsTab.gameObject.SetActive(on); }
                if (on)
                {
                    // The mods tab sits just above the rows tab, or in the rows tab's slot when
                    // there are no special rows.
                    Kit.At(_modsTab, BagX + BagW - 1, 46 + 66 * (EdgeFirst - 1 - (SpecialRows.On ? 1 : 0)), Header, UbSlot);
                    bool lit = _eq != null && _eq.OnMods;
                    if (lit != _modsLit) { _modsLit = lit; Tint(_modsTab, lit); }
                }
            }
            if (_fwTab != null)
            {
                // Fate Woven takes slot 3 after the three Pov tabs, or slot 0.
                Kit.At(_fwTab, BagX + BagW - 1, 46 + 66 * (Pov.Drives ? 3 : 0), Header, UbSlot);
                FateWoven.Park(_fwTab);
                FateWoven.Share(InventoryGui.instance);
                bool lit = FateWoven.Open;
                if (lit != _fwLit) { _fwLit = lit; Tint(_fwTab, lit); }
            }
            if (Pov.Drives) { PovCellsTidy(); }
            // Packs what the layout depends on into one number: Start × 4, EsBelow × 1000, then
            // high bits for UnderBag, EdgeFirst and SlotRows. Start 5, EdgeFirst 1 and SlotRows on
            // give 20 + 33554432 + 536870912.
            int key = SpecialRows.Start * 4 + Mathf.RoundToInt(EsBelow) * 1000 + (UnderBag ? 16777216 : 0) + EdgeFirst * 33554432 + (Cfg.SlotRows.Value ? 536870912 : 0);
            if (_beltLine == null || _beltsLaid == key) { return; }
            _beltsLaid = key;
            foreach (var label in _beltLabels)
            {
                if (label != null && label.gameObject.activeSelf) { label.gameObject.SetActive(false); }
            }
            // Key tab at EdgeFirst, trash one slot below it. Pov's purse takes y 46 and its quiver
            // and utility tabs slots 1 and 2, with popups opening 6 units past the tab column.
            _trash?.MoveTo(BagX + BagW - 1, 46 + 66 * (EdgeFirst + 1));
            if (_keyTab != null) { Kit.At(_keyTab, BagX + BagW - 1, 46 + 66 * EdgeFirst, Header, UbSlot); }
            for (int k = 0; k < 2; k++)
            {
                float y = 46 + 66 * (k + 1);
                float x = BagX + BagW - 1;
                if (_povTabs[k] != null) { Kit.At(_povTabs[k], x, y, Header, UbSlot); }
                if (k == 0 && _povPurse != null) { Kit.At(_povPurse, x, 46, Header, UbSlot); }
                if (_povPops[k] != null) { Kit.At(_povPops[k], x + 1 + Header + 6, y, 208, UbSlot); }
            }
            var pouch = _frame.Find("KeyPouch") as RectTransform;
            if (pouch != null) { Kit.At(pouch, BagX + BagW + Header + 6, 46 + 66 * EdgeFirst, 208, 200); }
            if (_beltLine.gameObject.activeSelf) { _beltLine.gameObject.SetActive(false); }
            // Rows layout: the belt line and captions run across the whole frame as a strip, or
            // under the bag. Special-row cells are moved into place too.
            if (BeltRows)
            {
                if (Strip) { Kit.At(_beltLine, 19, BeltTop - 32 - StripGap, 795, 1); }
                else { Kit.At(_beltLine, 285, BeltTop - 32 - StripGap, 529, 1); }
                ReplaceBelt();
                for (int i = 0; i < _beltLabels.Count; i++)
                {
                    if (_beltLabels[i] == null) { continue; }
                    if (Strip) { Kit.At(_beltLabels[i], 19 + StripX(i, 0), BeltTop - 32 + 2, 120, 14); }
                    else { Kit.At(_beltLabels[i], 285 + (i == 2 ? MeadsX : 0), BeltTop - 32 + (i == 1 ? 0 : RowLabel + RowPitch) + 2 + (UnderBag ? 4 : 0), 120, 14); }
                }
                return;
            }
            // Blocks layout: captions 157 units apart below the bag grid.
            if (BeltBlocks)
            {
                Kit.At(_beltLine, 285, GridBottom + 16 - 32, 529, 1);
                for (int i = 0; i < _beltLabels.Count; i++)
                {
                    if (_beltLabels[i] != null) { Kit.At(_beltLabels[i], 285 + i * BlockStep, BlockTop - 20 - 32, 127, 14); }
                }
                return;
            }
            // Columns layout: fixed spots at the lower left, captions 90 apart.
            Kit.At(_beltLine, 19, 479, 240, 1);
            for (int i = 0; i < _beltLabels.Count; i++)
            {
                if (_beltLabels[i] != null) { Kit.At(_beltLabels[i], 19 + i * 90, 494, UbSlot, 14); }
            }
        }

        /// <summary>
        /// Distance between neighbouring cells: 67 at normal size, 56 compact.
        /// </summary>
        private static float Pitch { get { return Slot + Gap; } }

        /// <summary>
        /// Two mono captions over the same rect, one left-aligned and one right-aligned. The right
        /// one is returned so the caller can update it, as Tick does with the slot counts.
        /// </summary>
        private static TextMeshProUGUI SectionLabel(RectTransform frame, string text, string note, float x, float y, float w, ThemeData t)
        {
            var label = Kit.Text(frame, "elrivia-label", text, Fonts.Mono, 11, Theme.C(t.mute));
            label.characterSpacing = 8;
            Kit.At(label.rectTransform, x, y, w, 14);
            var right = Kit.Text(frame, "elrivia-label-note", note, Fonts.Mono, 11, Theme.C(t.mute));
            right.characterSpacing = 8;
            right.alignment = TextAlignmentOptions.TopRight;
            Kit.At(right.rectTransform, x, y, w, 14);
            return right;
        }

        /// <summary>
        /// Title and body split by one newline, which the Sort button's tooltip relies on.
        /// </summary>
        private static string SortTip()
        {
            return "Sort · " + InvActions.SortModes[InvActions.SortMode] + "\nClick to sort. Click again within 2 seconds for the next order.";
        }

        private static float Action(RectTransform head, float x, string label, string icon, ThemeData t, string tip, System.Action on)
        {
            var (box, fill) = Kit.Box(head, "elrivia-act", Theme.C(t.raised), Theme.C(t.glassLine), 8);
            var text = Kit.Text(box.rectTransform, "T", label, Fonts.Medium, 12.5f, Theme.C(t.dim));
            text.alignment = TextAlignmentOptions.MidlineLeft;
            // Icon-only buttons are a 30-unit square; labelled ones are the text width plus 35.
            // The return adds a 6-unit gap, so a 50-wide label gives w 85 and moves x on by 91.
            float w = label.Length == 0 ? 30 : Kit.W(text) + 14 + 21;
            // Anchored on its left edge at x, vertically centred in the header.
            var rt = box.rectTransform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0, 0.5f);
            rt.anchoredPosition = new Vector2(x, 0);
            rt.sizeDelta = new Vector2(w, 30);
            var img = Kit.IconImg(box.rectTransform, icon, Theme.C(t.dim), 16);
            Kit.At(img.rectTransform, label.Length == 0 ? 7 : 8, 7, 16, 16);
            img.preserveAspect = true;
            // The helmet icon is drawn 20×14 at (5, 9) instead of the 16-unit square.
            if (icon == "host_helmet_icon") { Kit.At(img.rectTransform, 5, 9, 20, 14); }
            Kit.At(text.rectTransform, 28, 0, w - 28, 30);
            box.raycastTarget = true;
            var button = box.gameObject.AddComponent<Button>();
            button.targetGraphic = fill;
            var colors = button.colors;
            colors.highlightedColor = new Color(1.3f, 1.3f, 1.35f);
            button.colors = colors;
            button.onClick.AddListener(() => on());
            // The sort text is only captured for a label that starts with "Sort".
            if (label.StartsWith("Sort")) { _sortText = text; }
            // Only icon-only buttons get a tooltip. The tip must hold a newline, since its second
            // part becomes the body.
            var tipPrefab = label.Length == 0 ? InventoryGui.instance?.m_playerGrid?.m_elementPrefab?.GetComponent<UITooltip>()?.m_tooltipPrefab : null;
            if (tipPrefab != null)
            {
                var parts = tip.Split('\n');
                var tt = box.gameObject.AddComponent<UITooltip>();
                tt.m_tooltipPrefab = tipPrefab;
                tt.Set(parts[0], parts[1]);
                if (icon == "sort") { _sortTip = tt; }
            }
            _acts.Add((rt, text, w));
            return x + w + 6;
        }

        /// <summary>
        /// A 30-unit header icon that clicks the Azu button named azuButton, found among all the
        /// GUI's buttons, inactive ones included. It then forces a slot rescan. It logs a warning
        /// when no such button exists, and returns the x for the next icon, 36 further on.
        /// </summary>
        private static float IconAction(RectTransform head, float x, string icon, string title, string text, string azuButton, GameObject tipPrefab, ThemeData t)
        {
            var (box, fill) = Kit.Box(head, "elrivia-azu-" + title, Theme.C(t.raised), Theme.C(t.glassLine), 8);
            var rt = box.rectTransform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0, 0.5f);
            rt.anchoredPosition = new Vector2(x, 0);
            rt.sizeDelta = new Vector2(30, 30);
            Kit.At(Kit.IconImg(box.rectTransform, icon, Theme.C(t.dim), 16).rectTransform, 7, 7, 16, 16);
            box.raycastTarget = true;
            var button = box.gameObject.AddComponent<Button>();
            button.targetGraphic = fill;
            var colors = button.colors;
            colors.highlightedColor = new Color(1.3f, 1.3f, 1.35f);
            button.colors = colors;
            button.onClick.AddListener(() =>
            {
                var gui = InventoryGui.instance;
                if (gui == null) { return; }
                foreach (var b in gui.GetComponentsInChildren<Button>(true))
                {
                    if (b.name == azuButton) { b.onClick.Invoke(); _azuScan = 0; return; }
                }
                Log.Warn("AzuEPI: no " + azuButton + " (its option may be off)");
            });
            if (tipPrefab != null)
            {
                var tt = box.gameObject.AddComponent<UITooltip>();
                tt.m_tooltipPrefab = tipPrefab;
                tt.Set(title, text);
            }
            _icons.Add(rt);
            return x + 36;
        }

        /// <summary>
        /// Rebuilds the mod buttons only once Apply has built a header.
        /// </summary>
        internal static void ModButtonsChanged()
        {
            if (_head != null) { BuildModButtons(); }
        }

        /// <summary>
        /// Destroys the previous mod header buttons and builds one per Look.Buttons entry from
        /// _modX, 36 apart in that list's order. Clicks run through Look.Try, which is handed a
        /// removal of the button as its third action.
        /// </summary>
        private static void BuildModButtons()
        {
            foreach (var b in _modBtns)
            {
                _icons.Remove(b.Cell);
                if (b.Cell != null) { Object.Destroy(b.Cell.gameObject); }
            }
            _modBtns.Clear();
            if (_head == null) { return; }
            // Falls back to the plugin's theme when Apply has not stored one.
            var t = _t ?? Plugin.Instance.ThemeData;
            // In the order Look keeps them, 36 apart like the icon actions, so a rebuild after a
            // removal leaves no gap.
            float x = _modX;
            foreach (var def in Look.Buttons)
            {
                var (box, fill) = Kit.Box(_head, "elrivia-mod-" + def.Id, Theme.C(t.raised), Theme.C(t.glassLine), 8);
                var rt = box.rectTransform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 0.5f);
                rt.anchoredPosition = new Vector2(x, 0);
                x += 36;
                rt.sizeDelta = new Vector2(30, 30);
                var icon = Kit.Img(rt, "Icon", def.Icon, new Color(1, 1, 1, 0.8f), false);
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                Kit.At(icon.rectTransform, 3, 3, 24, 24);
                // A button with no icon keeps an empty box.
                if (def.Icon == null) { icon.enabled = false; }
                box.raycastTarget = true;
                var button = box.gameObject.AddComponent<Button>();
                button.targetGraphic = fill;
                var colors = button.colors;
                colors.highlightedColor = new Color(1.3f, 1.3f, 1.35f);
                button.colors = colors;
                button.onClick.AddListener(() => { Look.Try(def.Id, def.Click, () => Look.RemoveHeaderButton(def.Id)); });
                if (_tipPrefab != null)
                {
                    var tt = box.gameObject.AddComponent<UITooltip>();
                    tt.m_tooltipPrefab = _tipPrefab;
                    tt.Set(def.Title, def.Tip);
                }
                _modBtns.Add((rt, box, icon, def));
                _icons.Add(rt);
            }
        }

        /// <summary>
        /// Up to five times a second, asks each mod button with a Lit callback whether it is on,
        /// and shows that as an accent edge and a full-strength icon. A callback that fails through
        /// Look.Try is removed after the loop, and only the last failing one in a pass.
        /// </summary>
        private static void TickModButtons()
        {
            if (_modBtns.Count == 0 || Time.unscaledTime < _litAt) { return; }
            _litAt = Time.unscaledTime + 0.2f;
            Look.HeadButton broken = null;
            foreach (var (_, bkg, icon, def) in _modBtns)
            {
                if (def.Lit == null || bkg == null) { continue; }
                bool on = false;
                if (!Look.Try(def.Id, () => { on = def.Lit(); }, null)) { broken = def; continue; }
                var edge = Theme.C(on ? _t.accent : _t.glassLine);
                if (bkg.color != edge) { bkg.color = edge; }
                var tint = new Color(1, 1, 1, on ? 1 : 0.8f);
                if (icon.color != tint) { icon.color = tint; }
            }
            if (broken != null) { Look.RemoveHeaderButton(broken.Id); }
        }

        /// <summary>
        /// Builds a boxed readout anchored to the header's right edge: icon, label from x 31, and a
        /// right-aligned value 10 units from the right. The value text is returned through value.
        /// The Armour label uses an item's icon when ObjectDB has it.
        /// </summary>
        private static RectTransform Chip(Transform head, float right, float w, string label, ThemeData t, out TextMeshProUGUI value)
        {
            var rt = Kit.Box(head, label, Theme.C(t.raised), Theme.C(t.glassLine), 8).Item1.rectTransform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(1, 0.5f);
            rt.anchoredPosition = new Vector2(-right - 4, 0);
            rt.sizeDelta = new Vector2(w, 30);
            var sprite = label == "Armour" ? ObjectDB.instance?.GetItemPrefab("ShieldBlackmetal")?.GetComponent<ItemDrop>()?.m_itemData.GetIcon() : null;
            var icon = sprite != null ? Kit.Img(rt, "Icon", sprite, Color.white, false) : Kit.IconImg(rt, "weight_icon_32", Theme.C(t.dim), 18);
            icon.preserveAspect = true;
            Kit.At(icon.rectTransform, 8, 6, 18, 18);
            var name = Kit.Text(rt, "Label", label, Fonts.Medium, 12.5f, Theme.C(t.dim));
            name.alignment = TextAlignmentOptions.MidlineLeft;
            Kit.Fill(name.rectTransform, 0);
            name.rectTransform.offsetMin = new Vector2(31, 0);
            value = Kit.Text(rt, "Value", "", Fonts.Mono, 12.5f, Theme.C(t.text));
            value.alignment = TextAlignmentOptions.MidlineRight;
            Kit.Fill(value.rectTransform, 0);
            value.rectTransform.offsetMax = new Vector2(-10, 0);
            return rt;
        }

        /// <summary>
        /// Restyles the styled GUI's player or chest grid. Cells that already have an elrivia-fill
        /// child are skipped, so repeated calls only style new cells.
        /// </summary>
        internal static void StyleGrid(InventoryGrid grid)
        {
            if (_t == null || _for == null || grid != _for.m_playerGrid && grid != ContainerGrid(_for)) { return; }
            var root = grid.m_gridRoot;
            for (int i = 0; i < root.childCount; i++)
            {
                var el = root.GetChild(i).GetComponent<InventoryElement>();
                if (el == null || el.transform.Find("elrivia-fill") != null) { continue; }
                StyleSlot(el, grid == _for.m_playerGrid);
            }
        }

        /// <summary>
        /// Restyles one cell. Each decoration and each change to the cell goes through the ledger,
        /// so Restore leaves the game's cell as it was.
        /// </summary>
        private static void StyleSlot(InventoryElement el, bool player)
        {
            // The dimmer and lock icon start hidden. Tick turns both on for a locked cell.
            var t = _t;
            var c = (RectTransform)el.transform;
            var dimmer = _l.Own(Kit.Panel(c, "elrivia-dim", new Color(0, 0, 0, 0.38f), 10));
            Kit.Fill(dimmer.rectTransform, 0);
            dimmer.enabled = false;
            dimmer.raycastTarget = false;
            var lockIcon = _l.Own(Kit.Img(c, "elrivia-lock", Kit.Icon("lock"), Theme.C(t.dim), false));
            var lockR = lockIcon.rectTransform;
            lockR.pivot = lockR.anchorMin = lockR.anchorMax = new Vector2(1, 1);
            lockR.anchoredPosition = new Vector2(-4, -4);
            lockR.sizeDelta = new Vector2(12, 12);
            lockIcon.enabled = false;
            lockIcon.raycastTarget = false;
            if (player)
            {
                var at = CellDesign(el.Position.x, el.Position.y);
                // Moves the cell by its design spot minus position × Pitch, so a cell the grid
                // placed on the even lattice lands on its design spot. At normal size, (2,1) moves
                // 14 units down.
                _l.Rect(c, r => { r.anchoredPosition += new Vector2(at.x - el.Position.x * Pitch, -(at.y - el.Position.y * Pitch)); });
                if (SpecialRows.On)
                {
                    // With special rows on, the EqRow cells and special-row cells past that row's
                    // width are hidden.
                    if (el.Position.y == SpecialRows.EqRow || el.Position.y >= SpecialRows.Start && el.Position.y < SpecialRows.EqRow && el.Position.x >= SpecialRows.RowWidth(el.Position.y - SpecialRows.Start))
                    {
                        _l.Hide(el.gameObject);
                    }
                }
            }
            bool belt = player && SpecialRows.On && el.Position.y >= SpecialRows.Start && el.Position.y < SpecialRows.EqRow;
            // Special-row cells take BeltSlot, and the rest take Slot.
            _l.Rect(c, r => { r.sizeDelta = belt ? new Vector2(BeltSlot, BeltSlot) : new Vector2(Slot, Slot); });
            _l.Img(el.GetComponent<UnityEngine.UI.Image>(), Kit.Rounded(10), Theme.C(t.glassLine));
            // The raised fill is inset 1 unit and placed first, so it sits under the icon and
            // border.
            var fill = _l.Own(Kit.Panel(c, "elrivia-fill", Theme.C(t.raised), 9));
            Kit.Fill(fill.rectTransform, 1); fill.transform.SetSiblingIndex(0);
            _l.Off(el.m_dropFocus);
            Round(el.m_equiped, new Color(0.13f, 0.84f, 0.49f, 0.12f));
            Round(el.m_queued, new Color(0.95f, 0.44f, 0.23f, 0.45f));
            if (el.m_selected != null) { Round(el.m_selected.GetComponent<Image>(), Theme.C(t.accent)); _l.Rect((RectTransform)el.m_selected.transform, r => Kit.Fill(r, -3)); }
            // The icon is inset 12 units and keeps its aspect. Its old aspect setting comes back
            // on undo.
            var icon = el.m_icon; bool aspect = icon.preserveAspect;
            _l.Rect((RectTransform)icon.transform, r => Kit.Fill(r, 12)); _l.Do(() => { icon.preserveAspect = true; }, () => { if (icon) { icon.preserveAspect = aspect; } });
            // Keep records each caption's font, size, colour, alignment, auto-size and rect before
            // Label changes them.
            Keep(el.m_amount); Label(el.m_amount, Fonts.Mono, 11, Theme.C(t.text), TextAlignmentOptions.BottomRight, new Vector2(1, 0), new Vector2(-7, 6), new Vector2(50, 16));
            var numeral = c.Find("binding")?.GetComponent<TMP_Text>();
            if (numeral != null) { Keep(numeral); Label(numeral, Fonts.Mono, 10, Theme.C(t.mute), TextAlignmentOptions.TopLeft, new Vector2(0, 1), new Vector2(7, -5), new Vector2(16, 14)); }
            Keep(el.m_quality); Label(el.m_quality, Fonts.Mono, 10, Theme.C(t.stamina), TextAlignmentOptions.TopRight, new Vector2(1, 1), new Vector2(-7, -5), new Vector2(16, 14));
            var star = _l.Own(Kit.Img(c, "elrivia-star", Kit.Star(), Theme.C(t.stamina), false));
            RectTransform starR = star.rectTransform;
            starR.pivot = new Vector2(1, 1);
            starR.anchorMax = starR.anchorMin = new Vector2(1, 1);
            starR.anchoredPosition = new Vector2(-18, -7);
            starR.sizeDelta = new Vector2(9, 9);
            star.enabled = false;
            // The game's food icon is scaled to zero rather than disabled.
            if (el.m_food != null) { _l.Rect(el.m_food.rectTransform, r => { r.localScale = Vector3.zero; }); }
            var bar = el.m_durability;
            var wear = (RectTransform)bar.transform;
            // The rect is recorded before SetWidth too, which sizes it.
            _l.Rect(wear, r => { r.anchorMin = new Vector2(0, 0); r.anchorMax = new Vector2(1, 0); r.pivot = new Vector2(0.5f, 0); r.offsetMin = new Vector2(6, 4); r.offsetMax = new Vector2(-6, 7); });
            _l.Img(wear.GetComponent<Image>(), Kit.Rounded(2), new Color(1, 1, 1, 0.1f));
            _l.Img(bar.m_bar.GetComponent<Image>(), Kit.Rounded(2), Theme.C(t.accent));
            // The bar's base colour becomes the accent through the ledger, and its width fits the
            // slot with 6 units each side: 48 at normal size.
            var base0 = BarColor(bar);
            _l.Do(() => { BarColor(bar) = Theme.C(t.accent); }, () => { if (bar) { BarColor(bar) = base0; } });
            bar.SetWidth(Slot - 12);
        }

        /// <summary>
        /// Gives an image the 10-unit rounded sprite and a colour through the ledger.
        /// </summary>
        private static void Round(Image i, Color c)
        {
            _l.Img(i, Kit.Rounded(10), c);
        }

        /// <summary>What Label changes, recorded so Restore gives the game's label back.</summary>
        private static void Keep(TMP_Text x)
        {
            // Does nothing for a missing caption, matching Label.
            if (x == null) { return; }
            var font = x.font; var size = x.fontSize; var c = x.color; var align = x.alignment; var auto = x.enableAutoSizing;
            _l.Do(() => { }, () => { if (x) { x.font = font; x.fontSize = size; x.color = c; x.alignment = align; x.enableAutoSizing = auto; } });
            // An empty change that still makes the ledger save the rect, so undo restores it.
            _l.Rect(x.rectTransform, r => { });
        }

        /// <summary>
        /// Sets a caption's font (when given), size, colour and alignment, turns auto-size off, and
        /// pins it to one corner with an offset and a fixed box.
        /// </summary>
        private static void Label(TMP_Text x, TMP_FontAsset font, float size, Color c, TextAlignmentOptions align, Vector2 corner, Vector2 offset, Vector2 box)
        {
            if (x == null) { return; }
            if (font != null) { x.font = font; }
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
        /// Per-frame update. While the inventory is hidden it only idles the equipment and places
        /// the trash. While it is open it updates the chest panel, equipment, tabs, trash, lock
        /// icons, stars and counts, the cells other mods add, Pov's placements, side tabs, mod
        /// buttons, weight and stats.
        /// </summary>
        internal static void Tick()
        {
            if (_for != null && _eq != null && !InventoryGui.IsVisible()) { _eq.Idle(); _trash?.Place(_for.m_playerGrid); }
            // The Azu quick bar is kept hidden on every tick unless special rows are on, even
            // while the inventory is closed.
            if (!SpecialRows.On) { AzuQuickBar(); }
            if (_for == null || _frame == null || !InventoryGui.IsVisible()) { return; }
            var p = Player.m_localPlayer;
            if (p == null) { return; }
            ChestPanel.Tick();
            // The gear strip keeps the view off the character page, then follows the tick.
            if (_eq != null) { GearRow.BeforeTick(_eq); _eq.Tick(p); GearRow.AfterTick(_eq, p); }
            if (_for != null && _t != null) { PaintTabs(_for, _t); }
            _trash?.Place(_for.m_playerGrid); _trash?.TickDelete();
            var inv = p.GetInventory();
            int used = 0, locked = 0, total = 0;
            Vector2 origin = default;
            // esGrid is the path where neither special rows nor Pov are on. Cells from row Start
            // down are then handled by EsCell or AzuCell, relative to cell (0,0).
            bool esGrid = !SpecialRows.On && !Pov.Drives;
            RectTransform esAnchor = null;
            if (esGrid && Es.Drives)
            {
                EsPanels(_for);
                foreach (Transform c in _for.m_playerGrid.m_gridRoot) { var el = c.GetComponent<InventoryElement>(); if (el != null && el.Position.x == 0 && el.Position.y == 0) { esAnchor = (RectTransform)c; origin = esAnchor.anchoredPosition; break; } }
            }
            if (Es.Drives) { _eq?.TickMeads(p, esAnchor, origin, Slot, true); }
            else if (esGrid)
            {
                AzuPanels(_for);
                foreach (Transform c in _for.m_playerGrid.m_gridRoot) { var el = c.GetComponent<InventoryElement>(); if (el != null && el.Position.x == 0 && el.Position.y == 0) { origin = ((RectTransform)c).anchoredPosition; break; } }
            }
            foreach (Transform c in _for.m_playerGrid.m_gridRoot)
            {
                var el = c.GetComponent<InventoryElement>();
                var lockIcon = c.Find("elrivia-lock")?.GetComponent<Image>();
                // On the special-row path a belt cell shows only when slot rows are on and that
                // spot is open. Hidden cells are skipped.
                if (el != null && !esGrid && el.Position.y >= SpecialRows.Start && el.Position.y < SpecialRows.Start + SpecialRows.Count)
                {
                    bool lent = Cfg.SlotRows.Value && SpecialRows.Open(el.Position.y - SpecialRows.Start, el.Position.x);
                    if (c.gameObject.activeSelf != lent) { c.gameObject.SetActive(lent); }
                    if (!lent) { continue; }
                }
                // Added cells without a lock icon were never styled by this mod. They are placed
                // here and skip the rest.
                if (el != null && esGrid && el.Position.y >= SpecialRows.Start && lockIcon == null) { if (Es.Drives) { EsCell(c, el, inv, origin); } else { AzuCell(c, el, inv, origin); } continue; }

                if (el == null || lockIcon == null) { continue; }
                bool now = InvActions.Locked(el.Position.x, el.Position.y);
                // Locks use y × 128 + x. On the esGrid path a cell only shows a lock when the key
                // is in the lock set.
                var keep = !esGrid || InvActions.Locks.Contains(el.Position.y * 128 + el.Position.x);
                if (esGrid)
                {
                    // A favouriting border on the queued marker gets the 10-unit ring sprite, so
                    // it matches the rounded cells.
                    var fav = el.m_queued != null && el.m_queued.transform.childCount > 0 ? el.m_queued.transform.Find("AzuEPIFavoritingBorder")?.GetComponent<Image>() : null;
                    if (fav != null && fav.sprite != Kit.Ring(10)) { fav.sprite = Kit.Ring(10); fav.type = Image.Type.Sliced; }
                }
                now &= keep;
                // The lock icon and the dimmer change together, and only when the lock state
                // changes.
                if (lockIcon.enabled != now)
                {
                    lockIcon.enabled = now;
                    var shade = c.Find("elrivia-dim")?.GetComponent<Image>();
                    if (shade) { shade.enabled = now; }
                }
                var star = c.Find("elrivia-star")?.GetComponent<Image>();
                if (star)
                {
                    // The star shows when the quality text is visible, not empty and not "1".
                    bool show = el.m_quality != null && el.m_quality.isActiveAndEnabled && el.m_quality.text.Length > 0 && el.m_quality.text != "1";
                    if (star.enabled != show) { star.enabled = show; }
                }
                if (esGrid && el.Position.y >= SpecialRows.Start) { if (Es.Drives) { EsCell(c, el, inv, origin); } else { AzuCell(c, el, inv, origin); } }
                // Counts only the bag rows, from 1 up to but not including Start: every cell, the
                // locked ones and those holding an item.
                if (el.Position.y >= 1 && el.Position.y < SpecialRows.Start)
                {
                    total++;
                    if (now) { locked++; }
                    if (inv.GetItemAt(el.Position.x, el.Position.y) != null) { used++; }
                }
            }
            // Azu slot elements are placed after the grid pass, relative to cell (0,0).
            if (esGrid)
            {
                RectTransform cell00 = null;
                foreach (Transform c in _for.m_playerGrid.m_gridRoot) { var el = c.GetComponent<InventoryElement>(); if (el != null && el.Position.x == 0 && el.Position.y == 0) { cell00 = (RectTransform)c; break; } }
                if (cell00 != null)
                {
                    foreach (var slot in _azuSlots) { if (slot != null) { AzuSlotCell(slot, inv, cell00, _for.m_playerGrid.m_gridRoot); } }
                }
            }
            string cnt = string.Format("{0} SLOTS · USED {1} · LOCKED {2}", total, used, locked);
            // The caption is rewritten only when the text changes.
            if (_invLabel != null && cnt != _countsShown) { _countsShown = cnt; _invLabel.text = cnt; }
            // Tells Pov which page the equipment shows: 1 skills, 2 stats, 0 otherwise.
            Pov.OurPage = _eq == null ? 0 : _eq.OnSkills ? 1 : _eq.OnStats ? 2 : 0;
            Pov.Gems = _eq?.PovGems;
            // Pov places its cells through these lookups: doll cells, extra cells (only when a
            // Head cell exists), special-row cells, pouch and popup cells, and the purse spot.
            Pov.Tidy(_for, n => _eq?.DollCell(n), i =>
            {
                if (_eq?.DollCell("Head") == null) { return null; }
                return _eq.ExtraCell(i);
            }, PovCell, PovSpot, i => _eq?.PouchCell(i), PovPopCell, PovPurseSpot);
            LayBelts();
            TickModButtons();
            var w = Mathf.RoundToInt(p.GetInventory().GetTotalWeight());
            var wm = Mathf.RoundToInt(p.GetMaxCarryWeight());
            // Weight is shown as rounded total over rounded max. 270/300 is 0.9, which is above
            // 0.85 and takes the ember colour. 255/300 is not above 0.85 and stays stamina. Above
            // 0.999 it takes the health colour.
            if (_weight != null && (w != _wShown || wm != _wMaxShown))
            {
                _wShown = w; _wMaxShown = wm; _weight.text = w + "/" + wm;
                var k = wm > 0 ? Mathf.Clamp01((float)w / wm) : 0;
                _weightFill.rectTransform.anchorMax = new Vector2(k, 1);
                _weightFill.color = Theme.C(k > 0.999f ? _t.health : k > 0.85f ? _t.ember : _t.stamina);
            }
            // The stats card sits at y 41 while the character window shows the stats page.
            _stats?.Place(_charShown && _eq != null && _eq.OnStats, 41); _stats?.Tick(p, _eq != null ? _eq.Block : 0);
        }

        /// <summary>
        /// Tab while the bag is hidden (the inventory opened by the Character key) brings in the
        /// bag and crafting instead of closing.
        /// </summary>
        internal static bool KeepOpen()
        {
            // Returns true only once, when Tab is held while the bag is hidden: it shows the bag
            // so the inventory stays open.
            if (!TabDown || _bagShown) { return false; }
            _bagShown = true;
            return true;
        }
        /// <summary>
        /// With the character window hidden, the grid and frame slide left by BagX, so the bag
        /// takes the window's spot.
        /// </summary>
        private static float BagSlide { get { return _charShown ? 0 : BagX; } }
        /// <summary>
        /// Runs for the Character key and for the header button, which clears _viaKey first and so
        /// only toggles.
        /// </summary>
        internal static void ToggleCharacter()
        {
            var iu = InventoryGui.instance;
            if (iu == null) { return; }
            // With the inventory closed, the key opens it with the character window forced on and
            // the bag hidden; pressed again, it closes what it opened.
            if (!InventoryGui.IsVisible())
            {
                // The saved choice is set to on, so the window shows when the inventory opens.
                Cfg.CharacterWindow.Value = true;
                iu.Show(null, 1);
                _viaKey = true;
                return;
            }
            // An inventory the key opened closes on the next press. Otherwise the saved choice
            // flips and takes effect at once.
            if (_viaKey) { iu.Hide(); return; }
            Cfg.CharacterWindow.Value = !Cfg.CharacterWindow.Value;
            _charShown = Cfg.CharacterWindow.Value;
        }
        /// <summary>
        /// Left edge of the right-hand area: the canvas width less 830, at least 1030. A 1920-wide
        /// canvas gives 1090.
        /// </summary>
        internal static float RightLeft { get { var c = Root.Canvas != null ? (RectTransform)Root.Canvas.transform : null; return c != null ? Mathf.Max(1030, c.rect.width - 160 - 670) : 1030; } }

        /// <summary>
        /// Per-frame placement. It handles the fade and the first open frame, shows or hides the
        /// character window and bag, places the grid and frame, then the crafting, pages and info
        /// panels, applying the player's saved layout offsets to each piece. It does nothing once
        /// closed and fully faded.
        /// </summary>
        internal static void Layout()
        {
            bool open = InventoryGui.IsVisible();
            // On the frame the inventory opens, the character window follows the saved choice, the
            // bag is shown unless the Character key opened it, and the fade starts from zero so the
            // screen fades in. Closed, the next opening is no longer the key's.
            if (open && !_wasOpen) { _charShown = Cfg.CharacterWindow.Value; _bagShown = !_viaKey; if (_fade != null) { _fade.alpha = 0; } }
            if (!open) { _viaKey = false; }
            _wasOpen = open;
            // The fade moves 1/0.12 per second, so a full fade takes 0.12 seconds of unscaled
            // time.
            if (_fade != null) { _fade.alpha = Mathf.MoveTowards(_fade.alpha, open ? 1 : 0, Time.unscaledDeltaTime / 0.12f); }
            if (_for == null || (!open && (_fade == null || _fade.alpha <= 0)) || Root.Canvas == null) { return; }
            // Panels with a changed scale are set back to 1, since the placement below works in
            // canvas units.
            foreach (var rt in new[] { _for.m_player, _for.m_crafting, _for.m_info, _for.m_container, Pages.Host })
            { if (rt != null && rt.localScale.x != 1) { rt.localScale = Vector3.one; } }
            // The window is forced on in layout mode or while the mods view is up.
            bool wantChar = Cfg.CharacterWindow.Value || LayoutMode.On || _eq != null && _eq.OnMods;
            if (_charShown != wantChar && open) { _charShown = wantChar; }
            ShowCharacter(_charShown);
            ShowBag(_bagShown);
            if (_charBtn != null)
            {
                var want = Theme.C(_charShown ? Plugin.Instance.ThemeData.accent : Plugin.Instance.ThemeData.glassLine);
                if (_charBtn.color != want) { _charBtn.color = want; }
            }
            // The grid is placed before the frame, and both use BagSlide, so the 315-unit offset
            // between them (459 − 144) holds either way.
            PlaceGrid();
            PlaceFrame();
            Pov.Lay();
            // The chest sits beside the bag unless it is docked or Fate Woven covers it.
            bool side = _for.m_container != null && _for.m_container.gameObject.activeInHierarchy && !ChestPanel.Docked && !FateWoven.Covers;
            Place(_for.m_crafting, Cfg.Compact ? 1050 : 1066, 102);
            PriteVel.Layout.Apply("inventory", _bounds ?? _frame, 1, holder: false, ownFade: false, mover: _for.m_player);
            if (_charGroup != null) { if (_charGroup.anchoredPosition != Vector2.zero) { _charGroup.anchoredPosition = Vector2.zero; } PriteVel.Layout.Apply("character", _charBounds, 1, holder: false, ownFade: false, mover: _charGroup); }
            var panel = _for.m_crafting.Find("elrivia-panel") as RectTransform;
            PriteVel.Layout.Apply("crafting", panel, 1, holder: false, ownFade: true, mover: _for.m_crafting);
            Pov.Lay(); Pov.SeeCrafting(_for);
            ChestPanel.Layout();
            BagLink();
            if (_craftFade != null)
            {
                // Crafting hides while a side chest is open, when HideCrafting is set, while the
                // bag is hidden, or in compact mode when a page is open. Otherwise its alpha is
                // the crafting piece's layout alpha.
                bool covered = side || HideCrafting || !_bagShown || Cfg.Compact && Pages.Open != null;
                _craftFade.alpha = covered ? 0 : PriteVel.Layout.Alpha("crafting");
                _craftFade.blocksRaycasts = !covered; _craftFade.interactable = !covered;
            }
            var pages = Cfg.Compact ? Pages.Host : null;
            if (pages != null)
            {
                bool showPages = Pages.Open != null && _bagShown && !side;
                if (pages.gameObject.activeSelf != showPages) { pages.gameObject.SetActive(showPages); }
                // The pages sit inside the crafting panel faded out above, so their own group leaves
                // that fade out and takes the inventory's fade and the piece's alpha instead.
                var own = pages.GetComponent<CanvasGroup>() ?? pages.gameObject.AddComponent<CanvasGroup>();
                // The pages sit inside the crafting panel faded out above, so their own group
                // leaves that fade out and takes the inventory's fade and the piece's alpha
                // instead. They take clicks only while visible.
                own.ignoreParentGroups = true; own.alpha = (_fade != null ? _fade.alpha : 1) * PriteVel.Layout.Alpha("pages"); own.blocksRaycasts = own.alpha > 0;
                Place(pages, 1036, 88);
                PriteVel.Layout.Apply("pages", pages, 1, holder: false, ownFade: true, mover: null, always: true);
            }
            // The info panel moves so its tab panel's top-left lands at (625, 8).
            PlaceBy(_for.m_info, _for.m_info.Find("elrivia-panel") as RectTransform, 625, 8);
            PriteVel.Layout.Apply("tabs", _for.m_info.Find("elrivia-panel") as RectTransform, 1, holder: false, ownFade: false, mover: _for.m_info);
        }

        /// <summary>
        /// Moves the player panel so cell (0,0)'s top-left corner lands at (459 − BagSlide, 179) in
        /// canvas units from the top-left.
        /// </summary>
        private static void PlaceGrid()
        {
            foreach (Transform c in _for.m_playerGrid.m_gridRoot)
            {
                var el = c.GetComponent<InventoryElement>();
                if (el == null || el.Position.x != 0 || el.Position.y != 0) { continue; }
                var canvas = (RectTransform)Root.Canvas.transform;
                float x = 459 - BagSlide;
                float y = 179;
                // Canvas units from the top-left become the canvas's centred local space, then
                // world space.
                var want = canvas.TransformPoint(new Vector3(x - canvas.rect.width / 2, canvas.rect.height / 2 - y, 0));
                ((RectTransform)c).GetWorldCorners(_c);
                _for.m_player.position += want - _c[1];
                return;
            }
        }

        /// <summary>
        /// Sizes the frame to 850 × FrameH, pivoted top-left, scaled to match the canvas, and
        /// placed at (144 − BagSlide, 88). It also sizes the character and bag boards and their
        /// bounds.
        /// </summary>
        private static void PlaceFrame()
        {
            if (_frame == null) { return; }
            var canvas = (RectTransform)Root.Canvas.transform;
            _frame.anchorMin = _frame.anchorMax = new Vector2(0.5f, 0.5f);
            _frame.pivot = new Vector2(0, 1);
            _frame.sizeDelta = new Vector2(850, FrameH);
            float scale = canvas.lossyScale.x / _frame.parent.lossyScale.x;
            if (Mathf.Abs(_frame.localScale.x - scale) > 0.0001f) { _frame.localScale = new Vector3(scale, scale, 1); }
            float x = 144 - BagSlide;
            float y = 88;
            _frame.position = canvas.TransformPoint(new Vector3(x - canvas.rect.width / 2, canvas.rect.height / 2 - y, 0));
            if (_charPanel != null)
            {
                Kit.At(_charPanel, 0, 0, CharW, CharH);
                _eq?.PlaceLips(CharH - 1 - UbPitch);
                var p = Player.m_localPlayer;
                // The title gets the player's name once, when it is still empty.
                if (_charTitle != null && p != null && _charTitle.text.Length == 0) { _charTitle.text = p.GetPlayerName(); }
            }
            // The bag board runs from y 0 to one slot below the trash row, less 32.
            if (_bagPanel != null) { Kit.At(_bagPanel, BagX, 0, BagW, TrashTop + UbSlot - 32); }
            if (_bounds != null && _bagPanel != null)
            {
                float bagH = TrashTop + UbSlot - 32;
                // The character bounds reach 37 units past the board. They are only active while
                // the window shows.
                float charH = CharH + 37;
                Kit.At(_bounds, BagX, 0, BagW, bagH);
                if (_charBounds != null)
                {
                    Kit.At(_charBounds, 0, 0, CharW, charH);
                    if (_charBounds.gameObject.activeSelf != _charShown) { _charBounds.gameObject.SetActive(_charShown); }
                }
            }
        }

        /// <summary>
        /// Bag width: 8 cells and gaps plus 38 of margin, so 567 at normal size or 480 compact.
        /// </summary>
        private static float BagW { get { return 38 + 8 * Pitch - Gap; } }

        /// <summary>
        /// When the wanted state changes, fades every sibling of the frame and every child of the
        /// frame except the character parts. It adds groups where needed and tracks them for
        /// Restore.
        /// </summary>
        private static void ShowBag(bool on)
        {
            if (on == _bagApplied || _frame == null) { return; }
            _bagApplied = on;
            var ours = new HashSet<Transform> { _frame, _charGroup, _charPanel, _charTitle?.transform, _charLine?.transform, _eq?.Root, _stats?.Root };
            foreach (var parent in new Transform[] { _frame.parent, _frame })
            {
                foreach (Transform child in parent)
                {
                    if (ours.Contains(child)) { continue; }
                    var group = child.GetComponent<CanvasGroup>();
                    if (group == null) { group = child.gameObject.AddComponent<CanvasGroup>(); _bagGroups.Add(group); }
                    group.alpha = on ? 1 : 0;
                    group.blocksRaycasts = group.interactable = on;
                }
            }
        }

        /// <summary>
        /// Shows or hides the character board, title, rule and equipment, writing only when the
        /// state differs.
        /// </summary>
        private static void ShowCharacter(bool on)
        {
            foreach (var go in new[] { _charPanel?.gameObject, _charTitle?.gameObject, _charLine, _eq?.Root?.gameObject })
            {
                if (go != null && go.activeSelf != on) { go.SetActive(on); }
            }
        }

        internal static float CharHeight { get { return CharH; } }
        /// <summary>
        /// Character window height: the stats card plus margins on the stats page, a fixed skills
        /// height under Pov, and otherwise the equipment rows. Without Pov that is 432 plus extra
        /// rows, less Short.
        /// </summary>
        private static float CharH
        {
            get
            {
                if (_eq != null && _eq.OnStats) { return 41 + StatsH + 14; }
                if (!Pov.Drives || _eq == null || !_eq.OnSkills) { return 473 + Equipment.ExtraRowsBelow(ExtraCount) + 8 - 49 + (Pov.Drives ? MinDy : 0) - Equipment.Short; }
                return 471 + (Pov.SkillsFrozen ? 70 : 364) + 8;
            }
        }

        /// <summary>
        /// Moves mover so that the top-left corner of by lands at (x, y) in canvas units. Without
        /// by, mover is placed by its own corner.
        /// </summary>
        private static void PlaceBy(RectTransform mover, RectTransform by, float x, float y)
        {
            if (mover == null) { return; }
            if (by == null) { Place(mover, x, y); return; }
            var canvas = (RectTransform)Root.Canvas.transform;
            var want = canvas.TransformPoint(new Vector3(x - canvas.rect.width / 2, canvas.rect.height / 2 - y, 0));
            by.GetWorldCorners(_c);
            mover.position += want - _c[1];
        }

        /// <summary>
        /// Moves rt so its top-left corner lands at (x, y) in canvas units, counted from the
        /// canvas's top-left.
        /// </summary>
        private static void Place(RectTransform rt, float x, float y)
        {
            if (rt == null) { return; }
            var canvas = (RectTransform)Root.Canvas.transform;
            var want = canvas.TransformPoint(new Vector3(x - canvas.rect.width / 2, canvas.rect.height / 2 - y, 0));
            rt.GetWorldCorners(_c);
            rt.position += want - _c[1];
        }

        /// <summary>
        /// Undoes Apply: puts the saved spacing and positions back, re-enables hidden graphics,
        /// runs the ledger's undo, destroys built objects, and clears every static reference and
        /// list. A later Apply then starts clean.
        /// </summary>
        internal static void Restore()
        {
            if (_for != null)
            {
                if (_for.m_playerGrid != null) { _for.m_playerGrid.m_elementSpace = _spaceWas; GridW(_for.m_playerGrid) = 0; }
                // The key captions the grid patch puts on special-row cells go as well.
                if (_for.m_playerGrid != null) { foreach (Transform cell in _for.m_playerGrid.m_gridRoot) { var kc = cell.Find("elrivia-kc"); if (kc != null) { Object.DestroyImmediate(kc.gameObject); } } }
                // The chest spacing is only restored when Apply saved a value above 0.
                var c = ContainerGrid(_for);
                if (c != null && _chestSpaceWas > 0) { c.m_elementSpace = _chestSpaceWas; GridW(c) = 0; }
                if (_for.m_player != null) { _for.m_player.anchoredPosition = _posWas; }
                if (_for.m_crafting != null) { _for.m_crafting.anchoredPosition = _craftWas; }
                if (_for.m_info != null) { _for.m_info.anchoredPosition = _infoWas; }
            }
            FateWoven.Unhide();
            // Graphics go back on before the ledger's undo runs.
            foreach (var g in _off) { if (g != null) { g.enabled = true; } }
            _l.Undo();
            foreach (var o in _ours) { if (o != null) { Object.Destroy(o); } }
            ChestPanel.Restore();
            _eq?.Destroy(); _eq = null;
            _tabs.Clear(); _tabOn = null; _badge = null; _badgeShown = -1;
            _trash?.Destroy(); _trash = null;
            _stats?.Destroy(); _stats = null;
            _charBounds = null; _charGroup = null; _bounds = null; _bagPanel = null; _charPanel = null; _charTitle = null; _charLine = null;
            foreach (var g in _bagGroups) { if (g != null) { Object.Destroy(g); } }
            // _bagApplied returns to true to match a fresh Apply, where the bag is shown.
            _bagGroups.Clear(); _bagApplied = true;
            _off.Clear(); _ours.Clear();
            _frame = null; _beltLine = null; _keyTab = null; _fwTab = null; _modsTab = null; _rowsTab = null; _fwLit = false; FateWoven.Unhide();
            _bagTabs.Clear(); _bagFor.Clear(); _bagLit.Clear();
            _linkDot = _linkLine = _link = null; _bagsAt = 0;
            _legibleCount = -1; _headLine = null; _head = null; _panel = null;
            _acts.Clear(); _icons.Clear(); _modBtns.Clear(); _beltLabels.Clear();
            _for = null; _weight = _armor = null; _weightFill = null;
        }

        /// <summary>
        /// Gives id the cursor's spot and moves the cursor on, starting a new row after four
        /// columns. At (1,3) the id gets (1,3) and the cursor moves to (1,4), so the next call
        /// wraps to (2,0).
        /// </summary>
        private static void NextEsPlace(string id, ref EsCursor a) { if (a.col == 4) { a.row++; a.col = 0; } _esPlace[id] = (a.row, a.col++); }
    }
}
