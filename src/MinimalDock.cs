using System;
using System.Collections.Generic;
using Elrivia;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel;

/// <summary>Hotbar / Quickslots / Potionslots, a held-item badge beside the hotbar, and the guardian power - plus the action bars mods add.</summary>
internal sealed class MinimalDock
{
  private const float Top = 820f;
  private const float HotX = 760f;
  private const float HotY = 180f;
  private const float Hot = 52;
  private const float HotGap = 6f;
  /// <summary>
  /// One label per hotbar slot; the hotbar always has eight.
  /// </summary>
  private static readonly string[] Digits = { "1", "2", "3", "4", "5", "6", "7", "8" };
  private static readonly string[] HotSamples =
    { "SwordIron", "ShieldBanded", "Bow", "AxeIron", "PickaxeIron", "Torch", "KnifeFlint", "SpearBronze" };
  private static readonly string[] ToolSamples =
    { "Hammer", "Hoe", "Cultivator", "AxeStone", "PickaxeAntler", "FishingRod", "Torch", "PickaxeBronze" };
  private static readonly string[] FoodSamples = { "CookedMeat", "QueensJam", "CarrotSoup" };
  private static readonly string[] MeadSamples = { "MeadHealthMinor", "MeadStaminaMinor", "MeadPoisonResist" };
  private static readonly string[] ArrowSamples = { "ArrowWood", "ArrowFlint", "ArrowFire" };
  /// <summary>
  /// Shared across docks, so sample items are looked up once per name.
  /// </summary>
  private static readonly Dictionary<string, ItemDrop.ItemData> _samples = new();

  internal readonly RectTransform Root;
  private readonly ThemeData _t;
  private readonly RectTransform _power;
  private readonly RectTransform _pipsRoot;
  private readonly Pip[] _pips = new Pip[3];
  private readonly Vitals _vit;

  internal readonly RectTransform Abilities;
  private readonly Image _powerIcon, _powerCd;
  private readonly float _pipK;
  private const float VitW = 400, VitH = 62;   // the grouped vitals backplate
  private const float VitDown = 102;            // its lowest resting y, with the ring below (the default layout)
  private const float VitUp = 46;               // steped clear for the tool bar
  private const float MiniW = 46, MiniGap = 6, MiniY = 180;

  internal RectTransform VitalBar(int i) => _vit.Bar(i);

  internal static MinimalDock Current;
  /// Every action bar on screen by id, so a skin's callback can watch a bar live without rebuilding it.
  internal static Bar BarOf(string id) => Current != null && Current._bars.TryGetValue(id, out var b) ? b : null;

  /// Where a custom-drawn bar is dropped: the head slot's TOP-LEFT corner in the hotbar coordinate space
  /// (bottom edge y = 30, head column centred at x = 478) - so a stock bar lands where it always did.
  internal static Vector2 MountAt => new(478f, 84f);
  private readonly RectTransform _heldRoot;
  private readonly TextMeshProUGUI _held;

  /// Whether the vitals stand stepped up for the tool bar.
  private bool _up;

  /// Set from outside to show the Alt-only tool bar as if Alt were held.
  internal static bool AltHeld;

  private readonly Dictionary<string, Bar> _bars = new();
  private int _shownHp = -1, _shownMax = -1;
  // What the row to the right of the hotbar measured last, so the power and abilities are re-planted only when it changes.
  private float _afterBars = float.NaN;

  // Droppable slot groups, rebuilt toward each source's live size.
  private readonly Pov.HudCell?[][] _pov = { new Pov.HudCell?[3], new Pov.HudCell?[8], new Pov.HudCell?[3], new Pov.HudCell?[3] };
  /// <summary>
  /// Rows by kind: 0 quick slots, 1 food, 2 ammo, matching the classification in Bars.
  /// </summary>
  private readonly Es.Slot?[][] _es = { new Es.Slot?[8], new Es.Slot?[8], new Es.Slot?[8] };
  /// <summary>
  /// Indexes match the rows of `_pov`: arrows 3, tools 8, food 3, potions 3.
  /// </summary>
  private static readonly string[] PovKinds = { "Arrow", "Tool", "Food", "Potion" };
  private float _esAt;

  // Action bars added as data (BarApi): their stable ids in creation order, and the record each was built from.
  private readonly List<string> _modIds = new();
  private readonly Dictionary<string, Look.ModActionBar> _modBuilt = new();

  private readonly List<Vector2i> _azu = new();
  private readonly string[] _azuKeys = new string[8];
  private float _azuAt;

  internal MinimalDock(Transform root, ThemeData t)
  {
    _t = t;
    Root = Kit.Node(root, "Bottom");
    // One island-wide node - the grouped vitals ride the mount-centred axis.
    Root.anchorMin = Root.anchorMax = Root.pivot = new Vector2(0.5f, 0);
    Root.anchoredPosition = Vector2.zero;

    Root.sizeDelta = new Vector2(1920f, 260f);

    // HP / Stam / Adrenalin + shield / IL / guard - one rounded platform on the mount-centred axis, stepping
    // up for the tool bar.
    _vit = new Vitals(Root, t, HotX, VitDown);
    // And the Food pips - its own group, on the same axis.
    Layout.Options("food-pips",
      PieceOption.Slide("size", "Icon size", 24, 16, 48),
      PieceOption.Switch("time", "Time left as a number", false));
    // The scale is relative to the default size 24. At 36, k = 1.5, giving a 144-wide strip with
    // pips at 0, 48 and 96.
    _pipK = Layout.Opt("food-pips", "size") / 24f;   // icon + track, and the gap and inset keyed to it
    _pipsRoot = Kit.At(Kit.Node(Root, "FoodPips"), HotX, VitDown - PipsUp, 96 * _pipK, 30 * _pipK);
    for (var i = 0; i < 3; i++) _pips[i] = new Pip(_pipsRoot, i * 32 * _pipK, _pipK, Layout.On("food-pips", "time"));

    Layout.Options("held", PieceOption.Switch("show", "Show", false), PieceOption.Slide("text", "Text size", 13, 9, 24));
    _heldRoot = Kit.At(Kit.Node(Root, "Held"), HotX, 78, VitW, 20);
    _held = Kit.Text(_heldRoot, "Name", "", Fonts.Bold, Layout.Opt("held", "text"), Color.white);
    _held.alignment = TextAlignmentOptions.Center;
    Kit.Fill(_held.rectTransform);
    _held.overflowMode = TextOverflowModes.Ellipsis;
    Layout.Apply("held", _heldRoot, always: true);

    _power = Kit.Node(Root, "Power");
    Layout.Options("power", PieceOption.Switch("panel", "Round panel", false));
    if (Layout.On("power", "panel"))                      // round glass panel behind the medallion
    {
      Kit.At(Kit.Img(_power, "Line", Kit.Circle(), Theme.C(t.glassLine)).rectTransform, 14, -5, 44, 44);
      Kit.At(Kit.Img(_power, "Fill", Kit.Circle(), Theme.C(t.glass)).rectTransform, 15, -4, 42, 42);
    }
    _powerIcon = Kit.Img(_power, "Icon", null, Color.white);
    Kit.At(_powerIcon.rectTransform, 19, 0, 34, 34); _powerIcon.preserveAspect = true;
    _powerCd = Kit.Img(_power, "Cooldown", Kit.Circle(), new Color(0, 0, 0, 0.6f));
    Kit.At(_powerCd.rectTransform, 19, 0, 34, 34);
    // Origin 2 is the top for a 360° radial fill, so the shade sweeps counter-clockwise from
    // twelve o'clock.
    _powerCd.type = Image.Type.Filled; _powerCd.fillMethod = Image.FillMethod.Radial360; _powerCd.fillOrigin = 2; _powerCd.fillClockwise = false;
    var pk = Kit.Text(_power, "Key", "F", Fonts.Mono, 10f, new Color(1, 1, 1, 0.72f));
    pk.alignment = TextAlignmentOptions.Center;
    Kit.At(pk.rectTransform, 19, 38, 34, 12);

    Abilities = Kit.Node(Root, "Abilities");   // ability slots, placed beside the guardian power

    Layout.SampleFor("food-pips", on => _sampleFood = on);
    Layout.Apply("food-pips", _pipsRoot);
    Current = this;
  }

  /// Writes the numbers the skin's own gauges show (-1 = not present at all that frame).
  internal void Gauges(List<float> ks, List<Color> tints, List<string> names, List<int> vals) => _vit.Gauges(ks, tints, names, vals);

  internal void Tick(Player p, Inventory inv, bool invOpen)
  {
    _vit.Tick(p, invOpen);
    var foods = p.GetFoods();
    // Sample foods stand in only when nothing is eaten; real food always wins.
    if (_sampleFood && foods.Count == 0) foods = SampleFoods();   // some food, so the mode reads correctly
    // Pips past the eaten count get null and hide themselves.
    for (var i = 0; i < 3; i++) _pips[i].Set(i < foods.Count ? foods[i] : null);

    Bars(p, inv, invOpen);                                        // stock hotbar, Quickslots, Potionslots, action bars
    var atLevel = invOpen && !LayoutMode.On;   // the hotbar shows on the menus, off the level
    // The pips are hidden only while the inventory is open outside layout editing. The active
    // state is touched only on change.
    if (_pipsRoot.gameObject.activeSelf == atLevel) _pipsRoot.gameObject.SetActive(!atLevel);

    var showHeld = Layout.On("held", "show") && !atLevel;
    if (_heldRoot.gameObject.activeSelf != showHeld) _heldRoot.gameObject.SetActive(showHeld);
    if (showHeld)
    {
      // Placeholder pieces hold a weapon's icon without it being in your hands - they never count for the name.
      var weapon = p.GetCurrentWeapon();
      if (weapon != null && weapon.m_dropPrefab == null) weapon = null;     // a placeholder that drops nothing
      // The name is rebuilt only when the held item or its level changes.
      if (weapon != _heldItem || (weapon?.m_quality ?? 0) != _heldQ || _heldFirst)
      {
        _heldItem = weapon; _heldQ = weapon?.m_quality ?? 0; _heldFirst = false;
        _held.text = weapon == null ? ""
          : Localization.instance.Localize(weapon.m_shared.m_name) +
            (weapon.m_quality > 1 ? $"  <size=85%><color=#{ColorUtility.ToHtmlStringRGB(Theme.C(_t.stamina))}>level {weapon.m_quality}</color></size>" : "");
      }
    }

    p.GetGuardianPowerHUD(out var pwr, out var cd);
    if (_power.gameObject.activeSelf != (pwr != null)) _power.gameObject.SetActive(pwr != null);
    if (pwr != null)
    {
      if (_powerIcon.sprite != pwr.m_icon) _powerIcon.sprite = pwr.m_icon;
      // The floor of 1 keeps a zero cooldown from dividing by zero. 300 s left of 1200 fills a
      // quarter.
      _powerCd.fillAmount = cd > 0 ? Mathf.Clamp01(cd / Mathf.Max(1f, pwr.m_cooldown)) : 0f;
    }
  }

  /// Some foods in varying states of burn-down, so the pips can be previewed with none eaten.
  private List<Player.Food> SampleFoods()
  {
    if (_sampleFoods != null) return _sampleFoods;
    _sampleFoods = new List<Player.Food>();
    foreach (var (name, left) in new[] { ("CookedMeat", 0.8f), ("QueensJam", 0.5f), ("CarrotSoup", 0.2f) })
    {
      // Prefabs that cannot be resolved are skipped, so the list can hold fewer than three. It is
      // built once and kept.
      var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData : null;
      if (item != null)
        _sampleFoods.Add(new Player.Food { m_name = name, m_item = item, m_time = item.m_shared.m_foodBurnTime * left });
    }
    return _sampleFoods;
  }

  /// A stand-in item for an empty slot, only while the layout is being edited.
  private static ItemDrop.ItemData Sample(string[] set, int i)
  {
    if (!LayoutMode.On || ObjectDB.instance == null) return null;
    // The double modulo wraps any index, negative ones too: i = −1 with three samples gives 2.
    var name = set[(i % set.Length + set.Length) % set.Length];
    if (!_samples.TryGetValue(name, out var item))
      _samples[name] = item = ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData;
    return item;
  }

  private Bar Ensure(string id, string label, int n, bool held, bool tiles, float slot,
                     bool hideEmpty, bool heldOnly, Func<Bar, Vector2> home)
  {
    _bars.TryGetValue(id, out var b);
    // A replayed skin can destroy our pieces when its root is rebuilt; a gone bar is simply made again.
    if (b != null && b.Count == n && b.Root != null) return b;
    b?.Destroy();
    _bars.Remove(id);
    // A count of zero or less only tears the bar down and returns null, so `home` is never called
    // then. That is why the teardown calls from ModBars can pass null for it.
    if (n <= 0) return null;
    b = new Bar(Root, _t, id, label, n, held, tiles, slot, hideEmpty, heldOnly);
    // `home` runs after construction because it needs the new bar's Size. It runs only on a
    // (re)build, so a bar keeps its first position until its slot count changes.
    var at = home(b);
    b.Home(at.x, at.y);
    _bars[id] = b;
    return b;
  }

  // The stock hotbar, the three side bars, and every mod's own action bars - one fill-and-tick pass.
  private void Bars(Player p, Inventory inv, bool invOpen)
  {
    // The hotbar is centred; the side bars are laid out from its edges.
    var bar = Ensure("hotbar", "Hotbar", 8, false, true, Hot, true, false, b => new Vector2(960 - b.Size.x / 2, HotY));
    for (var i = 0; i < 8; i++)
    {
      bar.Fill(i, inv.GetItemAt(i, 0) ?? Sample(HotSamples, i), Digits[i], invOpen);
      var g = bar.Proxy(i);
      g.X = i; g.Y = 0;
    }
    bar.Tick(false, invOpen);
    // The hotbar is centred on x = 960. A 400-wide bar spans 760 to 1160.
    var left = 960 - bar.Size.x / 2;
    var right = left + bar.Size.x;

    Bar tools;
    float after;
    var alt = AltHeld || ZInput.GetKey(KeyCode.LeftAlt, false) || ZInput.GetKey(KeyCode.RightAlt, false);
    if (Pov.Drives)
    {
      Pov.HideOwnHud();                                             // PoV draws the arrows/tools/food/potions as slot groups
      var n = new int[4];
      // Cleared every tick so a cell that disappeared does not keep its old entry.
      foreach (var kind in _pov) Array.Clear(kind, 0, kind.Length);
      foreach (var c in Pov.HudCells(p))
      {
        var k = Array.IndexOf(PovKinds, c.Kind);
        // Unknown kinds, and indexes past the fixed capacities (3 arrows, 8 tools, 3 food, 3
        // potions), are dropped.
        if (k < 0 || c.Index < 0 || c.Index >= _pov[k].Length) continue;
        _pov[k][c.Index] = c;
        // The slot count is the highest index seen plus one, so gaps stay as empty slots. Cells at
        // 0 and 2 give a bar of 3.
        n[k] = Mathf.Max(n[k], c.Index + 1);
      }
      tools = Ensure("tools", "Tools", n[1], false, false, MiniW, true, false, b => new Vector2(left - 16 - b.Size.x, HotY));
      // Each bar's width plus a 10 gap pushes the next one outward from the hotbar edge.
      var toolW = (tools != null ? tools.Size.x + 10 : 0);
      var arrow = Ensure("pov-arrows", "Arrows (Path of Valheiman)", n[0], false, false, MiniW, true, false, b => new Vector2(left - 16 - toolW - b.Size.x, HotY));
      var food = Ensure("food", "Food slots", n[2], false, false, MiniW, true, false, b => new Vector2(right + 16, HotY));
      var foodW = (food != null ? food.Size.x + 10 : 0);
      var pot = Ensure("meads", "Meads", n[3], false, false, MiniW, true, false, b => new Vector2(right + 16 + foodW, HotY));
      PovFill(arrow, 0, ArrowSamples, invOpen);
      PovFill(tools, 1, ToolSamples, invOpen);
      PovFill(food, 2, FoodSamples, invOpen);
      PovFill(pot, 3, MeadSamples, invOpen);
      // `after` is the x where the guardian power and abilities start, just past the last
      // right-hand bar.
      after = right + 16 + foodW + (pot != null ? pot.Size.x + 6 : 0);
    }
    else if (Es.Drives)
    {
      if (Time.unscaledTime >= _esAt && Hud.instance != null)
      {
        // Rechecked every two seconds, so ExtraSlots bars created later are also hidden. They stay
        // active but invisible and ignore clicks.
        _esAt = Time.unscaledTime + 2f;
        foreach (var name in new[] { "ExtraSlotsQuickSlotsHotBar", "ExtraSlotsAmmoHotBar", "ExtraSlotsFoodHotBar" })
        {
          var o = Hud.instance.m_rootObject.transform.Find(name);
          if (o == null) continue;
          var cg = o.GetComponent<CanvasGroup>() ?? o.gameObject.AddComponent<CanvasGroup>();
          cg.alpha = 0; cg.blocksRaycasts = false;
        }
      }
      var counts = new int[3];
      foreach (var kind in _es) Array.Clear(kind, 0, kind.Length);
      foreach (var s in Es.Slots)
      {
        if (!s.Active) continue;
        var q = Es.Quick(s.Id);
        var f = Es.Food(s.Id);
        var a = Es.Ammo(s.Id);
        // A slot that reports more than one role counts as quick first, then food, then ammo. Kind
        // 0/1/2 here matches the row order of `_es`.
        var kind = q >= 0 ? 0 : f >= 0 ? 1 : a >= 0 ? 2 : -1;
        var i = kind == 0 ? q : kind == 1 ? f : a;
        if (kind < 0 || i >= _es[kind].Length) continue;
        _es[kind][i] = s;
        counts[kind] = Mathf.Max(counts[kind], i + 1);
      }
      tools = Ensure("tools", "Tools", counts[0], false, true, MiniW, true, false, b => new Vector2(left - 16 - b.Size.x, HotY));
      var toolW = (tools != null ? tools.Size.x + 10 : 0);
      var quiver = Ensure("quiver", "Quiver", counts[2], false, false, MiniW, true, false, b => new Vector2(left - 16 - toolW - b.Size.x, HotY));
      var food = Ensure("food", "Food slots", counts[1], false, false, MiniW, false, false, b => new Vector2(right + 16, HotY));
      var foodW = (food != null ? food.Size.x + 10 : 0);
      // Other mods' own bags, the next one along (ExtraSlots stores them; a vanilla inventory has none).
      var bag = ModSlots.For(p);
      var potions = Ensure("meads", "Meads", bag != null ? ModSlots.Meads : 0, false, false, MiniW, false, false, b => new Vector2(right + 16 + foodW, HotY));
      EsFill(tools, 0, ToolSamples, inv, invOpen);
      EsFill(food, 1, FoodSamples, inv, invOpen);
      EsFill(quiver, 2, ArrowSamples, inv, invOpen);
      if (potions != null)
      {
        for (var i = 0; i < potions.Count; i++)
        {
          potions.Fill(i, bag.GetItemAt(i, ModSlots.MeadRow) ?? Sample(MeadSamples, i), Key(2, i), invOpen);
          // Meads from another mod's bag have no stock row, so Y = −1.
          potions.Proxy(i).Y = -1;
        }
        potions.Tick(false, invOpen);
      }
      after = right + 16 + foodW + (potions != null ? potions.Size.x + 6 : 0);
    }
    else
    {
      // Quickslots / Potionslots turn into special rows the moment one is on - their floor row joins
      // the bar, so it follows the row's occupants.
      var special = SpecialRows.On && inv.GetHeight() >= SpecialRows.Start + SpecialRows.Count;
      var startRow = SpecialRows.Start;
      // The alchemy bag's quick slots are used only when special rows are off.
      var azu = !special && Azu.Drives;
      var potionN = special ? RowCount(inv, 2) : azu ? AzuQuickCount(inv) : 0;
      tools = Ensure("tools", "Tools (Alt)", special ? RowCount(inv, 1) : 0, true, true, MiniW, false, true, b => new Vector2(HotX, 122));
      var food = Ensure("food", "Food slots", special ? RowCount(inv, 0) : 0, false, false, MiniW, false, false, b => new Vector2(left - 16 - b.Size.x, HotY));
      var potions = Ensure("meads", "Meads", potionN, false, false, MiniW, false, false, b => new Vector2(right + 16, HotY));
      if (tools != null)
      {
        for (var i = 0; i < tools.Count; i++)
        {
          tools.Fill(i, inv.GetItemAt(i, startRow + 1) ?? Sample(ToolSamples, i), Key(1, i), invOpen);
          var g = tools.Proxy(i);
          g.X = i; g.Y = startRow + 1;
        }
        tools.Tick(alt, invOpen);
      }
      if (food != null)
      {
        for (var i = 0; i < food.Count; i++)
        {
          food.Fill(i, inv.GetItemAt(i, startRow) ?? Sample(FoodSamples, i), Key(0, i), invOpen);
          var g = food.Proxy(i);
          g.X = i; g.Y = startRow;
        }
        food.Tick(false, invOpen);
      }
      if (potions != null)
      {
        for (var i = 0; i < potions.Count; i++)
        {
          var slot = special ? new Vector2i(i, startRow + 2) : _azu[i];
          potions.Fill(i, inv.GetItemAt(slot.x, slot.y) ?? Sample(MeadSamples, i), special ? Key(2, i) : _azuKeys[i], invOpen);
          var g = potions.Proxy(i);
          g.X = slot.x; g.Y = slot.y;
        }
        potions.Tick(false, invOpen);
      }
      after = right + 16 + (potions != null ? potions.Size.x + 6 : 0);
    }

    ModBars(invOpen);

    // _afterBars starts as NaN, and NaN never equals anything. So the first tick always places the
    // power and abilities.
    if (after != _afterBars)
    {
      _afterBars = after;
      Kit.At(_power, after, HotY, 60, 50);
      Kit.At(Abilities, after + 66, HotY, 138, 50);
      Layout.Apply("power", _power);
      if (Epic.On) Layout.Apply("abilities", Abilities);
    }

    // While the tool bar shows, the vitals step up above it, for as long as it is shown.
    var up = !Pov.Drives && tools != null && tools.Visible && (alt || invOpen || !Layout.On("tools", "heldonly"))
          && !LayoutStore.Placed("tools") && !LayoutStore.Placed("vitals");   // a placed piece is never stepped
    // One shift for the bar AND the name with it (the name hangs just beneath, so the groups stay one lockup).
    if (up != _up)
    {
      _up = up;
      // The vitals, the food pips and the held name move together, so they keep their spacing.
      _vit.Home(HotX, up ? VitUp : VitDown);
      Kit.At(_pipsRoot, HotX, (up ? VitUp : VitDown) - PipsUp, 96 * _pipK, 30 * _pipK);   // AND the pips, kept in step
      Layout.Apply("food-pips", _pipsRoot);
      Kit.At(_heldRoot, HotX, (up ? VitUp : VitDown) - 24, VitW, 20);
      Layout.Apply("held", _heldRoot, always: true);
    }
  }

  private void EsFill(Bar bar, int kind, string[] samples, Inventory inv, bool invOpen)
  {
    if (bar == null) return;
    for (var i = 0; i < bar.Count; i++)
    {
      var s = _es[kind][i];
      bar.Avail(i, s.HasValue);                                     // defined in your container, not equipped
      bar.Fill(i, (s.HasValue ? inv.GetItemAt(s.Value.Cell.x, s.Value.Cell.y) : null) ?? Sample(samples, i),
               s.HasValue ? s.Value.Key.Replace(" + ", " ").Replace("+", " ") : "", invOpen);
      var g = bar.Proxy(i);
      // Y = −1 marks a slot with no inventory cell behind it.
      g.X = s.HasValue ? s.Value.Cell.x : 0;  g.Y = s.HasValue ? s.Value.Cell.y : -1;
    }
    bar.Tick(false, invOpen);
  }

  // BarApi: an action bar added as data - built once per definition; a replayed skin that destroys its pieces
  // gets the same bar back.
  internal bool HasModBar(string id) => _bars.ContainsKey(id);

  /// <summary>
  /// Ids are removed walking backwards, so RemoveAt never shifts an entry that has not been checked
  /// yet.
  /// </summary>
  private void ModBars(bool invOpen)
  {
    // Drop what the API stopped naming; the bars that remain STACK UPWARD in creation order.
    for (var i = _modIds.Count - 1; i >= 0; i--)
      if (!Look.ActionBars.Exists(b => b.Id == _modIds[i]))
      {
        Ensure(_modIds[i], "", 0, false, true, 46, false, false, null);   // nothing to build any more; drop its pieces
        _modBuilt.Remove(_modIds[i]);
        _modIds.RemoveAt(i);
      }

    var y = HotY - 150;                                 // the first bar one row above the vitals platform
    foreach (var def in Look.ActionBars)
    {
      // A new record object under an id already built counts as a redefinition, even with the same
      // slot count. It is torn down first, so the Ensure below builds it anew.
      var bottom = y;
      if (_modBuilt.TryGetValue(def.Id, out var built) && !ReferenceEquals(built, def))
        Ensure(def.Id, "", 0, false, true, 46, false, false, null);
      _modBuilt[def.Id] = def;                          // (re)built from the record's current shape just below
      var bar = Ensure(def.Id, def.Label, def.Slots, false, true, 46, false, false, bb => new Vector2(960 - bb.Size.x / 2, bottom - bb.Size.y));
      if (!_modIds.Contains(def.Id)) _modIds.Add(def.Id);
      for (var i = 0; i < bar.Count; i++)
      {
        ItemDrop.ItemData item = null;
        var key = "";
        try
        {
          item = def.Item?.Invoke(i); key = def.Key?.Invoke(i) ?? "";
          bar.Fill(i, item, key, invOpen);
        }
        catch (Exception e)
        {
          Log.Warn($"bar \"{def.Id}\": its callback failed ({e.GetType().Name}: {e.Message}); it is switched off and its slots show empty");
          // With both callbacks null, the `?.Invoke` calls yield null and "" on every later tick.
          // The bar stays up with empty slots and the callback is never retried.
          def.Item = null; def.Key = null;              // off for good; never the hud's problem
          bar.Fill(i, null, "", invOpen);
        }
        var g = bar.Proxy(i);
        g.Y = -1;                                       // a bar is not a stock row
        if (g.Use == null && def.Use != null)
        {
          // The for loop shares one `i` across iterations, so the lambda captures a copy.
          // Otherwise every slot would fire with the final index. Use is set only once per proxy,
          // while it is still null.
          var slot = i;                                 // the row you click is the row that fires
          g.Use = () => { try { def.Use(slot); } catch (Exception e) { Log.Warn($"bar \"{def.Id}\": use failed ({e.Message})"); } };
        }
      }
      bar.Tick(false, invOpen);
      // y grows downward here. With the first bottom at 180 − 150 = 30 and a bar 50 tall, the next
      // bar's bottom sits at 30 − 60 = −30.
      y -= bar.Size.y + 10;                             // the next bar stacks above this one
    }
  }

  private void PovFill(Bar bar, int kind, string[] samples, bool invOpen)
  {
    if (bar == null) return;
    for (var i = 0; i < bar.Count; i++)
    {
      var c = _pov[kind][i];
      bar.Avail(i, c.HasValue && c.Value.Open);
      bar.Fill(i, c?.Item ?? Sample(samples, i), c?.Key ?? "", invOpen);
      var g = bar.Proxy(i);
      g.X = c?.Pos.x ?? 0; g.Y = c != null && c.Value.Open ? c.Value.Pos.y : -1;
    }
    bar.Tick(false, invOpen);
  }

  // How many slots of a special row show: at least its shown count, more up to its last occupied cell.
  private static int RowCount(Inventory inv, int row)
  {
    var shown = SpecialRows.Shown(row);
    var y = SpecialRows.Start + row;
    // Scans from the right edge for the last occupied cell. With 3 shown, width 8 and an item at x
    // = 5, six slots show.
    for (var x = SpecialRows.RowWidth(row) - 1; x >= shown; x--)
      if (inv.GetItemAt(x, y) != null) return x + 1;
    return shown;
  }

  private static string Key(int row, int i)
  {
    // Without key bindings the slots simply carry no key label.
    if (SpecialRows.Keys == null) return "";
    return HudView.Short(SpecialRows.Keys[row, i].Value);
  }

  // The quick slots of the alchemy bag, rescanned every two seconds (at most eight).
  private int AzuQuickCount(Inventory inv)
  {
    if (Time.unscaledTime >= _azuAt)
    {
      _azuAt = Time.unscaledTime + 2f;
      _azu.Clear();
      // The scan stops at eight because `_azuKeys` holds eight labels.
      for (var y = Azu.NormalRows; y < inv.GetHeight() && _azu.Count < 8; y++)
        for (var x = 0; x < inv.GetWidth() && _azu.Count < 8; x++)
        {
          var s = Azu.SlotAt(inv, x, y);
          if (!s.Known || !s.Quick) continue;
          _azuKeys[_azu.Count] = s.Name.Replace(" + ", " ").Replace("+", " ");
          _azu.Add(new Vector2i(x, y));
        }
    }
    // The scan still runs when quick slots are off the hud; only the count returned is zeroed.
    return Azu.QuickOnHud ? _azu.Count : 0;
  }

  internal void Destroy()
  {
    // Only clears the static instance if it still points here, so a newer dock is not unhooked.
    if (Current == this) Current = null;
    if (Root != null) UnityEngine.Object.Destroy(Root.gameObject);
  }

  private ItemDrop.ItemData _heldItem; private int _heldQ;
  private bool _heldFirst = true;   // first tick must register even for a bare-handed hold (0, null)

  // Sample foods for previewing the pips while none are eaten.
  private bool _sampleFood;
  private List<Player.Food> _sampleFoods;

  // The pips tuck in under the vitals only when those sit inside and horizontal.
  private float PipsUp => !Layout.On("vitals", "inside") || Layout.On("vitals", "vertical")
    ? 0 : 30 * _pipK + 4;

  // One food pip: the icon on a track, its left part shrinking and turning orange as the food runs out.
  private sealed class Pip
  {
    private readonly RectTransform _rt;
    private readonly Image _icon, _left;
    private readonly TextMeshProUGUI _time;
    private ItemDrop.ItemData _item;
    private int _secs = -1, _pct = -1;

    internal Pip(Transform parent, float x, float k, bool time)
    {
      _rt = Kit.At(Kit.Node(parent, "Food"), x, 0, 26 * k, 30 * k);
      _icon = Kit.Img(_rt, "Icon", null, Color.white);
      Kit.At(_icon.rectTransform, k, 0, 24 * k, 24 * k); _icon.preserveAspect = true;
      var track = Kit.Panel(_rt, "Track", new Color(0, 0, 0, 0.4f), 1f);
      Kit.At(track.rectTransform, 2 * k, 27 * k, 22 * k, 2 * k);
      _left = Kit.Panel(track.rectTransform, "Left", new Color(0.949f, 0.949f, 0.941f, 0.8f), 1f);
      var lr = _left.rectTransform;
      lr.anchorMin = Vector2.zero;
      lr.anchorMax = new Vector2(1, 1);
      lr.offsetMin = lr.offsetMax = Vector2.zero;
      if (time)                                            // the number replaces the track
      {
        track.gameObject.SetActive(false);
        // The number's font never drops below 7, however small the pips are scaled.
        _time = Kit.Text(_rt, "Time", "", Fonts.Mono, Mathf.Max(7f, 8.5f * k), Color.white);
        _time.alignment = TextAlignmentOptions.Top;
        _time.textWrappingMode = TextWrappingModes.NoWrap;
        Kit.At(_time.rectTransform, -6 * k, 23 * k, 38 * k, 10 * k);
      }
      // Hidden until Set gives it an item.
      _rt.gameObject.SetActive(false);
    }

    internal void Set(Player.Food f)
    {
      var item = f?.m_item;
      if (item != _item)
      {
        _item = item;
        _rt.gameObject.SetActive(item != null);
        if (item != null) _icon.sprite = item.GetIcon();
        // The caches are reset so the new item's time and fill repaint even if the numbers match
        // the old ones.
        _pct = -1; _secs = -1;
      }
      if (item == null) return;

      if (_time != null)
      {
        var secs = Mathf.CeilToInt(f.m_time);
        // The cache key is rounded down to whole minutes past 60 s, so 125 s and 120 s both show
        // "2m" without retexting. Below 60 it counts seconds.
        var shown = secs >= 60 ? secs / 60 * 60 : secs;   // whole minutes once past one
        if (shown != _secs)
        {
          _secs = shown;
          _time.text = secs >= 60 ? $"{secs / 60}m" : $"{secs}s";
        }
      }

      var burn = item.m_shared.m_foodBurnTime;
      // A zero burn time shows a full track instead of dividing by zero.
      var pct = burn > 0 ? Mathf.RoundToInt(100 * Mathf.Clamp01(f.m_time / burn)) : 100;
      if (pct == _pct) return;
      _pct = pct;
      _left.rectTransform.anchorMax = new Vector2(pct / 100f, 1);
      // Below 30 percent both the track and the number turn orange.
      _left.color = pct < 30 ? new Color(0.949f, 0.439f, 0.227f) : new Color(0.949f, 0.949f, 0.941f, 0.8f);
      if (_time != null) _time.color = pct < 30 ? new Color(0.949f, 0.439f, 0.227f) : Color.white;
    }
  }
}
