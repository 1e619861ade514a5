// Stands in for the AdventureBackpacks mod's plugin: its GUID, which prefabs are backpacks, and its patches on the inventory window.
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace AdventureBackpacks
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class AdventureBackpacks : BaseUnityPlugin
    {
        public const string PluginGuid = "vapok.mods.adventurebackpacks";
        public const string PluginName = "AdventureBackpacks";
        public const string PluginVersion = "1.0.0";

        /// <summary>Comma separated prefab name beginnings that make an item a backpack.</summary>
        public static ConfigEntry<string> backpackPrefabs;
        public static ConfigEntry<int> backpackColumns;
        public static ConfigEntry<int> backpackRows;

        private Harmony _harmony;

        private void Awake()
        {
            backpackPrefabs = Config.Bind("General", "BackpackPrefabs", "Backpack", "Comma separated beginnings of the prefab names that are backpacks.");
            backpackColumns = Config.Bind("General", "BackpackColumns", 6, "Columns of a backpack's inventory.");
            backpackRows = Config.Bind("General", "BackpackRows", 3, "Rows of a backpack's inventory.");
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(AdventureBackpacks).Assembly);
        }

        internal static bool IsBackpackPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            foreach (string raw in (backpackPrefabs?.Value ?? "").Split(','))
                if (raw.Trim().Length > 0 && prefab.StartsWith(raw.Trim(), StringComparison.Ordinal)) return true;
            return false;
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(PluginGuid);
            Backpack.CloseOpen();
        }
    }
}
