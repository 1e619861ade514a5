// Stands in for Path of Valheiman's own slots (PassiveTree.Gear.Cells, Module): each cell's ID, kind and number, where it lies in the player's inventory, and which rows of them are open.
using System.Collections.Generic;
using System.Linq;

namespace PassiveTree.Gear
{
    public enum CellKind { Ring, Jewel, Trinket, Quiver, Arrow, Utility, Key, Food, Potion, Tool }

    /// <summary>One of its slots.</summary>
    public class Cell
    {
        public Cell(string id, CellKind kind, int index, int order) { Id = id; Kind = kind; Index = index; Order = order; }
        public string Id { get; }
        public CellKind Kind { get; }
        /// <summary>Its number among the cells of its kind.</summary>
        public int Index { get; }
        /// <summary>Its place among all cells, which fixes its inventory cell.</summary>
        public int Order { get; }
    }

    /// <summary>The rows of cells the sheet can fold out.</summary>
    public static class Module
    {
        public static bool AmmoRowOpen { get; set; }
        public static bool UtilityRowOpen { get; set; }
        public static bool KeyRowOpen { get; set; }
    }

    public static class Cells
    {
        public const int Width = 8;

        public static readonly List<Cell> All = Build();

        private static List<Cell> Build()
        {
            var list = new List<Cell>();
            void Add(string id, CellKind kind, int index) => list.Add(new Cell(id, kind, index, list.Count));
            for (int i = 0; i < 10; i++) Add("Ring" + i, CellKind.Ring, i);
            Add("Earring", CellKind.Jewel, 0);
            Add("Tome", CellKind.Jewel, 1);
            Add("Trinket2", CellKind.Trinket, 0);
            Add("Trinket3", CellKind.Trinket, 1);
            Add("TrinketHand", CellKind.Trinket, 2);
            Add("Quiver", CellKind.Quiver, 0);
            for (int i = 0; i < 3; i++) Add("Arrow" + i, CellKind.Arrow, i);
            string[] utility = { "UtilityWisp", "UtilityWishbone", "Utility", "BeltLantern" };
            for (int i = 0; i < utility.Length; i++) Add(utility[i], CellKind.Utility, i);
            for (int i = 0; i < 8; i++) Add("Key" + i, CellKind.Key, i);
            for (int i = 0; i < 3; i++) Add("Food" + i, CellKind.Food, i);
            for (int i = 0; i < 3; i++) Add("Potion" + i, CellKind.Potion, i);
            for (int i = 0; i < 8; i++) Add("Tool" + i, CellKind.Tool, i);
            return list;
        }

        public static Cell Get(string id) => All.FirstOrDefault(c => c.Id == id);

        /// <summary>The game's four bag rows come first; the cells follow, eight a row.</summary>
        public const int BagRows = 4;

        public static int Rows => (All.Count + Width - 1) / Width;

        public static Vector2i Position(Cell c) => new Vector2i(c.Order % Width, BagRows + c.Order / Width);

        /// <summary>Whether a cell can take an item now: its row folded out, its ring unlocked; food, potions and tools always.</summary>
        public static bool Open(Cell c)
        {
            switch (c.Kind)
            {
                case CellKind.Ring: return c.Index < (Plugin.OpenRings?.Value ?? 0);
                case CellKind.Trinket: return false;
                case CellKind.Quiver:
                case CellKind.Arrow: return Module.AmmoRowOpen;
                case CellKind.Utility: return Module.UtilityRowOpen;
                case CellKind.Key: return Module.KeyRowOpen;
                default: return true;
            }
        }

        /// <summary>Sizes a player's inventory to the bag rows plus the cell rows.</summary>
        public static void Apply(Player player)
        {
            if (player == null || Plugin.EquipmentSheet == null || !Plugin.EquipmentSheet.Value) return;
            Inventory inv = player.GetInventory();
            if (inv.GetWidth() != Width) inv.SetWidth(Width);
            if (inv.GetHeight() != BagRows + Rows) inv.SetHeight(BagRows + Rows);
        }
    }
}
