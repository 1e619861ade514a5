// Stands in for the Path of Valheiman mod's plugin (PassiveTree.Plugin): its GUID, its switches, and the rows it adds to the player's inventory for its own slots.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    [BepInPlugin(GUID, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "treextr.pathofvalheiman";
        public const string Name = "Path of Valheiman";
        public const string Version = "6.0.11";

        /// <summary>Its own item tooltip replaces the game's.</summary>
        public static ConfigEntry<bool> CustomItemTooltip;
        /// <summary>Its crafting list is grouped by category.</summary>
        public static ConfigEntry<bool> CraftByCategory;
        public static ConfigEntry<bool> EquipmentSheet;
        public static ConfigEntry<bool> FreezeSkills;
        public static ConfigEntry<bool> QuickStackOn;
        public static ConfigEntry<bool> CraftFromChests;
        public static ConfigEntry<float> ChestRadius;
        public static ConfigEntry<int> OpenRings;
        public static ConfigEntry<float> ShieldMax;
        public static ConfigEntry<KeyboardShortcut>[] ToolKeys;

        private static Harmony _harmony;

        private void Awake()
        {
            CustomItemTooltip = Config.Bind("Interface", "Custom item tooltip", true, "Its own item tooltip replaces the game's.");
            CraftByCategory = Config.Bind("Interface", "Craft by category", true, "Groups the crafting list by category.");
            EquipmentSheet = Config.Bind("Equipment", "Equipment sheet", true, "Shows its equipment sheet with its own slots instead of the game's.");
            FreezeSkills = Config.Bind("Skills", "Freeze skills", true, "Holds the game's skills at a fixed level: the passive tree makes the character stronger.");
            QuickStackOn = Config.Bind("Conveniences", "Quick stack", true, "Offers quick stack and sort for the bag.");
            CraftFromChests = Config.Bind("Conveniences", "Craft from chests", true, "Crafting takes from chests near the station.");
            ChestRadius = Config.Bind("Conveniences", "Chest radius", 20f, "How far from the player chests are used.");
            OpenRings = Config.Bind("Equipment", "Open ring slots", 2, "Ring slots open before the tree unlocks more.");
            ShieldMax = Config.Bind("Shield", "Shield", 0f, "The shield the tree grants; 0 is none.");
            ToolKeys = new ConfigEntry<KeyboardShortcut>[8];
            for (int i = 0; i < ToolKeys.Length; i++)
                ToolKeys[i] = Config.Bind("Hotkeys", "Tool " + (i + 1), new KeyboardShortcut(KeyCode.Alpha1 + i, KeyCode.LeftAlt), "Uses the tool in tool slot " + (i + 1) + ".");
            _harmony ??= new Harmony(GUID);
            _harmony.PatchAll(typeof(Plugin).Assembly);
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(GUID);
            _harmony = null;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    static class SizeOnAwake
    {
        static void Postfix(Player __instance) => Gear.Cells.Apply(__instance);
    }

    [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
    static class SizeOnLoad
    {
        static void Prefix(Player __instance) => Gear.Cells.Apply(__instance);
    }
}
