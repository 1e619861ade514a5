using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace PriteVel
{
    /// <summary>
    /// One pluggable piece's saved place. Anchor is a grid cell on the 3x3 screen grid (top-left to
    /// bottom-right), or -1 when the piece is at its captured default. x and y are a pixel offset
    /// from that cell's pivot anchor on the full-resolution canvas — origin at the canvas's
    /// top-left, y down, which is where the mouse lives. order is where the piece's wrapper node
    /// stands among its siblings, for the pieces that could be placed behind the ring or a full
    /// screen; -1 is first, 0 is unchanged, 1 is last.
    /// </summary>
    internal class PieceState
    {
        /// <summary>
        /// Read accepts anchor -1 to 8 in v2 and 0 to 8 in v1.
        /// </summary>
        public string id;
        public int anchor;
        public float x, y;
        public float scale = 1f;
        public float alpha = 1f;
        public int order;
        public bool off;
        public Dictionary<string, float> opts = new Dictionary<string, float>();
        /// <summary>True when the piece has a saved grid position rather than sitting at its captured default.</summary>
        internal bool Placed => anchor >= 0;

        /// <summary>Keeps this piece's own place while carrying over everything else the older state knew about it.</summary>
        internal PieceState Keep(PieceState old)
        {
            if (old != null)
            {
                // id, anchor, x and y stay this state's own.
                scale = old.scale; alpha = old.alpha; order = old.order; off = old.off;
                // A fresh dictionary, so the two states never share options.
                opts = new Dictionary<string, float>(old.opts);
            }
            return this;
        }

        /// <summary>A copy sharing nothing, so an Undo line keeps the place it recorded even when the record (or the piece) is still in use.</summary>
        internal PieceState Copy() { var s = (PieceState)MemberwiseClone(); s.opts = new Dictionary<string, float>(opts); return s; }
    }

    /// <summary>Every pluggable piece's place, id by id.</summary>
    internal class LayoutData
    {
        public int v = 1;
        public List<PieceState> pieces = new List<PieceState>();
        public bool grid = true;
        public int gridSize = 16;      // Layout-Mode-only helper: alignment points in pixels, per axis.
        public bool snapPieces = true; // ...edges against neighbours and the screen centre lines.
        public List<string> tabOrder = new List<string>(); // the Split tab row's strip, as saved
        public int style = -1;         // -1 follows the host's settings; 0 and 1 are the styles' indices
        internal const int MaxOpts = 32;

        /// <summary>
        /// Invariant culture keeps '.' as the decimal point, since ',' separates fields. "0.##"
        /// keeps at most two decimals: 2 becomes "2" and 0.3333 becomes "0.33".
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static string F(float f) => f.ToString("0.##", Inv);

        /// <summary>Identity (a name, or a tab name embedded in one) — printable, no separators, bounded.</summary>
        internal static bool NameOk(string k)
        {
            // Names are 1 to 40 characters. The separators | , ; and = can never pass the check
            // below.
            if (k.Length == 0 || k.Length > 40) return false;
            foreach (char c in k)
                if (!char.IsLetterOrDigit(c) && c != ' ' && c != '_' && c != '.' && c != '-') return false;
            return true;
        }

        static bool KeyOk(string k)
        {
            if (k.Length == 0 || k.Length > 24) return false;
            // Only ASCII a to z and 0 to 9, 1 to 24 long, so a key never holds '=' or a separator.
            foreach (char c in k) if (c < 'a' || c > 'z') if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>Writes the "v2" format; <see cref="Read"/> also takes "v1", whose pieces have exactly eight fields.</summary>
        internal string Write()
        {
            // Header fields are version, grid, grid size and snap, which are exactly the four
            // fields Read requires.
            var sb = new StringBuilder("v2|").Append(grid ? 1 : 0).Append('|').Append(gridSize).Append('|').Append(snapPieces ? 1 : 0);
            foreach (var p in pieces)
            {
                // Eight fixed fields, then key=value options.
                sb.Append('|').Append(p.id).Append(',').Append(p.anchor).Append(',').Append(F(p.x)).Append(',').Append(F(p.y))
                  .Append(',').Append(F(p.scale)).Append(',').Append(F(p.alpha)).Append(',').Append(p.order).Append(',').Append(p.off ? 1 : 0);
                foreach (var kv in p.opts) sb.Append(',').Append(kv.Key).Append('=').Append(F(kv.Value));
            }
            if (style >= 0) sb.Append("|style:").Append(style);
            // An empty list is left out, since an empty "tabs:" entry would read back as one
            // empty, invalid name.
            if (tabOrder.Count > 0) sb.Append("|tabs:").Append(string.Join(";", tabOrder));
            return sb.ToString();
        }

        /// <summary>Null on junk, including any single malformed entry.</summary>
        internal static LayoutData Read(string text)
        {
            var lines = text?.Split('|');
            // Null text counts as junk.
            if (lines == null || lines.Length < 4 || (lines[0] != "v1" && lines[0] != "v2")) return null;
            bool v2 = lines[0] == "v2";
            var d = new LayoutData
            {
                grid = lines[1] == "1",
                gridSize = int.TryParse(lines[2], out int gs) ? Mathf.Clamp(gs, 4, 128) : 16,
                snapPieces = lines[3] == "1"
            };
            for (int i = 4; i < lines.Length; i++)
            {
                if (v2 && lines[i].StartsWith("style:"))
                {
                    // Only exactly style:0 or style:1 is accepted, and the digit is then read off
                    // the seventh character.
                    if (lines[i] != "style:0" && lines[i] != "style:1") return null;
                    d.style = lines[i][6] - '0';
                }
                else if (v2 && lines[i].StartsWith("tabs:"))
                {
                    var names = lines[i].Substring(5).Split(';');
                    // The tab list shares the MaxOpts cap of 32 names.
                    if (names.Length > MaxOpts) return null;
                    foreach (var t in names) { if (!NameOk(t)) return null; d.tabOrder.Add(t); }
                }
                else
                {
                    var f = lines[i].Split(',');
                    // v1 pieces carry no options. The id must be 1 to 32 characters, and its
                    // characters are not checked here.
                    if (f.Length < 8 || f.Length > 8 + MaxOpts || (!v2 && f.Length != 8) || f[0].Length == 0 || f[0].Length > MaxOpts) return null;
                    // Using & rather than && makes every TryParse run, so every out variable is
                    // definitely assigned.
                    bool ok = int.TryParse(f[1], out int a) & float.TryParse(f[2], NumberStyles.Float, Inv, out float x)
                        & float.TryParse(f[3], NumberStyles.Float, Inv, out float y) & float.TryParse(f[4], NumberStyles.Float, Inv, out float sc)
                        & float.TryParse(f[5], NumberStyles.Float, Inv, out float al) & int.TryParse(f[6], out int ord);
                    // Anchor -1 (captured default) exists only in v2.
                    if (!ok || a < (v2 ? -1 : 0) || a > 8 || float.IsNaN(x) || float.IsNaN(y) || float.IsInfinity(x) || float.IsInfinity(y)) return null;
                    var s = new PieceState
                    {
                        id = f[0], anchor = a, x = Mathf.Clamp(x, -10000f, 10000f), y = Mathf.Clamp(y, -10000f, 10000f),
                        scale = Mathf.Clamp(sc, 0.5f, 2f), alpha = Mathf.Clamp(al, 0.1f, 1f), order = ord, off = f[7] == "1"
                    };
                    for (int j = 8; j < f.Length; j++)
                    {
                        int eq = f[j].IndexOf('=');
                        // eq < 1 rejects both a missing '=' and an empty key.
                        if (eq < 1 || !KeyOk(f[j].Substring(0, eq))) return null;
                        if (!float.TryParse(f[j].Substring(eq + 1), NumberStyles.Float, Inv, out float val) || float.IsNaN(val) || float.IsInfinity(val)) return null;
                        // A repeated key keeps its last value.
                        s.opts[f[j].Substring(0, eq)] = val;
                    }
                    d.pieces.Add(s);
                }
            }
            return d;
        }
    }
}
