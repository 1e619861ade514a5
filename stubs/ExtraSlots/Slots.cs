// Stands in for ExtraSlots' slot list (ExtraSlots.Slots and its Slot): each slot's ID, name, cell in the player's inventory, key and whether it is in use.
using System.Linq;
using BepInEx.Configuration;

namespace ExtraSlots
{
    public static class Slots
    {
        public const int MaxPerKind = 6;
        public const int Width = 8;

        /// <summary>One slot in the rows below the bag.</summary>
        public class Slot
        {
            private readonly int _index;
            private readonly System.Func<bool> _active;
            private readonly System.Func<string> _shortcut;

            public Slot(string id, string name, int index, System.Func<bool> active, System.Func<string> shortcut = null)
            {
                ID = id;
                Name = name;
                _index = index;
                _active = active;
                _shortcut = shortcut;
            }

            public string ID { get; }
            public string Name { get; }
            public bool IsActive => _active();
            /// <summary>Its cell: the slots run row by row, eight a row, from the first row past the bag.</summary>
            public Vector2i GridPosition => new Vector2i(_index % Width, BagRows() + _index / Width);

            public string GetShortcutText() => _shortcut != null ? _shortcut() : "";
        }

        public static readonly Slot[] slots = Build();

        private static Slot[] Build()
        {
            var list = new System.Collections.Generic.List<Slot>();
            void Add(string id, string name, System.Func<bool> active, System.Func<string> key = null) => list.Add(new Slot(id, name, list.Count, active, key));
            foreach (var (id, name) in new[] { ("Helmet", "Helmet"), ("Chest", "Chest"), ("Legs", "Legs"), ("Shoulder", "Shoulder"), ("Utility", "Utility"), ("Trinket", "Trinket") })
                Add(id, name, () => true);
            for (int i = 1; i <= 2; i++) { int n = i; Add("ExtraUtility" + n, "Utility " + (n + 1), () => (ExtraSlots.extraUtilitySlotsAmount?.Value ?? 0) >= n); }
            for (int i = 1; i <= MaxPerKind; i++)
            {
                int n = i;
                Add("Quick" + n, "Quick slot " + n, () => (ExtraSlots.quickSlotsAmount?.Value ?? 0) >= n, () => Shortcut(ExtraSlots.quickSlotKeys?[n - 1]));
            }
            for (int i = 1; i <= MaxPerKind; i++) { int n = i; Add("Food" + n, "Food " + n, () => (ExtraSlots.foodSlotsAmount?.Value ?? 0) >= n); }
            for (int i = 1; i <= MaxPerKind; i++) { int n = i; Add("Ammo" + n, "Ammo " + n, () => (ExtraSlots.ammoSlotsAmount?.Value ?? 0) >= n); }
            return list.ToArray();
        }

        /// <summary>A key as the slot label shows it, modifiers first: "LeftAlt + Alpha1".</summary>
        private static string Shortcut(ConfigEntry<KeyboardShortcut> key)
        {
            if (key == null || key.Value.MainKey == UnityEngine.KeyCode.None) return "";
            return string.Join(" + ", key.Value.Modifiers.Concat(new[] { key.Value.MainKey }).Select(k => k.ToString()));
        }

        /// <summary>The slots for worn gear (not quick, food or ammo).</summary>
        public static bool IsEquipment(string id) => !id.StartsWith("Quick") && !id.StartsWith("Food") && !id.StartsWith("Ammo");

        public static int BagRows() => 4 + (ExtraSlots.extraRows?.Value ?? 0);

        public static int SlotRows() => (slots.Length + Width - 1) / Width;

        /// <summary>Sizes a player's inventory to the bag rows plus the slot rows.</summary>
        public static void Apply(Player player)
        {
            if (player == null) return;
            Inventory inv = player.GetInventory();
            int height = BagRows() + SlotRows();
            if (inv.GetWidth() != Width) inv.SetWidth(Width);
            if (inv.GetHeight() != height) inv.SetHeight(height);
        }
    }
}
