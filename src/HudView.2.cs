using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

/// The HUD in the mod's own look. A bottom dock holds the held-item name, the
/// health, stamina and eitr bars and the eight hotbar slots. Side bars hold
/// food, tools and meads, and an ammo bar sits bottom-left. The guardian power
/// chip sits on the dock's right corner, buff and food timers sit above, and
/// key hints run along the bottom.
sealed class HudView
{
    internal const float RightBars = 332f;
    internal const float Size = 48f;
    internal const float Pitch = 54f;

    readonly RectTransform _root;
    readonly ThemeData _t;
    readonly Bar[] _gauges = new Bar[3];
    readonly Bar _hp, _st, _ei;
    readonly Slot[] _slots = new Slot[8];
    readonly Slot[] _tools = new Slot[8], _food = new Slot[3], _meads = new Slot[3], _ammo = new Slot[3];
    readonly TextMeshProUGUI _held, _heldQ;
    readonly Image _heldStar;
    string _heldName;
    // Guardian power + epic abilities
    readonly RectTransform _power;
    readonly Image _powerIcon, _powerCd;
    Image _powerLine, _powerFill;
    readonly EpicAbilities _abilities;
    // Buffs
    readonly RectTransform _buffs, _foodRow;
    readonly List<Buff> _buffPool = new(), _foodPool = new();
    readonly List<StatusEffect> _effects = new();
    Compass _compass;
    readonly RaidBanner _raid;
    readonly CheatFlags _flags;
    readonly MountFrame _mount;
    readonly MinimapFrame _minimap;
    internal readonly Deeds.AchHud Ach;
    // Bottom hint rows (open inventory / chest): inventory keys, chest keys
    readonly RectTransform _invKeys, _dock;
    RectTransform _hintsL, _hintsR, _hintsPlace, _side, _chestKeys;
    RectTransform _setHints; string _setKey = ""; float _setNext;
    static readonly List<(string K, string V)> _setItems = new();
    static readonly Vector3[] _c = new Vector3[4];

    readonly (Image, Image)[] _barPanels = new (Image, Image)[4];
    bool _panelsShown = true;
    RectTransform _ammoBar;
    int _ammoShown;
    float _gaugeScan, _nextKeys, _quickAt, _esBarsAt, _hintsAt;
    readonly List<(GuiBar fast, TMP_Text text, string kind)> _gaugeSrc = new();
    readonly List<Vector2i> _quick = new();
    readonly List<string> _quickKeys = new();
    int _quickShown = -1;
    readonly List<CanvasGroup> _esBars = new();

    static readonly string[] DebuffWords = { "wet", "burning", "poison", "frost", "lightning", "smoked", "tared", "encumbered", "cold", "freezing", "slimed", "spirit", "staggered", "puke", "fall" };

    internal bool RaidShown => _raid != null && _raid.Shown;

    internal RectTransform MapHole => _root.gameObject.activeSelf ? _minimap.Hole : null;

    /// Set bonus keys (the player's adaptable binds) bottom-right.
    void SetHints(bool show)
    {
        // The combat hint tree is rescanned at most every half second.
        if (Time.unscaledTime >= _setNext)
        {
            _setNext = Time.unscaledTime + 0.5f;
            _setItems.Clear();
            var kh = KeyHints.instance;
            if (kh != null && kh.m_combatHints != null)
                foreach (var r in kh.m_combatHints.GetComponentsInChildren<Transform>(false))
                {
                    // Only children named with the EL_ prefix become set-bonus hints.
                    if (!r.name.StartsWith("EL_")) continue;
                    var k = ""; var what = "";
                    foreach (var tt in r.GetComponentsInChildren<TMP_Text>(true))
                        if (tt.name == "Key") k = tt.text; else if (what.Length == 0) what = tt.text;
                    if (k.Length > 0)
                        _setItems.Add((k, System.Text.RegularExpressions.Regex.Replace(what, "<[^>]+>", "").Trim()));
                }
            // The joined list acts as a change key, so the hint bar is destroyed and rebuilt only
            // when the binds or labels change.
            var sk = string.Join("|", _setItems);
            if (sk != _setKey)
            {
                _setKey = sk;
                if (_setHints != null) UnityEngine.Object.Destroy(_setHints.gameObject);
                _setHints = null;
                if (_setItems.Count > 0)
                {
                    _setHints = Hints(_root, true, _t, _setItems.ToArray());
                    // Raised to y 64 so it sits above the regular hint row at y 36.
                    _setHints.anchoredPosition = new Vector2(_setHints.anchoredPosition.x, 64);
                }
            }
        }
        // Visibility is still applied every call, even between rescans.
        if (_setHints != null && _setHints.gameObject.activeSelf != show) _setHints.gameObject.SetActive(show);
    }
    /// Inventory controls — drawn as one full-width centred bar along the bottom inside the panel.
    static RectTransform KeyBar(Transform parent, ThemeData t,
        params (string K, string V)[] items)
    {
        var bar = Kit.Box(parent, "InventoryKeys", Theme.C(t.glass), Theme.C(t.glassLine), 10).Item1.rectTransform;
        bar.pivot = new Vector2(.5f, 0); bar.anchorMin = bar.anchorMax = new Vector2(.5f, 0);
        bar.anchoredPosition = new Vector2(0, 14);
        float bx = 16;
        foreach (var (K, V) in items)
        {
            var cap = Kit.Text(bar, "What", V, Fonts.Medium, 12.5f, Theme.C(t.dim));
            cap.alignment = TextAlignmentOptions.MidlineLeft;
            Kit.At(cap.rectTransform, bx, 0, Kit.W(cap) + 2, 38);
            bx += Kit.W(cap) + 6;
            var keys = K.Split('+');
            for (int k = 0; k < keys.Length; k++)
            {
                if (k > 0)
                {
                    var p = (TMP_Text)Kit.Text(bar, "Plus", "+", Fonts.Medium, 12.5f, Theme.C(t.dim));
                    p.alignment = TextAlignmentOptions.Center;
                    Kit.At(p.rectTransform, bx, 0, 10, 38);
                    bx += 16;
                }
                var b = Kit.Box(bar, "Key", new Color(1, 1, 1, .08f), Theme.C(t.line2), 5).Item1;
                var bt = (TMP_Text)Kit.Text(b.rectTransform, "K", keys[k], Fonts.Mono, 11, Theme.C(t.dim));
                bt.alignment = TextAlignmentOptions.Center;
                float w = Kit.W(bt) + 12;
                Kit.At(b.rectTransform, bx, 9.5f, w, 19);
                Kit.Fill(bt.rectTransform, 0);
                bx += w + 6;
            }
            bx += 12;
        }
        // The loop leaves 18 px of trailing spacing (6 after the last key plus 12 after the item);
        // that is removed and a 16 px right pad added.
        bar.sizeDelta = new Vector2(bx - 18 + 16, 38);
        bar.gameObject.SetActive(false);
        return bar;
    }

    /// Hides the native ExtraSlots bars and shows their slots in ours.
    void EsBars(Inventory inv)
    {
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
                var o = Hud.instance.m_rootObject.transform.Find(name);
                if (o == null) continue;
                var cg = o.GetComponent<CanvasGroup>();
                // A CanvasGroup is added only when the bar has none, and only the added ones are
                // recorded. EsRestore therefore removes just the groups this HUD created.
                if (cg == null) { cg = o.gameObject.AddComponent<CanvasGroup>(); _esBars.Add(cg); }
                cg.alpha = 0f; cg.blocksRaycasts = false;
            }
        }
        int esTopShown = 0;
        // All tools and food cells are cleared first, so anything the SpecialRows pass put there
        // this tick is dropped and only ExtraSlots binds show.
        for (int i = 0; i < _tools.Length; i++) _tools[i].Set(null);
        for (int i = 0; i < _food.Length; i++) _food[i].Set(null);
        var ivi = ModSlots.For(Player.m_localPlayer);
        int esAmmoShown = 0;
        for (int i = 0; i < _meads.Length; i++)
            _meads[i].Set(ivi?.GetItemAt(i, 4));
        for (int i = 0; i < _ammo.Length; i++)
            _ammo[i].Set(null);
        foreach (var bind in Es.Slots)
        {
            if (!bind.Active) continue;
            var it = inv.GetItemAt(bind.Cell.x, bind.Cell.y);
            // Keys like "Shift + Q" or "Shift+Q" become "Shift Q". CapText then dims everything
            // before the last space.
            var key = bind.Key.Replace(" + ", " ").Replace("+", " ");
            int qi = Es.Quick(bind.Id), mi = Es.Food(bind.Id), ai = Es.Ammo(bind.Id);
            // Only six quick binds map into the tools bar, even though it holds eight cells.
            if (qi >= 0 && qi < 6)
            {
                _tools[qi].Set(it, Ammo(inv, it)); _tools[qi].Key(key);
                esTopShown = Mathf.Max(esTopShown, qi + 1);
            }
            else if (mi >= 0 && mi < _food.Length) { _food[mi].Set(it); _food[mi].Key(key); }
            else if (ai >= 0 && ai < _ammo.Length) { _ammo[ai].Set(it); _ammo[ai].Key(key); esAmmoShown = Mathf.Max(esAmmoShown, ai + 1); }
        }
        if (esAmmoShown != _ammoShown)
        {
            _ammoShown = esAmmoShown;
            // Width is 6 px padding plus 52 px per ammo cell. Max(1, …) keeps the bar one cell
            // wide even with no ammo binds; for example, 2 binds give 6 + 2·52 = 110.
            _ammoBar.sizeDelta = new Vector2(6 + Mathf.Max(1, esAmmoShown) * 52, 58);
            for (int i = 0; i < _ammo.Length; i++) _ammo[i].Shown(i < esAmmoShown);
        }
        if (esTopShown != _quickShown)
        {
            _quickShown = esTopShown;
            // Same sizing as the ammo bar; for example, 3 quick binds give 6 + 3·52 = 162. Placing
            // it at x = -14 - tw keeps its right edge 14 px left of the dock whatever the count.
            float tw = 6 + esTopShown * 52;
            // Quick-bar width and visibility are also written by AzuQuick, and both share
            // _quickShown. Whichever path runs last in a tick wins.
            Kit.At(_barPanels[1].Item1.rectTransform, -14 - tw, 110, tw, 58);
            _barPanels[1].Item1.gameObject.SetActive(esTopShown > 0);
            for (int i = 0; i < _tools.Length; i++) _tools[i].Shown(i < esTopShown);
        }
    }

    /// Lifts a hint bar above the right-docked side bar whenever the two would
    /// overlap, and puts it back in place otherwise.
    void ClearHints(RectTransform h)
    {
        if (h == null || _barPanels[2].Item1 == null) return;
        _barPanels[2].Item1.rectTransform.GetWorldCorners(_c);
        // Corner 2 is top-right and corner 1 is top-left, so these hold the bar's right edge x and
        // top y in world space.
        float stackTop = _c[2].x, panelBottom = _c[1].y;
        h.GetWorldCorners(_c);
        // Hints grow leftward from the right edge — only ones clear of the
        // bar's right edge stay at the bottom.
        float hintLeft = _c[0].x, hintBottom = _c[0].y;
        // lossyScale converts a world-space distance back into anchored units. The 1e-4 floor
        // avoids dividing by zero when the canvas is scaled to nothing.
        float csr = Mathf.Max(1e-4f, h.lossyScale.y);
        // A hint whose left edge is within 8 px of the side bar's right edge is raised to sit 10
        // px above the bar's top. Otherwise it returns to its default y of 36.
        float want = hintLeft < stackTop + 8 * csr
            ? h.anchoredPosition.y + (panelBottom + 10 * csr - hintBottom) / csr
            : 36;
        // The half-pixel tolerance avoids rewriting the position, and re-laying out, every time
        // this runs.
        if (Mathf.Abs(h.anchoredPosition.y - want) > .5f)
            h.anchoredPosition = new Vector2(h.anchoredPosition.x, want);
    }
    /// Shows/hides the slot-bar cell backgrounds per the Slot Panels option.
    void TickBarPanels()
    {
        bool showPower = Cfg.PowerPanel != null && Cfg.PowerPanel.Value;
        if (_powerLine != null && _powerLine.enabled != showPower)
        { _powerLine.enabled = showPower; _powerFill.enabled = showPower; }
        // With no config entry, backdrops default to shown.
        bool on = Cfg.SlotBackdrops == null || Cfg.SlotBackdrops.Value;
        // The per-tile enable pass runs only when the option actually flips.
        if (on == _panelsShown) return;
        _panelsShown = on;
        foreach (var (line, tile) in _barPanels)
        {
            if (line != null) line.enabled = on;
            if (tile != null) tile.enabled = on;
        }
    }

    internal HudView(Transform canvas, ThemeData t)
    {
        _t = t;
        _root = Kit.Fill(Kit.Node(canvas, "Hud"));

        // Bottom-center dock — holds the held-item name, the stat bars and the hotbar.
        _dock = Kit.Node(_root, "Dock");
        { var r = _dock; r.pivot = r.anchorMax = r.anchorMin = new Vector2(.5f, 0);
          r.anchoredPosition = new Vector2(0, 26); r.sizeDelta = new Vector2(534, 168); }
        _held = Kit.Text(_dock, "Held", "", Fonts.Bold, 13, C(t.text));
        _held.alignment = TextAlignmentOptions.Center;
        _held.richText = true;
        Kit.At(_held.rectTransform, 0, 0, 534, 18);
        _heldStar = Kit.Img(_dock, "HeldStar", Kit.Star(), C(t.stamina)); Kit.At(_heldStar.rectTransform, 0, 4, 10, 10);
        _heldQ = Kit.Text(_dock, "HeldQuality", "", Fonts.Mono, 11, C(t.stamina));
        Kit.At(_heldQ.rectTransform, 0, 0, 20, 18); _heldQ.alignment = TextAlignmentOptions.MidlineLeft;

        _hp = new Bar(_dock, "HP", 47, 28, 440, 18, C(t.health), t);
        _st = new Bar(_dock, "ST", 47, 52, 440, 14, C(t.stamina), t);
        _ei = new Bar(_dock, "EITR", 47, 72, 440, 14, C(t.eitr), t);
        // Extra gauges share the Eitr row when shown.
        for (int i = 0; i < _gauges.Length; i++)
        { _gauges[i] = new Bar(_dock, "", 47, 72, 440, 14, C(t.ember), t); _gauges[i].Root.gameObject.SetActive(false); }
        // SLOT BAR — bottom of the dock (534×72).
        var hot = Kit.Box(_dock, "Hotbar", C(t.glass), C(t.glassLine), 12);
        _barPanels[0] = hot;
        var hotR = hot.Item1.rectTransform;
        // Eight 60 px cells at a 66 px pitch starting at x 7 end at 7 + 7·66 + 60 = 529, inside
        // the 534 px bar.
        Kit.At(hotR, 0, 96, 534, 72);   // slot 1 at x=7, 66px pitch
        for (int i = 0; i < 8; i++)
            _slots[i] = new Slot(hotR, i, 7 + i * 66, 7, t) { Bar = true };

        _mount = new MountFrame(_dock, t);

        // TOOLS BAR — eight slots, the first six shown until the quick bindings size it.
        var tw = 6 + 6 * 52;
        var tools = Kit.Box(_dock, "ToolsBar", C(t.glass), C(t.glassLine), 12);
        _barPanels[1] = tools;
        var toolsR = tools.Item1.rectTransform;
        // -332 equals -14 - 318, the same right-edge placement the live resize uses.
        Kit.At(toolsR, -332, 110, tw, 58);
        for (int i = 0; i < _tools.Length; i++)
        {
            _tools[i] = new Slot(toolsR, "", 6 + i * 52, 6, 46, t).Cap(1);
            _tools[i].Bar = true;
            _tools[i].Shown(i < 6);
        }
        // Timed-food timers ride above the dock.
        _foodRow = Kit.Node(_dock, "FoodTimers");
        Kit.At(_foodRow, 0, -43, 534, 67);
        // RIGHT BARS — three food slots and three mead slots.
        _side = Kit.Node(_dock, "Sidebars");
        // Starts 14 px past the dock's 534 px width. 318 fits six 46 px cells at a 52 px pitch.
        Kit.At(_side, 548, 110, 318f, 58);
        var rs = _side;
        _barPanels[2] = Kit.Box(rs, "FoodMeadsBar", C(t.glass), C(t.glassLine), 12);
        Kit.At(_barPanels[2].Item1.rectTransform, 0, 0, 318f, 58f);
        for (int i = 0; i < 6; i++)
        {
            var fq = new Slot(_barPanels[2].Item1.transform, "", 6 + i * 52, 6, 46, t).Cap(1);
            fq.Bar = true;
            // Cells 0–2 become food and 3–5 become meads, all in one panel.
            if (i < 3) _food[i] = fq; else _meads[i - 3] = fq;
        }
        // AMMO BAR — bottom-left, hidden until needed.
        _barPanels[3] = Kit.Box(_root, "AmmoBar", C(t.glass), C(t.glassLine), 12);
        _ammoBar = _barPanels[3].Item1.rectTransform;
        _ammoBar.pivot = _ammoBar.anchorMin = _ammoBar.anchorMax = Vector2.zero;
        _ammoBar.anchoredPosition = new Vector2(28, 68);
        // 162 is the three-cell width: 6 + 3·52.
        _ammoBar.sizeDelta = new Vector2(162, 58);
        for (int i = 0; i < _ammo.Length; i++)
        {
            _ammo[i] = new Slot(_ammoBar, "", 6 + i * 52, 6, 46, t).Cap(1);
            _ammo[i].Bar = true;
        }
        _ammoBar.gameObject.SetActive(false);

        // GUARDIAN CHIP — the guardian power with its cooldown, on the dock's right corner.
        _power = Kit.Node(_dock, "Power"); Kit.At(_power, 499, 24, 64, 64);
        // Round chip, filling straight into the bar's colour — no ring.
        _powerLine = Kit.Img(_power, "Line", Kit.Circle(), C(t.glassLine));
        Kit.Fill(_powerLine.rectTransform, 0);
        _powerFill = Kit.Img(_power, "Fill", Kit.Circle(), C(t.glass));
        Kit.Fill(_powerFill.rectTransform, 1);
        _powerIcon = Kit.Img(_power, "Icon"); Kit.Fill(_powerIcon.rectTransform, 6);
        _powerIcon.preserveAspect = true;
        _powerCd = Kit.Img(_power, "Cooldown", Kit.Circle(), new Color(0, 0, 0, .65f));
        Kit.Fill(_powerCd.rectTransform, 1);
        _powerCd.type = Image.Type.Filled; _powerCd.fillMethod = Image.FillMethod.Radial360;
        // Fill origin 2 with counter-clockwise radial fill makes the shade shrink as the cooldown
        // runs down.
        _powerCd.fillOrigin = 2; _powerCd.fillClockwise = false;
        var bg = Kit.Box(_power, "Key", C(t.raised), C(t.line2), 5).Item1;
        Kit.At(bg.rectTransform, 22, Pitch, 20, 18);
        var bi = (TMP_Text)Kit.Text(bg.rectTransform, "K", "F", Fonts.Mono, 10.5f, C(t.text));
        bi.alignment = TextAlignmentOptions.Center; Kit.Fill(bi.rectTransform, 0);

        // EPIC ABILITIES — live with the other panels in the dock.
        _abilities = Epic.On ? new EpicAbilities(_dock, t) : null;

        // BUFFS — top-right.
        _buffs = Kit.Node(_root, "Buffs");
        _buffs.pivot = _buffs.anchorMax = _buffs.anchorMin = new Vector2(1, 1);
        _buffs.anchoredPosition = new Vector2(-230, -24);
        _buffs.sizeDelta = new Vector2(420, 260);
        _compass = new Compass(_root, t);
        _raid = new RaidBanner(_root, t);
        _flags = new CheatFlags(_root, t);
        _minimap = new MinimapFrame(_root, t);
        Ach = new Deeds.AchHud(_root, t);

        // BOTTOM-LEFT HINTS: glass key pills with dim labels.
        _hintsL = Hints(_root, false, t,
            ("Tab", "Inventory"), ("M", "Map"),
            (Short(HotKeys.Tracker?.Value ?? new BepInEx.Configuration.KeyboardShortcut(KeyCode.U)), "Tracker"));
        // RIGHT HINTS — combat controls.
        _hintsR = Hints(_root, true, t, ("LMB", "Attack"), ("RMB", "Block"), ("MMB", "Secondary"), ("RMB+Space", "Dodge"));
        // Placement controls.
        _hintsPlace = Hints(_root, true, t, ("LMB", "Place"), ("MMB", "Remove"), ("RMB", "Menu"), ("Wheel", "Rotate"), ("Q / E", "Snap"));

        // INVENTORY BARS — full-width bars along the panel's bottom.
        _invKeys = KeyBar(_root, t,
            ("LMB", "Move"), ("RMB", "Use / equip"), ("Shift+LMB", "Split stack"),
            ("Alt+LMB", Azu.Favouriting ? "Favourite" : "Lock slot"),
            ("Del", "Delete"),
            ("Shift", "Craft ×5"), ("Ctrl F", "Search"), ("Esc", "Close"));
        // Chest panel.
        _chestKeys = KeyBar(_root, t,
            ("LMB", "Move stack"), ("Shift+LMB", "Split stack"), ("Alt+LMB", "Lock slot"),
            ("Ctrl Q", "Put similar"),
            ("Ctrl E", "Take everything"),
            ("Esc", "Close"));
    }

    internal void Tick()
    {
        TickBarPanels();
        var p = Player.m_localPlayer;
        // The HUD hides whenever there is no local player, the game HUD is hidden or inactive, or
        // the map, menu or config page is open.
        bool show = p != null && Hud.instance != null && !Hud.IsUserHidden() && !Minimap.IsOpen()
            && Hud.instance.m_rootObject.activeInHierarchy && !Menu.IsVisible() && ConfigPage.Open == null;
        if (_root.gameObject.activeSelf != show) _root.gameObject.SetActive(show);
        if (!show) return;

        _hp.Set(p.GetHealth(), p.GetMaxHealth());
        _st.Set(p.GetStamina(), p.GetMaxStamina());
        float maxEitr = p.GetMaxEitr();
        // The eitr bar appears only when the player has any eitr. Gauges() reads this active state
        // to split the row.
        if (_ei.Root.gameObject.activeSelf != maxEitr > 0) _ei.Root.gameObject.SetActive(maxEitr > 0);
        if (maxEitr > 0) _ei.Set(p.GetEitr(), maxEitr);
        Gauges();

        var inv = p.GetInventory();
        for (int i = 0; i < 8; i++)
        {
            var it = inv.GetItemAt(i, 0);
            _slots[i].Set(it, Ammo(inv, it));
        }
        int start = SpecialRows.Start;
        // Special rows are read only when the inventory holds all three rows starting at Start.
        // Otherwise the cells are blanked.
        bool rows = SpecialRows.On && inv.GetHeight() >= start + 3;
        for (int i = 0; i < 6; i++)
        {
            // The loop runs to 6 for tools. Food and meads only have three cells, hence the length
            // guards.
            if (i < _food.Length) _food[i].Set(rows ? inv.GetItemAt(i, start) : null);
            if (SpecialRows.On)
            {
                var it = rows ? inv.GetItemAt(i, start + 1) : null;
                _tools[i].Set(it, Ammo(inv, it));
            }
            if (i < _meads.Length) _meads[i].Set(rows ? inv.GetItemAt(i, start + 2) : null);
        }
        // AzuQuick overwrites the first n tools cells after the SpecialRows pass.
        if (Azu.Drives) AzuQuick(p, inv);
        // This runs after the SpecialRows fill above, so ExtraSlots contents replace those cells
        // when it drives.
        if (Es.Drives) EsBars(inv);

        // Held weapon name, centred with its quality star.
        var held = p.GetCurrentWeapon();
        // A weapon with no drop prefab is treated as no held item.
        if (held != null && held.m_dropPrefab == null) held = null;
        // Name plus quality forms the change key, so the label is re-measured only when either
        // changes.
        var heldName = held == null ? "" : held.m_shared.m_name + "|" + held.m_quality;
        if (heldName != _heldName)
        {
            _heldName = heldName;
            _held.text = held == null ? "" : Localization.instance.Localize(held.m_shared.m_name);
            bool starred = held != null && held.m_quality > 1;
            _heldStar.enabled = starred;
            _heldQ.text = starred ? held.m_quality.ToString() : "";
            // The text and, when starred, 22 px for star and number are centred on x 267 (half of
            // 534). For example, 100 px of text with a star gives a left edge of 267 - 61 = 206.
            float half = (Kit.W(_held) + (starred ? 22 : 0)) / 2;
            Kit.At(_held.rectTransform, 267 - half, 0, 534, 18);
            _held.alignment = TextAlignmentOptions.MidlineLeft;
            Kit.At(_heldStar.rectTransform, 267 - half + Kit.W(_held) + 6, 4, 10, 10);
            Kit.At(_heldQ.rectTransform, 267 - half + Kit.W(_held) + 17, 0, 20, 18);
        }

        p.GetGuardianPowerHUD(out var power, out var cooldown);
        if (_power.gameObject.activeSelf != (power != null)) _power.gameObject.SetActive(power != null);
        if (power != null)
        {
            if (_powerIcon.sprite != power.m_icon) _powerIcon.sprite = power.m_icon;
            // A zero cooldown length falls back to 1 so the division stays finite.
            float full = power.m_cooldown > 0 ? power.m_cooldown : 1;
            _powerCd.fillAmount = cooldown > 0 ? Mathf.Clamp01(cooldown / full) : 0;
        }
        _abilities?.Tick();
        TickBuffs(p);

        // Rebuild the compass when its minimal option flips.
        if (_compass.MinimalBuilt != (Cfg.CompassMinimal != null && Cfg.CompassMinimal.Value))
        {
            // Restoring the sibling index keeps the rebuilt compass at the same draw order.
            int at = _compass.Root.GetSiblingIndex();
            UnityEngine.Object.Destroy(_compass.Root.gameObject);
            _compass = new Compass(_root, _t);
            _compass.Root.SetSiblingIndex(at);
        }
        _compass.Tick();
        _raid.Tick();
        _flags.Tick();
        _mount.Tick(p);
        KeyLabels();
        _minimap.Tick(p);
        Ach.Tick();

        bool invOpen = InventoryGui.IsVisible();
        bool chest = invOpen && ChestPanel.Open != null;
        HintRows.Tick();
        bool hints = HintRows.On;
        if (_invKeys.gameObject.activeSelf != (hints && invOpen && !chest)) _invKeys.gameObject.SetActive(hints && invOpen && !chest);
        if (_chestKeys.gameObject.activeSelf != (hints && chest)) _chestKeys.gameObject.SetActive(hints && chest);
        bool menus = invOpen || StoreGui.IsVisible();
        if (_hintsL.gameObject.activeSelf != (hints && !menus)) _hintsL.gameObject.SetActive(hints && !menus);
        foreach (var r in new[] { _dock, _buffs, _compass.Root, _flags.Box })
            if (r.gameObject.activeSelf == menus) r.gameObject.SetActive(!menus);
        bool side = !menus && (SpecialRows.On || Es.Drives);
        if (_side.gameObject.activeSelf != side) _side.gameObject.SetActive(side);
        // Hint overlap is re-checked only every two seconds.
        if (Time.unscaledTime >= _hintsAt)
        {
            _hintsAt = Time.unscaledTime + 2f;
            ClearHints(_hintsR);
            ClearHints(_hintsPlace);
        }
        bool ammo = !menus && Es.Drives && _ammoShown > 0;
        if (_ammoBar != null && _ammoBar.gameObject.activeSelf != ammo) _ammoBar.gameObject.SetActive(ammo);
        // Placement hints replace combat and set hints, but never while the inventory is open.
        bool place = !invOpen && p.InPlaceMode();
        if (_hintsR.gameObject.activeSelf != (hints && !menus && !place)) _hintsR.gameObject.SetActive(hints && !menus && !place);
        SetHints(hints && !menus && !place);
        if (_hintsPlace.gameObject.activeSelf != (hints && place)) _hintsPlace.gameObject.SetActive(hints && place);
    }

    /// Debuffs first (on their own row), then buffs, then food — either as
    /// buffs or as timers above the dock.
    void TickBuffs(Player p)
    {
        _effects.Clear();
        // The list is cleared before refilling because it is reused every tick.
        p.GetSEMan().GetHUDStatusEffects(_effects);
        var foods = p.GetFoods();
        int n = 0, bad = 0;
        foreach (var se in _effects)
            if (se.m_icon != null && IsDebuff(se))
            {
                // Effects without a ttl get no countdown (-1) and show their icon text instead.
                Pool(n++).Set(se.m_icon, se.m_ttl > 0 ? se.GetRemaningTime() : -1, false, true, -1, se.m_ttl > 0 ? null : se.GetIconText());
                bad++;
            }
        // The effect list is scanned twice so debuffs take the lowest pool indices, which the
        // layout below relies on.
        foreach (var se in _effects)
            if (se.m_icon != null && !IsDebuff(se))
                Pool(n++).Set(se.m_icon, se.m_ttl > 0 ? se.GetRemaningTime() : -1, false, false, -1, se.m_ttl > 0 ? null : se.GetIconText());
        // With no config entry, foods default to showing as buffs.
        bool asBuffs = Cfg.FoodAsBuffs == null || Cfg.FoodAsBuffs.Value;
        int nf = 0;
        foreach (var f in foods)
        {
            float burn = f.m_item.m_shared.m_foodBurnTime;
            (asBuffs ? Pool(n++) : FoodPool(nf++)).Set(f.m_item.GetIcon(), f.m_time,
                burn > 0 && f.m_time / burn < .3f, false, burn > 0 ? f.m_time / burn : -1);
        }
        // Held name moves up over the food timers.
        float lift = !asBuffs && nf > 0 ? 69 : 0;
        foreach (var (r, dy) in new[] { (_held.rectTransform, 0f), (_heldStar.rectTransform, 4f), (_heldQ.rectTransform, 0f) })
            r.anchoredPosition = new Vector2(r.anchoredPosition.x, lift - dy);
        for (int i = 0; i < _foodPool.Count; i++)
        {
            bool on = i < nf;
            if (_foodPool[i].Root.gameObject.activeSelf != on) _foodPool[i].Root.gameObject.SetActive(on);
            // Timers are centred in the 534 px row. For example, 3 foods span 3·54 - 6 = 156 px,
            // so they start at x 189, then 243 and 297.
            if (on) Kit.At(_foodPool[i].Root, (534 - (nf * Pitch - 6)) / 2 + i * Pitch, 0, Size, 67);
        }
        for (int i = 0; i < _buffPool.Count; i++)
        {
            bool on = i < n;
            if (_buffPool[i].Root.gameObject.activeSelf != on) _buffPool[i].Root.gameObject.SetActive(on);
        }
        float x = 0; int line = 0;
        // Buffs fill rows from the right at x 372. The next one wraps when a 48 px cell would pass
        // 420 px, so at most eight fit per row.
        for (int i = bad; i < n; i++)
        {
            if (x + Size > 420) { x = 0; line++; }
            Kit.At(_buffPool[i].Root, 372 - x, line * 72, Size, 67);
            x += Pitch;
        }
        // The debuff row sits below the buff rows but never above y 188. For example, one buff row
        // gives max(188, 72) = 188.
        float badY = Mathf.Max(188, n > bad ? (line + 1) * 72 : 0);
        for (int i = 0; i < bad; i++)
            Kit.At(_buffPool[i].Root, 372 - i * Pitch, badY, Size, 67);
    }

    internal static bool IsDebuff(StatusEffect se)
    {
        var name = se.name.ToLowerInvariant();
        // Potion, guardian power and set-effect names never count as debuffs, even if they contain
        // a debuff word.
        if (name.StartsWith("potion_") || name.StartsWith("gp_") || name.StartsWith("seteffect_")) return false;
        foreach (var w in DebuffWords)
            if (name.Contains(w)) return true;
        return false;
    }

    void AzuQuick(Player p, Inventory inv)
    {
        // The inventory is rescanned every two seconds. Item contents are still read every tick
        // through the cached cells.
        if (Time.unscaledTime >= _quickAt)
        {
            _quickAt = Time.unscaledTime + 2f;
            _quick.Clear();
            _quickKeys.Clear();
            // The scan starts after the normal rows and stops once all eight tools cells are
            // taken.
            for (int row = Azu.NormalRows; row < inv.GetHeight() && _quick.Count < _tools.Length; row++)
                for (int x = 0; x < inv.GetWidth() && _quick.Count < _tools.Length; x++)
            {
                var ivSlot = Azu.SlotAt(inv, x, row);
                if (!ivSlot.Known || !ivSlot.Quick) continue;
                _quick.Add(new Vector2i(x, row));
                _quickKeys.Add(ivSlot.Name.Replace(" + ", " ").Replace("+", " "));
            }
        }
        // With quick slots hidden from the HUD, the count is 0, which hides the bar.
        int n = Azu.QuickOnHud ? _quick.Count : 0;
        if (n != _quickShown)
        {
            _quickShown = n;
            float tw = 6 + n * 52;
            Kit.At(_barPanels[1].Item1.rectTransform, -14 - tw, 110, tw, 58);
            _barPanels[1].Item1.gameObject.SetActive(n > 0);
            for (int i = 0; i < _tools.Length; i++) _tools[i].Shown(i < n);
        }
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
        // Returns -1, meaning no badge, unless the item has an ammo type and is a bow or a one- or
        // two-handed weapon.
        var ammo = w?.m_shared.m_ammoType; if (string.IsNullOrEmpty(ammo)) return -1;
        var ty = w.m_shared.m_itemType;
        if (ty != ItemDrop.ItemData.ItemType.Bow && ty != ItemDrop.ItemData.ItemType.OneHandedWeapon
            && ty != ItemDrop.ItemData.ItemType.TwoHandedWeapon && ty != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) return -1;
        int n = 0;
        foreach (var it in inv.GetAllItems())
        {
            var ity = it.m_shared.m_itemType;
            // Only ammo items of the same ammo type are summed, across every stack in the
            // inventory.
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
        if (SpecialRows.Keys == null || Time.unscaledTime < _nextKeys) return;
        _nextKeys = Time.unscaledTime + 1f;
        // Row order matches the first index of Keys: 0 food, 1 the first six tools, 2 meads.
        var rows = new[] { _food, _tools.Take(6).ToArray(), _meads };
        for (int r = 0; r < rows.Length; r++)
            for (int i = 0; i < rows[r].Length && i < 6; i++)
                rows[r][i]?.Key(Short(SpecialRows.Keys[r, i].Value));
    }

    /// "Alt Q" for Q+LeftAlt, "4" for Alpha4 — short floating labels.
    internal static string Short(BepInEx.Configuration.KeyboardShortcut k)
    {
        if (k.MainKey == KeyCode.None) return "";
        string s = k.MainKey.ToString();
        // "Alpha4" becomes "4". Other key names stay as Unity names them.
        if (s.StartsWith("Alpha")) s = s.Substring(5);
        // Each modifier is prepended, so the last modifier listed ends up leftmost. Unknown
        // modifiers add nothing.
        foreach (var m in k.Modifiers)
            s = (m == KeyCode.LeftAlt || m == KeyCode.RightAlt ? "Alt " :
                 m == KeyCode.LeftShift || m == KeyCode.RightShift ? "Shift " :
                 m == KeyCode.LeftControl || m == KeyCode.RightControl ? "Ctrl " : "") + s;
        return s;
    }

    /// Modifiers small and dim, the key itself in full.
    internal static string CapText(string k, ThemeData t)
    {
        int sp = k.LastIndexOf(' ');
        // With no space, or only a leading one, the key is returned unstyled.
        if (sp <= 0) return k;
        return "<size=9><color=#" + ColorUtility.ToHtmlStringRGB(C(t.dim)) + ">"
            + k.Substring(0, sp) + "</color></size> " + k.Substring(sp + 1);
    }

    /// A key cap hung over the top edge of a cell; hidden when the key is empty.
    internal static void CapOn(RectTransform cell, string k, ThemeData t)
    {
        var cap = cell.Find("elrivia-kc") as RectTransform; TextMeshProUGUI tt;
        if (cap == null)
        {
            cap = Kit.Box(cell, "elrivia-kc", new Color(.047f, .047f, .055f, .94f), C(t.line2), 5).Item1.rectTransform;
            foreach (var g in cap.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
            tt = Kit.Text(cap, "T", "", Fonts.Mono, 10.5f, Color.white);
            tt.alignment = TextAlignmentOptions.Center; Kit.Fill(tt.rectTransform, 0);
            tt.raycastTarget = false; tt.richText = true; cap.pivot = cap.anchorMax = cap.anchorMin = new Vector2(.5f, 1);
        }
        else tt = cap.Find("T").GetComponent<TextMeshProUGUI>();
        var look = CapText(k, t);
        // Visibility is updated before the early return, so an emptied key still hides a cap with
        // unchanged text.
        cap.gameObject.SetActive(k.Length > 0);
        if (tt.text == look) return;
        tt.text = look;
        // The cap width follows the measured text plus 10 px.
        cap.sizeDelta = new Vector2(Kit.W(tt) + 10, 16);
        cap.anchoredPosition = new Vector2(0, 8);
    }

    /// Key hints: key pill followed by its label, fading at 85%.
    static RectTransform Hints(Transform parent, bool right, ThemeData t,
        params (string K, string V)[] items)
    {
        var host = Kit.Node(parent, right ? "HintsRight" : "HintsLeft");
        host.pivot = host.anchorMax = host.anchorMin =
        new Vector2(right ? 1 : 0, 0);
        host.anchoredPosition = new Vector2(right ? -28 : 28, 36);
        float bx = 0;
        foreach (var (K, V) in items)
        {
            var box = Kit.Box(host, "Key", C(t.raised), C(t.line2), 5).Item1;
            var bt = Kit.Text(box.rectTransform, "K", K, Fonts.Mono, 10.5f, C(t.text));
            bt.alignment = TextAlignmentOptions.Center;
            // Pills are at least 20 px wide, so single-character keys stay round.
            float w = Mathf.Max(20, Kit.W(bt) + 10);
            Kit.At(box.rectTransform, bx, 0, w, 20);
            Kit.Fill(bt.rectTransform, 0);
            var tt = Kit.Text(host, "What", V, Fonts.Medium, 12, C(t.dim));
            tt.alignment = TextAlignmentOptions.MidlineLeft;
            var tw = Kit.W(tt) + 2;
            Kit.At(tt.rectTransform, bx + w + 6, 0, tw, 20);
            bx += w + 6 + Kit.W(tt) + 16;
        }
        // This drops the 16 px trailing gap left after the last label.
        host.sizeDelta = new Vector2(bx - 16, 20);
        var cg = host.gameObject.AddComponent<CanvasGroup>();
        // The whole hint group is drawn at 85% opacity and never catches clicks.
        cg.alpha = .85f;
        cg.blocksRaycasts = false;
        return host;
    }

    void Gauges()
    {
        var hud = Hud.instance;
        if (hud == null) return;
        if (Time.unscaledTime >= _gaugeScan)
        {
            _gaugeScan = Time.unscaledTime + 2f;
            _gaugeSrc.Clear();
            // All adrenaline-style panels live under the same container.
            var hp = hud.m_adrenalineBarFast != null ? hud.m_adrenalineBarFast.transform.parent?.parent?.parent : null;
            // The container is found three levels above the adrenaline fast bar. Every child with
            // the same inner path is treated as a gauge.
            if (hp != null)
                foreach (Transform ch in hp)
                {
                    var acf = ch.Find("Stamina/adrenaline_fast")?.GetComponent<GuiBar>();
                    if (acf == null) continue;
                    var cg = ch.GetComponent<CanvasGroup>() ?? ch.gameObject.AddComponent<CanvasGroup>();
                    // The native panel is hidden through alpha, not disabled. Show() tests
                    // activeInHierarchy on it, so it has to stay active.
                    cg.alpha = 0f; cg.blocksRaycasts = false;
                    // One plain stat name per gauge.
                    string kind = ch.name == "adrenalinepanel" ? "ADRENALINE"
                        : System.Text.RegularExpressions.Regex.Replace(
                            ch.name.Replace("EL_", "").Replace("Gauge", "").Replace("Bar", ""),
                            "([a-z])([A-Z])", "$1 $2").ToUpperInvariant();
                    _gaugeSrc.Add((acf, ch.Find("Stamina/adrenalineText")?.GetComponent<TMP_Text>(), kind));
                }
        }
        var local = Player.m_localPlayer;
        // The adrenaline gauge shows only while a trinket is equipped.
        bool trinket = local != null && TrinketOf(local) != null;
        bool Show((GuiBar fast, TMP_Text text, string kind) g) =>
            g.fast != null && (g.kind == "ADRENALINE"
                ? trinket
                : g.fast.transform.parent.gameObject.activeInHierarchy);
        // At most three gauges count, one per Bar.
        int n = 0; foreach (var g in _gaugeSrc) if (Show(g) && n < _gauges.Length) n++;
        // The Eitr bar shares its row with the gauges when both show.
        bool eiShown = _ei.Root.gameObject.activeSelf;
        int perCount = n + (eiShown ? 1 : 0);
        // The 440 px row is split evenly with 8 px gaps. For example, eitr plus two gauges gives
        // (440 - 16) / 3 ≈ 141.3 px each.
        float gap = 8, each = perCount > 0 ? (440 - gap * (perCount - 1)) / perCount : 440;
        int k = 0;
        _ei.Width(47, eiShown && n > 0 ? each : 440);
        float gx = eiShown ? 47 + each + gap : 47;
        foreach (var g in _gaugeSrc)
        {
            if (!Show(g) || k >= _gauges.Length) continue;
            float v; string t;
            if (g.kind == "ADRENALINE")
            {
                float max = local.GetMaxAdrenaline();
                v = max > 0 ? local.GetAdrenaline() / max : 0;
                t = Mathf.FloorToInt(local.GetAdrenaline()).ToString();
            }
            else
            {
                var bar = g.fast.transform.Find("bar") as RectTransform;
                var inner = (RectTransform)g.fast.transform;
                // The value is read as the native fill width over its frame width; a zero-width
                // frame reads as 0.
                v = bar != null && inner.rect.width > 0 ? bar.rect.width / inner.rect.width : 0;
                t = g.text != null ? g.text.text : "";
            }
            var b = _gauges[k++];
            if (!b.Root.gameObject.activeSelf) b.Root.gameObject.SetActive(true);
            b.Width(gx + (k - 1) * (each + gap), each);
            b.SetRaw(v, t, g.kind);
        }
        for (; k < _gauges.Length; k++) if (_gauges[k].Root.gameObject.activeSelf) _gauges[k].Root.gameObject.SetActive(false);
    }
    static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> TrinketOf =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem");

    internal void EsRestore()
    {
        // Only the CanvasGroups this HUD added are removed. Ones that were already there keep
        // alpha 0.
        foreach (var cg in _esBars) { if (cg != null) UnityEngine.Object.Destroy(cg); }
        _esBars.Clear();
    }

    Buff FoodPool(int i)
    {
        while (_foodPool.Count <= i) _foodPool.Add(new Buff(_foodRow, _t, true));
        return _foodPool[i];
    }

    Buff Pool(int i)
    {
        while (_buffPool.Count <= i) _buffPool.Add(new Buff(_buffs, _t, false));
        return _buffPool[i];
    }

    internal void Destroy()
    {
        EsRestore();
        foreach (var g in _gaugeSrc)
        {
            // fast sits two levels below the gauge panel, so parent.parent is the panel whose
            // alpha was zeroed.
            var cg = g.fast != null ? g.fast.transform.parent.parent.GetComponent<CanvasGroup>() : null;
            if (cg != null) cg.alpha = 1f;
        }
        _abilities?.Restore();
        if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
    }

    internal static Color C(string hex) => Theme.C(hex);

    sealed class Bar
    {
        internal readonly RectTransform Root;
        readonly RectTransform _fill;
        readonly TextMeshProUGUI _val, _label;
        float _w;
        readonly float _h;
        int _shownCur = -1, _shownMax = -1;

        internal Bar(Transform parent, string label, float x, float y, float w, float h, Color color, ThemeData t)
        {
            _w = w; _h = h;
            var frame = Kit.Box(parent, label, new Color(0, 0, 0, .45f), C(t.glassLine), h / 2).Item1;
            Root = Kit.At(frame.rectTransform, x, y, w, h);
            _fill = Kit.Panel(Root, "Value", color, h / 2).rectTransform;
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
            Kit.At(_val.rectTransform, w - 8 - 120, 0, 120, h);
            _val.alignment = TextAlignmentOptions.MidlineRight;
        }

        internal void SetRaw(float k, string text, string label)
        {
            k = Mathf.Clamp01(k);
            // A non-empty fill is never narrower than the bar is tall, so its rounded ends stay
            // whole. For example, 2% of 440 px becomes 18 px on an 18 px bar.
            _fill.sizeDelta = new Vector2(k <= 0 ? 0 : Mathf.Max(_h, _w * k), 0);
            _fill.gameObject.SetActive(k > 0);
            if (_val.text != text) _val.text = text;
            if (_label.text != label) _label.text = label;
        }

        internal void Width(float x, float w)
        {
            // Skipping unchanged sizes avoids re-laying out every tick.
            if (Mathf.Approximately(_w, w) && Mathf.Approximately(Root.anchoredPosition.x, x)) return;
            _w = w;
            Root.anchoredPosition = new Vector2(x, Root.anchoredPosition.y);
            Root.sizeDelta = new Vector2(w, Root.sizeDelta.y);
            _val.rectTransform.anchoredPosition = new Vector2(w - 8 - 120, _val.rectTransform.anchoredPosition.y);
        }

        internal void Set(float cur, float max)
        {
            float k = max > 0 ? Mathf.Clamp01(cur / max) : 0;
            _fill.sizeDelta = new Vector2(k <= 0 ? 0 : Mathf.Max(_h, _w * k), 0);
            _fill.gameObject.SetActive(k > 0);
            // Values are rounded up, so 0.3 health shows 1, not 0.
            int c = Mathf.CeilToInt(cur), m = Mathf.CeilToInt(max);
            if (c != _shownCur || m != _shownMax)
            {
                _shownCur = c; _shownMax = m;
                // Only bars taller than 15 px (HP at 18) show "cur / max". The 14 px bars show the
                // current value alone.
                _val.text = _h > 15 ? string.Format("{0} / {1}", c, m) : c.ToString();
            }
        }
    }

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
        int _look = -1, _stack = -1, _q = -1, _durPct = -1;

        internal Slot(Transform parent, int i, float x, float y, ThemeData t) : this(parent, (i + 1).ToString(), x, y, 60, t) { }

        internal Slot(Transform parent, string key, float x, float y, float size, ThemeData t)
        {
            _t = t;
            _y = y;
            // Hotbar cells (60 px) get larger padding and text than the 46 px side cells.
            float pad = size > 50 ? 12 : 8;
            float inset = size > 50 ? 7 : 5;
            _glow = Kit.Panel(parent, "Glow" + key, C(t.accentSoft), 13);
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
            durTile.enabled = false;
            Set(null);
        }

        internal void Shown(bool on)
        {
            if (_rt.gameObject.activeSelf != on) _rt.gameObject.SetActive(on);
        }

        /// Moves the key label into a cap: above the cell (1) or left of it.
        internal Slot Cap(int at)
        {
            _capAt = at;
            _cap = Kit.Box(_rt, "KeyCap", new Color(.047f, .047f, .055f, .94f), C(_t.line2), 5).Item1.rectTransform;
            _key.transform.SetParent(_cap, false);
            Kit.Fill(_key.rectTransform, 0);
            _key.alignment = TextAlignmentOptions.Center;
            _key.font = Fonts.Mono;
            _key.fontSize = 10.5f;
            _key.color = Color.white;
            _key.richText = true;
            // A key set before Cap is carried into the cap. Clearing _keyRaw stops Key from
            // returning early on an equal value.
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
            _cap.gameObject.SetActive(k.Length > 0);
            // Forces Look to reapply cap visibility on the next Set.
            _look = -1;
            if (k.Length == 0) return;
            float w = Kit.W(_key) + 10, cell = _rt.rect.width;
            // Cap mode 1 centres a 17 px cap 15 px above the cell. Any other mode puts it 8 px to
            // the cell's left, centred vertically.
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
                _stack = _q = _durPct = -1;
                _rar.Set(it);
            }
            // An ammo count overrides the stack. Otherwise only stackable items show a count.
            int stack = ammo >= 0 ? ammo : it != null && it.m_shared.m_maxStackSize > 1 ? it.m_stack : 0;
            if (stack != _stack)
            {
                _stack = stack;
                // An ammo badge shows even at 0. A zero stack shows nothing.
                _count.text = stack > 0 || ammo >= 0 ? stack.ToString() : "";
            }
            int q = it != null ? it.m_quality : 0;
            if (q != _q)
            {
                _q = q;
                bool starred = q > 1;
                _star.enabled = starred;
                _quality.text = starred ? q.ToString() : "";
            }
            // -2 marks no durability. It differs from the -1 reset value, so the first update
            // still hides the strip.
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
                // The equipped cell and its glow move 4 px up from the base y.
                _rt.anchoredPosition = new Vector2(_rt.anchoredPosition.x, -(_y - (on ? 4 : 0)));
                _glow.rectTransform.anchoredPosition = new Vector2(_glow.rectTransform.anchoredPosition.x, -(_y - 3 - (on ? 4 : 0)));
            }
            Look();
        }

        void Look()
        {
            // Bit 1 is always set, so the value is never -1 and the first call always applies.
            int look = 1 | (_item != null ? 2 : 0) | (_on ? 4 : 0);
            if (look == _look) return;
            _look = look;
            _tile.enabled = true;
            _line.enabled = true;
            _key.enabled = true;
            if (_cap != null) _cap.gameObject.SetActive(!string.IsNullOrEmpty(_keyRaw));
        }
    }

    sealed class Buff
    {
        internal readonly RectTransform Root;
        readonly Image _line, _icon, _pill, _fill;
        readonly Mask _mask;
        readonly RectTransform _left;
        readonly TextMeshProUGUI _time;
        readonly ThemeData _t;
        bool _warn;
        string _text;
        readonly float _py;
        int _framed = -1, _shown = int.MinValue, _leftPct = -2, _frame = -1;

        internal Buff(Transform parent, ThemeData t, bool top = false)
        {
            _t = t;
            // The timer pill sits at y 0 for food timers and at y 51, below the icon, for buffs.
            _py = top ? 0 : 51;
            Root = Kit.Node(parent, "Buff");
            var (line, fill) = Kit.Box(Root, "Frame", Color.clear, Color.clear, 8);
            _line = line;
            _fill = fill;
            Kit.At(_line.rectTransform, 0, top ? 19 : 0, Size, Size);
            // The mask clips the food fill to the frame's rounded tile. Its graphic is shown only
            // when frames are on.
            _mask = fill.gameObject.AddComponent<Mask>();
            _mask.showMaskGraphic = false;
            // Remaining share of a food, rising from the bottom.
            _left = Kit.Img(fill.rectTransform, "Left", null, new Color(.949f, .439f, .227f, .22f), true).rectTransform;
            _left.anchorMin = Vector2.zero;
            _left.anchorMax = new Vector2(1, 0);
            _left.offsetMin = _left.offsetMax = Vector2.zero;
            _left.gameObject.SetActive(false);
            _icon = Kit.Img(_line.rectTransform, "Icon");
            Kit.At(_icon.rectTransform, 0, 0, Size, Size);
            _icon.preserveAspect = true;
            _pill = Kit.Panel(Root, "Pill", new Color(.078f, .078f, .086f, .86f), 8);
            Kit.At(_pill.rectTransform, 0, _py, Size, 16);
            _pill.enabled = false;
            _time = Kit.Text(_pill.rectTransform, "Time", "", Fonts.Mono, 10.5f, Color.white);
            _time.alignment = TextAlignmentOptions.Center;
            Kit.Fill(_time.rectTransform, 0);
        }

        internal void Set(Sprite icon, float secondsLeft, bool low, bool bad, float left = -1, string text = null)
        {
            if (_icon.sprite != icon) _icon.sprite = icon;
            int secs = secondsLeft < 0 ? -1 : Mathf.CeilToInt(secondsLeft);
            // Minute counts are offset by 100000 so "2m" never collides with a seconds value. Text
            // is rewritten once a minute above 60 s, for example 90 s giving 100002.
            int shown = secs < 0 ? -1 : secs >= 60 ? 100000 + Mathf.CeilToInt(secs / 60f) : secs;
            if (secs < 0 && !string.IsNullOrEmpty(text))
            {
                // -2 marks icon-text mode, so a switch from a countdown always rewrites the pill.
                if (_shown != -2 || _text != text)
                {
                    _shown = -2;
                    _text = text;
                    _time.text = text;
                    _pill.enabled = true;
                    float w = Mathf.Ceil(Kit.W(_time)) + 12;
                    Kit.At(_pill.rectTransform, 24 - w / 2, _py, w, 16);
                }
            }
            else if (shown != _shown)
            {
                _shown = shown;
                // Minutes round up, so 61 s reads "2m".
                _time.text = secs < 0 ? "" : secs >= 60 ? Mathf.CeilToInt(secs / 60f) + "m" : secs + "s";
                _pill.enabled = secs >= 0;
                if (secs >= 0)
                {
                    float w = Mathf.Ceil(Kit.W(_time)) + 12;
                    Kit.At(_pill.rectTransform, 24 - w / 2, _py, w, 16);
                }
            }
            // Times of two minutes or less, including exactly 120 s, turn ember.
            bool warn = secs >= 0 && secs <= 120;
            if (warn != _warn)
            {
                _warn = warn;
                _time.color = warn ? C(_t.ember) : Color.white;
            }
            int pct = left < 0 ? -1 : Mathf.RoundToInt(Mathf.Clamp01(left) * 100);
            if (pct != _leftPct)
            {
                _leftPct = pct;
                // The fill shows only with frames on. A frame toggle resets _leftPct after this
                // check, so the fill catches up on the next call.
                _left.gameObject.SetActive(pct > 0 && _framed == 1);
                if (pct > 0) _left.anchorMax = new Vector2(1, pct / 100f);
            }
            int framed = Cfg.BuffFrames != null && Cfg.BuffFrames.Value ? 1 : 0;
            if (framed != _framed)
            {
                _framed = framed;
                // Resetting _frame forces the border colour to be reapplied after a frame toggle.
                _frame = -1;
                _leftPct = -2;
                bool on = framed == 1;
                _fill.color = on ? C(_t.glass) : Color.clear;
                _mask.showMaskGraphic = on;
                float pad = on ? 6 : 0;
                Kit.At(_icon.rectTransform, pad, pad, Size - 2 * pad, Size - 2 * pad);
            }
            // Frame colour: debuff red, low food ember, food faded ember, else line.
            int frame = bad ? 0 : low ? 1 : left >= 0 ? 2 : 3;
            if (frame != _frame)
            {
                _frame = frame;
                var ember = C(_t.ember);
                _line.color = _framed != 1 ? Color.clear
                    : frame == 2 ? new Color(ember.r, ember.g, ember.b, .55f)
                    : frame == 1 ? ember
                    : frame == 0 ? C(_t.health)
                    : C(_t.line2);
            }
        }
    }
}
