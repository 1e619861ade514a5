/*
 * Builds and runs the character side of the inventory panel: a tabbed page area (character doll,
 * skills, stats, mod slots), a PvP switch that mirrors and flips InventoryGui's own PvP toggle, a
 * key pouch with a popup of twelve key cells, and three mead cells placed under c00's parent.
 * Every cell is an EqSlot that reads its item either from a Humanoid equipment field through a
 * Harmony field reference or from ModSlots by column and row. Drag and drop goes through
 * InventoryGui's own m_dragItem and SetupDragItem, reached by reflection, so items carried from
 * the grid land in these cells and items lifted from them ride the game's drag. The owner calls
 * Tick and TickMeads per frame and Destroy at the end; the constructor stores the newest instance
 * in a static field that UnderPointer reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

/// <summary>
/// UnderPointer sees only the most recently constructed instance, because each construction
/// overwrites _current; _page selects what Tick keeps active (0 doll, 1 skills, 2 stats, 3 mod
/// slots).
/// </summary>
internal sealed class Equipment
{
    /// <summary>
    /// Accessors for the Humanoid's equipment fields, resolved once at type initialisation; an
    /// EqSlot bound to one only reads the current item through get(player).
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Head = F("m_helmetItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Cape = F("m_shoulderItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Chest = F("m_chestItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Legs = F("m_legItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Utility = F("m_utilityItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Trinket = F("m_trinketItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Main = F("m_rightItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Off = F("m_leftItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Ammo = F("m_ammoItem");

    // InventoryGui's own drag, so an item carried onto the panel is the game's drag item
    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
    /// <summary>
    /// Reflection handle on InventoryGui.SetupDragItem, invoked with (item, inventory, amount) to
    /// start a drag of an equipped item, and with a null item and inventory once a carried item has
    /// been placed, ending the game's drag.
    /// </summary>
    private static readonly MethodInfo SetupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");

    /// <summary>
    /// Shared helper so each field reference above is built from the field name alone.
    /// </summary>
    private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> F(string n) => AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>(n);

    /// <summary>
    /// Returns the item in whichever doll slot the mouse is over, or null when there is no panel,
    /// its root is inactive or no slot is hit. Only the doll's _slots are scanned, so pouch and
    /// mead cells never answer here, and the first hit in array order wins.
    /// </summary>
    internal static ItemDrop.ItemData UnderPointer()
    {
        Equipment e = _current;
        if (e == null || e._root == null || !e._root.gameObject.activeInHierarchy) return null;
        foreach (EqSlot s in e._slots)
        {
            ItemDrop.ItemData it = s.UnderPointer();
            if (it != null) return it;
        }
        return null;
    }
    private readonly EqSlot[] _slots;
    /// <summary>
    /// Static so UnderPointer can be called without a reference; each constructor call replaces it.
    /// </summary>
    private static Equipment _current;
    // block power of the gear in hand
    internal float Block;
    // how many mod slots there are; without any the mods page falls back to the character page
    internal static int ModsCount;

    private readonly RectTransform _root;
    private readonly RectTransform _doll;
    private readonly SkillsList _skills;
    // which page of the character panel is shown — a small tab bar above it switches between them
    internal static bool ForceSkills;
    /// <summary>
    /// 0 character doll, 1 skills, 2 stats, 3 mod slots; set by the tab buttons, ForceSkills and
    /// OnMods, and corrected in Tick.
    /// </summary>
    private int _page;
    private Image _tabChar;
    private Image _tabSkills;
    private Image _tabCharI;
    private Image _tabSkillsI;
    private Image _tabStats;
    private Image _tabStatsI;
    private RectTransform _mods;
    private TextMeshProUGUI _tabCharT;
    private TextMeshProUGUI _tabSkillsT;
    private TextMeshProUGUI _tabStatsT;
    private RectTransform _pvp;
    internal bool OnSkills => _page == 1;
    internal bool OnStats => _page == 2;
    /// <summary>
    /// Setting false returns to the character page (0), not to the page that was open before.
    /// </summary>
    internal bool OnMods { get => _page == 3; set => _page = value ? 3 : 0; }
    private bool _onSkills => _page == 1;
    private readonly ThemeData _t;
    private Image _pvpIcon;
    private Image _pvpSw;
    private Image _pvpSwLine;
    private Image _pvpKnob;
    /// <summary>
    /// -1 matches none of the packed states 0 to 3, so the first PaintPvp call redraws.
    /// </summary>
    private int _pvpShown = -1;
    private readonly KeyPouch _pouch;
    private readonly CharacterRender _render;
    private readonly TextMeshProUGUI _name;
    private GameObject _tipPrefab;
    /// <summary>
    /// The equipped item most recently lifted from a game slot into the drag; set by the slot's
    /// left press handler and left as is until the next lift.
    /// </summary>
    internal static ItemDrop.ItemData Lifted;

    /// <summary>
    /// Builds the tab bar: three tabs side by side spanning 0–96, 98–166 and 168–236 over a
    /// one-unit line at y 34, then the PvP switch node, whose colours and knob PaintPvp sets each
    /// tick.
    /// </summary>
    private void Tabs(ThemeData t)
    {
        Kit.At(Kit.Img(_root, "TabLine", null, Theme.C(t.glassLine), true).rectTransform, 0, 34, 240, 1);
        (_tabChar, _tabCharT, _tabCharI) = Tab("Character", "host_helmet_icon", 0, 96, () => _page = 0, t);
        (_tabSkills, _tabSkillsT, _tabSkillsI) = Tab("Skills", "walknut_bw", 98, 68, () => _page = 1, t);
        (_tabStats, _tabStatsT, _tabStatsI) = Tab("Stats", "tab-book", 168, 68, () => _page = 2, t);
        // the PvP toggle: an icon beside a switch with a sliding knob
        RectTransform pw = _pvp = Kit.At(Kit.Node(_root, "PvP"), 187, 50, 53, 34);
        _pvpIcon = Kit.Img(pw, "Icon", Kit.Icon("pvp_off"), Color.white);
        Kit.At(_pvpIcon.rectTransform, 2, 8, 18, 18);
        _pvpIcon.preserveAspect = true;
        (Image bar, Image knobTrack) = Kit.Box(pw, "Switch", Theme.C(t.raised2), Theme.C(t.line2), 7);
        Kit.At(bar.rectTransform, 25, 10, 26, 14);
        _pvpSw = knobTrack;
        _pvpSwLine = bar;
        _pvpKnob = Kit.Img(bar.rectTransform, "Knob", Kit.Circle(), Theme.C(t.dim));
        Kit.At(_pvpKnob.rectTransform, 3, 3, 8, 8);
        // A fully transparent Image gives the whole PvP node a raycast target, so the Button
        // receives clicks anywhere on it and not only on the icon or switch.
        pw.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        pw.gameObject.AddComponent<Button>().onClick.AddListener(() =>
        {
            InventoryGui ig = InventoryGui.instance;
            // Flips the game's own toggle instead of keeping a separate state, and does nothing
            // while the game has it non-interactable; PaintPvp picks the change up on the next
            // tick.
            if (ig != null && ig.m_pvp != null && ig.m_pvp.interactable) ig.m_pvp.isOn = !ig.m_pvp.isOn;
        });
    }

    internal void MovePouch(RectTransform tab, Transform popParent, float popX, float popY) => _pouch.Move(tab, popParent, popX, popY);

    internal void TickPouch(Player p) => _pouch.Tick(p);

    /// <summary>
    /// Anchors and pivot are set to the middle so centre is an offset from the new parent's centre;
    /// after this the node no longer sits under _root.
    /// </summary>
    internal RectTransform MovePvp(Transform to, Vector2 centre)
    {
        _pvp.SetParent(to, false);
        _pvp.anchorMin = _pvp.anchorMax = _pvp.pivot = new Vector2(0.5f, 0.5f);
        _pvp.anchoredPosition = centre;
        return _pvp;
    }

    /// <summary>
    /// Makes one tab: a transparent clickable background, an icon, a label and an accent underline.
    /// Returns (underline, label, icon) so Tick can enable the underline and brighten label and
    /// icon for the active page. Label and underline widths follow the tab: a 68-wide tab gets a
    /// 38-wide label and a 48-wide underline.
    /// </summary>
    private (Image, TextMeshProUGUI, Image) Tab(string label, string icon, float x, float w, Action on, ThemeData t)
    {
        Image bg = Kit.Img(_root, label, null, new Color(0f, 0f, 0f, 0f), true);
        Kit.At(bg.rectTransform, x, 0, w, 34);
        bg.raycastTarget = true;
        // The Character tab's icon is drawn 20 by 14 instead of 16 by 16, so its label starts at
        // 35 instead of 31.
        bool hud = icon == "host_helmet_icon";
        Image img = Kit.Img(bg.rectTransform, "Icon", Kit.Icon(icon), Color.white);
        img.preserveAspect = true;
        Kit.At(img.rectTransform, 8, hud ? 10 : 9, hud ? 20 : 16, hud ? 14 : 16);
        TextMeshProUGUI lab = Kit.Text(bg.rectTransform, "T", label, Fonts.Medium, 13, Theme.C(t.dim));
        lab.alignment = TextAlignmentOptions.MidlineLeft;
        Kit.At(lab.rectTransform, hud ? 35 : 31, 0, w - 30, 34);
        Image glow = Kit.Panel(bg.rectTransform, "On", Theme.C(t.accent), 1f);
        Kit.At(glow.rectTransform, 10, 33, w - 20, 2);
        bg.gameObject.AddComponent<Button>().onClick.AddListener(() => on());
        return (glow, lab, img);
    }

    /// <summary>
    /// Builds the whole panel at once under panel. The doll is offset ExtraPitch (49) below the
    /// root's top, the skills list shares the root, and the slot array is fixed for the instance's
    /// lifetime, so ModSlots.RingsOn and Azu.Drives are read only here.
    /// </summary>
    internal Equipment(RectTransform panel, ThemeData t, GameObject tooltipPrefab)
    {
        _tipPrefab = tooltipPrefab;
        _current = this;
        _t = t;
        // The root sits at (19, 67) in panel, 240 by 420; tabs, doll, skills and the mod page all
        // hang off it.
        _root = Kit.At(Kit.Node(panel, "elrivia-equipment"), 19, 67, 240, 420);
        RectTransform sh = Kit.Node(_root, "Doll");
        _doll = Kit.At(sh, 0, ExtraPitch, 240, 368 + 3);
        _skills = new SkillsList(_root, t);
        Tabs(t);
        // Left column x 0 and right column x 180, four cells each at a 68 pitch (y 0, 68, 136,
        // 204). Null-field slots read ModSlots at (cx, cy), whose row 0 holds Wishbone (0),
        // Wisplight (1) and the two rings (2, 3). The spread picks the bottom row: with rings on,
        // a ring under each column and the 46-wide ammo cell at x 70; otherwise only ammo, at x 0
        // or 97.
        _slots =
        [
            new EqSlot(_doll, "Head", Head, 0, 0, t, tooltipPrefab),
            new EqSlot(_doll, "Cape", Cape, 0, 68, t, tooltipPrefab),
            new EqSlot(_doll, "Chest", Chest, 0, 136, t, tooltipPrefab),
            new EqSlot(_doll, "Legs", Legs, 0, 204, t, tooltipPrefab),

            new EqSlot(_doll, "Trinket", Trinket, 180, 0, t, tooltipPrefab),
            new EqSlot(_doll, "Belt", Utility, 180, 68, t, tooltipPrefab),
            new EqSlot(_doll, "Wishbone", null, 180, 136, t, tooltipPrefab, cx: 0, cy: 0),
            new EqSlot(_doll, "Wisplight", null, 180, 204, t, tooltipPrefab, cx: 1, cy: 0),

            .. (ModSlots.RingsOn
                ? new[]
                {
                    new EqSlot(_doll, "Ring", null, 0, 281, t, tooltipPrefab, cx: 2, cy: 0),
                    new EqSlot(_doll, "Ring", null, 180, 281, t, tooltipPrefab, cx: 3, cy: 0),
                    new EqSlot(_doll, "Ammo", Ammo, 70, 288, t, tooltipPrefab, size: 46),
                }
                : Azu.Drives
                    ? new[] { new EqSlot(_doll, "Ammo", Ammo, 0, 288, t, tooltipPrefab, size: 46) }
                    : new[] { new EqSlot(_doll, "Ammo", Ammo, 97, 288, t, tooltipPrefab, size: 46) }),
        ];
        // The pouch cell takes its x from the same RingsOn and Azu.Drives checks (126, 52 or 192),
        // beside the ammo cell of each layout.
        _pouch = new KeyPouch(_doll, t, tooltipPrefab);
        _render = new CharacterRender(_doll, 64, 0, 112, 230);
        _name = Kit.Text(_doll, "Name", "", Fonts.Norse, 18, Theme.C(t.text));
        _name.alignment = TextAlignmentOptions.Center;
        // Filled by Tick the first time a player is available; sits at y 214 when Es.Drives is
        // set, else 236.
        Kit.At(_name.rectTransform, 40, Es.Drives ? 214 : 236, 160, 24);
    }

    /// <summary>
    /// Mod cells made by EsCell, keyed by row * 16 + col; an entry whose node Unity has destroyed
    /// is rebuilt.
    /// </summary>
    private readonly Dictionary<int, RectTransform> _es = [];
    private readonly List<RectTransform> _extra = [];

    /// <summary>
    /// Extra cells go three beside the belt column, then five per row at a 49 pitch.
    /// ExtraRowsBelow(9) gives (9 - 3 + 4) / 5 = 2 rows, 98 units; 4 gives one row, 49; 3 or fewer
    /// gives 0.
    /// </summary>
    internal const int ExtraPerRow = 5;
    internal const int ExtraBeside = 3;
    internal const float ExtraPitch = 49f;
    internal const float EsPitch = 61f;
    internal const float EsSize = 56f;
    internal const int EsPerRow = 4;
    private readonly List<RectTransform> _modCells = [];

    /// <summary>The doll slot with the given name; null while the doll is hidden.</summary>
    internal RectTransform DollCell(string name)
    {
        if (!_doll.gameObject.activeInHierarchy) return null;
        // Ring appears twice in _slots, so DollCell("Ring") returns the left one at x 0; a name
        // with no slot gives null.
        return _slots.FirstOrDefault(s => s.Name == name)?.Rect;
    }

    // the height the extra cells need below the ones beside the belt column
    internal static float ExtraRowsBelow(int n) => n > ExtraBeside ? (n - ExtraBeside + ExtraPerRow - 1) / ExtraPerRow * ExtraPitch : 0f;

    /// <summary>
    /// Returns the i-th cell of the mod-slots page, or null unless page 3 is selected and the root
    /// active. The container and all cells up to i are created on demand and kept; four per row, so
    /// i 5 lands at column 1, row 1, i.e. x 61, y 8 + 67 = 75.
    /// </summary>
    internal RectTransform ModCell(int i)
    {
        if (_page != 3 || !_root.gameObject.activeInHierarchy) return null;
        if (_mods == null) _mods = Kit.At(Kit.Node(_root, "ModSlots"), 0, ExtraPitch, 240, 368 + 3);
        while (_modCells.Count <= i)
        {
            int k = _modCells.Count;
            _modCells.Add(Kit.At(Kit.Node(_mods, "Mod" + k), (k % 4) * EsPitch, 8 + (k / 4) * 67, EsSize, EsSize));
        }
        return _modCells[i];
    }

    /// <summary>Why a drop into a slot was refused, as told to the player.</summary>
    private static string WhyNot(string slot, ItemDrop.ItemData it)
    {
        // Uses the localised item name so the message reads in the player's language.
        string what = Localization.instance.Localize(it.m_shared.m_name);
        switch (slot)
        {
            case "Key": return ModSlots.IsKey(it)
                ? "That pouch cell is taken"
                : "Only keys go in the key pouch";
            case "Mead": return SpecialRows.Accepts(2, it)
                ? "That mead slot is taken"
                : "Only meads go here";
            case "Main hand" or "Off hand": return $"{what} can't be held there";
            case "Wishbone": return "Only a Wishbone goes here";
            case "Wisplight": return $"Only a Wisplight goes here";
            case "Ring": return "Only a ring goes here";
            default: return $"{what} doesn't go in the {slot.ToLowerInvariant()} slot";
        }
    }
    /// <summary>Whether an item type belongs in a game equipment slot.</summary>
    private static bool Fits(string slot, ItemDrop.ItemData.ItemType k) => slot switch
    {
        "Head" => k == ItemDrop.ItemData.ItemType.Helmet,
        "Cape" => k == ItemDrop.ItemData.ItemType.Shoulder,
        "Chest" => k == ItemDrop.ItemData.ItemType.Chest,
        "Legs" => k == ItemDrop.ItemData.ItemType.Legs,
        "Belt" => k == ItemDrop.ItemData.ItemType.Utility,
        "Main hand" => k is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
            or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Bow
            or ItemDrop.ItemData.ItemType.Tool or ItemDrop.ItemData.ItemType.Torch,
        "Off hand" => k is ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Torch,
        "Trinket" => k == ItemDrop.ItemData.ItemType.Trinket,
        "Ammo" => k == ItemDrop.ItemData.ItemType.Ammo,
        _ => false,
    };

    // what belongs in an empty cell — the game's own icon so the cell still reads as what it is
    private static Sprite Ghost(string slot)
    {
        // Prefab whose icon stands in for an empty cell. Trinket has no entry here and is handled
        // by the scan below; unlisted names such as Mead get no ghost.
        string n = slot switch
        {
            "Head" => "HelmetLeather",
            "Cape" => "CapeDeerHide",
            "Chest" => "ArmorLeatherChest",
            "Legs" => "ArmorLeatherLegs",
            "Belt" => "BeltStrength",
            "Wishbone" => "Wishbone",
            "Wisplight" => "Demister",
            "Ring" => "SilverRing",
            "Main hand" => "SwordBronze",
            "Off hand" => "ShieldWood",
            "Ammo" => "ArrowWood",
            "Key" => "CryptKey",
            _ => null,
        };
        // Returns null while ObjectDB isn't loaded; EqSlot then falls back to its plain icon, and
        // because the ghost is read only in the EqSlot constructor, a slot built that early keeps
        // the plain icon.
        if (ObjectDB.instance == null) return null;
        // there is no single trinket prefab, so borrow the icon of the first trinket the game knows
        if (slot == "Trinket") foreach (GameObject go in ObjectDB.instance.m_items)
                { ItemDrop d = go ? go.GetComponent<ItemDrop>() : null; if (d != null && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket) return d.m_itemData.GetIcon(); }
        // Reached for Trinket only when the scan found no trinket item, and for any slot with no
        // listed prefab.
        if (n == null) return null;
        GameObject p = ObjectDB.instance.GetItemPrefab(n);
        ItemDrop d2 = p != null ? p.GetComponent<ItemDrop>() : null;
        return d2 != null ? d2.m_itemData.GetIcon() : null;
    }

    /// <summary>
    /// Mead cells built by TickMeads outside the doll at ModSlots row cy 4; _meadSize is the cell
    /// size they were built for.
    /// </summary>
    private readonly EqSlot[] _meadSlots = new EqSlot[3];
    private readonly TextMeshProUGUI[] _meadKeys = new TextMeshProUGUI[3];
    private float _meadSize;

    /// <summary>A cell on the doll for a mod's slot: row 0 sits beside the key row, later rows below it.</summary>
    internal RectTransform EsCell(int row, int col)
    {
        if (!_doll.gameObject.activeInHierarchy) return null;
        // row * 16 + col keeps rows apart while col stays within 0–15 (row 2 col 1 is 33). Row 0
        // fills the bottom row: col 0 and 3 as 60-wide cells at x 0 and 180, col 1 and 2 as
        // 46-wide cells at x 70 and 126, the ring layout's ring, ammo and pouch spots. Later rows
        // start at y 348 with a 61 pitch, so row 2 col 1 sits at x 61, y 409; any negative row
        // gives a cell at (98, 238).
        int k = row * 16 + col;
        // A cached cell that Unity has destroyed compares equal to null, so it is recreated
        // instead of returned.
        if (!_es.TryGetValue(k, out RectTransform r) || r == null) _es[k] = r = row < 0
            ? Kit.At(Kit.Node(_doll, "EsAmmo3"), 98, 238, 46, 46)
            : row == 0 ? Kit.At(Kit.Node(_doll, $"Es{k}"), col switch { 0 => 0, 1 => 70, 2 => 126, _ => 180 }, col is 0 or 3 ? 281 : 288, col is 0 or 3 ? 60 : 46, col is 0 or 3 ? 60 : 46)
            : Kit.At(Kit.Node(_doll, $"Es{k}"), col * EsPitch, 348 + (row - 1) * EsPitch, EsSize, EsSize);
        return r;
    }

    /// <summary>A small extra cell: the first ones beside the belt column, the rest in rows below.</summary>
    internal RectTransform ExtraCell(int i)
    {
        // Returns null while the doll is hidden; otherwise creates all cells up to index i and
        // keeps them.
        if (!_doll.gameObject.activeInHierarchy) return null;
        while (_extra.Count <= i)
        {
            // The first three (k 0–2) sit at y 289, x 104, 150 and 196; from k 3 on, n = k - 3
            // fills rows of five from y 338, so k 8 (n 5) starts the second row at x 0, y 387.
            int k = _extra.Count, n = k - ExtraBeside;
            _extra.Add(Kit.At(Kit.Node(_doll, $"Extra{k}"),
                k < ExtraBeside ? 104 + k * 46 : (n % ExtraPerRow) * ExtraPitch,
                k < ExtraBeside ? 289 : 338 + (n / ExtraPerRow) * ExtraPitch, 44, 44));
        }
        return _extra[i];
    }

    private void Label(string text, float x, float y, ThemeData t)
    {
        TextMeshProUGUI lb = Kit.Text(_doll, text, text, Fonts.Mono, 10.5f, Theme.C(t.dim));
        lb.characterSpacing = 8;
        Kit.At(lb.rectTransform, x, y, 200, 16);
    }
    /// <summary>
    /// Adds a label on the left and an empty right-aligned value text at the same y, handing the
    /// value back for the caller to fill.
    /// </summary>
    private static void Stat(Transform parent, string label, float y, ThemeData t, out TextMeshProUGUI value)
    {
        TextMeshProUGUI lb = Kit.Text(parent, label, label, Fonts.Medium, 11.5f, Theme.C(t.mute));
        lb.alignment = TextAlignmentOptions.MidlineLeft;
        Kit.At(lb.rectTransform, 0, y, 44, 17);
        value = Kit.Text(parent, label + "Value", "", Fonts.Medium, 12, Color.white);
        value.alignment = TextAlignmentOptions.MidlineRight;
        Kit.At(value.rectTransform, 40, y, 30, 17);
    }

    /// <summary>
    /// Settles which page is shown, repaints the tabs and PvP switch and updates the pouch; only on
    /// the character page does it tick the render, every doll slot and Block. The page rules run in
    /// order, so a ForceSkills request is applied before the mods-page check.
    /// </summary>
    internal void Tick(Player p)
    {
        // The name is read only while the text is empty, so it is taken from the player once.
        if (p != null && _name != null && _name.text.Length == 0) _name.text = p.GetPlayerName();
        // One-shot request: consumed here, after which the tabs work normally.
        if (ForceSkills) { _page = 1; ForceSkills = false; }
        if (ModsCount == 0 && _page == 3) _page = 0;
        if (_mods != null && _mods.gameObject.activeSelf != (_page == 3)) _mods.gameObject.SetActive(_page == 3);
        // Comparing activeSelf first means SetActive is called only when visibility actually
        // changes.
        if (_doll.gameObject.activeSelf != (_page == 0)) _doll.gameObject.SetActive(_page == 0);
        _skills.Show(_onSkills, p);
        // The active tab shows its underline with a white label and a fully opaque icon; the
        // others get the dim colour and 0.55 icon alpha.
        _tabStats.enabled = _page == 2;
        _tabStatsT.color = _page == 2 ? Color.white : Theme.C(_t.dim);
        _tabStatsI.color = new Color(1, 1, 1, _page == 2 ? 1f : 0.55f);
        _tabChar.enabled = _page == 0;
        _tabCharT.color = _page == 0 ? Color.white : Theme.C(_t.dim);
        _tabCharI.color = new Color(1, 1, 1, _page == 0 ? 1f : 0.55f);
        _tabSkills.enabled = _onSkills;
        _tabSkillsT.color = _onSkills ? Color.white : Theme.C(_t.dim);
        _tabSkillsI.color = new Color(1, 1, 1, _onSkills ? 1f : 0.55f);
        PaintPvp();
        _pouch.Tick(p);
        // Off the character page Tick stops here, so Block keeps its last value.
        if (_page != 0) return;
        _render.Tick(p, InventoryGui.IsVisible());
        foreach (EqSlot s in _slots) s.Tick(p);
        // the off hand's block power when it has any, else the main hand's
        ItemDrop.ItemData g = Off(p) is { } o && o.m_shared.m_blockPower > 0 ? o : Main(p);
        // The Blocking skill factor scales the power, and with nothing in either hand Block is 0;
        // an off-hand item with 0 block power defers to the main hand.
        Block = g?.GetBlockPower(p.GetSkillFactor(Skills.SkillType.Blocking)) ?? 0f;
    }

    /// <summary>
    /// Ticks only the character render, passing false where Tick passes InventoryGui.IsVisible().
    /// </summary>
    internal void Idle()
    {
        _render.Tick(Player.m_localPlayer, false);
    }

    internal void Destroy()
    {
        _render?.Destroy();
        if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
        // The pouch cell, its popup and the PvP toggle may have been moved out from under _root.
        _pouch?.Destroy();
        if (_pvp != null) UnityEngine.Object.Destroy(_pvp.gameObject);
        // Mead cells hang under c00's parent rather than _root, so they are removed separately.
        foreach (EqSlot e in _meadSlots) if (e?.Rect != null) UnityEngine.Object.Destroy(e.Rect.gameObject);
    }

    /// <summary>
    /// Keeps the three mead cells in step with the caller's layout: c00 supplies the parent and
    /// anchors, origin plus InventoryStyle.CellDesign gives each position. Cells are built only
    /// while show is true and c00 exists, hidden while show is false, and rebuilt when size changes
    /// while shown.
    /// </summary>
    internal void TickMeads(Player p, RectTransform c00, Vector2 origin, float size, bool show)
    {
        if (show && _meadSize != size)
        {
            // a new cell size rebuilds the mead cells
            foreach (EqSlot e in _meadSlots) if (e?.Rect != null) UnityEngine.Object.Destroy(e.Rect.gameObject);
            Array.Clear(_meadSlots, 0, _meadSlots.Length);
            _meadSize = size;
        }
        for (int i = 0; i < _meadSlots.Length; i++)
        {
            EqSlot e = _meadSlots[i];
            // A missing cell is created only when it can be shown; while hidden, absent cells are
            // skipped and existing ones deactivated.
            if (e == null || e.Rect == null)
            {
                if (!show || c00 == null) continue;
                e = _meadSlots[i] = new EqSlot(c00.parent, "Mead", null, 0, 0, _t, _tipPrefab, size, cx: i, cy: 4);
                RectTransform r = e.Rect;
                // Copying c00's anchors and pivot puts anchoredPosition in the same frame as c00,
                // so origin plus the design offset lines up with it.
                r.anchorMin = c00.anchorMin; r.anchorMax = c00.anchorMax; r.pivot = c00.pivot;
                TextMeshProUGUI lab = Kit.Text(r, "elrivia-esname", "", Fonts.Mono, 8.5f, new Color(1f, 1f, 1f, 0.5f));
                lab.raycastTarget = false;
                lab.alignment = TextAlignmentOptions.Top;
                lab.textWrappingMode = TextWrappingModes.NoWrap;
                Kit.At(lab.rectTransform, 4, 4, size - 8, 12);
                _meadKeys[i] = lab;
            }
            RectTransform rt = e.Rect;
            if (rt.gameObject.activeSelf != show) rt.gameObject.SetActive(show);
            if (!show) continue;
            // CellDesign gives column i of the mead row (SpecialRows.Start + 2); its y is
            // subtracted, so a larger design y places the cell lower.
            Vector2 d = InventoryStyle.CellDesign(i, SpecialRows.Start + 2);
            Vector2 pos = origin + new Vector2(d.x, -d.y);
            if (rt.anchoredPosition != pos) rt.anchoredPosition = pos;
            e.Tick(p);
            // the cell's key binding on its own corner
            string key = SpecialRows.Keys is { } k ? HudView.Short(k[2, i].Value).Replace(" ", " + ") : "";
            // Row 2 of SpecialRows.Keys is the same row SpecialRows.Accepts(2, …) checks in
            // WhyNot; spaces in the short form become " + ", a missing key table leaves the label
            // empty, and the text is reassigned only on change.
            if (_meadKeys[i].text != key) _meadKeys[i].text = key;
        }
    }

    /// <summary>
    /// One cell on the doll summarising held keys, plus a popup grid of twelve key cells. Pouch
    /// index i maps to ModSlots column i % 4 and row 1 + i / 4, so keys use rows 1 to 3 (i 5 is
    /// column 1, row 2).
    /// </summary>
    private sealed class KeyPouch
    {
        private readonly Image _icon;
        private readonly Image _hint;
        private readonly TextMeshProUGUI _count;
        private readonly RectTransform _slot;
        private readonly RectTransform _pop;
        private readonly TextMeshProUGUI _sub;
        private string _shown;
        private readonly EqSlot[] _cells = new EqSlot[12];

        internal KeyPouch(RectTransform doll, ThemeData t, GameObject tooltipPrefab)
        {
            (Image box, Image border) = Kit.Box(doll, "Keys", Theme.C(t.raised), Theme.C(t.glassLine), 9);
            // x follows the bottom-row layout Equipment picked: 126 with rings, 52 when
            // Azu.Drives, else 192.
            RectTransform slot = _slot = Kit.At(box.rectTransform, ModSlots.RingsOn ? 126 : Azu.Drives ? 52 : 192, 288, 46, 46);
            box.raycastTarget = true;
            _hint = Kit.IconImg(slot, "key", new Color(1f, 1f, 1f, 0.3f), 24);
            Kit.At(_hint.rectTransform, 11, 11, 24, 24);
            _icon = Kit.Img(slot, "Icon", null, Color.white);
            Kit.Fill(_icon.rectTransform, 8);
            _icon.preserveAspect = true;
            _icon.enabled = false;
            _count = Kit.Text(slot, "Count", "", Fonts.Mono, 10.5f, Color.white);
            _count.alignment = TextAlignmentOptions.BottomRight;
            Kit.Fill(_count.rectTransform, 5);
            box.gameObject.AddComponent<Button>().targetGraphic = border;
            // a press that just dropped a key doesn't also open the pouch
            bool justPut = false;
            // Three handlers on the pouch cell: the first stores a carried item, the second takes
            // out the first filled key cell when nothing is carried, the third opens or closes the
            // popup.
            Press.On(box.gameObject, () =>
            {
                justPut = false;
                Player pl = Player.m_localPlayer;
                InventoryGui ig = InventoryGui.instance;
                if (pl == null || ig == null) return;
                ItemDrop.ItemData carried = DragItem(ig);
                if (carried == null) return;
                // the carried item goes into the first free pouch cell that takes it
                bool put = false;
                // Tries cells in index order and stops at the first Put that succeeds; filled
                // cells are skipped, and a Put that fails on an empty cell moves on to the next.
                for (int i = 0; i < 12 && !put; i++)
                    if (ModSlots.At(pl, i % 4, 1 + i / 4) == null) put = ModSlots.Put(pl, carried, i % 4, 1 + i / 4);
                // On success the game's drag is ended; otherwise the message says the pouch is
                // full for a key and refuses anything else. justPut is set either way, so a press
                // made while carrying never toggles the popup.
                if (put) SetupDrag.Invoke(ig, new object[] { null, null, 1 });
                else pl.Message(MessageHud.MessageType.Center, ModSlots.IsKey(carried) ? "The key pouch is full" : "Only keys go in the key pouch", 0, ModSlots.IsKey(carried) ? carried.GetIcon() : Kit.Icon("key"));
                justPut = true;
            }, () =>
            {
                Player pl = Player.m_localPlayer;
                InventoryGui ig = InventoryGui.instance;
                if (pl == null || ig == null || DragItem(ig) != null) return;
                // Takes only the first filled cell in index order: with cells 0 and 4 filled it
                // takes column 0, row 1.
                for (int i = 0; i < 12; i++)
                    if (ModSlots.At(pl, i % 4, 1 + i / 4) != null) { ModSlots.PickUp(pl, i % 4, 1 + i / 4); return; }
            }, () =>
            {
                if (justPut) return;
                _pop.gameObject.SetActive(!_pop.gameObject.activeSelf);
                _pop.SetAsLastSibling();
            });
            // The tooltip text is set once and doesn't follow the pouch's contents.
            UITooltip tip = box.gameObject.AddComponent<UITooltip>();
            tip.m_tooltipPrefab = tooltipPrefab;
            tip.Set("Keys", "Keys don't use backpack space.", null, default);

            // The popup sits on the doll until Move reparents it. 208 by 200 holds the title row,
            // a 4 by 3 grid of 42-wide cells at a 47 pitch from (12, 36) ending at y 172, and the
            // note at y 178.
            Image pop = Kit.Box(doll, "KeyPouch", Theme.C(t.glass), Theme.C(t.line2), 12).Item1;
            _pop = Kit.At(pop.rectTransform, 30, 80, 208, 200);
            pop.raycastTarget = true;
            Kit.At(Kit.Text(_pop, "Title", "Keys", Fonts.Bold, 14, Color.white).rectTransform, 12, 8, 80, 20);
            _sub = Kit.Text(_pop, "Sub", "", Fonts.Mono, 10.5f, Theme.C(t.mute));
            Kit.At(_sub.rectTransform, 56, 10, 110, 16);
            (Image close, Image closeLine) = Kit.Box(_pop, "Close", Theme.C(t.raised), Theme.C(t.glassLine), 6);
            Kit.At(close.rectTransform, 178, 8, 22, 22);
            Kit.At(Kit.IconImg(close.rectTransform, "x", Theme.C(t.dim), 12).rectTransform, 5, 5, 12, 12);
            close.raycastTarget = true;
            Button closeButton = close.gameObject.AddComponent<Button>();
            closeButton.targetGraphic = closeLine;
            closeButton.onClick.AddListener(() => _pop.gameObject.SetActive(false));
            for (int k = 0; k < 12; k++)
                _cells[k] = new EqSlot(_pop, "Key", null, 12 + k % 4 * 47, 36 + k / 4 * 47, t, tooltipPrefab, 42, k % 4, 1 + k / 4);
            Kit.At(Kit.Text(_pop, "Note", "Keys don't use backpack space.", Fonts.Medium, 11, Theme.C(t.mute)).rectTransform, 12, 178, 190, 16);
            _pop.gameObject.SetActive(false);
        }

        /// <summary>
        /// Removes cell and popup directly, since Move may have reparented either away from the
        /// doll.
        /// </summary>
        internal void Destroy()
        {
            if (_slot != null) UnityEngine.Object.Destroy(_slot.gameObject);
            if (_pop != null) UnityEngine.Object.Destroy(_pop.gameObject);
        }

        /// <summary>
        /// Reparents the cell onto a tab at (3, 7) and the popup under popParent. The canvas set-up
        /// runs only while the popup has no Canvas, so repeated moves reuse it; its order is the
        /// root canvas's plus 50, or 650 when popParent has no canvas above it.
        /// </summary>
        internal void Move(RectTransform tab, Transform popParent, float popX, float popY)
        {
            _slot.SetParent(tab, false);
            Kit.At(_slot, 3, 7, 46, 46);
            // on the tab only the key icon and its hint stay visible
            foreach (Image img in _slot.GetComponentsInChildren<Image>(true))
                if (img != _icon && img != _hint) img.color = Color.clear;
            _pop.SetParent(popParent, false);
            Kit.At(_pop, popX, popY, 208, 200);
            if (_pop.GetComponent<Canvas>() == null)
            {
                // its own canvas keeps the pouch above the window it now sits in
                Canvas canvas = _pop.gameObject.AddComponent<Canvas>();
                canvas.overrideSorting = true;
                canvas.sortingOrder = (popParent.GetComponentInParent<Canvas>()?.rootCanvas.sortingOrder ?? 600) + 50;
                _pop.gameObject.AddComponent<GraphicRaycaster>();
                // Partly transparent images on the popup itself and its first child (alpha between
                // 0.3 and 0.96) are raised to 0.96; fully opaque and faint ones are left alone.
                foreach (Image img in _pop.GetComponents<Image>().Concat(_pop.Cast<Transform>().Take(1).SelectMany(child => child.GetComponents<Image>())))
                {
                    Color c = img.color;
                    if (c.a > 0.3f && c.a < 0.96f) img.color = new Color(c.r, c.g, c.b, 0.96f);
                }
            }
        }

        /// <summary>
        /// Popup cells tick only while the popup is open; the summary below is computed on every
        /// call.
        /// </summary>
        internal void Tick(Player p)
        {
            if (_pop.gameObject.activeSelf)
            {
                Canvas canvas = _pop.GetComponent<Canvas>();
                // A canvas whose override sorting has been turned off gets it back at the root
                // canvas's order plus 50.
                if (canvas != null && !canvas.overrideSorting)
                {
                    canvas.overrideSorting = true;
                    canvas.sortingOrder = canvas.rootCanvas.sortingOrder + 50;
                }
                foreach (EqSlot s in _cells) s.Tick(p);
            }
            ItemDrop.ItemData first = null;
            int kinds = 0, total = 0;
            for (int i = 0; i < 12; i++)
            {
                ItemDrop.ItemData it = ModSlots.At(p, i % 4, 1 + i / 4);
                if (it != null)
                {
                    first ??= it;
                    kinds++;
                    total += it.m_stack;
                }
            }
            // kinds counts filled cells and total their stacks; the icon and texts are rewritten
            // only when this signature changes. Cells holding 1 and 2 keys give a count of 3 and
            // the subtitle "2 kinds · 3"; a single key shows its icon with no count.
            string shown = (first != null ? first.m_shared.m_name : "") + kinds + "/" + total;
            if (shown == _shown) return;
            _shown = shown;
            _icon.sprite = first?.GetIcon();
            _icon.enabled = first != null;
            _hint.enabled = first == null;
            _count.text = total > 1 ? total.ToString() : "";
            _sub.text = $"{kinds} kind{(kinds == 1 ? "" : "s")} · {total}";
        }
    }

    /// <summary>
    /// One item cell: reads its item from a Humanoid field when given, else from ModSlots at (cx,
    /// cy), and shows icon, rarity background, stack count, spares, durability and a tooltip,
    /// caching shown values so Tick touches the UI only on change.
    /// </summary>
    private sealed class EqSlot
    {
        /// <summary>
        /// size is the square's side (60 by default, 46 for ammo, 42 in the pouch); above 50 the
        /// larger radius, padding and fonts are used. cx and cy stay -1 for field-backed slots.
        /// </summary>
        internal EqSlot(Transform parent, string name, HarmonyLib.AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> get, float x, float y, ThemeData t, GameObject tooltipPrefab, float size = 60, int cx = -1, int cy = -1)
        {
            _get = get; _t = t; _cx = cx; _cy = cy;
            (Image slot, Image border) = Kit.Box(parent, name, Theme.C(t.raised), Theme.C(t.glassLine), size > 50 ? 10 : 9);
            _rt = Kit.At(slot.rectTransform, x, y, size, size);
            slot.raycastTarget = true;
            // a left press drops the carried item here or lifts the slot's item with InventoryGui's
            // own drag; a right press takes the item off
            Button butt = slot.gameObject.AddComponent<Button>();
            butt.targetGraphic = border;
            butt.transition = Selectable.Transition.ColorTint;
            ColorBlock cb = butt.colors;
            cb.highlightedColor = new Color(1.25f, 1.25f, 1.3f);
            cb.pressedColor = new Color(0.8f, 0.8f, 0.8f);
            butt.colors = cb;
            Press.On(slot.gameObject, () =>
            {
                Player pl = Player.m_localPlayer;
                InventoryGui ig = InventoryGui.instance;
                // Ignored while the inventory isn't open.
                if (pl == null || ig == null || !InventoryGui.IsVisible()) return;
                ItemDrop.ItemData carried = DragItem(ig);
                if (carried != null)
                {
                    // a game slot takes only an item of its own type that is in the player's inventory
                    if ((get == null ? ModSlots.Put(pl, carried, cx, cy) : Fits(name, carried.m_shared.m_itemType) && pl.GetInventory().ContainsItem(carried) && pl.EquipItem(carried, true)))
                        SetupDrag.Invoke(ig, new object[] { null, null, 1 });
                    else pl.Message(MessageHud.MessageType.Center, WhyNot(name, carried), 0, carried.GetIcon());
                    return;
                }
                // With nothing carried, a mod slot hands its item to ModSlots.PickUp, a game slot
                // starts the game's drag of the equipped item only if that item is in the player's
                // inventory, and an empty slot does nothing.
                ItemDrop.ItemData it = get != null ? get(pl) : ModSlots.At(pl, cx, cy);
                if (it == null) return;
                if (get == null) { ModSlots.PickUp(pl, cx, cy); return; }
                if (pl.GetInventory().ContainsItem(it)) { SetupDrag.Invoke(ig, new object[] { it, pl.GetInventory(), it.m_stack }); Lifted = it; }
            }, null, null).Right = () =>
            {
                Player pl = Player.m_localPlayer;
                if (pl == null || !InventoryGui.IsVisible() || DragItem(InventoryGui.instance) != null) return;
                ItemDrop.ItemData w = get != null ? get(pl) : ModSlots.At(pl, cx, cy);
                if (w == null) return;
                // a mod slot's item that isn't worn yet is put on first
                if (get == null && cy == 0 && !ModSlots.Active(cx)) { ModSlots.Wear(pl, cx); return; }
                // Skipped while a drag is in progress; a mod slot's item goes back through
                // ModSlots.Take, a game slot's item is unequipped.
                if (get == null) ModSlots.Take(pl, cx, cy);
                else pl.UnequipItem(w, true);
            };
            // Plain icon used when the slot has no ghost sprite; unlisted names, Ammo and Mead
            // included, get the arrow.
            string key = name switch { "Head" => "helm", "Cape" => "cape", "Chest" => "chest", "Legs" => "legs", "Belt" => "belt", "Trinket" => "rune", "Wishbone" => "wishbone", "Wisplight" => "wisp", "Ring" => "rune", "Key" => "lock", "Main hand" => "sword", "Off hand" => "shield", _ => "arrow" };
            // the cell's faint "belongs here" icon — the game's own item where there is one, else a plain icon
            Sprite ghost = Ghost(name);
            _hint = ghost != null
                ? Kit.Img(slot.rectTransform, "Hint", ghost, new Color(0.55f, 0.55f, 0.6f, 0.3f), false)
                : Kit.IconImg(slot.rectTransform, key, new Color(1f, 1f, 1f, 0.22f), size > 50 ? 28 : 22);
            _hint.preserveAspect = true;
            // A ghost sprite gets an explicit 34 or 26 square, the plain icon keeps the size
            // IconImg gave it; both are then centred in the cell.
            if (ghost != null) _hint.rectTransform.sizeDelta = new Vector2(size > 50 ? 34 : 26, size > 50 ? 34 : 26);
            _hint.rectTransform.anchorMin = _hint.rectTransform.anchorMax = _hint.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            _hint.rectTransform.anchoredPosition = Vector2.zero;
            _name = name;
            // Key and Mead cells never show a hint; Tick keeps this rule when the item changes.
            if (name == "Key" || name == "Mead") _hint.enabled = false;
            _icon = Kit.Img(_rt, "Icon", null, Color.white);
            Kit.Fill(_icon.rectTransform, size > 50 ? 12 : 8);
            _icon.preserveAspect = true;
            _icon.enabled = false;
            _rarity = new RarityBg(_rt, _icon, slot, size > 50 ? 9 : 8);
            _item = null;
            // the durability bar along the cell's bottom edge
            (Image b, _) = Kit.Box(_rt, "Durability", new Color(1, 1, 1, 0.1f), new Color(1, 1, 1, 0.1f), 2);
            // The bar spans the width less 6 on each side, 7 above the bottom: in a 60 cell it is
            // 48 wide at y 53. The fill stretches with its parent and Tick narrows it through
            // anchorMax.x.
            _dur = Kit.At(b.rectTransform, 6, size - 7, size - 12, 3);
            _durFill = Kit.Panel(_dur, "Value", Theme.C(t.accent), 2);
            _durFill.rectTransform.anchorMin = Vector2.zero;
            _durFill.rectTransform.anchorMax = Vector2.one;
            _durFill.rectTransform.offsetMin = _durFill.rectTransform.offsetMax = Vector2.zero;
            _dur.gameObject.SetActive(false);
            _count = Kit.Text(_rt, "Count", "", Fonts.Mono, size > 50 ? 11 : 10, Theme.C(t.text));
            _count.alignment = TextAlignmentOptions.BottomRight;
            Kit.At(_count.rectTransform, 4, size - 20, size - 9, 16);
            // the copies the player carries beyond the worn one, for stackables only
            _spare = Kit.Text(_rt, "Spare", "", Fonts.Mono, size > 50 ? 9.5f : 8.5f, Theme.C(t.mute));
            _spare.alignment = TextAlignmentOptions.TopRight;
            Kit.At(_spare.rectTransform, 4, 3, size - 8, 13);
            // Without a prefab _tip stays null and Tick skips tooltip text; the lambda lets the
            // tooltip read whatever _item holds when shown.
            if (tooltipPrefab != null)
            {
                _tip = slot.gameObject.AddComponent<UITooltip>();
                _tip.m_tooltipPrefab = tooltipPrefab;
                ItemTip.For(_tip, () => _item, -1, false, true, null);
            }
        }
        private readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _get;
        private readonly int _cx;
        private readonly int _cy;
        private TextMeshProUGUI _count;
        private TextMeshProUGUI _spare;
        private readonly Image _icon;
        private readonly Image _durFill;
        private readonly RarityBg _rarity;
        internal string Name => _name;
        internal RectTransform Rect => _rt;
        private readonly RectTransform _dur;
        private readonly Image _hint;
        private readonly string _name;
        private readonly RectTransform _rt;
        private readonly UITooltip _tip;
        private ItemDrop.ItemData _item;
        /// <summary>
        /// -1 means never drawn, so the first Tick writes the count, spare and durability.
        /// </summary>
        private int _shownCount = -1, _shownSpare = -1, _durPct = -1;  // cached per slot

        private readonly ThemeData _t;

        /// <summary>The item this slot shows when the pointer is over it.</summary>
        internal ItemDrop.ItemData UnderPointer()
        {
            // A null camera tests the mouse in overlay screen space; only a filled, active cell
            // reports its item.
            return _item != null && _rt != null && _rt.gameObject.activeInHierarchy
               && RectTransformUtility.RectangleContainsScreenPoint(_rt, Input.mousePosition, null)
                ? _item : null;
        }

        internal void Tick(Player p)
        {
            // The cell hides itself when SlotHost.Other is set and it is a worn-row mod slot (cy
            // 0) or a name in Azu.DollNames, or when Es.Drives is set and it is a hand or ammo
            // slot.
            bool unused = (_get == null && _cy == 0 || Array.IndexOf(Azu.DollNames, _name) >= 0) && SlotHost.Other || Es.Drives && (_name == "Main hand" || _name == "Off hand" || _name == "Ammo");
            if (_rt.gameObject.activeSelf == unused) _rt.gameObject.SetActive(!unused);
            if (unused) return;
            // A new item reference refreshes icon, hint, rarity and tooltip, and resets _durPct to
            // -1 so the durability bar is redrawn.
            ItemDrop.ItemData it = _get != null ? _get(p) : ModSlots.At(p, _cx, _cy);
            if (it != _item)
            {
                _item = it;
                _icon.sprite = it?.GetIcon();
                _icon.enabled = it != null;
                _hint.enabled = it == null && _name != "Key" && _name != "Mead";
                _durPct = -1;
                _rarity.Set(it);
                if (_tip != null) _tip.Set(it == null ? _name : it.m_shared.m_name, it == null ? "Empty" : it.GetTooltip(), null, default);
            }
            // a mod slot's item that isn't worn is shown faded
            float dim = _get == null && _cy == 0 && !ModSlots.Active(_cx) ? 0.35f : 1f;
            if (_icon.color.a != dim) _icon.color = new Color(1, 1, 1, dim);
            // The count shows only for stackable items (max stack above 1), and spares are counted
            // only then. 20 worn arrows with other stacks of 50 and 30 of the same name and
            // quality show 20 and +80.
            int n = it != null && it.m_shared.m_maxStackSize > 1 ? it.m_stack : 0;
            // spares — everything else the player carries of this exact item (same name, same quality)
            int spare = 0;
            if (n > 0) foreach (ItemDrop.ItemData o in p.GetInventory().GetAllItems())
                    if (!ReferenceEquals(o, it) && o.m_shared.m_name == it.m_shared.m_name && o.m_quality == it.m_quality) spare += o.m_stack;
            if (n != _shownCount) { _shownCount = n; _count.text = n > 0 ? n.ToString() : ""; }
            if (spare != _shownSpare) { _shownSpare = spare; _spare.text = spare > 0 ? "+" + spare : ""; }
            // Whole percentage, or -2 when the item has no durability so the bar hides; the
            // divisor is at least 1. 30 of 120 gives 25 and keeps the accent colour; 29 of 120
            // rounds to 24 and turns ember.
            int pct = it != null && it.m_shared.m_useDurability
                ? Mathf.RoundToInt(100 * Mathf.Clamp01(it.m_durability / Mathf.Max(1f, it.GetMaxDurability()))) : -2;
            // Width and colour are written only when the percentage changes.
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

    /// <summary>
    /// Mirrors InventoryGui's PvP toggle onto the custom switch; returns early when the game's
    /// toggle isn't there.
    /// </summary>
    private void PaintPvp()
    {
        InventoryGui ig = InventoryGui.instance;
        if (ig == null || ig.m_pvp == null) return;
        // Packs the two flags into 0–3, on adding 1 and usable adding 2: on but locked is 1.
        int state = (ig.m_pvp.isOn ? 1 : 0) + (ig.m_pvp.interactable ? 2 : 0);
        // redraw only when the toggle's state changes
        if (state == _pvpShown) return;
        _pvpShown = state;
        bool on = ig.m_pvp.isOn;
        _pvpIcon.sprite = Kit.Icon(on ? "pvp_on" : "pvp_off");
        _pvpIcon.color = new Color(1, 1, 1, on ? 1f : 0.7f);
        _pvpSw.color = on ? Theme.C(_t.emberSoft) : Theme.C(_t.raised2);
        _pvpSwLine.color = Theme.C(on ? _t.ember : _t.line2);
        _pvpKnob.color = on ? Theme.C(_t.ember) : Theme.C(_t.dim);
        // the knob slides to the right when on
        Kit.At(_pvpKnob.rectTransform, on ? 14 : 2, 2, 8, 8);
        // faded while the toggle can't be used
        CanvasGroup cg = _pvpIcon.transform.parent.GetComponent<CanvasGroup>() ?? _pvpIcon.transform.parent.gameObject.AddComponent<CanvasGroup>();
        // The CanvasGroup is added on first use and reused after; it fades icon and switch
        // together.
        cg.alpha = ig.m_pvp.interactable ? 1f : 0.45f;
    }

}
