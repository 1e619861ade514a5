// Stands in for Quick Stack Store's QuickStackStore.QSSConfig: its settings, one nested class per section, keys named ...Keybind.
using BepInEx.Configuration;
using UnityEngine;

namespace QuickStackStore
{
    public static class QSSConfig
    {
        public static class GeneralConfig
        {
            /// <summary>How far from the player chests are stacked into and restocked from.</summary>
            public static ConfigEntry<float> NearbyRange;
            /// <summary>On: the hotbar row is stacked, sorted and trashed too.</summary>
            public static ConfigEntry<bool> IncludeHotbar;
        }

        public static class FavoriteConfig
        {
            public static ConfigEntry<KeyboardShortcut> FavoritingModifierKeybind1;
        }

        public static class QuickStackConfig
        {
            public static ConfigEntry<KeyboardShortcut> QuickStackKeybind;
        }

        public static class RestockConfig
        {
            public static ConfigEntry<KeyboardShortcut> RestockKeybind;
        }

        public static class SortConfig
        {
            public static ConfigEntry<KeyboardShortcut> SortKeybind;
        }

        public static class TrashConfig
        {
            public static ConfigEntry<KeyboardShortcut> QuickTrashKeybind;
        }

        /// <summary>
        /// This stub binds only these few settings, whereas the mod binds many more in each
        /// section, such as its sort options.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            GeneralConfig.NearbyRange = config.Bind("General", "NearbyRange", 10f, "How far from you chests are stacked into and restocked from.");
            GeneralConfig.IncludeHotbar = config.Bind("General", "IncludeHotbar", false, "The hotbar row is stacked, sorted and trashed too.");
            FavoriteConfig.FavoritingModifierKeybind1 = config.Bind("Favoriting", "FavoritingModifierKeybind1", new KeyboardShortcut(KeyCode.LeftAlt), "Hold to favourite slots and flag items as trash.");
            QuickStackConfig.QuickStackKeybind = config.Bind("Quick Stack", "QuickStackKeybind", new KeyboardShortcut(KeyCode.P), "Stacks your items into nearby chests that hold the same item.");
            RestockConfig.RestockKeybind = config.Bind("Restock", "RestockKeybind", new KeyboardShortcut(KeyCode.L), "Fills your partial stacks from nearby chests.");
            SortConfig.SortKeybind = config.Bind("Sort", "SortKeybind", new KeyboardShortcut(KeyCode.O), "Sorts your inventory.");
            TrashConfig.QuickTrashKeybind = config.Bind("Trash", "QuickTrashKeybind", new KeyboardShortcut(KeyCode.Delete), "Destroys every item flagged as trash.");
        }
    }
}
