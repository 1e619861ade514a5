// Stands in for VNEI's VNEI.Logic.Indexing: builds the catalogue from the game's item list and recipes, and says whether it is built.
using System.Collections.Generic;
using UnityEngine;

namespace VNEI.Logic
{
    /// <summary>
    /// Unlike VNEI, which also catalogues creatures and building pieces, this stub builds entries
    /// only from ObjectDB item prefabs carrying an ItemDrop and from enabled recipes, adding each
    /// named crafting station as a Piece entry. IndexAll first clears entries, recipes and the
    /// cached favourites, then adds the items before the recipes, because recipe parts look items
    /// up by the stable hash of their prefab name; a name not indexed gives a part with a null
    /// item.
    /// </summary>
    public static class Indexing
    {
        private static readonly Dictionary<int, Item> items = new Dictionary<int, Item>();
        private static ObjectDB indexedFor;
        private static bool indexed;

        public static bool HasIndexed() => indexed;

        /// <summary>Every entry of the catalogue, keyed by the stable hash of its prefab name.</summary>
        public static Dictionary<int, Item> GetActiveItems() => items;

        public static Item GetItem(string internalName)
            => internalName != null && items.TryGetValue(internalName.GetStableHashCode(), out Item item) ? item : null;

        internal static bool IndexedFor(ObjectDB db) => indexed && indexedFor == db;

        internal static void Clear()
        {
            items.Clear();
            RecipeInfo.Clear();
            FavouritesSave.Forget();
            indexed = false;
            indexedFor = null;
        }

        /// <summary>Every item of the game, every station its recipes name, and every enabled recipe.</summary>
        internal static void IndexAll(ObjectDB db)
        {
            Clear();
            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                Add(new Item(prefab.name, shared.m_name, shared.m_description, drop.m_itemData.GetIcon(), KindOf(drop.m_itemData), shared.m_itemType, prefab));
            }

            foreach (Recipe recipe in db.m_recipes)
            {
                if (recipe == null || !recipe.m_enabled || recipe.m_item == null) continue;
                var info = new RecipeInfo();
                var level = new Amount(1);
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    if (req.m_resItem == null || req.m_amount <= 0) continue;
                    info.AddIngredient(level, new Part(GetItem(req.m_resItem.name), new Amount(req.m_amount)));
                }
                info.AddResult(level, new Part(GetItem(recipe.m_item.name), new Amount(recipe.m_amount)));
                if (recipe.m_craftingStation != null)
                    info.AddStation(new Part(Station(recipe.m_craftingStation), new Amount(1), Mathf.Max(1, recipe.m_minStationLevel)));
                RecipeInfo.Recipes.Add(info);
            }

            indexedFor = db;
            indexed = true;
        }

        private static Item Station(CraftingStation station)
        {
            string name = station.gameObject.name;
            Item known = GetItem(name);
            if (known != null) return known;
            var item = new Item(name, station.m_name, "", station.m_icon, ItemType.Piece, ItemDrop.ItemData.ItemType.None, station.gameObject);
            Add(item);
            return item;
        }

        private static void Add(Item item)
        {
            items[item.internalName.GetStableHashCode()] = item;
        }

        private static ItemType KindOf(ItemDrop.ItemData data)
        {
            switch (data.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                    return ItemType.Weapon;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Shield:
                    return ItemType.Armor;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return data.m_shared.m_food > 0f || data.m_shared.m_foodStamina > 0f || data.m_shared.m_foodEitr > 0f ? ItemType.Food : ItemType.Item;
                default:
                    return ItemType.Item;
            }
        }
    }
}
