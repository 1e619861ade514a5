// Stands in for Valheim Enchantment System's synced settings (kg.ValheimEnchantmentSystem.Configs.SyncedData): which scroll, normal and blessed, enchants which item.
using System.Collections.Generic;
using System.Linq;

namespace kg.ValheimEnchantmentSystem.Configs
{
    public static class SyncedData
    {
        /// <summary>A material an enchant takes: its prefab and how many.</summary>
        public class SingleReq
        {
            public string prefab;
            public int amount = 1;
        }

        /// <summary>What enchanting an item takes, for the items it names or, failing those, the item types it names.</summary>
        public class EnchantmentReqs
        {
            public List<string> Items = new List<string>();
            public List<ItemDrop.ItemData.ItemType> Types = new List<ItemDrop.ItemData.ItemType>();
            public SingleReq enchant_prefab;
            public SingleReq blessed_enchant_prefab;
        }

        /// <summary>The table, as the server syncs it; a host may replace it.</summary>
        public static readonly List<EnchantmentReqs> Reqs = new List<EnchantmentReqs>();

        static readonly ItemDrop.ItemData.ItemType[] Weapons =
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft, ItemDrop.ItemData.ItemType.Bow, ItemDrop.ItemData.ItemType.Torch,
        };

        static readonly ItemDrop.ItemData.ItemType[] Armour =
        {
            ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Shoulder, ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.ItemType.Utility,
        };

        /// <summary>The table it starts with: weapon scrolls for weapons, armour scrolls for armour.</summary>
        public static void SetDefaults()
        {
            Reqs.Clear();
            Reqs.Add(new EnchantmentReqs
            {
                Types = Weapons.ToList(),
                enchant_prefab = new SingleReq { prefab = "kg_EnchantScroll_Weapon" },
                blessed_enchant_prefab = new SingleReq { prefab = "kg_EnchantScroll_Weapon_Blessed" },
            });
            Reqs.Add(new EnchantmentReqs
            {
                Types = Armour.ToList(),
                enchant_prefab = new SingleReq { prefab = "kg_EnchantScroll_Armor" },
                blessed_enchant_prefab = new SingleReq { prefab = "kg_EnchantScroll_Armor_Blessed" },
            });
        }

        /// <summary>What enchanting the item with this prefab name takes; null when it cannot be enchanted.</summary>
        public static EnchantmentReqs GetReqs(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            EnchantmentReqs named = Reqs.FirstOrDefault(r => r.Items.Contains(prefab));
            if (named != null) return named;
            UnityEngine.GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            return Reqs.FirstOrDefault(r => r.Types.Contains(drop.m_itemData.m_shared.m_itemType));
        }
    }
}
