// Stands in for VNEI's VNEI.Logic.RecipeInfo: every recipe of the catalogue, its ingredients and results grouped by amount, its stations, and whether the blacklist hides it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VNEI.Logic
{
    public class RecipeInfo
    {
        private static readonly List<RecipeInfo> recipes = new List<RecipeInfo>();
        private static readonly HashSet<string> blacklist = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Every recipe indexed so far.</summary>
        public static List<RecipeInfo> Recipes => recipes;

        /// <summary>What is paid, grouped under the amount of the crafted level they are paid for.</summary>
        public Dictionary<Amount, List<Part>> Ingredients { get; } = new Dictionary<Amount, List<Part>>();

        /// <summary>What comes out, grouped the same way.</summary>
        public Dictionary<Amount, List<Part>> Results { get; } = new Dictionary<Amount, List<Part>>();

        /// <summary>Where it is made, each at the station level it needs.</summary>
        public List<Part> Stations { get; } = new List<Part>();

        /// <summary>Whether any of its items is on the blacklist.</summary>
        public bool IsOnBlacklist =>
            Ingredients.Values.Concat(Results.Values).SelectMany(p => p).Concat(Stations)
                .Any(p => p.item != null && blacklist.Contains(p.item.internalName));

        public void AddIngredient(Amount group, Part part) => Add(Ingredients, group, part);
        public void AddResult(Amount group, Part part) => Add(Results, group, part);
        public void AddStation(Part part) => Stations.Add(part);

        private static void Add(Dictionary<Amount, List<Part>> into, Amount group, Part part)
        {
            if (!into.TryGetValue(group, out List<Part> list)) into[group] = list = new List<Part>();
            list.Add(part);
        }

        internal static void Clear() => recipes.Clear();

        internal static void ReadBlacklist()
        {
            blacklist.Clear();
            string raw = Plugin.itemBlacklist?.Value ?? "";
            foreach (string name in raw.Split(','))
                if (name.Trim().Length > 0) blacklist.Add(name.Trim());
        }
    }
}
