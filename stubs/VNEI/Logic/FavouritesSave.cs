// Stands in for VNEI's VNEI.Logic.FavouritesSave: the favourite marks, kept by prefab name in VNEI's own file under the config folder.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace VNEI.Logic
{
    public static class FavouritesSave
    {
        private static HashSet<string> favourites;

        private static string FilePath => Path.Combine(Paths.ConfigPath, Plugin.ModGuid + ".favourites.txt");

        private static HashSet<string> Marks
        {
            get
            {
                if (favourites != null) return favourites;
                favourites = new HashSet<string>(StringComparer.Ordinal);
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                        if (line.Trim().Length > 0) favourites.Add(line.Trim());
                return favourites;
            }
        }

        internal static bool Contains(string name) => name != null && Marks.Contains(name);

        internal static void Mark(string name, bool favourite)
        {
            if (name == null) return;
            if (favourite) Marks.Add(name);
            else Marks.Remove(name);
        }

        /// <summary>Writes the marks of every indexed entry to the file.</summary>
        public static void Save()
        {
            foreach (Item item in Indexing.GetActiveItems().Values)
                Mark(item.internalName, item.isFavorite);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var lines = new List<string>(Marks);
            lines.Sort(StringComparer.Ordinal);
            File.WriteAllLines(FilePath, lines);
        }

        /// <summary>Forgets the marks read, so the file is read again (a new game folder).</summary>
        internal static void Forget() => favourites = null;
    }
}
