// Stands in for Epic Loot's magic item data: an item's rarity, its name and its magic effects, kept in the item's custom data.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EpicLoot
{
    public enum ItemRarity { Magic, Rare, Epic, Legendary, Mythic }

    /// <summary>One magic effect of an item: its kind and the text the tooltip shows.</summary>
    [Serializable]
    public class MagicItemEffect
    {
        public string EffectType = "";
        public string Text = "";
    }

    /// <summary>What makes an item magic: its rarity, an optional own name, its effects and its sockets.</summary>
    [Serializable]
    public class MagicItem
    {
        public ItemRarity Rarity;
        public string DisplayName = "";
        public List<MagicItemEffect> Effects = new List<MagicItemEffect>();
        /// <summary>Shard sockets the item has; each entry is the socketed shard's effect text, "" for an empty one.</summary>
        public List<string> Sockets = new List<string>();

        /// <summary>The colour of each rarity, as the tooltips write it.</summary>
        public static string RarityColor(ItemRarity r)
        {
            switch (r)
            {
                case ItemRarity.Magic: return "#00abff";
                case ItemRarity.Rare: return "#ffff75";
                case ItemRarity.Epic: return "#d078ff";
                case ItemRarity.Legendary: return "#18e7a9";
                default: return "#ff6b4d";
            }
        }

        public static string RarityName(ItemRarity r) => "$mod_epicloot_" + r.ToString().ToLowerInvariant();
    }

    /// <summary>Reads and writes the magic item data in an item's custom data.</summary>
    public static class ItemDataExtensions
    {
        public const string Key = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";

        public static MagicItem GetMagicItem(this ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(Key, out string json) || string.IsNullOrEmpty(json)) return null;
            return JsonUtility.FromJson<MagicItem>(json);
        }

        public static void SetMagicItem(this ItemDrop.ItemData item, MagicItem magic)
        {
            if (item == null) return;
            if (magic == null) item.m_customData.Remove(Key);
            else item.m_customData[Key] = JsonUtility.ToJson(magic);
        }

        public static bool IsMagic(this ItemDrop.ItemData item) => item.GetMagicItem() != null;
    }
}
