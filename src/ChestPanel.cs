/*
 * Replaces Valheim's container block with a restyled chest panel and runs its tools: Take all, Top
 * up, Put all, Stack similar, Sort, Rename, search, slot locks, a weight bar and a crafting
 * switch. Build creates the panel once under the game's container block and registers each change
 * to the game's own objects with a ledger so they can be undone. Layout sizes and places the panel
 * and drags the game's grid under it, and Tick refreshes the title, counts, weight, locks and
 * search marks; both return early until Build has made the frame. The item actions edit the chest
 * and player inventories directly and then raise the inventories' Changed notification. Slot locks
 * and the crafting flag live as strings on the chest's ZDO, and Restore clears the static state so
 * a later Build starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Elrivia.Campfire;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PriteVel
{
    // The chest panel: Valheim's container block restyled. Take, Top up, Put,
    // Stack similar, Sort, Rename and Close sit in its header, with a search
    // field, slot locks, a weight bar and a crafting switch below.
    internal static class ChestPanel
    {
        // Locks ride on the chest's ZNetView, so every viewer agrees and only
        // the owner can change them.
        internal const string LockKey = "elrivia.locks";
        /// <summary>
        /// ZDO key for the crafting flag: the string "1" means nearby stations must not draw from
        /// this chest, and an empty or missing value means they may.
        /// </summary>
        internal const string NoCraftKey = "elrivia.nocraft";

        /// <summary>
        /// Reflective accessor to InventoryGui's private current container; it reads null while the
        /// block shows an inventory with no Container behind it, which is how Foreign tells the two
        /// cases apart.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Container> Current =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        /// <summary>
        /// The game's container grid, whose cells Layout moves, Reflow rearranges and Tick
        /// decorates with lock and search overlays.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> Grid =
            AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");
        /// <summary>
        /// The chest's network view, the source of the ZDO that holds locks and the crafting flag,
        /// and of the ownership check before either is written.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, ZNetView> NView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        /// <summary>
        /// Looks up Inventory's non-public Changed method by reflection on every call and invokes
        /// it with two false arguments; Move, Take and DoSort call this after editing items
        /// directly.
        /// </summary>
        private static readonly Action<Inventory> Changed = inv =>
            AccessTools.Method(typeof(Inventory), "Changed").Invoke(inv, new object[] { false, false });
        /// <summary>
        /// Indexed by Sort: 0 sorts by name, 1 by weight and 2 by item type, matching the comparer
        /// chosen in DoSort.
        /// </summary>
        internal static readonly string[] Sorts = { "Name", "Weight", "Category" };

        /// <summary>
        /// Null unless the container block is active in the hierarchy, so every chest action that
        /// starts from Open does nothing once the block is hidden.
        /// </summary>
        internal static Container Open => _g != null && _g.m_container != null
            && _g.m_container.gameObject.activeInHierarchy ? Current(_g) : null;

        // Epic Loot's sockets window shows an equipped item's shard inventory;
        // that item is what the title shows.
        private static System.Reflection.FieldInfo _socketItem;
        /// <summary>
        /// Set once the Epic Loot lookup has run, so the type search happens once per Build cycle;
        /// Restore clears it.
        /// </summary>
        private static bool _socketLooked;
        /// <summary>
        /// Returns the item behind a Foreign inventory by reading a static field, hence
        /// GetValue(null); the result is null when Epic Loot is off, the type or field is absent,
        /// or the field holds something other than ItemData.
        /// </summary>
        private static ItemDrop.ItemData OpenFor()
        {
            if (!_socketLooked)
            {
                _socketLooked = true;
                var ui = Epic.On ? Types.Find("EpicLoot.ShardStones.SocketsUI") : null;
                _socketItem = ui != null ? AccessTools.Field(ui, "OpenEquipment") : null;
            }
            return _socketItem != null
                ? _socketItem.GetValue(null) as ItemDrop.ItemData
                : null;
        }

        // An inventory Valheim draws in its container block without a
        // Container component behind it.
        internal static Inventory Foreign => _g != null && _g.m_container != null
            && _g.m_container.gameObject.activeInHierarchy && Current(_g) == null
            ? Grid(_g)?.GetInventory() : null;

        /// <summary>
        /// Set by Build and cleared by Restore; Open, Foreign and Layout read through it.
        /// </summary>
        private static InventoryGui _g;
        private static ThemeData _t;
        private static RectTransform _frame;

        /// <summary>The panel's root, null until Build.</summary>
        internal static RectTransform Frame => _frame;

        /// <summary>
        /// True while the panel is up but clear of the crafting panel, so that one may stay shown.
        /// Layout puts the panel beside the bag, where the crafting panel stands, so this is false
        /// unless the crafting panel was moved out of its way.
        /// </summary>
        internal static bool Docked
        {
            get
            {
                var craft = CraftingStyle.Panel;
                // With no panel built, no crafting panel, or the panel hidden, it never counts as
                // docked.
                if (_frame == null || craft == null || !_frame.gameObject.activeInHierarchy) return false;
                var cs = new Vector3[4];
                craft.GetWorldCorners(cs);
                // The shared buffer _c receives the panel's corners while the crafting panel's go
                // into cs; the two rectangles are clear when one's right edge is left of the
                // other's left edge, or one's top is below the other's bottom.
                _frame.GetWorldCorners(_c);
                // Corner 0 is bottom-left and 2 top-right: clear when apart on either axis.
                return _c[2].x <= cs[0].x || cs[2].x <= _c[0].x || _c[2].y <= cs[0].y || cs[2].y <= _c[0].y;
            }
        }
        private static RectTransform _tools;
        private static RectTransform _rename;
        private static RectTransform _searchBox;
        private static RectTransform _onlyTile;
        private static RectTransform _wbar;
        private static Image _wFill;
        private static RectTransform _sw;
        private static Image _craftSw;
        private static Image _craftLine;
        private static Image _craftKnob;
        private static TextMeshProUGUI _name;
        private static TextMeshProUGUI _sub;
        private static TextMeshProUGUI _wText;
        private static TextMeshProUGUI _craftText;
        private static RectTransform _tip;
        private static TextMeshProUGUI _tipTitle;
        private static TextMeshProUGUI _tipText;
        private static Image _icon;
        private static TMP_InputField _search;
        /// <summary>
        /// The trimmed search text; an empty string means no search is active.
        /// </summary>
        private static string _query = "";
        /// <summary>
        /// The query whose marks were last painted; setting it to null makes the next Tick repaint
        /// every cell.
        /// </summary>
        private static string _found;
        private static CanvasGroup _infoFade;
        /// <summary>
        /// The container whose per-chest state Tick last reset; a different Open container triggers
        /// a fresh reset.
        /// </summary>
        private static Container _shown;
        /// <summary>
        /// Stack count last drawn; -1 forces Tick to redraw the title, subtitle, weight and switch,
        /// which Say, ToggleCraft and Build rely on.
        /// </summary>
        private static int _used = -1;
        private static int _total;
        private static int _stacks;
        private static int _wKg = -1;
        private static int _wCap;
        private static bool _craft;
        private static bool _canRename;
        /// <summary>
        /// Locked cells of the open chest, keyed y * 128 + x.
        /// </summary>
        private static readonly HashSet<int> _locks = new HashSet<int>();
        /// <summary>
        /// The ZDO lock string last parsed, so ReadLocks rebuilds the set only when that string
        /// changes.
        /// </summary>
        private static string _locksRaw;
        /// <summary>
        /// Current sort mode, an index into Sorts.
        /// </summary>
        internal static int Sort;
        /// <summary>
        /// Starts well below zero so that the first Sort click can never fall within two seconds of
        /// a previous one.
        /// </summary>
        private static float _lastSort = -9f;
        /// <summary>
        /// The three key-cap boxes a tooltip can show; ShowTip hides the unused ones.
        /// </summary>
        private static readonly List<(RectTransform cap, TextMeshProUGUI text)> _caps =
            new List<(RectTransform, TextMeshProUGUI)>();
        /// <summary>
        /// Width of the whole button row, measured in Build, from which Layout subtracts Rename's
        /// width when Rename is hidden.
        /// </summary>
        private static float _toolsW;
        private static float _renameW;
        private static float _closeX;
        /// <summary>
        /// Width of the crafting switch label; Tick measures it, and until then this starting value
        /// is used.
        /// </summary>
        private static float _craftW = 110f;
        private static RectTransform _close;

        private const int MaxCols = 10;
        private const float MinW = 560f;
        private const float Left = 1030f;
        private const float Top = 32f;
        private const float Pad = 14f;
        private const float Btn = 32f;
        private const float Search = 32f;
        /// <summary>
        /// Distance from the panel's top to where the grid starts, below the header and the search
        /// row.
        /// </summary>
        private const float GridTop = 98f;
        private const float Foot = 46f;
        /// <summary>
        /// Cell pitch: 60 px cells plus a 7 px gap, so the grid's width is cols * 67 - 7.
        /// </summary>
        private const float Pitch = 67f;
        private static readonly Vector3[] _c = new Vector3[4];
        /// <summary>
        /// Starts true, so the first Layout for an inventory without a Container sees a change and
        /// hides the chest tools.
        /// </summary>
        private static bool _chestMode = true;
        /// <summary>
        /// The grid's private element list, read in list order by Reflow.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        // A tall inventory is shown wider: the widest column count up to
        // MaxCols that divides its cells evenly.
        internal static int Wide(int cols, int rows)
        {
            // Wide or square inventories, and any already MaxCols wide, keep their width.
            if (rows <= cols || cols >= MaxCols)
            {
                return cols;
            }
            // Example: 2 columns by 20 rows is 40 cells; 10 divides 40, so it shows 10 wide and
            // Layout makes it 4 rows.
            int cells = cols * rows;
            for (int w = MaxCols; w > cols; w--)
            {
                if (cells % w == 0)
                {
                    return w;
                }
            }
            // With no divisor between cols and MaxCols, the width stays; 1 column by 11 rows gives
            // 11 cells, which nothing from 10 down to 2 divides, so it stays 1 wide.
            return cols;
        }

        // The buttons of an inventory shown here are restyled to match the
        // panel, each one once.
        private static readonly HashSet<int> _btnDone = new HashSet<int>();
        /// <summary>
        /// The ledger from Build; ForeignButtons does nothing while it is null.
        /// </summary>
        private static Ledger _l;
        /// <summary>
        /// The earliest unscaled time of the next button scan.
        /// </summary>
        private static float _btnAt;
        // Looks for new buttons at most once a second.
        private static void ForeignButtons()
        {
            // Skipped while the throttle holds, while no container block exists, and before Build
            // has supplied a ledger.
            if (Time.unscaledTime < _btnAt || _g?.m_container == null || _l == null)
            {
                return;
            }
            _btnAt = Time.unscaledTime + 1f;
            foreach (var b in _g.m_container.GetComponentsInChildren<Button>(false))
            {
                // Skips the game's Take all and Stack all (already shrunk away), the panel's own
                // buttons, anything named with the elrivia prefix, and any button whose instance
                // id was already restyled.
                if (b == null || b == _g.m_takeAllButton || b == _g.m_stackAllButton
                    || (_frame != null && b.transform.IsChildOf(_frame)) || b.name.StartsWith("elrivia") || !_btnDone.Add(b.GetInstanceID()))
                {
                    continue;
                }
                var img = b.GetComponent<Image>();
                // Multiplying a Color scales its alpha as well, so the hover and pressed tints
                // below also change opacity.
                var fill = Theme.C(_t.raised);
                if (img != null)
                {
                    _l.Img(img, Kit.Rounded(8), Color.white, Image.Type.Sliced);
                    var tg = b.targetGraphic;
                    var tr = b.transition;
                    var cb = b.colors;
                    var colors = UnityEngine.UI.ColorBlock.defaultColorBlock;
                    colors.normalColor = fill;
                    colors.highlightedColor = fill * 1.25f;
                    colors.pressedColor = fill * 0.85f;
                    colors.selectedColor = fill;
                    colors.fadeDuration = 0.08f;
                    // Applies the panel's tint block now; the undo puts back the target graphic,
                    // transition and colours captured above, checking first that the button still
                    // exists.
                    _l.Do(() => { b.targetGraphic = img; b.transition = Selectable.Transition.ColorTint; b.colors = colors; },
                        () => { if (b != null) { b.targetGraphic = tg; b.transition = tr; b.colors = cb; } });
                    // A rounded outline drawn over the button; it does not take raycasts, so
                    // clicks still reach the button.
                    var ring = Kit.Img(b.transform, "elrivia-line", Kit.Ring(8), Theme.C(_t.line2), false);
                    ring.type = Image.Type.Sliced;
                    Kit.Fill(ring.rectTransform);
                    ring.raycastTarget = false;
                    var lg = ring.gameObject;
                    // the ring goes again when the ledger undoes
                    _l.Do(() => { }, () => { if (lg != null) UnityEngine.Object.Destroy(lg); });
                }
                // tinters off: they would repaint the labels on hover
                foreach (var m in b.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // Only tinters still enabled are switched off, so the undo re-enables exactly
                    // those.
                    if (m != null && (m is ButtonTextColor || m is ButtonImageColor) && m.enabled)
                    {
                        _l.Do(() => m.enabled = false, () => { if (m != null) m.enabled = true; });
                    }
                }
                foreach (var t in b.GetComponentsInChildren<TMP_Text>(true))
                {
                    // Every label, inactive ones included, takes the panel's medium font at Pad's
                    // size, 14, in white.
                    _l.Txt(t, Fonts.Medium, Pad, Color.white, FontStyles.Normal);
                }
            }
        }

        /// <summary>
        /// Builds the panel once for the given InventoryGui; Layout and Tick return early until
        /// this has made _frame, and the ledger must be one that Restore's caller later undoes.
        /// </summary>
        internal static void Build(InventoryGui g, ThemeData t, Ledger l)
        {
            _g = g;
            _t = t;
            _l = l;
            // Without a container block the references are kept but nothing is built, so _frame
            // stays null.
            var root = g.m_container;
            if (root == null)
            {
                return;
            }

            // Hides the block's background, dimmer, weight art and scroll graphic through the
            // ledger; a name not found yields null.
            foreach (var name in new[] { "Bkg", "Darken", "Weight/bkg", "Weight/weight_icon", "ContainerScroll" })
            {
                l.Off(root.Find(name)?.GetComponent<Graphic>());
            }
            foreach (var rect in new RectTransform[] { (RectTransform)g.m_containerName?.transform,
                root.Find("Weight") as RectTransform, (RectTransform)g.m_stackAllButton?.transform, (RectTransform)g.m_takeAllButton?.transform })
            {
                // The game's title, weight group and its two buttons are shrunk to zero scale
                // rather than deactivated, so their objects stay alive.
                l.Rect(rect, r => r.localScale = Vector3.zero);
            }
            // Layout() turns the grid's scroll and mask off while the panel is
            // up; they are switched back on when the ledger undoes.
            var grid = Grid(g);
            var sr = grid?.GetComponent<UnityEngine.UI.ScrollRect>();
            var mask = grid?.GetComponent<UnityEngine.UI.RectMask2D>();
            // An undo-only entry: nothing runs now, and undoing re-enables the scroll and mask
            // that Layout may have turned off.
            l.Do(() => { }, () =>
            {
                if (sr) sr.enabled = true;
                if (mask) mask.enabled = true;
            });
            l.Rect(root.Find("ContainerScroll") as RectTransform, r => r.localScale = Vector3.zero);
            if (g.m_info != null)
            {
                // Reuses the info panel's CanvasGroup when it has one; an added one is handed to
                // the ledger so it goes when the ledger undoes.
                _infoFade = g.m_info.GetComponent<CanvasGroup>() ?? l.Added(g.m_info.gameObject.AddComponent<CanvasGroup>());
            }

            _frame = Kit.Node(root, "elrivia-chest");
            l.Own(_frame);
            // As the block's first child, the panel draws beneath the game's grid cells.
            _frame.SetAsFirstSibling();
            var (panel, panelFill) = Kit.Box(_frame, "Panel", Theme.C(t.glass),
                Theme.C(t.line2), 14);
            Kit.Fill(panel.rectTransform);
            panel.raycastTarget = true;    // swallows clicks so they never reach the world
            Knots.Corners(panel, panelFill, 14, Theme.C(t.accent));

            // header: a 34px icon tile and a two-line title stack
            var (tile, _) = Kit.Box(_frame, "IconTile", new Color(0.173f, 0.173f, 0.196f, 0.85f), default, 8);
            Kit.At(tile.rectTransform, Pad, 12, 34, 34);
            _icon = Kit.Img(tile.rectTransform, "I", null, Color.white, false);
            Kit.At(_icon.rectTransform, 4, 4, 26, 26);
            _icon.preserveAspect = true;

            _name = Kit.Text(_frame, "Name", "", Fonts.Norse, 20, Color.white);
            _name.characterSpacing = 5;
            _name.overflowMode = TextOverflowModes.Ellipsis;
            _name.alignment = TextAlignmentOptions.BottomLeft;
            _sub = Kit.Text(_frame, "Sub", "", Fonts.Mono, 11.5f, Theme.C(t.mute));
            _sub.overflowMode = TextOverflowModes.Ellipsis;

            _tools = Kit.Node(_frame, "Tools");
            // Take all, Top up, Put all, Stack similar, Sort, Rename, Close;
            // Close moves left into Rename's place when Rename is hidden.
            float x = 0f;
            // Each Icon returns x advanced by one 32 px button plus a 4 px gap: Take all sits at
            // 0, Top up at 36, Put all at 72 and Stack similar at 108, leaving x at 144.
            x = Icon("take-all", "Take all",
                "Takes every stack out of the chest into your bag (locked slots stay).",
                () => Keys(HotKeys.TakeAll, "Ctrl E"), () => Say(Take(false)), x);
            x = Icon("from-chest", "Top up", "Fills up the stacks you already carry from this chest.",
                () => Keys(HotKeys.TakeSimilar, null), () => Say(Take(true)), x);
            x = Icon("put-all", "Put all",
                "Puts everything in your bag into the chest (not the action bar, worn or locked slots).",
                () => Keys(HotKeys.PutAll, null), () => Say(Put(false)), x);
            x = Icon("stack", "Stack similar",
                "Moves everything you carry that this chest already has into it.",
                () => Keys(HotKeys.PutSimilar, "Ctrl Q"), () => Say(Put(true)), x);
            // a separator, then Sort
            var sep = Kit.Img(_tools, "Sep", null, new Color(1, 1, 1, 0.12f), true);
            // The separator sits at 148 and x moves on to 157, where Sort goes.
            Kit.At(sep.rectTransform, x + 4, 5, 1, 22);
            x += 13;
            x = Icon("sort-ud", "Sort", null,
                () => Keys(HotKeys.ChestSort, null),
                () =>
                {
                    // A second click within two seconds advances the mode, Name to Weight to
                    // Category and back to Name, before sorting; a slower click re-sorts with the
                    // same mode.
                    if (Time.unscaledTime - _lastSort < 2f)
                    {
                        Sort = (Sort + 1) % Sorts.Length;
                    }
                    _lastSort = Time.unscaledTime;
                    Say(DoSort());
                    // Redraws the open tooltip so its title and copy name the mode just used.
                    _tipShow?.Invoke();
                }, x);
            // Sort ends at 193, which is where Rename starts.
            float cluster = x;
            x = Icon("rename", "Rename", "Gives this container a name of your own.", () => "", Rename, x);
            // Rename is the child just added, so it is the last one.
            _rename = (RectTransform)_tools.GetChild(_tools.childCount - 1);
            _renameW = x - cluster;
            // Close sits at 229 after Rename's 36 px; the whole row ends at 265, and dropping the
            // trailing 4 px gap gives a row width of 261.
            x = Icon("x", "Close", "Closes the chest and your inventory.", () => "Esc",
                () => InventoryGui.instance?.Hide(), x);
            _toolsW = x - 4;
            _close = (RectTransform)_tools.GetChild(_tools.childCount - 1);
            // Close's position while Rename shows, 193 + 36 = 229; Tick moves it back by 36 to 193
            // when Rename is hidden.
            _closeX = cluster + _renameW;

            // panel search
            var (searchBox, _) = Kit.Box(_frame, "elrivia-search",
                new Color(0.173f, 0.173f, 0.196f, 0.6f), new Color(1, 1, 1, 0.08f), 8);
            _searchBox = searchBox.rectTransform;
            var glass = Kit.IconImg(searchBox.rectTransform, "search", Theme.C(t.mute), 15);
            Kit.At(glass.rectTransform, 10, 8.5f, 15, 15);
            var area = Kit.Fill(Kit.Node(searchBox.rectTransform, "Area"));
            area.offsetMin = new Vector2(32, 3);
            area.offsetMax = new Vector2(-10, -3);
            // The mask clips typed text to the field between the glass icon and the right margin.
            area.gameObject.AddComponent<RectMask2D>();
            var typed = Kit.Text(area, "Text", "", Fonts.Medium, 12.5f, Color.white);
            Kit.Fill(typed.rectTransform);
            typed.alignment = TextAlignmentOptions.MidlineLeft;
            var holder = Kit.Text(area, "Placeholder", "Search this chest…", Fonts.Medium, 12.5f, Theme.C(t.mute));
            Kit.Fill(holder.rectTransform);
            holder.alignment = TextAlignmentOptions.MidlineLeft;
            searchBox.raycastTarget = true;

            _search = searchBox.gameObject.AddComponent<TMP_InputField>();
            _search.textViewport = area;
            _search.textComponent = typed;
            _search.placeholder = holder;
            _search.fontAsset = Fonts.Medium;
            _search.pointSize = 12.5f;
            Kit.Caret(_search);
            // Clearing _found makes the next Tick repaint the search marks for the new query.
            _search.onValueChanged.AddListener(q => { _query = (q ?? "").Trim(); _found = null; });
            // A tile from ChestAssign, placed by Layout to the right of the search field and
            // refreshed each Tick.
            _onlyTile = ChestAssign.BuildTile(_frame, t);

            // management strip: weight bar with the crafting switch to its right
            _wbar = Kit.Node(_frame, "Weight");
            var wt = Kit.Text(_wbar, "L", "Weight", Fonts.Medium, 12, Theme.C(t.dim));
            wt.alignment = TextAlignmentOptions.MidlineLeft;
            Kit.At(wt.rectTransform, 0, 0, 46, 22);
            // The grey track is 90 px wide; the fill's right anchor, which Tick sets, makes its
            // width that fraction of the track.
            var track = Kit.Panel(_wbar, "Bar", new Color(1, 1, 1, 0.10f), 2);
            Kit.At(track.rectTransform, 52, 8.5f, 90, 5);
            _wFill = Kit.Panel(track.rectTransform, "V", Theme.C(t.stamina), 2);
            var fill = _wFill.rectTransform;
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = new Vector2(0, 1);
            fill.offsetMin = fill.offsetMax = Vector2.zero;
            _wText = Kit.Text(_wbar, "V", "", Fonts.Mono, 12, Theme.C(t.dim));
            _wText.alignment = TextAlignmentOptions.MidlineLeft;
            Kit.At(_wText.rectTransform, 150, 0, 120, 22);
            // An empty key string means this tooltip shows no key caps.
            Hover(track, "Weight", "The chest's load; the bar is how much of what you can still carry it is.", () => "");

            // The switch makes the tooltip's two lines: what this chest does,
            // then how to set it.
            _sw = Kit.Node(_frame, "Crafting");
            var (swBox, swFill) = Kit.Box(_sw, "Switch", Theme.C(t.raised2), Theme.C(t.line2), 8);
            // The switch body's fill and outline are kept apart so Tick can colour each by the
            // flag.
            _craftSw = swFill;
            _craftLine = swBox;
            Kit.At(swBox.rectTransform, 0, 3.5f, 26, 15);
            _craftKnob = Kit.Img(swBox.rectTransform, "Knob", Kit.Circle(), Theme.C(t.dim), false);
            Kit.At(_craftKnob.rectTransform, 2, 2, 11, 11);
            _craftText = Kit.Text(_sw, "T", "", Fonts.Medium, 12, Theme.C(t.dim));
            _craftText.alignment = TextAlignmentOptions.MidlineLeft;
            Kit.At(_craftText.rectTransform, 33, 0, 150, 22);
            var swHit = Kit.Img(_sw, "Hit", null, new Color(0, 0, 0, 0), true);
            Kit.Fill(swHit.rectTransform);
            swHit.raycastTarget = true;
            // The transparent hit area covers both the switch and its label, so a click on either
            // toggles the flag.
            swHit.gameObject.AddComponent<Button>().onClick.AddListener(ToggleCraft);
            // Title and copy are left null so that Hover, seeing this control's parent is the
            // switch, supplies the crafting wording and the current state.
            Hover(swHit, null, null, () => "");

            // The tooltip hangs from the container block rather than the panel, so ShowTip copies
            // the panel's scale onto it before placing it.
            _tip = Kit.Box(root, "elrivia-chesttip", new Color(0.047f, 0.047f, 0.055f, 0.97f),
                new Color(1, 1, 1, 0.16f), 9).Item1.rectTransform;
            l.Own(_tip);
            _tip.anchorMin = _tip.anchorMax = new Vector2(0.5f, 0.5f);
            _tip.pivot = new Vector2(1, 1);
            _tipTitle = Kit.Text(_tip, "T", "", Fonts.Bold, 13, Color.white);
            _tipText = Kit.Text(_tip, "D", "", Fonts.Medium, 12, Theme.C(t.dim));
            _tipText.textWrappingMode = TextWrappingModes.Normal;
            _tipText.lineSpacing = 4;
            _caps.Clear();
            // Three caps cover the longest shortcut shown, such as "Ctrl E" with two.
            for (int i = 0; i < 3; i++)
            {
                var (cap, _) = Kit.Box(_tip, "Key", new Color(0.173f, 0.173f, 0.196f, 0.9f), new Color(1, 1, 1, 0.18f), 5);
                var text = Kit.Text(cap.rectTransform, "K", "", Fonts.Mono, 10.5f, Color.white);
                text.alignment = TextAlignmentOptions.Center;
                Kit.Fill(text.rectTransform);
                _caps.Add((cap.rectTransform, text));
            }
            // Clearing the cached state makes the first Tick after a build redraw everything.
            _tip.gameObject.SetActive(false);
            _shown = null;
            _used = -1;
            _locksRaw = null;
            _query = "";
            _found = null;
            _tipFor = null;
        }

        /// <summary>
        /// Adds one header button at x and returns where the next one starts; keys is evaluated
        /// each time the tooltip opens, so a rebound shortcut shows at once.
        /// </summary>
        private static float Icon(string icon, string title, string what,
            Func<string> keys, Action on, float x)
        {
            var (box, fill) = Kit.Box(_tools, title,
                new Color(0.173f, 0.173f, 0.196f, 0.85f), new Color(1, 1, 1, 0.1f), 8);
            Kit.At(box.rectTransform, x, 0, Btn, Btn);
            var glyph = Kit.IconImg(box.rectTransform, icon, new Color(0.91f, 0.91f, 0.925f), 17);
            Kit.At(glyph.rectTransform, 7.5f, 7.5f, 17, 17);
            box.raycastTarget = true;
            var button = box.gameObject.AddComponent<Button>();
            button.targetGraphic = fill;
            button.onClick.AddListener(() => on());
            var c = button.colors;
            // Brightening past 1 lightens the tile's fill on hover.
            c.highlightedColor = new Color(1.3f, 1.3f, 1.35f);
            button.colors = c;
            // the icon changes colour with the tile on hover
            Hover(box, what == null ? null : title, what, keys, box, glyph);
            // The tooltip title is dropped when there is no copy, so Sort gets its title, which
            // names the mode, from Hover.
            return x + Btn + 4;
        }

        // The tooltip ends in the button's shortcut, drawn as key caps.
        private static void Hover(Graphic g, string title, string what, Func<string> keys, Image ring = null, Image icon = null)
        {
            // Enter claims the shared tooltip for this control and tints its outline and icon
            // accent; Exit restores their idle colours.
            var e = g.gameObject.AddComponent<CampfireUi.Hover>();
            e.Enter = () =>
            {
                _tipFor = g;
                if (ring != null)
                {
                    ring.color = Theme.C(_t.accent);
                }
                if (icon != null)
                {
                    icon.color = Theme.C(_t.accent);
                }
                // The redraw is kept in _tipShow so Sort and the switch can refresh it after a
                // click; null title or copy falls back to the switch wording when the control sits
                // under the switch, otherwise to the Sort wording.
                _tipShow = () => ShowTip(g.rectTransform, title ?? (g.transform.parent == _sw ? "Used for crafting" : "Sort · " + Sorts[Sort]),
                    what ?? (g.transform.parent == _sw ? CraftWhat() : SortWhat()), keys());
                _tipShow();
            };
            e.Exit = () =>
            {
                if (ring != null)
                {
                    ring.color = new Color(1, 1, 1, 0.1f);
                }
                if (icon != null)
                {
                    icon.color = new Color(0.91f, 0.91f, 0.925f);
                }
                // The tooltip is hidden only if this control still owns it, so leaving one control
                // after entering another does not hide the newer tooltip.
                if (_tipFor == g) { _tipFor = null; _tipShow = null; if (_tip != null) _tip.gameObject.SetActive(false); }
            };
        }

        private static string CraftWhat()
        {
            // With no open container it describes the off state.
            if (Open == null || NoCraft(Open))
            {
                return "Stations never take from it. Click to let them.";
            }
            return "Nearby stations can take materials from it. Click to keep them out.";
        }

        /// <summary>
        /// With Sort at 0 this reads "orders the chest by name … Click again within 2 s for
        /// weight."
        /// </summary>
        private static string SortWhat()
        {
            return "Merges stacks, then orders the chest by " + Sorts[Sort].ToLowerInvariant()
                + " (locked slots stay). Click again within 2 s for " + Sorts[(Sort + 1) % Sorts.Length].ToLowerInvariant() + ".";
        }

        // The hovered control and a redraw of its tooltip, so Sort and the
        // switch can refresh it after a click.
        private static Graphic _tipFor;
        private static Action _tipShow;

        /// <summary>
        /// Sizes and places the shared tooltip for one control: title, wrapped copy, then one key
        /// cap per space-separated word of keys.
        /// </summary>
        private static void ShowTip(RectTransform at, string title, string what, string keys)
        {
            if (_tip == null)
            {
                return;
            }
            // Made last sibling so it draws over the panel and the grid.
            _tip.gameObject.SetActive(true);
            _tip.SetAsLastSibling();
            _tip.localScale = _frame.localScale;
            _tipTitle.text = title;
            Kit.At(_tipTitle.rectTransform, 10, 9, 190, 17);
            _tipText.text = what;
            // height for the width the panel actually gives the copy, so a
            // two-line tooltip grows instead of clipping
            float th = _tipText.GetPreferredValues(what, 190, 0).y;
            Kit.At(_tipText.rectTransform, 10, 30, 190, th);
            float bottom = 30 + th + 4;
            // "Ctrl E" gives two caps; words beyond the third have no cap and are not drawn.
            var ks = string.IsNullOrEmpty(keys) ? new string[0] : keys.Split(' ');
            float kx = 10;
            for (int i = 0; i < _caps.Count; i++)
            {
                bool used = i < ks.Length;
                _caps[i].cap.gameObject.SetActive(used);
                if (used)
                {
                    _caps[i].text.text = ks[i];
                    // Each cap is its text's width plus 10 px, and the next cap follows 4 px
                    // further on.
                    float w = Kit.W(_caps[i].text) + 10;
                    Kit.At(_caps[i].cap, kx, bottom + 2, w, 17);
                    kx += w + 4;
                }
            }
            if (ks.Length > 0)
            {
                // A row of caps adds 22 px below the copy.
                bottom += 22;
            }
            // The box is 210 px wide, which is the 190 px copy plus 10 px margins on each side.
            _tip.sizeDelta = new Vector2(210, bottom + 8);
            var r = at.rect;
            // With the pivot at the top-right, the tooltip's top-right corner lands 6 px right of
            // and 6 px below the control's bottom-right corner, so it hangs down and to the left.
            _tip.position = at.TransformPoint(new Vector3(r.xMax + 6, r.yMin - 6));
        }

        /// <summary>
        /// The configured shortcut wins; an empty one falls back to fixedKey, and a null fallback
        /// becomes an empty string, which shows no caps.
        /// </summary>
        private static string Keys(ConfigEntry<KeyboardShortcut> k, string fixedKey)
        {
            string s = k != null ? HudView.Short(k.Value) : "";
            if (s.Length == 0) s = fixedKey;
            return string.IsNullOrEmpty(s) ? "" : s;
        }

        private static TextReceiver Namer(Container c)
        {
            // Searches the container's parents for something that holds a text.
            var text = c != null ? c.GetComponentInParent<TextReceiver>() : null;
            // A tame creature answers with its own name, which is not the
            // container's to rename.
            return text is Tameable ? null : text;
        }

        private static void Rename()
        {
            // Asks the game's text dialog for a name of at most 32 characters, which it hands to
            // the receiver.
            if (Namer(Open) is TextReceiver text && TextInput.instance != null)
            {
                TextInput.instance.RequestText(text, "$hud_rename", 32);
            }
        }

        // ---------------------------------------------------------- layout ---

        internal static void Layout()
        {
            // Reads Open once; a null result means either an inventory without a Container or
            // nothing shown.
            var container = Open;
            if (_frame == null)
            {
                return;
            }
            // Foreign is used only when there is no Container, so the name covers both kinds of
            // inventory.
            var foreign = container != null ? container.GetInventory() : Foreign;
            // Valheim's info panel fades out while an inventory is shown here.
            if (_infoFade != null)
            {
                bool open = foreign != null;
                // The fade is recomputed on every call, so closing the inventory brings the info
                // panel back.
                _infoFade.alpha = open ? 0f : 1f;
                _infoFade.blocksRaycasts = !open;
                _infoFade.interactable = !open;
            }
            // Without an inventory or a canvas there is nothing to size, so the panel keeps its
            // last layout.
            if (foreign == null || Root.Canvas == null)
            {
                return;
            }

            // an inventory without a Container gets the grid but none of the
            // chest tools
            bool chestMode = container != null;
            // The tools are switched only when the mode changes, not on every call.
            if (chestMode != _chestMode)
            {
                _chestMode = chestMode;
                foreach (var n in new[] { _tools, _searchBox, _onlyTile, _wbar, _sw })
                {
                    if (n != null) n.gameObject.SetActive(chestMode);
                }
            }
            int rows = foreign.GetHeight();
            int cols = foreign.GetWidth();
            int shown = Wide(cols, rows);
            // Rows round up: 20 cells shown 8 wide need (20 + 7) / 8 = 3 rows.
            int total = (cols * rows + shown - 1) / shown;
            // Reflow runs before cols and rows are replaced, so the cells are moved to the shown
            // width in the same pass.
            Reflow(Grid(_g), shown);
            cols = shown;
            rows = total;

            var canvas = (RectTransform)Root.Canvas.transform;
            // 60px cells at a 67px pitch
            float gridW = cols * Pitch - (Pitch - 60);
            float gridH = rows * Pitch - (Pitch - 60);
            // 663 + 28 = 691, so a ten-wide grid sets the panel's width; narrower grids use the
            // 560 px minimum.
            float w = Mathf.Max(MinW, gridW + 28);
            float h = GridTop + gridH + Foot;
            // beside the inventory, pulled in so the panel stays on screen
            float left = Mathf.Min(InventoryStyle.RightLeft, canvas.rect.width - 16 - w);
            // too tall to fit: it ends at the screen's bottom margin instead
            bool up = Top + h <= canvas.rect.height - 16;
            if (!up)
            {
                h = canvas.rect.height - 16 - Top;
            }
            // while the whole grid fits, its own scroll and mask are off;
            // otherwise they are back on
            var sr = Grid(_g).GetComponent<UnityEngine.UI.ScrollRect>();
            var mask = Grid(_g).GetComponent<UnityEngine.UI.RectMask2D>();
            // A component's state must flip when it still matches up: when the grid fits, the
            // scroll is scrolled to the top and then both it and the mask are switched off, and
            // when it does not fit they are switched on.
            if (sr && sr.enabled == up)
            {
                if (up) sr.verticalNormalizedPosition = 1;
                sr.enabled = !up;
            }
            if (mask && mask.enabled == up) mask.enabled = !up;

            // Valheim re-centres the container block whenever it redraws it,
            // so the block is moved back until cell 0,0's top-left corner sits
            // where the panel's grid starts. Hiding it instead would break its
            // own buttons and drags.
            foreach (Transform cell in Grid(_g).m_gridRoot)
            {
                // Only the cell at grid position 0,0 is measured, and the loop stops there.
                var ie = cell.GetComponent<InventoryElement>();
                if (ie != null && ie.Position.x == 0 && ie.Position.y == 0)
                {
                    // The target is the panel's left edge plus half its spare width, so the grid
                    // is centred, at GridTop below the panel's top, in canvas space about its
                    // centre.
                    var want = canvas.TransformPoint(new Vector3((left + (w - gridW) / 2) - canvas.rect.width / 2,
                        canvas.rect.height / 2 - (Top + GridTop), 0));
                    ((RectTransform)cell).GetWorldCorners(_c);
                    // Corner 1 of GetWorldCorners is the top-left, so moving the whole block by
                    // the difference puts that corner on the target.
                    _g.m_container.position += want - _c[1];
                    break;
                }
            }

            _frame.anchorMin = _frame.anchorMax = new Vector2(0.5f, 0.5f);
            _frame.pivot = new Vector2(0, 1);
            _frame.sizeDelta = new Vector2(w, h);
            // The panel lives under the container block, so this scale cancels the block's own
            // scale and the panel draws at the canvas's scale; it is written only when it differs.
            float fs = canvas.lossyScale.x / _frame.parent.lossyScale.x;
            if (Mathf.Abs(_frame.localScale.x - fs) > 0.0001f)
            {
                _frame.localScale = new Vector3(fs, fs, 1);
            }
            // The panel's top-left, its pivot, goes to (left, Top) measured from the canvas's
            // top-left.
            _frame.position = canvas.TransformPoint(new Vector3(left - canvas.rect.width / 2,
                canvas.rect.height / 2 - Top, 0));

            // With Rename shown the button row is 261 px wide, without it 225; an inventory
            // without a Container gets no row at all, so the title uses the full width.
            float tcl = chestMode ? _toolsW - (_canRename ? 0 : _renameW) : 0;
            Kit.At(_tools, w - Pad - tcl, 13, tcl, 32);
            Kit.At(_name.rectTransform, 58, 10, w - 58 - tcl - Pad - 12, 23);
            Kit.At(_sub.rectTransform, 58, 33, w - 58 - tcl - Pad - 12, 16);

            float swW = 190;
            // The search field fills the row except for the 190 px tile and an 8 px gap.
            Kit.At(_searchBox, Pad, GridTop - 42, w - Pad * 2 - swW - 8, Search);
            Kit.At(_onlyTile, w - Pad - swW, GridTop - 41, swW, 30);
            // The weight bar sits 12 px above the panel's bottom edge.
            Kit.At(_wbar, Pad, h - 12 - 22, 280, 22);
            // the switch is right-aligned and rides its own label's width,
            // so the group never fouls the weight bar
            Kit.At(_sw, w - Pad - 33 - _craftW - 2, h - 12 - 22, 33 + _craftW + 2, 22);
            // The container block carries both the panel and the game's grid, so it is what moves.
            PriteVel.Layout.Apply("chest", _frame, 1, holder: false, ownFade: false, mover: _g.m_container);
        }

        // Lays the grid's cells out shownCols wide, writing only real changes.
        private static void Reflow(InventoryGrid grid, int shownCols)
        {
            // An empty grid has no first cell to measure from, so nothing moves.
            var items = Elements(grid);
            if (items.Count == 0)
            {
                return;
            }
            // The first element's position is the origin, and every other cell is laid out from it
            // at the grid's own spacing.
            var first = ((RectTransform)items[0].transform).anchoredPosition;
            float space = grid.m_elementSpace;
            for (int i = 0; i < items.Count; i++)
            {
                var rt = (RectTransform)items[i].transform;
                // Element i goes to column i % shownCols, row i / shownCols: with 10 shown,
                // element 23 lands in column 3, row 2.
                var want = first + new Vector2(i % shownCols * space, -(i / shownCols) * space);
                if (rt.anchoredPosition != want)
                {
                    rt.anchoredPosition = want;
                }
            }
        }

        // ------------------------------------------------------------ tick ---

        internal static void Tick()
        {
            // An inventory without a Container only gets its title and slot
            // count; the chest tools stay with real containers.
            ForeignButtons();
            // Tick first tells apart the cases of no panel, an inventory without a Container, and
            // a real chest.
            var c = Open;
            if (c == null || _frame == null)
            {
                if (_frame != null)
                {
                    // Here only the title, icon and slot count are drawn; the chest state, locks
                    // and search marks are left as they are.
                    if (Foreign is Inventory box)
                    {
                        _shown = null;
                        // The icon is that of the item the inventory belongs
                        // to, if there is one.
                        var fi = OpenFor();
                        _icon.sprite = fi?.GetIcon();
                        _icon.enabled = _icon.sprite != null;
                        // The title is copied from the game's own hidden name label.
                        string fl = _g.m_containerName != null ? _g.m_containerName.text : "";
                        if (_name.text != fl) _name.text = fl;
                        // A 4 by 2 inventory holding 3 stacks reads "3 of 8 slots".
                        string fs = box.NrOfItems() + " of " + (box.GetWidth() * box.GetHeight()) + " slots";
                        if (_sub.text != fs) _sub.text = fs;
                        return;
                    }
                }
                // Clearing _shown makes the next chest opened reset its state.
                _shown = null;
                return;
            }
            var inv = c.GetInventory();
            // Runs once each time a different chest is opened: it clears the search and cached
            // counts and sets the icon and Rename button.
            if (c != _shown)
            {
                _shown = c;
                _used = -1;
                _locksRaw = null;
                _found = null;
                // Setting the field's text raises its change event, which empties _query as well.
                if (_search != null && _search.text.Length > 0) _search.text = "";

                var piece = c.GetComponentInParent<Piece>();
                _icon.sprite = piece != null ? piece.m_icon : null;
                _icon.enabled = _icon.sprite != null;
                // Rename only shows for containers that take a name; Close
                // then moves into its place.
                _canRename = Namer(c) != null;
                _rename.gameObject.SetActive(_canRename);
                // Close moves back by Rename's 36 px when Rename is hidden.
                _close.anchoredPosition = new Vector2(_canRename ? _closeX : _closeX - _renameW, _close.anchoredPosition.y);
            }

            // Locks are re-read every Tick, but ReadLocks only rebuilds when the ZDO string
            // changes.
            ReadLocks(c);
            ChestAssign.TickTile(c, _t);

            var items = inv.GetAllItems();
            int used = 0;
            foreach (var it in items)
            {
                // used counts items, not stacks: two stacks of 20 and 5 give 25.
                used += it.m_stack;
            }
            var player = Player.m_localPlayer;
            int kg = Mathf.RoundToInt(inv.GetTotalWeight());
            // cap is the weight the player can still carry, rounded; without a local player it is
            // 0.
            int cap = player != null ? Mathf.RoundToInt(player.GetMaxCarryWeight()
                - player.GetInventory().GetTotalWeight()) : 0;
            bool craft = !NoCraft(c);
            // The header, weight bar and switch are rewritten only when the stack count, item
            // total, load, spare capacity or flag changes, or after _used is reset to -1.
            if (items.Count != _used || used != _stacks || kg != _wKg || cap != _wCap || craft != _craft)
            {
                _used = items.Count;
                _stacks = used;
                _total = inv.GetWidth() * inv.GetHeight();
                _wKg = kg;
                _wCap = cap;
                _craft = craft;
                _found = null;
                var text = Namer(c);
                string named = text?.GetText();
                // A name given through Rename wins, with its markup stripped; otherwise the
                // chest's localized name is shown.
                _name.text = !string.IsNullOrEmpty(named) ? Kit.Plain(named) : Localization.instance.Localize(c.m_name);
                int merge = Mergeable(items);
                _sub.text = _used + " of " + _total + " slots"
                    + (merge > 0 ? " · " + merge + " stack" + (merge == 1 ? "" : "s") + " merge" : "");
                // the bar is the chest's load against what you can still carry
                float rel = kg / Mathf.Max(1f, cap);
                // The bar is the load against spare capacity, with the divisor kept at least 1: 90
                // kg against 100 gives 0.9, drawn in ember; 120 against 100 gives 1.2, a full bar
                // in the health colour.
                _wFill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(rel), 1);
                _wFill.color = Theme.C(rel > 1 ? _t.health : rel > 0.85f ? _t.ember : _t.stamina);
                _wText.text = kg + " kg";
                _craftText.text = "Used for crafting";
                _craftW = Kit.W(_craftText);     // refit only when the copy changes
                _craftText.color = Theme.C(craft ? _t.dim : _t.mute);
                _craftSw.color = craft ? Theme.C(_t.accent) : Theme.C(_t.raised2);
                _craftLine.color = craft ? Theme.C(_t.accent) : Theme.C(_t.line2);
                _craftKnob.color = craft ? new Color(0, 0.4f, 0.13f) : Theme.C(_t.dim);
                // the knob sits right when the switch is on
                Kit.At(_craftKnob.rectTransform, craft ? 13 : 2, 2, 11, 11);
            }

            // moved is true only on the Tick after the query changes or _found is cleared.
            bool moved = _found != _query;
            if (moved)
            {
                _found = _query;
            }
            foreach (Transform t in Grid(_g).m_gridRoot)
            {
                var ie = t.GetComponent<InventoryElement>();
                // Cells without the lock overlay are skipped; its presence is the sign that a cell
                // has been decorated.
                var lock_ = t.Find("elrivia-lock")?.GetComponent<Image>();
                if (ie == null || lock_ == null)
                {
                    continue;
                }
                // Lock state comes from the open chest's set, which ReadLocks refreshed above.
                bool locked = IsLocked(ie.Position.x, ie.Position.y);
                // The lock icon and its dimmer are written only when the state flips.
                if (lock_.enabled != locked)
                {
                    lock_.enabled = locked;
                    var dim = t.Find("elrivia-dim")?.GetComponent<Image>();
                    if (dim) dim.enabled = locked;
                }
                // the search marks are repainted only when the query changes
                if (moved)
                {
                    // An empty cell passes null, which clears its marks.
                    Find(t, inv.GetItemAt(ie.Position.x, ie.Position.y));
                }
            }

            // Ctrl Q puts similar stacks away, Ctrl E takes everything.
            if (!Typing.Active)
            {
                // The shortcuts are ignored while a text field has focus, so typing a Q or an E
                // does not fire them.
                if (ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true))
                {
                    if (ZInput.GetKeyDown(KeyCode.Q, true))
                    {
                        // Returning right after Ctrl Q keeps Ctrl E from also running in the same
                        // frame.
                        Say(Put(true));
                        return;
                    }
                    if (ZInput.GetKeyDown(KeyCode.E, true))
                    {
                        Say(Take(false));
                    }
                }
            }
        }

        // ----------------------------------------- development only runner ---

        internal static void DevSearch(string q)
        {
            // Setting the text goes through the field's change event, so _query and _found update
            // as if it had been typed.
            if (_search != null)
            {
                _search.text = q ?? "";
            }
        }

        // How many stacks a merge would save: for each name, quality and world
        // level, the stacks there are less the stacks their total needs.
        private static int Mergeable(List<ItemDrop.ItemData> items)
        {
            // Example: stacks of 30, 40 and 10 of one item with a maximum of 50 total 80, which
            // needs ceil(80 / 50) = 2 stacks, so 3 - 2 = 1 stack is saved.
            int saved = 0;
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                // Items that cannot stack save nothing.
                if (it.m_shared.m_maxStackSize <= 1)
                {
                    continue;
                }
                bool first = true;
                int sum = 0;
                int count = 0;
                for (int j = 0; j < items.Count; j++)
                {
                    var other = items[j];
                    if (other.m_shared.m_name != it.m_shared.m_name || other.m_quality != it.m_quality
                        || other.m_worldLevel != it.m_worldLevel)
                    {
                        continue;
                    }
                    // A match earlier in the list means this group was already counted there, so
                    // each group is counted once, at its first item.
                    if (j < i)
                    {
                        first = false;
                        break;
                    }
                    sum += other.m_stack;
                    count++;
                }
                if (first)
                {
                    saved += count - Mathf.CeilToInt((float)sum / it.m_shared.m_maxStackSize);
                }
            }
            return saved;
        }

        // ---------------------------------------------------------- search ---

        private static void Find(Transform cell, ItemDrop.ItemData it)
        {
            // A cell is a hit when the query appears anywhere in the item's localized name,
            // ignoring case: "oo" hits "Wood".
            bool want = _query.Length > 0;
            bool hit = want && it != null
                && Localization.instance.Localize(it.m_shared.m_name).IndexOf(_query, StringComparison.OrdinalIgnoreCase) >= 0;
            var miss = cell.Find("elrivia-miss")?.GetComponent<Image>();
            var ring = cell.Find("elrivia-hit")?.GetComponent<Image>();
            // the overlays are made the first time a search reaches the cell
            if (miss == null && want)
            {
                // The dark cover hides cells that do not match, and the accent ring marks the ones
                // that do.
                miss = Kit.Panel(cell, "elrivia-miss", new Color(0, 0, 0, 0.62f), 10);
                Kit.Fill(miss.rectTransform);
                ring = Kit.Img(cell, "elrivia-hit", Kit.Ring(10), Theme.C(_t.accent), true);
                Kit.Fill(ring.rectTransform, -1);
            }
            if (miss != null)
            {
                miss.enabled = want && !hit;
                // Both overlays are moved last each time so they draw above the cell's icon and
                // count.
                miss.transform.SetAsLastSibling();
            }
            if (ring != null)
            {
                ring.enabled = hit;
                ring.transform.SetAsLastSibling();
            }
        }

        // -------------------------------------------- stack menu, sort ---

        private static void Say(string s)
        {
            // Null and empty answers show no toast, but the redraw below still happens.
            if (!string.IsNullOrEmpty(s))
            {
                // "Nothing…", "…full" and "No…" answers are not shown as successes
                ActionToast.Show(s, !s.StartsWith("Nothing") && !s.Contains("full") && !s.StartsWith("No "));
            }
            // Every action forces a full redraw on the next Tick, since it may have changed the
            // counts.
            _used = -1;
        }

        // ----------------------------------------------------------- locks ---

        private static ZDO Zdo(Container c)
        {
            // Null when the container, its view or the view's ZDO is missing or invalid; every
            // lock and flag reader treats that as no locks and crafting allowed.
            var nv = c != null ? NView(c) : null;
            return nv != null && nv.IsValid() ? nv.GetZDO() : null;
        }

        private static void ReadLocks(Container c)
        {
            // Locks are stored as "x.y" pairs joined by commas, such as "3.2,0.0".
            string raw = Zdo(c)?.GetString(LockKey, "") ?? "";
            if (raw == _locksRaw)
            {
                return;
            }
            _locksRaw = raw;
            _locks.Clear();
            foreach (var part in raw.Split(','))
            {
                var xy = part.Split('.');
                // Malformed parts, including the single empty part of an empty string, are
                // skipped.
                if (xy.Length == 2 && int.TryParse(xy[0], out int x) && int.TryParse(xy[1], out int y))
                {
                    // Cell (3, 2) is stored as 2 * 128 + 3 = 259; the packing keeps x below 128.
                    _locks.Add(y * 128 + x);
                }
            }
        }

        internal static bool IsLocked(int x, int y)
        {
            // Reads the open chest's cached set, so it is current only after ReadLocks has run for
            // that chest.
            return _locks.Contains(y * 128 + x);
        }

        internal static bool IsLockedIn(Container c, int x, int y)
        {
            // Unlike IsLocked, this reads any container's ZDO directly, with no caching.
            string raw = Zdo(c)?.GetString(LockKey, "") ?? "";
            if (raw.Length == 0)
            {
                return false;
            }
            // Wrapping in commas makes "1.2" match whole pairs only, never the tail of "11.2".
            return ("," + raw + ",").Contains("," + x + "." + y + ",");
        }

        internal static void ToggleLock(int x, int y)
        {
            var c = Open;
            var zdo = Zdo(c);
            // Only the owner of the chest's view may write, so other viewers' clicks do nothing.
            if (zdo == null || !NView(c).IsOwner())
            {
                return;
            }
            // Re-reading first means a lock set meanwhile by another viewer is kept.
            ReadLocks(c);
            int key = y * 128 + x;
            // Remove returns true if the lock existed, so now is true when the slot becomes
            // locked.
            bool now = !_locks.Remove(key);
            if (now)
            {
                _locks.Add(key);
            }
            // 259 is written back as "3.2": x is the remainder by 128 and y the quotient.
            zdo.Set(LockKey, string.Join(",", _locks.Select(v => (v % 128) + "." + (v / 128))));
            Say(now ? "Slot locked: sorting and Take leave it alone" : "Slot unlocked");
        }

        internal static bool NoCraft(Container c)
        {
            // A missing ZDO gives null, which is not "1", so crafting counts as allowed.
            return Zdo(c)?.GetString(NoCraftKey, "") == "1";
        }

        private static void ToggleCraft()
        {
            var c = Open;
            var zdo = Zdo(c);
            if (zdo == null || !NView(c).IsOwner())
            {
                return;
            }
            // Flips between "" and "1"; resetting _used makes the switch repaint on the next Tick.
            zdo.Set(NoCraftKey, NoCraft(c) ? "" : "1");
            _used = -1;
            _tipShow?.Invoke();
        }

        // ---------------------------------------------- put away / take ---

        // What you can put away: nothing worn, no quest item, not the action
        // bar and not a locked bag slot.
        private static bool Putable(ItemDrop.ItemData it)
        {
            // Row 0 is left out, as are the rows from SpecialRows.Start on, so only the rows
            // between count.
            return it != null && !it.m_equipped && !it.m_shared.m_questItem
                && it.m_gridPos.y >= 1 && it.m_gridPos.y < SpecialRows.Start
                && !InvActions.Locked(it.m_gridPos.x, it.m_gridPos.y);
        }

        private static int Move(Inventory from, Inventory to, List<ItemDrop.ItemData> items)
        {
            int moved = 0;
            // Into the player's bag each stack takes the first free cell of the
            // main grid, so it never lands on the action bar.
            bool toPlayer = SpecialRows.IsPlayer(to);
            foreach (var it in items)
            {
                // Only moves into the player's bag look for a cell; other targets use -1/-1 and
                // let AddItem choose.
                var cell = toPlayer ? BagCell(to) : new Vector2i(-1, -1);
                // A bag with no free cell moves nothing, since the fallback AddItem applies only
                // to non-player targets; an item is removed from the source only after it has been
                // added.
                if (cell.x >= 0 ? to.AddItem(it, cell) : !toPlayer && to.AddItem(it))
                {
                    from.RemoveItem(it);
                    moved++;
                }
            }
            // RemoveItem/AddItem never notify the owner, so both sides are
            // told here or the panels would not repaint.
            Changed(from);
            // Both inventories are notified even when nothing moved.
            Changed(to);
            return moved;
        }

        // The first free, unlocked cell of the main grid in reading order;
        // -1/-1 when there is none.
        private static Vector2i BagCell(Inventory bag)
        {
            // Scans rows 1 up to SpecialRows.Start, left to right, skipping cells locked in the
            // bag.
            for (int y = 1; y < SpecialRows.Start; y++)
            {
                for (int x = 0; x < bag.GetWidth(); x++)
                {
                    if (bag.GetItemAt(x, y) == null && !InvActions.Locked(x, y))
                    {
                        return new Vector2i(x, y);
                    }
                }
            }
            return new Vector2i(-1, -1);
        }

        internal static string Put(bool similar)
        {
            var chest = Open;
            var player = Player.m_localPlayer;
            if (chest == null || player == null)
            {
                return null;
            }
            var dst = chest.GetInventory();
            var src = player.GetInventory();
            // Names already in the chest, used for Stack similar.
            var names = new HashSet<string>(dst.GetAllItems().Select(i => i.m_shared.m_name));
            // a chest assigned to an item counts that item as already inside
            string shared = ChestAssign.SharedName(chest);
            if (shared != null)
            {
                names.Add(shared);
            }
            // Each candidate must be putable and allowed by the chest's assignment, and for Stack
            // similar must also share a name with the chest's contents.
            var list = src.GetAllItems().Where(i => Putable(i)
                && (!similar || names.Contains(i.m_shared.m_name))
                && ChestAssign.Allows(chest, i)).ToList();
            if (list.Count == 0)
            {
                return similar ? "Nothing you carry is in this chest" : "Nothing to put away";
            }
            int moved = Move(src, dst, list);
            // Example: 5 candidates with 3 moved reads "Put 3 stacks in the chest · 2 did not
            // fit"; none moved reads as the chest being full.
            return moved == 0 ? "The chest is full"
                : "Put " + moved + " stack" + (moved == 1 ? "" : "s") + " in the chest"
                    + (moved < list.Count ? " · " + (list.Count - moved) + " did not fit" : "");
        }

        internal static string Take(bool similar)
        {
            var chest = Open;
            var player = Player.m_localPlayer;
            if (chest == null || player == null)
            {
                return null;
            }
            var src = chest.GetInventory();
            var dst = player.GetInventory();
            // Items in locked chest slots are left out of both Take modes.
            var list = src.GetAllItems().Where(i => !IsLocked(i.m_gridPos.x, i.m_gridPos.y)).ToList();

            // A grave is emptied through Valheim's own TakeAll, which puts
            // its owner's gear back on.
            if (!similar && chest.GetComponent<TombStone>() != null)
            {
                if (src.NrOfItems() == 0)
                {
                    return "Nothing to take";
                }
                // The inventory window is hidden before the grave's own TakeAll runs.
                InventoryGui.instance.Hide();
                // A successful grave take returns null, so no toast is shown.
                return chest.TakeAll(player) ? null : "Inventory is full";
            }
            if (!similar)
            {
                if (list.Count == 0)
                {
                    return "Nothing to take";
                }
                // Each stack goes whole into the first free bag cell, so stacks are not merged
                // into what is already carried.
                int moved = Move(src, dst, list);
                return moved == 0 ? "Inventory is full"
                    : "Took " + moved + " stack" + (moved == 1 ? "" : "s")
                        + (moved < list.Count ? " · " + (list.Count - moved) + " did not fit" : "");
            }
            // Similar stacks: top up the ones you already carry, leave the rest.
            int topped = 0;
            foreach (var it in list)
            {
                while (it.m_stack > 0)
                {
                    // A target is a bag stack above the special rows with the same name, quality
                    // and world level that still has room.
                    var dest = dst.GetAllItems().FirstOrDefault(b =>
                        b.m_gridPos.y < SpecialRows.Start && b.m_shared.m_name == it.m_shared.m_name && b.m_quality == it.m_quality
                        && b.m_worldLevel == it.m_worldLevel && b.m_stack < b.m_shared.m_maxStackSize);
                    if (dest == null)
                    {
                        break;
                    }
                    // Example: a carried stack at 45 of 50 and a chest stack of 12 gives room 5,
                    // so the carried stack becomes 50 and the chest stack drops to 7, and the loop
                    // looks for another target.
                    int room = Mathf.Min(dest.m_shared.m_maxStackSize - dest.m_stack, it.m_stack);
                    dest.m_stack += room;
                    topped += room;
                    // When the whole chest stack fits, it is removed and the loop stops.
                    if (room >= it.m_stack)
                    {
                        src.RemoveItem(it);
                        break;
                    }
                    it.m_stack -= room;
                }
            }
            // one notification for the whole pass, not one per stack moved
            Changed(src);
            // Both sides are notified even when nothing was topped up.
            Changed(dst);
            return topped == 0 ? "No stacks of yours to top up"
                : "Topped up your stacks with " + topped + " item" + (topped == 1 ? "" : "s");
        }

        // Merge same stacks, then order the whole grid in reading order.
        internal static string DoSort()
        {
            // Merges, sorts and renumbers the open chest's unlocked stacks in place; locked slots
            // and their items keep their places.
            var c = Open;
            if (c == null)
            {
                return null;
            }
            // Graves are left unsorted and get an explanation instead.
            if (c.GetComponent<TombStone>() != null)
            {
                return "A grave keeps its order (take everything to get your gear back on)";
            }
            var inv = c.GetInventory();
            int w = inv.GetWidth();
            int h = inv.GetHeight();

            // Merge pass: stacks of one name, quality and world level fill up
            // in order, and the ones left empty go.
            var items = inv.GetAllItems().Where(i => !IsLocked(i.m_gridPos.x, i.m_gridPos.y)).ToList();
            // Only groups with more than one stack of a stackable item are merged.
            foreach (var grp in items.GroupBy(i => (i.m_shared.m_name, i.m_quality, i.m_worldLevel))
                .Where(g => g.Count() > 1 && g.First().m_shared.m_maxStackSize > 1)
                .ToList())
            {
                var stacks = grp.ToList();
                int total = stacks.Sum(s => s.m_stack);
                int max = stacks[0].m_shared.m_maxStackSize;
                for (int i = 0; i < stacks.Count; i++)
                {
                    // Example: 30, 40 and 10 with a maximum of 50 become 50, 30 and 0, and the
                    // empty third stack is removed.
                    int here = Mathf.Min(max, total);
                    stacks[i].m_stack = here;
                    total -= here;
                }
                foreach (var dead in stacks.Where(s => s.m_stack == 0))
                {
                    inv.RemoveItem(dead);
                    items.Remove(dead);
                }
            }

            // Name order compares localized names ignoring case, and the other two modes break
            // ties by that same name.
            Func<ItemDrop.ItemData, ItemDrop.ItemData, int> cmp = Sort == 0
                ? new Func<ItemDrop.ItemData, ItemDrop.ItemData, int>((a, b) => string.Compare(N(a), N(b), StringComparison.OrdinalIgnoreCase))
                : Sort == 1
                    ? new Func<ItemDrop.ItemData, ItemDrop.ItemData, int>((a, b) =>
                    {
                        // b is compared with a, so the heaviest items come first.
                        int x = b.GetWeight(-1).CompareTo(a.GetWeight(-1));
                        return x != 0 ? x : string.Compare(N(a), N(b), StringComparison.OrdinalIgnoreCase);
                    })
                    : (a, b) =>
                    {
                        // Category order follows the numeric value of the item type.
                        int x = ((int)a.m_shared.m_itemType).CompareTo((int)b.m_shared.m_itemType);
                        return x != 0 ? x : string.Compare(N(a), N(b), StringComparison.OrdinalIgnoreCase);
                    };
            items.Sort((a, b) => cmp(a, b));

            // Free slots in reading order, locked ones left out, so sorted items flow around the
            // locks.
            var slots = new List<Vector2i>();
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (!IsLocked(x, y))
                    {
                        slots.Add(new Vector2i(x, y));
                    }
                }
            }
            // Item i takes the i-th free slot; the bounds check stops at whichever list runs out
            // first.
            for (int i = 0; i < items.Count && i < slots.Count; i++)
            {
                items[i].m_gridPos = slots[i];
            }
            Changed(inv);
            // Reports the mode that was used, such as "Sorted by weight".
            return "Sorted by " + Sorts[Sort].ToLowerInvariant();
        }

        /// <summary>
        /// The localized display name, used by the name-based comparers.
        /// </summary>
        private static string N(ItemDrop.ItemData i)
        {
            return Localization.instance.Localize(i.m_shared.m_name);
        }

        /// <summary>
        /// Drops the references to the game's objects and resets the cached state, so the next
        /// Build starts as on first use and re-does the Epic Loot lookup.
        /// </summary>
        internal static void Restore()
        {
            _btnDone.Clear();
            _l = null;
            _chestMode = true;
            _socketLooked = false;
            _socketItem = null;
            _frame = null;
            _g = null;
            _infoFade = null;
            _shown = null;
            _tip = null;
            _tipFor = null;
            _search = null;
            _query = "";
            _found = null;
            _tipShow = null;
        }
    }
}
