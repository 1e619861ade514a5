using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace PriteVel
{
    // Every colour in the UI, read from one file a player can edit.
    [Serializable] internal class ThemeData
    {
        /// <summary>
        /// Holds no colour and is not read in this file.
        /// </summary>
        public bool devBadge;
        public string glass = "#262323C5";  // panels, the dialog background, smelter cards
        public string glassLine = "#FFFFFF26"; // lines around panels and cards
        public string line2 = "#FFFFFF33";  // slider backs and separators
        public string raised = "#2A2B30F2"; // fields sitting on a panel
        public string raised2 = "#2C2C32E6"; // tooltips and hints
        public string text = "#ECEEED";
        public string dim = "#B4B4BA";
        public string mute = "#80808A";
        public string accent = "#EC8219";
        public string accentSoft = "#EC821924";
        public string ember = "#F2703A";
        public string warnText = "#E4892D"; // bullet marks, soft warnings
        public string emberSoft = "#F2703A29";
        public string health = "#E5484D";
        public string stamina = "#F5B942";
        public string eitr = "#740DFF";
        public float radius = 12f;    // corner radius of panels and cards
        public float uiScale = 1f;    // grows the dialog and its text together
        public float textSize = 15f;  // the base text size
    }

    // The theme file, loaded once and watched: edit it and the dialog and the smelter cards change
    // the moment it is saved, nothing to restart.
    internal sealed class Theme : IDisposable
    {
        // The old defaults get replaced with the current ones when found, so an old
        // theme file gets the orange look everyone now starts with.
        static readonly (string field, string value)[] Old =
        {
            ("glass", "#141416EB"), ("line2", "#FFFFFF29"), ("accent", "#22D67E"),
            ("accentSoft", "#22D67E24"), ("warnText", "#F59B75"), ("eitr", "#5AA9FF")
        };

        internal event Action<ThemeData> Changed;
        internal ThemeData D { get; private set; } = new ThemeData();

        readonly string _file;
        FileSystemWatcher _watch;
        /// <summary>
        /// Several watcher events for one save just set the flag again, so they collapse into a
        /// single reread on the next Tick.
        /// </summary>
        volatile bool _dirty; // set on the watcher thread, applied on the main thread

        internal Theme(string configDir)
        {
            var dir = Path.Combine(configDir, "elrivia.ui");
            Directory.CreateDirectory(dir);
            _file = Path.Combine(dir, "theme.json");
            // A missing file is written with the defaults first, so Read always has a file to
            // parse.
            if (!File.Exists(_file)) File.WriteAllText(_file, JsonUtility.ToJson(D, true));
            Read();
            // Migrate runs after Read so it compares against what the player's file actually
            // holds.
            Migrate();
            _watch = new FileSystemWatcher(dir, "theme.json")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            // Handlers only raise the flag: reading and notifying happen in Tick on the main
            // thread, where Unity objects may be touched.
            _watch.Changed += (_, __) => _dirty = true;
            _watch.Created += (_, __) => _dirty = true;
            _watch.Renamed += (_, __) => _dirty = true;
            _watch.EnableRaisingEvents = true;
        }

        internal void Tick()
        {
            // The flag is cleared before reading, so a save landing during the read sets it again
            // and is picked up next frame.
            if (!_dirty) return;
            _dirty = false;
            if (Read()) { Log.Info("theme.json applied"); Changed?.Invoke(D); }
        }

        // An old theme file keeps its old colours, so the first read rewrites
        // those same fields to the new defaults, and the player can still edit the result.
        void Migrate()
        {
            var fresh = new ThemeData();
            var moved = false;
            foreach (var (field, value) in Old)
            {
                var f = typeof(ThemeData).GetField(field);
                // A field is replaced only when it still equals the old default exactly (case
                // aside); a colour the player chose themselves is kept.
                if (string.Equals((string)f.GetValue(D), value, StringComparison.OrdinalIgnoreCase))
                { f.SetValue(D, f.GetValue(fresh)); moved = true; }
            }
            if (!moved) return;
            // A failed write is only logged; the migrated colours still apply for this session.
            try { File.WriteAllText(_file, JsonUtility.ToJson(D, true)); Log.Info("theme.json: the old green defaults moved to the new orange ones"); }
            catch (Exception e) { Log.Warn("theme.json not updated: " + e.Message); }
        }

        bool Read()
        {
            // Parsing fills a fresh ThemeData and swaps it in only on success, so a half-written
            // or broken file leaves the last good theme in place; fields missing from the file
            // fall back to defaults.
            try { var t = new ThemeData(); JsonUtility.FromJsonOverwrite(File.ReadAllText(_file), t); D = t; return true; }
            catch (Exception e) { Log.Warn("theme.json not applied: " + e.Message); return false; }
        }

        /// <summary>
        /// An unparsable colour shows as magenta instead of throwing, so a typo is visible in the
        /// UI.
        /// </summary>
        internal static Color C(string hex) => ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.magenta;

        // The warning text colour.
        internal static Color SoftEmber(ThemeData t) => C(t.warnText);

        public void Dispose()
        { if (_watch != null) { _watch.EnableRaisingEvents = false; _watch.Dispose(); _watch = null; } }
    }
}
