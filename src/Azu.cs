using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PriteVel
{
    /// <summary>
    /// AzuExtendedPlayerInventory driving the inventory. When this mod is loaded
    /// it owns the bag: its rows, its extra slots and its save. Ours steps back,
    /// so the two never fight over the same slots.
    /// </summary>
    internal static class Azu
    {
        internal const string Guid = "Azumatt.AzuExtendedPlayerInventory";

        static bool? _on;

        /// <summary>AzuEPI's Extra Inventory Rows setting (0 when it is not there).</summary>
        internal static int ExtraRows
        {
            get
            {
                if (!_on.HasValue) Bind();
                // BoxedValue is only trusted when it is an int; anything else counts as 0 extra
                // rows.
                return _extraRows != null && _extraRows.BoxedValue is int i ? i : 0;
            }
        }

        /// <summary>Whether AzuEPI is loaded; its config is read on the first ask.</summary>
        internal static bool Drives
        {
            get
            {
                if (!_on.HasValue) Bind();
                return _on == true;
            }
        }

        static MethodInfo _addedRows;
        static ConfigEntryBase _eqRow, _extraRows;

        static void Bind()
        {
            // False by default; set back to null only while AzuEPI may still be coming, so the
            // next ask binds again.
            _on = false;
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info))
            {
                // Its Awake may not have run yet when we look (loading order).
                if (!Epic.Started) _on = null;   // ask again later
                return;
            }
            // Registered but without an instance yet: its config cannot be read, so the lookup is
            // retried on a later ask.
            if (info.Instance == null) { _on = null; /* not awake yet */ return; }
            _on = true;
            // May be null on builds of its API without GetAddedRows; then every row counts as a
            // normal row.
            _addedRows = info.Instance.GetType().Assembly.GetType("AzuEPI.API")
                ?.GetMethod("GetAddedRows", new[] { typeof(int) });
            foreach (var kv in info.Instance.Config)
            {
                if (kv.Key.Section == "2 - Inventory" && kv.Key.Key == "Enable Equipment Row")
                    _eqRow = kv.Value;
                if (kv.Key.Section == "2 - Inventory" && kv.Key.Key == "Extra Inventory Rows")
                    _extraRows = kv.Value;
                // These two are matched by key alone, in any section.
                if (kv.Key.Key == "One Utility Item At A Time") _oneUtility = kv.Value;
                if (kv.Key.Key == "Show Quick Slots on HUD") _quickHud = kv.Value;
            }
            UtilityRule();
            Log.Info($"AzuEPI {info.Metadata.Version} found: it owns the inventory rows and slots; " +
                     "PriteVel's own rows stand aside" +
                     (_addedRows == null ? " (its API has no GetAddedRows: every row counts as a normal row)" : ""));
        }

        static ConfigEntryBase _oneUtility;

        /// <summary>
        /// Mirrors our UtilityTogether setting into AzuEPI's One Utility Item At A
        /// Time. Only an actual change touches the config, so the same value is not
        /// written and saved again.
        /// </summary>
        internal static void UtilityRule()
        {
            if (_on != true || _oneUtility == null) return;
            try
            {
                // The two settings are inverse: UtilityTogether true means AzuEPI's rule Off.
                // Enum.Parse throws if its enum has no such name, which the catch logs.
                object v = Enum.Parse(_oneUtility.SettingType, Cfg.UtilityTogether.Value ? "Off" : "On");
                if (!Equals(_oneUtility.BoxedValue, v)) _oneUtility.BoxedValue = v;
            }
            catch (Exception e) { Log.Warn("AzuEPI One Utility Item At A Time: " + e.Message); }
        }

        static float _ruleAt;

        /// <summary>
        /// Runs every frame from LateUpdate, once every plugin's Awake has run: binds AzuEPI if it
        /// was not ready at the first ask, and puts our utility rule back (checked once a second)
        /// if AzuEPI or a server sync rewrote One Utility Item At A Time.
        /// </summary>
        internal static void Later()
        {
            if (!_on.HasValue) Bind();
            if (_on != true || Time.unscaledTime < _ruleAt) return;
            _ruleAt = Time.unscaledTime + 1f;
            UtilityRule();
        }

        static ConfigEntryBase _quickHud;
        /// <summary>
        /// Whether AzuEPI shows its quick slots on the HUD (true unless its setting is Off).
        /// </summary>
        internal static bool QuickOnHud => _quickHud == null || _quickHud.BoxedValue?.ToString() != "Off";

        // The equipment row can have been switched off there: then no rows need
        // giving back.
        internal static bool EquipmentRow => _eqRow == null || _eqRow.BoxedValue?.ToString() == "On";

        static int _rowsFrame = -1, _rows;
        /// <summary>Rows that mean the bag and not the equipment row.</summary>
        internal static int NormalRows
        {
            get
            {
                // Computed at most once per frame, as it is asked for many cells in a row.
                if (_rowsFrame == Time.frameCount) return _rows;
                _rowsFrame = Time.frameCount;
                var p = Player.m_localPlayer;
                // With no local player the vanilla four rows are assumed.
                if (p == null) return _rows = 4;
                var inv = p.GetInventory();
                int added = 0;
                if (EquipmentRow && _addedRows != null)
                {
                    try { added = (int)_addedRows.Invoke(null, new object[] { inv.GetWidth() }); }
                    catch (Exception e) { Log.Warn("AzuEPI GetAddedRows: " + e.Message); _addedRows = null; }
                }
                // Never below one row; e.g. height 7 with 3 added rows gives 4.
                return _rows = Mathf.Max(1, inv.GetHeight() - added);
            }
        }

        // AzuEPI's armour slot names.
        static readonly string[] ArmourSlots =
        {
            "$azu_epi_helmet", "$azu_epi_chest", "$azu_epi_legs",
            "$azu_epi_shoulder", "$azu_epi_utility", "$azu_epi_trinket",
        };
        static readonly Dictionary<int, Slot> _slots = new();

        internal static readonly string[] DollNames = { "Head", "Chest", "Legs", "Cape", "Belt", "Trinket" };

        internal struct Slot { internal bool Known, Armour, Quick; internal string Name, Orig; }

        static System.Reflection.MethodInfo _atPos, _desc;
        static float _slotsAt;

        /// <summary>What the bag slot AT a player's cell holds, by its own data (AzuEPI's API).</summary>
        internal static Slot SlotAt(Inventory inv, int x, int y)
        {
            if (!Drives || inv == null) return default;
            // The answer for a cell is stable while the bag stands, so it is kept
            // and re-asked every couple of seconds to cover a rules change or a
            // moved bag.
            if (Time.unscaledTime - _slotsAt > 2f) { _slotsAt = Time.unscaledTime; _slots.Clear(); }
            // Unique key only while x stays under 64: (3,2) becomes 131.
            int key = y * 64 + x;
            if (_slots.TryGetValue(key, out var known)) return known;
            var s = default(Slot);
            try
            {
                // API.TryGetSlotIndexAtGridPos / TryGetSlotDescriptor (AzuEPI).
                if (_atPos == null)
                {
                    var api = Types.Find("AzuEPI.API");
                    _atPos = AccessTools.Method(api, "TryGetSlotIndexAtGridPos");
                    _desc = AccessTools.Method(api, "TryGetSlotDescriptor",
                        new[] { typeof(int), Types.Find("AzuEPI.SlotDescriptor").MakeByRefType() });
                }
                // The third element is the out slot index, filled in by the call and read back as
                // a[2].
                var a = new object[] { inv, new Vector2i(x, y), 0 };
                if (_atPos != null && (bool)_atPos.Invoke(null, a))
                {
                    // The second element is the by-ref SlotDescriptor the call writes.
                    var b = new object[] { a[2], null };
                    if (_desc != null && (bool)_desc.Invoke(null, b) && b[1] != null)
                    {
                        var d = Traverse.Create(b[1]);
                        string orig = d.Property("OriginalName").GetValue<string>() ?? "";
                        s = new Slot
                        {
                            Known = true,
                            Quick = d.Property("IsQuickSlot").GetValue<bool>(),
                            Armour = Array.IndexOf(ArmourSlots, orig) >= 0,
                            Orig = orig,
                            Name = Localization.instance.Localize(d.Property("Name").GetValue<string>() ?? ""),
                        };
                    }
                }
            }
            catch (Exception e) { if (_slots.Count == 0) Log.Warn("AzuEPI slot lookup: " + e.Message); }
            // Failed or unknown cells are cached too, as default (Known false), until the next
            // reset.
            return _slots[key] = s;
        }

        /// <summary>Which doll figure an AzuEPI slot belongs to.</summary>
        internal static string DollSlot(Slot s)
        {
            // Unknown slots, including every cell while AzuEPI does not drive, map to no doll
            // figure.
            if (!s.Known) return null;
            switch (s.Orig)
            {
                case "$azu_epi_helmet": return "Head";
                case "$azu_epi_chest": return "Chest";
                case "$azu_epi_legs": return "Legs";
                case "$azu_epi_shoulder": return "Cape";
                case "$azu_epi_utility": return "Belt";
                case "$azu_epi_trinket": return "Trinket";
                case "$item_wishbone": return "Wishbone";
                case "$item_demister": return "Wisplight";
                default: return null;
            }
        }

        /// <summary>
        /// Whether AzuEPI favourites are asked at all: only when AzuEPI drives and
        /// neither AzuAutoStore nor Quick Stack Store is loaded.
        /// </summary>
        internal static bool Favouriting =>
            Drives && !Chainloader.PluginInfos.ContainsKey("Azumatt.AzuAutoStore") &&
            !Chainloader.PluginInfos.ContainsKey("goldenrevolver.quick_stack_store");

        /// <summary>The slot at a cell is an AzuEPI favourite (false when there is none).</summary>
        internal static bool Favourite(Inventory inv, int x, int y)
        {
            var p = Player.m_localPlayer;
            if (p == null || inv == null || !Favouriting) return false;
            // AzuEPI.Game.Favoriting.UserConfig: GetPlayerConfig/
            // IsSlotFavorited/IsItemNameOrSlotFavorited, looked up once.
            if (!_favBound)
            {
                _favBound = true;
                var cfg = Types.Find("AzuEPI.Game.Favoriting.UserConfig");
                _favCfg = AccessTools.Method(cfg, "GetPlayerConfig");
                _favSlot = AccessTools.Method(cfg, "IsSlotFavorited");
                _favItem = AccessTools.Method(cfg, "IsItemNameOrSlotFavorited");
                if (_favCfg == null || _favSlot == null || _favItem == null)
                    Log.Warn("AzuEPI favourites: not found, only Elrivia's locks keep items in place");
            }
            if (_favCfg == null || _favSlot == null || _favItem == null) return false;
            try
            {
                // The player config is fetched again only when the local player's ID changes.
                if (_favFor == null || _favId != p.GetPlayerID())
                {
                    _favId = p.GetPlayerID();
                    _favFor = _favCfg.Invoke(null, new object[] { _favId });
                }
                var it = inv.GetItemAt(x, y);
                // An occupied cell asks by item name or slot; an empty cell asks by slot only.
                return it != null ? (bool)_favItem.Invoke(_favFor, new object[] { it }) : (bool)_favSlot.Invoke(_favFor, new object[] { new Vector2i(x, y) });
            }
            catch (Exception e) { Log.Warn("AzuEPI favourites: " + e.Message); _favCfg = null; return false; }
        }

        static MethodInfo _favCfg, _favSlot, _favItem;
        static bool _favBound;
        static object _favFor;
        static long _favId;
    }
}
