// Stands in for VNEI's VNEI.Logic.Item: one entry of its catalogue (a creature, piece or item), with its names, icon, kind and favourite mark.
using UnityEngine;

namespace VNEI.Logic
{
    /// <summary>The catalogue's own kinds of entry.</summary>
    public enum ItemType
    {
        Undefined = 0,
        Creature = 1,
        Piece = 2,
        Item = 3,
        Food = 4,
        Armor = 5,
        Weapon = 6,
    }

    public class Item
    {
        public string internalName;
        public string preLocalizeName;
        public string localizedName;
        public string localizedDescription;
        public ItemType itemType;
        public ItemDrop.ItemData.ItemType itemDropType;
        public GameObject prefab;
        public Sprite icon;
        public string modName;
        public bool isFavorite;

        public Item(string internalName, string preLocalizeName, string description, Sprite icon, ItemType itemType, ItemDrop.ItemData.ItemType itemDropType, GameObject prefab, string modName = "Valheim")
        {
            this.internalName = internalName;
            this.preLocalizeName = preLocalizeName ?? "";
            localizedName = Localize(preLocalizeName);
            localizedDescription = Localize(description);
            this.icon = icon;
            this.itemType = itemType;
            this.itemDropType = itemDropType;
            this.prefab = prefab;
            this.modName = string.IsNullOrEmpty(modName) ? "Valheim" : modName;
            isFavorite = FavouritesSave.Contains(internalName);
        }

        private static string Localize(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        public Sprite GetIcon() => icon;

        /// <summary>The name shown: the localised one, else the token, else the prefab name.</summary>
        public string GetPrimaryName()
        {
            if (!string.IsNullOrEmpty(localizedName)) return localizedName;
            return !string.IsNullOrEmpty(preLocalizeName) ? preLocalizeName : internalName;
        }

        public string GetModName() => modName;

        /// <summary>Marks or unmarks this entry as a favourite; FavouritesSave.Save writes the marks.</summary>
        public void UpdateFavorite(bool favorite)
        {
            isFavorite = favorite;
            FavouritesSave.Mark(internalName, favorite);
        }
    }
}
