// Stands in for Epic Loot's public API (EpicLoot.API): what other mods register with it, and what it tells them about items.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EpicLoot
{
    public static class API
    {
        /// <summary>A source of items other than the player's bag that the enchanting table may use.</summary>
        public class InventoryProvider
        {
            public Func<List<ItemDrop.ItemData>> Items;
            public Func<string, int> Count;
            public Func<string, int, int> Take;
            public Func<ItemDrop.ItemData, int, int> TakeExact;
            public Func<ItemDrop.ItemData, bool> Save;
        }

        static readonly Dictionary<string, Func<Player, List<ItemDrop.ItemData>>> _equipment = new Dictionary<string, Func<Player, List<ItemDrop.ItemData>>>();
        static readonly Dictionary<string, Func<ItemDrop.ItemData, bool>> _sacrifice = new Dictionary<string, Func<ItemDrop.ItemData, bool>>();
        static readonly Dictionary<string, InventoryProvider> _inventories = new Dictionary<string, InventoryProvider>();
        static readonly HashSet<string> _tooltipOwners = new HashSet<string>();
        static readonly Dictionary<Player, List<MagicItemEffect>> _effects = new Dictionary<Player, List<MagicItemEffect>>();

        static API() { Host.Resetting += () => { _equipment.Clear(); _sacrifice.Clear(); _inventories.Clear(); _tooltipOwners.Clear(); _effects.Clear(); }; }

        // ---- what other mods register ----

        public static void RegisterEquipmentProvider(string id, Func<Player, List<ItemDrop.ItemData>> provider)
        {
            _equipment[id] = provider;
            _effects.Clear();
        }

        public static void UnregisterEquipmentProvider(string id)
        {
            if (_equipment.Remove(id)) _effects.Clear();
        }

        public static void RegisterSacrificeFilter(string id, Func<ItemDrop.ItemData, bool> filter) => _sacrifice[id] = filter;

        public static void UnregisterSacrificeFilter(string id) => _sacrifice.Remove(id);

        public static void RegisterInventoryProvider(string id, Func<List<ItemDrop.ItemData>> items, Func<string, int> count,
            Func<string, int, int> take, Func<ItemDrop.ItemData, int, int> takeExact)
        {
            _inventories.TryGetValue(id, out InventoryProvider old);
            _inventories[id] = new InventoryProvider { Items = items, Count = count, Take = take, TakeExact = takeExact, Save = old?.Save };
        }

        public static void RegisterInventoryProviderSaveHandler(string id, Func<ItemDrop.ItemData, bool> save)
        {
            if (_inventories.TryGetValue(id, out InventoryProvider p)) p.Save = save;
        }

        public static void UnregisterInventoryProvider(string id) => _inventories.Remove(id);

        /// <summary>While any mod holds the override, Epic Loot leaves the item tooltip to it.</summary>
        public static void SetTooltipOverride(string id, bool on)
        {
            if (on) _tooltipOwners.Add(id);
            else _tooltipOwners.Remove(id);
        }

        public static void InvalidatePlayerEffectCache(Player player)
        {
            if (player != null) _effects.Remove(player);
        }

        // ---- what it tells about items ----

        public static bool IsMagicItem(ItemDrop.ItemData item) => item != null && item.IsMagic();

        /// <summary>One of the items Epic Loot adds (its materials, runestones, tokens), by prefab name.</summary>
        public static bool IsEpicLootItem(ItemDrop.ItemData item) =>
            item != null && item.m_dropPrefab != null && EpicLoot.OwnItems.Contains(item.m_dropPrefab.name);

        /// <summary>The item's tooltip as the game writes it, without Epic Loot's additions.</summary>
        public static string GetItemTooltipWithoutEpicLoot(ItemDrop.ItemData item, int quality, bool crafting, float worldLevel, int stackOverride) =>
            item == null ? "" : ItemDrop.ItemData.GetTooltip(item, quality, crafting, worldLevel, stackOverride);

        /// <summary>What Epic Loot would show of an item, as JSON: rarity, title, magic effects, sockets, set bonuses.</summary>
        public static string GetItemTooltipData(ItemDrop.ItemData item, int quality, bool crafting, bool includeSets)
        {
            if (item == null) return "";
            var tip = new TooltipData();
            MagicItem magic = item.GetMagicItem();
            string name = item.m_shared.m_name;
            tip.ItemTypeName = "$mod_epicloot_itemtype_" + item.m_shared.m_itemType.ToString().ToLowerInvariant();
            if (magic != null)
            {
                tip.IsMagic = true;
                tip.RarityName = MagicItem.RarityName(magic.Rarity);
                tip.RarityColor = MagicItem.RarityColor(magic.Rarity);
                tip.DisplayName = string.IsNullOrEmpty(magic.DisplayName) ? name : magic.DisplayName;
                tip.Title = "<color=" + tip.RarityColor + ">" + tip.DisplayName + "</color>";
                foreach (MagicItemEffect e in magic.Effects) tip.Effects.Add(new TooltipData.Fx { Text = e.Text });
                if (magic.Sockets.Count > 0)
                {
                    tip.Sockets = new TooltipData.SocketList { Count = magic.Sockets.Count, Used = magic.Sockets.Count(s => !string.IsNullOrEmpty(s)) };
                    foreach (string s in magic.Sockets) if (!string.IsNullOrEmpty(s)) tip.Sockets.Entries.Add(new TooltipData.Fx { Text = s });
                }
            }
            else
            {
                tip.DisplayName = name;
                tip.MaterialRarity = EpicLoot.MaterialRarity(item);
                tip.Title = tip.MaterialRarity >= 0 ? "<color=" + MagicItem.RarityColor((ItemRarity)tip.MaterialRarity) + ">" + name + "</color>" : name;
            }
            if (includeSets && !string.IsNullOrEmpty(item.m_shared.m_setName) && item.m_shared.m_setSize > 0)
            {
                Player p = Player.m_localPlayer;
                int worn = p == null ? 0 : p.GetEquippedItems().Count(i => i.m_shared.m_setName == item.m_shared.m_setName);
                var set = new TooltipData.SetInfo { Name = item.m_shared.m_setName, Equipped = worn, Full = item.m_shared.m_setSize };
                if (item.m_shared.m_setStatusEffect != null)
                    set.Bonuses.Add(new TooltipData.Bonus { Count = item.m_shared.m_setSize, Active = worn >= item.m_shared.m_setSize, Text = item.m_shared.m_setStatusEffect.m_name });
                tip.Sets.Add(set);
            }
            return JsonUtility.ToJson(tip);
        }

        // ---- read back by Epic Loot itself ----

        /// <summary>Whether another mod holds the tooltip.</summary>
        public static bool TooltipOverridden => _tooltipOwners.Count > 0;

        /// <summary>Every item the player wears: the game's equipped items and each provider's.</summary>
        public static List<ItemDrop.ItemData> GetEquipment(Player player)
        {
            var all = new List<ItemDrop.ItemData>();
            if (player == null) return all;
            all.AddRange(player.GetEquippedItems());
            foreach (var provider in _equipment.Values)
            {
                List<ItemDrop.ItemData> more = provider(player);
                if (more != null) all.AddRange(more.Where(i => i != null && !all.Contains(i)));
            }
            return all;
        }

        /// <summary>The magic effects of everything the player wears, cached until invalidated.</summary>
        public static List<MagicItemEffect> GetPlayerEffects(Player player)
        {
            if (player == null) return new List<MagicItemEffect>();
            if (_effects.TryGetValue(player, out var list)) return list;
            list = GetEquipment(player).Select(i => i.GetMagicItem()).Where(m => m != null).SelectMany(m => m.Effects).ToList();
            return _effects[player] = list;
        }

        /// <summary>An item may go to the sacrifice only when no filter holds it back.</summary>
        public static bool CanSacrifice(ItemDrop.ItemData item) => item != null && _sacrifice.Values.All(f => f(item));

        /// <summary>The items the other registered inventories hold.</summary>
        public static List<ItemDrop.ItemData> GetProvidedItems() =>
            _inventories.Values.SelectMany(p => p.Items?.Invoke() ?? new List<ItemDrop.ItemData>()).ToList();
    }

    /// <summary>The tooltip data handed out as JSON.</summary>
    [Serializable]
    public class TooltipData
    {
        [Serializable] public class Fx { public string Text = ""; }
        [Serializable] public class SocketList { public int Count; public int Used; public List<Fx> Entries = new List<Fx>(); }
        [Serializable] public class SetInfo { public int Equipped; public int Full; public string Name = ""; public List<Bonus> Bonuses = new List<Bonus>(); }
        [Serializable] public class Bonus { public int Count; public bool Active; public string Text = ""; }
        [Serializable] public class Line { public string Text = ""; }

        public bool IsMagic;
        public int MaterialRarity = -1;
        public string Title = "", DisplayName = "", RarityName = "", RarityColor = "", ItemTypeName = "";
        public List<Fx> Effects = new List<Fx>();
        public List<SetInfo> Sets = new List<SetInfo>();
        public List<Line> Extra = new List<Line>();
        public SocketList Sockets;
    }
}
