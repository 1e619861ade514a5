/*
 * Binds by reflection to another plugin's equipment sheet, stat page, tooltip, quick-stack, shield
 * and HUD APIs, and, while its `Equipment.On` reads true, lays that sheet's cells over the cells
 * our inventory already draws. `Hook` patches the sheet's `Tick` so each tick ends in `Lay`, which
 * hides the sheet's frames, scales and centres its cells on the targets handed over by the last
 * `Tidy` call, marks unreachable slots as locked and restyles its pages and settings. Results are
 * cached in static fields: presence once decided, `Drives` once per frame, HUD cells for 0.2
 * seconds, the button restyle every 0.25 seconds. `Tidy` has to supply the cell callbacks before
 * `Lay` does anything, and `Restore` puts back the switches, alphas, status bar and page backing
 * this code changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel {
  /* Path of Valheiman: while its own equipment sheet is what gets shown (`Api.Equipment.On`, read live) the
     sheet's chrome goes hidden and its cells are laid over the ones Elrivia already draws. Its stat page,
     Settings panel and skill board are restyled onto Elrivia's panels. */
  internal static class Pov {
    // ----- the pieces it shows that Elrivia restyles, tiled to fit -----
    private static readonly string[]               Small  = {"Ring0", "Ring1", "Ring2", "Ring3", "Ring4", "Ring5", "Ring6", "Ring7",
                                                             "Ring8", "Ring9", "Earring", "Tome"};
    /// <summary>
    /// These cells go to `Equipment.PovBig(i)` by their index in this array, whether they are shown
    /// or locked.
    /// </summary>
    private static readonly string[]               Big    = {"Trinket2", "Trinket3", "TrinketHand"};
    /// <summary>
    /// `Pouches[p][q]` is laid on `_popCell(p, q)`; `Rows` reads `_popCell(0, 0)` and `_popCell(1,
    /// 0)` to decide whether the ammo and utility rows are open.
    /// </summary>
    private static readonly string[][]             Pouches = {new[] {"Quiver", "Arrow0", "Arrow1", "Arrow2"},
                                                             new[] {"UtilityWisp", "UtilityWishbone", "Utility", "BeltLantern"}};
    /// <summary>
    /// Key cell i is laid on `_pouchCell(i)`, and `_pouchCell(0)` alone decides whether the key row
    /// is open.
    /// </summary>
    private static readonly string[]               Keys   = {"Key0", "Key1", "Key2", "Key3", "Key4", "Key5", "Key6", "Key7"};
    /// <summary>
    /// Each entry names a sheet cell with the column and row passed to `_quick`; for example
    /// Potion0 goes to column 0, row 5, and Tool3 to column 1, row 3.
    /// </summary>
    private static readonly (string c, int col, int qr)[] Quick =
        {("Food0", 0, 0), ("Food1", 0, 1), ("Food2", 0, 2),
         ("Potion0", 0, 5), ("Potion1", 0, 6), ("Potion2", 0, 7),
         ("Tool0", 1, 0), ("Tool1", 1, 1), ("Tool2", 1, 2), ("Tool3", 1, 3),
         ("Tool4", 1, 4), ("Tool5", 1, 5), ("Tool6", 1, 6), ("Tool7", 1, 7)};
    /// <summary>
    /// Scratch corner arrays shared by most layout methods; GetWorldCorners fills them bottom-left,
    /// top-left, top-right, bottom-right, and their contents do not survive a call into another
    /// method that fills them.
    /// </summary>
    private static readonly Vector3[]              _a = new Vector3[4], _b = new Vector3[4];
    /// <summary>
    /// Each sheet piece on the left is laid over the doll cell that `_doll` returns for the name on
    /// the right.
    /// </summary>
    private static readonly (string from, string at)[] DollMap = {
      ("Helmet", "Head"), ("Chest", "Chest"), ("Legs", "Legs"), ("Cape", "Cape"), ("Belt", "Belt"), ("Trinket", "Trinket")};
    /// <summary>
    /// Each name is looked up on the sheet first, then on its parent; only the Graphic on that
    /// transform is disabled, so its children keep drawing.
    /// </summary>
    private static readonly string[]               Chrome = {"Opaque underlay", "Equipment and crafting frame",
                                                             "Equipment and crafting frame/Crafting wood", "Portrait backdrop", "Character", "Extra rows",
                                                             "Extra rows/Crafting wood"};
    /// <summary>
    /// Switches that were on when `Hook` turned them off. An entry leaves this list when the player
    /// changes it (`KeepOn`) or when `Restore` turns them all back on.
    /// </summary>
    private static readonly List<ConfigEntry<bool>> _wasOn = new List<ConfigEntry<bool>>();
    private static readonly Dictionary<RectTransform, bool> _tabOpen = new Dictionary<RectTransform, bool>();
    /// <summary>
    /// Field names on the sheet object; each active button found there is laid on the spot named
    /// beside it or, with no spot named, hidden by `Over`.
    /// </summary>
    private static readonly (string field, string find)[] Buttons = {
      ("foldTab", null), ("settingsButton", null), ("hudEditButton", null),
      ("ammoButton", null), ("utilityButton", null), ("keysButton", null)};
    // the PoV save's own switches (`CustomItemTooltip`, `CraftByCategory`): off for as long as its sheet is ours
    private static BepInEx.Configuration.ConfigFile _povFile;
    /// <summary>
    /// Set while `KeepOn` writes the switches, so the change events those writes raise do not run
    /// it again.
    /// </summary>
    private static bool _keeping;

    /// <summary>
    /// Sets a switch without saving its file: SaveOnConfigSet is off only around the assignment and
    /// then put back to whatever it was.
    /// </summary>
    private static void Quiet(ConfigEntry<bool> e, bool value) {
      var file = e.ConfigFile;
      bool was = file.SaveOnConfigSet;
      file.SaveOnConfigSet = false;
      e.Value = value;
      file.SaveOnConfigSet = was;
    }

    // Whenever its file is saved, the switches Elrivia turned off are written as they were, then set off again;
    // one the player changes himself is let go. `Restore` puts them back on once the sheet is gone.
    private static void KeepOn(object sender, SettingChangedEventArgs a) {
      // With no watched file there is nothing to keep, and a call made while `_keeping` is set
      // comes from the writes below.
      if (_keeping || _povFile == null) return;
      // Example: if the player sets CraftByCategory himself, it leaves `_wasOn` here, so the save
      // below writes his value and `Restore` will not touch it.
      _wasOn.RemoveAll(e => e == a.ChangedSetting);
      // Nothing is written when no switch is still kept, or when the file doesn't save on set and
      // so has not just been written.
      if (_wasOn.Count == 0 || !_povFile.SaveOnConfigSet) return;
      _keeping = true;
      try {
        // The file is saved with the kept switches on, as they were before `Hook`; they go back
        // off right after, so the live values seen by the other plugin stay off.
        foreach (var e in _wasOn) Quiet(e, true);
        _povFile.Save();
        foreach (var e in _wasOn) Quiet(e, false);
      } catch (Exception ex) {
        // A failed save only logs; `finally` still clears the guard so later changes are watched
        // again.
        Log.Warn("PoV settings: " + ex.Message);
      } finally {
        _keeping = false;
      }
    }
    /// <summary>
    /// `NormalRows` cache: the last value and the frame it was worked out in; 4 is also what it
    /// gives with no local player.
    /// </summary>
    private static int    _rows = 4, _rowsFrame = -1;
    /// <summary>
    /// Frame in which `_drives` was last read; -1 forces the first read.
    /// </summary>
    private static int    _frame = -1;
    /// <summary>
    /// Cells that `Over` has already given the rounded face, so the sprite is set only once per
    /// cell.
    /// </summary>
    private static readonly HashSet<RectTransform> _styled = new HashSet<RectTransform>();

    internal const string Guid = "treextr.pathofvalheiman";
    /// <summary>
    /// Null until decided; once false it stays false, so every API entry point below gives up for
    /// the rest of the session.
    /// </summary>
    private static bool? _present;
    /// <summary>
    /// Properties of its equipment API type: whether its sheet is shown, and the list of its cells.
    /// </summary>
    private static PropertyInfo _on, _cells;
    /// <summary>
    /// GridPosition(Player, string): the inventory grid slot a cell id maps to; null when absent or
    /// after it throws in `NormalRows`.
    /// </summary>
    private static MethodInfo _gridPos;
    private static PropertyInfo _cellId;
    /// <summary>
    /// `Equipment.On` as read in frame `_frame`.
    /// </summary>
    private static bool _drives;
    /// <summary>
    /// The sheet's transform, found once by `Tidy` beside the crafting panel and cleared when `Lay`
    /// fails.
    /// </summary>
    private static Transform _sheet;
    /// <summary>
    /// Callbacks handed over by `Tidy`; each returns our cell for a key or index, or null when we
    /// have none, which hides the sheet's cell.
    /// </summary>
    private static Func<string, RectTransform> _doll;
    private static Func<int, RectTransform> _extra;
    private static Func<int, int, RectTransform> _quick;
    private static Func<int, int, RectTransform> _popCell;
    private static Func<int, RectTransform> _pouchCell;
    private static Func<string, RectTransform> _spot;
    private static Func<bool, RectTransform> _purse;
    private static PropertyInfo _ammoRow, _utilRow, _keyRow;
    /// <summary>
    /// Its trash plate component, found once by `TrashPlate`; `_act` is the field holding its trash
    /// action.
    /// </summary>
    private static Component _plate;
    private static FieldInfo _act;
    /// <summary>
    /// How many small slots the previous `Lay` used, so slots no longer used can have their lock
    /// taken off.
    /// </summary>
    private static int _lockedSeen;

    /// <summary>
    /// Small slots used by the last `Lay`, locked ones included.
    /// </summary>
    internal static int SmallCount { get; private set; }

    /// <summary>
    /// Only whether the plugin is registered; unlike `Present` it neither checks the API nor
    /// caches.
    /// </summary>
    internal static bool Installed => Chainloader.PluginInfos.ContainsKey(Guid);
    private static bool Present {
      get {
        // The answer is cached only once it is final, so a plugin that loads late is still found.
        if (_present.HasValue) return _present.Value;
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info)) {
          // A miss before `Epic.Started` is not cached and the lookup runs again on the next read.
          if (Epic.Started) _present = false;                  // once the game has started it won't turn up
          return false;
        }
        // Registered but with no instance yet: not cached, asked again next time.
        if (info.Instance == null) return false;
        var t = info.Instance.GetType().Assembly.GetType("Valheiman.Api.Equipment");
        _on      = t != null ? AccessTools.Property(t, "On") : null;
        _cells   = t != null ? AccessTools.Property(t, "Cells") : null;
        _gridPos = t != null ? AccessTools.Method(t, "GridPosition", new[] {typeof(Player), typeof(string)}) : null;
        // Presence rests on `On` alone; `Cells` and `GridPosition` may still be null, and their
        // callers check them.
        _present = _on != null;
        Log.Info("Path of Valheiman found: API " + (_on != null && _gridPos != null ? "bound" : "missing (Elrivia keeps its rows)"));
        return _present.Value;
      }
    }
    internal static bool Drives {
      get {
        if (!Present) return false;
        // Read at most once per frame; every other read in the same frame reuses `_drives`.
        if (_frame == Time.frameCount) return _drives;
        try { _drives = (bool)_on.GetValue(null); }
        catch (Exception e) { Log.Warn("PoV Equipment.On: " + e.Message); _drives = false; _present = false; }
        // Also stamped after a failure, so the rest of the frame sees false without calling again;
        // `_present = false` above ends it for good.
        _frame = Time.frameCount;
        return _drives;
      }
    }
    /// <summary>
    /// One cell of its quick HUD. Pos is (-1, -1) when GridPosition is missing or throws; Open is
    /// true when the API has no IsOpen method.
    /// </summary>
    internal struct HudCell { internal Vector2i Pos; internal string Kind; internal int Index; internal ItemDrop.ItemData Item; internal string Key; internal bool Open; }
    /// <summary>
    /// Shared result list of `HudCells`, refilled in place.
    /// </summary>
    private static readonly List<HudCell> _hud = new List<HudCell>();
    private static readonly Vector3[] _lc = new Vector3[4];
    /// <summary>
    /// The same list is returned to every caller and refilled at most every 0.2 seconds for the
    /// same player, so a caller must not keep it or change it.
    /// </summary>
    internal static List<HudCell> HudCells(Player p) {
      if (p == _hudFor && Time.unscaledTime < _hudUntil) return _hud;
      // Stamped before the checks, so a null player or an inactive sheet also yields an empty list
      // that is kept for 0.2 seconds.
      _hudFor = p; _hudUntil = Time.unscaledTime + 0.2f;
      _hud.Clear();
      if (p == null || !Drives || _cells == null) return _hud;
      try {
        // Bound once; a method that is missing stays null and its field falls back: no item, an
        // empty key and an open cell.
        if (!_hudBound) {
          _hudBound = true;
          var t = _on.DeclaringType;
          _itemIn = AccessTools.Method(t, "ItemIn");
          _isOpen = AccessTools.Method(t, "IsOpen");
          _keyLabel = AccessTools.Method(t, "KeyLabel");
        }
        foreach (var c in (IEnumerable)_cells.GetValue(null)) {
          // Property getters are read off the first cell's type and reused for every later cell.
          if (_cellId == null) _cellId = AccessTools.Property(c.GetType(), "Id");
          if (_cellKind == null) { _cellKind = AccessTools.Property(c.GetType(), "Kind"); _cellIndex = AccessTools.Property(c.GetType(), "Index"); }
          string kind = _cellKind.GetValue(c).ToString();
          // Only food, potion, tool and arrow cells make up its quick HUD; other kinds are
          // skipped.
          if (kind != "Food" && kind != "Potion" && kind != "Tool" && kind != "Arrow") continue;
          string id = (string)_cellId.GetValue(c);
          var pos = new Vector2i(-1, -1);
          // A failing GridPosition call leaves this cell at (-1, -1) without dropping the rest.
          try { if (_gridPos != null) pos = (Vector2i)_gridPos.Invoke(null, new object[] {p, id}); } catch {}
          _hud.Add(new HudCell {
            Pos = pos, Kind = kind, Index = (int)_cellIndex.GetValue(c), Item = _itemIn?.Invoke(null, new object[] {p, id}) as ItemDrop.ItemData,
            // its key word without the "L-", and its " + " joins as plain spaces
            Key = (_keyLabel?.Invoke(null, new object[] {id}) as string ?? "").Replace("L-", "").Replace(" + ", " "),
            Open = _isOpen == null || (bool)_isOpen.Invoke(null, new object[] {p, id})});
        }
      } catch (Exception e) { Log.Warn("PoV HUD cells: " + (e.InnerException ?? e).Message); _hud.Clear(); }
      // After any failure above the list was cleared, so callers get nothing rather than a
      // half-filled list.
      return _hud;
    }
    /// <summary>
    /// The save handler is dropped before the switches go back on, so those assignments do not run
    /// `KeepOn`.
    /// </summary>
    internal static void Restore() {
      if (_povFile != null) { _povFile.SettingChanged -= KeepOn; _povFile = null; }
      // The asked flags are reset so `ShieldBar` and the quick-stack binding run again the next
      // time they are called.
      Look.RemoveStatusBar("pov-shield"); _shieldAsked = false; _qsAsked = false;
      foreach (var e in _wasOn) Quiet(e, true);
      _wasOn.Clear();
      // The HUD pieces hidden through these groups are set fully visible again.
      if (_levelCg != null) _levelCg.alpha = 1f;
      if (_stripCg != null) _stripCg.alpha = 1f;
      if (_hudOwn != null) { _hudOwn.alpha = 1f; _hudOwn.blocksRaycasts = true; }
      // Unity compares a destroyed object equal to null, so `Pages` can build a new backing later.
      if (_pageBack != null) UnityEngine.Object.Destroy(_pageBack.gameObject);
    }

    /// <summary>
    /// Does nothing unless the plugin's instance exists.
    /// </summary>
    internal static void Hook(Harmony h) {
      // Without its `Tick` method nothing is patched, and the two switches below are left as they
      // are.
      if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null) return;
      var sheet = info.Instance.GetType().Assembly.GetType("PassiveTree.Gear.Sheet");
      var tick  = AccessTools.Method(sheet, "Tick");
      if (tick == null) {
        Log.Info("Path of Valheiman: its equipment sheet is not where 6.0.11 had it; its own window stays");
        return;
      }
      // Postfix: each sheet tick ends in `AfterTick`, so `Lay` writes its positions after the
      // sheet's own.
      h.Patch(tick, postfix: new HarmonyMethod(typeof(Pov), nameof(AfterTick)));
      // Its skill-board panel is pulled onto Elrivia's panel: shown with the sheet, placed by `GemsFit`.
      var board = info.Instance.GetType().Assembly.GetType("PassiveTree.Gems.GemBoardPanel");
      var show = board == null ? null : AccessTools.Method(board, "Show");
      var fit = board == null ? null : AccessTools.Method(board, "Fit");
      // Both prefixes are needed, so the board is patched only when Show and Fit are both found.
      if (show != null && fit != null) {
        h.Patch(show,
          prefix: new HarmonyMethod(typeof(Pov), nameof(GemsShow)));
        h.Patch(fit,
          prefix: new HarmonyMethod(typeof(Pov), nameof(GemsFit)));
      }
      // Two of its own switches are turned off for as long as our bars are shown.
      foreach (var field in new[] {"CustomItemTooltip", "CraftByCategory"}) {
        // Read from a static field of the plugin's type; only switches that are on are turned off
        // and remembered, so `Restore` never turns on one that was off.
        var cfg = AccessTools.Field(info.Instance.GetType(), field)?.GetValue(null) as ConfigEntry<bool>;
        if (cfg != null && cfg.Value) { Quiet(cfg, false); _wasOn.Add(cfg); }
      }
      // their file is watched so a save doesn't keep them off for good (see KeepOn)
      if (_wasOn.Count > 0) {
        // Both switches come from the same plugin, so the file of the first stands for both.
        _povFile = _wasOn[0].ConfigFile;
        _povFile.SettingChanged += KeepOn;
      }
    }
    /// <summary>
    /// False when its sheet isn't ours, when the SkillFreeze type or its Frozen property is
    /// missing, or when the read throws.
    /// </summary>
    internal static bool SkillsFrozen {
      get {
        if (!Drives) return false;
        // Looked up once; a missing type or property leaves `_frozen` null for good.
        if (!_frozenAsked) { _frozenAsked = true; _frozen = AccessTools.Property(_on.DeclaringType.Assembly.GetType("Valheiman.Api.SkillFreeze"), "Frozen"); }
        try { return _frozen != null && (bool)_frozen.GetValue(null); } catch { return false; }
      }
    }
    private static PropertyInfo _frozen;
    private static bool _frozenAsked;

    /// <summary>
    /// Our panel the skill board is laid on; while null, `GemsShow`, `GemsFit` and the board work
    /// in `Lead` do nothing.
    /// </summary>
    internal static RectTransform Gems;
    // The skill-board panel is shown and placed on Elrivia's own panel whenever it asks to be shown.
    private static void GemsShow(ref bool on) { if (Gems != null) on = true; }
    /// <summary>
    /// Gives its board the size and top-left position of Elrivia's Gems panel, in the sheet's units.
    /// </summary>
    private static void GemsFit(ref Vector2 pos, ref Vector2 sz) {
      // Both are needed to turn our panel's corners into the sheet's units; otherwise the board's
      // own position and size stand.
      if (Gems == null || _sheet == null) return;
      Gems.GetWorldCorners(_a); var sp = (RectTransform)_sheet;
      // `_a[1]` is our panel's top-left corner and `_a[3]` its bottom-right, both brought into the
      // sheet's local space.
      var a = sp.InverseTransformPoint(_a[1]);
      var b = sp.InverseTransformPoint(_a[3]);
      // InverseTransformPoint is in the sheet's own units; the position runs from its top-left corner
      pos = new Vector2(a.x - sp.rect.xMin, a.y - sp.rect.yMax);
      // Abs keeps the size positive whichever way the sheet's axes run.
      sz = new Vector2(Mathf.Abs(b.x - a.x), Mathf.Abs(a.y - b.y));
    }
    /// <summary>
    /// The sheet object from the last `Tick`, read by name for its StatsSheet, Board and button
    /// fields.
    /// </summary>
    private static object _sheetObj;

    /// <summary>
    /// `CraftingStyle.RepairHome` runs after `Lay` on each tick.
    /// </summary>
    private static void AfterTick(object __instance) { _sheetObj = __instance; Lay(); CraftingStyle.RepairHome(); }

    // --- our own item lines -------------------------------------------------------------------------
    // Path of Valheiman's added tooltip rows come through its API (`Api.Tooltip`, `Describe`/`Implicits`).
    private static bool   _tipBound;
    /// <summary>
    /// Its Describe and Implicits methods; both are nulled after the first failure.
    /// </summary>
    private static MethodInfo _describe, _implicits;
    /// <summary>
    /// Adds lines in this order: implicit rows, rows from Describe's second argument, then each
    /// non-blank body line; only body lines already in `into` are skipped.
    /// </summary>
    internal static void TipLines(ItemDrop.ItemData item, List<string> into) {
      if (item == null || into == null || !Present) return;
      try {
        if (!_tipBound) {
          _tipBound = true;
          // Bound once; a missing Tooltip type leaves both methods null and no rows are added.
          var t = Chainloader.PluginInfos[Guid].Instance.GetType().Assembly.GetType("Valheiman.Api.Tooltip");
          _describe = t != null ? AccessTools.Method(t, "Describe") : null;
          _implicits = t != null ? AccessTools.Method(t, "Implicits") : null;
        }
        var imp = _implicits?.Invoke(null, new object[] {item}) as IEnumerable;
        if (imp != null) foreach (var r in imp) Row(r, into);
        if (_describe == null) return;
        // Describe's second argument is read back from `args[1]` after the call, so it carries a
        // second result.
        var args = new object[] {item, null};
        var body = _describe.Invoke(null, args) as string;
        if (args[1] is IEnumerable es) foreach (var r in es) Row(r, into);
        // Each body line is trimmed before the duplicate check and before it is added.
        if (!string.IsNullOrWhiteSpace(body))
          foreach (var l in body.Split('\n'))
            if (l.Trim().Length > 0 && !into.Contains(l.Trim())) into.Add(l.Trim());
      } catch (Exception e) {
        Log.Warn("PoV tooltip rows: " + e.Message);
        _implicits = null;          // an API that changed fails once and then stops asking
        _describe = null;
      }
    }
    /// <summary>
    /// Formats one row object read by property name: Name, Effect, Tint and EmptySocket.
    /// </summary>
    private static void Row(object r, List<string> into) {
      var tv = HarmonyLib.Traverse.Create(r);
      var name   = tv.Property("Name").GetValue<string>();
      var effect = tv.Property("Effect").GetValue<string>();
      var tint   = tv.Property("Tint").GetValue<Color>();
      bool empty = tv.Property("EmptySocket").GetValue<bool>();
      // A tint with zero alpha is drawn white, so a row without a colour stays readable.
      string n   = string.IsNullOrEmpty(name) ? "" : "<color=#" + ColorUtility.ToHtmlStringRGB(tint.a > 0 ? tint : Color.white) + ">" + name + "</color>";
      // Examples: name Ruby with effect "+5 fire" gives the coloured name, then ": +5 fire"; an
      // empty socket with no name gives "Empty socket"; no name and no effect give nothing.
      string line = empty ? (n.Length > 0 ? n : "Empty socket")
                  : n.Length > 0 && !string.IsNullOrEmpty(effect) ? n + ": " + effect : n + effect;
      if (line.Length > 0) into.Add(line);
    }

    // --- PoV's own surfaces that Elrivia themes through its panels -----------------------------------
    private static readonly Regex Tags = new Regex("</?(link|u|b|i|size|color|sprite|font|material|mark|nobr)[^>]*>");
    /// <summary>
    /// Kind 0 is a label and value, 1 a heading, 2 a note for the row before it.
    /// </summary>
    internal struct StatRow { internal int Kind; internal string Label, Value; }
    /// <summary>
    /// Shared rows returned by `StatRows` and refilled on each call.
    /// </summary>
    private static readonly List<StatRow> _stat = new List<StatRow>();
    /// <summary>
    /// Scratch list of texts, refilled by GetComponentsInChildren at each use.
    /// </summary>
    private static readonly List<TMP_Text> _tx = new List<TMP_Text>();
    /// <summary>
    /// Removes the listed rich-text tags and trims; a null text gives an empty string.
    /// </summary>
    private static string Plain(TMP_Text t) { return t == null ? "" : Tags.Replace(t.text ?? "", "").Trim(); }
    // The stat page, read off the finished page: header, the vitals/defences/resistances grids and the list.
    internal static List<StatRow> StatRows() {
      // Cleared first, so even a null return leaves the shared list empty.
      _stat.Clear();
      // Null means there is no page to read, as distinct from a page with no rows.
      if (!Drives || _sheet == null) return null;
      var page = _sheet.Find("Character stats");
      if (page == null) return null;
      // its page is shown and ticked so its rows are filled in, then kept invisible
      var statsSheet = _sheetObj == null ? null : AccessTools.Property(_sheetObj.GetType(), "StatsSheet")?.GetValue(_sheetObj);
      if (statsSheet == null) return null;
      // Shown only when inactive, then ticked with the local player on every call so its values
      // are current before being read.
      if (!page.gameObject.activeSelf) AccessTools.Method(statsSheet.GetType(), "Show")?.Invoke(statsSheet, new object[] {true});
      AccessTools.Method(statsSheet.GetType(), "Tick")?.Invoke(statsSheet, new object[] {Player.m_localPlayer});
      // At alpha 0 the page stays active and keeps updating but is neither seen nor clickable;
      // `StatsOff` later looks for exactly this alpha.
      var cg = page.GetComponent<CanvasGroup>() ?? page.gameObject.AddComponent<CanvasGroup>();
      if (cg.alpha != 0f) { cg.alpha = 0f; cg.blocksRaycasts = false; }
      try {
        var header = page.Find("Header");
        if (header != null) {
          string name = "";
          var sub = new List<string>();
          foreach (Transform t in header) {
            // The name is the "Text" child at sibling index 1; other Text children are left out.
            if (t.name == "Text" && t.GetSiblingIndex() == 1) name = Plain(t.GetComponent<TMP_Text>());
            else if (t.name.StartsWith("Attribute")) {
              t.GetComponentsInChildren(false, _tx);
              // The first text holds the value and the second the label, so they are joined as
              // label, a space, then value.
              if (_tx.Count >= 2) sub.Add(Plain(_tx[1]) + " " + Plain(_tx[0]));
            }
          }
          if (name.Length > 0) _stat.Add(new StatRow {Kind = 1, Label = name});
          foreach (var s in sub) {
            // The space put in above guarantees a cut; example: "Strength 12" gives label
            // "Strength" and value "12".
            int cut = s.LastIndexOf(' ');
            _stat.Add(new StatRow {Label = s.Substring(0, cut), Value = s.Substring(cut + 1)});
          }
        }
        foreach (var grid in new[] {"Vitals", "Defences", "Resistances"}) {
          var g = page.Find(grid); if (g == null) continue;
          // The resistances grid is the only one that gets a heading row before its cells.
          if (grid == "Resistances") _stat.Add(new StatRow {Kind = 1, Label = "Resistances"});
          foreach (Transform c in g) {
            if (!c.gameObject.activeSelf) continue;
            c.GetComponentsInChildren(false, _tx);
            if (_tx.Count < 2) continue;
            // A third text is a note: added to the value for resistances, its own Kind 2 row after
            // the value for the other grids.
            string note = _tx.Count > 2 ? Plain(_tx[2]) : "";
            if (grid == "Resistances") _stat.Add(new StatRow {Label = Plain(_tx[1]), Value = Plain(_tx[0]) + (note.Length > 0 ? " " + note : "")});
            else { _stat.Add(new StatRow {Label = Plain(_tx[1]), Value = Plain(_tx[0])});
                   if (note.Length > 0) _stat.Add(new StatRow {Kind = 2, Label = note}); }
          }
        }
        var body = page.Find("List/Viewport/Content");
        // Each active list row uses its first two active text cells; a row with one text becomes a
        // heading.
        if (body != null) foreach (Transform r in body) {
            if (!r.gameObject.activeSelf) continue;
            TMP_Text a = null, b = null;
            foreach (Transform cell in r) {
              var t = cell.GetComponent<TMP_Text>();
              if (t != null && cell.gameObject.activeSelf) { if (a == null) a = t; else if (b == null) b = t; }
            }
            if (a == null) continue;
            _stat.Add(b != null ? new StatRow {Label = Plain(a), Value = Plain(b)} : new StatRow {Kind = 1, Label = Plain(a)});
          }
      } catch (Exception e) { Log.Warn("PoV stats page: " + e.Message); }
      return _stat;
    }
    // Its page, shown only to be read, is hidden again while Elrivia's stat page is not up.
    internal static void StatsOff() {
      // Acts only while the page is active, the sheet object is known, and its alpha is 0.
      var g = _sheet != null ? _sheet.Find("Character stats") : null;
      if (g == null || !g.gameObject.activeSelf || _sheetObj == null) return;
      var cg = g.GetComponent<CanvasGroup>();
      // A page not at alpha 0 was not hidden by `StatRows`, so it is left shown.
      if (cg == null || cg.alpha != 0f) return;
      var page = AccessTools.Property(_sheetObj.GetType(), "StatsSheet")?.GetValue(_sheetObj);
      // Hidden through its own Show(false), so the sheet's state stays consistent with what is on
      // screen.
      if (page != null) AccessTools.Method(page.GetType(), "Show")?.Invoke(page, new object[] {false});
    }
    // the tabs of its stat page; Elrivia draws them and presses the real buttons
    internal static void StatTabs(List<(string, bool, Action)> into) {
      // Cleared first, so no strip means no tabs.
      into.Clear();
      var strip = _sheet != null ? _sheet.Find("Character stats/Tabs") : null;
      if (strip == null) return;
      foreach (Transform c in strip) {
        var b = c.GetComponent<Button>();
        var img = c.GetComponent<Image>();
        if (b == null || !c.gameObject.activeSelf) continue;
        // A child named "Tab X" is listed as "X"; other names stand as they are.
        into.Add((c.name.StartsWith("Tab ") ? c.name.Substring(4) : c.name,
                  img != null && img.color.b < 0.9f, () => b.onClick.Invoke()));
      }
    }

    // Elrivia hands over where its own cells are; the sheet is found beside the crafting panel.
    internal static void Tidy(InventoryGui g, Func<string, RectTransform> doll, Func<int, RectTransform> extra, Func<int, int, RectTransform> quick,
                              Func<string, RectTransform> spot, Func<int, RectTransform> pouchCell, Func<int, int, RectTransform> popCell,
                              Func<bool, RectTransform> purse) {
      // The callbacks are replaced on every call, which also brings `_doll` back after a failed
      // `Lay`.
      _doll = doll;
      _extra = extra;
      _quick = quick;
      _spot = spot;
      _pouchCell = pouchCell;
      _popCell = popCell;
      _purse = purse;
      // The sheet is found once and only while it is ours; after `Lay` clears it, this finds it
      // again.
      if (g != null && _sheet == null && Drives) _sheet = g.m_crafting.parent.Find("Valheiman equipment");
    }

    internal static void Lay() {
      try {
        // Nothing is laid until `Tidy` has supplied the sheet and callbacks, or while the sheet is
        // not shown.
        if (_sheet == null || _doll == null || !_sheet.gameObject.activeInHierarchy) return;
        foreach (var name in Chrome) {                                // its frames and backdrops, off
          var ch = _sheet.Find(name) ?? _sheet.parent.Find(name);
          var gr = ch != null ? ch.GetComponent<Graphic>() : null;
          if (gr != null && gr.enabled) gr.enabled = false;
        }
        // Rows first, so the key and pouch rows are open before their cells are laid; KeepCells
        // next, so cells it brings back are laid in this same pass.
        Rows();
        KeepCells();
        for (int i = 0; i < _sheet.childCount; i++) {                 // its cell labels, off
          var t = _sheet.GetChild(i);
          if (t.name != "Label") continue;
          var gr = t.GetComponent<Graphic>();
          if (gr != null && gr.enabled) gr.enabled = false;
        }
        // Each doll piece goes over the doll cell `_doll` returns for its mapped name.
        foreach (var (from, to) in DollMap) Over(_sheet.Find(from) as RectTransform, _doll(to));
        for (int i = 0; i < Keys.Length; i++) {
          var key = _sheet.Find(Keys[i]) as RectTransform;
          // Key cells get their own canvas so they draw above our cells.
          if (key != null) Layered(key, _pouchCell(i));
        }
        for (int p = 0; p < Pouches.Length; p++)
          for (int q = 0; q < Pouches[p].Length; q++) {
            var pouch = _sheet.Find(Pouches[p][q]) as RectTransform;
            // Inactive pouch cells are skipped; active ones are laid like the keys.
            if (pouch != null && pouch.gameObject.activeSelf) Layered(pouch, _popCell(p, q));
          }
        Pages();
        Settings();
        Purse();
        TrashPlate(true);
        var infoPanel = InventoryGui.instance != null ? InventoryGui.instance.m_info : null;
        if (infoPanel != null) {
          for (int i = 0; i < infoPanel.childCount; i++) {
            var t = infoPanel.GetChild(i) as RectTransform;
            if (t == null) continue;
            if (t.name == "PT_LootFilter") {                          // its loot filter, small beside our gear button
              // Shrunk to 0.45 and set 22 units past the gear button's right edge; with a gear 40
              // wide that is 42 right of its centre, or (175, 38) with no gear.
              if (t.localScale.x != 0.45f) t.localScale = Vector3.one * 0.45f;
              var gear = infoPanel.Find("elrivia-gear") as RectTransform;
              t.anchoredPosition = gear != null ? gear.anchoredPosition + new Vector2(gear.sizeDelta.x / 2f + 22f, 0f) : new Vector2(175f, 38f);
            } else if (t.name == "Texts" || t.name == "Trophies" || t.name == "Achievements" || t.name == "Skills" || t.name == "PVP") {
              // These info children are kept at scale 1.
              if (t.localScale.x != 1f) t.localScale = Vector3.one;
            }
          }
        }
        // n counts the `_extra` slots handed out in this pass.
        int n = 0;
        foreach (var s in Small) {
          var cell = _sheet.Find(s) as RectTransform;
          if (cell == null) continue;
          if (!cell.gameObject.activeSelf) {
            // An inactive cell takes a slot only if listed in `Reachable`. Example: Ring0–3 shown,
            // Ring4–9 hidden, Earring shown, no Tome: Ring0–3 take slots 0–3, Ring4 and Ring5 are
            // locked at 4 and 5, Ring6–9 take none, Earring takes 6, and n ends at 7.
            if (Array.IndexOf(Reachable, s) >= 0) Locked(_extra(n++), true, s, cell);
          } else {
            var slot = _extra(n++);
            Locked(slot, false, s);
            Over(cell, slot);
            Label(cell, false);
            Hint(cell, s);
          }
        }
        for (int i = 0; i < Big.Length; i++) {
          var cell = _sheet.Find(Big[i]) as RectTransform;
          // Each big cell has a fixed slot of its own rather than a running count.
          var slot = Equipment.PovBig(i);
          if (cell == null) continue;
          if (!cell.gameObject.activeSelf) Locked(slot, true, Big[i], cell);
          else {
            Locked(slot, false, Big[i]);
            Over(cell, slot);
            Label(cell, false);
          }
        }
        // Slots from n up to the last pass's count have their lock marker turned off; with 7 now
        // after 9 before, slots 7 and 8 are cleared.
        SmallCount = n;
        for (int i = n; i < _lockedSeen; i++) Locked(_extra(i), false, null);
        _lockedSeen = n;
        for (int i = 0; i < _sheet.childCount; i++) {                 // its own page buttons go out
          var b = _sheet.GetChild(i) as RectTransform;
          if (b == null || !b.gameObject.activeSelf || b.GetComponent<Button>() == null) continue;
          // Its Crafting and Character page buttons are hidden by laying them on no target.
          if (b.name == "Crafting" || b.name == "Character") Over(b, null);
        }
        if (_sheetObj != null) {
          foreach (var (field, find) in Buttons) {
            var v = AccessTools.Field(_sheetObj.GetType(), field)?.GetValue(_sheetObj);
            var go = v as GameObject ?? (v as Component)?.gameObject;
            // Radius 8 also gives these buttons our raised colour the first time `Over` styles
            // them.
            if (go != null && go.activeSelf) Over((RectTransform)go.transform, find != null ? _spot(find) : null, 8);
          }
        }
        foreach (var (name, col, row) in Quick) {
          var cell = _sheet.Find(name) as RectTransform;
          if (cell == null || !cell.gameObject.activeSelf) continue;
          // A null slot hides the cell, and its label is then shown only when the cell has a slot.
          var slot = _quick(col, row);
          Over(cell, slot);
          Label(cell, slot != null);
        }
      } catch (Exception ex) {
        Log.Warn("PoV cells: " + ex.Message);
        // After a failure nothing is laid until `Tidy` sets `_doll` and finds the sheet again.
        _sheet = null;
        _doll = null;
      }
    }
    // a cell that must draw over Elrivia's own canvas gets one sorted just above it
    private static void Layered(RectTransform c, RectTransform at) {
      // Laid first; with no target the cell is only hidden and its canvas is left as it is.
      Over(c, at);
      if (at == null) return;
      // Canvas and raycaster are added once; the raycaster lets clicks reach graphics on the new
      // canvas.
      var canvas = c.GetComponent<Canvas>();
      if (canvas == null) {
        canvas = c.gameObject.AddComponent<Canvas>();
        c.gameObject.AddComponent<GraphicRaycaster>();
      }
      // One above the target's nearest canvas, or 651 when it has none.
      int order = (at.GetComponentInParent<Canvas>()?.sortingOrder ?? 650) + 1;
      if (!canvas.overrideSorting || canvas.sortingOrder != order) { canvas.overrideSorting = true; canvas.sortingOrder = order; }
    }
    // its ammo, utility and key rows are open exactly when Elrivia has cells for them
    private static void Rows() {
      // With no sheet object from `Tick` there is no module to set.
      if (_sheetObj == null) return;
      // Bound once the module type is found; while it is missing this is asked again on each call.
      if (_ammoRow == null) {
        var module = _sheetObj.GetType().Assembly.GetType("PassiveTree.Gear.Module");
        if (module == null) return;
        _ammoRow = AccessTools.Property(module, "AmmoRowOpen");
        _utilRow = AccessTools.Property(module, "UtilityRowOpen");
        _keyRow = AccessTools.Property(module, "KeyRowOpen");
      }
      // Each row is open exactly when Elrivia has its first cell; the setter is only called on a
      // change.
      Set(_ammoRow, _popCell != null && _popCell(0, 0) != null);
      Set(_utilRow, _popCell != null && _popCell(1, 0) != null);
      Set(_keyRow, _pouchCell != null && _pouchCell(0) != null);
    }
    private static void Set(PropertyInfo p, bool on) {
      // Read first so the setter runs only on a change.
      if (p != null && (bool)p.GetValue(null) != on) p.SetValue(null, on);
    }
    // its purse (weight and coins) restyled and laid on Elrivia's spot for it
    private static void Purse() {
      var g = InventoryGui.instance;
      var purse = g != null ? g.m_player.Find("Purse") as RectTransform : null;
      // Without a callback there is no spot to ask and the purse is left as it is.
      if (_purse == null) return;
      bool shown = purse != null && purse.gameObject.activeSelf;
      // Asked even when the purse is hidden, so Elrivia knows whether to keep a spot for it.
      var at = _purse(shown);
      // The purse is restyled only while shown and given a spot.
      if (!shown || at == null) return;
      var bkg = purse.Find("bkg")?.GetComponent<Image>();
      if (bkg != null && bkg.enabled) bkg.enabled = false;
      var weight = purse.Find("weight_text")?.GetComponent<TMP_Text>();
      if (weight != null) {
        if (Fonts.Mono != null && weight.font != Fonts.Mono) weight.font = Fonts.Mono;
        if (weight.color != Color.white) weight.color = Color.white;
      }
      var icon = purse.Find("weight_icon") as RectTransform;
      if (icon != null) {
        // Icon at (0, 9) and 34 by 34, weight text at (0, -21) and centred, so both stack on the
        // spot.
        var pos = new Vector2(0f, 9f);
        if (icon.anchoredPosition != pos) icon.anchoredPosition = pos;
        var size = new Vector2(34f, 34f);
        if (icon.sizeDelta != size) icon.sizeDelta = size;
      }
      if (weight != null) {
        var pos = new Vector2(0f, -21f);
        if (weight.rectTransform.anchoredPosition != pos) weight.rectTransform.anchoredPosition = pos;
        if (weight.alignment != TextAlignmentOptions.Center) weight.alignment = TextAlignmentOptions.Center;
      }
      // Its own canvas keeps the purse drawn above the spot.
      Layered(purse, at);
    }
    // its trash plate is hidden; Elrivia's own trash runs its action through `Trash`
    private static void TrashPlate(bool hide) {
      // Looked up until found, then cached with its Act field; if TrashMode or PlateClick is
      // missing, this returns and tries again next call.
      if (_plate == null) {
        var g = InventoryGui.instance;
        var t = g != null ? g.m_player.Find("TrashMode") : null;
        if (t == null) return;
        _plate = t.GetComponent("PlateClick");
        if (_plate == null) return;
        _act = AccessTools.Field(_plate.GetType(), "Act");
      }
      var cg = _plate.GetComponent<CanvasGroup>() ?? _plate.gameObject.AddComponent<CanvasGroup>();
      // Hiding also disables the behaviour and stops raycasts, so the plate neither shows nor
      // takes clicks.
      cg.alpha = hide ? 0f : 1f;
      cg.blocksRaycasts = !hide;
      ((Behaviour)_plate).enabled = !hide;
    }
    /// <summary>
    /// True only when its trash action ran; false when its sheet isn't ours, the plate was never
    /// found, or no action is set.
    /// </summary>
    internal static bool Trash() {
      if (!Drives || _plate == null) return false;
      var act = _act?.GetValue(_plate) as Action;
      if (act == null) return false;
      act();
      return true;
    }

    private static void Lead(InventoryGui g) {
      // Read before any button is pressed below, so the page switch at the end compares against
      // the page this call began on.
      bool offCrafting = !g.m_crafting.gameObject.activeSelf;
      // The figure column is hidden through its group; the same transform is the strip searched
      // for the appearance tab later.
      var chrome = _sheet.Find("Character layer");                                  // the figure column, off
      if (chrome != null) {
        var cg = chrome.GetComponent<CanvasGroup>() ?? chrome.gameObject.AddComponent<CanvasGroup>();
        if (cg.alpha != 0f) { cg.alpha = 0f; cg.blocksRaycasts = false; }
      }
      Button crafting = null, character = null;                                     // its own page buttons
      for (int i = 0; i < _sheet.childCount; i++) {
        var c = _sheet.GetChild(i);
        var b = c.GetComponent<Button>();
        if (b == null) continue;
        if (c.name == "Crafting") crafting = b;
        else if (c.name == "Character") character = b;
      }
      // Unless `OurPage` is 2, the stat page that `StatRows` opened is hidden again.
      if (OurPage != 2) StatsOff();
      // the skill board, laid on Elrivia's panel
      if (Gems != null) {
        // The board's top-left corner is moved onto our panel's top-left.
        var board = _sheet.Find("Skill board") as RectTransform;
        if (board != null && board.gameObject.activeSelf) {
          Gems.GetWorldCorners(_a); board.GetWorldCorners(_b);
          Vector3 dtop = _a[1] - _b[1];
          if (dtop.sqrMagnitude > 0.0001f) board.position += dtop;                 // its top-left on Elrivia's panel
        }
        if (board != null && board.gameObject.activeSelf) {
          var t = Plugin.Instance.ThemeData;
          // Example: board scale 0.5 against Gems 1 gives fix 2, so a local size of 25 draws at
          // 12.5 on Elrivia's scale; the 0.1 floor keeps fix at 10 or less.
          float fix = 1f / Mathf.Max(0.1f, board.lossyScale.x / Mathf.Max(0.0001f, Gems.lossyScale.x)); // undoes the board's own scale
          board.GetComponentsInChildren(false, _tx);
          foreach (var tx in _tx) {
            // Texts under a "Cell" parent are node labels and keep their own style.
            if (tx.transform.parent != null && tx.transform.parent.name.StartsWith("Cell")) continue;  // node labels
            // Large, short texts on Elrivia's scale are taken as the heading and hidden.
            if (tx.fontSize * board.lossyScale.x / Gems.lossyScale.x > 20f && tx.text != null && tx.text.Length < 12) { if (tx.enabled) tx.enabled = false; continue; } // the heading
            // 12.5 on our scale; with fix 2 that is a local size of 25.
            float fs = 12.5f * fix;
            if (Mathf.Abs(tx.fontSize - fs) > 0.05f) { tx.enableAutoSizing = false; tx.fontSize = fs; }
            if (tx.textWrappingMode != TextWrappingModes.Normal) tx.textWrappingMode = TextWrappingModes.Normal;
            if (tx.overflowMode != TextOverflowModes.Overflow) tx.overflowMode = TextOverflowModes.Overflow;
            if (Fonts.Medium != null && tx.font != Fonts.Medium) tx.font = Fonts.Medium;
            var dim = Theme.C(t.dim); if (tx.color != dim) tx.color = dim;
            Gems.GetWorldCorners(_a);                                                // the column: Elrivia's panel width,
            // Example: a panel 300 world units wide with text scale 0.5 gives a column 600 wide in
            // the text's own units.
            float lead = (_a[2].x - _a[0].x) / Mathf.Max(0.0001f, tx.rectTransform.lossyScale.x); //   in the text's own space
            if (Mathf.Abs(tx.rectTransform.rect.width - lead) > 0.5f) tx.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, lead);
            tx.rectTransform.GetWorldCorners(_b);
            // `_a[0]` is refilled just above, so the left edge compared here is our panel's.
            float dleft = _a[0].x - _b[0].x;                                        // line start is the panel's left edge
            if (Mathf.Abs(dleft) > 0.01f) { var rt = tx.rectTransform; rt.position = rt.position + new Vector3(dleft, 0, 0); }
            // Centre and Top alignments are kept; any other alignment becomes Top.
            if (tx.alignment != TextAlignmentOptions.Center && tx.alignment != TextAlignmentOptions.Top) tx.alignment = TextAlignmentOptions.Top;
          }
          var box = board.Find("Board box") as RectTransform;                       // centre the board's own box
          if (box != null) {                                                        //   on Elrivia's panel
            Gems.GetWorldCorners(_a); box.GetWorldCorners(_b);
            // The horizontal gap between our panel's centre and the box's centre.
            float dx = (_a[0].x + _a[2].x) * 0.5f - (_b[0].x + _b[2].x) * 0.5f;
            // Box, board and links move by the same amount so the links stay on their nodes.
            if (Mathf.Abs(dx) > 0.01f) foreach (var bn in new[] {"Board box", "Board", "Links"}) { var bt = board.Find(bn); if (bt != null) bt.position += new Vector3(dx, 0, 0); }
          }
          foreach (var hide in new[] {"Header/Braid left", "Header/Braid right", "Separator"}) {
            var gr = board.Find(hide)?.GetComponentInChildren<Graphic>();
            if (gr != null && gr.enabled) gr.enabled = false;
          }
        }
      }
      // keep its board shown while Elrivia's panel is up
      if (Gems != null && _sheetObj != null) {
        // Whenever its board panel reports Shown false, it is shown again.
        var boardPanel = AccessTools.Property(_sheetObj.GetType(), "Board")?.GetValue(_sheetObj);
        if (boardPanel != null && AccessTools.Property(boardPanel.GetType(), "Shown")?.GetValue(boardPanel) is bool open && !open)
          AccessTools.Method(boardPanel.GetType(), "Show")?.Invoke(boardPanel, new object[] {true});
      }
      // Closing the inventory drops the appearance request, so it never reopens on that page.
      if (!InventoryGui.IsVisible()) WantAppearance = false;
      // The appearance page is reached by pressing its Character button and then its appearance
      // tab; otherwise, off the crafting page, its Crafting button is pressed to go back.
      if (WantAppearance && !offCrafting) {                                     // the appearance page is on its Character page
        character?.onClick.Invoke();
        Press(chrome, "Tab Appearance");
      } else if (!WantAppearance && offCrafting) {
        crafting?.onClick.Invoke();
      }
    }
    // Its own Appearance page, asked for from Elrivia's button
    internal static bool WantAppearance;
    /// <summary>
    /// Read by `Lead`: any value but 2 hides its stat page again.
    /// </summary>
    internal static int  OurPage;
    internal static void ToggleAppearance() { WantAppearance = !WantAppearance; }
    /// <summary>
    /// Presses the named child's button, if the strip and that child exist.
    /// </summary>
    private static void Press(Transform strip, string name) {
      var b = strip != null ? strip.Find(name)?.GetComponent<Button>() : null;
      if (b != null) b.onClick.Invoke();
    }
    /// <summary>
    /// True once the crafting panel has been seen active, which `Pages` needs before it builds a
    /// backing.
    /// </summary>
    private static bool _craftSeen;
    private static readonly Vector3[] _craftAt = new Vector3[4], _craftIn = new Vector3[4];
    internal static void SeeCrafting(InventoryGui g) {
      if (g == null || !Drives) return;
      var panel = g.m_crafting.Find("elrivia-panel") as RectTransform;
      if (panel == null) return;
      // Once crafting was seen, the corners taken while it was open are kept while it is closed,
      // so the backing covers where the panel last was.
      if (!g.m_crafting.gameObject.activeInHierarchy && _craftSeen) return;
      panel.GetWorldCorners(_craftAt);
      g.m_crafting.GetWorldCorners(_craftIn);
      if (g.m_crafting.gameObject.activeInHierarchy) _craftSeen = true;
    }
    private static RectTransform _pageBack;
    private static float _pagesAt;
    private static void Pages() {
      var ui = InventoryGui.instance;
      if (ui == null) return;
      // `Lead` runs first, so page switches it makes are seen by the checks below.
      Lead(ui);
      // off the crafting page its pages get a backing where Elrivia's crafting panel was
      bool offCrafting = !ui.m_crafting.gameObject.activeSelf && _craftSeen && _sheet.gameObject.activeInHierarchy;
      if (offCrafting && _pageBack == null) {
        // Leftover backings with this name are destroyed before a new one is built.
        foreach (Transform t in _sheet.parent) if (t.name == "elrivia-pov-pages") UnityEngine.Object.Destroy(t.gameObject);
        var th = Plugin.Instance.ThemeData;
        var back = Kit.Box(_sheet.parent, "elrivia-pov-pages", Theme.C(th.glass), Theme.C(th.line2), 12).Item1;
        _pageBack = back.rectTransform;
        // The backing takes raycasts so clicks on it stop there.
        back.raycastTarget = true;
      }
      if (_pageBack != null) {
        if (_pageBack.gameObject.activeSelf != offCrafting) _pageBack.gameObject.SetActive(offCrafting);
        if (offCrafting) {                              // just behind the sheet
          // Set to the sheet's index only while it sits above the sheet; that pushes the sheet
          // after it, so the backing draws behind.
          int ix = _sheet.GetSiblingIndex();
          if (_pageBack.GetSiblingIndex() != ix - 1 && _pageBack.GetSiblingIndex() > ix)
            _pageBack.SetSiblingIndex(ix);
          var parent = (RectTransform)_pageBack.parent;
          // The stored crafting panel corners are turned into the parent's space, and the backing
          // is centred on them and given their size.
          var lo = (Vector2)parent.InverseTransformPoint(_craftAt[0]);
          var hi = (Vector2)parent.InverseTransformPoint(_craftAt[2]);
          _pageBack.anchorMin = _pageBack.anchorMax = new Vector2(0.5f, 0.5f);
          _pageBack.pivot = new Vector2(0.5f, 0.5f);
          _pageBack.localPosition = (lo + hi) * 0.5f;
          _pageBack.sizeDelta = new Vector2(Mathf.Abs(hi.x - lo.x), Mathf.Abs(hi.y - lo.y));
        }
      }
      if (offCrafting) {
        // the appearance grid's top-left goes to the crafting panel's
        System.Array.Copy(_craftIn, _a, 4);
        foreach (var appear in new[] {"Appearance grid"}) {
          var mode = _sheet.Find(appear) as RectTransform;
          if (mode == null || !mode.gameObject.activeSelf) continue;
          mode.GetWorldCorners(_b);
          var d = _a[1] - _b[1];
          if (d.sqrMagnitude > 0.0001f) mode.position += d;
        }
      }
      // its hotbar strips have nothing to do beside Elrivia's grid
      for (int i = 0; i < _sheet.childCount; i++) {
        var t = _sheet.GetChild(i);
        if (!t.name.StartsWith("Hotbar ") || !t.gameObject.activeSelf) continue;
        var cg = t.GetComponent<CanvasGroup>() ?? t.gameObject.AddComponent<CanvasGroup>();
        if (cg.alpha != 0f) { cg.alpha = 0f; cg.blocksRaycasts = false; }
      }
      // The button restyle below runs at most every 0.25 seconds.
      if (Time.unscaledTime < _pagesAt) return;
      _pagesAt = Time.unscaledTime + 0.25f;
      var theme = Plugin.Instance.ThemeData;
      foreach (var img in _sheet.GetComponentsInChildren<Image>(true)) {
        // Each "elrivia-face" image is removed once handled, so every button is restyled once;
        // inactive ones are included.
        if (img.name != "elrivia-face") continue;
        // Each marker's parent is the button being restyled.
        var p = img.transform.parent;
        // labels shrunk to nothing come back to size; the button itself takes a plain rounded face
        foreach (var t in p.GetComponentsInChildren<TMP_Text>(true))
          if (!t.transform.IsChildOf(img.transform) && t.rectTransform.localScale == Vector3.zero) t.rectTransform.localScale = Vector3.one;
        var bg = p.GetComponent<Image>();
        if (bg != null) { bg.sprite = Kit.Rounded(8); bg.type = Image.Type.Sliced; bg.color = Theme.C(theme.raised2); }
        // Destroying the marker is what stops the same button from being restyled again.
        UnityEngine.Object.Destroy(img.gameObject);
      }
    }
    // its settings panel, restyled as Elrivia's option cells and laid under Elrivia's Settings spot
    private static void Settings() {
      // Acts only while its settings panel is shown.
      var settings = _sheet.Find("Settings") as RectTransform;
      if (settings == null || !settings.gameObject.activeSelf) return;
      // with no spot of Elrivia's for it, it stays hidden
      if (_spot == null || _spot.Invoke("settings") == null) {
        // Deactivated, so it stays hidden until the other plugin shows it again.
        settings.gameObject.SetActive(false);
        return;
      }
      var t = Plugin.Instance.ThemeData;
      // Our glass colour with alpha at least 0.97, so what lies behind barely shows.
      var panel = Theme.C(t.glass); panel.a = Mathf.Max(panel.a, 0.97f);
      var fold = settings.Find("Crafting wood") as RectTransform;
      var bgI = fold != null ? fold.GetComponent<Image>() : null;
      var flat = settings.GetComponent<Image>();
      // The flat image no longer takes clicks.
      if (flat != null && flat.raycastTarget) flat.raycastTarget = false;
      if (bgI != null) {
        if (bgI.sprite != Kit.Rounded(12)) { bgI.sprite = Kit.Rounded(12); bgI.type = Image.Type.Sliced; }
        if (bgI.color != panel) bgI.color = panel;
        // Its backing leaves 32 units clear at the bottom.
        if (fold.offsetMin.y != 32f) fold.offsetMin = new Vector2(0, 32f);
      }
      for (int k = 0; k < settings.childCount; k++) {
        var toggle = settings.GetChild(k);
        if (toggle.name == "Label") {                       // its title
          var lbl = toggle.GetComponent<TMP_Text>();
          if (lbl != null) {
            if (Fonts.Bold != null && lbl.font != Fonts.Bold) lbl.font = Fonts.Bold;
            if (lbl.color != Color.white) lbl.color = Color.white;
          }
          continue;
        }
        // Children without a Button are skipped; the title was handled above.
        if (toggle.GetComponent<Button>() == null) continue;
        if (toggle.name.StartsWith("Reset HUD")) {           // Elrivia has its own HUD reset
          var cg = toggle.GetComponent<CanvasGroup>() ?? toggle.gameObject.AddComponent<CanvasGroup>();
          if (cg.alpha != 0f) { cg.alpha = 0f; cg.blocksRaycasts = false; }
          continue;
        }
        var tx = toggle.GetComponentInChildren<TMP_Text>();
        var cell = toggle.GetComponent<Image>();
        if (tx == null || cell == null) continue;
        string s = tx.text ?? "";
        // Example: "[x] Show rings" is stored as on and its text becomes "Show rings"; once
        // stripped, later passes get the state from `_optOn` until the prefix returns.
        if (s.StartsWith("[x] ") || s.StartsWith("[ ] ")) { _optOn[tx] = s[1] == 'x'; tx.text = s.Substring(4); }
        bool on = _optOn.TryGetValue(tx, out var v) && v;
        if (Fonts.Medium != null && tx.font != Fonts.Medium) tx.font = Fonts.Medium;
        var ink = on ? Color.white : Theme.C(t.dim); if (tx.color != ink) tx.color = ink;
        if (!tx.enableAutoSizing) {
          // Autosizing between 75% and 100% of the size it had, on a single line.
          tx.enableAutoSizing = true; tx.fontSizeMax = tx.fontSize; tx.fontSizeMin = tx.fontSize * 0.75f;
          tx.textWrappingMode = TextWrappingModes.NoWrap;
        }
        if (cell.sprite != Kit.Rounded(7)) { cell.sprite = Kit.Rounded(7); cell.type = Image.Type.Sliced; }
        // An option that is on gets a cell 45% of the way from raised2 to the accent colour.
        var colB = on ? Color.Lerp(Theme.C(t.raised2), Theme.C(t.accent), 0.45f) : Theme.C(t.raised2);
        if (cell.color != colB) cell.color = colB;
      }
      var their = _spot != null ? _spot.Invoke("settings") : null;
      if (their != null && fold != null) {
        their.GetWorldCorners(_a); fold.GetWorldCorners(_b);
        // Right edges are aligned and the panel's bottom sits 20% of the spot's height above the
        // spot's top; with a spot 40 high that is 8 above.
        Vector3 d = new Vector3(_a[2].x - _b[2].x,            // right edges together
                                _a[1].y + (_a[1].y - _a[0].y) * 0.2f - _b[0].y, 0f); // bottom just over the spot
        if (d.sqrMagnitude > 0.0001f) settings.position += d;
      }
    }
    // every settings toggle's on state, read off its "[x] " / "[ ] " prefix
    private static readonly Dictionary<TMP_Text, bool> _optOn = new Dictionary<TMP_Text, bool>();
    // --- cells shown on the crafting page are brought back on the other pages ---
    private static readonly HashSet<GameObject> _keep = new HashSet<GameObject>();
    /// <summary>
    /// On the crafting page it records which cells and labels are active; on other pages it turns
    /// those back on.
    /// </summary>
    private static void KeepCells() {
      var g = InventoryGui.instance;
      if (g == null) return;
      bool crafting = g.m_crafting.gameObject.activeSelf;
      // The record is rebuilt on each crafting pass, so it follows the crafting page's latest
      // state.
      if (crafting) _keep.Clear();
      void Each(string name) {
        var cell = _sheet.Find(name);
        if (cell == null) return;
        // A cell's label is the next sibling when that sibling is named "Label".
        int i = cell.GetSiblingIndex() + 1;
        GameObject label = i < _sheet.childCount && _sheet.GetChild(i).name == "Label" ? _sheet.GetChild(i).gameObject : null;
        if (crafting) {
          if (cell.gameObject.activeSelf) _keep.Add(cell.gameObject);
          if (label != null && label.activeSelf) _keep.Add(label);
        } else {
          // Only cells recorded on the crafting page and now inactive are turned back on.
          if (_keep.Contains(cell.gameObject) && !cell.gameObject.activeSelf) cell.gameObject.SetActive(true);
          if (label != null && _keep.Contains(label) && !label.activeSelf) label.SetActive(true);
        }
      }
      foreach (var n in Small) Each(n);
      foreach (var n in Big) Each(n);
      foreach (var q in Quick) Each(q.c);
    }

    // Ring cells whose slot hint never got a sprite borrow one from another ring cell.
    private static readonly HashSet<Image> _hinted = new HashSet<Image>();
    /// <summary>
    /// An inactive cell listed here is drawn as a locked slot; any other inactive cell is skipped
    /// without one.
    /// </summary>
    private static readonly string[] Reachable = {"Ring0", "Ring1", "Ring2", "Ring3", "Ring4", "Ring5", "Trinket2", "Trinket3", "TrinketHand"};

    private static void Hint(RectTransform cell, string name) {
      // Only ring cells get a hint.
      if (!name.StartsWith("Ring")) return;
      var hint = cell.Find("Slot hint")?.GetComponent<Image>();
      if (hint == null) return;
      // The sprite, colour and aspect are copied from the first ring in `Reachable` whose hint has
      // a sprite; with none found nothing changes.
      if (hint.sprite == null) {
        Image from = null;
        foreach (var r in Reachable) {
          if (!r.StartsWith("Ring")) continue;
          var other = _sheet.Find(r + "/Slot hint")?.GetComponent<Image>();
          if (other != null && other.sprite != null) { from = other; break; }
        }
        if (from == null) return;
        hint.sprite = from.sprite;
        hint.color = from.color;
        hint.preserveAspect = from.preserveAspect;
        _hinted.Add(hint);
      }
      // Only borrowed hints are switched here; hints with their own sprite are left to the sheet.
      if (!_hinted.Contains(hint)) return;
      var icon = cell.Find("icon")?.GetComponent<Image>();
      // An icon that is missing or disabled counts as an empty slot.
      bool empty = icon == null || !icon.enabled;                      // shown only while the slot is empty
      if (hint.enabled != empty) hint.enabled = empty;
    }

    /// <summary>
    /// Puts a lock marker on a slot, or turns an existing marker on or off.
    /// </summary>
    private static void Locked(RectTransform at, bool on, string name, RectTransform cell = null) {
      if (at == null) return;
      var child = at.Find("elrivia-pov-locked");
      // A marker is built only when one is asked for; on later calls the existing one is only
      // switched on or off, and its sprites are not rebuilt.
      if (child == null) {
        if (!on) return;
        var v = Kit.Img(at, "elrivia-pov-locked", null, new Color(0f, 0f, 0f, 0f));          // an invisible click stop
        Kit.Fill(v.rectTransform, 0f); v.raycastTarget = true;
        // Each sprite is anchored at the centre at that fraction of the slot's size.
        foreach (var item in new[] {("Slot hint", 0.703125f), ("Lock", 0.546875f)}) {
          var src = cell != null ? cell.Find(item.Item1)?.GetComponent<Image>() : null;      // read off its own cell
          if (src == null || src.sprite == null) {
            // A ring whose cell has no hint sprite falls back to Ring0's hint.
            if (item.Item1 == "Slot hint" && name.StartsWith("Ring")) src = _sheet.Find("Ring0/Slot hint")?.GetComponent<Image>();
          }
          if (src == null || src.sprite == null) continue;
          var sprite = Kit.Img(v.rectTransform, item.Item1, src.sprite, src.color);
          sprite.preserveAspect = true;
          sprite.rectTransform.anchorMin = new Vector2(0.5f - item.Item2 / 2, 0.5f - item.Item2 / 2);
          sprite.rectTransform.anchorMax = new Vector2(0.5f + item.Item2 / 2, 0.5f + item.Item2 / 2);
          sprite.rectTransform.offsetMin = sprite.rectTransform.offsetMax = Vector2.zero;
        }
        // The tooltip prefab is taken from the player grid's element prefab; without it the marker
        // gets no tooltip.
        var tip = InventoryGui.instance != null && InventoryGui.instance.m_playerGrid != null
          ? InventoryGui.instance.m_playerGrid.m_elementPrefab?.GetComponent<UITooltip>()?.m_tooltipPrefab : null;
        if (tip != null) {
          var t = v.gameObject.AddComponent<UITooltip>();
          t.m_tooltipPrefab = tip;
          Vector2 w = default;
          string head = name.StartsWith("Ring") ? "Locked ring slot" : "Locked trinket slot";
          string body = "Path of Valheiman's skill tree opens it.";
          t.Set(head, body, null, w);
        }
        return;
      }
      // Only the active state changes after the marker exists.
      if (child.gameObject.activeSelf != on) child.gameObject.SetActive(on);
    }

    private static float WorldWidth(RectTransform cell) { cell.GetWorldCorners(_a); return _a[2].x - _a[0].x; }
    /// <summary>
    /// Handles the label that follows a cell; it is skipped when absent, inactive or not named
    /// "Label".
    /// </summary>
    private static void Label(RectTransform cell, bool show) {
      int i = cell.GetSiblingIndex() + 1;
      if (i >= _sheet.childCount) return;
      var lab = _sheet.GetChild(i) as RectTransform;
      if (lab == null || lab.name != "Label" || !lab.gameObject.activeSelf) return;
      var lg = lab.GetComponent<Graphic>();
      if (lg != null && lg.enabled != show) lg.enabled = show;
      if (!show) return;
      var lt = lg as TMP_Text;
      if (lt != null && !lt.enableAutoSizing) {                       // shrink-to-fit
        // Shrinks to fit between 4 and its size capped at 9; set once, since it is guarded by
        // autosizing being off.
        lt.fontSizeMax = Mathf.Min(lt.fontSize, 9f); lt.fontSizeMin = 4f;
        lt.enableAutoSizing = true; lt.textWrappingMode = TextWrappingModes.NoWrap;
      }
      // Example: a cell 30 world units wide under a label scale of 0.5 gives a label width of 60.
      float w = WorldWidth(cell) / Mathf.Max(0.0001f, lab.lossyScale.x);    // in the label's own space
      if (Mathf.Abs(lab.sizeDelta.x - w) > 0.5f) lab.sizeDelta = new Vector2(w, lab.sizeDelta.y);
      var cg = cell.GetComponent<CanvasGroup>();                      // a greyed cell greys its label with it
      // The label follows its cell's group alpha, or 1 with no group.
      float seen = cg != null ? cg.alpha : 1f;
      var lcg = lab.GetComponent<CanvasGroup>() ?? lab.gameObject.AddComponent<CanvasGroup>();
      if (lcg.alpha != seen) lcg.alpha = seen;
      cell.GetWorldCorners(_a); lab.GetWorldCorners(_b);
      // The label's bottom centre goes to the cell's top centre, raised by 4% of the cell's
      // height.
      Vector3 d = new Vector3((_a[1].x + _a[2].x) * 0.5f - (_b[0].x + _b[3].x) * 0.5f,  // the label hangs just
                              _a[1].y - _b[0].y + (_a[1].y - _a[0].y) * 0.04f, 0f);      //   over the cell's top edge
      if (d.sqrMagnitude > 0.0001f) lab.position += d;
    }
    private static readonly List<CanvasGroup> _groups = new List<CanvasGroup>();
    /// <summary>
    /// Example: a group at 0.5 under one at 0.8 gives 0.4; a group that ignores its parents ends
    /// the product there.
    /// </summary>
    private static float Seen(Transform t) {                 // product of the group alphas up to the first that ignores its parents
      float a = 1f; t.GetComponentsInParent(true, _groups);
      for (int k = 0; k < _groups.Count; k++) { a *= _groups[k].alpha; if (_groups[k].ignoreParentGroups) break; }
      return a;
    }
    /// <summary>
    /// Lays a cell over a target, hiding it when there is no target or the target is not visible.
    /// </summary>
    private static void Over(RectTransform cell, RectTransform target, int radius = 10) {
      if (cell == null) return;
      var cg = cell.GetComponent<CanvasGroup>() ?? cell.gameObject.AddComponent<CanvasGroup>();
      bool show = target != null;                            // else hidden, and as seen as its target otherwise
      // The cell copies its target's visible alpha; at 0.01 or below it is hidden and takes no
      // raycasts.
      float seen = show ? Seen(target) : 0f;
      show = seen > 0.01f;
      if (cg.alpha != seen) cg.alpha = seen;
      cg.blocksRaycasts = show;
      if (!show) return;
      target.GetWorldCorners(_a); cell.GetWorldCorners(_b);
      float tw = _a[2].x - _a[0].x, cw = _b[2].x - _b[0].x;
      // A cell or target with no width is not moved.
      if (cw < 0.01f || tw < 0.01f) return;
      // its cell takes Elrivia's rounded face once
      if (_styled.Add(cell)) { var im = cell.GetComponent<Image>(); if (im != null) { im.sprite = Kit.Rounded(radius); im.type = Image.Type.Sliced;
        // A radius other than 10 also takes our raised colour.
        if (radius != 10) im.color = Theme.C(Plugin.Instance.ThemeData.raised2); } }
      // Example: a target 60 wide over a cell 40 wide scales the cell by 1.5; corners are read
      // again so the centring uses the new size.
      if (Mathf.Abs(tw / cw - 1f) > 0.005f) {
        cell.localScale *= tw / cw;
        cell.GetWorldCorners(_b);
      }
      // Centres are matched using the bottom-left and top-right corners.
      Vector3 d = (_a[0] + _a[2]) * 0.5f - (_b[0] + _b[2]) * 0.5f;
      if (d.sqrMagnitude > 0.0001f) cell.position += d;
    }

    // The rows of the bag above its own cells: the highest grid row any of its cells sits in.
    internal static int NormalRows {
      get {
        // Worked out once per frame and reused for later reads in that frame.
        if (_rowsFrame == Time.frameCount) return _rows;
        _rowsFrame = Time.frameCount;
        var p = Player.m_localPlayer;
        if (p == null) return _rows = 4;
        int top = int.MaxValue;
        // Without the cell list or GridPosition, `top` stays at int.MaxValue and the fallback
        // below is used.
        if (_cells != null && _gridPos != null)
          try {
            foreach (var c in (IEnumerable)_cells.GetValue(null)) {
              if (_cellId == null) _cellId = AccessTools.Property(c.GetType(), "Id");
              var at = (Vector2i)_gridPos.Invoke(null, new object[] {p, (string)_cellId.GetValue(c)});
              // Negative rows are unplaced cells and are ignored.
              if (at.y >= 0 && at.y < top) top = at.y;
            }
          } catch (Exception e) { Log.Warn("PoV GridPosition: " + e.Message); _gridPos = null; }
        // Example: cells on rows 4 and 5 give 4; no placed cells with a height of 12 give 4; a
        // height of 8 gives 0, raised to 1.
        return _rows = Math.Max(1, top != int.MaxValue ? top : p.GetInventory().GetHeight() - 8);
      }
    }

    /// <summary>
    /// Its quick-stack API is bound and told about Elrivia only once; each call then reads whether
    /// it is Available.
    /// </summary>
    private static bool Tidy() {
      if (!Drives) return false;
      // The binding and the handover happen once, until `Restore` resets the flag.
      if (!_qsAsked) {
        _qsAsked = true;
        var asm = Chainloader.PluginInfos[Guid].Instance.GetType().Assembly;
        var qn = asm.GetType("Valheiman.Api.QuickStack");
        var qs = asm.GetType("PassiveTree.QuickStack");
        _qsOn = AccessTools.Property(qn, "Available");
        _qsRun = AccessTools.Method(qs, "Run", new[] {typeof(Player)});
        _qsSort = AccessTools.Method(qs, "Sort", new[] {typeof(Player)});
        // its own buttons give way to ours, and its quick stack skips the slots Elrivia has locked
        try {
          // HostButtons and Lock are passed the name "PriteVel"; the lock callback answers only
          // for the local player, using our locked slots.
          AccessTools.Method(qn, "HostButtons")?.Invoke(null, new object[] {"PriteVel"});
          AccessTools.Method(qn, "Lock")?.Invoke(null, new object[] {
            "PriteVel", (Func<Player, Vector2i, bool>)((Player pl, Vector2i at) =>
              pl == Player.m_localPlayer && InvActions.Locked(at.x, at.y))});
        } catch (Exception e) { Log.Warn("Path of Valheiman quick stack: " + (e.InnerException ?? e).Message); }
      }
      // A missing or failing Available reads as not offered.
      try { return _qsOn != null && (bool)_qsOn.GetValue(null); } catch { return false; }
    }
    // Elrivia's own quick stack and Sort run its versions for as long as it offers them
    internal static bool QuickStack(Player p) { if (!Tidy() || _qsRun == null) return false; _qsRun.Invoke(null, new object[] {p}); return true; }
    /// <summary>
    /// False means it isn't offered, and Elrivia runs its own.
    /// </summary>
    internal static bool Sort(Player p)       { if (!Tidy() || _qsSort == null) return false; _qsSort.Invoke(null, new object[] {p}); return true; }
    // --- its HUD pieces: the level block under the map panel, the buff strip and the shield bar --------------
    private static RectTransform _level, _strip;
    /// <summary>
    /// Groups on those pieces, kept so `Restore` can set them back to 1.
    /// </summary>
    private static CanvasGroup _levelCg, _stripCg;
    /// <summary>
    /// Time after which the level piece is looked for again.
    /// </summary>
    private static float _levelAsked;
    private static bool _shieldAsked;
    private static PropertyInfo _shOn, _shNow, _shMax;
    private static bool _qsAsked;
    private static PropertyInfo _qsOn;
    private static MethodInfo _qsRun, _qsSort;

    // hidden while the inventory is open (not in layout mode), and at the layout's own alpha otherwise
    private static void Quiet(RectTransform piece, ref CanvasGroup cg) {
      // A piece not yet found is skipped; its group is cached on first use.
      if (piece == null) return;
      if (cg == null) cg = piece.GetComponent<CanvasGroup>() ?? piece.gameObject.AddComponent<CanvasGroup>();
      // The level piece also takes its alpha from Elrivia's layout; the strip does not.
      float a = (InventoryGui.IsVisible() && !LayoutMode.On ? 0f : 1f) * (piece == _level ? Layout.Alpha("pov-level") : 1f);
      if (cg.alpha != a) { cg.alpha = a; cg.blocksRaycasts = a > 0f; }
    }

    // its shield as one of Elrivia's status bars
    private static void ShieldBar() {
      // Asked once, until `Restore` resets the flag; a missing type or property means no bar.
      if (_shieldAsked) return;
      _shieldAsked = true;
      var t = Chainloader.PluginInfos[Guid].Instance.GetType().Assembly.GetType("Valheiman.Api.Shield");
      if (t == null) return;
      _shOn = AccessTools.Property(t, "Enabled");
      _shNow = AccessTools.Property(t, "Current");
      _shMax = AccessTools.Property(t, "Max");
      if (_shOn == null || _shNow == null || _shMax == null) return;
      // Current reads the shield; max is 0 while it is disabled, and any failed read gives 0.
      Look.AddStatusBar("pov-shield", "Shield", new Color(0.42f, 0.74f, 1f),
        () => { try { return (float)_shNow.GetValue(null); } catch { return 0f; } },
        () => { try { return (bool)_shOn.GetValue(null) ? (float)_shMax.GetValue(null) : 0f; } catch { return 0f; } },
        -10);
    }

    internal static void LevelUnder(RectTransform map) {
      // Runs before the map check, so the level piece fades even while the map is hidden.
      Quiet(_level, ref _levelCg);
      // its buff strip is hidden: Elrivia has its own
      if (_strip == null && Hud.instance != null && Hud.instance.m_rootObject != null)
        _strip = Hud.instance.m_rootObject.transform.Find("PT_BuffStrip") as RectTransform;
      if (_strip != null) {
        if (_stripCg == null) _stripCg = _strip.GetComponent<CanvasGroup>() ?? _strip.gameObject.AddComponent<CanvasGroup>();
        if (_stripCg.alpha != 0f) { _stripCg.alpha = 0f; _stripCg.blocksRaycasts = false; }
      }
      // The shield bar and quick-stack binding are tried on each call; both return at once after
      // their first run.
      ShieldBar();
      Tidy();
      // The level piece is placed only while the map is shown.
      if (map == null || !map.gameObject.activeInHierarchy) return;
      if (_level == null) {
        if (Time.unscaledTime < _levelAsked) return;           // looked for again every two seconds
        _levelAsked = Time.unscaledTime + 2f;
        var asm = Chainloader.PluginInfos[Guid].Instance.GetType().Assembly;
        var widget = AccessTools.Field(asm.GetType("PassiveTree.UI.HudWidget"), "Instance")?.GetValue(null) as Component;
        if (widget == null) return;
        // The piece is the widget's PanelRect; without it this is tried again after two seconds.
        _level = AccessTools.Property(widget.GetType(), "PanelRect")?.GetValue(widget) as RectTransform;
        if (_level == null) return;
        // the piece is claimed so its own layout leaves it to Elrivia
        AccessTools.Method(asm.GetType("Valheiman.Api.HudPieces"), "Claim")?.Invoke(null, new object[] {"level", "PriteVel"});
      }
      // `foot` is the map's bottom centre, and `s` is world units per local unit of the map.
      map.GetWorldCorners(_lc);
      var foot = (_lc[0] + _lc[3]) * 0.5f;
      float s = (_lc[3].x - _lc[0].x) / UnityEngine.Mathf.Max(1f, map.rect.width);
      _level.GetWorldCorners(_lc);
      float h = _lc[1].y - _lc[0].y;
      // Example: a map 200 wide that spans 400 world units gives s 2; a level piece 60 high is
      // then centred 30 + 20 = 50 below the foot.
      var at = new Vector3(foot.x, foot.y - h * 0.5f - 10f * s, _level.position.z);   // centred just under the map
      if ((_level.position - at).sqrMagnitude > 0.01f) _level.position = at;
      // The layout's own placement for "pov-level" is applied after the piece is moved under the
      // map.
      Layout.Apply("pov-level", _level, 1f, false, true);
    }
    // --- its on-screen HUD cells, cached for a fifth of a second ---------------------
    private static Player  _hudFor;
    /// <summary>
    /// When the cached HUD cells expire, in unscaled time.
    /// </summary>
    private static float   _hudUntil;
    private static bool    _hudBound;
    private static MethodInfo _itemIn, _isOpen, _keyLabel;
    private static PropertyInfo _cellKind, _cellIndex;
    /// <summary>
    /// Group on its food-and-arrows strip, kept so `Restore` can show it again.
    /// </summary>
    private static CanvasGroup _hudOwn;
    // Its food-and-arrows strip beside the health panel is hidden; Elrivia draws those cells itself.
    internal static void HideOwnHud() {
      // Looked up until found; the strip sits beside the health panel under the same parent.
      if (_hudOwn == null) {
        var strip = Hud.instance != null && Hud.instance.m_healthPanel != null ? Hud.instance.m_healthPanel.parent.Find("Valheiman food and arrows") : null;
        if (strip == null) return;
        _hudOwn = strip.GetComponent<CanvasGroup>() ?? strip.gameObject.AddComponent<CanvasGroup>();
      }
      // Hidden through its group while staying active.
      if (_hudOwn.alpha != 0f) { _hudOwn.alpha = 0f; _hudOwn.blocksRaycasts = false; }
    }
  }
}
