// Stands in for the ExtraSlots mod's plugin: its GUID, how many of each kind of slot it offers, and the rows it adds to the player's inventory for them.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ExtraSlots
{
    [BepInPlugin(pluginID, pluginName, pluginVersion)]
    public class ExtraSlots : BaseUnityPlugin
    {
        public const string pluginID = "shudnal.ExtraSlots";
        public const string pluginName = "Extra Slots";
        public const string pluginVersion = "1.0.0";

        public static ConfigEntry<int> extraRows;
        public static ConfigEntry<int> quickSlotsAmount;
        public static ConfigEntry<int> foodSlotsAmount;
        public static ConfigEntry<int> ammoSlotsAmount;
        public static ConfigEntry<int> extraUtilitySlotsAmount;
        public static ConfigEntry<KeyboardShortcut>[] quickSlotKeys;

        private static Harmony _harmony;

        private void Awake()
        {
            extraRows = Config.Bind("General", "Extra rows", 0, "Bag rows added to the game's four.");
            quickSlotsAmount = Config.Bind("Slots", "Quick slots", 3, "Quick slots usable by a key (0 to " + Slots.MaxPerKind + ").");
            foodSlotsAmount = Config.Bind("Slots", "Food slots", 3, "Food slots (0 to " + Slots.MaxPerKind + ").");
            ammoSlotsAmount = Config.Bind("Slots", "Ammo slots", 3, "Ammo slots (0 to " + Slots.MaxPerKind + ").");
            extraUtilitySlotsAmount = Config.Bind("Slots", "Extra utility slots", 2, "Utility slots beside the game's one (0 to 2).");
            quickSlotKeys = new ConfigEntry<KeyboardShortcut>[Slots.MaxPerKind];
            for (int i = 0; i < Slots.MaxPerKind; i++)
                quickSlotKeys[i] = Config.Bind("Hotkeys", "Quick slot " + (i + 1), new KeyboardShortcut(KeyCode.Alpha1 + i, KeyCode.LeftAlt), "Uses the item in quick slot " + (i + 1) + ".");
            extraRows.SettingChanged += (_, __) => Slots.Apply(Player.m_localPlayer);
            _harmony ??= new Harmony(pluginID);
            _harmony.PatchAll(typeof(ExtraSlots).Assembly);
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(pluginID);
            _harmony = null;
        }
    }

    public static class API
    {
        /// <summary>The rows of the local player's inventory that are the bag, before the slot rows.</summary>
        public static int GetInventoryHeightPlayer() => Slots.BagRows();
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    static class SizeOnAwake
    {
        static void Postfix(Player __instance) => Slots.Apply(__instance);
    }

    [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
    static class SizeOnLoad
    {
        static void Prefix(Player __instance) => Slots.Apply(__instance);
    }
}
