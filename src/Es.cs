/*
 * Detects another slot plugin through the BepInEx chainloader and binds its API and slot types
 * once by reflection. It then serves that plugin's player row count and slot list through cached
 * reads: the row count is refreshed once per frame, the slot list at most once per second. At
 * looks a slot up by grid cell through an index that Slots rebuilds together with the list. A
 * reflected member that throws is set to null, so later reads fall back. The string helpers map
 * the plugin's slot ids to doll cells and to zero-based quick, food and ammo indexes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace PriteVel
{
    // Nothing here is ours: other mods' own rules for their own slots, read so each one has a say.

    // ExtraSlots, read only: its API and its slot list, bound by reflection.
    internal static class Es
    {
        internal const string Guid = "shudnal.ExtraSlots";
        internal struct Slot { internal string Id, Key, Name; internal Vector2i Cell; internal bool Active; }

        /// <summary>
        /// Null means not yet decided; once set, Drives returns it without asking the chainloader
        /// again.
        /// </summary>
        private static bool? _on;

        internal static bool Drives
        {
            get
            {
                if (_on != null) return _on.Value;
                // A miss is cached only after Epic.Started. Before that, each read asks the
                // chainloader again.
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info))
                {
                    if (Epic.Started) _on = false;
                    return false;
                }
                // A plugin entry with no instance yet answers false without caching, so a later
                // read can still bind.
                if (info.Instance == null) return false;
                _on = true;
                Bind(info.Instance.GetType().Assembly);
                return true;
            }
        }

        private static void Bind(Assembly asm)
        {
            // Types are found by full name. A missing type leaves every member read from it null,
            // and the readers below treat null as unavailable.
            var api = asm.GetType("ExtraSlots.API");
            var slots = asm.GetType("ExtraSlots.Slots");
            var rec = asm.GetType("ExtraSlots.Slots+Slot");
            _heightPlayer = api != null ? AccessTools.Method(api, "GetInventoryHeightPlayer") : null;
            _slotsField = slots != null ? AccessTools.Field(slots, "slots") : null;
            // The slot collection may be a static field or a static property. The property is
            // tried only when the field is absent.
            if (_slotsField == null && slots != null) _slotsProp = AccessTools.Property(slots, "slots");
            if (rec != null)
            {
                _id = AccessTools.Property(rec, "ID");
                _active = AccessTools.Property(rec, "IsActive");
                _grid = AccessTools.Property(rec, "GridPosition");
                _name = AccessTools.Property(rec, "Name");
                _shortcut = AccessTools.Method(rec, "GetShortcutText");
            }
            Log.Info($"ExtraSlots found: its slot rows own the inventory grid, Elrivia's rows stand aside; API {(api != null && _heightPlayer != null ? "bound" : "missing")}, slots {(_id != null && _grid != null ? "bound" : "missing")}");
        }

        /// <summary>
        /// _rowsFrame holds the frame of the last computation, so repeated reads within one frame
        /// reuse _rows.
        /// </summary>
        private static int _rowsFrame = -1, _rows = 4;
        internal static int NormalRows
        {
            get
            {
                if (_rowsFrame == Time.frameCount) return _rows;
                _rowsFrame = Time.frameCount;
                var p = Player.m_localPlayer;
                // With no local player, 4 is returned and cached for this frame.
                if (p == null) return _rows = 4;
                if (_heightPlayer != null)
                {
                    try { return _rows = Math.Max(1, (int)_heightPlayer.Invoke(null, null)); }
                    catch (Exception e) { Log.Warn("ExtraSlots GetInventoryHeightPlayer: " + e.Message); _heightPlayer = null; }
                }
                // Fallback of the grid height minus 5, floored at 1; for example, a height of 9
                // gives 4 rows.
                return _rows = Math.Max(1, p.GetInventory().GetHeight() - 5);
            }
        }

        private static readonly List<Slot> _list = new List<Slot>();
        private static float _listAt = -1f;
        private static readonly Dictionary<int, int> _byCell = new Dictionary<int, int>();
        internal static List<Slot> Slots
        {
            get
            {
                // _listAt is the unscaled time one second after the last rebuild. The same list
                // instance is cleared and refilled, so a caller holding it sees it change.
                if (Time.unscaledTime < _listAt) return _list;
                _listAt = Time.unscaledTime + 1f;
                _list.Clear(); _byCell.Clear();
                // Without the id or grid-position members, the list stays empty.
                if (_id == null || _grid == null) return _list;
                try
                {
                    var all = (_slotsField != null ? _slotsField.GetValue(null) : _slotsProp?.GetValue(null)) as IEnumerable;
                    if (all == null) return _list;
                    foreach (var s in all)
                    {
                        if (s == null) continue;
                        var id = _id.GetValue(s) as string;
                        // Entries with no id, or an id of "Empty", are skipped.
                        if (string.IsNullOrEmpty(id) || id == "Empty") continue;
                        var slot = new Slot
                        {
                            Id = id,
                            Cell = (Vector2i)_grid.GetValue(s),
                            Active = _active == null || (bool)_active.GetValue(s),
                            Key = _shortcut != null ? _shortcut.Invoke(s, null) as string ?? "" : "",
                            Name = _name != null ? _name.GetValue(s) as string ?? id : id,
                        };
                        // The index key is y*128+x, which stays distinct for x from 0 to 127; for
                        // example, cell (3,2) gives 259. A later slot on the same cell overwrites
                        // the earlier index.
                        _byCell[slot.Cell.y * 128 + slot.Cell.x] = _list.Count;
                        _list.Add(slot);
                    }
                }
                catch (Exception e) { Log.Warn("ExtraSlots slots: " + e.Message); _id = null; }
                return _list;
            }
        }

        internal static bool At(int x, int y, out Slot s)
        {
            // Reading Slots first rebuilds _byCell when it is stale, so the stored index matches
            // list.
            var list = Slots;
            s = default;
            if (!_byCell.TryGetValue(y * 128 + x, out var i)) return false;
            s = list[i];
            return true;
        }

        // The doll cell an ExtraSlots equipment slot stands for.
        internal static string DollCell(string id)
        {
            switch (id)
            {
                case "Helmet": return "Head";
                case "Chest": return "Chest";
                case "Legs": return "Legs";
                case "Shoulder": return "Cape";
                case "Utility": return "Belt";
                case "Trinket": return "Trinket";
                case "ExtraUtility1": return "Wishbone";
                case "ExtraUtility2": return "Wisplight";
            }
            return null;
        }
        /// <summary>
        /// A one-based numeric suffix becomes a zero-based index: "Quick3" gives 2. A bare or
        /// non-numeric suffix fails TryParse and gives -1. Food and Ammo work the same way.
        /// </summary>
        internal static int Quick(string id) { return id.StartsWith("Quick") && int.TryParse(id.Substring(5), out var n) ? n - 1 : -1; }
        internal static int Food(string id) { return id.StartsWith("Food") && int.TryParse(id.Substring(4), out var n) ? n - 1 : -1; }
        internal static int Ammo(string id) { return id.StartsWith("Ammo") && int.TryParse(id.Substring(4), out var n) ? n - 1 : -1; }
        /// <summary>
        /// Case-insensitive substring match, so any id containing "ring" or "neck" counts.
        /// </summary>
        internal static bool IsRing(string id) { return id.IndexOf("Ring", StringComparison.OrdinalIgnoreCase) >= 0 || id.IndexOf("Neck", StringComparison.OrdinalIgnoreCase) >= 0; }

        /// <summary>
        /// These stay null until Bind, and a null member means that read falls back or returns
        /// nothing.
        /// </summary>
        private static MethodInfo _heightPlayer, _shortcut;
        private static FieldInfo _slotsField;
        private static PropertyInfo _slotsProp, _id, _active, _grid, _name;
    }
}
