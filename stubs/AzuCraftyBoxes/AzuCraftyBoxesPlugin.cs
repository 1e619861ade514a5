// Stands in for the AzuCraftyBoxes mod's plugin: its GUID and the settings other mods read (the chest range, the station-fill key, the pull rules).
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace AzuCraftyBoxes
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class AzuCraftyBoxesPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "Azumatt.AzuCraftyBoxes";
        public const string ModName = "AzuCraftyBoxes";
        public const string ModVersion = "1.0.0";

        public enum Toggle { Off = 0, On = 1 }

        public static ConfigEntry<Toggle> modEnabled;
        /// <summary>How far from the player chests are taken from.</summary>
        public static ConfigEntry<float> mRange;
        /// <summary>Held while using a station: fills it from nearby chests.</summary>
        public static ConfigEntry<KeyboardShortcut> fillAllModKey;
        /// <summary>Held: nothing is taken from chests.</summary>
        public static ConfigEntry<KeyboardShortcut> preventModKey;
        /// <summary>Comma separated item prefabs never taken from chests; "chest:item" limits one to a chest prefab.</summary>
        public static ConfigEntry<string> pullExclusions;

        private void Awake()
        {
            modEnabled = Config.Bind("1 - General", "Enabled", Toggle.On, "Take crafting and building materials from nearby chests.");
            mRange = Config.Bind("1 - General", "ContainerRange", 20f, "How far from you chests are taken from.");
            fillAllModKey = Config.Bind("2 - Keys", "FillAllModKey", new KeyboardShortcut(KeyCode.LeftAlt), "Hold while using a station to fill it from nearby chests.");
            preventModKey = Config.Bind("2 - Keys", "PreventModKey", new KeyboardShortcut(KeyCode.LeftControl), "Hold to take nothing from chests.");
            pullExclusions = Config.Bind("3 - Rules", "PullExclusions", "", "Comma separated item prefabs never taken from chests; chestPrefab:itemPrefab limits a rule to one kind of chest.");
        }
    }
}
