using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace PriteVel;

/// <summary>Layout presets, the shareable layout strings, the per-character layout files, and the
/// once-per-character migration that puts the classic layout in front of a character's old one.
///
/// A shared string carries its length in front of its text, so a damaged copy is refused rather
/// than loaded.</summary>
internal static class Presets
{
    /// <summary>
    /// Import reads any other text starting with "JUI" as coming from a newer PriteVel.  A new
    /// format must therefore keep "JUI" and change what follows it.
    /// </summary>
    private const string Prefix = "JUI1:";   // file version
    /// <summary>The longest text, and the longest decompressed body, an import accepts.</summary>
    private const int MaxLength = 64 * 1024;

    private const string Classic =
        "v2|1|16|1" +
        "|style:1" +
        "|hotbar,-1,0,0,1,1,0,0,hideempty=0" +
        "|tools,-1,0,0,1,1,0,0,heldonly=0,hideempty=0,tile=1" +
        "|food,-1,0,0,1,1,0,0,tile=1,hideempty=0" +
        "|meads,-1,0,0,1,1,0,0,tile=1,hideempty=0" +
        "|quiver,-1,0,0,1,1,0,0,tile=1,hideempty=0" +
        "|pov-arrows,-1,0,0,1,1,0,0,tile=1,hideempty=0" +
        "|minimap,-1,0,0,1,1,0,0,size=174,coords=1,clock=1,wind=1" +
        "|nameplates,-1,0,0,1,1,0,0,framed=1" +
        "|vitals,-1,0,0,1,1,0,0,labels=1" +
        "|food-pips,-1,0,0,1,1,0,0,time=1" +
        "|held,-1,0,0,1,1,0,0,show=1|hints-left,-1,0,0,1,1,0,0,show=1" +
        "|hints-right,-1,0,0,1,1,0,0,show=1" +
        "|key-bar,-1,0,0,1,1,0,0,show=1";

    internal const string Default =
        "v2|1|16|1" +
        "|style:0" +
        "|hints-left,6,16,-93,1,1,0,0" +
        "|vitals,7,0,-80,1,1,0,0" +
        "|held,7,0,-174,1,1,0,0" +
        "|key-bar,7,0,-232,1,1,0,0" +
        "|food-pips,7,-273.42,-176,1,1,0,0,size=36.71";

    private const string Minimal =
        "v2|1|16|1" +
        "|style:0" +
        "|hints-left,6,16,-93,1,1,0,0" +
        "|vitals,7,0,-80,1,1,0,0" +
        "|held,7,0,-174,1,1,0,0" +
        "|key-bar,7,0,-232,1,1,0,0" +
        "|food-pips,7,-273.42,-176,1,1,0,0,size=36.71";

    /// <summary>Set in a character's data once the migration has run, so it never runs again.</summary>
    internal const string Mark = "elrivia.ui2";

    /// <summary>The old layout, kept beside the new one rather than written over, so nothing it held
    /// is lost by the migration.</summary>
    internal const string OldKey = "elrivia.layout.old";

    /// <summary>The key the layout is backed up under before every preset or import replaces it: the
    /// backup is one step deep, and the next write replaces it.</summary>
    internal const string BeforeKey = "elrivia.layout.before";

    /// <summary>The text most recently kept, so a layout unchanged since costs nothing.</summary>
    private static string _kept;

    /// <summary>Set by a change; a moment after the last one the layout file is written again.</summary>
    private static bool _dirty;
    /// <summary>
    /// Unscaled time, so the write still happens while game time is paused or slowed.
    /// </summary>
    private static float _dirtyAt;

    /// <summary>Runs once per character: when asked, keeps the old layout aside and writes the classic
    /// one, then carries the old settings across and sets the mark.  False when there is no data or
    /// the mark is already there.</summary>
    internal static bool Migrate(Dictionary<string, string> data, bool classic)
    {
        // Null data or an existing mark leaves everything untouched.
        if (data == null || data.ContainsKey(Mark)) return false;

        if (classic)
        {
            // The old layout is kept whole beside the new one, so nothing it carried is lost.
            string old;
            // The old layout is kept aside only when there is one and it is non-empty.
            if (data.TryGetValue("elrivia.layout", out old) && !string.IsNullOrEmpty(old))
                data[OldKey] = old;
            // If the classic text fails to parse, an empty layout takes its place.
            LayoutStore.Data = LayoutData.Read(Classic) ?? new LayoutData();
        }
        // Runs after the classic layout is in place, so the carried options land on its pieces.
        // The mark is set last, after the save.
        Seed(classic);
        LayoutStore.Save();
        data[Mark] = "1";
        return true;
    }

    /// <summary>One option on the saved state of a piece, creating the state when there is none.</summary>
    private static void Opt(string id, string key, float v)
    {
        PieceState st = LayoutStore.Get(id);
        if (st == null) { st = new PieceState { id = id, anchor = -1 }; LayoutStore.Set(st); }
        st.opts[key] = v;
    }

    /// <summary>Carries the old config switches across into the options of the pieces that replace
    /// them; most of them only when the classic layout was written.</summary>
    private static void Seed(bool classic)
    {
        // A missing config entry counts as off.
        bool On(ConfigEntry<bool> c) => c != null && c.Value;
        if (On(Cfg.BuffFrames))
        {
            Opt("buffs", "frame", 1f);
            Opt("debuffs", "frame", 1f);
        }
        if (classic && On(Cfg.MinimapPanel))
            Opt("minimap", "card", 1f);
        // Only an entry that exists and is false turns the band on.  A missing entry adds nothing
        // here, and the same holds for Hints below.
        if (classic && Cfg.CompassMinimal != null && !Cfg.CompassMinimal.Value)
        {
            Opt("compass", "band", 1f);
            Opt("compass", "width", 580f);
        }
        if (classic && On(Cfg.SlotBackdrops))
            foreach (string id in new[] { "hotbar", "tools", "food", "meads", "quiver", "pov-arrows" })
                Opt(id, "panel", 1f);
        if (On(Cfg.PowerPanel))
            Opt("power", "panel", 1f);
        if (classic && Cfg.Hints != null && !Cfg.Hints.Value)
            foreach (string id in new[] { "hints-left", "hints-right", "key-bar" })
                Opt(id, "show", 0f);
        EnemyBars.Seed(Opt);
    }

    /// <summary>Loads a preset by name.  The grid and snap settings are kept from the current layout.</summary>
    internal static void Load(string name)
    {
        LayoutData d = LayoutData.Read(name == "Classic" ? Classic : name == "Minimal" ? Minimal : null);
        if (d == null) return;
        LayoutData cur = LayoutStore.Data;
        // The player's grid and snap settings survive a preset change.
        d.grid = cur.grid;
        d.gridSize = cur.gridSize;
        d.snapPieces = cur.snapPieces;
        Apply(d);
    }

    /// <summary>One path in, every time: the backup is written before the layout changes, so a
    /// preset, an import, or a copy from another character each leaves the same thing to undo.</summary>
    private static void Apply(LayoutData d)
    {
        LayoutStore.Push();
        LayoutStore.Backup(BeforeKey);
        LayoutStore.Data = d;
        LayoutStore.Save();
        Layout.ReapplyAll();
        Layout.Changed();
    }

    internal static string Folder => Path.Combine(Paths.ConfigPath, "elrivia.ui", "layouts");

    /// <summary>One file per character, named after its profile file.</summary>
    internal static string FileOf(Player p)
    {
        // No player or no game, no file.  Anything in the name the disk refuses is replaced.
        if (p == null || Game.instance == null) return null;
        string name = Game.instance.GetPlayerProfile()?.GetFilename();
        if (string.IsNullOrEmpty(name)) return null;
        // Invalid characters become '_'.
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return Path.Combine(Folder, name + ".txt");
    }

    /// <summary>Marks the layout to be written a moment from now.  Called on every change a piece makes.</summary>
    internal static void Keep() { _dirty = true; _dirtyAt = Time.unscaledTime; }

    /// <summary>Polled every frame; writes once the screen has been quiet for a second.  A second
    /// rather than immediate, so a slider drag is one write and not two hundred.</summary>
    internal static void Tick()
    {
        // Fires strictly more than a second after the latest Keep.  Every Keep pushes the moment
        // back.
        if (_dirty && Time.unscaledTime - _dirtyAt > 1f) Flush();
    }

    internal static void Flush()
    {
        // Cleared first, so a failed write is not retried every frame; the next Keep arms it
        // again.
        _dirty = false;
        Player p = Player.m_localPlayer;
        if (p == null) return;
        if (!LayoutStore.Into(p.m_customData)) return;
        try
        {
            string path = FileOf(p);
            if (path == null) return;
            // The player's name goes on the first line, where Characters and CopyFrom expect it.
            string text = p.GetPlayerName() + "\n" + Export();
            // _kept changes only after a successful write, so a text that failed to write is tried
            // again on the next flush.
            if (text == _kept) return;
            Directory.CreateDirectory(Folder);
            File.WriteAllText(path, text);
            _kept = text;
        }
        catch (Exception e) { Log.Info("layout file not written: " + e.Message); }
    }

    /// <summary>Up to eight other characters' layout files on this machine, each with the name on
    /// its first line, cut to 24 characters.</summary>
    internal static List<(string name, string path)> Characters()
    {
        List<(string, string)> list = new List<(string, string)>();
        // The current character's own file is told apart by its path and left out.
        string keep = FileOf(Player.m_localPlayer);
        try
        {
            if (Directory.Exists(Folder))
                foreach (string f in Directory.GetFiles(Folder, "*.txt"))
                    if (f != keep && list.Count < 8)
                        using (StreamReader r = new StreamReader(f))
                        {
                            string who = r.ReadLine();
                            if (!string.IsNullOrWhiteSpace(who))
                                list.Add((who.Length > 24 ? who.Substring(0, 24) : who, f));
                        }
        }
        catch (Exception) { }
        return list;
    }

    /// <summary>The layout saved for that character, and only that: so a player can reach the
    /// design another character settled on without importing a string by hand.</summary>
    internal static bool CopyFrom(string file, out string why)
    {
        why = null;
        // The file could be any size, so its length is checked before it is read whole.
        try
        {
            // The file may be up to 131072 bytes, twice MaxLength, which leaves room for the name
            // line.  Import still bounds the layout string itself.
            if (new FileInfo(file).Length <= 2 * MaxLength)
            {
                // Split in two only, so later newlines stay in the layout text.
                string[] got = File.ReadAllText(file).Split(new[] { '\n' }, 2);
                if (got.Length == 2) return Import(got[1], out why); // [0] is the name line
            }
        }
        catch (Exception) { }
        why = "That character's layout could not be read.";
        return false;
    }

    internal static string Export()
    {
        string text = LayoutStore.Data.Write();
        // The text's length comes first, then the text itself, whole.
        byte[] plain = Encoding.UTF8.GetBytes(text.Length + "\n" + text);
        using (MemoryStream raw = new MemoryStream())
        {
            // leaveOpen keeps raw usable after the deflate stream is disposed.  That disposal
            // writes the last block, so ToArray must come after it.
            using (DeflateStream zip = new DeflateStream(raw, CompressionMode.Compress, true))
                zip.Write(plain, 0, plain.Length);
            return Prefix + Convert.ToBase64String(raw.ToArray());
        }
    }

    internal static bool Import(string text, out string why)
    {
        // Null becomes empty, which then fails the prefix check.
        why = null; text = text?.Trim() ?? "";
        // Both the pasted text and what it decompresses to are bounded.
        if (text.Length > MaxLength) { why = "That text is too long to be a layout."; return false; }
        if (!text.StartsWith("JUI")) { why = "That is not a PriteVel layout."; return false; }
        if (!text.StartsWith(Prefix)) { why = "That layout was made by a newer PriteVel."; return false; }
        LayoutData d = null;
        try
        {
            byte[] raw = Convert.FromBase64String(text.Substring(Prefix.Length));
            using (DeflateStream unzip = new DeflateStream(new MemoryStream(raw), CompressionMode.Decompress))
            using (MemoryStream mem = new MemoryStream())
            {
                byte[] buf = new byte[4096];
                int n;
                while ((n = unzip.Read(buf, 0, buf.Length)) > 0)
                {
                    mem.Write(buf, 0, n);
                    // Checked after every chunk, so a small string that inflates hugely stops at
                    // most 4096 bytes past the limit.
                    if (mem.Length > MaxLength) { why = "That text is too long to be a layout."; return false; }
                }
                string body = Encoding.UTF8.GetString(mem.ToArray());
                int nl = body.IndexOf('\n');
                int len;
                // nl > 0 demands a non-empty length.  The equality rejects a body that is cut
                // short or has anything extra.
                if (nl > 0 && int.TryParse(body.Substring(0, nl), out len) && body.Length - nl - 1 == len)
                    d = LayoutData.Read(body.Substring(nl + 1));
            }
        }
        catch (Exception) { d = null; }
        if (d == null)
        {
            why = "That layout is damaged or incomplete.";
            return false;
        }

        // The current layout is backed up and replaced only once the whole string has passed every
        // check.
        Apply(d);
        return true;
    }

    /// <summary>The presets offered by name.</summary>
    internal static readonly string[] Names = { "Minimal", "Classic" };
}
