// Stands in for the Valheim Enchantment System mod's plugin: its GUID, its enchant scrolls as items, its texts (the tooltip line naming an item's scrolls), and its windows on the inventory.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace kg.ValheimEnchantmentSystem
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class ValheimEnchantmentSystem : BaseUnityPlugin
    {
        public const string GUID = "kg.ValheimEnchantmentSystem";
        public const string NAME = "Valheim Enchantment System";
        public const string VERSION = "1.7.0";

        /// <summary>Its scroll items: a normal and a blessed scroll for weapons and for armour.</summary>
        public static readonly List<GameObject> Scrolls = new List<GameObject>();

        private static GameObject _holder;
        private static ObjectDB _stocked;
        private static Harmony _harmony;

        static ValheimEnchantmentSystem() { Host.Resetting += () => { Scrolls.Clear(); _holder = null; _stocked = null; }; }

        private void Awake()
        {
            if (_holder == null)
            {
                // Prefabs live under an inactive holder kept across scenes, as item prefabs do.
                _holder = new GameObject("VES_Prefabs");
                _holder.SetActive(false);
                DontDestroyOnLoad(_holder);
                foreach (string kind in new[] { "Weapon", "Armor" })
                {
                    Scrolls.Add(MakeScroll("kg_EnchantScroll_" + kind, "$kg_enchantscroll_" + kind.ToLowerInvariant()));
                    Scrolls.Add(MakeScroll("kg_EnchantScroll_" + kind + "_Blessed", "$kg_enchantscroll_" + kind.ToLowerInvariant() + "_blessed"));
                }
            }
            Configs.SyncedData.SetDefaults();
            Localization loc = Localization.instance;
            loc.AddWord("enchantment_canbeenchantedwith", "Can be enchanted with:");
            loc.AddWord("kg_enchantscroll_weapon", "Weapon enchant scroll");
            loc.AddWord("kg_enchantscroll_weapon_blessed", "Blessed weapon enchant scroll");
            loc.AddWord("kg_enchantscroll_armor", "Armour enchant scroll");
            loc.AddWord("kg_enchantscroll_armor_blessed", "Blessed armour enchant scroll");
            _harmony ??= new Harmony(GUID);
            _harmony.PatchAll(typeof(ValheimEnchantmentSystem).Assembly);
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(GUID);
            _harmony = null;
        }

        private static GameObject MakeScroll(string prefab, string name)
        {
            var go = new GameObject(prefab);
            go.transform.SetParent(_holder.transform, false);
            go.AddComponent<ZNetView>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            drop.m_itemData.m_shared.m_maxStackSize = 100;
            drop.m_itemData.m_shared.m_weight = 0.1f;
            drop.m_itemData.m_dropPrefab = go;
            return go;
        }

        /// <summary>Puts its scrolls into the game's item table once the table is there.</summary>
        private void Update()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db == _stocked) return;
            _stocked = db;
            foreach (GameObject s in Scrolls.Where(s => !db.m_items.Contains(s))) db.m_items.Add(s);
            db.UpdateRegisters();
        }
    }

    public static class EnchantmentMaterialService
    {
        /// <summary>How many of a material (by prefab name) the player can spend: what the bag holds.</summary>
        public static int CountAvailable(Player player, string prefab)
        {
            if (player == null || string.IsNullOrEmpty(prefab)) return 0;
            return player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
        }
    }

    /// <summary>An item that can be enchanted names its scrolls, normal and blessed, at the foot of its tooltip.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    static class ScrollLine
    {
        static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            Configs.SyncedData.EnchantmentReqs reqs = Configs.SyncedData.GetReqs(item?.m_dropPrefab != null ? item.m_dropPrefab.name : null);
            if (reqs == null) return;
            string Name(Configs.SyncedData.SingleReq r) => ObjectDB.instance.GetItemPrefab(r.prefab)?.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            __result += "\n$enchantment_canbeenchantedwith <color=orange>" + Name(reqs.enchant_prefab) + "</color>, <color=orange>" + Name(reqs.blessed_enchant_prefab) + "</color>";
        }
    }
}
