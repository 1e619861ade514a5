using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Elrivia;

namespace PriteVel
{
    // config/elrivia.ui/theme.json, watched and live-reloaded.
    //
    // colours: #RRGGBB or #RRGGBBAA (alpha optional).
    // radius: corner radius in px. uiScale scales every panel with it.
    // font: Elrivia, Norse or Serif.
    // glass is the main theme fill; glassLine, line2 and raised are its edge, contrast line and hover tint.
    // text/dim/mute are the text colours, brightest to dimmest.
    // accent is the selected and confirmed colour, accentSoft its tint; ember a warning, emberSoft its tint;
    // health, stamina and eitr are the bar colours. accentSoft writes back when accent changes.
    [Serializable]
    internal class ThemeData
    {
        // 0: the pre-migration palette; the stock defaults then move to what this mod ships
        public int migrated; public bool devBadge;   // the panel's dev tag (dev copies only)
        public string glass = "#262323C5", glassLine = "#FFFFFF26", line2 = "#FFFFFF33", raised = "#2A2B30F2", raised2 = "#2C2C32E6";
        public string text = "#ECEEED", dim = "#B4B4BA", mute = "#80808A";
        public string accent = "#EC8219", accentSoft = "#EC821924", ember = "#F2703A", warnText = "#E4892D", emberSoft = "#F2703A29";
        public string health = "#E5484D", stamina = "#F5B942", eitr = "#740DFF";
        public float radius = 12f;
        public float uiScale = 1f;
        public float textSize = 15f;
        public string font = "Elrivia";      // Elrivia, Norse or Serif
        public float textScale = 1f;
    }

    internal sealed class Theme : IDisposable
    {
        /// <summary>
        /// The theme as drawn: the file's values with the opacity knobs and the Wood style applied
        /// (ThemeOpacity). The file itself keeps the raw values in _raw.
        /// </summary>
        internal ThemeData D { get; private set; } = new ThemeData();
        private ThemeData _raw = new ThemeData();
        internal event Action<ThemeData> Changed;

        private readonly string _file;
        private FileSystemWatcher _watch;
        /// <summary>
        /// Watcher events arrive off the main thread; Tick reads the flag on the main thread.
        /// </summary>
        private volatile bool _dirty;

        internal Theme(string configDir)
        {
            string dir = Path.Combine(configDir, "elrivia.ui");
            Directory.CreateDirectory(dir);
            _file = Path.Combine(dir, "theme.json");
            // The first run writes the defaults out so there is a file to edit and watch; it holds
            // migrated 0, so Migrate then marks it and rewrites it.
            if (!File.Exists(_file)) File.WriteAllText(_file, JsonUtility.ToJson(_raw, true));
            Read();
            Migrate();
            // Editors that save by writing a new file and renaming it fire Created or Renamed
            // rather than Changed, so all three set the flag.
            _watch = new FileSystemWatcher(dir, "theme.json") { NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
            _watch.Changed += (_, __) => _dirty = true;
            _watch.Created += (_, __) => _dirty = true;
            _watch.Renamed += (_, __) => _dirty = true;
            _watch.EnableRaisingEvents = true;
        }

        // applied from the main thread so the open panel rebuilds with the new theme.
        internal void Tick()
        {
            if (!_dirty) return;
            // The flag is cleared before Read, so a write that lands during Read sets it again and
            // is picked up next Tick. A failed read of a half-written file keeps the old D and
            // waits for the next event.
            _dirty = false;
            if (Read()) { Log.Info("theme.json applied"); Changed?.Invoke(D); }
        }

        // the palette this mod shipped before, in the old shape so only still-default colours move.
        private static readonly (string, string)[] Old =
        {
            ("glass", "#141416EB"), ("line2", "#FFFFFF29"),
            ("accent", "#22D67E"), ("accentSoft", "#22D67E24"),
            ("warnText", "#F59B75"), ("eitr", "#5AA9FF"),
        };

        private void Migrate()
        {
            // migrated is stored in the file, so this runs once per file.
            if (_raw.migrated >= 1) return;
            ThemeData shipped = new();
            bool any = false;
            foreach ((string k, string v) in Old)
            {
                FieldInfo f = typeof(ThemeData).GetField(k);
                // Only a colour still equal to the old default moves, ignoring case. For example
                // accent "#22d67e" becomes "#EC8219", while a colour the user changed stays.
                if (!string.Equals((string)f.GetValue(_raw), v, StringComparison.OrdinalIgnoreCase)) continue;
                f.SetValue(_raw, f.GetValue(shipped));
                any = true;
            }
            // The file is written even when nothing moved, so the marker persists and the check is
            // not repeated.
            _raw.migrated = 1;
            D = ThemeOpacity.Scaled(_raw);
            try { File.WriteAllText(_file, JsonUtility.ToJson(_raw, true)); if (any) Log.Info("theme.json: the old green defaults moved to the new orange ones"); }
            catch (Exception e) { Log.Warn("theme.json not updated: " + e.Message); }
        }

        // the text steps; font or scale change, write on a real change only.
        internal void SetText(string font, float scale)
        {
            // Any other name, including null, falls back to Elrivia.
            font = font == "Norse" || font == "Serif" ? font : "Elrivia";
            // Snaps to steps of 0.05, then clamps. For example 1.23 → 24.6 → 25 → 1.25, and 2.0
            // becomes 1.4.
            scale = Mathf.Clamp(Mathf.Round(scale * 20f) / 20f, 0.8f, 1.4f);
            // Floats are compared approximately; an unchanged font and scale cause no write and no
            // event.
            if (_raw.font == font && Mathf.Approximately(_raw.textScale, scale)) return;
            _raw.font = font; _raw.textScale = scale;
            try { File.WriteAllText(_file, JsonUtility.ToJson(_raw, true)); } catch (Exception e) { Log.Warn("theme.json not saved: " + e.Message); }
            Rescale();
        }

        // colour picker: write one colour, keep a ring tint in step, write the file on a real change.
        internal void Set(string token, string hex)
        {
            // An unknown token or a non-string field writes nothing and raises no event.
            if (!Put(token, hex)) return;
            try { File.WriteAllText(_file, JsonUtility.ToJson(_raw, true)); } catch (Exception e) { Log.Warn("theme.json not saved: " + e.Message); }
            Rescale();
        }

        // the opacity knobs or the Style changed (or the file's values did): derive the drawn
        // theme again from the raw one and restyle with it; the file is not touched.
        internal void Rescale()
        {
            D = ThemeOpacity.Scaled(_raw);
            Changed?.Invoke(D);
        }

        // dragging: live, not on disk until the picker closes.
        internal void Preview(string token, string hex) { if (Put(token, hex)) Rescale(); }
        // esc: put back whatever the disk says.
        internal void Revert() { if (Read()) Changed?.Invoke(D); }

        // one colour by field name; accentSoft follows accent.
        private bool Put(string token, string hex)
        {
            FieldInfo f = typeof(ThemeData).GetField(token);
            if (f == null || f.FieldType != typeof(string)) return false;
            f.SetValue(_raw, hex);
            // Keeps the #RRGGBB part and fixes the alpha at 24. For example "#EC8219F0" gives
            // "#EC821924"; a shorter value (like "#FFF") leaves accentSoft as it is.
            if (token == "accent" && hex != null && hex.Length >= 7) _raw.accentSoft = hex.Substring(0, 7) + "24";
            return true;
        }

        private bool Read()
        {
            try
            {
                // Reading into a fresh ThemeData lets keys missing from the file take the defaults
                // instead of the previous values. D and _raw are replaced only after the parse
                // succeeds.
                ThemeData d = new();
                JsonUtility.FromJsonOverwrite(File.ReadAllText(_file), d);
                _raw = d;
                D = ThemeOpacity.Scaled(d);
                return true;
            }
            catch (Exception e) { Log.Warn("theme.json not applied: " + e.Message); return false; }
        }

        // "#RRGGBB" or "#RRGGBBAA" -> colour (alpha when present), magenta when unreadable.
        internal static Color C(string hex)
        {
            // The magenta makes an unreadable value visible on screen.
            return ColorUtility.TryParseHtmlString(hex, out Color c) ? c : Color.magenta;
        }
        // the same colour at another alpha.
        internal static Color A(Color c, float alpha) { c.a = alpha; return c; }
        // our orange, softened: the warning text colour.
        internal static Color SoftEmber(ThemeData t) { return C(t.warnText); }

        public void Dispose()
        {
            // Events stop before disposal, and the null makes a second Dispose do nothing.
            if (_watch != null) { _watch.EnableRaisingEvents = false; _watch.Dispose(); _watch = null; }
        }
    }
}
