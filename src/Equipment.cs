/*
 * Builds and runs the left column of the character page: four page tabs, the doll of equipment
 * cells with the rendered character, a key pouch with a twelve-cell drawer, a PvP switch and three
 * mead cells that sit in the inventory grid. The constructor builds the whole column once. Tick,
 * called every frame, then applies any pending page request, shows the root of the chosen page,
 * repaints the tabs and PvP switch and ticks the pouch; on the character page only, it also ticks
 * the render and the cells and recomputes Block. Each EqSlot reads its item either through a
 * Harmony field reference into Humanoid or, when that reference is null, from ModSlots or
 * JewelSlots, and it handles clicks by starting or clearing the game's drag item. The static
 * _current points at the newest instance, so static lookups such as UnderPointer and PovBig reach
 * the live column. Several layout helpers create their cells on first request and cache them.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using PriteVel.Jewel;

namespace PriteVel
{
    /// <summary>
    /// The left column of the character page: the equipment cells, the character model and
    /// the page tabs above them.
    /// </summary>
    internal sealed class Equipment
    {
        /// <summary>
        /// Doll cells in build order, fixed at construction: the eight named cells, then one of
        /// four tails that always ends with an Ammo cell.
        /// </summary>
        private readonly EqSlot[] _slots;
        /// <summary>
        /// The most recently constructed column; every static lookup goes through it, and building
        /// a new Equipment replaces it.
        /// </summary>
        private static Equipment _current;

        /// <summary>Block power of the held shield, or of the main-hand item without one.</summary>
        internal float Block;

        /// <summary>
        /// While this is zero, Tick moves the page off 3 (mods) back to 0 (character).
        /// </summary>
        internal static int ModsCount;

        /// <summary>
        /// _root holds the whole column; _doll is its child holding the cells, render and pouch,
        /// and is active only on page 0.
        /// </summary>
        private readonly RectTransform _root;
        private readonly RectTransform _doll;
        private readonly SkillsList _skills;

        // 0 character, 1 skills, 2 stats, 3 mods.
        private int _page;

        internal const float PovGemsUp = 26f;
        internal const float PovGemsH = 380f;
        private RectTransform _gems;
        private RectTransform _gemLine;
        private TextMeshProUGUI _gemNote;
        /// <summary>
        /// One-shot request: the next Tick switches to page 1 and clears the flag.
        /// </summary>
        internal static bool ForceSkills;

        private UnityEngine.UI.Image _tabChar, _tabSkills, _tabCharI, _tabSkillsI, _tabStats, _tabStatsI;
        private RectTransform _mods;
        private TextMeshProUGUI _tabCharT, _tabSkillsT, _tabStatsT;

        /// <summary>
        /// Container of the PvP switch, built under _root and movable elsewhere with MovePvp.
        /// </summary>
        private RectTransform _pvp;
        /// <summary>
        /// The Mods tab's button, taken from the last _lips entry; Tick hides it every frame.
        /// </summary>
        private GameObject _modsLip;
        private readonly ThemeData _t;
        private UnityEngine.UI.Image _pvpIcon;
        private UnityEngine.UI.Image _pvpSw;
        private UnityEngine.UI.Image _pvpSwLine;
        private UnityEngine.UI.Image _pvpKnob;
        /// <summary>
        /// Last painted PvP state as packed by PaintPvp; -1 matches no real state, so the first
        /// call always paints.
        /// </summary>
        private int _pvpShown = -1;
        /// <summary>
        /// One button and one lip fill per Tab call, in creation order; because tabs are built in
        /// page order, index i of _lipFills belongs to page i.
        /// </summary>
        private readonly List<UnityEngine.UI.Image> _lips = new List<UnityEngine.UI.Image>();
        private readonly List<UnityEngine.UI.Image> _lipFills = new List<UnityEngine.UI.Image>();
        private readonly KeyPouch _pouch;
        private readonly CharacterRender _render;
        private readonly TextMeshProUGUI _name;

        internal const int ExtraPerRow = 5;
        internal const float ExtraPitch = 49f;
        internal const bool Compact = false;
        /// <summary>
        /// Three cells made on demand by PovBig, indexed 0 to 2.
        /// </summary>
        private readonly RectTransform[] _povBig = new RectTransform[3];
        private readonly List<RectTransform> _extra = new List<RectTransform>();
        internal const float EsPitch = 61f;
        internal const float EsSize = 56f;
        internal const int EsPerRow = 4;
        /// <summary>
        /// EsCell's cache, keyed by row * 16 + col.
        /// </summary>
        private readonly Dictionary<int, RectTransform> _es = new Dictionary<int, RectTransform>();
        private readonly List<RectTransform> _modCells = new List<RectTransform>();
        /// <summary>
        /// Mead cells that live under the inventory grid instead of _root; TickMeads rebuilds them
        /// when the cell size changes.
        /// </summary>
        private readonly EqSlot[] _meadSlots = new EqSlot[3];
        /// <summary>
        /// The size the mead cells were built at; it starts at 0, so the first shown call builds
        /// them.
        /// </summary>
        private float _meadSize;
        private GameObject _tipPrefab;
        private readonly TextMeshProUGUI[] _meadKeys = new TextMeshProUGUI[3];

        /// <summary>The item last lifted out of an equipment cell.</summary>
        internal static ItemDrop.ItemData Lifted;

        /// <summary>
        /// Makes a Harmony field accessor for a named ItemDrop.ItemData field on Humanoid; the
        /// static accessors near the end of the class use it.
        /// </summary>
        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Field(string n)
            => AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>(n);

        /// <summary>The item in the equipment cell under the mouse, if any.</summary>
        internal static ItemDrop.ItemData UnderPointer()
        {
            // Returns null while the column is inactive; otherwise the first cell in build order
            // whose rectangle holds the mouse and that shows an item wins.
            var e = _current;
            if (e == null || e._root == null || !e._root.gameObject.activeInHierarchy) return null;
            foreach (var s in e._slots)
            {
                var item = s.UnderPointer();
                if (item != null) return item;
            }
            return null;
        }

        internal bool OnSkills => _page == 1;
        internal bool OnStats => _page == 2;
        internal bool OnMods
        {
            get => _page == 3;
            // Setting false always goes to page 0, not to the page shown before mods.
            set => _page = value ? 3 : 0;
        }

        /// <summary>The panel the equipment cells sit on.</summary>
        internal RectTransform Root => _root;

        /// <summary>The page shown: 0 character, 1 skills, 2 stats, 3 mods.</summary>
        internal int Page
        {
            get => _page;
            // No range check: any value outside 0 to 3 hides the doll, the mods page and the
            // skills list in the next Tick.
            set => _page = value;
        }

        /// <summary>Each equipment cell with its name, in build order.</summary>
        internal IEnumerable<(string Name, RectTransform Rect)> Slots => _slots.Select(s => (s.Name, s.Rect));

        /// <summary>The character's name text on the doll, for labels styled like it.</summary>
        internal TMP_Text NameText => _name;

        /// <summary>The page tabs themselves, each the parent of its accent line.</summary>
        internal RectTransform CharacterTab => _tabChar.transform.parent as RectTransform;
        internal RectTransform SkillsTab => _tabSkills.transform.parent as RectTransform;
        internal RectTransform StatsTab => _tabStats.transform.parent as RectTransform;

        private bool _onSkills => _page == 1;

        internal RectTransform PovGems
        {
            get
            {
                // Exists only while the skills page is showing; it is created on the first call at
                // y 18 with height PovGemsH and reused afterwards.
                if (_page != 1 || !_root.gameObject.activeInHierarchy) return null;
                if (_gems == null)
                    _gems = Kit.At(Kit.Node(_root, "pov-gems"), 0, 18, 240, PovGemsH);
                return _gems;
            }
        }

        /// <summary>
        /// Builds the hidden divider, four tabs and the PvP switch. The tabs sit at x 0, 98, 168
        /// and 246 with widths 106, 71, 74 and 33, and each one sets _page to its index. Their
        /// order must stay the same, because Tick colours _lipFills[i] for page i.
        /// </summary>
        private void Tabs(ThemeData t)
        {
            var line = Kit.Img(_root, "TabLine", null, Theme.C(t.glassLine), true);
            Kit.At(line.rectTransform, 0, 34, 240, 1);
            line.enabled = false;

            var tab = Tab("Character", "host_helmet_icon", 0, 106, () => _page = 0, t);
            _tabChar = tab.Item1;
            _tabCharT = tab.Item2;
            _tabCharI = tab.Item3;
            tab = Tab("Skills", "walknut_bw", 98, 71, () => _page = 1, t);
            _tabSkills = tab.Item1;
            _tabSkillsT = tab.Item2;
            _tabSkillsI = tab.Item3;
            tab = Tab("Stats", "tab-book", 168, 74, () => _page = 2, t);
            _tabStats = tab.Item1;
            _tabStatsT = tab.Item2;
            _tabStatsI = tab.Item3;
            // The Mods tab keeps only its icon: its accent line is disabled and its label emptied.
            // Its button must be read from _lips straight after this call, while it is still the
            // last entry.
            var mods = Tab("Mods", "box", 246, 33, () => _page = 3, t);
            mods.Item1.enabled = false;
            mods.Item2.text = "";
            _modsLip = _lips[_lips.Count - 1].gameObject;

            _pvp = Kit.At(Kit.Node(_root, "PvP"), 187, -58, 53, 34);
            _pvpIcon = Kit.Img(_pvp, "Icon", Kit.Icon("pvp_off"), Color.white, false);
            Kit.At(_pvpIcon.rectTransform, 2, 8, 18, 18);
            _pvpIcon.preserveAspect = true;
            var sw = Kit.Box(_pvp, "Switch", Theme.C(t.raised2), Theme.C(t.line2), 7);
            Kit.At(sw.Item1.rectTransform, 25, 10, 26, 14);
            _pvpSw = sw.Item2;
            _pvpSwLine = sw.Item1;
            _pvpKnob = Kit.Img(sw.Item1.rectTransform, "Knob", Kit.Circle(), Theme.C(t.dim), false);
            Kit.At(_pvpKnob.rectTransform, 3, 3, 8, 8);

            // A fully transparent Image gives the Button a raycast target over the whole 53 by 34
            // node.
            var hit = _pvp.gameObject.AddComponent<UnityEngine.UI.Image>();
            hit.color = new Color(0, 0, 0, 0);
            var btn = _pvp.gameObject.AddComponent<UnityEngine.UI.Button>();
            // Only flips the game's own PvP toggle, and only while that toggle is interactable;
            // the switch's look follows later, when PaintPvp reads the toggle.
            btn.onClick.AddListener(() =>
            {
                var g = InventoryGui.instance;
                if (g != null && g.m_pvp != null && g.m_pvp.interactable)
                    g.m_pvp.isOn = !g.m_pvp.isOn;
            });
        }

        internal void MovePouch(RectTransform tab, Transform popParent, float popX, float popY)
            => _pouch.Move(tab, popParent, popX, popY);

        internal void TickPouch(Player p) => _pouch.Tick(p);

        /// <summary>Moves the PvP switch to another parent, centred on the given point.</summary>
        internal RectTransform MovePvp(Transform to, Vector2 centre)
        {
            // SetParent with worldPositionStays false keeps local values, and with anchors and
            // pivot at the centre, centre is measured from the new parent's middle.
            _pvp.SetParent(to, false);
            _pvp.pivot = _pvp.anchorMin = _pvp.anchorMax = new Vector2(0.5f, 0.5f);
            _pvp.anchoredPosition = centre;
            return _pvp;
        }

        private void PaintPvp()
        {
            var g = InventoryGui.instance;
            if (g == null || g.m_pvp == null) return;

            // Packs isOn into bit 0 and interactable into bit 1, giving 0 to 3; for example on and
            // interactable gives 3, and off and locked gives 0. Nothing is repainted unless the
            // key changes.
            int key = (g.m_pvp.isOn ? 1 : 0) + (g.m_pvp.interactable ? 2 : 0);
            if (key == _pvpShown) return;
            _pvpShown = key;

            bool on = g.m_pvp.isOn;
            _pvpIcon.sprite = Kit.Icon(on ? "pvp_on" : "pvp_off");
            _pvpIcon.color = new Color(1, 1, 1, on ? 1 : 0.7f);
            _pvpSw.color = on ? Theme.C(_t.emberSoft) : Theme.C(_t.raised2);
            _pvpSwLine.color = Theme.C(on ? _t.ember : _t.line2);
            _pvpKnob.color = on ? Theme.C(_t.ember) : Theme.C(_t.dim);
            // Slides the knob from x 2 (off) to x 14 (on) inside the 26-wide switch.
            Kit.At(_pvpKnob.rectTransform, on ? 14 : 2, 2, 8, 8);
            // The CanvasGroup goes on the PvP node, the icon's parent, so the whole switch fades
            // to 0.45 while the game's toggle is not interactable; it is added the first time it
            // is needed.
            var cg = _pvpIcon.transform.parent.GetComponent<CanvasGroup>()
                       ?? _pvpIcon.transform.parent.gameObject.AddComponent<CanvasGroup>();
            cg.alpha = g.m_pvp.interactable ? 1f : 0.45f;
        }

        /// <summary>
        /// Builds one tab: a transparent 34-high raycast button of width w at x, recorded in _lips;
        /// inside it, a RectMask2D clip holds the lip box, whose fill goes to _lipFills. Returns
        /// the accent line, the label and the icon.
        /// </summary>
        private System.ValueTuple<UnityEngine.UI.Image, TMPro.TextMeshProUGUI, UnityEngine.UI.Image> Tab(string label, string icon, float x, float w, System.Action on, ThemeData t)
        {
            var b = Kit.Img(_root, label, null, new Color(0, 0, 0, 0), true);
            Kit.At(b.rectTransform, x, 0, w, 34);
            b.raycastTarget = true;
            _lips.Add(b);

            var clip = Kit.Fill(Kit.Node(b.rectTransform, "Clip"), 0);
            clip.gameObject.AddComponent<UnityEngine.UI.RectMask2D>();

            // The lip rises 12 above its foot, masked to hide behind the line.
            var lip = Kit.Box(clip, "Lip", Theme.C(t.glass), Theme.C(t.line2), 10);
            lip.Item1.rectTransform.anchorMin = Vector2.zero;
            lip.Item1.rectTransform.anchorMax = Vector2.one;
            lip.Item1.rectTransform.offsetMin = Vector2.zero;
            lip.Item1.rectTransform.offsetMax = new Vector2(0, 12);
            lip.Item1.raycastTarget = false;
            _lipFills.Add(lip.Item2);

            // The helmet icon is drawn 20 by 14 at y 10, and its label starts at 35 instead of 31.
            bool helmet = icon == "host_helmet_icon";
            var img = Kit.Img(b.rectTransform, "Icon", Kit.Icon(icon), Color.white, false);
            img.preserveAspect = true;
            Kit.At(img.rectTransform, 8, helmet ? 10 : 9, helmet ? 20 : 16, helmet ? 14 : 16);

            var txt = Kit.Text(b.rectTransform, "T", label, Fonts.Medium, 13, Theme.C(t.dim));
            txt.alignment = TextAlignmentOptions.MidlineLeft;
            Kit.At(txt.rectTransform, helmet ? 35 : 31, 0, w - 30, 34);

            // The tab mark: a thin line along the lip's foot, accent colour.
            var line = Kit.Panel(b.rectTransform, "On", Theme.C(t.accent), 1);
            Kit.At(line.rectTransform, 10, 33, w - 20, 2);
            var btn = b.gameObject.AddComponent<UnityEngine.UI.Button>();
            // The callback is stored so it runs on each click; each tab's callback only sets
            // _page, and Tick applies the change.
            btn.onClick.AddListener(() => on());
            return new System.ValueTuple<UnityEngine.UI.Image, TMPro.TextMeshProUGUI, UnityEngine.UI.Image>(line, txt, img);
        }

        internal void PlacePouch(Transform parent, float x, float y) => _pouch.Place(parent, x, y);

        /// <summary>A cell of the key pouch; null while the pouch is closed.</summary>
        internal RectTransform PouchCell(int i) => _pouch.Cell(i);

        /// <summary>Lines the tab lips up left to right at the given height.</summary>
        internal void PlaceLips(float y)
        {
            // Places the lips left to right with a gap of 4 and makes each 32 high. For widths
            // 106, 71, 74 and 33 the x values are 0, 110, 185 and 263.
            float x = 0f;
            foreach (var l in _lips)
            {
                var r = l.rectTransform;
                // Re-places a lip only when it is off by more than half a unit. The y check adds y
                // to anchoredPosition.y, so it expects the stored y to be the negative of the
                // argument.
                if (Mathf.Abs(r.anchoredPosition.y + y) > 0.5f || Mathf.Abs(r.anchoredPosition.x - x) > 0.5f)
                    Kit.At(r, x, y, r.sizeDelta.x, 32);
                x += r.sizeDelta.x + 4;
            }
        }

        /// <summary>
        /// Build order: _current is set first; the skills list and tabs go onto _root; then the
        /// doll cells, pouch, render, name and view toggle go onto _doll. At the end, nodes named
        /// Skills and SkillSort are looked up under _root and re-placed only when they exist.
        /// </summary>
        internal Equipment(RectTransform panel, ThemeData t, GameObject tooltipPrefab)
        {
            _tipPrefab = tooltipPrefab;
            _current = this;
            _t = t;
            _root = Kit.At(Kit.Node(panel, "elrivia-equipment"), 19, 67, 240, 420);

            _doll = Kit.At(Kit.Node(_root, "Doll"), 0, 49, 240, 371);

            _skills = new SkillsList(_root, t);
            Tabs(t);

            bool mirror = false;

            // The layout values are read once here, so a later change to Cfg.Compact does not move
            // cells that are already built; compact mode gives size 50 and pitch 56, otherwise 60
            // and 68.
            float lift = Lift, top = Top, size = Size, pitch = Pitch;
            // Left column: Head, Cape, Chest, Legs at x 0, one pitch apart; right column: Trinket,
            // Belt, Wishbone, Wisplight at 240 - size (180 at size 60). When Pov.Drives, Belt
            // moves to the left column at row 4. Wishbone and Wisplight pass a null getter, so
            // they address ModSlots cells (0,0) and (1,0). The tail is chosen by the first true
            // test: ModSlots rings, jewel slots, Azu or Pov, or the default Ammo at x 97. The
            // jewel branch drops its null entries with Where.
            _slots = new[]
            {
                new EqSlot(_doll, "Head", Head, 0, top, t, tooltipPrefab, size),
                new EqSlot(_doll, "Cape", Cape, 0, top + pitch, t, tooltipPrefab, size),
                new EqSlot(_doll, "Chest", Chest, 0, top + pitch * 2, t, tooltipPrefab, size),
                new EqSlot(_doll, "Legs", Legs, 0, top + pitch * 3, t, tooltipPrefab, size),
                new EqSlot(_doll, "Trinket", Trinket, 240 - size, top, t, tooltipPrefab, size),
                new EqSlot(_doll, "Belt", Utility, Pov.Drives ? 0 : 240 - size, top + (Pov.Drives ? pitch * 4 : pitch), t, tooltipPrefab, size),
                new EqSlot(_doll, "Wishbone", null, 240 - size, top + pitch * 2, t, tooltipPrefab, size, 0, 0),
                new EqSlot(_doll, "Wisplight", null, 240 - size, top + pitch * 3, t, tooltipPrefab, size, 1, 0)
            }.Concat(ModSlots.RingsOn
                ? new[]
                {
                    new EqSlot(_doll, "Ring", null, 0, 281 - lift, t, tooltipPrefab, 60f, ModSlots.RingX, 0),
                    new EqSlot(_doll, "Ring", null, 180, 281 - lift, t, tooltipPrefab, 60f, ModSlots.RingX + 1, 0),
                    new EqSlot(_doll, "Ammo", Ammo, 70, 288 - lift, t, tooltipPrefab, 46f, -1)
                }
                // Jewelcrafting's necklace and ring take the places of the rings, each while its
                // slot is on.
                : JewelSlots.Necklace || JewelSlots.Ring
                ? new[]
                {
                    JewelSlots.Necklace ? new EqSlot(_doll, JewelSlots.NecklaceName, null, JewelSlots.LeftColumn, JewelSlots.Row - lift, t, tooltipPrefab, 60f) : null,
                    JewelSlots.Ring ? new EqSlot(_doll, JewelSlots.RingName, null, JewelSlots.RightColumn, JewelSlots.Row - lift, t, tooltipPrefab, 60f) : null,
                    new EqSlot(_doll, "Ammo", Ammo, JewelSlots.AmmoX, 288 - lift, t, tooltipPrefab, 46f)
                }.Where(s => s != null)
                : Azu.Drives || Pov.Drives
                ? new[] { new EqSlot(_doll, "Ammo", Ammo, 0, 288 - lift, t, tooltipPrefab, 46f) }
                : new[] { new EqSlot(_doll, "Ammo", Ammo, 97, 288 - lift, t, tooltipPrefab, 46f) }).ToArray();

            // The pouch is built after the cells, so its box and drawer draw above them on the
            // doll.
            _pouch = new KeyPouch(_doll, t, tooltipPrefab);

            _render = new CharacterRender(_doll, 64f, 0f, 112f, 230f);

            _name = Kit.Text(_doll, "Name", "", Fonts.Norse, 18, Theme.C(t.text));
            _name.alignment = TextAlignmentOptions.Center;
            // The name text sits at y 214 when Es.Drives and 236 otherwise; it is then hidden
            // further down and is kept for NameText and for Tick to fill in.
            Kit.At(_name.rectTransform, 40, Es.Drives ? 214 : 236, 160, 24);
            _name.overflowMode = TextOverflowModes.Ellipsis;

            if (mirror)
            {
                Kit.At(_name.rectTransform, 2, 2, 200, 24);
                _name.alignment = TextAlignmentOptions.Left;
            }

            // The character-view toggle.
            var eye = Kit.Box(_doll, "FigureToggle", Theme.C(t.raised), Theme.C(t.glassLine), 7);
            Kit.At(eye.Item1.rectTransform, mirror ? 218 : 152, 2, 22, 22);
            eye.Item1.raycastTarget = true;
            var eyeIcon = Kit.Img(eye.Item1.rectTransform, "Icon", Kit.Icon("tab-eye"), Theme.C(t.dim), false);
            Kit.At(eyeIcon.rectTransform, 4, 4, 14, 14);
            // Full dim colour while the character view is on, mute colour at 0.6 strength while it
            // is off; the icon is repainted only here and after each click.
            void PaintEye() => eyeIcon.color = Theme.C(Cfg.CharacterView.Value ? t.dim : t.mute) * (Cfg.CharacterView.Value ? 1f : 0.6f);
            PaintEye();
            var toggle = Kit.Lit(eye.Item1.gameObject.AddComponent<UnityEngine.UI.Button>(), eye.Item2);
            toggle.onClick.AddListener(() =>
            {
                Cfg.CharacterView.Value = !Cfg.CharacterView.Value;
                PaintEye();
            });

            _name.gameObject.SetActive(false);
            // Moves the doll to the top of the column at full height, replacing the earlier
            // placement at y 49.
            Kit.At(_doll, 0, 0, 240, 371);

            var skillsRect = _root.Find("Skills")?.GetComponent<RectTransform>();
            if (skillsRect != null) Kit.At(skillsRect, 0, 34, 240, 330);

            var sortRect = _root.Find("SkillSort")?.GetComponent<RectTransform>();
            if (sortRect != null) Kit.At(sortRect, 150, 0, 90, 26);
        }

        /// <summary>The equipment cell with the given name, while the doll is showing.</summary>
        internal RectTransform DollCell(string name)
        {
            // Null while the doll is hidden; when several cells share a name, such as the two Ring
            // cells, the first in build order is returned.
            if (!_doll.gameObject.activeInHierarchy) return null;
            return _slots.FirstOrDefault(x => x.Name == name)?.Rect;
        }

        internal static float Top => 0f;
        internal static float Size => Cfg.Compact ? 50f : 60f;
        internal static float Pitch => Cfg.Compact ? 56f : 68f;
        /// <summary>
        /// With the normal pitch of 68 this is 0; in compact mode it is 4 * 12 = 48, the height the
        /// four rows lose.
        /// </summary>
        internal static float Short => 4 * (68f - Pitch);
        /// <summary>
        /// Top is 0, so Lift is Short minus 90 when Pov.Drives. The ring and ammo row moves by
        /// -Lift: compact without Pov gives Lift 48, so 281 becomes 233; normal with Pov gives -90,
        /// so the row moves down to 371.
        /// </summary>
        internal static float Lift => -Top - (Pov.Drives ? 90f : 0f) + Short;

        /// <summary>
        /// Valid indexes are 0 to 2, the array's length. Each cell is built on first request in the
        /// right column at row i + 1, beside Cape, Chest or Legs, and it is null while the doll is
        /// hidden.
        /// </summary>
        internal static RectTransform PovBig(int i)
        {
            var e = _current;
            if (e == null || e._doll == null || !e._doll.gameObject.activeInHierarchy) return null;
            if (e._povBig[i] == null)
                e._povBig[i] = Kit.At(Kit.Node(e._doll, "PovBig" + i), 240 - Size, Top + Pitch * (i + 1), Size, Size);
            return e._povBig[i];
        }

        /// <summary>
        /// How many extra cells go in the three-wide block below the columns before any reach the
        /// ammo row: 6 with Pov, otherwise 0.
        /// </summary>
        private static int Mid => Pov.Drives ? 6 : 0;

        /// <summary>Extra cells a row keeps beside the ammo.</summary>
        internal static int ExtraBeside => Pov.Drives ? 5 : 3;

        /// <summary>Height of the extra cells' rows below the first one.</summary>
        internal static float ExtraRowsBelow(int n)
        {
            // Counts the cells left after Mid and ExtraBeside, rounds up to rows of 5, and
            // multiplies by 49. The integer division runs before the multiply. For example,
            // without Pov, n = 10 leaves 7, and (7 + 4) / 5 = 2 rows, or 98; n = 3 gives 0.
            if (n - Mid > ExtraBeside)
                return (n - Mid - ExtraBeside + ExtraPerRow - 1) / ExtraPerRow * ExtraPitch;
            return 0f;
        }

        internal RectTransform ModCell(int i)
        {
            // Only on page 3 while visible. The container is made on first use, and cells are
            // added until index i exists: 4 per row, 61 apart across and 67 down from y 8. For
            // example, i = 5 gives column 1, row 1, at x 61, y 75.
            if (_page != 3 || !_root.gameObject.activeInHierarchy) return null;
            if (_mods == null) _mods = Kit.At(Kit.Node(_root, "ModSlots"), 0, 49, 240, 371);
            while (_modCells.Count <= i)
            {
                int k = _modCells.Count;
                _modCells.Add(Kit.At(Kit.Node(_mods, "Mod" + k), k % EsPerRow * EsPitch,
                    8 + k / EsPerRow * 67, EsSize, EsSize));
            }
            return _modCells[i];
        }

        internal RectTransform EsCell(int row, int col)
        {
            if (!_doll.gameObject.activeInHierarchy) return null;
            // The key assumes col is below 16; a cached cell is reused unless Unity has destroyed
            // it, which the != null test catches.
            int at = row * 16 + col;
            if (_es.TryGetValue(at, out var cell) && cell != null) return cell;
            // A negative row gives the single ammo-row cell at x 98, 46 wide.
            if (row < 0) return _es[at] = Kit.At(Kit.Node(_doll, "EsAmmo3"), 98, 238f - Lift, 46f, 46f);
            // Row 0 copies the ring/ammo row: columns 0 to 3 at x 0, 70, 126 and 180. The outer
            // two are 60 wide at 281 - Lift, and the inner two are 46 wide at 288 - Lift. Later
            // rows form a grid of 56 cells, 61 apart, starting 67 below that row; for example, row
            // 2, col 1 lands at x 61, y 281 - Lift + 128.
            return _es[at] = row == 0 ? Kit.At(Kit.Node(_doll, "Es" + at), col == 0 ? 0 : col == 1 ? 70 : col == 2 ? 126 : 180,
                (col == 0 || col == 3 ? 281 : 288) - Lift, col == 0 || col == 3 ? 60 : 46, col == 0 || col == 3 ? 60 : 46)
                : Kit.At(Kit.Node(_doll, "Es" + at), EsPitch * col, 281f - Lift + 67 + EsPitch * (row - 1),
                EsSize, EsSize);
        }

        internal RectTransform ExtraCell(int i)
        {
            // Cells are grown up to index i. Index k goes into one of three bands. Below Mid, it
            // joins the three-wide block of 44 cells at x 96 + (k % 3) * 49. Below ExtraBeside, it
            // sits beside the ammo: at * 49 with Pov, otherwise 104 + at * 46. Past that, it fills
            // rows of 5 below. Without Pov, k = 0 sits at x 104, y 289 - Lift, and k = 4 at x 49,
            // one row of 49 lower.
            if (!_doll.gameObject.activeInHierarchy) return null;
            while (_extra.Count <= i)
            {
                int k = _extra.Count, at = k - Mid, row = at - ExtraBeside;
                _extra.Add(at < 0
                    ? Kit.At(Kit.Node(_doll, "Extra" + k), 96 + k % 3 * ExtraPitch, 4 * Pitch + (Size - 44) / 2 + k / 3 * ExtraPitch, 44, 44)
                    : Kit.At(Kit.Node(_doll, "Extra" + k), at < ExtraBeside ? Pov.Drives ? at * ExtraPitch : 104 + at * 46 : row % ExtraPerRow * ExtraPitch,
                        at < ExtraBeside ? 289f - Lift : 289 - Lift + ExtraPitch + row / ExtraPerRow * ExtraPitch, 44f, 44f));
            }
            return _extra[i];
        }

        private void Label(string text, float x, float y, ThemeData t)
        {
            // A small monospaced label on the doll, spaced out by 8, named after its own text.
            var lab = Kit.Text(_doll, text, text, Fonts.Mono, 10.5f, Theme.C(t.dim));
            lab.characterSpacing = 8;
            Kit.At(lab.rectTransform, x, y, 200, 16);
        }

        /// <summary>
        /// Lays out one stat row at y: a left-aligned 44-wide label and a right-aligned 30-wide
        /// value at x 40 that overlaps it. The value text is returned through value, starting
        /// empty.
        /// </summary>
        private static void Stat(Transform parent, string label, float y, ThemeData t, out TextMeshProUGUI value)
        {
            var k = Kit.Text(parent, label, label, Fonts.Medium, 11.5f, Theme.C(t.mute));
            k.alignment = TextAlignmentOptions.MidlineLeft;
            Kit.At(k.rectTransform, 0, y, 44, 17);
            value = Kit.Text(parent, label + "Value", "", Fonts.Medium, 12, Color.white);
            value.alignment = TextAlignmentOptions.MidlineRight;
            Kit.At(value.rectTransform, 40, y, 30, 17);
        }

        internal void Tick(Player p)
        {
            // The player's name is filled in once, on the first Tick that has a player; after that
            // the text is not empty and is left alone.
            if (p != null && _name != null && _name.text.Length == 0)
                _name.text = p.GetPlayerName();

            if (ForceSkills)
            {
                _page = 1;
                ForceSkills = false;
            }

            // -1 means no request. It is applied after ForceSkills, so ForcePage wins when both
            // are set in the same frame.
            if (ForcePage >= 0) { _page = ForcePage; ForcePage = -1; }

            if (ModsCount == 0 && _page == 3) _page = 0;

            // Comparing before SetActive avoids calling it every frame; the mods container exists
            // only after ModCell has been called once.
            if (_mods != null && _mods.gameObject.activeSelf != (_page == 3))
                _mods.gameObject.SetActive(_page == 3);
            if (_doll.gameObject.activeSelf != (_page == 0))
                _doll.gameObject.SetActive(_page == 0);

            // The skills list starts at 388 under Pov, below the gem area and divider, and at -36
            // otherwise. The height it is fitted to is CharHeight - 151 - skillsTop; for -36 that
            // is CharHeight - 115.
            float skillsTop = Pov.Drives ? 388f : -36f;
            _skills.Down(skillsTop);
            _skills.Fit(InventoryStyle.CharHeight - 67 - 76 - skillsTop - 8);
            bool frozen = Pov.SkillsFrozen;
            // The list shows only on the skills page, and not while Pov.SkillsFrozen holds.
            _skills.Show(_onSkills && !frozen, p);

            if (Pov.Drives)
            {
                // The divider, label and note are built once, at y 404. The divider shows on the
                // skills page; the note shows whenever the skills are frozen.
                if (_gemLine == null)
                {
                    _gemLine = Kit.At(Kit.Node(_root, "pov-skill-divider"), 0, 404, 240, 60);
                    Kit.At(Kit.Img(_gemLine, "Line", null, Theme.C(_t.line2), true).rectTransform, 0, 0, 240, 1);
                    var label = Kit.Text(_gemLine, "Label", "VALHEIM SKILLS", Fonts.Mono, 11, Theme.C(_t.mute));
                    label.characterSpacing = 8;
                    Kit.At(label.rectTransform, 0, 9, 150, 14);
                    _gemNote = Kit.Text(_gemLine, "Note", "Held at a fixed level by Path of Valheiman: its tree is what makes the character stronger.", Fonts.Medium, 12, Theme.C(_t.dim));
                    _gemNote.textWrappingMode = TextWrappingModes.Normal;
                    Kit.At(_gemNote.rectTransform, 0, 28, 240, 34);
                }
                if (_gemLine.gameObject.activeSelf != _onSkills)
                    _gemLine.gameObject.SetActive(_onSkills);
                if (_gemNote.gameObject.activeSelf != frozen)
                    _gemNote.gameObject.SetActive(frozen);
            }

            // The constructor always builds four tabs, so this is true and the accent lines below
            // stay disabled; the chosen page is marked by its lit lip, white label and full-alpha
            // icon.
            bool hasLips = _lips.Count > 0;
            if (_modsLip != null && _modsLip.activeSelf) _modsLip.SetActive(false);
            if (hasLips)
            {
                var lit = Theme.C(_t.glass);
                // Unselected lips use 60% of the glass RGB and 80% of its alpha; for example,
                // glass (0.5, 0.5, 0.5, 1) becomes (0.3, 0.3, 0.3, 0.8).
                var dark = new Color(lit.r * 0.6f, lit.g * 0.6f, lit.b * 0.6f, lit.a * 0.8f);
                for (int i = 0; i < _lipFills.Count; i++)
                    _lipFills[i].color = _page == i ? lit : dark;
            }

            _tabStats.enabled = _page == 2 && !hasLips;
            _tabStatsT.color = _page == 2 ? Color.white : Theme.C(_t.dim);
            _tabStatsI.color = new Color(1, 1, 1, _page == 2 ? 1f : 0.55f);
            _tabChar.enabled = _page == 0 && !hasLips;
            _tabCharT.color = _page == 0 ? Color.white : Theme.C(_t.dim);
            _tabCharI.color = new Color(1, 1, 1, _page == 0 ? 1f : 0.55f);
            _tabSkills.enabled = _onSkills && !hasLips;
            _tabSkillsT.color = _onSkills ? Color.white : Theme.C(_t.dim);
            _tabSkillsI.color = new Color(1, 1, 1, _onSkills ? 1f : 0.55f);

            PaintPvp();
            _pouch.Tick(p);
            // The render, the cells and Block update only on the character page; on other pages
            // Block keeps its last value.
            if (_page != 0) return;

            _render.Tick(p, InventoryGui.IsVisible());
            TickSlots(p);

            // The off-hand item is used when it has positive block power; otherwise the main-hand
            // item is used, and it can be null.
            var held = Off(p) != null && Off(p).m_shared.m_blockPower > 0f ? Off(p) : Main(p);
            // GetBlockPower is given the player's Blocking skill factor; with nothing held, Block
            // is 0.
            Block = held != null ? held.GetBlockPower(p.GetSkillFactor(Skills.SkillType.Blocking)) : 0f;
        }

        /// <summary>Repaints the equipment cells, also while they are shown away from the doll.</summary>
        internal void TickSlots(Player p)
        {
            foreach (var s in _slots) s.Tick(p);
        }

        /// <summary>
        /// Ticks the render for the local player with visibility false, for frames when the page is
        /// not being drawn.
        /// </summary>
        internal void Idle() => _render.Tick(Player.m_localPlayer, false);

        internal void Destroy()
        {
            // Destroying _root takes the nodes still under it. The mead cells live in the
            // inventory grid, so they are destroyed one by one.
            _render?.Destroy();
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            foreach (var s in _meadSlots)
                if (s != null && s.Rect != null) UnityEngine.Object.Destroy(s.Rect.gameObject);
        }

        /// <summary>The three mead cells, placed in the inventory grid next to the given cell.</summary>
        internal void TickMeads(Player p, RectTransform c00, Vector2 origin, float size, bool show)
        {
            // When the cell size changes while showing, every mead cell is destroyed and the array
            // cleared, so the loop below builds them again at the new size.
            if (show && _meadSize != size)
            {
                foreach (var s in _meadSlots)
                    if (s != null && s.Rect != null) UnityEngine.Object.Destroy(s.Rect.gameObject);
                Array.Clear(_meadSlots, 0, _meadSlots.Length);
                _meadSize = size;
            }
            for (int i = 0; i < _meadSlots.Length; i++)
            {
                var slot = _meadSlots[i];
                if (slot == null || slot.Rect == null)
                {
                    // While hidden, or before there is a reference cell, missing cells stay
                    // missing.
                    if (!show || c00 == null) continue;
                    // Built under c00's parent, the inventory grid, with c00's anchors and pivot
                    // copied, so anchoredPosition uses the grid's own frame. The cell addresses
                    // ModSlots column i of ModSlots.MeadRow.
                    slot = _meadSlots[i] = new EqSlot(c00.parent, "Mead", null, 0, 0, _t, _tipPrefab, size, i, ModSlots.MeadRow);
                    var r = slot.Rect;
                    r.anchorMin = c00.anchorMin;
                    r.anchorMax = c00.anchorMax;
                    r.pivot = c00.pivot;
                    var bg = r.GetComponent<UnityEngine.UI.Image>();
                    if (bg != null) bg.color = new Color(0, 0, 0, 0);
                    // A key-binding label above the cell at y -15, as wide as the cell less 8; it
                    // takes no raycasts.
                    var key = _meadKeys[i] = Kit.Text(r, "elrivia-esname", "", Fonts.Mono, 8.5f, new Color(1, 1, 1, 0.5f));
                    key.raycastTarget = false;
                    key.alignment = TextAlignmentOptions.Top;
                    key.textWrappingMode = TextWrappingModes.NoWrap;
                    Kit.At(key.rectTransform, 4, -15, size - 8, 12);
                }
                var rt = slot.Rect;
                if (rt.gameObject.activeSelf != show) rt.gameObject.SetActive(show);
                if (!show) continue;
                // Each cell takes grid position (i, SpecialRows.Start + 2). That design position's
                // y points down, so it is negated before being added to origin.
                var cellPos = InventoryStyle.CellDesign(i, SpecialRows.Start + 2);
                var pos = origin + new Vector2(cellPos.x, -cellPos.y);
                if (rt.anchoredPosition != pos) rt.anchoredPosition = pos;
                slot.Tick(p);
                // Binding texts come from row 2 of SpecialRows.Keys, with every space replaced by
                // " + "; for example, "A B" becomes "A + B". The label is empty while there are no
                // keys.
                string keys = SpecialRows.Keys != null ? HudView.Short(SpecialRows.Keys[2, i].Value).Replace(" ", " + ") : "";
                if (_meadKeys[i].text != keys) _meadKeys[i].text = keys;
            }
        }

        /// <summary>
        /// The message shown when a drop is refused. Key and Mead tell a full cell from a wrong
        /// item; the hand cells and the default case name the localized item. For example, Belt
        /// gives "&lt;item&gt; doesn't go in the belt slot".
        /// </summary>
        private static string WhyNot(string slot, ItemDrop.ItemData it)
        {
            string item = Localization.instance.Localize(it.m_shared.m_name);
            switch (slot)
            {
                case "Key":
                    return ModSlots.IsKey(it) ? "That pouch cell is taken" : "Only keys go in the key pouch";
                case "Mead":
                    return SpecialRows.Accepts(2, it) ? "That mead slot is taken" : "Only meads go here";
                case "Main hand":
                case "Off hand":
                    return item + " can't be held there";
                case "Wishbone":
                    return "Only a Wishbone goes here";
                case "Wisplight":
                    return "Only a Wisplight goes here";
                case "Ring":
                    return "Only a ring goes here";
                default:
                    return item + " doesn't go in the " + slot.ToLowerInvariant() + " slot";
            }
        }

        private static bool Fits(string slot, ItemDrop.ItemData.ItemType k)
        {
            // Maps a cell name to the item types it takes; a torch fits either hand. Any other
            // name, including every ModSlots cell, returns false, but those cells call
            // ModSlots.Put instead.
            switch (slot)
            {
                case "Head": return k == ItemDrop.ItemData.ItemType.Helmet;
                case "Cape": return k == ItemDrop.ItemData.ItemType.Shoulder;
                case "Chest": return k == ItemDrop.ItemData.ItemType.Chest;
                case "Legs": return k == ItemDrop.ItemData.ItemType.Legs;
                case "Belt": return k == ItemDrop.ItemData.ItemType.Utility;
                case "Main hand":
                    return k == ItemDrop.ItemData.ItemType.OneHandedWeapon
                        || k == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                        || k == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                        || k == ItemDrop.ItemData.ItemType.Bow
                        || k == ItemDrop.ItemData.ItemType.Tool
                        || k == ItemDrop.ItemData.ItemType.Torch;
                case "Off hand":
                    return k == ItemDrop.ItemData.ItemType.Shield || k == ItemDrop.ItemData.ItemType.Torch;
                case "Trinket": return k == ItemDrop.ItemData.ItemType.Trinket;
                case "Ammo": return k == ItemDrop.ItemData.ItemType.Ammo;
                default: return false;
            }
        }

        /// <summary>A faint picture of a typical item for an empty cell.</summary>
        private static Sprite Ghost(string slot)
        {
            // Maps each cell name to the prefab whose icon is shown faintly while the cell is
            // empty.
            string prefab = slot == "Head" ? "HelmetLeather"
                : slot == "Cape" ? "CapeDeerHide"
                : slot == "Chest" ? "ArmorLeatherChest"
                : slot == "Legs" ? "ArmorLeatherLegs"
                : slot == "Belt" ? "BeltStrength"
                : slot == "Wishbone" ? "Wishbone"
                : slot == "Wisplight" ? "Demister"
                : slot == "Ring" ? "SilverRing"
                : slot == "Main hand" ? "SwordBronze"
                : slot == "Off hand" ? "ShieldWood"
                : slot == "Ammo" ? "ArrowWood"
                : slot == "Key" ? "CryptKey"
                : null;
            // Returns null before ObjectDB exists, and for any unmapped name, so the cell falls
            // back to a glyph.
            if (ObjectDB.instance == null) return null;
            // Trinket has no fixed prefab, so the first item in ObjectDB of Trinket type supplies
            // its icon.
            if (slot == "Trinket")
            {
                foreach (var go in ObjectDB.instance.m_items)
                {
                    var drop = go ? go.GetComponent<ItemDrop>() : null;
                    if (drop != null && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket)
                        return drop.m_itemData.GetIcon();
                }
            }
            if (prefab == null) return null;
            var item = ObjectDB.instance.GetItemPrefab(prefab);
            var itemDrop = item?.GetComponent<ItemDrop>();
            return itemDrop?.m_itemData.GetIcon();
        }

        /// <summary>
        /// Accessors for the worn-item fields, passed to EqSlot as getters and read directly for
        /// Block.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Head = Field("m_helmetItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Cape = Field("m_shoulderItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Chest = Field("m_chestItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Legs = Field("m_legItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Utility = Field("m_utilityItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Trinket = Field("m_trinketItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Main = Field("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Off = Field("m_leftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Ammo = Field("m_ammoItem");
        /// <summary>
        /// A one-shot page request that Tick applies and then resets to -1.
        /// </summary>
        internal static int ForcePage = -1;
        /// <summary>
        /// DragItem reads the game's current drag item. SetupDrag is called with (null, null, 1) to
        /// end a drag, and with (item, inventory, stack) to start one.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly System.Reflection.MethodInfo SetupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");

        /// <summary>The key pouch: one cell on the doll and a drawer of twelve key cells.</summary>
        private sealed class KeyPouch
        {
            private readonly UnityEngine.UI.Image _icon;
            private readonly UnityEngine.UI.Image _hint;
            private readonly TextMeshProUGUI _count;
            private readonly RectTransform _slot;
            private readonly RectTransform _pop;
            private readonly TextMeshProUGUI _sub;
            /// <summary>
            /// The last summary string; Tick redraws only when it changes.
            /// </summary>
            private string _shown;
            private readonly EqSlot[] _cells = new EqSlot[12];

            internal KeyPouch(RectTransform doll, ThemeData t, GameObject tooltipPrefab)
            {
                var box = Kit.Box(doll, "Keys", Theme.C(t.raised), Theme.C(t.glassLine), 9);
                // The pouch cell sits at x 126 with rings on, 52 under Azu or Pov, and 124
                // otherwise, on the ammo row at 288 - Lift.
                var slot = _slot = Kit.At(box.Item1.rectTransform, ModSlots.RingsOn ? 126 : Azu.Drives || Pov.Drives ? 52 : 124, 288f - Lift, 46, 46);
                box.Item1.raycastTarget = true;
                _hint = Kit.IconImg(slot, "key", new Color(1, 1, 1, 0.3f), 24);
                Kit.At(_hint.rectTransform, 11, 11, 24, 24);
                _icon = Kit.Img(slot, "Icon", null, Color.white, false);
                Kit.Fill(_icon.rectTransform, 8);
                _icon.preserveAspect = true;
                _icon.enabled = false;
                _count = Kit.Text(slot, "Count", "", Fonts.Mono, 10.5f, Color.white);
                _count.alignment = TextAlignmentOptions.BottomRight;
                Kit.Fill(_count.rectTransform, 5);
                box.Item1.gameObject.AddComponent<UnityEngine.UI.Button>().targetGraphic = box.Item2;

                // The drop handler sets this whenever a drag item was present, and the toggle
                // handler checks it, so a drop does not also open or close the drawer. With
                // nothing dragged, it stays false and the drawer toggles.
                bool justPut = false;
                Press.On(box.Item1.gameObject, () =>
                {
                    // Drop the dragged item into the first free pouch cell.
                    justPut = false;
                    var player = Player.m_localPlayer;
                    var gui = InventoryGui.instance;
                    if (player == null || gui == null) return;
                    var dragged = DragItem(gui);
                    if (dragged == null) return;
                    bool put = false;
                    // The scan tries free cells in index order and stops at the first successful
                    // Put; if every Put fails or no cell is free, a message is shown instead.
                    for (int i = 0; i < 12 && !put; i++)
                        if (ModSlots.At(player, i % 4, 1 + i / 4) == null)
                            put = ModSlots.Put(player, dragged, i % 4, 1 + i / 4);
                    if (put)
                        SetupDrag.Invoke(gui, new object[] { null, null, 1 });
                    else
                        player.Message(MessageHud.MessageType.Center,
                            ModSlots.IsKey(dragged) ? "The key pouch is full" : "Only keys go in the key pouch",
                            0, ModSlots.IsKey(dragged) ? dragged.GetIcon() : Kit.Icon("key"), false);
                    justPut = true;
                }, () =>
                {
                    // Pick the first key up.
                    var player = Player.m_localPlayer;
                    var gui = InventoryGui.instance;
                    if (player == null || gui == null || DragItem(gui) != null) return;
                    // Lifts the key from the first occupied pouch cell, but only when nothing is
                    // being dragged.
                    for (int i = 0; i < 12; i++)
                    {
                        if (ModSlots.At(player, i % 4, 1 + i / 4) != null)
                        {
                            ModSlots.PickUp(player, i % 4, 1 + i / 4);
                            return;
                        }
                    }
                }, () =>
                {
                    if (justPut) return;
                    // Opens or closes the drawer and raises it above its siblings.
                    _pop.gameObject.SetActive(!_pop.gameObject.activeSelf);
                    _pop.SetAsLastSibling();
                });
                var tip = box.Item1.gameObject.AddComponent<UITooltip>();
                tip.m_tooltipPrefab = tooltipPrefab;
                tip.Set("Keys", "Keys don't use backpack space.", null, default(Vector2));

                // The drawer is 208 by 200 at (30, 80) on the doll. Its twelve 42-wide cells are
                // 47 apart, starting at (12, 36); for example, k = 5 sits at (59, 83).
                var pop = Kit.Box(doll, "KeyPouch", Theme.C(t.glass), Theme.C(t.line2), 12).Item1;
                _pop = Kit.At(pop.rectTransform, 30, 80, 208, 200);
                pop.raycastTarget = true;
                Kit.At(Kit.Text(_pop, "Title", "Keys", Fonts.Bold, 14, Color.white).rectTransform, 12, 8, 80, 20);
                _sub = Kit.Text(_pop, "Sub", "", Fonts.Mono, 10.5f, Theme.C(t.mute));
                Kit.At(_sub.rectTransform, 56, 10, 110, 16);
                var close = Kit.Box(_pop, "Close", Theme.C(t.raised), Theme.C(t.glassLine), 6);
                Kit.At(close.Item1.rectTransform, 178, 8, 22, 22);
                Kit.At(Kit.IconImg(close.Item1.rectTransform, "x", Theme.C(t.dim), 12).rectTransform, 5, 5, 12, 12);
                close.Item1.raycastTarget = true;
                var closeBtn = close.Item1.gameObject.AddComponent<UnityEngine.UI.Button>();
                closeBtn.targetGraphic = close.Item2;
                closeBtn.onClick.AddListener(() => _pop.gameObject.SetActive(false));

                for (int k = 0; k < 12; k++)
                    _cells[k] = new EqSlot(_pop, "Key", null, 12 + k % 4 * 47, 36 + k / 4 * 47, t, tooltipPrefab, 42f, k % 4, 1 + k / 4);
                Kit.At(Kit.Text(_pop, "Note", "Keys don't use backpack space.", Fonts.Medium, 11, Theme.C(t.mute)).rectTransform, 12, 178, 190, 16);
                _pop.gameObject.SetActive(false);
            }

            internal RectTransform Cell(int i)
            {
                // Null while the drawer is closed or for i of 12 or more.
                if (!_pop.gameObject.activeInHierarchy || i >= _cells.Length) return null;
                return _cells[i].Rect;
            }

            internal void Place(Transform parent, float x, float y)
            {
                // The cell and the drawer are always reparented together, so the drawer stays next
                // to its button.
                if (_slot.parent != parent)
                {
                    _slot.SetParent(parent, false);
                    _pop.SetParent(parent, false);
                }
                // The cell is re-placed only when it is off by more than half a unit. The drawer
                // goes 206 lower on y than the cell: its 200 height plus a 6 gap.
                if (Mathf.Abs(_slot.anchoredPosition.x - x) > 0.5f || Mathf.Abs(_slot.anchoredPosition.y + y) > 0.5f)
                {
                    Kit.At(_slot, x, y, 46, 46);
                    Kit.At(_pop, x, y - 200 - 6, 208, 200);
                }
            }

            internal void Move(RectTransform tab, Transform popParent, float popX, float popY)
            {
                // Puts the pouch cell into a tab at (3, 7) and makes every image in it clear
                // except the key icon and hint, so only the icon shows on the tab.
                _slot.SetParent(tab, false);
                Kit.At(_slot, 3, 7, 46, 46);
                foreach (var img in _slot.GetComponentsInChildren<UnityEngine.UI.Image>(true))
                    if (img != _icon && img != _hint) img.color = Color.clear;
                _pop.SetParent(popParent, false);
                Kit.At(_pop, popX, popY, 208, 200);
                // A Canvas with override sorting keeps the drawer above its new parent. Its order
                // is the parent's root canvas order plus 50, or 650 when no canvas is found, and
                // the GraphicRaycaster lets its cells take clicks.
                if (_pop.GetComponent<Canvas>() == null)
                {
                    var canvas = _pop.gameObject.AddComponent<Canvas>();
                    canvas.overrideSorting = true;
                    canvas.sortingOrder = (popParent.GetComponentInParent<Canvas>()?.rootCanvas.sortingOrder ?? 600) + 50;
                    _pop.gameObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();
                    // Raises to 0.96 the alpha of the drawer's own images, and of its first
                    // child's, when it lies between 0.3 and 0.96; for example, 0.6 becomes 0.96,
                    // while 0.2 is left alone.
                    foreach (var img in _pop.GetComponents<UnityEngine.UI.Image>()
                                 .Concat(_pop.Cast<Transform>().Take(1).SelectMany(c => c.GetComponents<UnityEngine.UI.Image>())))
                    {
                        var col = img.color;
                        if (col.a > 0.3f && col.a < 0.96f) img.color = new Color(col.r, col.g, col.b, 0.96f);
                    }
                }
            }

            internal void Tick(Player p)
            {
                if (_pop.gameObject.activeSelf)
                {
                    // Restores override sorting if the drawer's Canvas has lost it; the drawer's
                    // cells are ticked only while it is open.
                    var canvas = _pop.GetComponent<Canvas>();
                    if (canvas != null && !canvas.overrideSorting)
                    {
                        canvas.overrideSorting = true;
                        canvas.sortingOrder = canvas.rootCanvas.sortingOrder + 50;
                    }
                    foreach (var c in _cells) c.Tick(p);
                }

                // Kinds counts occupied cells, not distinct keys, and total adds their stacks.
                // Cells holding stacks of 1 and 3 give 2 kinds and a total of 4.
                ItemDrop.ItemData first = null;
                int kinds = 0, total = 0;
                for (int i = 0; i < 12; i++)
                {
                    var it = ModSlots.At(p, i % 4, 1 + i / 4);
                    if (it != null)
                    {
                        first = first ?? it;
                        kinds++;
                        total += it.m_stack;
                    }
                }
                // The summary joins the first key's name, kinds and total, so any change among
                // them causes a redraw.
                string shown = (first != null ? first.m_shared.m_name : "") + kinds + "/" + total;
                if (shown == _shown) return;
                _shown = shown;
                _icon.sprite = first?.GetIcon();
                _icon.enabled = first != null;
                _hint.enabled = first == null;
                // The count shows only above 1; the drawer subtitle reads, for example, "2 kinds ·
                // 4", or "1 kind · 1".
                _count.text = total > 1 ? total.ToString() : "";
                _sub.text = string.Format("{0} kind{1} · {2}", kinds, kinds == 1 ? "" : "s", total);
            }
        }

        /// <summary>One equipment cell: shows what the player wears there and takes drops and clicks.</summary>
        private sealed class EqSlot
        {
            /// <summary>
            /// When this is null, the cell reads ModSlots at (_cx, _cy), or JewelSlots for names it
            /// owns.
            /// </summary>
            private readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _get;
            private readonly int _cx;
            private readonly int _cy;
            private TextMeshProUGUI _count;
            private TextMeshProUGUI _spare;
            private readonly UnityEngine.UI.Image _icon;
            private readonly UnityEngine.UI.Image _durFill;
            private readonly RarityBg _rarity;
            private readonly RectTransform _dur;
            private readonly UnityEngine.UI.Image _hint;
            private readonly string _name;
            private readonly RectTransform _rt;
            private readonly UITooltip _tip;
            private ItemDrop.ItemData _item;
            private readonly ThemeData _t;
            /// <summary>
            /// -1 forces the first Tick to write the texts and the bar; _durPct uses -2 for an item
            /// without durability.
            /// </summary>
            private int _shownCount = -1;
            private int _shownSpare = -1;
            private int _durPct = -1;

            /// <summary>
            /// When get is null, cx and cy address a ModSlots cell instead of a worn item field, or
            /// for a Jewelcrafting tile (JewelSlots.Owns) nothing: it shows the piece worn there.
            /// </summary>
            internal EqSlot(Transform parent, string name, AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> get, float x, float y, ThemeData t, GameObject tooltipPrefab, float size = 60f, int cx = -1, int cy = -1)
            {
                _get = get;
                _t = t;
                _cx = cx;
                _cy = cy;
                // Cells larger than 50 get corner radius 10 and padding 12; smaller ones get 9 and
                // 8.
                var box = Kit.Box(parent, name, Theme.C(t.raised), Theme.C(t.glassLine), size > 50f ? 10 : 9);
                var rt = _rt = Kit.At(box.Item1.rectTransform, x, y, size, size);
                box.Item1.raycastTarget = true;
                var btn = box.Item1.gameObject.AddComponent<UnityEngine.UI.Button>();
                btn.targetGraphic = box.Item2;
                btn.transition = UnityEngine.UI.Selectable.Transition.ColorTint;
                var colors = btn.colors;
                // A highlight above 1 brightens the box on hover; the pressed colour darkens it to
                // 0.8.
                colors.highlightedColor = new Color(1.25f, 1.25f, 1.3f);
                colors.pressedColor = new Color(0.8f, 0.8f, 0.8f);
                btn.colors = colors;

                // The left-press handler runs only while the inventory is open. Jewel tiles go
                // straight to WornJewelry. With a drag item, the cell tries to take it. Otherwise
                // it lifts what the cell holds.
                Press.On(box.Item1.gameObject, () =>
                {
                    var player = Player.m_localPlayer;
                    var gui = InventoryGui.instance;
                    if (player == null || gui == null || !InventoryGui.IsVisible()) return;
                    // A jewel tile puts on a carried piece that fits and takes the worn one off;
                    // WornJewelry refuses the rest.
                    if (JewelSlots.Owns(_name)) { WornJewelry.Click(_name, WhyNot); return; }
                    var dragged = DragItem(gui);
                    if (dragged != null)
                    {
                        // A worn-field cell needs three things: the type must fit, the player's
                        // inventory must contain the item, and EquipItem must succeed. A ModSlots
                        // cell leaves the decision to Put.
                        bool ok = _get == null
                            ? ModSlots.Put(player, dragged, _cx, _cy)
                            : Fits(_name, dragged.m_shared.m_itemType) && player.GetInventory().ContainsItem(dragged) && player.EquipItem(dragged, true);
                        if (ok)
                        {
                            // Success ends the drag; any refusal shows WhyNot's message with the
                            // item's icon.
                            SetupDrag.Invoke(gui, new object[] { null, null, 1 });
                            return;
                        }
                        player.Message(MessageHud.MessageType.Center, WhyNot(_name, dragged), 0, dragged.GetIcon(), false);
                        return;
                    }
                    var worn = _get != null ? _get(player) : ModSlots.At(player, _cx, _cy);
                    if (worn == null) return;
                    // ModSlots cells hand their item to ModSlots.PickUp instead of the game's
                    // drag.
                    if (_get == null)
                    {
                        ModSlots.PickUp(player, _cx, _cy);
                        return;
                    }
                    // A worn item is lifted only when it is in the player's inventory; Lifted
                    // records it for other code.
                    if (player.GetInventory().ContainsItem(worn))
                    {
                        SetupDrag.Invoke(gui, new object[] { worn, player.GetInventory(), worn.m_stack });
                        Lifted = worn;
                    }
                }, null, null).Right = () =>
                {
                    // Right-click does nothing while dragging or with an empty cell. An inactive
                    // row-0 ModSlots cell is put on with Wear, other ModSlots cells are emptied
                    // with Take, and a worn item is unequipped.
                    var player = Player.m_localPlayer;
                    if (player == null || !InventoryGui.IsVisible() || DragItem(InventoryGui.instance) != null) return;
                    var worn = _get != null ? _get(player) : ModSlots.At(player, _cx, _cy);
                    if (worn == null) return;
                    if (_get == null && _cy == 0 && !ModSlots.Active(_cx))
                    {
                        ModSlots.Wear(player, _cx);
                        return;
                    }
                    if (_get == null)
                    {
                        ModSlots.Take(player, _cx, _cy);
                        return;
                    }
                    player.UnequipItem(worn, true);
                };

                // A glyph for the empty cell when no ghost picture exists; any unlisted name, Ammo
                // included, gets the arrow.
                string glyph = name == "Head" ? "helm"
                    : name == "Cape" ? "cape"
                    : name == "Chest" ? "chest"
                    : name == "Legs" ? "legs"
                    : name == "Belt" ? "belt"
                    : name == "Trinket" ? "rune"
                    : name == "Wishbone" ? "wishbone"
                    : name == "Wisplight" ? "wisp"
                    : name == "Ring" ? "rune"
                    : name == "Key" ? "lock"
                    : name == "Main hand" ? "sword"
                    : name == "Off hand" ? "shield"
                    : "arrow";
                // A ghost picture, drawn at 0.3 alpha and 34 or 26 units, takes precedence over
                // the glyph; jewel names get theirs from JewelSlots.
                var ghost = JewelSlots.Owns(name) ? JewelSlots.Ghost(name) : Ghost(name);
                _hint = ghost != null
                    ? Kit.Img(rt, "Hint", ghost, new Color(0.55f, 0.55f, 0.6f, 0.3f), false)
                    : Kit.IconImg(rt, glyph, new Color(1, 1, 1, 0.22f), size > 50f ? 28f : 22f);
                _hint.preserveAspect = true;
                if (ghost != null)
                    _hint.rectTransform.sizeDelta = new Vector2(size > 50f ? 34f : 26f, size > 50f ? 34f : 26f);
                _hint.rectTransform.anchorMin = _hint.rectTransform.anchorMax = _hint.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                _hint.rectTransform.anchoredPosition = Vector2.zero;
                _name = name;
                // Key and Mead cells never show a hint, here or in Tick.
                if (name == "Key" || name == "Mead") _hint.enabled = false;

                _icon = Kit.Img(rt, "Icon", null, Color.white, false);
                Kit.Fill(_icon.rectTransform, size > 50f ? 12 : 8);
                _icon.preserveAspect = true;
                _icon.enabled = false;
                _rarity = new RarityBg(rt, _icon, box.Item1, size > 50f ? 9 : 8);

                var durBox = Kit.Box(rt, "Durability", new Color(1, 1, 1, 0.1f), new Color(1, 1, 1, 0.1f), 2).Item1;
                // A 3-high durability bar 7 up from the bottom, inset 6 on each side; it stays
                // hidden until Tick finds an item that uses durability.
                _dur = Kit.At(durBox.rectTransform, 6, size - 7, size - 12, 3);
                _durFill = Kit.Panel(_dur, "Value", Theme.C(t.accent), 2);
                var fill = _durFill.rectTransform;
                fill.anchorMin = Vector2.zero;
                fill.anchorMax = Vector2.one;
                // The fill stretches over the bar, and Tick sets its width through anchorMax.x.
                fill.offsetMin = fill.offsetMax = Vector2.zero;
                _dur.gameObject.SetActive(false);

                _count = Kit.Text(rt, "Count", "", Fonts.Mono, size > 50f ? 11f : 10f, Theme.C(t.text));
                _count.alignment = TextAlignmentOptions.BottomRight;
                Kit.At(_count.rectTransform, 4, size - 20, size - 9, 16);
                _spare = Kit.Text(rt, "Spare", "", Fonts.Mono, size > 50f ? 9.5f : 8.5f, Theme.C(t.mute));
                _spare.alignment = TextAlignmentOptions.TopRight;
                Kit.At(_spare.rectTransform, 4, 3, size - 8, 13);

                if (tooltipPrefab != null)
                {
                    _tip = box.Item1.gameObject.AddComponent<UITooltip>();
                    _tip.m_tooltipPrefab = tooltipPrefab;
                    // The tooltip reads _item when it is shown, so it follows the item most
                    // recently found by Tick.
                    ItemTip.For(_tip, () => _item, -1, false, true, null);
                }
            }

            internal string Name => _name;
            internal RectTransform Rect => _rt;

            internal ItemDrop.ItemData UnderPointer()
            {
                // Uses the _item cached by the last Tick, and passes a null camera for the
                // screen-point test.
                if (_item == null || _rt == null || !_rt.gameObject.activeInHierarchy
                    || !RectTransformUtility.RectangleContainsScreenPoint(_rt, Input.mousePosition, null))
                    return null;
                return _item;
            }

            internal void Tick(Player p)
            {
                // && binds tighter than ||. The cell hides when it is a row-0 ModSlots cell, or
                // its name is in Azu.DollNames, and SlotHost.Other holds; the hand and ammo cells
                // also hide under Es or Pov.
                bool hidden = ((_get == null && _cy == 0) || Array.IndexOf(Azu.DollNames, _name) >= 0) && SlotHost.Other
                    || (Es.Drives || Pov.Drives) && (_name == "Main hand" || _name == "Off hand" || _name == "Ammo");
                if (_rt.gameObject.activeSelf == hidden) _rt.gameObject.SetActive(!hidden);
                if (hidden) return;

                // Source order: the worn field, then JewelSlots for names it owns, then the
                // ModSlots cell.
                var item = _get != null ? _get(p) : JewelSlots.Owns(_name) ? JewelSlots.WornIn(p, _name) : ModSlots.At(p, _cx, _cy);
                // Compared by reference; any change swaps the icon, hint, rarity and tooltip and
                // forces the durability bar to redraw.
                if (item != _item)
                {
                    _item = item;
                    _icon.sprite = item?.GetIcon();
                    _icon.enabled = item != null;
                    _hint.enabled = item == null && _name != "Key" && _name != "Mead";
                    _durPct = -1;
                    _rarity.Set(item);
                    if (_tip != null)
                        _tip.Set(item == null ? _name : item.m_shared.m_name, item == null ? "Empty" : item.GetTooltip(-1), null, default(Vector2));
                }

                // A row-0 ModSlots cell that is not active draws its icon at 0.35 alpha.
                float alpha = _get == null && _cy == 0 && !ModSlots.Active(_cx) ? 0.35f : 1f;
                if (_icon.color.a != alpha) _icon.color = new Color(1, 1, 1, alpha);

                // A count appears only for stackable items. Spare adds the other inventory stacks
                // with the same name and quality; 20 equipped arrows with stacks of 50 and 30 in
                // the bag show "20" and "+80".
                int count = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack : 0;
                int spare = 0;
                if (count > 0)
                {
                    foreach (var other in p.GetInventory().GetAllItems())
                        if (other != item && other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality)
                            spare += other.m_stack;
                }
                if (count != _shownCount)
                {
                    _shownCount = count;
                    _count.text = count > 0 ? count.ToString() : "";
                }
                if (spare != _shownSpare)
                {
                    _shownSpare = spare;
                    _spare.text = spare > 0 ? "+" + spare : "";
                }

                // The ratio is clamped to 0 to 1, and the maximum is at least 1, so a zero maximum
                // cannot divide by zero. For example, 40 of 200 gives 20, which is below 25, so
                // the bar turns ember.
                int pct = item != null && item.m_shared.m_useDurability
                    ? Mathf.RoundToInt(100f * Mathf.Clamp01(item.m_durability / Mathf.Max(1f, item.GetMaxDurability())))
                    : -2;
                if (pct != _durPct)
                {
                    _durPct = pct;
                    _dur.gameObject.SetActive(pct >= 0);
                    if (pct >= 0)
                    {
                        _durFill.rectTransform.anchorMax = new Vector2(pct / 100f, 1f);
                        _durFill.color = Theme.C(pct < 25 ? _t.ember : _t.accent);
                    }
                }
            }
        }
    }
}
