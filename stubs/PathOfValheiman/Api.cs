// Stands in for Path of Valheiman's public API (Valheiman.Api.*): its slots, its tooltip rows, its skill freeze, its quick stack, its shield, its HUD pieces and its crafting from chests.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using PassiveTree;
using PassiveTree.Gear;
using UnityEngine;

namespace Valheiman.Api
{
    public static class Equipment
    {
        /// <summary>Whether its equipment sheet (and its slots) is in use.</summary>
        public static bool On => Plugin.EquipmentSheet != null && Plugin.EquipmentSheet.Value;

        public static IEnumerable<Cell> Cells => PassiveTree.Gear.Cells.All;

        /// <summary>The inventory cell of one of its slots, (-1, -1) for an unknown ID.</summary>
        public static Vector2i GridPosition(Player player, string id)
        {
            Cell c = PassiveTree.Gear.Cells.Get(id);
            return c == null || player == null ? new Vector2i(-1, -1) : PassiveTree.Gear.Cells.Position(c);
        }

        public static ItemDrop.ItemData ItemIn(Player player, string id)
        {
            Vector2i at = GridPosition(player, id);
            return at.x < 0 ? null : player.GetInventory().GetItemAt(at.x, at.y);
        }

        public static bool IsOpen(Player player, string id)
        {
            Cell c = PassiveTree.Gear.Cells.Get(id);
            return c != null && player != null && PassiveTree.Gear.Cells.Open(c);
        }

        /// <summary>The key that uses a tool slot, as "L-Alt + 1"; "" for any other slot.</summary>
        public static string KeyLabel(string id)
        {
            Cell c = PassiveTree.Gear.Cells.Get(id);
            if (c == null || c.Kind != CellKind.Tool || Plugin.ToolKeys == null || c.Index >= Plugin.ToolKeys.Length) return "";
            KeyboardShortcut k = Plugin.ToolKeys[c.Index].Value;
            if (k.MainKey == KeyCode.None) return "";
            return string.Join(" + ", k.Modifiers.Select(KeyName).Concat(new[] { KeyName(k.MainKey) }));
        }

        static string KeyName(KeyCode k)
        {
            string s = k.ToString();
            if (s.StartsWith("Left")) return "L-" + s.Substring(4);
            if (s.StartsWith("Right")) return "R-" + s.Substring(5);
            if (s.StartsWith("Alpha")) return s.Substring(5);
            return s;
        }
    }

    /// <summary>One line it adds to an item's tooltip: a modifier or a socket.</summary>
    public class TooltipRow
    {
        public TooltipRow(string name, string effect, Color tint, bool emptySocket) { Name = name; Effect = effect; Tint = tint; EmptySocket = emptySocket; }
        public string Name { get; }
        public string Effect { get; }
        public Color Tint { get; }
        public bool EmptySocket { get; }
    }

    public static class Tooltip
    {
        /// <summary>The item's implicit modifiers.</summary>
        public static List<TooltipRow> Implicits(ItemDrop.ItemData item) =>
            ItemMods.Read(item)?.Implicits.Select(r => r.Row()).ToList() ?? new List<TooltipRow>();

        /// <summary>Its text for the item (level and rolled modifiers, one a line), and the item's sockets.</summary>
        public static string Describe(ItemDrop.ItemData item, out List<TooltipRow> sockets)
        {
            ItemMods mods = ItemMods.Read(item);
            sockets = mods?.Sockets.Select(r => r.Row()).ToList() ?? new List<TooltipRow>();
            if (mods == null) return "";
            var lines = new List<string>();
            if (mods.ItemLevel > 0) lines.Add("Item level " + mods.ItemLevel);
            lines.AddRange(mods.Rolled);
            return string.Join("\n", lines);
        }
    }

    /// <summary>What it keeps on one of its items, in the item's custom data.</summary>
    [Serializable]
    public class ItemMods
    {
        public const string Key = "treextr.pathofvalheiman.mods";

        [Serializable]
        public class Line
        {
            public string Name = "";
            public string Effect = "";
            public Color Tint = Color.white;
            public bool EmptySocket;
            public TooltipRow Row() => new TooltipRow(Name, Effect, Tint, EmptySocket);
        }

        public int ItemLevel;
        public List<Line> Implicits = new List<Line>();
        public List<string> Rolled = new List<string>();
        public List<Line> Sockets = new List<Line>();

        public static ItemMods Read(ItemDrop.ItemData item) =>
            item != null && item.m_customData.TryGetValue(Key, out string json) && !string.IsNullOrEmpty(json) ? JsonUtility.FromJson<ItemMods>(json) : null;

        public void Write(ItemDrop.ItemData item) => item.m_customData[Key] = JsonUtility.ToJson(this);
    }

    public static class SkillFreeze
    {
        /// <summary>The game's skills are held where they are.</summary>
        public static bool Frozen => Plugin.FreezeSkills != null && Plugin.FreezeSkills.Value;
    }

    public static class QuickStack
    {
        static readonly Dictionary<string, Func<Player, Vector2i, bool>> _locks = new Dictionary<string, Func<Player, Vector2i, bool>>();

        static QuickStack() { Host.Resetting += () => { _locks.Clear(); ButtonHost = null; }; }

        public static bool Available => Plugin.QuickStackOn != null && Plugin.QuickStackOn.Value;

        /// <summary>The mod whose buttons run quick stack and sort; its own buttons stand down while one is set.</summary>
        public static string ButtonHost { get; private set; }

        public static void HostButtons(string host) => ButtonHost = host;

        /// <summary>Another mod's say on which bag cells quick stack and sort must leave alone.</summary>
        public static void Lock(string owner, Func<Player, Vector2i, bool> locked)
        {
            if (locked == null) _locks.Remove(owner);
            else _locks[owner] = locked;
        }

        public static bool Locked(Player player, Vector2i at) => _locks.Values.Any(f => f(player, at));
    }

    public static class Shield
    {
        private static float _current = -1f;

        static Shield() { Host.Resetting += () => _current = -1f; }

        public static bool Enabled => Max > 0f;
        public static float Max => Plugin.ShieldMax != null ? Plugin.ShieldMax.Value : 0f;

        /// <summary>What is left of the shield: full until something takes from it.</summary>
        public static float Current
        {
            get => _current < 0f ? Max : Mathf.Min(_current, Max);
            set => _current = Mathf.Clamp(value, 0f, Max);
        }
    }

    public static class HudPieces
    {
        static readonly Dictionary<string, string> _owners = new Dictionary<string, string>();

        static HudPieces() { Host.Resetting += _owners.Clear; }

        /// <summary>Another mod takes over a piece: its own layout leaves that piece where the owner puts it.</summary>
        public static void Claim(string piece, string owner) => _owners[piece] = owner;

        public static bool Claimed(string piece) => _owners.ContainsKey(piece);
    }

    public static class Conveniences
    {
        public static bool CraftFromChests => Plugin.CraftFromChests != null && Plugin.CraftFromChests.Value;
    }
}
