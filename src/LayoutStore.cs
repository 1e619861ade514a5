using System.Collections.Generic;

namespace PriteVel
{
    // Where the data lives: the player's m_customData, which the game writes into
    // the character file, so moves and hidden parts come back with the character.
    static class LayoutStore
    {
        internal const string Key = "elrivia.layout";
        /// <summary>
        /// Oldest states beyond this many are dropped.
        /// </summary>
        const int UndoMax = 50;

        internal static LayoutData Data = new LayoutData();

        // What we read from and write back to, or null when there is nothing to
        // read from. Load() is handed the character's dictionary and that is the
        // one every accessor below uses until it changes. A layout belongs to the
        // character, so a character shown before playing can be arranged ahead.
        static Dictionary<string, string> _into;

        internal static void Load(Player p) { if (p != null) Load(p.m_customData); }

        internal static void Load(Dictionary<string, string> data)
        {
            // Kept even when null. Save and Backup then write nothing.
            _into = data;
            // History is per character. Undo never steps into the previous character's layout.
            _undo.Clear();
            // Defaults first, so a missing, empty or unreadable entry never leaves the previous
            // character's layout in place.
            Data = Fresh();
            string raw;
            if (data == null || !data.TryGetValue(Key, out raw) || string.IsNullOrEmpty(raw))
                return;
            var d = LayoutData.Read(raw);
            if (d != null) Data = d;
            else Log.Info("layout: unreadable, using defaults");
        }

        // True when the given dictionary is the one being read from and written to.
        internal static bool Into(Dictionary<string, string> data) { return _into == data; }

        // Writes the current layout under another key of the same dictionary.
        internal static void Backup(string key) { if (_into != null) _into[key] = Data.Write(); }

        internal static void Save()
        {
            if (_into != null)
            {
                _into[Key] = Data.Write();
                Presets.Keep();
            }
        }

        internal static bool Placed(string id) { var s = Get(id); return s != null && s.Placed; }

        internal static PieceState Get(string id)
        {
            foreach (var s in Data.pieces) if (s.id == id) return s;
            return null;
        }

        // Replaces the record rather than just adding one: Get() reads the first
        // match, so appending a second record for the same id would leave the old
        // values in effect. Keeps one record per id.
        internal static void Set(PieceState s) { Remove(s.id); Data.pieces.Add(s); }

        internal static void Remove(string id) { Data.pieces.RemoveAll(s => s.id == id); }
        internal static void Clear() { Data.pieces.Clear(); }

        // The layout a new character starts with. One source, so a reset brings
        // back exactly that.
        static LayoutData Fresh()
        {
            // Parsed on every call, so each caller gets its own records and changing them never
            // alters the defaults. An unreadable default gives an empty layout.
            return LayoutData.Read(
                "v2|1|16|1|style:0|hints-left,6,16,-93,1,1,0,0|vitals,7,0,-80,1,1,0,0|held,7,0,-174,1,1,0,0|key-bar,7,0,-232,1,1,0,0|food-pips,7,-273.42,-176,1,1,0,0,size=36.71") ?? new LayoutData();
        }

        // One record back to what a new character has, or gone when the defaults
        // have none for it.
        internal static void Revert(string id)
        {
            Remove(id);
            foreach (var s in Fresh().pieces)
                if (s.id == id) Data.pieces.Add(s);
        }

        internal static void Reset()
        {
            // Pushed before clearing, so a reset can be undone.
            Push();
            Clear();
            Data.pieces.AddRange(Fresh().pieces);
            Save();
            Layout.Changed();
        }

        // Before anything changes it. Keeps the last fifty states.
        internal static void Push()
        {
            // Stored as the written text, so later edits to Data cannot change a saved state.
            _undo.AddLast(Data.Write());
            if (_undo.Count > UndoMax) _undo.RemoveFirst();
        }

        internal static bool Undo()
        {
            if (_undo.Count == 0) return false;
            // Restores the newest state and drops it. Nothing is pushed here, so there is no redo.
            // Undo itself does not call Save.
            Data = LayoutData.Read(_undo.Last.Value) ?? new LayoutData();
            _undo.RemoveLast();
            Layout.Changed();
            return true;
        }

        /// <summary>
        /// Static and shared by all panels. Load clears it.
        /// </summary>
        static readonly LinkedList<string> _undo = new LinkedList<string>();
    }
}
