/*
 * Keeps a per-character log of unlocked recipes, pieces and materials. It persists as a
 * tab-separated file plus a ".seen" counter file, both named after the player profile under the
 * BepInEx config path. Ensure binds to the current profile's file and loads it only when that path
 * changes. OnRecipe, OnPiece and OnItem append entries through Add, each tagged with the cause
 * last set by Cause. Seen counts how many leading entries have been viewed, and Version increases
 * on every change so readers can tell the list moved. The list is capped at Max, dropping the
 * oldest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace PriteVel {
    // Chronological record of what the character's compendium gained,
    // and how. Prefab-keyed on purpose: item NAMES may be localized strings,
    // and the same name can belong to two different prefabs.
    internal static class Unlocks {
        /// <summary>
        /// Stored as the first column of each row.
        /// </summary>
        internal const byte Recipe = 0, Piece = 1, Material = 2;
        // The kinds by name, for Entry.Kind. Boss is kept free for a defeated boss's line; nothing
        // records one yet, so a search for it finds none (-1).
        internal static class EntryKind {
            internal const byte Recipe = Unlocks.Recipe, Piece = Unlocks.Piece, Material = Unlocks.Material, Boss = 3;
        }
        internal const int Max = 2000;

        /// <summary>
        /// The fields map in order to the eight columns written by Line and parsed by Ensure.
        /// Minute is the minute of the in-game day (0-1439), and Unix is real UTC seconds.
        /// </summary>
        internal sealed class Entry {
            public byte Kind;
            public string Key;
            public string Cause;
            public string Station;
            public int Level;
            public int Day;
            public int Minute;
            public long Unix;
        }

        /// <summary>
        /// All is kept oldest first. Seen counts the leading entries already viewed.
        /// </summary>
        internal static readonly List<Entry> All = new List<Entry>();
        internal static int Seen;
        internal static int Version;

        private static string _file;
        private static string _cause;
        private static Dictionary<string, string> _prefabOf;
        private static Dictionary<string, CraftingStation> _stations;

        private static string FileFor() {
            // Null without a loaded profile, in which case nothing is bound or written.
            var p = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            return p == null ? null
                : Path.Combine(Paths.ConfigPath, "elrivia.ui", "unlocks", p.GetFilename() + ".tsv");
        }

        internal static void Ensure() {
            string file = FileFor();
            // A no-op when there is no profile or the same file is already bound, which keeps it
            // cheap for Add to call every time.
            if (file == null || file == _file) return;
            _file = file;
            All.Clear(); Seen = 0; Version++;
            try {
                if (File.Exists(file + ".seen")) int.TryParse(File.ReadAllText(file + ".seen"), out Seen);
                if (!File.Exists(file)) return;
                foreach (var row in File.ReadLines(file)) {
                    var f = row.Split('\t');
                    // Rows with fewer than eight fields are skipped. A parse error on any row ends
                    // the load in the catch, keeping the rows read before it.
                    if (f.Length < 8) continue;
                    All.Add(new Entry {
                        Kind = byte.Parse(f[0]), Key = f[1], Cause = f[2], Station = f[3],
                        Level = int.Parse(f[4]), Day = int.Parse(f[5]), Minute = int.Parse(f[6]),
                        Unix = long.Parse(f[7]),
                    });
                }
                // Overflow trims the oldest rows and shifts Seen with them. For example, 2005 rows
                // with Seen 1500 drops 5, sets Seen to 1495, and rewrites both files.
                if (All.Count > Max) {
                    int drop = All.Count - Max;
                    All.RemoveRange(0, drop);
                    Seen = Math.Max(0, Seen - drop);
                    Rewrite();
                }
            } catch (Exception e) { Log.Warn("unlocks: could not read " + file + ": " + e.Message); }
        }

        private static void Rewrite() {
            // Overwrites both files and throws on failure; each caller wraps it in a try.
            File.WriteAllLines(_file, All.Select(Line));
            File.WriteAllText(_file + ".seen", Seen.ToString());
        }

        private static string Line(Entry e) =>
            string.Join("\t", e.Kind, e.Key, e.Cause ?? "", e.Station ?? "",
                        e.Level, e.Day, e.Minute, e.Unix);

        internal static int Unseen => Math.Max(0, All.Count - Seen);

        internal static void Clear() {
            if (_file == null) return;
            All.Clear(); Seen = 0; Version++;
            try { Rewrite(); } catch (Exception e) { Log.Warn("unlocks: " + e.Message); }
        }

        internal static void MarkSeen() {
            if (_file == null || Seen == All.Count) return;
            Seen = All.Count;
            try { File.WriteAllText(_file + ".seen", Seen.ToString()); }
            catch (Exception e) { Log.Warn("unlocks: " + e.Message); }
        }

        private static void Add(byte kind, string key, string station, int level) {
            // Ensure runs first so the entry lands in the current profile's log. Nothing is
            // recorded without a profile.
            Ensure();
            if (_file == null) return;
            var env = EnvMan.instance;
            var e = new Entry {
                Kind = kind, Key = key, Cause = _cause, Station = station, Level = level,
                Day = env != null ? env.GetDay() : 0,
                Minute = env != null ? (int)(env.GetDayFraction() * 1440f) : 0,
                Unix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            };
            // The entry stays in memory even if the disk write below fails.
            All.Add(e);
            Version++;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                // At Max + 1 entries, the oldest is dropped, Seen steps back by one, and the whole
                // file is rewritten. Otherwise a single line is appended.
                if (All.Count > Max) { All.RemoveAt(0); Seen = Math.Max(0, Seen - 1); Rewrite(); }
                else File.AppendAllText(_file, Line(e) + "\n");
            } catch (Exception ex) { Log.Warn("unlocks: could not write: " + ex.Message); }
        }

        // Prefab name of an item; without a drop prefab it is looked up by
        // the item's shared name.
        internal static string ItemKey(ItemDrop.ItemData it) {
            if (it.m_dropPrefab != null) return it.m_dropPrefab.name;
            // Built once from ObjectDB, with the first prefab per shared name winning. An unknown
            // name falls back to the shared name itself. The cache lasts until Forget.
            if (_prefabOf == null && ObjectDB.instance != null) {
                _prefabOf = new Dictionary<string, string>();
                foreach (var pf in ObjectDB.instance.m_items) {
                    var d = pf ? pf.GetComponent<ItemDrop>() : null;
                    if (d != null && !_prefabOf.ContainsKey(d.m_itemData.m_shared.m_name))
                        _prefabOf[d.m_itemData.m_shared.m_name] = pf.name;
                }
            }
            return _prefabOf != null && _prefabOf.TryGetValue(it.m_shared.m_name, out var k)
                ? k : it.m_shared.m_name;
        }

        internal static void OnRecipe(Recipe r) {
            // Station and level are taken for quality 1 of the recipe.
            var st = r.GetRequiredStation(1);
            Add(Recipe, r.m_item.gameObject.name,
                st != null ? st.m_name : null,
                st != null ? r.GetRequiredStationLevel(1) : 0);
        }

        internal static void OnPiece(Piece p) =>
            Add(Piece, Utils.GetPrefabName(p.gameObject),
                p.m_craftingStation != null ? p.m_craftingStation.m_name : null, 0);

        internal static void OnItem(ItemDrop.ItemData it) => Add(Material, ItemKey(it), null, 0);

        internal static void Cause(string c) => _cause = c;

        internal static CraftingStation StationByName(string token) {
            if (string.IsNullOrEmpty(token)) return null;
            // Keyed by the station's m_name token, with the first prefab winning. It returns null
            // for an empty token or while no scene is loaded.
            if (_stations == null && ZNetScene.instance != null) {
                _stations = new Dictionary<string, CraftingStation>();
                foreach (var pf in ZNetScene.instance.m_prefabs) {
                    var s = pf ? pf.GetComponent<CraftingStation>() : null;
                    if (s != null && !_stations.ContainsKey(s.m_name)) _stations[s.m_name] = s;
                }
            }
            return _stations != null && _stations.TryGetValue(token, out var v) ? v : null;
        }

        // Name + icon for the list; tokens unknown to this build (renamed or
        // removed mods) keep their raw key so the line is still legible.
        internal static (string, Sprite) Resolve(string key) {
            if (string.IsNullOrEmpty(key)) return ("", null);
            // Tried in order: item prefab, then scene prefab with a Piece, then station token.
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(key) : null;
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop != null)
                return (Localization.instance.Localize(drop.m_itemData.m_shared.m_name),
                        drop.m_itemData.GetIcon());
            var pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(key) : null;
            var piece = pf != null ? pf.GetComponent<Piece>() : null;
            if (piece != null) return (Localization.instance.Localize(piece.m_name), piece.m_icon);
            var st = StationByName(key);
            if (st != null) return (Localization.instance.Localize(st.m_name), st.m_icon);
            return (Localization.instance.Localize(key), null);
        }

        // Drops the bound character's data and every cache that points at
        // scene objects.
        internal static void Forget() {
            // Clearing _file makes the next Ensure reload even for the same profile. That reload
            // also resets Seen and bumps Version.
            _file = null;
            All.Clear();
            _stations = null; _cause = null; _prefabOf = null;
        }
    }
}
