/*
 * Builds and refreshes the HUD's older dock: vital bars, hotbar and side slot rows, held-item
 * labels, the power chip and a pool of food timers. Each tick, EsBars or AzuQuick reads inventory
 * cells into the tool, food, mead and ammo rows, and resizes a row's panel when its visible slot
 * count changes. Both write the shared _quickShown and _tools. KeyLabels and EsBars refresh key
 * text on timers, ClearHints keeps hint bars off the right side bar, and TickBarPanels applies the
 * backdrop options. Bar and Slot remember the values they last drew and skip UI writes when
 * nothing changed.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

/// The HUD's older dock (HudView.cs builds the current one with MinimalDock); its bars back
/// HealthBar, OtherBars and PowerPanel, and its food-timer row FoodRow and FoodTimers.
/// The HUD in the mod's own look. A bottom dock holds the held-item name, the
/// health, stamina and eitr bars and the eight hotbar slots. Side bars hold
/// food, tools and meads, and an ammo bar sits bottom-left. The guardian power
/// chip sits on the dock's right corner, buff and food timers sit above, and
/// key hints run along the bottom.
sealed partial class HudView
{
    internal const float RightBars = 332f;

    /// <summary>
    /// Extra gauges besides stamina and eitr; OtherBars lists whichever of them are non-null.
    /// </summary>
    readonly Bar[] _gauges = new Bar[3];
    readonly Bar _hp, _st, _ei;
    readonly Slot[] _slots = new Slot[8];
    /// <summary>
    /// Side rows; EsBars and KeyLabels key only the first six tool slots, while AzuQuick can fill
    /// all eight.
    /// </summary>
    readonly Slot[] _tools = new Slot[8], _food = new Slot[3], _meads = new Slot[3], _ammo = new Slot[3];
    readonly TextMeshProUGUI _held, _heldQ;
    readonly Image _heldStar;
    string _heldName;
    // Guardian power
    readonly RectTransform _power;
    readonly Image _powerIcon, _powerCd;
    Image _powerLine, _powerFill;
    // Food timers
    readonly RectTransform _foodRow;
    readonly List<Buff> _foodPool = new();
    readonly RectTransform _dock;
    RectTransform _side;
    /// <summary>
    /// Scratch buffer for GetWorldCorners, shared by every instance. ClearHints reads the bar's
    /// corners out of it before refilling it with the hint's corners.
    /// </summary>
    static readonly Vector3[] _c = new Vector3[4];

    /// <summary>
    /// Each entry is the (line, tile) pair of a row backdrop. Index 1 is the tool-row panel that
    /// EsBars and AzuQuick resize, and index 2 is the side bar that ClearHints measures.
    /// </summary>
    readonly (Image, Image)[] _barPanels = new (Image, Image)[4];
    /// <summary>
    /// Starts true, so TickBarPanels writes nothing until the option turns backdrops off.
    /// </summary>
    bool _panelsShown = true;
    RectTransform _ammoBar;
    int _ammoShown;
    /// <summary>
    /// Next refresh times, measured in unscaled time so pausing or a changed timeScale does not
    /// stall them.
    /// </summary>
    float _nextKeys, _quickAt, _esBarsAt, _hintsAt;
    readonly List<Vector2i> _quick = new();
    readonly List<string> _quickKeys = new();
    /// <summary>
    /// Starts at -1 so the first tick always lays out the tool row, even when zero slots are to be
    /// shown.
    /// </summary>
    int _quickShown = -1;
    /// <summary>
    /// Holds only the CanvasGroups this code added; groups that were already on a bar are reused
    /// but not recorded.
    /// </summary>
    readonly List<CanvasGroup> _esBars = new();

    /// Hides the native ExtraSlots bars and shows their slots in ours.
    void EsBars(Inventory inv)
    {
        // The slow part (mead keys and fading the bars) runs every 2 seconds; the slot filling
        // below runs on every call.
        if (Time.unscaledTime >= _esBarsAt && Hud.instance != null)
        {
            _esBarsAt = Time.unscaledTime + 2f;
            // Mead keys aren't fixed — read them from the configured shortcuts.
            if (SpecialRows.Keys != null)
                for (int i = 0; i < _meads.Length; i++) _meads[i].Key(Short(SpecialRows.Keys[2, i].Value));
            // Fade the ExtraSlots bars instead of disabling them — they re-enable
            // themselves, so a disabled bar just pops back. A zero-alpha
            // CanvasGroup keeps them permanently invisible.
            foreach (var name in new[] { "ExtraSlotsQuickSlotsHotBar", "ExtraSlotsAmmoHotBar", "ExtraSlotsFoodHotBar" })
            {
                // Transform.Find with a plain name searches only the direct children of the HUD
                // root.
                var o = Hud.instance.m_rootObject.transform.Find(name);
                if (o == null) continue;
                var cg = o.GetComponent<CanvasGroup>();
                if (cg == null) { cg = o.gameObject.AddComponent<CanvasGroup>(); _esBars.Add(cg); }
                cg.alpha = 0f; cg.blocksRaycasts = false;
            }
        }
        // Tool, food and ammo slots are cleared first, so any slot without an active binding shows
        // empty. Meads come from ModSlots' mead row instead.
        int esTopShown = 0;
        for (int i = 0; i < _tools.Length; i++) _tools[i].Set(null);
        for (int i = 0; i < _food.Length; i++) _food[i].Set(null);
        var ivi = ModSlots.For(Player.m_localPlayer);
        int esAmmoShown = 0;
        for (int i = 0; i < _meads.Length; i++)
            _meads[i].Set(ivi?.GetItemAt(i, ModSlots.MeadRow));
        for (int i = 0; i < _ammo.Length; i++)
            _ammo[i].Set(null);
        foreach (var bind in Es.Slots)
        {
            if (!bind.Active) continue;
            var it = inv.GetItemAt(bind.Cell.x, bind.Cell.y);
            // Spaces out modifier combos for the label, e.g. "Ctrl + 1" or "Ctrl+1" becomes "Ctrl
            // 1".
            var key = bind.Key.Replace(" + ", " ").Replace("+", " ");
            // A binding lands in one row at most, checked in the order quick, food, ammo; an index
            // out of range for its row is dropped.
            int qi = Es.Quick(bind.Id), mi = Es.Food(bind.Id), ai = Es.Ammo(bind.Id);
            if (qi >= 0 && qi < 6)
            {
                _tools[qi].Set(it, Ammo(inv, it)); _tools[qi].Key(key);
                // The visible count reaches up to the highest bound index, so gaps stay as empty
                // cells. Quick bindings at 0 and 3 show four slots.
                esTopShown = Mathf.Max(esTopShown, qi + 1);
            }
            else if (mi >= 0 && mi < _food.Length) { _food[mi].Set(it); _food[mi].Key(key); }
            else if (ai >= 0 && ai < _ammo.Length) { _ammo[ai].Set(it); _ammo[ai].Key(key); esAmmoShown = Mathf.Max(esAmmoShown, ai + 1); }
        }
        if (esAmmoShown != _ammoShown)
        {
            _ammoShown = esAmmoShown;
            // One 52-unit cell per slot plus 6 of padding, never narrower than one cell: 0 or 1
            // slot gives 58, and 3 slots give 162.
            _ammoBar.sizeDelta = new Vector2(6 + Mathf.Max(1, esAmmoShown) * 52, 58);
            for (int i = 0; i < _ammo.Length; i++) _ammo[i].Shown(i < esAmmoShown);
        }
        if (esTopShown != _quickShown)
        {
            _quickShown = esTopShown;
            float tw = 6 + esTopShown * 52;
            // Sets the panel's x to its own width plus 14, negated: 3 slots give a width of 162 at
            // x -176.
            Kit.At(_barPanels[1].Item1.rectTransform, -14 - tw, 110, tw, 58);
            // With no quick slots the tool-row panel is hidden entirely.
            _barPanels[1].Item1.gameObject.SetActive(esTopShown > 0);
            for (int i = 0; i < _tools.Length; i++) _tools[i].Shown(i < esTopShown);
        }
    }

    /// Lifts a hint bar above the right-docked side bar whenever the two would
    /// overlap, and puts it back in place otherwise.
    void ClearHints(RectTransform h)
    {
        // Nothing to clear against until the side bar's panel exists.
        if (h == null || _barPanels[2].Item1 == null) return;
        _barPanels[2].Item1.rectTransform.GetWorldCorners(_c);
        // Unity's world corners run bottom-left, top-left, top-right, bottom-right, so [2].x is
        // the right edge and [1].y is the top.
        float barRight = _c[2].x, barTop = _c[1].y;
        h.GetWorldCorners(_c);
        // Hints grow leftward from the right edge — only ones clear of the
        // bar's right edge stay at the bottom.
        float hintLeft = _c[0].x, hintBottom = _c[0].y;
        // The world-space gap is divided by lossyScale to turn it into anchored units. The floor
        // keeps that division away from zero.
        float csr = Mathf.Max(1e-4f, h.lossyScale.y);
        // An overlap is when the hint's left edge comes within 8 scaled units of the bar's right
        // edge. The hint is then raised so its bottom sits 10 units above the bar's top, otherwise
        // it rests at y 36. At scale 1, y 36, bar top 200 and hint bottom 150, want = 36 + 60 =
        // 96.
        float want = hintLeft < barRight + 8 * csr
            ? h.anchoredPosition.y + (barTop + 10 * csr - hintBottom) / csr
            : 36;
        // The half-unit dead band stops a rewrite on every frame from float jitter.
        if (Mathf.Abs(h.anchoredPosition.y - want) > .5f)
            h.anchoredPosition = new Vector2(h.anchoredPosition.x, want);
    }
    /// Shows/hides the slot-bar cell backgrounds per the Slot Panels option.
    void TickBarPanels()
    {
        // The two options default differently when unset: a null PowerPanel hides the power line
        // and fill, and a null SlotBackdrops shows the backdrops.
        bool showPower = Cfg.PowerPanel != null && Cfg.PowerPanel.Value;
        if (_powerLine != null && _powerLine.enabled != showPower)
        { _powerLine.enabled = showPower; _powerFill.enabled = showPower; }
        bool on = Cfg.SlotBackdrops == null || Cfg.SlotBackdrops.Value;
        // This return comes after the power check, so the power chip still follows its option when
        // the backdrops are unchanged.
        if (on == _panelsShown) return;
        _panelsShown = on;
        foreach (var (line, tile) in _barPanels)
        {
            if (line != null) line.enabled = on;
            if (tile != null) tile.enabled = on;
        }
    }

    /// <summary>
    /// Fills the tool row from inventory cells that Azu reports as quick slots, rescanning the grid
    /// every 2 seconds.
    /// </summary>
    void AzuQuick(Player p, Inventory inv)
    {
        if (Time.unscaledTime >= _quickAt)
        {
            _quickAt = Time.unscaledTime + 2f;
            _quick.Clear();
            _quickKeys.Clear();
            // Scans row-major from Azu.NormalRows downward and stops once the tool row is full.
            for (int row = Azu.NormalRows; row < inv.GetHeight() && _quick.Count < _tools.Length; row++)
                for (int x = 0; x < inv.GetWidth() && _quick.Count < _tools.Length; x++)
            {
                var ivSlot = Azu.SlotAt(inv, x, row);
                if (!ivSlot.Known || !ivSlot.Quick) continue;
                _quick.Add(new Vector2i(x, row));
                _quickKeys.Add(ivSlot.Name.Replace(" + ", " ").Replace("+", " "));
            }
        }
        // When the quick slots are not meant for the HUD, the count is forced to 0, which hides
        // the whole row.
        int n = Azu.QuickOnHud ? _quick.Count : 0;
        if (n != _quickShown)
        {
            _quickShown = n;
            float tw = 6 + n * 52;
            Kit.At(_barPanels[1].Item1.rectTransform, -14 - tw, 110, tw, 58);
            _barPanels[1].Item1.gameObject.SetActive(n > 0);
            for (int i = 0; i < _tools.Length; i++) _tools[i].Shown(i < n);
        }
        // Items are read again on every call, so counts and equipped state update between the
        // 2-second rescans.
        for (int i = 0; i < n; i++)
        {
            var it = inv.GetItemAt(_quick[i].x, _quick[i].y);
            _tools[i].Set(it, Ammo(inv, it));
            _tools[i].Key(_quickKeys[i]);
        }
    }

    /// Reserve ammo behind the weapon's chosen ammo type — the item badge.
    static int Ammo(Inventory inv, ItemDrop.ItemData w)
    {
        // -1 means "no badge". Slot.Set treats any value of 0 or more as an ammo count to show,
        // including 0.
        var ammo = w?.m_shared.m_ammoType; if (string.IsNullOrEmpty(ammo)) return -1;
        var ty = w.m_shared.m_itemType;
        // Only bows and one- or two-handed weapons get the reserve badge, even if other item types
        // name an ammo type.
        if (ty != ItemDrop.ItemData.ItemType.Bow && ty != ItemDrop.ItemData.ItemType.OneHandedWeapon
            && ty != ItemDrop.ItemData.ItemType.TwoHandedWeapon && ty != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) return -1;
        int n = 0;
        foreach (var it in inv.GetAllItems())
        {
            var ity = it.m_shared.m_itemType;
            // Adds up the stacks of matching Ammo and AmmoNonEquipable items across the whole
            // inventory: stacks of 50 and 20 give 70.
            if (it.m_shared.m_ammoType == ammo && (ity == ItemDrop.ItemData.ItemType.Ammo
                || ity == ItemDrop.ItemData.ItemType.AmmoNonEquipable)) n += it.m_stack;
        }
        return n;
    }

    /// Tags the special hotbar rows with their live keybinds (Settings) —
    /// re-read once a second, so a rebind shows on the next tick.
    void KeyLabels()
    {
        if (!SpecialRows.On) return;
        // Runs at most once a second; Keys being null means there is nothing to read.
        if (SpecialRows.Keys == null || Time.unscaledTime < _nextKeys) return;
        _nextKeys = Time.unscaledTime + 1f;
        // Take(6).ToArray copies references to the same Slot objects, so the Key calls reach the
        // live tool slots.
        var rows = new[] { _food, _tools.Take(6).ToArray(), _meads };
        for (int r = 0; r < rows.Length; r++)
            for (int i = 0; i < rows[r].Length && i < 6; i++)
                rows[r][i]?.Key(Short(SpecialRows.Keys[r, i].Value));
    }

    /// <summary>The old dock's bars, power chip and food-timer row, for VitalBars and HudLayout.
    /// Only the old dock builds them; with the layout-era dock (MinimalDock) they stay empty.</summary>
    internal Bar HealthBar => _hp;
    /// <summary>
    /// Builds a new sequence on each access and drops null entries, since only the old dock creates
    /// these bars.
    /// </summary>
    internal IEnumerable<Bar> OtherBars => new[] { _st, _ei }.Concat(_gauges).Where(b => b != null);
    internal RectTransform PowerPanel => _power;
    internal RectTransform FoodRow => _foodRow;
    /// <summary>
    /// Lists only the timers the pool has grown to so far.
    /// </summary>
    internal IEnumerable<RectTransform> FoodTimers => _foodPool.Select(b => b.Root);

    /// <summary>
    /// Grows the pool on demand up to index i and never shrinks it, so a given index keeps
    /// returning the same Buff.
    /// </summary>
    Buff FoodPool(int i)
    {
        while (_foodPool.Count <= i) _foodPool.Add(new Buff(_foodRow, _t, true));
        return _foodPool[i];
    }

    /// <summary>
    /// A pill-shaped bar: a left-anchored fill whose width tracks a fraction, with a label on the
    /// left and a number on the right.
    /// </summary>
    internal sealed class Bar
    {
        internal readonly RectTransform Root;
        readonly RectTransform _fill;
        readonly TextMeshProUGUI _val, _label;
        float _w;
        float _h;
        /// <summary>
        /// The -1 values make the first Set write the number.
        /// </summary>
        int _shownCur = -1, _shownMax = -1;

        internal Bar(Transform parent, string label, float x, float y, float w, float h, Color color, ThemeData t)
        {
            _w = w; _h = h;
            // A corner radius of half the height gives round ends.
            var frame = Kit.Box(parent, label, new Color(0, 0, 0, .45f), C(t.glassLine), h / 2).Item1;
            Root = Kit.At(frame.rectTransform, x, y, w, h);
            _fill = Kit.Panel(Root, "Value", color, h / 2).rectTransform;
            // The fill is pinned to the left edge and spans the full height, so sizeDelta.x alone
            // sets its width.
            _fill.anchorMin = new Vector2(0, 0);
            _fill.anchorMax = new Vector2(0, 1);
            _fill.pivot = new Vector2(0, .5f);
            _fill.anchoredPosition = Vector2.zero;
            _fill.sizeDelta = new Vector2(w, 0);
            _label = Kit.Text(Root, "Label", label, Fonts.Mono, 10, new Color(1, 1, 1, .75f));
            _label.characterSpacing = 6;
            Kit.At(_label.rectTransform, 9, 0, 80, h);
            _label.alignment = TextAlignmentOptions.MidlineLeft;
            _val = Kit.Text(Root, "Number", "", Fonts.Mono, 11, Color.white);
            // The number gets a 120-wide box that ends 8 units short of the right edge.
            Kit.At(_val.rectTransform, w - 8 - 120, 0, 120, h);
            _val.alignment = TextAlignmentOptions.MidlineRight;
        }

        internal void SetRaw(float k, string text, string label)
        {
            k = Mathf.Clamp01(k);
            // A non-zero fill is never narrower than the bar is tall, so its round cap stays
            // whole. With width 300, height 14 and k 0.02, the 6-unit width widens to 14. A zero
            // fraction hides the fill.
            _fill.sizeDelta = new Vector2(k <= 0 ? 0 : Mathf.Max(_h, _w * k), 0);
            _fill.gameObject.SetActive(k > 0);
            if (_val.text != text) _val.text = text;
            if (_label.text != label) _label.text = label;
        }

        internal void Width(float x, float w)
        {
            if (Mathf.Approximately(_w, w) && Mathf.Approximately(Root.anchoredPosition.x, x)) return;
            _w = w;
            Root.anchoredPosition = new Vector2(x, Root.anchoredPosition.y);
            Root.sizeDelta = new Vector2(w, Root.sizeDelta.y);
            // The number box moves with the new width to stay right-aligned.
            _val.rectTransform.anchoredPosition = new Vector2(w - 8 - 120, _val.rectTransform.anchoredPosition.y);
        }

        /// <summary>The bar's height now (VitalBars grows the others to the health bar's).</summary>
        internal float Height => _h;

        internal void SetHeight(float h)
        {
            if (Mathf.Approximately(_h, h)) return;
            _h = h;
            Root.sizeDelta = new Vector2(Root.sizeDelta.x, h);
            _label.rectTransform.sizeDelta = new Vector2(_label.rectTransform.sizeDelta.x, h);
            _val.rectTransform.sizeDelta = new Vector2(_val.rectTransform.sizeDelta.x, h);
            // The number is rewritten on the next Set: "cur / max" or the current value alone
            // follows the height.
            _shownCur = _shownMax = -1;
        }

        internal void Set(float cur, float max)
        {
            // When max is 0 or less the bar shows empty rather than dividing.
            float k = max > 0 ? Mathf.Clamp01(cur / max) : 0;
            _fill.sizeDelta = new Vector2(k <= 0 ? 0 : Mathf.Max(_h, _w * k), 0);
            _fill.gameObject.SetActive(k > 0);
            // Rounding up means 0.2 health shows as 1 instead of 0.
            int c = Mathf.CeilToInt(cur), m = Mathf.CeilToInt(max);
            if (c != _shownCur || m != _shownMax)
            {
                _shownCur = c; _shownMax = m;
                // Bars taller than 15 show "cur / max", shorter ones the current value alone: 87.3
                // of 150 gives "88 / 150".
                _val.text = _h > 15 ? string.Format("{0} / {1}", c, m) : c.ToString();
            }
        }
    }

    /// <summary>
    /// One item cell: icon, stack or ammo count, quality star, durability strip, key label or key
    /// cap, and a glow with a lift when the item is equipped.
    /// </summary>
    sealed class Slot
    {
        readonly Image _line, _tile, _glow, _icon, _star, _durFill;
        readonly RectTransform _rt, _dur;
        internal bool Bar;
        readonly TextMeshProUGUI _count, _quality, _key;
        readonly float _y;
        readonly ThemeData _t;
        ItemDrop.ItemData _item;
        bool _on;
        readonly RarityBg _rar;
        RectTransform _cap;
        int _capAt;
        string _keyRaw;
        /// <summary>
        /// The -1 starting values force the first Set and Look to write everything.
        /// </summary>
        int _look = -1, _stack = -1, _q = -1, _durPct = -1;

        /// <summary>
        /// Hotbar cells are 60 units and their key is the 1-based index, so slot 0 reads "1".
        /// </summary>
        internal Slot(Transform parent, int i, float x, float y, ThemeData t) : this(parent, (i + 1).ToString(), x, y, 60, t) { }

        internal Slot(Transform parent, string key, float x, float y, float size, ThemeData t)
        {
            _t = t;
            _y = y;
            // Cells larger than 50 get more padding, more inset and bigger fonts.
            float pad = size > 50 ? 12 : 8;
            float inset = size > 50 ? 7 : 5;
            _glow = Kit.Panel(parent, "Glow" + key, C(t.accentSoft), 13);
            // The glow is created before the cell, so it sits behind it and reaches 3 units past
            // each side.
            Kit.At(_glow.rectTransform, x - 3, y - 3, size + 6, size + 6);
            _glow.enabled = false;
            (_line, _tile) = Kit.Box(parent, "Slot" + key, C(t.raised), C(t.glassLine), size > 50 ? 10 : 9);
            _rt = Kit.At(_line.rectTransform, x, y, size, size);
            _icon = Kit.Img(_rt, "Icon");
            Kit.At(_icon.rectTransform, pad, pad, size - 2 * pad, size - 2 * pad);
            _icon.preserveAspect = true;
            _icon.enabled = false;
            _rar = new RarityBg(_rt, _icon, null, size > 50 ? 9 : 8);
            _key = Kit.Text(_rt, "Key", key, Fonts.Mono, size > 50 ? 10 : 9.5f, C(t.dim));
            _key.fontStyle = FontStyles.Bold;
            Kit.At(_key.rectTransform, inset, inset - 2, size - 2 * inset, 14);
            _key.overflowMode = TextOverflowModes.Overflow;
            _star = Kit.Img(_rt, "Star", Kit.Star(), C(t.stamina));
            Kit.At(_star.rectTransform, size - inset - 19, inset, 9, 9);
            _quality = Kit.Text(_rt, "Quality", "", Fonts.Mono, 10, C(t.stamina));
            Kit.At(_quality.rectTransform, size - inset - 8, inset - 2, 8, 14);
            _count = Kit.Text(_rt, "Count", "", Fonts.Mono, size > 50 ? 11 : 10, C(t.text));
            _count.alignment = TextAlignmentOptions.BottomRight;
            Kit.At(_count.rectTransform, size - inset - 50, size - inset - 1 - 16, 50, 16);
            var (durBack, durTile) = Kit.Box(_rt, "Durability", new Color(1, 1, 1, .1f), new Color(1, 1, 1, .1f), 2);
            _dur = Kit.At(durBack.rectTransform, 6, size - 4 - 3, size - 12, 3);
            _durFill = Kit.Panel(_dur, "Value", C(t.accent), 2);
            var fr = _durFill.rectTransform;
            fr.anchorMin = Vector2.zero;
            fr.anchorMax = new Vector2(1, 1);
            fr.offsetMin = fr.offsetMax = Vector2.zero;
            // Only the strip's back and its fill stay visible; its inner tile is hidden.
            durTile.enabled = false;
            // _item starts null, so this call skips the icon step, but the empty-item check still
            // draws the plain border.
            Set(null);
        }

        internal void Shown(bool on)
        {
            if (_rt.gameObject.activeSelf != on) _rt.gameObject.SetActive(on);
        }

        /// Moves the key label into a cap: above the cell (1) or left of it.
        internal Slot Cap(int at)
        {
            // At 1 the cap goes above the cell; any other value puts it to the left.
            _capAt = at;
            _cap = Kit.Box(_rt, "KeyCap", new Color(.047f, .047f, .055f, .94f), C(_t.line2), 5).Item1.rectTransform;
            _key.transform.SetParent(_cap, false);
            Kit.Fill(_key.rectTransform, 0);
            _key.alignment = TextAlignmentOptions.Center;
            _key.font = Fonts.Mono;
            _key.fontSize = 10.5f;
            _key.color = Color.white;
            _key.richText = true;
            // The current key is reapplied through the cap. _keyRaw is cleared first so Key's
            // "unchanged" check doesn't skip it.
            var k = _keyRaw ?? _key.text;
            _keyRaw = null;
            Key(k);
            return this;
        }

        internal void Key(string k)
        {
            if (_keyRaw == k) return;
            _keyRaw = k;
            if (_cap == null) { _key.text = k; return; }
            _key.text = CapText(k, _t);
            // An empty key hides the cap.
            _cap.gameObject.SetActive(k.Length > 0);
            // Resets Look's cache so it applies cap visibility again.
            _look = -1;
            if (k.Length == 0) return;
            // The cap is the text width plus 10. In a 60 cell with w 30, a cap above sits at (15,
            // -15) and a cap to the left at (-38, 21.5).
            float w = Kit.W(_key) + 10, cell = _rt.rect.width;
            if (_capAt == 1) { Kit.At(_cap, (cell - w) / 2, -15, w, 17); return; }
            Kit.At(_cap, -8 - w, (cell - 17) / 2, w, 17);
        }

        internal void Set(ItemDrop.ItemData it, int ammo = -1)
        {
            bool on = it != null && it.m_equipped;
            if (it != _item)
            {
                _item = it;
                _icon.sprite = it?.GetIcon();
                _icon.enabled = it != null;
                // A different item clears the count, quality and durability caches so all three
                // get redrawn.
                _stack = _q = _durPct = -1;
                _rar.Set(it);
            }
            // An ammo count wins. Otherwise only stackable items show their stack, so items with a
            // max stack of 1 show no number.
            int stack = ammo >= 0 ? ammo : it != null && it.m_shared.m_maxStackSize > 1 ? it.m_stack : 0;
            if (stack != _stack)
            {
                _stack = stack;
                // An ammo count of 0 still shows "0"; a stack of 0 shows nothing.
                _count.text = stack > 0 || ammo >= 0 ? stack.ToString() : "";
            }
            int q = it != null ? it.m_quality : 0;
            if (q != _q)
            {
                _q = q;
                // The star and number appear only above quality 1.
                bool starred = q > 1;
                _star.enabled = starred;
                _quality.text = starred ? q.ToString() : "";
            }
            int dur = it != null && it.m_shared.m_useDurability
                ? Mathf.RoundToInt(100 * Mathf.Clamp01(it.m_durability / Mathf.Max(1, it.GetMaxDurability()))) : -2;
            if (dur != _durPct)
            {
                _durPct = dur;
                _dur.gameObject.SetActive(dur >= 0);
                if (dur >= 0)
                {
                    _durFill.rectTransform.anchorMax = new Vector2(dur / 100f, 1);
                    _durFill.color = C(dur < 25 ? _t.ember : _t.accent);
                }
            }
            // The equipped item gets the accent border and glow, lifted 4px.
            if (on != _on || _item == null)
            {
                _on = on;
                _line.color = C(on ? _t.accent : _t.glassLine);
                _glow.enabled = on;
                // The stored y is negated, so lifting 4 units moves the cell up, and the glow
                // moves with it.
                _rt.anchoredPosition = new Vector2(_rt.anchoredPosition.x, -(_y - (on ? 4 : 0)));
                _glow.rectTransform.anchoredPosition = new Vector2(_glow.rectTransform.anchoredPosition.x, -(_y - 3 - (on ? 4 : 0)));
            }
            Look();
        }

        void Look()
        {
            // Packs "filled" and "equipped" into bits, with bit 1 always set, so any change of
            // state re-enables the cell parts.
            int look = 1 | (_item != null ? 2 : 0) | (_on ? 4 : 0);
            if (look == _look) return;
            _look = look;
            _tile.enabled = true;
            _line.enabled = true;
            _key.enabled = true;
            if (_cap != null) _cap.gameObject.SetActive(!string.IsNullOrEmpty(_keyRaw));
        }
    }

}
